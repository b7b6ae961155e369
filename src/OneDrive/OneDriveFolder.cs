/*
 * Models a folder in a OneDrive drive. It turns the JSON dictionaries returned by the REST API
 * into folder state and lists of child folders and files, and it sends the folder's own edits back
 * to the service. Constructors either take a raw id and an owner label, or a property dictionary
 * handed to Populate. Populate fills the name, id, dates, size, shared flag, web link and the item
 * path that every later request starts from. IsLoaded reads the item and each page of its
 * children, and AddItem sorts each child into a folder or file list before the lists are merged.
 * Rename, MoveTo, CreateFolder, Delete and CopyTo send requests to the item path and then adjust
 * the local parent and child lists to match.
 */
using Actions;
using ActionModels;
using CloudUploads;
using Core;
using Errors;
using FileSystem;
using Folders;
using Http;
using Logging;
using OneDrive.Plugin;
using OneDriveItems2;
using OneDriveStorage;
using Results2;
using Sharing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using Transfers2;

namespace OneDrive
{
    /// <summary>
    /// A folder node whose requests all go through the OneDriveProvider host set in each
    /// constructor. The host is cast to that type everywhere, so a folder must only be given a
    /// OneDriveProvider host.
    /// </summary>
    class OneDriveFolder : Folder
    {
        #region Attributes
        /// <summary>
        /// Browser link from the item's "webUrl" property; Save opens it.
        /// </summary>
        private String _webUrl;
        /// <summary>
        /// Owner label of the drive. It names the shared drive in LoadSharedDrive and is appended
        /// to top-level names in Populate.
        /// </summary>
        private string _userEmail;
        /// <summary>
        /// Cached API path set by Populate or CopyFrom; while it is null, GetItemPath falls back to
        /// "/drive/items/" plus Id.
        /// </summary>
        private string _item;
        /// <summary>
        /// Recomputed by every Populate: true when the item carried a "remoteItem" or "shared"
        /// property.
        /// </summary>
        private Boolean isShared = false;

        #endregion Attributes

        #region Accessor Overrides

        public override Boolean IsShared() => isShared;

        public String DriveName() => _userEmail;

        /// <summary>
        /// OneDrive specific parameter
        /// </summary>
        /// 
        public String WebUrl() => _webUrl;

        //---------------------------------------------------------------
        public override void CopyFrom(StorageNode d )
        //---------------------------------------------------------------
        {
            // The source must be a OneDriveFolder, otherwise each as-cast gives null and the
            // member call on it throws.
            base.CopyFrom(d);

            isShared = (d as OneDriveFolder).IsShared();
            _userEmail = (d as OneDriveFolder).DriveName();
            // Copies the resolved path, so the copy gets the "/drive/items/" fallback even when
            // the source never cached one.
            _item = (d as OneDriveFolder).GetItemPath();
            SetWebUrl((d as OneDriveFolder).WebUrl());
        }

        #endregion Accessor Overrides

        #region Accessors

        //---------------------------------------------------------------
        public OneDriveFolder(String name, String userEmail, OneDriveProvider Drive)
        //---------------------------------------------------------------
        {
            // Builds an unloaded folder with no parent object whose Id is the name as given.
            // _userEmail is set here so a later Populate can tag the top-level name with it.
            parentFolder2 = null;
            SetHost(Drive);

            Id = name;
            _userEmail = userEmail;
        }

        //---------------------------------------------------------------
        public OneDriveFolder(String baseName, OneDriveProvider Drive)
        //---------------------------------------------------------------
        {
            parentFolder2 = null;
            SetHost(Drive);
            Id = baseName;
            // Loads at once, and the result is ignored. An Id starting with "/drives/" makes
            // IsLoaded load the shared-with-me listing instead of an item.
            IsLoaded();
        }

