// Stand-in for Microsoft Graph as the OneDrive, OneDrive for Business and SharePoint providers call it (graph.microsoft.com/v1.0: "/me/drive", "/drives/{id}", "/sites")
// and the Microsoft identity token endpoint (login.microsoftonline.com/common/oauth2/v2.0/token, refresh). A small HttpListener on 127.0.0.1
// keeping users, drives and items in memory: ids, paged children, 404/409, a per-second request limit answered with 429 and Retry-After,
// upload sessions in fragments (resumable), downloads with Range, versions, permissions, sharing links, the copy monitor, thumbnails, search.
// Pre-authenticated download links point at this server's own address, as Graph's point at its storage hosts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using Obj = System.Collections.Generic.Dictionary<string, object>;

namespace OneDriveServer
{
    public class GraphServer : IDisposable
    {
        public class User { public string Id, Name, Email; public Drive Drive; }
        public class Drive { public string Id, Name; public User Owner; public long Total = 5L << 30; public Item Root; }
        // A SharePoint site and its document libraries (drives owned by the site).
        public class Site { public string Id, Name; public List<Drive> Libraries = new List<Drive>(); }
        public class Version { public string Id; public byte[] Content; public DateTime Modified; public string By; }
        public class Permission { public string Id, Role, LinkUrl; public User User; public string Email; }
        public class Item
        {
            public string Id, Name; public Item Parent; public Drive Drive; public bool IsFolder;
            public DateTime Created, Modified;
            public List<Version> Versions = new List<Version>();
            public List<Permission> Permissions = new List<Permission>();
            public byte[] Content => Versions.Count == 0 ? new byte[0] : Versions[Versions.Count - 1].Content;
        }
        private class Session { public string Id; public Item Parent; public string Name; public User User; public MemoryStream Data = new MemoryStream(); public DateTime Created, Modified; }

        private readonly StandIns.LoopbackHost loopback;
        private readonly object store = new object();
        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        private readonly List<User> users = new List<User>();
        private readonly List<Drive> drives = new List<Drive>();
        private readonly List<Site> sites = new List<Site>();
        private readonly Dictionary<string, KeyValuePair<User, DateTime>> accessTokens = new Dictionary<string, KeyValuePair<User, DateTime>>();
        private readonly Dictionary<string, User> refreshTokens = new Dictionary<string, User>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, string> copyJobs = new Dictionary<string, string>();
        private int nextId = 1000, windowCount;
        private long windowStart;
        private long breakUploadAt = -1;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public string Address => loopback.Address;
        // Children per page (Graph's default is 200).
        public int PageSize { get; set; } = 200;
        // Graph API requests allowed per second (0: no limit); above it the answer is 429 with Retry-After.
        public int RequestsPerSecond { get; set; }
        public int Throttled { get; private set; }
        public int TokenRefreshes { get; private set; }
        // "METHOD host/path?query" of every request, in order.
        public List<string> Requests { get; } = new List<string>();
        // Upload fragments received whole, as "start-end/total".
        public List<string> Fragments { get; } = new List<string>();

        public GraphServer()
        {
            loopback = new StandIns.LoopbackHost(c => ThreadPool.QueueUserWorkItem(_ => Handle(c)));
        }

        // Points the API's https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        public User AddUser(string name, string email)
        {
            lock (store)
            {
                var user = new User { Id = NewId(), Name = name, Email = email };
                user.Drive = NewDrive("OneDrive", user);
                users.Add(user);
                return user;
            }
        }

        // A document library of a site (the site made on first use).
        public Drive AddLibrary(string siteName, string name)
        {
            lock (store)
            {
                Site site = sites.FirstOrDefault(x => x.Name == siteName);
                if (site == null) sites.Add(site = new Site { Id = "s" + NewId(), Name = siteName });
                Drive drive = NewDrive(name, new User { Id = site.Id, Name = siteName });
                site.Libraries.Add(drive);
                return drive;
            }
        }

