/*
 * Writes the contents of a source stream to a file in a remote SFTP folder, one chunk at a time,
 * using asynchronous writes. Execute opens and truncates the remote file, then ReadNextChunk
 * starts the chain: each finished write calls OnWriteCompleted, which updates the counters,
 * reports progress, reads the next chunk and starts another write. The chain ends in
 * CompleteTransfer on end of stream, AbortTransfer on cancellation or OnError on an exception.
 * Each of these three closes the streams and raises OnCompleted. The read buffer, chunk length and
 * counters are shared across callbacks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Folders;
using Progress;
using SftpConnector;
using Transfers2;

namespace SftpTransfers
{
	internal class AsyncStreamDownload : FileTransferBase
	{
		public AsyncStreamDownload(Folder folder, Stream stream, string name, long size, DateTime replicated, DateTime modified) : base(stream, name, size, replicated, modified, "")
		{
			this.folder = folder;
		}

		public override bool Execute()
		{
			bool result;
			try
			{
				// The remote path is the folder id joined to the file name with "/"; SetLength(0)
				// then drops any old content, so a shorter upload leaves no trailing bytes.
				this.DestinationStream = ((this.folder.GetHost() as SftpPlugin).GetSftpSession().OpenWrite(this.folder.Id + "/" + this.fileName));
				this.DestinationStream.SetLength(0L);
				this.ReadNextChunk();
				result = true;
			}
			catch
			{
				result = false;
			}
			return result;
		}

		protected override void OnCompleted(AsyncCompletedEventArgs e)
		{
			base.OnCompleted(e);
		}

		protected override void OnProgress(object sender, ProgressEventArgs e)
		{
			base.OnProgress(sender, e);
		}

		/// <summary>
		/// Also starts a write when the first read returns 0 bytes; that empty write completes, the
		/// next read returns 0, and the transfer finishes with an empty file.
		/// </summary>
		protected void ReadNextChunk()
		{
			if (this.IsCancelled)
			{
				throw new Exception("Cancelled");
			}
			this.Buffer = new byte[40960];
			this.ChunkLength = this.contentStream.Read(this.Buffer, 0, 40960);
			// Each write gets a 160-second wait, run once; if it has not finished by then,
			// OnWriteTimeout closes the destination stream.
			ThreadPool.RegisterWaitForSingleObject(this.DestinationStream.BeginWrite(this.Buffer, 0, this.ChunkLength, new AsyncCallback(this.OnWriteCompleted), null).AsyncWaitHandle, new WaitOrTimerCallback(AsyncStreamDownload.OnWriteTimeout), this.DestinationStream, 160000, true);
		}

		protected virtual int ReadChunk()
		{
			return this.contentStream.Read(this.Buffer, 0, 40960);
		}

		private void OnWriteCompleted(IAsyncResult asyncResult)
		{
			try
			{
				if (this.IsCancelled)
				{
					this.AbortTransfer();
				}
				else
				{
					this.DestinationStream.EndWrite(asyncResult);
					// If every read fills the buffer, a 100000-byte source is written as 40960,
					// 40960 and 18080 bytes, and the fourth read returns 0 and completes the
					// transfer.
					this.BytesTransferred += (long)this.ChunkLength;
					this.BytesWrittenTotal += (long)this.ChunkLength;
					this.ReportPercent(this.ChunkLength);
					this.OnProgress(this, new ProgressEventArgs(this.BytesTransferred, (double)this.fileSize, this.BytesWrittenTotal));
					int num = this.ReadChunk();
					if (num > 0)
					{
						this.ChunkLength = num;
						ThreadPool.RegisterWaitForSingleObject(this.DestinationStream.BeginWrite(this.Buffer, 0, num, new AsyncCallback(this.OnWriteCompleted), null).AsyncWaitHandle, new WaitOrTimerCallback(AsyncStreamDownload.OnWriteTimeout), this.DestinationStream, 160000, true);
					}
					else if (!this.IsCancelled)
					{
						this.CompleteTransfer();
					}
					else
					{
						this.AbortTransfer();
					}
				}
			}
			catch (Exception ex)
			{
				this.OnError(ex);
			}
		}

		/// <summary>
		/// Both streams are closed before the remote modification time is set to the source's date;
		/// a failure in any step goes to OnError instead of reporting success.
		/// </summary>
		protected virtual void CompleteTransfer()
		{
			try
			{
				this.DestinationStream.Close();
				this.contentStream.Close();
				this.DestinationStream = null;
				((SftpPlugin)this.folder.GetHost()).GetSftpSession().SetLastWriteTime(this.folder.Id + "/" + this.fileName, this.modifiedDate);
			}
			catch (Exception ex)
			{
				this.OnError(ex);
				return;
			}
			this.OnCompleted(new AsyncCompletedEventArgs(null, false, this));
		}

		private static void OnWriteTimeout(object state, bool timedOut)
		{
			// Acts only on a real timeout; a signal from a write that completed normally leaves
			// the stream open.
			if (state != null && timedOut)
			{
				Stream stream = state as Stream;
				if (stream != null)
				{
					try
					{
						stream.Close();
					}
					catch
					{
					}
				}
			}
		}

		protected virtual void OnError(Exception error)
		{
			try
			{
				if (this.DestinationStream != null)
				{
					this.DestinationStream.Close();
					this.DestinationStream = null;
				}
				if (this.contentStream != null)
				{
					this.contentStream.Close();
				}
			}
			catch
			{
			}
			// The error is reported together with the current cancel flag, and the flag is then
			// cleared so the object can run again.
			this.OnCompleted(new AsyncCompletedEventArgs(error, this.IsCancelled, this));
			this.IsCancelled = false;
		}

		private void AbortTransfer()
		{
			try
			{
				if (this.DestinationStream != null)
				{
					this.IsCancelled = true;
					this.DestinationStream.Close();
					this.DestinationStream = null;
					(this.folder.GetHost() as SftpPlugin).GetSftpSession().DeleteFile(this.folder.Id + "/" + this.fileName);
				}
			}
			catch (Exception ex)
			{
				// Fatal runtime exceptions are rethrown; any other cleanup failure is ignored, and
				// completion is still raised as cancelled.
				if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException)
				{
					throw;
				}
			}
			this.OnCompleted(new AsyncCompletedEventArgs(null, this.IsCancelled, this));
		}

		public override void Cancel()
		{
			// Only sets a flag; the running chain checks it before the next read and after each
			// write.
			this.IsCancelled = true;
		}

		protected Stream DestinationStream;

		protected string TargetPath;

		protected long ExpectedSize;

		protected byte[] Buffer;

		protected int ChunkLength;

		protected long BytesTransferred;

		protected long BytesWrittenTotal;

		protected bool IsCancelled;

		private Folder folder;
	}
}
