/*
 * Represents a remote directory as a Folder, reading and changing it through the /2.1/dir REST
 * endpoints with a bearer token taken from the host provider. Constructor input and every server
 * response go through initialize, which fills the name, id, timestamps, size and stored parent id.
 * IsLoaded pages through the directory's members, and createFolderOrFile turns each "dir" entry
 * into a child HiDriveFolder and each "file" entry into a HiDriveItem. Rename, MoveTo, CopyTo,
 * CreateFolder and Delete post to the server first and then patch the local tree, with
 * RefreshPaths re-syncing stored parent ids down the subtree. GetDisplayName returns a share URI,
 * reusing a long-lived valid share or creating one.
 */
using FileSystem;
using Folders;
using Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace HiDriveProvider
{
    class HiDriveFolder : Folder
    {
        /// <summary>
        /// Set only by the first constructor; initialize appends it in brackets to the name of a
        /// folder that has no parent id.
        /// </summary>
        string _driveName;
        /// <summary>
        /// The dictionary most recently passed to initialize.
        /// </summary>
        Dictionary<string, object> properties;

        #region Constructors

        /// <summary>
        /// Loads nothing here; the drive name only takes effect once a later IsLoaded call runs
        /// initialize.
        /// </summary>
        public HiDriveFolder(string id, string driveName, HiDrivePlugin.HiDriveProvider2 host)
        {
            parentFolder2 = null;
            SetHost(host);

            this.Id = id;
            _driveName = driveName;
        }

        /// <summary>
        /// Loads at once through IsLoaded, whose result is discarded, so a failed load is only
        /// logged and leaves the folder with just its id.
        /// </summary>
        public HiDriveFolder(string id, HiDrivePlugin.HiDriveProvider2 host)
        {
            parentFolder2 = null;
            SetHost(host);

            this.Id = id;
            IsLoaded();
        }

        /// <summary>
        /// The parent must be a HiDriveFolder, because its host is read through a cast that throws
        /// InvalidCastException for any other Folder.
        /// </summary>
        public HiDriveFolder(Dictionary<string, object> properties, Folder parent)
        {
            parentFolder2 = parent;
            SetHost(((HiDriveFolder)parent).GetHost());

            initialize(properties);
        }

        public HiDriveFolder(Dictionary<string, object> properties, HiDrivePlugin.HiDriveProvider2 host)
        {
            parentFolder2 = null;
            SetHost(host);

            initialize(properties);
        }

        #endregion

        /// <summary>
        /// Builds the path recursively from the root down, using the parent id stored by initialize
        /// through SetName to create a missing parent on demand.
        /// </summary>
        public override string GetDisplayPath()
        {
            // That constructor calls IsLoaded, so the first call costs one listing request per
            // unresolved ancestor; recursion ends at a folder with no stored parent id.
            if ((parentFolder2 == null) && (GetName() != null))
            {
                parentFolder2 = new HiDriveFolder(GetName(), (HiDrivePlugin.HiDriveProvider2)GetHost());
            }

            if (parentFolder2 != null)
            {
                // For example, folder "b" whose parent "a" has no parent of its own yields "a/b".
                return parentFolder2.GetDisplayPath() + "/" + Name;
            }
            else
            {
                return Name;
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException when "name" or "id" is missing; the optional keys are each
        /// checked first.
        /// </summary>
        void initialize(Dictionary<string, object> d)
        {
            properties = d;
            // Name is reset from the response on each call, so the drive suffix added below is
            // never appended twice.
            Name = HttpUtility.UrlDecode((string)d["name"]);
            Id = (string)d["id"];

            if (d.ContainsKey("parent_id") && d["parent_id"] != null)
            {
                SetName((string)d["parent_id"]);
            }
            else
            {
                SetName(null);
            }

            if (d.ContainsKey("ctime"))
            {
                // ToString followed by long.Parse accepts whichever integer type the serializer
                // produced for the number.
                SetCreatedAt(HiDrivePlugin.HiDriveProvider2.FromUnixTime(long.Parse(d["ctime"].ToString())));
            }

            if (d.ContainsKey("mtime"))
            {
                SetModifiedAt(HiDrivePlugin.HiDriveProvider2.FromUnixTime(long.Parse(d["mtime"].ToString())));
            }

            if (d.ContainsKey("size"))
            {
                Size = long.Parse(d["size"].ToString());
            }

            // A folder without a parent id is treated as a top-level folder and gets a
            // distinguishing name.
            if ((GetName() == null) || (GetName().Length == 0))
            {
                if (_driveName != null)
                {
                    // For example, a root named "home" with drive name "D" becomes "home[D]".
                    Name = Name + "[" + _driveName + "]";
                }
                else
                {
                    // Without a drive name, the name of the folder the host finds under this Id is
                    // copied instead, and it stays unchanged if the host finds none.
                    Folder root = ((HiDrivePlugin.HiDriveProvider2)GetHost()).FindFileById(Id);
                    if (root != null)
                    {
                        Name = root.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Null lists fall back to this folder's current children, so a single created entry is
        /// added straight into the live tree.
        /// </summary>
        private void createFolderOrFile(Dictionary<String, object> folderOrFile,
            List<Folder> folders = null,
            List<FileEntry> files = null)
        {
            if (folders == null)
            {
                folders = GetSubFolders();
            }

            if (files == null)
            {
                files = GetFiles();
            }

            // Entries whose type is neither "dir" nor "file" are ignored; a missing "type" key
            // throws.
            if ((string)folderOrFile["type"] == "dir")
            {
                HiDriveFolder f = new HiDriveFolder(folderOrFile, (Folder)this);
                if (folders != null) folders.Add(f);
            }
            else if ((string)folderOrFile["type"] == "file")
            {
                HiDriveProvider2.HiDriveItem f = new HiDriveProvider2.HiDriveItem(folderOrFile, (Folder)this);
                files.Add(f);
            }
        }

        /// <summary>
        /// Returns true after fetching the directory; the first page also refreshes this folder's
        /// own fields through initialize.
        /// </summary>
        public override bool IsLoaded()
        {
            bool first = true;

            int offset = 0;
            // The page size sent as "limit=offset,count", e.g. "limit=4000,4000" for the second
            // page.
            int limit = 4000;

            string response = "";

            try
            {
                string ead = "&members=dir,file&fields=ctime,mtime,name,parent_id,size,id,members,members.ctime,members.mtime,members.id,members.name,members.parent_id,members.size,members.type";
                // An empty Id addresses the root by path; any other Id addresses the directory by
                // pid.
                if (Id.Length == 0)
                {
                    ead = "?path=/" + ead;
                }
                else
                {
                    ead = "?pid=" + Id + ead;
                }

                List<Folder> amounts = new List<Folder>();
                List<FileEntry> files = new List<FileEntry>();
                // MaxJsonLength is raised because a full page of members can exceed the
                // serializer's default size limit.
                JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };

                int idx = 0;

                do
                {
                    using (WebClient client = new WebClient())
                    {
                        string ead2 = ead + "&limit=" + offset + "," + limit;
                        client.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                        client.Encoding = Encoding.UTF8;
                        response = client.DownloadString("https://api.hidrive.strato.com/2.1/dir" + ead2);
                        Dictionary<string, object> dictionary = serializer.Deserialize<Dictionary<string, object>>(response);

                        if (first)
                        {
                            first = false;
                            initialize(dictionary);
                        }

                        // A response without members replaces the child lists outright, including
                        // anything gathered from earlier pages, and returns immediately.
                        if (!dictionary.ContainsKey("members"))
                        {
                            SetSubFolders(amounts);
                            SetFiles(files);

                            return true;
                        }

                        ArrayList members = HiDrivePlugin.HiDriveProvider2.CastToArrayList((ArrayList)dictionary["members"]);
                        idx = 0;
                        foreach (Dictionary<string, object> item in members)
                        {
                            createFolderOrFile(item, amounts, files);
                            idx++;
                        }

                        // With 9000 members the pages hold 4000, 4000 and 1000; the last count is
                        // below limit, so the loop stops with offset at 9000.
                        offset += idx;
                    }

                }
                while (idx >= limit);

                // Merged rather than replaced, in contrast to the empty-directory path above.
                MergeSubFolders(amounts);
                MergeFiles(files);
            }
            catch (System.Exception ex)
            {
                // Any failure, on any page, discards the collected pages and is only logged at
                // Status level.
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, "Error refreshing HiDrive folder " + Name + ". Error: " + ex.Message);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Requires a parent folder; every file must be a HiDriveItem and every subfolder a
        /// HiDriveFolder, or the casts in the loops throw.
        /// </summary>
        internal void RefreshPaths()
        {
            // Copies the parent's current id into this folder's stored parent id before recursing,
            // so each level sees its parent's updated value.
            SetName(GetParentFolder().Id);

            if (GetFiles() != null)
            {
                foreach (HiDriveProvider2.HiDriveItem file in GetFiles())
                {
                    file.SyncParentId();
                }
                
            }
            if (GetSubFolders() != null)
            {
                foreach (HiDriveFolder subfolder in GetSubFolders())
                {
                    subfolder.RefreshPaths();
                }
            }
        }

        /// <summary>
        /// A folder without a parent, such as a root, cannot be renamed and gets false without a
        /// request being made.
        /// </summary>
        public override Results2.Result Rename(string name)
        {
            if (parentFolder2 == null)
            {
                return false;
            }

            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Encoding = Encoding.UTF8;

                try
                {
                    name = HttpUtility.UrlEncode(name);
                    // The server addresses the folder by pid, and the response describes the
                    // renamed directory, which initialize then applies.
                    string toPost = "pid=" + Id + "&name=" + name;
                    client.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    string response = client.UploadString("https://api.hidrive.strato.com/2.1/dir/rename", "POST", toPost);

                    JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> array = serializer.Deserialize<Dictionary<string, object>>(response);

                    string oldDirID = Id;
                    initialize(array);
                    // Children hold their parent's id, so a changed id must be pushed down the
                    // subtree.
                    if (Id != oldDirID)
                    {
                        RefreshPaths();
                    }

                    return true;
                }
                catch (System.Exception ex)
                {
                    return new Errors.FailureResult(ex.Message);
                }
            }
        }

        public override Results2.Result MoveTo(Folder destinyFolder)
        {
            if (parentFolder2 == null)
            {
                return false;
            }
            // The object cast forces a reference comparison, so moving into the current parent
            // instance is refused without a request.
            if ((object)destinyFolder == (object)GetParentFolder())
            {
                return false;
            }
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Encoding = Encoding.UTF8;

                try
                {
                    // on_exist=autoname lets the server choose another name on conflict, and
                    // initialize then takes that name from the response.
                    string toPost = "on_exist=autoname&src_id=" + Id + "&dst=" + HttpUtility.UrlEncode(Name) + "&dst_id=" + destinyFolder.Id;
                    client.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    string response = client.UploadString("https://api.hidrive.strato.com/2.1/dir/move", "POST", toPost);

                    JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> array = serializer.Deserialize<Dictionary<string, object>>(response);
                    initialize(array);

                    // The local tree is rearranged only after the server call succeeds: detach
                    // from the old parent, attach to the destination, then re-sync ids.
                    if ((parentFolder2 != null) && (parentFolder2.GetSubFolders() != null))
                    {
                        parentFolder2.GetSubFolders().Remove(this);
                    }
                    parentFolder2 = destinyFolder;

                    if (destinyFolder.GetSubFolders() != null)
                    {
                        destinyFolder.GetSubFolders().Add(this);
                    }

                    RefreshPaths();

                    return true;
                }
                catch (System.Exception ex)
                {
                    return new Errors.FailureResult(ex.Message);
                }
            }
        }

        /// <summary>
        /// An existing local subfolder of the same name counts as success without contacting the
        /// server.
        /// </summary>
        public override Results2.Result CreateFolder(string name)
        {
            if (FindSubFolder(name) != null)
            {
                return true;
            }

            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                client.Encoding = Encoding.UTF8;

                try
                {
                    name = HttpUtility.UrlEncode(name);
                    string toPost = "pid=" + Id + "&path=" + name;
                    client.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    string response = client.UploadString("https://api.hidrive.strato.com/2.1/dir", "POST", toPost);

                    JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> array = serializer.Deserialize<Dictionary<string, object>>(response);

                    // The response is added to this folder's live child lists only when its type
                    // is "dir"; a response without a "type" key throws and yields false.
                    createFolderOrFile(array, null, null);

                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public override Results2.Result Delete()
        {
            if (parentFolder2 == null)
            {
                return false;
            }

            using (WebClient client = new WebClient())
            {
                try
                {
                    // recursive=true deletes the directory together with its contents.
                    string toPost = "pid=" + Id + "&recursive=true";
                    client.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.Encoding = Encoding.UTF8;
                    client.UploadString("https://api.hidrive.strato.com/2.1/dir", "DELETE", toPost);

                    // The folder is removed from its parent's list only after the server confirms
                    // the delete; this object itself keeps its parent reference.
                    if ((parentFolder2 != null) && (parentFolder2.GetSubFolders() != null))
                    {
                        parentFolder2.GetSubFolders().Remove(this);
                    }
                    return true;
                }
                catch (System.Exception ex)
                {
                    return new Errors.FailureResult(ex.Message);
                }
            }
        }

        public override Results2.Result CopyTo(Folder destinyFolder)
        {
            try
            {
                // Children must already be loaded, or IsLoaded must succeed; otherwise the method
                // returns false without copying.
                if (((GetFiles() != null) && (GetSubFolders() != null)) || IsLoaded())
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        client.Encoding = Encoding.UTF8;

                        string toPost = "on_exist=autoname&src_id=" + Id + "&dst=" + HttpUtility.UrlEncode(Name) + "&dst_id=" + destinyFolder.Id;
                        client.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                        string response = client.UploadString("https://api.hidrive.strato.com/2.1/dir/copy", "POST", toPost);

                        JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                        Dictionary<string, object> array = serializer.Deserialize<Dictionary<string, object>>(response);

                        // The copy is built from the server's response with the destination as
                        // parent, so the destination must be a HiDriveFolder; its children are not
                        // loaded.
                        HiDriveFolder newDir = new HiDriveFolder(array, destinyFolder);

                        if (destinyFolder.GetSubFolders() != null)
                        {
                            destinyFolder.GetSubFolders().Add(newDir);
                        }

                        return true;
                    }
                }

                return false;
            }
            catch (System.Exception ex)
            {
                return new Errors.FailureResult(ex.Message);
            }
        }

        public override Transfers2.FileTransferBase AddFile(Stream s, string fileRemoteName, long size, DateTime creationTime, DateTime modificationTime, string tempFile = "")
        {
            // Loads children first when needed and returns null if that load fails; the returned
            // upload stream does the transfer.
            if ((GetFiles() == null) && (!IsLoaded()))
            {
                return null;
            }

            return new HiDriveUpload.HiDriveUploadStream(this, s, fileRemoteName, size, creationTime, modificationTime);
        }

        /// <summary>
        /// Empty: each mutating method above already sends its change to the server as it runs.
        /// </summary>
        public override void Save()
        {

        }

        /// <summary>
        /// Returns a public share URI for the folder rather than a plain name, creating a share if
        /// no suitable one exists, and "" on any failure.
        /// </summary>
        public override string GetDisplayName()
        {
            using (WebClient client = new WebClient())
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                try
                {
                    string toPost = "?pid=" + Id + "&fields=rshare";
                    client.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    client.Encoding = Encoding.UTF8;
                    string response = client.DownloadString("https://api.hidrive.strato.com/2.1/dir" + toPost);
                    Dictionary<string, object> array = serializer.Deserialize<Dictionary<string, object>>(response);

                    if (array.ContainsKey("rshare"))
                    {
                        foreach (Dictionary<string, object> d in HiDrivePlugin.HiDriveProvider2.CastToArrayList((ArrayList)array["rshare"]))
                        {
                            // Only a valid directory share with more than 259200 seconds (3 ×
                            // 86400, three days) left is reused.
                            if (d.ContainsKey("status") && ((string)d["status"] == "valid") && d.ContainsKey("share_type") && ((string)d["share_type"] == "sharedir")
                                && d.ContainsKey("ttl") && ((int)d["ttl"] > 259200))
                            {
                                using (WebClient client2 = new WebClient())
                                {
                                    string shareId = (string)d["id"];
                                    client2.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                                    response = client2.DownloadString("https://api.hidrive.strato.com/2.1/share?id=" + shareId);
                                    array = serializer.Deserialize<Dictionary<string, object>>(response);
                                    // A matching share whose details lack "uri" is skipped, and
                                    // the search moves on to the next share.
                                    if (array.ContainsKey("uri"))
                                    {
                                        return array["uri"] as string;
                                    }
                                }
                            }
                        }
                    }

                    using (WebClient client3 = new WebClient())
                    {
                        client3.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                        client3.Encoding = Encoding.UTF8;
                        client3.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        string shareParameter = "pid=" + Id;
                        // The two-argument UploadString sends a POST, which creates a new share
                        // for this pid.
                        response = client3.UploadString("https://api.hidrive.strato.com/2.1/share", shareParameter);
                        array = serializer.Deserialize<Dictionary<string, object>>(response);

                        return array["uri"] as string;
                    }
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
