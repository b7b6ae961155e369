/*
 * Downloads a cloud folder tree by acting as a parent transfer task whose subtasks are single-file
 * downloads. Start queues Resolve on the thread pool. Resolve loads the folder tree with up to
 * eight background scans running at once, walks it depth-first to build one SingleFileDownloadTask
 * per file while summing sizes and noting empty leaf folders, creates those folders locally, and
 * then hands each new file task to the transfer settings with this task as parent. Pause, Resume
 * and Cancel pass through to SubTasks under a lock on that list. Background work checks State
 * between steps, so a Cancel from another thread stops the walk.
 */
namespace CloudDownload
{
    using FileSystem;

    using CloudFileDownloads;


    using Core;

    using Configuration2;

    using Folders;

    using FileCopyResolution;

    using Conflicts;


    using IconCache;

    using AppSettings;


    using CloudTransfer2;

    using System.Drawing;

    using System.Threading;

    using System.Xml;

    using System.Collections.Generic;

    using System.Linq;

    using System;

    using System.IO;
    using Transfers;
    using ProcessState;
    using SizeModel;

    internal class FolderDownloadTask : TransferTask
    {
        /// <summary>
        /// Set by the constructor; Resolve looks it up again by sourcePath if it is null, and
        /// SaveToXml falls back to sourcePath in that case.
        /// </summary>
        private Folder sourceFolder;

        private FileCopyResolver resolver;

        private string sourcePath;

        private bool overwriteExisting;

        /// <summary>
        /// Local paths of folders that had neither files nor subfolders, filled by
        /// CollectFolderTasks and consumed by CreateEmptyFolders.
        /// </summary>
        private List<string> emptyFolders;

        /// <summary>
        /// Number of queued folder scans that have not finished yet, changed only through
        /// Interlocked; LoadFolderTree waits for it to reach zero and ProcessPending caps it at
        /// eight.
        /// </summary>
        private int activeScans;

        /// <summary>
        /// The base is built from the transfer manager for this folder's reference; the task starts
        /// Queued and does nothing until Start is called.
        /// </summary>
        public FolderDownloadTask(Folder folder, string destination, FileCopyResolver resolver, bool overwriteExisting)
            : base(CloudTransfer2.TransferManager.GetInstance().GetManagerForReference(folder), null)
        {
            this.sourceFolder = folder;
            this.sourcePath = folder.GetDisplayPath();
            this.resolver = resolver;
            this.overwriteExisting = overwriteExisting;
            this.emptyFolders = new List<string>();
            this.Source = this.sourcePath;
            this.Destination = destination;
            this.Operation = TransferHost.TransferOperation.Download;
            this.State = TaskState.Queued;
        }

        /// <summary>
        /// State is set to Canceled before the subtasks are touched so the background loops, which
        /// poll State, stop at their next check. SubTasks stays null until Resolve fills it, so
        /// there may be nothing to forward to.
        /// </summary>
        public override void Cancel()
        {
            this.State = TaskState.Canceled;
            this.NotifyChanged();
            if (this.SubTasks == null)
            {
                return;
            }

            lock (this.SubTasks)
            {
                foreach (TransferTask task in this.SubTasks)
                {
                    task.Cancel();
                }
            }
        }

        /// <summary>
        /// Returns at once in the GettingLink state; all lookup and tree loading happens in Resolve
        /// on a pool thread.
        /// </summary>
        public override void Start()
        {
            this.State = TaskState.GettingLink;
            this.NotifyChanged();
            System.Threading.ThreadPool.QueueUserWorkItem(this.Resolve, this.sourceFolder);
        }

        /// <summary>
        /// Blocks the calling thread, polling every 300 ms, until the stack is empty and no scan is
        /// active, or until the task is canceled. On cancel it returns without waiting for scans
        /// still running.
        /// </summary>
        private void LoadFolderTree(Folder root)
        {
            Stack<Folder> pending = new Stack<Folder>();
            pending.Push(root);
            this.activeScans = 0;
            this.ProcessPending(pending);
            int remaining = pending.Count;
            while (remaining > 0 || this.activeScans > 0)
            {
                lock (pending)
                {
                    remaining = pending.Count;
                }

                if (this.State == TaskState.Canceled)
                {
                    break;
                }

                System.Threading.Thread.Sleep(300);
            }
        }

