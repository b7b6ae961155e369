/*
 * Uploads a file to a OneDrive for Business folder in byte-range chunks through an upload session.
 * The constructor picks a chunk size from the file size. When given a saved session URL and a
 * seekable stream, it asks that session for the next expected offset and seeks the stream there.
 * Execute opens a session if none exists and sends one chunk. FinishUpload then advances past the
 * chunk just sent and either completes the upload or reads the server reply and sends the next
 * chunk. A static dictionary shared by every instance maps folder id plus file name to the open
 * session URL, so a conflicting older session can be deleted and the upload restarted.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

using FileSystem;
using Folders;
using OneDriveForBusinessClient;
using Uploads2;

namespace CloudUpload
{
    internal class ResumableUploadStream : HttpUploadBase
    {
        /// <summary>
        /// Keys have the form folderId + ":/" + fileName and values are session URLs. An entry is
        /// removed when its upload completes or its session is deleted.
        /// </summary>
        static Dictionary<string, string> _uploadDic = new Dictionary<string, string>();
        Folder _folder;
        string _userId;
        DateTime expiresAt;
        long lastRangeUploaded;
        string tokenURL;
        long _chunkEnd;
        readonly long _chunkSize;

        public ResumableUploadStream(Folder folder, Stream st, string path, long size, DateTime createDate, DateTime modDate, string status ):base ( st,path,size,createDate,modDate,status)
        {
            // Larger files get larger chunks. A 600 MB file is over 512 MB but not over 1 GB, so
            // it is sent in 20 MB chunks; a 2 GB file uses 50 MB chunks.
            if (fileSize > 1024 * 1024 * 1024)
            {
                _chunkSize = 50 * 1024 * 1024;
            }
            else if (fileSize > 512  * 1024 * 1024 )
            {
                _chunkSize = 20 * 1024 * 1024;
            }
            else
            {
                _chunkSize = 10 * 1024 * 1024;
            }
            _folder = folder;
            // The host must be a OneDriveBusinessProvider; otherwise the "as" cast yields null and
            // reading UserId throws NullReferenceException.
            _userId = (_folder.GetHost() as OneDriveBusinessProvider).UserId;
            // Stays at MaxValue until StartUploadSession sets it from the server's
            // expirationDateTime.
            expiresAt = DateTime.MaxValue;
            State = status;

            // A non-empty status is treated as the URL of an earlier upload session to resume.
            if (!string.IsNullOrEmpty(State))
            {
                try
                {
                    // Resuming means seeking to the server's next expected offset, so a
                    // non-seekable stream drops the saved session. Execute then sees no tokenURL
                    // and opens a new session from byte 0.
                    if (contentStream.CanSeek)
                    {
                        if (!ResumeUploadSession())
                        {
                            State = "";
                            lastRangeUploaded = 0;
                        }
                    }
                    else
                    {
                        State = "";
                        lastRangeUploaded = 0;
                    }
                }
                catch     {      }
            }
            else
            {
                lastRangeUploaded = 0;
            }
        }
        /// <summary>
        /// GETs the session URL and reads the first entry of nextExpectedRanges. For "26214400-"
        /// the regex captures the leading digits 26214400, which become lastRangeUploaded and the
        /// stream position. Any failure returns false and the constructor restarts from 0.
        /// </summary>
        bool ResumeUploadSession()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    string s = client.DownloadString(State);
                    JavaScriptSerializer json_serializer = new JavaScriptSerializer();
                    json_serializer.MaxJsonLength = int.MaxValue;
                    Dictionary<string, object> res = json_serializer.Deserialize<Dictionary<string, object>>(s);
                    string nextRange = ((ArrayList)res["nextExpectedRanges"])[0] as string;
                    string lastRangeString = new Regex(@"(^\d+)").Match(nextRange).Result("${1}");
                     
                    lastRangeUploaded = long.Parse(lastRangeString);
                    contentStream.Seek(lastRangeUploaded, SeekOrigin.Begin);
                    tokenURL = State;
                    return true;
                }
            }
            catch (WebException e)
            {
                using (Stream stream = e.Response.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Creates a session with conflictBehavior "replace" and the file's creation and
        /// modification times in round-trip "o" format. The returned uploadUrl becomes both
        /// tokenURL and State, and is recorded in the shared dictionary.
        /// </summary>
        bool StartUploadSession()
        {
            string payload;
            Dictionary<string, object> res;
            DateTime et;
            string dictItem;

            try
            {
                 payload = @"{""item"": {""@name.conflictBehavior"": ""replace"" , ""fileSystemInfo"": {""createdDateTime"" : """ + createdDate.ToString("o") + @""", ""lastModifiedDateTime"" : """ + modifiedDate.ToString("o") + @"""}}}";
                res = (_folder.GetHost() as OneDriveBusinessProvider).PostJsonObject((_folder as OneDriveStorage2.OneDriveItem).GetApiPath() + ":/" + fileName + ":/createUploadSession", payload, "POST");
                tokenURL = (string)res["uploadUrl"];
                // If parsing fails, et is DateTime.MinValue and expiresAt takes that value.
                DateTime.TryParse((string)res["expirationDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out et);
                expiresAt = et;
                State = tokenURL;
                _uploadDic[_folder.Id + @":/" + fileName] = tokenURL;
            }
            catch (WebException e)
            {
                dictItem = _folder.Id + @":/" + fileName;
                // On a 409 with a recorded session for the same file, the old session is deleted
                // and the call retries. DeleteUpload removes the key, so a second 409 finds no
                // entry and falls through to the rethrow instead of recursing again.
                if (e.Message.Contains("409") && _uploadDic.ContainsKey(dictItem) && DeleteUpload(_uploadDic[dictItem]))
                {
                    return StartUploadSession();
                }
                else
                {
                    using (Stream stream = e.Response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(stream))
                        {
                        }
                    }
                    // Other WebExceptions reach Execute's caller, while non-web exceptions make
                    // this method return false.
                    throw;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public override bool Execute()
        {

            if (string.IsNullOrEmpty(tokenURL))
            {
                if (!StartUploadSession()) return false;
            }
            return WriteChunk();
        }
        /// <summary>
        /// Opens a PUT for one chunk and starts streaming it. With 10 MB chunks (10485760) and a 25
        /// MB file (26214400), the first chunk is 0-10485759. The third chunk starts at 20971520,
        /// and its end of 31457279 is capped to 26214399.
        /// </summary>
        bool WriteChunk()
        {
            request = null;
            requestStream = null;
            try
            {
                _chunkEnd = lastRangeUploaded + _chunkSize - 1;
                if (_chunkEnd > fileSize - 1) _chunkEnd = fileSize - 1;
                // Progress counters inherited from the base class start at the offset already on
                // the server.
                bytesDone = lastRangeUploaded;
                sessionBytes = lastRangeUploaded;
                Uri URI = new Uri(tokenURL);
                System.Net.ServicePointManager.FindServicePoint(URI).Expect100Continue = false;
                var queryString = HttpUtility.ParseQueryString(URI.Query);
                string prooftoken = queryString["prooftoken"];
                string accessToken = queryString["access_token"];
                string url = tokenURL;
                // Any proof token and access token in the session URL's query are stripped from
                // the URL and sent as headers instead.
                if (!string.IsNullOrEmpty(prooftoken))
                {
                    url = url.Replace("&prooftoken=" + prooftoken, "");
                }
                if (!string.IsNullOrEmpty(accessToken))
                {
                    url = url.Replace("&access_token=" + accessToken, "");
                }

                request = (HttpWebRequest)WebRequest.Create(url);
                if (!string.IsNullOrEmpty(accessToken))
                    request.Headers.Add("Authorization", "bearer " + accessToken);
                if (!string.IsNullOrEmpty(prooftoken))
                    request.Headers.Add("X-PROOF_TOKEN", prooftoken);

                // The range is inclusive, so the length is end minus start plus one. This gives,
                // for example, "bytes 0-10485759/26214400".
                request.ContentLength = _chunkEnd - lastRangeUploaded + 1;
                request.Headers.Add("Content-Range", "bytes " + lastRangeUploaded.ToString() + "-" + _chunkEnd.ToString() + "/" + fileSize.ToString());
                request.Method = "PUT";
                request.KeepAlive = true;
                // ReadWriteTimeout is 260000 ms and the overall Timeout is 24 hours.
                request.ReadWriteTimeout = 26 * 10000;
                request.Timeout = 24 * 60 * 60 * 1000;
                // Without write buffering, the body streams straight to the connection, which
                // needs ContentLength set beforehand.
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
        /// Reads at most 40960 bytes and never past _chunkEnd, measured from the stream's current
        /// position. At position 10465280 with end 10485759, only 20480 bytes remain. Once the
        /// position passes _chunkEnd it returns 0.
        /// </summary>
        protected override int ReadNextChunk()
        {
            long bytesToRead = _chunkEnd - contentStream.Position + 1;
            if (bytesToRead > 0)
            {
                return contentStream.Read(buffer, 0, bytesToRead > 40960 ? 40960 : (int)bytesToRead);
            }
            return 0;
        }

      

        /// <summary>
        /// Parses the final item JSON and replaces any same-named entry in the folder's cached file
        /// list. This is done while holding a lock on that list.
        /// </summary>
        protected override bool IsValidResponse(string s)
        {
            var json_serializer = new JavaScriptSerializer();
            json_serializer.MaxJsonLength = int.MaxValue;
            var o = json_serializer.Deserialize<Dictionary<string, object>>(s);
            var newFile = new OneDriveItems.OneDriveItem(o, _folder);
            if (_folder.GetFiles() != null)
            {
                lock (_folder.GetFiles())
                {
                    FileEntry found = _folder.GetFiles().Find(delegate (FileEntry f)
                    {
                        return (f.Name == newFile.Name);
                    });
                    if (found != null) _folder.GetFiles().Remove(found);
                    _folder.GetFiles().Add(newFile);
                }
            }
            SetActive(false);
            return true;
        }

        /// <summary>
        /// Returns Replacement expanded with the groups of the first case-insensitive match, or ""
        /// when nothing matches.
        /// </summary>
        internal static string MatchFirstGroup(string HTML, string Pattern, string Replacement)
        {
            Regex RE = new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Match M = RE.Match(HTML);
            if (M.Success)
            {
                return M.Result(Replacement);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Pulls "code" and "message" out of the error JSON text by regex. When a code is present
        /// it throws them combined, such as "code: message".
        /// </summary>
        protected override void OnErrorResponse(string s, WebResponse response)
        {
            base.OnErrorResponse(s, response);
            var code = MatchFirstGroup(s, "\"code\":\\s*\"([^\"]+)", "${1}");
            var message = MatchFirstGroup(s, "\"message\":\\s*\"([^\"]+)", "${1}");
            if (code.Length > 0) throw new Exception(code + ": " + message);
        }

        /// <summary>
        /// Marks the chunk as sent. After the last byte, it clears the dictionary entry and lets
        /// the base class finish. Otherwise it closes the request stream, reads and discards the
        /// server reply to complete this PUT, and sends the next chunk.
        /// </summary>
        protected override void FinishUpload()
        {
            try
            {
                lastRangeUploaded = _chunkEnd + 1;
                if (lastRangeUploaded >= fileSize)
                {
                    if (_uploadDic.ContainsKey(_folder.Id + @":/" + fileName))
                    {
                        _uploadDic.Remove(_folder.Id + @":/" + fileName);
                    }
                    base.FinishUpload();
                }
                else
                {
                    WebResponse webResponse = null;
                    try
                    {
                        requestStream.Close();
                        webResponse = request.GetResponse();

                        Stream incomingStream = webResponse.GetResponseStream();
                        StreamReader reader = new StreamReader(incomingStream);
                        reader.ReadToEnd();
                        webResponse.Close();
                        reader.Close();
                        incomingStream.Close();
                        if (!WriteChunk())  // next chunk
                        {
                            HandleError(new Exception("chunk error"));
                        }
                    }
                    catch (WebException e)
                    {
                        // With no response body to read, the exception goes straight to the outer
                        // catch and HandleError.
                        if (e.Response == null) throw;
                        using (Stream stream = e.Response.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(stream))
                            {
                                var html = sr.ReadToEnd();
                                OnErrorResponse(html, e.Response);
                                Console.WriteLine(html);
                                // The session is forgotten, so a later Execute opens a fresh one
                                // starting at byte 0.
                                tokenURL = string.Empty; lastRangeUploaded = 0; State = "";
                            }
                        }
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                HandleError(e);
            }
        }
        /// <summary>
        /// Sends DELETE with a bearer token from the provider and drops this file's dictionary key.
        /// Any exception yields false.
        /// </summary>
        bool DeleteUpload(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers.Add("Authorization", "Bearer " + (_folder.GetHost() as OneDriveBusinessProvider).GetValidAccessToken());
                    client.UploadString(url, "DELETE", "");
                    if (_uploadDic.ContainsKey(_folder.Id + @":/" + fileName))
                    {
                        _uploadDic.Remove(_folder.Id + @":/" + fileName);
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A seekable stream's session is kept on the server so the constructor can resume it
        /// through State. A non-seekable stream cannot be resumed, so its session is deleted.
        /// </summary>
        public override void Cancel()
        {
            if (!contentStream.CanSeek)
            {
                DeleteUpload(tokenURL);
            }
            base.Cancel();
        }
    }
}
