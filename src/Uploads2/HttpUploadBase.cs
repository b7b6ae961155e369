/*
 * Uploads contentStream over HTTP in chunks of up to 40960 bytes, written asynchronously to
 * requestStream. WriteNextChunk starts the chain. Each completed write in OnWriteCompleted updates
 * the counters, raises progress and starts the next write until a read returns zero. FinishUpload
 * then reads the server response and checks it with IsValidResponse. request and requestStream
 * must already be set when WriteNextChunk runs. Every failure goes through HandleError, which
 * closes the streams, aborts the request and raises completion with the error.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using Progress;
using Transfers2;

namespace Uploads2
{
	public abstract class HttpUploadBase : FileTransferBase
	{
		protected HttpWebRequest request;

		protected Stream requestStream;

		protected string remoteName;

		protected long totalSize;

		protected byte[] buffer;

		protected int chunkLength;

		protected long bytesDone;

		protected long sessionBytes;

		protected bool isCancelled;

		public HttpUploadBase(Stream a, string b, long c, DateTime d, DateTime e, string f = "") : base(a, b, c, d, e, f)
		{
		}

		protected override void OnCompleted(AsyncCompletedEventArgs a)
		{
			base.OnCompleted(a);
		}

		protected override void OnProgress(object a, ProgressEventArgs b)
		{
			base.OnProgress(a, b);
		}

		protected void WriteNextChunk()
		{
			if (this.isCancelled)
			{
				throw new Exception("Cancelled");
			}
			// The buffer allocated here is reused by ReadNextChunk for every later chunk.
			this.buffer = new byte[40960];
			this.chunkLength = this.contentStream.Read(this.buffer, 0, 40960);
			// The wait runs once per write. If the write's handle is not signalled within 160000
			// ms, OnWriteTimeout receives the request as state and aborts it.
			ThreadPool.RegisterWaitForSingleObject(this.requestStream.BeginWrite(this.buffer, 0, this.chunkLength, new AsyncCallback(this.OnWriteCompleted), null).AsyncWaitHandle, new WaitOrTimerCallback(HttpUploadBase.OnWriteTimeout), this.request, 160000, true);
		}

		/// <summary>
		/// Reads into the buffer from WriteNextChunk, so it must not run before that method.
		/// </summary>
		protected virtual int ReadNextChunk()
		{
			return this.contentStream.Read(this.buffer, 0, 40960);
		}

		private void OnWriteCompleted(IAsyncResult a)
		{
			try
			{
				this.requestStream.EndWrite(a);
				// Counters grow only after EndWrite confirms the write; two full chunks give
				// bytesDone 81920.
				this.bytesDone += (long)this.chunkLength;
				this.sessionBytes += (long)this.chunkLength;
				this.ReportPercent(this.chunkLength);
				this.OnProgress(this, new ProgressEventArgs(this.bytesDone, this.fileSize, this.sessionBytes));
				int num = this.ReadNextChunk();
				// A zero-length read marks the end of contentStream; an empty stream sends one
				// zero-byte write and then finishes.
				if (num > 0)
				{
					this.chunkLength = num;
					ThreadPool.RegisterWaitForSingleObject(this.requestStream.BeginWrite(this.buffer, 0, num, new AsyncCallback(this.OnWriteCompleted), null).AsyncWaitHandle, new WaitOrTimerCallback(HttpUploadBase.OnWriteTimeout), this.request, 160000, true);
				}
				else
				{
					this.FinishUpload();
				}
			}
			catch (Exception a2)
			{
				this.HandleError(a2);
			}
		}

		protected virtual void FinishUpload()
		{
			try
			{
				WebResponse webResponse = null;
				this.requestStream.Close();
				string text;
				bool flag;
				try
				{
					webResponse = this.request.GetResponse();
				}
				catch (WebException ex)
				{
					// The error body goes to OnErrorResponse before the rethrow sends the
					// exception to HandleError.
					if (ex.Response != null)
					{
						using (Stream responseStream = ex.Response.GetResponseStream())
						{
							using (StreamReader streamReader = new StreamReader(responseStream))
							{
								string text2 = streamReader.ReadToEnd();
								this.OnErrorResponse(text2, ex.Response);
								Console.WriteLine(text2);
							}
						}
					}
					throw;
				}
				Stream responseStream2 = webResponse.GetResponseStream();
				StreamReader streamReader2 = new StreamReader(responseStream2);
				text = streamReader2.ReadToEnd();
				flag = this.IsValidResponse(text);
				webResponse.Close();
				streamReader2.Close();
				responseStream2.Close();
				this.contentStream.Close();
				// An invalid response becomes an exception, so completion without an error is
				// raised only after a valid response.
				if (!flag)
				{
					throw new Exception("Server Response error");
				}
			}
			catch (Exception a)
			{
				this.HandleError(a);
				return;
			}
			this.OnCompleted(new AsyncCompletedEventArgs(null, false, this));
		}

		protected virtual bool IsValidResponse(string a)
		{
			return true;
		}

		protected virtual void OnErrorResponse(string a, WebResponse b)
		{
		}

		private static void OnWriteTimeout(object a, bool b)
		{
			// b is false when the write signalled in time, so there is nothing to abort.
			if (!b)
			{
				return;
			}
			HttpWebRequest httpWebRequest = a as HttpWebRequest;
			if (httpWebRequest != null)
			{
				try
				{
					httpWebRequest.Abort();
				}
				catch
				{
				}
			}
		}

		protected virtual void HandleError(Exception a)
		{
			// Cleanup errors are swallowed so that completion is still raised.
			try
			{
				if (this.requestStream != null)
				{
					this.requestStream.Close();
					this.requestStream = null;
				}
				if (this.request != null)
				{
					this.request.Abort();
				}
				if (this.contentStream != null)
				{
					this.contentStream.Close();
				}
			}
			catch
			{
			}
			this.OnCompleted(new AsyncCompletedEventArgs(a, this.isCancelled, this));
			// The cancelled flag is reported in the completion, then reset.
			this.isCancelled = false;
		}

		public override void Cancel()
		{
			try
			{
				if (this.request != null)
				{
					// When the request is aborted, the pending upload stops; any later
					// WriteNextChunk call throws, and HandleError reports it as cancelled.
					this.isCancelled = true;
					this.request.Abort();
				}
			}
			catch (Exception ex)
			{
				// All other exceptions from Abort are ignored.
				if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException)
				{
					throw;
				}
			}
		}
	}
}
