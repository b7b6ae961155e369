/*
 * Uploads one local file into a cloud folder, optionally encrypting its content and name, and
 * mirrors the underlying transfer's lifecycle into the inherited task state. Start runs on the
 * caller's thread and asks for a password if encryption needs one. It then hands PrepareUpload to
 * the thread pool, which resolves the target folder, applies the batch's conflict decision, opens
 * the source stream and executes the transfer. The transfer's progress and completion events
 * update progress, speed, State and the saved transfer state string. Cancel, Pause and Resume
 * change State, which the worker and the completion handler check, and SaveToXml writes the task's
 * settings out as XML.
 */
namespace CloudUpload2
{
	/// <summary>
	/// A task for uploading a file to a cloud folder.
	/// </summary>
	class UploadTask : Transfers.TransferTask
	{
		/// <summary>
		/// Set by Folder.AddFile in PrepareUpload and reset to null at the end of the completion
		/// handler; Cancel, Pause and SaveToXml use it only while it is set.
		/// </summary>
		private Transfers2.FileTransferBase m_Transfer;
		/// <summary>
		/// Starts at MinValue, so the first progress event always passes the 300 ms throttle.
		/// </summary>
		private System.DateTime m_LastProgressUpdate;
		/// <summary>
		/// Set by Cancel when it aborts a live transfer; PrepareUpload checks it before opening the
		/// stream, and HandleError uses it to report Cancelled instead of Error for a Queued task.
		/// </summary>
		private bool m_CancelRequested = false;
		/// <summary>
		/// May be null at construction; PrepareUpload then resolves it from Destination.
		/// </summary>
		private Folders.Folder m_Folder;
		/// <summary>
		/// Gives the conflict action for each source path; PrepareUpload creates a one-item batch
		/// when none was given.
		/// </summary>
		private FileCopyConflicts.CopyBatch m_Batch;

		private bool m_DeleteSource;
		private bool m_Encrypt;
		private bool m_EncryptFileNames;
		private string m_Password;
		private string m_RemoteName;
		/// <summary>
		/// Either the raw file stream or an EncryptingStream wrapping it; closed by the completion
		/// handler or HandleError.
		/// </summary>
		private System.IO.Stream m_Stream;
		/// <summary>
		/// Copied from the source file in the constructor and passed to AddFile; they stay MinValue
		/// if the file did not exist then.
		/// </summary>
		private System.DateTime m_CreationTime = System.DateTime.MinValue;
		private System.DateTime m_LastWriteTime = System.DateTime.MinValue;
		/// <summary>
		/// Transfer state string passed to AddFile and saved to XML; taken from the transfer on
		/// completion, cleared on success and by Restart.
		/// </summary>
		private string m_TaskState = "";

		public bool IsEncrypted()
		{
			return m_Encrypt;
		}

		public Folders.Folder GetParentFolder()
		{
			return m_Folder;
		}

		/// <summary>
		/// Returns null before a transfer exists and after the completion handler has cleared
		/// m_Transfer.
		/// </summary>
		public override CloudSearch.CloudDrive2 GetTargetDrive()
		{
			if (m_Transfer != null && m_Transfer.GetOwner() != null)
			{
				return m_Transfer.GetOwner().GetHost();
			}

			return null;
		}

		/// <summary>
		/// Destination comes from the folder's display path if a folder is given, otherwise from
		/// the destination argument. Size is an estimate: a 1000-byte file with encryption gives
		/// 1096, and PrepareUpload later replaces it with the real stream length.
		/// </summary>
		public UploadTask(Folders.Folder folder, string source, FileCopyConflicts.CopyBatch batch, CloudDrive.Sync.CloudFileService service, Transfers.TransferTask owner, bool bDeleteSource, bool bCipher, bool bEncryptFileNames, string destination = null)
			: base(service, owner)
		{
			m_Batch = batch;

			Operation = TransferHost.TransferOperation.Upload;
			State = ProcessState.TaskState.Queued;
			m_DeleteSource = bDeleteSource;
			if(folder != null)
				Destination = folder.GetDisplayPath();
			else if (destination != null)
				Destination = destination;

			Source = source;
			m_Folder = folder;
			m_Encrypt = bCipher;
			m_EncryptFileNames = bEncryptFileNames;
			if(service != null && service.Account != null)
				m_Password = service.Account.Password;
			m_TaskState = "";
			// Size of the file
			if(System.IO.File.Exists(source))
			{
				System.IO.FileInfo fileinfo = new System.IO.FileInfo(source);
				Size = fileinfo.Length;
				m_CreationTime = fileinfo.CreationTime;
				m_LastWriteTime = fileinfo.LastWriteTime;
				if (m_Encrypt)
					Size += 96; // bytes of the encryption header
			}

			NotifyChanged();
		}

