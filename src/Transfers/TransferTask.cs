// The abstract base of every transfer task (missing from the first commit).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using CloudDrive.Sync;
using CloudSearch;
using ProcessState;
using TaskEvents;
using TransferHost;

namespace Transfers
{
    internal abstract class TransferTask
    {
        private readonly CloudFileService service;
        private readonly TransferTask parent;
        private TaskState state;
        private string errorMessage = "";
        private DateTime errorTime = DateTime.MinValue;
        private long transferredBytes;
        private double speed;
        private bool expanded;
        protected bool subtasksLocked;
        protected DateTime StartTime = DateTime.MinValue;
        protected long SessionBytes;
        protected readonly List<double> SpeedSamples = new List<double>();

        public event TaskEventHandler StatusChanged;
        public event TaskEventHandler ProgressChanged;
        public event TaskEventHandler Completed;

        public TransferOperation Operation { get; set; }
        public string Source { get; set; }
        public string Destination { get; set; }
        public long Size { get; set; }
        public int Progress { get; set; }
        public int Retries { get; set; }
        public List<TransferTask> SubTasks { get; set; }
        public bool Expanded { get { return expanded; } }

        protected TransferTask(CloudFileService service, TransferTask parent)
        {
            this.service = service;
            this.parent = parent;
        }

        // Setting the state raises StatusChanged; a failure records its time.
        public TaskState State
        {
            get { return state; }
            set
            {
                state = value;
                if (value == TaskState.Error)
                {
                    errorTime = DateTime.UtcNow;
                }
                StatusChanged?.Invoke(this);
            }
        }

        public CloudFileService GetService()
        {
            return service;
        }

        public TransferTask ParentTask()
        {
            return parent;
        }

        public bool IsParent()
        {
            return SubTasks != null && SubTasks.Count > 0;
        }

        public void SetExpanded(bool value)
        {
            expanded = value;
        }

        protected void LockSubtasks(bool locked)
        {
            subtasksLocked = locked;
        }

        public static void ArrangeTasks(TransferTask task)
        {
            task.UpdateProgress();
        }

        // Sums size and progress of the subtasks into this task.
        public void UpdateProgress()
        {
            if (!IsParent() || subtasksLocked)
            {
                return;
            }
            lock (SubTasks)
            {
                Size = SubTasks.Sum(t => t.Size);
                transferredBytes = SubTasks.Sum(t => t.GetTransferredBytes());
            }
            Progress = Size > 0 ? (int)(100L * transferredBytes / Size) : 0;
        }

        public void NotifyChanged()
        {
            ProgressChanged?.Invoke(this);
        }

        protected void OnCompleted()
        {
            Completed?.Invoke(this);
        }

        public string GetErrorMessage()
        {
            return errorMessage;
        }

        public void SetErrorMessage(string message)
        {
            errorMessage = message ?? "";
        }

        public string GetErrorTitle()
        {
            return Source;
        }

        public DateTime GetErrorTime()
        {
            return errorTime;
        }

        public long GetTransferredBytes()
        {
            return transferredBytes;
        }

        protected void SetTransferredBytes(long bytes)
        {
            transferredBytes = bytes;
        }

        public double GetSpeed()
        {
            return speed;
        }

        protected void SetSpeed(double bytesPerSec)
        {
            speed = bytesPerSec;
        }

        // Adds the speed of this session since StartTime and averages the last samples.
        protected void UpdateSpeed()
        {
            double secs = (DateTime.UtcNow - StartTime).TotalSeconds;
            if (StartTime == DateTime.MinValue || secs <= 0)
            {
                return;
            }
            SpeedSamples.Add(SessionBytes / secs);
            if (SpeedSamples.Count > 10)
            {
                SpeedSamples.RemoveAt(0);
            }
            SetSpeed(SpeedSamples.Average());
        }

        public abstract void Start();

        public abstract void Cancel();

        public virtual void Restart()
        {
            Start();
        }

        public virtual bool CanRetry()
        {
            return State == TaskState.Error;
        }

        public virtual void Pause()
        {
        }

        public virtual void Resume()
        {
        }

        // Transferring, so it can be paused or cancelled.
        public virtual bool CanPause()
        {
            return State == TaskState.Running || State == TaskState.GettingLink;
        }

        // Paused, so it can be resumed.
        public virtual bool CanResume()
        {
            return State == TaskState.Paused;
        }

        // Not transferring: it may be removed from the list.
        public virtual bool IsIdle()
        {
            return State != TaskState.Running && State != TaskState.GettingLink;
        }

        public virtual bool IsUnfinished()
        {
            return State != TaskState.Completed;
        }

        public virtual void SaveToXml(XmlElement parent)
        {
        }

        public virtual CloudDrive2 GetTargetDrive()
        {
            return null;
        }

        public virtual Image GetSourceIcon()
        {
            return service != null ? service.Provider.GetThumbnail() : null;
        }

        public virtual Image GetDestinationIcon()
        {
            return null;
        }
    }
}
