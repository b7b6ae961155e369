// The Yandex Disk file (missing from the first commit): a resource of type "file" in a YandexFolder listing; rename, move, copy
// and delete through the REST API (polling what it hands back), the download link, the public link, the preview as thumbnail.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using Core;
using Download2;
using Errors;
using FileSystem;
using Folders;
using PCloudDownloads;
using Results2;

namespace YandexDisk
{
    class CloudResource : FileEntry
    {
        private string publicUrl;
        private string preview;

        public CloudResource(Dictionary<string, object> properties, Folder parent)
        {
            parentFolder2 = parent;
            SetHost(parent.GetHost());
            ApplyProperties(properties);
        }

        private void ApplyProperties(Dictionary<string, object> d)
        {
            Name = (string)d["name"];
            Id = (string)d["path"];
            if (Id.StartsWith("disk:")) { Id = Id.Substring(5); }
            SetName(Id.Substring(0, Id.LastIndexOf("/")));
            DateTime timestamp;
            DateTime.TryParse((string)d["created"], null, System.Globalization.DateTimeStyles.RoundtripKind, out timestamp);
            SetCreatedAt(timestamp);
            DateTime.TryParse((string)d["modified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out timestamp);
            SetModifiedAt(timestamp);
            if (d.ContainsKey("size")) { Size = long.Parse(d["size"].ToString()); }
            if (d.ContainsKey("public_url")) { publicUrl = (string)d["public_url"]; }
            if (d.ContainsKey("preview")) { preview = (string)d["preview"]; }
        }

        // The path after the parent folder moved or was renamed.
        internal void RefreshPath()
        {
            SetName(GetParentFolder().Id);
            Id = YandexDiskProvider.CombineUrlPath(GetParentFolder().Id, Name);
        }

        public override string GetDisplayPath()
        {
            return parentFolder2 == null ? Name : parentFolder2.GetDisplayPath() + "/" + Name;
        }

        // move or copy to a path: done at once (href to the resource), or an operation to poll
        private bool Transfer(string method, string path)
        {
            YandexDiskProvider provider = (YandexDiskProvider)GetHost();
            string s = provider.CallApi("/disk/resources/" + method, "overwrite=true&path=" + HttpUtility.UrlEncode(path) + "&from=" + HttpUtility.UrlEncode(Id), "POST");
            if (s.Length == 0) return true;
            Dictionary<string, object> dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
            return dict.ContainsKey("href") && (((string)dict["href"]).Contains("resources") || provider.PollUntilDone((string)dict["href"]));
        }

        public override Result Rename(string newName)
        {
            try
            {
                string path = YandexDiskProvider.CombineUrlPath(GetName(), newName);
                if (!Transfer("move", path)) return false;
                Id = path;
                Name = newName;
                return true;
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        public override Result MoveTo(Folder target)
        {
            try
            {
                if (!Transfer("move", YandexDiskProvider.CombineUrlPath(target.Id, Name))) return false;
                if (parentFolder2 != null && parentFolder2.GetFiles() != null) { parentFolder2.GetFiles().Remove(this); }
                parentFolder2 = target;
                if (target.GetFiles() != null) { target.GetFiles().Add(this); }
                RefreshPath();
                return true;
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
                bool done = Transfer("copy", YandexDiskProvider.CombineUrlPath(target.Id, Name));
                if (done) { target.IsLoaded(); }
                return done;
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        public override Result Delete()
        {
            try
            {
                YandexDiskProvider provider = (YandexDiskProvider)GetHost();
                string s = provider.CallApi("/disk/resources", "permanently=false&path=" + HttpUtility.UrlEncode(Id), "DELETE");
                bool done = s.Length == 0;
                if (!done)
                {
                    Dictionary<string, object> dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
                    done = dict.ContainsKey("href") && provider.PollUntilDone((string)dict["href"]);
                }
                if (done && parentFolder2 != null && parentFolder2.GetFiles() != null) { parentFolder2.GetFiles().Remove(this); }
                return done;
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        public override bool IsChangedBetween(DateTime from, DateTime to)
        {
            return false;
        }

        // The thumbnail: the preview link of the listing (images only), read with the account's token.
        public override byte[] GetContent()
        {
            if (string.IsNullOrEmpty(preview)) return null;
            try
            {
                return ((YandexDiskProvider)GetHost()).Download(preview);
            }
            catch
            {
                return null;
            }
        }

        public override StreamTransfer OpenStream(ref string fileid)
        {
            return new CloudContentWriter(this);
        }

        // The download link (GET /disk/resources/download), read with Range by the downloader.
        public override string GetMimeType()
        {
            try
            {
                string s = ((YandexDiskProvider)GetHost()).CallApi("/disk/resources/download", "path=" + HttpUtility.UrlEncode(Id), "GET");
                return (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s)["href"];
            }
            catch
            {
                return "";
            }
        }

        public override void Save()
        {
        }

        // The public link: published on first use, then read from the resource.
        public override string GetDisplayName()
        {
            if (!string.IsNullOrEmpty(publicUrl)) { return publicUrl; }
            try
            {
                YandexDiskProvider provider = (YandexDiskProvider)GetHost();
                provider.CallApi("/disk/resources/publish", "path=" + HttpUtility.UrlEncode(Id), "PUT");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                ApplyProperties(serializer.Deserialize<Dictionary<string, object>>(provider.CallApi("/disk/resources", "path=" + HttpUtility.UrlEncode(Id), "GET")));
            }
            catch
            {
            }
            return publicUrl ?? "";
        }
    }
}
