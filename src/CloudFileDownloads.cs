/*
 * Downloads one cloud file to a local folder on a thread-pool worker. It writes into a .part file,
 * resumes from that file's current length and renames it to the real name when the transfer
 * finishes. Start queues DownloadWorker, which finds the source, settles name conflicts, opens the
 * stream and hands it the part file; the transfer then reports back through OnProgressChanged and
 * OnTransferCompleted. On success the completion handler copies the timestamps and, for encoded
 * downloads, checks a password against the file header and decrypts the file in place. Pause,
 * Cancel and HandleError share the State field and the cancel flag to decide whether the part file
 * is kept or deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using CloudDrive.Sync;
using Configuration2;
using Core;
using Download2;
using Events;
using FileCopyResolution;
using FileSystem;
using IconCache;
using PasswordPrompt;
using ProcessState;
using Progress;
using Shared.Helpers;
using SizeModel;

namespace CloudFileDownloads
{
    internal class SingleFileDownloadTask : Transfers.TransferTask
    {
        /// <summary>
        /// The active stream transfer. It is null before the stream is opened and again after
        /// OnTransferCompleted, and Cancel uses that to choose between cancelling the transfer and
        /// marking the task cancelled directly.
        /// </summary>
        private StreamTransfer transfer;

        /// <summary>
        /// Time the last progress notification went out. It is reset to MinValue when a transfer
        /// starts, so the first event always passes the 300 ms throttle.
        /// </summary>
        private DateTime lastProgressUpdate;

        /// <summary>
        /// Set only by Cancel while a transfer object exists. It tells the worker and HandleError
        /// that a failing transfer was a user cancel, so the part file is removed instead of an
        /// error being reported.
        /// </summary>
        private bool cancelRequested;

        private FileEntry sourceFile;

        /// <summary>
        /// Decides what happens when the destination already exists. It is rebuilt with an Ask
        /// policy when the task has to look up its source by path.
        /// </summary>
        private FileCopyResolver copyResolver;

        private string sourcePath;

        /// <summary>
        /// Taken from the constructor's deleteSourceAfter argument; after a successful download it
        /// makes the source file go to the service's EnqueueItems.
        /// </summary>
        private bool enqueueAfterDownload;

        private FileStream partStream;

        /// <summary>
        /// Shared by all instances so that only one task at a time runs the password prompt and
        /// header check.
        /// </summary>
        private static object PasswordLock;

        private string localName;

        /// <summary>
        /// The destination path is the chosen folder plus the cloud file's name, and the service
        /// comes from the transfer manager for this file.
        /// </summary>
        public SingleFileDownloadTask(FileEntry file, string destinationFolder, FileCopyResolver resolver, Transfers.TransferTask parent, bool deleteSourceAfter)
            : base(CloudTransfer2.TransferManager.GetInstance().GetManagerForReference(file), parent)
        {
            this.sourceFile = file;
            this.sourcePath = file.GetDisplayPath();
            this.copyResolver = resolver;
            this.enqueueAfterDownload = deleteSourceAfter;
            this.localName = file.Name;
            this.Source = this.sourcePath;
            this.Destination = Path.Combine(destinationFolder, file.Name);
            this.Size = file.Size;
            this.Operation = TransferHost.TransferOperation.Download;
            this.State = TaskState.Queued;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool IsCloudEncoded()
        {
            return base.Destination.EndsWith(".cloudencoded") || base.Destination.EndsWith(".cloudencoded2");
        }

        [System.Runtime.CompilerServices.SpecialName]
        public string GetLocalName()
        {
            return this.localName;
        }

        [System.Runtime.CompilerServices.SpecialName]
        private void SetLocalName(string value)
        {
            this.localName = value;
        }

        public override void Start()
        {
            this.Retries++;
            this.State = TaskState.GettingLink;
            this.NotifyChanged();
            // The worker ignores the state argument and reads the sourceFile field, looking the
            // file up by path if that field is null.
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(this.DownloadWorker), this.sourceFile);
        }

        private void DownloadWorker(object state)
        {
            if (this.State == TaskState.Cancelled)
            {
                return;
            }
            this.cancelRequested = false;
            string targetFolder;
            // Path.GetDirectoryName throws on overlong paths, and that is reported as a
            // target-folder error.
            try
            {
                targetFolder = Path.GetDirectoryName(base.Destination);
            }
            catch
            {
                this.HandleError("Path too long, please select another target folder");
                return;
            }
            // With no file object, the source is looked up from its saved display path, and a new
            // resolver asks the user about conflicts for just that file.
            if (this.sourceFile == null)
            {
                this.sourceFile = (FileEntry)this.GetService().getEntity(this.sourcePath);
                if (this.sourceFile != null)
                {
                    this.copyResolver = new FileCopyResolver(targetFolder, new List<StorageNode>
					{
						this.sourceFile
					}, Conflicts.ConflictAction.Ask);
                }
            }
            if (this.sourceFile == null)
            {
                this.HandleError("Source file not found");
                return;
            }
            long resumeOffset = 0L;
            try
            {
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }
                // An existing destination goes to the resolver. Cancel and Skip stop the task
                // without an error, Rename picks a unique path, and any other action falls through
                // to an overwrite in OnTransferCompleted.
                if (File.Exists(base.Destination))
                {
                    switch (this.copyResolver.GetCopyAction(this.sourceFile))
                    {
                        case Conflicts.ConflictAction.Cancel:
                        case Conflicts.ConflictAction.Skip:
                            this.State = TaskState.Cancelled;
                            return;
                        case Conflicts.ConflictAction.Rename:
                            base.Destination = CommonHelpers.GetUniqueFilePath(base.Destination);
                            break;
                        default:
                            break;
                    }
                }
                // Pause or Cancel may have run during the folder and conflict checks; in that case
                // no stream is opened.
                if (this.State != TaskState.Paused && this.State != TaskState.Cancelled && !this.cancelRequested)
                {
                    string fileName = Path.GetFileName(base.Destination);
                    string originalName = fileName;
                    // OpenStream may change the file name through the ref parameter. Only the name
                    // segment of Destination is then swapped, e.g. C:\Dl\a.txt becomes C:\Dl\b.txt
                    // when the name comes back as b.txt.
                    this.transfer = this.sourceFile.OpenStream(ref fileName);
                    this.transfer.Completed += new System.ComponentModel.AsyncCompletedEventHandler(this.OnTransferCompleted);
                    this.transfer.ProgressChanged += new ProgressHandler(this.OnProgressChanged);
                    if (fileName != originalName)
                    {
                        base.Destination = base.Destination.Replace("\\" + originalName, "\\" + fileName);
                    }
                    // A .part file left by an earlier run sets the resume offset to its length,
                    // e.g. a 4,096-byte part file resumes at byte 4096, and OpenOrCreate keeps
                    // those bytes.
                    if (File.Exists(base.Destination + ".part"))
                    {
                        FileInfo partInfo = new FileInfo(base.Destination + ".part");
                        resumeOffset = partInfo.Length;
                    }
                    this.partStream = new FileStream(base.Destination + ".part", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                    this.State = TaskState.Transferring;
                    // True means the transfer started and its end will arrive through
                    // OnTransferCompleted. False right after a cancel removes the part file;
                    // otherwise it counts as a connection error.
                    if (this.transfer.Transfer(this.partStream, resumeOffset))
                    {
                        this.StartTime = DateTime.Now;
                        this.lastProgressUpdate = DateTime.MinValue;
                    }
                    else if (this.cancelRequested)
                    {
                        this.HandleError("");
                        this.DeletePartialFile();
                    }
                    else
                    {
                        this.HandleError(Localizer.GetInstance()["ERRORCONNECTING"]);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception after a cancel request is treated as the cancel itself, not as an
                // error.
                if (this.cancelRequested)
                {
                    this.HandleError("");
                    this.DeletePartialFile();
                    return;
                }
                this.HandleError(ex.Message);
            }
        }

        /// <summary>
        /// Updates are throttled to one every 300 ms, but the final one (100 percent, or all
        /// expected bytes received) always goes through.
        /// </summary>
        private void OnProgressChanged(object sender, ProgressEventArgs e)
        {
            if (this.StartTime == DateTime.MinValue)
            {
                this.StartTime = DateTime.UtcNow;
            }
            if (DateTime.UtcNow - this.lastProgressUpdate > new TimeSpan(0, 0, 0, 0, 300) || e.ProgressPercentage == 100 || e.BytesReceived == this.Size)
            {
                this.Progress = e.ProgressPercentage;
                // A positive total from the transfer replaces the expected size. With a total of
                // zero the percent is computed here instead, e.g. 2,500 of 10,000 bytes gives 100
                // * 2500 / 10000 = 25.
                if (e.TotalBytes > 0L)
                {
                    this.Size = e.TotalBytes;
                }
                else if (e.TotalBytes == 0L && this.Size > 0L)
                {
                    this.Progress = (int)(100L * e.BytesReceived / this.Size);
                }
                this.SetTransferredBytes(e.BytesReceived);
                base.SessionBytes = e.SessionBytes;
                this.UpdateSpeed();
                this.NotifyChanged();
                this.lastProgressUpdate = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Removes the part file on a best-effort basis; the task ends Cancelled whether or not the
        /// delete succeeded.
        /// </summary>
        private void DeletePartialFile()
        {
            try
            {
                File.Delete(base.Destination + ".part");
            }
            catch
            {
            }
            this.State = TaskState.Cancelled;
            this.NotifyChanged();
        }

        private void OnTransferCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Closing the part stream first releases its handle, so the .part file can be moved or
            // deleted below.
            try
            {
                if (this.partStream != null)
                {
                    this.partStream.Close();
                }
                this.partStream = null;
            }
            catch
            {
            }
            this.SessionBytes = 0L;
            base.SpeedSamples.Clear();
            this.SetSpeed(0.0);

            // A cancel caused by Pause leaves State as Paused, so the part file is kept for
            // resuming; any other cancel deletes it.
            if (e.Cancelled)
            {
                if (this.State != TaskState.Paused)
                {
                    this.DeletePartialFile();
                }
            }
            else if (e.Error == null)
            {
                // An existing destination file is deleted first because File.Move does not
                // overwrite.
                if (File.Exists(base.Destination))
                {
                    File.Delete(base.Destination);
                }
                File.Move(base.Destination + ".part", base.Destination);
                this.Progress = 100;
                this.NotifyChanged();
                try
                {
                    // Timestamps are copied from the cloud file's modified time, and a failure
                    // here does not change the outcome.
                    File.SetCreationTime(base.Destination, this.sourceFile.GetModifiedAt());
                    File.SetLastWriteTime(base.Destination, this.sourceFile.GetModifiedAt());
                }
                catch
                {
                }
                // A failed decryption turns an otherwise good download into an Error, and the
                // enqueue step is then skipped.
                if (!this.DecryptIfNeeded())
                {
                    this.State = TaskState.Error;
                }
                else
                {
                    if (this.enqueueAfterDownload)
                    {
                        this.GetService().EnqueueItems(new StorageNode[]
						{
							this.sourceFile
						}, false);
                    }
                    this.State = TaskState.Completed;
                    this.NotifyChanged();
                }
            }
            else
            {
                this.HandleError(e.Error.Message);
            }
            this.OnCompleted();
            this.transfer = null;
        }

        /// <summary>
        /// Returns true when no decryption is needed or when it succeeded. It returns false for a
        /// format version other than 1, a missing password or any exception. Files without an
        /// encoded suffix, or whose first eight bytes do not match the expected marker, are left as
        /// they are.
        /// </summary>
        private bool DecryptIfNeeded()
        {
            if (!base.Destination.EndsWith(".cloudencoded") && !base.Destination.EndsWith(".cloudencoded2"))
            {
                return true;
            }
            bool result;
            try
            {
                FileStream fileStream = new FileStream(base.Destination, FileMode.Open, FileAccess.ReadWrite);
                BinaryReader binaryReader = new BinaryReader(fileStream);
                if (binaryReader.ReadInt64() != 58261948629778432L)
                {
                    fileStream.Close();
                    result = true;
                }
                else
                {
                    if (binaryReader.ReadInt64() != 1L)
                    {
                        fileStream.Close();
                        result = false;
                    }
                    else
                    {
                        // The header is an 8-byte marker, an 8-byte version, 64 encrypted bytes
                        // and a 16-byte MD5 of their plaintext, 96 bytes in all; the payload
                        // starts right after.
                        byte[] encryptedHeader = binaryReader.ReadBytes(64);
                        byte[] headerHash = binaryReader.ReadBytes(16);
                        byte[] salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
                        string password = this.GetService().Account.Password;
                        Encryption.FileCipher cipher;
                        lock (SingleFileDownloadTask.PasswordLock)
                        {
                            // Keeps asking for a password until the header check passes or the
                            // user gives none. A wrong password is cleared from the account so the
                            // next pass prompts again.
                            while (true)
                            {
                                if (string.IsNullOrEmpty(password))
                                {
                                    password = this.PromptForPassword();
                                    this.GetService().Account.Password = password;
                                }
                                if (string.IsNullOrEmpty(password))
                                {
                                    fileStream.Close();
                                    Localizer localizer = Localizer.GetInstance();
                                    string errorKey = "UNECRYPTERROR";
                                    object[] errorArgs = new object[]
									{
										this.sourceFile.Name
									};
                                    MessageBox.Show(localizer.Format(errorKey, errorArgs), CommonHelpers.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                    return false;
                                }
                                // The key is 32 bytes derived from the password and salt. The IV
                                // takes key bytes 2, 1, 4, 3, 5, 6, 7 and 8 in that order,
                                // followed by eight zero bytes.
                                byte[] key = new System.Security.Cryptography.PasswordDeriveBytes(password, salt).GetBytes(32);
                                byte[] iv = new byte[]
								{
									key[2],
									key[1],
									key[4],
									key[3],
									key[5],
									key[6],
									key[7],
									key[8],
									0,
									0,
									0,
									0,
									0,
									0,
									0,
									0
								};
                                cipher = new Encryption.FileCipher(key, iv);
                                byte[] decryptedHeader = cipher.Transform(encryptedHeader);
                                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                                // The MD5 of the 64 decrypted header bytes must equal the stored
                                // hash; this catches a wrong password before the payload is
                                // touched.
                                byte[] computedHash = md5.ComputeHash(decryptedHeader, 0, encryptedHeader.Length);
                                if (Enumerable.SequenceEqual<byte>(computedHash, headerHash))
                                {
                                    break;
                                }
                                MessageBox.Show(Localizer.GetInstance().Format("INVALIDPASSWORD", new object[]
								{
									this.sourceFile.Name
								}), CommonHelpers.GetAppName());
                                this.GetService().Account.Password = null;
                                password = null;
                            }
                        }
                        int read;
                        long written = 0L;
                        byte[] buffer = new byte[8192];
                        // Decrypts in place: each block is read, its plaintext is written back at
                        // the write offset, and the stream returns to where reading stopped. If
                        // Transform returns as many bytes as it gets, a 10,096-byte file yields
                        // 8,192 and then 1,808 plaintext bytes at offsets 0 and 8,192. SetLength
                        // then trims the file to 10,000 bytes, dropping the 96-byte header.
                        while ((read = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            long readPosition = fileStream.Position;
                            // The final short read is copied into an array of exactly that size,
                            // so Transform sees only real data.
                            if (read < buffer.Length)
                            {
                                byte[] lastBlock = new byte[read];
                                Buffer.BlockCopy(buffer, 0, lastBlock, 0, read);
                                buffer = lastBlock;
                            }
                            byte[] plain = cipher.Transform(buffer);
                            fileStream.Seek(written, SeekOrigin.Begin);
                            fileStream.Write(plain, 0, plain.Length);
                            written += (long)plain.Length;
                            fileStream.Seek(readPosition, SeekOrigin.Begin);
                            this.Progress = (int)(readPosition * 100L / fileStream.Length);
                            this.NotifyChanged();
                        }
                        fileStream.SetLength(written);
                        fileStream.Close();
                        string text = null;
                        if (base.Destination.EndsWith(".cloudencoded"))
                        {
                            text = base.Destination.Replace(".cloudencoded", "");
                        }
                        else if (base.Destination.EndsWith(".cloudencoded2"))
                        {
                            // For the second suffix the file name itself is decoded: '_' and '-'
                            // become '+' and '/', the suffix is dropped, and the result is
                            // decrypted with the password. A decoded name ending in -vrfy- loses
                            // those six characters and becomes the new name; otherwise the name
                            // just loses the suffix.
                            string text2 = Path.GetFileName(base.Destination);
                            string directoryName = Path.GetDirectoryName(base.Destination);
                            text2 = text2.Replace("_", "+").Replace("-", "/").Replace(".cloudencoded2", "");
                            text2 = Encryption.NameDecoder.Decrypt(text2, password);
                            if (text2.EndsWith("-vrfy-"))
                            {
                                text2 = text2.Remove(text2.Length - 6);
                                text = Path.Combine(directoryName, text2);
                            }
                            else
                            {
                                text = base.Destination.Replace(".cloudencoded2", "");
                            }
                        }
                        // An existing file at the final name is made writable and deleted so the
                        // move is not blocked by it, and Destination then follows the renamed
                        // file.
                        if (text != null)
                        {
                            if (File.Exists(text))
                            {
                                File.SetAttributes(text, FileAttributes.Normal);
                                File.Delete(text);
                            }
                            File.Move(base.Destination, text);
                            base.Destination = text;
                        }
                        result = true;
                    }
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns null when the dialog is closed any way but OK, which DecryptIfNeeded treats as
        /// giving up.
        /// </summary>
        private string PromptForPassword()
        {
            using (PasswordDialog passwordDialog = new PasswordDialog())
            {
                if (passwordDialog.ShowDialog() == DialogResult.OK)
                {
                    return passwordDialog.Password;
                }
            }
            return null;
        }

        /// <summary>
        /// Closes the part stream first so the file is not left locked. A task still Queued with a
        /// cancel request ends Cancelled. A Paused task keeps its state and gets no error message,
        /// so a stop caused by Pause is not shown as a failure.
        /// </summary>
        protected void HandleError(string message)
        {
            if (this.partStream != null)
            {
                try
                {
                    this.partStream.Close();
                    this.partStream = null;
                }
                catch
                {
                }
            }
            if (this.State == TaskState.Queued && this.cancelRequested)
            {
                this.State = TaskState.Cancelled;
                this.NotifyChanged();
                return;
            }
            if (this.State != TaskState.Paused)
            {
                this.SetErrorMessage(message);
                this.State = TaskState.Error;
                this.NotifyChanged();
            }
        }

        /// <summary>
        /// Idle tasks (Queued, Error, Paused) lose their part file and become Cancelled at once. A
        /// running task with a transfer only sets the flag and cancels the transfer, leaving the
        /// final state and the part-file removal to the completion path; a running task without one
        /// is marked Cancelled directly. Completed tasks are left untouched.
        /// </summary>
        public override void Cancel()
        {
            if (this.State == TaskState.Queued || this.State == TaskState.Error || this.State == TaskState.Paused)
            {
                try
                {
                    if (File.Exists(base.Destination + ".part"))
                    {
                        File.Delete(base.Destination + ".part");
                    }
                }
                catch
                {
                }
                this.State = TaskState.Cancelled;
            }
            if (this.State == TaskState.Completed)
            {
                return;
            }
            if (this.State == TaskState.Transferring || this.State == TaskState.GettingLink)
            {
                if (this.transfer != null)
                {
                    this.cancelRequested = true;
                    this.transfer.Cancel();
                }
                else
                {
                    this.State = TaskState.Cancelled;
                    this.NotifyChanged();
                }
            }
            else if (this.State == TaskState.Error)
            {
                this.State = TaskState.Paused;
            }
            this.NotifyChanged();
        }

        public override bool IsUnfinished()
        {
            if (this.State != TaskState.Completed)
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

        /// <summary>
        /// Pausing is allowed only while queued or running; it is refused in any other state.
        /// </summary>
        public override bool CanPause()
        {
            if (this.State != TaskState.Transferring && this.State != TaskState.GettingLink)
            {
                if (this.State == TaskState.Queued)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        public override bool CanResume()
        {
            if (this.State == TaskState.Paused)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// State is set to Paused before the transfer is cancelled, so OnTransferCompleted and
        /// HandleError see Paused and keep the part file for a later resume.
        /// </summary>
        public override void Pause()
        {
            if (this.CanPause())
            {
                this.State = TaskState.Paused;
                if (this.transfer != null)
                {
                    this.transfer.Cancel();
                }
            }
        }

        /// <summary>
        /// Resuming only puts the task back to Queued; this method does not call Start.
        /// </summary>
        public override void Resume()
        {
            if (this.CanResume())
            {
                this.State = TaskState.Queued;
                this.NotifyChanged();
            }
        }

        /// <summary>
        /// Appends a Task element of type Download with one property child each for State,
        /// Destination, Source and Size, plus one that carries both Account and Provider. Source
        /// falls back to the saved path when no file object is held.
        /// </summary>
        public override void SaveToXml(XmlElement parent)
        {
            XmlDocument ownerDocument = parent.OwnerDocument;
            XmlAttribute xmlAttribute = ownerDocument.CreateAttribute("type");
            xmlAttribute.Value = "Download";
            XmlElement xmlElement = ownerDocument.CreateElement("Task");
            xmlElement.Attributes.Append(xmlAttribute);
            XmlElement xmlElement2 = ownerDocument.CreateElement("property");
            xmlAttribute = ownerDocument.CreateAttribute("State");
            xmlAttribute.Value = this.State.ToString();
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlElement.AppendChild(xmlElement2);
            xmlElement2 = ownerDocument.CreateElement("property");
            xmlAttribute = ownerDocument.CreateAttribute("Destination");
            xmlAttribute.Value = base.Destination;
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlElement.AppendChild(xmlElement2);
            xmlElement2 = ownerDocument.CreateElement("property");
            xmlAttribute = ownerDocument.CreateAttribute("Source");
            if (this.sourceFile != null)
            {
                xmlAttribute.Value = this.sourceFile.GetDisplayPath();
            }
            else
            {
                xmlAttribute.Value = this.sourcePath;
            }
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlElement.AppendChild(xmlElement2);
            xmlElement2 = ownerDocument.CreateElement("property");
            xmlAttribute = ownerDocument.CreateAttribute("Size");
            xmlAttribute.Value = this.Size.ToString();
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlElement.AppendChild(xmlElement2);
            xmlElement2 = ownerDocument.CreateElement("property");
            xmlAttribute = ownerDocument.CreateAttribute("Account");
            xmlAttribute.Value = this.GetService().Account.Name;
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlAttribute = ownerDocument.CreateAttribute("Provider");
            xmlAttribute.Value = this.GetService().Account.Provider;
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlElement.AppendChild(xmlElement2);
            parent.AppendChild(xmlElement);
        }

        public override System.Drawing.Image GetDestinationIcon()
        {
            return ShellIconProvider.GetInstance().GetIcon(".MYCOMPUTER", IconSize.Small).ToBitmap();
        }

        static SingleFileDownloadTask()
        {
            SingleFileDownloadTask.PasswordLock = new object();
        }
    }
}
