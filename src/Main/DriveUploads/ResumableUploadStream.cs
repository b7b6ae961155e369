using System;
using System.Net;
using System.ComponentModel;
using Uploads2;
using Folders;
using UploadHelpers;
using System.IO;
using System.Web.Script.Serialization;
using System.Text;
using GoogleDrive2;
using GoogleDrivePlugin;
using FileSystem;
using System.Collections.Generic;

namespace DriveUploads
{
	/// <summary>
	/// Implements resumable file uploading for user's Google Drive at drive.google.com
	/// using v2 drive API
	/// </summary>
	class ResumableUploadStream : HttpUploadBase
	{
		private Folder folder;
		private String sessionUri;
		private readonly long chunkSize;
		private long chunkEnd;

		/// <summary>
		/// Creates new uploader
		/// </summary>
		/// Param 1: Destination folder
		/// Param 2: Source stream
		/// Param 3: Destination file name
		/// Param 4: Source stream length
		/// Param 5: UTC time of the file creation
		/// Param 6: UTC time of the last modification
		/// Param 7: Upload session address of an interrupted upload
		public ResumableUploadStream(Folder a, Stream b, String c, long d, DateTime e, DateTime f, String h)
			: base(b, c, d, e, f, h)
		{
			this.folder = a;
			this.sessionUri = h;

			// Chunk sizes are multiples of 256 KiB. Files over 1 GiB use 280 × 256 KiB = 70 MiB,
			// files over 512 MiB use 40 MiB, and smaller files use 10 MiB.
			if (this.fileSize > 1024L * 1024 * 1024)
				this.chunkSize = 256L * 1024 * 280;
			else if (this.fileSize > 1024 * 1024 * 512L)
				this.chunkSize = 256L * 1024 * 160;
			else
				this.chunkSize = 256L * 1024 * 40;
		}

