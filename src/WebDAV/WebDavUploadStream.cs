// The WebDAV upload (missing from the first commit): one PUT of the file into the folder's URL.
using System;
using System.IO;
using System.Net;
using Uploads2;
using WebDavClient;
using WebDavProviders;

namespace WebDavUploads
{
    internal class WebDavUploadStream : HttpUploadBase
    {
        private WebDavFolder folder;

        public WebDavUploadStream(WebDavFolder folder, Stream stream, string name, long size, DateTime created, DateTime modified)
            : base(stream, name, size, created, modified, "")
        {
            this.folder = folder;
        }

        public override bool Execute()
        {
            request = null;
            requestStream = null;
            WebDavProviderBase host = (WebDavProviderBase) folder.GetHost();
            try
            {
                ServicePointManager.Expect100Continue = false;
                request = (HttpWebRequest) WebRequest.Create(host.BaseUri() + folder.Id + Uri.EscapeUriString(fileName).Replace("#", "%23"));
                request.Credentials = host.Credentials();
                request.PreAuthenticate = true;
                request.Method = "PUT";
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

        // The PUT reply has no item: list the folder again to get the new file, then set its modified time (PROPPATCH).
        protected override bool IsValidResponse(string response)
        {
            folder.IsLoaded();
            folder.FindFile(fileName)?.IsChangedBetween(createdDate, modifiedDate);
            SetActive(false);
            return true;
        }
    }
}
