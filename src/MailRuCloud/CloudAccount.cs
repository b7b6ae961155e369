// The Mail.ru Cloud provider (missing from the first commit): log-in with the account's e-mail and password (session
// cookies, then the API token), the web API's GET and form POST, the server of each kind (dispatcher), quota, the root folder.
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
using MailRuCloud;

[TagAttribute("Mail.ru plugin")]
[NoteAttribute("Mail.ru")]
public class CloudAccount : CloudDrive2
{
    private string email = "";
    private string password = "";

    public string Token { get; private set; }

    public CookieContainer Cookies { get; private set; }

    public CloudAccount()
    {
        Name = "Mail.ru";
        SetThumbnail(new Bitmap(16, 16));
        SetThumbnailLarge(new Bitmap(32, 32));
        SetPreviewImage(new Bitmap(48, 48));
    }

    public string GetEmail()
    {
        return email;
    }

    public override AccountInfo OpenSession()
    {
        SetSession(new AccountInfo());
        GetSession().Provider = Name;
        if (Connect(GetSession()))
        {
            IsOnline();
            GetSession().Name = email;
            return GetSession();
        }
        return null;
    }

    public override bool Connect(AccountInfo account)
    {
        SetSession(account);
        email = JsonEncoder.DecodeString(account.GetStringProperty("MailRu.Login", ""));
        password = JsonEncoder.DecodeString(account.GetStringProperty("MailRu.Password", ""));
        if (email.Length > 0 && password.Length > 0)
        {
            return Login();
        }
        string code = "";
        if (!UserInterface.Dialogs2.ShowLoginDialog(ref email, ref password, ref code, GetPreviewImage(), Name, false) || !Login())
        {
            return false;
        }
        account.SetProperty("MailRu.Login", JsonEncoder.EncodeString(email), false);
        account.SetProperty("MailRu.Password", JsonEncoder.EncodeString(password), false);
        return true;
    }

    // The web log-in: the auth form sets the session cookies, then the API gives the token; false when either refuses.
    private bool Login()
    {
        Cookies = new CookieContainer();
        Token = null;
        try
        {
            int at = email.IndexOf('@');
            string form = "Login=" + HttpUtility.UrlEncode(at < 0 ? email : email.Substring(0, at)) + "&Domain=" + HttpUtility.UrlEncode(at < 0 ? "mail.ru" : email.Substring(at + 1))
                + "&Password=" + HttpUtility.UrlEncode(password) + "&page=" + HttpUtility.UrlEncode("https://cloud.mail.ru/?from=promo") + "&FailPage=";
            HttpWebRequest request = CreateRequest("https://auth.mail.ru/cgi-bin/auth", "POST");
            request.AllowAutoRedirect = false;
            Send(request, form);
            var token = Deserialize(Send(CreateRequest("https://cloud.mail.ru/api/v2/tokens/csrf", "POST"), "api=2"));
            Token = (string)((Dictionary<string, object>)token["body"])["token"];
            return true;
        }
        catch (Exception e)
        {
            Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Error, "Mail.ru log-in failed: " + e.Message);
            return false;
        }
    }

    public override bool Initialize()
    {
        try
        {
            Children = new List<Folder>();
            IsOnline();
            MailRuFolder root = new MailRuFolder("", email, this);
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
            var space = (Dictionary<string, object>)Deserialize(Get("https://cloud.mail.ru/api/v2/user/space?api=2&token=" + Token + "&email=" + HttpUtility.UrlEncode(email)))["body"];
            long total = Convert.ToInt64(space["bytes_total"]);
            SetTotalSpace(total);
            Available = total - Convert.ToInt64(space["bytes_used"]);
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
                return true;
            default:
                return false;
        }
    }

    public override void Disconnect(AccountInfo account)
    {
    }

    // The root folder with this Id, if any.
    public Folder FindRootFolder(string id)
    {
        return Children?.Find(f => f.Id == id);
    }

    // The URL of the server of this kind ("get", "upload", "thumbnails"...), from the dispatcher.
    public string GetServerUrl(string kind)
    {
        var servers = (Dictionary<string, object>)Deserialize(Get("https://cloud.mail.ru/api/v2/dispatcher?api=2&token=" + Token))["body"];
        return (string)((Dictionary<string, object>)((ArrayList)servers[kind])[0])["url"];
    }

    public static IEnumerable EnumerateItems(ArrayList items)
    {
        return items;
    }

    public string Get(string url)
    {
        return Call(url, null);
    }

    // A form POST of the web API; the callers' page data is always empty.
    public string Post(string url, string data, string pageData)
    {
        return Call(url, data);
    }

    // An expired token or session (403): log in again once, and send the request with the new token.
    private string Call(string url, string data)
    {
        try
        {
            return Send(CreateRequest(url, data == null ? "GET" : "POST"), data);
        }
        catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Forbidden)
        {
            string old = "token=" + Token;
            if (!Login())
            {
                throw;
            }
            return Send(CreateRequest(url.Replace(old, "token=" + Token), data == null ? "GET" : "POST"), data?.Replace(old, "token=" + Token));
        }
    }

    internal HttpWebRequest CreateRequest(string url, string method)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = method;
        request.CookieContainer = Cookies;
        request.UserAgent = JsonEncoder.GetUserAgent();
        request.Accept = "*/*";
        return request;
    }

    // Sends the request (with the form data, if any) and gives the reply's text.
    private static string Send(HttpWebRequest request, string form)
    {
        if (form != null)
        {
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] bytes = Encoding.UTF8.GetBytes(form);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        using (WebResponse response = request.GetResponse())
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
