/*
 * Shows a dialog that streams one document version into a .part file, renames that file to its
 * final name on success, and opens it when no destination was given. BeginDownload chooses the
 * target path, keeps temp-folder targets inside that folder, prepares the part stream and hands it
 * to the transfer. OnProgressChanged and OnTransferCompleted then run as the transfer reports
 * back. The part stream and the target path are shared between these steps, and the stream must be
 * closed before the rename.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Caching;
using Configuration2;
using Documents2;
using Download2;
using Events;
using Progress;
using Shared.Helpers;

namespace VersionDownloader
{
    internal partial class VersionOpenForm : Form
    {
        private StreamTransfer transfer;
        private string targetPath;
        /// <summary>
        /// Open on the .part file from BeginDownload until OnTransferCompleted closes it.
        /// </summary>
        private FileStream partStream;
        /// <summary>
        /// True only when no destination was passed; in that case the finished file is opened.
        /// </summary>
        private bool openWhenDone;
        private DocumentInfo document;

        public VersionOpenForm()
        {
            InitializeComponent();
            Text = Localizer.GetInstance()["OPEN"];
            buttonCancel.Text = Localizer.GetInstance()["CANCEL"];
        }

        public bool BeginDownload(StreamTransfer source, DocumentInfo version, string destination = null)
        {
            document = version;
            openWhenDone = destination == null;
            transfer = source;
            labelOpening.Text = document.Name + " version: " + document.Date.ToLocalTime();

            if (destination == null)
            {
                string temp = Path.Combine(Path.GetTempPath(), CommonHelpers.GetProductName() + "Temp");
                if (!Directory.Exists(temp))
                {
                    Directory.CreateDirectory(temp);
                }

                // The root is normalized to end in exactly one separator, so the prefix test below
                // cannot match a sibling folder whose name only starts the same way.
                string tempRoot = Path.GetFullPath(temp).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string candidate = Path.GetFullPath(Path.Combine(tempRoot, document.Name));
                // With a root of C:\T\, a.docx becomes C:\T\a.docx and passes, while ..\a.docx
                // becomes C:\a.docx and fails the prefix test. An empty name leaves the root
                // unchanged and fails the length test.
                if (!candidate.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) || candidate.Length == tempRoot.Length)
                {
                    try
                    {
                        BeginInvoke(new MethodInvoker(delegate
                            {
                                MessageBox.Show("Error opening file: " + document.Name);
                            }));
                    }
                    catch
                    {
                    }

                    return false;
                }

                targetPath = candidate;
            }
            else
            {
                targetPath = destination;
            }
            transfer.ProgressChanged += new ProgressHandler(OnProgressChanged);
            transfer.Completed += new System.ComponentModel.AsyncCompletedEventHandler(OnTransferCompleted);
            try
            {
                // Any leftover part file is removed, with read-only cleared first, so the transfer
                // writes into an empty file.
                if (File.Exists(targetPath + ".part"))
                {
                    FileInfo f = new FileInfo(targetPath + ".part");
                    f.IsReadOnly = false;
                    File.Delete(targetPath + ".part");
                }

                // FileShare.Read lets other readers open the file while this stream writes to it.
                partStream = new FileStream(targetPath + ".part", FileMode.OpenOrCreate,FileAccess.ReadWrite, FileShare.Read);
            }
            catch (Exception ex)
            {
                try
                {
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
            try
            {
                return transfer.Transfer(partStream, 0);
            }
            catch
            {
                return false;
            }
        }

        private void OnTransferCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            transfer.ProgressChanged -= new ProgressHandler(OnProgressChanged);
            transfer.Completed -= new System.ComponentModel.AsyncCompletedEventHandler(OnTransferCompleted);
            try
            {
                // Closed before the rename below, which would fail while this stream still holds
                // the file.
                if (partStream != null)
                {
                    partStream.Close();
                }
                partStream = null;
            }
            catch
            {
            }

            if (e.Error == null && !e.Cancelled)
            {
                // An existing file at the target is replaced by the finished download.
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
                File.Move(targetPath + ".part", targetPath);
                if (openWhenDone)
                {
                    CacheManager.GetInstance().OpenFile(targetPath);
                }
            }
            else
            {
                try
                {
                    File.Delete(targetPath + ".part");
                }
                catch
                {
                }
            }
            // Cancelled transfers are left to the cancel button or FormClosing, and both close the
            // form themselves.
            if (!e.Cancelled)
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

        private void OnProgressChanged(object sender, ProgressEventArgs e)
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new MethodInvoker(
                        delegate
                        {
                            OnProgressChanged(sender, e);
                        }));
                    return;
                }
                int php = 0;
                // Uses the transfer's percentage when it knows the total; otherwise derives one
                // from the document size, so 2500 of 10000 bytes gives 2500 * 100 / 10000 = 25.
                // With neither total known, the bar shows 0.
                if (e.TotalBytes > 0)
                {
                    php = e.ProgressPercentage;
                }
                else if (document.Size > 0)
                {
                    php = (int)(e.BytesReceived * 100 / document.Size);
                }
                progressBar1.Value = php;
                // The label uses the same fallback for the total size.
                labelProgress.Text = CommonHelpers.FormatSizeProgress(e.BytesReceived, e.TotalBytes > 0 ? e.TotalBytes : document.Size);
            }
            catch
            {
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            if (transfer != null)
            {
                transfer.Cancel();
            }
            Close();
        }

        /// <summary>
        /// Runs on every close, including after buttonCancel_Click and Finish; detaching here keeps
        /// later transfer callbacks from reaching this form.
        /// </summary>
        private void VersionOpenForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (transfer != null)
            {
                transfer.Cancel();
                transfer.ProgressChanged -= new ProgressHandler(OnProgressChanged);
                transfer.Completed -= new System.ComponentModel.AsyncCompletedEventHandler(OnTransferCompleted);
            }
        }
    }
}