		bool TryResume()
		{
			if (this.sessionUri != null && this.sessionUri.Length > 0)
			{
				// Resuming needs to seek to the server's offset, so a stream that cannot seek
				// starts a new session instead.
				if (!this.contentStream.CanSeek)
					return false;
				try
				{
					//Determine how much data have been transferred to server
					long a = 0;
					using (WebClient b = new NoRedirectWebClient())
					{
						b.Headers.Add("Content-Range", "bytes */" + this.fileSize.ToString());
						b.Headers.Add("Authorization", "Bearer " + (this.folder.GetHost() as GoogleDriveStorage).GetValidAccessToken());
						try
						{
							String c = b.UploadString(this.sessionUri, "PUT", "");
							// The server already holds the whole file. Completion is raised and no
							// more data is sent.
							if (c.Contains("\"kind\": \"drive#file\""))
								this.OnCompleted(new AsyncCompletedEventArgs(null, false, this));
						}
						catch (WebException e)
						{
							using (Stream g = e.Response.GetResponseStream())
							{
								using (StreamReader h = new StreamReader(g))
								{
									h.ReadToEnd();
								}
							}
							HttpWebResponse f = (HttpWebResponse)e.Response;
							// A 308 status means the upload is incomplete and can continue. Any
							// other error status is rethrown and makes TryResume return false.
							if (f.StatusCode != (HttpStatusCode)308)
								throw;

							String j = f.Headers["Range"];
							// The Range header ends with the last byte the server holds,
							// inclusive, so the next offset is one past it. For example,
							// "bytes=0-524287" resumes at 524288.
							a = long.Parse(j.Substring(j.IndexOf('-') + 1)) + 1;

							this.ResumeFrom(a);
						}
					}
					return true;
				}
				catch
				{ }
				return false;
			}
			else
				return false;
		}
		/// <summary>
		/// Sends new request
		/// </summary>
		/// <param name="a">Stream offset</param>
		void ResumeFrom(long a)
		{
			bool b = false;
			int c = 1;
			while (b == false)
			{
				try
				{
					this.bytesDone = a;
					this.sessionBytes = a;
					//Move stream to a correct position
					if (this.contentStream.Position != a)
						this.contentStream.Seek(a, SeekOrigin.Begin);
					this.request = (HttpWebRequest)HttpWebRequest.Create(this.sessionUri);
					this.request.Headers.Add("Authorization", "Bearer " + (this.folder.GetHost() as GoogleDriveStorage).GetValidAccessToken());
					// chunkEnd is inclusive and is clamped to the last byte of the file. For
					// example, with a = 0 and a 10 MiB chunk, chunkEnd is 10485759.
					this.chunkEnd = a + this.chunkSize - 1;
					if (this.chunkEnd > this.fileSize - 1)
						this.chunkEnd = this.fileSize - 1;
					this.request.Headers.Add("Content-Range", "bytes " + a.ToString() + "-" + this.chunkEnd.ToString() + "/" + this.fileSize.ToString()); //524288-1048575/1097564"
					this.request.Method = "PUT";
					this.request.KeepAlive = true;
					// 16 * 10000 ms is 160 seconds.
					this.request.ReadWriteTimeout = 16 * 10000;
					this.request.Timeout = 16 * 10000;

					this.request.ContentType = UploadHelper.GetMimeType(this.fileName);
					this.request.SendChunked = true;
					this.request.AllowWriteStreamBuffering = false;
					this.requestStream = this.request.GetRequestStream();

					this.WriteNextChunk();
					b = true;
				}
				catch (WebException e)
				{
					// c is passed by reference to WaitBeforeRetry. The exception is rethrown once
					// c exceeds 6.
					if (c > 6)
						throw;

					UploadHelper.WaitBeforeRetry(e, ref c);
				}
			}
		}
		//"Content-Range: bytes 524288-1048575/1097562" – a continuing request
		//"Content-Range: bytes */1097562" - a status request
		public override bool Execute()
		{
			// A session address kept from an interrupted upload is tried first. Only if that fails
			// is a new session created.
			if (TryResume() == true)
				return true;
			bool b = false;
			int c = 1;
			while (b == false)
			{
				// Counters and the request are reset on each attempt, so a retry always starts
				// from byte 0.
				this.bytesDone = 0;
				this.sessionBytes = 0;
				this.request = null;
				this.requestStream = null;
				try
				{
					//Get the id of an existing file with the same name
					String d = "";
					// The same lock guards the file list in IsValidResponse.
					lock (folder.GetFiles())
					{
						FileEntry e = folder.GetFiles().Find(delegate(FileEntry it)
						{
							return it.Name == fileName;
						});
						if (e != null)
							d = e.Id;
					}
					//Object type
					String f = UploadHelper.GetMimeType(fileName);
					using (WebClient h = new WebClient())
					{
						// let's pass some parameters first
						h.Encoding = Encoding.UTF8;
						h.Headers.Add("X-Upload-Content-Length", this.fileSize.ToString());
						h.Headers.Add("X-Upload-Content-Type", f);
						h.Headers.Add("Authorization", "Bearer " + (this.folder.GetHost() as GoogleDriveStorage).GetValidAccessToken());
						h.Headers.Add("Content-Type", "application/json; charset=UTF-8");
						String k, j;
						String l = "POST";
						//Create target file if it doesn't exist, otherwise - update
						if (d.Length > 0)
						{
							//data to be passed as JSON
							k = "{\"title\": \"" + this.fileName + "\", \"parents\": [{\"id\":\"" + this.folder.Id + "\"}], \"mimeType\": \"" + f + "\", \"modifiedDate\": \"" + this.modifiedDate.ToString("o") + "\" }";
							//where to send request
							j = "https://www.googleapis.com/upload/drive/v2/files/" + d + "?uploadType=resumable&supportsAllDrives=true&setModifiedDate=true&fileId=" + d;
							// A file with the same name is updated in place by its id rather than
							// added as a second file.
							l = "PUT";
						}
						else
						{
							k = "{\"title\": \"" + this.fileName + "\", \"parents\": [{\"id\":\"" + this.folder.Id + "\"}], \"mimeType\": \"" + f + "\", \"modifiedDate\": \"" + this.modifiedDate.ToString("o") + "\"";
							// createdDate is sent only when it is set. DateTime.MinValue means no
							// creation time was given.
							if (this.createdDate != DateTime.MinValue)
								k += ", \"createdDate\": \"" + this.createdDate.ToString("o") + "\" }";
							else
								k += "}";

							j = "https://www.googleapis.com/upload/drive/v2/files?uploadType=resumable&supportsAllDrives=true";
						}
						h.UploadString(j, l, k);
						//the thing to be uploaded to
						this.sessionUri = h.ResponseHeaders[HttpResponseHeader.Location];
					}
					// State keeps the session address so that a later instance can be given it to
					// resume.
					this.State = this.sessionUri;

					//Initiate upload
					this.request = (HttpWebRequest)HttpWebRequest.Create(this.sessionUri);
					this.request.Headers.Add("Authorization", "Bearer " + (this.folder.GetHost() as GoogleDriveStorage).GetValidAccessToken());
					this.request.Method = "PUT";
					this.request.KeepAlive = true;
					this.request.ReadWriteTimeout = 16 * 10000;
					this.request.Timeout = 16 * 10000;
					this.request.ContentType = f;
					this.request.SendChunked = true;
					this.request.AllowWriteStreamBuffering = false;
					//Try to divide file into chunks. Number must be multiple of 256K
					if (this.fileSize > chunkSize)
					{
						this.request.Headers.Add("Content-Range", "bytes 0-" + (this.chunkSize - 1).ToString() + "/" + this.fileSize.ToString()); //524288-1048575/1097564"
						this.request.ContentLength = this.chunkSize;
						//End of content range
						this.chunkEnd = this.chunkSize - 1;
					}
					else
					{
						this.chunkEnd = this.fileSize - 1;
						this.request.ContentLength = this.fileSize;
					}
					this.requestStream = this.request.GetRequestStream();
					this.WriteNextChunk();
					b = true;
				}
				catch (WebException e)
				{
					// Session creation tolerates more attempts than ResumeFrom, rethrowing once c
					// exceeds 8.
					if (c > 8)
						throw;

					UploadHelper.WaitBeforeRetry(e, ref c);
				}
			}
			return true;
		}
		/// <summary>
		/// Sends finishing request
		/// </summary>
		protected override void FinishUpload()
		{
			// Data remains past this chunk. The chunk's response is read, then the upload
			// continues from the offset the server reports.
			if (this.contentStream.Position < this.fileSize)
			{
				try
				{
					WebResponse a = null;
					try
					{
						this.requestStream.Close();
						a = this.request.GetResponse();
						//We still can get some data from server at this point
						Stream b = a.GetResponseStream();
						StreamReader c = new StreamReader(b);
						c.ReadToEnd();
						a.Close();
						c.Close();
						b.Close();
						this.TryResume();
					}
					catch (WebException e)
					{
						if (e.Response == null) throw;
						using (Stream h = e.Response.GetResponseStream())
						{
							using (StreamReader j = new StreamReader(h))
							{
								j.ReadToEnd();
							}
						}
						// Without a Range header there is no offset to continue from.
						if (e.Response.Headers["Range"] == null)
							throw e;
						String k = e.Response.Headers["Range"];
						//Determine how much data have been transferred to server
						long f = long.Parse(k.Substring(k.IndexOf('-') + 1)) + 1;

						this.ResumeFrom(f);
					}
				}
				catch (Exception rb)
				{
					this.HandleError(rb);
				}
			}
			else
				base.FinishUpload();
		}
		/// <summary>
		/// Fills Buffer
		/// </summary>
		/// <returns>Length of the data read into the buffer</returns>
		protected override int ReadNextChunk()
		{
			// This is the number of bytes left in the current chunk. Each read is capped at 40960
			// bytes, and 0 is returned once the chunk is exhausted.
			long a = this.chunkEnd - this.contentStream.Position + 1;
			if (a > 0)
				return this.contentStream.Read(this.buffer, 0, a > 40960 ? 40960 : (int)a);
			else
				return 0;
		}
		/// <summary>
		/// Processes server response
		/// </summary>
		/// <param name="a">Server response</param>
		/// <returns>Whether did operation successfully finish</returns>
		protected override bool IsValidResponse(String a)
		{
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			serializer.MaxJsonLength = Int32.MaxValue;
			Dictionary<String, Object> b = serializer.Deserialize<Dictionary<String, Object>>(a);

			//Update information about the file
			DriveFile c = new DriveFile(b, this.folder);

			if (folder.GetFiles() != null)
			{
				lock (folder.GetFiles())
				{
					FileEntry e = folder.GetFiles().Find(delegate(FileEntry file)
					{
						return file.Name == c.Name;
					});
					if (e != null)
						folder.GetFiles().Remove(e);
					folder.GetFiles().Add(c);
				}
			}

			//chop off milliseconds and microseconds from the dates
			DateTime u = c.GetModifiedAt();
			// This drops the sub-second ticks so that the comparison works in whole seconds.
			u = u.AddTicks(-u.Ticks % TimeSpan.TicksPerSecond);
			//Google Drive may return the same dates as were requested
			//In this case we can spare one (and costly) request to server
			if (u.ToLocalTime() != this.modifiedDate.AddTicks(-this.modifiedDate.Ticks % TimeSpan.TicksPerSecond))
			{
				try
				{
					// Any failure here is ignored, and the upload still counts as successful.
					c.IsChangedBetween(this.createdDate, this.modifiedDate);
				}
				catch
				{
				}
			}
			SetActive(false);
			return true;
		}
		/// <summary>
		/// Returns the first match of a pattern in a text, formatted with a replacement pattern
		/// </summary>
		/// <param name="a">Text to search</param>
		/// <param name="c">Regular expression</param>
		/// <param name="d">Replacement pattern</param>
		internal static String MatchGroup(String a, String c, String d)
		{
			System.Text.RegularExpressions.Regex b = new System.Text.RegularExpressions.Regex(c, System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			System.Text.RegularExpressions.Match e = b.Match(a);
			if (e.Success)
				return e.Result(d);
			// An empty string means no match.
			return "";
		}
		/// <summary>
		/// Analyzes server response and throws a usefull exception if error occured
		/// </summary>
		/// <param name="a">Server response text</param>
		/// <param name="b">Server response</param>
		protected override void OnErrorResponse(String a, WebResponse b)
		{
			String c = MatchGroup(a, "\"reason\": \"([^\"]+)", "${1}");
			String d = MatchGroup(a, "\"message\": \"([^\"]+)", "${1}");
			// An error body without a reason or message does not throw here.
			if (c.Length > 0 || d.Length > 0)
				throw new Exception(c + ": " + d);
		}
	}
}
