// Stand-in for the Dropbox API v2 (api.dropboxapi.com, content.dropboxapi.com, and dl.dropboxusercontent.com for temporary links):
// a small HttpListener on 127.0.0.1 keeping files and folders in memory, each file with its revisions. It answers only the calls
// CydeTro's Dropbox provider makes: the token refresh, quota, metadata, paged listing with a cursor, move/copy/delete/create_folder
// (v1: bare metadata), revisions and restore, temporary and shared links, upload and upload sessions, download with Range, thumbnails.
// Errors as Dropbox gives them: 401 for an unknown or expired token, 409 with an error_summary, 429 with Retry-After while Throttle > 0.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DropboxServer
{
    public class DropboxApiServer : IDisposable
    {
        public class Revision
        {
            public string Rev;
            public byte[] Data;
            public DateTime ClientModified, ServerModified;
        }

        public class Entry
        {
            public string Path, Id;
            public bool IsFolder;
            public List<Revision> Revisions = new List<Revision>(); // oldest first
            public string SharedLink;
            public Revision Current => Revisions.LastOrDefault();
        }

        private class ApiError : Exception
        {
            public ApiError(string summary) : base(summary) { }
        }

        private readonly StandIns.LoopbackHost loopback;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Dictionary<string, Entry> items = new Dictionary<string, Entry>(); // by lower-case path
        private readonly Dictionary<string, DateTime> tokens = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, MemoryStream> sessions = new Dictionary<string, MemoryStream>();
        private readonly Dictionary<string, KeyValuePair<List<Entry>, int>> cursors = new Dictionary<string, KeyValuePair<List<Entry>, int>>();
        private readonly Dictionary<string, string> tempLinks = new Dictionary<string, string>();
        private int counter;

        public string RefreshToken { get; } = "refresh-" + Guid.NewGuid().ToString("N");
        public string Email = "user@example.com";
        public long Allocated = 2L << 30;
        private const int PageSize = 25;
        // The next Throttle API calls are refused with 429 and Retry-After: 1.
        public int Throttle;
        // Each call as "<host>/<endpoint>", in order.
        public List<string> Calls { get; } = new List<string>();

        // The bytes of the files' current revisions.
        public long Used
        {
            get { lock (items) return items.Values.Where(e => !e.IsFolder).Sum(e => (long)e.Current.Data.Length); }
        }

        public DropboxApiServer()
        {
            loopback = new StandIns.LoopbackHost(c => ThreadPool.QueueUserWorkItem(_ => Handle(c)));
        }

        // Points Dropbox's https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        // An access token as a sign-in would give, valid for 'life'.
        public string IssueToken(TimeSpan life)
        {
            string token = "sl." + Guid.NewGuid().ToString("N");
            lock (items) tokens[token] = DateTime.UtcNow + life;
            return token;
        }

        // Every access token given so far stops working (as when they expire).
        public void ExpireTokens()
        {
            lock (items) tokens.Clear();
        }

        public Entry Find(string path)
        {
            lock (items) return items.TryGetValue(path.ToLowerInvariant(), out Entry e) ? e : null;
        }

        public void PutFolder(string path)
        {
            lock (items) Folder(path);
        }

        public Entry PutFile(string path, byte[] data, DateTime clientModified)
        {
            lock (items) return Write(path, data, clientModified);
        }

        // An upload session holding the first bytes of a file, as one stopped after them leaves it.
        public string StartSession(byte[] data)
        {
            string id = "session-" + Guid.NewGuid().ToString("N");
            var kept = new MemoryStream();
            kept.Write(data, 0, data.Length);
            lock (items) sessions[id] = kept;
            return id;
        }

        // Dropbox's content_hash: SHA-256 of the SHA-256 of each 4 MiB block.
        public static string ContentHash(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                var blocks = new MemoryStream();
                for (int i = 0; i < data.Length; i += 4 << 20)
                {
                    blocks.Write(sha.ComputeHash(data, i, Math.Min(4 << 20, data.Length - i)), 0, 32);
                }
                return string.Concat(sha.ComputeHash(blocks.ToArray()).Select(b => b.ToString("x2")));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            try
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                string path = request.Url.AbsolutePath;
                string host = path.Substring(1, path.IndexOf('/', 1) - 1);
                string endpoint = path.Substring(host.Length + 2);
                if (endpoint.StartsWith("2/")) endpoint = endpoint.Substring(2);
                lock (items) Calls.Add(host + "/" + endpoint);
                byte[] answer;
                if (endpoint == "oauth2/token")
                {
                    answer = Token(Encoding.UTF8.GetString(body.ToArray()), response);
                }
                else if (host == "dl.dropboxusercontent.com")
                {
                    string linked;
                    lock (items) linked = tempLinks.TryGetValue(endpoint, out linked) ? linked : null;
                    Entry e = linked == null ? null : Find(linked);
                    answer = e == null ? Status(response, 404, "not found") : e.Current.Data;
                }
                else if (!Authorized(request.Headers["Authorization"]))
                {
                    answer = Status(response, 401, Json(Error("expired_access_token", null)));
                }
                else if (Throttled())
                {
                    response.AddHeader("Retry-After", "1");
                    answer = Status(response, 429, Json(Error("too_many_requests", null)));
                }
                else
                {
                    string arg = host == "content.dropboxapi.com" ? request.Headers["Dropbox-API-Arg"] : Encoding.UTF8.GetString(body.ToArray());
                    var args = arg == "null" ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(arg); // "null": no arguments
                    try
                    {
                        if (endpoint == "files/download")
                        {
                            answer = Download(args, request.Headers["Range"], response);
                        }
                        else if (endpoint == "files/get_thumbnail")
                        {
                            answer = Thumbnail(args);
                            response.ContentType = "image/jpeg";
                        }
                        else
                        {
                            object result;
                            lock (items) result = Call(endpoint, args, body.ToArray());
                            answer = Json(result);
                            response.ContentType = "application/json";
                        }
                    }
                    catch (ApiError e)
                    {
                        answer = Status(response, 409, Json(Error(e.Message.Split('/')[0], e.Message)));
                        response.ContentType = "application/json";
                    }
                }
                response.ContentLength64 = answer.Length;
                response.OutputStream.Write(answer, 0, answer.Length);
                response.Close();
            }
            catch
            {
                try { response.StatusCode = 500; response.Close(); } catch { response.Abort(); }
            }
        }

        private byte[] Token(string form, HttpListenerResponse response)
        {
            var fields = form.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Length > 1 ? p[1] : ""));
            if (!fields.TryGetValue("grant_type", out string grant) || grant != "refresh_token" || !fields.TryGetValue("refresh_token", out string refresh) || refresh != RefreshToken)
            {
                return Status(response, 400, Json(new Dictionary<string, object> { { "error", "invalid_grant" } }));
            }
            return Json(new Dictionary<string, object> { { "access_token", IssueToken(TimeSpan.FromHours(4)) }, { "token_type", "bearer" }, { "expires_in", 14400 } });
        }

        private bool Authorized(string header)
        {
            lock (items) return header != null && header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out DateTime until) && until > DateTime.UtcNow;
        }

        private bool Throttled()
        {
            lock (items) return Throttle > 0 && Throttle-- > 0;
        }

        private object Call(string endpoint, Dictionary<string, object> a, byte[] body)
        {
            switch (endpoint)
            {
                case "users/get_space_usage":
                    return new Dictionary<string, object> { { "used", Used }, { "allocation", new Dictionary<string, object> { { ".tag", "individual" }, { "allocated", Allocated } } } };
                case "users/get_current_account":
                    return new Dictionary<string, object> { { "email", Email }, { "name", new Dictionary<string, object> { { "display_name", Email } } } };
                case "files/get_metadata":
                    return Metadata(Existing((string)a["path"], "path"), true);
                case "files/list_folder":
                    Entry folder = (string)a["path"] == "" ? null : Existing((string)a["path"], "path");
                    if (folder != null && !folder.IsFolder) throw new ApiError("path/not_folder/");
                    string prefix = folder == null ? "" : folder.Path.ToLowerInvariant();
                    return Page(items.Values.Where(e => Parent(e.Path).ToLowerInvariant() == prefix).OrderBy(e => e.Path).ToList(), 0);
                case "files/list_folder/continue":
                    if (!cursors.TryGetValue((string)a["cursor"], out var cursor)) throw new ApiError("reset/");
                    cursors.Remove((string)a["cursor"]);
                    return Page(cursor.Key, cursor.Value);
                case "files/move":
                case "files/copy":
                    return Transfer(Existing((string)a["from_path"], "from_lookup"), (string)a["to_path"], endpoint == "files/move");
                case "files/delete":
                    Entry gone = Existing((string)a["path"], "path_lookup");
                    foreach (Entry e in Tree(gone)) items.Remove(e.Path.ToLowerInvariant());
                    return Metadata(gone, true);
                case "files/create_folder":
                    if (items.ContainsKey(((string)a["path"]).ToLowerInvariant())) throw new ApiError("path/conflict/folder/");
                    return Metadata(Folder((string)a["path"]), false);
                case "files/list_revisions":
                    Entry file = Existing((string)a["path"], "path");
                    int limit = a.ContainsKey("limit") ? (int)a["limit"] : 10;
                    return new Dictionary<string, object> { { "is_deleted", false }, { "entries", file.Revisions.AsEnumerable().Reverse().Take(limit).Select(r => FileMetadata(file, r)).ToList() } };
                case "files/restore":
                    Entry restored = Existing((string)a["path"], "path");
                    Revision old = restored.Revisions.FirstOrDefault(r => r.Rev == (string)a["rev"]) ?? throw new ApiError("invalid_revision/");
                    return FileMetadata(restored, AddRevision(restored, old.Data, old.ClientModified));
                case "files/get_temporary_link":
                    Entry linked = Existing((string)a["path"], "path");
                    string key = "t/" + Guid.NewGuid().ToString("N");
                    tempLinks[key] = linked.Path;
                    return new Dictionary<string, object> { { "metadata", Metadata(linked, true) }, { "link", "https://dl.dropboxusercontent.com/" + key } };
                case "sharing/create_shared_link_with_settings":
                    Entry shared = Existing((string)a["path"], "path");
                    if (shared.SharedLink != null) throw new ApiError("shared_link_already_exists/");
                    shared.SharedLink = "https://www.dropbox.com/s/" + Guid.NewGuid().ToString("N").Substring(0, 15) + "/" + Uri.EscapeDataString(Name(shared.Path)) + "?dl=0";
                    return new Dictionary<string, object> { { ".tag", shared.IsFolder ? "folder" : "file" }, { "url", shared.SharedLink }, { "name", Name(shared.Path) } };
                case "sharing/list_shared_links":
                    Entry listed = Existing((string)a["path"], "path");
                    var links = listed.SharedLink == null ? new List<object>() : new List<object> { new Dictionary<string, object> { { "url", listed.SharedLink } } };
                    return new Dictionary<string, object> { { "links", links }, { "has_more", false } };
                case "files/upload":
                    return FileMetadata(Commit(a, body), null);
                case "files/upload_session/start":
                    string id = "session-" + Guid.NewGuid().ToString("N");
                    sessions[id] = new MemoryStream();
                    sessions[id].Write(body, 0, body.Length);
                    return new Dictionary<string, object> { { "session_id", id } };
                case "files/upload_session/append_v2":
                    Append((Dictionary<string, object>)a["cursor"], body);
                    return null;
                case "files/upload_session/finish":
                    var c = (Dictionary<string, object>)a["cursor"];
                    MemoryStream data = Append(c, body);
                    sessions.Remove((string)c["session_id"]);
                    return FileMetadata(Commit((Dictionary<string, object>)a["commit"], data.ToArray()), null);
            }
            throw new ApiError("unknown_endpoint/" + endpoint);
        }

        private Dictionary<string, object> Page(List<Entry> list, int from)
        {
            string cursor = Guid.NewGuid().ToString("N");
            bool more = from + PageSize < list.Count;
            if (more) cursors[cursor] = new KeyValuePair<List<Entry>, int>(list, from + PageSize);
            return new Dictionary<string, object> { { "entries", list.Skip(from).Take(PageSize).Select(e => Metadata(e, true)).ToList() }, { "cursor", cursor }, { "has_more", more } };
        }

        private MemoryStream Append(Dictionary<string, object> cursor, byte[] body)
        {
            if (!sessions.TryGetValue((string)cursor["session_id"], out MemoryStream data)) throw new ApiError("not_found/");
            long offset = Convert.ToInt64(cursor["offset"]);
            if (offset != data.Length) throw new ApiError("incorrect_offset/" + data.Length);
            data.Write(body, 0, body.Length);
            return data;
        }

        // files/upload and the session's commit: mode "overwrite" adds a revision, "add" refuses an existing file.
        private Entry Commit(Dictionary<string, object> commit, byte[] data)
        {
            string path = (string)commit["path"];
            if (items.ContainsKey(path.ToLowerInvariant()) && (!commit.ContainsKey("mode") || (string)commit["mode"] == "add")) throw new ApiError("path/conflict/file/");
            DateTime modified = DateTime.UtcNow;
            if (commit.ContainsKey("client_modified")) modified = DateTime.Parse((string)commit["client_modified"], null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
            return Write(path, data, modified);
        }

        private Entry Write(string path, byte[] data, DateTime clientModified)
        {
            Entry parent = Folder(Parent(path));
            if (parent != null && !parent.IsFolder) throw new ApiError("path/conflict/file_ancestor/");
            if (!items.TryGetValue(path.ToLowerInvariant(), out Entry e))
            {
                e = items[path.ToLowerInvariant()] = new Entry { Path = path, Id = NewId() };
            }
            if (e.IsFolder) throw new ApiError("path/conflict/folder/");
            AddRevision(e, data, clientModified);
            return e;
        }

        private Revision AddRevision(Entry e, byte[] data, DateTime clientModified)
        {
            var r = new Revision { Rev = (++counter).ToString("x9"), Data = data, ClientModified = clientModified, ServerModified = DateTime.UtcNow };
            e.Revisions.Add(r);
            return r;
        }

        // The folder at this path, made with its parents when missing; null for the root.
        private Entry Folder(string path)
        {
            if (path == "") return null;
            if (items.TryGetValue(path.ToLowerInvariant(), out Entry e)) return e;
            Folder(Parent(path));
            return items[path.ToLowerInvariant()] = new Entry { Path = path, Id = NewId(), IsFolder = true };
        }

        private object Transfer(Entry from, string to, bool move)
        {
            if (items.ContainsKey(to.ToLowerInvariant())) throw new ApiError("to/conflict/");
            if (to.ToLowerInvariant().StartsWith(from.Path.ToLowerInvariant() + "/")) throw new ApiError("duplicated_or_nested_paths/");
            Entry parent = Folder(Parent(to));
            Entry top = null;
            int cut = from.Path.Length;
            foreach (Entry e in Tree(from).OrderBy(x => x.Path.Length))
            {
                string path = to + e.Path.Substring(cut);
                Entry copy = move ? e : new Entry { Id = NewId(), IsFolder = e.IsFolder };
                if (move) items.Remove(e.Path.ToLowerInvariant());
                else if (!e.IsFolder) AddRevision(copy, e.Current.Data, e.Current.ClientModified);
                copy.Path = path;
                items[path.ToLowerInvariant()] = copy;
                top = top ?? copy;
            }
            return Metadata(top, false);
        }

        private IEnumerable<Entry> Tree(Entry top)
        {
            string prefix = top.Path.ToLowerInvariant() + "/";
            return items.Values.Where(e => e == top || e.Path.ToLowerInvariant().StartsWith(prefix)).ToList();
        }

        private Entry Existing(string path, string name)
        {
            if (path.StartsWith("rev:")) throw new ApiError(name + "/malformed_path/");
            return Find(path) ?? throw new ApiError(name + "/not_found/");
        }

        private byte[] Download(Dictionary<string, object> a, string range, HttpListenerResponse response)
        {
            string path = (string)a["path"];
            byte[] data;
            lock (items)
            {
                if (path.StartsWith("rev:"))
                {
                    data = items.Values.SelectMany(e => e.Revisions).FirstOrDefault(r => r.Rev == path.Substring(4))?.Data ?? throw new ApiError("path/not_found/");
                }
                else
                {
                    Entry e = Existing(path, "path");
                    if (e.IsFolder) throw new ApiError("path/not_file/");
                    data = e.Current.Data;
                }
            }
            response.AddHeader("Accept-Ranges", "bytes");
            response.ContentType = "application/octet-stream";
            if (range != null && range.StartsWith("bytes="))
            {
                string[] bounds = range.Substring(6).Split('-');
                long start = long.Parse(bounds[0]);
                long end = bounds[1] == "" ? data.Length - 1 : Math.Min(long.Parse(bounds[1]), data.Length - 1);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + data.Length);
                return data.Skip((int)start).Take((int)(end - start + 1)).ToArray();
            }
            return data;
        }

        // The image scaled to fit w128h128, as JPEG.
        private byte[] Thumbnail(Dictionary<string, object> a)
        {
            byte[] data;
            lock (items) data = Existing((string)a["path"], "path").Current?.Data ?? throw new ApiError("path/not_file/");
            Image image;
            try { image = Image.FromStream(new MemoryStream(data)); }
            catch { throw new ApiError("unsupported_image/"); }
            using (image)
            {
                double scale = Math.Min(1.0, Math.Min(128.0 / image.Width, 128.0 / image.Height));
                using (var small = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                {
                    var jpeg = new MemoryStream();
                    small.Save(jpeg, ImageFormat.Jpeg);
                    return jpeg.ToArray();
                }
            }
        }

        private Dictionary<string, object> Metadata(Entry e, bool tagged)
        {
            if (!e.IsFolder) return FileMetadata(e, null);
            var d = new Dictionary<string, object> { { "name", Name(e.Path) }, { "path_lower", e.Path.ToLowerInvariant() }, { "path_display", e.Path }, { "id", e.Id } };
            if (tagged) d[".tag"] = "folder";
            return d;
        }

        private Dictionary<string, object> FileMetadata(Entry e, Revision r)
        {
            r = r ?? e.Current;
            return new Dictionary<string, object>
            {
                { ".tag", "file" }, { "name", Name(e.Path) }, { "path_lower", e.Path.ToLowerInvariant() }, { "path_display", e.Path }, { "id", e.Id },
                { "client_modified", r.ClientModified.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") }, { "server_modified", r.ServerModified.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
                { "rev", r.Rev }, { "size", r.Data.Length }, { "content_hash", ContentHash(r.Data) }
            };
        }

        private static Dictionary<string, object> Error(string tag, string summary)
        {
            var error = new Dictionary<string, object> { { ".tag", tag } };
            if (tag == "incorrect_offset") error["correct_offset"] = long.Parse(summary.Split('/')[1]);
            return new Dictionary<string, object> { { "error_summary", summary ?? tag + "/" }, { "error", error } };
        }

        private string NewId() => "id:" + Guid.NewGuid().ToString("N").Substring(0, 22);
        private static string Parent(string path) => path.Substring(0, Math.Max(0, path.LastIndexOf('/')));
        private static string Name(string path) => path.Substring(path.LastIndexOf('/') + 1);
        private byte[] Json(object o) => Encoding.UTF8.GetBytes(json.Serialize(o));

        private static byte[] Status(HttpListenerResponse response, int code, string text)
        {
            response.StatusCode = code;
            return Encoding.UTF8.GetBytes(text);
        }

        private static byte[] Status(HttpListenerResponse response, int code, byte[] body)
        {
            response.StatusCode = code;
            return body;
        }

        public void Dispose()
        {
            loopback.Dispose();
        }
    }
}
