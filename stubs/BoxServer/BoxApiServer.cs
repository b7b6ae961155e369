// Stand-in for Box's API (api.box.com/2.0, its OAuth token endpoint, and upload.box.com/api/2.0): an HttpListener on 127.0.0.1
// holding one user's folders and files in memory. It answers only the calls CydeTro's Box provider makes: token refresh, users/me,
// folders and files (info, paged listing, create, rename, move, copy, delete, shared link), content with Range and versions,
// thumbnails (202 with Retry-After until made), the upload pre-flight, multipart uploads, chunked upload sessions (parts checked
// against their SHA-1 Digest, resumable listing of parts, commit checked against the whole file's SHA-1), and metadata
// (templates, instances, JSON Patch). Errors as Box gives them: 401, 404, 409 item_name_in_use, 429 with Retry-After.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BoxServer
{
    public class BoxApiServer : IDisposable
    {
        public class Item
        {
            public string Id, Name, Type, ParentId;
            public DateTime Created, Modified;
            public List<KeyValuePair<string, byte[]>> Versions = new List<KeyValuePair<string, byte[]>>(); // version id, content
            public Dictionary<string, object> SharedLink, Lock;
            public bool HasCollaborations, ExternallyOwned, ThumbnailMade;
            public List<Dictionary<string, object>> Metadata = new List<Dictionary<string, object>>();
            public byte[] Content => Versions.Last().Value;
        }

        private class Session
        {
            public string Id, FileName, FolderId, FileId;
            public long FileSize, PartSize;
            public SortedDictionary<long, Dictionary<string, object>> Parts = new SortedDictionary<long, Dictionary<string, object>>();
            public Dictionary<long, byte[]> Data = new Dictionary<long, byte[]>();
            public bool Polled;
        }

        private readonly StandIns.LoopbackHost loopback;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private int nextId = 1000;
        public const long SpaceAmount = 10L << 30;
        public const long PartSize = 8 << 20;

        public string AccessToken { get; private set; } = "access-0";
        public string RefreshToken { get; private set; } = "refresh-0";
        public int Refreshes { get; private set; }
        public int ThrottleNext { get; set; }              // the next calls answered 429
        public long FailPartAt { get; set; } = -1;         // the next part PUT at this offset answered 500
        public List<string> Requests { get; } = new List<string>();
        public List<Dictionary<string, object>> Templates { get; } = new List<Dictionary<string, object>>();

        public BoxApiServer()
        {
            items["0"] = new Item { Id = "0", Name = "All Files", Type = "folder", Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            loopback = new StandIns.LoopbackHost(c => ThreadPool.QueueUserWorkItem(_ => Serve(c)));
        }

        // Points Box's https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        // The current access token stops being accepted (as when it expires early).
        public void RevokeAccessToken() { lock (items) AccessToken = "revoked-" + AccessToken; }

        public Item Get(string id) { lock (items) return items.TryGetValue(id, out Item i) ? i : null; }

        public Item Find(string parentId, string name) { lock (items) return items.Values.FirstOrDefault(i => i.ParentId == parentId && i.Name == name); }

        public Item[] Children(string parentId) { lock (items) return items.Values.Where(i => i.ParentId == parentId).ToArray(); }

        public Item AddFolder(string parentId, string name) { lock (items) return New("folder", parentId, name, null); }

        public Item AddFile(string parentId, string name, byte[] content) { lock (items) return New("file", parentId, name, content); }

        private Item New(string type, string parentId, string name, byte[] content)
        {
            var item = new Item { Id = (nextId++).ToString(), Type = type, ParentId = parentId, Name = name, Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            if (content != null) item.Versions.Add(new KeyValuePair<string, byte[]>((nextId++).ToString(), content));
            items[item.Id] = item;
            return item;
        }

        private class Reply : Exception
        {
            public int Status; public string Code; public Dictionary<string, string> Headers = new Dictionary<string, string>();
            public Reply(int status, string code) : base(code) { Status = status; Code = code; }
        }

        private void Serve(HttpListenerContext c)
        {
            var rq = c.Request;
            byte[] body;
            using (var ms = new MemoryStream()) { rq.InputStream.CopyTo(ms); body = ms.ToArray(); }
            string path = rq.Url.AbsolutePath;
            lock (Requests) Requests.Add(rq.HttpMethod + " " + path + rq.Url.Query + (rq.Headers["Content-Range"] != null ? " " + rq.Headers["Content-Range"] : ""));
            int status = 200;
            object answer = null;
            byte[] raw = null;
            try
            {
                if (path == "/api.box.com/oauth2/token") answer = Token(Encoding.UTF8.GetString(body));
                else
                {
                    if (rq.Headers["Authorization"] != "Bearer " + AccessToken) throw new Reply(401, "unauthorized");
                    lock (items)
                    {
                        if (ThrottleNext > 0) { ThrottleNext--; throw new Reply(429, "rate_limit_exceeded") { Headers = { { "Retry-After", "1" } } }; }
                    }
                    string[] p = path.Trim('/').Split('/');
                    string host = p[0];
                    p = p.Skip(host == "upload.box.com" ? 3 : 2).ToArray();
                    answer = host == "upload.box.com" ? Upload(c, p, body, ref status) : Api(c, p, body, ref status, ref raw);
                }
            }
            catch (Reply r)
            {
                status = r.Status;
                foreach (var h in r.Headers) c.Response.AddHeader(h.Key, h.Value);
                answer = new Dictionary<string, object> { { "type", "error" }, { "status", r.Status }, { "code", r.Code }, { "message", r.Code.Replace('_', ' ') } };
            }
            catch (Exception e)
            {
                status = 400;
                answer = new Dictionary<string, object> { { "type", "error" }, { "status", 400 }, { "code", "bad_request" }, { "message", e.Message } };
            }
            try
            {
                c.Response.StatusCode = status;
                if (raw == null && answer != null)
                {
                    c.Response.ContentType = "application/json";
                    raw = Encoding.UTF8.GetBytes(json.Serialize(answer));
                }
                if (raw != null) c.Response.OutputStream.Write(raw, 0, raw.Length);
                c.Response.Close();
            }
            catch { }
        }

        private object Token(string form)
        {
            var f = form.Split('&').Select(x => x.Split('=')).ToDictionary(x => x[0], x => Uri.UnescapeDataString(x[1]));
            lock (items)
            {
                if (f["grant_type"] != "refresh_token" || !f.TryGetValue("refresh_token", out string given) || given != RefreshToken) throw new Reply(400, "invalid_grant");
                Refreshes++;
                AccessToken = "access-" + Refreshes;
                RefreshToken = "refresh-" + Refreshes;
                return new Dictionary<string, object> { { "access_token", AccessToken }, { "refresh_token", RefreshToken }, { "expires_in", 3600 }, { "token_type", "bearer" } };
            }
        }

        private Dictionary<string, object> Body(byte[] body) => json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));

        private static string ParentOf(Dictionary<string, object> d) => ((Dictionary<string, object>)d["parent"])["id"].ToString();

        private Item Existing(string id, string type)
        {
            if (!items.TryGetValue(id, out Item i) || (type != null && i.Type != type)) throw new Reply(404, "not_found");
            return i;
        }

        private void Free(string parentId, string name, Item self = null)
        {
            Existing(parentId, "folder");
            if (items.Values.Any(i => i.ParentId == parentId && i != self && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))) throw new Reply(409, "item_name_in_use");
        }

        private object Api(HttpListenerContext c, string[] p, byte[] body, ref int status, ref byte[] raw)
        {
            string m = c.Request.HttpMethod, q = c.Request.Url.Query;
            lock (items)
            {
                if (p[0] == "users" && p[1] == "me")
                    return new Dictionary<string, object> { { "type", "user" }, { "id", "11" }, { "name", "Test User" }, { "login", "user@example.com" }, { "space_amount", SpaceAmount }, { "space_used", items.Values.Where(i => i.Type == "file").Sum(i => (long)i.Content.Length) } };
                if (p[0] == "metadata_templates") return new Dictionary<string, object> { { "entries", Templates }, { "limit", 100 } };
                string kind = p[0] == "files" ? "file" : "folder";
                if (p.Length == 1 && m == "POST")
                {
                    var d = Body(body);
                    Free(ParentOf(d), (string)d["name"]);
                    status = 201;
                    return Json(New("folder", ParentOf(d), (string)d["name"], null));
                }
                if (p.Length == 2 && p[1] == "content" && m == "OPTIONS")
                {
                    var d = Body(body);
                    Free(ParentOf(d), (string)d["name"]);
                    return new Dictionary<string, object> { { "upload_url", "https://upload.box.com/api/2.0/files/content" } };
                }
                Item item = Existing(p[1], kind);
                if (p.Length == 2 && m == "GET") return Json(item);
                if (p.Length == 2 && m == "PUT") return Update(item, Body(body));
                if (p.Length == 2 && m == "DELETE")
                {
                    if (kind == "folder" && !q.Contains("recursive=true") && items.Values.Any(i => i.ParentId == item.Id)) throw new Reply(400, "folder_not_empty");
                    Remove(item);
                    status = 204;
                    return null;
                }
                if (p[2] == "items")
                {
                    var query = System.Web.HttpUtility.ParseQueryString(q);
                    int limit = Math.Min(int.Parse(query["limit"] ?? "100"), 1000), offset = int.Parse(query["offset"] ?? "0");
                    var all = items.Values.Where(i => i.ParentId == item.Id).OrderBy(i => i.Type == "file").ThenBy(i => i.Name).ToList();
                    return new Dictionary<string, object> { { "total_count", all.Count }, { "offset", offset }, { "limit", limit }, { "entries", all.Skip(offset).Take(limit).Select(Json).ToList() } };
                }
                if (p[2] == "copy")
                {
                    string target = ParentOf(Body(body));
                    Free(target, item.Name);
                    status = 201;
                    return Json(Copy(item, target));
                }
                if (p[2] == "content" && m == "OPTIONS") return new Dictionary<string, object> { { "upload_url", "https://upload.box.com/api/2.0/files/" + item.Id + "/content" } };
                if (p[2] == "content")
                {
                    string version = System.Web.HttpUtility.ParseQueryString(q)["version"];
                    byte[] data = version == null ? item.Content : item.Versions.FirstOrDefault(v => v.Key == version).Value;
                    if (data == null) throw new Reply(404, "not_found");
                    raw = Range(c, data, ref status);
                    return null;
                }
                if (p[2] == "thumbnail.png")
                {
                    if (!item.ThumbnailMade)
                    {
                        item.ThumbnailMade = true;
                        c.Response.AddHeader("Retry-After", "0");
                        status = 202;
                        return null;
                    }
                    c.Response.ContentType = "image/png";
                    raw = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
                    return null;
                }
                if (p[2] == "metadata" && p.Length == 3) return new Dictionary<string, object> { { "entries", item.Metadata } };
                if (p[2] == "metadata" && m == "PUT")
                {
                    var instance = item.Metadata.FirstOrDefault(x => (string)x["$scope"] == p[3] && (string)x["$template"] == p[4]);
                    if (instance == null) throw new Reply(404, "instance_not_found");
                    foreach (Dictionary<string, object> op in json.Deserialize<ArrayList>(Encoding.UTF8.GetString(body)))
                    {
                        string key = ((string)op["path"]).Substring(1);
                        if ((string)op["op"] == "remove") instance.Remove(key);
                        else instance[key] = op["value"];
                    }
                    return instance;
                }
                throw new Reply(404, "not_found");
            }
        }

        private object Update(Item item, Dictionary<string, object> d)
        {
            if (d.ContainsKey("name")) { Free(item.ParentId, (string)d["name"], item); item.Name = (string)d["name"]; }
            if (d.ContainsKey("parent"))
            {
                string target = ParentOf(d);
                for (Item up = Existing(target, "folder"); up != null; up = up.ParentId == null ? null : items[up.ParentId])
                    if (up == item) throw new Reply(400, "bad_request");
                Free(target, item.Name);
                item.ParentId = target;
            }
            if (d.ContainsKey("modified_at")) item.Modified = DateTime.Parse((string)d["modified_at"]).ToUniversalTime();
            if (d.ContainsKey("created_at")) item.Created = DateTime.Parse((string)d["created_at"]).ToUniversalTime();
            if (d.ContainsKey("shared_link"))
            {
                string access = (string)((Dictionary<string, object>)d["shared_link"])["access"];
                item.SharedLink = item.SharedLink ?? new Dictionary<string, object> { { "url", "https://app.box.com/s/" + Guid.NewGuid().ToString("N") }, { "download_url", "https://app.box.com/shared/static/" + Guid.NewGuid().ToString("N") } };
                item.SharedLink["access"] = access;
            }
            return Json(item);
        }

        private void Remove(Item item)
        {
            foreach (Item child in items.Values.Where(i => i.ParentId == item.Id).ToList()) Remove(child);
            items.Remove(item.Id);
        }

        private Item Copy(Item item, string target)
        {
            Item copy = New(item.Type, target, item.Name, item.Type == "file" ? item.Content : null);
            foreach (Item child in items.Values.Where(i => i.ParentId == item.Id).ToList()) Copy(child, copy.Id);
            return copy;
        }

        private static byte[] Range(HttpListenerContext c, byte[] data, ref int status)
        {
            string range = c.Request.Headers["Range"];
            if (range == null || !range.StartsWith("bytes=")) return data;
            string[] ab = range.Substring(6).Split('-');
            long from = long.Parse(ab[0]), to = ab[1].Length > 0 ? Math.Min(long.Parse(ab[1]), data.Length - 1) : data.Length - 1;
            status = 206;
            c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
            return data.Skip((int)from).Take((int)(to - from + 1)).ToArray();
        }

        private static string Sha1(byte[] data, bool hex)
        {
            using (var sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(data);
                return hex ? BitConverter.ToString(h).Replace("-", "").ToLowerInvariant() : Convert.ToBase64String(h);
            }
        }

        private Dictionary<string, object> Json(Item i)
        {
            var d = new Dictionary<string, object>
            {
                { "type", i.Type }, { "id", i.Id }, { "name", i.Name },
                { "parent", i.ParentId == null ? null : new Dictionary<string, object> { { "type", "folder" }, { "id", i.ParentId } } },
                { "content_created_at", i.Created.ToString("yyyy-MM-ddTHH:mm:ssZ") }, { "content_modified_at", i.Modified.ToString("yyyy-MM-ddTHH:mm:ssZ") },
                { "size", i.Type == "file" ? i.Content.LongLength : Size(i) }, { "shared_link", i.SharedLink }
            };
            if (i.Type == "file")
            {
                d["sha1"] = Sha1(i.Content, true);
                d["lock"] = i.Lock;
                d["file_version"] = new Dictionary<string, object> { { "type", "file_version" }, { "id", i.Versions.Last().Key } };
            }
            else
            {
                d["has_collaborations"] = i.HasCollaborations;
                d["is_externally_owned"] = i.ExternallyOwned;
            }
            return d;
        }

        private long Size(Item folder) => items.Values.Where(i => i.ParentId == folder.Id).Sum(i => i.Type == "file" ? i.Content.LongLength : Size(i));

        // A new file, or a new version of 'existing'.
        private Item Store(string folderId, string name, Item existing, byte[] data, DateTime? created, DateTime? modified)
        {
            Item file = existing;
            if (file == null) { Free(folderId, name); file = New("file", folderId, name, data); }
            else file.Versions.Add(new KeyValuePair<string, byte[]>((nextId++).ToString(), data));
            if (created.HasValue) file.Created = created.Value;
            file.Modified = modified ?? DateTime.UtcNow;
            return file;
        }

        private object Upload(HttpListenerContext c, string[] p, byte[] body, ref int status)
        {
            var rq = c.Request;
            lock (items)
            {
                // files/content, files/{id}/content: multipart (attributes, file)
                if (p.Last() == "content")
                {
                    Item existing = p.Length == 3 ? Existing(p[1], "file") : null;
                    string boundary = "--" + rq.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
                    Dictionary<string, object> attributes = null;
                    byte[] data = null;
                    foreach (var part in Multipart(body, boundary))
                        if (part.Key.Contains("name=\"attributes\"")) attributes = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(part.Value));
                        else if (part.Key.Contains("name=\"file\"")) data = part.Value;
                    if (attributes == null || data == null) throw new Reply(400, "bad_request");
                    Func<string, DateTime?> date = k => attributes.ContainsKey(k) ? DateTime.Parse((string)attributes[k]).ToUniversalTime() : (DateTime?)null;
                    status = 201;
                    Item file = Store(existing?.ParentId ?? ParentOf(attributes), existing?.Name ?? (string)attributes["name"], existing, data, date("content_created_at"), date("content_modified_at"));
                    return new Dictionary<string, object> { { "total_count", 1 }, { "entries", new List<object> { Json(file) } } };
                }
                if (p.Last() == "upload_sessions")
                {
                    var d = Body(body);
                    var s = new Session { Id = Guid.NewGuid().ToString("N"), FileName = (string)d["file_name"], FileSize = long.Parse(d["file_size"].ToString()), PartSize = PartSize };
                    if (p.Length == 3) { Item f = Existing(p[1], "file"); s.FileId = f.Id; s.FolderId = f.ParentId; }
                    else { s.FolderId = (string)d["folder_id"]; Free(s.FolderId, s.FileName); }
                    if (s.FileSize < 20000000) throw new Reply(400, "file_size_too_small");
                    sessions[s.Id] = s;
                    status = 201;
                    return SessionJson(s);
                }
                if (!sessions.TryGetValue(p[2], out Session session)) throw new Reply(404, "not_found");
                if (p.Length == 3 && rq.HttpMethod == "GET") return SessionJson(session);
                if (p.Length == 4 && p[3] == "parts")
                {
                    var query = System.Web.HttpUtility.ParseQueryString(rq.Url.Query);
                    int limit = int.Parse(query["limit"] ?? "100"), offset = int.Parse(query["offset"] ?? "0");
                    return new Dictionary<string, object> { { "total_count", session.Parts.Count }, { "entries", session.Parts.Values.Skip(offset).Take(limit).ToList() } };
                }
                if (p.Length == 3 && rq.HttpMethod == "PUT")
                {
                    string[] range = rq.Headers["Content-Range"].Substring(6).Split('-', '/');
                    long from = long.Parse(range[0]), to = long.Parse(range[1]);
                    if (from == FailPartAt) { FailPartAt = -1; throw new Reply(500, "internal_server_error"); }
                    if (from % session.PartSize != 0 || to - from + 1 != body.Length || (body.Length != session.PartSize && to != session.FileSize - 1)) throw new Reply(416, "range_not_satisfiable");
                    if (rq.Headers["Digest"] != "sha=" + Sha1(body, false)) throw new Reply(412, "digest_mismatch");
                    session.Data[from] = body;
                    var part = new Dictionary<string, object> { { "part_id", Sha1(BitConverter.GetBytes(from), true).Substring(0, 8).ToUpperInvariant() }, { "offset", from }, { "size", (long)body.Length } };
                    session.Parts[from] = part;
                    return new Dictionary<string, object> { { "part", part } };
                }
                if (p.Length == 4 && p[3] == "commit")
                {
                    var d = Body(body);
                    var listed = ((ArrayList)d["parts"]).Cast<Dictionary<string, object>>().ToList();
                    if (listed.Count != session.Parts.Count || listed.Any(x => !session.Parts.TryGetValue(long.Parse(x["offset"].ToString()), out var held) || (string)held["part_id"] != (string)x["part_id"]
                        || (x["sha1"] != null && (string)x["sha1"] != Sha1(session.Data[long.Parse(x["offset"].ToString())], false))))
                        throw new Reply(400, "bad_digest_parts");
                    byte[] data = session.Data.OrderBy(x => x.Key).SelectMany(x => x.Value).ToArray();
                    if (data.Length != session.FileSize) throw new Reply(400, "incomplete_parts");
                    if (rq.Headers["Digest"] != "sha=" + Sha1(data, false)) throw new Reply(412, "digest_mismatch");
                    if (!session.Polled) { session.Polled = true; status = 202; c.Response.AddHeader("Retry-After", "1"); return null; } // "still processing the parts": the client asks again after Retry-After
                    var attributes = d.ContainsKey("attributes") ? (Dictionary<string, object>)d["attributes"] : new Dictionary<string, object>();
                    Item file = Store(session.FolderId, session.FileName, session.FileId == null ? null : items[session.FileId], data, null,
                        attributes.ContainsKey("content_modified_at") ? DateTime.Parse((string)attributes["content_modified_at"]).ToUniversalTime() : (DateTime?)null);
                    sessions.Remove(session.Id);
                    status = 201;
                    return new Dictionary<string, object> { { "total_count", 1 }, { "entries", new List<object> { Json(file) } } };
                }
                throw new Reply(404, "not_found");
            }
        }

        private static Dictionary<string, object> SessionJson(Session s) => new Dictionary<string, object>
        {
            { "type", "upload_session" }, { "id", s.Id }, { "part_size", s.PartSize }, { "num_parts_processed", s.Parts.Count },
            { "total_parts", (int)((s.FileSize + s.PartSize - 1) / s.PartSize) }, { "session_expires_at", DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-ddTHH:mm:ssZ") }
        };

        // The parts of a multipart/form-data body: headers, content.
        private static IEnumerable<KeyValuePair<string, byte[]>> Multipart(byte[] body, string boundary)
        {
            byte[] b = Encoding.ASCII.GetBytes("\r\n" + boundary), crlf2 = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = IndexOf(body, Encoding.ASCII.GetBytes(boundary), 0);
            while (start >= 0)
            {
                int head = start + boundary.Length + 2, end = IndexOf(body, crlf2, head), next = end < 0 ? -1 : IndexOf(body, b, end);
                if (next < 0) yield break;
                yield return new KeyValuePair<string, byte[]>(Encoding.UTF8.GetString(body, head, end - head), body.Skip(end + 4).Take(next - end - 4).ToArray());
                start = next + 2;
            }
        }

        private static int IndexOf(byte[] data, byte[] what, int from)
        {
            for (int i = from; i <= data.Length - what.Length; i++)
            {
                int k = 0;
                while (k < what.Length && data[i + k] == what[k]) k++;
                if (k == what.Length) return i;
            }
            return -1;
        }

        public void Dispose() => loopback.Dispose();
    }
}
