/*
 * Represents a Dropbox folder as a node in the generic folder tree, reading and changing it
 * through JSON POST calls that go through the host storage's SendRequest. Constructors attach the
 * host and then keep a bare id and label, fetch metadata with UpdateSource, or take a metadata
 * dictionary that ApplyProperties turns into Id, Name, parent path, dates, size and share id.
 * IsLoaded pages through list_folder and its continue endpoint, turning each entry into a child
 * folder or file through AddEntry before merging them into the node. Rename, MoveTo, CopyTo,
 * CreateFolder and Delete call the matching file endpoints, then patch the local tree, with
 * UpdatePaths rewriting ids below a renamed or moved folder.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;

namespace DropboxStorage
{
	class DropboxFolder : Folders.Folder {
		private string label;
		private string webUrl;
		private string sharedFolderId;
		/// <summary>
		/// Starts at DateTime.MinValue, so the first IsLoaded call always refetches metadata;
		/// ApplyProperties sets it to now.
		/// </summary>
		private DateTime lastRefreshed;

		/// <summary>
		/// True only once metadata carrying a shared_folder_id has been applied.
		/// </summary>
		public override bool IsShared() {
			return !string.IsNullOrEmpty(sharedFolderId);
		}

		public string GetLabel() {
			return label;
		}
		public string GetWebUrl() {
			return webUrl;
		}

		public string GetSharedFolderId() {
			return sharedFolderId;
		}

		internal DateTime GetLastRefreshed() {
			return lastRefreshed;
		}

		/// <summary>
		/// The argument must be a DropboxFolder, because every line casts it with as and calls
		/// through the result.
		/// </summary>
		public override void CopyFrom(Core.StorageNode a) {
			label = (a as DropboxFolder).GetLabel();
			webUrl = (a as DropboxFolder).GetWebUrl();
			sharedFolderId = (a as DropboxFolder).GetSharedFolderId();
			lastRefreshed = (a as DropboxFolder).GetLastRefreshed();
		}

		/// <summary>
		/// Makes no request: only the id and label are stored, and Name stays unset until metadata
		/// is applied.
		/// </summary>
		public DropboxFolder(string id, string folderLabel, DropBoxPlugin.DropBoxStorage parent):base(){
			lastRefreshed = DateTime.MinValue;
			parentFolder2 = null;
			SetHost(parent);

			Id = id;
			label = folderLabel;
		}

		/// <summary>
		/// Fetches metadata at once through UpdateSource, which sends a request unless the id is
		/// empty.
		/// </summary>
		public DropboxFolder(string id, DropBoxPlugin.DropBoxStorage parent):base(){
			lastRefreshed = DateTime.MinValue;
			parentFolder2 = null;
			SetHost(parent);
			Id = id;
			UpdateSource();
		}

		/// <summary>
		/// The parent must be a DropboxFolder, since the host is taken from it by a hard cast.
		/// </summary>
		public DropboxFolder(Dictionary<string, object> properties, Folders.Folder parent):base(){
			lastRefreshed = DateTime.MinValue;
			parentFolder2 = parent;
			SetHost(((DropboxFolder)parent).GetHost());
			ApplyProperties(properties);
		}

		public DropboxFolder(Dictionary<string, object> properties, DropBoxPlugin.DropBoxStorage parent):base(){
			lastRefreshed = DateTime.MinValue;
			parentFolder2 = null;
			SetHost(parent);
			ApplyProperties(properties);
		}

		/// <summary>
		/// With no parent object, a parent DropboxFolder is built from the stored parent path,
		/// which makes a metadata request, and the path is then built recursively. Example: a
		/// parent showing "Dropbox/Photos" and Name "2020" give "Dropbox/Photos/2020".
		/// </summary>
		public override string GetDisplayPath() {
			if (parentFolder2 == null && GetName() != null) {
				parentFolder2 = new DropboxFolder(GetName(), (DropBoxPlugin.DropBoxStorage)GetHost());
			}
			if (parentFolder2 != null)
				return parentFolder2.GetDisplayPath() + "/" + Name;
			else
				return Name;
		}
		
		/// <summary>
		/// Marks the node fresh and copies Dropbox metadata fields onto it; SetName here receives
		/// the parent path rather than the display name.
		/// </summary>
		private void ApplyProperties(Dictionary<string, object> d) {
			lastRefreshed = DateTime.Now;

			if (d.ContainsKey("url")) {
				webUrl = d["url"] as string;
			} else {
				webUrl = null;
			}

			// path_display is required; a dictionary without it throws KeyNotFoundException.
			Id = (string)d["path_display"];

			// "/" is treated as the root, which gets a fixed name and a null parent path.
			// Otherwise the parent path is everything before the last slash: "/Photos/2020" gives
			// "/Photos", and "/Photos" gives "".
			if (Id == "/") {
				Name = "Dropbox";
				SetName(null);
			} else {
				Name = (string)d["name"];
				SetName(Id.Substring(0, Id.LastIndexOf("/")));
			}

			if (d.ContainsKey("server_modified")) {
				DateTime modification;
				// Both created and modified dates come from server_modified; a failed parse leaves
				// DateTime.MinValue.
				DateTime.TryParse((string)d["server_modified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out modification);
				SetCreatedAt(modification);

				DateTime.TryParse((string)d["server_modified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out modification);
				SetModifiedAt(modification);
			}

			if (d.ContainsKey("size")) {
				// The value is read through ToString so any numeric type the deserializer returns
				// can be parsed.
				Size = long.Parse(d["size"].ToString());
			}

			if (d.ContainsKey("shared_folder_id")) {
				sharedFolderId = d["shared_folder_id"].ToString();
			}

			// Runs only for an empty or null parent path, which is the root or a folder directly
			// under it.
			if (GetName() == null || GetName().Length == 0) {
				if (label != null) {
					Name = Name + " [" + label + "]";
				} else {
					Folders.Folder b = ((DropBoxPlugin.DropBoxStorage)GetHost()).FindFileById(Id);
					if (b != null) {
						Name = b.Name;
					}
				}
			}
		}

		/// <summary>
		/// Without explicit lists, the entry goes straight into this node's current child lists;
		/// any .tag other than "folder" becomes a file.
		/// </summary>
		private void AddEntry(Dictionary<string, object> folderOrFile, List<Folders.Folder> folders = null, List<FileSystem.FileEntry> files = null) {
			if (folders == null)
				folders = GetSubFolders();
			if (files == null)
				files = GetFiles();

			if ((string)folderOrFile[".tag"]== "folder") {
				DropboxFolder f = new DropboxFolder(folderOrFile, this);
				folders.Add(f);
			} else {
				DropboxProvider.DropboxFile f = new DropboxProvider.DropboxFile(folderOrFile, this);
				files.Add(f);
			}
		}

		/* UpdateSource refresh the node with its latests attributes */
		private void UpdateSource() {
			// For the empty id no request is sent, and the name is built locally from the label or
			// from a lookup on the host.
			if (Id == "") {
				Name = "Dropbox";
				if (label != null) {
					Name = Name + " [" + label + "]";
				} else {
					Folders.Folder b = ((DropBoxPlugin.DropBoxStorage)GetHost()).FindFileById(Id);
					if (b != null) {
						Name = b.Name;
					}
				}
				SetName(null);
			} else {
				string url = "";

				string data = "{"+
					"\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + "," +
					"\"include_media_info\": false," +
					"\"include_deleted\": false," +
					"\"include_has_explicit_shared_members\": false" +
					"}";

				// Despite its name, url holds the JSON response body.
				url = ((DropBoxPlugin.DropBoxStorage)GetHost()).SendRequest("files/get_metadata", "POST", data, false);

				Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(url);

				ApplyProperties(d);
			}
		}

		/// <summary>
		/// Refreshes metadata if it is more than 10 seconds old, then gathers every child page into
		/// fresh lists. It returns true on success and false after logging any exception.
		/// </summary>
		public override bool IsLoaded() {
			string url = "";
			try {

				DateTime t = lastRefreshed;
				if (t < DateTime.Now - new TimeSpan(0,0,10)) {
					UpdateSource();
				}

				List<Folders.Folder> folders = new List<Folders.Folder>();
				List<FileSystem.FileEntry> fichiers = new List<FileSystem.FileEntry>();
				JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

				// An empty cursor means the first page; the loop runs until no cursor is kept.
				string cursor = "";

				do {
					string data=  "{"+
						"\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + "," +
                        "\"recursive\": false," +
						"\"include_media_info\": false," +
						"\"include_deleted\": false," +
						"\"include_has_explicit_shared_members\": false" +
						"}";
					string endPoint = "files/list_folder";
					// Follow-up pages send only the cursor, to the continue endpoint.
					if (cursor.Length > 0) {
						data = "{\"cursor\": \"" + cursor + "\"}";
						endPoint = "files/list_folder/continue";
					}
					url = ((DropBoxPlugin.DropBoxStorage)GetHost()).SendRequest(endPoint, "POST", data, false);

					Dictionary<string, object> result = serializer.Deserialize<Dictionary<string, object>>(url);

					if (result.ContainsKey("entries")) {
						foreach (Dictionary<string, object> r in DropBoxPlugin.DropBoxStorage.AsArrayList((System.Collections.ArrayList)result["entries"])) {
							AddEntry(r, folders, fichiers);
						}

						// The cursor is kept only when has_more is true and a cursor is present;
						// anything else ends the loop.
						if (result.ContainsKey("has_more") && (bool)result["has_more"] && result.ContainsKey("cursor")) {
							cursor = (result["cursor"] as string);
						} else {
							cursor = "";
						}
					} else {
						// A response without entries replaces the children with whatever was
						// gathered so far, possibly nothing, and skips the merge.
						SetSubFolders(folders);
						SetFiles(fichiers);
						return true;
					}
				} while(cursor.Length>0);

				// Merging happens only after every page has been read.
				MergeSubFolders(folders);
				MergeFiles(fichiers);
				return true;
			} catch (Exception exc) {
				Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Status, "Error refreshing Dropbox folder " + exc.Message + " folder:" + Name??"");
			}
			return false;
		}

		/// <summary>
		/// Recomputes the parent path and Id from the parent's Id, then walks the loaded children
		/// so their paths follow. Example: parent "/A" and Name "B" give Id "/A/B".
		/// </summary>
		internal void UpdatePaths() {
			SetName(GetParentFolder().Id);
			Id = GetParentFolder().Id + "/" + Name;

			if (GetFiles() != null) {
				foreach (DropboxProvider.DropboxFile file in GetFiles()) {
					file.Reparent();
				}
			}
			if (GetSubFolders() != null) {
				foreach (Folders.Folder folder in GetSubFolders()) {
					((DropboxFolder)folder).UpdatePaths();
				}
			}
		}

		/// <summary>
		/// A folder with no parent object is refused without a request; the bool converts to a
		/// Result.
		/// </summary>
		public override Results2.Result Rename(string newName) {
			
			if (parentFolder2 == null) {
				return false;
			}
			JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

			try {
				// Keeps the parent path and swaps the last segment: Id "/A/B" with newName "C"
				// gives "/A/C".
				string p = Id.Substring(0, Id.LastIndexOf("/"));
				string newId = p + "/" + newName;
				string data = "{\"from_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"to_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(newId) + ",\"allow_shared_folder\": true,\"autorename\": false,\"allow_ownership_transfer\": true}";
				
				string url = ((DropBoxPlugin.DropBoxStorage)GetHost()).SendRequest("files/move", "POST", data, false);

				Dictionary<string, object> d = serializer.Deserialize<Dictionary<string, object>>(url);

				// The move response is applied as metadata, then UpdatePaths realigns this node
				// and its loaded descendants.
				ApplyProperties(d);
				UpdatePaths();

				return true;
			} catch (Exception e) {
            	return new Errors.FailureResult(e.Message);
			}
		}

		/// <summary>
		/// Refused when there is no parent object or the target is already the current parent.
		/// </summary>
		public override Results2.Result MoveTo(Folders.Folder directory) {
			if (parentFolder2 == null) {
				return false;
			}
			if ((object)directory == (object)GetParentFolder()) {
				return false;
			}

			JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

			try {
				string data = "{\"from_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"to_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(directory.Id + "/" + Name) + ",\"allow_shared_folder\": true,\"autorename\": false,\"allow_ownership_transfer\": true}";

				string url = ((DropBoxPlugin.DropBoxStorage)GetHost()).SendRequest("files/move", "POST", data, false);
				
				Dictionary<string, object> d = serializer.Deserialize<Dictionary<string, object>>(url);

				ApplyProperties(d);

				// Moves this node from the old parent's loaded list into the target's loaded list,
				// before paths are recomputed.
				if (parentFolder2 != null && parentFolder2.GetSubFolders() != null) {
					parentFolder2.GetSubFolders().Remove(this);
				}
				parentFolder2 = directory;
				if (directory.GetSubFolders() != null) {
					directory.GetSubFolders().Add(this);
				}
				UpdatePaths();

				return true;
            } catch (Exception e) {
				return new Errors.FailureResult(e.Message);
			}
		}

		/// <summary>
		/// An existing subfolder with that name counts as success, and no request is sent.
		/// </summary>
		public override Results2.Result CreateFolder(string p) {
			if (FindSubFolder(p) != null) {
				return true;
			}

			try {
				JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

				string data = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id + "/" + p) + ",\"autorename\": false}";

				string url = ((DropBoxPlugin.DropBoxStorage)GetHost()).SendRequest("files/create_folder", "POST", data, false);

				Dictionary<string, object> d = serializer.Deserialize<Dictionary<string, object>>(url);
				
				// The tag is added so AddEntry builds a folder from the response.
				if (!d.ContainsKey(".tag")) {
					d[".tag"] = "folder";
				}

				// The new folder is added only if the subfolder list is already loaded; otherwise
				// a later IsLoaded will list it.
				if (GetSubFolders() != null) {
					AddEntry(d);
				}

				return true;
			} catch (Exception e) { 
            	return new Errors.FailureResult(e.Message);
			}
		}

		/// <summary>
		/// Refused without a parent object; on success the node is removed from its parent's loaded
		/// list.
		/// </summary>
		public override Results2.Result Delete() {
			if (parentFolder2 == null) {
				return false;
			}
			try {
				string data = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + "}";

				((DropBoxPlugin.DropBoxStorage)GetHost()).SendRequest("files/delete", "POST", data, false);

				if (parentFolder2 != null && parentFolder2.GetSubFolders() != null) {
					parentFolder2.GetSubFolders().Remove(this);
				}
                
                return true;
			} catch(Exception e) {
            	return new Errors.FailureResult(e.Message);
			}
		}

		/// <summary>
		/// Loads this folder's children if they are missing, asks the server to copy it under the
		/// target, then reloads the target so the copy appears there.
		/// </summary>
		public override Results2.Result CopyTo(Folders.Folder directory) {
			try {
				//if this directory has never been refresh force refresh
				if (GetFiles() == null || GetSubFolders() == null) {
					IsLoaded();
				}

				string data = "{" +
					"\"from_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + "," +
					"\"to_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(directory.Id + "/" + Name) + "," +
					"\"allow_shared_folder\": true," +
					"\"autorename\": false," +
					"\"allow_ownership_transfer\": true" +
					"}";

				((DropBoxPlugin.DropBoxStorage)GetHost()).SendRequest("files/copy", "POST", data, false);
				directory.IsLoaded();
				return true;
			} catch(Exception e) {
				return new Errors.FailureResult(e.Message);
			}
		}

		public override Transfers2.FileTransferBase AddFile(Stream data, string filename, long filelength, DateTime lastwrite,
		                          DateTime lastaccess, string me = "") {
			// The lock keeps concurrent uploads into this folder from loading the file list at the
			// same time.
			lock (this) {
				if (GetFiles() == null) {
					IsLoaded();
				}
			}

			if (filelength >= (long)(11.0 * 1024 * 1024)) {  //Dropbox API says large files are >150Mo, but actually for me, in a standard LAN, large files are >11Mo
				// Files of 11 MiB or more use the streamed uploader when the stream can seek or
				// the file is at least 50 MiB. A non-seekable 20 MiB file falls back to
				// SimpleUpload, while a non-seekable 60 MiB file streams.
				if (data.CanSeek || (filelength >= 50 * 1024 * 1024)) {
					return new DropBoxUpload.DropBoxUploadStream(this, data, filename, filelength, lastwrite, lastaccess, me);
				}
			}
			return new DropBoxUpload.SimpleUpload(this, data, filename, filelength, lastwrite, lastaccess);
		}

		/// <summary>
		/// Opens the folder's web URL with the system's default handler and ignores any failure.
		/// </summary>
		public override void Save() {
			if (string.IsNullOrEmpty(webUrl))
				return;
			try {
				System.Diagnostics.Process.Start(webUrl);
			} catch { }
		}

		/// <summary>
		/// Returns a public shared link, creating one if needed; any failure gives an empty string.
		/// </summary>
		public override string GetDisplayName() {

			try {

				using (WebClient client = new WebClient()) {
					client.Headers.Add("Authorization", "Bearer " + ((DropBoxPlugin.DropBoxStorage)GetHost()).GetAccessToken());
					client.Headers.Add(HttpRequestHeader.ContentType,"application/json");
					string data = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"settings\": {\"requested_visibility\": \"public\"}}";

					string response = client.UploadString("https://api.dropboxapi.com/2/sharing/create_shared_link_with_settings", data);
					Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(response);

					if (d.ContainsKey("url")) {
						return (string)d["url"];
					}
					return "";
				}
			} catch(WebException web) {
				// Without an error response body the reason can't be read, so an empty string is
				// returned.
				if (web.Response == null) {
					return "";
				}
				using (Stream stream = web.Response.GetResponseStream()) {
					using (StreamReader reader = new StreamReader(stream)) {
						// If a link already exists, the existing links for the path are listed and
						// the url of the first one is returned.
						if (reader.ReadToEnd().Contains("shared_link_already_exists")) {
							try {
								using (WebClient client = new WebClient()) {
									client.Headers.Add("Authorization", "Bearer " + ((DropBoxPlugin.DropBoxStorage)GetHost()).GetAccessToken());
									client.Headers.Add(HttpRequestHeader.ContentType,"application/json");
									string data = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + "}";	

									string response = client.UploadString("https://api.dropboxapi.com/2/sharing/list_shared_links", data);
									Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(response);

									return (((d["links"] as System.Collections.ArrayList)[0]) as Dictionary<string, object>)["url"] as string;
								}
							} catch {
								return "";
							}
						}
						return "";
					}
				}
			} catch {
				return "";
			}
		}
	}


}
