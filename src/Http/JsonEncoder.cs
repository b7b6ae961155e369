// Helpers of the HTTP code (missing from the first commit): JSON quoting, the encoding of stored secrets, Range requests, error bodies, app name.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Shared.Helpers;

namespace Http
{
    static class JsonEncoder
    {
        private static readonly byte[] secretKey = Encoding.UTF8.GetBytes("CydeTro.Accounts.v1");

        // A string as a quoted, escaped JSON literal.
        public static string Quote(string text)
        {
            return new JavaScriptSerializer().Serialize(text);
        }

        // Reversible encoding of stored secrets: XOR with the app key, then Base64 ("" stays "").
        public static string EncodeString(string text)
        {
            return Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(text ?? "")));
        }

        public static string DecodeString(string text)
        {
            return Encoding.UTF8.GetString(Xor(Convert.FromBase64String(text ?? "")));
        }

        private static byte[] Xor(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= secretKey[i % secretKey.Length];
            }
            return data;
        }

        // Asks for the bytes from 'from' on (resuming a download).
        public static void AddRange(long from, HttpWebRequest request)
        {
            request.AddRange(from);
        }

        // The body of the server's error answer, or "" when there is none.
        public static string ReadErrorBody(WebException e)
        {
            try
            {
                using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                return "";
            }
        }

        public static string Version
        {
            get { return CommonHelpers.GetVersion(); }
        }

        public static string GetAppName()
        {
            return CommonHelpers.GetAppName();
        }

        public static string GetUserAgent()
        {
            return GetAppName() + "/" + Version;
        }
    }
}
