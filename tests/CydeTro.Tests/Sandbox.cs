using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using CloudClipboard;
using CloudDrive.Sync;
using CloudTransfer2;
using FileSystem;
using Folders;
using Core;
using Imaging2;
using ProcessState;
using ProductServer;
using Transfers;
using Xunit;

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

    // What the account tests share: a disk connected for an account, bounded waits, tasks run through a disk's service, local files, drops.
    internal static class Jobs
    {
        // As ClusterViewModel.addDisk does: the account joins the disk (by default a new one), then the disk's service connects.
        public static CloudFileService Disk(AccountProvider disk, AccountInfo account)
        {
            disk.OnDriveAdded(account);
            CloudFileService service = TransferManager.GetInstance().GetManagerForProvider(disk);
            Assert.True((bool)service.Connect());
            return service;
        }

        public static CloudFileService Disk(AccountInfo account) => Disk(TransferManager.GetInstance().GetPendingTasks(), account);

        // Waits (bounded) until done holds, pumping the window messages when asked.
        private static bool Until(Func<bool> done, int seconds, bool pump)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < until;)
            {
                if (pump) Application.DoEvents();
                Thread.Sleep(50);
            }
            return done();
        }

        public static void WaitFor(Func<bool> done, bool pump = false) => Assert.True(Until(done, 60, pump));

        public static void Run(CloudFileService service, TransferTask task)
        {
            service.SubscribeTask(task);
            Until(() => task.State == TaskState.Completed || task.State == TaskState.Error, 120, false);
            Assert.True(task.State == TaskState.Completed, task.State + " " + task.GetErrorMessage());
        }

        // A red picture of that size, saved in that format.
        public static byte[] Picture(int width, int height, ImageFormat format)
        {
            using (var image = new Bitmap(width, height))
            using (var bytes = new MemoryStream())
            {
                using (var g = Graphics.FromImage(image)) g.Clear(Color.Red);
                image.Save(bytes, format);
                return bytes.ToArray();
            }
        }

        // Whether the file list's thumbnail cache shows the file's picture (its worker reports on this thread's message loop).
        public static bool ThumbnailShown(FileEntry file)
        {
            var cache = new ThumbnailCache.IconCache2(SizeModel.IconSize.Large);
            bool shown = false;
            cache.IconLoaded += (node, ok, index) => shown = ok;
            cache.GetIconIndex(file);
            return Until(() => shown, 10, true);
        }

        public static byte[] Bytes(int size, int seed = 7) => Enumerable.Range(0, size).Select(i => (byte)(i * seed)).ToArray();

        // A local file of the data, last written at modified (UTC).
        public static string Local(byte[] data, DateTime modified)
        {
            string local = Path.Combine(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, data);
            File.SetLastWriteTimeUtc(local, modified);
            return local;
        }

        // As FileListView drops the explorer's own items, dragged with copy or move allowed.
        public static void Drop(Folder target, IEnumerable<StorageNode> items, DragDropEffects effect) =>
            CloudFileService.HandleDrop(target, new DragEventArgs((DataObject)ClipboardService.Instance.CreateDragData(items.ToList()), 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, effect), false, false);
    }
}