		/// <summary>
		/// Prepares and starts the upload.
		/// </summary>
		public override void Start()
		{
			// Counted on every Start, including Restart; HandleError can push it above the
			// configured retry setting.
			Retries++;
			if (m_Encrypt)
			{
				// The dialog runs on the calling thread before work is queued; on OK the password
				// is also stored on the service account, so later tasks of that service find it
				// set.
				if (m_Password == null || m_Password.Length == 0)
				{
					// We need to ask for a password.
					Dialogs.EncryptionDialog dlgPassword = new Dialogs.EncryptionDialog();
					if (dlgPassword.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						GetService().Account.Password = dlgPassword.Password;
						m_Password = dlgPassword.Password;
						m_EncryptFileNames = dlgPassword.EncryptFileNames;
					}
					else
					{
						// Dismissing the dialog ends the task as Cancelled without queuing any
						// work.
						dlgPassword.Dispose();
						State = ProcessState.TaskState.Cancelled;
						NotifyChanged();
						OnCompleted();
						return;
					}

					dlgPassword.Dispose();
				}
			}

			State = ProcessState.TaskState.GettingLink;
			NotifyChanged();
			// GettingLink is set first so that a Cancel during preparation, with no transfer yet,
			// marks the task Cancelled, which PrepareUpload checks on entry. The folder passed
			// here is unused; PrepareUpload reads m_Folder.
			System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(PrepareUpload), m_Folder);
		}

