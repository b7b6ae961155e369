// Added: the folder of OneDrive for Business and SharePoint (missing from the first commit), worked out from its callers (the two providers,
// the file class OneDriveItems.OneDriveItem, the uploads) and from the personal OneDrive folder (OneDrive/OneDriveFolder.cs) it follows.
// Its items are addressed under "/me/drive/items/{id}", or "/drives/{driveId}/items/{id}" in a library or a drive shared with me.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using Actions;
using ActionModels;
using CloudUpload;
using Core;
using Errors;
using FileSystem;
using Folders;
using Http;
using Logging;
using OneDriveForBusinessClient;
using OneDriveUpload;
using Results2;
using Transfers2;

namespace OneDriveStorage2
{
    internal class OneDriveItem : Folder
    {
        private string driveId;
        private string apiPath;
        private string webUrl;
        private string rootName;
        private bool isShared;

        // A root: "root" of my drive or of a library (driveId), or "/drives/{driveId}" for the items another user shares with me.
        public OneDriveItem(string id, string name, OneDriveBusinessProvider provider, string driveId)
        {
            SetHost(provider);
            Id = id;
            Name = name;
            rootName = name;
            this.driveId = driveId;
        }

        // A folder known by its id only (a file's parent), read from the server.
        public OneDriveItem(string id, OneDriveBusinessProvider provider, string driveId)
        {
            SetHost(provider);
            Id = id;
            this.driveId = driveId;
            IsLoaded();
        }

        // A folder of a search result.
        public OneDriveItem(Dictionary<string, object> properties, OneDriveBusinessProvider provider)
        {
            SetHost(provider);
            Populate(properties);
        }

        private OneDriveItem(Dictionary<string, object> properties, Folder parent)
        {
            parentFolder2 = parent;
            SetHost(parent.GetHost());
            driveId = (parent as OneDriveItem).GetDriveId();
            Populate(properties);
        }

        public string GetDriveId() => driveId;

        private OneDriveBusinessProvider Provider => (OneDriveBusinessProvider)GetHost();

        // The item's path under the API's base address.
        internal string GetApiPath() => apiPath ?? (string.IsNullOrEmpty(driveId) ? "/me/drive/items/" + Id : "/drives/" + driveId + "/items/" + Id);

        public override bool IsShared() => isShared;

        public override void CopyFrom(StorageNode other)
        {
            base.CopyFrom(other);
            OneDriveItem folder = (OneDriveItem)other;
            driveId = folder.driveId;
            apiPath = folder.apiPath;
            webUrl = folder.webUrl;
            rootName = folder.rootName;
            isShared = folder.isShared;
        }

        public override string GetDisplayPath()
        {
            if (parentFolder2 == null && GetName() != null)
            {
                parentFolder2 = new OneDriveItem(GetName(), Provider, driveId);
            }
            return parentFolder2 != null ? parentFolder2.GetDisplayPath() + "/" + Name : Name;
        }

