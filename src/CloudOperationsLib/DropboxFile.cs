/*
 * Represents one Dropbox file built from Dropbox API v2 JSON metadata and carries out file
 * operations over HTTP. ApplyMetadata is where a metadata dictionary becomes Id, Name, the parent
 * path stored through SetName, timestamps, size and content hash; both constructors, Rename and
 * MoveTo route server responses through it. Changes go through the host storage's SendRequest and
 * then update the cached file lists of the folders in parentFolder2. Reads such as thumbnails,
 * links and metadata call WebClient directly with the host's bearer token. Most methods turn
 * failures into a FailureResult, null or an empty string rather than throwing.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DropboxProvider
{
    class DropboxFile : FileSystem.FileEntry
    {
		/// <summary>
		/// Thumbnail bytes cached by GetContent after the first successful download; a failed
		/// download leaves it null so the next call tries again.
		/// </summary>
		private byte[] thumbnailData;

		/// <summary>
		/// Dropbox content_hash from the last applied metadata, or null when the metadata had none;
		/// GetKeyForScope exposes it as a SHA1 key.
		/// </summary>
		private string _shaCode;
		internal string GetContentHash() { return _shaCode; }
		private void SetContentHash(string a) { _shaCode = a; }
		
		/// <summary>
		/// Builds a file inside a known folder; the host is taken from that folder so later
		/// requests use the same account token.
		/// </summary>
		public DropboxFile(Dictionary<string,object> properties, Folders.Folder a):base()
        {
			parentFolder2 = a;
			SetHost((a as Folders.Folder).GetHost());
            ApplyMetadata(properties);
        }

        /// <summary>
        /// Builds a file with no parent folder object; Rename, Delete and CopyTo return false early
        /// until parentFolder2 is set, which GetDisplayPath does lazily.
        /// </summary>
        public DropboxFile(Dictionary<string, object> properties, DropBoxPlugin.DropBoxStorage a) : base()
        {
			parentFolder2 = null;
			SetHost(a);
            ApplyMetadata(properties);
        }
        
		/// <summary>
		/// The source must be a DropboxFile: the as-cast yields null otherwise, and GetContentHash
		/// then throws a NullReferenceException after the base copy has already run.
		/// </summary>
		public override void CopyFrom(Core.StorageNode a)
		{
			base.CopyFrom(a);
			SetContentHash(((a as DropboxFile).GetContentHash()));
		}

        public override string GetDisplayPath()
        {
            // GetName holds the parent path set in ApplyMetadata, so a folder object is created
            // from it once; after this parentFolder2 is non-null and Rename and Delete no longer
            // return early.
            if (parentFolder2 == null && GetName() != null)
				parentFolder2 = new DropboxStorage.DropboxFolder(GetName(), GetHost() as DropBoxPlugin.DropBoxStorage);

			if (parentFolder2 != null)
				return parentFolder2.GetDisplayPath() + "/" + Name;
			
			return Name;
        }

        /// <summary>
        /// Fetches fresh metadata for the path in Id, including media info, and returns the raw
        /// dictionary without applying it to this object; any failure yields null.
        /// </summary>
        public override Dictionary<string, object> GetDetails()
        {
            using (WebClient client = new WebClient())
            {
                string result = "";
                try
                {
                    client.Headers.Add("Authorization", "Bearer " + (GetHost() as DropBoxPlugin.DropBoxStorage).GetAccessToken());
                    client.Headers.Add("Content-Type", "application/json");
                    string urlParameters = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"include_media_info\": true,\"include_deleted\": false,\"include_has_explicit_shared_members\": false}";

                    result = client.UploadString("https://api.dropboxapi.com/2/files/get_metadata", urlParameters);
                    
                    JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> metadata = serializer.Deserialize<Dictionary<string, object>>(result);
                    return metadata;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Keys read without a ContainsKey check ("name", and "server_modified" when
        /// "client_modified" is absent) throw if missing, which in the constructors aborts
        /// construction.
        /// </summary>
        private void ApplyMetadata(Dictionary<string, object> d)
        {
            if (d.ContainsKey("content_hash"))
            {
				SetContentHash((d["content_hash"] as string));
			}
			else
			{
				SetContentHash(null);
			}

            if (d.ContainsKey("path_display"))
            {
                Id = (string)d["path_display"]; // for some reason, the id needs to be path_display - don't change
            }
        
            // Parent path is everything before the last slash of Id: "/Photos/a.jpg" gives
            // "/Photos", and "/a.jpg" gives an empty string; an Id with no slash makes Substring
            // throw.
            Name = (string)d["name"];
            SetName(Id.Substring(0, Id.LastIndexOf("/")));

            // If parsing fails, TryParse leaves modifiedTime at DateTime.MinValue, and both
            // timestamps get that value; creation time is never read separately from the metadata.
            DateTime modifiedTime;
            if (d.ContainsKey("client_modified"))
                DateTime.TryParse((string)d["client_modified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out modifiedTime);
            else
                DateTime.TryParse((string)d["server_modified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out modifiedTime);

            SetCreatedAt(modifiedTime);
            SetModifiedAt(modifiedTime);

            // ToString then Parse accepts whichever numeric type the deserializer produced for
            // "size"; without the key Size keeps its previous value.
            if (d.ContainsKey("size"))
                Size = Int64.Parse(d["size"].ToString());
        }

        public override Results2.Result Rename(string a)
        {
            if (parentFolder2 == null) return false;

            try
            {
                // Keeps the file in its current folder: Id "/Docs/a.txt" with a = "b.txt" gives
                // "/Docs/b.txt". With autorename false, an existing target makes the request fail,
                // which becomes a FailureResult.
                string newPath = Id.Substring(0, Id.LastIndexOf("/")) + "/" + a;
                string urlParameters = "{\"from_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"to_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(newPath) + ",\"allow_shared_folder\": true,\"autorename\": false,\"allow_ownership_transfer\": true}";

                string result = ((GetHost() as DropBoxPlugin.DropBoxStorage).SendRequest("files/move", "POST", urlParameters, false));

                JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> metadata = serializer.Deserialize<Dictionary<string, object>>(result);
                // Reapplying the response refreshes Id, Name and the parent path so later calls
                // use the new location.
                ApplyMetadata(metadata);
                return true;
            }
            catch (Exception ex) { return new Errors.FailureResult(ex.Message); }
        }

        /// <summary>
        /// Always reports no change, whatever range is given.
        /// </summary>
        public override bool IsChangedBetween(DateTime a, DateTime b)
        {
            return false;
        }

        public override Results2.Result Delete()
        {
            if (parentFolder2 == null) return false;

            try
            {
                string urlParameters = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + "}";
                string result = ((GetHost() as DropBoxPlugin.DropBoxStorage).SendRequest("files/delete", "POST", urlParameters, false));
                // Runs only after SendRequest returns, so a failed delete leaves the cached folder
                // listing untouched.
                if (parentFolder2 != null && parentFolder2.GetFiles() != null) parentFolder2.GetFiles().Remove(this);
                return true;
            }
            catch (Exception ex) { return new Errors.FailureResult(ex.Message); }
        }

        public override Results2.Result MoveTo(Folders.Folder a)
        {
            // Moving into the folder it is already in returns false without contacting the server.
            if (a == GetParentFolder()) return false;

            try
            {
                // Target path is the destination folder's Id plus the current name, e.g.
                // "/Archive" and "a.txt" give "/Archive/a.txt".
                string urlParameters = "{\"from_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"to_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(a.Id + "/" + Name) + ",\"allow_shared_folder\": true,\"autorename\": false,\"allow_ownership_transfer\": true}";

                string result = ((GetHost() as DropBoxPlugin.DropBoxStorage).SendRequest("files/move", "POST", urlParameters, false));
                
                JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> metadata = serializer.Deserialize<Dictionary<string, object>>(result);
                ApplyMetadata(metadata);
                // Cached listings are updated only after the server accepted the move: removed
                // from the old folder, then added to the new one when that folder has a loaded
                // list.
                if (parentFolder2 != null && parentFolder2.GetFiles() != null) parentFolder2.GetFiles().Remove(this);
                parentFolder2 = a;
                if(a.GetFiles() != null) a.GetFiles().Add(this);
                return true;
            }
            catch (Exception ex) { return new Errors.FailureResult(ex.Message); }
        }

        public override Results2.Result CopyTo(Folders.Folder a)
        {
            if (parentFolder2 == null) return (Results2.Result)false;
            if (a == GetParentFolder()) return false;
            
            try
            {
                string urlParameters = "{\"from_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"to_path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(a.Id + "/" + Name) + ",\"allow_shared_folder\": true,\"autorename\": false,\"allow_ownership_transfer\": true}";

                string result = ((GetHost() as DropBoxPlugin.DropBoxStorage).SendRequest("files/copy", "POST", urlParameters, false));

                JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> metadata = serializer.Deserialize<Dictionary<string, object>>(result);
                // The copy becomes a new object parented to a, built from the server's response;
                // this object keeps describing the original.
                DropboxFile itm = new DropboxFile(metadata, a);
                
                if(a.GetFiles() != null) a.GetFiles().Add(itm);
                return true;
            }
            catch (Exception ex) { return new Errors.FailureResult(ex.Message); }
        }

        public override Download2.StreamTransfer OpenStream(ref string a)
        {
            // The ref argument is ignored; null is passed where FindNode passes a revision Id.
            return new DropboxDownloads.DropboxFileDownloader(this, null);
        }

        public override byte[] GetContent()
        {
            // A cached thumbnail is returned without a network call.
            if (thumbnailData != null) return thumbnailData;

            int dotIndex = Name.LastIndexOf(".");
            if (dotIndex < 0) return null;

            // The extension is lower-cased before the lookup, so "Photo.JPG" gives ".jpg" and
            // matches; a name without a dot returns null before any request.
            string ext = Name.Substring(dotIndex).ToLower();
            if (".jpg .jpeg .png .tiff .tif .gif .bmp .avi .mov .mp4 .3gp".Contains(ext) == true)
            {
                try
                {
                    string url = "https://content.dropboxapi.com/2/files/get_thumbnail";
                    using (var client = new WebClient())
                    {
                        client.Headers.Add("Authorization", "Bearer " + (GetHost() as DropBoxPlugin.DropBoxStorage).GetAccessToken());
                        // Requests a JPEG thumbnail fitting 128x128; the path goes in the
                        // Dropbox-API-Arg header because this endpoint takes its arguments there
                        // rather than in the body.
                        client.Headers.Add("Dropbox-API-Arg", "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"format\": \"jpeg\",\"size\": \"w128h128\"}");
                        thumbnailData = client.DownloadData(url);
                        return thumbnailData;
                    }
                }
                catch { }
            }

            return null;
        }

        public override void Save()
        {
            // Opens the Dropbox web page of the parent path with this file selected for preview;
            // only the file name is URL-escaped, and launch errors are ignored.
            try { System.Diagnostics.Process.Start("https://www.dropbox.com/home" + GetName() + "?preview=" + Uri.EscapeDataString(Name)); }
            catch { }
        }

        /// <summary>
        /// Returns a temporary download link from get_temporary_link rather than a type string; any
        /// failure or a response without "link" gives "".
        /// </summary>
        public override string GetMimeType()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("Authorization", "Bearer " + (GetHost() as DropBoxPlugin.DropBoxStorage).GetAccessToken());
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    string urlParameters = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + "}";

                    string result = client.UploadString("https://api.dropboxapi.com/2/files/get_temporary_link", urlParameters);

                    JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> metadata = serializer.Deserialize<Dictionary<string, object>>(result);
                    if (metadata.ContainsKey("link")) return metadata["link"] as string;

                    return "";
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns a public shared link, creating one if needed. Only WebException is caught here,
        /// so other errors in the first request propagate to the caller.
        /// </summary>
        public override string GetDisplayName()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("Authorization", "Bearer " + (GetHost() as DropBoxPlugin.DropBoxStorage).GetAccessToken());
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    string urlParameters = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"settings\": {\"requested_visibility\": \"public\"}}";

                    string result = client.UploadString("https://api.dropboxapi.com/2/sharing/create_shared_link_with_settings", urlParameters);

                    JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> metadata = serializer.Deserialize<Dictionary<string, object>>(result);
                    if (metadata.ContainsKey("url")) return (string)metadata["url"];

                    return "";
                }
            }
            catch (WebException ex)
            {
                // Without a response body there is no error text to inspect, so "" is returned.
                if (ex.Response == null) return "";

                using (var stream = ex.Response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    // Dropbox refuses to create a second link for the same path; in that case the
                    // existing links are listed and the first one's URL is returned.
                    if (reader.ReadToEnd().Contains("shared_link_already_exists"))
                    {
                        try
                        {
                            using (var client = new WebClient())
                            {
                                client.Headers.Add("Authorization", "Bearer " + (GetHost() as DropBoxPlugin.DropBoxStorage).GetAccessToken());
                                client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                                string urlParameters = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + "}";

                                string result = client.UploadString("https://api.dropboxapi.com/2/sharing/list_shared_links", urlParameters);

                                JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                                Dictionary<string, object> response = serializer.Deserialize<Dictionary<string, object>>(result);
                                ArrayList array = (ArrayList)response["links"];

                                // An empty "links" list makes the index throw, which the
                                // surrounding catch turns into "".
                                return (DropBoxPlugin.DropBoxStorage.AsArrayList(array)[0] as Dictionary<string, object>)["url"] as string;
                            }
                        }
                        catch { return ""; }
                    }
                    else
                    {
                        return "";
                    }
                }
            }
        }

		/// <summary>
		/// Rebuilds the parent path and Id from the current parent folder; the parent must already
		/// be set, e.g. parent Id "/New" and Name "a.txt" give Id "/New/a.txt".
		/// </summary>
		internal void Reparent()
		{
			SetName(GetParentFolder().Id);
			Id = GetParentFolder().Id + "/" + Name;
		}

		/// <summary>
		/// Only SHA1 with a non-empty content hash yields a key; every other algorithm, or a file
		/// without a hash, gives null.
		/// </summary>
		public override Identity.ScopedKey GetKeyForScope(Hashing.HashAlgorithm a)
        {
			if(a == Hashing.HashAlgorithm.SHA1 &&
				GetContentHash() != null &&
				!String.IsNullOrEmpty(GetContentHash())
			)
			{
				return new Identity.ScopedKey(Hashing.HashAlgorithm.SHA1, GetContentHash());
			}

            return null;
        }

        /// <summary>
        /// Returns a single versions tab, titled by the localized "VERSIONSHISTORY" string, bound
        /// to this file.
        /// </summary>
        public override List<Actions.ModuleBase> GetTags()
        {
            List<Actions.ModuleBase> list = new List<Actions.ModuleBase>();

            Tabs.VersionsTab versions = new Tabs.VersionsTab(Configuration2.Localizer.GetInstance()["VERSIONSHISTORY"], this, false);
            list.Add(versions as Actions.ModuleBase);

            return list;
        }

        /// <summary>
        /// Lists up to 100 revisions of this path as RevisionEntry objects carried in a
        /// SuccessResult's data; a response without "entries" yields an empty list.
        /// </summary>
        public override Results2.Result GetStatus()
        {
            List<Documents2.DocumentInfo> list = new List<Documents2.DocumentInfo>();

            try
            {
                string urlParameters = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"mode\": \"path\",\"limit\": 100}";
                string result = ((GetHost() as DropBoxPlugin.DropBoxStorage).SendRequest("files/list_revisions", "POST", urlParameters, false));

                JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> metadata = serializer.Deserialize<Dictionary<string, object>>(result);
                if(metadata.ContainsKey("entries"))
                {
                    foreach(Dictionary<string,object> dict in DropBoxPlugin.DropBoxStorage.AsArrayList((ArrayList)metadata["entries"]))
                    {
                        // An entry that fails to convert is skipped so one malformed revision does
                        // not lose the rest.
                        try { DropBoxPlugin.RevisionEntry ver = new DropBoxPlugin.RevisionEntry(dict, this); list.Add(ver as Documents2.DocumentInfo); }
                        catch { }
                    }
                }

                SuccessResults.SuccessResult opinfo = new SuccessResults.SuccessResult();
                opinfo.SetData(list);

                return opinfo;
            }
            catch (Exception ex) { return new Errors.FailureResult(ex.Message); }
        }

        /// <summary>
        /// Opens a download of the specific revision whose Id is given.
        /// </summary>
        public override Download2.StreamTransfer FindNode(Documents2.DocumentInfo a)
        {
            return new DropboxDownloads.DropboxFileDownloader(this, a.Id);
        }

        /// <summary>
        /// Restores this path to the revision identified by a.Id; the response body is not read and
        /// this object's metadata is not refreshed.
        /// </summary>
        public override Results2.Result Locate(Documents2.DocumentInfo a)
        {
            try
            {
                string urlParameters = "{\"path\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(Id) + ",\"rev\": " + DropBoxPlugin.DropBoxStorage.EscapeJsonString(a.Id) + "}";
                string result = ((GetHost() as DropBoxPlugin.DropBoxStorage).SendRequest("files/restore", "POST", urlParameters, false));

                return new SuccessResults.SuccessResult();
            }
            catch (Exception ex) { return new Errors.FailureResult(ex.Message); }
        }
    }
}