        private Drive NewDrive(string name, User owner)
        {
            var drive = new Drive { Id = "d" + NewId(), Name = name, Owner = owner };
            drive.Root = new Item { Id = NewId(), Name = "root", Drive = drive, IsFolder = true, Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            items[drive.Root.Id] = drive.Root;
            drives.Add(drive);
            return drive;
        }

        // An access token valid for `lifetime` (negative: already expired) and a refresh token, as a sign-in gives them.
        public string[] SignIn(User user, TimeSpan lifetime)
        {
            lock (store)
            {
                string access = "at-" + Guid.NewGuid().ToString("N"), refresh = "rt-" + Guid.NewGuid().ToString("N");
                accessTokens[access] = new KeyValuePair<User, DateTime>(user, DateTime.UtcNow + lifetime);
                refreshTokens[refresh] = user;
                return new[] { access, refresh };
            }
        }

        public Item Add(Item parent, string name, byte[] content = null, DateTime? modified = null)
        {
            lock (store)
            {
                var item = new Item { Id = NewId(), Name = name, Parent = parent, Drive = parent.Drive, IsFolder = content == null, Created = DateTime.UtcNow, Modified = modified ?? DateTime.UtcNow };
                if (content != null) item.Versions.Add(new Version { Id = "1.0", Content = content, Modified = item.Modified, By = parent.Drive.Owner.Name });
                items[item.Id] = item;
                return item;
            }
        }

        public Item Find(Item folder, string path)
        {
            lock (store)
            {
                foreach (string name in path.Split('/')) folder = folder == null ? null : Children(folder).FirstOrDefault(i => i.Name == name);
                return folder;
            }
        }

        public long Used(Drive drive) { lock (store) return items.Values.Where(i => i.Drive == drive).Sum(i => (long)i.Content.Length); }

        public List<Item> Children(Item folder) { lock (store) return items.Values.Where(i => i.Parent == folder).OrderBy(i => i.Name).ToList(); }

        // The next upload fragment that covers this offset loses its connection there, once.
        public void BreakUploadAt(long offset) { breakUploadAt = offset; }

        private string NewId() => (nextId++).ToString("X");

        private void Handle(HttpListenerContext context)
        {
            var req = context.Request;
            var resp = context.Response;
            string raw = req.RawUrl;
            lock (Requests) Requests.Add(req.HttpMethod + " " + raw.Substring(1));
            try
            {
                int status = 200;
                object answer;
                var headers = new Dictionary<string, string>();
                string path = Uri.UnescapeDataString(raw.Split('?')[0]);
                var query = HttpUtility.ParseQueryString(req.Url.Query);
                if (path.StartsWith("/files/"))
                {
                    ServeContent(req, resp, path.Substring(7), query["version"]);
                    return;
                }
                if (path.StartsWith("/thumb/"))
                {
                    answer = Thumbnail(int.Parse(path.Split('/')[3]));
                }
                else if (path.StartsWith("/graph.microsoft.com/up/"))
                {
                    answer = UploadFragment(req, resp, path.Substring(24), ref status);
                    if (answer == Dropped) return;
                }
                else if (path.StartsWith("/graph.microsoft.com/monitor/"))
                {
                    lock (store) answer = J("status", copyJobs.TryGetValue(path.Substring(29), out string s) ? s : "failed");
                }
                else if (path == "/login.microsoftonline.com/common/oauth2/v2.0/token")
                {
                    answer = Token(HttpUtility.ParseQueryString(new StreamReader(req.InputStream).ReadToEnd()), ref status);
                }
                else if (path.StartsWith("/graph.microsoft.com/v1.0/"))
                {
                    answer = Api(req, path.Substring(25), query, headers, ref status);
                }
                else
                {
                    status = 404;
                    answer = Error("itemNotFound", "No such resource");
                }
                foreach (var h in headers) resp.Headers[h.Key] = h.Value;
                resp.StatusCode = status;
                if (answer != null)
                {
                    byte[] bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(Json.Serialize(answer));
                    resp.ContentType = answer is byte[] ? "image/png" : "application/json";
                    resp.ContentLength64 = bytes.Length;
                    resp.OutputStream.Write(bytes, 0, bytes.Length);
                }
                resp.Close();
            }
            catch (Exception e)
            {
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(Error("generalException", e.Message)));
                    resp.StatusCode = 500;
                    resp.OutputStream.Write(bytes, 0, bytes.Length);
                    resp.Close();
                }
                catch { }
            }
        }

