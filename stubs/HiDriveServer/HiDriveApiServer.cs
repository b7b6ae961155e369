// Stand-in for the HiDrive API 2.1 (https://api.hidrive.strato.com/2.1) and its OAuth token endpoint (https://www.hidrive.strato.com/oauth2/token):
// an HttpListener on 127.0.0.1 that keeps folders and files in memory and answers the calls CydeTro's HiDrive classes make:
// user/me (alias, quota), dir (list with members and paging, create, delete), dir|file rename/move/copy, file upload and delete,
// meta (details, rshare, set mtime), share and sharelink, file/thumbnail (a scaled PNG), file/url (a temporary address read with Range).
// Bearer tokens are checked (401); the refresh token rotates at each refresh. Unknown ids give 404, taken names 409.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace HiDriveServer
{
    public class HiDriveApiServer : IDisposable
    {
        public class Node
        {
            public string Id, Name, ParentId;
            public bool IsDir;
            public long Ctime, Mtime;
            public byte[] Data;
        }

        public class Share
        {
            public string Id, NodeId, Type;
            public int Ttl;
        }

        public const string Alias = "cydetro";
        public const long QuotaLimit = 10L << 30;
        private const string Api = "/api.hidrive.strato.com/2.1";
        private const string OAuth = "/www.hidrive.strato.com/oauth2";

        private readonly StandIns.LoopbackHost loopback;
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        private readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();
        private readonly Dictionary<string, string> streams = new Dictionary<string, string>();
        private int next;

        public Node Root { get; }
        public List<Share> Shares { get; } = new List<Share>();

        public HiDriveApiServer()
        {
            Root = Add(null, "", null);
            loopback = new StandIns.LoopbackHost(c => ThreadPool.QueueUserWorkItem(_ => Handle(c)));
        }

        // Points HiDrive's https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        // The tokens a sign-in would give: an access token valid for an hour and a refresh token.
        public void IssueTokens(out string access, out string refresh)
        {
            lock (nodes)
            {
                access = "at" + Interlocked.Increment(ref next);
                refresh = "rt" + Interlocked.Increment(ref next);
                accessTokens[access] = DateTime.UtcNow.AddHours(1);
                refreshTokens.Add(refresh);
            }
        }

        public bool IsValidRefreshToken(string token)
        {
            lock (nodes) return refreshTokens.Contains(token);
        }

        public Node Add(Node parent, string name, byte[] data)
        {
            long now = Now();
            var node = new Node { Id = (data == null ? "d" : "f") + Interlocked.Increment(ref next), Name = name, ParentId = parent?.Id, IsDir = data == null, Ctime = now, Mtime = now, Data = data };
            lock (nodes) nodes[node.Id] = node;
            return node;
        }

        public List<Node> Children(Node dir)
        {
            lock (nodes) return nodes.Values.Where(n => n.ParentId == dir.Id).OrderBy(n => n.Name, StringComparer.Ordinal).ToList();
        }

        // The node at a path such as "/a/b", or null.
        public Node Find(string path)
        {
            Node node = Root;
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node = node == null ? null : Children(node).FirstOrDefault(n => n.Name == part);
            }
            return node;
        }

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private class ApiError : Exception
        {
            public readonly int Code;
            public ApiError(int code, string message) : base(message) { Code = code; }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest req = context.Request;
            HttpListenerResponse res = context.Response;
            try
            {
                string path = req.Url.AbsolutePath;
                NameValueCollection query = HttpUtility.ParseQueryString(req.Url.Query);
                byte[] body;
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
                NameValueCollection form = (req.ContentType ?? "").StartsWith("application/x-www-form-urlencoded") ? HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)) : new NameValueCollection();
                if (path == OAuth + "/token" && req.HttpMethod == "POST")
                {
                    Json(res, 200, Token(form));
                    return;
                }
                if (path.StartsWith(Api + "/stream/"))
                {
                    Stream(req, res, path.Substring((Api + "/stream/").Length));
                    return;
                }
                if (!path.StartsWith(Api + "/")) throw new ApiError(404, "Not Found");
                string auth = req.Headers["Authorization"] ?? "";
                lock (nodes)
                {
                    if (!auth.StartsWith("Bearer ") || !accessTokens.TryGetValue(auth.Substring(7), out DateTime expiry) || expiry < DateTime.UtcNow)
                    {
                        throw new ApiError(401, "Unauthorized");
                    }
                    object answer = Call(req.HttpMethod + " " + path.Substring(Api.Length), query, form, body, out byte[] raw);
                    if (raw != null)
                    {
                        res.ContentType = "image/png";
                        res.OutputStream.Write(raw, 0, raw.Length);
                        res.Close();
                        return;
                    }
                    Json(res, answer == null ? 204 : 200, answer);
                }
            }
            catch (ApiError e)
            {
                Json(res, e.Code, new Dictionary<string, object> { { "code", e.Code.ToString() }, { "msg", e.Message } });
            }
            catch (Exception e)
            {
                try { Json(res, 500, new Dictionary<string, object> { { "code", "500" }, { "msg", e.Message } }); } catch { }
            }
        }

        private static void Json(HttpListenerResponse res, int status, object answer)
        {
            res.StatusCode = status;
            if (answer != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(answer));
                res.ContentType = "application/json";
                res.OutputStream.Write(bytes, 0, bytes.Length);
            }
            res.Close();
        }

        private Dictionary<string, object> Token(NameValueCollection form)
        {
            lock (nodes)
            {
                if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"])) throw new ApiError(401, "invalid_client");
                if (form["grant_type"] != "refresh_token" || !refreshTokens.Remove(form["refresh_token"] ?? "")) throw new ApiError(400, "invalid_grant");
                IssueTokens(out string access, out string refresh);
                return new Dictionary<string, object> { { "access_token", access }, { "refresh_token", refresh }, { "expires_in", 3600 }, { "token_type", "Bearer" }, { "alias", Alias } };
            }
        }

        private Node Get(string id, bool? dir = null)
        {
            if (id == null || !nodes.TryGetValue(id, out Node node)) throw new ApiError(404, "Not Found");
            if (dir != null && node.IsDir != dir) throw new ApiError(400, dir.Value ? "Not a directory" : "Not a file");
            return node;
        }

        private Node Child(Node dir, string name) => nodes.Values.FirstOrDefault(n => n.ParentId == dir.Id && n.Name == name);

        private void Remove(Node node)
        {
            foreach (Node child in nodes.Values.Where(n => n.ParentId == node.Id).ToList()) Remove(child);
            nodes.Remove(node.Id);
            Shares.RemoveAll(s => s.NodeId == node.Id);
        }

        // The name a node takes in a folder: a taken name is refused (409), replaced (overwrite) or numbered (autoname).
        private string Place(Node dir, string name, string onExist)
        {
            if (string.IsNullOrEmpty(name) || name.Contains("/")) throw new ApiError(400, "Bad name");
            Node taken = Child(dir, name);
            if (taken == null) return name;
            if (onExist == "overwrite") { Remove(taken); return name; }
            if (onExist != "autoname") throw new ApiError(409, "Conflict");
            for (int i = 1; ; i++) if (Child(dir, name + " (" + i + ")") == null) return name + " (" + i + ")";
        }

        private Node CopyTree(Node src, Node dstDir, string name)
        {
            Node copy = Add(dstDir, name, src.Data);
            copy.Mtime = src.Mtime;
            if (src.IsDir) foreach (Node child in nodes.Values.Where(n => n.ParentId == src.Id).ToList()) CopyTree(child, copy, child.Name);
            return copy;
        }

        private long SizeOf(Node node) => node.IsDir ? nodes.Values.Where(n => n.ParentId == node.Id).Sum(SizeOf) : node.Data.Length;

        private object Call(string call, NameValueCollection query, NameValueCollection form, byte[] body, out byte[] raw)
        {
            raw = null;
            Node node;
            switch (call)
            {
                case "GET /user/me":
                    return new Dictionary<string, object> { { "alias", Alias }, { "quota", new Dictionary<string, object> { { "limit", QuotaLimit }, { "used", SizeOf(Root) } } } };
                case "GET /dir":
                    node = query["path"] == "/" ? Root : Get(query["pid"], true);
                    return Describe(node, query["fields"], query["members"], query["limit"]);
                case "GET /meta":
                    return Describe(Get(query["pid"]), query["fields"], null, null);
                case "POST /dir":
                    node = Get(form["pid"], true);
                    return Describe(Add(node, Place(node, form["path"], null), null));
                case "DELETE /dir":
                    node = Get(form["pid"], true);
                    if (node == Root) throw new ApiError(403, "Forbidden");
                    if (form["recursive"] != "true" && nodes.Values.Any(n => n.ParentId == node.Id)) throw new ApiError(409, "Directory not empty");
                    Remove(node);
                    return null;
                case "DELETE /file":
                    Remove(Get(form["pid"], false));
                    return null;
                case "POST /dir/rename":
                case "POST /file/rename":
                    node = Get(form["pid"], call.StartsWith("POST /dir"));
                    if (node == Root) throw new ApiError(403, "Forbidden");
                    if (node.Name != form["name"]) node.Name = Place(nodes[node.ParentId], form["name"], null);
                    return Describe(node);
                case "POST /dir/move":
                case "POST /file/move":
                case "POST /dir/copy":
                case "POST /file/copy":
                {
                    node = Get(form["src_id"], call.StartsWith("POST /dir"));
                    Node dst = Get(form["dst_id"], true);
                    for (Node up = dst; up != null; up = up.ParentId == null ? null : nodes[up.ParentId])
                        if (up == node) throw new ApiError(409, "Target inside source");
                    string name = Place(dst, form["dst"], form["on_exist"]);
                    if (call.EndsWith("copy")) return Describe(CopyTree(node, dst, name));
                    node.ParentId = dst.Id;
                    node.Name = name;
                    return Describe(node);
                }
                case "POST /file":
                {
                    Node dir = Get(query["dir_id"], true);
                    Node existing = Child(dir, query["name"] ?? "");
                    if (existing != null && !existing.IsDir && query["on_exist"] == "overwrite")
                    {
                        existing.Data = body;
                        existing.Mtime = Now();
                        return Describe(existing);
                    }
                    return Describe(Add(dir, Place(dir, query["name"], null), body));
                }
                case "PATCH /meta":
                    node = Get(form["pid"]);
                    node.Mtime = long.Parse(form["mtime"]);
                    return null;
                case "POST /share":
                    return ShareOf(Get(form["pid"], true), "sharedir");
                case "POST /sharelink":
                    if (form["type"] != "file") throw new ApiError(400, "Bad type");
                    return ShareOf(Get(form["pid"], false), "sharelink");
                case "GET /share":
                case "PUT /sharelink":
                {
                    Share share = Shares.FirstOrDefault(s => s.Id == query["id"] && s.Type == (call.EndsWith("link") ? "sharelink" : "sharedir"));
                    if (share == null) throw new ApiError(404, "Not Found");
                    return ShareJson(share);
                }
                case "GET /file/url":
                {
                    node = Get(query["pid"], false);
                    string token = Guid.NewGuid().ToString("N");
                    streams[token] = node.Id;
                    return new Dictionary<string, object> { { "url", "https://api.hidrive.strato.com/2.1/stream/" + token } };
                }
                case "GET /file/thumbnail":
                    raw = Thumbnail(Get(query["pid"], false), int.Parse(query["width"]), int.Parse(query["height"]));
                    return null;
            }
            throw new ApiError(404, "Not Found");
        }

        private Dictionary<string, object> ShareOf(Node node, string type)
        {
            var share = new Share { Id = "s" + Interlocked.Increment(ref next), NodeId = node.Id, Type = type, Ttl = 30 * 24 * 3600 };
            Shares.Add(share);
            return ShareJson(share);
        }

        private static Dictionary<string, object> ShareJson(Share s) => new Dictionary<string, object>
        {
            { "id", s.Id }, { "status", "valid" }, { "share_type", s.Type }, { "ttl", s.Ttl },
            { "uri", "https://www.hidrive.strato.com/" + (s.Type == "sharedir" ? "share/" : "lnk/") + s.Id }
        };

        // A node's fields: those asked for (all when none are named); members (of the types asked, from offset, up to count) when asked.
        private Dictionary<string, object> Describe(Node node, string fields = null, string members = null, string limit = null)
        {
            var all = new Dictionary<string, object>
            {
                { "id", node.Id }, { "name", Uri.EscapeDataString(node.Name) }, { "parent_id", node.ParentId }, { "type", node.IsDir ? "dir" : "file" },
                { "ctime", node.Ctime }, { "mtime", node.Mtime }, { "size", SizeOf(node) }, { "readable", true }, { "writable", true }
            };
            if (node.IsDir) all["has_dirs"] = nodes.Values.Any(n => n.ParentId == node.Id && n.IsDir);
            all["rshare"] = Shares.Where(s => s.NodeId == node.Id).Select(s => (object)ShareJson(s)).ToList();
            if (fields == null) return all;
            List<string> asked = fields.Split(',').ToList();
            var answer = all.Where(p => asked.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            if (node.IsDir && asked.Contains("members"))
            {
                string[] range = (limit ?? "0,5000").Split(',');
                List<string> kinds = (members ?? "all").Split(',').ToList();
                List<string> memberFields = asked.Where(f => f.StartsWith("members.")).Select(f => f.Substring(8)).ToList();
                answer["members"] = nodes.Values.Where(n => n.ParentId == node.Id && (kinds.Contains("all") || kinds.Contains(n.IsDir ? "dir" : "file")))
                    .OrderBy(n => n.Name, StringComparer.Ordinal).Skip(int.Parse(range[0])).Take(int.Parse(range[1]))
                    .Select(n => (object)Describe(n, string.Join(",", memberFields))).ToList();
            }
            return answer;
        }

        private static byte[] Thumbnail(Node file, int width, int height)
        {
            Image image;
            try { image = Image.FromStream(new MemoryStream(file.Data)); } catch { throw new ApiError(415, "Not an image"); }
            using (image)
            {
                double scale = Math.Min(1, Math.Min((double)width / image.Width, (double)height / image.Height));
                using (var thumb = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                using (var png = new MemoryStream())
                {
                    thumb.Save(png, ImageFormat.Png);
                    return png.ToArray();
                }
            }
        }

        // The address from file/url: the file's bytes without a token, from a Range start when asked.
        private void Stream(HttpListenerRequest req, HttpListenerResponse res, string token)
        {
            byte[] data;
            lock (nodes)
            {
                if (!streams.TryGetValue(token, out string id) || !nodes.TryGetValue(id, out Node node)) throw new ApiError(404, "Not Found");
                data = node.Data;
            }
            long from = 0, to = data.Length - 1;
            string range = req.Headers["Range"];
            res.AddHeader("Accept-Ranges", "bytes");
            if (range != null && range.StartsWith("bytes="))
            {
                string[] r = range.Substring(6).Split('-');
                from = long.Parse(r[0]);
                if (r[1].Length > 0) to = Math.Min(to, long.Parse(r[1]));
                if (from > to) throw new ApiError(416, "Range Not Satisfiable");
                res.StatusCode = 206;
                res.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
            }
            res.ContentType = "application/octet-stream";
            res.ContentLength64 = to - from + 1;
            res.OutputStream.Write(data, (int)from, (int)(to - from + 1));
            res.Close();
        }

        public void Dispose()
        {
            loopback.Dispose();
        }
    }
}
