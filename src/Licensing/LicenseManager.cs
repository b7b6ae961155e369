// The Pro licence (missing from the first commit): no trial, and no key is ever made here.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using AppSettings;
using Shared.Helpers;

namespace Licensing
{
    // Pro licence: active only while the licence server accepts the stored key. No trial, no local keys.
    static class LicenseManager
    {
        public static string ProductName
        {
            get { return CommonHelpers.GetProductName() + " Pro"; }
        }

        // End of the licence as the server last confirmed it (DateTime.MaxValue: no end).
        public static DateTime LastChecked
        {
            get
            {
                DateTime d;
                return DateTime.TryParse(Settings.GetString("LicenseUntil"), CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
            }
        }

        private static AppPaths Settings
        {
            get { return SettingsStore.GetInstance().settingsFile; }
        }

        public static bool IsActivated()
        {
            return Settings.GetBool("LicenseActivated") && LastChecked >= DateTime.Now;
        }

        // "OK" when the server accepted the key, else the reason.
        public static string Activate(string key)
        {
            key = key.Trim();
            string answer = Ask(CommonHelpers.GetActivateUrl(), key);
            if (!Accepted(answer))
            {
                return answer;
            }
            Settings.SetValue("LicenseKey", key);
            Settings.Save();
            return "OK";
        }

        // Asks the server again about the stored key; the activation ends when it is refused or unreachable.
        public static void Refresh()
        {
            string key = Settings.GetString("LicenseKey");
            if (string.IsNullOrEmpty(key) || !Accepted(Ask(CommonHelpers.GetCheckLicenseUrl(), key)))
            {
                Settings.SetValue("LicenseActivated", false);
            }
            Settings.Save();
        }

        // Accepted only when the first line of the answer is exactly "OK"; an optional second line is the end date (yyyy-MM-dd).
        private static bool Accepted(string answer)
        {
            string[] lines = answer.Split('\n');
            if (lines[0].TrimEnd('\r') != "OK")
            {
                return false;
            }
            DateTime until;
            if (lines.Length < 2 || !DateTime.TryParseExact(lines[1].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out until))
            {
                until = DateTime.MaxValue;
            }
            Settings.SetValue("LicenseUntil", until.ToString("s", CultureInfo.InvariantCulture));
            Settings.SetValue("LicenseActivated", true);
            return true;
        }

        // POSTs key and machine id; returns the answer, or the error message when the server can't be reached.
        private static string Ask(string url, string key)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    byte[] id = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName));
                    NameValueCollection form = new NameValueCollection { { "key", key }, { "machine", BitConverter.ToString(id).Replace("-", "") } };
                    return Encoding.UTF8.GetString(client.UploadValues(url, form));
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
