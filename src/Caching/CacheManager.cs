// Opens files downloaded to the temp folder with their associated program (missing from the first commit).
using System;
using System.Diagnostics;
using Logging;

namespace Caching
{
    internal class CacheManager
    {
        private static readonly CacheManager instance = new CacheManager();

        public static CacheManager GetInstance()
        {
            return instance;
        }

        public void OpenFile(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Error opening " + path + ": " + ex.Message);
            }
        }
    }
}
