using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Download2;
using Events;
using Progress;
using SegmentDownload;
using Status2;

namespace Downloads2
{
	public abstract class HttpDownloadBase : StreamTransfer
	{
		/// <summary>
		/// Splits the remaining byte range into SegmentDownloader instances that all write into the
		/// same FileStream, combines their progress and decides when the whole download has ended.
		/// Locking is done on the manager instance.
		/// </summary>
		private class SegmentManager
		{
			private HttpDownloadBase owner;

			private List<SegmentDownloader> segments;

			/// <summary>
			/// Bytes received in this session, summed over all segments.
			/// </summary>
			private long sessionBytes;

			private long totalLength;

			/// <summary>
			/// Bytes counted as present in the file, including ranges finished before this session.
			/// </summary>
			private long bytesDone;

			/// <summary>
			/// Set once the final outcome has been reported, so later segment completions do
			/// nothing.
			/// </summary>
			public bool isFinished;

			/// <summary>
			/// Kept open for the whole run so SaveState can rewrite the file in place; null once
			/// the download has finished.
			/// </summary>
			private FileStream stateStream;

			private string stateFilePath;

			private DateTime lastSaveTime;

			/// <summary>
			/// Starts as the number of segments; SaveState then sets it to the number still
			/// downloading.
			/// </summary>
			private int pendingCount;

			private Dictionary<string, string> headers;

			internal SegmentManager(HttpDownloadBase a, HttpWebRequest b, HttpWebResponse c, FileStream d, int e, long f, long h, Dictionary<string, string> headers)
			{
				this.isFinished = false;
				this.sessionBytes = 0L;
				this.lastSaveTime = DateTime.MinValue;
				this.segments = new List<SegmentDownloader>();
				this.headers = headers;
				this.totalLength = f;
				this.owner = a;
				// The state file sits next to the target file with ".segments" appended, the same
				// path Start checks to detect a resumable download.
				this.stateFilePath = d.Name + ".segments";
				if (File.Exists(this.stateFilePath))
				{
					this.ResumeSegments(b, c, d, e, h);
				}
				else
				{
					this.CreateSegments(b, c, d, e, h);
				}
				// On the resume path CreateSegments may already have run as a fallback, so this
				// counts whichever list was finally built.
				this.pendingCount = this.segments.Count;
			}

