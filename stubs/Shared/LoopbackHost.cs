// Shared by the web service stand-ins (compiled into each): the HttpListener on a free port of 127.0.0.1 that a stand-in answers on,
// its background thread handing each request on, and the pointing of the service's https hosts at it for WebRequest and WebClient.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
    internal sealed class LoopbackHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        // "http://127.0.0.1:port/": a redirected https://host/path arrives as Address + host + path.
        public string Address { get; }

        // Starts listening; each request goes to accept on the listener's thread (which answers it there or hands it on).
        public LoopbackHost(Action<HttpListenerContext> accept)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Address);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    accept(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Redirect(params string[] hosts)
        {
            foreach (string host in hosts)
            {
                WebRequest.RegisterPrefix("https://" + host + "/", new Creator(Address + host));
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
