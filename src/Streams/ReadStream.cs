// The Mail.ru download (missing from the first commit): a GET of the file's path on the "get" server, with the
// account's session cookies, from the given offset on (Range).
using System;
using System.IO;
using System.Linq;
using System.Net;
using Downloads2;
using FileSystem;
using Http;

namespace Streams
{
    internal class ReadStream : HttpDownloadBase
    {
        private FileEntry file;

        public ReadStream(FileEntry file)
        {
            this.file = file;
        }

        public override bool Transfer(Stream target, long startFrom)
        {
            InputStream = target;
            Position = startFrom;
            request = null;
            response = null;
            try
            {
                CloudAccount account = (CloudAccount)file.GetHost();
                string path = string.Join("/", file.Id.TrimStart('/').Split('/').Select(Uri.EscapeDataString));
                request = account.CreateRequest(account.GetServerUrl("get") + path, "GET");
                if (startFrom > 0)
                {
                    JsonEncoder.AddRange(startFrom, request);
                }
                request.KeepAlive = true;
                request.ReadWriteTimeout = 160000;
                request.Timeout = 160000;
                response = (HttpWebResponse)request.GetResponse();
                StartDownload();
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
