// The SFTP account on a real sshd: login, quota and every explorer job through CloudFileService and TransferManager's queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using CloudClipboard;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using CydeTro.Tests.Servers;
using Folders;
using Http;
using ProcessState;
using StatusEvents;
using Transfers;
using Xunit;

namespace CydeTro.Tests
{
    [Collection("Servers")]
    public class SftpTests
    {
        private static readonly Lazy<bool> queue = new Lazy<bool>(() => { TransferManager.GetInstance().Start(); return true; });
        private readonly ServersFixture f;
        private readonly string dir;

        public SftpTests(ServersFixture f)
        {
            this.f = f;
            Sandbox.Ensure();
            _ = queue.Value;
            dir = f.Ssh.NewFolder("sftp");
        }

        // A disk holding one SFTP account with the login a sign-in stores, connected as the explorer connects it.
        private CloudFileService Connect(string password = SshServer.Password, string keyFile = "")
        {
            var account = new AccountInfo { Provider = "SFTP", Name = SshServer.User };
            account.SetProperty("SFTP.Server", JsonEncoder.EncodeString("127.0.0.1"));
            account.SetProperty("SFTP.Port", f.Ssh.Port.ToString());
            account.SetProperty("SFTP.Login", JsonEncoder.EncodeString(SshServer.User));
            account.SetProperty("SFTP.Password", JsonEncoder.EncodeString(password));
            account.SetProperty("SFTP.KeyFile", JsonEncoder.EncodeString(keyFile));
            var disk = TransferManager.GetInstance().GetPendingTasks();
            disk.OnDriveAdded(account);
            var service = TransferManager.GetInstance().GetManagerForProvider(disk);
            service.Connect();
            return service;
        }

        // Opens a folder as the explorer pane does: loaded in the background, shown when the service reports back.
        private static Folder Open(CloudFileService service, string path)
        {
            Folder folder = service.GetFile("root" + path);
            var loaded = new ManualResetEventSlim();
            ChildStatusHandler done = (f, data, ok) => { if (f == folder && ok) loaded.Set(); };
            service.Completed += done;
            service.RunInBackground(folder, null);
            Assert.True(loaded.Wait(30000));
            service.Completed -= done;
            return folder;
        }

        // Runs an explorer action and waits (bounded) for the tasks it put on the queue to finish.
        private static void Queued(Action action)
        {
            var tree = TransferManager.GetInstance().GetSettings();
            List<TransferTask> before;
            lock (tree.RootTasks) before = tree.RootTasks.ToList();
            action();
            List<TransferTask> added;
            lock (tree.RootTasks) added = tree.RootTasks.Except(before).ToList();
            Assert.NotEmpty(added);
            var until = DateTime.UtcNow.AddSeconds(30);
            while (added.Any(t => t.State != TaskState.Completed) && DateTime.UtcNow < until) Thread.Sleep(100);
            Assert.All(added, t => Assert.True(t.State == TaskState.Completed, t.GetType().Name + " " + t.State + " " + t.GetErrorMessage()));
        }

        private static void Drop(Folder target, DataObject data, DragDropEffects effect) =>
            CloudFileService.HandleDrop(target, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, effect), false, false);

        [Fact]
        public void ConnectsListsAndReadsQuota()
        {
            File.WriteAllText(dir + "/a.txt", "hello");
            Directory.CreateDirectory(dir + "/sub");
            var service = Connect();
            Assert.True(service.Connected);
            var folder = Open(service, dir);
            Assert.Equal(new[] { "a.txt" }, folder.GetFiles().Select(x => x.Name));
            Assert.Equal(new[] { "sub" }, folder.GetSubFolders().Select(x => x.Name));
            Assert.Equal(5, folder.GetFiles()[0].Size);
            var disk = new DriveInfo(dir);
            Assert.Equal(disk.TotalSize, service.Provider.GetUsedSpace());
            Assert.InRange(service.Provider.Available, disk.AvailableFreeSpace - (1 << 26), disk.AvailableFreeSpace + (1 << 26));
        }
    }
}
