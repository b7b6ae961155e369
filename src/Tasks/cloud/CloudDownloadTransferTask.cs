/*
 * Runs a move of a cloud item as a queued task. The constructor records the item, its current
 * parent and the target folder, fills the display paths and sets the state to Ready. Start or
 * Restart sets GettingLink and queues RunMove on the thread pool. RunMove sets Running, calls
 * MoveTo and ends in Completed or Error. IsUnfinished and IsIdle read the same State field that
 * the pool thread writes.
 */
using System.Drawing;
using System.Threading;
using CloudDrive.Sync;
using Core;
using Folders;
using ProcessState;
using Results2;
using TransferHost;
using Transfers;

namespace Transfers.Links
{
    /// <summary>
    /// Moves an item of a cloud account into another folder.
    /// </summary>
    internal class LinkDownloadTask : TransferTask
    {
        private StorageNode sourceItem;
        private Folder destinationFolder;
        /// <summary>
        /// This is set once in the constructor and never updated here, so it keeps the parent that
        /// was read before the move.
        /// </summary>
        private Folder parentFolder;

        public StorageNode GetSourceItem()
        {
            return sourceItem;
        }

        public Folder GetDestinationFolder()
        {
            return destinationFolder;
        }

        public Folder GetParentFolder()
        {
            return parentFolder;
        }

        private void SetParentFolder(Folder folder)
        {
            parentFolder = folder;
        }

        public LinkDownloadTask(StorageNode source, Folder destinationFolder, CloudFileService service)
            : base(service, null)
        {
            Operation = TransferOperation.Move;

            this.sourceItem = source;

            SetParentFolder(source.GetParentFolder());

            this.destinationFolder = destinationFolder;

            this.Destination = destinationFolder.GetDisplayPath();

            this.Source = sourceItem.GetDisplayPath();

            State = TaskState.Ready;

            // Size stays zero because the task reports no byte progress. Progress goes straight to
            // 100 at the end of RunMove.
            Size = 0L;

            NotifyChanged();
        }

        public override void Restart()
        {
            // Start also goes through here, so the first run already counts as one retry.
            Retries++;
            State = TaskState.GettingLink;
            NotifyChanged();

            // The move runs on a pool thread, and GettingLink marks the gap until RunMove picks it
            // up.
            ThreadPool.QueueUserWorkItem(new WaitCallback(RunMove));
        }

        public override void Cancel()
        {
        }

        private void RunMove(object state)
        {
            State = TaskState.Running;
            NotifyChanged();

            try
            {
                Result result = sourceItem.MoveTo(destinationFolder);
                if ((bool)result)
                {
                    State = TaskState.Completed;
                }
                else
                {
                    SetErrorMessage(result.GetMessage());
                    State = TaskState.Error;
                }
            }
            catch
            {
                // An exception sets Error without calling SetErrorMessage, so no message from the
                // failure is recorded.
                State = TaskState.Error;
            }

            // Progress becomes 100 and OnCompleted runs after success and after failure alike.
            Progress = 100;
            NotifyChanged();
            OnCompleted();
        }

        public override bool IsUnfinished()
        {
            // This is true for Ready, Error and any other state outside Completed, Running and
            // GettingLink, so a failed task counts as unfinished.
            if ((State != TaskState.Completed) && (State != TaskState.Running) && (State != TaskState.GettingLink))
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

        public override Image GetDestinationIcon()
        {
            // The destination reuses the source item's icon.
            return GetSourceIcon();
        }
    }
}
