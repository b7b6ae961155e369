/*
 * Uploads a stream to a folder as a single PUT, replacing any file of the same name. Execute opens
 * the request and starts writing chunks through the base class. The IsValidResponse and
 * OnErrorResponse overrides handle the reply. On success, the returned item takes the place of any
 * same-named entry in the folder's cached list.
 */
namespace OneDriveUpload
{
    using FileSystem;
    using Folders;
    using OneDriveForBusinessClient;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Web.Script.Serialization;
    using Uploads2;

    /// <summary>
    /// Put (Upload) a file to OneDrive
    /// </summary>
    internal class OneDriveUploadFile : HttpUploadBase
    {
        private Folder folder;

        public OneDriveUploadFile(Folder parent, Stream stream, string name, long size, DateTime creationDate, DateTime lastModified)
            : base(stream, name, size, creationDate, lastModified, string.Empty)
        {
            this.folder = parent;
        }

        public override bool Execute()
        {
            this.request = null;
            this.requestStream = null;

            try
            {
                string structureId = (this.folder as OneDriveStorage2.OneDriveItem).GetApiPath();
                // Inside the quoted name, single quotes are doubled and # is escaped, so
                // "it's#1.txt" becomes "it''s%231.txt". conflictBehavior=replace lets the server
                // overwrite an existing file.
                string requestUrl = (this.folder.GetHost() as OneDriveBusinessProvider).serviceEndpointUri + structureId + "/children('" + this.fileName.Replace("'", "''").Replace("#", "%23") + "')/content?@name.conflictBehavior=replace";
                this.request = (HttpWebRequest)WebRequest.Create(requestUrl);
                this.request.Headers.Add("Authorization", "Bearer " + (this.folder.GetHost() as OneDriveBusinessProvider).GetValidAccessToken());
                this.request.Method = "PUT";
                this.request.KeepAlive = true;
                this.request.ReadWriteTimeout = 260000;
                this.request.Timeout = 86400000;
                // ContentLength is fixed and write buffering is off, so exactly fileSize bytes
                // must be written to the request stream.
                this.request.ContentLength = this.fileSize;
                this.request.AllowWriteStreamBuffering = false;

                this.requestStream = this.request.GetRequestStream();

                this.WriteNextChunk();
            }
            catch
            {
                // Any failure while building the request, opening the stream or writing the first
                // chunk is reported as false.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns m.Result(format) for the first case-insensitive match (format "${1}" yields the
        /// first group), or an empty string when nothing matches.
        /// </summary>
        internal static string ExtractGroup(string input, string regex, string format)
        {
            Regex rx = new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match m = rx.Match(input);
            if (m.Success)
            {
                return m.Result(format);
            }

            return string.Empty;
        }

        protected override void OnErrorResponse(string responseString, WebResponse response)
        {
            base.OnErrorResponse(responseString, response);
            string error = ExtractGroup(responseString, "\"code\":\\s*\"([^\"]+)", "${1}");
            string errorDescription = ExtractGroup(responseString, "\"message\":\\s*\"([^\"]+)", "${1}");

            // the string error description returned by ODFB is currently bogus
            if (errorDescription == "One of the provided arguments is not acceptable.")
            {
                errorDescription = "Path length exceeds OneDrive limit";
            }

            // Throws only when a "code" value was found; an error body without one gets just the
            // base handling.
            if (error.Length > 0)
            {
                throw new Exception(error + ": " + errorDescription);
            }
        }

        protected override bool IsValidResponse(string responseString)
        {
            Dictionary<string, object> container = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(responseString);
            OneDriveItems.OneDriveItem newFile = new OneDriveItems.OneDriveItem(container, this.folder);
            newFile.IsChangedBetween(this.createdDate, this.modifiedDate);

            if (this.folder.GetFiles() != null)
            {
                lock (this.folder.GetFiles())
                {
                    // The list stays locked while the same-named entry is swapped out, so the
                    // cache keeps one entry per name, in line with the server-side replace.
                    FileEntry existing = this.folder.GetFiles().Find(file => file.Name == newFile.Name);
                    if (existing != null)
                    {
                        this.folder.GetFiles().Remove(existing);
                    }

                    this.folder.GetFiles().Add(newFile);
                }
            }

            this.SetActive(false);
            return true;
        }
    }
}
