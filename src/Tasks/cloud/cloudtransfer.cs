/*
 * Copies one file from a source cloud account into a destination folder by piping a download
 * stream into an upload through a shared TransferStream. Restart does the setup on a thread-pool
 * thread. It resolves any missing source or destination, opens the download, asks the resolver how
 * to handle name conflicts, and then starts both operations. The download's completion handler
 * finishes the stream and cancels the upload if the download fails. The upload's completion
 * handler sets the final state and refreshes the destination. Pause and Cancel both work by
 * cancelling the download; the `cancelling` flag and the Paused state decide how the resulting
 * events are reported.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Xml;
using CloudDrive.Sync;
using CloudSearch;
using CloudTransfer2;
using Configuration2;
using Conflicts;
using Core;
using Download2;
using Events;
using FileSystem;
using FolderCopyResolution;
using Folders;
using ProcessState;
using Progress;
using Shared.Helpers;
using Storage.Merged;
using Streams;
using TransferHost;
using Transfers;
using Transfers2;

namespace Transfers.Copying
{
    /// <summary>
    /// Copies a file into a folder, streaming it from the source
    /// account to the destination account
    /// </summary>
    internal class FileTransferTask : TransferTask
    {

        FileEntry sourceFile;
        Folder destinationFolder;
        /// <summary>
        /// Throttles progress updates. MinValue lets the first upload notification after a start
        /// through at once.
        /// </summary>
        private DateTime previousDataNotifyTime = DateTime.MinValue;
        /// <summary>
        /// Buffer that the download writes into and the upload reads from. It is recreated on each
        /// Restart and closed and nulled when the upload completes.
        /// </summary>
        private TransferStream writer;
        /// <summary>
        /// Set when a cancel has been requested, so later failures are reported as cancellation
        /// rather than as errors.
        /// </summary>
        private bool cancelling = false;
        private FileTransferBase uploadOperation;
        private bool deleteAfterTransfer;
        private StreamTransfer downloadOperation;
        /// <summary>
        /// Decides the conflict action for the source file. Restart rebuilds it when it has to look
        /// up the destination by path.
        /// </summary>
        private FolderCopyResolver resolver;
        private CloudFileService sourceService;

        public CloudFileService GetSourceAccount()
        {
            return sourceService;
        }

        public Folder GetDestinationFolder()
        {
            return destinationFolder;
        }

        /// <summary>
        /// Null before the upload is created and again after it completes, because the upload
        /// completion handler clears uploadOperation.
        /// </summary>
        public override CloudDrive2 GetTargetDrive()
        {
            if (uploadOperation != null && uploadOperation.GetOwner() != null)
                return uploadOperation.GetOwner().GetHost();
            return null;
        }

        /// <summary>
        /// Source and destination may be null; then only the display paths are kept, and Restart
        /// resolves the objects later. destinationPath is used only when destinationFolder is null.
        /// </summary>
        public FileTransferTask(FileEntry source, Folder destinationFolder, FolderCopyResolver resolver, CloudFileService service, TransferTask parent, bool deleteAfterTransfer, string destinationPath = null)
            : base(service, parent)
        {
            this.resolver = resolver;
            State = TaskState.Ready;
            Operation = TransferOperation.Copy;

            this.sourceFile = source;
            this.destinationFolder = destinationFolder;

            if (source != null)
                Source = source.GetDisplayPath();

            if (destinationFolder != null)
                Destination = destinationFolder.GetDisplayPath();
            else if (destinationPath != null)
                Destination = destinationPath;

            NotifyChanged();

            this.deleteAfterTransfer = deleteAfterTransfer;

            if (source != null)
                Size = source.Size;

            sourceService = TransferManager.GetInstance().GetManagerForReference(sourceFile);
        }

        /// <summary>
        /// Every call counts as a retry, including the first one made through Start. All lookups
        /// and network work run on a thread-pool thread, so the caller returns at once.
        /// </summary>
        public override void Restart()
        {
            Retries++;
            State = TaskState.GettingLink;
            NotifyChanged();
            ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
            {
                SetErrorMessage("");

                // A new stream is made on every attempt so data from a previous attempt is not
                // reused.
                writer = new TransferStream(262144);
                // Stays zero, so each attempt transfers the file from its first byte.
                long restartAt = 0;
                cancelling = false;

                try
                {
                    // Re-resolves the source entry from its stored display path.
                    if (sourceFile == null)
                        sourceFile = sourceService.getEntity(Source) as FileEntry;

                    if (sourceFile == null)
                    {
                        SetError("Source file not found");
                        return;
                    }

                    if (destinationFolder == null)
                    {
                        // Lookups on the destination service are serialized by locking the service
                        // object.
                        lock (GetService())
                        {
                            if (Destination == null)
                            {
                                SetError("Destination folder not found");
                                return;
                            }

                            // The destination path is tried with GetFile first and with GetFolder
                            // only if that gives null.
                            destinationFolder = GetService().GetFile(Destination);
                            if (destinationFolder == null)
                                destinationFolder = GetService().GetFolder(Destination);
                        }

                        if (destinationFolder != null)
                            resolver = new FolderCopyResolver(destinationFolder, new List<StorageNode>() { sourceFile }, ConflictAction.Ask);
                    }

                    if (destinationFolder == null)
                    {
                        SetError("Destination folder not found");
                        return;
                    }

                    string destFileName = sourceFile.Name;

                    // OpenStream may change destFileName through ref, and the changed name is the
                    // one uploaded.
                    downloadOperation = sourceFile.OpenStream(ref destFileName);
                    downloadOperation.Completed += new AsyncCompletedEventHandler(handleOperationCompleted);
                    downloadOperation.ProgressChanged += new ProgressHandler(handleDownloadNotify);

                    // Conflict resolution may block, so pause and cancel are checked right after
                    // it and before any data moves.
                    ConflictAction action = resolver.GetCopyAction(sourceFile);

                    // A Pause or Cancel that arrived during setup ends the attempt here, leaving
                    // the state those methods set.
                    if ((State == TaskState.Paused) || (State == TaskState.Cancelled) || cancelling)
                        return;

                    // Both Cancel and Skip end the task as Cancelled with no error message.
                    if (action == ConflictAction.Cancel || action == ConflictAction.Skip)
                    {
                        State = TaskState.Cancelled;
                        return;
                    }

                    // Only Rename changes the target name; every other action keeps destFileName,
                    // which may match an existing item.
                    if (action == ConflictAction.Rename)
                        destFileName = CommonHelpers.GetUniqueItemName(destinationFolder, destFileName);

                    State = TaskState.Running;
                    StartTime = DateTime.Now;
                    previousDataNotifyTime = DateTime.MinValue;

                    // A false result means the download did not start. The cancelling flag
                    // separates a user cancel from a connection failure. In the cancel branch the
                    // state is set to Cancelled first, so the SetError call that follows leaves it
                    // unchanged.
                    if (!downloadOperation.Transfer(writer, restartAt))
                    {
                        if (cancelling)
                        {
                            State = TaskState.Cancelled;
                            SetError("");
                        }
                        else
                        {
                            SetError(Localizer.GetInstance()["ERRORCONNECTING"]);
                        }
                        return;
                    }

                    // The stream length is set from the source size before the upload is created
                    // from it.
                    writer.SetLength(sourceFile.Size);

                    uploadOperation = destinationFolder.AddFile(writer, destFileName,
                        sourceFile.Size, sourceFile.GetCreatedAt(), sourceFile.GetModifiedAt(), "");

                    if (uploadOperation == null)
                    {
                        SetError("Destination folder not found");
                        return;
                    }

                    uploadOperation.Completed += new AsyncCompletedEventHandler(handleUploadCompleted);
                    uploadOperation.Progress += new ProgressHandler(handleTransferNotify);

                    // If the upload cannot start, the download is cancelled so it stops filling
                    // the buffer.
                    if (!uploadOperation.Execute())
                    {
                        SetError(Localizer.GetInstance()["ERRORCONNECTING"]);
                        if (downloadOperation != null)
                            downloadOperation.Cancel();
                    }

                }
                catch (Exception ex)
                {
                    // Any exception becomes an error message, unless the task is already Paused or
                    // Cancelled.
                    SetError(ex.Message);
                }
            }), destinationFolder);
        }

        /// <summary>
        /// Upload progress is what the task displays. Updates are published at most about every 300
        /// ms, but a 100% report always goes through. For example, with notifications every 100 ms
        /// only about one in three reaches the UI.
        /// </summary>
        void handleTransferNotify(object sender, ProgressEventArgs e)
        {
            if (StartTime == DateTime.MinValue)
                StartTime = DateTime.UtcNow;

            if ((DateTime.UtcNow - previousDataNotifyTime > new TimeSpan(0, 0, 0, 0, 300)) || (e.ProgressPercentage == 100))
            {
                Progress = e.ProgressPercentage;
                Size = e.TotalBytes;
                SetTransferredBytes(e.BytesReceived);
                SessionBytes = e.SessionBytes;
                NotifyChanged();
                UpdateSpeed();
                previousDataNotifyTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// While Ready, a pending cancel turns any error into Cancelled. A Paused or Cancelled task
        /// keeps its state and drops the message. Any other state becomes Error.
        /// </summary>
        protected void SetError(string message)
        {
            if (State == TaskState.Ready && cancelling)
            {
                State = TaskState.Cancelled;
                NotifyChanged();
                return;
            }

            if ((State != TaskState.Paused) && (State != TaskState.Cancelled))
            {
                SetErrorMessage(message);
                State = TaskState.Error;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Runs once per upload, for success, failure or cancel. Speed counters are reset and the
        /// buffer is closed in all three cases.
        /// </summary>
        private void handleUploadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            SessionBytes = 0L;
            SpeedSamples.Clear();
            SetSpeed(0d);

            if (writer != null)
                writer.Close();
            writer = null;

            if (e.Cancelled)
            {
                // A cancel caused by Pause or by an earlier error keeps that state. OnCompleted is
                // raised only when the task becomes Cancelled here.
                if ((State != TaskState.Paused) && (State != TaskState.Error))
                {
                    State = TaskState.Cancelled;
                    OnCompleted();
                }
                NotifyChanged();
            }
            else
            {
                if (e.Error == null)
                {
                    Progress = 100;
                    State = TaskState.Completed;

                    // The destination is reloaded or refreshed so the new file shows up. The
                    // branch depends on whether the upload is still active and has an owner.
                    if (uploadOperation.IsActive())
                    {
                        if (uploadOperation.GetOwner() != null)
                        {
                            uploadOperation.GetOwner().IsLoaded();
                            (GetDestinationFolder() as MergedFolder).Refresh();
                        }
                        else
                        {
                            GetDestinationFolder().IsLoaded();
                        }
                    }
                    else
                    {
                        (GetDestinationFolder() as MergedFolder).Refresh();
                    }

                    if (deleteAfterTransfer)
                    {
                        // A move is done by handing the source file to the source service's queue
                        // after a successful copy.
                        sourceService.EnqueueItems(new StorageNode[] { sourceFile }, false);
                    }

                    NotifyChanged();
                }
                else
                {
                    // On upload failure the download is stopped so it no longer writes into the
                    // closed buffer.
                    if (downloadOperation != null)
                        downloadOperation.Cancel();

                    SetError(e.Error.Message);
                }

                OnCompleted();

                // Size is reported as transferred for both success and failure, provided the
                // upload has an owner.
                if (uploadOperation.GetOwner() != null)
                    GetService().ReportBytesTransferred(Size, uploadOperation.GetOwner().GetHost());
            }

            // Clearing both operations means a later Cancel or Pause cannot reach the finished
            // operations.
            uploadOperation = null;
            downloadOperation = null;
        }

        /// <summary>
        /// Download progress is subscribed but ignored; progress comes from the upload side only.
        /// </summary>
        void handleDownloadNotify(object sender, ProgressEventArgs e)
        {
        }

        /// <summary>
        /// Download completion handler. A cancel or error on the download side is passed on to the
        /// upload, setting cancelling first so the upload's failure is not treated as a new error.
        /// </summary>
        private void handleOperationCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                if (uploadOperation != null)
                {
                    cancelling = true;
                    uploadOperation.Cancel();
                }
                if ((State != TaskState.Paused) && (State != TaskState.Error))
                {
                    State = TaskState.Cancelled;
                }
                NotifyChanged();
            }
            else if (e.Error != null)
            {
                if (State != TaskState.Error)
                    SetError(e.Error.Message);

                if (uploadOperation != null)
                {
                    cancelling = true;
                    uploadOperation.Cancel();
                }
            }

            // Runs for success, cancel and error alike, telling the buffer that no more data will
            // be written.
            if (writer != null)
                writer.FinishWriting();
        }

        /// <summary>
        /// Idle states become Cancelled at once, and Completed is left untouched. For a running
        /// task with a download, only the download is cancelled, and handleOperationCompleted sets
        /// the final state. Without a download yet, the task is marked Cancelled directly, and
        /// Restart's state check then stops the setup.
        /// </summary>
        public override void Cancel()
        {
            if (State == TaskState.Ready || State == TaskState.Error || State == TaskState.Paused)
                State = TaskState.Cancelled;
            if (State == TaskState.Completed)
                return;
            if ((State == TaskState.Running) || (State == TaskState.GettingLink))
            {
                if (downloadOperation != null)
                {
                    cancelling = true;
                    downloadOperation.Cancel();
                }
                else
                {
                    State = TaskState.Cancelled;
                    NotifyChanged();
                }
            }

            NotifyChanged();
        }

        /// <summary>
        /// Ready counts as pausable, so a queued task can be paused before it starts.
        /// </summary>
        public override bool CanPause()
        {
            if ((State == TaskState.Running) || (State == TaskState.GettingLink) || (State == TaskState.Ready))
                return true;
            return false;
        }

        public override bool CanResume()
        {
            if (State == TaskState.Paused)
                return true;
            return false;
        }

        public override void Pause()
        {
            if (CanPause())
            {
                // Paused is set before the download is cancelled. The resulting completion events
                // and SetError calls then keep Paused instead of switching to Cancelled or Error.
                State = TaskState.Paused;
                NotifyChanged();
                if (downloadOperation != null)
                    downloadOperation.Cancel();
            }

        }

        /// <summary>
        /// Resume only returns the task to Ready; no work runs until Start or Restart is called.
        /// </summary>
        public override void Resume()
        {
            if (CanResume())
            {
                State = TaskState.Ready;
                NotifyChanged();
            }
        }

        /// <summary>
        /// Cancelled and Error count as unfinished; only Completed does not.
        /// </summary>
        public override bool IsUnfinished()
        {
            if (State != TaskState.Completed)
                return true;
            return false;
        }

        public override bool IsIdle()
        {
            if ((State != TaskState.Running) && (State != TaskState.GettingLink))
                return true;
            return false;
        }

        public override void Start()
        {
            Restart();
        }

        /// <summary>
        /// Builds one Task element of type Transfer with property children, one attribute each,
        /// except the account entries, which also carry a provider. The node is appended only at
        /// the end, so if anything throws, such as a missing account, nothing is written.
        /// </summary>
        public override void SaveToXml(XmlElement parameter)
        {
            try
            {
                XmlDocument doc = parameter.OwnerDocument;

                XmlElement node = doc.CreateElement("Task");
                XmlAttribute attr = doc.CreateAttribute("type");
                attr.Value = "Transfer";
                node.Attributes.Append(attr);

                XmlElement prop;
                prop = doc.CreateElement("property");
                attr = doc.CreateAttribute("State");
                attr.Value = State.ToString();
                prop.Attributes.Append(attr);
                node.AppendChild(prop);

                prop = doc.CreateElement("property");
                attr = doc.CreateAttribute("Destination");
                attr.Value = Destination;
                prop.Attributes.Append(attr);
                node.AppendChild(prop);

                prop = doc.CreateElement("property");
                attr = doc.CreateAttribute("Source");
                attr.Value = Source;
                prop.Attributes.Append(attr);
                node.AppendChild(prop);

                prop = doc.CreateElement("property");
                attr = doc.CreateAttribute("Size");
                attr.Value = Size.ToString();
                prop.Attributes.Append(attr);
                node.AppendChild(prop);

                prop = doc.CreateElement("property");
                attr = doc.CreateAttribute("DestAccount");
                attr.Value = GetService().Account.Name;
                prop.Attributes.Append(attr);
                attr = doc.CreateAttribute("DestProvider");
                attr.Value = GetService().Account.Provider;
                prop.Attributes.Append(attr);
                node.AppendChild(prop);


                prop = doc.CreateElement("property");
                attr = doc.CreateAttribute("SourceAccount");
                attr.Value = sourceService.Account.Name;
                prop.Attributes.Append(attr);
                attr = doc.CreateAttribute("SourceProvider");
                attr.Value = sourceService.Account.Provider;
                prop.Attributes.Append(attr);
                node.AppendChild(prop);


                parameter.AppendChild(node);
            }
            catch { }
        }

        /// <summary>
        /// Icons come from the provider's thumbnail, or null when there is no service.
        /// </summary>
        public override Image GetDestinationIcon()
        {
            if (GetService() != null)
                return GetService().Provider.GetThumbnail();
            return null;
        }

        public override Image GetSourceIcon()
        {
            if (sourceService != null)
                return sourceService.Provider.GetThumbnail();
            return null;
        }
    }
}
