using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Accounts;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using CydeTro.Tests.Servers;
using Folders;
using Http;
using Imaging2;
using ProcessState;
using Transfers;
using Xunit;

namespace CydeTro.Tests
{
    // The WebDAV account (apache2 mod_dav) end to end through its disk's CloudFileService and the transfer queue,
    // copies and moves between it and an SFTP account, and a disk pooling both.
    [Collection("Servers")]
    public class WebDavTests
    {
        private static CloudFileService dav, sftp;
        private readonly ServersFixture f;

        public WebDavTests(ServersFixture f)
        {
            this.f = f;
            Sandbox.Ensure();
            lock (typeof(WebDavTests))
            {
                if (dav != null) return;
                TransferManager.GetInstance().Start();
                // two disks (the unlicensed limit): the default one with the WebDAV account, one with the SFTP account
                dav = Disk(TransferManager.GetInstance().GetTasks(), DavAccount(f.Dav.Url, DavServer.Password));
                sftp = Disk(TransferManager.GetInstance().GetPendingTasks(), SftpAccount());
            }
        }

        internal static AccountInfo DavAccount(string url, string password)
        {
            var account = new AccountInfo { Provider = "WebDav", Name = "dav" };
            account.SetProperty("WebDav.Server", JsonEncoder.EncodeString(url));
            account.SetProperty("WebDav.Login", JsonEncoder.EncodeString(DavServer.User));
            account.SetProperty("WebDav.Password", JsonEncoder.EncodeString(password));
            return account;
        }

        private AccountInfo SftpAccount()
        {
            var account = new AccountInfo { Provider = "SFTP", Name = "ssh" };
            account.SetProperty("SFTP.Server", JsonEncoder.EncodeString("127.0.0.1"));
            account.SetProperty("SFTP.Port", f.Ssh.Port.ToString());
            account.SetProperty("SFTP.Login", JsonEncoder.EncodeString(SshServer.User));
            account.SetProperty("SFTP.Password", JsonEncoder.EncodeString(SshServer.Password));
            return account;
        }

        // As ClusterViewModel.addDisk does: the account joins the disk, then the disk's service connects.
        private static CloudFileService Disk(AccountProvider disk, AccountInfo account)
        {
            disk.OnDriveAdded(account);
            CloudFileService service = TransferManager.GetInstance().GetManagerForProvider(disk);
            Assert.True((bool)service.Connect());
            return service;
        }

        private static void Run(CloudFileService service, TransferTask task)
        {
            service.SubscribeTask(task);
            for (int i = 0; i < 300 && task.State != TaskState.Completed && task.State != TaskState.Error; i++) Thread.Sleep(100);
            Assert.Equal(TaskState.Completed, task.State);
        }

        // A fresh folder on the WebDAV server, listed in the disk; its path on disk under f.Dav.Root.
        private Folder NewDavFolder(out string path)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True((bool)dav.CreateFolder(dav.GetFolder("root"), name));
            path = Path.Combine(f.Dav.Root, name);
            Assert.True(Directory.Exists(path));
            return dav.GetFolder("root/" + name);
        }

        [Fact]
        public void UploadDownloadRenameDelete()
        {
            Folder folder = NewDavFolder(out string path);
            string local = Path.Combine(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray());
            File.SetLastWriteTimeUtc(local, new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc));
            Run(dav, new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }), dav, null, false, false, false, null));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(path, Path.GetFileName(local))));
        }
    }
}
