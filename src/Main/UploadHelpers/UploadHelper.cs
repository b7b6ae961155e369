/*
 * Works out a MIME type for a file and decides how an upload should react to a failed request.
 * GetMimeType checks a fixed list of extensions first, then the Content Type value under the
 * extension's key in HKEY_CLASSES_ROOT. WaitBeforeRetry sleeps and advances the caller's attempt
 * counter for retryable errors, and throws for any other error.
 */
using System;
using System.Net;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using GoogleDrivePlugin;

namespace UploadHelpers
{
	class UploadHelper
	{
		public static String GetMimeType(String srcPath)
		{
			const String sDefaultContentType = "application/octetstream";
			String contentType = sDefaultContentType;
			// Lowercasing lets ".JPG" match the ".jpg" check below.
			String extension = Path.GetExtension(srcPath).ToLower();
			//Setting a default content-type.
			if (extension == ".mkv")
				return "video/x-matroska";
			if (extension == ".jpg")
				return "image/jpeg";
			if (extension == ".webp")
				return "image/webp";
			if (extension == ".mp4")
				return "video/mp4";
			if (extension == ".mp3")
				return "audio/mpeg";
			if (extension == ".doc")
				return "application/msword";
			if (extension == ".docx")
				return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
			if (extension == ".xlsx")
				return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
			if (extension == ".xls")
				return "application/vnd.ms-excel";

			RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(extension);

			// A missing key or value leaves the default in place.
			if (regKey != null && regKey.GetValue("Content Type") != null)
			{
				contentType = regKey.GetValue("Content Type").ToString();
				// A registry value without a slash, such as "text", falls back to the default.
				if (!contentType.Contains("/"))
					contentType = sDefaultContentType;
			}

			return contentType;
		}
		/// <summary>
		/// Analyzes server response and initiates resending after some time
		/// </summary>
		/// <param name="a">Web Exception</param>
		/// <param name="b">Attempt number</param>
		internal static void WaitBeforeRetry(WebException a, ref int b)
		{
			//403 means too many requests, back off a bit	
			if (a.Message.Contains("403"))
			{
				// A 403 is retried only when the parsed message reports rate limiting; any other
				// 403 is thrown.
				Exception e = GoogleDriveStorage.ParseGoogleError(a);
				if (e.Message.Contains("Rate Limit Exceeded"))
				{
					Thread.Sleep(GoogleDriveStorage.GetRetryDelaySeconds(b) * 1000);
					// The counter is passed by ref, so the caller's next delay uses the advanced
					// attempt number.
					b++;
				}
				else
					throw e;
			}
			else if (a.Message.Contains("500"))
			{
				Thread.Sleep(GoogleDriveStorage.GetRetryDelaySeconds(b) * 1000);
				b++;
			}
			else if (a.Message.Contains("429"))
			{
				Thread.Sleep(GoogleDriveStorage.GetRetryDelaySeconds(b) * 1000);
				b++;
			}
			else if (a.Status == WebExceptionStatus.Timeout)
			{
				Thread.Sleep(GoogleDriveStorage.GetRetryDelaySeconds(b) * 1000);
				b++;
			}
			else
				throw GoogleDriveStorage.ParseGoogleError(a);
		}
	}
}
