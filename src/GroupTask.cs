/*
 * Combines a list of transfer tasks into one aggregate task whose operation, source and
 * destination come from the first subtask. When that subtask handles single items, the source is
 * cut back to a parent folder. Cancel, pause and resume are forwarded to the subtasks while
 * holding a lock on the subtask list. State queries are answered by asking whether any subtask
 * matches. The group does no transfer work itself: Start and Restart are empty and CanRetry is
 * always false.
 */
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
    using ProcessState;
    internal class GroupTask : TransferTask
    {
        /// <summary>
        /// The list must contain at least one task, because subtasks[0] is read unconditionally.
        /// Null source and destination go to the base and are assigned below.
        /// </summary>
        public GroupTask(List<TransferTask> subtasks)
            : base(null, null)
        {
            this.SubTasks = subtasks;
            this.Operation = subtasks[0].Operation;

            this.UpdateProgress();
            // Folder-level tasks copy the first subtask's source and destination unchanged; other
            // kinds derive a folder-style source.
            if (!(subtasks[0] is FolderDownloadTask)
                && !(subtasks[0] is FolderUploadTask)
                && !(subtasks[0] is FolderTransferTask))
            {
                if (subtasks[0] is SingleFileDownloadTask)
                {
                    // For example, a source of "docs/report.pdf" becomes "docs", while the
                    // destination is the subtask's local name.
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
                    // A batch download has no single destination here, so an empty string is
                    // stored.
                    this.Destination = string.Empty;
                }
                else if (subtasks[0] is BasicTaskVariantB)
                {
                    this.Source = (subtasks[0] as BasicTaskVariantB).GetParentFolder().GetDisplayPath();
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

        /// <summary>
        /// The forward slash is checked first, so "C:\x/y\z" cuts at its last '/' and gives "C:\x".
        /// "a/" gives "a", and "/file" gives an empty string. A path with no separator is returned
        /// unchanged.
        /// </summary>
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

        public override void Start()
        {
        }

        public override bool IsUnfinished()
        {
            // The group stays unfinished while any subtask is. A null or empty list also counts as
            // unfinished.
            if (this.SubTasks != null && this.SubTasks.Count > 0)
            {
                lock (this.SubTasks)
                {
                    return this.SubTasks.Any(t => t.IsUnfinished());
                }
            }

            return true;
        }

        public override void Cancel()
        {
            // The group is marked canceled and notified before the subtasks are touched, so its
            // own state changes even when there are none.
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

        public override void Restart()
        {
        }

        public override bool CanResume()
        {
            // Unlike CanPause, this returns false when there are no subtasks.
            if (this.SubTasks != null && this.SubTasks.Count > 0)
            {
                lock (this.SubTasks)
                {
                    return this.SubTasks.Any(t => t.CanResume());
                }
            }

            return false;
        }

        public override void Resume()
        {
            // CanResume returns false for a null list, so this check also keeps the lock below
            // from running on null.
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
            }
        }

        public override bool CanPause()
        {
            if (this.SubTasks != null && this.SubTasks.Count > 0)
            {
                lock (this.SubTasks)
                {
                    return this.SubTasks.Any(t => t.CanPause());
                }
            }

            return true;
        }

        public override void Pause()
        {
            if (this.CanPause())
            {
                // Only subtasks that report they can pause are paused; the others are left as they
                // are.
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
            }
        }
    }
}
