// The copy of an item within one account (missing from the first commit).
using System.Drawing;
using System.Threading;
using CloudDrive.Sync;
using Core;
using Folders;
using ProcessState;
using Results2;
using TransferHost;

namespace Transfers.Copying
{
    /// <summary>
    /// Copies an item of a cloud account into another folder of the same account (missing from the first commit).
    /// </summary>
    internal class BasicTaskVariantB : TransferTask
    {
        private readonly StorageNode sourceItem;
        private readonly Folder destinationFolder;
        private readonly Folder parentFolder;

        public StorageNode GetSourceItem() => sourceItem;
        public Folder GetDestinationFolder() => destinationFolder;
        public Folder GetParentFolder() => parentFolder;

        public BasicTaskVariantB(StorageNode source, Folder destinationFolder, CloudFileService service)
            : base(service, null)
        {
            Operation = TransferOperation.Save;
            sourceItem = source;
            parentFolder = source.GetParentFolder();
            this.destinationFolder = destinationFolder;
            Destination = destinationFolder.GetDisplayPath();
            Source = source.GetDisplayPath();
            State = TaskState.Queued;
            NotifyChanged();
        }

        public override void Start()
        {
            Restart();
        }

        public override void Restart()
        {
            Retries++;
            State = TaskState.GettingLink;
            NotifyChanged();
            ThreadPool.QueueUserWorkItem(RunCopy);
        }

        public override void Cancel()
        {
        }

        private void RunCopy(object state)
        {
            State = TaskState.Running;
            NotifyChanged();
            try
            {
                Result result = sourceItem.CopyTo(destinationFolder);
                if (!(bool)result) SetErrorMessage(result.GetMessage());
                State = (bool)result ? TaskState.Completed : TaskState.Error;
            }
            catch (System.Exception e)
            {
                SetErrorMessage(e.Message);
                State = TaskState.Error;
            }
            Progress = 100;
            NotifyChanged();
            OnCompleted();
        }

        public override bool IsUnfinished() => State != TaskState.Completed && State != TaskState.Running && State != TaskState.GettingLink;

        public override bool IsIdle() => State != TaskState.Running && State != TaskState.GettingLink;

        public override Image GetDestinationIcon() => GetSourceIcon();
    }
}