        //---------------------------------------------------------------
        public OneDriveFolder(Dictionary<String, Object> properties, Folder FolderParent)
        //---------------------------------------------------------------
        {
            // A child takes its host from the parent; SetHost must come before Populate because
            // Populate may call GetHost to look an item up by Id.
            parentFolder2 = FolderParent;
            SetHost(FolderParent.GetHost());
            Populate(properties);
        }

        //---------------------------------------------------------------
        public OneDriveFolder(Dictionary<String, Object> properties, OneDriveProvider Drive)
        //---------------------------------------------------------------
        {
            parentFolder2 = null;
            SetHost(Drive);
            Populate(properties);
        }

        //---------------------------------------------------------------
        private void SetWebUrl(String url)
        //---------------------------------------------------------------
        {
            _webUrl = url;
        }
        #endregion Accessors

        #region Helpers
        //---------------------------------------------------------------
        internal String GetItemPath()
        //---------------------------------------------------------------
        {
            // For example, Id "ABC" with nothing cached gives "/drive/items/ABC".
            return _item ?? "/drive/items/" + Id;
        }

        //---------------------------------------------------------------
        private String BuildItemPath(Dictionary<String, Object> properties)
        //---------------------------------------------------------------
        {
            // An item added from another drive is addressed in that drive. A remoteItem with id
            // "X" whose parentReference has driveId "D" gives "/drives/D/items/X"; a missing key
            // throws KeyNotFoundException.
            if (properties != null && properties.ContainsKey("remoteItem"))
            {
                Dictionary<String, Object> remoteInfo = (properties["remoteItem"] as Dictionary<String, Object>);
                String remoteId = (remoteInfo["id"] as String);
                String remoteDriveId = ((remoteInfo["parentReference"] as Dictionary<String, Object>)["driveId"] as String);
                return "/drives/" + remoteDriveId + "/items/" + remoteId;
            }
            else if (properties != null && properties.ContainsKey("shared"))
            {
                // A shared item with a parent reference uses the parent's drive id with this
                // item's own Id, so Id must already be set, as Populate does before calling here.
                if (properties.ContainsKey("parentReference"))
                {
                    String remoteDriveId = ((properties["parentReference"] as Dictionary<String, Object>)["driveId"] as String);
                    return "/drives/" + remoteDriveId + "/items/" + Id;
                }
                else
                {
                    return "/drive/items/" + Id;
                }
            }
            else
            {
                return "/drive/items/" + Id;
            }
        }

        #endregion Helpers

        #region Path Methods

        //---------------------------------------------------------------
        override public String GetDisplayPath()
        //---------------------------------------------------------------
        {
            // With no parent object but a non-null GetName(), a parent folder is built from that
            // value with the constructor that loads it from the service, so building a path can
            // cause network requests at every level.
            if (parentFolder2 == null && GetName() != null)
            {
                parentFolder2 = new OneDriveFolder(GetName(), (OneDriveProvider)this.GetHost());
            }

            if (parentFolder2 != null)
            {
                // Recurses up the chain; a parent path "OneDrive" and Name "Docs" give
                // "OneDrive/Docs".
                return (parentFolder2.GetDisplayPath() + "/" + Name);
            }
            else
                return Name;
        }
        #endregion Path Methods

        #region Directory Methods

