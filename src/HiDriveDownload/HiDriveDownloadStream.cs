// Added: the download of a HiDrive or Google Drive file (missing from the first commit; both file classes return it), from the address its GetMimeType() gives.
using System;
using System.Collections.Generic;
using System.IO;
using Downloads2;
using FileSystem;

namespace HiDriveDownload
{
	/// <summary>
	/// Downloads a file from its direct stream address: the address that the file's
	/// GetMimeType() gives (it carries its own authorisation), read from the given offset
	/// with a Range request when resuming.
	/// </summary>
	class HiDriveDownloadStream : HttpDownloadBase
	{
		private FileEntry file;

		/// <summary>
		/// Creates a download of a file
		/// </summary>
		/// <param name="a">File to download</param>
		public HiDriveDownloadStream(FileEntry a)
		{
			this.file = a;
		}

		/// <summary>
		/// Downloads the file to a stream asynchronously
		/// </summary>
		/// <param name="a">Stream to download the file to</param>
		/// <param name="b">The offset in the destination stream</param>
		/// <returns>true once the download has been started</returns>
		public override bool Transfer(Stream a, long b)
		{
			String c = this.file.GetMimeType();
			if (String.IsNullOrEmpty(c))
				return false;
			base.Start(a, b, c, new Dictionary<String, String>(), this.file.Size);
			return true;
		}
	}
}
