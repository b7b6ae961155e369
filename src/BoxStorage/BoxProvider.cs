// The Box provider (missing from the first commit): OAuth tokens (stored, refreshed, or from the browser sign-in), the request
// helpers with their 401/429 handling and call throttling, Box's error messages, quota, the root folder and the chunk settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using Accounts;
using AppSettings;
using App.Labels;
using App.Metadata;
using BoxStorage2;
using Capabilities;
using CloudSearch;
using Folders;
using Http;

namespace BoxStorage
{
    [Note("Box")]
    [Tag("Box plugin")]
    public class BoxProvider : CloudDrive2
    {
        internal static string ClientId = "YOUR_CLIENT_ID";
        internal static string ClientSecret = "YOUR_CLIENT_SECRET";
        internal static string RedirectUri = "https://app.box.com/oauth2/nativeclient";

        private string accessToken = "";
        private string refreshToken = "";
        private DateTime tokenExpiry = DateTime.MinValue;
        private string rootName = "Box";

        // Box allows about ten calls a second per user; a 429 says how long to hold off.
        private DateTime throttleUntil = DateTime.MinValue;
        private readonly Queue<DateTime> recentCalls = new Queue<DateTime>();

        public BoxProvider()
        {
            Name = "Box";
            SetThumbnail(CloudClient.CloudBoxcom.Properties.Resources.FaviconBoxComImage());
            SetThumbnailLarge(CloudClient.CloudBoxcom.Properties.Resources.Box32Image());
            SetPreviewImage(CloudClient.CloudBoxcom.Properties.Resources.FaviconBox48Image());
        }

        public override AccountInfo OpenSession()
        {
            SetSession(new AccountInfo());
            GetSession().Provider = Name;
            if (Connect(GetSession()) && IsOnline())
            {
                GetSession().Name = rootName;
                return GetSession();
            }
            return null;
        }

