using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Script.Serialization;
using FileSystem;
using Folders;
using PCloudPlugin;
using PCloudFiles;
using Uploads2;

namespace PCloudUpload
{
	internal class PCloudFileUpload : HttpUploadBase
	{
		private Folder folder;

		public PCloudFileUpload(Folder folder, Stream stream, string name, long size, DateTime created, DateTime modified)
			: base(stream, name, size, created, modified, "")
		{
			this.folder = folder;
		}

		private bool UploadEmptyFile()
		{
			request = null;
			requestStream = null;
			string url = "https://api.pcloud.com/uploadfile?nopartial=1&folderid=" + folder.Id + "&filename=" + HttpUtility.UrlEncode(fileName) + "&" + (folder.GetHost() as PCloudProvider).GetAuthQuery();
			try
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
				httpWebRequest.Timeout = 3000;
				httpWebRequest.ReadWriteTimeout = 3000;
				httpWebRequest.Method = "PUT";
				httpWebRequest.ContentLength = 0L; // sent as "Content-Length: 0" (Mono sends no length otherwise, and is refused with 411)
				using (WebResponse webResponse = httpWebRequest.GetResponse())
				{
					string response = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
					IsValidResponse(response);
					OnCompleted(new AsyncCompletedEventArgs(null, cancelled: false, this));
				}
			}
			catch (Exception ex)
			{
				if (ex is WebException && (ex as WebException).Status == WebExceptionStatus.Timeout)
				{
					OnCompleted(new AsyncCompletedEventArgs(null, cancelled: false, this));
					return true;
				}
				return false;
			}
			return true;
		}

		public override bool Execute()
		{
			if (fileSize == 0L)
			{
				return UploadEmptyFile();
			}
			request = null;
			requestStream = null;
			string method = "PUT";
			string text = "https://api.pcloud.com/uploadfile?nopartial=1&folderid=" + folder.Id + "&filename=" + HttpUtility.UrlEncode(fileName) + "&" + (folder.GetHost() as PCloudProvider).GetAuthQuery();
			try
			{
				request = (HttpWebRequest)WebRequest.Create(text);
				request.ContentType = "application/octet-stream";
				request.Method = method;
				request.KeepAlive = true;
				request.ReadWriteTimeout = 260000;
				request.Timeout = 28800000;
				request.ContentLength = fileSize;
				request.SendChunked = false;
				request.AllowWriteStreamBuffering = false;
				requestStream = request.GetRequestStream();
				WriteNextChunk();
			}
			catch
			{
				return false;
			}
			return true;
		}

		protected override bool IsValidResponse(string response)
		{
			Dictionary<string, object> dictionary = new JavaScriptSerializer
			{
				MaxJsonLength = int.MaxValue
			}.Deserialize<Dictionary<string, object>>(response);
			dictionary = PCloudProvider.AsArrayList((ArrayList)dictionary["metadata"])[0] as Dictionary<string, object>;
			if (folder.GetFiles() != null)
			{
				lock (folder.GetFiles())
				{
					PCloudFile newFile = new PCloudFile(dictionary, folder);
					FileEntry existing = folder.GetFiles().Find((FileEntry file) => file.Name == newFile.Name);
					if (existing != null)
					{
						folder.GetFiles().Remove(existing);
					}
					folder.GetFiles().Add(newFile);
				}
			}
			SetActive(false);
			return true;
		}
	}
}

namespace CloudPCloud.Properties
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[DebuggerNonUserCode]
	internal class Resources
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
				{
					resourceMan = new ResourceManager("CloudClient.Clouds.CloudPCloud.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			set
			{
				resourceCulture = value;
			}
		}

		internal Resources()
		{
		}

		[SpecialName]
		internal static Bitmap Favicon32Bitmap()
		{
			return (Bitmap)ResourceManager.GetObject("favicon_32_pcloud", resourceCulture);
		}

		[SpecialName]
		internal static Bitmap Favicon48Bitmap()
		{
			return (Bitmap)ResourceManager.GetObject("favicon_48_pcloud", resourceCulture);
		}

		[SpecialName]
		internal static Bitmap FaviconBitmap()
		{
			return (Bitmap)ResourceManager.GetObject("favicon_pcloud", resourceCulture);
		}

		[SpecialName]
		internal static Bitmap LogoBitmap()
		{
			return (Bitmap)ResourceManager.GetObject("logo_pcloud", resourceCulture);
		}

		[SpecialName]
		internal static Icon FaviconIcon()
		{
			return (Icon)ResourceManager.GetObject("faviconpcloud", resourceCulture);
		}
	}
}