        private void Populate(Dictionary<string, object> d)
        {
            Name = (string)d["name"];
            Id = (string)d["id"];
            SetName(null);
            if (d.ContainsKey("parentReference"))
            {
                Dictionary<string, object> parent = (Dictionary<string, object>)d["parentReference"];
                SetName(parent.ContainsKey("id") ? parent["id"] as string : null);
                if (parent.ContainsKey("driveId"))
                {
                    driveId = parent["driveId"] as string;
                }
            }
            if (GetName() == null && rootName != null)
            {
                Name = rootName;
            }

            Dictionary<string, object> times = d.ContainsKey("fileSystemInfo") ? (Dictionary<string, object>)d["fileSystemInfo"] : d;
            DateTime date;
            DateTime.TryParse((string)times["createdDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out date);
            SetCreatedAt(date);
            DateTime.TryParse((string)times["lastModifiedDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out date);
            SetModifiedAt(date);
            if (d.ContainsKey("size"))
            {
                Size = long.Parse(d["size"].ToString());
            }
            isShared = d.ContainsKey("remoteItem") || d.ContainsKey("shared");
            webUrl = d.ContainsKey("webUrl") ? d["webUrl"] as string : webUrl;

            if (d.ContainsKey("remoteItem"))
            {
                Dictionary<string, object> remote = (Dictionary<string, object>)d["remoteItem"];
                driveId = ((Dictionary<string, object>)remote["parentReference"])["driveId"] as string;
                apiPath = "/drives/" + driveId + "/items/" + remote["id"];
            }
            else if (d.ContainsKey("shared") && d.ContainsKey("parentReference"))
            {
                driveId = ((Dictionary<string, object>)d["parentReference"])["driveId"] as string;
                apiPath = "/drives/" + driveId + "/items/" + Id;
            }
            else
            {
                apiPath = null;
            }
        }

        private void AddItem(Dictionary<string, object> json, List<Folder> folders, List<FileEntry> files)
        {
            if (json.ContainsKey("folder") || (json.ContainsKey("remoteItem") && ((Dictionary<string, object>)json["remoteItem"]).ContainsKey("folder")))
            {
                folders.Add(new OneDriveItem(json, this));
            }
            else if (!json.ContainsKey("remoteItem"))
            {
                files.Add(new OneDriveItems.OneDriveItem(json, this));
            }
        }

        // The items of one drive among those shared with me.
        private bool LoadSharedDrive()
        {
            try
            {
                Name = rootName + " Drive";
                List<Folder> folders = new List<Folder>();
                List<FileEntry> files = new List<FileEntry>();
                Dictionary<string, object> response = Provider.GetJsonObject("/me/drive/sharedWithMe", "");
                foreach (Dictionary<string, object> item in OneDriveBusinessProvider.ToArrayList((ArrayList)response["value"]))
                {
                    Dictionary<string, object> remote = (Dictionary<string, object>)item["remoteItem"];
                    if (Id == "/drives/" + ((Dictionary<string, object>)remote["parentReference"])["driveId"])
                    {
                        AddItem(remote, folders, files);
                    }
                }
                MergeSubFolders(folders);
                MergeFiles(files);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override bool IsLoaded()
        {
            try
            {
                if (Id.StartsWith("/drives/"))
                {
                    return LoadSharedDrive();
                }

                Populate(Provider.GetJsonObject(GetApiPath() + "/", "expand=children"));
                Dictionary<string, object> response = Provider.GetJsonObject(GetApiPath() + "/children", "expand=thumbnails");
                List<Folder> folders = new List<Folder>();
                List<FileEntry> files = new List<FileEntry>();
                while (true)
                {
                    foreach (Dictionary<string, object> json in OneDriveBusinessProvider.ToArrayList((ArrayList)response["value"]))
                    {
                        AddItem(json, folders, files);
                    }
                    string next = (response.ContainsKey("@odata.nextLink") ? response["@odata.nextLink"] : response.ContainsKey("children@odata.nextLink") ? response["children@odata.nextLink"] : null) as string;
                    if (next == null)
                    {
                        break;
                    }
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers.Add("Authorization", "Bearer " + Provider.GetValidAccessToken());
                        response = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(client.DownloadString(next));
                    }
                }
                MergeSubFolders(folders);
                MergeFiles(files);
                return true;
            }
            catch (Exception e)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, "Error refreshing OneDrive folder " + Name + " " + e.Message);
                return false;
            }
        }

        // The body naming a target folder, with its drive when it has one.
        private static string ParentReference(Folder target)
        {
            string drive = (target as OneDriveItem).GetDriveId();
            return string.IsNullOrEmpty(drive) ? "{\"parentReference\" : {\"id\": \"" + target.Id + "\"}}" : "{\"parentReference\" : {\"driveId\": \"" + drive + "\", \"id\": \"" + target.Id + "\"}}";
        }

        public override Result Rename(string newName)
        {
            if (parentFolder2 == null)
            {
                return false;
            }
            try
            {
                Populate(Provider.PostJsonObject(GetApiPath(), "{\"name\": " + JsonEncoder.Quote(newName) + "}", "PATCH"));
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        public override Result MoveTo(Folder target)
        {
            if (parentFolder2 == null || target == GetParentFolder())
            {
                return false;
            }
            try
            {
                Populate(Provider.PostJsonObject(GetApiPath(), ParentReference(target), "PATCH"));
                parentFolder2.GetSubFolders()?.Remove(this);
                parentFolder2 = target;
                target.GetSubFolders()?.Add(this);
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        public override Result CreateFolder(string name)
        {
            if (FindSubFolder(name) != null)
            {
                return true;
            }
            try
            {
                Dictionary<string, object> json = Provider.PostJsonObject(GetApiPath() + "/children", "{\"name\": " + JsonEncoder.Quote(name) + ",\"folder\": {}}", "POST");
                GetSubFolders()?.Add(new OneDriveItem(json, this));
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        public override Result Delete()
        {
            if (parentFolder2 == null)
            {
                return false;
            }
            try
            {
                Provider.SendPostRequest(GetApiPath(), "", "DELETE");
                parentFolder2.GetSubFolders()?.Remove(this);
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        // Graph copies in the background: wait on the monitor address it gives, then list the target.
        public override Result CopyTo(Folder target)
        {
            if (parentFolder2 == null || target == GetParentFolder())
            {
                return false;
            }
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers.Add("Authorization", "Bearer " + Provider.GetValidAccessToken());
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
                    client.UploadString(Provider.serviceEndpointUri + GetApiPath() + "/copy", "POST", ParentReference(target));
                    string monitor = client.ResponseHeaders["Location"];
                    using (WebClient poll = new WebClient())
                    {
                        for (int i = 0; i < 1200; i++)
                        {
                            System.Threading.Thread.Sleep(2000);
                            string state = poll.DownloadString(monitor);
                            if (state.Contains("status\":\"completed"))
                            {
                                break;
                            }
                            if (state.Contains("status\":\"failed"))
                            {
                                return new FailureResult("Copy failed");
                            }
                        }
                    }
                }
                target.IsLoaded();
                return true;
            }
            catch (WebException e)
            {
                return new FailureResult(OneDriveBusinessProvider.ToGraphException(e).Message);
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        // Up to 4 MiB in one PUT, larger files in an upload session.
        public override FileTransferBase AddFile(Stream stream, string name, long size, DateTime created, DateTime modified, string state = "")
        {
            lock (this)
            {
                if (GetFiles() == null)
                {
                    IsLoaded();
                }
            }
            if (size <= 4194304L)
            {
                return new OneDriveUploadFile(this, stream, name, size, created, modified);
            }
            return new ResumableUploadStream(this, stream, name, size, created, modified, state);
        }

        public override void Save()
        {
            try
            {
                System.Diagnostics.Process.Start(webUrl);
            }
            catch
            {
            }
        }

        public override string GetDisplayName()
        {
            try
            {
                Dictionary<string, object> json = Provider.PostJsonObject(GetApiPath() + "/createLink", "{\"type\": \"view\"}", "POST");
                return (json["link"] as Dictionary<string, object>)["webUrl"] as string;
            }
            catch
            {
                return "";
            }
        }

        public override List<ModuleBase> GetTags()
        {
            return new List<ModuleBase> { new CollaboratorsSection(Configuration2.Localizer.GetInstance()["SHARE"], new CollaboratorsUi.CollaboratorsPanel(this)) };
        }
    }
}