        /// <summary>
        /// The counter is incremented before the work item is queued, so LoadFolderTree cannot see
        /// zero scans in the gap before the item starts.
        /// </summary>
        private void QueueFolderScan(Folder cloudFolder, Stack<Folder> pending)
        {
            Interlocked.Increment(ref this.activeScans);
            System.Threading.ThreadPool.QueueUserWorkItem((object x) =>
            {
                bool loaded = false;
                // With the default of 6 retries, the waits after failed checks are 3^n*300 ms:
                // 900, 2700, 8100 ms and so on, up to 218700 ms after the sixth. A sixth failure
                // still sleeps before the loop exits.
                int maxRetries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6);
                int attempt = 1;

                while (!loaded)
                {
                    if (attempt > maxRetries)
                    {
                        break;
                    }

                    this.SetErrorMessage(Localizer.GetInstance()["CALCULATING"] + " - " + cloudFolder.Name);
                    this.NotifyChanged();
                    if (!(loaded = cloudFolder.IsLoaded()))
                    {
                        System.Threading.Thread.Sleep((int)System.Math.Pow(3, attempt) * 300);
                    }

                    attempt++;
                }

                // If the folder never loads, its subfolders are not pushed, so that branch is left
                // out of the tree.
                if (loaded)
                {
                    if (this.State == TaskState.Canceled)
                    {
                        Interlocked.Decrement(ref this.activeScans);
                        return;
                    }

                    lock (pending)
                    {
                        foreach (Folder childFolder in cloudFolder.GetSubFolders())
                        {
                            pending.Push(childFolder);
                        }
                    }
                }

                // Decrementing first frees a slot, so the ProcessPending call that follows can
                // start another scan and keep the stack draining.
                Interlocked.Decrement(ref this.activeScans);
                this.ProcessPending(pending);
            });
        }

        /// <summary>
        /// Pops folders under the stack lock while fewer than eight scans are active. Folders that
        /// don't need a refresh have their subfolders pushed at once. The nested lock is taken
        /// again by the same thread, which Monitor allows. Other folders are handed to
        /// QueueFolderScan, which calls back here when it finishes.
        /// </summary>
        private void ProcessPending(Stack<Folder> pending)
        {
            lock (pending)
            {
                while (this.activeScans < 8)
                {
                    if (pending.Count <= 0)
                    {
                        break;
                    }

                    Folder child = pending.Pop();
                    if (!child.NeedsRefresh())
                    {
                        foreach (Folder childFolder in child.GetSubFolders())
                        {
                            lock (pending)
                            {
                                pending.Push(childFolder);
                            }
                        }
                    }
                    else
                    {
                        this.QueueFolderScan(child, pending);
                    }
                }
            }
        }

        /// <summary>
        /// The tree is loaded first so that CollectFolderTasks only reads children that are already
        /// in memory. Any exception puts the task in Error with the full exception text.
        /// </summary>
        private void CollectTasks(string destination, Folder folder, List<SingleFileDownloadTask> downloadFileTasks)
        {
            try
            {
                if (this.State == TaskState.Canceled)
                {
                    return;
                }

                this.LoadFolderTree(folder);

                // Clears the "calculating - name" progress text that the scans left behind.
                this.SetErrorMessage(string.Empty);
                this.NotifyChanged();

                if (this.State == TaskState.Canceled)
                {
                    return;
                }

                this.CollectFolderTasks(destination, folder, downloadFileTasks);
            }
            catch (Exception ex)
            {
                this.SetErrorMessage(ex.ToString());
                this.State = TaskState.Error;
            }
        }

        /// <summary>
        /// Recursion builds the local path one level at a time: destination C:\Dl and folder Photos
        /// give C:\Dl\Photos, and its subfolder Raw gives C:\Dl\Photos\Raw. An exception in one
        /// subfolder sets Error and returns, but the caller's loop stops only on Canceled, so
        /// sibling folders are still walked.
        /// </summary>
        private void CollectFolderTasks(string destination, Folder folder, List<SingleFileDownloadTask> downloadFileTasks)
        {
            try
            {
                if (this.State == TaskState.Canceled)
                {
                    return;
                }

                string localPath = Path.Combine(destination, folder.Name);

                // Skips any folder whose name resolves outside Destination, such as a name of
                // "..", together with everything beneath it.
                if (!this.IsInsideDestination(localPath))
                {
                    return;
                }

                // A folder that isn't ready is skipped without error and gets no tasks and no
                // empty-folder entry.
                if (!folder.IsReady())
                {
                    return;
                }

                if (this.State == TaskState.Canceled)
                {
                    return;
                }

                List<FileEntry> files;
                // Copies the list while holding a lock on the returned collection, then iterates
                // the copy without the lock.
                lock (folder.GetFiles())
                {
                    files = new List<FileEntry>(folder.GetFiles());
                }

                var hasChild = false;
                foreach (FileEntry file in files)
                {
                    hasChild = true;
                    SingleFileDownloadTask task = new SingleFileDownloadTask(
                        file, localPath, this.resolver, this, this.overwriteExisting);
                    downloadFileTasks.Add(task);
                    // Accumulates the total across the whole tree; Resolve resets Size to zero
                    // before the walk.
                    this.Size += task.Size;
                    if (this.State == TaskState.Canceled)
                    {
                        return;
                    }
                }

                this.NotifyChanged();

                List<Folder> subFolders;
                lock (folder.GetSubFolders())
                {
                    subFolders = new List<Folder>(folder.GetSubFolders());
                }

                foreach (Folder childFolder in subFolders)
                {
                    hasChild = true;
                    this.CollectFolderTasks(localPath, childFolder, downloadFileTasks);
                    if (this.State == TaskState.Canceled)
                    {
                        return;
                    }
                }

                // hasChild is true if there is any file or subfolder, even an empty one, so only
                // leaf folders are recorded.
                if (!hasChild)
                {
                    this.emptyFolders.Add(localPath);
                }
            }
            catch (Exception ex)
            {
                this.SetErrorMessage(ex.ToString());
                this.State = TaskState.Error;
            }
        }

