/*
 * Represents one file stored in the Box cloud service and carries out file operations against the
 * Box 2.0 REST API. An instance is built from the JSON dictionary Box returns for a file.
 * ApplyProperties copies the name, id, parent reference, timestamps, size, SHA-1, shared link and
 * lock state into fields, and rename, timestamp update and move send the server's reply back
 * through it so local state follows the server. Requests take their bearer token and sending
 * method from the hosting BoxProvider. Errors are caught and come back as a FailureResult, false,
 * null or an empty string rather than as exceptions.
 */
using FileSystem;
using Results2;
using Download2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using Folders;
using Hashing;
using Identity;
using System.Diagnostics;
using Core;
using System.Web.Script.Serialization;
using BoxStorage2;
using System.Globalization;
using BoxDownloads;
using Http;
using Errors;
using BoxStorage;

namespace BoxFiles
{
    /// <summary>
    /// The lock fields drive GetKind and GetDescription. The thumbnail field keeps the image bytes
    /// after the first successful GetContent call, so later calls skip the network.
    /// </summary>
    class BoxFile : FileEntry
    {

        /// <summary>
        /// Holds the "shared_link" object exactly as Box returned it, or null when the key is
        /// absent or is not an object. CreateSharedLink reads this value and replaces it.
        /// </summary>
        private Dictionary<String, Object> sharedLink;
        /// <summary>
        /// SHA-1 digest reported by Box, used by GetKeyForScope. It is null when the response has
        /// no "sha1" key.
        /// </summary>
        private string sha1;
        /// <summary>
        /// PNG thumbnail bytes, null until a GetContent request returns 200. Each request attempt
        /// clears it first, so a failed attempt leaves it null.
        /// </summary>
        private byte[] thumbnail;
        /// <summary>
        /// True only when the last applied properties held a non-null "lock" entry. ApplyProperties
        /// resets it to false on every call.
        /// </summary>
        private bool isLocked;
        /// <summary>
        /// Assigned only in the locked branch of ApplyProperties; an unlocked response leaves its
        /// earlier value in place.
        /// </summary>
        private string lockDescription;

        /// <summary>
        /// WriteLocked when the file is locked, None otherwise. This overrides whatever the base
        /// class stores through SetKind.
        /// </summary>
        public override CollaborationRole GetKind()
        {
            bool unlocked = !this.isLocked;
            CollaborationRole result;
            if (unlocked)
            {
                result = CollaborationRole.None;
            }
            else
            {
                result = CollaborationRole.WriteLocked;
            }
            return result;
        }

        protected override void SetKind(CollaborationRole kind)
        {
            base.SetKind(kind);
        }

        /// <summary>
        /// Lock text prefixed with the file name, or null if the file has never been seen locked.
        /// </summary>
        public override string GetDescription()
        {
            return this.lockDescription;
        }

        internal bool GetIsLocked()
        {
            return this.isLocked;
        }

        internal string GetSha1()
        {
            return this.sha1;
        }
        internal Dictionary<String, Object> GetSharedLink()
        {
            return this.sharedLink;
        }

        /// <summary>
        /// Casts other to BoxFile, so a node of any other type throws InvalidCastException after
        /// the base copy has already run. The shared-link dictionary is assigned by reference, so
        /// both objects then hold the same instance. The cached thumbnail is not copied.
        /// </summary>
        public override void CopyFrom(StorageNode other)
        {
            base.CopyFrom(other);
            this.isLocked = ((BoxFile)other).GetIsLocked();
            this.sha1 = ((BoxFile)other).GetSha1();
            this.sharedLink = ((BoxFile)other).GetSharedLink();
            this.lockDescription = ((BoxFile)other).GetDescription();
        }

        /// <summary>
        /// Parent and host come from folder, so folder must not be null. Both are set before
        /// ApplyProperties runs.
        /// </summary>
        public BoxFile(Dictionary<string, Object> properties, Folder folder)
        {
            this.parentFolder2 = folder;
            this.SetHost(folder.GetHost());
            this.ApplyProperties(properties);
        }

        /// <summary>
        /// Without a parent folder, Rename, IsChangedBetween, Delete, MoveTo and CopyTo return
        /// false until GetDisplayPath assigns one.
        /// </summary>
        public BoxFile(Dictionary<string, Object> properties, BoxProvider provider)
        {
            this.parentFolder2 = null;
            this.SetHost(provider);
            this.ApplyProperties(properties);
        }

