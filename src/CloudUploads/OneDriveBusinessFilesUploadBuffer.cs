/*
 * Uploads a local stream to OneDrive through a resumable upload session, one byte range per PUT
 * request. Execute creates a session when no upload URL is known, then UploadNextChunk opens a PUT
 * for the range [startPos, endPos], and ReadNextChunk feeds it without crossing endPos.
 * FinishUpload advances startPos and either completes the upload or reads the chunk's response and
 * starts the next range. The session URL is kept in State so a later instance with a seekable
 * stream can resume through RestoreSession. A static map from "folderId:/fileName" to session URL
 * lets a 409 conflict delete the old session and retry once. On the final response,
 * IsValidResponse puts the new item into the parent folder's cached file list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Linq;
using FileSystem;
using Folders;
using OneDrive;
using OneDrive.Plugin;
using OneDriveItems2;
using Uploads2;

// One Drive Business REST API
//  https://dev.onedrive.com/README.htm

namespace CloudUploads
{
    class ResumableUploadStream : HttpUploadBase
    {
        private Folder parentFolder;
        private string userId;
        private DateTime expires;
        private long startPos;
        private string uploadUrl;
        private long endPos;
        /// <summary>
        /// Shared by every instance and keyed by parent folder Id plus ":/" plus file name, so a
        /// later upload to the same target can find and delete an earlier session.
        /// </summary>
        static Dictionary<string, string> uploadSessions = new Dictionary<string, string>();
        private readonly long chunkSize;

        public ResumableUploadStream(
            Folder aFolder, Stream aStream, string aDestFilePath,
            long aDestFileSize, DateTime aDestFileCreationTime,
            DateTime aDestFileLastWriteTime, string aState)
            : base(aStream, aDestFilePath, aDestFileSize, aDestFileCreationTime, aDestFileLastWriteTime, aState)
        {
            // Chunk size grows with the file: a 2 GiB file uses 50 MiB ranges, a 600 MiB file 20
            // MiB, and anything up to 512 MiB uses 10 MiB.
            if (fileSize > 1024 * 1024 * 1024)
                chunkSize = 50 * 1024 * 1024;
            else
	            if (fileSize > 1024 * 1024 * 512)
                    chunkSize = 20 * 1024 * 1024;
                else
                    chunkSize = 10 * 1024 * 1024;

            parentFolder = aFolder;
            userId = (parentFolder.GetHost() as OneDriveProvider).GetUserId();
            expires = DateTime.MaxValue;

            //restore state
            State = aState;
            // A saved session can only be resumed when the stream can seek to the server's next
            // expected offset; otherwise State is cleared and the upload starts at byte 0.
            // Exceptions here are swallowed, leaving the default start of 0.
            if (!String.IsNullOrEmpty(State))
            {
                try
                {
                    if (contentStream.CanSeek)
                    {
                        if (!RestoreSession())
                        {
                            State = "";
                            startPos = 0;
                        }
                    }
                    else
                    {
                        State = "";
                        startPos = 0;
                    }
                }
                catch
                {
                }
            }
            else
            {
                startPos = 0;
            }
        }

        /// <summary>
        /// A GET on the session URL returns nextExpectedRanges; the leading digits of the first
        /// range become the resume offset, so "26214400-" gives startPos 26214400. The stream is
        /// moved there and the URL is reused as uploadUrl. Any failure returns false so the caller
        /// starts over.
        /// </summary>
        private Boolean RestoreSession()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    string respString = client.DownloadString(State);
                    Dictionary<string, object> jsonResponse = (new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }).Deserialize<Dictionary<string, object>>(respString);
                    string nextStart = Regex.Match(((ArrayList)jsonResponse["nextExpectedRanges"])[0] as string, "(^\\d+)").Result("${1}");
                    startPos = long.Parse(nextStart);
                    contentStream.Seek(startPos, SeekOrigin.Begin);
                    uploadUrl = State;
                    return true;
                }
            }
            catch (WebException ex)
            {
                using (var webStream = ex.Response.GetResponseStream())
                {
                    using (var reader = new StreamReader(webStream))
                    {
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Expands Replace with the groups of the first case-insensitive, single-line match of
        /// tRegex in Page, or returns "" when nothing matches.
        /// </summary>
        internal static string ExtractGroup(string Page, string tRegex, string Replace)
        {
            Regex regex = new Regex(tRegex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match match = regex.Match(Page);
            if (match.Success)
            {
                return match.Result(Replace);
            }
            return "";
        }

        private bool CreateUploadSession()
        {
            try
            {
                // Asks the server to replace any same-named item and to keep the local creation
                // and modification times, written in round-trip "o" format.
                string requestString = "{\"item\": {\"@name.conflictBehavior\": \"replace\" , \"fileSystemInfo\": {\"createdDateTime\" : \"" + this.createdDate.ToString("o") + "\", \"lastModifiedDateTime\" : \"" + this.modifiedDate.ToString("o") + "\"}}}";
                OneDriveProvider provider = parentFolder.GetHost() as OneDriveProvider;
                // we generate uploadSesstion for every filename
                Dictionary<string, object> jsonResponse = provider.PostDictionary((parentFolder as OneDriveFolder).GetItemPath() + ":/" + fileName + ":/" + provider.GetDrivePrefix() + "createUploadSession", requestString, "POST");

                uploadUrl = (string)jsonResponse["uploadUrl"];
                DateTime ExpirationDateTime;


                // If the expiry text does not parse, TryParse leaves DateTime.MinValue in expires.
                DateTime.TryParse((string)jsonResponse["expirationDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out ExpirationDateTime);
                expires = ExpirationDateTime;
                // Storing the URL in State is what lets RestoreSession resume it later; the static
                // map entry is what a 409 retry looks up.
                State = uploadUrl;
                uploadSessions[parentFolder.Id + ":/" + fileName] = uploadUrl;
            }
            catch (WebException ex)
            {
                string iHash = parentFolder.Id + ":/" + fileName;
                // upload session already exists, so delete it and create a new one
                if (!ex.Message.Contains("409") || !uploadSessions.ContainsKey(iHash) ||
                    !DeleteUploadSession(uploadSessions[iHash]))
                {
                    using (var webStream = ex.Response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(webStream))
                        {
                        }
                    }
                    // The WebException leaves this method, since the general catch below does not
                    // handle exceptions thrown from this handler.
                    throw;
                }
                return CreateUploadSession();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public override Boolean Execute()
        {
            if (String.IsNullOrEmpty(uploadUrl))
            {
                if (!CreateUploadSession())
                    return false;
            }
            return UploadNextChunk(); 
        }

        private Boolean UploadNextChunk()
        {
            request = null;
            requestStream = null;
            try
            {
                // For a 10 MiB chunk starting at 0, endPos is 10485759. For a 15000000-byte file,
                // the second range starting at 10485760 is clamped to end at 14999999.
                endPos = startPos + chunkSize - 1;
                if (endPos > fileSize - 1)
                    endPos = fileSize - 1;
                // Progress counters restart at the range start, so bytes already accepted by the
                // server count as done.
                bytesDone = startPos;
                sessionBytes = startPos;

                Uri url = new Uri(uploadUrl);
                ServicePoint Sp = ServicePointManager.FindServicePoint(url);
                Sp.Expect100Continue = false;


                // Tokens carried in the session URL's query are removed from the URL and sent as
                // Authorization and X-PROOF_TOKEN headers instead; the removal matches only the
                // "&name=value" form.
                NameValueCollection parameters = System.Web.HttpUtility.ParseQueryString(url.Query);
                string sLogin_proofkey = parameters["prooftoken"];
                string sAuth_bearer = parameters["access_token"];
                string uploadUrl2 = uploadUrl;
                if (!String.IsNullOrEmpty(sLogin_proofkey))
                    uploadUrl2 = uploadUrl2.Replace("&prooftoken=" + sLogin_proofkey, "");
                if (!String.IsNullOrEmpty(sAuth_bearer))
                    uploadUrl2 = uploadUrl2.Replace("&access_token=" + sAuth_bearer, "");

                request = (HttpWebRequest)(WebRequest.Create(uploadUrl2));



                if (!String.IsNullOrEmpty(sAuth_bearer))
                    request.Headers.Add("Authorization", "bearer " + sAuth_bearer);
                if (!String.IsNullOrEmpty(sLogin_proofkey))
                    request.Headers.Add("X-PROOF_TOKEN", sLogin_proofkey);
                // The length must equal the range exactly, because buffering is off below and the
                // body is streamed as written; e.g. "bytes 0-10485759/15000000" with a length of
                // 10485760.
                request.ContentLength = (endPos - startPos + 1);
                request.Headers.Add("Content-Range", "bytes " + startPos.ToString() + "-" + endPos.ToString() + "/" + fileSize.ToString());
                request.Method = "PUT";
                request.KeepAlive = true;
                request.ReadWriteTimeout = 260000;
                request.Timeout = 86400000;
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

        /// <summary>
        /// Reads at most 40960 bytes and stops at endPos by using the stream's own position. At
        /// position 10485700 with endPos 10485759 it reads 60 bytes, and once the range is done it
        /// returns 0.
        /// </summary>
        protected override int ReadNextChunk()
        {
            long bytesToCopy = endPos - contentStream.Position + 1;
            if (bytesToCopy > 0)
                return contentStream.Read(buffer, 0, bytesToCopy > 40960 ? 40960 : (int)bytesToCopy);
            return 0;
        }

        /// <summary>
        /// Turns the final JSON response into a OneDriveItem and, under a lock on the folder's
        /// cached list, replaces any same-named entry with it before marking the transfer inactive.
        /// </summary>
        protected override Boolean IsValidResponse(string n4VIh5SDtaUd)
        {
            Dictionary<string, object> jsonResponse = (new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }).Deserialize<Dictionary<string, object>>(n4VIh5SDtaUd);
            OneDriveItem newFile = new OneDriveItem(jsonResponse, parentFolder);
            if (parentFolder.GetFiles() != null)
            {
                lock (parentFolder.GetFiles())
                {
                    FileEntry file = parentFolder.GetFiles().Find(f => f.Name == newFile.Name);
                    if (file != null)
                        parentFolder.GetFiles().Remove(file);

                    parentFolder.GetFiles().Add(newFile);
                }
            }
            SetActive(false);
            return true;
        }

        protected override void OnErrorResponse(string n4VIh5SDtaUd, WebResponse cRWOaaPUTW)
        {
            base.OnErrorResponse(n4VIh5SDtaUd, cRWOaaPUTW);
            // Pulls "code" and "message" out of the raw error text; when a code is present, the
            // error is raised as "code: message".
            string code = ExtractGroup(n4VIh5SDtaUd, "\"code\":\\s*\"([^\"]+)", "${1}");
            string message = ExtractGroup(n4VIh5SDtaUd, "\"message\":\\s*\"([^\"]+)", "${1}");
            if (code.Length > 0)
                throw new Exception(code + ": " + message);
        }

        protected override void FinishUpload()
        {
            try
            {
                // The next range starts right after the one just written; reaching fileSize means
                // the final chunk went out.
                startPos = endPos + 1;

                // on 100%
                if (startPos >= fileSize)
                {
                    // The finished target's session is dropped from the shared map before the base
                    // class handles the final response.
                    if (uploadSessions.ContainsKey(parentFolder.Id + ":/" + fileName))
                        uploadSessions.Remove(parentFolder.Id + ":/" + fileName);

                    base.FinishUpload();
                }
                else
                {
                    try
                    {
                        // For an intermediate chunk, the request stream is closed, and the
                        // response is read fully and discarded before the next range's PUT is
                        // opened. If that PUT cannot start, the failure goes to HandleError.
                        requestStream.Close();
                        using (WebResponse response = request.GetResponse())
                        {
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                using (StreamReader readStream = new StreamReader(responseStream))
                                {
                                    readStream.ReadToEnd();
                                    response.Close();
                                    readStream.Close();
                                    responseStream.Close();
                                    if (!UploadNextChunk())
                                        HandleError(new Exception("chunk error"));
                                }
                            }
                        }
                    }
                    catch (WebException webEx)
                    {
                        // Without a response body the exception is rethrown unchanged. Otherwise
                        // OnErrorResponse may throw its own coded exception first, in which case
                        // the session reset below does not run.
                        if (webEx.Response == null) throw;
                        using (Stream errorStream = webEx.Response.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(errorStream))
                            {
                                string errorText = reader.ReadToEnd();
                                OnErrorResponse(errorText, webEx.Response);
                                Console.WriteLine(errorText);
                                uploadUrl = "";
                                startPos = 0;
                                State = "";
                            }
                        }
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure while finishing a chunk ends up in HandleError rather than
                // escaping.
                HandleError(ex);
            }
        }

        /// <summary>
        /// Sends an authenticated DELETE to the session URL and drops this target's entry from the
        /// shared map; any failure returns false and leaves the entry in place.
        /// </summary>
        private Boolean DeleteUploadSession(string sessionUrl)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers.Add("Authorization", "Bearer " + (parentFolder.GetHost() as OneDriveProvider).GetAccessToken());
                    client.UploadString(
                      sessionUrl, "DELETE", "");

                    if (uploadSessions.ContainsKey(parentFolder.Id + ":/" + fileName))
                        uploadSessions.Remove(parentFolder.Id + ":/" + fileName);

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only sessions for non-seekable streams are deleted, since the constructor resumes only
        /// seekable ones; a seekable upload's session is left on the server.
        /// </summary>
        public override void Cancel()
        {
            //delete
            if (!contentStream.CanSeek)
                DeleteUploadSession(uploadUrl);

            base.Cancel();
        }
    }
}