			/// <summary>
			/// Rebuilds segments from the state file, which holds a count line followed by range
			/// start, range end and current position for each segment. Only the first segment
			/// reuses the existing response; the others are passed null.
			/// </summary>
			private void ResumeSegments(HttpWebRequest a, HttpWebResponse b, FileStream c, int d, long e)
			{
				try
				{
					this.stateStream = new FileStream(this.stateFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
					StreamReader streamReader = new StreamReader(this.stateStream);
					int num = int.Parse(streamReader.ReadLine());
					for (int i = 0; i < num; i++)
					{
						long num2 = long.Parse(streamReader.ReadLine());
						long num3 = long.Parse(streamReader.ReadLine());
						long offset = long.Parse(streamReader.ReadLine());
						SegmentDownloader segment = new SegmentDownloader(num2, num3, offset, a, (i == 0) ? b : null, c, this.headers);
						this.segments.Add(segment);
						segment.ProgressChanged += new ProgressHandler(this.OnSegmentProgress);
						segment.Completed += new AsyncCompletedEventHandler(this.OnSegmentCompleted);
					}
				}
				catch
				{
					try
					{
						if (this.stateStream != null)
						{
							this.stateStream.Close();
						}
						this.stateStream = null;
					}
					catch
					{
					}
					try
					{
						File.Delete(this.stateFilePath);
					}
					catch
					{
					}
					this.segments.Clear();
					this.CreateSegments(a, b, c, d, e);
					return;
				}
				// A saved count of zero leaves nothing to resume, so the range is split again.
				if (this.segments.Count == 0)
				{
					if (this.stateStream != null)
					{
						this.stateStream.Close();
					}
					this.stateStream = null;
					this.CreateSegments(a, b, c, d, e);
					return;
				}
				lock (this)
				{
					foreach (SegmentDownloader current in this.segments)
					{
						current.Start();
					}
				}
			}

			/// <summary>
			/// Splits the range from e up to totalLength into d parts of equal size, with the last
			/// part clamped. For example, totalLength 100, e 0 and d 3 give a size of 100/3+1 = 34
			/// and ranges 0–33, 34–67 and 68–99.
			/// </summary>
			private void CreateSegments(HttpWebRequest a, HttpWebResponse b, FileStream c, int d, long e)
			{
				// FileMode.Create truncates any old state, so only the ranges built here are
				// saved.
				this.stateStream = new FileStream(this.stateFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
				this.bytesDone = e;
				long num = (this.totalLength - e) / (long)d + 1L;
				long num2 = e;
				for (int i = 0; i < d; i++)
				{
					long num3 = num2 + num - 1L;
					if (num3 >= this.totalLength)
					{
						num3 = this.totalLength - 1L;
					}
					SegmentDownloader segment = new SegmentDownloader(num2, num3, num2, a, (i == 0) ? b : null, c, this.headers);
					num2 = num3 + 1L;
					segment.ProgressChanged += new ProgressHandler(this.OnSegmentProgress);
					segment.Completed += new AsyncCompletedEventHandler(this.OnSegmentCompleted);
					this.segments.Add(segment);
				}
				lock (this)
				{
					foreach (SegmentDownloader current in this.segments)
					{
						current.Start();
					}
				}
			}

			/// <summary>
			/// Runs whenever a segment ends. It waits until no segment is still Downloading, then
			/// reports the result once: plain success, or an error or cancellation. If several
			/// segments failed, the error of the last one in the list is kept.
			/// </summary>
			private void OnSegmentCompleted(object a, AsyncCompletedEventArgs b)
			{
				lock (this)
				{
					this.SaveState();
					if (this.isFinished)
					{
						return;
					}
					bool flag = false;
					bool flag2 = false;
					Exception error = null;
					foreach (SegmentDownloader current in this.segments)
					{
						if (current.Status == DownloadStatus.Downloading)
						{
							return;
						}
						if (current.Status == DownloadStatus.Error)
						{
							error = current.Error;
							flag = true;
						}
						else
						{
							if (current.Status == DownloadStatus.Cancelled)
							{
								flag2 = true;
							}
						}
					}
					this.isFinished = true;
					try
					{
						this.stateStream.Close();
					}
					catch
					{
					}
					this.stateStream = null;
					// The state file is deleted only on success. After an error or cancel it
					// stays, so a later Start can resume.
					if (!flag2 && !flag)
					{
						this.owner.FinishDownload();
						try
						{
							File.Delete(this.stateFilePath);
						}
						catch
						{
						}
					}
					else
					{
						this.owner.OnCompleted(new AsyncCompletedEventArgs(error, flag2, this.owner));
						// Clearing the reference makes the owner's Cancel fall back to the request
						// path.
						this.owner.segmentManager = null;
					}
				}
			}

			/// <summary>
			/// Recomputes the totals from every segment. Byte ranges before a segment's start that
			/// no earlier listed range covers, and the tail after the last range end, are counted
			/// as already done. This covers ranges left out of a resumed state file.
			/// </summary>
			private void OnSegmentProgress(object a, ProgressEventArgs b)
			{
				lock (this)
				{
					long num = 0L;
					long num2 = 0L;
					long num3 = 0L;
					foreach (SegmentDownloader current in this.segments)
					{
						num2 += current.GetBytesTransferred();
						long num4 = current.GetRangeStart() - num3;
						num += current.GetDownloadedLength() + num4;
						num3 = current.GetRangeEnd();
					}
					num += this.totalLength - num3;
					this.bytesDone = num;
					this.sessionBytes = num2;
					// Saves the state only if more than one second has passed since the last save,
					// to limit disk writes.
					if (DateTime.UtcNow - this.lastSaveTime > new TimeSpan(0, 0, 0, 1))
					{
						this.lastSaveTime = DateTime.UtcNow;
						this.SaveState();
					}
					this.owner.OnProgressChanged(this, new ProgressEventArgs(this.bytesDone, this.totalLength, this.sessionBytes));
				}
			}

			/// <summary>
			/// Cancels every segment. An exception from one segment is ignored, so the rest are
			/// still cancelled.
			/// </summary>
			public void Cancel()
			{
				int i = 0;
				while (i < this.segments.Count)
				{
					SegmentDownloader segment = null;
					try
					{
						segment = this.segments[i];
						if (segment != null)
						{
							segment.Cancel();
						}
					}
					catch
					{
					}
					i++;
				}
			}

			/// <summary>
			/// Rewrites the state file from the start. It writes the count line, then three lines
			/// for each segment whose current position has not passed its range end, so finished
			/// segments are left out. Any I/O error is ignored.
			/// </summary>
			private void SaveState()
			{
				try
				{
					if (this.stateStream == null)
					{
						return;
					}
					lock (this)
					{
						StringBuilder stringBuilder = new StringBuilder();
						int num = 0;
						int num2 = 0;
						foreach (SegmentDownloader current in this.segments)
						{
							if (current.GetCurrentPosition() <= current.GetRangeEnd())
							{
								stringBuilder.AppendLine(current.GetRangeStart().ToString());
								stringBuilder.AppendLine(current.GetRangeEnd().ToString());
								stringBuilder.AppendLine(current.GetCurrentPosition().ToString());
								num++;
								if (current.Status == DownloadStatus.Downloading)
								{
									num2++;
								}
							}
						}
						this.pendingCount = num2;
						this.stateStream.Seek(0L, SeekOrigin.Begin);
						StreamWriter streamWriter = new StreamWriter(this.stateStream);
						streamWriter.Write(num.ToString() + Environment.NewLine + stringBuilder.ToString());
						this.stateStream.SetLength(this.stateStream.Position);
						streamWriter.Flush();
					}
				}
				catch
				{
				}
			}

			/// <summary>
			/// Returns the saved current position of the first listed segment, which is the fourth
			/// line of the file. It returns 0 when the count is "0" or when the file can't be read
			/// or parsed.
			/// </summary>
			public static long ReadSavedLength(string a)
			{
				StreamReader streamReader = null;
				try
				{
					streamReader = new StreamReader(a);
					if (streamReader.ReadLine() == "0")
					{
						streamReader.Close();
						return 0L;
					}
					streamReader.ReadLine();
					streamReader.ReadLine();
					string s = streamReader.ReadLine();
					streamReader.Close();
					return long.Parse(s);
				}
				catch
				{
					if (streamReader != null)
					{
						streamReader.Close();
					}
					return 0L;
				}
			}

			/// <summary>
			/// Works out, from a state file alone, the same total that OnSegmentProgress computes,
			/// using position minus start as each segment's downloaded length and b as the total
			/// length. It returns 0 on an empty or unreadable file.
			/// </summary>
			public static long CalculateSavedBytes(string a, long b)
			{
				long result;
				try
				{
					long num = 0L;
					StreamReader streamReader = new StreamReader(a);
					int num2 = int.Parse(streamReader.ReadLine());
					if (num2 == 0)
					{
						streamReader.Close();
						result = 0L;
					}
					else
					{
						long num3 = 0L;
						for (int i = 0; i < num2; i++)
						{
							long num4 = long.Parse(streamReader.ReadLine());
							long num5 = long.Parse(streamReader.ReadLine());
							long num6 = long.Parse(streamReader.ReadLine());
							long num7 = num4 - num3;
							num += num6 - num4 + num7;
							num3 = num5;
						}
						num += b - num3;
						streamReader.Close();
						result = num;
					}
				}
				catch
				{
					result = 0L;
				}
				return result;
			}

			internal int GetPendingCount()
			{
				return this.pendingCount;
			}
		}

		protected HttpWebResponse response;

		protected HttpWebRequest request;

		protected Stream responseStream;

		protected byte[] buffer;

		/// <summary>
		/// Includes the resume Position when the server answered 206.
		/// </summary>
		protected long bytesDone;

		protected long sessionBytes;

		protected bool isCancelled;

		/// <summary>
		/// Stays 0 when neither Content-Length nor Content-Range gives a usable length.
		/// </summary>
		protected long totalLength;

		/// <summary>
		/// Non-null while a segmented download is running; Cancel sends requests through it when
		/// set.
		/// </summary>
		private SegmentManager segmentManager;

		private Dictionary<string, string> headers;

		private bool useSegments;

		protected override void OnCompleted(AsyncCompletedEventArgs a)
		{
			base.OnCompleted(a);
		}

		protected override void OnProgressChanged(object a, ProgressEventArgs b)
		{
			base.OnProgressChanged(a, b);
		}

		/// <summary>
		/// Virtual so that a derived type can supply a different stream to read from the response.
		/// </summary>
		protected virtual Stream OpenResponseStream()
		{
			return response.GetResponseStream();
		}

		/// <summary>
		/// Only a FileStream target can be segmented, because the segments need a file they can
		/// write into at their own positions.
		/// </summary>
		protected void StartDownload()
		{
			FileStream fileStream = this.InputStream as FileStream;
			if (fileStream != null && this.useSegments)
			{
				this.BeginSegmented(3);
				return;
			}
			this.BeginSingleStream();
		}

		/// <summary>
		/// Reads the response 4096 bytes at a time. For example, with Position 1000, a 206 status
		/// and Content-Length 9000, bytesDone starts at 1000 and totalLength becomes 10000.
		/// </summary>
		protected void BeginSingleStream()
		{
			this.buffer = new byte[4096];
			this.bytesDone = 0L;
			this.sessionBytes = 0L;
			this.isCancelled = false;
			this.totalLength = this.response.ContentLength;
			bool flag = false;
			if (this.response.StatusCode == HttpStatusCode.PartialContent)
			{
				flag = true;
				this.bytesDone += this.Position;
			}
			if (this.totalLength <= 0L)
			{
				string text = this.response.Headers[HttpResponseHeader.ContentRange];
				if (text != null && text.Length > 0)
				{
					this.totalLength = this.ParseContentRangeLength(text);
				}
			}
			else
			{
				if (this.Position > 0L && flag)
				{
					this.totalLength += this.Position;
				}
			}
			if (this.totalLength <= 0L)
			{
				this.totalLength = 0L;
			}
			// On a partial response the file is positioned at Position and anything past it is cut
			// off, so the new bytes replace any stale tail.
			if (flag)
			{
				this.InputStream.Seek(this.Position, SeekOrigin.Begin);
				if (this.InputStream.Length > this.Position)
				{
					this.InputStream.SetLength(this.Position);
				}
			}
			this.responseStream = this.OpenResponseStream();
			// If a read does not finish within 160 seconds, the registered wait fires
			// OnReadTimeout, which aborts the request; the pending read then fails and ends in
			// HandleError.
			ThreadPool.RegisterWaitForSingleObject(this.responseStream.BeginRead(this.buffer, 0, this.buffer.Length, new AsyncCallback(this.OnReadCompleted), null).AsyncWaitHandle, new WaitOrTimerCallback(HttpDownloadBase.OnReadTimeout), this.request, 160000, true);
		}

		private void OnReadCompleted(IAsyncResult a)
		{
			try
			{
				int num = this.responseStream.EndRead(a);
				this.bytesDone += (long)num;
				this.sessionBytes += (long)num;
				// Progress is reported before the buffer is written to the file.
				this.OnProgressChanged(this, new ProgressEventArgs(this.bytesDone, this.totalLength, this.sessionBytes));
				this.InputStream.Write(this.buffer, 0, num);
				this.LogProgress(num);
				// A read of zero bytes marks the end of the response body, so the stream is closed
				// and the download completes.
				if (num > 0)
				{
					ThreadPool.RegisterWaitForSingleObject(this.responseStream.BeginRead(this.buffer, 0, this.buffer.Length, new AsyncCallback(this.OnReadCompleted), null).AsyncWaitHandle, new WaitOrTimerCallback(HttpDownloadBase.OnReadTimeout), this.request, 160000, true);
				}
				else
				{
					this.response.Close();
					this.responseStream.Close();
					this.responseStream = null;
					this.FinishDownload();
				}
			}
			catch (Exception a2)
			{
				// A read that fails after all bytes have arrived is treated as success. This
				// applies when the Content-Range total equals bytesDone or this session's bytes
				// equal Content-Length. A cancel always goes to HandleError.
				if (!this.isCancelled)
				{
					try
					{
						string text = this.response.Headers[HttpResponseHeader.ContentRange];
						long num = -1L;
						if (text != null && text.Length > 0)
						{
							text = Shared.Helpers.CommonHelpers.ExtractRegexGroup(text, "bytes .*/(\\d+)", "${1}");
							if (text.Length > 0)
							{
								num = long.Parse(text);
							}
						}
						if (num == this.bytesDone || this.sessionBytes == this.response.ContentLength)
						{
							this.FinishDownload();
							return;
						}
					}
					catch
					{
					}
				}
				this.HandleError(a2);
			}
		}

		protected void FinishDownload()
		{
			this.OnCompleted(new AsyncCompletedEventArgs(null, false, this));
		}

		/// <summary>
		/// Does something only when the wait actually timed out (b true), not when the read
		/// finished first.
		/// </summary>
		private static void OnReadTimeout(object a, bool b)
		{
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

		/// <summary>
		/// Releases the stream, request and response, ignoring errors while doing so, then reports
		/// completion with the exception. isCancelled is reset afterwards so the next attempt
		/// starts clean.
		/// </summary>
		protected void HandleError(Exception a)
		{
			try
			{
				if (this.responseStream != null)
				{
					this.responseStream.Close();
					this.responseStream = null;
				}
				if (this.request != null)
				{
					this.request.Abort();
				}
				if (this.response != null)
				{
					this.response.Close();
				}
			}
			catch
			{
			}
			this.OnCompleted(new AsyncCompletedEventArgs(a, this.isCancelled, this));
			this.isCancelled = false;
		}

		/// <summary>
		/// Without segments, aborting the request makes the pending read throw. OnReadCompleted
		/// then reports the completion with the cancelled flag set. Only fatal exception types are
		/// rethrown.
		/// </summary>
		public override void Cancel()
		{
			try
			{
				if (this.segmentManager != null)
				{
					this.segmentManager.Cancel();
				}
				else
				{
					if (this.request != null)
					{
						this.isCancelled = true;
						this.request.Abort();
					}
				}
			}
			catch (Exception ex)
			{
				if (ex is OutOfMemoryException || ex is StackOverflowException || ex is ThreadAbortException)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Takes the total length from a header such as "bytes 100-199/1000", which gives 1000. A
		/// header without this exact shape gives 0.
		/// </summary>
		private long ParseContentRangeLength(string a)
		{
			Regex regex = new Regex("bytes (?<start>\\d+)-(?<end>\\d+)/(?<length>\\d+)");
			Match match = regex.Match(a);
			if (match.Success)
			{
				return long.Parse(match.Result("${length}"));
			}
			return 0L;
		}

		/// <summary>
		/// Chooses the segment count, starting from a and lowering it until each segment covers at
		/// least 10 MiB, with 1 as the floor. For example, 25 MiB with a = 3 gives 2 segments,
		/// since 25/3 is under 10 but 25/2 is not.
		/// </summary>
		private void BeginSegmented(int a)
		{
			try
			{
				bool flag = false;
				if (this.response.StatusCode == HttpStatusCode.PartialContent)
				{
					flag = true;
				}
				// A nonzero Position without a 206 status means the server ignored the range
				// request, so the single-stream path is used.
				if (!flag && this.Position > 0L)
				{
					this.BeginSingleStream();
				}
				else
				{
					bool flag2 = false;
					try
					{
						// Two specific hosts are treated as supporting ranges even without an
						// Accept-Ranges header.
						if (this.response.ResponseUri.Host.Contains("userstorage.mega.co.nz") || this.response.ResponseUri.Host.Contains("filenium.com"))
						{
							flag2 = true;
						}
					}
					catch
					{
					}
					if (!flag && string.Compare(this.response.Headers["Accept-Ranges"], "bytes", true) != 0 && !flag2)
					{
						this.BeginSingleStream();
					}
					else
					{
						long num = 10485760L;
						long num2 = this.response.ContentLength;
						if (num2 <= 0L)
						{
							string text = this.response.Headers[HttpResponseHeader.ContentRange];
							if (text != null && text.Length > 0)
							{
								num2 = this.ParseContentRangeLength(text);
							}
						}
						int num3 = a;
						while (num2 / (long)num3 < num)
						{
							num3--;
							if (num3 == 1)
							{
								break;
							}
						}
						// The manager receives the absolute total (remaining length plus Position)
						// and Position as the first byte to fetch.
						this.segmentManager = new SegmentManager(this, this.request, this.response, this.InputStream as FileStream, num3, num2 + this.Position, this.Position, this.headers);
					}
				}
			}
			catch (Exception ex)
			{
				HandleError(ex);
			}
		}

		/// <summary>
		/// Returns true when the response has been received and the download started; exceptions
		/// from GetResponse reach the caller. d is the expected size, used only to decide on
		/// segments.
		/// </summary>
		protected bool Start(Stream a, long b, string c, Dictionary<string, string> headers, long d)
		{
			this.Position = b;
			this.InputStream = a;
			this.request = null;
			this.response = null;
			this.request = (HttpWebRequest)WebRequest.Create(c);
			this.headers = headers;
			foreach (KeyValuePair<string, string> current in this.headers)
			{
				this.request.Headers.Add(current.Key, current.Value);
			}
			// An existing state file turns on segmented mode and replaces the requested position
			// with the first segment's saved position, so the initial range request starts there.
			if (b >= 0L && a is FileStream && File.Exists((a as FileStream).Name + ".segments"))
			{
				this.Position = SegmentManager.ReadSavedLength((a as FileStream).Name + ".segments");
				this.useSegments = true;
			}
			else
			{
				// New segmented downloads need a FileStream target starting at 0, an expected size
				// above 100 MiB and the EnableParallelChunks setting turned on.
				this.useSegments = (d > 104857600L && a is FileStream && this.Position == 0L && AppSettings.SettingsStore.GetInstance().settingsFile.GetBool("EnableParallelChunks"));
				if (this.useSegments)
				{
					Native.NativeMethods.PrepareFile((a as FileStream).SafeFileHandle);
				}
			}
			if (this.Position > 0L)
			{
				Http.JsonEncoder.AddRange(this.Position, this.request);
			}
			this.request.Method = "GET";
			this.request.KeepAlive = true;
			this.request.ReadWriteTimeout = 160000;
			this.request.Timeout = 160000;
			// The response is fetched synchronously here; only the body reads afterwards are
			// asynchronous.
			this.response = (HttpWebResponse)this.request.GetResponse();
			this.StartDownload();
			return true;
		}

		protected HttpDownloadBase()
		{
		}
	}
}
