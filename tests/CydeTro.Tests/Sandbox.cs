using System;
using System.IO;
using ProductServer;

// The program keeps one settings file and one transfer queue per process: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CydeTro.Tests
{
    // One settings folder and one product web server for the whole test run.
    internal static class Sandbox
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cydetro-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly ProductWebServer Web;

        static Sandbox()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Environment.SetEnvironmentVariable("APPDATA", Folder);
            Web = new ProductWebServer();
            Web.Redirect("www.filesync-app.example", "download.filesync-app.example");
            new ServiceLocation.ViewModelLocator(); // as App.xaml's resources do at start: the update check's answer goes to the locator's UpdateViewModel
        }

        public static void Ensure()
        {
        }

        private static bool queueStarted;

        // The program starts TransferManager (disks and the queue thread) once, at its start; so do the tests.
        public static void StartQueue()
        {
            Ensure();
            lock (Folder)
            {
                if (!queueStarted) CloudTransfer2.TransferManager.GetInstance().Start();
                queueStarted = true;
            }
        }
    }
}
