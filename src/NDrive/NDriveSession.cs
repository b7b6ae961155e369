// The Naver N Drive provider (missing from the first commit): the session cookies of the Naver log-in (NID_AUT, NID_SES),
// the files host's token and its refresh, the web API's form POSTs (JSONP replies unwrapped), delete and thumbnails on the
// files hosts, quota, the root folder and the pinned folders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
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

namespace NDrive
{
    [TagAttribute("Naver plugin")]
    [NoteAttribute("Naver")]
    public class NDriveSession : CloudDrive2
    {
        private const string ApiUrl = "https://ndrive2.naver.com/", FilesUrl = "https://files.cloud.naver.com/", ThumbnailUrl = "https://thumb.cloud.naver.com/";
        private string userId = "";
        private string cookies = "";
        private string token = "";

        public NDriveSession()
        {
            Name = "Naver";
            SetThumbnail(new Bitmap(16, 16));
            SetThumbnailLarge(new Bitmap(32, 32));
            SetPreviewImage(new Bitmap(48, 48));
        }

        public override AccountInfo OpenSession()
        {
            SetSession(new AccountInfo());
            GetSession().Provider = Name;
            if (Connect(GetSession()))
            {
                IsOnline();
                GetSession().Name = userId;
                return GetSession();
            }
            return null;
        }

        // The stored log-in (user id and session cookies), else the Naver log-in form; then the files host's token.
        public override bool Connect(AccountInfo account)
        {
            SetSession(account);
            userId = account.GetStringProperty("NDrive.UserId", "");
            cookies = JsonEncoder.DecodeString(account.GetStringProperty("NDrive.Cookies", ""));
            if (cookies.Length == 0)
            {
                if (!SignIn())
                {
                    return false;
                }
                account.SetProperty("NDrive.UserId", userId, false);
                account.SetProperty("NDrive.Cookies", JsonEncoder.EncodeString(cookies), false);
            }
            return RefreshToken();
        }

        // The Naver log-in form: the right id and password get the session cookies NID_AUT and NID_SES.
        private bool SignIn()
        {
            string password = "", code = "";
            if (!UserInterface.Dialogs2.ShowLoginDialog(ref userId, ref password, ref code, GetPreviewImage(), Name, false))
            {
                return false;
            }
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://nid.naver.com/nidlogin.login");
                request.CookieContainer = new CookieContainer();
                request.AllowAutoRedirect = false;
                using (HttpWebResponse response = (HttpWebResponse)Send(request, "POST", "id=" + HttpUtility.UrlEncode(userId) + "&pw=" + HttpUtility.UrlEncode(password) + "&url=" + HttpUtility.UrlEncode(ApiUrl)))
                {
                    cookies = request.CookieContainer.GetCookieHeader(response.ResponseUri);
                }
            }
            catch (Exception e)
            {
                Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Error, "Naver log-in failed: " + e.Message);
                return false;
            }
            return cookies.Contains("NID_SES=");
        }

        // A new token of the files host for this session; false when the session is refused.
        public bool RefreshToken()
        {
            try
            {
                var reply = Deserialize(PostRequest("getRegisterUserInfo.ndrive", "userid=" + HttpUtility.UrlEncode(userId) + "&svctype=" + HttpUtility.UrlEncode("NHN/ND-WEB Ver") + "&auth=0"));
                token = (string)((Dictionary<string, object>)reply["resultvalue"])["token"];
                return true;
            }
            catch (Exception e)
            {
                Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Error, "Naver session refused: " + e.Message);
                return false;
            }
        }

        public override bool Initialize()
        {
            try
            {
                Children = new List<Folder>();
                IsOnline();
                NDriveFolder root = new NDriveFolder("/", userId, this);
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

        // The quota: SetTotalSpace holds the total, Available the free bytes.
        public override bool IsOnline()
        {
            try
            {
                var space = (Dictionary<string, object>)Deserialize(PostRequest("GetDiskSpace.ndrive", "userid=" + HttpUtility.UrlEncode(userId)))["resultvalue"];
                SetTotalSpace(Convert.ToInt64(space["totalspace"]));
                Available = Convert.ToInt64(space["unusedspace"]);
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
                    return true;
                default:
                    return false;
            }
        }

        public override void Disconnect(AccountInfo account)
        {
        }

        // The root folder with this Id, if any.
        public Folder FindPinnedFolder(string id)
        {
            return Children?.Find(f => f.Id == id);
        }

        public static IEnumerable ToDictionaries(ArrayList items)
        {
            return items;
        }

        // The token as the files host reads it in a query.
        public string GetTokenKeyValue()
        {
            return "token=" + HttpUtility.UrlEncode(token);
        }

        public void SetRequestCookies(HttpWebRequest request)
        {
            request.Headers[HttpRequestHeader.Cookie] = cookies;
        }

        public string PostRequest(string endpoint, string form)
        {
            return PostRequest(endpoint, form, true, true, false);
        }

        // A call of the web API (a form POST, else a GET with the form as query), with or without the session cookies;
        // a JSONP reply ("callback({...});") is given as its JSON.
        public string PostRequest(string endpoint, string form, bool withCookies, bool post, bool jsonp)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ApiUrl + endpoint.TrimStart('/') + (post ? "" : "?" + form));
            if (withCookies)
            {
                SetRequestCookies(request);
            }
            string reply = Read(Send(request, post ? "POST" : "GET", post ? form : null));
            int open = reply.IndexOf('(');
            if (jsonp && open > 0 && !reply.TrimStart().StartsWith("{"))
            {
                reply = reply.Substring(open + 1, reply.LastIndexOf(')') - open - 1);
            }
            return reply;
        }

        // Deletes the file or folder (with all in it) at this path below the files host's root.
        public string DeleteResource(string path)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(FilesUrl + path + "?" + GetTokenKeyValue());
            SetRequestCookies(request);
            return Read(Send(request, "DELETE", null));
        }

        // The thumbnail bytes of a photo or video (the thumbnail host, by resource number) or of another file (its
        // thumbnail path on the files host); null when there is none.
        public byte[] DownloadThumbnail(bool media, string path, string query)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create((media ? ThumbnailUrl : FilesUrl) + path + "?" + query + "&" + GetTokenKeyValue());
                SetRequestCookies(request);
                using (WebResponse response = Send(request, "GET", null))
                using (MemoryStream data = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(data);
                    return data.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }

        // An upload of the file's bytes to this path of the files host (an existing file is replaced).
        internal HttpWebRequest CreateUpload(string path)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(FilesUrl + string.Join("/", Array.ConvertAll(path.TrimStart('/').Split('/'), Uri.EscapeDataString)) + "?" + GetTokenKeyValue());
            SetRequestCookies(request);
            request.Method = "PUT";
            request.Headers["OVERWRITE"] = "T";
            return request;
        }

        private static WebResponse Send(HttpWebRequest request, string method, string form)
        {
            request.Method = method;
            request.UserAgent = JsonEncoder.GetUserAgent();
            if (form != null)
            {
                request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                byte[] bytes = Encoding.UTF8.GetBytes(form);
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            return request.GetResponse();
        }

        private static string Read(WebResponse response)
        {
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static Dictionary<string, object> Deserialize(string json)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(json);
        }
    }
}
