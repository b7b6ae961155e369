/*
 * Wraps one TransferTask as a row for the view, copying its source, state text and formatted byte
 * progress into bindable strings. The constructor subscribes to the task's ProgressChanged event
 * and fills the strings once; each later event updates progress on the task and on its holder's
 * task before the strings are refreshed.
 */
using GalaSoft.MvvmLight;
using Shared.Helpers;
using System;
using TaskViewModels;
using Transfers;

namespace TransferProgress
{
    class TransferItemViewModel : ViewModelBase
    {
        private TransferTask _transfer;
        private ITransferTaskHolder _group;

        public TransferTask Task
        {
            get
            {
                return _transfer;
            }
        }

        public TransferItemViewModel(TransferTask t, ITransferTaskHolder g)
        {
            this._transfer = t;
            this._group = g;
            _transfer.ProgressChanged += _transfer_OnProgressChanged;
            GetThings();
        }

        void _transfer_OnProgressChanged(TransferTask transfer)
        {
            _transfer.UpdateProgress();
            _group.Task.UpdateProgress();
            _group.Task.UpdateProgress();
            GetThings();
        }

        private void GetThings()
        {
            // MvvmLight's Set raises PropertyChanged only when the new value differs from the
            // current one, so an unchanged field stays quiet.
            Name = _transfer.Source;
            Status = CommonHelpers.GetStatusText(_transfer.State);
            Progress = CommonHelpers.FormatSizeProgress(_transfer.GetTransferredBytes(), _transfer.Size);
        }

        private String _name;
        public String Name
        {
            get
            {
                return _name;
            }
            set
            {
                Set(ref _name, value, "Name");
            }
        }

        private String _status;
        public String Status
        {
            get
            {
                return _status;
            }
            set
            {
                Set(ref _status, value, "Status");
            }
        }

        private String _progress;
        public String Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                Set(ref _progress, value, "Progress");
            }
        }
    }
}
