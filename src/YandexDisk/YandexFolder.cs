using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Results2;
using Folders;
using Core;
using Errors;
using Transfers2;
using FileSystem;
using Logging;
using System.Web.Script.Serialization;
using System.Web;

namespace YandexDisk
{
    class YandexFolder : Folder
    {
        private string caption;
        private string publicUrl;
        public string GetPublicUrl() { return publicUrl; }
        private void SetPublicUrl(string url) { publicUrl = url; }

		public YandexFolder(string id, string caption, YandexDiskProvider provider)
		{
			parentFolder2 = null;
			SetHost(provider);
			Id = id;
			this.caption = caption;
		}
        public YandexFolder(string id, YandexDiskProvider provider)
        {
            parentFolder2 = null;
            SetHost(provider);
            Id = id;
            IsLoaded();
        }
        public YandexFolder(Dictionary<string, object> properties, Folder parent)
        {
            parentFolder2 = parent;
            SetHost(((YandexFolder)parent).GetHost());
            ApplyProperties(properties);
        }
		public YandexFolder(Dictionary<string, object> properties, YandexDiskProvider provider)
		{
			parentFolder2 = null;
			SetHost(provider);
			ApplyProperties(properties);
		}
        public override string GetDisplayPath()
        {
            if (parentFolder2 == null && !string.IsNullOrEmpty(GetName())) { parentFolder2 = new YandexFolder(GetName(), (YandexDiskProvider)GetHost()); }
            return parentFolder2 == null ? Name : parentFolder2.GetDisplayPath() + "/" + Name;
        }

		public override void CopyFrom(StorageNode source)
		{
			base.CopyFrom(source);
			SetPublicUrl((source as YandexFolder).GetPublicUrl());
		}

