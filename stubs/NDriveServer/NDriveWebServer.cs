// Stand-in for Naver N Drive's web API (nid.naver.com's log-in form, the ndrive2.naver.com API, the files host
// files.cloud.naver.com and the photo thumbnail host): a small HttpListener on 127.0.0.1 with one account. The log-in form
// checks the password and sets the session cookies NID_AUT/NID_SES; the API wants them (401 otherwise), gives the files
// host's token (getRegisterUserInfo), the quota, properties, the paged listing, new folders, move, copy and the share links
// (JSONP when a _callback is given); the files host wants the token (401 otherwise) and serves GET (Range), PUT, DELETE
// and the thumbnails. Replies are {"message":"success","resultvalue":...} or another message. Items are kept in memory.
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

namespace NDriveServer
{
    public class NDriveWebServer : IDisposable
    {
        public const string Api = "ndrive2.naver.com", Files = "files.cloud.naver.com", Thumbs = "thumb.cloud.naver.com";
        public static readonly string[] Hosts = { "nid.naver.com", Api, Files, Thumbs };
        public const long Total = 30L << 30;

        public class Item
        {
            public bool IsFolder;
            public byte[] Data;
            public long No;
            public DateTime Created = DateTime.UtcNow, Modified = DateTime.UtcNow;
            public string ShareUrl, SharePassword, FileLink;
        }

        private readonly StandIns.LoopbackHost loopback;
        private readonly object gate = new object();
        private readonly SortedDictionary<string, Item> items = new SortedDictionary<string, Item>(StringComparer.Ordinal) { { "/", new Item { IsFolder = true } } };
        private readonly HashSet<string> sessions = new HashSet<string>(), tokens = new HashSet<string>();
        private readonly string userId, password;
        private long lastNo = 1000;
        private string callback; // the JSONP callback of the request being answered (one at a time, under the gate)

        public NDriveWebServer(string userId, string password)
        {
            this.userId = userId;
            this.password = password;
            loopback = new StandIns.LoopbackHost(c => ThreadPool.QueueUserWorkItem(_ => Answer(c)));
        }

        // Points the Naver https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        // The cookies of a new session, as the browser log-in leaves them.
        public string NewSession()
        {
            string ses = Guid.NewGuid().ToString("N");
            lock (gate) sessions.Add(ses);
            return "NID_AUT=" + Guid.NewGuid().ToString("N") + "; NID_SES=" + ses;
        }

        // Every token of the files host expires (the sessions stay): the next file request is refused with 401.
        public void ExpireTokens() { lock (gate) tokens.Clear(); }

        // The store, for the tests: the item at a path (folders end in "/"), a file or folder put there directly.
        public Item Find(string path) { lock (gate) return items.TryGetValue(path, out Item item) ? item : null; }
        public void PutFile(string path, byte[] data) { lock (gate) items[path] = new Item { Data = data, No = ++lastNo }; }
        public void PutFolder(string path) { lock (gate) items[path] = new Item { IsFolder = true, No = ++lastNo }; }

