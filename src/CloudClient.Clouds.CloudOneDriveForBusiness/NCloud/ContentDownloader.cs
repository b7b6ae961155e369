/*
 * Downloads a file entry's content with an HTTP GET and streams the response through the base
 * class's StartDownload, starting at a byte position when that position is past zero. Transfer
 * builds each request from the entry's Id and its host session's token and cookies. A 401 failure
 * refreshes the session token and retries, and after three such failures Transfer gives up and
 * returns false; any other web error is rethrown.
 */
namespace DownloadStreams
{
    using System.IO;
    using System.Net;
    using System.Web;
    using Downloads2;
    using FileSystem;
    using Http;
    using NDrive;

    /// <summary>
    /// Handles the downloading of the file
    /// </summary>
    internal class ContentDownloader : HttpDownloadBase
    {
        private FileEntry file;

        public ContentDownloader(FileEntry file)
        {
            this.file = file;
        }

        public override bool Transfer(Stream stream, long position)
        {
            bool ret = false;
            int counter = 0;
            while (ret == false)
            {
                // These fields are reset on every pass, so a retry starts from the same offset
                // without an earlier request or response.
                this.Position = position;
                this.InputStream = stream;
                this.request = null;
                this.response = null;

                try
                {
                    // The entry Id is used without its first character, and the cast expects the
                    // host to be an NDriveSession.
                    this.request = (HttpWebRequest)WebRequest.Create("https://files.cloud.naver.com/" + this.file.Id.Substring(1) + "?" + (this.file.GetHost() as NDriveSession).GetTokenKeyValue() + "&attachment=2&NDriveSvcType=" + HttpUtility.UrlEncode("NHN/ND-WEB Ver"));
                    (this.file.GetHost() as NDriveSession).SetRequestCookies(this.request);

                    if (position > 0)
                    {
                        JsonEncoder.AddRange(position, this.request);
                    }

                    this.request.Method = "GET";
                    this.request.KeepAlive = true;
                    this.request.ReadWriteTimeout = 160000;
                    this.request.Timeout = 160000;

                    this.response = (HttpWebResponse)this.request.GetResponse();

                    this.StartDownload();
                    ret = true;
                }
                catch (WebException w)
                {
                    // Only errors whose message contains 401 are retried.
                    if (!w.Message.Contains("401"))
                    {
                        throw;
                    }

                    counter++;
                    ret = false;
                    (this.file.GetHost() as NDriveSession).RefreshToken();
                }

                if (ret == false)
                {
                    // Only 401 failures raise counter, so the third one ends the loop and Transfer
                    // returns false.
                    if (counter >= 3)
                    {
                        break;
                    }
                }
            }

            return ret;
        }
    }
}
