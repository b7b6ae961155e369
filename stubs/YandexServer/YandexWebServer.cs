// Stand-in for the Yandex Disk REST API (https://cloud-api.yandex.net/v1/disk, yandex.com/dev/disk/rest), its OAuth token endpoint
// (oauth.yandex.com/token, refresh grant) and its download and upload hosts: an HttpListener on 127.0.0.1 answering only the calls
// CydeTro's Yandex provider makes, over one disk's folders and files kept in memory by path. As Yandex does: 401 for a refused token,
// 404 and 409 with an "error" reply, 201 for what is done at once, 202 with an operation to poll for folder moves, copies and deletes,
// which run in the background; listings paged by offset and limit; Range reads on the download host; an image's preview link
// (size M, as the provider asks: 300 pixels wide at most) on the download host, read with the account's token.
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace YandexServer
{
    public class YandexWebServer : IDisposable
    {
        public const string ApiHost = "cloud-api.yandex.net", OAuthHost = "oauth.yandex.com";
        public const string DownloadHost = "downloader.disk.yandex.ru", UploadHost = "uploader1.disk.yandex.net";
        public const long TotalSpace = 10L << 30;
        public static readonly string[] Hosts = { ApiHost, OAuthHost, DownloadHost, UploadHost };

        public class Item
        {
            public string Path, PublicKey;
            public bool IsDir;
            public DateTime Created, Modified;
            public byte[] Data;
        }

        private readonly StandIns.LoopbackHost loopback;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly string login;
        private readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();
        private readonly Dictionary<string, string> links = new Dictionary<string, string>(); // download/upload token -> path
        private readonly Dictionary<string, string> operations = new Dictionary<string, string>(); // id -> status
        public Dictionary<string, Item> Items { get; } = new Dictionary<string, Item>();
        public int OperationPolls { get; private set; }

        public YandexWebServer(string login)
        {
            this.login = login;
            Items["/"] = new Item { Path = "/", IsDir = true, Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            loopback = new StandIns.LoopbackHost(c => new Thread(() => Handle(c)) { IsBackground = true }.Start());
        }

        // Points Yandex's https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        // The tokens that an earlier sign-in of the account left: an access token valid for the given time, and a refresh token.
        public string IssueTokens(TimeSpan life, out string refresh)
        {
            lock (this)
            {
                refresh = Guid.NewGuid().ToString("N");
                refreshTokens.Add(refresh);
                string access = Guid.NewGuid().ToString("N");
                accessTokens[access] = DateTime.UtcNow + life;
                return access;
            }
        }

        public bool IsValidToken(string access)
        {
            lock (this) return accessTokens.TryGetValue(access, out DateTime until) && until > DateTime.UtcNow;
        }

        // The server stops taking the access tokens it gave (refresh tokens stay good).
        public void RevokeAccessTokens()
        {
            lock (this) accessTokens.Clear();
        }

        public Item Add(string path, byte[] data = null)
        {
            lock (this)
            {
                var item = new Item { Path = path, IsDir = data == null, Data = data, Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
                Items[path] = item;
                return item;
            }
        }

        public Item Find(string path)
        {
            lock (this) return Items.TryGetValue(path, out Item item) ? item : null;
        }

        private static string Parent(string path) => path.LastIndexOf('/') == 0 ? "/" : path.Substring(0, path.LastIndexOf('/'));

        private static string Clean(string path) => path == null ? null : path.StartsWith("disk:") ? path.Substring(5) : path;

        private List<Item> Tree(string path) => Items.Values.Where(i => i.Path == path || i.Path.StartsWith(path + "/")).ToList();

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string[] parts = context.Request.Url.AbsolutePath.Split(new[] { '/' }, 3);
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                if (parts[1] == DownloadHost && parts[2].StartsWith("preview/"))
                {
                    Preview(context, parts[2].Substring(8));
                    return;
                }
                if (parts[1] == DownloadHost)
                {
                    Download(context, parts[2]);
                    return;
                }
                int status;
                object reply;
                lock (this) reply = Answer(parts[1], "/" + parts[2], context.Request, body.ToArray(), out status);
                context.Response.StatusCode = status;
                if (reply != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
            catch
            {
                try { context.Response.Abort(); } catch { }
            }
        }

        private static Dictionary<string, object> Error(string error, string description) =>
            new Dictionary<string, object> { ["error"] = error, ["message"] = description, ["description"] = description };

        private static Dictionary<string, object> Link(string href, string method = "GET") =>
            new Dictionary<string, object> { ["href"] = href, ["method"] = method, ["templated"] = false };

        private static string ResourceLink(string path) => "https://" + ApiHost + "/v1/disk/resources?path=" + HttpUtility.UrlEncode("disk:" + path);

        private object Answer(string host, string path, HttpListenerRequest request, byte[] body, out int status)
        {
            status = 200;
            if (host == OAuthHost) return Token(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)), out status);
            if (host == UploadHost)
            {
                string target;
                if (!links.TryGetValue(path.TrimStart('/'), out target) || !Items.ContainsKey(Parent(target))) { status = 404; return null; }
                Add(target, body);
                status = 201;
                return null;
            }
            string auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("OAuth ") || !accessTokens.TryGetValue(auth.Substring(6), out DateTime until) || until < DateTime.UtcNow)
            {
                status = 401;
                return Error("UnauthorizedError", "Unauthorized");
            }
            var q = HttpUtility.ParseQueryString(request.Url.Query, Encoding.UTF8);
            string method = request.HttpMethod, p = Clean(q["path"]), from = Clean(q["from"]);
            if (path.StartsWith("/v1/disk/operations/"))
            {
                OperationPolls++;
                return operations.TryGetValue(path.Substring(20), out string state) ? new Dictionary<string, object> { ["status"] = state } : (object)NotFound(out status);
            }
            if (path == "/v1/disk/" || path == "/v1/disk")
                return new Dictionary<string, object> { ["total_space"] = TotalSpace, ["used_space"] = Items.Values.Where(i => !i.IsDir).Sum(i => i.Data.LongLength), ["trash_size"] = 0,
                    ["user"] = new Dictionary<string, object> { ["login"] = login, ["display_name"] = login, ["uid"] = "1" } };
            Items.TryGetValue(p ?? "", out Item item);
            switch (method + " " + path)
            {
                case "GET /v1/disk/resources":
                    if (item == null) return NotFound(out status);
                    var resource = Resource(item, q["preview_size"]);
                    if (item.IsDir)
                    {
                        int offset = int.Parse(q["offset"] ?? "0"), limit = int.Parse(q["limit"] ?? "20");
                        var children = Items.Values.Where(i => i.Path != "/" && Parent(i.Path) == item.Path).OrderBy(i => i.Path, StringComparer.Ordinal).ToList();
                        resource["_embedded"] = new Dictionary<string, object> { ["items"] = children.Skip(offset).Take(limit).Select(i => Resource(i, q["preview_size"])).ToList(),
                            ["total"] = children.Count, ["offset"] = offset, ["limit"] = limit, ["path"] = "disk:" + item.Path, ["sort"] = "" };
                    }
                    return resource;
                case "PUT /v1/disk/resources":
                    if (item != null) return Conflict(out status, "DiskPathPointsToExistentDirectoryError", "Specified path points to existent directory.");
                    if (!IsDir(Parent(p))) return Conflict(out status, "DiskPathDoesntExistsError", "Specified path doesn't exists.");
                    Add(p);
                    status = 201;
                    return Link(ResourceLink(p));
                case "DELETE /v1/disk/resources":
                    if (item == null || p == "/") return NotFound(out status);
                    List<Item> gone = Tree(p);
                    if (gone.Count == 1)
                    {
                        Items.Remove(p);
                        status = 204;
                        return null;
                    }
                    return Operation(() => { foreach (Item i in gone) Items.Remove(i.Path); }, out status);
                case "POST /v1/disk/resources/move":
                case "POST /v1/disk/resources/copy":
                    Items.TryGetValue(from ?? "", out Item source);
                    if (source == null || from == "/") return NotFound(out status);
                    if (!IsDir(Parent(p)) || p.StartsWith(from + "/")) return Conflict(out status, "DiskPathDoesntExistsError", "Specified path doesn't exists.");
                    if (item != null && q["overwrite"] != "true") return Conflict(out status, "DiskResourceAlreadyExistsError", "Resource already exists.");
                    bool move = path.EndsWith("move");
                    Action run = () =>
                    {
                        foreach (Item old in Tree(p)) Items.Remove(old.Path);
                        foreach (Item i in Tree(from))
                        {
                            var copy = move ? i : new Item { IsDir = i.IsDir, Data = i.Data, Created = DateTime.UtcNow, Modified = i.Modified };
                            if (move) Items.Remove(i.Path);
                            copy.Path = p + i.Path.Substring(from.Length);
                            Items[copy.Path] = copy;
                        }
                    };
                    if (source.IsDir) return Operation(run, out status);
                    run();
                    status = 201;
                    return Link(ResourceLink(p));
                case "PUT /v1/disk/resources/publish":
                    if (item == null) return NotFound(out status);
                    item.PublicKey = item.PublicKey ?? Guid.NewGuid().ToString("N").Substring(0, 14);
                    return Link(ResourceLink(p));
                case "GET /v1/disk/resources/download":
                    if (item == null || item.IsDir) return NotFound(out status);
                    string key = Guid.NewGuid().ToString("N");
                    links[key] = p;
                    return Link("https://" + DownloadHost + "/" + key + "?disposition=attachment&filename=" + HttpUtility.UrlEncode(p.Substring(p.LastIndexOf('/') + 1)));
                case "GET /v1/disk/resources/upload":
                    if (item != null && (item.IsDir || q["overwrite"] != "true")) return Conflict(out status, "DiskResourceAlreadyExistsError", "Resource already exists.");
                    if (!IsDir(Parent(p))) return Conflict(out status, "DiskPathDoesntExistsError", "Specified path doesn't exists.");
                    string upload = "upload-target/" + Guid.NewGuid().ToString("N");
                    links[upload] = p;
                    var target = Link("https://" + UploadHost + "/" + upload, "PUT");
                    target["operation_id"] = Guid.NewGuid().ToString("N");
                    return target;
            }
            return NotFound(out status);
        }

        private bool IsDir(string path) => Items.TryGetValue(path, out Item dir) && dir.IsDir;

        private static Dictionary<string, object> NotFound(out int status)
        {
            status = 404;
            return Error("DiskNotFoundError", "Resource not found.");
        }

        private static Dictionary<string, object> Conflict(out int status, string error, string text)
        {
            status = 409;
            return Error(error, text);
        }

        // 202 and the operation's link; the work runs a little later in the background, then the operation reads "success".
        private object Operation(Action work, out int status)
        {
            string id = Guid.NewGuid().ToString("N");
            operations[id] = "in-progress";
            new Thread(() =>
            {
                Thread.Sleep(300);
                lock (this)
                {
                    work();
                    operations[id] = "success";
                }
            }) { IsBackground = true }.Start();
            status = 202;
            return Link("https://" + ApiHost + "/v1/disk/operations/" + id);
        }

        private Dictionary<string, object> Token(System.Collections.Specialized.NameValueCollection form, out int status)
        {
            status = 400;
            if (form["grant_type"] != "refresh_token") return new Dictionary<string, object> { ["error"] = "unsupported_grant_type" };
            if (!refreshTokens.Remove(form["refresh_token"] ?? "")) return new Dictionary<string, object> { ["error"] = "invalid_grant", ["error_description"] = "Invalid refresh token" };
            status = 200;
            string access = IssueTokens(TimeSpan.FromDays(365), out string refresh);
            return new Dictionary<string, object> { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 31536000, ["token_type"] = "bearer" };
        }

        private Dictionary<string, object> Resource(Item i, string previewSize = null)
        {
            string name = i.Path == "/" ? "disk" : i.Path.Substring(i.Path.LastIndexOf('/') + 1);
            var r = new Dictionary<string, object> { ["name"] = name, ["path"] = "disk:" + i.Path, ["type"] = i.IsDir ? "dir" : "file",
                ["created"] = i.Created.ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'"), ["modified"] = i.Modified.ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'") };
            if (!i.IsDir) r["size"] = i.Data.LongLength;
            if (!i.IsDir && previewSize == "M" && IsImage(i))
            {
                string key = Guid.NewGuid().ToString("N");
                links[key] = i.Path;
                r["preview"] = "https://" + DownloadHost + "/preview/" + key + "?size=" + previewSize;
            }
            if (i.PublicKey != null)
            {
                r["public_key"] = i.PublicKey;
                r["public_url"] = "https://yadi.sk/d/" + i.PublicKey;
            }
            return r;
        }

        private static bool IsImage(Item i)
        {
            try { using (System.Drawing.Image.FromStream(new MemoryStream(i.Data))) return true; } catch { return false; }
        }

        // The download host's preview of an image: a JPEG of 300 pixels at most, for the account's token only.
        private void Preview(HttpListenerContext context, string key)
        {
            byte[] data;
            string auth = context.Request.Headers["Authorization"] ?? "";
            lock (this) data = auth.StartsWith("OAuth ") && IsValidToken(auth.Substring(6)) && links.TryGetValue(key, out string path) && Items.TryGetValue(path, out Item file) ? file.Data : null;
            context.Response.StatusCode = data == null ? 404 : 200;
            if (data != null)
            {
                byte[] jpeg = StandIns.Thumbnail.Scaled(data, 300, 300, ImageFormat.Jpeg);
                context.Response.ContentType = "image/jpeg";
                context.Response.OutputStream.Write(jpeg, 0, jpeg.Length);
            }
            context.Response.Close();
        }

        // The download host: the link's file, with Range reads.
        private void Download(HttpListenerContext context, string key)
        {
            byte[] data;
            lock (this) data = links.TryGetValue(key, out string path) && Items.TryGetValue(path, out Item file) ? file.Data : null;
            if (data == null)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            StandIns.RangeReply.Send(context, data);
        }

        public void Dispose()
        {
            loopback.Dispose();
        }
    }
}
