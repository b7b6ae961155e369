/*
 * Represents a Box folder, caches its properties and children, and keeps them in step with the Box
 * REST API through WebClient requests sent by the host BoxProvider. Constructors take either a
 * property dictionary from a Box JSON response or an id to fetch, and refreshProps turns that
 * dictionary into fields and base properties. IsLoaded reads the folder's items page by page,
 * builds BoxFolder and BoxFile children through addFileOrFolder, and merges them into the base
 * lists. Rename, move, create, delete, copy and share each send one authorized request, and where
 * Box returns the folder the response goes back through refreshProps. Uploads are handed to
 * chunked or simple transfer objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Diagnostics;
using BoxFiles;
using BoxStorage;
using BoxUploads;
using Core;
using Errors;
using FileSystem;
using Folders;
using Http;
using Logging;
using Results2;
using Sharing;
using SuccessResults;
using Transfers2;

namespace BoxStorage2
{
    /// <summary>
    /// Folder backed by Box whose host must be a BoxProvider, because every request casts GetHost()
    /// to that type and any other host would throw InvalidCastException.
    /// </summary>
    class BoxFolder : Folder
    {
        /// <summary>
        /// Name for remote root
        /// </summary>
        private string folderName;

        /// <summary>
        /// Shared link
        /// </summary>
        private Dictionary<string, object> sharedLink;

        /// <summary>
        /// Direct URL
        /// </summary>
        private string url;

        /// <summary>
        /// Last updated
        /// </summary>
        private DateTime lastUpdate = DateTime.MinValue;

        /// <summary>
        /// Set from "has_collaborations" in refreshProps; keeps its old value when the key is
        /// absent and becomes false when the value does not parse as a bool.
        /// </summary>
        private bool hasCollaborations;

        /// <summary>
        /// Set from "is_externally_owned" with the same rules as hasCollaborations.
        /// </summary>
        private bool isExternallyOwned;

        /// <summary>
        /// Works the role out from the two flags: collaborations on a folder owned elsewhere give
        /// SharedWithMe, no collaborations give None whatever the owner, and collaborations on a
        /// folder owned here give SharedByMe.
        /// </summary>
        public override CollaborationRole GetKind()
        {
            if (hasCollaborations && isExternallyOwned)
            {
                return CollaborationRole.SharedWithMe;
            }
            if (!hasCollaborations)
            {
                return CollaborationRole.None;
            }
            return CollaborationRole.SharedByMe;
        }

        /// <summary>
        /// Only forwards to the base; GetKind never reads the stored value and recomputes it from
        /// the flags each time.
        /// </summary>
        protected override void SetKind(CollaborationRole value)
        {
            base.SetKind(value);
        }

        internal bool GetHasCollaborations()
        {
            return hasCollaborations;
        }

        internal bool GetIsExternallyOwned()
        {
            return isExternallyOwned;
        }

        internal Dictionary<string, object> GetSharedLinkData()
        {
            return sharedLink;
        }

        internal string GetWebUrl()
        {
            return url;
        }

        internal DateTime GetLastRefreshed()
        {
            return lastUpdate;
        }

        /// <summary>
        /// True whenever the last Box response reported collaborations on this folder.
        /// </summary>
        public override bool IsInUse()
        {
            return hasCollaborations;
        }

        /// <summary>
        /// BoxFolder constructor
        /// </summary>
        /// <param name="id">ID of the folder</param>
        /// <param name="provider">Box account of the folder</param>
        public BoxFolder(string id, String rootFolderName, BoxProvider provider)
            : base()
        {
            // Makes a root folder without contacting Box, so Name stays unset until a later
            // refresh; folderName is kept for refreshProps, which appends it in brackets when Box
            // reports no parent.
            parentFolder2 = null;
            SetHost(provider);
            Id = id;
            this.folderName = rootFolderName;
        }

        /// <summary>
        /// BoxFolder constructor
        /// </summary>
        /// <param name="id">ID of the folder</param>
        /// <param name="provider">Box account of the folder</param>
        public BoxFolder(string id, BoxProvider provider)
            : base()
        {
            // Fetches metadata at once; passing false means a failed request is only logged, and
            // the folder is left with its Id but no name.
            parentFolder2 = null;
            SetHost(provider);
            Id = id;
            refreshData(false);

        }

        /// <summary>
        /// BoxFolder constructor
        /// </summary>
        /// <param name="properties">Box properties of the folder</param>
        public BoxFolder(Dictionary<string, object> properties, Folder parentfolder)
            : base()
        {
            // Child built from a listing entry or a create response; it shares its parent's host
            // and keeps the parent object, which lets Rename, MoveTo and Delete work on it.
            parentFolder2 = parentfolder;
            SetHost(parentfolder.GetHost());
            refreshProps(properties);
        }


        /// <summary>
        /// BoxFolder constructor
        /// </summary>
        /// <param name="properties">Box properties of the folder</param>
        public BoxFolder(Dictionary<string, object> properties, BoxProvider provider)
            : base()
        {
            // Built from properties but with no parent object, so Rename, MoveTo and Delete refuse
            // it until a parent is linked.
            parentFolder2 = null;
            SetHost(provider);
            refreshProps(properties);
        }

        /// <summary>
        /// Copies the Box cache fields after the base copy; other must be a BoxFolder, since the as
        /// cast yields null otherwise and the next line would throw. folderName is not copied.
        /// </summary>
        public override void CopyFrom(StorageNode other)
        {
            base.CopyFrom(other);
            BoxFolder f = other as BoxFolder;
            sharedLink = f.sharedLink;
            url = f.url;
            lastUpdate = f.lastUpdate;
            hasCollaborations = f.hasCollaborations;
            isExternallyOwned = f.isExternallyOwned;
        }

        /// <summary>
        /// Return the path name for the folder
        /// </summary>
        /// <returns>Path</returns>
        public override string GetDisplayPath()
        {
            // GetName() holds the parent id that refreshProps stored; with no linked parent, a
            // BoxFolder is built for that id, which fetches it from Box, and it is cached in
            // parentFolder2. Recursion stops at a folder whose GetName() is null, so a folder
            // "Docs" under "Work" under a parentless "Files" gives "Files/Work/Docs", with one GET
            // per level not yet cached.
            if (parentFolder2 == null && GetName() != null)
            {
                parentFolder2 = new BoxFolder(GetName(), (BoxProvider)GetHost());
            }

            if (parentFolder2 != null)
            {
                return parentFolder2.GetDisplayPath() + "/" + Name;
            }
            else
            {
                return Name;
            }
        }

        /// <summary>
        /// Refresh volume properties.
        /// </summary>
        /// <param name="d">properties</param>
        private void refreshProps(Dictionary<string, object> d)
        {
            // Stamping the time here lets IsLoaded skip refreshData for the next 10 seconds.
            lastUpdate = DateTime.Now;

            // Missing url and shared_link keys reset the fields to null, so values from an earlier
            // response do not survive a refresh.
            if (d.ContainsKey("url"))
            {
                url = (string)d["url"];
            }
            else
            {
                url = null;
            }

            if (d.ContainsKey("shared_link"))
            {
                sharedLink = d["shared_link"] as Dictionary<string, object>;
            }
            else
            {
                sharedLink = null;
            }

            // "name" and "id" are read with the indexer, so a dictionary lacking either throws
            // KeyNotFoundException; refreshData and IsLoaded catch and log that, while the
            // constructors let it pass.
            Name = (string)d["name"];
            Id = (string)d["id"];

            // The parent id goes into SetName; a missing or null parent clears it, which marks the
            // folder as a root for GetDisplayPath and for the naming step at the end.
            if (d.ContainsKey("parent") && d["parent"] != null)
            {
                Dictionary<string, object> parent = (Dictionary<string, object>)(d["parent"]);
                SetName((string)(parent["id"]));
            }
            else
            {
                SetName(null);
            }
            DateTime date;
            // RoundtripKind keeps the UTC or offset kind written in the ISO timestamp; when
            // parsing fails, or the value is null, date becomes DateTime.MinValue. A missing key
            // still throws.
            DateTime.TryParse((string)(d["content_created_at"]), null, System.Globalization.DateTimeStyles.RoundtripKind, out date);
            SetCreatedAt(date);
            DateTime.TryParse((string)(d["content_modified_at"]), null, System.Globalization.DateTimeStyles.RoundtripKind, out date);
            SetModifiedAt(date);
            // Going through ToString accepts the number whether the serializer produced int, long
            // or decimal; without a size key the old Size stays.
            if (d.ContainsKey("size"))
            {
                Size = long.Parse(d["size"].ToString());
            }

            if ( d.ContainsKey("has_collaborations"))
            {
                bool.TryParse(d["has_collaborations"].ToString(), out hasCollaborations);
            }

            if (d.ContainsKey("is_externally_owned"))
            {
                bool.TryParse(d["is_externally_owned"].ToString(), out isExternallyOwned);
            }

            // Only a root gets a label. Name is reset from the response on every refresh, so the
            // bracket is added once per refresh and never builds up: Box name "Files" with
            // folderName "Team" becomes "Files [Team]".
            if (GetName() == null || GetName().Length == 0)
            {
                if (folderName != null)
                {
                    Name = Name + " [" + folderName + "]";
                }
                else
                {
                    // Without folderName, the provider's own Folder with the same Id supplies the
                    // name; if none is found, Box's name stays.
                    Folder root = ((BoxProvider)GetHost()).FindById(Id);
                    if (root != null)
                    {
                        Name = root.Name;
                    }
                }

            }
        }

        /// <summary>
        /// Add a Box file or folder object to this folder
        /// </summary>
        /// <param name="folderOrFile">File or folder object from Box</param>
        private void addFileOrFolder(Dictionary<string, object> folderOrFile, List<Folder> folders = null, List<FileEntry> files = null)
        {
            // Without list arguments, entries go into this folder's current lists, as CreateFolder
            // relies on; a null subfolder list means a new folder is built but not stored.
            if (folders == null)
            {
                folders = GetSubFolders();

            }

            if (files == null)
            {
                files = GetFiles();
            }

            // Only "folder" and "file" types are kept; entries of any other type are dropped.
            if ((string)folderOrFile["type"] == "folder")
            {
                BoxFolder folder = new BoxFolder(folderOrFile, this);
                if (folders != null)
                {
                    folders.Add(folder);
                }
            }
            else if ((string)folderOrFile["type"] == "file")
            {
                BoxFile file = new BoxFile(folderOrFile, this);
                files.Add(file);
            }
        }
     
        /// <summary>
        /// Fetch more data for this object from Box
        /// </summary>
        private void refreshData(bool throwError = true)
        {
            // Sends a GET for this folder's metadata with the same field list IsLoaded uses and
            // applies the result through refreshProps.
            using (WebClient client = new WebClient())
            {
                string json = "";

                try
                {
                    string requestUrl = Id;
                    client.Headers.Add("Authorization", "Bearer " + ((BoxProvider)GetHost()).GetAccessToken());
                    json = ((BoxProvider)GetHost()).SendGetRequest(client, "https://api.box.com/2.0/folders/" + requestUrl + "?fields=id,name,content_created_at,parent,content_modified_at,size,shared_link,sha1,lock,has_collaborations,is_externally_owned");
                    Dictionary<string, object> folderProperties = (new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }).Deserialize<Dictionary<string, object>>(json);
                    refreshProps(folderProperties);
                }
                catch (Exception exception)
                {
                    // The error is always logged; it is rethrown only when throwError is true,
                    // which is the default that IsLoaded relies on to reach its own catch.
                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Error, "Error refreshing informtaion for Box folder " + (Name != null ? Name : "") + exception.Message);
                    if ( throwError )
                    {
                        throw;
                    }
                }

            }
        }

        /// <summary>
        /// Refresh the properties of the folder from Box
        /// </summary>
        /// <returns>True if successful</returns>
        public override bool IsLoaded()
        {
            // Reloads the folder and returns false instead of throwing: metadata first when more
            // than 10 seconds old, then every child entry.
            string json = "";
            try
            {
                if (lastUpdate < DateTime.Now - new TimeSpan(0,0,10))
                {
                    refreshData();
                }
                string fields = "fields=id,name,content_created_at,parent,content_modified_at,size,shared_link,sha1,lock,has_collaborations,is_externally_owned";
                List<Folder> folders = new List<Folder>();
                List<FileEntry> files = new List<FileEntry>();
                JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue };
                int total = 0;
                int start = 0;
                // Pages through the items endpoint with limit 1000 and a growing offset, and goes
                // on while a page comes back full. With 2500 items the offsets 0, 1000 and 2000
                // return 1000, 1000 and 500, and the 500 ends the loop; exactly 1000 items cost
                // one more request that returns nothing.
                do
                {
                    using (WebClient client = new WebClient())
                    {
                        string offset = "&limit=" + 1000 + "&offset=" + start;
                        client.Headers.Add("Authorization", "Bearer " + ((BoxProvider)GetHost()).GetAccessToken());
                        client.Encoding = Encoding.UTF8;
                        json = ((BoxProvider)GetHost()).SendGetRequest(client, "https://api.box.com/2.0/folders/" + Id + "/items?" + fields + offset);
                        Dictionary<string, object> jsonDic = js.Deserialize<Dictionary<string, object>>(json);
                        // A response without "entries" sets (not merges) the partial lists
                        // gathered so far as the folder's children, logs the error and returns
                        // false.
                        if (!jsonDic.ContainsKey("entries"))
                        {
                            SetSubFolders(folders);
                            SetFiles(files);
                            AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Error, "Error refreshing Box folder " + (Name != null ? Name : "") + ", Box didn't return the list of entries in the folder");
                            return false;
                        }
                        total = 0;
                        foreach (Dictionary<string, object> folderOrFile in BoxProvider.AsArrayList((System.Collections.ArrayList)jsonDic["entries"]))
                        {
                            addFileOrFolder(folderOrFile, folders, files);
                            total++;

                        }
                        start = start + 1000;
                    }
                } while (total >= 1000);
                // Merging happens only after every page has been read, so an exception part way
                // through leaves the existing children as they were.
                MergeSubFolders(folders);
                MergeFiles(files);

            }
            catch (Exception exception)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, "Error refreshing Box folder " + (Name != null ? Name : "") + " " + exception.Message.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rename a Box folder
        /// </summary>
        /// <param name="newName">New name for folder</param>
        /// <returns>True if successful</returns>
        public override Result Rename(string newName)
        {
            // Folders with no parent object are refused before any request.
            if (parentFolder2 == null)
            {
                return false;
            }
            using (WebClient client = new WebClient())
            {
                try
                {
                    // JsonEncoder.Quote must supply the surrounding quotes, since the body adds
                    // none around the name.
                    newName = JsonEncoder.Quote(newName);
                    string postData = "{\"name\": " + newName + "}";
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("Authorization", "Bearer " + ((BoxProvider)GetHost()).GetAccessToken());
                    string json = ((BoxProvider)GetHost()).SendRequest(client, "https://api.box.com/2.0/folders/" + Id, "PUT", postData);
                    Dictionary<string, object> folderProperties = (new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }).Deserialize<Dictionary<string, object>>(json);
                    // Box answers with the updated folder, so the new name and modification time
                    // come from its response, not from newName.
                    refreshProps(folderProperties);
                    return true;
                }
                catch (Exception exception)
                {
                    return new FailureResult(exception.Message);
                }
            }
        }

        /// <summary>
        /// Move a Box folder
        /// </summary>
        /// <param name="newParentFolder">New parent folder to put this folder into</param>
        /// <returns>True if successful</returns>
        public override Result MoveTo(Folder newParentFolder)
        {
            // Folders with no parent object, and moves into the folder's current parent (compared
            // by reference), are refused before any request.
            if (this.parentFolder2 == null)
            {
                return false;
            }

            if (newParentFolder == GetParentFolder())
            {
                return false;
            }

            using (WebClient client = new WebClient())
            {
                try
                {
                    string postData = "{\"parent\": { \"id\": " + newParentFolder.Id + "} }";
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("Authorization", "Bearer " + ((BoxProvider)GetHost()).GetAccessToken());
                    string json = ((BoxProvider)GetHost()).SendRequest(client, "https://api.box.com/2.0/folders/" + Id, "PUT", postData);
                    Dictionary<string, object> folderProperties = (new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }).Deserialize<Dictionary<string, object>>(json);
                    refreshProps(folderProperties);

                    // After Box accepts the move, the folder leaves the old parent's cached list
                    // and joins the new one, so both stay current without a reload; lists that
                    // were never loaded (null) are left alone.
                    if (parentFolder2 != null && parentFolder2.GetSubFolders() != null)
                    {
                        parentFolder2.GetSubFolders().Remove(this);
                    }
                    parentFolder2 = newParentFolder;

                    if (newParentFolder.GetSubFolders() != null)
                    {
                        newParentFolder.GetSubFolders().Add(this);
                    }
                    return true;
                }
                catch (Exception exception)
                {
                    return new FailureResult(exception.Message);
                }
            }
        }

        /// <summary>
        /// Create a new folder in a Box folder
        /// </summary>
        /// <param name="name">Name for new folder</param>
        /// <returns>True if successful</returns>
        public override Result CreateFolder(string name)
        {
            // An existing subfolder with that name counts as success, so repeated calls do not
            // create a duplicate or send a request.
            if (FindSubFolder(name) != null)
            {
                return new SuccessResult();
            }
            using (WebClient client = new WebClient())
            {
                try
                {
                    name = JsonEncoder.Quote(name);
                    string postData = "{\"name\": " + name + ", \"parent\": {\"id\": \"" + Id + "\"}}";
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    client.Headers.Add("Authorization", "Bearer " + ((BoxProvider)GetHost()).GetAccessToken());
                    string json = ((BoxProvider)GetHost()).SendRequest(client, "https://api.box.com/2.0/folders", "POST", postData);
                    Dictionary<string, object> folderProperties = (new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }).Deserialize<Dictionary<string, object>>(json);
                    // The response describes the new folder, and calling with no lists appends it
                    // straight to this folder's subfolders.
                    addFileOrFolder(folderProperties);
                    return new SuccessResult();
                }
                catch (Exception exception)
                {
                    return new FailureResult(exception.Message);
                }
            }
        }

        /// <summary>
        /// Delete a Box folder.
        /// </summary>
        /// <returns>True if successful</returns>
        public override Result Delete()
        {
            // Folders with no parent object are refused; recursive=true lets Box delete a folder
            // that still has content.
            if (parentFolder2 == null)
            {
                return false;
            }
            using (WebClient client = new WebClient())
            {
                try
                {
                    client.Headers.Add("Authorization", "Bearer " + ((BoxProvider)GetHost()).GetAccessToken());
                    ((BoxProvider)GetHost()).SendRequest(client, "https://api.box.com/2.0/folders/" + Id + "?recursive=true", "DELETE", "");

                    // After the request succeeds the folder leaves its parent's cached list; any
                    // failure returns false with no message.
                    if (parentFolder2 != null && parentFolder2.GetSubFolders() != null)
                    {
                        parentFolder2.GetSubFolders().Remove(this);
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Copy a folder to another folder using Box copy command
        /// </summary>
        /// <param name="newParentFolder">Folder to copy to</param>
        /// <returns>True if successful</returns>
        public override Result CopyTo(Folder newParentFolder)
        {
            Result result;
            try
            {
                // Goes ahead when both child lists are already loaded; otherwise IsLoaded runs and
                // the copy goes ahead only if it succeeds.
                if (!(GetFiles() == null  || GetSubFolders() == null) || IsLoaded())
                {
                    using (WebClient client = new WebClient())
                    {
                        string postData = "{\"parent\": {\"id\" : " + newParentFolder.Id + "}}";
                        client.Headers.Add("Authorization", "Bearer " + ((BoxProvider)GetHost()).GetAccessToken());
                        ((BoxProvider)GetHost()).SendRequest(client, "https://api.box.com/2.0/folders/" + Id + "/copy", "POST", postData);
                        // Reloads the target so the copy shows in its listing; the result of that
                        // reload is not checked.
                        newParentFolder.IsLoaded();
                        return true;
                    }
                }
                // Reached only when the folder could not be loaded.
                result = false;
            }
            catch (Exception exception)
            {
                result = new FailureResult(exception.Message);
            }
            return result;
        }

        /// <summary>
        /// Create a file in a Box folder
        /// </summary>
        /// <param name="data">File content</param>
        /// <param name="name">Name for new file</param>
        /// <param name="size">Length of data</param>
        /// <returns>Transfer writing the file, null if the folder could not be read</returns>
        public override FileTransferBase AddFile(Stream data, string name, long size, DateTime create, DateTime modified, string hash = "")
        {
            // Concurrent AddFile calls on the same folder take turns here, so they do not load the
            // listing at the same time; an unreadable listing gives null.
            lock (this)
            {
                if (GetFiles() == null && !IsLoaded())
                {
                    return null;
                }
            }
            // 41943040 bytes is 40 MiB; larger seekable streams go chunked when the provider
            // allows it, while a 50 MB stream that cannot seek still goes as a simple upload.
            if (size > 41943040L && data.CanSeek && ((BoxProvider)GetHost()).IsChunkedUploadEnabled())
            {
                return new BoxChunkedUpload(this, data, name, size, create, modified, hash);
            }
            else
            {
                return new SimpleUpload(this, data, name, size, create, modified);
            }

        }

        /// <summary>
        /// Open a Box folder in default application on windows.
        /// </summary>
        public override void Save()
        {
            // Opens the folder with the system's default handler for web addresses, using the
            // stored url when present or a web address built from Id; a launch failure is ignored.
            string url = this.url;
            try
            {
                if (!string.IsNullOrEmpty(this.url))
                {
                    Process.Start(url);
                }
                else
                {
                    Process.Start("https://app.box.com/folder/" + Id);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Create a public share URL for a folder.
        /// </summary>
        /// <returns>Public URL, empty if unsuccessful</returns>
        public override string GetDisplayName()
        {
            // Returns an open shared link: a cached link is reused only when its access is "open",
            // with "url" preferred over "download_url"; otherwise a PUT asks Box for an open link,
            // whose settings replace any cached link with another access level.
            using (WebClient client = new WebClient())
            {
                try
                {
                    Dictionary<string, object> shared;
                    if (sharedLink != null)
                    {
                        shared = sharedLink;
                        if (shared != null && shared.ContainsKey("access") && (string)shared["access"] == "open" )
                        {
                            if (shared.ContainsKey("url"))
                            {
                                return (string)shared["url"];
                            }
                            else if (shared.ContainsKey("download_url"))
                            {
                                return (string)shared["download_url"];
                            }
                        }
                    }
                    string postData = "{\"shared_link\": {\"access\": \"open\"}}";
                    client.Headers.Add("Authorization", "Bearer " + ((BoxProvider)GetHost()).GetAccessToken());
                    string json = ((BoxProvider)GetHost()).SendRequest(client, "https://api.box.com/2.0/folders/" + Id, "PUT", postData);
                    Dictionary<string, object> folderProperties = (new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }).Deserialize<Dictionary<string, object>>(json);
                    // The response must hold a shared_link dictionary; if it does not, the cast
                    // throws and the catch turns that into an empty string.
                    shared = (Dictionary<string, object>)folderProperties["shared_link"];
                    sharedLink = shared;

                    if (shared.ContainsKey("url"))
                    {
                        return (string)shared["url"];
                    }
                    else if (shared.ContainsKey("download_url"))
                    {
                        return (string)shared["download_url"];
                    }
                    // Empty when Box returned a link with neither key; any error along the way
                    // also gives an empty string.
                    return "";

                }
                catch
                {

                    return "";
                }
            }
        }
    }
}
