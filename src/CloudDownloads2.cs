/*
 * Deletes a batch of storage nodes as a single transfer task on a thread-pool worker. Start clears
 * the cancel flag and queues DeleteItems, which walks the nodes in order, records each successful
 * node and adds up its size, and updates Source and Progress as it goes. Cancel only sets a flag
 * that is checked before each node, so a node already being deleted finishes first. The run ends
 * as Completed, Error or Cancelled before OnCompleted is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CloudDrive.Sync;
using Core;
using ProcessState;
using Results2;
using TransferHost;

namespace CloudDownloads2
{
    internal class BatchDownloadTask : Transfers.TransferTask
    {
        /// <summary>
        /// Nodes handled by each run; there must be at least one, since the constructor reads
        /// nodes[0].
        /// </summary>
        private StorageNode[] items;

        private bool cancelRequested;

        /// <summary>
        /// Replaced by a new list at the start of every run, so it only holds the nodes deleted in
        /// the latest run.
        /// </summary>
        private List<StorageNode> completedFiles = new List<StorageNode>();

        private string folder;

        [System.Runtime.CompilerServices.SpecialName]
        public List<StorageNode> GetCompletedFiles()
        {
            return this.completedFiles;
        }

        [System.Runtime.CompilerServices.SpecialName]
        private void SetCompletedFiles(List<StorageNode> value)
        {
            this.completedFiles = value;
        }

        public string Folder
        {
            get
            {
                return this.folder;
            }
            private set
            {
                this.folder = value;
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int GetFileCount()
        {
            return this.items.Length;
        }

        /// <summary>
        /// Source and Folder start from the first node while Size stays zero; Source is later
        /// overwritten with each node's path as the worker reaches it.
        /// </summary>
        public BatchDownloadTask(StorageNode[] nodes, CloudFileService service) : base(service, null)
        {
            this.Operation = TransferOperation.Delete;
            this.Destination = "";
            this.State = TaskState.Queued;
            this.Source = nodes[0].GetDisplayPath();
            this.Folder = nodes[0].GetParentFolder()?.GetDisplayPath();
            this.Size = 0L;
            this.items = nodes;
            this.NotifyChanged();
        }

        public override void Start()
        {
            this.Retries++;
            this.cancelRequested = false;
            this.State = TaskState.GettingLink;
            this.NotifyChanged();
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.DeleteItems));
        }

        public override void Cancel()
        {
            this.cancelRequested = true;
        }

        private void DeleteItems(object state)
        {
            this.State = TaskState.Transferring;
            this.NotifyChanged();
            bool allDeleted = true;
            try
            {
                this.Progress = 0;
                int done = 0;
                long deletedBytes = 0L;
                this.SetCompletedFiles(new List<StorageNode>());
                foreach (StorageNode node in this.items)
                {
                    if (this.cancelRequested)
                        break;
                    this.Source = node.GetDisplayPath();
                    Result result = node.Delete();
                    // One failed node makes the batch end in Error, yet the loop still tries the
                    // remaining nodes.
                    allDeleted = allDeleted && (bool)result;
                    if ((bool)result)
                    {
                        this.GetCompletedFiles().Add(node);
                        deletedBytes += node.Size;
                    }
                    else
                    {
                        this.SetErrorMessage(result.GetMessage());
                    }
                    done++;
                    // Percent of nodes handled, failures included: after 3 of 4 nodes this is 3 /
                    // 4 * 100 = 75.
                    this.Progress = (int)((float)done / (float)this.items.Count<StorageNode>() * 100f);
                    this.NotifyChanged();
                }
                // The total size of the deleted nodes goes to the service once, after the loop,
                // and not at all when an exception ends the loop early.
                this.GetService().ReportBytesTransferred(deletedBytes, null);
            }
            catch (Exception ex)
            {
                this.SetErrorMessage(ex.Message);
                this.State = TaskState.Error;
                allDeleted = false;
            }
            // A cancel request overrides both success and failure, including an error set in the
            // catch block above.
            if (!this.cancelRequested)
            {
                this.Progress = 100;
                this.NotifyChanged();
                if (allDeleted)
                {
                    this.State = TaskState.Completed;
                }
                else
                {
                    this.State = TaskState.Error;
                }
            }
            else
            {
                this.State = TaskState.Cancelled;
            }
            this.OnCompleted();
        }

        /// <summary>
        /// Allowed from every state except Completed and the two active ones, so Queued, Error and
        /// Cancelled tasks can be run again.
        /// </summary>
        public override bool CanRetry()
        {
            if (this.State != TaskState.Completed && this.State != TaskState.GettingLink && this.State != TaskState.Transferring)
            {
                return true;
            }
            return false;
        }

        public override bool IsIdle()
        {
            if (this.State != TaskState.Transferring && this.State != TaskState.GettingLink)
            {
                return true;
            }
            return false;
        }

        public override void Restart()
        {
            this.Start();
        }
    }
}
