/*
 * Presents several same-named folders, one per cloud provider, as a single folder. RebuildChildren
 * groups the backing folders' subfolders and files by name into nested MergedFolder and MergedFile
 * children. Metadata reads come from the first backing folder. Most changes fan out to every
 * backing folder, often on parallel tasks, and succeed only if all of them succeed. Uploads and
 * folder creation pick a provider through the host cast to AccountProvider. When that provider has
 * no backing folder yet, EnsureFolder on the parent MergedFolder creates one, walking further up
 * the tree as needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CloudSearch;
using Core;
using Errors;
using FileSystem;
using Folders;
using Imaging2;
using Logging;
using MergedFileSystem;
using SuccessResults;
using Results2;
using Transfers2;
using LogLevel = Logging.AppLogger.LogLevel;


namespace Storage.Merged
{
    class MergedFolder : Folder
    {
        /// <summary>
        /// Backing folders. Lookups by provider take the first entry whose host matches, and index
        /// 0 supplies the metadata shown for the whole folder.
        /// </summary>
        private List<Folder> realfolders;

        /// <summary>
        /// A read-only wrapper over the live list, so later changes to realfolders show through it.
        /// </summary>
        public IReadOnlyList<Folder> GetReadOnlyChildren() => realfolders.AsReadOnly();
        /// <summary>
        /// These calls delegate to the first backing folder only, and First throws
        /// InvalidOperationException when the list is empty.
        /// </summary>
        public override void Save() => realfolders.First().Save();
        public override List<Actions.ModuleBase> GetTags() => realfolders.First().GetTags();
        public override CollaborationRole GetKind() => realfolders.First().GetKind();
        public override string GetDescription() => realfolders.First().GetDescription();
        /// <summary>
        /// Shared if at least one backing folder is shared.
        /// </summary>
        public override bool IsShared() => realfolders.Any(f => f.IsShared());

        /// <summary>
        /// Lazily yields each backing folder's host in list order. Two backing folders on the same
        /// host give that host twice.
        /// </summary>
        public IEnumerable<CloudDrive2> EnumerateProviders()
        {
            foreach (var realfolder in realfolders)
            {
                yield return realfolder.GetHost();
            }
            yield break;
        }

        /// <summary>
        /// Built from the parent chain, so a child "a" under a root named "Docs" gives "Docs/a".
        /// </summary>
        public override string GetDisplayPath()
        {
            if (parentFolder2 != null)
                return parentFolder2.GetDisplayPath() + "/" + Name;
            else
                return Name;
        }

        /// <summary>
        /// The source must be a MergedFolder or the cast throws. The list reference is assigned, so
        /// both objects then share and mutate the same list.
        /// </summary>
        public override void CopyFrom(StorageNode source)
        {
            base.CopyFrom(source);
            MergedFolder vd = (MergedFolder)source;
            realfolders = vd.realfolders;
        }

        /// <summary>
        /// Merges children by name. If provider A has subfolders x and y and provider B has x, the
        /// result is MergedFolder x over [A.x, B.x] and MergedFolder y over [A.y]. Files are
        /// grouped the same way into MergedFile entries.
        /// </summary>
        private void RebuildChildren()
        {
            Dictionary<string, List<Folder>> subdirs = new Dictionary<string, List<Folder>>();
            Dictionary<string, List<FileEntry>> subFiles = new Dictionary<string, List<FileEntry>>();
            List<Folder> dirs = new List<Folder>();
            List<FileEntry> files = new List<FileEntry>();
            // Covers both lists. A null subfolder or file list from any backing folder clears it,
            // and then nothing is replaced and the previous children stay as they were.
            bool haveSubFolders = true;
            foreach (Folder realFolder in realfolders)
            {
                if (realFolder.GetSubFolders()!=null)
                {
                    foreach (Folder folder in realFolder.GetSubFolders())
                    {
                        if (!subdirs.ContainsKey(folder.Name))
                        {
                            subdirs[folder.Name] = new List<Folder>();
                        }
                        subdirs[folder.Name].Add(folder);
                    }
                }
                else
                {
                    haveSubFolders = false;
                }


                if (realFolder.GetFiles()!=null)
                {
                    foreach (FileEntry file in realFolder.GetFiles())
                    {
                        if (!subFiles.ContainsKey(file.Name))
                        {
                            subFiles[file.Name] = new List<FileEntry>();
                        }
                        subFiles[file.Name].Add(file);
                    }
                }
                else
                {
                    haveSubFolders = false;
                }
            }

            // Children are rebuilt only when every backing folder returned both lists.
            if (haveSubFolders)
            {

                foreach (KeyValuePair<string, List<Folder>> subdir in subdirs)
                {
                   // Each merged child takes this folder as its parent and inherits its host.
                   dirs.Add( new MergedFolder(subdir.Key,subdir.Value,this));
                }

                MergeSubFolders(dirs);

                foreach (KeyValuePair<string, List<FileEntry>> file in subFiles)
                {
                    // The dictionary key is not passed on, so the MergedFile gets its identity
                    // from the grouped entries.
                    files.Add(new MergedFile(file.Value,this));
                }

                SetFiles(files);

            }

        }

        /// <summary>
        /// Root form: the host is given explicitly and there is no parent.
        /// </summary>
        public MergedFolder(string name, List<Folder> realfolders, CloudDrive2 host) : base()
        {
            SetHost(host);
            parentFolder2 = null;
            Initialize(name, realfolders);
        }

        /// <summary>
        /// Child form: the host is taken from the parent, so the parent must be non-null.
        /// </summary>
        public MergedFolder(string name, List<Folder> realfolders, Folder parent) : base()
        {
            parentFolder2 = parent;
            SetHost(parentFolder2.GetHost());
            Initialize(name, realfolders);
        }

        /// <summary>
        /// realfolders must be set before RebuildChildren, which iterates it. Timestamps are copied
        /// from the first backing folder only, and an empty list leaves them unset.
        /// </summary>
        private void Initialize(string name, List<Folder> realfolders)
        {
            this.realfolders = realfolders;
            RebuildChildren();
            Name = name;
            if (realfolders.Count >= 1)
            {
                SetModifiedAt(realfolders[0].GetModifiedAt());
                SetCreatedAt(realfolders[0].GetCreatedAt());
            }
        }

        public void Refresh()
        {

            RebuildChildren();
            
        }

        /// <summary>
        /// Queries all backing folders in parallel. If every one is loaded, the stale flag is
        /// cleared and the children are rebuilt so they reflect the loaded contents.
        /// </summary>
        public override bool IsLoaded()
        {
            try
            {
                List<Task<bool>> tasks = new List<Task<bool>>();
                foreach (Folder realfolder in realfolders)
                {
                    // Since C# 5, each foreach iteration has its own variable, so each task
                    // queries its own folder.
                    tasks.Add(Task.Factory.StartNew(() => realfolder.IsLoaded()));
                }
                Task[] taskList = tasks.ToArray();
                Task.WaitAll(taskList);
                bool ret = tasks.All(t => t.Result);
                if (ret)
                {
                    SetIsStale(false);
                    RebuildChildren();
                }
                return ret;
            }
            catch (AggregateException)
            {
                // An exception thrown inside any task surfaces from WaitAll as an
                // AggregateException and is reported as not loaded.
                return false;
            }

        }

        public override Result CreateFolder(string name)
        {
            try
            {
                // Picks the target drive through the host's SelectBestDrive with a fixed argument,
                // then creates the subfolder there via EnsureFolder. The bool result converts to
                // Result.
                var provider = ((AccountProvider)GetHost()).SelectBestDrive(1024000);
                return (Result)EnsureFolder(provider, name);
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses the provider for an upload. A file that already exists stays on the provider of
        /// its first copy if there is room. Otherwise the best drive is chosen, and if that drive
        /// differs, the old copy is deleted after a successful upload. Example: the file is on A, A
        /// has 10 free, the size is 50 and the best drive is B, so the upload goes to B and A's
        /// copy is deleted on completion.
        /// </summary>
        public override FileTransferBase AddFile(Stream stream, string fileName, long size, DateTime created, DateTime modified, string mimeType="")
        {
            CloudDrive2 selectedProvider;
            FileEntry pendingDelete = null;

            FileTransferBase ret = null;

            MergedFile file = (MergedFile)FindFile(fileName);
            if (file != null)
            {
                var fileProvider = file.Files()[0].GetHost(); 
                // A strict comparison, so free space equal to the size is not enough.
                if (fileProvider.Available > size)
                {
                    selectedProvider = fileProvider;
                }
                else
                {
                    selectedProvider = ((AccountProvider)GetHost()).SelectBestDrive(size);
                    if (selectedProvider!=fileProvider)
                    {
                        pendingDelete = file.Files()[0];
                    }
                }
            }
            else
            {
                selectedProvider =  ((AccountProvider)GetHost()).SelectBestDrive(size);
            }

            var realfolder = realfolders.FirstOrDefault(rf => rf.GetHost() == selectedProvider);
            if (realfolder != null)
            {
                ret = realfolder.AddFile(stream, fileName, size, created, modified, mimeType);
            }
            else
            {
                // No backing folder exists on the chosen provider, so the parent is asked to
                // create this folder's name there. The lookup then runs again on this folder's
                // list.
                if (((MergedFolder)parentFolder2).EnsureFolder(selectedProvider,Name))
                {
                    realfolder = realfolders.FirstOrDefault(rf => rf.GetHost() == selectedProvider);
                    if (realfolder != null)
                    {
                        ret = realfolder.AddFile(stream, fileName, size, created, modified, mimeType);
                    }
                }
            }
            // The transfer is owned by the backing folder that received it, not by the merged
            // folder.
            ret?.SetOwner(realfolder);

            if (ret != null)
            {
                // Deletion waits for the Completed event and runs only without cancellation or
                // error, so a failed upload keeps the old copy.
                ret.Completed += (sender, args) =>
                {
                    if (!args.Cancelled && args.Error == null)
                    {
                        pendingDelete?.Delete();
                    }
                };
               
            }

            return ret;
        }

        /// <summary>
        /// Returns the backing folder on the provider, asking the parent to create it if it is
        /// absent. The result can still be null if the second lookup finds nothing.
        /// </summary>
        internal Folder FindFolderByProvider(CloudDrive2 provider)
        {
            var targetFolder = realfolders.FirstOrDefault(rf => rf.GetHost() == provider);
            if (targetFolder == null)
            {
                ((MergedFolder)parentFolder2).EnsureFolder(provider, Name);
                targetFolder = realfolders.FirstOrDefault(rf => rf.GetHost() == provider);

            }
            return targetFolder;
        }

        /// <summary>
        /// Creates subfolder name inside the backing folder on the given provider. If this folder
        /// has no copy on that provider, the parent creates it first, recursively up the tree.
        /// Returns false when an ancestor step fails.
        /// </summary>
        public bool EnsureFolder(CloudDrive2 provider,string name)
        {

            bool ret = true;
            var realfolder = realfolders.FirstOrDefault(rf => rf.GetHost() == provider);
            if (realfolder == null)
            {
                ret = ((MergedFolder)parentFolder2).EnsureFolder(provider, Name);
            }
            if (ret)
            {
                realfolder = realfolders.FirstOrDefault(rf => rf.GetHost() == provider);
                if (realfolder != null)
                {
                    ret = (bool)realfolder.CreateFolder(name);
                    // Rebuilding makes the new subfolder appear among the merged children.
                    RebuildChildren();
                }
            }
            return ret;
        }

        /// <summary>
        /// Deletes every backing folder in parallel. Only when all succeed, and the parent has a
        /// loaded subfolder list, is this folder emptied and removed from the parent. On partial
        /// failure the in-memory state stays unchanged even though some providers already deleted
        /// their copy.
        /// </summary>
        public override Result Delete()
        {
            try
            {
                List<Task<bool>> tasks = new List<Task<bool>>();
                foreach (Folder realfolder in realfolders)
                {
                    tasks.Add(Task.Factory.StartNew(() => (bool)realfolder.Delete()));
                }
                Task[] taskList = tasks.ToArray();
                Task.WaitAll(taskList);
                bool ret = tasks.All(t => t.Result);
                if (ret)
                {
                    if (parentFolder2 != null)
                    {
                        if (parentFolder2.GetSubFolders() != null)
                        {
                            realfolders.Clear();
                            parentFolder2.GetSubFolders().Remove(this);
                        }
                    }
                }

                return ret;
            }
            catch (AggregateException aggException)
            {
                // Messages from all failed tasks are joined one per line into the FailureResult.
                string exceptionMessage = "";
                foreach (Exception e in aggException.InnerExceptions)
                {
                    exceptionMessage += e.Message + Environment.NewLine;
                }
                return new FailureResult(exceptionMessage);
            }
        }

        /// <summary>
        /// Collects each backing folder's display name in parallel. Only if every name is non-empty
        /// are they joined with newlines, so "a" and "b" give "a", a newline, then "b"; otherwise
        /// the result is "".
        /// </summary>
        public override string GetDisplayName()
        {
            try
            {
                List<Task<string>> tasks = new List<Task<string>>();
                foreach (Folder realfolder in realfolders)
                {
                    tasks.Add(Task.Factory.StartNew(() => realfolder.GetDisplayName()));
                }
                Task[] taskList = tasks.ToArray();
                Task.WaitAll(taskList);
                bool retStatus = tasks.All(t => !string.IsNullOrEmpty(t.Result));
                string shareLink = "";
                if (retStatus)
                {
                    foreach (Task<string> task in tasks)
                    {
                        if (!string.IsNullOrEmpty(shareLink))
                        {
                            shareLink+= Environment.NewLine;
                        }
                        shareLink += task.Result;
                    }
                }
                return shareLink;
            }
            catch (AggregateException aggException)
            {
                string exceptionMessage = "";
                foreach (Exception e in aggException.InnerExceptions)
                {
                    exceptionMessage += e.Message + Environment.NewLine;
                }
                
                // Task failures are logged and give an empty string instead of throwing.
                AppLogger.GetInstance().WriteEntry(LogLevel.Normal, "Can not create shared link " + exceptionMessage);
                return "";
            }
        }

        /// <summary>
        /// Moves each backing folder into the target's backing folder on the same provider, which
        /// is created if needed. It continues after a failure and returns the last failing result.
        /// Both the target and this folder's parent must be MergedFolder instances.
        /// </summary>
        public override Result MoveTo(Folder target)
        {
            Result ret = new SuccessResult();
            foreach (Folder realfolder in realfolders)
            {
                Folder newrealfolder = ((MergedFolder)target).FindFolderByProvider(realfolder.GetHost());
                Result movedstatus = realfolder.MoveTo(newrealfolder);
                if (!movedstatus) {
                    ret = movedstatus;
                }
            }
            ((MergedFolder)parentFolder2).Refresh();
            ((MergedFolder)target).Refresh();
            // Both the old parent and the target are refreshed before returning, so their merged
            // children match the providers.
            return ret;
        }

        /// <summary>
        /// Copies each backing folder to the same provider under the target, with the same failure
        /// rule as MoveTo, then refreshes the parent and the target.
        /// </summary>
        public override Result CopyTo(Folder target)
        {
            Result ret = new SuccessResult();
            foreach (Folder realfolder in realfolders)
            {
                Folder newrealfolder = ((MergedFolder)target).FindFolderByProvider(realfolder.GetHost());
                Result cpstatus = realfolder.CopyTo(newrealfolder);
                if (!cpstatus) {
                    ret = cpstatus;
                }
            }
            ((MergedFolder)parentFolder2).Refresh();
            ((MergedFolder)target).Refresh();
            return ret;
        }

        /// <summary>
        /// Renames all backing folders in parallel. Name changes only if every rename succeeds, so
        /// a partial failure leaves providers holding different names while the merged folder keeps
        /// the old one.
        /// </summary>
        public override Result Rename(string newName)
        {
            try
            {
                List<Task<bool>> tasks = new List<Task<bool>>();
                foreach (Folder realfolder in realfolders)
                {
                    tasks.Add(Task.Factory.StartNew(() => (bool)realfolder.Rename(newName)));
                }
                Task[] taskList = tasks.ToArray();
                Task.WaitAll(taskList);
                bool ret = tasks.All(t => t.Result);
                if (ret)
                {
                   
                    Name = newName;
                }

                return ret;
            }
            catch (AggregateException aggException)
            {
                string exceptionMessage = "";
                foreach (Exception e in aggException.InnerExceptions)
                {
                    exceptionMessage += e.Message + Environment.NewLine;
                }
                return new FailureResult(exceptionMessage);
            }
        }
    }
}
