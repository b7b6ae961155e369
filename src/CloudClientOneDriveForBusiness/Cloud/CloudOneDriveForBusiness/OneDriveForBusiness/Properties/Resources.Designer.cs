namespace CloudClientOneDriveForBusiness.Properties {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager LocalizedResources {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CloudClient.Clouds.CloudOneDriveForBusiness.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            set {
                resourceCulture = value;
            }
        }

        internal static global::System.Drawing.Bitmap OneDriveIcon32() {
            object obj = LocalizedResources.GetObject("_32_onedrive", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }

        internal static global::System.Drawing.Bitmap FaviconSkyDrive16() {
            object obj = LocalizedResources.GetObject("favicon__sky_drive_16x16", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }

        internal static global::System.Drawing.Bitmap FaviconSharePoint32() {
            object obj = LocalizedResources.GetObject("favicon_32_sharepoint", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }

        internal static global::System.Drawing.Bitmap FaviconOneDrive48() {
            object obj = LocalizedResources.GetObject("favicon_48_onedrive", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }

        internal static global::System.Drawing.Bitmap FaviconSharePoint48() {
            object obj = LocalizedResources.GetObject("favicon_48_sharepoint", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }

        internal static global::System.Drawing.Bitmap FaviconSharePointSmall() {
            object obj = LocalizedResources.GetObject("favicon_sharepoint", resourceCulture);
            return ((global::System.Drawing.Bitmap)(obj));
        }

        internal static global::System.Drawing.Icon FaviconOneDriveIcon() {
            object obj = LocalizedResources.GetObject("favicononedrive", resourceCulture);
            return ((global::System.Drawing.Icon)(obj));
        }

        internal static global::System.Drawing.Icon FaviconSharePointIcon() {
            object obj = LocalizedResources.GetObject("faviconsharepoint", resourceCulture);
            return ((global::System.Drawing.Icon)(obj));
        }
    }
}
