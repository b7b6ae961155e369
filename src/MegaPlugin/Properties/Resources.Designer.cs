// The Mega provider's images (missing from the first commit): blank placeholders in Resources.resx beside this file.
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace CloudMega.Properties
{
    internal class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("CloudMega.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap MegaIcon() => (Bitmap)ResourceManager.GetObject("mega_16", resourceCulture);

        internal static Bitmap MegaIconLarge() => (Bitmap)ResourceManager.GetObject("mega_32", resourceCulture);

        internal static Bitmap MegaPreview() => (Bitmap)ResourceManager.GetObject("mega_48", resourceCulture);

        internal static Bitmap MegaLogo() => (Bitmap)ResourceManager.GetObject("mega_logo", resourceCulture);
    }
}
