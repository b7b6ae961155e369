/*
 * Tunes each request this WebClient makes with a longer timeout and gzip or deflate responses that
 * are decompressed automatically.
 */
using System;
using System.Net;

namespace MegaHttp
{
    internal class MegaWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest obj = base.GetWebRequest(address) as HttpWebRequest;
            // Timeout is in milliseconds, so 1,200,000 gives twenty minutes.
            obj.Timeout = 1200000;
            obj.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
            obj.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return obj;
        }
    }
}
