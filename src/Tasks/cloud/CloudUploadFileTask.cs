/*
 * Renames a cloud item through the same queued-task flow as a move. The constructor stores the
 * item and the new name, shows the name as the destination and sets the state to Ready. Start or
 * Restart counts a retry, sets GettingLink and queues RunRename on the thread pool. RunRename sets
 * Running, calls Rename and ends in Completed or Error before raising OnCompleted.
 */
using System.Threading;
using CloudDrive.Sync;
using Core;
using ProcessState;
using Results2;
using TransferHost;
using Transfers;

namespace Transfers.Deferred
{
    /// <summary>
    /// Renames an item of a cloud account.
    /// </summary>
    internal class DeferredTransferTask : TransferTask
    {
        private StorageNode sourceItem;
        private string newName;

        public StorageNode GetSourceItem()
        {
            return sourceItem;
        }

        public DeferredTransferTask(StorageNode item, string newName, CloudFileService service)
            : base(service, null)
        {
            Operation = TransferOperation.Rename;

            this.newName = newName;

            // Destination holds only the bare new name, while Source holds the item's full display
            // path.
            Destination = this.newName;

            State = TaskState.Ready;

            Source = item.GetDisplayPath();

            Size = 0L;

            this.sourceItem = item;

            NotifyChanged();
        }

        public override void Restart()
        {
            Retries++;
            State = TaskState.GettingLink;
            NotifyChanged();

            // Start also comes through here, so even the first attempt raises Retries to one.
            ThreadPool.QueueUserWorkItem(new WaitCallback(RunRename));
        }

        public override void Cancel()
        {
        }

        private void RunRename(object state)
        {
            State = TaskState.Running;
            NotifyChanged();

            try
            {
                // When the Result converts to false, its GetMessage text becomes the task's error
                // message.
                Result result = sourceItem.Rename(newName);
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
                // Exceptions change only the state and leave no error message.
                State = TaskState.Error;
            }

            // Progress reaches 100 whether the rename succeeded or failed.
            Progress = 100;
            NotifyChanged();
            OnCompleted();
        }

        public override bool IsUnfinished()
        {
            if ((State != TaskState.Completed) && (State != TaskState.Running) && (State != TaskState.GettingLink))
                return true;
            return false;
        }

        public override bool IsIdle()
        {
            // Idle means neither queued nor running, so Ready, Completed and Error all count as
            // idle.
            if ((State != TaskState.Running) && (State != TaskState.GettingLink))
                return true;
            return false;
        }

        public override void Start()
        {
            Restart();
        }
    }
}
