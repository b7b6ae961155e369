// Added: the OneDrive provider's images (the first commit names them, no file held them); blank placeholders in Resources.resx beside it.
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace CloudOneDrive.Properties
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
                    resourceMan = new ResourceManager("CloudOneDrive.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap OneDriveSmall => (Bitmap)ResourceManager.GetObject("OneDriveSmall", resourceCulture);

        internal static Bitmap OneDriveLarge => (Bitmap)ResourceManager.GetObject("OneDriveLarge", resourceCulture);

        internal static Bitmap OneDrivePreview => (Bitmap)ResourceManager.GetObject("OneDrivePreview", resourceCulture);

        internal static Bitmap OneDriveLogin => (Bitmap)ResourceManager.GetObject("OneDriveLogin", resourceCulture);
    }
}
