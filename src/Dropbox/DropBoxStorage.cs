// The Dropbox provider (missing from the first commit), worked out from its folder, file and download classes:
// the stored OAuth tokens and their refresh, the RPC helper (POST https://api.dropboxapi.com/2/<endpoint>, retried on 429, 5xx and
// an expired token), quota, the root folder, and the JSON and error helpers those classes call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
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
using DropboxStorage;
using Folders;
using Http;
using Logging;

namespace DropBoxPlugin
{
    [TagAttribute("Dropbox plugin")]
    [NoteAttribute("Dropbox")]
    public class DropBoxStorage : CloudDrive2
    {
        internal static string ClientId = "YOUR_DROPBOX_APP_KEY";
        internal static string RedirectUri = "https://www.dropbox.com/1/oauth2/redirect_receiver";

        private string accessToken = "";
        private DateTime tokenExpiry = DateTime.MinValue;

        public DropBoxStorage()
        {
            Name = "Dropbox";
            // no Dropbox images in the first commit: blank ones
            SetThumbnail(new Bitmap(16, 16));
            SetThumbnailLarge(new Bitmap(32, 32));
            SetPreviewImage(new Bitmap(48, 48));
        }

        // The access token, refreshed when it has expired.
        internal string GetAccessToken()
        {
            lock (this)
            {
                if (accessToken.Length > 0 && tokenExpiry > DateTime.Now)
                {
                    return accessToken;
                }
                Connect(GetSession());
                return accessToken;
            }
        }

        public override AccountInfo OpenSession()
        {
            SetSession(new AccountInfo());
            GetSession().Provider = Name;
            if (!Connect(GetSession()))
            {
                return null;
            }
            IsOnline();
            try
            {
                Dictionary<string, object> user = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(SendRequest("users/get_current_account", "POST", "null", false));
                GetSession().Name = user["email"] as string;
            }
            catch
            {
                GetSession().Name = Name;
            }
            return GetSession();
        }

        public override bool Connect(AccountInfo account)
        {
            SetSession(account);
            accessToken = JsonEncoder.DecodeString(account.GetStringProperty("Dropbox.AccessToken", ""));
            tokenExpiry = (DateTime)account.GetOrAddProperty("Dropbox.ExpireTime", DateTime.MinValue);
            string refreshToken = JsonEncoder.DecodeString(account.GetStringProperty("Dropbox.RefreshToken", ""));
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

        // POST to the token endpoint (a refresh, or the code of a browser sign-in); stores the tokens in the account.
        private bool RequestToken(string grant)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    string result = client.UploadString("https://api.dropboxapi.com/oauth2/token", grant + "&client_id=" + ClientId);
                    Dictionary<string, object> tokens = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(result);
                    accessToken = tokens["access_token"].ToString();
                    tokenExpiry = DateTime.Now + new TimeSpan(0, 0, int.Parse(tokens["expires_in"].ToString()));
                    GetSession().SetProperty("Dropbox.AccessToken", JsonEncoder.EncodeString(accessToken), false);
                    if (tokens.ContainsKey("refresh_token"))
                    {
                        GetSession().SetProperty("Dropbox.RefreshToken", JsonEncoder.EncodeString(tokens["refresh_token"].ToString()), false);
                    }
                    GetSession().SetProperty("Dropbox.ExpireTime", tokenExpiry, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error getting the Dropbox token: " + ex.Message);
                return false;
            }
        }

        private bool LoginWithBrowser()
        {
            string code = null;
            UserInterface.Dialogs2.ShowBrowserDialog("https://www.dropbox.com/oauth2/authorize?client_id=" + ClientId + "&response_type=code&token_access_type=offline&redirect_uri=" + HttpUtility.UrlEncode(RedirectUri), Name, 600, 700, url =>
            {
                if (!url.StartsWith(RedirectUri))
                {
                    return false;
                }
                code = HttpUtility.ParseQueryString(new Uri(url).Query)["code"];
                return true;
            }, false, GetPreviewImage());
            return !string.IsNullOrEmpty(code) && RequestToken("grant_type=authorization_code&code=" + HttpUtility.UrlEncode(code) + "&redirect_uri=" + HttpUtility.UrlEncode(RedirectUri));
        }

        public override bool Initialize()
        {
            try
            {
                Children = new List<Folder>();
                IsOnline();
                DropboxFolder root = new DropboxFolder("", this);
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
                return false;
            }
        }

        // Quota: the total allocated to the account, and what is left of it.
        public override bool IsOnline()
        {
            try
            {
                Dictionary<string, object> usage = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(SendRequest("users/get_space_usage", "POST", "null", false));
                long allocated = long.Parse(((Dictionary<string, object>)usage["allocation"])["allocated"].ToString());
                SetTotalSpace(allocated);
                Available = allocated - long.Parse(usage["used"].ToString());
                return true;
            }
            catch
            {
                return false;
            }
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
                case ProviderCapability.VersionControl:
                    return true;
                default:
                    return false;
            }
        }

        public override void Disconnect(AccountInfo account)
        {
        }

        // A root folder of this account by its id (path).
        internal Folder FindFileById(string id)
        {
            return Children?.Find(folder => folder.Id == id);
        }

        // An RPC call: the endpoint's JSON answer. Retried (unless noRetry) after a 429 (waiting its Retry-After), a 5xx, or a 401 (with a refreshed token).
        internal string SendRequest(string endpoint, string method, string body, bool noRetry)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        client.Headers.Add("Authorization", "Bearer " + GetAccessToken());
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                        return client.UploadString("https://api.dropboxapi.com/2/" + endpoint, method, body);
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (noRetry || attempt > 6 || response == null)
                    {
                        throw BuildApiException(ex);
                    }
                    if ((int)response.StatusCode == 429)
                    {
                        int seconds;
                        Thread.Sleep(int.TryParse(response.Headers["Retry-After"], out seconds) ? seconds * 1000 : 1000 * attempt);
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        lock (this)
                        {
                            tokenExpiry = DateTime.MinValue;
                            GetSession().SetProperty("Dropbox.ExpireTime", DateTime.MinValue, false);
                        }
                    }
                    else if ((int)response.StatusCode >= 500)
                    {
                        Thread.Sleep(300 * attempt);
                    }
                    else
                    {
                        throw BuildApiException(ex);
                    }
                }
            }
        }

        // A string as a JSON literal, non-ASCII escaped so that it also fits the Dropbox-API-Arg header.
        internal static string EscapeJsonString(string text)
        {
            StringBuilder quoted = new StringBuilder();
            foreach (char c in JsonEncoder.Quote(text))
            {
                quoted.Append(c < 128 ? c.ToString() : "\\u" + ((int)c).ToString("x4"));
            }
            return quoted.ToString();
        }

        internal static ArrayList AsArrayList(ArrayList list)
        {
            return list;
        }

        // The exception for a failed call, with the API's error_summary when the answer has one.
        internal static Exception BuildApiException(WebException ex)
        {
            try
            {
                Dictionary<string, object> error = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(JsonEncoder.ReadErrorBody(ex));
                return new Exception(ex.Message + ". " + error["error_summary"], ex);
            }
            catch
            {
                return ex;
            }
        }
    }
}