        private void Answer(HttpListenerContext c)
        {
            try
            {
                string path = c.Request.Url.AbsolutePath;
                int slash = path.IndexOf('/', 1);
                string host = path.Substring(1, slash - 1), rest = Uri.UnescapeDataString(path.Substring(slash));
                byte[] body;
                using (var ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
                NameValueCollection form = HttpUtility.ParseQueryString(c.Request.Url.Query);
                if (c.Request.ContentType != null && c.Request.ContentType.StartsWith("application/x-www-form-urlencoded")) form.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
                lock (gate)
                {
                    callback = form["_callback"];
                    if (host == "nid.naver.com" && rest == "/nidlogin.login") LogIn(c, form);
                    else if (!sessions.Contains(c.Request.Cookies["NID_SES"]?.Value ?? "")) Reply(c, 401, "login required", null);
                    else if (host == Api) ApiCall(c, rest, form);
                    else if (!tokens.Contains(form["token"] ?? "")) Reply(c, 401, "invalid token", null);
                    else if (host == Thumbs) Thumbnail(c, ByNo(rest.Substring(1)), 200, 200, ImageFormat.Jpeg);
                    else if (host == Files && rest.StartsWith("/.thumbnail/")) Thumbnail(c, ByNo(rest.Substring(12).Replace("_thumbnail.png", "")), 160, 120, ImageFormat.Png);
                    else if (host == Files) FileCall(c, rest, body);
                    else Reply(c, 404, "Not Found", null);
                }
            }
            catch (Exception e)
            {
                try { Bytes(c, 500, Encoding.UTF8.GetBytes(e.Message), "text/plain"); } catch { }
            }
        }

        // The log-in form: the right id and password get the session cookies and go on to "url", others back to the form.
        private void LogIn(HttpListenerContext c, NameValueCollection form)
        {
            if (form["id"] == userId && form["pw"] == password)
            {
                string[] cookies = NewSession().Split(new[] { "; " }, StringSplitOptions.None);
                foreach (string cookie in cookies) c.Response.AppendHeader("Set-Cookie", cookie + "; Path=/");
                c.Response.Redirect(form["url"]);
            }
            else c.Response.Redirect("https://nid.naver.com/nidlogin.login?error=1");
            c.Response.Close();
        }

        private void ApiCall(HttpListenerContext c, string rest, NameValueCollection form)
        {
            string org = form["orgresource"], dst = form["dstresource"];
            switch (rest)
            {
                case "/getRegisterUserInfo.ndrive":
                    if (form["userid"] != userId) { Reply(c, 200, "Invalid User", null); return; }
                    string token = Guid.NewGuid().ToString("N");
                    tokens.Add(token);
                    Reply(c, 200, "success", new { useridx = 7001, token });
                    return;
                case "/GetDiskSpace.ndrive":
                    long used = items.Values.Where(i => !i.IsFolder).Sum(i => (long)i.Data.Length);
                    Reply(c, 200, "success", new { totalspace = Total, unusedspace = Total - used });
                    return;
                case "/GetProperty.ndrive":
                    if (!items.ContainsKey(org)) Reply(c, 200, "Not Found", null);
                    else Reply(c, 200, "success", Props(org));
                    return;
                case "/GetList.ndrive":
                    if (!IsFolder(org)) { Reply(c, 200, "Not Found", null); return; }
                    var page = items.Keys.Where(p => p != org && Parent(p) == org).Skip(int.Parse(form["startnum"])).Take(int.Parse(form["paginrow"]));
                    Reply(c, 200, "success", page.Select(Props).ToList());
                    return;
                case "/MakeDirectory.ndrive":
                    dst = dst.TrimEnd('/') + "/"; // the web page sends the folder's path with its "/", the program without
                    if (items.ContainsKey(dst)) Reply(c, 200, "Already Exist", null);
                    else if (!IsFolder(Parent(dst))) Reply(c, 200, "Not Found", null);
                    else { items[dst] = new Item { IsFolder = true, No = ++lastNo }; Reply(c, 200, "success", null); }
                    return;
                case "/DoMove.ndrive":
                case "/DoCopy.ndrive":
                    if (!items.ContainsKey(org) || org == "/" || !IsFolder(Parent(dst)) || org.EndsWith("/") != dst.EndsWith("/")) Reply(c, 200, "Not Found", null);
                    else if (dst != org && dst.StartsWith(org)) Reply(c, 200, "Invalid Destination", null);
                    else if (items.ContainsKey(dst) && (form["overwrite"] != "T" || dst == org && rest == "/DoCopy.ndrive")) Reply(c, 200, "Already Exist", null);
                    else
                    {
                        if (dst != org)
                        {
                            foreach (string p in Tree(dst)) items.Remove(p);
                            foreach (string p in Tree(org))
                            {
                                Item item = items[p];
                                if (rest == "/DoMove.ndrive") items.Remove(p);
                                else item = new Item { IsFolder = item.IsFolder, Data = item.Data, No = ++lastNo, Modified = item.Modified };
                                items[dst + p.Substring(org.Length)] = item;
                            }
                        }
                        Reply(c, 200, "success", null);
                    }
                    return;
                case "/api/share/shareUrl.nhn":
                    if (!items.TryGetValue(form["path"] ?? "", out Item shared)) Reply(c, 200, "Not Found", null);
                    else if (shared.ShareUrl != null) Reply(c, 200, "Already Exist File Link", null);
                    else
                    {
                        shared.ShareUrl = "https://ndrive.naver.com/s/" + Guid.NewGuid().ToString("N").Substring(0, 10);
                        shared.SharePassword = form["passwd"];
                        Reply(c, 200, "success", new { href = shared.ShareUrl });
                    }
                    return;
                case "/api/files/createFileLink.nhn":
                    Item file = ByNo(form["resourceno"]);
                    if (file == null || file.IsFolder) Reply(c, 200, "Not Found", null);
                    else if (file.FileLink != null) Reply(c, 200, "Already Exist File Link", null);
                    else Reply(c, 200, "success", new { short_url = file.FileLink = "https://me2.do/" + Guid.NewGuid().ToString("N").Substring(0, 8) });
                    return;
            }
            Reply(c, 404, "Not Found", null);
        }

        // The files host: a file's bytes (from the Range start on, 206), a file put (replacing one only with OVERWRITE: T),
        // a file or folder tree deleted.
        private void FileCall(HttpListenerContext c, string path, byte[] body)
        {
            items.TryGetValue(path, out Item item);
            switch (c.Request.HttpMethod)
            {
                case "GET":
                    if (item == null || item.IsFolder) { Reply(c, 404, "Not Found", null); return; }
                    string range = c.Request.Headers["Range"];
                    c.Response.AddHeader("Accept-Ranges", "bytes");
                    if (range != null && range.StartsWith("bytes="))
                    {
                        long from = long.Parse(range.Substring(6).Split('-')[0]);
                        c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (item.Data.Length - 1) + "/" + item.Data.Length);
                        Bytes(c, 206, item.Data.Skip((int)from).ToArray(), "application/octet-stream");
                    }
                    else Bytes(c, 200, item.Data, "application/octet-stream");
                    return;
                case "PUT":
                    if (path.EndsWith("/") || !IsFolder(Parent(path)) || item != null && item.IsFolder) Reply(c, 200, "Not Found", null);
                    else if (item != null && c.Request.Headers["OVERWRITE"] != "T") Reply(c, 200, "Already Exist", null);
                    else
                    {
                        items[path] = new Item { Data = body, No = item?.No ?? ++lastNo, Created = item?.Created ?? DateTime.UtcNow };
                        Reply(c, 200, "success", Props(path));
                    }
                    return;
                case "DELETE":
                    if (item == null || path == "/") { Reply(c, 200, "Not Found", null); return; }
                    foreach (string p in Tree(path)) items.Remove(p);
                    Reply(c, 200, "success", null);
                    return;
            }
            Reply(c, 405, "Not Allowed", null);
        }

