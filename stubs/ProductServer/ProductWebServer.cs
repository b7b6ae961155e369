// Stand-in for the product's own web server (www.filesync-app.example and download.filesync-app.example): a small HttpListener on 127.0.0.1.
// Answers the version check ("ok", or LatestVersionUrl when a test sets it), serves some bytes for any file on the download host,
// takes the bug report and the contact form; the licence URLs (checklic.php, activate.php) always refuse. Every request is recorded with its body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ProductServer
{
    public class ProductWebServer : IDisposable
    {
        private readonly StandIns.LoopbackHost loopback;
        public List<KeyValuePair<string, string>> Received { get; } = new List<KeyValuePair<string, string>>();

        // The version check's answer: null means "ok" (up to date), else this update URL.
        public string LatestVersionUrl { get; set; }

        public ProductWebServer()
        {
            loopback = new StandIns.LoopbackHost(Serve);
        }

        // Points the product's https hosts at this server for WebRequest and WebClient.
        public void Redirect(params string[] hosts) => loopback.Redirect(hosts);

        // Answers each request in turn, on the listener's thread.
        private void Serve(HttpListenerContext context)
        {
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

        public void Dispose()
        {
            loopback.Dispose();
        }
    }
}
