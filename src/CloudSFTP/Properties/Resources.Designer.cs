using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;
namespace CloudSFTP.Properties
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	[DebuggerNonUserCode]
	internal class Resources
	{
		internal Resources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager LocalizedResources
		{
			get
			{
				if (object.ReferenceEquals(Resources.resourceMan, null))
				{
					Resources.resourceMan = new ResourceManager("CloudClient.Clouds.CloudSFTP.Properties.Resources", typeof(Resources).Assembly);
				}
				return Resources.resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			set
			{
				Resources.resourceCulture = value;
			}
		}

		internal static Bitmap GetFavicon16()
		{
			return (Bitmap)Resources.LocalizedResources.GetObject("favicon_16_sftp", Resources.resourceCulture);
		}

		internal static Bitmap GetFavicon32()
		{
			return (Bitmap)Resources.LocalizedResources.GetObject("favicon_32_sftp", Resources.resourceCulture);
		}

		internal static Bitmap GetFavicon48()
		{
			return (Bitmap)Resources.LocalizedResources.GetObject("favicon_48_sftp", Resources.resourceCulture);
		}

		internal static Bitmap GetFavicon64()
		{
			return (Bitmap)Resources.LocalizedResources.GetObject("favicon_64_sftp", Resources.resourceCulture);
		}

		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;
	}
}