        // The stored image of that resource number, scaled to fit width x height.
        private void Thumbnail(HttpListenerContext c, Item item, int width, int height, ImageFormat format)
        {
            if (item == null || !IsImage(item)) { Reply(c, 404, "Not Found", null); return; }
            Bytes(c, 200, StandIns.Thumbnail.Scaled(item.Data, width, height, format), format == ImageFormat.Png ? "image/png" : "image/jpeg");
        }

        // The properties the API gives for an item: photos (jpg) are media of the thumbnail host, other images have a
        // thumbnail on the files host.
        private Dictionary<string, object> Props(string path)
        {
            Item item = items[path];
            var d = new Dictionary<string, object> { { "href", path }, { "resourceno", item.No }, { "resourcetype", item.IsFolder ? "collection" : "property" },
                { "getlastmodified", item.Modified.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") }, { "creationdate", item.Created.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") } };
            if (item.ShareUrl != null) d["shorturl"] = item.ShareUrl;
            if (item.IsFolder) return d;
            d["getcontentlength"] = item.Data.Length;
            d["thumbnailpath"] = IsImage(item) ? "Y" : "N";
            if (IsImage(item) && path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)) d["mediaType"] = "photo";
            if (item.FileLink != null) d["filelinkurl"] = item.FileLink;
            return d;
        }

        private static bool IsImage(Item item)
        {
            try { using (Image.FromStream(new MemoryStream(item.Data))) return true; } catch { return false; }
        }

        private Item ByNo(string no) => items.Values.FirstOrDefault(i => i.No.ToString() == no);
        private List<string> Tree(string path) => items.Keys.Where(p => p.StartsWith(path) && (p == path || path.EndsWith("/"))).ToList();
        private bool IsFolder(string path) => path != null && items.TryGetValue(path, out Item item) && item.IsFolder;
        private static string Parent(string path) { string p = path.TrimEnd('/'); return p.Substring(0, p.LastIndexOf('/') + 1); }

        // The API's reply with that message (and result), wrapped as JSONP when the request names a _callback.
        private void Reply(HttpListenerContext c, int status, string message, object result)
        {
            var reply = new Dictionary<string, object> { { "message", message } };
            if (result != null) reply["resultvalue"] = result;
            string json = new JavaScriptSerializer().Serialize(reply);
            Bytes(c, status, Encoding.UTF8.GetBytes(callback == null ? json : callback + "(" + json + ");"), "application/json");
        }

        private static void Bytes(HttpListenerContext c, int status, byte[] bytes, string type)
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
