// Stand-in for Google Drive: its REST API v2 (www.googleapis.com/drive/v2) with the resumable upload
// (www.googleapis.com/upload/drive/v2), Google's OAuth2 token endpoint (accounts.google.com/o/oauth2/token), the Docs
// export links (docs.google.com) and the thumbnail links (lh3.googleusercontent.com). An HttpListener on 127.0.0.1
// keeping the items in memory; it answers only the calls CydeTro's Google Drive provider makes, with the fields it reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace GoogleDriveServer
{
    public class GoogleDriveWebServer : IDisposable
    {
        public const string FolderMime = "application/vnd.google-apps.folder";
        public const string DocMime = "application/vnd.google-apps.document";
        const string Api = "https://www.googleapis.com/";
        public const long QuotaTotal = 15L << 30;

        public class Item
        {
            public string Id, Title, MimeType, Owner = "me";
            public List<string> Parents = new List<string>();
            public DateTime Created, Modified;
            public byte[] Content = new byte[0];
            public bool SharedWithMe;
            public List<Dictionary<string, object>> Permissions = new List<Dictionary<string, object>>();
            public bool IsFolder => MimeType == FolderMime;
        }

        class Session
        {
            public string FileId, Title, MimeType, Parent;
            public long Length;
            public MemoryStream Data = new MemoryStream();
        }

        private readonly StandIns.LoopbackHost loopback;
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly HashSet<string> accessTokens = new HashSet<string>();
        private int counter;

        public string RootId { get; } = "0AROOTFOLDER";
        public Dictionary<string, Item> Items { get; } = new Dictionary<string, Item>();
        // The refresh token a sign-in gave; the token endpoint hands out access tokens for it.
        public string RefreshToken { get; } = "1//refresh-" + Guid.NewGuid().ToString("N");
        public int TokensIssued { get; private set; }
        // Every request as "METHOD /host/path?query" plus its Content-Range, if any.
        public List<string> Log { get; } = new List<string>();
        // The next so many API requests are refused as rate limited (429 with Retry-After: 1).
        public int Throttle { get; set; }
        // An upload stops (the connection is dropped) once its session holds this many bytes; -1: never.
        public long BreakUploadAt { get; set; } = -1;
        // Most items in one page of a listing, whatever maxResults asks.
        public int PageLimit { get; set; } = 100;
        // A listing's later pages are refused (400), as for a page token that has expired.
        public bool RefusePages { get; set; }

        public GoogleDriveWebServer()
        {
            Items[RootId] = new Item { Id = RootId, Title = "My Drive", MimeType = FolderMime, Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            loopback = new StandIns.LoopbackHost(c => ThreadPool.QueueUserWorkItem(_ => Handle(c)));
        }

        // Points Google's https hosts at this server for WebRequest and WebClient.
        public void Redirect() => loopback.Redirect("www.googleapis.com", "accounts.google.com", "docs.google.com", "lh3.googleusercontent.com");

        // An access token that the server no longer takes, as after its hour.
        public void ExpireTokens()
        {
            lock (accessTokens) accessTokens.Clear();
        }

        public Item Add(string parentId, string title, byte[] content, string mimeType = "application/octet-stream")
        {
            var item = new Item { Id = NewId(), Title = title, MimeType = content == null ? FolderMime : mimeType, Content = content ?? new byte[0], Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            if (parentId != null) item.Parents.Add(parentId);
            lock (Items) Items[item.Id] = item;
            return item;
        }

        public Item Find(string parentId, string title)
        {
            lock (Items) return Items.Values.FirstOrDefault(i => i.Parents.Contains(parentId) && i.Title == title);
        }

        private string NewId() => "0B" + Interlocked.Increment(ref counter).ToString("D6") + Guid.NewGuid().ToString("N").Substring(0, 10);

        private void Handle(HttpListenerContext c)
        {
            try
            {
                string[] parts = c.Request.Url.AbsolutePath.Split(new[] { '/' }, 3);
                string host = parts[1], path = "/" + (parts.Length > 2 ? parts[2] : "");
                var query = HttpUtility.ParseQueryString(c.Request.Url.Query);
                lock (Log) Log.Add(c.Request.HttpMethod + " /" + host + path + c.Request.Url.Query + (c.Request.Headers["Content-Range"] != null ? " " + c.Request.Headers["Content-Range"] : ""));
                if (host == "accounts.google.com" && path == "/o/oauth2/token") Token(c);
                else if (host == "lh3.googleusercontent.com") Thumbnail(c, path.Substring(path.LastIndexOf('/') + 1));
                else if (!Authorized(c.Request, query)) Error(c, 401, "authError", "Invalid Credentials");
                else if (host == "docs.google.com") Export(c, query["id"], query["exportFormat"]);
                else if (Throttled()) { c.Response.AddHeader("Retry-After", "1"); Error(c, 429, "rateLimitExceeded", "Rate Limit Exceeded"); }
                else if (query["upload_id"] != null) UploadData(c, query["upload_id"]);
                else if (path.StartsWith("/upload/drive/v2/files")) UploadStart(c, path.Length > 23 ? path.Substring(23) : null);
                else if (path == "/drive/v2/about") About(c);
                else if (path == "/drive/v2/files") Files(c, query);
                else if (path.StartsWith("/drive/v2/files/")) File(c, path.Substring(16).Split('/'), query);
                else Error(c, 404, "notFound", "Not Found");
            }
            catch (HttpListenerException) { }
            catch (Exception e)
            {
                try { Error(c, 500, "backendError", e.Message); } catch { }
            }
        }

        private bool Throttled()
        {
            lock (Log) { if (Throttle <= 0) return false; Throttle--; return true; }
        }

        private bool Authorized(HttpListenerRequest request, System.Collections.Specialized.NameValueCollection query)
        {
            string auth = request.Headers["Authorization"];
            string token = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : query["access_token"];
            lock (accessTokens) return token != null && accessTokens.Contains(token);
        }

        // POST o/oauth2/token with grant_type=refresh_token
        private void Token(HttpListenerContext c)
        {
            var form = HttpUtility.ParseQueryString(Body(c.Request));
            if (form["grant_type"] != "refresh_token" || form["refresh_token"] != RefreshToken)
            {
                Send(c, 400, "{\"error\": \"invalid_grant\", \"error_description\": \"Bad Request\"}");
                return;
            }
            string token = "ya29." + Guid.NewGuid().ToString("N");
            lock (accessTokens) accessTokens.Add(token);
            TokensIssued++;
            Send(c, 200, Json(new Dictionary<string, object> { ["access_token"] = token, ["expires_in"] = 3599, ["scope"] = "https://www.googleapis.com/auth/drive", ["token_type"] = "Bearer" }));
        }

        private void About(HttpListenerContext c)
        {
            long used;
            lock (Items) used = Items.Values.Where(i => i.Owner == "me").Sum(i => (long)i.Content.Length);
            Send(c, 200, Json(new Dictionary<string, object> { ["kind"] = "drive#about", ["name"] = "Test User", ["quotaBytesTotal"] = QuotaTotal.ToString(), ["quotaBytesUsed"] = used.ToString(), ["rootFolderId"] = RootId }));
        }

        // GET files?q=... (a folder's children, or sharedWithMe), paged by nextLink; POST files creates a folder
        private void Files(HttpListenerContext c, System.Collections.Specialized.NameValueCollection query)
        {
            if (c.Request.HttpMethod == "POST")
            {
                var body = Parse(Body(c.Request));
                string parent = ParentOf(body) ?? RootId;
                if (Get(parent) == null) { Error(c, 404, "notFound", "File not found: " + parent); return; }
                Item made = Add(parent, (string)body["title"], body.ContainsKey("mimeType") && (string)body["mimeType"] == FolderMime ? null : new byte[0], body.ContainsKey("mimeType") ? (string)body["mimeType"] : "application/octet-stream");
                Send(c, 200, Json(ToJson(made)));
                return;
            }
            string q = query["q"] ?? "";
            List<Item> found;
            lock (Items)
            {
                if (q.StartsWith("sharedWithMe")) found = Items.Values.Where(i => i.SharedWithMe).ToList();
                else
                {
                    string parent = q.Split('\'')[1];
                    parent = parent == "root" ? RootId : parent;
                    found = Items.Values.Where(i => i.Parents.Contains(parent)).ToList();
                }
            }
            found = found.OrderBy(i => i.Id).ToList();
            int start = query["pageToken"] != null ? int.Parse(query["pageToken"]) : 0;
            if (RefusePages && start > 0) { Error(c, 400, "invalid", "Invalid Value"); return; }
            int size = Math.Min(query["maxResults"] != null ? int.Parse(query["maxResults"]) : 100, PageLimit);
            var answer = new Dictionary<string, object> { ["kind"] = "drive#fileList", ["items"] = found.Skip(start).Take(size).Select(ToJson).ToList() };
            if (start + size < found.Count)
            {
                var next = HttpUtility.ParseQueryString(c.Request.Url.Query);
                next["pageToken"] = (start + size).ToString();
                answer["nextLink"] = Api + "drive/v2/files?" + string.Join("&", next.AllKeys.Select(k => k + "=" + Uri.EscapeDataString(next[k])));
            }
            Send(c, 200, Json(answer));
        }

        // files/{id}[?alt=media], files/{id}/copy, files/{id}/permissions
        private void File(HttpListenerContext c, string[] parts, System.Collections.Specialized.NameValueCollection query)
        {
            Item item = Get(parts[0]);
            if (item == null) { Error(c, 404, "notFound", "File not found: " + parts[0]); return; }
            string method = c.Request.HttpMethod;
            if (parts.Length > 1 && parts[1] == "permissions")
            {
                if (method == "POST")
                {
                    var perm = Parse(Body(c.Request));
                    perm["kind"] = "drive#permission";
                    perm["id"] = perm["type"] as string == "anyone" ? "anyoneWithLink" : NewId();
                    lock (Items) item.Permissions.Add(perm);
                    Send(c, 200, Json(perm));
                }
                else lock (Items) Send(c, 200, Json(new Dictionary<string, object> { ["kind"] = "drive#permissionList", ["items"] = item.Permissions.ToList() }));
            }
            else if (parts.Length > 1 && parts[1] == "copy")
            {
                if (item.IsFolder) { Error(c, 403, "fileNotCopyable", "Folders cannot be copied."); return; }
                var body = Parse(Body(c.Request));
                Item copy = Add(ParentOf(body) ?? item.Parents.FirstOrDefault(), body.ContainsKey("title") ? (string)body["title"] : item.Title, item.Content, item.MimeType);
                if (body.ContainsKey("modifiedDate")) copy.Modified = ParseDate(body["modifiedDate"]);
                Send(c, 200, Json(ToJson(copy)));
            }
            else if (method == "GET" && query["alt"] == "media") Content(c, item.Content);
            else if (method == "GET") Send(c, 200, Json(ToJson(item)));
            else if (method == "DELETE")
            {
                lock (Items) Remove(item);
                Send(c, 204, "");
            }
            else if (method == "PUT")
            {
                var body = Parse(Body(c.Request));
                lock (Items)
                {
                    string parent = ParentOf(body);
                    if (parent != null && Get(parent) == null) { Error(c, 404, "notFound", "File not found: " + parent); return; }
                    if (parent != null) item.Parents = new List<string> { parent };
                    if (body.ContainsKey("title")) item.Title = (string)body["title"];
                    item.Modified = query["setModifiedDate"] == "true" && body.ContainsKey("modifiedDate") ? ParseDate(body["modifiedDate"]) : DateTime.UtcNow;
                }
                Send(c, 200, Json(ToJson(item)));
            }
        }

        private void Remove(Item item)
        {
            Items.Remove(item.Id);
            foreach (Item child in Items.Values.Where(i => i.Parents.Contains(item.Id)).ToList()) Remove(child);
        }

        // The file's bytes, from the Range's start on when one is asked
        private void Content(HttpListenerContext c, byte[] content)
        {
            long from = 0;
            string range = c.Request.Headers["Range"];
            c.Response.AddHeader("Accept-Ranges", "bytes");
            if (range != null && range.StartsWith("bytes="))
            {
                from = long.Parse(range.Substring(6).Split('-')[0]);
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (content.Length - 1) + "/" + content.Length);
            }
            c.Response.ContentType = "application/octet-stream";
            c.Response.ContentLength64 = content.Length - from;
            c.Response.OutputStream.Write(content, (int)from, (int)(content.Length - from));
            c.Response.Close();
        }

        // A Google Docs document exported: its text under the format's name
        private void Export(HttpListenerContext c, string id, string format)
        {
            Item item = Get(id);
            if (item == null || item.MimeType != DocMime) { Error(c, 404, "notFound", "File not found: " + id); return; }
            Content(c, Encoding.UTF8.GetBytes(format + ":").Concat(item.Content).ToArray());
        }

        private void Thumbnail(HttpListenerContext c, string id)
        {
            Item item = Get(id);
            if (item == null || !item.MimeType.StartsWith("image/")) { Send(c, 404, ""); return; }
            Content(c, item.Content);
        }

        // POST upload/drive/v2/files?uploadType=resumable (new file) or PUT upload/drive/v2/files/{id} (new content): the session's address in Location
        private void UploadStart(HttpListenerContext c, string fileId)
        {
            var body = Parse(Body(c.Request));
            if (fileId != null && Get(fileId) == null) { Error(c, 404, "notFound", "File not found: " + fileId); return; }
            var session = new Session { FileId = fileId, Title = (string)body["title"], Parent = ParentOf(body) ?? RootId, MimeType = c.Request.Headers["X-Upload-Content-Type"], Length = long.Parse(c.Request.Headers["X-Upload-Content-Length"]) };
            string id = Guid.NewGuid().ToString("N");
            lock (sessions) sessions[id] = session;
            c.Response.AddHeader("Location", Api + "upload/drive/v2/files" + (fileId != null ? "/" + fileId : "") + "?uploadType=resumable&upload_id=" + id);
            Send(c, 200, "");
        }

        // PUT to a session: "bytes a-b/N" stores a piece, "bytes */N" asks how much is stored; 308 with Range until all N are in
        private void UploadData(HttpListenerContext c, string id)
        {
            Session session;
            lock (sessions) sessions.TryGetValue(id, out session);
            if (session == null) { Error(c, 404, "notFound", "Upload session not found"); return; }
            string range = c.Request.Headers["Content-Range"];
            if (range == null || !range.StartsWith("bytes */"))
            {
                long from = range == null ? 0 : long.Parse(range.Substring(6).Split('-')[0]);
                if (from > session.Data.Length) { Error(c, 400, "badContent", "Piece starts past the stored bytes"); return; }
                session.Data.SetLength(from);
                session.Data.Position = from;
                var buffer = new byte[65536];
                Stream input = c.Request.InputStream;
                for (int n; (n = input.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    session.Data.Write(buffer, 0, n);
                    if (BreakUploadAt >= 0 && session.Data.Length >= BreakUploadAt)
                    {
                        session.Data.SetLength(BreakUploadAt);
                        BreakUploadAt = -1;
                        c.Response.Abort();
                        return;
                    }
                }
            }
            if (session.Data.Length < session.Length)
            {
                if (session.Data.Length > 0) c.Response.AddHeader("Range", "bytes=0-" + (session.Data.Length - 1));
                Send(c, 308, "");
                return;
            }
            Item item;
            lock (Items)
            {
                item = session.FileId != null ? Get(session.FileId) : Add(session.Parent, session.Title, null);
                item.MimeType = session.MimeType;
                item.Content = session.Data.ToArray();
                item.Modified = DateTime.UtcNow;
            }
            lock (sessions) sessions.Remove(id);
            Send(c, 200, Json(ToJson(item)));
        }

        private Item Get(string id)
        {
            lock (Items) return Items.TryGetValue(id == "root" ? RootId : id, out Item item) ? item : null;
        }

        private static string ParentOf(Dictionary<string, object> body)
        {
            return body.ContainsKey("parents") && ((ArrayList)body["parents"]).Count > 0 ? (string)((Dictionary<string, object>)((ArrayList)body["parents"])[0])["id"] : null;
        }

        private static DateTime ParseDate(object value) => DateTime.Parse((string)value, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();

        private static string Date(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

        // An item as files.get gives it
        private Dictionary<string, object> ToJson(Item i)
        {
            var d = new Dictionary<string, object>
            {
                ["kind"] = "drive#file", ["id"] = i.Id, ["title"] = i.Title, ["mimeType"] = i.MimeType,
                ["parents"] = i.Parents.Select(p => new Dictionary<string, object> { ["kind"] = "drive#parentReference", ["id"] = p, ["isRoot"] = p == RootId }).ToList(),
                ["labels"] = new Dictionary<string, object> { ["trashed"] = false },
                ["createdDate"] = Date(i.Created), ["modifiedDate"] = Date(i.Modified), ["ownerNames"] = new List<object> { i.Owner },
                ["shared"] = i.SharedWithMe || i.Permissions.Count > 0, ["alternateLink"] = "https://drive.google.com/file/d/" + i.Id + "/view",
            };
            if (i.IsFolder) return d;
            if (i.MimeType == DocMime)
            {
                string export = "https://docs.google.com/feeds/download/documents/export/Export?id=" + i.Id + "&exportFormat=";
                d["exportLinks"] = new Dictionary<string, object> { ["application/pdf"] = export + "pdf", ["application/vnd.openxmlformats-officedocument.wordprocessingml.document"] = export + "docx" };
                return d;
            }
            d["downloadUrl"] = Api + "drive/v2/files/" + i.Id + "?alt=media&source=downloadUrl";
            d["webContentLink"] = "https://drive.google.com/uc?id=" + i.Id + "&export=download";
            d["fileSize"] = i.Content.Length.ToString();
            using (var md5 = MD5.Create()) d["md5Checksum"] = string.Concat(md5.ComputeHash(i.Content).Select(b => b.ToString("x2")));
            if (i.MimeType.StartsWith("image/")) d["thumbnailLink"] = "https://lh3.googleusercontent.com/thumb/" + i.Id;
            return d;
        }

        private static string Body(HttpListenerRequest request) => new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();

        private static Dictionary<string, object> Parse(string json) => string.IsNullOrEmpty(json) ? new Dictionary<string, object>() : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);

        // JSON laid out as Google's answers are ("key": value)
        private static string Json(object value)
        {
            if (value is Dictionary<string, object> d) return "{\n " + string.Join(",\n ", d.Select(p => "\"" + p.Key + "\": " + Json(p.Value))) + "\n}";
            if (value is IEnumerable list && !(value is string)) return "[" + string.Join(", ", list.Cast<object>().Select(Json)) + "]";
            return new JavaScriptSerializer().Serialize(value);
        }

        private void Error(HttpListenerContext c, int status, string reason, string message)
        {
            Send(c, status, "{\n \"error\": {\n  \"errors\": [{\"domain\": \"global\", \"reason\": \"" + reason + "\", \"message\": " + Json(message) + "}],\n  \"code\": " + status + ",\n  \"message\": " + Json(message) + "\n }\n}");
        }

        private static void Send(HttpListenerContext c, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=UTF-8";
            if (status != 204) c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }

        public void Dispose()
        {
            loopback.Dispose();
        }
    }
}
