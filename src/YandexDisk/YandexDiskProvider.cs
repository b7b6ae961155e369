// The Yandex Disk provider (missing from the first commit): OAuth sign-in and token refresh, the REST calls of
// https://cloud-api.yandex.net/v1 with "Authorization: OAuth", the polling of the operations it hands back, quota and root.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using Accounts;
using App.Labels;
using App.Metadata;
using Capabilities;
using CloudSearch;
using Folders;
using Http;

namespace YandexDisk
{
    [TagAttribute("Yandex plugin")]
    [NoteAttribute("Yandex")]
    public class YandexDiskProvider : CloudDrive2
    {
        private const string ApiUrl = "https://cloud-api.yandex.net/v1";
        private const string OAuthUrl = "https://oauth.yandex.com/";
        private static readonly string clientId = "YOUR_YANDEX_CLIENT_ID";
        private static readonly string clientSecret = "YOUR_YANDEX_CLIENT_SECRET";
        private static readonly string redirectUri = "https://redirect.example/links/thanks/";
        private string accessToken = "";
        private string refreshToken = "";
        private DateTime expires;
        private string login = "";

        public YandexDiskProvider()
        {
            Name = "Yandex";
            SetThumbnail(CloudWebDav.Properties.Resources.GetFaviconYandex());
            SetThumbnailLarge(CloudWebDav.Properties.Resources.GetYandex32());
            SetPreviewImage(CloudWebDav.Properties.Resources.GetFavicon48Yandex());
        }

        public override AccountInfo OpenSession()
        {
            SetSession(new AccountInfo());
            GetSession().Provider = Name;
            if (Connect(GetSession()) && IsOnline())
            {
                GetSession().Name = login;
                return GetSession();
            }
            return null;
        }

        // The stored token; an expired one is refreshed; without one the user signs in on Yandex's page.
        public override bool Connect(AccountInfo account)
        {
            SetSession(account);
            accessToken = JsonEncoder.DecodeString(account.GetStringProperty("Yandex.Token", ""));
            refreshToken = JsonEncoder.DecodeString(account.GetStringProperty("Yandex.RefreshToken", ""));
            expires = (DateTime)account.GetOrAddProperty("Yandex.ExpireTime", DateTime.MinValue);
            if (accessToken.Length > 0 && expires > DateTime.Now)
            {
                return true;
            }
            if (refreshToken.Length > 0 && RequestToken("grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken)))
            {
                return true;
            }
            string code = null;
            UserInterface.Dialogs2.ShowBrowserDialog(OAuthUrl + "authorize?response_type=code&client_id=" + clientId + "&redirect_uri=" + HttpUtility.UrlEncode(redirectUri),
                Name, 500, 700, url =>
                {
                    if (!url.StartsWith(redirectUri)) return false;
                    code = HttpUtility.ParseQueryString(new Uri(url).Query)["code"];
                    return true;
                }, false, GetPreviewImage());
            return code != null && RequestToken("grant_type=authorization_code&code=" + HttpUtility.UrlEncode(code));
        }

        // POST to the token endpoint; keeps the new tokens in the account.
        private bool RequestToken(string grant)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    string s = client.UploadString(OAuthUrl + "token", "POST", grant + "&client_id=" + clientId + "&client_secret=" + clientSecret);
                    Dictionary<string, object> r = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
                    accessToken = (string)r["access_token"];
                    if (r.ContainsKey("refresh_token")) refreshToken = (string)r["refresh_token"];
                    expires = DateTime.Now.AddSeconds(Convert.ToDouble(r["expires_in"]));
                }
            }
            catch
            {
                return false;
            }
            GetSession().SetProperty("Yandex.Token", JsonEncoder.EncodeString(accessToken), false);
            GetSession().SetProperty("Yandex.RefreshToken", JsonEncoder.EncodeString(refreshToken), false);
            GetSession().SetProperty("Yandex.ExpireTime", expires, false);
            return true;
        }

        public override void Disconnect(AccountInfo account)
        {
        }

        public override bool Initialize()
        {
            try
            {
                Children = new List<Folder>();
                IsOnline();
                YandexFolder root = new YandexFolder("/", "", this);
                if (!root.IsLoaded())
                {
                    return false;
                }
                Children.Add(root);
                return true;
            }
            catch
            {
                Children = null;
            }
            return false;
        }

        // The disk's total and used space, and the user's login.
        public override bool IsOnline()
        {
            try
            {
                Dictionary<string, object> disk = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(CallApi("/disk/", "", "GET"));
                SetTotalSpace(Convert.ToInt64(disk["total_space"]));
                Available = GetTotalSpace() - Convert.ToInt64(disk["used_space"]);
                login = (string)((Dictionary<string, object>)disk["user"])["login"];
            }
            catch
            {
                return false;
            }
            return true;
        }

        public override bool ValidateToken(ProviderCapability capability)
        {
            switch (capability)
            {
                case ProviderCapability.move:
                case ProviderCapability.copy:
                case ProviderCapability.rename:
                case ProviderCapability.createFolder:
                case ProviderCapability.ShareLinks:
                    return true;
            }
            return false;
        }

        // A call of the REST API; the reply's body ("" for 204 No Content). A refused token is refreshed once.
        internal string CallApi(string path, string query, string method)
        {
            string url = ApiUrl + path + (query.Length > 0 ? "?" + query : "");
            try
            {
                return Request(url, method);
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized && refreshToken.Length > 0)
            {
                if (!RequestToken("grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken))) throw;
                return Request(url, method);
            }
        }

        private string Request(string url, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers[HttpRequestHeader.Authorization] = "OAuth " + accessToken;
            request.UserAgent = JsonEncoder.GetUserAgent();
            if (method == "PUT" || method == "POST") request.ContentLength = 0;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        // The bytes at a link of the API's (an image's preview), read with the account's token.
        internal byte[] Download(string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = "OAuth " + accessToken;
                return client.DownloadData(url);
            }
        }

        // Polls an operation (href from a 202 reply) until it succeeds (true) or fails (false).
        internal bool PollUntilDone(string href)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            for (int wait = 200; ; wait = Math.Min(wait * 2, 5000))
            {
                string status = (string)serializer.Deserialize<Dictionary<string, object>>(Request(href, "GET"))["status"];
                if (status == "success") return true;
                if (status == "failed") return false;
                Thread.Sleep(wait);
            }
        }

        internal static ArrayList AsArrayList(ArrayList list)
        {
            return list;
        }

        internal static string CombineUrlPath(string folder, string name)
        {
            return folder.TrimEnd('/') + "/" + name;
        }
    }
}