        /// <summary>
        /// When there is no parent but GetName() has a value, a BoxFolder is built from that value
        /// and the host provider and kept as parentFolder2. This also lets the mutating methods
        /// pass their null-parent check from then on. The path is the parent's display path plus
        /// "/" plus Name: a parent path "/Docs" and Name "a.txt" give "/Docs/a.txt".
        /// </summary>
        public override string GetDisplayPath()
        {
            bool parentMissing = this.parentFolder2 == null && this.GetName() != null;
            if (parentMissing)
            {
                this.parentFolder2 = new BoxFolder(this.GetName(), (BoxProvider)this.GetHost());
            }
            bool hasParent = this.parentFolder2 != null;
            string result;
            if (hasParent)
            {
                result = this.parentFolder2.GetDisplayPath() + "/" + this.Name;
            }
            else
            {
                result = this.Name;
            }
            return result;
        }

        /// <summary>
        /// Reads the file's current JSON with GET files/{id} and returns the whole dictionary
        /// without applying it to this object. Any failure, including a bad token or unparsable
        /// JSON, returns null.
        /// </summary>
        public override Dictionary<String, Object> GetDetails()
        {
            Dictionary<String, Object> dictionary;
            using (WebClient webClient = new WebClient())
            {
                string json = "";
                try
                {
                    webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
                    webClient.Headers.Add("Authorization", "Bearer " + ((BoxProvider)this.GetHost()).GetAccessToken());
                    json = ((BoxProvider)this.GetHost()).SendGetRequest(webClient, "https://api.box.com/2.0/files/" + this.Id);
                    JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                    // Raising the limit to int.MaxValue keeps large responses from exceeding the
                    // serializer's default maximum length.
                    javaScriptSerializer.MaxJsonLength = 2147483647;
                    Dictionary<string, Object> details = javaScriptSerializer.Deserialize<Dictionary<string, Object>>(json);
                    dictionary = details;
                }
                catch (Exception)
                {
                    dictionary = null;
                }
            }
            return dictionary;
        }

        /// <summary>
        /// The keys "name", "id", "parent", "content_created_at", "content_modified_at" and "size"
        /// are read with the indexer, so a missing key throws KeyNotFoundException. The
        /// constructors let that escape; the network methods catch it. "sha1", "shared_link" and
        /// "lock" are optional.
        /// </summary>
        private void ApplyProperties(Dictionary<string, Object> d)
        {
            bool hasSha1 = d.ContainsKey("sha1");
            if (hasSha1)
            {
                this.sha1 = (string)d["sha1"];
            }
            else
            {
                this.sha1 = null;
            }
            bool hasSharedLink = d.ContainsKey("shared_link");
            if (hasSharedLink)
            {
                this.sharedLink = (d["shared_link"] as Dictionary<string, Object>);
            }
            else
            {
                this.sharedLink = null;
            }
            this.Name = (string)d["name"];
            this.Id = (string)d["id"];
            // A null "parent" passes the parent folder's Id to SetName when a parent folder is
            // known and skips SetName otherwise. A present "parent" object passes its "id"
            // instead.
            bool noParent = d["parent"] == null;
            if (noParent)
            {
                bool hasParentFolder = this.GetParentFolder() != null;
                if (hasParentFolder)
                {
                    this.SetName(this.GetParentFolder().Id);
                }
            }
            else
            {
                Dictionary<string, Object> parent = (Dictionary<string, Object>)d["parent"];
                this.SetName((string)parent["id"]);
            }
            DateTime date;
            // A null or unparsable string makes TryParse fail and leave date at DateTime.MinValue.
            // RoundtripKind keeps the UTC or offset kind of ISO 8601 strings.
            DateTime.TryParse((string)d["content_created_at"], null, DateTimeStyles.RoundtripKind, out date);
            base.SetCreatedAt(date);
            DateTime.TryParse((string)d["content_modified_at"], null, DateTimeStyles.RoundtripKind, out date);
            base.SetModifiedAt(date);
            // Going through ToString lets long.Parse accept whatever numeric type the serializer
            // produced for "size".
            this.Size = long.Parse(d["size"].ToString());
            // Cleared before checking "lock", so a response without a lock unlocks a file that was
            // locked before.
            this.isLocked = false;
            bool hasLock = d.ContainsKey("lock") && d["lock"] != null;
            if (hasLock)
            {
                this.isLocked = true;
                Dictionary<string, Object> lockProperties = d["lock"] as Dictionary<string, Object>;
                this.lockDescription = this.BuildLockDescription(lockProperties);
                bool hasDescription = !string.IsNullOrEmpty(this.lockDescription);
                if (hasDescription)
                {
                    // A file "report.pdf" with built text "Locked by …" gets "report.pdf", a
                    // newline, and that text. When the built text is empty, lockDescription stays
                    // empty.
                    this.lockDescription = this.Name + Environment.NewLine + this.lockDescription;
                }
            }
        }

