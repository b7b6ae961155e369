// The N Drive upload (missing from the first commit): one PUT of the file's bytes to its path on the files host, with the
// session's token and cookies; then the folder is listed again for the new file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Uploads2;

namespace NDrive
{
    internal class UploadOperation : HttpUploadBase
    {
        private NDriveFolder folder;

        public UploadOperation(NDriveFolder folder, Stream stream, string name, long size, DateTime created, DateTime modified)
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
                request = ((NDriveSession)folder.GetHost()).CreateUpload(folder.Id + fileName);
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
            var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response);
            if ((result["message"] as string) != "success")
            {
                return false;
            }
            folder.IsLoaded();
            SetActive(false);
            return true;
        }
    }
}