		private void PrepareUpload(object o)
		{
			try
			{
				if (State == ProcessState.TaskState.Cancelled)
				{
					return;
				}

				// Name of the remote file
				m_RemoteName = System.IO.Path.GetFileName(Source);
				// Example: "report.pdf" becomes "report.pdf.cloudencoded"; with encrypted names,
				// "report.pdf-vrfy-" is encoded with the password, '+' becomes '_' and '/' becomes
				// '-' so no path separator remains, then ".cloudencoded2" is appended.
				if (m_Encrypt)
				{
					if (!m_EncryptFileNames)
						m_RemoteName += ".cloudencoded";
					else
						m_RemoteName = Encryption.NameDecoder.Encode(m_RemoteName + "-vrfy-", m_Password).Replace("+", "_").Replace("/", "-") + ".cloudencoded2";
				}

				if (m_Folder == null)
				{
					if (Destination == null)
					{
						HandleError("Destination folder not found");
						return;
					}

					// Lookups run under a lock on the service object; a file match is tried before
					// a folder match.
					lock (GetService())
					{
						m_Folder = GetService().GetFile(Destination);
						if (m_Folder == null)
						{
							m_Folder = GetService().GetFolder(Destination);
						}
					}

					if (m_Batch == null)
					{
						m_Batch = new FileCopyConflicts.CopyBatch(
							m_Folder, new System.Collections.Generic.List<string>() { Source },
							Conflicts.ConflictAction.none);
					}
					else
						m_Batch.SetTargetFolder(m_Folder);
				}

				if (m_Folder == null)
				{
					HandleError("Destination folder not found");
					return;
				}

				// Cancel and Skip both end the task as Cancelled with no error; Rename picks a
				// unique name in the folder; any other action keeps the name.
				Conflicts.ConflictAction bAction = m_Batch.GetAction(Source);
				if (bAction == Conflicts.ConflictAction.Cancel)
				{
					State = ProcessState.TaskState.Cancelled;
					OnCompleted();
					return;
				}
				if (bAction == Conflicts.ConflictAction.Skip)
				{
					State = ProcessState.TaskState.Cancelled;
					OnCompleted();
					return;
				}

				// Keep both files under a unique name
				if (bAction == Conflicts.ConflictAction.Rename)
				{
					m_RemoteName = Shared.Helpers.CommonHelpers.GetUniqueItemName(m_Folder, m_RemoteName);
				}

				// Pause or Cancel may have happened during the lookups above; if so, the method
				// ends without a transfer and keeps the State they set.
				if (State != ProcessState.TaskState.Paused && State != ProcessState.TaskState.Cancelled && !m_CancelRequested)
				{
					// FileShare.ReadWrite lets other processes keep the file open for writing.
					// Size is then reset to the stream's length, which for the encrypting stream
					// is the encrypted length.
					System.IO.FileStream fs = new System.IO.FileStream(Source, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
					if (!m_Encrypt)
						m_Stream = fs;
					else
						m_Stream = new Streams.EncryptingStream(fs, m_Encrypt, m_Password);
					Size = m_Stream.Length;
					// The saved state string from an earlier attempt is handed to the new
					// transfer.
					m_Transfer = m_Folder.AddFile(m_Stream, m_RemoteName, Size, m_CreationTime, m_LastWriteTime, m_TaskState);
					if (m_Transfer == null)
					{
						HandleError("Destination folder not found");
						return;
					}

					// Subscribe to the transfer events
					m_Transfer.Completed +=
						new System.ComponentModel.AsyncCompletedEventHandler(streamlinedTransferCompleted_event);
					m_Transfer.Progress +=
						new Events.ProgressHandler(streamlinedTransferProgress_event);

					// An error message already set during Execute is kept; otherwise a localized
					// connection error is reported.
					if (!m_Transfer.Execute())
					{
						if (string.IsNullOrEmpty(GetErrorMessage()))
							HandleError(Configuration2.Localizer.GetInstance()["ERRORCONNECTING"]);
						return;
					}

					// HandleError with an empty message only closes the stream here, because its
					// state check leaves Cancelled unchanged.
					if (State == ProcessState.TaskState.Cancelled)
					{
						HandleError("");
						return;
					}

					// The completion handler may already have run during Execute; Running is set
					// only if it did not finish the task.
					if (State != ProcessState.TaskState.Finished && State != ProcessState.TaskState.Error)
					{
						State = ProcessState.TaskState.Running;
						NotifyChanged();
					}
				}
			}
			catch (System.Exception e)
			{
				HandleError(e.Message);
			}
		}

		/// <summary>
		/// Updates are throttled to one per 300 ms, except that 100% is always reported; StartTime
		/// is taken from the first event.
		/// </summary>
		private void streamlinedTransferProgress_event(object sender, Progress.ProgressEventArgs status)
		{
			if (StartTime == System.DateTime.MinValue)
				StartTime = System.DateTime.UtcNow;
			if ((System.DateTime.UtcNow - m_LastProgressUpdate) > new System.TimeSpan(0, 0, 0, 0, 300) || status.ProgressPercentage == 100)
			{
				Progress = status.ProgressPercentage;
				Size = status.TotalBytes;
				SetTransferredBytes(status.BytesReceived);
				SessionBytes = status.SessionBytes;
				NotifyChanged();
				UpdateSpeed();
				m_LastProgressUpdate = System.DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Closes the stream, keeps the transfer's state string for a later attempt and resets
		/// speed. A cancelled transfer while Paused stays Paused and does not complete, so Resume
		/// can queue it again.
		/// </summary>
		private void streamlinedTransferCompleted_event(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
		{
			if (m_Stream != null)
				m_Stream.Close();
			m_Stream = null;

			if (m_Transfer != null)
				m_TaskState = m_Transfer.State;
			SessionBytes = 0;
			SpeedSamples.Clear();
			SetSpeed(0);

			if (e.Cancelled)
			{
				if (State != ProcessState.TaskState.Paused)
				{
					State = ProcessState.TaskState.Cancelled;
					OnCompleted();
				}
				NotifyChanged();
			}
			else
			{
				// On success the parent folder is refreshed; with an owner, the owner is asked
				// IsLoaded and the parent is refreshed as a MergedFolder.
				if (e.Error == null)
				{
					// OK
					Progress = 100;

					// Refresh the folder
					if (m_Transfer.IsActive())
					{
						if (m_Transfer.GetOwner() != null)
						{
							m_Transfer.GetOwner().IsLoaded();
							(GetParentFolder() as Storage.Merged.MergedFolder).Refresh();
						}
						else
						{
							GetParentFolder().IsLoaded();
						}
					}
					else
					{
						(GetParentFolder() as Storage.Merged.MergedFolder).Refresh();
					}

					m_TaskState = "";

					// A failure to delete the source is ignored; the task still finishes.
					if (m_DeleteSource)
					{
						// Delete the source file
						try
						{
							System.IO.File.Delete(Source);
						}
						catch
						{ }
					}

					State = ProcessState.TaskState.Finished;
					NotifyChanged();

					// Bytes are reported only when the transfer has an owner, using Size, the
					// length of the uploaded stream.
					if (m_Transfer.GetOwner() != null)
						GetService().ReportBytesTransferred(Size, m_Transfer.GetOwner().GetHost());
				}
				else
				{
					// Error
					HandleError(e.Error.Message);
				}

				OnCompleted();
			}

			// Clearing the transfer stops Cancel and Pause from reaching it and makes SaveToXml
			// write m_TaskState.
			m_Transfer = null;
		}

		/// <summary>
		/// A message containing "413" sets Retries one above the "Retries" setting (default 6 gives
		/// 7). Paused and Cancelled states are left as they are; otherwise the message is stored
		/// and State becomes Error. The stream is closed but the field is not cleared.
		/// </summary>
		protected void HandleError(string err)
		{

			if (err.Contains("413"))
			{
				Retries = AppSettings.SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6) + 1;
			}

			if (State == ProcessState.TaskState.Queued && m_CancelRequested)
			{
				// The user cancelled the task
				State = ProcessState.TaskState.Cancelled;
				NotifyChanged();
			}
			else if (State != ProcessState.TaskState.Paused && State != ProcessState.TaskState.Cancelled)
			{
				SetErrorMessage(err);
				State = ProcessState.TaskState.Error;
				NotifyChanged();
			}

			if (m_Stream != null)
				m_Stream.Close();
		}

		/// <summary>
		/// Queued, Error and Paused tasks become Cancelled at once. For a live transfer only the
		/// flag is set and the transfer cancelled; the completion handler then sets Cancelled.
		/// </summary>
		public override void Cancel()
		{
			if (State == ProcessState.TaskState.Queued || State == ProcessState.TaskState.Error || State == ProcessState.TaskState.Paused)
			{
				State = ProcessState.TaskState.Cancelled;
			}

			if (State == ProcessState.TaskState.Finished)
			{
				return;
			}

			if (State == ProcessState.TaskState.Running || State == ProcessState.TaskState.GettingLink)
			{
				if (m_Transfer != null)
				{
					m_CancelRequested = true;
					m_Transfer.Cancel();
				}
				else
				{
					State = ProcessState.TaskState.Cancelled;
					NotifyChanged();
				}
			}
			else if (State == ProcessState.TaskState.Error)
			{
				State = ProcessState.TaskState.Paused;
			}

			NotifyChanged();
		}

		/// <summary>
		/// Only Finished counts as done; Cancelled and Error tasks are still unfinished.
		/// </summary>
		public override bool IsUnfinished()
		{
			if (State != ProcessState.TaskState.Finished)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Idle means neither Running nor GettingLink.
		/// </summary>
		public override bool IsIdle()
		{
			if (State != ProcessState.TaskState.Running && State != ProcessState.TaskState.GettingLink)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Clearing the saved state makes the next transfer start without the earlier attempt's
		/// state.
		/// </summary>
		public override void Restart()
		{
			m_TaskState = "";
			Start();
		}

		public override bool CanPause()
		{
			if (State == ProcessState.TaskState.Running || State == ProcessState.TaskState.GettingLink || State == ProcessState.TaskState.Queued)
			{
				return true;
			}
			return false;
		}

		public override bool CanResume()
		{
			if (State == ProcessState.TaskState.Paused || State == ProcessState.TaskState.Error)
				return true;

			return false;
		}

		/// <summary>
		/// Paused is set before the transfer is cancelled, so the completion handler keeps Paused
		/// and skips OnCompleted; with no transfer yet, PrepareUpload sees Paused and stops before
		/// opening the stream.
		/// </summary>
		public override void Pause()
		{
			if (CanPause())
			{
				// Pause it
				State = ProcessState.TaskState.Paused;
				NotifyChanged();
				// Kill it. It'll be restarted when Resume() is called
				if (m_Transfer != null)
				{
					m_Transfer.Cancel();
				}
			}
		}

		/// <summary>
		/// Only moves the task back to Queued; it does not call Start itself.
		/// </summary>
		public override void Resume()
		{
			if (CanResume())
			{
				State = ProcessState.TaskState.Queued;
				NotifyChanged();
			}
		}

		/// <summary>
		/// Writes one Task element of type Upload with a property element per value; Account and
		/// Provider share one element. TaskState comes from the live transfer when there is one.
		/// The password is not written.
		/// </summary>
		public override void SaveToXml(System.Xml.XmlElement parent)
		{
			System.Xml.XmlDocument doc = parent.OwnerDocument;

			System.Xml.XmlElement task = doc.CreateElement("Task");
			System.Xml.XmlAttribute attr = doc.CreateAttribute("type");
			attr.Value = "Upload";
			task.Attributes.Append(attr);
			// state
			System.Xml.XmlElement property = doc.CreateElement("property");
			attr = doc.CreateAttribute("State");
			attr.Value = State.ToString();
			property.Attributes.Append(attr);
			task.AppendChild(property);
			// destination
			property = doc.CreateElement("property");
			attr = doc.CreateAttribute("Destination");
			attr.Value = Destination;
			property.Attributes.Append(attr);
			task.AppendChild(property);
			// source
			property = doc.CreateElement("property");
			attr = doc.CreateAttribute("Source");
			attr.Value = Source;
			property.Attributes.Append(attr);
			task.AppendChild(property);
			// Ciphered
			property = doc.CreateElement("property");
			attr = doc.CreateAttribute("Ciphered");
			attr.Value = m_Encrypt.ToString();
			property.Attributes.Append(attr);
			task.AppendChild(property);
			// size
			property = doc.CreateElement("property");
			attr = doc.CreateAttribute("Size");
			attr.Value = Size.ToString();
			property.Attributes.Append(attr);
			task.AppendChild(property);
			// task state
			property = doc.CreateElement("property");
			attr = doc.CreateAttribute("TaskState");
			attr.Value = (m_Transfer != null) ? m_Transfer.State : m_TaskState;
			property.Attributes.Append(attr);
			task.AppendChild(property);
			// Cipher filenames
			property = doc.CreateElement("property");
			attr = doc.CreateAttribute("EncryptFileNames");
			attr.Value = m_EncryptFileNames.ToString();
			property.Attributes.Append(attr);
			task.AppendChild(property);
			// account
			property = doc.CreateElement("property");
			attr = doc.CreateAttribute("Account");
			attr.Value = GetService().Account.Name;
			property.Attributes.Append(attr);
			attr = doc.CreateAttribute("Provider");
			attr.Value = GetService().Account.Provider;
			property.Attributes.Append(attr);
			task.AppendChild(property);

			// Add it to the DOM
			parent.AppendChild(task);
		}

		public override System.Drawing.Image GetDestinationIcon()
		{
			if (GetService() != null)
			{
				return GetService().Provider.GetThumbnail();
			}

			return null;
		}

		public override System.Drawing.Image GetSourceIcon()
		{
			// The same small icon is returned for every task, whatever the source file.
			return IconCache.ShellIconProvider.GetInstance().GetIcon(".MYCOMPUTER", SizeModel.IconSize.Small).ToBitmap();
		}
	}
}