        private static DateTime Utc(object text) => DateTime.Parse((string)text, null, System.Globalization.DateTimeStyles.AdjustToUniversal);

        private static Obj J(params object[] kv)
        {
            var json = new Obj();
            for (int i = 0; i < kv.Length; i += 2) json[(string)kv[i]] = kv[i + 1];
            return json;
        }

        private static Obj Error(string code, string message) =>
            J("error", J("code", code, "message", message));

        private object Token(NameValueCollection form, ref int status)
        {
            lock (store)
            {
                if (form["grant_type"] != "refresh_token" || form["refresh_token"] == null || !refreshTokens.TryGetValue(form["refresh_token"], out User user))
                {
                    status = 400;
                    return J("error", "invalid_grant", "error_description", "The refresh token is not valid.");
                }
                refreshTokens.Remove(form["refresh_token"]);
                TokenRefreshes++;
                string[] tokens = SignIn(user, TimeSpan.FromHours(1));
                return J("access_token", tokens[0], "refresh_token", tokens[1], "expires_in", 3600);
            }
        }

        private object Api(HttpListenerRequest req, string path, NameValueCollection query, Dictionary<string, string> headers, ref int status)
        {
            lock (store)
            {
                long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
                if (now != windowStart) { windowStart = now; windowCount = 0; }
                if (RequestsPerSecond > 0 && ++windowCount > RequestsPerSecond)
                {
                    Throttled++;
                    status = 429;
                    headers["Retry-After"] = "1";
                    return Error("activityLimitReached", "The request has been throttled");
                }
                string auth = req.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ") || !accessTokens.TryGetValue(auth.Substring(7), out var token) || token.Value < DateTime.UtcNow)
                {
                    status = 401;
                    return Error("InvalidAuthenticationToken", "Access token has expired or is not valid.");
                }
                User user = token.Key;
                byte[] body = ReadAll(req.InputStream);
                Drive drive;
                if (path == "/me") return J("id", user.Id, "displayName", user.Name);
                if (path == "/sites")
                {
                    string text = query["search"] ?? "*";
                    return J("value", sites.Where(x => text == "*" || x.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).Select(x => J("id", x.Id, "displayName", x.Name)).ToArray());
                }
                Match m = Regex.Match(path, "^/sites/([^/]+)/drives$");
                Site site = m.Success ? sites.FirstOrDefault(x => x.Id == m.Groups[1].Value) : null;
                if (site != null) return J("value", site.Libraries.Select(DriveJson).ToArray());
                m = Regex.Match(path, "^(?:/me)?(/drives/([^/]+)|/drive)(.*)$");
                if (!m.Success) { status = 404; return Error("itemNotFound", "No such resource"); }
                drive = m.Groups[2].Success ? drives.FirstOrDefault(d => d.Id == m.Groups[2].Value) : user.Drive;
                string rest = m.Groups[3].Value;
                if (drive == null) { status = 404; return Error("itemNotFound", "No such drive"); }
                if (rest == "") return DriveJson(drive);
                if (rest == "/sharedWithMe")
                {
                    return Page(items.Values.Where(i => i.Drive.Owner != user && i.Permissions.Any(p => p.User == user))
                        .Select(i => J("id", i.Id, "remoteItem", ItemJson(i, false))), query, req);
                }
                m = Regex.Match(rest, "^/root/search\\(q='(.*)'\\)$");
                if (m.Success)
                {
                    string text = m.Groups[1].Value.Replace("''", "'").Replace('+', ' ');
                    return Page(items.Values.Where(i => i.Drive == drive && i.Parent != null && i.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(i => ItemJson(i, false)), query, req);
                }
                m = Regex.Match(rest, "^/(root|items/([^/:]+))(:/(.+):/createUploadSession|/.*)?$");
                Item item = !m.Success ? null : m.Groups[1].Value == "root" || m.Groups[2].Value == "root" ? drive.Root : items.TryGetValue(m.Groups[2].Value, out Item found) && found.Drive == drive ? found : null;
                if (item == null) { status = 404; return Error("itemNotFound", "The resource could not be found."); }
                if (m.Groups[4].Success) return CreateSession(item, m.Groups[4].Value, user, body, ref status);
                return ItemCall(req.HttpMethod, item, m.Groups[3].Value.TrimEnd('/'), user, body, query, headers, req, ref status);
            }
        }

