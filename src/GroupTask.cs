namespace CloudTasks
{
    using CloudDownload;

    using Transfers.Copying;

    using CloudTransfer;

    using FolderUpload;

    using CloudFileDownloads;



    using CloudUpload2;

    using CloudDownloads2;

    using Transfers.Links;


    using System.Collections.Generic;

    using System.Linq;
    using Transfers;
    internal class GroupTask : TransferTask
    {
        public GroupTask(List<TransferTask> subtasks)
            : base(null, null)
        {
            this.SubTasks = subtasks;
            this.Operation = subtasks[0].Operation;

            this.InitializeTask();
            if (!(subtasks[0] is FolderDownloadTask)
                && !(subtasks[0] is FolderUploadTask)
                && !(subtasks[0] is FolderTransferTask))
            {
                if (subtasks[0] is SingleFileDownloadTask)
                {
                    this.Source = GetParentPath(subtasks[0].Source);
                    this.Destination =
                        (subtasks[0] as SingleFileDownloadTask).GetLocalName();
                }
                else if (subtasks[0] is UploadTask || subtasks[0] is FileTransferTask)
                {
                    this.Source = GetParentPath(subtasks[0].Source);
                    this.Destination = subtasks[0].Destination;
                }
                else if (subtasks[0] is BatchDownloadTask)
                {
                    this.Source = (subtasks[0] as BatchDownloadTask).Folder;
                    this.Destination = string.Empty;
                }
                else if (subtasks[0] is BasicTaskVariantB)
                {
                    this.Source = (subtasks[0] as BasicTaskVariantB).GetSourceFolder().GetDisplayPath();
                    this.Destination = (subtasks[0] as BasicTaskVariantB).GetDestinationFolder().GetDisplayPath();
                }
                else if (subtasks[0] is LinkDownloadTask)
                {
                    this.Source = (subtasks[0] as LinkDownloadTask).GetParentFolder()
                        .GetDisplayPath();
                    this.Destination =
                        (subtasks[0] as LinkDownloadTask).GetDestinationFolder().GetDisplayPath();
                }
                else
                {
                    this.Source = subtasks[0].Source;
                    this.Destination = subtasks[0].Destination;
                }
            }
            else
            {
                this.Source = subtasks[0].Source;
                this.Destination = subtasks[0].Destination;
            }
        }

        private string GetParentPath(string path)
        {
            if (path.Contains("/"))
            {
                return path.Substring(0, path.LastIndexOf('/'));
            }
            else if (path.Contains("\\"))
            {
                return path.Substring(0, path.LastIndexOf('\\'));
            }

            return path;
        }

        public override bool CanRetry()
        {
            return false;
        }

        public override void StartResolving()
        {
        }

        public override bool IsDone()
        {
            if (this.SubTasks != null && this.SubTasks.Count > 0)
            {
                lock (this.SubTasks)
                {
                    return this.SubTasks.Any(t => t.IsDone());
                }
            }

            return true;
        }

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

        public override void Retry()
        {
        }

        public override bool IsPaused()
        {
            if (this.SubTasks != null && this.SubTasks.Count > 0)
            {
                lock (this.SubTasks)
                {
                    return this.SubTasks.Any(t => t.IsPaused());
                }
            }

            return false;
        }

        public override void Resume()
        {
            if (this.IsPaused())
            {
                lock (this.SubTasks)
                {
                    foreach (TransferTask task in this.SubTasks)
                    {
                        if (task.IsPaused())
                        {
                            task.Resume();
                        }
                    }
                }
            }
        }

        public override bool IsFinished()
        {
            if (this.SubTasks != null && this.SubTasks.Count > 0)
            {
                lock (this.SubTasks)
                {
                    return this.SubTasks.Any(t => t.IsFinished());
                }
            }

            return true;
        }

        public override void Pause()
        {
            if (this.IsFinished())
            {
                lock (this.SubTasks)
                {
                    foreach (TransferTask task in this.SubTasks)
                    {
                        if (task.IsFinished())
                        {
                            task.Pause();
                        }
                    }
                }
            }
        }
    }
}
