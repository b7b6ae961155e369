/*
 * Runs a loopback-only TCP listener that takes one HTTP request per connection, rebuilds the
 * request target as an absolute URL, raises UrlReceived with it, and replies with a localized HTML
 * page. Start binds and begins an asynchronous accept. OnAccept handles the connection, writes the
 * reply through WriteResponseHeader, closes the stream and then re-arms the accept, so connections
 * are served one after another. Stop sets the stopping flag before closing the socket, so the
 * accept failure that follows is not retried. Failures also reach UrlReceived subscribers, as an
 * error message in place of a URL.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Shared.Helpers;
using Configuration2;
using Logging;

namespace OAuth
{
    internal class OAuthListener
    {
        private TcpListener listener;
        private int port;

        /// <summary>
        /// Backing delegate for UrlReceived; it is invoked on the thread-pool thread that runs
        /// OnAccept.
        /// </summary>
        private Action<object, string> urlReceived;

        /// <summary>
        /// Set only by Stop, and read in OnAccept's catch block to tell a deliberate shutdown from
        /// a real failure.
        /// </summary>
        private bool stopping;

        /// <summary>
        /// The %AUTHCOMPLETED% and %CANCLOSE% placeholders are replaced with localized text for
        /// each response.
        /// </summary>
        private string htmlTemplate;

        /// <summary>
        /// The accessors are synchronized on the instance, so concurrent subscribe and unsubscribe
        /// calls cannot lose a handler.
        /// </summary>
        public event Action<object, string> UrlReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)] add
            {
                urlReceived += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)] remove
            {
                urlReceived -= value;
            }
        }

        public OAuthListener(int port)
        {
            htmlTemplate = "<!DOCTYPE html PUBLIC '-//W3C//DTD XHTML 1.0 Transitional//EN' 'http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd'>\r\n<html xmlns='http://www.w3.org/1999/xhtml'>\r\n<head>\r\n<meta http-equiv='Content-Type' content='text/html; charset=utf-8' />\r\n\r\n</head>\r\n\r\n<body>\r\n<table width='631' border='0' align='center'>\r\n  <tr>\r\n    <td width='126'><img src='https://www.product.example/links/images/logo_120x120.png' width='120' height='120' /></td>\r\n    <td width='495'><h3><strong>%AUTHCOMPLETED%<br/>\r\n    %CANCLOSE%</strong></h3></td>\r\n  </tr>\r\n</table>\r\n<p>&nbsp;</p>\r\n<p>&nbsp;</p>\r\n</body>\r\n</html>";
            this.port = port;
        }

        public void Start()
        {
            try
            {
                // Binding to the loopback address means only processes on the same machine can
                // connect.
                listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                listener.Start();
                listener.BeginAcceptTcpClient(OnAccept, listener);
            }
            catch (Exception ex)
            {
                // A failure here, such as the port already being in use, is only logged, and no
                // accept is pending afterwards.
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, "Can not start listener for Oauth, error: " + ex.Message);
            }
        }

        private void OnAccept(IAsyncResult result)
        {
            try
            {
                TcpClient tcpClient = listener.EndAcceptTcpClient(result);
                if (tcpClient != null && tcpClient.Connected)
                {
                    NetworkStream stream = tcpClient.GetStream();
                    // A client that stalls for 4 seconds makes Read throw, which ends up in the
                    // catch block below.
                    stream.ReadTimeout = 4000;
                    string request = string.Empty;
                    string body = string.Empty;
                    string method = string.Empty;
                    bool waitForBody = false;
                    bool requestComplete = false;
                    while (true)
                    {
                        // Each pass reads up to 100000 bytes and decodes them as ASCII, so any
                        // non-ASCII byte becomes '?'.
                        byte[] array = new byte[100000];
                        int num = stream.Read(array, 0, 100000);
                        if (num == 0)
                        {
                            break;
                        }
                        string @string = Encoding.ASCII.GetString(array, 0, num);
                        request += @string;
                        // If the text read so far has no space, IndexOf returns -1 and Substring
                        // throws, which is handled by the catch block.
                        method = request.Substring(0, request.IndexOf(' '));
                        if (method == "POST")
                        {
                            string value = CommonHelpers.ExtractRegexGroup(request, "Content-Length: (?<val>\\d+)", "${val}");
                            // The body is everything after the first blank line. Example:
                            // Content-Length 27 with only 20 body bytes sets waitForBody, and the
                            // loop reads again.
                            int startIndex = request.IndexOf("\r\n\r\n") + 4;
                            body = request.Substring(startIndex, request.Length - startIndex);
                            if (body.Length >= int.Parse(value))
                            {
                                // The query from the request line is appended to the form body, so
                                // parameters from both the URL and the body end up in one string.
                                string postQuery = CommonHelpers.ExtractRegexGroup(request, "POST .*?\\?(?<query>.*?) HTTP/1.1", "${query}");
                                if (postQuery.Length > 0)
                                {
                                    body = body + "&" + postQuery;
                                }
                                requestComplete = true;
                                break;
                            }
                            // This keeps the header-terminator check below from ending the read
                            // before the body has arrived.
                            waitForBody = true;
                        }
                        else if (method == "GET")
                        {
                            body = CommonHelpers.ExtractRegexGroup(request, "GET .*?\\?(?<query>.*?) HTTP/1.1", "${query}");
                        }
                        // A request without a pending body is complete once the headers end with a
                        // blank line.
                        if (request.EndsWith("\r\n\r\n") && !waitForBody)
                        {
                            requestComplete = true;
                            break;
                        }
                    }
                    if (requestComplete)
                    {
                        int httpIndex = request.IndexOf("HTTP", 1);
                        // The path lies between "METHOD " and the space before the version.
                        // Example: in "GET /cb?code=x HTTP/1.1", httpIndex is 15 and the length is
                        // 15-3-1-1=10, which gives "/cb?code=x".
                        string path = request.Substring(method.Length + 1, httpIndex - method.Length - 1 - 1);
                        if (method == "POST" && body.Length > 0)
                        {
                            int queryIndex = path.IndexOf('?');
                            // Any query already on a POST path is dropped, because the body built
                            // above already carries it.
                            path = (queryIndex >= 0 ? path.Substring(0, queryIndex) : path) + "?" + body;
                        }
                        // Takes an 8-character version such as "HTTP/1.1", which is echoed back in
                        // the status line.
                        string httpVersion = request.Substring(httpIndex, 8);
                        Uri uri = new Uri("http://127.0.0.1:" + port.ToString() + path);
                        // Subscribers run synchronously before the response is written, so a slow
                        // handler delays the page sent to the client.
                        urlReceived?.Invoke(this, uri.ToString());
                        string page = htmlTemplate.Replace("%AUTHCOMPLETED%", Localizer.GetInstance()["AUTHCOMPLETED"]);
                        Localizer localizer = Localizer.GetInstance();
                        page = page.Replace("%CANCLOSE%", localizer.Format("CLOSEANDCONTINUE", new object[] { CommonHelpers.GetAppName() }));
                        byte[] content = Encoding.UTF8.GetBytes(page);
                        // The empty content type falls back to text/html. The status starts with a
                        // space because httpVersion does not end with one.
                        WriteResponseHeader(httpVersion, "", content.Length, " 200 OK", stream);
                        if (content != null && content.Length != 0)
                        {
                            stream.Write(content, 0, content.Length);
                        }
                    }
                    stream.Close();
                    listener.BeginAcceptTcpClient(OnAccept, listener);
                }
            }
            catch (Exception ex)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Oauth, error: " + ex.Message + " " + stopping.ToString());
                // Errors go out through the same event as URLs, so subscribers have to tell the
                // two kinds of string apart.
                urlReceived?.Invoke(this, "Can not read listener for Oauth, error: " + ex.Message);
                if (!stopping)
                {
                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Can not read listener for Oauth, error: " + ex.Message);
                    try
                    {
                        // Re-arms the accept after a failed connection. If the listener has
                        // already been closed, the resulting exception is swallowed.
                        listener?.BeginAcceptTcpClient(OnAccept, listener);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Writes an ASCII header block ending in a blank line and always sends Connection: close.
        /// The status argument must begin with a space.
        /// </summary>
        public void WriteResponseHeader(string httpVersion, string contentType, int contentLength, string status, NetworkStream stream)
        {
            string value = "";
            if (contentType.Length == 0)
            {
                contentType = "text/html";
            }
            value = value + httpVersion + status + "\r\n";
            value = value + "Server: " + CommonHelpers.GetProductName() + "\r\n";
            value += "Connection: close\r\n";
            value = value + "Content-Type: " + contentType + "\r\n";
            value = value + "Content-Length: " + contentLength + "\r\n\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Stop()
        {
            if (listener == null)
            {
                return;
            }
            try
            {
                // The flag is set before listener.Stop, so the accept callback that fails as a
                // result already sees it.
                stopping = true;
                listener.Stop();
                listener = null;
            }
            catch
            {
            }
        }
    }
}
