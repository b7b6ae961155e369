// Shared by the cloud API stand-ins (compiled into each): a file host's answer to a GET, whole or the asked byte range (206, 416).
using System;
using System.Net;

namespace StandIns
{
    internal static class RangeReply
    {
        public static void Send(HttpListenerContext context, byte[] data)
        {
            var response = context.Response;
            long from = 0, to = data.LongLength - 1;
            string range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes="))
            {
                string[] ends = range.Substring(6).Split('-');
                from = long.Parse(ends[0]);
                if (ends[1].Length > 0) to = Math.Min(to, long.Parse(ends[1]));
                if (from > to)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + data.LongLength);
                    response.Close();
                    return;
                }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.LongLength);
            }
            response.AddHeader("Accept-Ranges", "bytes");
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = to - from + 1;
            response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
            response.Close();
        }
    }
}
