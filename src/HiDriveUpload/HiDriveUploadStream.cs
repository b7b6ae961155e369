// The HiDrive upload (missing from the first commit): one POST of the file's bytes into the folder (dir_id, name, on_exist=overwrite);
// the reply is the new file, which joins the folder's list and gets its modified time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using HiDriveProvider;
using Uploads2;

namespace HiDriveUpload
{
    internal class HiDriveUploadStream : HttpUploadBase
    {
        private HiDriveFolder folder;

        public HiDriveUploadStream(HiDriveFolder folder, Stream stream, string name, long size, DateTime created, DateTime modified)
            : base(stream, name, size, created, modified, "")
        {
            this.folder = folder;
        }

        public override bool Execute()
        {
            request = null;
            requestStream = null;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(HiDrivePlugin.HiDriveProvider2.ApiUrl + "/file?dir_id=" + Uri.EscapeDataString(folder.Id) + "&name=" + Uri.EscapeDataString(fileName) + "&on_exist=overwrite");
                request.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)folder.GetHost()).GetAccessToken());
                request.Method = "POST";
                request.ContentType = "application/octet-stream";
                request.KeepAlive = true;
                request.ReadWriteTimeout = 260000;
                request.Timeout = 86400000;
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

        protected override bool IsValidResponse(string response)
        {
            Dictionary<string, object> data = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(response);
            HiDriveProvider2.HiDriveItem file = new HiDriveProvider2.HiDriveItem(data, folder);
            if (folder.FindFile(file.Name) is HiDriveProvider2.HiDriveItem existing)
            {
                folder.GetFiles().Remove(existing);
            }
            folder.GetFiles().Add(file);
            file.IsChangedBetween(createdDate, modifiedDate);
            SetActive(false);
            return true;
        }
    }
}
