/*
 * Connects to pCloud and sends every API request through CallApi, which appends either an OAuth
 * access token or a password-derived auth token to the query. Connect tries, in order, a stored
 * auth token still within both expiry times, a password login, a stored OAuth token, and finally
 * an interactive OAuth browser login. Each path that yields a new token saves it in the session
 * properties so later Connect calls can reuse it. CallApi retries once after a login failure by
 * clearing the auth token and reconnecting. Initialize builds the folder tree by loading the root
 * PCloudFolder with id 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using CloudSearch;
using Hashing;
using App.Labels;
using App.Metadata;
using Accounts;
using Folders;
using Http;
using PCloudFolders;
using CloudPCloud.Properties;
using Capabilities;

namespace PCloudPlugin
{
    /// <summary>
    /// Provider plugin for pCloud
    /// 
    /// Documentation for pCloud API: https://docs.pcloud.com/
    /// </summary>
    [TagAttribute("pCloud plugin")]
    [NoteAttribute("pCloud")]
    public class PCloudProvider : CloudDrive2
    {
        private string userEmail;
        private string authToken;
        /// <summary>
        /// authToken is reused only while both times are in the future: this one is the token's
        /// absolute lifetime.
        /// </summary>
        private DateTime authExpires;
        /// <summary>
        /// Inactivity deadline; it is set only by a password login or loaded from the session in
        /// Connect.
        /// </summary>
        private DateTime inactiveExpires;
        /// <summary>
        /// OAuth token; when non-empty it takes precedence over authToken in CallApi and
        /// GetAuthQuery.
        /// </summary>
        private string accessToken;
        internal static string UserAgent;
        private static string clientId;
        private static string redirectUri;

        // Get general auth string (no oauth) from the different locations possible
        // If some of the tokens is outdated , update it
        private string GetAuthToken()
        {
            // Reuses the token while it is non-empty and neither expiry has passed. Otherwise it
            // reconnects with the current session, which may fall through to OAuth, and returns
            // whatever authToken holds afterwards.
            if ((authToken.Length > 0) && (this.authExpires > DateTime.Now) && (this.inactiveExpires > DateTime.Now))
            { // API allows users do disable tokens with no activity for 1 month - so we must keep an eye on this too
                return authToken;
            }
            Connect(GetSession());
            return authToken;
        }

        // Return query values for API auth
        public string GetAuthQuery() {
            string param;
            if (!String.IsNullOrEmpty(this.accessToken))
            {
                param = @"access_token=" + this.accessToken;
            }
            else
            {
                param = @"auth=" + GetAuthToken();
            }
            return (param);
        }

        internal static ArrayList AsArrayList(ArrayList i)
        {
            return (ArrayList)i;
        }

        /// <summary>
        /// Constructor for the service-object for pCloud
        /// </summary>
        public PCloudProvider() : base()
        {
            this.Name = @"pCloud";
            base.SetThumbnail(Resources.FaviconBitmap());
            base.SetThumbnailLarge(Resources.Favicon32Bitmap());
            base.SetPreviewImage(Resources.Favicon48Bitmap());

            // Starting at MinValue means no auth token counts as valid until Connect loads real
            // expiry times.
            this.authExpires = DateTime.MinValue;
        }

        public override void Disconnect(AccountInfo account)
        {

        }
        /// <summary>
        /// Return information how selected account uses the space online
        /// </summary>
        public override AccountInfo OpenSession()
        {
            // Starts from an empty AccountInfo, so Connect finds no stored tokens or credentials
            // and reaches the interactive OAuth login. On success IsOnline refreshes quota and
            // email, and the email becomes the session name.
            SetSession(new AccountInfo());
            GetSession().Provider = @"pCloud";
            if (Connect(GetSession()))
            {
                IsOnline();
                GetSession().Name = this.userEmail;
                return (GetSession());
            }
            return null;
        }
        // Send regular API request to pCloud
        internal string CallApi(string command, string query)
        {
            // "&" is appended only when a query exists: ("listfolder", "folderid=5") becomes
            // listfolder?folderid=5&auth=TOKEN, while an empty query gives userinfo?auth=TOKEN.
            string url = @"https://api.pcloud.com/" + command;
            if (query.Length > 0) query += "&";
            // Keeps the query with its trailing separator but without credentials, so the retry
            // below can attach a fresh one.
            string originalQuery = query;
            if (!String.IsNullOrEmpty(this.accessToken))
            {
                query += @"access_token=" + this.accessToken;
            }
            else
            {
                query += @"auth=" + GetAuthToken();
            }
            using (WebClient Client = new WebClient())
            {
                Client.Encoding = Encoding.UTF8;
                Client.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                var result = Client.DownloadString(url+"?"+query);
                // A login failure clears the auth token here and in the session, so Connect cannot
                // reuse it and must log in again. The request is repeated once with the new
                // credential. If Connect fails, the first response is returned unchanged.
                if (result.Contains(@"Log in failed"))
                {
                    authToken = "";
                    GetSession().SetProperty(@"PCLoud.Token", JsonEncoder.EncodeString(authToken), false);
                    if (Connect(GetSession()))
                    {
                        string auth = !String.IsNullOrEmpty(this.accessToken) ? @"access_token=" + this.accessToken : @"auth=" + authToken;
                        result = Client.DownloadString(url + "?" + originalQuery + auth);
                    }
                }

                return result;
            }
        }
        /// <summary>
        /// Checks the OAuth token by fetching user info with it directly; any network or parse
        /// failure marks the token as unusable.
        /// </summary>
        bool LoadAccountInfo()
        {
            string URL = @"https://api.pcloud.com/userinfo?access_token=" + accessToken;
            try
            {
                using (WebClient Client = new WebClient())
                {
                    Client.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                    string s = Client.DownloadString(URL);
                    ParseAccountInfo(s);
                }
            }
            catch
            {
                return (false);
            }
            return true;
        }
        private bool LoginWithOAuth()
        {
            OAuthLoginHandler l = new OAuthLoginHandler();
            l.loginTokens = new Dictionary<string, string>();
            byte[] stateBytes = new byte[4];
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(stateBytes);
            }
            // Masking with int.MaxValue clears the top bit, so state is a random non-negative
            // number; for example 4294967295 becomes 2147483647.
            string state = (BitConverter.ToUInt32(stateBytes, 0) & int.MaxValue).ToString();

            // The dialog passes redirect URLs to HandleRedirect. With response_type=token the
            // token comes back in the URL fragment.
            UserInterface.Dialogs2.ShowBrowserDialog(@"https://my.pcloud.com/oauth2/authorize?client_id=" + clientId + @"&state=" + state + @"&response_type=token&redirect_uri=" + System.Web.HttpUtility.UrlEncode(redirectUri),
                this.Name,
                500,
                700,
                new Func<string, bool>(l.HandleRedirect),
                false, Resources.LogoBitmap());
            // Only an access_token entry counts as a successful login.
            if ((l.loginTokens != null) && l.loginTokens.ContainsKey(@"access_token"))
            {
                this.accessToken = l.loginTokens[@"access_token"];
                // Saved in the session so later Connect calls can skip the browser login.
                GetSession().SetProperty(@"PCLoud.OauthToken", JsonEncoder.EncodeString(this.accessToken), false);
                return true;
            }
            return false;
        }
        private sealed class OAuthLoginHandler
        {
            public Dictionary<string, string> loginTokens;
            /// <summary>
            /// Parses a fragment of key=value pairs separated by "&amp;";
            /// #access_token=abc&amp;userid=1 yields two entries. It returns true once tokens are
            /// captured and false otherwise. A duplicate key or a pair without "=" throws inside
            /// the try, which also yields false, with earlier pairs kept.
            /// </summary>
            internal bool HandleRedirect(string str)
            {
                try
                {
                    Uri url = new Uri(str);
                    if (url.Fragment.Contains(@"access_token"))
                    {
                        string[] keyValPairs = Regex.Split(url.Fragment.Remove(0, 1), @"&");
                        for (int i = 0; i < keyValPairs.Count<string>(); i++)
                        {
                            String[] splits = Regex.Split(keyValPairs[i], @"=");
                            loginTokens.Add(splits[0], splits[1]);
                        }
                        return true;
                    }
                    else
                    {
                        if (url.Fragment.Contains(@"#error="))
                        {
                            return false;
                        }
                        else return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        // Login via username/password
        private bool LoginWithPassword(string username, string password)
        {
            // Asks for an auth token that lasts 31536000 seconds (365 days) and lapses after
            // 2678400 seconds (31 days) without activity. The local expiry times below use the
            // same values.
            string URL = @"https://api.pcloud.com/userinfo?getauth=1&authexpire=31536000&expire_inactive=2678400&username=" + System.Web.HttpUtility.UrlEncode(username) + "&password=" + System.Web.HttpUtility.UrlEncode(password);
            try
            {
                using (WebClient Client = new WebClient())
                {
                    Client.Headers[HttpRequestHeader.UserAgent] = UserAgent;
                    string s = Client.DownloadString(URL);
                    Dictionary<string, object> r = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(s);
                    // A response without an auth entry throws, so the method returns false before
                    // anything is saved to the session.
                    this.authToken = r["auth"] as string;
                    this.authExpires = DateTime.Now + new TimeSpan(31536000 * TimeSpan.TicksPerSecond);
                    this.inactiveExpires = DateTime.Now + new TimeSpan(2678400 * TimeSpan.TicksPerSecond);
                    // Login and password are stored so that Connect can log in again after the
                    // token expires.
                    GetSession().SetProperty(@"PCLoud.Login", JsonEncoder.EncodeString(username), false);
                    GetSession().SetProperty(@"PCLoud.Password", JsonEncoder.EncodeString(password), false);
                    GetSession().SetProperty(@"PCLoud.Token", JsonEncoder.EncodeString(authToken), false);
                    GetSession().SetProperty(@"PCLoud.ExpireTime", this.authExpires, false);
                    GetSession().SetProperty(@"PCLoud.ExpireTimeInactive", this.inactiveExpires, false);

                    // The userinfo response with getauth also carries quota and email, so no
                    // separate account request is needed.
                    ParseAccountInfo(s);
                }
            }
            catch
            {
                return (false);
            }
            return true;
        }

        public override bool Connect(AccountInfo i)
        {
            SetSession(i);
            // Auth token and expiry state are reloaded from the given account on every call,
            // replacing values from an earlier session.
            this.authToken = JsonEncoder.DecodeString(i.GetStringProperty(@"PCLoud.Token", ""));
            this.authExpires = (DateTime)i.GetOrAddProperty(@"PCLoud.ExpireTime", DateTime.MinValue);
            this.inactiveExpires = (DateTime)i.GetOrAddProperty(@"PCLoud.ExpireTimeInactive", DateTime.MinValue);
            // Check whether the existing token is still active
            if (((this.authToken != null) && (this.authToken.Length>0) && (this.authExpires > DateTime.Now)) && (this.inactiveExpires > DateTime.Now))
            {
                return true;
            }
            String username = JsonEncoder.DecodeString(i.GetStringProperty(@"PCLoud.Login", ""));
            String password = JsonEncoder.DecodeString(i.GetStringProperty(@"PCLoud.Password", ""));
            bool loginOK=false;
            if ((username.Length>0) && (password.Length>0))
            {
                loginOK = LoginWithPassword(username, password);
            }
            if (!loginOK)    // If use username/password fails -> try to reauth
            {
                this.accessToken =  JsonEncoder.DecodeString(i.GetStringProperty(@"PCLoud.OauthToken", ""));
                if (!String.IsNullOrEmpty(this.accessToken))
                {
                    loginOK = LoadAccountInfo();
                }
            }
            // Last resort: the interactive browser login, followed by an account-info check with
            // the new token.
            if (!loginOK)
            {
                if (LoginWithOAuth())
                {
                    loginOK = LoadAccountInfo();
                }
            }
            return loginOK;
        }

        public override bool Initialize()
        {
            try
            {
                // The cache is cleared first, so a failed root load leaves it empty.
                Children = new List<Folder>() { };
                IsOnline();

                // The root listing is requested by IsLoaded and added only if it loads; any
                // exception leaves Children null.
                PCloudFolder rootFolder = new PCloudFolder(@"0", null, this); // Root directory
                if (rootFolder.IsLoaded() == false)
                {
                    return (false);
                }
                Children.Add(rootFolder);
               
                return true;
            }
            catch
            {
                this.Children = null;
                return false;
            }
        }

        // Parse basic account information to ways gently offered by cloud itself
        void ParseAccountInfo(string result)
        {
            // Stores the space left as quota minus usedquota; quota 10737418240 with usedquota
            // 2147483648 gives 8589934592. Missing keys throw, and every caller catches that and
            // reports false.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> metadata = serializer.Deserialize<Dictionary<string, object>>(result);
            this.SetTotalSpace(
                long.Parse(metadata["quota"].ToString()));
            long used = long.Parse(metadata["usedquota"].ToString());
            this.Available =
                this.GetTotalSpace() - used;
            this.userEmail = (string)metadata["email"];
        }

        // Retrieve account information
        public override bool IsOnline()
        {
            string result = "";
            try
            {
                // Serves as both connectivity check and quota refresh; a failure anywhere,
                // including the reconnect inside CallApi, yields false.
                result = CallApi(@"userinfo", "");
                ParseAccountInfo(result);
            }
            catch
            {
                return (false);
            }
            return (true);
        }

        // Try to locate a folder in the folder-cache
        internal Folder FindFolderById(string id)
        {
            // Searches only the top-level entries of Children.
            foreach (Folder d in Children)
            {
                if (d.Id == id) return (d);
            }
            return (null);
        }

        

        /// <summary>
        /// Can we do that operation with the target?
        /// </summary>
        /// <param name="target"></param>
        public override bool ValidateToken(ProviderCapability target)
        {
            // Unlisted capabilities fall through to false, so only copy, rename and createFolder
            // are reported as supported.
            switch (target)
            {
                case ProviderCapability.move:
                    return (false);
                case ProviderCapability.copy:
                    return (true);
                case ProviderCapability.rename:
                    return (true);
                case ProviderCapability.getpublictags:    // Add a public link identifying the folder to the provider
                    return (false);
                case ProviderCapability.createFolder:
                    return (true);
                case ProviderCapability.instantCopy:
                    return (false);
            }
            return false;
        }

        // List which file identificator we need to know about
        public override List<HashAlgorithm> GetSharedItems()
        {
            // Files are matched by name and size alone; no content hash is requested.
            return (new List<HashAlgorithm>() { HashAlgorithm.filename, HashAlgorithm.size });
        }

        static PCloudProvider()
        {
            // Runs once before the type is first used; sets the user agent for every request and
            // the OAuth client settings placed in the authorize request.
            UserAgent = JsonEncoder.GetUserAgent();
            clientId = "YOUR_PCLOUD_CLIENT_ID";
            redirectUri = "https://redirect.example/links/thanks/";
        }

    }
}