        private void ApplyProperties(Dictionary<string, object> d)
        {
            Name = (string)d["name"];
            Id = (string)d["path"];

            if (Id.StartsWith(@"disk:")) { Id = Id.Substring(5); }

            SetName(Id.Substring(0, Id.LastIndexOf("/")));
            DateTime timestamp=new DateTime();
            DateTime.TryParse((string)d["created"], null, System.Globalization.DateTimeStyles.RoundtripKind, out timestamp);
            SetCreatedAt(timestamp);
            DateTime.TryParse((string)d["modified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out timestamp);
            SetModifiedAt(timestamp);

            if (d.ContainsKey("size")) { Size = long.Parse(d["size"].ToString()); }
            if (d.ContainsKey("public_url")) { SetPublicUrl((string)d["public_url"]); }
        }

        private void AddItem(Dictionary<string, object> folderOrFile, List<Folder> folders = null, List<FileEntry> files = null)
        {
            if (folders == null) { folders = GetSubFolders(); }
            if (files == null) { files = GetFiles(); }

            if ((string)folderOrFile["type"]== "dir")
            {
                YandexFolder newFolder = new YandexFolder(folderOrFile, this);
                folders.Add(newFolder);
            }
            else
            {
                CloudResource file = new CloudResource(folderOrFile, this);
                files.Add(file);
            } 
        }

        public override bool IsLoaded()
        {
			JavaScriptSerializer jsSerializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
			List<Folder> folders = new List<Folder>();
			List<FileEntry> files = new List<FileEntry>();

            int offset = 0;
            int limit = 1000;
            bool isFirst = false;
            try
            {
                do
                {
                    string s = ((YandexDiskProvider)GetHost()).CallApi("/disk/resources", "offset=" + offset + "&limit=" + limit + "&preview_size=M&path=" + HttpUtility.UrlEncode(Id), "GET");

                    Dictionary<string, object> dict = jsSerializer.Deserialize<Dictionary<string, Object>>(s);

                    if (!isFirst) { ApplyProperties(dict); isFirst = true; }

                    dict = dict["_embedded"] as Dictionary<string, object>;

                    if (dict.ContainsKey("items"))
                    {
                        foreach (Dictionary<string, object> folderOrFile in YandexDiskProvider.AsArrayList((System.Collections.ArrayList)dict["items"]))
                        {
                            AddItem(folderOrFile,folders,files);
                        }
                    }

                    int total = (int)dict["total"];

                    offset += limit;

                    if (total > offset)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                while (true);

                MergeSubFolders(folders);

                MergeFiles(files);

                return true;
            }
            catch (Exception ex)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, "Error refreshing Yandex folder " + Name + " " + ex.Message.ToString());
                return false;
            }
        }

        public override Result CreateFolder(string name)
        {
            if (FindSubFolder(name) != null) { return true; }

            try
            {
                string s = ((YandexDiskProvider)GetHost()).CallApi("/disk/resources", "path=" + HttpUtility.UrlEncode(YandexDiskProvider.CombineUrlPath(Id, name)), "PUT");

                JavaScriptSerializer jsSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                Dictionary<string, object> dict = jsSerializer.Deserialize<Dictionary<string, Object>>(s);
                bool created = dict.ContainsKey("href");
                if (created) { IsLoaded(); }
                return created;
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }



        public override FileTransferBase AddFile(Stream stream, string fileName, long length, DateTime created, DateTime modified,string hash="")
        {
            if (GetFiles() == null) { IsLoaded(); }
            return new YandexFileUpload(this, stream, fileName, length, created, modified);
        }

        public override Result Delete()
        {
            bool flag = false;
            try
            {
                string s1 = ((YandexDiskProvider)GetHost()).CallApi("/disk/resources", "permanently=false&path=" + HttpUtility.UrlEncode(Id), "DELETE");
				if (s1.Length == 0)
				{
					flag = true;
				}
				else
				{
					JavaScriptSerializer jsSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
					Dictionary<string, object> dict = jsSerializer.Deserialize<Dictionary<string, Object>>(s1);
					flag = dict.ContainsKey("href") ? ((YandexDiskProvider)GetHost()).PollUntilDone((string)dict["href"]) : false;
				}
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
            if (flag && parentFolder2 != null && parentFolder2.GetSubFolders() != null) { parentFolder2.GetSubFolders().Remove(this); }
            return flag;
        }

        // Opens the folder on Yandex Disk's web page.
        public override void Save()
        {
            try { System.Diagnostics.Process.Start("https://disk.yandex.com/client/disk" + Id); } catch { }
        }

        public override string GetDisplayName()
        {
            if (!string.IsNullOrEmpty(GetPublicUrl())) { return GetPublicUrl(); }

            try
            {
                string s1 = ((YandexDiskProvider)GetHost()).CallApi("/disk/resources/publish", "path=" + HttpUtility.UrlEncode(Id), "PUT");
                JavaScriptSerializer jsSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                Dictionary<string, object> dict = jsSerializer.Deserialize<Dictionary<string, Object>>(s1);
                if (dict.ContainsKey("href"))
                {
                    s1 = ((YandexDiskProvider)GetHost()).CallApi("/disk/resources", "offset=0&limit=1&preview_size=M&path=" + HttpUtility.UrlEncode(Id), "GET");
                    dict = jsSerializer.Deserialize<Dictionary<string, Object>>(s1);
                    ApplyProperties(dict);
                    if (!string.IsNullOrEmpty(GetPublicUrl())) { return GetPublicUrl(); }
                }
            }
            catch
            {
                return "";
            }

            return "";
        }

        public override Result MoveTo(Folder target)
        {
            try
            {
                bool done;

                string path = YandexDiskProvider.CombineUrlPath(target.Id, Name);
                string s = ((YandexDiskProvider)GetHost()).CallApi("/disk/resources/move", "overwrite=true&path=" + HttpUtility.UrlEncode(path) + "&from=" + HttpUtility.UrlEncode(Id), "POST");
				if (s.Length == 0)
				{
					done = true;
				}
				else
				{
					JavaScriptSerializer jsSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
					Dictionary<string, object> dict = jsSerializer.Deserialize<Dictionary<string, Object>>(s);
					done = dict.ContainsKey("href") ? (((string)dict["href"]).Contains("resources") ? true : ((YandexDiskProvider)GetHost()).PollUntilDone((string)dict["href"])) : false;
				}
                if (done)
                { 
                    if (parentFolder2 != null && parentFolder2.GetSubFolders()!=null) { parentFolder2.GetSubFolders().Remove(this); }
                    parentFolder2 = target;
                    if (target.GetSubFolders() != null) { target.GetSubFolders().Add(this); }
                    UpdatePaths();
                } 
                return done;
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }


        internal void UpdatePaths()
        {
            SetName(GetParentFolder().Id);
            Id = YandexDiskProvider.CombineUrlPath(GetParentFolder().Id, Name);

            if (GetFiles() != null)
            {
                foreach (var f in GetFiles()) { ((CloudResource)f).RefreshPath(); }
            }
            if (GetSubFolders() != null)
            {
                foreach (var f in GetSubFolders()) { ((YandexFolder)f).UpdatePaths(); }
            }
        }

        public override Result Rename(string newName)
        {
            try
            {
                bool done;

                string path = Id.Substring(0, Id.LastIndexOf("/")) + "/" + newName;
                string s = ((YandexDiskProvider)GetHost()).CallApi("/disk/resources/move", "overwrite=true&path=" + HttpUtility.UrlEncode(path) + "&from=" + HttpUtility.UrlEncode(Id), "POST");
				if (s.Length == 0)
				{
					done = true;
				}
				else
				{
					JavaScriptSerializer jsSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
					Dictionary<string, object> dict = jsSerializer.Deserialize<Dictionary<string, Object>>(s);
					done = dict.ContainsKey("href") ? (((string)dict["href"]).Contains("resources") ? true : ((YandexDiskProvider)GetHost()).PollUntilDone((string)dict["href"])) : false;
				}
                if (done) { Id = path; Name = newName; UpdatePaths(); };
                return done;
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        public override Result CopyTo(Folder target)
        {
            try
            {
                bool done;
                string path = YandexDiskProvider.CombineUrlPath(target.Id, Name);

                string s = ((YandexDiskProvider)GetHost()).CallApi("/disk/resources/copy", "overwrite=true&path=" + HttpUtility.UrlEncode(path) + "&from=" + HttpUtility.UrlEncode(Id), "POST");
				if (s.Length == 0)
				{
					done = true;
				}
				else
				{
					JavaScriptSerializer jsSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
					Dictionary<string, object> dict = jsSerializer.Deserialize<Dictionary<string, Object>>(s);
					done = dict.ContainsKey("href") ? (((string)dict["href"]).Contains("resources") ? true : ((YandexDiskProvider)GetHost()).PollUntilDone((string)dict["href"])) : false;
				}
                if (done) { target.IsLoaded(); }

                return done;
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }
    }
}
