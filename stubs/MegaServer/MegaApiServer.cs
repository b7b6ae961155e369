// Stand-in for MEGA's API (POST https://g.api.mega.co.nz/cs) and its storage server (https://gfs1.userstorage.mega.co.nz):
// a small HttpListener on 127.0.0.1. It keeps the accounts' encrypted master and RSA keys and the nodes' encrypted
// attributes, keys and content exactly as the clients send them; it checks the log-in as the API does (the legacy user
// hash, or SHA-256 of the v2 one), gives the session id RSA-encrypted with the account's public key, and never decrypts
// a name or a file. Errors are MEGA's codes: -3 busy, -9 not found, -2 bad arguments, -15 bad session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Math;

namespace MegaServer
{
    public class MegaApiServer : IDisposable
    {
        public const string ApiHost = "g.api.mega.co.nz", StorageHost = "gfs1.userstorage.mega.co.nz";
        private readonly StandIns.LoopbackHost loopback;
        private readonly object store = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
        private readonly Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        private readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
        private readonly Dictionary<string, Upload> completed = new Dictionary<string, Upload>();
        private readonly Dictionary<string, string> downloads = new Dictionary<string, string>();
        public long Quota { get; set; } = 50L << 30;
        // The next Busy API requests are answered -3 (EAGAIN), as the API does under load.
        public int Busy { get; set; }
        // The API commands ("a") and the storage requests (method, path and Range) in the order they came.
        public List<string> Requests { get; } = new List<string>();

        private class Account
        {
            public string User, Handle, Salt, Hash, Key, PrivateKey, Root;
            public int Version;
            public BigInteger Modulus, Exponent;
        }

        public class Node
        {
            public string Handle, Parent, Owner, Attributes, Key, Link;
            public int Type;
            public long Time;
            public byte[] Data;
        }

        private class Upload
        {
            public Account Account;
            public long Size;
            public MemoryStream Data = new MemoryStream();
        }

        public MegaApiServer()
        {
            loopback = new StandIns.LoopbackHost(c => ThreadPool.QueueUserWorkItem(_ => Answer(c)));
        }

        // Points the API's and the storage server's https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        // What a sign-up sends: the user hash (v1) or the SHA-256 of it with the salt (v2), the master key encrypted with the
        // password key, the RSA private key encrypted with the master key, and the public key. The account gets its root.
        public void AddAccount(string user, int version, string salt, string hash, string key, string privateKey, BigInteger modulus, BigInteger exponent)
        {
            lock (store)
            {
                var account = new Account { User = user.ToLowerInvariant(), Handle = NewHandle(8), Version = version, Salt = salt, Hash = hash, Key = key, PrivateKey = privateKey, Modulus = modulus, Exponent = exponent };
                account.Root = Add(account, "", 2, "", null, null).Handle;
                accounts[account.User] = account;
            }
        }

        public string RootOf(string user)
        {
            lock (store) return accounts[user.ToLowerInvariant()].Root;
        }

        // A node as another client (the web app) creates it; its key is stored as "owner:key", as the API lists it.
        public Node Put(string user, string parent, int type, string attributes, string key, byte[] data)
        {
            lock (store) return Add(accounts[user.ToLowerInvariant()], parent, type, attributes, key, data);
        }

        public Node Find(string handle)
        {
            lock (store) return nodes.TryGetValue(handle, out Node node) ? node : null;
        }

        public List<Node> Children(string parent)
        {
            lock (store) return nodes.Values.Where(n => n.Parent == parent).ToList();
        }

        public Node FindLink(string link)
        {
            lock (store) return nodes.Values.FirstOrDefault(n => n.Link == link);
        }

        private Node Add(Account account, string parent, int type, string attributes, string key, byte[] data)
        {
            var node = new Node { Handle = NewHandle(6), Parent = parent, Owner = account.Handle, Type = type, Attributes = attributes, Key = key == null ? null : account.Handle + ":" + key, Data = data, Time = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds };
            nodes[node.Handle] = node;
            return node;
        }

        private static string NewHandle(int bytes)
        {
            byte[] data = new byte[bytes];
            using (var random = new RNGCryptoServiceProvider()) random.GetBytes(data);
            return Base64Url(data);
        }