        /// <summary>
        /// Both paths are made absolute, trailing separators are trimmed, and they are compared
        /// without regard to case. A path matches if it equals the base or starts with the base
        /// plus a separator, so with base C:\Dl, C:\Dl\x passes and C:\Dl2\x fails. An empty
        /// Destination means the current directory.
        /// </summary>
        private bool IsInsideDestination(string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(this.Destination) ? "." : this.Destination)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs after the walk, so folders are created only for paths that passed the destination
        /// check.
        /// </summary>
        private void CreateEmptyFolders()
        {
            foreach (string path in this.emptyFolders)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread. The steps are: fill in a missing folder or resolver, collect the
        /// file tasks, create the empty folders, then register the subtasks. Any step that sets
        /// Error or Canceled skips registration.
        /// </summary>
        private void Resolve(object state)
        {
            if (this.sourceFolder == null)
            {
                this.sourceFolder = GetService().GetFolder(this.sourcePath);
            }

            // When no resolver was supplied, one is built over this destination and source with
            // ConflictAction.None.
            if (this.resolver == null)
            {
                this.resolver = new FileCopyResolver(
                    this.Destination, 
                    new List<StorageNode> { this.sourceFolder },
                    ConflictAction.None);
            }

            // When the cloud file is not found in the first place,
            // Folder query returns null.
            if (this.sourceFolder == null)
            {
                this.State = TaskState.Error;
                return;
            }

            this.SetErrorMessage(Localizer.GetInstance()["CALCULATING"]);
            this.NotifyChanged();

            List<SingleFileDownloadTask> downloadTasks = new List<SingleFileDownloadTask>();
            this.Size = 0;
            this.CollectTasks(this.Destination, this.sourceFolder, downloadTasks);

            // A failure to create folders sets Error, which keeps any file tasks from being
            // registered.
            try
            {
                this.CreateEmptyFolders();
            }
            catch (Exception ex)
            {
                this.SetErrorMessage(ex.Message);
                this.State = TaskState.Error;
            }

            if (this.State != TaskState.Canceled && this.State != TaskState.Error)
            {
                this.SetErrorMessage(string.Empty);
                this.NotifyChanged();

                bool exists;

                // remove all canceled/completed/failed subtasks
                if (this.SubTasks == null)
                {
                    this.SubTasks = new List<TransferTask>();
                }
                else
                {
                    // Subtasks already finished from an earlier run are gathered under the lock
                    // and removed after it is released, rather than while SubTasks is being
                    // iterated.
                    var canceledTasks = new List<TransferTask>();
                    lock (this.SubTasks)
                    {
                        foreach (var task in this.SubTasks)
                        {
                            if (task.State == TaskState.Canceled ||
                                task.State == TaskState.Completed ||
                                task.State == TaskState.Error)
                            {
                                canceledTasks.Add(task);
                            }
                        }
                    }

                    foreach (var task in canceledTasks)
                    {
                        TransferManager.GetInstance().GetSettings().RemoveTaskEverywhere(task);
                    }
                }

                // Treats a new task as a duplicate when an existing subtask has the same
                // Destination string, compared with == and so case-sensitive. Only tasks that
                // aren't duplicates are inserted, with this task as parent.
                foreach (var task in downloadTasks)
                {
                    exists = false;
                    lock (this.SubTasks)
                    {
                        foreach (var existingTask in this.SubTasks)
                        {
                            if (existingTask.Destination == task.Destination)
                            {
                                exists = true;
                            }
                        }
                    }

                    if (!exists)
                    {
                        TransferManager.GetInstance().GetSettings().InsertTask(task, this);
                    }
                }

                // The parent moves to InProgress only after every new subtask has been handed off.
                this.State = TaskState.InProgress;
                this.NotifyChanged();
            }
        }

        public override bool CanPause()
        {
            return this.State == TaskState.InProgress ? true : false;
        }

        public override bool CanResume()
        {
            return this.State == TaskState.Paused ? true : false;
        }

        /// <summary>
        /// Pauses only the subtasks that report they can pause, then marks the parent Paused.
        /// </summary>
        public override void Pause()
        {
            if (this.CanPause())
            {
                lock (this.SubTasks)
                {
                    foreach (TransferTask task in this.SubTasks)
                    {
                        if (task.CanPause())
                        {
                            task.Pause();
                        }
                    }
                }
                this.State = TaskState.Paused;
                this.NotifyChanged();
            }
        }

        /// <summary>
        /// Resumes only the subtasks that report they can resume, then sets the parent back to
        /// InProgress.
        /// </summary>
        public override void Resume()
        {
            if (this.CanResume())
            {
                lock (this.SubTasks)
                {
                    foreach (TransferTask task in this.SubTasks)
                    {
                        if (task.CanResume())
                        {
                            task.Resume();
                        }
                    }
                }
                this.State = TaskState.InProgress;
                this.NotifyChanged();
            }
        }

        /// <summary>
        /// With no subtasks yet, for example before Resolve has run, the task counts as unfinished.
        /// Otherwise it is unfinished while any subtask is.
        /// </summary>
        public override bool IsUnfinished()
        {
            if (this.SubTasks != null && this.SubTasks.Count > 0)
            {
                lock (this.SubTasks)
                {
                    foreach (TransferTask task in this.SubTasks)
                    {
                        if (task.IsUnfinished())
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Because this returns false, Restart never clears the resolver or calls Start.
        /// </summary>
        public override bool CanRetry()
        {
            return false;
        }

        public override void Restart()
        {
            if (this.CanRetry())
            {
                this.resolver = null;
                this.Start();
            }
        }

        /// <summary>
        /// Writes a Task element with type DownloadFolder. Each saved value is a property element
        /// holding one attribute, except the drive entry, which carries both Account and Provider.
        /// A Subtasks element follows, into which every subtask writes its own XML.
        /// </summary>
        public override void SaveToXml(XmlElement parent)
        {
            XmlDocument doc = parent.OwnerDocument;
            XmlAttribute attr;
            XmlElement element;

            // create task element
            var taskElement = doc.CreateElement("Task");
            attr = doc.CreateAttribute("type");
            attr.Value = "DownloadFolder";
            taskElement.Attributes.Append(attr);

            // save state
            element = doc.CreateElement("property");
            attr = doc.CreateAttribute("State");
            attr.Value = this.State.ToString();
            element.Attributes.Append(attr);
            taskElement.AppendChild(element);

            // save destination
            element = doc.CreateElement("property");
            attr = doc.CreateAttribute("Destination");
            attr.Value = this.Destination;
            element.Attributes.Append(attr);
            taskElement.AppendChild(element);

            // save source
            element = doc.CreateElement("property");
            attr = doc.CreateAttribute("Source");
            // The path is read from the folder when it is set, and sourcePath is used otherwise.
            if (this.sourceFolder != null)
            {
                attr.Value = this.sourceFolder.GetDisplayPath();
            }
            else
            {
                attr.Value = this.sourcePath;
            }

            element.Attributes.Append(attr);
            taskElement.AppendChild(element);

            // save size
            element = doc.CreateElement("property");
            attr = doc.CreateAttribute("Size");
            attr.Value = this.Size.ToString();
            element.Attributes.Append(attr);
            taskElement.AppendChild(element);

            // save drive
            element = doc.CreateElement("property");
            attr = doc.CreateAttribute("Account");
            attr.Value = this.GetService().Account.Name;
            element.Attributes.Append(attr);
            attr = doc.CreateAttribute("Provider");
            attr.Value = this.GetService().Account.Provider;
            element.Attributes.Append(attr);
            taskElement.AppendChild(element);

            var subtasksElement = doc.CreateElement("Subtasks");

            // save subtasks
            if (this.SubTasks != null)
            {
                lock (this.SubTasks)
                {
                    foreach (TransferTask task in this.SubTasks)
                    {
                        task.SaveToXml(subtasksElement);
                    }
                }
            }

            taskElement.AppendChild(subtasksElement);

            parent.AppendChild(taskElement);
        }

        /// <summary>
        /// Every folder download shows the same small computer icon as its destination.
        /// </summary>
        public override Image GetDestinationIcon()
        {
            return ShellIconProvider.GetInstance().GetIcon(@".MYCOMPUTER", IconSize.Small).ToBitmap();
        }
    }
}
