/*
 * Wraps one file's metadata from the Drive v2 JSON API as a file entry in the program's storage
 * tree, and performs rename, move, copy, delete, sharing and modified-date updates through the
 * owning GoogleDriveStorage host. ApplyProperties is the single place that turns a deserialized
 * JSON dictionary into field values, and every call that gets back file metadata sends the
 * response through it. Most mutating calls return false at once while parentFolder2 is null. That
 * covers files built with the storage-only constructor until GetDisplayPath assigns a parent.
 * Successful moves, copies and deletes also update the cached file lists of the affected folders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;

namespace GoogleDrive2
{
	internal class DriveFile : FileSystem.FileEntry
	{
		/// <summary>
		/// URL used for fetching content: the file's own downloadUrl, or for files that only offer
		/// exportLinks, one chosen export link.
		/// </summary>
		private string downloadUrl;
		/// <summary>
		/// Extension matching the chosen export format, such as ".docx"; empty when the file
		/// downloads as is. OpenStream appends it to the target name.
		/// </summary>
		private string exportExtension;
		private string md5Checksum;
		private string thumbnailLink;
		private string alternateLink;
		private string webContentLink;
		/// <summary>
		/// Thumbnail bytes kept after the first successful GetContent download.
		/// </summary>
		private byte[] cachedContent;
		[System.Runtime.CompilerServices.SpecialName]
		internal string GetDownloadUrl()
		{
			return downloadUrl;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal string GetThumbnailLink()
		{
			return thumbnailLink;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal string GetAlternateLink()
		{
			return alternateLink;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal string GetWebContentLink()
		{
			return webContentLink;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal string GetMd5Checksum()
		{
			return md5Checksum;
		}

		/// <summary>
		/// Takes its host from the folder, so the file shares that folder's storage connection.
		/// </summary>
		public DriveFile(Dictionary<string, object> properties, Folders.Folder a)
		{
			parentFolder2 = a;
			SetHost(a.GetHost());
			ApplyProperties(properties);
		}

		/// <summary>
		/// Leaves parentFolder2 null, so Rename, Delete, MoveTo, CopyTo and IsChangedBetween return
		/// false until GetDisplayPath assigns a parent.
		/// </summary>
		public DriveFile(Dictionary<string, object> properties, GoogleDrivePlugin.GoogleDriveStorage a)
		{
			parentFolder2 = null;
			SetHost(a);
			ApplyProperties(properties);
		}

		/// <summary>
		/// The casts throw if the node is not a DriveFile. exportExtension and cachedContent are
		/// not copied and keep their current values.
		/// </summary>
		public override void CopyFrom(Core.StorageNode a)
		{
			base.CopyFrom(a);
			downloadUrl = ((DriveFile)a).GetDownloadUrl();
			md5Checksum = ((DriveFile)a).GetMd5Checksum();
			thumbnailLink = ((DriveFile)a).GetThumbnailLink();
			alternateLink = ((DriveFile)a).GetAlternateLink();
			webContentLink = ((DriveFile)a).GetWebContentLink();
		}

		[System.Runtime.CompilerServices.SpecialName]
		public override string GetDisplayPath()
		{
			// GetName holds the value set through SetName, which ApplyProperties fills with the
			// first parent's id. A DriveFolder is built from that value.
			if (parentFolder2 == null && GetName() != null)
			{
				parentFolder2 = new GoogleDrive.DriveFolder(GetName(), (GoogleDrivePlugin.GoogleDriveStorage)GetHost());
			}
			if (parentFolder2 != null)
			{
				return parentFolder2.GetDisplayPath() + "/" + Name;
			}
			// This lookup runs only when both parentFolder2 and GetName are empty. It then
			// searches the host for a folder whose id equals this file's Id.
			if (GetName() == null || GetName().Length == 0)
			{
				Folders.Folder folder = ((GoogleDrivePlugin.GoogleDriveStorage)GetHost()).FindNodeById(Id);
				if (folder != null)
				{
					SetName(folder.Id);
					parentFolder2 = folder;
					return folder.Name + "/" + Name;
				}
			}
			return Name;
		}

		public override Dictionary<string, object> GetDetails()
		{
			// Fetches fresh metadata on every call. Nothing here is cached.
			string content = ((GoogleDrivePlugin.GoogleDriveStorage)GetHost()).ApiGet("files/" + Id + "?supportsAllDrives=true", false, "2");
			JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
			javaScriptSerializer.MaxJsonLength = 2147483647;
			Dictionary<string, object> dictionary = javaScriptSerializer.Deserialize<Dictionary<string, object>>(content);
			Dictionary<string, object> dictionary2 = new Dictionary<string, object>();
			if (dictionary.ContainsKey("lastModifyingUserName"))
			{
				dictionary2.Add("Last modifying user", dictionary["lastModifyingUserName"]);
			}
			if (dictionary.ContainsKey("mimeType"))
			{
				dictionary2.Add("Type", dictionary["mimeType"]);
			}
			if (dictionary.ContainsKey("thumbnailLink"))
			{
				dictionary2.Add("Thumbnail link", dictionary["thumbnailLink"]);
			}
			if (dictionary.ContainsKey("shared"))
			{
				dictionary2.Add("Shared", dictionary["shared"]);
			}
			if (dictionary.ContainsKey("downloadUrl"))
			{
				dictionary2.Add("Download link", dictionary["downloadUrl"]);
			}
			if (dictionary.ContainsKey("ownerNames"))
			{
				string text = "";
				// Names are joined with a trailing space, so owners ["Ann", "Bo"] give "Ann Bo ".
				foreach (object owner in GoogleDrivePlugin.GoogleDriveStorage.AsArrayList((ArrayList)dictionary["ownerNames"]))
				{
					string str = (string)owner;
					text = text + str + " ";
				}
				dictionary2.Add("Owners", text);
			}
			if (dictionary.ContainsKey("originalFilename"))
			{
				dictionary2.Add("Original filename", dictionary["originalFilename"]);
			}
			if (dictionary.ContainsKey("md5Checksum"))
			{
				dictionary2.Add("MD5", dictionary["md5Checksum"]);
			}
			if (dictionary.ContainsKey("imageMediaMetadata"))
			{
				// Image metadata keys are copied under their raw API names. A key equal to one of
				// the labels added above would make Add throw.
				foreach (KeyValuePair<string, object> keyValuePair in (Dictionary<string, object>)dictionary["imageMediaMetadata"])
				{
					dictionary2.Add(keyValuePair.Key, keyValuePair.Value);
				}
			}
			if (dictionary.ContainsKey("videoMediaMetadata"))
			{
				foreach (KeyValuePair<string, object> keyValuePair2 in (Dictionary<string, object>)dictionary["videoMediaMetadata"])
				{
					if (keyValuePair2.Key == "durationMillis")
					{
						// Example: durationMillis 3723000 becomes a TimeSpan of 1h 2m 3s, and
						// formatting its ticks as a DateTime gives "01:02:03". HH shows only the
						// hour of the day, so 24 hours or more shows only the remainder.
						int num = int.Parse(keyValuePair2.Value.ToString());
						TimeSpan timeSpan = new TimeSpan(0, 0, 0, 0, num);
						dictionary2.Add("Duration", new DateTime(timeSpan.Ticks).ToString("HH:mm:ss"));
					}
					else
					{
						dictionary2.Add(keyValuePair2.Key, keyValuePair2.Value);
					}
				}
			}
			return dictionary2;
		}

		/// <summary>
		/// Returns null when the key is missing or the value is not a string.
		/// </summary>
		internal static string GetStringProperty(string a, Dictionary<string, object> d)
		{
			if (d.ContainsKey(a))
			{
				return d[a] as string;
			}
			return null;
		}

		/// <summary>
		/// The title, id, createdDate and modifiedDate keys are read without checks, so a response
		/// without them throws KeyNotFoundException.
		/// </summary>
		private void ApplyProperties(Dictionary<string, object> d)
		{
			alternateLink = GetStringProperty("alternateLink", d);
			thumbnailLink = GetStringProperty("thumbnailLink", d);
			webContentLink = GetStringProperty("webContentLink", d);
			md5Checksum = GetStringProperty("md5Checksum", d);
			exportExtension = "";
			Name = (string)d["title"];
			Id = (string)d["id"];
			// If neither downloadUrl nor exportLinks is present, downloadUrl keeps whatever value
			// it had before.
			if (d.ContainsKey("downloadUrl"))
			{
				downloadUrl = (string)d["downloadUrl"];
			}
			else if (d.ContainsKey("exportLinks"))
			{
				// Export formats are tried in a fixed order: Office formats first, then
				// OpenDocument, RTF, PDF, HTML and plain text. The first one offered wins, and its
				// extension is recorded.
				Dictionary<string, object> dictionary = (Dictionary<string, object>)d["exportLinks"];
				if (dictionary.ContainsKey("application/vnd.openxmlformats-officedocument.wordprocessingml.document"))
				{
					downloadUrl = (string)dictionary["application/vnd.openxmlformats-officedocument.wordprocessingml.document"];
					exportExtension = ".docx";
				}
				else if (dictionary.ContainsKey("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"))
				{
					downloadUrl = (string)dictionary["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"];
					exportExtension = ".xlsx";
				}
				else if (dictionary.ContainsKey("application/x-vnd.oasis.opendocument.spreadsheet"))
				{
					downloadUrl = (string)dictionary["application/x-vnd.oasis.opendocument.spreadsheet"];
					exportExtension = ".ods";
				}
				else if (dictionary.ContainsKey("application/vnd.oasis.opendocument.text"))
				{
					downloadUrl = (string)dictionary["application/vnd.oasis.opendocument.text"];
					exportExtension = ".odt";
				}
				else if (dictionary.ContainsKey("application/vnd.openxmlformats-officedocument.presentationml.presentation"))
				{
					downloadUrl = (string)dictionary["application/vnd.openxmlformats-officedocument.presentationml.presentation"];
					exportExtension = ".pptx";
				}
				else if (dictionary.ContainsKey("application/vnd.oasis.opendocument.presentation"))
				{
					downloadUrl = (string)dictionary["application/vnd.oasis.opendocument.presentation"];
					exportExtension = ".odp";
				}
				else if (dictionary.ContainsKey("application/rtf"))
				{
					downloadUrl = (string)dictionary["application/rtf"];
					exportExtension = ".rtf";
				}
				else if (dictionary.ContainsKey("application/pdf"))
				{
					downloadUrl = (string)dictionary["application/pdf"];
					exportExtension = ".pdf";
				}
				else if (dictionary.ContainsKey("text/html"))
				{
					downloadUrl = (string)dictionary["text/html"];
					exportExtension = ".html";
				}
				else if (dictionary.ContainsKey("text/plain"))
				{
					downloadUrl = (string)dictionary["text/plain"];
					exportExtension = ".txt";
				}
				// When no listed format is offered, the first entry in the dictionary's
				// enumeration order is used with no extension.
				if (downloadUrl == null || downloadUrl.Length == 0)
				{
					using (Dictionary<string, object>.Enumerator enumerator = dictionary.GetEnumerator())
					{
						if (enumerator.MoveNext())
						{
							KeyValuePair<string, object> current = enumerator.Current;
							downloadUrl = (string)current.Value;
						}
					}
				}
			}
			if (d.ContainsKey("parents"))
			{
				ArrayList arrayList = GoogleDrivePlugin.GoogleDriveStorage.AsArrayList((ArrayList)d["parents"]);
				if (arrayList.Count > 0)
				{
					// Only the first parent's id is kept.
					SetName((string)((Dictionary<string, object>)arrayList[0])["id"]);
				}
			}
			DateTime time;
			// When parsing fails, time becomes default(DateTime), and that value is stored.
			DateTime.TryParse((string)d["createdDate"], null, System.Globalization.DateTimeStyles.RoundtripKind, out time);
			SetCreatedAt(time);
			DateTime.TryParse((string)d["modifiedDate"], null, System.Globalization.DateTimeStyles.RoundtripKind, out time);
			SetModifiedAt(time);
            if (d.ContainsKey("fileSize"))
            {
                // Size is updated only when the response includes fileSize.
                this.Size = long.Parse(d["fileSize"].ToString());
            }
        }

		public override Results2.Result Rename(string a)
		{
			if (parentFolder2 == null)
			{
				return false;
			}
			try
			{
				// Serializing the name escapes quotes and backslashes, so any name gives valid
				// JSON.
				string arg = "{\"title\": " + new JavaScriptSerializer().Serialize(a) + "}";
				string content = ((GoogleDrivePlugin.GoogleDriveStorage)GetHost()).SendApiRequest("files/" + Id + "?supportsAllDrives=true", "PUT", arg, false, "2");
				JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
				javaScriptSerializer.MaxJsonLength = 2147483647;
				Dictionary<string, object> d = javaScriptSerializer.Deserialize<Dictionary<string, object>>(content);
				// Applies the server's response, so Name reflects what Drive actually stored.
				ApplyProperties(d);
				return true;
			}
			catch (Exception ex)
			{
				return new Errors.FailureResult(ex.Message);
			}
		}

		public override bool IsChangedBetween(DateTime a, DateTime b)
		{
			if (parentFolder2 == null)
			{
				return false;
			}
			using (WebClient webClient = new WebClient())
			{
				bool result;
				try
				{
					// Sends b as the new modifiedDate, and setModifiedDate=true makes Drive keep
					// it. The request is built by hand with the parent host's access token instead
					// of going through SendApiRequest.
					string @string = "{\"modifiedDate\": \"" + b.ToString("o") + "\"}";
					webClient.Encoding = System.Text.Encoding.UTF8;
					webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
					// The cast to DriveFolder throws if the parent is another Folder type, and the
					// catch turns that into false.
					string content = webClient.UploadString("https://www.googleapis.com/drive/v2/files/" + Id + "?setModifiedDate=true&supportsAllDrives=true&access_token=" + ((GoogleDrivePlugin.GoogleDriveStorage)((GoogleDrive.DriveFolder)parentFolder2).GetHost()).GetValidAccessToken(), "PUT", @string);
					JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
					javaScriptSerializer.MaxJsonLength = 2147483647;
					Dictionary<string, object> d = javaScriptSerializer.Deserialize<Dictionary<string, object>>(content);
					ApplyProperties(d);
					result = true;
				}
				catch
				{
					result = false;
				}
				return result;
			}
		}

		public override Results2.Result Delete()
		{
			if (parentFolder2 == null)
			{
				return false;
			}
			try
			{
				((GoogleDrivePlugin.GoogleDriveStorage)GetHost()).SendApiRequest("files/" + Id + "?supportsAllDrives=true", "DELETE", "", false, "2");
				// The local list is changed only after the DELETE request succeeds, because a
				// thrown request skips this step.
				if (parentFolder2 != null && parentFolder2.GetFiles() != null)
				{
					parentFolder2.GetFiles().Remove(this);
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		public override Results2.Result MoveTo(Folders.Folder a)
		{
			if (parentFolder2 == null)
			{
				return false;
			}
			// Moving to the current parent is refused, not sent to Drive.
			if (a == GetParentFolder())
			{
				return false;
			}
			try
			{
				// Replaces the parents list with the single target folder. It resends the current
				// modifiedDate with setModifiedDate=true so the move does not change the modified
				// time.
				string arg = "{\"parents\": [{\"id\":\"" + a.Id + "\"}], \"modifiedDate\": \"" + GetModifiedAt().ToString("o") + "\" }";
				string content = ((GoogleDrivePlugin.GoogleDriveStorage)GetHost()).SendApiRequest("files/" + Id + "?supportsAllDrives=true&setModifiedDate=true", "PUT", arg, false, "2");
				JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
				javaScriptSerializer.MaxJsonLength = 2147483647;
				Dictionary<string, object> d = javaScriptSerializer.Deserialize<Dictionary<string, object>>(content);
				ApplyProperties(d);
				// The file is taken out of the old folder's list and added to the new one only
				// after the server accepts the move. A failure leaves both lists unchanged.
				if (parentFolder2 != null)
				{
					if (parentFolder2.GetFiles() != null)
					{
						parentFolder2.GetFiles().Remove(this);
					}
				}
				parentFolder2 = a;
				if (a.GetFiles() != null)
				{
					a.GetFiles().Add(this);
				}
				return true;
			}
			catch (Exception ex)
			{
				return new Errors.FailureResult(ex.Message);
			}
		}

		public override Results2.Result CopyTo(Folders.Folder a)
		{
			if (parentFolder2 == null)
			{
				return false;
			}
			if (a == GetParentFolder())
			{
				return false;
			}
			try
			{
				string arg = "{\"parents\": [{\"id\":\"" + a.Id + "\"}], \"modifiedDate\": \"" + GetModifiedAt().ToString("o") + "\" }";
				// The copy gets its own id from the response. It is wrapped as a new DriveFile
				// whose parent is the target, and this object is left unchanged.
				string content = ((GoogleDrivePlugin.GoogleDriveStorage)GetHost()).SendApiRequest("files/" + Id + "/copy?supportsAllDrives=true", "POST", arg, false, "2");
				JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
				javaScriptSerializer.MaxJsonLength = 2147483647;
				Dictionary<string, object> properties = javaScriptSerializer.Deserialize<Dictionary<string, object>>(content);
				DriveFile copy = new DriveFile(properties, a);
				if (a.GetFiles() != null)
				{
					a.GetFiles().Add(copy);
				}
				return true;
			}
			catch (Exception ex)
			{
				return new Errors.FailureResult(ex.Message);
			}
		}

		public override Download2.StreamTransfer OpenStream(ref string a)
		{
			// Changes the caller's file name through the ref parameter. For example, "Report"
			// becomes "Report.docx" for an exported document.
			if (exportExtension != null && exportExtension.Length > 0)
			{
				a += exportExtension;
			}
			return new HiDriveDownload.HiDriveDownloadStream(this);
		}

		public override byte[] GetContent()
		{
			// Only successful downloads are cached. A failure returns null and is retried on the
			// next call.
			if (cachedContent != null)
			{
				return cachedContent;
			}
			if (!string.IsNullOrEmpty(thumbnailLink))
			{
				try
				{
					string address = thumbnailLink;
					using (WebClient webClient = new WebClient())
					{
						cachedContent = webClient.DownloadData(address);
						return cachedContent;
					}
				}
				catch
				{
				}
				return null;
			}
			return null;
		}

		public override void Save()
		{
			// Opens the alternateLink through the shell. Any exception from Process.Start is
			// swallowed.
			if (string.IsNullOrEmpty(alternateLink))
            {
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(alternateLink);
            }
            catch
            {
            }
		}

		public override string GetMimeType()
		{
			// Appends the token with "&", which relies on downloadUrl already having a query
			// string. A fresh token is fetched on each call.
			return GetDownloadUrl() + "&access_token=" + ((GoogleDrivePlugin.GoogleDriveStorage)GetHost()).GetValidAccessToken();
		}

		public override string GetDisplayName()
		{
			try
			{
				JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
				javaScriptSerializer.MaxJsonLength = 2147483647;
				string @string = ((GoogleDrivePlugin.GoogleDriveStorage)GetHost()).ApiGet("files/" + Id + "/permissions?supportsAllDrives=true", false, "2");
				Dictionary<string, object> dictionary = javaScriptSerializer.Deserialize<Dictionary<string, object>>(@string);
				// If an "anyone / reader" permission already exists, the existing webContentLink
				// is returned with no change on the server.
				foreach (Dictionary<string, object> dictionary2 in GoogleDrivePlugin.GoogleDriveStorage.AsArrayList((ArrayList)dictionary["items"]))
				{
					if (dictionary2.ContainsKey("type") && (string)dictionary2["type"] == "anyone" && dictionary2.ContainsKey("role") && (string)dictionary2["role"] == "reader")
					{
						return webContentLink;
					}
				}
				// Otherwise adds a link-only public read permission. webContentLink is returned
				// only if the response confirms that role and type.
				string @string2 = "{\"role\": \"reader\", \"type\": \"anyone\", \"withLink\": true }";
				@string = ((GoogleDrivePlugin.GoogleDriveStorage)GetHost()).SendApiRequest("files/" + Id + "/permissions?supportsAllDrives=true", "POST", @string2, false, "2");
				dictionary = javaScriptSerializer.Deserialize<Dictionary<string, object>>(@string);
				if (dictionary.ContainsKey("type") && (string)dictionary["type"] == "anyone" && dictionary.ContainsKey("role") && (string)dictionary["role"] == "reader")
				{
					return webContentLink;
				}
				return "";
			}
			catch
			{
			}
			// Any failure, including a response without "items", returns an empty string.
			return "";
		}

		public override Identity.ScopedKey GetKeyForScope(Hashing.HashAlgorithm a)
		{
			// Only the MD5 scope is supported, and only when Drive supplied a checksum. Every
			// other case returns null.
			if (a == Hashing.HashAlgorithm.Md5 && !string.IsNullOrEmpty(md5Checksum))
			{
				return new Identity.ScopedKey(Hashing.HashAlgorithm.Md5, md5Checksum);
			}
			return null;
		}
	}
}
