// Stand-in for the pCloud API (https://api.pcloud.com, docs.pcloud.com) and its file hosts (c1/c2.pcloud.com): an HttpListener on 127.0.0.1
// answering only the calls CydeTro's pCloud provider makes, with the fields it reads, over one account's folders and files kept in memory.
// As pCloud does, every API reply is HTTP 200 with a "result" code (0, or 1000/2000 for a missing or refused login, 2004 exists, 2005/2009 not found),
// written in pCloud's layout ("result": 0); the log-in (userinfo?getauth=1) checks the password and issues an auth token.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace PCloudServer
{
    public class PCloudWebServer : IDisposable
    {
        public const string ApiHost = "api.pcloud.com";
        public static readonly string[] FileHosts = { "c1.pcloud.com", "c2.pcloud.com" };
        public const long Quota = 10L << 30;

        public class Item
        {
            public long Id, ParentId;
            public bool IsFolder;
            public string Name, PublicCode;
            public DateTime Created, Modified;
            public byte[] Data;
        }

        private readonly StandIns.LoopbackHost loopback;
        private readonly string email, password;
        private readonly HashSet<string> auths = new HashSet<string>();
        private readonly Dictionary<string, long> fileLinks = new Dictionary<string, long>();
        private long nextId = 1;
        public Dictionary<long, Item> Folders { get; } = new Dictionary<long, Item>();
        public Dictionary<long, Item> Files { get; } = new Dictionary<long, Item>();

        public PCloudWebServer(string email, string password)
        {
            this.email = email;
            this.password = password;
            Folders[0] = new Item { Id = 0, IsFolder = true, Name = "", Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            loopback = new StandIns.LoopbackHost(c => new Thread(() => Handle(c)) { IsBackground = true }.Start());
        }

        // Points pCloud's https hosts (the API and the file hosts) at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        // The auth token that an earlier log-in of the account left (what the provider keeps in the account).
        public string NewAuth()
        {
            lock (this)
            {
                string auth = Guid.NewGuid().ToString("N");
                auths.Add(auth);
                return auth;
            }
        }

        // The account's tokens expire on the server (as after expire_inactive).
        public void RevokeAuths()
        {
            lock (this) auths.Clear();
        }

        public Item AddFolder(long parent, string name) { lock (this) return Add(new Item { IsFolder = true, ParentId = parent, Name = name }); }
        public Item AddFile(long parent, string name, byte[] data) { lock (this) return Add(new Item { ParentId = parent, Name = name, Data = data }); }

        public Item Find(long parent, string name)
        {
            lock (this) return Children(parent).FirstOrDefault(i => i.Name == name);
        }

        private Item Add(Item item)
        {
            item.Id = nextId++;
            item.Created = item.Modified = DateTime.UtcNow;
            (item.IsFolder ? Folders : Files)[item.Id] = item;
            return item;
        }

        private IEnumerable<Item> Children(long folder) => Folders.Values.Where(f => f.Id != 0 && f.ParentId == folder).Concat(Files.Values.Where(f => f.ParentId == folder)).ToList();

        private bool Within(long folder, long ancestor) => folder == ancestor || (folder != 0 && Within(Folders[folder].ParentId, ancestor));

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string[] parts = context.Request.Url.AbsolutePath.Split(new[] { '/' }, 3);
                if (parts[1] != ApiHost)
                {
                    ServeFile(context, "/" + parts[2]);
                    return;
                }
                var query = HttpUtility.ParseQueryString(context.Request.Url.Query, Encoding.UTF8);
                byte[] body = null;
                if (context.Request.HttpMethod == "PUT" || context.Request.HttpMethod == "POST")
                {
                    var buffer = new MemoryStream();
                    context.Request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
                object reply;
                lock (this) reply = Api(parts[2], query, body, context.Request.ContentLength64);
                byte[] bytes = reply as byte[];
                if (bytes == null)
                {
                    var json = new StringBuilder();
                    Write(json, reply, "");
                    bytes = Encoding.UTF8.GetBytes(json.ToString());
                    context.Response.ContentType = "application/json; charset=utf-8";
                }
                else context.Response.ContentType = "image/jpeg";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch
            {
                try { context.Response.Abort(); } catch { }
            }
        }

        private static Dictionary<string, object> Error(int code, string text) => new Dictionary<string, object> { ["result"] = code, ["error"] = text };

        private Dictionary<string, object> Ok(params object[] pairs)
        {
            var reply = new Dictionary<string, object> { ["result"] = 0 };
            for (int i = 0; i < pairs.Length; i += 2) reply[(string)pairs[i]] = pairs[i + 1];
            return reply;
        }

        private object Api(string method, System.Collections.Specialized.NameValueCollection q, byte[] body, long declaredLength)
        {
            if (method == "userinfo" && q["getauth"] == "1")
            {
                if (!string.Equals(q["username"], email, StringComparison.OrdinalIgnoreCase) || q["password"] != password) return Error(2000, "Log in failed.");
                string auth = Guid.NewGuid().ToString("N");
                auths.Add(auth);
                return UserInfo(auth);
            }
            if (q["auth"] == null) return Error(1000, "Log in required.");
            if (!auths.Contains(q["auth"])) return Error(2000, "Log in failed.");
            long.TryParse(q["folderid"], out long folderId);
            long.TryParse(q["fileid"], out long fileId);
            Folders.TryGetValue(folderId, out Item folder);
            Files.TryGetValue(fileId, out Item file);
            Item target = q["tofolderid"] == null ? null : Folders.TryGetValue(long.Parse(q["tofolderid"]), out Item t) ? t : null;
            if (method.Contains("folder") || method == "uploadfile")
            {
                if (folder == null) return Error(2005, "Directory does not exist.");
            }
            else if (method != "userinfo" && file == null) return Error(2009, "File not found.");
            if (q["tofolderid"] != null && target == null) return Error(2005, "Directory does not exist.");
            switch (method)
            {
                case "userinfo":
                    return UserInfo(null);
                case "listfolder":
                    var meta = Meta(folder);
                    meta["contents"] = Children(folder.Id).Select(Meta).ToList();
                    return Ok("metadata", meta);
                case "createfolder":
                    if (Find(folder.Id, q["name"]) != null) return Error(2004, "File or folder alredy exists.");
                    return Ok("metadata", Meta(Add(new Item { IsFolder = true, ParentId = folder.Id, Name = q["name"] })));
                case "renamefolder":
                    if (folder.Id == 0) return Error(2002, "A component of parent directory does not exist.");
                    if (target != null && Within(target.Id, folder.Id)) return Error(2043, "Can't move a folder to a subfolder of itself.");
                    return Place(folder, target?.Id ?? folder.ParentId, q["toname"] ?? folder.Name);
                case "renamefile":
                    return Place(file, target?.Id ?? file.ParentId, q["toname"] ?? file.Name);
                case "copyfile":
                    string copyName = q["toname"] ?? file.Name;
                    Item old = Find(target.Id, copyName);
                    if (old != null && old.IsFolder) return Error(2004, "File or folder alredy exists.");
                    if (old != null) Files.Remove(old.Id);
                    return Ok("metadata", Meta(Add(new Item { ParentId = target.Id, Name = copyName, Data = file.Data })));
                case "deletefile":
                    Files.Remove(file.Id);
                    var deleted = Meta(file);
                    deleted["isdeleted"] = true;
                    return Ok("metadata", deleted);
                case "deletefolderrecursive":
                    if (folder.Id == 0) return Error(2006, "Can't delete the root folder.");
                    var gone = Folders.Values.Where(f => Within(f.Id, folder.Id)).ToList();
                    int files = Files.Values.Count(f => gone.Any(g => g.Id == f.ParentId));
                    foreach (var f in Files.Values.Where(f => gone.Any(g => g.Id == f.ParentId)).ToList()) Files.Remove(f.Id);
                    foreach (var g in gone) Folders.Remove(g.Id);
                    return Ok("deletedfiles", files, "deletedfolders", gone.Count);
                case "getfolderpublink":
                case "getfilepublink":
                    Item shared = method == "getfolderpublink" ? folder : file;
                    if (shared.PublicCode == null) shared.PublicCode = Guid.NewGuid().ToString("N").Substring(0, 20);
                    return Ok("link", "https://u.pcloud.link/publink/show?code=" + shared.PublicCode, "code", shared.PublicCode);
                case "getfilelink":
                    string path = "/" + Guid.NewGuid().ToString("N") + "/" + Uri.EscapeDataString(file.Name);
                    fileLinks[path] = file.Id;
                    return Ok("path", path, "hosts", FileHosts.ToList(), "expires", Date(DateTime.UtcNow.AddHours(6)));
                case "checksumfile":
                    using (var sha1 = SHA1.Create())
                    using (var md5 = MD5.Create())
                        return Ok("sha1", Hex(sha1.ComputeHash(file.Data)), "md5", Hex(md5.ComputeHash(file.Data)), "metadata", Meta(file));
                case "getthumb":
                    return Thumb(file, q["size"]);
                case "uploadfile":
                    body = body ?? new byte[0];
                    if (q["nopartial"] == "1" && body.LongLength < declaredLength) return Error(5001, "Internal upload error.");
                    Item existing = Children(folder.Id).FirstOrDefault(i => !i.IsFolder && i.Name == q["filename"]);
                    if (existing != null) { existing.Data = body; existing.Modified = DateTime.UtcNow; }
                    else existing = Add(new Item { ParentId = folder.Id, Name = q["filename"], Data = body });
                    return Ok("metadata", new List<object> { Meta(existing) }, "fileids", new List<object> { existing.Id });
            }
            return Error(2000, "Invalid method.");
        }

        // Moves and/or renames an item; a file of the same name in the target is overwritten, a folder there is a conflict.
        private object Place(Item item, long parent, string name)
        {
            Item clash = Children(parent).FirstOrDefault(i => i.Name == name && i != item);
            if (clash != null && (clash.IsFolder || item.IsFolder)) return Error(2004, "File or folder alredy exists.");
            if (clash != null) Files.Remove(clash.Id);
            item.ParentId = parent;
            item.Name = name;
            return Ok("metadata", Meta(item));
        }

        private Dictionary<string, object> UserInfo(string auth)
        {
            var reply = Ok("email", email, "quota", Quota, "usedquota", Files.Values.Sum(f => f.Data.LongLength), "userid", 1);
            if (auth != null) reply["auth"] = auth;
            return reply;
        }

        private Dictionary<string, object> Meta(Item i)
        {
            var m = new Dictionary<string, object> { ["name"] = i.Id == 0 && i.IsFolder ? "/" : i.Name, ["created"] = Date(i.Created), ["modified"] = Date(i.Modified), ["isfolder"] = i.IsFolder };
            if (i.IsFolder) m["folderid"] = i.Id;
            else { m["fileid"] = i.Id; m["size"] = i.Data.LongLength; }
            if (!i.IsFolder || i.Id != 0) m["parentfolderid"] = i.ParentId;
            return m;
        }

        // A JPEG of the image fitted into the asked size, or an error for what is no image.
        private object Thumb(Item file, string size)
        {
            string[] wh = (size ?? "").Split('x');
            if (wh.Length != 2 || !int.TryParse(wh[0], out int w) || !int.TryParse(wh[1], out int h) || w < 16 || h < 16 || w > 2048 || h > 1024) return Error(1004, "Invalid size.");
            try
            {
                using (var image = Image.FromStream(new MemoryStream(file.Data)))
                {
                    double scale = Math.Min(1, Math.Min((double)w / image.Width, (double)h / image.Height));
                    using (var thumb = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                    {
                        var output = new MemoryStream();
                        thumb.Save(output, ImageFormat.Jpeg);
                        return output.ToArray();
                    }
                }
            }
            catch (ArgumentException)
            {
                return Error(2019, "File is not an image.");
            }
        }

        // A file host: the path getfilelink gave, with Range reads.
        private void ServeFile(HttpListenerContext context, string path)
        {
            byte[] data;
            lock (this) data = fileLinks.TryGetValue(path, out long id) && Files.TryGetValue(id, out Item file) ? file.Data : null;
            if (data == null)
            {
                context.Response.StatusCode = 410;
                context.Response.Close();
                return;
            }
            StandIns.RangeReply.Send(context, data);
        }

        private static string Date(DateTime t) => t.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss '+0000'", CultureInfo.InvariantCulture);

        private static string Hex(byte[] hash) => string.Concat(hash.Select(b => b.ToString("x2")));

        // JSON as pCloud lays it out: tab-indented, "key": value.
        private static void Write(StringBuilder sb, object value, string indent)
        {
            switch (value)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case string s:
                    sb.Append('"');
                    foreach (char ch in s)
                    {
                        if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                        else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                    }
                    sb.Append('"');
                    break;
                case IDictionary<string, object> d:
                    sb.Append('{');
                    string comma = "\n";
                    foreach (var pair in d)
                    {
                        sb.Append(comma).Append(indent).Append('\t');
                        Write(sb, pair.Key, "");
                        sb.Append(": ");
                        Write(sb, pair.Value, indent + "\t");
                        comma = ",\n";
                    }
                    sb.Append('\n').Append(indent).Append('}');
                    break;
                case IEnumerable list:
                    sb.Append('[');
                    string sep = "\n";
                    foreach (object item in list)
                    {
                        sb.Append(sep).Append(indent).Append('\t');
                        Write(sb, item, indent + "\t");
                        sep = ",\n";
                    }
                    sb.Append('\n').Append(indent).Append(']');
                    break;
                default: sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
            }
        }

        public void Dispose()
        {
            loopback.Dispose();
        }
    }
}
