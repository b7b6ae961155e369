/*
 * Connects the application to a OneDrive for Business drive through OAuth tokens and JSON REST
 * calls, and builds drive listing, quota, search and sharing operations on those calls. Connect
 * reads tokens saved in the account's properties and prefers the "OneDriveForBusiness." keys,
 * which switch the provider to the v1 flow with a discovered service endpoint, over the
 * "OneDriveForBusinessV2." keys, which use the fixed Microsoft Graph v1.0 endpoint. It then uses,
 * in order, a still-valid access token, a refresh token or an interactive browser login, and each
 * successful path writes the new token, expiry and refresh token back into the session. API calls
 * go through SendRequest, which builds the URL from serviceEndpointUri, attaches a bearer token
 * from GetValidAccessToken and retries throttling, server errors and timeouts. Initialize,
 * IsOnline, Search and the permission methods depend on the endpoint and token fields that Connect
 * sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Accounts;
using App.Labels;
using App.Metadata;
using Capabilities;
using CloudProviders;
using CloudSearch;
using Collaborators2;
using Core;
using Errors;
using Folders;
using Http;
using Logging;
using SuccessResults;
using Results2;

namespace OneDriveForBusinessClient
{
    [Note("OneDrive For Business")]
    [Tag("OneDrive For Business plugin")]
    public class OneDriveBusinessProvider : CloudDrive2
    {
        /// <summary>
        /// Bearer token attached to every request by SendRequest; filled by Connect, a refresh or
        /// an interactive login.
        /// </summary>
        internal string accessToken;
        internal string userName;
        /// <summary>
        /// Picks the login and refresh flow: true uses the v2.0 token endpoint with scopes and the
        /// fixed Graph endpoint, false uses resource-based v1 tokens with a discovered endpoint.
        /// Connect sets it to false only when a token is stored under the older keys.
        /// </summary>
        internal bool useV2Auth;
        /// <summary>
        /// Local time computed as DateTime.Now plus expires_in when the token arrives; the token
        /// counts as valid only while this moment lies in the future.
        /// </summary>
        internal DateTime tokenExpiry;
        /// <summary>
        /// Base URL whose scheme, host and path prefix each request path is appended to; set to
        /// Graph v1.0 for the v2 flow and to the discovered MyFiles endpoint for the v1 flow.
        /// </summary>
        internal string serviceEndpointUri;
        /// <summary>
        /// Used only by the v1 flow, as the resource parameter when redeeming a refresh token, so
        /// the new token is issued for the discovered service.
        /// </summary>
        internal string serviceResourceId;
        private string userId;

        /// <summary>
        /// Read-only view of the chosen flow for other classes in the assembly.
        /// </summary>
        internal bool UseV2Auth
        {
            get { return this.useV2Auth; }
        }

        /// <summary>
        /// Returns the cached token while it is unexpired; otherwise runs Connect on the current
        /// session again, which may use the refresh token or open the browser login, and returns
        /// whatever token that leaves in accessToken.
        /// </summary>
        internal string GetValidAccessToken()
        {
            // Both the token and its expiry must pass; an empty token or one past tokenExpiry
            // falls through to Connect.
            if (this.accessToken.Length > 0 && this.tokenExpiry > DateTime.Now)
            {
                return this.accessToken;
            }
            Connect(this.GetSession());
            return this.accessToken;
        }

        /// <summary>
        /// Graph id of the drive owner or signed-in user, set by IsOnline.
        /// </summary>
        internal string UserId
        {
            get { return userId; }
            set { this.userId = value; }
        }
        /// <summary>
        /// Spaces in the scope lists are written as %20 because the strings are concatenated
        /// straight into the authorize URL's query; scopeSites adds sites.read.all to scopeBasic.
        /// </summary>
        protected string scopeBasic;
        protected string scopeSites;

        /// <summary>
        /// Static, so every provider instance uses the same client ids and redirect URIs; the V1
        /// values serve the resource-based flow and the V2 values the scope-based flow.
        /// </summary>
        internal static string clientIdV1;
        internal static string redirectUriV1;

        internal static string clientIdV2;
        internal static string redirectUriV2;

        /// <summary>
        /// Upload limit in bytes: 104857600 = 100 × 1024 × 1024.
        /// </summary>
        internal static long maxUploadSize;

        /// <summary>
        /// Guards the throttling backoff: a thread that got HTTP 429 sleeps while holding this
        /// lock, and new requests wait on it before they start.
        /// </summary>
        private object requestLock;

        static OneDriveBusinessProvider()
        {
            clientIdV1 = "YOUR_CLIENT_ID";
            redirectUriV1 = "https://login.microsoftonline.com/common/oauth2/nativeclient";
            clientIdV2 = "YOUR_CLIENT_ID";
            redirectUriV2 = "https://login.microsoftonline.com/common/oauth2/nativeclient";
            // 104857600 bytes is 100 MiB.
            maxUploadSize = 104857600L;
        }

        public OneDriveBusinessProvider()
        {
            this.scopeBasic = "files.readwrite.all%20offline_access%20user.read";
            this.scopeSites = "files.readwrite.all%20offline_access%20user.read%20sites.read.all";
            this.requestLock = new object();
            this.Name = "OneDrive For Business";
            this.SetThumbnail(CloudClientOneDriveForBusiness.Properties.Resources.FaviconSkyDrive16());
            this.SetThumbnailLarge(CloudClientOneDriveForBusiness.Properties.Resources.OneDriveIcon32());
            this.SetPreviewImage(CloudClientOneDriveForBusiness.Properties.Resources.FaviconOneDrive48());
            // The v2 flow is the default until Connect finds tokens stored under the older keys.
            this.useV2Auth = true;
        }

        /// <summary>
        /// Returns the list it is given; used to type the discovery service array in
        /// AuthenticateV1's loop.
        /// </summary>
        internal static ArrayList ToArrayList(ArrayList list)
        {
            return list;
        }

        /// <summary>
        /// GET request where query becomes the URL's query string; returns the raw response body.
        /// </summary>
        internal string GetResponseText(string path, string query)
        {
            return SendRequest(path, query, "GET");
        }

        /// <summary>
        /// Sends one authenticated request and returns the response body. GET puts data in the
        /// query string; any other verb (POST, PATCH, DELETE) sends data as a UTF-8 JSON body. HTTP
        /// 429, 500, 504 and timeouts are retried with a sleep. The counter i starts at 1 and grows
        /// by one per retry, so a failure seen while i is 16 is rethrown: at most 16 attempts, 15
        /// of them retries.
        /// </summary>
        internal string SendRequest(string path, string data, string method = "GET")
        {
            // Entering and leaving the lock straight away makes this call wait while another
            // thread is in a 429 backoff sleep, so requests pause together while the service is
            // throttling.
            lock (requestLock)
            {
            }
            bool done = false;
            int i = 1;
            while (!done)
            {
                try
                {
                    using (WebClient wb = new WebClient())
                    {
                        wb.Encoding = System.Text.Encoding.UTF8;

                        // The token is fetched on every attempt, so a retry that runs after expiry
                        // sends a refreshed token.
                        wb.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + this.GetValidAccessToken());

                        Uri u = new Uri(this.serviceEndpointUri);
                        // Only scheme and host are taken from the endpoint; the endpoint's own
                        // path is put in front of the request path, so an endpoint path /v1.0 and
                        // a request path /me/drive give /v1.0/me/drive on the same host.
                        UriBuilder tu = new UriBuilder(u.Scheme + "://" + u.Host);
                        tu.Path = u.AbsolutePath + path;

                        if (method == "GET")
                        {
                            if (!string.IsNullOrEmpty(data))
                            {
                                tu.Query = data;
                            }
                            return wb.DownloadString(tu.Uri);
                        }
                        else
                        {
                            wb.Encoding = System.Text.Encoding.UTF8;
                            // Non-GET bodies are always labelled JSON, including the empty body
                            // that DELETE sends.
                            wb.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
                            return wb.UploadString(tu.Uri, method, data);
                        }
                    }
                }
                catch (WebException ex)
                {
                    if (i > 15)
                    {
                        // After 15 retries the WebException is rethrown as it is, without the
                        // Graph error details that ToGraphException adds.
                        throw;
                    }
                    // The status is recognised by searching the exception message for the code's
                    // digits, not by reading the response status.
                    if (ex.Message.Contains("429"))
                    {
                        lock (requestLock)
                        {
                            // Linear backoff of 300 ms per attempt, e.g. 900 ms on the third
                            // attempt; a Retry-After header overrides it, read as seconds, so "5"
                            // gives 5000 ms.
                            int wait = 300 * i;
                            if (ex.Response.Headers["Retry-After"] != null)
                            {
                                wait = int.Parse(ex.Response.Headers["Retry-After"]);
                                wait *= 1000;
                            }
                            // Sleeping inside the lock also holds back new requests from other
                            // threads, which block at the lock at the start of SendRequest.
                            System.Threading.Thread.Sleep(wait);
                            i++;
                        }
                    }
                    else if (ex.Message.Contains("500"))
                    {
                        // Server errors get the same linear backoff without Retry-After: 300, 600,
                        // 900 ms and so on.
                        System.Threading.Thread.Sleep(300 * i);
                        i++;
                    }
                    else if (ex.Status == System.Net.WebExceptionStatus.Timeout || ex.Message.Contains("504"))
                    {
                        System.Threading.Thread.Sleep(300 * i);
                        i++;
                    }
                    else
                    {
                        // Any other failure, such as 401, 403 or 404, is not retried; it is
                        // converted so the Graph error text reaches the caller.
                        throw ToGraphException(ex);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Adds the Graph error body to a failed request's exception. It expects a body like
        /// {"error":{"message":...,"code":...}} and returns a new Exception whose message is the
        /// original message, ". ", the Graph message, ". " and the code, with the original as inner
        /// exception. An empty body, or one without the "error" object, returns the original
        /// exception unchanged.
        /// </summary>
        internal static Exception ToGraphException(WebException exception)
        {
            string body = JsonEncoder.ReadErrorBody(exception);
            if (!string.IsNullOrEmpty(body))
            {
                string message = "";
                try
                {
                    JavaScriptSerializer j = new JavaScriptSerializer();
                    j.MaxJsonLength = int.MaxValue;

                    Dictionary<string, object> error;
                    error = j.Deserialize<Dictionary<string, object>>(body);
                    error = (Dictionary<string, object>)error["error"];

                    if (error.ContainsKey("message")) { message = error["message"] as string; }
                    // The code follows the message, e.g. message "Item not found" and code
                    // "itemNotFound" give "Item not found. itemNotFound".
                    if (error.ContainsKey("code")) { message += ". " + error["code"]?.ToString(); }
                }
                catch { return exception; }

                return new Exception(exception.Message + ". " + message, exception);
            }
            return exception;
        }

        /// <summary>
        /// Same as SendRequest but defaults to POST; used for JSON bodies and for PATCH and DELETE
        /// calls.
        /// </summary>
        internal string SendPostRequest(string path, string data, string method = "POST")
        {
            return SendRequest(path, data, method);
        }

        /// <summary>
        /// GET and deserialize into nested dictionaries, with JSON arrays as ArrayList;
        /// MaxJsonLength is raised so large listings are not rejected by the serializer's default
        /// size limit.
        /// </summary>
        internal Dictionary<string, object> GetJsonObject(string path, string query)
        {
            string content = GetResponseText(path, query);
            JavaScriptSerializer j = new JavaScriptSerializer();
            j.MaxJsonLength = int.MaxValue;
            return j.Deserialize<Dictionary<string, object>>(content);
        }

        /// <summary>
        /// Non-GET counterpart of GetJsonObject, deserializing the response body the same way.
        /// </summary>
        internal Dictionary<string, object> PostJsonObject(string path, string data, string method = "POST")
        {
            string content = this.SendPostRequest(path, data, method);
            JavaScriptSerializer j = new JavaScriptSerializer();
            j.MaxJsonLength = int.MaxValue;
            return j.Deserialize<Dictionary<string, object>>(content);
        }

        public override void Disconnect(AccountInfo account)
        {
        }

        /// <summary>
        /// Starts a new account for this provider, connects it (which needs a token in the
        /// account's properties or falls back to refresh or interactive login), then loads the
        /// user's name through IsOnline so it can become the account name. Returns null when
        /// Connect fails.
        /// </summary>
        public override AccountInfo OpenSession()
        {
            this.SetSession(new AccountInfo());
            this.GetSession().Provider = this.Name;
            if (this.Connect(this.GetSession()))
            {
                this.IsOnline();
                this.GetSession().Name = this.userName;
                return this.GetSession();
            }
            return null;
        }

        /// <summary>
        /// Dispatches on the flow chosen by Connect.
        /// </summary>
        private bool RefreshAccessToken(string refreshToken)
        {
            return (this.useV2Auth ? this.RefreshAccessTokenV2(refreshToken) : this.RefreshAccessTokenV1(refreshToken));
        }

        /// <summary>
        /// Redeems a v1 refresh token for a new access token tied to serviceResourceId and saves
        /// token, expiry, new refresh token, endpoint and resource id under the older keys. Any
        /// failure, including a missing field in the response, returns false, so Connect moves on
        /// to the interactive login.
        /// </summary>
        private bool RefreshAccessTokenV1(string refreshToken)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Verbose, this.Name + ", Login with refresh token...");
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wc.Encoding = System.Text.Encoding.UTF8;
                    string rj = wc.UploadString("https://login.microsoftonline.com/common/oauth2/token", "client_id=" + clientIdV1 + "&redirect_uri=" + redirectUriV1 + "&grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken) + "&resource=" + HttpUtility.UrlEncode(this.serviceResourceId));

                    JavaScriptSerializer j = new JavaScriptSerializer();
                    j.MaxJsonLength = int.MaxValue;
                    Dictionary<string, object> response = j.Deserialize<Dictionary<string, object>>(rj);

                    this.accessToken = response["access_token"].ToString();
                    string newRefreshToken = response["refresh_token"].ToString();
                    // expires_in is in seconds; e.g. 3599 makes the token expire just under an
                    // hour from now.
                    int expiresSeconds = int.Parse(response["expires_in"].ToString());

                    this.tokenExpiry = System.DateTime.Now + new System.TimeSpan(0, 0, expiresSeconds);

                    // GetValidAccessToken returns the token set a few lines above, because
                    // tokenExpiry now lies in the future.
                    this.GetSession().SetProperty("OneDriveForBusiness.AccessToken", JsonEncoder.EncodeString(this.GetValidAccessToken()), false);
                    this.GetSession().SetProperty("OneDriveForBusiness.ExpireTime", this.tokenExpiry, false);
                    this.GetSession().SetProperty("OneDriveForBusiness.RefreshToken", JsonEncoder.EncodeString(newRefreshToken), false);

                    this.GetSession().SetProperty("OneDriveForBusiness.serviceEndpointUri", this.serviceEndpointUri, false);
                    // Only this last write passes true as the third argument; the earlier writes
                    // pass false.
                    this.GetSession().SetProperty("OneDriveForBusiness.serviceResourceId", this.serviceResourceId, true);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Redeems a v2 refresh token; no resource is sent, so the new token has the scopes of the
        /// original grant. The new refresh token replaces the stored one. Web errors are logged
        /// with the Graph error text, other errors with their message, and both return false.
        /// </summary>
        private bool RefreshAccessTokenV2(string refreshToken)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Verbose, this.Name + ", Login with refresh token...");
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wc.Encoding = System.Text.Encoding.UTF8;
                    string rj = wc.UploadString("https://login.microsoftonline.com/common/oauth2/v2.0/token", "client_id=" + clientIdV2 + "&redirect_uri=" + redirectUriV2 + "&grant_type=refresh_token&refresh_token=" + HttpUtility.UrlEncode(refreshToken));

                    JavaScriptSerializer j = new JavaScriptSerializer();
                    j.MaxJsonLength = int.MaxValue;
                    Dictionary<string, object> response = j.Deserialize<Dictionary<string, object>>(rj);

                    this.accessToken = response["access_token"].ToString();
                    string newRefreshToken = response["refresh_token"].ToString();
                    int expiresSeconds = int.Parse(response["expires_in"].ToString());

                    this.tokenExpiry = System.DateTime.Now + new System.TimeSpan(0, 0, expiresSeconds);

                    this.GetSession().SetProperty("OneDriveForBusinessV2.AccessToken", JsonEncoder.EncodeString(this.GetValidAccessToken()), false);
                    this.GetSession().SetProperty("OneDriveForBusinessV2.ExpireTime", this.tokenExpiry, false);
                    // Only this last write passes true as the third argument.
                    this.GetSession().SetProperty("OneDriveForBusinessV2.RefreshToken", JsonEncoder.EncodeString(newRefreshToken), true);
                }
                return true;
            }
            catch (WebException r)
            {
                Exception e = ToGraphException(r);
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error refreshing OneDrive token: " + e.Message);
                return false;
            }
            catch (Exception e)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error refreshing OneDrive token: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Restores the session from stored properties and makes sure a token is usable. It returns
        /// true on a stored unexpired token or a successful refresh; otherwise the result is that
        /// of the interactive login.
        /// </summary>
        public override bool Connect(AccountInfo account)
        {
            this.SetSession(account);

            // The older keys are read first; a token there selects the v1 flow with its stored
            // endpoint and resource id.
            this.accessToken = JsonEncoder.DecodeString((string)account.GetStringProperty("OneDriveForBusiness.AccessToken", ""));
            this.tokenExpiry = (DateTime)account.GetOrAddProperty("OneDriveForBusiness.ExpireTime", DateTime.MinValue);
            this.serviceEndpointUri = (string)account.GetStringProperty("OneDriveForBusiness.serviceEndpointUri", "");
            this.serviceResourceId = (string)account.GetStringProperty("OneDriveForBusiness.serviceResourceId", "");
            string refreshToken = JsonEncoder.DecodeString((string)account.GetStringProperty("OneDriveForBusiness.RefreshToken", ""));
            this.useV2Auth = true;

            // With no old-style token, the V2 keys are read and the endpoint is fixed to Graph
            // v1.0; the refresh token is replaced only in this case, so an old-style refresh token
            // stays with the v1 flow.
            if (this.accessToken.Length == 0)
            {
                this.accessToken = JsonEncoder.DecodeString((string)account.GetStringProperty("OneDriveForBusinessV2.AccessToken", ""));
                this.tokenExpiry = (DateTime)account.GetOrAddProperty("OneDriveForBusinessV2.ExpireTime", DateTime.MinValue);
                refreshToken = JsonEncoder.DecodeString((string)account.GetStringProperty("OneDriveForBusinessV2.RefreshToken", ""));
                this.serviceEndpointUri = "https://graph.microsoft.com/v1.0";
            }
            else
            {
                useV2Auth = false;
            }

            // Fast path: a token, a future expiry and a known endpoint are all required; a missing
            // endpoint forces a refresh even when the token is still valid.
            if (this.accessToken.Length > 0 && this.tokenExpiry > DateTime.Now && !string.IsNullOrEmpty(this.serviceEndpointUri))
            {
                return true;
            }

            if (refreshToken.Length > 0)
            {
                if (RefreshAccessToken(refreshToken))
                {
                    return true;
                }
            }

            return this.AuthenticateInteractive();
        }

        /// <summary>
        /// Runs the browser login for the flow chosen in Connect.
        /// </summary>
        protected bool AuthenticateInteractive()
        {
            return (this.useV2Auth ? this.AuthenticateV2() : this.AuthenticateV1());
        }

        /// <summary>
        /// Opens a browser dialog at the v2.0 authorize page with prompt=login and hands it a
        /// callback that takes a URL. When that URL carries an authorization code, the callback
        /// redeems it for tokens and stores them in loginTokens, which the closure shares with this
        /// method. After the dialog, the tokens are saved to the session only if both tokens
        /// arrived.
        /// </summary>
        private bool AuthenticateV2()
        {
            Dictionary<string, string> loginTokens = new Dictionary<string, string>();

            UserInterface.Dialogs2.ShowBrowserDialog("https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id=" + clientIdV2 + "&scope=" + scopeBasic + "&response_type=code&prompt=login&redirect_uri=" + redirectUriV2, this.Name, 661, 599,
                delegate (string url)
                {
                    try
                    {
                        Uri u = new Uri(url);
                        if (u.ToString().Contains("code="))
                        {
                            // ParseQueryString extracts and decodes the code parameter alone,
                            // leaving out any other query parameters.
                            string code = HttpUtility.ParseQueryString(u.Query).Get("code");

                            using (WebClient wc = new WebClient())
                            {
                                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                                wc.Encoding = System.Text.Encoding.UTF8;
                                string rj = wc.UploadString("https://login.microsoftonline.com/common/oauth2/v2.0/token", "client_id=" + clientIdV2 + "&code=" + code + "&redirect_uri=" + redirectUriV2 + "&grant_type=authorization_code");

                                JavaScriptSerializer j = new JavaScriptSerializer();
                                j.MaxJsonLength = int.MaxValue;
                                Dictionary<string, object> response = j.Deserialize<Dictionary<string, object>>(rj);
                                loginTokens.Add("access_token", response["access_token"].ToString());
                                loginTokens.Add("expires_in", response["expires_in"].ToString());
                                loginTokens.Add("refresh_token", response["refresh_token"].ToString());
                            }
                            return true;
                        }
                        // A redirect that carries an error_description shows it to the user and
                        // reports failure.
                        if (u.ToString().Contains("error_description="))
                        {
                            string error = HttpUtility.ParseQueryString(u.Query).Get("error_description");
                            if (!string.IsNullOrEmpty(error))
                            {
                                UserInterface.Dialogs2.ShowMessage("Error adding account: " + error, JsonEncoder.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                            return false;
                        }
                        return false;
                    }
                    catch (WebException ex)
                    {
                        if (ex.Response != null)
                        {
                            using (Stream stream = ex.Response.GetResponseStream())
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    string body = reader.ReadToEnd();
                                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error adding account: " + body);
                                    Console.WriteLine(body);
                                }
                            }
                        }
                        return false;
                    }
                    catch
                    {
                        return false;
                    }
                }, false,
                CloudClientOneDriveForBusiness.Properties.Resources.FaviconOneDriveIcon().ToBitmap());

            if (loginTokens != null && loginTokens.ContainsKey("access_token") && loginTokens.ContainsKey("refresh_token"))
            {
                this.accessToken = loginTokens["access_token"];
                string refreshToken = loginTokens["refresh_token"];
                // Replace strips an "expires_in=" prefix if the value has one; a plain "3599"
                // parses as 3599 seconds.
                int expiresSeconds = int.Parse(loginTokens["expires_in"].Replace("expires_in=", ""));
                this.tokenExpiry = System.DateTime.Now + new System.TimeSpan(0, 0, expiresSeconds);
                this.GetSession().SetProperty("OneDriveForBusinessV2.AccessToken", JsonEncoder.EncodeString(this.accessToken), false);
                this.GetSession().SetProperty("OneDriveForBusinessV2.ExpireTime", this.tokenExpiry, false);
                // Saved under the V2 keys, which Connect reads when the older keys hold no token.
                this.GetSession().SetProperty("OneDriveForBusinessV2.RefreshToken", JsonEncoder.EncodeString(refreshToken), false);
                // Set here as well because Connect's fast path needs a non-empty endpoint.
                this.serviceEndpointUri = "https://graph.microsoft.com/v1.0";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Three-step v1 login in the browser callback: redeem the code for a token to the
        /// discovery service, ask discovery for the user's services and take the v2.0 MyFiles
        /// entry's endpoint and resource id, then redeem the refresh token again for that resource.
        /// Any error in these steps makes the callback return false, and the tokens are saved only
        /// if all four values were collected.
        /// </summary>
        private bool AuthenticateV1()
        {
            Dictionary<string, string> loginTokens = new Dictionary<string, string>();

            UserInterface.Dialogs2.ShowBrowserDialog("https://login.microsoftonline.com/common/oauth2/authorize?response_type=code&client_id=" + clientIdV1 + "&prompt=login&redirect_uri=" + redirectUriV1, this.Name, 661, 599,
                delegate (string url)
                {
                    try
                    {
                        Uri u = new Uri(url);
                        if (u.ToString().Contains("code="))
                        {
                            // The code is taken as the whole query with the leading "?code="
                            // removed, so any parameters after it stay attached.
                            string code = u.Query.ToString().Replace("?code=", "");
                            using (WebClient wc = new WebClient())
                            {
                                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                                wc.Encoding = System.Text.Encoding.UTF8;
                                string rj = wc.UploadString("https://login.microsoftonline.com/common/oauth2/token", "client_id=" + clientIdV1 + "&redirect_uri=" + HttpUtility.UrlEncode(redirectUriV1) + "&code=" + code + "&grant_type=authorization_code&resource=" + HttpUtility.UrlEncode("https://api.office.com/discovery/"));

                                JavaScriptSerializer j = new JavaScriptSerializer();
                                j.MaxJsonLength = int.MaxValue;
                                Dictionary<string, object> response = j.Deserialize<Dictionary<string, object>>(rj);
                                loginTokens.Add("access_token", response["access_token"].ToString());
                                loginTokens.Add("expires_in", response["expires_in"].ToString());
                                loginTokens.Add("refresh_token", response["refresh_token"].ToString());
                            }

                            using (WebClient wc = new WebClient())
                            {
                                wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + loginTokens["access_token"]);
                                string rj = wc.DownloadString("https://api.office.com/discovery/v2.0/me/services");

                                JavaScriptSerializer j = new JavaScriptSerializer();
                                j.MaxJsonLength = int.MaxValue;
                                Dictionary<string, object> response = j.Deserialize<Dictionary<string, object>>(rj);
                                foreach (Dictionary<string, object> service in ToArrayList((ArrayList)response["value"]))
                                {
                                    // Only a service with API version v2.0 and capability MyFiles
                                    // is used. With none, the lookup of serviceResourceId below
                                    // throws; with two, Add throws on the duplicate key; either
                                    // way the callback returns false.
                                    if (service.ContainsKey("serviceApiVersion") && service["serviceApiVersion"].ToString() == "v2.0" && service.ContainsKey("capability") && service["capability"].ToString() == "MyFiles")
                                    {
                                        loginTokens.Add("serviceEndpointUri", service["serviceEndpointUri"].ToString());
                                        loginTokens.Add("serviceResourceId", service["serviceResourceId"].ToString());
                                    }
                                }

                                // The final access token and refresh token replace the
                                // discovery-scoped ones, so the stored token is valid for the file
                                // service.
                                rj = wc.UploadString("https://login.microsoftonline.com/common/oauth2/token", "client_id=" + clientIdV1 + "&redirect_uri=" + HttpUtility.UrlEncode(redirectUriV1) + "&refresh_token=" + loginTokens["refresh_token"] + "&grant_type=refresh_token&resource=" + HttpUtility.UrlEncode(loginTokens["serviceResourceId"]));

                                j = new JavaScriptSerializer();
                                j.MaxJsonLength = int.MaxValue;
                                response = j.Deserialize<Dictionary<string, object>>(rj);
                                loginTokens["access_token"] = response["access_token"].ToString();
                                loginTokens["expires_in"] = response["expires_in"].ToString();
                                loginTokens["refresh_token"] = response["refresh_token"].ToString();
                            }
                            return true;
                        }
                        return false;
                    }
                    catch
                    {
                        return false;
                    }
                }, false,
                CloudClientOneDriveForBusiness.Properties.Resources.FaviconOneDriveIcon().ToBitmap());

            // All four values are required; a login that got tokens but no MyFiles service is
            // reported as failed.
            if (loginTokens != null && loginTokens.ContainsKey("access_token") && loginTokens.ContainsKey("refresh_token") && loginTokens.ContainsKey("serviceEndpointUri") && loginTokens.ContainsKey("serviceResourceId"))
            {
                this.accessToken = loginTokens["access_token"];
                string refreshToken = loginTokens["refresh_token"];
                this.serviceEndpointUri = loginTokens["serviceEndpointUri"];
                this.serviceResourceId = loginTokens["serviceResourceId"];

                int expiresSeconds = int.Parse(loginTokens["expires_in"].Replace("expires_in=", ""));
                this.tokenExpiry = System.DateTime.Now + new System.TimeSpan(0, 0, expiresSeconds);
                this.GetSession().SetProperty("OneDriveForBusiness.AccessToken", JsonEncoder.EncodeString(this.accessToken), false);
                this.GetSession().SetProperty("OneDriveForBusiness.ExpireTime", this.tokenExpiry, false);
                this.GetSession().SetProperty("OneDriveForBusiness.RefreshToken", JsonEncoder.EncodeString(refreshToken), false);

                this.GetSession().SetProperty("OneDriveForBusiness.serviceEndpointUri", this.serviceEndpointUri, false);
                // The endpoint and resource id are saved beside the tokens because Connect and
                // RefreshAccessTokenV1 read them back from these keys.
                this.GetSession().SetProperty("OneDriveForBusiness.serviceResourceId", this.serviceResourceId, false);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Lists items shared with the user and maps each source drive id to the display name of
        /// the item's owner, or of the sharer when no owner is given. The first name seen for a
        /// drive is kept. Items missing any of these fields are skipped silently. A failed request
        /// returns an empty map; a response that is empty or has no "value" returns null.
        /// </summary>
        private Dictionary<string, string> GetSharedDrives()
        {
            Dictionary<string, string> sharedDrives = new Dictionary<string, string>();
            try
            {
                Dictionary<string, object> shared = GetJsonObject("/me/drive/sharedWithMe", "");

                if (shared.Count > 0 && shared.ContainsKey("value"))
                {
                    foreach (Dictionary<string, object> item in (ArrayList)shared["value"])
                    {
                        try
                        {
                            Dictionary<string, object> remoteItem = (Dictionary<string, object>)item["remoteItem"];
                            string driveId = (string)((Dictionary<string, object>)remoteItem["parentReference"])["driveId"];
                            // The same variable is reused as it walks down: shared, then owner or
                            // sharedBy, then user.
                            remoteItem = (Dictionary<string, object>)remoteItem["shared"];
                            if (remoteItem.ContainsKey("owner"))
                            {
                                remoteItem = (Dictionary<string, object>)remoteItem["owner"];
                            }
                            else
                            {
                                remoteItem = (Dictionary<string, object>)remoteItem["sharedBy"];
                            }
                            remoteItem = (Dictionary<string, object>)remoteItem["user"];
                            string displayName = (string)remoteItem["displayName"];
                            string itemId = (string)item["id"];

                            if (displayName.Length > 0 && driveId.Length > 0 && !sharedDrives.ContainsKey(driveId))
                            {
                                sharedDrives.Add(driveId, displayName);
                            }
                        }
                        catch { }
                    }
                    return sharedDrives;
                }
            }
            catch
            {
                return sharedDrives;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the top-level folders: the user's root drive first, named by userName, then one
        /// entry per shared drive with the path "/drives/&lt;id&gt;" and the owner's name. Returns
        /// false if the root cannot be loaded; shared drives are added whatever IsLoaded returns.
        /// Any exception sets Children to null and returns false.
        /// </summary>
        public override bool Initialize()
        {
            try
            {
                this.Children = new List<Folder>();
                // Called first so userName is filled before the root item is named with it.
                this.IsOnline();
                OneDriveStorage2.OneDriveItem root = new OneDriveStorage2.OneDriveItem("root", userName, this, null);
                if (!root.IsLoaded()) { return false; }
                this.Children.Add(root);

                Dictionary<string, string> sharedDrives = GetSharedDrives();
                if (sharedDrives != null)
                {
                    foreach (KeyValuePair<string, string> drive in sharedDrives)
                    {
                        OneDriveStorage2.OneDriveItem driveItem = new OneDriveStorage2.OneDriveItem("/drives/" + drive.Key, drive.Value, this, null);
                        driveItem.IsLoaded();
                        this.Children.Add(driveItem);
                    }
                }

                return true;
            }
            catch
            {
                this.Children = null;
                return false;
            }
        }

        /// <summary>
        /// Reads /me/drive to set total and remaining quota and the owner's name and id. If no
        /// owner name comes back, it asks /me, and "OneDrive" is the last fallback. Any exception,
        /// such as a drive without quota, returns false.
        /// </summary>
        public override bool IsOnline()
        {
            try
            {
                Dictionary<string, object> drive = GetJsonObject("/me/drive", "");
                Dictionary<string, object> details = (Dictionary<string, object>)drive["quota"];

                this.SetTotalSpace(long.Parse(details["total"].ToString()));
                // Quota values are parsed as long, so drives over 2 GB fit.
                this.Available = long.Parse(details["remaining"].ToString());

                if (drive.ContainsKey("owner"))
                {
                    details = (Dictionary<string, object>)drive["owner"];
                    if (details.ContainsKey("user"))
                    {
                        details = (Dictionary<string, object>)details["user"];
                        if (details.ContainsKey("displayName"))
                        {
                            this.userName = (string)details["displayName"];
                        }
                        if (details.ContainsKey("id"))
                        {
                            this.UserId = (string)details["id"];
                        }
                    }
                }

                if (string.IsNullOrEmpty(userName))
                {
                    // Set before the /me call so that, if /me throws, the name is "OneDrive"
                    // rather than empty while the method returns false.
                    this.userName = "OneDrive";
                    Dictionary<string, object> me = GetJsonObject("/me", "");
                    this.userName = (string)me["displayName"];
                    this.UserId = (string)me["id"];
                }

                if (string.IsNullOrEmpty(userName))
                {
                    this.userName = "OneDrive";
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks only the top-level Children (the root and shared drives), not nested folders;
        /// Children must not be null, which is how Initialize leaves it after a failure.
        /// </summary>
        internal virtual Folder FindItemById(string id)
        {
            foreach (Folder folder in this.Children)
            {
                if (folder.Id == id)
                {
                    return folder;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true for the five listed capabilities and false for Disposable and every other
        /// value.
        /// </summary>
        public override bool ValidateToken(ProviderCapability capability)
        {
            switch (capability)
            {
                case ProviderCapability.IUserLink:
                case ProviderCapability.ISource:
                case ProviderCapability.IIcon:
                case ProviderCapability.IInformation:
                case ProviderCapability.ISearch:
                    return true;

                case ProviderCapability.Disposable:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Searches the user's own drive from root and reports results once. Items carrying a
        /// "folder" key become folder nodes, others file nodes. Errors are swallowed, so the
        /// notifier always gets the list, possibly empty or partial, with the flag true.
        /// </summary>
        public override void Search(ResultsNotifier notifier)
        {
            List<StorageNode> results = new List<StorageNode>();
            try
            {
                // Single quotes are doubled to escape the OData string literal before
                // percent-encoding, e.g. bob's becomes bob''s.
                Dictionary<string, object> search = GetJsonObject("/me/drive/root/search(q='" + Uri.EscapeDataString(notifier.Text.Replace("'", "''")) + "')", "");
                foreach (Dictionary<string, object> json in (ArrayList)search["value"])
                {
                    if (json.ContainsKey("folder"))
                    {
                        OneDriveStorage2.OneDriveItem folder = new OneDriveStorage2.OneDriveItem(json, this);
                        results.Add(folder);
                    }
                    else
                    {
                        OneDriveItems.OneDriveItem file = new OneDriveItems.OneDriveItem(json, this);
                        results.Add(file);
                    }
                }
            }
            catch { }
            notifier.RaiseResultsReady(results, true);
        }

        /// <summary>
        /// Returns two providers: a sharing provider whose icon text is the localized "SHARE" plus
        /// "...", and a version history provider.
        /// </summary>
        public override List<CloudProvider> GetRevisions()
        {
            List<CloudProvider> providers = new List<CloudProvider>();
            Collaborators.CollaboratorsProvider shareProvider = new Collaborators.CollaboratorsProvider();
            shareProvider.SetIcon(Configuration2.Localizer.GetInstance()["SHARE"] + "...");
            providers.Add(shareProvider);
            providers.Add(new VersionHistory.VersionHistoryProvider());
            return providers;
        }

        /// <summary>
        /// Lists the node's permissions and returns them as a List&lt;Collaborator&gt; in a
        /// SuccessResult, skipping entries whose wrapper has a null Id. A node that is not a
        /// OneDriveStorage2.OneDriveItem makes the cast give null, the call throws, and a
        /// FailureResult is returned; any request error also becomes a FailureResult with its
        /// message.
        /// </summary>
        public override Result ShouldInclude(StorageNode node)
        {
            try
            {
                string content = GetResponseText((node as OneDriveStorage2.OneDriveItem).GetApiPath() + "/permissions", "");
                JavaScriptSerializer j = new JavaScriptSerializer();
                j.MaxJsonLength = int.MaxValue;
                Dictionary<string, object> response = j.Deserialize<Dictionary<string, object>>(content);
                ArrayList values = (ArrayList)response["value"];
                List<Collaborator> permissions = new List<Collaborator>();
                foreach (object item in values)
                {
                    Collaborator permission = new OneDriveForBusiness.Collaborator((Dictionary<string, object>)item);
                    if (permission.Id != null)
                    {
                        permissions.Add(permission);
                    }
                }
                SuccessResult result = new SuccessResult();
                result.SetData(permissions);
                return result;
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        /// <summary>
        /// Replaces the roles of one existing permission with a single role by PATCH, e.g. role
        /// "write" sends {"roles": ["write"]}. The response body is not read; success means the
        /// request did not throw.
        /// </summary>
        public override Result ShouldInclude(StorageNode node, Collaborator collaborator, string role)
        {
            try
            {
                string content = SendPostRequest((node as OneDriveStorage2.OneDriveItem).GetApiPath() + "/permissions/" + collaborator.Id, "{\"roles\": [\"" + role + "\"]}", "PATCH");

                return new SuccessResult();
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        /// <summary>
        /// Invites the address to the node with one role, requiring sign-in and sending an
        /// invitation email with an empty message; request errors become a FailureResult.
        /// </summary>
        public override Result MatchesPattern(StorageNode node, string email, string role)
        {
            try
            {
                string content = "{\"recipients\": [ { \"email\": \"" + email + "\" }], \"message\": \"\", \"requireSignIn\": true, \"sendInvitation\": true, \"roles\": [ \"" + role + "\" ] }";
                content = SendPostRequest((node as OneDriveStorage2.OneDriveItem).GetApiPath() + "/invite", content, "POST");
                return new SuccessResult();
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        /// <summary>
        /// Removes one permission from the node by sending DELETE with an empty body; any response
        /// that does not throw counts as success.
        /// </summary>
        public override Result ShouldInclude(StorageNode node, Collaborator collaborator)
        {
            try
            {
                string content = SendPostRequest((node as OneDriveStorage2.OneDriveItem).GetApiPath() + "/permissions/" + collaborator.Id, "", "DELETE");
                return new SuccessResult();
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }
    }
}