        /// <summary>
        /// Builds localized lock text from the lock object's fields. The result is empty whenever
        /// the creator name is missing or empty, whatever the other fields hold.
        /// </summary>
        private string BuildLockDescription(Dictionary<string, object> lockProperties)
        {
            DateTime parsed;
            bool downloadPrevented = false;
            string lockedBy = null;
            bool hasDownloadFlag = lockProperties.ContainsKey("is_download_prevented") && lockProperties["is_download_prevented"] != null;
            if (hasDownloadFlag)
            {
                bool.TryParse(lockProperties["is_download_prevented"].ToString(), out downloadPrevented);
            }
            // DateTime.MaxValue marks "no expiry"; any value that is not MaxValue selects the
            // LOCKEDUNTIL text.
            DateTime expiresAt = DateTime.MaxValue;
            bool hasExpiry = lockProperties.ContainsKey("expires_at") && lockProperties["expires_at"] != null;
            if (hasExpiry)
            {
                // A failed parse leaves parsed at DateTime.MinValue. That is not MaxValue, so the
                // lock is still reported with an expiry time.
                DateTime.TryParse((string)lockProperties["expires_at"], null, DateTimeStyles.RoundtripKind, out parsed);
                expiresAt = parsed;
            }
            bool hasCreator = lockProperties.ContainsKey("created_by") && lockProperties["created_by"] != null;
            if (hasCreator)
            {
                // The parameter variable is reused to point at the creator object; no lock fields
                // are read after this.
                lockProperties = (lockProperties["created_by"] as Dictionary<string, Object>);
                lockedBy = (lockProperties["name"] as string);
            }
            string result = "";
            bool hasLockedBy = !string.IsNullOrEmpty(lockedBy);
            if (hasLockedBy)
            {
                // The lines come out in this order: LOCKEDBY with the name, then DOWNLOADLOCKED if
                // downloads are blocked, then either LOCKEDUNTIL or LOCKEDINDEFINITELY. There is
                // no newline after the last line.
                result = Configuration2.Localizer.GetInstance().Format("LOCKEDBY", new string[]
				{
					lockedBy
				}) + Environment.NewLine;
                if (downloadPrevented)
                {
                    result = result + Configuration2.Localizer.GetInstance()["DOWNLOADLOCKED"] + Environment.NewLine;
                }
                bool expires = expiresAt != DateTime.MaxValue;
                if (expires)
                {
                    // ToLocalTime converts a UTC-kind expiry into the machine's time zone before
                    // formatting with the current culture.
                    result += Configuration2.Localizer.GetInstance().Format("LOCKEDUNTIL", new string[]
					{
						expiresAt.ToLocalTime().ToString()
					});
                }
                else
                {
                    result += Configuration2.Localizer.GetInstance()["LOCKEDINDEFINITELY"];
                }
            }
            return result;
        }