        private object ItemCall(string method, Item item, string op, User user, byte[] body, NameValueCollection query, Dictionary<string, string> headers, HttpListenerRequest req, ref int status)
        {
            var data = body.Length > 0 && body[0] == '{' ? Json.Deserialize<Obj>(Encoding.UTF8.GetString(body)) : new Obj();
            Match m;
            if (op == "" && method == "GET") return ItemJson(item, false);
            if (op == "" && method == "DELETE")
            {
                foreach (var gone in items.Values.Where(i => Within(i, item)).ToList()) items.Remove(gone.Id);
                status = 204;
                return null;
            }
            if (op == "" && method == "PATCH")
            {
                string name = data.ContainsKey("name") ? (string)data["name"] : item.Name;
                Item parent = item.Parent;
                if (data.ContainsKey("parentReference"))
                {
                    items.TryGetValue((string)((Obj)data["parentReference"])["id"], out parent);
                    if (parent == null || !parent.IsFolder || Within(parent, item)) { status = 400; return Error("invalidRequest", "Invalid parent"); }
                }
                if ((name != item.Name || parent != item.Parent) && Children(parent).Any(i => i.Name == name)) { status = 409; return Error("nameAlreadyExists", "An item with this name already exists."); }
                if (data.ContainsKey("fileSystemInfo"))
                {
                    var fs = (Obj)data["fileSystemInfo"];
                    if (fs.ContainsKey("createdDateTime")) item.Created = Utc(fs["createdDateTime"]);
                    if (fs.ContainsKey("lastModifiedDateTime")) item.Modified = Utc(fs["lastModifiedDateTime"]);
                }
                item.Name = name;
                item.Parent = parent;
                return ItemJson(item, false);
            }
            if (op == "/children" && method == "GET")
            {
                return Page(Children(item).Select(i => ItemJson(i, (query["expand"] ?? "") == "thumbnails")), query, req);
            }
            if (op == "/children" && method == "POST")
            {
                string name = (string)data["name"];
                if (Children(item).Any(i => i.Name == name)) { status = 409; return Error("nameAlreadyExists", "An item with this name already exists."); }
                status = 201;
                return ItemJson(Add(item, name), false);
            }
            m = Regex.Match(op, "^/children\\('(.*)'\\)/content$");
            if (m.Success && method == "PUT")
            {
                return ItemJson(Store(item, m.Groups[1].Value.Replace("''", "'"), body, user, DateTime.UtcNow, DateTime.UtcNow), false);
            }
            if (op == "/content" || (m = Regex.Match(op, "^/versions/([^/]+)/content$")).Success)
            {
                status = 302;
                headers["Location"] = Address + "files/" + item.Id + (op == "/content" ? "" : "?version=" + m.Groups[1].Value);
                return null;
            }
            if (op == "/copy" && method == "POST")
            {
                items.TryGetValue((string)((Obj)data["parentReference"])["id"], out Item target);
                if (target == null) { status = 404; return Error("itemNotFound", "Target not found"); }
                string job = NewId();
                copyJobs[job] = "inProgress";
                // Graph copies in the background; the monitor tells when it is done.
                new Thread(() =>
                {
                    Thread.Sleep(1000);
                    lock (store) copyJobs[job] = Children(target).Any(i => i.Name == item.Name) ? "failed" : CopyTree(item, target) != null ? "completed" : "failed";
                }) { IsBackground = true }.Start();
                status = 202;
                headers["Location"] = "https://graph.microsoft.com/monitor/" + job;
                return null;
            }
            if (op == "/createLink" && method == "POST")
            {
                Permission link = item.Permissions.FirstOrDefault(p => p.LinkUrl != null);
                if (link == null)
                {
                    link = new Permission { Id = NewId(), Role = "read", LinkUrl = "https://1drv.ms/u/s!" + Guid.NewGuid().ToString("N") };
                    item.Permissions.Add(link);
                    status = 201;
                }
                return J("id", link.Id, "roles", new[] { link.Role }, "link", J("type", "view", "webUrl", link.LinkUrl));
            }
            if (op == "/thumbnails" && method == "GET")
            {
                return J("value", item.IsFolder ? new object[0] : new object[] { Thumbnails(item) });
            }
            if (op == "/versions" && method == "GET")
            {
                return J("value", Enumerable.Reverse(item.Versions).Select(v => J("id", v.Id, "size", v.Content.Length, "lastModifiedDateTime", v.Modified.ToString("o"), "lastModifiedBy", J("user", J("displayName", v.By)))).ToArray());
            }
            if ((m = Regex.Match(op, "^/versions/([^/]+)/restoreVersion$")).Success && method == "POST")
            {
                Version v = item.Versions.FirstOrDefault(x => x.Id == m.Groups[1].Value);
                if (v == null) { status = 404; return Error("itemNotFound", "No such version"); }
                AddVersion(item, v.Content, user, DateTime.UtcNow);
                status = 204;
                return null;
            }
            if (op == "/permissions" && method == "GET")
            {
                var all = new List<Permission> { new Permission { Id = "owner", Role = "owner", User = item.Drive.Owner } };
                all.AddRange(item.Permissions);
                return J("value", all.Select(PermissionJson).ToArray());
            }
            if ((m = Regex.Match(op, "^/permissions/([^/]+)$")).Success && (method == "PATCH" || method == "DELETE"))
            {
                Permission p = item.Permissions.FirstOrDefault(x => x.Id == m.Groups[1].Value);
                if (p == null) { status = 404; return Error("itemNotFound", "No such permission"); }
                if (method == "DELETE") { item.Permissions.Remove(p); status = 204; return null; }
                p.Role = (string)((ArrayList)data["roles"])[0];
                return PermissionJson(p);
            }
            if (op == "/invite" && method == "POST")
            {
                string role = (string)((ArrayList)data["roles"])[0];
                var added = new List<Permission>();
                foreach (Obj r in (ArrayList)data["recipients"])
                {
                    string email = (string)r["email"];
                    var p = new Permission { Id = NewId(), Role = role, Email = email, User = users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)) };
                    item.Permissions.Add(p);
                    added.Add(p);
                }
                return J("value", added.Select(PermissionJson).ToArray());
            }
            status = 400;
            return Error("invalidRequest", "Invalid request");
        }

        private static bool Within(Item i, Item folder)
        {
            for (; i != null; i = i.Parent) if (i == folder) return true;
            return false;
        }

        private Item CopyTree(Item source, Item target)
        {
            Item copy = Add(target, source.Name, source.IsFolder ? null : source.Content, source.Modified);
            foreach (Item child in Children(source)) CopyTree(child, copy);
            return copy;
        }

        private void AddVersion(Item item, byte[] content, User user, DateTime modified)
        {
            item.Versions.Add(new Version { Id = (item.Versions.Count + 1) + ".0", Content = content, Modified = modified, By = user.Name });
            item.Modified = modified;
        }

        // A new file, or a new version of the file of that name.
        private Item Store(Item folder, string name, byte[] content, User user, DateTime created, DateTime modified)
        {
            Item item = Children(folder).FirstOrDefault(i => i.Name == name);
            if (item == null)
            {
                item = Add(folder, name, content, modified);
                item.Versions[0].By = user.Name;
                item.Created = created;
            }
            else
            {
                AddVersion(item, content, user, modified);
            }
            return item;
        }

        private object CreateSession(Item folder, string name, User user, byte[] body, ref int status)
        {
            if (sessions.Values.Any(s => s.Parent == folder && s.Name == name))
            {
                status = 409;
                return Error("resourceModified", "An upload session for this item is in progress.");
            }
            var session = new Session { Id = Guid.NewGuid().ToString("N"), Parent = folder, Name = name, User = user, Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            var data = Json.Deserialize<Obj>(Encoding.UTF8.GetString(body));
            if (data != null && data.ContainsKey("item") && ((Obj)data["item"]).TryGetValue("fileSystemInfo", out object fsi))
            {
                var fs = (Obj)fsi;
                session.Created = Utc(fs["createdDateTime"]);
                session.Modified = Utc(fs["lastModifiedDateTime"]);
            }
            sessions[session.Id] = session;
            return J("uploadUrl", "https://graph.microsoft.com/up/" + session.Id, "expirationDateTime", DateTime.UtcNow.AddDays(1).ToString("o"));
        }

        private object SessionState(Session s) => J("expirationDateTime", DateTime.UtcNow.AddDays(1).ToString("o"), "nextExpectedRanges", new[] { s.Data.Length + "-" });

        private static readonly object Dropped = new object();

        // PUT a fragment (Content-Range: bytes a-b/N), GET the session's state, DELETE to cancel.
        private object UploadFragment(HttpListenerRequest req, HttpListenerResponse resp, string id, ref int status)
        {
            Session s;
            lock (store) sessions.TryGetValue(id, out s);
            if (s == null) { status = 404; return Error("itemNotFound", "The upload session was not found."); }
            if (req.HttpMethod == "GET") lock (store) return SessionState(s);
            if (req.HttpMethod == "DELETE") { lock (store) sessions.Remove(id); status = 204; return null; }
            Match m = Regex.Match(req.Headers["Content-Range"] ?? "", "^bytes (\\d+)-(\\d+)/(\\d+)$");
            long start = long.Parse(m.Groups[1].Value), end = long.Parse(m.Groups[2].Value), total = long.Parse(m.Groups[3].Value);
            if (!m.Success || start != s.Data.Length || end < start || end >= total) { status = 416; return Error("invalidRange", "The fragment does not start at the next expected byte."); }
            var fragment = new MemoryStream();
            byte[] buffer = new byte[65536];
            long want = end - start + 1;
            while (fragment.Length < want)
            {
                if (breakUploadAt >= start && breakUploadAt <= end && start + fragment.Length >= breakUploadAt)
                {
                    breakUploadAt = -1;
                    resp.Abort();
                    return Dropped;
                }
                int n = req.InputStream.Read(buffer, 0, (int)Math.Min(buffer.Length, want - fragment.Length));
                if (n <= 0) return Dropped;
                fragment.Write(buffer, 0, n);
            }
            lock (store)
            {
                Fragments.Add(start + "-" + end + "/" + total);
                s.Data.Write(fragment.ToArray(), 0, (int)fragment.Length);
                if (s.Data.Length < total) { status = 202; return SessionState(s); }
                sessions.Remove(id);
                Item item = Store(s.Parent, s.Name, s.Data.ToArray(), s.User, s.Created, s.Modified);
                item.Created = s.Created;
                item.Modified = s.Modified;
                status = 201;
                return ItemJson(item, false);
            }
        }

        // A download link: the bytes of the item (or of one of its versions), with Range.
        private void ServeContent(HttpListenerRequest req, HttpListenerResponse resp, string id, string version)
        {
            byte[] data = null;
            lock (store)
            {
                if (items.TryGetValue(id, out Item item)) data = version == null ? item.Content : item.Versions.FirstOrDefault(v => v.Id == version)?.Content;
            }
            if (data == null) { resp.StatusCode = 404; resp.Close(); return; }
            long from = 0, to = data.Length - 1;
            Match m = Regex.Match(req.Headers["Range"] ?? "", "^bytes=(\\d+)-(\\d*)$");
            resp.Headers["Accept-Ranges"] = "bytes";
            if (m.Success)
            {
                from = long.Parse(m.Groups[1].Value);
                if (m.Groups[2].Value.Length > 0) to = Math.Min(to, long.Parse(m.Groups[2].Value));
                resp.StatusCode = 206;
                resp.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + data.Length;
            }
            resp.ContentType = "application/octet-stream";
            resp.ContentLength64 = Math.Max(0, to - from + 1);
            if (to >= from) resp.OutputStream.Write(data, (int)from, (int)(to - from + 1));
            resp.Close();
        }

        private object Page(IEnumerable<Obj> all, NameValueCollection query, HttpListenerRequest req)
        {
            int skip = int.Parse(query["$skiptoken"] ?? "0");
            var list = all.ToList();
            var answer = J("value", list.Skip(skip).Take(PageSize).ToArray());
            if (skip + PageSize < list.Count)
            {
                string host = req.RawUrl.Split('/')[1], url = req.RawUrl.Substring(host.Length + 1);
                url = Regex.Replace(url, "[?&]\\$skiptoken=\\d+", "");
                answer["@odata.nextLink"] = "https://" + host + url + (url.Contains("?") ? "&" : "?") + "$skiptoken=" + (skip + PageSize);
            }
            return answer;
        }

        private Obj DriveJson(Drive drive)
        {
            return J("id", drive.Id, "name", drive.Name, "owner", Identity(drive.Owner), "quota", J("total", drive.Total, "remaining", drive.Total - Used(drive)));
        }

        private static Obj Identity(User user) =>
            J("user", J("displayName", user.Name, "id", user.Id));

        private static Obj PermissionJson(Permission p)
        {
            var json = J("id", p.Id, "roles", new[] { p.Role });
            if (p.LinkUrl != null) json["link"] = J("type", "view", "webUrl", p.LinkUrl);
            else json["grantedTo"] = p.User != null ? Identity(p.User) : J("user", J("displayName", p.Email, "id", p.Email));
            return json;
        }

        private Obj Thumbnails(Item item)
        {
            var set = J("id", "0");
            foreach (var size in new[] { new KeyValuePair<string, int>("small", 96), new KeyValuePair<string, int>("medium", 176), new KeyValuePair<string, int>("large", 800) })
            {
                set[size.Key] = J("url", Address + "thumb/" + item.Id + "/" + size.Value);
            }
            return set;
        }

        // A blank PNG of the thumbnail's size.
        private static byte[] Thumbnail(int size)
        {
            using (var image = new Bitmap(size, size))
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        private Obj ItemJson(Item item, bool thumbnails)
        {
            var json = J("id", item.Id, "name", item.Name, "size", item.IsFolder ? items.Values.Where(i => Within(i, item)).Sum(i => (long)i.Content.Length) : item.Content.Length, "webUrl", "https://onedrive.live.com/?id=" + item.Id, "fileSystemInfo", J("createdDateTime", item.Created.ToString("o"), "lastModifiedDateTime", item.Modified.ToString("o")));
            var parent = J("driveId", item.Drive.Id);
            if (item.Parent != null) parent["id"] = item.Parent.Id;
            json["parentReference"] = parent;
            if (item.IsFolder) json["folder"] = J();
            else json["file"] = J("hashes", J("sha1Hash", Sha1(item.Content)));
            if (item.Permissions.Any(p => p.LinkUrl == null)) json["shared"] = J("owner", Identity(item.Drive.Owner));
            if (thumbnails && !item.IsFolder) json["thumbnails"] = new object[] { Thumbnails(item) };
            return json;
        }

        public static string Sha1(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        private static byte[] ReadAll(Stream s)
        {
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        public void Dispose() { loopback.Dispose(); }
    }
}
