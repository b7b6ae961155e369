// The task window's view model (missing from the first commit): wraps one TransferTask or a GroupTask, reports its percent and runs an action when it ends.
using System;
using System.ComponentModel;
using System.Windows.Input;
using CloudTasks;
using Configuration2;
using GalaSoft.MvvmLight.CommandWpf;
using ProcessState;
using Transfers;

namespace TaskViewModels
{
    internal class ITransferTaskHolder : INotifyPropertyChanged
    {
        private Action finishAction;

        public event EventHandler<int> ProgressChanged;

        // The task window's bindings (Task.Progress, Task.State) read the task again on each change.
        public event PropertyChangedEventHandler PropertyChanged;

        public TransferTask Task { get; private set; }

        public ICommand Cancel { get; private set; }

        public string Operation => Task == null ? "" : Localizer.GetInstance()[Task.Operation.ToString().ToUpper()];

        public ITransferTaskHolder(TransferTask task)
        {
            Task = task;
            Cancel = new RelayCommand(() => Task?.Cancel());
            if (task == null)
                return;
            task.ProgressChanged += OnTaskChanged;
            task.StatusChanged += OnTaskChanged;
            if (task.SubTasks != null)
                foreach (TransferTask t in task.SubTasks)
                {
                    t.ProgressChanged += OnTaskChanged;
                    t.StatusChanged += OnTaskChanged;
                }
        }

        internal Action GetFinishAction() => finishAction;

        // Sets the action run once the task has completed, failed or been cancelled.
        internal void Finish(Action a) => finishAction = a;

        private static bool IsEnded(TransferTask t) => t.State == TaskState.Completed || t.State == TaskState.Error || t.State == TaskState.Cancelled;

        private void OnTaskChanged(TransferTask t)
        {
            Task.UpdateProgress();
            ProgressChanged?.Invoke(this, Task.Size > 0 ? (int)(100L * Task.GetTransferredBytes() / Task.Size) : 0);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
            if (!IsEnded(Task) && !(Task is GroupTask && Task.SubTasks.TrueForAll(IsEnded)))
                return;
            Action a = finishAction;
            finishAction = null;
            a?.Invoke();
        }
    }
}