        /// <summary>
        /// Renames the file by sending a PUT to files/{id} with a new "name". The reply is applied,
        /// so Name and the other fields reflect the server. There is no parent check beyond the
        /// null test, and any exception becomes a FailureResult with its message.
        /// </summary>
        public override Result Rename(string name)
        {
            bool noParent = this.parentFolder2 == null;
            Result result;
            if (noParent)
            {
                result = false;
            }
            else
            {
                using (WebClient webClient = new WebClient())
                {
                    try
                    {
                        JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                        javaScriptSerializer.MaxJsonLength = 2147483647;
                        // The quoted result goes directly after "name": with no added quotes, so
                        // Quote must return a complete JSON string literal, quotes included.
                        name = JsonEncoder.Quote(name);
                        string body = "{\"name\": " + name + "}";
                        webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
                        webClient.Headers.Add("Authorization", "Bearer " + ((BoxProvider)this.GetHost()).GetAccessToken());
                        string response = ((BoxProvider)this.GetHost()).SendRequest(webClient, "https://api.box.com/2.0/files/" + this.Id, "PUT", body);
                        Dictionary<string, object> details = javaScriptSerializer.Deserialize<Dictionary<string, object>>(response);
                        this.ApplyProperties(details);
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        result = new FailureResult(ex.Message);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Despite its name, this sends the given timestamps to Box with a PUT of modified_at and
        /// created_at, then applies the reply. It returns true on success and false when there is
        /// no parent or any step throws. The "o" format writes ISO 8601; a DateTime of Unspecified
        /// kind is written without an offset.
        /// </summary>
        public override bool IsChangedBetween(DateTime created, DateTime modified)
        {
            bool noParent = this.parentFolder2 == null;
            bool result;
            if (noParent)
            {
                result = false;
            }
            else
            {
                using (WebClient webClient = new WebClient())
                {
                    try
                    {
                        string body = "{\"modified_at\": \"" + modified.ToString("o") + "\", \"created_at\": \"" + created.ToString("o") + "\"}";
                        webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        webClient.Headers.Add("Authorization", "Bearer " + ((BoxProvider)this.GetHost()).GetAccessToken());
                        string response = ((BoxProvider)this.GetHost()).SendRequest(webClient, "https://api.box.com/2.0/files/" + this.Id, "PUT", body);
                        JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                        javaScriptSerializer.MaxJsonLength = 2147483647;
                        Dictionary<string, object> details = javaScriptSerializer.Deserialize<Dictionary<string, object>>(response);
                        this.ApplyProperties(details);
                        result = true;
                    }
                    catch
                    {
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sends DELETE files/{id}. Only after the request succeeds is this object removed from its
        /// parent's file list. If the request throws, the list is left as it was and a
        /// FailureResult is returned.
        /// </summary>
        public override Result Delete()
        {
            bool noParent = this.parentFolder2 == null;
            Result result;
            if (noParent)
            {
                result = false;
            }
            else
            {
                using (WebClient webClient = new WebClient())
                {
                    try
                    {
                        webClient.Headers.Add("Authorization", "Bearer " + ((BoxProvider)this.GetHost()).GetAccessToken());
                        ((BoxProvider)this.GetHost()).SendRequest(webClient, "https://api.box.com/2.0/files/" + this.Id, "DELETE", "");
                        // GetFiles may be null when the parent's contents have not been listed; in
                        // that case there is nothing to remove.
                        bool parentListed = this.parentFolder2 != null && this.parentFolder2.GetFiles() != null;
                        if (parentListed)
                        {
                            this.parentFolder2.GetFiles().Remove(this);
                        }
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        result = new FailureResult(ex.Message);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false when there is no parent or when target equals GetParentFolder() under ==.
        /// Otherwise it changes the file's parent on Box and updates both local file lists.
        /// </summary>
        public override Result MoveTo(Folder target)
        {
            bool noParent = this.parentFolder2 == null;
            Result result;
            if (noParent)
            {
                result = false;
            }
            else
            {
                bool sameFolder = target == this.GetParentFolder();
                if (sameFolder)
                {
                    result = false;
                }
                else
                {
                    using (WebClient webClient = new WebClient())
                    {
                        try
                        {
                            // A file with the same name in the target is deleted first, and that
                            // result is not checked. A failure of the later PUT does not restore
                            // it.
                            FileEntry existing = target.FindFile(this.Name);
                            if (existing != null)
                            {
                                existing.Delete();
                            }
                            // target.Id is inserted without quotes, so it appears in the body as a
                            // bare JSON value.
                            string body = "{\"parent\": { \"id\": " + target.Id + "} }";
                            webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                            webClient.Headers.Add("Authorization", "Bearer " + ((BoxProvider)this.GetHost()).GetAccessToken());
                            string response = ((BoxProvider)this.GetHost()).SendRequest(webClient, "https://api.box.com/2.0/files/" + this.Id, "PUT", body);
                            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                            javaScriptSerializer.MaxJsonLength = 2147483647;
                            Dictionary<string, object> details = javaScriptSerializer.Deserialize<Dictionary<string, object>>(response);
                            // parentFolder2 still refers to the old folder at this point, so the
                            // removal below acts on the old folder's list before the field is
                            // reassigned.
                            this.ApplyProperties(details);
                            bool parentListed = this.parentFolder2 != null && this.parentFolder2.GetFiles() != null;
                            if (parentListed)
                            {
                                this.parentFolder2.GetFiles().Remove(this);
                            }
                            this.parentFolder2 = target;
                            bool targetListed = target.GetFiles() != null;
                            if (targetListed)
                            {
                                target.GetFiles().Add(this);
                            }
                            result = true;
                        }
                        catch (Exception ex)
                        {
                            result = new FailureResult(ex.Message);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Asks Box to copy the file with POST files/{id}/copy into target. The reply becomes a new
        /// BoxFile parented to target and is added to target's list when that list is loaded. This
        /// object itself is unchanged. The same-folder and same-name handling follow MoveTo.
        /// </summary>
        public override Result CopyTo(Folder target)
        {
            bool noParent = this.parentFolder2 == null;
            Result result;
            if (noParent)
            {
                result = false;
            }
            else
            {
                bool sameFolder = target == this.GetParentFolder();
                if (sameFolder)
                {
                    result = false;
                }
                else
                {
                    using (WebClient webClient = new WebClient())
                    {
                        try
                        {
                            FileEntry existing = target.FindFile(this.Name);
                            if (existing != null)
                            {
                                existing.Delete();
                            }
                            string body = "{\"parent\": {\"id\" : " + target.Id + "}}";
                            webClient.Headers.Add("Authorization", "Bearer " + ((BoxProvider)this.GetHost()).GetAccessToken());
                            string response = ((BoxProvider)this.GetHost()).SendRequest(webClient, "https://api.box.com/2.0/files/" + this.Id + "/copy", "POST", body);
                            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                            javaScriptSerializer.MaxJsonLength = 2147483647;
                            Dictionary<string, object> dictionary = javaScriptSerializer.Deserialize<Dictionary<string, object>>(response);
                            BoxFile copy = new BoxFile(dictionary, target);
                            bool targetListed = target.GetFiles() != null;
                            if (targetListed)
                            {
                                target.GetFiles().Add(copy);
                            }
                            result = true;
                        }
                        catch (Exception ex)
                        {
                            result = new FailureResult(ex.Message);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a BoxFileDownloader for this file; message is left untouched.
        /// </summary>
        public override StreamTransfer OpenStream(ref string message)
        {
            return new BoxFileDownloader(this, null);
        }

        /// <summary>
        /// Returns the file's PNG thumbnail, asking for at least 128×128, or null. Bytes are cached
        /// after a 200 response. A null result is not cached, so the next call tries again.
        /// </summary>
        public override Byte[] GetContent()
        {
            bool cached = this.thumbnail != null;
            Byte[] result;
            if (cached)
            {
                result = this.thumbnail;
            }
            else
            {
                try
                {
                    int attempts = 0;
                    HttpWebResponse httpWebResponse;
                    Stream responseStream;
                    // A 202 Accepted reply means the thumbnail is still being generated. The loop
                    // waits Retry-After seconds plus one and tries again, so "2" sleeps 3000 ms. A
                    // 202 without Retry-After returns null, and the third 202 returns null.
                    while (true)
                    {
                        this.thumbnail = null;
                        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://api.box.com/2.0/files/" + this.Id + "/thumbnail.png?min_height=128&min_width=128");
                        httpWebRequest.Headers.Add("Authorization", "Bearer " + ((BoxProvider)this.GetHost()).GetAccessToken());
                        httpWebRequest.Method = "GET";
                        // With redirects not followed, a redirect status is neither 202 nor 200,
                        // so the result is null. GetResponse throws on error statuses, and the
                        // outer catch turns that into null.
                        httpWebRequest.AllowAutoRedirect = false;
                        httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                        responseStream = httpWebResponse.GetResponseStream();
                        bool pending = httpWebResponse.StatusCode == HttpStatusCode.Accepted;
                        if (!pending)
                        {
                            break;
                        }
                        string retryAfter = httpWebResponse.GetResponseHeader("Retry-After");
                        responseStream.Close();
                        httpWebResponse.Close();
                        if (retryAfter == null)
                        {
                            return null;
                        }
                        // A Retry-After value that is not an integer makes int.Parse throw, which
                        // the outer catch turns into null.
                        System.Threading.Thread.Sleep((int.Parse(retryAfter) + 1) * 1000);
                        attempts++;
                        if (attempts >= 3)
                        {
                            return null;
                        }
                    }
                    bool ok = httpWebResponse.StatusCode == HttpStatusCode.OK;
                    if (ok)
                    {
                        // The body is copied in 16000-byte chunks into a memory stream. It is then
                        // read back into an array sized exactly to the stream length.
                        MemoryStream memoryStream = new MemoryStream();
                        BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
                        byte[] buffer = new byte[16000];
                        int read = responseStream.Read(buffer, 0, buffer.Length);
                        while (read > 0)
                        {
                            binaryWriter.Write(buffer, 0, read);
                            buffer = new byte[16000];
                            read = responseStream.Read(buffer, 0, buffer.Length);
                        }
                        memoryStream.Seek(0L, SeekOrigin.Begin);
                        this.thumbnail = new byte[memoryStream.Length];
                        memoryStream.Read(this.thumbnail, 0, (int)memoryStream.Length);
                        memoryStream.Close();
                        httpWebResponse.Close();
                        responseStream.Close();
                    }
                    else
                    {
                        responseStream.Close();
                        httpWebResponse.Close();
                    }
                    // Null for any status other than 200, because the thumbnail was cleared at the
                    // start of the attempt.
                    result = this.thumbnail;
                }
                catch
                {
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Opens the file's page on the Box web app through Process.Start. Any exception is
        /// ignored.
        /// </summary>
        public override void Save()
        {
            try
            {
                Process.Start("https://app.box.com/file/" + this.Id.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the file's content download URL with the current access token as a query
        /// parameter, not a MIME type string.
        /// </summary>
        public override string GetMimeType()
        {
            return string.Concat(new string[]
			{
				"https://api.box.com/2.0/files/",
				this.Id,
				"/content?access_token=",
				((BoxProvider)this.GetHost()).GetAccessToken()
			});
        }

        /// <summary>
        /// Returns the file's shared link, which may mean a network request to create one.
        /// </summary>
        public override string GetDisplayName()
        {
            return this.CreateSharedLink();
        }

        /// <summary>
        /// Reuses the stored link when its access is "open", preferring "url" over "download_url".
        /// Otherwise it sets open access with a PUT, stores the returned shared_link object, and
        /// returns its "url", then "download_url", else "". Any exception also gives "".
        /// </summary>
        public string CreateSharedLink()
        {
            string result;
            using (WebClient webClient = new WebClient())
            {
                try
                {
                    bool hasLink = this.sharedLink != null;
                    if (hasLink)
                    {
                        Dictionary<String, Object> link = this.sharedLink;
                        bool isOpen = link != null && link.ContainsKey("access") && (string)link["access"] == "open";
                        if (isOpen)
                        {
                            bool hasUrl = link.ContainsKey("url");
                            if (hasUrl)
                            {
                                result = (string)link["url"];
                                return result;
                            }
                            bool hasDownloadUrl = link.ContainsKey("download_url");
                            if (hasDownloadUrl)
                            {
                                result = (string)link["download_url"];
                                return result;
                            }
                        }
                    }
                    string body = "{\"shared_link\": {\"access\": \"open\"}}";
                    webClient.Headers.Add("Authorization", "Bearer " + ((BoxProvider)this.GetHost()).GetAccessToken());
                    string response = ((BoxProvider)this.GetHost()).SendRequest(webClient, "https://api.box.com/2.0/files/" + this.Id, "PUT", body);
                    JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                    javaScriptSerializer.MaxJsonLength = 2147483647;
                    // A null "shared_link" in the reply stores null. ContainsKey then throws, and
                    // the catch turns that into "".
                    Dictionary<string, object> dictionary = (Dictionary<string, object>)javaScriptSerializer.Deserialize<Dictionary<string, object>>(response)["shared_link"];
                    this.sharedLink = dictionary;
                    bool newHasUrl = dictionary.ContainsKey("url");
                    if (newHasUrl)
                    {
                        result = (string)dictionary["url"];
                        return result;
                    }
                    bool newHasDownloadUrl = dictionary.ContainsKey("download_url");
                    if (newHasDownloadUrl)
                    {
                        result = (string)dictionary["download_url"];
                        return result;
                    }
                    result = "";
                }
                catch
                {
                    result = "";
                }
            }
            return result;
        }

        /// <summary>
        /// Gives a SHA-1 key only when SHA-1 is requested and Box reported a non-empty digest.
        /// Every other case returns null.
        /// </summary>
        public override ScopedKey GetKeyForScope(HashAlgorithm algorithm)
        {
            return algorithm == HashAlgorithm.SHA1 && !string.IsNullOrEmpty(this.sha1) ? new ScopedKey(HashAlgorithm.SHA1, this.sha1) : null;
        }
    }
}
