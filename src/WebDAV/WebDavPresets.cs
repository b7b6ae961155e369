// The WebDAV preset accounts (missing from the first commit): each a WebDAV provider with its own name, icons and fixed server URL.
using CloudWebDav.Properties;

namespace WebDavProviders
{
    public class MagentaCloudProvider : WebDavProviderBase
    {
        public MagentaCloudProvider()
        {
            Name = "Magenta Cloud";
            SetThumbnail(Resources.GetFaviconMagenta());
            SetThumbnailLarge(Resources.GetFavicon32Magenta());
            SetPreviewImage(Resources.GetFavicon48Magenta());
        }

        protected override string PresetUrl(string user)
        {
            return "https://webdav.magentacloud.de/";
        }
    }

    public class StackProvider : WebDavProviderBase
    {
        public StackProvider()
        {
            Name = "Stack";
            SetThumbnail(Resources.GetFaviconStack());
            SetThumbnailLarge(Resources.GetFavicon32Stack());
            SetPreviewImage(Resources.GetFavicon48Stack());
        }

        // Each STACK account has its own host, named after the user.
        protected override string PresetUrl(string user)
        {
            return "https://" + user + ".stackstorage.com/remote.php/webdav/";
        }
    }

    public class AdriveProvider : WebDavProviderBase
    {
        public AdriveProvider()
        {
            Name = "Adrive";
            SetThumbnail(Resources.GetFaviconAdrive());
            SetThumbnailLarge(Resources.GetFavicon32Adrive());
            SetPreviewImage(Resources.GetFavicon48Adrive());
        }

        protected override string PresetUrl(string user)
        {
            return "https://webdav.adrive.com/";
        }
    }

    public class MailComProvider : WebDavProviderBase
    {
        public MailComProvider()
        {
            Name = "Mail.com";
            SetThumbnail(Resources.GetFaviconMail());
            SetThumbnailLarge(Resources.GetFavicon32Mail());
            SetPreviewImage(Resources.GetFavicon48Mail());
        }

        protected override string PresetUrl(string user)
        {
            return "https://webdav.mail.com/";
        }
    }

    public class DattodriveProvider : WebDavProviderBase
    {
        public DattodriveProvider()
        {
            Name = "Dattodrive";
            SetThumbnail(Resources.GetFaviconDattodrive());
            SetThumbnailLarge(Resources.GetFavicon32Dattodrive());
            SetPreviewImage(Resources.GetFavicon48Dattodrive());
        }

        protected override string PresetUrl(string user)
        {
            return "https://webdav.dattodrive.com/";
        }
    }
}
