// The Yandex Disk upload (missing from the first commit): asks for the upload link (GET /disk/resources/upload),
// PUTs the bytes there, then lists the new file in its folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;
using FileSystem;
using Uploads2;

namespace YandexDisk
{
    internal class YandexFileUpload : HttpUploadBase
    {
        private YandexFolder folder;

        public YandexFileUpload(YandexFolder folder, Stream stream, string name, long size, DateTime created, DateTime modified)
            : base(stream, name, size, created, modified, "")
        {
            this.folder = folder;
        }

        private string RemotePath()
        {
            return YandexDiskProvider.CombineUrlPath(folder.Id, fileName);
        }

        public override bool Execute()
        {
            request = null;
            requestStream = null;
            try
            {
                string s = ((YandexDiskProvider)folder.GetHost()).CallApi("/disk/resources/upload", "overwrite=true&path=" + HttpUtility.UrlEncode(RemotePath()), "GET");
                Dictionary<string, object> link = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
                request = (HttpWebRequest)WebRequest.Create((string)link["href"]);
                request.Method = (string)link["method"];
                request.ContentType = "application/octet-stream";
                request.ReadWriteTimeout = 260000;
                request.Timeout = 28800000;
                request.ContentLength = fileSize;
                request.AllowWriteStreamBuffering = false;
                requestStream = request.GetRequestStream();
                WriteNextChunk();
            }
            catch
            {
                return false;
            }
            return true;
        }

        // The upload host answers 201 with no body; the file's resource is then read for the folder's list.
        protected override bool IsValidResponse(string response)
        {
            string s = ((YandexDiskProvider)folder.GetHost()).CallApi("/disk/resources", "path=" + HttpUtility.UrlEncode(RemotePath()), "GET");
            CloudResource file = new CloudResource(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s), folder);
            if (folder.GetFiles() != null)
            {
                lock (folder.GetFiles())
                {
                    folder.GetFiles().RemoveAll(f => f.Name == file.Name);
                    folder.GetFiles().Add(file);
                }
            }
            SetActive(false);
            return true;
        }
    }
}
