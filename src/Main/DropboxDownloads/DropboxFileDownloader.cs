using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using FileSystem;
using Downloads2;
using DropBoxPlugin;

namespace DropboxDownloads
{
	/// <summary>
	/// Implements file access at dropbox.com API v2
	/// </summary>
	class DropboxFileDownloader : HttpDownloadBase
	{
		private FileEntry file;
		private String revision;

		/// <summary>
		/// Creates an instance of file at dropbox.com
		/// </summary>
		/// <param name="a">File to download</param>
		/// <param name="b">Revision to download, or null for the latest one</param>
		public DropboxFileDownloader(FileEntry a, String b = null)
		{
			this.file = a;
			this.revision = b;
		}
		/// <summary>
		/// Downloads file to stream asynchronously
		/// </summary>
		/// <param name="a">Stream to download file to</param>
		/// <param name="b">The offset in the destination Stream</param>
		/// <returns>true once the download has been started</returns>
		public override bool Transfer(Stream a, long b)
		{
			try
			{
				//path
				String c = string.IsNullOrEmpty(revision) ? "{\"path\": " + DropBoxStorage.EscapeJsonString(this.file.Id) + "}"
					: "{\"path\": " + DropBoxStorage.EscapeJsonString("rev:" + revision) + "}";
				String d = "https://content.dropboxapi.com/2/files/download";

				//files access header
				Dictionary<String, String> e = new System.Collections.Generic.Dictionary<String, String>();
				e.Add("Authorization", "Bearer " + (this.file.GetHost() as DropBoxStorage).GetAccessToken());
				e.Add("Dropbox-API-Arg", c);

				//File data is normally transferred raw over the body of the HTTP request and response
				base.Start(a, b, d, e, this.file.Size);
			}
			catch (WebException da)
			{
				throw DropBoxStorage.BuildApiException(da);
			}
			return true;
		}
	}
}
