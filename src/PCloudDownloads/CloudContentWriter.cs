/*
 * Adapts a file entry to the HTTP download base. Transfer gets the download URL from the file's
 * GetMimeType, then starts the base download with no extra headers and the file's size. It returns
 * false if anything throws.
 */
using System.Collections.Generic;
using System.IO;
using Downloads2;
using FileSystem;
namespace PCloudDownloads
{
	internal class CloudContentWriter : HttpDownloadBase
	{
		public CloudContentWriter(FileEntry file)
		{
			this.file = file;
		}

		public override bool Transfer(Stream stream, long position)
		{
			bool result;
			try
			{
				string fileURL = this.file.GetMimeType();
				Dictionary<string, string> headers = new Dictionary<string, string>();
				this.Start(stream, position, fileURL, headers, this.file.Size);
				result = true;
			}
			catch
			{
				result = false;
			}
			return result;
		}

		private FileEntry file;
	}
}
