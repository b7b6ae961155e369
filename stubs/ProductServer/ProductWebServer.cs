// Stand-in for the product's own web server (www.filesync-app.example and download.filesync-app.example): a small HttpListener on 127.0.0.1.
// Answers the version check ("ok", or LatestVersionUrl when a test sets it), serves some bytes for any file on the download host,
// takes the bug report and the contact form; the licence URLs (checklic.php, activate.php) always refuse. Every request is recorded with its body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ProductServer
{
    public class ProductWebServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public int Port { get; }
        public List<KeyValuePair<string, string>> Received { get; } = new List<KeyValuePair<string, string>>();

        // The version check's answer: null means "ok" (up to date), else this update URL.
        public string LatestVersionUrl { get; set; }

        public ProductWebServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // Points the product's https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts)
        {
            foreach (string host in hosts)
            {
                WebRequest.RegisterPrefix("https://" + host + "/", new Creator("http://127.0.0.1:" + Port + "/" + host));
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = context.Request.Url.AbsolutePath;
                lock (Received) Received.Add(new KeyValuePair<string, string>(path + context.Request.Url.Query, body));
                string answer = "";
                if (path.EndsWith("/store/checklic.php") || path.EndsWith("/store/activate.php")) answer = "Invalid license key";
                else if (path.EndsWith("/checkversion/")) answer = LatestVersionUrl ?? "ok";
                else if (path.StartsWith("/download.filesync-app.example/")) answer = "MZ update of " + path;
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private class Creator : IWebRequestCreate
        {
            private readonly string target;
            public Creator(string target) { this.target = target; }
            public WebRequest Create(Uri uri) { return WebRequest.CreateHttp(target + uri.PathAndQuery); }
        }
    }
}
