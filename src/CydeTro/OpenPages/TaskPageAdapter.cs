/*
 * Abstract base for a file transfer. The constructor stores the stream, name, size, dates and an
 * optional state string, and marks the transfer active. Subclasses supply Execute and Cancel. They
 * report back through OnCompleted and OnProgress, which re-raise to subscribers with this transfer
 * as the sender, and through ReportPercent, which hands the percentage to the Throttle method of a
 * shared ProgressReporter instance.
 */
using System.ComponentModel;
using System;
using System.IO;
using Folders;
using Events;
using Progress;

namespace Transfers2
{
    public abstract class FileTransferBase
    {
        protected string fileName;
        protected long fileSize;
        protected Stream contentStream;
        protected DateTime createdDate;
        protected DateTime modifiedDate;
        public string State { get; protected set;}
        private bool _lock;
        public bool IsActive() { return _lock; }
        protected void SetActive(bool value) { _lock = value; }
        public abstract  bool Execute();
        public abstract  void Cancel();
        public event AsyncCompletedEventHandler Completed;
        public event ProgressHandler Progress;
        private Folder _owner;
        public Folder GetOwner() { return _owner; }
        public void SetOwner(Folder value) { _owner = value; }

        public FileTransferBase(Stream stream, string name, long size, DateTime created, DateTime modified, string state = "")
        {
            // A transfer starts active, and only subclasses can change that through SetActive.
            SetActive(true);
            fileName = name;
            fileSize = size;
            contentStream = stream;
            modifiedDate = modified;
            createdDate = created;
            State = state;
        }

        protected virtual void OnCompleted(AsyncCompletedEventArgs e)
        {
            if (Completed != null)
            {
                Completed(this, e);
            }
        }

        protected virtual void OnProgress(object sender, ProgressEventArgs e)
        {
            if (Progress != null)
            {
                // The incoming sender is discarded, so subscribers always receive the transfer
                // object itself.
                Progress(this, e);
            }
        }

        protected virtual void ReportPercent(int percent)
        {
            AppSettings.ProgressReporter.GetInstance().Throttle(percent);
        }
    }
}
