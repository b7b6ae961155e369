/*
 * Represents one pCloud folder and keeps it in step with the remote API through the owning
 * PCloudProvider's CallApi. Folder state comes from a metadata dictionary, either passed to a
 * constructor or fetched by refresh through listfolder, and setPropertiesInternal copies it into
 * the base Folder fields. Loading builds child PCloudFolder and PCloudFile objects from the
 * listing and hands them to the base class. Later reads use that cached tree until the next
 * IsLoaded call. Mutating operations call the API first and then patch the cached subfolder lists
 * of the parents involved so the tree matches the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Results2;
using PCloudPlugin;
using Folders;
using PCloudUpload;
using PCloudFiles;
using FileSystem;
using Errors;
using Logging;
using Transfers2;
namespace PCloudFolders
{
    internal class PCloudFolder : Folder
    {
        /// <summary>
        /// Set only by the first constructor.
        /// </summary>
        private string subdir;
        private List<FileEntry> files;
        /// <summary>
        /// Last metadata dictionary applied by setPropertiesInternal, held by reference.
        /// </summary>
        private Dictionary<string, object> folderProperties;

        /// <summary>
        /// Builds the folder without any API call: Id takes the given value and the parent stays
        /// null. Metadata and contents stay empty until IsLoaded is called, as Initialize does for
        /// the root with id 0.
        /// </summary>
        public PCloudFolder(string name, string subdir, PCloudProvider service) : base()
        {
            this.parentFolder2 = null;
            SetHost(service);
            Id = name;
            this.subdir = subdir;
        }

        /// <summary>
        /// Calls refresh immediately, so constructing this form sends a listfolder request and
        /// throws if it fails. GetDisplayPath uses this form to build a missing parent from its
        /// stored parent id.
        /// </summary>
        public PCloudFolder(string name, PCloudProvider service) : base()
        {
            this.parentFolder2 = null;
            SetHost(service);
            Id = name;
            refresh();
        }

        // Create folder from metadata
        public PCloudFolder(Dictionary<string, object> properties, Folder parent) : base()
        {
            // The parent id first comes from the parent's Id, but setPropertiesInternal overwrites
            // it with parentfolderid whenever the metadata carries one; the host is inherited from
            // the parent.
            this.parentFolder2 = parent;
            SetName(parent.Id);
            SetHost(parent.GetHost());
            setPropertiesInternal(properties);
        }

        // Create folder with properties
        public PCloudFolder(Dictionary<string, object> properties, PCloudProvider service) : base()
        {
            // No parent object is linked here, so GetDisplayPath later creates one from
            // parentfolderid.
            this.parentFolder2 = null;
            SetHost(service);
            setPropertiesInternal(properties);
        }

        /// <summary>
        /// Builds the path by recursion up the parent chain and creates missing parents from the id
        /// stored through SetName, each costing a listfolder call. The root's name "/" is stored as
        /// an empty string, so a folder Docs directly under root yields "" + "/" + "Docs" =
        /// "/Docs", and the root itself, having no parent id, yields "".
        /// </summary>
        public override string GetDisplayPath()
        {
            if ((this.parentFolder2 == null) && (GetName() != null)) this.parentFolder2 = new PCloudFolder(GetName(), (PCloudProvider)GetHost());
            if (this.parentFolder2 != null)
            {
                return parentFolder2.GetDisplayPath() + @"/" + Name;
            }
            else
            {
                return Name;
            }
        }

        /// <summary>
        /// Copies API metadata into the base fields. The name "/" is mapped to empty so that paths
        /// do not begin with a double slash. folderid becomes Id, and parentfolderid goes through
        /// SetName, which the rest of the class reads back with GetName as the parent's id. Missing
        /// name or folderid keys throw KeyNotFoundException.
        /// </summary>
        void setPropertiesInternal(Dictionary<string, object> d)
        {
            folderProperties = d;

            Name = (string)d["name"];
            if (Name == "/") Name = "";
            Id = Convert.ToString(d["folderid"]);
            if (d.ContainsKey("parentfolderid") && (d["parentfolderid"] != null)) SetName(Convert.ToString(d["parentfolderid"]));
            else SetName(null);
            // Timestamps are parsed only when both are present; a value that TryParse rejects
            // leaves ts at DateTime.MinValue.
            if (d.ContainsKey("created") && d.ContainsKey("modified"))
            {
                DateTime ts;
                DateTime.TryParse((string)d["created"], null, DateTimeStyles.RoundtripKind, out ts);
                SetCreatedAt(ts);
                DateTime.TryParse((string)d["modified"], null, DateTimeStyles.RoundtripKind, out ts);
                SetModifiedAt(ts);
            }
            // The deserializer may return size as any numeric type, so it is parsed through its
            // string form.
            if (d.ContainsKey("size")) Size = long.Parse(d["size"].ToString());
        }

        // Get some data from the folder to see if it's valid
        void refresh()
        {
            string result = "";
            try
            {
                // Fetches the listing by folder id. A failed request, a missing metadata key or a
                // failed cast reaches the caller, because the catch below rethrows.
                result = (GetHost() as PCloudProvider).CallApi("listfolder", "folderid=" + Id);
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> metadata = (Dictionary<string, object>)serializer.Deserialize<Dictionary<string, object>>(result)["metadata"];
                setPropertiesInternal(metadata);
                // JavaScriptSerializer turns a JSON array of objects into an ArrayList of
                // dictionaries, which processFiles walks.
                ArrayList contents = PCloudProvider.AsArrayList((ArrayList)metadata["contents"]);
                processFiles(contents);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Splits listing entries into folders and files by isfolder; a JSON true deserializes to a
        /// bool whose string form is "True". An exception inside the loop is logged and yields
        /// false. The existing subfolders and files stay as they were, because MergeSubFolders and
        /// SetFiles run only after the loop.
        /// </summary>
        bool processFiles(ArrayList content)
        {
            try
            {
                List<Folder> dirs = new List<Folder>();
                List<FileEntry> files = new List<FileEntry>();
                foreach (Dictionary<string, object> k in content)
                {
                    Folder item;
                    if (Convert.ToString(k["isfolder"]) == "True")
                    {
                        item = new PCloudFolder(k, this);
                        dirs.Add(item);
                    }
                    else
                    {
                        FileEntry file = new PCloudFile(k, this);
                        files.Add(file);
                    }
                }
                MergeSubFolders(dirs);
                SetFiles(files);
            }
            catch
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, @"Error refreshing pCloud folder " + (this.Name ?? ""));
                return false;
            }
            return true;
        }

        // Refresh folder
        public override bool IsLoaded()
        {
            try
            {
                // Always reloads through refresh, locking this instance so concurrent reloads of
                // one folder run one after another. Any failure is logged and turned into false.
                lock (this)
                {
                    refresh();
                }
            }
            catch
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, @"Error refreshing PCLoud folder " + (this.Name ?? ""));
                return false;
            }
            return true;
        }

        // Delete folder
        public override Result Delete()
        {
            // Folders without a parent object, such as the root, are refused. Success is detected
            // by finding the text result": 0 in the raw response. Only after that is this folder
            // removed from the parent's cached list.
            if (parentFolder2 == null) return (false);
            try
            {
                string param;
                param = @"folderid=" + this.Id;
                string result = (GetHost() as PCloudProvider).CallApi("deletefolderrecursive", param);
                if (!result.Contains("result\": 0")) return (false);
                if ((parentFolder2 != null) && (parentFolder2.GetSubFolders() != null)) parentFolder2.GetSubFolders().Remove(this);

                return (true);
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        // Move folder
        public override Result MoveTo(Folder target)
        {
            if (parentFolder2 == null)
            {
                return (false);
            }

            // Moving into the current parent is refused.
            if (target == this.GetParentFolder()) return (false);

            try
            {
                string param;

                // renamefolder with tofolderid moves the folder on the server. The returned
                // metadata updates Id, name and parent id. The folder is then unlinked from the
                // old parent's cached list and added to the target's list, if that list is loaded.
                param = @"folderid=" + this.Id + @"&tofolderid=" + target.Id;

                string result = (GetHost() as PCloudProvider).CallApi("renamefolder", param);
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> metadata = (Dictionary<string, object>)serializer.Deserialize<Dictionary<string, object>>(result)["metadata"];
                this.setPropertiesInternal(metadata);

                if ((this.parentFolder2 != null) && (parentFolder2.GetSubFolders() != null)) parentFolder2.GetSubFolders().Remove(this);
                this.parentFolder2 = target;
                if (target.GetSubFolders() != null) target.GetSubFolders().Add(this);

                return (true);
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }
        // Rename folder
        public override Result Rename(string newName)
        {
            // Only the name changes, so the cached parent links stay untouched. The new name is
            // URL-encoded because it goes into the query string.
            if (parentFolder2 == null) return (false);

            try
            {
                string param;

                param = @"folderid=" + this.Id + @"&toname=" + HttpUtility.UrlEncode(newName);

                string result = (GetHost() as PCloudProvider).CallApi("renamefolder", param);
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> metadata = (Dictionary<string, object>)serializer.Deserialize<Dictionary<string, object>>(result)["metadata"];
                setPropertiesInternal(metadata);
                return (true);
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        // Create empty subfolder
        public override Result CreateFolder(string foldername)
        {
            {
                // An existing subfolder with the same name counts as success, so CopyTo can call
                // this whether or not the folder already exists.
                Folder f = FindSubFolder(foldername);
                if (f != null) return (true);
                try
                {
                    string param;

                    param = @"folderid=" + Id + @"&name=" + HttpUtility.UrlEncode(foldername);
                    string result = (GetHost() as PCloudProvider).CallApi("createfolder", param);
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    Dictionary<string, object> r = serializer.Deserialize<Dictionary<string, object>>(result);
                    // The result code is compared as a string so that any numeric type from the
                    // deserializer works; a non-zero code or any exception yields false.
                    if (Convert.ToString(r["result"]) != "0") return (false);
                    r = (Dictionary<string, object>)r["metadata"];
                    // The new folder is built from the returned metadata and cached only when the
                    // subfolder list is already loaded.
                    PCloudFolder newFolder = new PCloudFolder(r, this);
                    if (GetSubFolders() != null) GetSubFolders().Add(newFolder);
                    return (true);
                }
                catch
                {
                    return (false);
                }
            }
        }

        // Copy folder with its content
        public override Result CopyTo(Folder target)
        {
            try
            {
                // Copies by rebuilding the structure: the target gets a same-named subfolder, then
                // every file and every subfolder is copied into it, recursing through the
                // subfolders. Contents are loaded first if either cached list is missing.
                if (parentFolder2 == null) return (false);
                if (target == this.GetParentFolder()) return (false);
                if ((GetFiles() == null) || (GetSubFolders() == null)) IsLoaded();
                // CreateFolder also reports true for an existing name, so the FindSubFolder lookup
                // below is what actually finds the copy.
                if (!target.HasSubFolder(Name) && !(bool)target.CreateFolder(Name)) return (false);
                Folder copy = target.FindSubFolder(Name);
                if (copy == null) return (false);
                bool ok;
                ok = true;
                foreach (FileEntry file in GetFiles())
                {
                    // The copy call sits before && so every item is attempted even after a
                    // failure; results true, false, true leave ok false.
                    ok = (bool)file.CopyTo(copy) && ok;
                }
                // Subfolders are cast to PCloudFolder; a failed cast ends in the catch below.
                foreach (PCloudFolder sub in GetSubFolders())
                {
                    ok = (bool)sub.CopyTo(copy) && ok;
                }
                return (ok);
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        // Upload file
        public override FileTransferBase AddFile(Stream f, string filename, long size, DateTime date_modified, DateTime date_created, string comment = "")
        {
            // Contents are loaded under the lock only when files were never loaded. If that load
            // fails, no upload object is created and null is returned.
            lock (this)
            {
                if ((GetFiles() == null) && (IsLoaded() == false)) return (null);
            }
            return new PCloudFileUpload(this, f, filename, size, date_modified, date_created);
        }

        public override void Save()
        {
            // Opens the folder in the pCloud web file manager in the default browser; a failure to
            // launch it is ignored.
            string url = "https://my.pcloud.com/#page=filemanager&folder=" + Id;
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the folder's public link from getfolderpublink, not its name. A failed request
        /// or a missing link key yields an empty string, and a non-string link value yields null.
        /// </summary>
        public override string GetDisplayName()
        {
            try
            {

                string param;

                param = @"folderid=" + this.Id;
                string result = (GetHost() as PCloudProvider).CallApi("getfolderpublink", param);
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> metadata = serializer.Deserialize<Dictionary<string, object>>(result);

                return (metadata["link"] as string);
            }
            catch
            {
            }
            return "";
        }
    }
}
