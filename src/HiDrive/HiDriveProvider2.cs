// The HiDrive provider (missing from the first commit): OAuth tokens (stored, refreshed, or a browser sign-in), quota, the root folder,
// and the helpers its folder and file classes call (access token, Unix times, the list cast, FindFileById).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using Accounts;
using App.Labels;
using App.Metadata;
using Capabilities;
using CloudSearch;
using Folders;
using Http;
using Logging;

namespace HiDrivePlugin
{
    [Note("HiDrive")]
    [Tag("HiDrive plugin")]
    public class HiDriveProvider2 : CloudDrive2
    {
        internal const string ApiUrl = "https://api.hidrive.strato.com/2.1";
        internal const string OAuthUrl = "https://www.hidrive.strato.com/oauth2";
        internal static string ClientId = "YOUR_CLIENT_ID";
        internal static string ClientSecret = "YOUR_CLIENT_SECRET";

        string _accessToken = "";
        DateTime tokenExpiry;
        string _rootName;

        public HiDriveProvider2()
        {
            Name = "HiDrive";
            // No HiDrive icons in the first commit: blank images of the sizes the other providers have.
            SetThumbnail(new Bitmap(16, 16));
            SetThumbnailLarge(new Bitmap(32, 32));
            SetPreviewImage(new Bitmap(48, 48));
        }

        internal string GetAccessToken()
        {
            lock (this)
            {
                if (_accessToken.Length > 0 && tokenExpiry > DateTime.Now)
                {
                    return _accessToken;
                }
                Connect(GetSession());
                return _accessToken;
            }
        }

        internal static DateTime FromUnixTime(long seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        internal static long ToUnixTime(DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        internal static ArrayList CastToArrayList(ArrayList list)
        {
            return list;
        }

        // The root folder with this id, if any.
        internal Folder FindFileById(string id)
        {
            return Children?.Find(f => f.Id == id);
        }

        public override AccountInfo OpenSession()
        {
            SetSession(new AccountInfo());
            GetSession().Provider = Name;
            if (Connect(GetSession()))
            {
                IsOnline();
                GetSession().Name = _rootName;
                return GetSession();
            }
            return null;
        }

        public override bool Connect(AccountInfo account)
        {
            SetSession(account);
            _accessToken = JsonEncoder.DecodeString(account.GetStringProperty("HiDrive.AccessToken", ""));
            tokenExpiry = (DateTime)account.GetOrAddProperty("HiDrive.ExpireTime", DateTime.MinValue);
            string refreshToken = JsonEncoder.DecodeString(account.GetStringProperty("HiDrive.RefreshToken", ""));

            if (_accessToken.Length > 0 && tokenExpiry > DateTime.Now)
            {
                return true;
            }
            if (refreshToken.Length > 0 && RequestToken("grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken)))
            {
                return true;
            }
            return LoginWithBrowser();
        }

        // The token endpoint: a refresh or an authorization code; stores the new tokens in the account.
        bool RequestToken(string grant)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Debug, Name + ", Login with token...");
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wc.Encoding = Encoding.UTF8;
                    string result = wc.UploadString(OAuthUrl + "/token", "client_id=" + ClientId + "&client_secret=" + ClientSecret + "&" + grant);
                    Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(result);
                    _accessToken = d["access_token"].ToString();
                    tokenExpiry = DateTime.Now + new TimeSpan(0, 0, int.Parse(d["expires_in"].ToString()));
                    GetSession().SetProperty("HiDrive.AccessToken", JsonEncoder.EncodeString(_accessToken), false);
                    GetSession().SetProperty("HiDrive.ExpireTime", tokenExpiry, false);
                    GetSession().SetProperty("HiDrive.RefreshToken", JsonEncoder.EncodeString(d["refresh_token"].ToString()), true);
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error getting HiDrive token: " + ex.Message);
                return false;
            }
        }

        bool LoginWithBrowser()
        {
            string code = null;
            UserInterface.Dialogs2.ShowBrowserDialog(OAuthUrl + "/authorize?client_id=" + ClientId + "&response_type=code&scope=user,rw", Name, 661, 670, (url) =>
            {
                if (url.Contains("code="))
                {
                    code = HttpUtility.ParseQueryString(new Uri(url).Query)["code"];
                    return true;
                }
                return false;
            }, false, GetPreviewImage());
            return code != null && RequestToken("grant_type=authorization_code&code=" + HttpUtility.UrlEncode(code));
        }

        public override bool Initialize()
        {
            try
            {
                Children = new List<Folder>();
                IsOnline();
                HiDriveProvider.HiDriveFolder root = new HiDriveProvider.HiDriveFolder("", _rootName, this);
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

        // The user's alias (the root's name) and the quota.
        public override bool IsOnline()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("Authorization", "Bearer " + GetAccessToken());
                    wc.Encoding = Encoding.UTF8;
                    Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(wc.DownloadString(ApiUrl + "/user/me?fields=alias,quota"));
                    _rootName = (string)d["alias"];
                    Dictionary<string, object> quota = (Dictionary<string, object>)d["quota"];
                    long limit = long.Parse(quota["limit"].ToString());
                    long used = long.Parse(quota["used"].ToString());
                    SetTotalSpace(limit);
                    Available = limit - used;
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
                case ProviderCapability.PlayMedia:
                    return true;
                default:
                    return false;
            }
        }

        public override void Disconnect(AccountInfo account)
        {
        }
    }
}
