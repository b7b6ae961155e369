/*
 * Represents one file inside a FolderItem tree, taking a snapshot of its path, name, size and
 * timestamps from a FileInfo when it is built. It can rename the file within its folder. It hands
 * out hash keys per algorithm: each digest is computed from the file at path on first request and
 * reused on later requests.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Windows;
using ShellCore;
using HashedFiles;

namespace FileModel
{
    internal class FileItem : ShellItem, HashedFile
    {
        /// <summary>
        /// Cache of computed digests, with at most one entry per algorithm, because GetKeyForScope
        /// adds an entry only after Find misses for that scope. Rename does not clear it.
        /// </summary>
        private List<Identity.ScopedKey> hashEntries;

        public FileItem(FolderModel.FolderItem parentFolder, FileInfo fileInfo) : base(parentFolder)
        {
            path = fileInfo.FullName;
            Name = fileInfo.Name;
            Size = fileInfo.Length;
            SetModifiedAt(fileInfo.LastWriteTime);
            SetCreatedAt(fileInfo.CreationTime);
            hashEntries = new List<Identity.ScopedKey>();
        }

        internal override bool Rename(string newName)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(GetDisplayPath());
                // The new name is joined to the file's current directory, so the file stays in the
                // same folder. path and Name change only after MoveTo succeeds; any exception
                // leaves both unchanged and yields false.
                string text = Path.Combine(fileInfo.Directory.FullName, newName);
                fileInfo.MoveTo(text);
                path = text;
                Name = newName;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the cached key for the algorithm if one exists. Otherwise it computes MD5,
        /// CRC32, SHA1 or SHA256 over the file at path, caches the result and returns it. Any other
        /// algorithm returns null and caches nothing.
        /// </summary>
        public virtual Identity.ScopedKey GetKeyForScope(Hashing.HashAlgorithm type)
        {
            Identity.ScopedKey entry = hashEntries.Find((Identity.ScopedKey h) => h.Scope == type);
            if (entry != null)
            {
                return entry;
            }
            if (type == Hashing.HashAlgorithm.MD5)
            {
                entry = new Identity.ScopedKey(type, Tracing.LogHub.ComputeMd5(path));
                hashEntries.Add(entry);
            }
            else if (type == Hashing.HashAlgorithm.CRC32)
            {
                entry = new Identity.ScopedKey(type, Tracing.LogHub.ComputeCrc32(path));
                hashEntries.Add(entry);
            }
            else if (type == Hashing.HashAlgorithm.SHA1)
            {
                entry = new Identity.ScopedKey(type, Tracing.LogHub.ComputeSha1(path));
                hashEntries.Add(entry);
            }
            else { if (type != Hashing.HashAlgorithm.SHA256) return entry;
                entry = new Identity.ScopedKey(type, Tracing.LogHub.ComputeSha256(path));
                hashEntries.Add(entry);
            }
            return entry;
        }
    }
}
