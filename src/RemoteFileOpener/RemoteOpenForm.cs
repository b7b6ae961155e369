/*
 * Shows a small dialog that downloads one remote file into a shared temporary folder and opens it
 * when the download finishes. StartDownload builds the download task, clears any stale copy at its
 * destination and starts the task. The task then reports back through OnTaskProgress and
 * OnTaskCompleted. Every close of the form calls Cancel on the task and detaches both handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Caching;
using CloudFileDownloads;
using Configuration2;
using Conflicts;
using Core;
using FileCopyResolution;
using FileSystem;
using ProcessState;
using Shared.Helpers;
using TaskEvents;
using Transfers;

namespace RemoteFileOpener
{
    internal partial class RemoteOpenForm : Form
    {
        private SingleFileDownloadTask downloadTask;
        private string tempFolder;

        public RemoteOpenForm()
        {
            InitializeComponent();
            Text = Localizer.GetInstance()["OPEN"];
            buttonCancel.Text = Localizer.GetInstance()["CANCEL"];
            CommonHelpers.ApplyThemeToForm(this);
        }

        public bool StartDownload(FileEntry file)
        {
            labelOpening.Text = file.Name;

            // Every download reuses this folder, and the resolver is set to overwrite, so a new
            // download replaces an earlier file with the same name.
            tempFolder = Path.Combine(Path.GetTempPath(), CommonHelpers.GetProductName() + "Temp");
            List<StorageNode> entries = new List<StorageNode>();

            FileCopyResolver resolver = new FileCopyResolver(tempFolder, entries, ConflictAction.Overwrite);

            downloadTask = new SingleFileDownloadTask(file, tempFolder, resolver, null, false);

            downloadTask.ProgressChanged += new TaskEventHandler(OnTaskProgress);
            downloadTask.Completed += new TaskEventHandler(OnTaskCompleted);
            try
            {
                // The read-only flag is cleared first because File.Delete refuses read-only files.
                if (File.Exists(downloadTask.Destination))
                {
                    FileInfo f = new FileInfo(downloadTask.Destination);
                    f.IsReadOnly = false;
                    File.Delete(downloadTask.Destination);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Shown through BeginInvoke, so the message appears after this call returns;
                    // the inner catch covers a form whose handle does not exist yet.
                    BeginInvoke(new MethodInvoker(delegate
                        {
                            MessageBox.Show("Error opening file: " + ex.Message);
                        }));
                }
                catch
                {
                }

                return false;
            }

            // Returns as soon as the task starts; the outcome arrives through the Completed
            // handler.
            downloadTask.Start();

            return true;
        }

        private void OnTaskCompleted(TransferTask task)
        {
            // Removing with a new delegate works because delegates compare by target and method.
            downloadTask.ProgressChanged -= new TaskEventHandler(OnTaskProgress);
            downloadTask.Completed -= new TaskEventHandler(OnTaskCompleted);
            if (task.State == TaskState.Finished)
            {
                CacheManager.GetInstance().OpenFile(task.Destination);
            }

            // A canceled task is left alone because cancellation comes from the cancel button or
            // from form closing, and both close the form themselves.
            if (task.State != TaskState.Canceled)
            {
                try
                {
                    BeginInvoke(new MethodInvoker(Finish));
                }
                catch
                {
                }
            }
        }

        private void OnTaskProgress(TransferTask sender)
        {
            try
            {
                // Calls itself again on the UI thread so that the control updates below run there.
                if (InvokeRequired)
                {
                    Invoke(new MethodInvoker(delegate
                        {
                            OnTaskProgress(sender);
                        }));
                    return;
                }

                progressBar1.Value = sender.Progress;
                labelProgress.Text = CommonHelpers.FormatSizeProgress(sender.GetTransferredBytes(), sender.Size);
            }
            catch
            {
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            if (downloadTask != null)
            {
                downloadTask.Cancel();

                downloadTask.ProgressChanged -= new TaskEventHandler(OnTaskProgress);
                downloadTask.Completed -= new TaskEventHandler(OnTaskCompleted);
            }
            Close();
        }

        /// <summary>
        /// Also runs after buttonCancel_Click and Finish call Close, so Cancel can be called more
        /// than once for one task.
        /// </summary>
        private void RemoteOpenForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (downloadTask != null)
            {
                downloadTask.Cancel();

                downloadTask.ProgressChanged -= new TaskEventHandler(OnTaskProgress);
                downloadTask.Completed -= new TaskEventHandler(OnTaskCompleted);
            }
        }
    }
}
