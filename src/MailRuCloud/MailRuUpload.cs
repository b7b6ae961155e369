// The Mail.ru upload (missing from the first commit): the file's bytes PUT to the upload server, which answers their
// hash; then the API adds a file of that hash and size to the folder (an existing one of the same name is replaced).
using System;
using System.IO;
using System.Net;
using System.Web;
using Uploads2;

namespace MailRuCloud
{
    internal class MailRuUpload : HttpUploadBase
    {
        private MailRuFolder folder;

        public MailRuUpload(MailRuFolder folder, Stream stream, string name, long size, DateTime created, DateTime modified)
            : base(stream, name, size, created, modified, "")
        {
            this.folder = folder;
        }

        public override bool Execute()
        {
            request = null;
            requestStream = null;
            CloudAccount account = (CloudAccount)folder.GetHost();
            try
            {
                request = account.CreateRequest(account.GetServerUrl("upload") + "?cloud_domain=2&x-email=" + HttpUtility.UrlEncode(account.GetEmail()), "PUT");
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

        // The upload server's answer is the hash of the bytes: add the file under that hash, then list the folder again.
        protected override bool IsValidResponse(string hash)
        {
            CloudAccount account = (CloudAccount)folder.GetHost();
            string data = string.Format("home={0}&hash={1}&size={2}&conflict=rewrite&api=2&token={3}&email={4}&x-email={4}",
                HttpUtility.UrlEncode(folder.Id + "/" + fileName), hash.Trim(), fileSize, account.Token, HttpUtility.UrlEncode(account.GetEmail()));
            if (!account.Post("https://cloud.mail.ru/api/v2/file/add", data, "").Contains("\"status\":200"))
            {
                return false;
            }
            folder.IsLoaded();
            SetActive(false);
            return true;
        }
    }
}
