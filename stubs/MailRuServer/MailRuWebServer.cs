// Stand-in for Mail.ru Cloud's web API (auth.mail.ru, cloud.mail.ru and its get/upload/thumbnail servers): a small
// HttpListener on 127.0.0.1 with one account. The auth form checks the password and sets a session cookie; the API
// (csrf token, dispatcher, user/space, folder listing with limit/offset, file rename/copy/move/remove/add/publish,
// folder/add) wants the cookie and the token (403 otherwise); the upload server takes the bytes and answers their hash;
// the get server reads a file by path (Range); the thumbnail server scales a stored image. Items are kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace MailRuServer
{
    public class MailRuWebServer : IDisposable
    {
        public const string DataHost = "cloclo1.datacloudmail.ru", UploadHost = "cloclo1-upload.cloud.mail.ru";
        public static readonly string[] Hosts = { "auth.mail.ru", "cloud.mail.ru", DataHost, UploadHost };

        public class Item
        {
            public bool IsFolder;
            public string Hash;
            public long Mtime;
            public string Weblink;
        }

        private readonly StandIns.LoopbackHost loopback;
        private readonly object gate = new object();
        private readonly SortedDictionary<string, Item> items = new SortedDictionary<string, Item>(StringComparer.Ordinal) { { "/", new Item { IsFolder = true } } };
        private readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>(); // cookie -> token (null before the csrf call)
        private readonly string email, password;
        public const long Total = 8L << 30;

        public MailRuWebServer(string email, string password)
        {
            this.email = email;
            this.password = password;
            loopback = new StandIns.LoopbackHost(c => ThreadPool.QueueUserWorkItem(_ => Answer(c)));
        }

        // Points the Mail.ru https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        // The store, for the tests: the item at a path, the bytes of a file, a file or folder put there directly.
        public Item Find(string path) { lock (gate) return items.TryGetValue(path, out Item item) ? item : null; }
        public byte[] Read(string path) { lock (gate) return blobs[items[path].Hash]; }
        public void PutFile(string path, byte[] data) { lock (gate) items[path] = new Item { Hash = Store(data), Mtime = Now() }; }
        public void PutFolder(string path) { lock (gate) items[path] = new Item { IsFolder = true }; }

        // Every session ends (as when its token expires): the next API call is refused until the client logs in again.
        public void ExpireSessions() { lock (gate) sessions.Clear(); }

        private void Answer(HttpListenerContext c)
        {
            try
            {
                string path = c.Request.Url.AbsolutePath;
                int slash = path.IndexOf('/', 1);
                string host = path.Substring(1, slash - 1), rest = path.Substring(slash);
                NameValueCollection q = c.Request.QueryString;
                byte[] body;
                using (var ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
                NameValueCollection form = c.Request.ContentType != null && c.Request.ContentType.StartsWith("application/x-www-form-urlencoded")
                    ? HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)) : new NameValueCollection();
                string sid = c.Request.Cookies["Mpop"]?.Value;
                lock (gate)
                {
                    if (host == "auth.mail.ru" && rest == "/cgi-bin/auth") Auth(c, form);
                    else if (sid == null || !sessions.ContainsKey(sid)) Json(c, 403, "\"user\"");
                    else if (host == "cloud.mail.ru" && rest == "/api/v2/tokens/csrf") Json(c, 200, Js(new { token = sessions[sid] = Guid.NewGuid().ToString("N") }));
                    else if (host == "cloud.mail.ru")
                    {
                        if ((q["token"] ?? form["token"]) != sessions[sid] || sessions[sid] == null) Json(c, 403, "\"token\"");
                        else Api(c, rest, q, form);
                    }
                    else if (host == UploadHost && rest == "/upload/" && c.Request.HttpMethod == "PUT") Text(c, 201, Encoding.ASCII.GetBytes(Store(body)), "text/plain");
                    else if (host == DataHost && rest.StartsWith("/get/")) Get(c, "/" + Uri.UnescapeDataString(rest.Substring(5)));
                    else if (host == DataHost && rest.StartsWith("/thumb/w6/")) Thumb(c, rest.Substring(10).Replace(".jpg", ""));
                    else Json(c, 404, "\"not_found\"");
                }
            }
            catch (Exception e)
            {
                try { Json(c, 500, Js(e.Message)); } catch { }
            }
        }

        // The log-in form: the right e-mail and password get a session cookie and go on to "page", others to "FailPage".
        private void Auth(HttpListenerContext c, NameValueCollection form)
        {
            if (form["Login"] + "@" + form["Domain"] == email && form["Password"] == password)
            {
                string sid = Guid.NewGuid().ToString("N");
                sessions[sid] = null;
                c.Response.AppendHeader("Set-Cookie", "Mpop=" + sid + "; Path=/");
                c.Response.Redirect(form["page"]);
            }
            else c.Response.Redirect(string.IsNullOrEmpty(form["FailPage"]) ? "https://e.mail.ru/login?fail=1" : form["FailPage"]);
            c.Response.Close();
        }

        private void Api(HttpListenerContext c, string rest, NameValueCollection q, NameValueCollection form)
        {
            string home = form["home"];
            switch (rest)
            {
                case "/api/v2/dispatcher":
                    Func<string, object> server = url => new[] { new { url, count = "1" } };
                    Json(c, 200, Js(new Dictionary<string, object> { { "get", server("https://" + DataHost + "/get/") }, { "upload", server("https://" + UploadHost + "/upload/") }, { "thumbnails", server("https://" + DataHost + "/thumb/") } }));
                    return;
                case "/api/v2/user/space":
                    long used = items.Values.Where(i => !i.IsFolder).Sum(i => (long)blobs[i.Hash].Length);
                    Json(c, 200, Js(new { overquota = false, bytes_total = Total, bytes_used = used }));
                    return;
                case "/api/v2/folder":
                    List(c, q["home"], int.Parse(q["offset"] ?? "0"), int.Parse(q["limit"] ?? "500"));
                    return;
                case "/api/v2/folder/add":
                    if (items.ContainsKey(home)) Error(c, 400, "exists");
                    else if (!IsFolder(Parent(home))) Error(c, 400, "not_exists");
                    else { items[home] = new Item { IsFolder = true }; Json(c, 200, Js(home)); }
                    return;
                case "/api/v2/file/add":
                    long size = long.Parse(form["size"]);
                    if (!blobs.TryGetValue(form["hash"] ?? "", out byte[] data) || data.Length != size) Error(c, 400, "invalid");
                    else if (!IsFolder(Parent(home))) Error(c, 400, "not_exists");
                    else if (items.TryGetValue(home, out Item old) && (old.IsFolder || form["conflict"] == "strict")) Error(c, 400, "exists");
                    else
                    {
                        if (form["conflict"] == "rename") home = Free(home);
                        items[home] = new Item { Hash = form["hash"], Mtime = Now() };
                        Json(c, 200, Js(home));
                    }
                    return;
            }
            if (home == null || home == "/" || !items.ContainsKey(home)) { Error(c, 404, "not_exists"); return; }
            switch (rest)
            {
                case "/api/v2/file/rename":
                    string to = Parent(home).TrimEnd('/') + "/" + form["name"];
                    if (to == home) { Json(c, 200, Js(home)); return; }
                    if (items.ContainsKey(to) && form["conflict"] != "rename") { Error(c, 400, "exists"); return; }
                    to = Free(to);
                    Relocate(home, to, true);
                    Json(c, 200, Js(to));
                    return;
                case "/api/v2/file/copy":
                case "/api/v2/file/move":
                    string folder = form["folder"];
                    if (!IsFolder(folder)) { Error(c, 400, "not_exists"); return; }
                    if (folder == home || folder.StartsWith(home + "/")) { Error(c, 400, "invalid"); return; }
                    string target = Free(folder.TrimEnd('/') + "/" + home.Substring(home.LastIndexOf('/') + 1));
                    Relocate(home, target, rest.EndsWith("move"));
                    Json(c, 200, Js(target));
                    return;
                case "/api/v2/file/remove":
                    foreach (string p in Tree(home)) items.Remove(p);
                    Json(c, 200, Js(home));
                    return;
                case "/api/v2/file/publish":
                    Item item = items[home];
                    if (item.Weblink == null) item.Weblink = Guid.NewGuid().ToString("N").Substring(0, 4) + "/" + Guid.NewGuid().ToString("N").Substring(0, 9);
                    Json(c, 200, Js(item.Weblink));
                    return;
            }
            Error(c, 404, "unknown");
        }

        // One page of a folder (folders first, then files, by name): its name, home, size and items.
        private void List(HttpListenerContext c, string home, int offset, int limit)
        {
            if (!IsFolder(home)) { Error(c, 404, "not_exists"); return; }
            var children = items.Where(kv => kv.Key != "/" && Parent(kv.Key) == home.TrimEnd('/').PadRight(1, '/'))
                .OrderBy(kv => kv.Value.IsFolder ? 0 : 1).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
            var list = children.Skip(offset).Take(limit).Select(kv => kv.Value.IsFolder
                ? (object)new Dictionary<string, object> { { "type", "folder" }, { "kind", "folder" }, { "name", Name(kv.Key) }, { "home", kv.Key }, { "size", SizeOf(kv.Key) } }
                : new Dictionary<string, object> { { "type", "file" }, { "kind", "file" }, { "name", Name(kv.Key) }, { "home", kv.Key }, { "size", blobs[kv.Value.Hash].Length }, { "mtime", kv.Value.Mtime }, { "hash", kv.Value.Hash } }).ToList();
            Json(c, 200, Js(new Dictionary<string, object> { { "name", home == "/" ? "/" : Name(home) }, { "home", home }, { "kind", "folder" }, { "size", SizeOf(home) }, { "count", new { folders = children.Count(kv => kv.Value.IsFolder), files = children.Count(kv => !kv.Value.IsFolder) } }, { "list", list } }));
        }

        // A file's bytes from the Range start on (206), or all of them.
        private void Get(HttpListenerContext c, string path)
        {
            if (!items.TryGetValue(path, out Item item) || item.IsFolder) { Json(c, 404, "\"not_exists\""); return; }
            byte[] data = blobs[item.Hash];
            string range = c.Request.Headers["Range"];
            c.Response.AddHeader("Accept-Ranges", "bytes");
            if (range != null && range.StartsWith("bytes="))
            {
                long from = long.Parse(range.Substring(6).Split('-')[0]);
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
                Text(c, 206, data.Skip((int)from).ToArray(), "application/octet-stream");
            }
            else Text(c, 200, data, "application/octet-stream");
        }

        // A JPEG of at most 160x120 of the stored image with that hash.
        private void Thumb(HttpListenerContext c, string hash)
        {
            if (!blobs.TryGetValue(hash, out byte[] data)) { Json(c, 404, "\"not_exists\""); return; }
            Text(c, 200, StandIns.Thumbnail.Scaled(data, 160, 120, ImageFormat.Jpeg), "image/jpeg");
        }

        // Moves (or copies) an item and everything under it to another path.
        private void Relocate(string from, string to, bool move)
        {
            foreach (string p in Tree(from))
            {
                Item item = items[p];
                if (move) items.Remove(p);
                items[to + p.Substring(from.Length)] = move ? item : new Item { IsFolder = item.IsFolder, Hash = item.Hash, Mtime = item.Mtime };
            }
        }

        private List<string> Tree(string path) => items.Keys.Where(p => p == path || p.StartsWith(path + "/")).ToList();

        // The path itself when free, else "name (1).ext", "name (2).ext"...
        private string Free(string path)
        {
            string dir = Parent(path).TrimEnd('/') + "/", name = Name(path), ext = Path.GetExtension(name), stem = name.Substring(0, name.Length - ext.Length);
            for (int i = 1; items.ContainsKey(path); i++) path = dir + stem + " (" + i + ")" + ext;
            return path;
        }

        private bool IsFolder(string path) => path != null && items.TryGetValue(path, out Item item) && item.IsFolder;
        private static string Parent(string path) { int i = path.LastIndexOf('/'); return i <= 0 ? "/" : path.Substring(0, i); }
        private static string Name(string path) => path.Substring(path.LastIndexOf('/') + 1);
        private long SizeOf(string folder) => Tree(folder == "/" ? "" : folder).Where(p => !items[p].IsFolder).Sum(p => (long)blobs[items[p].Hash].Length);
        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private string Store(byte[] data)
        {
            string hash;
            using (var sha = SHA1.Create()) hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            blobs[hash] = data;
            return hash;
        }

        private static string Js(object value) => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);

        private static void Error(HttpListenerContext c, int status, string error) => Json(c, status, Js(new { home = new { error } }));

        // The API's reply: {"body":...,"status":N} with that HTTP status.
        private static void Json(HttpListenerContext c, int status, string body) =>
            Text(c, status, Encoding.UTF8.GetBytes("{\"body\":" + body + ",\"status\":" + status + "}"), "application/json");

        private static void Text(HttpListenerContext c, int status, byte[] bytes, string type)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = type;
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }

        public void Dispose()
        {
            loopback.Dispose();
        }
    }
}
