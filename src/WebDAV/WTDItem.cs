/*
 * Downloads a WebDAV file entry over HTTP GET into a caller-supplied stream, optionally resuming
 * from a byte offset. Transfer fills in the base class's stream, position, request and response,
 * then hands off to StartDownload.
 */
using System.Net;
using FileSystem;
using Downloads2;
using Capabilities;
using Http;
using WebDavProviders;

namespace WebDavDownload
{
    class ResourceDownloader : HttpDownloadBase
    {
        private FileEntry resource;
        public ResourceDownloader(FileEntry resource)
        {
            this.resource = resource;
        }
        public override bool Transfer(System.IO.Stream target, long startFrom)
        {

            // Clears request and response first so a failed call leaves no stale objects from an
            // earlier transfer.
            InputStream = target;
            Position = startFrom;
            request = null;
            response = null;
            try
            {
                // The URL is the provider's base URI joined directly to the entry Id, with no
                // separator added.
                request = (HttpWebRequest)WebRequest.Create(((WebDavProviderBase)resource.GetHost()).BaseUri() + resource.Id);
                request.Credentials = ((WebDavProviderBase)resource.GetHost()).Credentials();
                if (startFrom > 0)
                {
                    JsonEncoder.AddRange(startFrom, request);
                }
                request.Method = "GET";
                request.KeepAlive = true;
                request.ReadWriteTimeout = 160000;
                request.Timeout = 160000;
                response = (HttpWebResponse)request.GetResponse();
                StartDownload();
            }
            catch
            {
                // Any exception from building, sending or downloading comes back as false instead
                // of being thrown.
                return false;
            }
            return true;
        }
    }
}
