/*
 * Presents several same-named FileEntry objects, one per host, as a single file. Read operations
 * (content, stream, metadata, tags, keys) use only the first entry. Delete and Rename run on every
 * entry in parallel tasks and update this object only if all of them succeed. CopyTo and MoveTo
 * walk the entries one by one, send each to the target MergedFolder's folder on that entry's host,
 * then refresh both merged folders.
 */
using CloudSearch;
using Core;
using Download2;
using Errors;
using FileSystem;
using Folders;
using Hashing;
using Identity;
using SuccessResults;
using Results2;
using Storage.Merged;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MergedFileSystem
{
    class MergedFile : FileEntry
    {
        /// <summary>
        /// Underlying entries; the first is the representative for every read, so the list must not
        /// be empty.
        /// </summary>
        List<FileEntry> realFiles;

        public IReadOnlyList<FileEntry> Files() => realFiles.AsReadOnly();

        /// <summary>
        /// Lazily yields each entry's host in list order; duplicates are not removed.
        /// </summary>
        public IEnumerable<CloudDrive2> EnumerateSources()
        {
            foreach (var item in realFiles) yield return item.GetHost();
        }

        /// <summary>
        /// Name, size and timestamps come from the first entry, so an empty list makes First throw
        /// InvalidOperationException. The host comes from the parent folder and is null when there
        /// is no parent.
        /// </summary>
        public MergedFile(List<FileEntry> realfiles, Folder parent)
        {
            parentFolder2 = parent;
            SetHost(parentFolder2?.GetHost());
            realFiles = realfiles;

            Name = realfiles.First().Name;
            Size = realfiles.First().Size;

            SetModifiedAt(realfiles.First().GetModifiedAt());
            SetCreatedAt(realfiles.First().GetCreatedAt());
        }

        public override void CopyFrom(StorageNode source)
        {
            base.CopyFrom(source);
            // The source must be a MergedFile, otherwise the cast gives null and this line throws.
            // The list reference is shared, not duplicated.
            realFiles = (source as MergedFile).realFiles;
        }

        /// <summary>
        /// With parent path "/docs" and Name "a.txt" this gives "/docs/a.txt"; with no parent, null
        /// concatenates as empty, giving just "a.txt".
        /// </summary>
        public override string GetDisplayPath() => (parentFolder2 != null ? parentFolder2.GetDisplayPath() + "/" : null) + Name;

        public override Result CopyTo(Folder target)
        {
            Result r = new SuccessResult();

            foreach (var item in realFiles)
            {
                // Each entry is copied into the target's folder on the same host as the entry.
                var q = (target as MergedFolder).FindFolderByProvider(item.GetHost());

                var p = item.CopyTo(q);
                // A failed copy replaces r but does not stop the loop, so the last failure is
                // returned and the remaining copies still run.
                if (!p) r = p;

            }

            (parentFolder2 as MergedFolder).Refresh();
            (target as MergedFolder).Refresh();
            return r;
        }

        public override StreamTransfer OpenStream(ref string name) => realFiles.First().OpenStream(ref name);

        public override Result Delete()
        {
            try
            {
                List<Task<bool>> toRun = new List<Task<bool>>();
                foreach (var realfile in realFiles)
                {
                    // Each foreach iteration has its own realfile variable, so every task deletes
                    // a different entry.
                    toRun.Add(Task.Factory.StartNew<bool>(() => { return realfile.Delete(); }));
                }
                // WaitAll throws AggregateException if any task threw; that is handled by the
                // catch below.
                Task.WaitAll(toRun.ToArray());

                var s = toRun.All(t => t.Result);
                // The merged entry leaves its parent's list only if every deletion succeeded, even
                // though some copies may already be gone.
                if (s && parentFolder2 != null && parentFolder2.GetFiles() != null)
                {
                    parentFolder2.GetFiles().Remove(this);
                }

                return s;
            }
            catch (AggregateException ae)
            {
                String message = "";
                foreach (var e in ae.InnerExceptions)
                {
                    message += e.Message + Environment.NewLine;
                }

                // The message holds each inner exception's message, one per line.
                return new FailureResult(message);
            }
        }

        public override string GetMimeType() => realFiles.First().GetMimeType();

        public override string GetDisplayName() => realFiles.First().GetDisplayName();

        public override byte[] GetContent() => realFiles.First().GetContent();

        public override List<Actions.ModuleBase> GetTags() => realFiles.First().GetTags();

        public override CollaborationRole GetKind() => realFiles.First().GetKind();

        public override string GetDescription() => realFiles.First().GetDescription();

        public override Dictionary<string, object> GetDetails() => realFiles.First().GetDetails();

        public override Result MoveTo(Folder target)
        {
            Result r = new SuccessResult();

            foreach (var item in realFiles)
            {
                var q = (target as MergedFolder).FindFolderByProvider(item.GetHost());

                var p = item.MoveTo(q);
                if (!p) r = p;
                else
                {
                    // IsReady is called only on folders that received a moved entry.
                    q.IsReady();
                }
            }
            (parentFolder2 as MergedFolder).Refresh();
            (target as MergedFolder).Refresh();
            return r;
        }

        public override void Save() => realFiles.First().Save();

        public override Result Rename(String name)
        {
            var newName = name;

            try
            {
                List<Task<bool>> toRun = new List<Task<bool>>();
                foreach (var realfile in realFiles)
                {
                    toRun.Add(Task.Factory.StartNew<bool>(() => { return realfile.Rename(newName); }));
                }
                Task.WaitAll(toRun.ToArray());

                var s = toRun.All(t => t.Result);
                if (s)
                {
                    // Name changes only when every underlying rename succeeded.
                    Name = newName;
                }
                return s;
            }
            catch (AggregateException ae)
            {
                String message = "";
                foreach (var e in ae.InnerExceptions)
                {
                    message += e.Message + Environment.NewLine;
                }

                return new FailureResult(message);
            }
        }

        public override Boolean IsChangedBetween(DateTime from, DateTime to) => realFiles.First().IsChangedBetween(from, to);

        internal override List<HashAlgorithm> GetPermissions() => realFiles.First().GetPermissions();
        public override ScopedKey GetKeyForScope(HashAlgorithm algorithm) => realFiles.First().GetKeyForScope(algorithm);
    }
}
