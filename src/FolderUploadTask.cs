/*
 * Uploads a local folder tree into a remote folder by building one UploadTask child for each
 * listed local file and running them as subtasks of this task. Start hands Execute to the thread
 * pool. Execute resolves the remote folder and walks the local tree with ListFilesFolders, which
 * collects the file tasks and their total size. It then asks the service for every remote path
 * whose local folder listed nothing, and finally inserts each new file task or resumes an existing
 * subtask with the same source and destination. The walk polls State between items, so Cancel or
 * an error stops it, while Pause and Resume forward to the subtasks under a lock on SubTasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Drawing;
using System.Windows.Media;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using AppSettings;
using CloudDrive.Sync;
using CloudTransfer2;
using CloudUpload2;
using Configuration2;
using Conflicts;
using FileCopyConflicts;
using Folders;
using IconCache;
using ProcessState;
using SizeModel;
using StatusEvents;
using TransferHost;
using Transfers;

namespace FolderUpload
{
    class FolderUploadTask : TransferTask
    {
        /// <summary>
        /// Remote root the tree is copied into. Execute re-resolves it from the Destination path
        /// string when it is null, and it puts the task into the Error state if that lookup also
        /// fails.
        /// </summary>
        private Folder DestinationItem = null;

        /// <summary>
        /// Raised from OnSubtaskStatusChanged with the changed child's parent folder, so listeners
        /// can refresh that folder instead of the whole tree.
        /// </summary>
        public event ChildStatusHandler TaskStateChanged;

        public Folder GetRootFolder() { return DestinationItem; }

        /// <summary>
        /// Passed to every child UploadTask; when it is null, Execute creates one for the
        /// destination and source with ConflictAction.Any.
        /// </summary>
        private CopyBatch ThisAccount = null;

        /// <summary>
        /// These three flags are not read here; they are handed unchanged to every UploadTask the
        /// walk creates.
        /// </summary>
        private bool overWriteData = false;
        private bool calculateChecksum = false;
        private bool resume = false;

        /// <summary>
        /// Remote paths of local folders in which the walk listed no files and no subfolders.
        /// Without a file to upload they would not otherwise appear remotely, so
        /// CreateFoldersDirectoryCreateHelper requests each one.
        /// </summary>
        private List<string> directorycreatehelparray = null;
        /// <summary>
        /// Number of folder walks queued by ListFilesFolderMultiThreaded that have not yet
        /// returned. It is held at 8 or fewer, and CreateFoldersSimpleCall waits for it to reach
        /// zero.
        /// </summary>
        private int ActiveChilds = 0;

        public FolderUploadTask(Folder Destination, string Source, CopyBatch Account, CloudFileService StorageProvider, bool _overWriteData, bool _resume, bool _calculateChecksum)
            : base(StorageProvider, null)
        {
            ThisAccount = Account;
            Operation = TransferOperation.Upload;
            State = TaskState.Queued;

            // The display path string is what SaveToXml writes and what Execute uses to look up
            // the folder again if DestinationItem becomes null.
            this.Destination = Destination.GetDisplayPath();
            this.Source = Source;
            DestinationItem = Destination;

            overWriteData = _overWriteData;
            calculateChecksum = _calculateChecksum;
            resume = _resume;

            directorycreatehelparray = new List<string>();

            NotifyChanged();
        }

        /// <summary>
        /// Task will not be executed
        /// </summary>
        public override void Cancel()
        {
            // State is set before forwarding, because the walk loops poll State and stop at their
            // next check once it reads Canceled.
            State = TaskState.Canceled;
            NotifyChanged();

            if (SubTasks != null)
            {
                lock (SubTasks)
                {
                    LockSubtasks(true);
                    foreach (TransferTask t in SubTasks)
                        t.Cancel();
                    LockSubtasks(false);
                    // Children are cancelled inside the lock and between the LockSubtasks calls,
                    // then ArrangeTasks is called for this task.
                    TransferTask.ArrangeTasks(this);
                }
            }
        }

        /// <summary>
        /// Starts the task on a background thread.
        /// </summary>
        public override void Start()
        {
            // GettingLink is shown while the folder walk runs; Execute sets Queued once the walk
            // and the folder requests are done.
            State = TaskState.GettingLink;
            NotifyChanged();

            // DestinationItem is passed as the work-item state, but Execute ignores its argument
            // and reads the field.
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(Execute), DestinationItem);
        }

        /// <summary>
        /// Outputs to all tasks to upload
        /// </summary>
        /// <param name="Destination">/Destination example root/Destination</param>
        /// <param name="Source">C:\Source example folder</param>
        private void ListFilesFolders(string Destination, string Source, List<UploadTask> uploadFileTasks)
        {
            // Example: Destination "/root/Destination" and Source "C:\Source" split into "C:" and
            // "Source", giving the remote path "/root/Destination/Source". RemoveEmptyEntries
            // makes "C:\Source\" give the same result.
            try
            {
                if (State != TaskState.Canceled && State != TaskState.Error)
                {
                    String[] split = Source.Split(new Char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                    String Rootfolder = split[split.Length - 1];
                    string destinationfolder = Destination + "/" + Rootfolder;

                    // If the remote folder does not exist yet, this returns null. Children then
                    // receive the path string instead of a Folder, and subfolders recurse under
                    // that string path.
                    Folder contentDestination = GetService().GetFile(destinationfolder);

                    DirectoryInfo thisDir = new DirectoryInfo(Source);

                    IEnumerable<DirectoryInfo> subDirs;
                    // When ShowHiddenFiles is false, both folders and files carrying the Hidden
                    // attribute are skipped. A folder holding only hidden items then counts as
                    // empty and is recorded for folder creation.
                    if (SettingsStore.GetInstance().settingsFile.GetBool("ShowHiddenFiles", false))
                        subDirs = thisDir.GetDirectories();
                    else
                        subDirs = thisDir.GetDirectories().Where(x => ((x.Attributes & FileAttributes.Hidden) == 0));

                    IEnumerable<FileInfo> files;
                    if (SettingsStore.GetInstance().settingsFile.GetBool("ShowHiddenFiles", false))
                        files = thisDir.GetFiles();
                    else
                        files = thisDir.GetFiles().Where(x => ((x.Attributes & FileAttributes.Hidden) == 0));

                    bool hasChilds = false;
                    foreach (FileInfo file in files)
                    {

                        if (State == TaskState.Canceled)
                            return;

                        if (State == TaskState.Error)
                            return;

                        UploadTask subtask;
                        if (contentDestination != null)
                            subtask = new UploadTask(contentDestination, file.FullName, this.ThisAccount, GetService(), this, overWriteData, resume, calculateChecksum, null);
                        else
                            subtask = new UploadTask(null, file.FullName, this.ThisAccount, GetService(), this, overWriteData, resume, calculateChecksum, destinationfolder);
                        // Subscribing here routes every child's status change to TaskStateChanged
                        // through OnSubtaskStatusChanged.
                        subtask.StatusChanged += OnSubtaskStatusChanged;

                        //add to list
                        uploadFileTasks.Add(subtask);

                        //Add to total size
                        this.Size += subtask.Size;

                        hasChilds = true;
                    }
                    // Notifying after each folder's files lets the displayed total grow while the
                    // walk is still running.
                    NotifyChanged();

                    foreach (DirectoryInfo dir in subDirs)
                    {
                        if (State == TaskState.Canceled)
                            return;

                        if (State == TaskState.Error)
                            return;

                        // The recursion is depth-first on the same thread and appends to the same
                        // list, so tasks come out in directory order.
                        if (contentDestination != null)
                            ListFilesFolders(contentDestination.GetDisplayPath(), dir.FullName, uploadFileTasks);
                        else
                            ListFilesFolders(destinationfolder, dir.FullName, uploadFileTasks);

                        hasChilds = true;
                    }

                    // Only folders with no listed files and no listed subfolders are recorded.
                    // Parents of a subfolder get created as part of that subfolder's path.
                    if (hasChilds == false)
                        directorycreatehelparray.Add(destinationfolder);

                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a directory that cannot be read, sets Error. The caller's
                // loop sees that State and returns, so the whole walk unwinds.
                SetErrorMessage(GetErrorTitle() + ": " + ex.Message);
                State = TaskState.Error;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Requests each recorded path with GetFolder until it returns non-null, making up to
        /// Retries attempts per path (default 6). After a failed attempt it sleeps 3^retryCount ×
        /// 300 ms if attempts remain. With 6 retries, attempt 1 waits 2700 ms and attempt 5 waits
        /// 218700 ms; after the sixth failure only the 333 ms pause runs and the loop moves to the
        /// next path.
        /// </summary>
        private void CreateFoldersDirectoryCreateHelper()
        {
            bool success = false;
            int retries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6);

            int retryCount = 1;
            foreach (string str in directorycreatehelparray)
            {
                retryCount = 1;
                success = false;
                while (success == false)
                {
                    if (retryCount > retries)
                        break;

                    if (State == TaskState.Canceled)
                        return;

                    if (State == TaskState.Error)
                        return;

                    // The error-message field doubles as the status text, so the user sees which
                    // folder is being requested.
                    SetErrorMessage(Localizer.GetInstance().Format("CREATINGFOLDER", str));
                    NotifyChanged();
                    success = (GetService().GetFolder(str) != null);
                    retryCount++;

                    if (success == false && retryCount <= retries)
                        Thread.Sleep((int)Math.Pow(3, retryCount) * 300);

                    Thread.Sleep(333);
                }
            }
        }

        /// <summary>
        /// Variant of ListFilesFolders that applies no hidden-item filter and walks each subfolder
        /// in its own thread-pool work item. On an exception it sets Error without a message.
        /// </summary>
        private void ListFilesFolderMultiThreaded(string Destination, string Source, List<UploadTask> uploadFileTasks)
        {
            try
            {
                if (State != TaskState.Canceled && State != TaskState.Error)
                {
                    String[] split = Source.Split(new Char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                    String Rootfolder = split[split.Length - 1];
                    string destinationfolder = Destination + "/" + Rootfolder;
                    Folder contentDestination = GetService().GetFile(destinationfolder);

                    string[] subDirs = Directory.GetDirectories(Source);
                    string[] files = Directory.GetFiles(Source);

                    bool hasChilds = false;
                    foreach (string file in files)
                    {
                        if (State == TaskState.Canceled)
                            return;

                        if (State == TaskState.Error)
                            return;

                        UploadTask subtask;
                        if (contentDestination != null)
                            subtask = new UploadTask(contentDestination, file, this.ThisAccount, GetService(), this, overWriteData, resume, calculateChecksum, null);                    
                        else     
                            subtask= new UploadTask(null, file, this.ThisAccount, GetService(), this, overWriteData, resume, calculateChecksum, destinationfolder);
                  
                        subtask.StatusChanged += OnSubtaskStatusChanged;

                        //add to list
                        uploadFileTasks.Add(subtask);

                        //Add to total size
                        this.Size += subtask.Size;

                        hasChilds = true;
                    }
                    NotifyChanged();

                    foreach (string folder in subDirs)
                    {
                        if (State == TaskState.Canceled)
                            return;

                        if (State == TaskState.Error)
                            return;

                        // Polls every 100 ms until one of the 8 walk slots frees, leaving early if
                        // the task is cancelled or fails.
                        while (ActiveChilds >= 8)
                        {
                            Thread.Sleep(100);

                            if (State == TaskState.Canceled)
                                return;

                            if (State == TaskState.Error)
                                return;
                        }

                        ActiveChilds++;

                        ThreadPool.QueueUserWorkItem(delegate(object x)
                            {
                                if (contentDestination != null)
                                    ListFilesFolderMultiThreaded(contentDestination.GetDisplayPath(), folder, uploadFileTasks);
                                else
                                    ListFilesFolderMultiThreaded(destinationfolder, folder, uploadFileTasks);

                                // Releases the slot that was taken before this work item was
                                // queued.
                                ActiveChilds--;
                            }
                        );
                        hasChilds = true;
                    }

                    if (hasChilds == false)
                    {
                        // Several concurrent walks can reach this point at once, so additions to
                        // the shared list happen under its lock.
                        lock (directorycreatehelparray)
                            directorycreatehelparray.Add(destinationfolder);
                    }
                    return;
                }
            }
            catch
            {
                State = TaskState.Error;
                NotifyChanged();
            }
        }

        private void CreateFoldersSimpleCall(string Destination, string Source, List<UploadTask> uploadFileTasks)
        {
            // Runs the top-level walk on the calling thread, then polls every 200 ms until all
            // queued subfolder walks have decremented the counter to zero. It stops waiting early
            // on cancel or error.
            ActiveChilds = 0;

            ListFilesFolderMultiThreaded(Destination, Source, uploadFileTasks);

            while (ActiveChilds > 0)
            {
                Thread.Sleep(200);

                if (State == TaskState.Canceled)
                    break;

                if (State == TaskState.Error)
                    break;
            }
        }

        private void OnSubtaskStatusChanged(TransferTask task)
        {
            // Relies on the sender being an UploadTask; the event carries its parent folder, null
            // and true.
            UploadTask File = task as UploadTask;
            if (TaskStateChanged != null)
                TaskStateChanged(File.GetParentFolder(), null, true);
        }

        private void Execute(object data)
        {
            if (DestinationItem == null)
            {
                // The path is tried as a file lookup first and as a folder lookup second.
                DestinationItem = GetService().GetFile(Destination) ?? GetService().GetFolder(Destination);
            }

            if (ThisAccount == null)
                ThisAccount = new CopyBatch(DestinationItem, new List<string>() { Source }, ConflictAction.Any);

            if (DestinationItem == null)
            {
                State = TaskState.Error;
                return;
            }

            List<UploadTask> taskList = new List<UploadTask>();
            this.Size = 0;
            // The localized calculating message is shown as status while the tree is walked.
            SetErrorMessage(Localizer.GetInstance()["CALCULATING"]);
            NotifyChanged();

            ListFilesFolders(DestinationItem.GetDisplayPath(), Source, taskList);

            if (State == TaskState.Canceled)
                return;

            if (State == TaskState.Error)
                return;

            //Create folder that does not contain any file to make directory trees identical
            CreateFoldersDirectoryCreateHelper();
            // Clears the folder-creation status text left by the helper above.
            SetErrorMessage("");
            NotifyChanged();

            // On a restart, SubTasks already exists. Children that are Canceled, Finished or in
            // Error are collected under the lock and removed from the transfer settings
            // afterwards, so the removal happens outside the enumeration of SubTasks.
            if (SubTasks == null)
                SubTasks = new List<TransferTask>();
            else
            {
                List<TransferTask> cancelTasks = new List<TransferTask>();
                lock (this.SubTasks)
                {
                    foreach (TransferTask t in this.SubTasks)
                        if (t.State == TaskState.Canceled || t.State == TaskState.Finished || t.State == TaskState.Error)
                            cancelTasks.Add(t);
                }
                foreach (TransferTask p in cancelTasks)
                    TransferManager.GetInstance().GetSettings().RemoveTaskEverywhere(p);
            }

            State = TaskState.Queued;
            NotifyChanged();

            TransferTask Task1 = null;
            // A freshly built task whose Source and Destination match an existing subtask is not
            // inserted; the existing one is resumed instead. If several match, the last one found
            // is used.
            foreach (UploadTask T in taskList)
            {
                Task1 = null;
                lock (this.SubTasks)
                {
                    foreach (TransferTask t in this.SubTasks)
                    {
                        if (t.Source == T.Source && t.Destination == T.Destination)
                            Task1 = t;
                    }
                }

                if (Task1 == null)
                {
                    // InsertTask receives this task as the second argument, which adds the new
                    // file task under this folder task.
                    TransferManager.GetInstance().GetSettings().InsertTask(T, this);
                }
                else
                    Task1.Resume();
            }
        }

        public override bool CanPause()
        {
            // The folder task can be paused only while it is Queued.
            if (this.State == TaskState.Queued)
                return true;

            return false;
        }

        public override bool CanResume()
        {
            // The folder task can be resumed only while it is Started.
            if (this.State == TaskState.Started)
                return true;

            return false;
        }

        public override void Pause()
        {
            if (CanPause() && this.SubTasks != null)
            {
                lock (this.SubTasks)
                {
                    LockSubtasks(true);
                    foreach (TransferTask t in this.SubTasks)
                    {
                        // Only children that report CanPause are paused, so finished or failed
                        // children keep their state.
                        if (t.CanPause())
                            t.Pause();
                    }
                    LockSubtasks(false);

                    TransferTask.ArrangeTasks(this);
                }
            }
        }

        public override void Resume()
        {
            if (CanResume())
            {
                lock (this.SubTasks)
                {
                    LockSubtasks(true);
                    foreach (TransferTask t in this.SubTasks)
                    {
                        if (t.CanResume())
                            t.Resume();
                    }
                    LockSubtasks(false);
                    TransferTask.ArrangeTasks(this);
                }
            }
        }

        public override bool IsUnfinished()
        {
            // A task with no subtasks counts as unfinished, which covers the time before Execute
            // has inserted any children. Otherwise it is unfinished while any child is.
            if (this.SubTasks == null || this.SubTasks.Count == 0)
                return true;

            lock (SubTasks)
            {
                foreach (TransferTask T in SubTasks)
                {
                    if (T.IsUnfinished() == true)
                        return true;
                }
            }

            return false;

        }

        public override bool CanRetry()
        {
            // Retry is not offered; Restart instead reruns Start, which walks the tree again and
            // reuses subtasks that match.
            return false;
        }

        public override void Restart()
        {
            // This runs the whole Start path again: GettingLink state, a fresh walk, the folder
            // requests, then the reuse or insert of file tasks.
            this.Start();
        }

        /// <summary>
        /// Writes a Task element with type UploadFolder. It holds one property element each for
        /// State, Destination, Source and Size, one carrying both Account and Provider, and a
        /// Subtasks element into which each child writes its own XML.
        /// </summary>
        public override void SaveToXml(XmlElement element)
        {
            XmlDocument doc = element.OwnerDocument;

            XmlElement Task = doc.CreateElement("Task");
            XmlAttribute attr = doc.CreateAttribute("type");
            attr.Value = "UploadFolder";
            Task.Attributes.Append(attr);

            XmlElement property = doc.CreateElement("property");
            attr = doc.CreateAttribute("State");
            attr.Value = this.State.ToString();
            property.Attributes.Append(attr);
            Task.AppendChild(property);

            property = doc.CreateElement("property");
            attr = doc.CreateAttribute("Destination");
            attr.Value = this.Destination;
            property.Attributes.Append(attr);
            Task.AppendChild(property);

            property = doc.CreateElement("property");
            attr = doc.CreateAttribute("Source");
            attr.Value = this.Source;
            property.Attributes.Append(attr);
            Task.AppendChild(property);

            property = doc.CreateElement("property");
            attr = doc.CreateAttribute("Size");
            attr.Value = this.Size.ToString();
            property.Attributes.Append(attr);
            Task.AppendChild(property);

            property = doc.CreateElement("property");
            attr = doc.CreateAttribute("Account");
            attr.Value = GetService().Account.Name;
            property.Attributes.Append(attr);
            attr = doc.CreateAttribute("Provider");
            attr.Value = GetService().Account.Provider;
            property.Attributes.Append(attr);
            Task.AppendChild(property);

            XmlElement subs = doc.CreateElement("Subtasks");
            if (SubTasks != null)
            {
                lock (SubTasks)
                {
                    foreach (TransferTask T in SubTasks)
                        T.SaveToXml(subs);
                }
            }
            Task.AppendChild(subs);

            element.AppendChild(Task);
        }

        public override System.Drawing.Image GetDestinationIcon()
        {
            // With a service the icon is the provider's thumbnail; without one, null is returned.
            if (GetService() != null)
                return GetService().Provider.GetThumbnail();

            return null;
        }

        public override System.Drawing.Image GetSourceIcon()
        {
            // The source side is always local, so a fixed small shell icon is converted to a
            // bitmap.
            return ShellIconProvider.GetInstance().GetIcon(".MYCOMPUTER", IconSize.Small).ToBitmap();
        }
    }
}
