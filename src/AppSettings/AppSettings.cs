/*
 * Provides one shared settings store backed by an XML file named after the lowercased product
 * name, and attaches two handlers to that file's events. OnDefaultValueRequested supplies a
 * default when a key is asked for with no value, and OnSettingChanged pushes proxy and speed-limit
 * changes to the helpers that use them. The file object is created and both handlers are attached
 * in the constructor, so they are in place before any caller reaches the store through
 * GetInstance.
 */
using System;
using System.Globalization;
using Shared.Helpers;

namespace AppSettings
{
    class SettingsStore
    {
        /// <summary>
        /// Created by the static initializer and never reassigned, so GetInstance returns the same
        /// non-null object on every call.
        /// </summary>
        private static SettingsStore instance = new SettingsStore();
        public static SettingsStore GetInstance()
        {
            return instance;
        }
        public AppPaths settingsFile;
        public bool IsReady;
        public bool IsSyncing;
        public bool IsDirty;
        public bool IsPaused;
        public SettingsStore()
        {
            IsReady = false;
            IsDirty = false;
            IsPaused = false;
            // The first argument is passed empty. The file name is the product name in lower case
            // plus ".xml", so a product name "Foo" gives "foo.xml".
            settingsFile = new AppPaths("", CommonHelpers.GetProductName().ToLower() + ".xml");
            settingsFile.DefaultValueRequested += OnDefaultValueRequested;
            settingsFile.SettingChanged += OnSettingChanged;
        }

        /// <summary>
        /// Proxy keys reapply the credentials and return. For each speed-limit pair, the half that
        /// changed comes from the event and the other half is reread from the file, so SetLimit
        /// always gets both the current flag and the current limit. For example, setting
        /// DownloadSpeedLimit to 300 while EnableDownloadSpeedLimit is false calls SetLimit(false,
        /// 300). Any other key is ignored.
        /// </summary>
        private void OnSettingChanged(object sender1, SettingChangedArgs e1)
        {
            if (e1.Key == "DefailtProxyAuth" || e1.Key == "ProxyUser" || e1.Key == "ProxyPass")
            {
                CommonHelpers.ApplyProxyCredentials();
                return;
            }
           if(e1.Key=="EnableDownloadSpeedLimit")
            {
                // These unboxing casts need the new value boxed as exactly bool or int. Any other
                // type, such as a boxed long, throws InvalidCastException.
                BandwidthThrottle.GetInstance().SetLimit((bool)e1.GetValue(), settingsFile.GetInt("DownloadSpeedLimit"));
            }
            else if (e1.Key == "DownloadSpeedLimit")
            {
                BandwidthThrottle.GetInstance().SetLimit(settingsFile.GetBool("EnableDownloadSpeedLimit"), (int)e1.GetValue());
            }
            else if (e1.Key == "EnableUploadSpeedLimit")
            {
                ProgressReporter.GetInstance().SetLimit((bool)e1.GetValue(), settingsFile.GetInt("UploadSpeedLimit"));
            }
            else if (e1.Key == "UploadSpeedLimit")
            {
                ProgressReporter.GetInstance().SetLimit(settingsFile.GetBool("EnableUploadSpeedLimit"), (int)e1.GetValue());
            }
        }
        /// <summary>
        /// Sets e.Value only for the keys listed, and any other key leaves e.Value as it was. Both
        /// speed limits default to 700, with their enable flags off.
        /// </summary>
        private void OnDefaultValueRequested(object sender, SettingRequestArgs e)
        {
            string key = e.Key;
            switch (key)
            {
                case "DefailtProxyAuth":
                    e.Value = true;
                    break;
                case "ProxyUser":
                    e.Value = "";
                    break;
                case "ProxyPass":
                    e.Value = "";
                    break;
                case "EnableDownloadSpeedLimit":
                    e.Value = false;
                    break;
                case "DownloadSpeedLimit":
                    e.Value = 700;
                    break;
                case "EnableUploadSpeedLimit":
                    e.Value = false;
                    break;
                case "UploadSpeedLimit":
                    e.Value = 700;
                    break;
                case "Theme":
                    e.Value = "Colorful.Blue";
                    break;
                case "Language":
                    // Uses the current culture's name at the time of the request, such as "en-US".
                    e.Value = CultureInfo.CurrentCulture.Name;
                    break;
                case "ConcurrentDownloads":
                    e.Value = 5;
                    break;
                case "ConcurrentUploads":
                    e.Value = 5;
                    break;
                case "DeleteNoBin":
                    e.Value = false;
                    break;
                case "ConcurrentDownloadsPerSite":
                    e.Value = 4;
                    break;
                case "ConcurrentUploadsPerSite":
                    e.Value = 4;
                    break;
                case "Retries":
                    e.Value = 30;
                    break;
                case "LocalTreeVisible":
                    e.Value = true;
                    break;
                case "OnePanel":
                    e.Value = false;
                    break;
                case "SaveLogs":
                    e.Value = false;
                    break;
                case "DetailedLog":
                    e.Value = false;
                    break;
                case "LogFolder":
                    // The log folder defaults to the directory of the settings file.
                    e.Value = instance.settingsFile.GetDirectory();
                    break;
                case "ClearCompleted":
                    e.Value = 1;
                    break;
                case "EnableParallelChunks":
                    e.Value = false;
                    break;
                case "SimultaneousUploads":
                    e.Value = 5;
                    break;
                case "EnableCommandLine":
                    e.Value = false;
                    break;
                case "CommandLinePassword":
                    e.Value = "";
                    break;
                case "LastVersioncheck":
                    // The minimum date is stored as text, formatted with the current culture.
                    e.Value = DateTime.MinValue.ToString();
                    break;
                default:
                    break;
            }

        }
    }
}
