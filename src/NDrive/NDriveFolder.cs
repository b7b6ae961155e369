/*
 * Models one folder of a remote drive reached through an NDriveSession. It turns JSON property
 * dictionaries into an Id path, a Name, a parent-path prefix kept through SetName, dates and a
 * share link. IsLoaded fetches the folder's own properties and then pages through its listing in
 * batches of 500. AddEntry sorts each listed entry into subfolders or NaverResource files, and
 * both lists are merged only after the last page. Create, rename, move, copy and delete each post
 * a form to the session and accept only a JSON "message" of "success"; after a rename or move,
 * UpdatePathRecursive rebuilds Ids down the cached tree from each parent's Id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Web;
using System.IO;

using Folders;
using NaverResources;
using FileSystem;
using Results2;
using System.Web.Script.Serialization;
using Logging;
using Errors;
using Http;

namespace NDrive
{
    class NDriveFolder : Folder
    {
        /// <summary>
        /// Extra label set only by the first constructor; PopulateProperties appends it in brackets
        /// to Name when the folder has no parent-path prefix.
        /// </summary>
        private string longPath;
        /// <summary>
        /// Share link taken from the "shorturl" property, or from the href returned when a share
        /// link is created; reset to null when a property load lacks "shorturl".
        /// </summary>
        private string shareUrl;

        /// <summary>
        /// Builds a folder from its path alone, without contacting the server; properties come
        /// later when LoadProperties runs inside IsLoaded, which is also when longPath takes
        /// effect.
        /// </summary>
        public NDriveFolder(string path, string longpath, NDriveSession session)
        {
            parentFolder2 = null;
            SetHost(session);

            Id = path;
            longPath = longpath;
        }

        public NDriveFolder(string path, NDriveSession session)
        {
            parentFolder2 = null;
            SetHost(session);

            Id = path;
        }

        /// <summary>
        /// Used for listed child entries; the host is copied from the parent, so the parent must be
        /// an NDriveFolder or the cast yields null and GetHost fails.
        /// </summary>
        public NDriveFolder(Dictionary<string, object> properties, Folder parent)
        {
            parentFolder2 = parent;
            SetHost((parent as NDriveFolder).GetHost());
            PopulateProperties(properties);
        }

        /// <summary>
        /// Used for entries with no parent folder object; PopulateProperties runs right away, so
        /// any pinned-folder lookup uses this session.
        /// </summary>
        public NDriveFolder(Dictionary<string, object> properties, NDriveSession session)
        {
            parentFolder2 = null;
            SetHost(session);
            PopulateProperties(properties);
        }

        public override string GetDisplayPath()
        {
            // A folder with a stored prefix but no parent object builds and caches a parent from
            // that prefix, so the display path can still be walked upward.
            if (parentFolder2 == null && GetName() != null)
            {
                parentFolder2 = new NDriveFolder(GetName(), (NDriveSession)GetHost());
            }

            // Recursion ends at a folder with neither a parent nor a prefix, which returns just
            // its Name; for example "b" under "a" gives "a/b".
            if (parentFolder2 != null) { return parentFolder2.GetDisplayPath() + "/" + Name; }
            else { return Name; }
        }

        // No page of the folder to open in a browser (the provider doesn't offer OpenInBrowser).
        public override void Save()
        {
        }
        

        // if the "folder" or "file" does not exist, 
        // we can figure out the properties be looking at the Id
        private void LoadProperties()
        {
            // Any failure, whether the request, the JSON or a missing "resultvalue", falls through
            // to deriving Name from Id alone.
            try
            {
                var postdata = "dummy=56184&orgresource=" + HttpUtility.UrlEncode(Id);
                var res1 = (GetHost() as NDriveSession).PostRequest(@"GetProperty.ndrive", postdata);

                var jsondict = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(res1);

                jsondict = jsondict[@"resultvalue"] as Dictionary<string, object>;
                PopulateProperties(jsondict);

            }
            catch
            {
                // guess at the properties
                // remove trailing '/' because LastIndexOf give the position of the trailing '/' instaed of the second to the last '/'
                var temp = Id;
                // Example: Id "/a/b/" becomes "/a/b", the last '/' is at index 2, and Name becomes
                // "b".
                temp = temp.Remove(temp.Length - 1);
                Name = temp.Substring(temp.LastIndexOf(@"/") + 1);

            }
        }

        /// <summary>
        /// Splits "href" into the parent prefix (stored with SetName) and Name, then fills in
        /// dates, the share link and, for prefix-less folders, a display label.
        /// </summary>
        private void PopulateProperties(Dictionary<string, object> d)
        {
            Id = (string)d[@"href"];

            DateTime dt;

            // The root href "/" gets a fixed Name and a null prefix, so it counts as having no
            // parent path.
            if (Id == @"/")
            {
                Name = @"Naver";
                SetName(null);
            }
            else
            {
                // remove the trailing '/'
                var href = (string)d[@"href"];
                // Example: href "/a/b/" is trimmed to "/a/b", so SetName gets "/a/" and Name gets
                // "b".
                href = href.Remove(href.Length - 1);
                SetName(href.Substring(0, href.LastIndexOf(@"/") + 1));
                Name = href.Substring(href.LastIndexOf(@"/") + 1);
            }


            if (d.ContainsKey(@"getlastmodified"))
            {
                // time comes in 2014-07-23T06:52:45.000Z which is not the same as our server display
                DateTime.TryParse((string)d[@"getlastmodified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out dt);
                // If parsing fails, dt holds DateTime's default value and that value is still
                // stored; RoundtripKind keeps a trailing "Z" as UTC.
                SetModifiedAt(dt);
            }
            if (d.ContainsKey(@"creationdate"))
            {
                // time comes in 2014-07-23T06:52:45.000Z which is not the same as our server display
                DateTime.TryParse((string)d[@"creationdate"], null, System.Globalization.DateTimeStyles.RoundtripKind, out dt);
                SetCreatedAt(dt);
            }

            if (d.ContainsKey(@"shorturl")) { shareUrl = d[@"shorturl"] as string; }
            else { shareUrl = null; }

            // Only prefix-less folders, meaning the root or folders built without a parent path,
            // get a bracketed label or a pinned folder's name.
            if ((GetName() == null) || (GetName().Length == 0))
            {
                if (longPath != null)
                {
                    Name = Name + @" [" + longPath + @"]";
                }
                else // check if we are pinned
                {
                    var pinned = (GetHost() as NDriveSession).FindPinnedFolder(Id);
                    if (pinned != null)
                    {
                        Name = pinned.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Passing null for either list appends straight into this folder's current subfolder or
        /// file list instead of a staging list.
        /// </summary>
        private void AddEntry(Dictionary<string, object> folderOrFile, List<Folder> folders = null, List<FileEntry> files = null)
        {

            if (folders == null) { folders = GetSubFolders(); }
            if (files == null) { files = GetFiles(); }

            // Only the resource type "collection" becomes a subfolder; every other type becomes a
            // NaverResource file.
            if ((string)folderOrFile[@"resourcetype"] == @"collection")
            {
                var folder = new NDriveFolder(folderOrFile, this);

                folders.Add(folder);
            }
            else
            {
                var file = new NaverResource(folderOrFile, this);

                files.Add(file);
            }
        }

        public override bool IsLoaded()
        {
            try
            {
                var res1 = @"";

                // Refreshes this folder's own Name, dates and share link before listing, so a
                // renamed or pinned folder shows current values.
                LoadProperties();

                List<Folder> folders = new List<Folder>();
                List<FileEntry> files = new List<FileEntry>();

                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };

                //  get list return a maximum of 500 folders and files together, we have to keep calling until return is empty
                var pos = 0;

                // Pages are requested at startnum 0, 500, 1000 and so on; 1200 entries take three
                // requests (500, 500, 200), and exactly 1000 takes a fourth request that returns
                // fewer than 500 entries.
                do
                {
                    var postdata1 = @"dummy=56184&dept=0&sort=name&order=asc&startnum=" + pos.ToString() + @"&paginrow=" + 500.ToString() + @"&type=3&orgresource=" + System.Web.HttpUtility.UrlEncode(Id);

                    res1 = (GetHost() as NDriveSession).PostRequest(@"GetList.ndrive", postdata1);
                    var temp = serializer.Deserialize<Dictionary<string, object>>(res1);

                    // A missing or null "resultvalue" ends paging without raising an error, so
                    // entries gathered from earlier pages are still merged.
                    if (!temp.ContainsKey(@"resultvalue")) { break; }
                    if (temp[@"resultvalue"] == null) { break; }

                    int count = 0;

                    foreach (var folderOrFile in NDriveSession.ToDictionaries(temp[@"resultvalue"] as ArrayList))
                    { 
                        AddEntry(folderOrFile as Dictionary<string, object>, folders, files);
                        count++;
                    }

                    pos += 500;
                    if (count < 500) { break; }
                }
                while (true);

                // Merging happens only after every page succeeds; an exception on any page skips
                // both merges and leaves the cached lists as they were.
                MergeSubFolders(folders);
                MergeFiles(files);

                return true;
            }
            catch (Exception err)
            {
                // Failures are logged and reported as false rather than thrown to the caller.
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, @"Error refreshing Naver folder " + err.Message + " folder:" + Name);
                return false;
            }

        }

        // used by rename folders to update the Id
        internal void UpdatePathRecursive()
        {
            // The parent's Id must be current before this runs; example: parent Id "/x/" and Name
            // "c" give prefix "/x/" and Id "/x/c/".
            SetName(GetParentFolder().Id);
            Id = GetParentFolder().Id + Name + @"/";

            // Children are updated after this folder's Id changes because their own paths are
            // rebuilt from it; lists that were never loaded are skipped.
            if (GetFiles() != null)
            {
                foreach (var file in GetFiles())
                {
                    (file as NaverResource).RefreshPath();
                }
            }
            if (GetSubFolders() != null)
            {
                foreach (var folder in GetSubFolders())
                {
                    (folder as NDriveFolder).UpdatePathRecursive();
                }
            }

            return;
        }

        public override Result CreateFolder(string path)
        {
            try
            {
                // posdata: dummy=40841&dstresource=%2Fmaster_user_cd%2Ftest1%2Ftest4%2FNaver%2Ftest6%2F
                var postdata = @"dummy=40841&dstresource=" + HttpUtility.UrlEncode(Id + path);
                // Id is expected to end in '/': Id "/a/" and path "new" post dstresource "/a/new".
                var res1 = (GetHost() as NDriveSession).PostRequest(@"MakeDirectory.ndrive", postdata);
                var result = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(res1);

                var status = ((result[@"message"] as string) == @"success") ? true : false;

                // On success the listing is reloaded so the new subfolder appears in the cached
                // children.
                if (status) { IsLoaded(); }

                return status;
            }
            catch (Exception err)
            {
                return new FailureResult(err.Message);
            }
        }

        public override Transfers2.FileTransferBase AddFile(Stream localFile, string remoteFileName, long length, DateTime lastWriteTime, DateTime serverModified, string hash = @"")
        {
            return new UploadOperation(this, localFile, remoteFileName, length, lastWriteTime, serverModified);
        }


        /*
         * Renames the remote folder within its current parent folder
         */
        public override Result Rename(string path)
        {
            try
            {
                // The target stays within the same parent: prefix "/a/" and path "x" give "/a/x/".
                var olddstresource = GetName() + path + @"/";
                        
//dummy=40812&overwrite=T&bShareFireCopy=true&orgresource=%2Fmaster_user_cd%2Ftest4%2F8-26-2014%2FPear.png&dstresource=%2Fmaster_user_cd%2Ftest4%2F8-26-2014-2%2FPear.png
                var postdata = @"dummy=38404"
                    + @"&overwrite=T&bShareFireCopy=true"
                    + @"&orgresource=" + HttpUtility.UrlEncode(Id)
                    + @"&dstresource=" + HttpUtility.UrlEncode(olddstresource);


                var res1 = (GetHost() as NDriveSession).PostRequest(@"DoMove.ndrive", postdata);
                var result = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(res1);

                var status = ((result[@"message"] as string) == @"success");

                if (status)
                {
                    // Name must be set before UpdatePathRecursive, which rebuilds Id as the parent
                    // Id plus Name plus "/".
                    Name = path;
                    UpdatePathRecursive();
                    return status;
                }

                // A non-success reply returns the server's message as the failure text.
                return new FailureResult(result[@"message"] as string);
            }
            catch (Exception err)
            {
                return new FailureResult(err.Message);
            }
        }

        public override Result Delete()
        {
            try
            {
                // The leading character of Id is dropped for the delete call, so "/a/b/" is sent
                // as "a/b/".
                var res1 = (GetHost() as NDriveSession).DeleteResource(Id.Substring(1));

                var result = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(res1);

                var status = ((result[@"message"] as string) == @"success");

                if (status)
                {

                    if (parentFolder2 != null && (parentFolder2).GetSubFolders() != null)
                    {
                        // Only the cached parent list is edited; no reload is made after deleting.
                        parentFolder2.GetSubFolders().Remove(this);
                    }

                    return status;
                }

                return new FailureResult(result[@"message"] as string);
            }
            catch (Exception err)
            {
                return new FailureResult(err.Message);
            }
        }


        public override Result MoveTo(Folder newparent)
        {
            // A folder with no parent object cannot be moved.
            if (parentFolder2 == null) { return false; } // if my folder is out-of-bounds, we can't do this
            if (newparent == GetParentFolder()) { return false; } // already in that folder

            try
            {
                // Example: new parent Id "/y/" and Name "b" give the destination "/y/b/".
                var newfolder = newparent.Id + Name + @"/";


                //dummy=38404&overwrite=T&bShareFireCopy=true&orgresource=%2Fmaster_user_cd%2Ftest4%2F8-26-2014%2FPear.png&dstresource=%2Fmaster_user_cd%2Ftest4%2F8-26-2014-2%2FPear.png
                var postdata = @"dummy=38404"
                    + @"&overwrite=T&bShareFireCopy=true"
                    + @"&orgresource=" + HttpUtility.UrlEncode(Id)
                    + @"&dstresource=" + HttpUtility.UrlEncode(newfolder);

                var res1 = (GetHost() as NDriveSession).PostRequest(@"DoMove.ndrive", postdata);
                var result = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(res1);

                var status = ((result[@"message"] as string) == @"success");

                if (status)
                {
                    // The cached lists are updated in order: remove from the old parent, adopt the
                    // new parent and prefix, then add to its list if that list is loaded.
                    Id = newfolder;

                    if (parentFolder2 != null && (parentFolder2).GetSubFolders() != null)
                    {
                        parentFolder2.GetSubFolders().Remove(this);
                    }

                    parentFolder2 = newparent;
                    SetName(newparent.Id);

                    if (newparent.GetSubFolders() != null)
                    {
                        (newparent).GetSubFolders().Add(this);
                    }

                    // Runs after parentFolder2 is replaced, so this folder's Id and every cached
                    // child path are rebuilt under the new location.
                    UpdatePathRecursive();


                    return status;
                }

                return new FailureResult(result[@"message"] as string);
            }
            catch (Exception err)
            {
                return new FailureResult(err.Message);
            }
        }


   

        /// <summary>
        /// Despite its name, this creates a share link for the folder and returns its URL, or "" on
        /// cancel, on an unknown error reply or on any exception.
        /// </summary>
        public override string GetDisplayName()
        {
            try
            {
                var password = @""; // share links require a "password", which maybe blank
                // Cancelling the password prompt returns "" without contacting the server.
                if (!UserInterface.Dialogs2.InputBox(@"Enter a password for the shared link", JsonEncoder.GetAppName(), ref password, true))
                {
                    return @"";
                }

                var postdata = @"_callback=window.__jindo_callback._347&passwd=" + System.Web.HttpUtility.UrlEncode(password)
                    + @"&path=" + HttpUtility.UrlEncode(Id);

                var res1 = (GetHost() as NDriveSession).PostRequest(@"api/share/shareUrl.nhn", postdata, true, true, true);

                var result = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(res1);

                if ((result[@"message"] as string) != @"success")
                {
                    // If a link already exists, the folder properties are reloaded so shareUrl is
                    // read from "shorturl"; it is null when that key is absent.
                    if ((result[@"message"] as string) == @"Already Exist File Link")
                    {
                        LoadProperties(); // get the properties of the folder
                        return shareUrl;
                    }

                    return @"";
                }

                result = result[@"resultvalue"] as Dictionary<string, object>;
                // The returned href is cached in shareUrl as well as returned.
                shareUrl = result[@"href"] as string;

                return shareUrl;
            }
            catch (Exception) { return @""; }
        }



        public override Result CopyTo(Folder item)
        {
            // Same guards as MoveTo: a folder with no parent object, or a copy into its current
            // parent, returns false without a request.
            if (parentFolder2 == null) { return false; } // if my folder is out-of-bounds, we can't do this
            if (item == GetParentFolder()) { return false; } // can't copy into the folder it is already in

            try
            {
                var newfolder = item.Id + Name + @"/"; // item.Id ends with a '/'

                //dummy=38404&overwrite=T&bShareFireCopy=true&orgresource=%2Fmaster_user_cd%2Ftest4%2F8-26-2014%2FPear.png&dstresource=%2Fmaster_user_cd%2Ftest4%2F8-26-2014-2%2FPear.png
                var postdata = @"dummy=38404"
                    + @"&overwrite=T&bShareFireCopy=true"
                    + @"&orgresource=" + HttpUtility.UrlEncode(Id)
                    + @"&dstresource=" + HttpUtility.UrlEncode(newfolder);

                var res1 = (GetHost() as NDriveSession).PostRequest(@"DoCopy.ndrive", postdata);
                var result = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(res1);

                var status = ((result[@"message"] as string) == @"success");

                if (status)
                {
                    // The target is reloaded only if its subfolder list is already loaded, so the
                    // copy appears in the cache; an unloaded target picks it up on its first load.
                    if ((item).GetSubFolders() != null)
                    {
                        item.IsLoaded();
                    }
                    return status;
                }

                return new FailureResult(result[@"message"] as string);
            }
            catch (Exception err)
            {
                return new FailureResult(err.Message);
            }
        }
    }
}