        public override bool Connect(AccountInfo account)
        {
            SetSession(account);
            accessToken = JsonEncoder.DecodeString(account.GetStringProperty("Box.AccessToken", ""));
            refreshToken = JsonEncoder.DecodeString(account.GetStringProperty("Box.RefreshToken", ""));
            tokenExpiry = (DateTime)account.GetOrAddProperty("Box.ExpireTime", DateTime.MinValue);
            if (accessToken.Length > 0 && tokenExpiry > DateTime.Now)
            {
                return true;
            }
            if (refreshToken.Length > 0 && RequestToken("grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken)))
            {
                return true;
            }
            return LoginWithBrowser();
        }

        // The code grant in the embedded browser, then its exchange for tokens.
        private bool LoginWithBrowser()
        {
            string code = null;
            UserInterface.Dialogs2.ShowBrowserDialog("https://account.box.com/api/oauth2/authorize?response_type=code&client_id=" + ClientId + "&redirect_uri=" + HttpUtility.UrlEncode(RedirectUri), Name, 661, 670, url =>
            {
                code = HttpUtility.ParseQueryString(new Uri(url).Query)["code"];
                return code != null || url.Contains("error=");
            }, false, GetPreviewImage());
            return code != null && RequestToken("grant_type=authorization_code&code=" + HttpUtility.UrlEncode(code));
        }

        // POST to the token endpoint; stores the new access and refresh tokens (Box's refresh tokens are used once).
        private bool RequestToken(string grant)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.Encoding = Encoding.UTF8;
                    string json = client.UploadString("https://api.box.com/oauth2/token", grant + "&client_id=" + ClientId + "&client_secret=" + ClientSecret);
                    Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    accessToken = d["access_token"].ToString();
                    refreshToken = d["refresh_token"].ToString();
                    tokenExpiry = DateTime.Now.AddSeconds(int.Parse(d["expires_in"].ToString()) - 60);
                    GetSession().SetProperty("Box.AccessToken", JsonEncoder.EncodeString(accessToken), false);
                    GetSession().SetProperty("Box.ExpireTime", tokenExpiry, false);
                    GetSession().SetProperty("Box.RefreshToken", JsonEncoder.EncodeString(refreshToken), true);
                    return true;
                }
            }
            catch (WebException e)
            {
                Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Normal, "Error refreshing Box token: " + ParseApiError(e).Message);
                return false;
            }
        }

        // The access token, refreshed when it has expired.
        public string GetAccessToken()
        {
            lock (this)
            {
                if (tokenExpiry <= DateTime.Now && GetSession() != null)
                {
                    if (refreshToken.Length == 0 || !RequestToken("grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken)))
                    {
                        Connect(GetSession());
                    }
                }
                return accessToken;
            }
        }

        public override bool Initialize()
        {
            try
            {
                Children = new List<Folder>();
                IsOnline();
                BoxFolder root = new BoxFolder("0", rootName, this);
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

        // The user's quota: the total through SetTotalSpace (as the other providers), the free space in Available.
        public override bool IsOnline()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Authorization", "Bearer " + GetAccessToken());
                    Dictionary<string, object> me = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(SendGetRequest(client, "https://api.box.com/2.0/users/me?fields=name,login,space_amount,space_used"));
                    long total = long.Parse(me["space_amount"].ToString());
                    SetTotalSpace(total);
                    Available = total - long.Parse(me["space_used"].ToString());
                    rootName = (me["name"] as string) ?? (me["login"] as string) ?? "Box";
                }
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
                case ProviderCapability.Upload:
                case ProviderCapability.Download:
                case ProviderCapability.CreateFolder:
                case ProviderCapability.Delete:
                case ProviderCapability.Move:
                case ProviderCapability.Rename:
                case ProviderCapability.copy:
                case ProviderCapability.DownloadLink:
                case ProviderCapability.OpenInBrowser:
                case ProviderCapability.PlayMedia:
                    return true;
                default:
                    return false;
            }
        }

        public override void Disconnect(AccountInfo account)
        {
        }

        // The root folder with this Id, if any.
        public Folder FindById(string id)
        {
            return Children?.Find(f => f.Id == id);
        }

        // Chunked upload sessions: Box takes them for files over 20 MB (the folder uses them above 40 MiB).
        public bool IsChunkedUploadEnabled()
        {
            return true;
        }

        // Parts sent at once beyond the first: several with the "parallel chunks" option, else one at a time.
        public int GetParallelChunks()
        {
            return SettingsStore.GetInstance().settingsFile.GetBool("EnableParallelChunks") ? 4 : 0;
        }

        // Waits while Box has asked (429 Retry-After) to hold off.
        public void WaitForThrottle()
        {
            TimeSpan wait;
            lock (recentCalls)
            {
                wait = throttleUntil - DateTime.UtcNow;
            }
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
        }

        // Waits for a free slot in the calls of the last second, then counts this call.
        public void ThrottleCall()
        {
            WaitForThrottle();
            lock (recentCalls)
            {
                while (recentCalls.Count > 0 && DateTime.UtcNow - recentCalls.Peek() > TimeSpan.FromSeconds(1))
                {
                    recentCalls.Dequeue();
                }
                if (recentCalls.Count >= 10)
                {
                    Thread.Sleep(recentCalls.Peek().AddSeconds(1) - DateTime.UtcNow);
                    recentCalls.Dequeue();
                }
                recentCalls.Enqueue(DateTime.UtcNow);
            }
        }

        public string SendGetRequest(WebClient client, string url)
        {
            return Send(client, () => client.DownloadString(url));
        }

        public string SendRequest(WebClient client, string url, string method, string body)
        {
            return Send(client, () => client.UploadString(url, method, body));
        }

        // One call with the client's headers: after a 401 the token is refreshed and the call made again; a 429 waits
        // its Retry-After (or the backoff) up to 7 times.
        private string Send(WebClient client, Func<string> call)
        {
            bool refreshed = false;
            for (int attempt = 1; ; attempt++)
            {
                ThrottleCall();
                try
                {
                    return call();
                }
                catch (WebException e)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized && !refreshed && refreshToken.Length > 0)
                    {
                        refreshed = true;
                        tokenExpiry = DateTime.MinValue;
                        client.Headers["Authorization"] = "Bearer " + GetAccessToken();
                        continue;
                    }
                    if (response == null || (int)response.StatusCode != 429 || attempt >= 7)
                    {
                        throw;
                    }
                    int seconds;
                    if (!int.TryParse(response.Headers["Retry-After"], out seconds))
                    {
                        seconds = ComputeRetryDelay(attempt);
                    }
                    lock (recentCalls)
                    {
                        throttleUntil = DateTime.UtcNow.AddSeconds(seconds);
                    }
                }
            }
        }

        // Seconds to wait before retry number 'attempt': doubling from one second, at most a minute.
        public static int ComputeRetryDelay(int attempt)
        {
            return Math.Min(1 << Math.Min(Math.Max(attempt, 0), 6), 60);
        }

        // Box's error body ({"status","code","message"}) added to the exception's message.
        public static Exception ParseApiError(WebException e)
        {
            string body = JsonEncoder.ReadErrorBody(e);
            try
            {
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                if (d != null && d.ContainsKey("message"))
                {
                    return new Exception(e.Message + ". " + d["message"] + (d.ContainsKey("code") ? " (" + d["code"] + ")" : ""), e);
                }
            }
            catch
            {
            }
            return e;
        }

        public static ArrayList AsArrayList(ArrayList list)
        {
            return list;
        }
    }
}