        //---------------------------------------------------------------
        private void Populate(Dictionary<String, Object> d)
        //---------------------------------------------------------------
        {
            // "name", "id", "createdDateTime" and "lastModifiedDateTime" must be present,
            // otherwise the indexers throw.
            Name = (String)d["name"];
            Id = (String)d["id"];
            if (d.ContainsKey("parentReference"))
            {
                Dictionary<String, Object> parent = (Dictionary<String, Object>)d["parentReference"];
                if (parent.ContainsKey("id"))
                {
                    // The parent reference's id goes to SetName, and null when it has no id;
                    // without any "parentReference" the earlier value is kept.
                    SetName(parent["id"] as String);
                }
                else
                {
                    SetName(null);
                }
            }

            //Handle the "OneDrive" renaming to better inform the user
            if (Name == "root" && GetName() == null)
            {
                // "root" is renamed only when no parent value is set, so a folder that merely has
                // the name "root" further down keeps its name.
                Name = "OneDrive";
            }

            //"full" graph contains these values in the "fileSystemInfo" dict.
            Dictionary<String, Object> fssource = d;
            // Dates come from "fileSystemInfo" when present, otherwise from the top-level
            // dictionary.
            if (d.ContainsKey("fileSystemInfo"))
            {
                fssource = (Dictionary<String, Object>)d["fileSystemInfo"];
            }
            DateTime dt;
            // The TryParse result is not checked; an unparsable string leaves dt as
            // default(DateTime). RoundtripKind keeps a trailing "Z" as a UTC kind.
            DateTime.TryParse((String)fssource["createdDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out dt);
            SetCreatedAt(dt);
            DateTime.TryParse((String)fssource["lastModifiedDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out dt);
            SetModifiedAt(dt);

            if (d.ContainsKey("size")) {
                // Parsed through ToString so whatever numeric type the deserializer produced is
                // accepted.
                Size = long.Parse(d["size"].ToString());
            }

            isShared = d.ContainsKey("remoteItem") || d.ContainsKey("shared");
            if (d.ContainsKey("webUrl"))
                SetWebUrl(d["webUrl"] as String);
            // Must run after Id is assigned, because two of BuildItemPath's branches append Id.
            _item = BuildItemPath(d);

            // Items without a parent value are top level. With _userEmail "u", a Name of
            // "OneDrive" becomes "OneDrive [u]".
            if (GetName() == null || GetName().Length == 0)
            {
                if (_userEmail != null)
                {
                    Name = Name + " [" + _userEmail + "]";
                }
                else
                {
                    // Without an owner label, the host is asked for an item with this Id and its
                    // name is copied when one is found.
                    Folder getme = ((OneDriveProvider)this.GetHost()).FindItemById(Id);
                    if (getme != null)
                    {
                        Name = getme.Name;
                    }
                }
            }
        }
        //---------------------------------------------------------------
        private void AddItem(
            Dictionary<String, Object> folderOrFile,
            List<Folder> folders = null,
            List<FileEntry> files = null
            )
        //---------------------------------------------------------------
        {
            // Called with only a dictionary, as CreateFolder does, the child is added straight
            // into this folder's current lists.
            if (folders == null)
                folders = GetSubFolders();
            if (files == null)
                files = GetFiles();

            // A "folder" key makes a subfolder, and a remoteItem whose own dictionary has "folder"
            // makes a subfolder too. A remoteItem that is not a folder is dropped, and anything
            // else becomes a file.
            if (folderOrFile.ContainsKey("folder"))
            {
                OneDriveFolder folder = new OneDriveFolder(folderOrFile, this);
                if (folders != null) folders.Add(folder);
            }
            else if (folderOrFile.ContainsKey("remoteItem"))
            {
                //This is most likely a folder that has been "Added as a shortcut" into the drive
                if ((folderOrFile["remoteItem"] as Dictionary<String, Object>).ContainsKey("folder"))
                {
                    Folder folder = new OneDriveFolder(folderOrFile, this);
                    if (folders != null) folders.Add(folder);
                }
            }
            else
            {
                // Files are wrapped as OneDriveItem with this folder as parent.
                OneDriveItem file = new OneDriveItem(folderOrFile, this);
                files.Add(file);
            }
        }

        //---------------------------------------------------------------
        private Boolean LoadSharedDrive()
        //---------------------------------------------------------------
        {
            try
            {
                // Names the pseudo-folder after the owner label, for example "u Drive".
                Name = _userEmail + " Drive";
                List<Folder> folders = new List<Folder>();
                List<FileEntry> files = new List<FileEntry>();
                {
                    // Lists the items shared with the signed-in account, not the children of an
                    // item.
                    String url = "/drive/" + ((OneDriveProvider)GetHost()).GetDrivePrefix() + "sharedWithMe";
                    Dictionary<String, Object> response = ((OneDriveProvider)GetHost()).GetDictionary(url, "");

                    // An empty response or one without "value" falls through to return false, and
                    // the lists are left as they were.
                    if (response.Count != 0)
                    {
                        if (response.ContainsKey("value"))
                        {
                            foreach (Dictionary<String, Object> folderOrFile in OneDriveProvider.ToArrayList((ArrayList)response["value"]))
                            {
                                try
                                {
                                    // Each entry's remoteItem dictionary is what gets added. An
                                    // entry missing remoteItem or its parentReference throws and
                                    // is skipped by the empty catch.
                                    Dictionary<String, Object> itemInfo = (Dictionary<String, Object>)folderOrFile["remoteItem"];
                                    string srcDriveId = (String)((Dictionary<String, Object>)(itemInfo["parentReference"]))["driveId"];

                                    // Keeps only items from the drive this pseudo-folder stands
                                    // for: Id "/drives/D1" keeps items whose source driveId is
                                    // "D1". This is a substring test, so any driveId contained in
                                    // Id matches.
                                    if (Id.Contains(srcDriveId))
                                    {
                                        AddItem(itemInfo, folders, files);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Merged once, after every shared entry has been sorted.
                            MergeSubFolders(folders);
                            MergeFiles(files);
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        //---------------------------------------------------------------
        override public Boolean IsLoaded()
        //---------------------------------------------------------------
        {
            try
            {
                //For SHARES, handle the "Virtual" names
                if (Id.StartsWith("/drives/"))
                {
                    // Shared pseudo-folders have no item of their own to fetch.
                    return LoadSharedDrive();
                }

                // The folder's own fields are refreshed first. Populate can replace the cached
                // path through BuildItemPath, and the children request below must use that new
                // path.
                Dictionary<String, Object> getChildren = ((OneDriveProvider)GetHost()).GetDictionary(GetItemPath() + "/", "expand=children");
                Populate(getChildren);

                String url = GetItemPath() + "/children";
                Dictionary<String, Object> response = ((OneDriveProvider)GetHost()).GetDictionary(url, "expand=thumbnails");
                List<Folder> localFolders = new List<Folder>();
                List<FileEntry> localFiles = new List<FileEntry>();

                // With no "value" key the lists are replaced with empty ones by SetSubFolders and
                // SetFiles, not merged.
                if (!response.ContainsKey("value"))
                {
                    SetSubFolders(localFolders);
                    SetFiles(localFiles);

                    return true;
                }

                // The first page of children; later pages replace items inside the loop.
                ArrayList items = OneDriveProvider.ToArrayList((ArrayList)response["value"]);

                do
                {

                    foreach (Dictionary<String, Object> folderOrFile in items)
                    {
                        AddItem(folderOrFile, localFolders, localFiles);
                    }

                    // Paging continues while a response carries either next-link key; the children
                    // form is preferred when both are present.
                    Boolean repeat = response.ContainsKey("children@odata.nextLink") || response.ContainsKey("@odata.nextLink");
                    if (repeat)
                    {
                        String nextUrl;
                        if (response.ContainsKey("children@odata.nextLink"))
                            nextUrl = response["children@odata.nextLink"] as String;
                        else
                            nextUrl = response["@odata.nextLink"] as String;

                        //Fire off another request
                        using (WebClient wc = new WebClient())
                        {
                            wc.Encoding = System.Text.Encoding.UTF8;
                            // The next link is a full URL, so it is fetched directly with the
                            // provider's bearer token rather than through GetDictionary.
                            wc.Headers.Add("Authorization", "Bearer " + ((OneDriveProvider)GetHost()).GetAccessToken());
                            String results = wc.DownloadString(nextUrl);
                            response = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<String, Object>>(results);
                            // Each further page must contain "value". Otherwise the lookup throws,
                            // the catch returns false, and nothing collected is merged.
                            items = OneDriveProvider.ToArrayList((ArrayList)response["value"]);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                while (true);

                //Finally update the lists
                MergeSubFolders(localFolders);
                // Merging happens only after every page has been read, so a failure on any page
                // leaves the earlier lists untouched.
                MergeFiles(localFiles);
            }
            catch (Exception e)
            {
                // Failures are logged at Status level and reported as false instead of being
                // thrown.
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, "Error refreshing OneDrive folder " + Name + " " + e.Message);
                return false;
            }
            return true;
        }

        //---------------------------------------------------------------
        override public Result Rename(String newName)
        //---------------------------------------------------------------
        {
            // A folder with no parent object, such as a drive root, is not renamed and false is
            // returned.
            if (parentFolder2 == null)
            {
                return false;
            }

            try
            {
                // The name is wrapped in quotes to form the JSON body, so "Docs" gives {"name":
                // "Docs"}.
                newName = "\"" + newName + "\"";
                String url = "{\"name\": " + newName + "}";
                // The PATCH response describes the updated item and is fed back through Populate
                // to refresh the local state.
                Dictionary<String, Object> response = ((OneDriveProvider)GetHost()).PostDictionary(GetItemPath(), url, "PATCH");
                Populate(response);
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        //---------------------------------------------------------------
        override public Result MoveTo(Folder movTo)
        //---------------------------------------------------------------
        {
            if (parentFolder2 == null)
            {
                return false;
            }

            // Moving into the current parent is refused with false before any request is made.
            if (movTo == GetParentFolder())
            {
                return false;
            }

            try
            {
                // For a target Id "T" the body is {"parentReference" : {"id": "T"}}.
                String url = "{\"parentReference\" : {\"id\": \"" + movTo.Id + "\"}}";
                Dictionary<String, Object> response = ((OneDriveProvider)GetHost()).PostDictionary(GetItemPath(), url, "PATCH");
                Populate(response);

                // After a successful move the local tree follows: removed from the old parent's
                // list, then added to the target's list. A list that is still null is left alone.
                if (parentFolder2 != null && parentFolder2.GetSubFolders() != null)
                    parentFolder2.GetSubFolders().Remove(this);

                parentFolder2 = movTo;
                if (movTo.GetSubFolders() != null)
                    movTo.GetSubFolders().Add(this);

                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        //---------------------------------------------------------------
        override public Result CreateFolder(String newName)
        //---------------------------------------------------------------
        {
            // An existing subfolder with that name counts as success and no request is made.
            if (FindSubFolder(newName) != null)
            {
                return true;
            }

            try
            {
                String query = "{\"name\": \"" + newName + "\",\"folder\": {}}";
                // POSTs a new folder under this item; AddItem sorts the returned item into this
                // folder's current lists.
                Dictionary<String, Object> response = ((OneDriveProvider)GetHost()).PostDictionary(GetItemPath() + "/children", query, "POST");
                AddItem(response);
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        //---------------------------------------------------------------
        override public Result Delete()
        //---------------------------------------------------------------
        {
            if (parentFolder2 == null)
            {
                return false;
            }

            try
            {
                ((OneDriveProvider)GetHost()).PostRequest(GetItemPath(), "", "DELETE");
                // The local list is changed only after the DELETE call returns without throwing.
                if (parentFolder2 != null && parentFolder2.GetSubFolders() != null)
                    parentFolder2.GetSubFolders().Remove(this);
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        //---------------------------------------------------------------
        override public Result CopyTo(Folder copyTo)
        //---------------------------------------------------------------
        {
            if (parentFolder2 == null)
            {
                return false;
            }

            if (copyTo == GetParentFolder())
            {
                return false;
            }
            try
            {
                // Loads the children first when either list is still null.
                if (GetFiles() == null || GetSubFolders() == null)
                {
                    IsLoaded();
                }
                String query = "{\"parentReference\" : {\"id\": \"" + copyTo.Id + "\"}}";
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    wc.Headers.Add("Authorization", "Bearer " + ((OneDriveProvider)GetHost()).GetAccessToken());
                    wc.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
                    // The copy runs on the service side. Its progress is read from the monitor URL
                    // in the response's Location header.
                    wc.UploadString(((OneDriveProvider)GetHost()).apiBaseUrl + GetItemPath() + "/" + ((OneDriveProvider)GetHost()).GetDrivePrefix() + "copy", "POST", query);
                    string loc = wc.ResponseHeaders["Location"];
                    try
                    {
                        // Wait for it to complete
                        int maxN = 20 * 60;
                        // Polls every 2 seconds, at most 20*60 = 1200 times, about 40 minutes. A
                        // "failed" status returns a failure, and an exception while polling is
                        // swallowed, after which the copy is treated as done.
                        using (System.Net.WebClient wc2 = new System.Net.WebClient())
                        {
                            // Poll.
                            string results;
                            do
                            {
                                System.Threading.Thread.Sleep(2000);
                                results = wc2.DownloadString(loc);
                                if (results.Contains("status\":\"failed"))
                                    return new FailureResult("Copy failed");
                                maxN--;
                            } while (!results.Contains("status\":\"completed") && maxN > 0);
                            // A short extra wait before the target is reloaded.
                            System.Threading.Thread.Sleep(1500);// Wait a bit more. 
                        }
                    }
                    catch
                    {
                    }
                }
                // Reloads the target so the new copy appears among its children.
                copyTo.IsLoaded();
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        //---------------------------------------------------------------
        override public FileTransferBase AddFile(Stream stream, string item, long streamSize, DateTime ctime, DateTime mtime, string full_path_name)
        //---------------------------------------------------------------
        {
            // The lock keeps concurrent uploads into this folder from loading the file list more
            // than once at the same time.
            lock (this)
            {
                if (GetFiles() == null)
                {
                    IsLoaded();
                }
            }
            Boolean largeFileUpload = false;
            // 4194304 bytes is 4 MiB. A 5,000,000-byte stream uses the resumable upload, while
            // exactly 4194304 bytes still uses the single-request upload.
            if (streamSize > 4194304L)
                largeFileUpload = true;
            if (!largeFileUpload)
            {
                return new OneDriveUploadFile(this, stream, item, streamSize, ctime, mtime);
            }
            else
            {
                return new ResumableUploadStream(this, stream, item, streamSize, ctime, mtime, full_path_name);
            }
        }


        //---------------------------------------------------------------
        override public void Save()
        //---------------------------------------------------------------
        {
            try
            {
                // Opens the web link with the system's default handler; any failure is ignored.
                System.Diagnostics.Process.Start(WebUrl());
            }
            catch
            {

            }
        }

        //---------------------------------------------------------------
        override public String GetDisplayName()
        //---------------------------------------------------------------
        {
            try
            {
                String query = "{\"type\": \"view\"}";
                // Asks the service for a view link to this item and returns the link's webUrl. Any
                // failure, including a missing key, gives an empty string.
                Dictionary<String, Object> response = ((OneDriveProvider)GetHost()).PostDictionary(GetItemPath() + "/" + ((OneDriveProvider)GetHost()).GetDrivePrefix() + "createLink", query, "POST");
                return ((response["link"] as Dictionary<String, Object>)["webUrl"]) as String;
            }
            catch
            {
                return "";
            }
        }

        //---------------------------------------------------------------
        override public List<ModuleBase> GetTags()
        //---------------------------------------------------------------
        {
            List<ModuleBase> items = new List<ModuleBase>();

            // Returns one module, a collaborators section titled with the localized "SHARE" string
            // and bound to this folder.
            CollaboratorsSection avHandler = new CollaboratorsSection(Configuration2.Localizer.GetInstance()["SHARE"], new CollaboratorsPanel(this));
            items.Add(avHandler);

            return items;
        }
        #endregion Directory Methods
    }
}
