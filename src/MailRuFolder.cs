/*
 * Represents a Mail.ru cloud folder and talks to the service's v2 web API for it, using the token,
 * email and HTTP Get/Post of the CloudAccount host. IsLoaded fetches a folder listing in pages,
 * feeds each page's body to LoadPropertiesAsFolder for the folder itself and to ParseAndAdd for
 * each child. Rename, CopyTo, CreateFolder, Delete and MoveTo post form data and treat a response
 * containing "status":200 as success. After a change they either reload the affected folder or
 * patch the local tree and recompute paths with UpdateChildPaths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace MailRuCloud
{
    /// <summary>
    /// Represents a folder in a Mail.ru account. 
    /// </summary>
    internal class MailRuFolder : Folders.Folder
    {

        /// <summary>
        /// Account label appended to the root folder's name; only the (path, name, account)
        /// constructor sets it.
        /// </summary>
        private string account_full_name;

        /// <summary>
        /// Keeps the label and path but makes no request, so Name stays unset until IsLoaded is
        /// called.
        /// </summary>
        public MailRuFolder(string path, string name, CloudAccount account)
        {
            parentFolder2 = null;
            SetHost(account);
            this.Id = path; 
            account_full_name = name;
        }

        /// <summary>
        /// Unlike the other constructors this one performs a network request at once, because it
        /// calls IsLoaded.
        /// </summary>
        public MailRuFolder(string path, CloudAccount account)
        {
            parentFolder2 = null;
            SetHost(account);
            this.Id = path;
            IsLoaded();
        }

        /// <summary>
        /// The host is taken from the parent, so the parent must be a MailRuFolder or the cast
        /// throws. The SetName value here is then replaced by LoadPropertiesAsFolder from the
        /// "home" path.
        /// </summary>
        public MailRuFolder(Dictionary<string, object> properties, Folders.Folder parentFolder)
        {
            parentFolder2 = parentFolder;
            SetName(parentFolder.Id);
            SetHost(((MailRuFolder)parentFolder).GetHost());
            LoadPropertiesAsFolder(properties);
        }

        public MailRuFolder(Dictionary<string, object> properties, CloudAccount account)
        {
            parentFolder2 = null;
            SetHost(account);
            LoadPropertiesAsFolder(properties);
        }

        /// <summary>
        /// Builds the path by recursing up through parent folders. If no parent object exists yet
        /// but GetName holds a parent path, it creates one from that path, which loads it from the
        /// server. For example, Id "/Photos/2020" gives a parent at "/Photos", whose own parent is
        /// the root; the path ends with ".../Photos/2020".
        /// </summary>
        public override string GetDisplayPath() {
            if (parentFolder2 == null && GetName() != null) {
                parentFolder2 = new MailRuFolder(GetName(), (CloudAccount)GetHost());
            }
            if (parentFolder2 != null) return ((Folders.Folder)parentFolder2).GetDisplayPath() + "/" + this.Name; else return Name;
        }

        //This method puts all attributes of a folder, which are stored in a dictionary into a Folder object
        private void LoadPropertiesAsFolder(Dictionary<string, object> d)
        {

            // Name comes from "name" and Id from "home". The parent path is cut at the last "/":
            // "/Photos/2020" gives "/Photos", and "/Photos" gives "". The root "/" is stored as Id
            // "", named Cloud.Mail.ru, with a null parent path.
            this.Name = (string)d["name"];

            Id = (string)d["home"];

            if(Id == "/")
            {
                Id = "";
                Name = "Cloud.Mail.ru";
                SetName(null);
            }
            else
            {
                SetName(Id.Substring(0, Id.LastIndexOf("/")));
            }


            // The size arrives as a JSON number, so it is parsed from its string form.
            if (d.ContainsKey("size"))
                Size = long.Parse(d["size"].ToString());

            // An empty or null parent path means a root or top-level item. It gets the account
            // label if one was given, otherwise the name of the account's matching root folder if
            // FindRootFolder finds one.
            if (GetName() == null || GetName().Length==0)
            {
                if (account_full_name != null)
                {
                    this.Name = this.Name + " [" + account_full_name + "]";
                }
                else
                {
                    Folders.Folder account = ((CloudAccount)GetHost()).FindRootFolder(Id);
                    if (account != null)
                        Name = account.Name;
                }
            }

        }

        /// <summary>
        /// When no lists are passed, items are added to the folder's current subfolder and file
        /// lists. A failure on one item is logged and that item is skipped, so the rest of the page
        /// still loads.
        /// </summary>
        private void ParseAndAdd(Dictionary<string, object> folderOrFile, List<Folders.Folder> folders = null, List<FileSystem.FileEntry> files = null)
        {
            if (folders == null) folders = GetSubFolders();
            if (files == null) files = GetFiles();

            try
            {

                // Anything whose type is not "folder" is treated as a file and wrapped in the
                // CloudMailProvider file type.
                if ((string)folderOrFile["type"] == "folder")
                {
                    MailRuFolder f = new MailRuFolder(folderOrFile, (Folders.Folder)this);
                    folders.Add(f);

                }
                else
                {
                    CloudMailProvider.MailRuFolder xf = new CloudMailProvider.MailRuFolder(folderOrFile, this);
                    files.Add(xf);
                }
            }
            catch (Exception e)
            {
                Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Normal, "Error reading a mail.ru file: " + e.Message);
            }
        }

        /// <summary>
        /// Called when the account requires a refresh of this folder.
        /// </summary>
        /// <returns>True if successfull</returns>
        public override bool IsLoaded() {
            // Requests pages of up to 4000 items, moving the offset by 4000 each time. It stops
            // once a page returns fewer than 4000 items: 9000 items take pages of 4000, 4000 and
            // 1000. Exactly 8000 take a third, empty page.
            string data = "";
            try
            {
                // The root is stored with an empty Id but the API expects "/".
                string url = String.Format("{0}/api/v2/folder?token={1}&home={2}", "https://cloud.mail.ru", ((CloudAccount)GetHost()).Token, HttpUtility.UrlEncode(Id.Length == 0 ? "/" : Id));

                var folders = new List<Folders.Folder>();
                var files = new List<FileSystem.FileEntry>();

                JavaScriptSerializer x = new JavaScriptSerializer();
                x.MaxJsonLength = Int32.MaxValue;

                int iCurrFolderCount = 0, iCurrOffset = 0;

                do
                {
                    data = ((CloudAccount)GetHost()).Get(url + "&limit=" + 4000.ToString() + "&offset=" + iCurrOffset.ToString());
                    Dictionary<string, object> d = x.Deserialize<Dictionary<string, object>>(data)["body"] as Dictionary<string, object>;

                    // Each page body also carries the folder's own properties, so Name, Id and
                    // Size are refreshed on every page.
                    LoadPropertiesAsFolder(d);

                    // A body without "list" ends the load. The lists gathered so far replace the
                    // current contents instead of being merged.
                    if (!d.ContainsKey("list"))
                    {
                        SetSubFolders(folders);
                        SetFiles(files);
                        return true;
                    }

                    iCurrFolderCount = 0;

                    // The counter includes items that ParseAndAdd failed on, so a page with a bad
                    // entry still counts as full.
                    foreach (Dictionary<string, object> folderOrFile in CloudAccount.EnumerateItems((System.Collections.ArrayList)d["list"]))
                    {
                        ParseAndAdd(folderOrFile, folders, files);
                        iCurrFolderCount++;
                    }

                    iCurrOffset += 4000;
                }
                while (iCurrFolderCount >= 4000);

                // Merging happens only after all pages are read, so the folder never holds a
                // partly merged listing.
                MergeSubFolders(folders);
                MergeFiles(files);
            }
            catch (Exception e)
            {
                // The full message goes to the error log; the status log gets only the folder
                // name.
                Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Error, "Error refreshing Mail.ru folder " + (Name != null ? Name : "") + " " + e.Message.ToString());
                Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Status, "Error refreshing Mail.ru folder " + (Name != null ? Name : ""));
                return false;
            }
            return true;
        } 



        /// <summary>
        /// Recomputes this folder's Id from its parent's Id and current Name, then walks down the
        /// tree. The folder's own Id is set before its files and subfolders are visited, so each
        /// child builds its path from the new value. This needs GetParentFolder to return a
        /// non-null parent.
        /// </summary>
        internal void UpdateChildPaths()
        {
            SetName(GetParentFolder().Id);
            Id = GetParentFolder().Id + "/" + Name;

            if(GetFiles()!=null)
            foreach (FileSystem.FileEntry f in GetFiles())
            {
                ((CloudMailProvider.MailRuFolder)f).UpdatePath();
            }

            if(GetSubFolders()!=null)
            foreach (Folders.Folder sf in GetSubFolders())
            {
                ((MailRuFolder)sf).UpdateChildPaths();
            }
        }

        /// <summary>
        /// conflict=rename is sent, but on success the local Name is set to the requested name and
        /// the subtree's Ids are rebuilt without reloading from the server.
        /// </summary>
        public override Results2.Result Rename(string fname)
        {

            try
            {

                // create data for the parameter
                string data = string.Format(
                    "home={0}&api={1}&token={2}&email={3}&x-email={3}&conflict=rename&name={4}",
                    HttpUtility.UrlEncode(Id),
                    2,
                    ((CloudAccount)GetHost()).Token,
                    ((CloudAccount)GetHost()).GetEmail(),
                    HttpUtility.UrlEncode(fname));

                // get URL string
                string url = string.Format("{0}/api/v2/file/rename", "https://cloud.mail.ru"); 

                // get response
                string pageData = "";

                if (((CloudAccount)GetHost()).Post(url, data, pageData).Contains("\"status\":200"))
                {
                    Name = fname;
                    UpdateChildPaths();
                    return true;
                }
                return false;

            }
            catch (Exception e)
            {
                // Exceptions are returned as a FailureResult with the message; a non-200 response
                // gives plain false.
                return new Errors.FailureResult(e.Message);
            }

        }



        /// <summary>
        /// Copies into dest, sending "/" when dest is the root, then reloads dest so the copy shows
        /// in its listing; this folder is unchanged.
        /// </summary>
        public override Results2.Result CopyTo(Folders.Folder dest)
        {
            try
            {
                // create data for the parameter
            string data = string.Format(
                   "home={0}&api={1}&token={2}&email={3}&x-email={3}&conflict=rename&folder={4}",
                   HttpUtility.UrlEncode(Id),
                   2,
                   ((CloudAccount)GetHost()).Token,
                   ((CloudAccount)GetHost()).GetEmail(),
                   HttpUtility.UrlEncode(dest.Id.Length==0 ? "/" : dest.Id)
                );

            // get URL string
            string url = string.Format("{0}/api/v2/file/{1}", "https://cloud.mail.ru", "copy"); 

            // get response
            string pageData = "";
            
            if(((CloudAccount)GetHost()).Post(url, data, pageData).Contains("\"status\":200")) 
                {
                    dest.IsLoaded();
                    return true;

                }
            return false;

            }
            catch (Exception e)
            {
                return new Errors.FailureResult(e.Message);
            }
        }

        public override Results2.Result CreateFolder(String name)
        {
            // An existing subfolder with this name counts as success and no request is sent.
            if (FindSubFolder(name) != null) return true;
            try
            {

                // For the root (Id "") this gives "/name". conflict=strict is sent with this
                // request.
                String path = HttpUtility.UrlEncode(Id + "/" + name);
                // create data for the parameter
                string data = string.Format("home={0}&conflict=strict&api={1}&token={2}",path ,2,  ((CloudAccount)GetHost()).Token) ;
                 string url = string.Format("{0}/api/v2/{1}/add", "https://cloud.mail.ru", "folder"); 
                // get response
                string pageData = "";

                if (((CloudAccount)GetHost()).Post(url, data, pageData).Contains("\"status\":200"))
                {
                    // The folder reloads itself so the new subfolder appears in its list.
                    IsLoaded();
                    return true;
                }
                return false;

            }
            catch
            {
                // Any exception is reported only as false, with no message.
                return false;
            }
        }


        public override Transfers2.FileTransferBase AddFile(Stream filestream, string name, long size, DateTime createdTime, DateTime modifiedTime, string msg = "") 
        {
          // Returns a transfer object for the upload; this method sends no request itself.
          return new MailRuUpload(this, filestream, name, size, createdTime, modifiedTime); 
        }

        public override Results2.Result Delete()
        {
            try
            {
                // create data for the parameter
                string data = string.Format(
                    "home={0}&api={1}&token={2}&email={3}&x-email={3}",
                    HttpUtility.UrlEncode(Id),
                    2,
                    ((CloudAccount)GetHost()).Token,
                    ((CloudAccount)GetHost()).GetEmail()
                );



                // get URL string
                string url = string.Format("{0}/api/v2/file/remove", "https://cloud.mail.ru");

                // get response
                string pageData = "";
                    

                if (((CloudAccount)GetHost()).Post(url, data, pageData).Contains("\"status\":200"))
                {

                    // After removal the parent is reloaded so this folder drops out of its
                    // listing.
                    if (GetParentFolder() != null) GetParentFolder().IsLoaded();
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                return new Errors.FailureResult(e.Message);
            }
        }


        /// <summary>
        /// Sends the folder to the publish endpoint and returns the public link built from the
        /// response "body". Any failure, including a response without "body", returns an empty
        /// string.
        /// </summary>
        public override string GetDisplayName()
        {
            try
            {

                // create data for the parameter
                string data = string.Format(
                    "{5}={0}&api={1}&token={2}&email={3}&x-email={4}",
                    HttpUtility.UrlEncode(Id),
                    2,
                    ((CloudAccount)GetHost()).Token,
                    ((CloudAccount)GetHost()).GetEmail(),
                    ((CloudAccount)GetHost()).GetEmail(), "home");



                // get URL string
                string url = string.Format("{0}/api/v2/file/{1}", "https://cloud.mail.ru", "publish");

                // get response
                string pageData = "";

                // JSON stuff
                string response = ((CloudAccount)GetHost()).Post(url, data, pageData);
                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                jsSerializer.MaxJsonLength = Int32.MaxValue;

                Dictionary<string, object> d = (Dictionary<string, object>)jsSerializer.Deserialize<Dictionary<string, object>>(response);
                return "https://cloud.mail.ru/public/" + (string)d["body"];



            }
            catch
            {
                return "";
            }

        }

        public override Results2.Result MoveTo(Folders.Folder dest)
        {
            try
            {

                // create data for the parameter
                string data = string.Format(
                    "home={0}&api={1}&token={2}&email={3}&x-email={3}&conflict=rename&folder={4}",
                    HttpUtility.UrlEncode(Id),
                    2,
                    ((CloudAccount)GetHost()).Token,
                    ((CloudAccount)GetHost()).GetEmail(),
                    HttpUtility.UrlEncode(dest.Id.Length == 0 ? "/" : dest.Id)
                );

                // get URL string
                string url = string.Format("{0}/api/v2/file/{1}", "https://cloud.mail.ru", "move");

                // get response
                string pageData = "";


                // On success the local tree is patched instead of reloaded. The folder is removed
                // from the old parent's list, re-parented and added to dest's list when that list
                // exists. Paths are then rebuilt, which relies on the new parent already being
                // set.
                if (((CloudAccount)GetHost()).Post(url, data, pageData).Contains("\"status\":200"))
                {
                    if (parentFolder2 != null && ((Folders.Folder)parentFolder2).GetSubFolders() != null)
                        ((Folders.Folder)parentFolder2).GetSubFolders().Remove(this);
                    parentFolder2 = dest;
                    if (dest.GetSubFolders() != null)
                        ((Folders.Folder)dest).GetSubFolders().Add(this);
                    UpdateChildPaths();

                    return true;

                }
                return false;

            }
            catch (Exception e)
            {
                return new Errors.FailureResult(e.Message);
            }

        }



        public override void Save()
        {

            try
            {
                // Opens the folder's web page by starting a process on the URL; the root's empty
                // Id gives the plain /home page. Errors are ignored.
                System.Diagnostics.Process.Start("https://cloud.mail.ru/home" + Id);
                return;
            }
            catch { return; }
        }

    }


}
