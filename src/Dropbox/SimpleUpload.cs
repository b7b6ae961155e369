// The Dropbox upload of a small file (missing from the first commit): one POST of the bytes to files/upload, the target and the
// file's modified time in the Dropbox-API-Arg header; the answer is the new file's metadata. Also the commit and answer helpers
// of the upload session (DropBoxUploadStream).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using DropBoxPlugin;
using DropboxProvider;
using Folders;
using Http;
using Uploads2;

namespace DropBoxUpload
{
    internal class SimpleUpload : HttpUploadBase
    {
        private Folder folder;

        public SimpleUpload(Folder folder, Stream stream, string name, long size, DateTime created, DateTime modified)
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
                request = Post(folder, "files/upload", CommitInfo(folder, fileName, modifiedDate), fileSize);
                requestStream = request.GetRequestStream();
                WriteNextChunk();
            }
            catch (WebException ex)
            {
                throw DropBoxStorage.BuildApiException(ex);
            }
            return true;
        }

        protected override bool IsValidResponse(string response)
        {
            AddToFolder(folder, response);
            SetActive(false);
            return true;
        }

        protected override void OnErrorResponse(string response, WebResponse webResponse)
        {
            ThrowApiError(response);
        }

        // A POST of 'length' bytes to the content host's endpoint, its arguments in the Dropbox-API-Arg header.
        internal static HttpWebRequest Post(Folder folder, string endpoint, string arg, long length)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://content.dropboxapi.com/2/" + endpoint);
            request.Headers.Add("Authorization", "Bearer " + ((DropBoxStorage)folder.GetHost()).GetAccessToken());
            request.Headers.Add("Dropbox-API-Arg", arg);
            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            request.KeepAlive = true;
            request.ReadWriteTimeout = 260000;
            request.Timeout = 86400000;
            request.ContentLength = length;
            request.AllowWriteStreamBuffering = false;
            return request;
        }

        // Where the file goes: replacing one of that name, with the local file's modified time.
        internal static string CommitInfo(Folder folder, string name, DateTime modified)
        {
            return "{\"path\": " + DropBoxStorage.EscapeJsonString(folder.Id + "/" + name) + ", \"mode\": \"overwrite\", \"autorename\": false, \"mute\": false" +
                (modified == DateTime.MinValue ? "" : ", \"client_modified\": \"" + modified.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\"") + "}";
        }

        // The uploaded file (the answer's metadata) takes the place of one of its name in the folder's list.
        internal static void AddToFolder(Folder folder, string response)
        {
            DropboxFile file = new DropboxFile(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(response), folder);
            if (folder.GetFiles() != null)
            {
                lock (folder.GetFiles())
                {
                    folder.GetFiles().RemoveAll(f => string.Equals(f.Name, file.Name, StringComparison.OrdinalIgnoreCase));
                    folder.GetFiles().Add(file);
                }
            }
        }

        internal static void ThrowApiError(string response)
        {
            try
            {
                response = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response)["error_summary"] as string;
            }
            catch
            {
            }
            throw new Exception(response);
        }
    }
}
