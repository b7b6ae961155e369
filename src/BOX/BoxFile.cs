/*
 * Downloads a Box file's content into a caller's stream from a given byte offset, optionally for
 * one file version. Transfer builds the content URL and a bearer-token header from the file's
 * provider, then hands them to the base class's Start. Rate-limit errors are retried after a
 * delay; other web errors are converted and rethrown.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using FileSystem;
using Downloads2;
using BoxStorage;

namespace BoxDownloads
{
    class BoxFileDownloader : HttpDownloadBase
    {
        private FileEntry file;
        private string version;

        public BoxFileDownloader(FileEntry file, string version = null)
        {
            this.file = file;
            this.version = version;
        }

        public override bool Transfer(Stream stream, long offset)
        {
            bool done = false;
            int attempt = 1;
            while (!done)
            {
                try
                {
                    string url = "https://api.box.com/2.0/files/" + file.Id + "/content";
                    // The version query parameter is added only when a non-empty version was
                    // given.
                    if (!string.IsNullOrEmpty(version))
                    {
                        url = url + "?version=" + version;
                    }
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("Authorization", "Bearer " + ((BoxProvider)file.GetHost()).GetAccessToken());
                    Start(stream, offset, url, headers, file.Size);
                    done = true;
                }
                catch (WebException ex)
                {
                    // A 429 is found by searching the exception's message text.
                    bool tooManyRequests = ex.Message.Contains("429");
                    if (tooManyRequests)
                    {
                        // Attempts 1 to 6 sleep and retry; a seventh 429 is converted and thrown.
                        bool lastAttempt = attempt >= 7;
                        if (lastAttempt)
                        {
                            throw BoxProvider.ParseApiError(ex);
                        }
                    }
                    else
                    {
                        throw BoxProvider.ParseApiError(ex);
                    }
                    // The delay is in seconds, scaled to milliseconds for Sleep.
                    System.Threading.Thread.Sleep(BoxProvider.ComputeRetryDelay(attempt) * 1000);
                    attempt++;
                }
                catch
                {
                    // Any failure other than a WebException ends the transfer with false instead
                    // of propagating.
                    return false;
                }
            }
            return true;
        }
    }
}
