/*
 * Abstract file node in storage that also acts as a hashed file; subclasses must supply content,
 * streaming, MIME type and change checks, while key, status and lookup members return null or a
 * "not supported" failure unless overridden.
 */
using System;
using Core;
using Documents2;
using Download2;
using HashedFiles;
using Hashing;
using Results2;
using Errors;

namespace FileSystem
{
    public abstract class FileEntry : StorageNode, HashedFile
    {
        public abstract bool IsChangedBetween(DateTime a, DateTime b);
        public abstract byte[] GetContent();
        public abstract StreamTransfer OpenStream(ref string a);
        public abstract string GetMimeType();

        #region Permissions
        /// <summary>
        /// By default no scope has a key.
        /// </summary>
        public virtual Identity.ScopedKey GetKeyForScope(HashAlgorithm a) { return null; }
        public virtual Result GetStatus() { return new FailureResult("not supported"); }
        public virtual StreamTransfer FindNode(DocumentInfo a) { return null; }
        public virtual Result Locate(DocumentInfo a) { return new FailureResult("not supported"); }
        #endregion
    }
}
