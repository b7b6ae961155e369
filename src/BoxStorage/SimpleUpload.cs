// The Box upload in one request (missing from the first commit): a multipart POST of the attributes and the file to
// upload.box.com, as a new version when the folder already holds a file of that name; the new file replaces it in the listing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using BoxFiles;
using BoxStorage;
using FileSystem;
using Folders;
using Http;
using Uploads2;

namespace BoxUploads
{
    internal class SimpleUpload : HttpUploadBase
    {
        private readonly Folder folder;
        private byte[] ending;

        public SimpleUpload(Folder folder, Stream stream, string name, long size, DateTime created, DateTime modified)
            : base(stream, name, size, created, modified, "")
        {
            this.folder = folder;
        }

        public override bool Execute()
        {
            BoxProvider host = (BoxProvider)folder.GetHost();
            try
            {
                host.ThrottleCall();
                FileEntry existing = folder.FindFile(fileName);
                string url = existing == null ? "https://upload.box.com/api/2.0/files/content" : "https://upload.box.com/api/2.0/files/" + existing.Id + "/content";
                string attributes = "{\"name\": " + JsonEncoder.Quote(fileName) + ", \"parent\": {\"id\": \"" + folder.Id + "\"}"
                    + ", \"content_created_at\": \"" + createdDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\""
                    + ", \"content_modified_at\": \"" + modifiedDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\"}";
                string boundary = "----CydeTro" + Guid.NewGuid().ToString("N");
                byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"attributes\"\r\n\r\n" + attributes
                    + "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName.Replace("\"", "") + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                ending = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.Headers.Add("Authorization", "Bearer " + host.GetAccessToken());
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.ContentLength = head.Length + fileSize + ending.Length;
                request.AllowWriteStreamBuffering = false;
                request.Timeout = 86400000;
                requestStream = request.GetRequestStream();
                requestStream.Write(head, 0, head.Length);
                WriteNextChunk();
            }
            catch
            {
                return false;
            }
            return true;
        }

        protected override void FinishUpload()
        {
            try
            {
                requestStream.Write(ending, 0, ending.Length);
            }
            catch (Exception e)
            {
                HandleError(e);
                return;
            }
            base.FinishUpload();
        }

        // The reply holds the new file ({"entries":[file]}): it takes the place of any file of that name in the listing.
        protected override bool IsValidResponse(string response)
        {
            Dictionary<string, object> d = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(response);
            BoxFile file = new BoxFile((Dictionary<string, object>)BoxProvider.AsArrayList((ArrayList)d["entries"])[0], folder);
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
