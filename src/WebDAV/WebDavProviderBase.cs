// The WebDAV provider (missing from the first commit): login (server URL, user, password), URL composition, quota; base of the WebDAV presets.
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using Accounts;
using App.Labels;
using App.Metadata;
using Capabilities;
using CloudSearch;
using Core;
using FileSystem;
using Folders;
using Http;
using WebDavClient;

namespace WebDavProviders
{
    [TagAttribute("WebDav plugin")]
    [NoteAttribute("WebDav")]
    public class WebDavProviderBase : CloudDrive2
    {
        private string server = "";
        private string login = "";
        private string password = "";
        private string basePath = "";
        private bool oldServer;

        public WebDavProviderBase()
        {
            Name = "WebDav";
            SetThumbnail(CloudWebDav.Properties.Resources.GetWebdav16x16());
            SetThumbnailLarge(CloudWebDav.Properties.Resources.GetWebdav32x32());
            SetPreviewImage(CloudWebDav.Properties.Resources.GetFavicon48Webdav());
        }

        // The fixed server URL of a preset account for this login, or null when the user gives it.
        protected virtual string PresetUrl(string user)
        {
            return null;
        }

        public override AccountInfo OpenSession()
        {
            SetSession(new AccountInfo());
            GetSession().Provider = Name;
            if (Connect(GetSession()))
            {
                GetSession().Name = login + " - " + new Uri(server).Host;
                return GetSession();
            }
            return null;
        }

        public override bool Connect(AccountInfo account)
        {
            SetSession(account);
            login = JsonEncoder.DecodeString(account.GetStringProperty(Name + ".Login", ""));
            password = JsonEncoder.DecodeString(account.GetStringProperty(Name + ".Password", ""));
            SetServer(JsonEncoder.DecodeString(account.GetStringProperty(Name + ".Server", "")));
            if (login.Length > 0 && server.Length > 0)
            {
                return IsOnline();
            }
            if (!AskLogin() || !IsOnline())
            {
                return false;
            }
            account.SetProperty(Name + ".Login", JsonEncoder.EncodeString(login), false);
            account.SetProperty(Name + ".Password", JsonEncoder.EncodeString(password), false);
            account.SetProperty(Name + ".Server", JsonEncoder.EncodeString(server), false);
            return true;
        }

        private bool AskLogin()
        {
            string code = "";
            if (PresetUrl("") == null && !UserInterface.Dialogs2.InputBox("Server URL", Name, ref server, false))
            {
                return false;
            }
            if (!UserInterface.Dialogs2.ShowLoginDialog(ref login, ref password, ref code, GetPreviewImage(), Name, false))
            {
                return false;
            }
            SetServer(PresetUrl(login) ?? server);
            return true;
        }

        private void SetServer(string url)
        {
            Uri uri;
            server = url;
            basePath = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsolutePath.TrimEnd('/') : "";
        }

        public override bool Initialize()
        {
            try
            {
                Children = new List<Folder>();
                IsOnline();
                WebDavFolder root = new WebDavFolder("/", null, this);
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

        // PROPFIND of the root for the quota (RFC 4331); false when the server or the login fails.
        public override bool IsOnline()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    ServicePointManager.Expect100Continue = false;
                    client.Credentials = Credentials();
                    client.Encoding = System.Text.Encoding.UTF8;
                    client.Headers.Add("Depth", "0");
                    client.Headers.Add("Content-Type", "application/xml");
                    string ret = client.UploadString(BaseUri() + "/", "PROPFIND", "<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:quota-available-bytes/><d:quota-used-bytes/></d:prop></d:propfind>");
                    XmlDocument doc = new XmlDocument();
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                    nsmgr.AddNamespace("d", "DAV:");
                    doc.LoadXml(ret);
                    XmlNode free = doc.SelectSingleNode("//d:quota-available-bytes", nsmgr);
                    XmlNode used = doc.SelectSingleNode("//d:quota-used-bytes", nsmgr);
                    long f, u;
                    if (free != null && used != null && long.TryParse(free.InnerText, out f) && long.TryParse(used.InnerText, out u))
                    {
                        SetTotalSpace(f + u);
                        Available = f;
                    }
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

        public ICredentials Credentials()
        {
            return new NetworkCredential(login, password);
        }

        // The server URL without the trailing "/": item URLs are BaseUri() + Id.
        public string BaseUri()
        {
            return server.TrimEnd('/');
        }

        // What precedes an Id in a Destination header: the server's path, or "" once the server wants full URLs there.
        public string DestinationPrefix()
        {
            return oldServer ? "" : basePath;
        }

        // True once the server has refused a Destination path (400): BaseUri() then prefixes it.
        public bool IsOldServer()
        {
            return oldServer;
        }

        public void SetOldServer(bool value)
        {
            oldServer = value;
        }

        // The Id of a PROPFIND href: its path below the server URL, starting with "/".
        public string GetRelativePath(string href)
        {
            string path = href;
            int scheme = path.IndexOf("://");
            if (scheme >= 0)
            {
                path = path.Substring(path.IndexOf('/', scheme + 3));
            }
            if (basePath.Length > 0 && path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(basePath.Length);
            }
            return path.StartsWith("/") ? path : "/" + path;
        }

        public bool IgnoresDisplayName()
        {
            return false;
        }

        // The root folder with this Id, if any.
        public Folder GetFolder(string id)
        {
            return Children?.Find(f => f.Id == id);
        }

        // The link of an item: its URL on the server.
        public string GetUrl(StorageNode node)
        {
            return BaseUri() + node.Id;
        }

        // Thumbnail bytes: WebDAV has none.
        public byte[] Data(FileEntry file)
        {
            return null;
        }
    }
}
