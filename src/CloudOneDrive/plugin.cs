/*
 * Connects a cloud-drive host to OneDrive over its REST API. Connect first loads tokens stored on
 * the session's account, then refreshes them or runs a browser sign-in, and afterwards API calls
 * go out as bearer-authorized JSON requests. Properties under "OneDriveV2.*" switch the base to
 * Microsoft Graph and clear the "oneDrive." path prefix; otherwise the older OneDrive endpoint and
 * prefix are used. Every API call passes through SendRequest, which gets a token from
 * GetAccessToken and retries throttled, failed or timed-out requests with growing waits.
 * Initialize reads quota and owner through IsOnline and builds the root folder plus one folder per
 * shared drive; the remaining overrides search, list share and version tools, and read, change,
 * add or remove folder permissions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Accounts;
using App.Labels;
using App.Metadata;
using Capabilities;
using CloudProviders;
using CloudSearch;
using Collaborators;
using Collaborators2;
using Core;
using Errors;
using Folders;
using Hashing;
using Http;
using Logging;
using OneDrive;
using OneDriveItems2;
using Permissions;
using SuccessResults;
using Results2;
using VersionHistory;

namespace OneDrive.Plugin
{
    /// <summary>
    /// Each instance holds one session's token state in fields shared by GetAccessToken, Connect,
    /// the refresh methods and LoginWithBrowser. The lock in GetAccessToken keeps concurrent
    /// callers from checking or renewing the token at the same time.
    /// </summary>
    [Note("OneDrive")]
    [Tag("OneDrive plugin")]
    public class OneDriveProvider : CloudDrive2
    {
        /// <summary>
        /// Current bearer token, set by Connect, a refresh or the browser login; GetAccessToken
        /// reuses it only while tokenExpiry is still ahead.
        /// </summary>
        string _accesToken;
        /// <summary>
        /// Owner display name filled by IsOnline, falling back to "OneDrive"; used as the session
        /// name and the root folder title.
        /// </summary>
        string _rootName;
        /// <summary>
        /// True once Graph-issued tokens are in use; selects RefreshTokenV2 and an empty drive
        /// prefix.
        /// </summary>
        bool _useV2 = false;
        /// <summary>
        /// Local time computed as now plus the token's expires_in seconds, so expires_in 3600
        /// obtained at 10:00 gives 11:00.
        /// </summary>
        internal DateTime tokenExpiry;
        /// <summary>
        /// Base for every SendRequest; its path part is put in front of each action path.
        /// </summary>
        internal string apiBaseUrl;
        internal string reservedText;
        /// <summary>
        /// Owner id taken from IsOnline.
        /// </summary>
        string _userId;

        /// <summary>
        /// Returns a usable token. When the session is flagged hidden, it clears the flag and
        /// reloads the token and expiry from the "OneDrive.*" properties. A token that has not yet
        /// expired is returned as is; otherwise Connect reloads, refreshes or logs in again.
        /// Connect's result is not checked, so the field is returned as Connect left it.
        /// </summary>
        internal string GetAccessToken()
        {
            lock (this)
            {
                if (GetSession() != null && GetSession().GetHidden())
                {
                    GetSession().SetHidden(false);
                    _accesToken = JsonEncoder.DecodeString(GetSession().GetStringProperty("OneDrive.AccessToken", ""));
                    tokenExpiry = (DateTime)GetSession().GetOrAddProperty("OneDrive.ExpireTime", DateTime.MinValue);
                }

                // Strict comparison, so an expiry equal to the current time already forces a
                // reconnect.
                if (_accesToken.Length > 0 && tokenExpiry > DateTime.Now)
                {
                    return _accesToken;
                }

                Connect(GetSession());
                return _accesToken;
            }
        }

        internal string GetUserId()
        {
            return _userId;
        }

        void SetUserId(string userId)
        {
            _userId = userId;
        }

        /// <summary>
        /// Returns the same list instance unchanged.
        /// </summary>
        internal static ArrayList ToArrayList(ArrayList list)
        {
            return list;
        }

        /// <summary>
        /// Scopes are kept with %20 already in place because they are concatenated straight into
        /// the authorize URL.
        /// </summary>
        internal static string LoginScope;

        internal static string LiveLoginScope;
        internal static string LiveClientId;
        internal static string LiveRedirectUri;
        internal static string ClientId;
        internal static string RedirectUri;

        /// <summary>
        /// Runs once per type and sets the OAuth client settings for both the older endpoint and
        /// the v2 endpoint.
        /// </summary>
        static OneDriveProvider()
        {
            LoginScope = "files.readwrite.all%20offline_access%20user.read";

            LiveLoginScope = "wl.skydrive_update%20wl.contacts_skydrive%20wl.offline_access%20wl.signin";

            LiveClientId = "YOUR_CLIENT_ID";
            LiveRedirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";

            ClientId = "YOUR_CLIENT_ID";
            RedirectUri = "https://login.microsoftonline.com/common/oauth2/nativeclient";
        }

        /// <summary>
        /// Sets the provider name and the small, large and preview images from the assembly
        /// resources.
        /// </summary>
        public OneDriveProvider()
        {
            Name = "OneDrive";
            SetThumbnail(CloudOneDrive.Properties.Resources.OneDriveSmall);
            SetThumbnailLarge(CloudOneDrive.Properties.Resources.OneDriveLarge);
            SetPreviewImage(CloudOneDrive.Properties.Resources.OneDrivePreview);
        }

        /// <summary>
        /// GET wrapper whose second argument becomes the URI query string.
        /// </summary>
        internal string GetString(string action, string queryStr)
        {
            return SendRequest(action, queryStr, "GET");
        }

        /// <summary>
        /// Held while a throttled request sleeps, so other threads reaching the throttling branch
        /// queue behind it.
        /// </summary>
        object _requestLock = new object();
        /// <summary>
        /// Builds the URI from the scheme and host of apiBaseUrl, then its path plus action. With a
        /// Graph base ending "/v1.0/me" and action "/drive", the path is "/v1.0/me/drive". For GET,
        /// requestStr is the query; any other verb sends it as a UTF-8 JSON body. Returns the
        /// response body.
        /// </summary>
        internal string SendRequest(string action, string requestStr, string method = "GET")
        {
            lock (_requestLock)
            {
            }

            // Counts attempts. Retries occur while it is 1 to 15, so the sixteenth failure
            // rethrows the raw WebException without ToGraphException.
            bool success = false;
            int timeoutCount = 1;

            while (!success)
            {
                try
                {
                    // A new client and a fresh GetAccessToken call on each attempt, so a token
                    // renewed between retries is picked up.
                    using (WebClient wbClient = new WebClient())
                    {
                        wbClient.Encoding = Encoding.UTF8;
                        wbClient.Headers.Add("Authorization", "Bearer " + GetAccessToken());

                        Uri apiUri = new Uri(apiBaseUrl);

                        UriBuilder uriBuilder = new UriBuilder(apiUri.Scheme + "://" + apiUri.Host);

                        uriBuilder.Path = apiUri.AbsolutePath + action;

                        // Exact, case-sensitive comparison; any other string, such as "PATCH" or
                        // "DELETE", takes the upload branch.
                        if (method == "GET")
                        {
                            if (!string.IsNullOrEmpty(requestStr))
                            {
                                uriBuilder.Query = requestStr;
                            }
                            return wbClient.DownloadString(uriBuilder.Uri);
                        }
                        else
                        {
                            wbClient.Encoding = Encoding.UTF8;
                            wbClient.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");

                            return wbClient.UploadString(uriBuilder.Uri, method, requestStr);
                        }
                    }
                }
                catch (WebException ex)
                {
                    if (timeoutCount > 15)
                    {
                        throw;
                    }

                    // Throttling is detected from the message text. The default wait is 300 ms
                    // times the attempt count. A Retry-After value in seconds replaces it,
                    // multiplied to milliseconds. The third attempt without the header waits 900
                    // ms; a header of 5 waits 5000 ms.
                    if (ex.Message.Contains("429"))
                    {
                        // Sleeping inside the lock stalls other throttled threads for the same
                        // period.
                        lock (_requestLock)
                        {
                            int waitTime = 300 * timeoutCount;

                            if (ex.Response.Headers["Retry-After"] != null)
                            {
                                waitTime = int.Parse(ex.Response.Headers["Retry-After"]);
                                waitTime = waitTime * 1000;
                            }

                            Thread.Sleep(waitTime);
                            timeoutCount++;
                            continue;
                        }
                    }

                    // Server errors retry with the same linear wait but without taking the lock.
                    if (ex.Message.Contains("500"))
                    {
                        Thread.Sleep(300 * timeoutCount);
                        timeoutCount++;
                        continue;
                    }

                    // Client-side timeouts and gateway timeouts are treated like server errors.
                    if (ex.Status == WebExceptionStatus.Timeout || ex.Message.Contains("504"))
                    {
                        Thread.Sleep(300 * timeoutCount);
                        timeoutCount++;
                        continue;
                    }

                    // Errors not matched above, such as 401 or 404, are not retried. They are
                    // thrown once, with the service's error text added.
                    throw ToGraphException(ex);
                }
            }
            return "";
        }

        /// <summary>
        /// Reads the error body, which is expected to hold {"error":{"message":...,"code":...}}. It
        /// wraps ex in a new Exception whose message is ex.Message, then the message, then the
        /// code, joined by ". ". For "X", "Y" and "Z" that gives "X. Y. Z". An empty body or any
        /// parse failure returns ex itself.
        /// </summary>
        internal static Exception ToGraphException(WebException ex)
        {
            string errorResp = JsonEncoder.ReadErrorBody(ex);

            if (!string.IsNullOrEmpty(errorResp))
            {
                string messText = "";
                try
                {
                    Dictionary<string, object> errorDic = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(errorResp);

                    errorDic = errorDic["error"] as Dictionary<string, object>;

                    if (errorDic.ContainsKey("message"))
                    {
                        messText = errorDic["message"] as string;
                    }

                    if (errorDic.ContainsKey("code"))
                    {
                        messText = messText + ". " + errorDic["code"]?.ToString();
                    }
                }
                catch
                {
                    return ex;
                }
                return new Exception(ex.Message + ". " + messText, ex);
            }
            return ex;
        }

        /// <summary>
        /// Defaults to POST, but callers also pass PATCH and DELETE through it.
        /// </summary>
        internal string PostRequest(string sAction, string sQuery, string sMEthod = "POST")
        {
            return SendRequest(sAction, sQuery, sMEthod);
        }

        /// <summary>
        /// JavaScriptSerializer returns nested objects as Dictionary&lt;string, object&gt; and
        /// arrays as ArrayList. The raised MaxJsonLength keeps large listings from failing the size
        /// check.
        /// </summary>
        internal Dictionary<string, object> GetDictionary(string sAction, string sQuery)
        {
            string json;
            json = GetString(sAction, sQuery);
            return new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(json);
        }

        internal Dictionary<string, object> PostDictionary(String sAction, String sQuery, String sMEthod = "POST")
        {
            string json;
            json = PostRequest(sAction, sQuery, sMEthod);
            return new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(json);
        }


        /// <summary>
        /// Does nothing; the token properties remain on the account.
        /// </summary>
        public override void Disconnect(AccountInfo account)
        {
        }

        /// <summary>
        /// Starts from a new AccountInfo and connects. On success, IsOnline fills _rootName, which
        /// becomes the account name; IsOnline's own result is ignored. Returns null when connecting
        /// fails.
        /// </summary>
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
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Connect sets _useV2 before calling this, so the refresh goes to the endpoint that issued
        /// the stored tokens.
        /// </summary>
        bool RefreshToken(string refreshToken)
        {
            if (_useV2)
            {
                return RefreshTokenV2(refreshToken);
            }
            else
            {
                return RefreshTokenV1(refreshToken);
            }
        }

        /// <summary>
        /// Posts a refresh_token grant to the older Live token endpoint. The new access token,
        /// expiry and returned refresh token are stored under "OneDrive.*". Any failure returns
        /// false, and Connect then falls through to browser login.
        /// </summary>
        bool RefreshTokenV1(string refreshToken)
        {
            try
            {

                using (WebClient wbClient = new WebClient())
                {

                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Debug, this.Name + ", Login with refresh token...");

                    wbClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wbClient.Encoding = Encoding.UTF8;

                    string result = wbClient.UploadString("https://login.live.com/oauth20_token.srf", "client_id=" + LiveClientId + "&redirect_uri=" + LiveRedirectUri + "&grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken));

                    Dictionary<string, object> Dictionary = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(result);
                    _accesToken = Dictionary["access_token"].ToString();

                    string new_refreshToken = Dictionary["refresh_token"].ToString();

                    int expiration = int.Parse(Dictionary["expires_in"].ToString());
                    tokenExpiry = DateTime.Now + new TimeSpan(0, 0, expiration);

                    // GetAccessToken re-enters its lock on the same thread, which Monitor allows.
                    // It returns the token just set because the new expiry lies ahead.
                    GetSession().SetProperty("OneDrive.AccessToken", JsonEncoder.EncodeString(GetAccessToken()), false);
                    GetSession().SetProperty("OneDrive.ExpireTime", tokenExpiry, false);
                    GetSession().SetProperty("OneDrive.RefreshToken", JsonEncoder.EncodeString(new_refreshToken), true);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same flow against the v2 token endpoint, storing under "OneDriveV2.*". Failures are
        /// logged before returning false, and web errors carry the service's error text through
        /// ToGraphException.
        /// </summary>
        bool RefreshTokenV2(string refreshToken)
        {
            try
            {

                using (WebClient wbClient = new WebClient())
                {

                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Debug, this.Name + ", Login with refresh token...");

                    wbClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wbClient.Encoding = Encoding.UTF8;

                    string result = wbClient.UploadString("https://login.microsoftonline.com/common/oauth2/v2.0/token", "client_id=" + ClientId + "&redirect_uri=" + RedirectUri + "&grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken));

                    Dictionary<string, object> Dictionary = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(result);
                    _accesToken = Dictionary["access_token"].ToString();

                    string new_refreshToken = Dictionary["refresh_token"].ToString();

                    int expiration = int.Parse(Dictionary["expires_in"].ToString());
                    tokenExpiry = DateTime.Now + new TimeSpan(0, 0, expiration);

                    GetSession().SetProperty("OneDriveV2.AccessToken", JsonEncoder.EncodeString(GetAccessToken()), false);
                    GetSession().SetProperty("OneDriveV2.ExpireTime", tokenExpiry, false);
                    GetSession().SetProperty("OneDriveV2.RefreshToken", JsonEncoder.EncodeString(new_refreshToken), true);
                }

                return true;
            }
            catch (WebException webEx)
            {
                Exception graphEx = ToGraphException(webEx);
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error refreshing OneDrive token: " + graphEx.Message);
                return false;
            }
            catch (Exception ex)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error refreshing OneDrive token: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Resets the base to the older endpoint, then prefers the V2 properties. Only an empty V2
        /// access token selects the V1 set, and in that case the V2 refresh token read above is
        /// replaced by the V1 one. The order is: an unexpired token returns true, then a refresh is
        /// tried, then the browser login.
        /// </summary>
        public override bool Connect(AccountInfo container)
        {
            apiBaseUrl = "https://api.onedrive.com/v1.0";
            SetSession(container);
            _accesToken = JsonEncoder.DecodeString(container.GetStringProperty("OneDriveV2.AccessToken", ""));
            tokenExpiry = (DateTime)container.GetOrAddProperty("OneDriveV2.ExpireTime", DateTime.MinValue);
            String _refreshToken = JsonEncoder.DecodeString(container.GetStringProperty("OneDriveV2.RefreshToken", ""));

            if (_accesToken.Length == 0)
            {
                _accesToken = JsonEncoder.DecodeString(container.GetStringProperty("OneDrive.AccessToken", ""));
                tokenExpiry = (DateTime)container.GetOrAddProperty("OneDrive.ExpireTime", DateTime.MinValue);
                _refreshToken = JsonEncoder.DecodeString(container.GetStringProperty("OneDrive.RefreshToken", ""));
                _useV2 = false;
            }
            else
            {
                _useV2 = true;
                apiBaseUrl = "https://graph.microsoft.com/v1.0/me";
            }

            if (_accesToken.Length > 0 && tokenExpiry > DateTime.Now)
            {
                return true;
            }

            // Short-circuits, so no refresh request is made when no refresh token is stored.
            if (_refreshToken.Length > 0 && RefreshToken(_refreshToken))
            {
                return true;
            }

            return LoginWithBrowser();

        }

        /// <summary>
        /// Opens a 661×670 browser dialog on the v2 authorize page with prompt=login, and the
        /// callback receives the URLs it reaches. Tokens come back through the captured loginTokens
        /// dictionary, which is read after the dialog call returns. The callback's boolean goes to
        /// the dialog.
        /// </summary>
        bool LoginWithBrowser()
        {
            Dictionary<String, String> loginTokens = new Dictionary<string, string>();

            UserInterface.Dialogs2.ShowBrowserDialog("https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id=" + OneDriveProvider.ClientId + "&scope=" + OneDriveProvider.LoginScope + "&response_type=code&prompt=login&redirect_uri=" + OneDriveProvider.RedirectUri, Name, 661, 670, (url) =>
    {

        try
        {
            Uri uri = new Uri(url);
            // A URL carrying an authorization code is exchanged for tokens with an
            // authorization_code grant at the v2 token endpoint.
            if (uri.ToString().Contains("code="))
            {
                string code = HttpUtility.ParseQueryString(uri.Query)["code"];
                using (WebClient wbClient = new WebClient())
                {


                    wbClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wbClient.Encoding = Encoding.UTF8;

                    string result = wbClient.UploadString("https://login.microsoftonline.com/common/oauth2/v2.0/token", "client_id=" + OneDriveProvider.ClientId + "&code=" + code + "&redirect_uri=" + OneDriveProvider.RedirectUri + "&grant_type=authorization_code");

                    Dictionary<string, object> Dictionary = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(result);

                    // If the callback ran again after a successful exchange, Add would throw on
                    // the existing key, and the final catch would return false.
                    loginTokens.Add("access_token", Dictionary["access_token"].ToString());
                    loginTokens.Add("expires_in", Dictionary["expires_in"].ToString());
                    loginTokens.Add("refresh_token", Dictionary["refresh_token"].ToString());

                }

                return true;

            }
            else if (uri.ToString().Contains("error_description="))
            {
                // Error redirects from the sign-in page are shown to the user when a description
                // is present.
                string error_description = HttpUtility.ParseQueryString(uri.Query)["error_description"];

                if (!string.IsNullOrEmpty(error_description))
                {
                    UserInterface.Dialogs2.ShowMessage("Error adding account: " + error_description, JsonEncoder.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }

                return false;
            }

            return false;
        }
        catch (WebException webEx)
        {
            // Logs and prints the token endpoint's error body when there is one.
            if (webEx.Response != null)
            {
                using (Stream stream = webEx.Response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    String out2 = reader.ReadToEnd();
                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error adding account: " + out2);
                    Console.WriteLine(out2);
                }
            }

            return false;
        }
        catch
        {
            return false;
        }


    }, false, CloudOneDrive.Properties.Resources.OneDriveLogin);

            // The dictionary is never null here. Success requires that both the access and refresh
            // tokens were captured.
            if (loginTokens != null && loginTokens.ContainsKey("access_token") && loginTokens.ContainsKey("refresh_token"))
            {
                _accesToken = loginTokens["access_token"];
                String refresh_token = loginTokens["refresh_token"];

                // Strips an "expires_in=" prefix if one is present; for a plain value such as
                // "3600" the call changes nothing.
                int expiration = int.Parse(loginTokens["expires_in"].Replace("expires_in=", ""));

                tokenExpiry = DateTime.Now + new TimeSpan(0, 0, expiration);

                // A browser login always stores the V2 key set.
                GetSession().SetProperty("OneDriveV2.AccessToken", JsonEncoder.EncodeString(_accesToken), false);
                GetSession().SetProperty("OneDriveV2.ExpireTime", tokenExpiry, false);
                GetSession().SetProperty("OneDriveV2.RefreshToken", JsonEncoder.EncodeString(refresh_token), false);

                // Tokens from this login come from the v2 endpoint, so calls move to Graph.
                apiBaseUrl = "https://graph.microsoft.com/v1.0/me";
                _useV2 = true;

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Maps the drive id of each shared-with-me item to its owner's display name, keeping the
        /// first entry per drive. Items missing any nested field are skipped by the inner catch.
        /// Returns null when the response is empty or lacks "value", and an empty map if the
        /// request itself fails.
        /// </summary>
        Dictionary<string, string> GetSharedWithMeDrives()
        {
            Dictionary<string, string> drives = new Dictionary<string, string>();

            try
            {
                Dictionary<string, object> Dictionary;


                // Sahred with me

                Dictionary = GetDictionary("/drive/" + GetDrivePrefix() + "sharedWithMe", "");

                if (Dictionary.Count > 0 && Dictionary.ContainsKey("value"))
                {
                    foreach (Dictionary<string, object> itemDic in (ArrayList)Dictionary["value"])
                    {
                        try
                        {


                            Dictionary<string, object> remoteItem = (Dictionary<string, object>)itemDic["remoteItem"];

                            Dictionary<string, object> parentReferenceD = (Dictionary<string, object>)remoteItem["parentReference"];
                            string driveId = (string)parentReferenceD["driveId"];

                            Dictionary<string, object> sharedD = (Dictionary<string, object>)remoteItem["shared"];
                            Dictionary<string, object> ownerD = (Dictionary<string, object>)sharedD["owner"];
                            Dictionary<string, object> userD = (Dictionary<string, object>)ownerD["user"];
                            string displayName = (string)userD["displayName"];

                            string id = (string)itemDic["id"];

                            if (displayName.Length > 0 && driveId.Length > 0 && !drives.ContainsKey(driveId))
                            {
                                drives.Add(driveId, displayName);
                            }
                        }
                        catch (Exception aex)
                        {

                        }
                    }

                }
                else
                {
                    return null;
                }

                return drives;


            }
            catch (Exception ex)
            {
            }

            return drives;

        }

        /// <summary>
        /// Rebuilds Children. It first adds the root folder with id "root", then one folder per
        /// shared drive with id "/drives/" plus the drive id. Shared folders are added whatever
        /// their IsLoaded result.
        /// </summary>
        public override bool Initialize()
        {
            try
            {
                Children = new List<Folder>();

                // Called first so _rootName is current before the root folder is titled.
                IsOnline();


                OneDriveFolder item = new OneDriveFolder("root", _rootName, this);

                // A root that fails to load makes the whole initialization fail.
                if (!item.IsLoaded())
                {
                    return false;
                }

                Children.Add(item);


                Dictionary<string, string> sharedWithMeDic = GetSharedWithMeDrives();

                if (sharedWithMeDic != null)
                {

                    foreach (KeyValuePair<string, string> keyValue in sharedWithMeDic)
                    {
                        OneDriveFolder shsitem = new OneDriveFolder("/drives/" + keyValue.Key, keyValue.Value, this);

                        shsitem.IsLoaded();
                        Children.Add(shsitem);
                    }
                }

                return true;


            }
            catch (Exception ex)
            {
                // An exception after the root was added still counts as success.
                if (Children != null && Children.Count > 0)
                {
                    return true;
                }


                return false;

            }
        }

        /// <summary>
        /// Reads the drive resource for total and remaining quota and the owner's name and id. Any
        /// failure, such as a missing "quota" key, returns false.
        /// </summary>
        public override bool IsOnline()
        {
            Dictionary<string, object> Dictionary;
            try
            {
                Dictionary = GetDictionary("/drive", "");
                Dictionary<string, object> quotaD = (Dictionary<string, object>)Dictionary["quota"];

                SetTotalSpace(long.Parse(quotaD["total"].ToString()));
                Available = long.Parse(quotaD["remaining"].ToString());

                if (Dictionary.ContainsKey("owner"))
                {
                    Dictionary<string, object> OwnerDic = (Dictionary<string, object>)Dictionary["owner"];

                    if (OwnerDic.ContainsKey("user"))
                    {
                        OwnerDic = (Dictionary<string, object>)OwnerDic["user"];

                        if (OwnerDic.ContainsKey("displayName"))
                        {
                            _rootName = (string)OwnerDic["displayName"];
                        }

                        if (OwnerDic.ContainsKey("id"))
                        {
                            SetUserId((string)OwnerDic["id"]);
                        }

                    }

                }

                // Without an owner name, it reads the base resource itself (action ""), taking its
                // displayName and id.
                if (string.IsNullOrEmpty(_rootName))
                {
                    _rootName = "OneDrive";
                    Dictionary = GetDictionary("", "");
                    _rootName = (string)Dictionary["displayName"];
                    SetUserId((string)Dictionary["id"]);
                }


                // Restores the default when the second lookup also gives no name.
                if (string.IsNullOrEmpty(_rootName))
                {
                    _rootName = "OneDrive";
                }
            }
            catch (Exception ex)
            {

                return false;
            }
            return true;
        }

        /// <summary>
        /// Searches only the top-level Children by exact Id, returning null when none matches.
        /// </summary>
        internal Folder FindItemById(String id)
        {
            foreach (Folder container in Children)
            {
                if (container.Id == id)
                {
                    return container;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true only for the five capabilities listed; all others are false.
        /// </summary>
        public override bool ValidateToken(ProviderCapability data)
        {
            switch (data)
            {
                case ProviderCapability.Drop:
                case ProviderCapability.DownloadLink:
                case ProviderCapability.Move:
                case ProviderCapability.NewFolder:
                case ProviderCapability.Rename:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns a new list whose only entry is HashAlgorithm.Name.
        /// </summary>
        public override List<HashAlgorithm> GetSharedItems()
        {
            List<HashAlgorithm> sortings = new List<HashAlgorithm>() { HashAlgorithm.Name };
            return sortings;
        }

        /// <summary>
        /// The older API needs the "oneDrive." segment, so the same action becomes
        /// "/drive/oneDrive.sharedWithMe" there but "/drive/sharedWithMe" on Graph.
        /// </summary>
        public string GetDrivePrefix()
        {
            if (_useV2)
            {
                return "";
            }

            return "oneDrive.";
        }

        public override void Search(ResultsNotifier search)
        {
            // Single quotes are doubled for the quoted search literal before escaping, so "it's"
            // becomes "it''s".
            string srch_Act = "/drive/root/" + GetDrivePrefix() + "search(q='" + Uri.EscapeDataString(search.Text.Replace("'", "''")) + "')";

            List<StorageNode> results = new List<StorageNode>();

            try
            {


                Dictionary<string, object> Dictionary;


                Dictionary = GetDictionary(srch_Act, "");


                // Entries with a "folder" facet become folders and the rest become files; only
                // items in this one response are used.
                foreach (Dictionary<string, object> itemDic in (ArrayList)Dictionary["value"])
                {

                    if (itemDic.ContainsKey("folder"))
                    {
                        OneDriveFolder item = new OneDriveFolder(itemDic, this);

                        results.Add(item);
                    }
                    else
                    {
                        OneDriveItem fileItem = new OneDriveItem(itemDic, this);

                        results.Add(fileItem);
                    }

                }

            }
            catch
            {

            }

            // Runs even after a failure, so callers always receive a list, possibly empty or
            // partial, marked with true.
            search.RaiseResultsReady(results, true);
        }


        /// <summary>
        /// Returns two providers: the collaborators provider, whose icon text is the localized
        /// "SHARE" plus "...", and the version history provider.
        /// </summary>
        public override List<CloudProvider> GetRevisions()
        {
            List<CloudProvider> plugins = new List<CloudProvider>();

            CollaboratorsProvider collaboratorsProvider = new CollaboratorsProvider();
            collaboratorsProvider.SetIcon(Configuration2.Localizer.GetInstance()["SHARE"] + "...");
            plugins.Add(collaboratorsProvider);
            plugins.Add(new VersionHistoryProvider());

            return plugins;

        }

        /// <summary>
        /// Lists the folder's permissions. Entries whose Id is not null become SharePermission
        /// collaborators in a SuccessResult. A non-folder item makes the cast yield null, and the
        /// resulting exception becomes a FailureResult.
        /// </summary>
        public override Result ShouldInclude(StorageNode item)
        {
            try
            {
                String res = GetString((item as OneDriveFolder).GetItemPath() + "/permissions", "");

                Dictionary<string, object> Dictionary;

                Dictionary = new JavaScriptSerializer() { MaxJsonLength = Int32.MaxValue }.Deserialize<Dictionary<string, object>>(res);

                ArrayList ar = (ArrayList)Dictionary["value"];
                List<Collaborator> permissions = new List<Collaborator>();

                foreach (var b in ar)
                {
                    SharePermission pItem = new SharePermission((Dictionary<string, object>)b);

                    if (pItem.Id != null)
                    {
                        permissions.Add(pItem);
                    }
                }

                SuccessResult laItem = new SuccessResult();

                laItem.SetData(permissions);

                return laItem;
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        /// <summary>
        /// Sends a PATCH that replaces the role list of one permission with the single given role.
        /// </summary>
        public override Result ShouldInclude(StorageNode item, Collaborator PItem, string role)
        {
            try
            {
                String res = PostRequest((item as OneDriveFolder).GetItemPath() + "/permissions/" + PItem.Id, "{\"roles\": [\"" + role + "\"]}", "PATCH");


                return new SuccessResult();
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        /// <summary>
        /// Posts an invite for one email with sendInvitation true and requireSignIn false. The
        /// drive prefix comes from the item's host provider.
        /// </summary>
        public override Result MatchesPattern(StorageNode item, string email, string role)
        {
            try
            {
                string req = "{\"recipients\": [ { \"email\": \"" + email + "\" }], \"message\": \"\", \"requireSignIn\": false, \"sendInvitation\": true, \"roles\": [ \"" + role + "\" ] }";

                String res = PostRequest((item as OneDriveFolder).GetItemPath() + "/" + (item.GetHost() as OneDriveProvider).GetDrivePrefix() + "invite", req, "POST");


                return new SuccessResult();
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }

        }

        /// <summary>
        /// Deletes one permission with an empty body; only success or failure is reported, and the
        /// response text is discarded.
        /// </summary>
        public override Result ShouldInclude(StorageNode item, Collaborator pItem)
        {
            try
            {
                String res = PostRequest((item as OneDriveFolder).GetItemPath() + "/permissions/" + pItem.Id, "", "DELETE");


                return new SuccessResult();
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }
    }
}