        public static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path.StartsWith("/" + ApiHost + "/cs"))
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    Reply(context, 200, Encoding.UTF8.GetBytes(Api(context.Request.QueryString["sid"], body)), 0, -1, null);
                }
                else if (path.StartsWith("/" + StorageHost + "/dl/")) Download(context, path.Substring(StorageHost.Length + 5));
                else if (path.StartsWith("/" + StorageHost + "/ul/")) UploadChunk(context, path.Substring(StorageHost.Length + 5));
                else Reply(context, 404, new byte[0], 0, -1, null);
            }
            catch
            {
                try { Reply(context, 500, new byte[0], 0, -1, null); } catch { }
            }
        }

        private static void Reply(HttpListenerContext context, int status, byte[] data, long from, long total, string range)
        {
            context.Response.StatusCode = status;
            if (range != null) context.Response.AddHeader("Content-Range", range);
            context.Response.AddHeader("Accept-Ranges", "bytes");
            context.Response.ContentLength64 = data.Length - from;
            context.Response.OutputStream.Write(data, (int)from, (int)(data.Length - from));
            context.Response.Close();
        }

        private string Api(string sid, string body)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            lock (store)
            {
                if (Busy > 0)
                {
                    Busy--;
                    Requests.Add("busy");
                    return "-3";
                }
                Account account = sid != null && sessions.TryGetValue(sid, out Account a) ? a : null;
                var results = new List<object>();
                foreach (Dictionary<string, object> command in (object[])json.DeserializeObject(body))
                {
                    string name = (string)command["a"];
                    Requests.Add(name);
                    if (name == "us0") results.Add(Prelogin(command));
                    else if (name == "us") results.Add(Login(command));
                    else if (account == null) return "-15";
                    else results.Add(Command(account, name, command));
                }
                return json.Serialize(results);
            }
        }

        private object Prelogin(Dictionary<string, object> command)
        {
            if (!accounts.TryGetValue(((string)command["user"]).ToLowerInvariant(), out Account account)) return -9;
            if (account.Version == 2) return new Dictionary<string, object> { { "v", 2 }, { "s", account.Salt } };
            return new Dictionary<string, object> { { "v", 1 } };
        }

        // The user hash is checked; the new session id (43 bytes) goes back padded and RSA-encrypted with the public key, as an MPI.
        private object Login(Dictionary<string, object> command)
        {
            if (!accounts.TryGetValue(((string)command["user"]).ToLowerInvariant(), out Account account)) return -9;
            string hash = (string)command["uh"];
            if (account.Version == 2)
            {
                using (var sha = SHA256.Create()) hash = Base64Url(sha.ComputeHash(FromBase64Url(hash)));
            }
            if (hash != account.Hash) return -9;
            byte[] plain = new byte[account.Modulus.BitLength / 8 - 1];
            using (var random = new RNGCryptoServiceProvider()) random.GetBytes(plain);
            plain[0] |= 1;
            sessions[Base64Url(plain.Take(43).ToArray())] = account;
            byte[] csid = new BigInteger(1, plain).ModPow(account.Exponent, account.Modulus).ToByteArrayUnsigned();
            int bits = csid.Length * 8;
            byte[] mpi = new byte[] { (byte)(bits >> 8), (byte)bits }.Concat(csid).ToArray();
            return new Dictionary<string, object> { { "k", account.Key }, { "privk", account.PrivateKey }, { "csid", Base64Url(mpi) }, { "u", account.Handle } };
        }

        private Node Owned(Account account, object handle)
        {
            return handle is string h && nodes.TryGetValue(h, out Node node) && node.Owner == account.Handle ? node : null;
        }

        private bool Within(Node node, string ancestor)
        {
            for (Node n = node; n != null; n = n.Parent != null && nodes.ContainsKey(n.Parent) ? nodes[n.Parent] : null)
            {
                if (n.Handle == ancestor) return true;
            }
            return false;
        }

        private object Command(Account account, string name, Dictionary<string, object> command)
        {
            command.TryGetValue("n", out object n);
            Node node = Owned(account, n);
            switch (name)
            {
                case "uq":
                    long used = nodes.Values.Where(x => x.Owner == account.Handle && x.Data != null).Sum(x => (long)x.Data.Length);
                    return new Dictionary<string, object> { { "mstrg", Quota }, { "cstrg", used } };
                case "f":
                    return new Dictionary<string, object> { { "f", nodes.Values.Where(x => x.Owner == account.Handle).Select(Listed).ToArray() }, { "ok", new object[0] } };
                case "a":
                    if (node == null) return -9;
                    node.Attributes = (string)command["attr"];
                    if (command.TryGetValue("key", out object key) && key is string k && k.Length > 0) node.Key = account.Handle + ":" + k;
                    return 0;
                case "d":
                    if (node == null) return -9;
                    if (node.Type == 2) return -2;
                    foreach (Node gone in nodes.Values.Where(x => Within(x, node.Handle)).ToList()) nodes.Remove(gone.Handle);
                    return 0;
                case "m":
                    Node target = Owned(account, command["t"]);
                    if (node == null || target == null) return -9;
                    if (target.Type == 0 || node.Type == 2 || Within(target, node.Handle)) return -2;
                    node.Parent = target.Handle;
                    return 0;
                case "p":
                    return Create(account, command);
                case "g":
                    if (node == null || node.Type != 0) return -9;
                    string token = NewHandle(12);
                    downloads[token] = node.Handle;
                    return new Dictionary<string, object> { { "s", node.Data.Length }, { "at", node.Attributes }, { "g", "https://" + StorageHost + "/dl/" + token } };
                case "u":
                    string upload = NewHandle(12);
                    uploads[upload] = new Upload { Account = account, Size = Convert.ToInt64(command["s"]) };
                    return new Dictionary<string, object> { { "p", "https://" + StorageHost + "/ul/" + upload } };
                case "l":
                    if (node == null) return -9;
                    return node.Link ?? (node.Link = NewHandle(6));
            }
            return -2;
        }

        private static Dictionary<string, object> Listed(Node node)
        {
            var listed = new Dictionary<string, object> { { "h", node.Handle }, { "p", node.Parent }, { "u", node.Owner }, { "t", node.Type }, { "a", node.Attributes }, { "ts", node.Time } };
            if (node.Key != null) listed["k"] = node.Key;
            if (node.Data != null) listed["s"] = node.Data.Length;
            return listed;
        }

        // New folders (t=1), files from a completion handle, or copies of an existing file (its handle): the client's
        // attributes and key (a folder's 16 bytes, a file's 32) are kept as sent.
        private object Create(Account account, Dictionary<string, object> command)
        {
            Node parent = Owned(account, command["t"]);
            if (parent == null || parent.Type == 0) return -9;
            var made = new List<object>();
            foreach (Dictionary<string, object> item in (object[])command["n"])
            {
                string handle = (string)item["h"];
                byte[] data = null;
                int keyLength;
                try { keyLength = FromBase64Url((string)item["k"]).Length; } catch { return -2; }
                if (keyLength != (Convert.ToInt32(item["t"]) == 0 ? 32 : 16)) return -2;
                if (Convert.ToInt32(item["t"]) == 0)
                {
                    if (completed.TryGetValue(handle, out Upload upload) && upload.Account == account)
                    {
                        completed.Remove(handle);
                        data = upload.Data.ToArray();
                    }
                    else if (Owned(account, handle) is Node source && source.Type == 0) data = source.Data;
                    else return -9;
                }
                made.Add(Listed(Add(account, parent.Handle, data == null ? 1 : 0, (string)item["a"], (string)item["k"], data)));
            }
            return new Dictionary<string, object> { { "f", made.ToArray() } };
        }

        private void Download(HttpListenerContext context, string token)
        {
            Node node;
            lock (store)
            {
                Requests.Add("GET " + context.Request.Headers["Range"]);
                node = downloads.TryGetValue(token, out string handle) ? Find(handle) : null;
            }
            if (node == null)
            {
                Reply(context, 404, new byte[0], 0, -1, null);
                return;
            }
            Match range = Regex.Match(context.Request.Headers["Range"] ?? "", "bytes=(\\d+)-");
            long from = range.Success ? long.Parse(range.Groups[1].Value) : 0;
            if (from > 0) Reply(context, 206, node.Data, from, node.Data.Length, "bytes " + from + "-" + (node.Data.Length - 1) + "/" + node.Data.Length);
            else Reply(context, 200, node.Data, 0, node.Data.Length, null);
        }

        // POST .../ul/<token>/<offset>: chunks in order; the last one is answered with the completion handle.
        private void UploadChunk(HttpListenerContext context, string rest)
        {
            byte[] chunk;
            using (var data = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(data);
                chunk = data.ToArray();
            }
            string answer;
            lock (store)
            {
                string[] parts = rest.Split('/');
                Requests.Add("POST " + parts.Last());
                if (!uploads.TryGetValue(parts[0], out Upload upload)) answer = "-9";
                else if (parts.Length < 2 || long.Parse(parts[1]) != upload.Data.Length || upload.Data.Length + chunk.Length > upload.Size) answer = "-2";
                else
                {
                    upload.Data.Write(chunk, 0, chunk.Length);
                    answer = "";
                    if (upload.Data.Length == upload.Size)
                    {
                        uploads.Remove(parts[0]);
                        answer = NewHandle(20);
                        completed[answer] = upload;
                    }
                }
            }
            Reply(context, 200, Encoding.ASCII.GetBytes(answer), 0, -1, null);
        }

        public void Dispose()
        {
            loopback.Dispose();
        }
    }
}
