using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Accounts;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using CydeTro.Tests.Servers;
using FileSystem;
using Folders;
using Http;
using Imaging2;
using ProcessState;
using Transfers;
using Xunit;
using static CydeTro.Tests.Jobs;

namespace CydeTro.Tests
{
    // The WebDAV account (apache2 mod_dav) end to end through its disk's CloudFileService and the transfer queue,
    // copies and moves between it and an SFTP account, and a disk pooling both.
    [Collection("Servers")]
    public class WebDavTests
    {
        internal static CloudFileService dav, sftp;
        private readonly ServersFixture f;

        public WebDavTests(ServersFixture f)
        {
            this.f = f;
            Sandbox.Ensure();
            lock (typeof(WebDavTests))
            {
                if (dav != null) return;
                Sandbox.StartQueue();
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

        // A fresh folder on the WebDAV server, listed in the disk; its path on disk under f.Dav.Root.
        private Folder NewDavFolder(out string path)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True((bool)dav.CreateFolder(dav.GetFolder("root"), name));
            path = Path.Combine(f.Dav.Root, name);
            Assert.True(Directory.Exists(path));
            return dav.GetFolder("root/" + name);
        }

        // Files the test writes belong to the server's user, as if uploaded.
        private static void Own(string path, string user) => Processes.Run("chown", "-R " + user + " " + path);

        private static string Put(string folder, string name, int size)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Bytes(size));
            return path;
        }

        // A fresh folder on the SFTP server, and its merged folder in the SFTP disk.
        private Folder NewSftpFolder(out string path)
        {
            path = f.Ssh.NewFolder("x");
            Assert.True(sftp.GetFolder("root/home/cydetro").IsLoaded());
            return sftp.GetFolder("root" + path);
        }

        [Fact]
        public void CreateFolderListsServerItems()
        {
            Folder folder = NewDavFolder(out string path);
            Directory.CreateDirectory(Path.Combine(path, "sub dir"));
            Put(path, "a b.txt", 10);
            Own(path, "www-data");
            Assert.True(folder.IsLoaded());
            Assert.Equal(new[] { "sub dir" }, folder.GetSubFolders().Select(d => d.Name));
            Assert.Equal(10, Assert.Single(folder.GetFiles(), x => x.Name == "a b.txt").Size);
        }

        [Fact]
        public void UploadPutsFileAndSetsModifiedTime()
        {
            Folder folder = NewDavFolder(out string path);
            string local = Put(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N"), 70000);
            var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(local, time);
            Run(dav, new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }), dav, null, false, false, false, null));
            string name = Path.GetFileName(local);
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(path, name)));
            using (var client = new System.Net.WebClient { Credentials = new System.Net.NetworkCredential(DavServer.User, DavServer.Password) })
            {
                client.Headers.Add("Depth", "0");
                string props = client.UploadString(f.Dav.Url + Path.GetFileName(path) + "/" + name, "PROPFIND", "");
                Assert.Contains(">" + (long)(time - new DateTime(1970, 1, 1)).TotalSeconds + "</", props);
            }
        }

        [Fact]
        public void DownloadResumesPartWithRange()
        {
            Folder folder = NewDavFolder(out string path);
            byte[] data = File.ReadAllBytes(Put(path, "big.bin", 200000));
            Own(path, "www-data");
            Assert.True(folder.IsLoaded());
            string target = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(target, "big.bin.part"), new byte[5000]); // a download stopped after 5000 bytes
            var file = (FileEntry)dav.getEntity("root/" + Path.GetFileName(path) + "/big.bin");
            Run(dav, new CloudFileDownloads.SingleFileDownloadTask(file, target, new FileCopyResolution.FileCopyResolver(target, new List<StorageNode> { file }), null, false));
            byte[] got = File.ReadAllBytes(Path.Combine(target, "big.bin"));
            Assert.Equal(new byte[5000].Concat(data.Skip(5000)), got); // only the rest was fetched
        }

        [Fact]
        public void RenameFileAndFolder()
        {
            Folder folder = NewDavFolder(out string path);
            Directory.CreateDirectory(Path.Combine(path, "d"));
            Put(path, "f.txt", 5);
            Put(Path.Combine(path, "d"), "x+1 #1.txt", 1);
            Own(path, "www-data");
            Assert.True(folder.IsLoaded());
            dav.RenameItem(folder.FindFile("f.txt"), "g #1.txt");
            dav.RenameItem(folder.FindSubFolder("d"), "e 2");
            WaitFor(() => File.Exists(Path.Combine(path, "g #1.txt")) && Directory.Exists(Path.Combine(path, "e 2")));
            Assert.False(File.Exists(Path.Combine(path, "f.txt")) || Directory.Exists(Path.Combine(path, "d")));
            // a renamed folder and its files keep the server's escaping in their paths; a '+' in a name stays a '+'
            WaitFor(() => folder.FindSubFolder("e 2") != null);
            Folder e = folder.FindSubFolder("e 2");
            Assert.True(e.IsLoaded());
            Assert.True((bool)e.Rename("e #3"));
            Assert.True((bool)e.FindFile("x+1 #1.txt").Rename("y.txt"));
            Assert.True(File.Exists(Path.Combine(path, "e #3", "y.txt")));
        }

        [Fact]
        public void MoveAndCopyWithinAccount()
        {
            Folder folder = NewDavFolder(out string path);
            Directory.CreateDirectory(Path.Combine(path, "to"));
            Directory.CreateDirectory(Path.Combine(path, "d"));
            Put(Path.Combine(path, "d"), "in.txt", 3);
            Put(path, "m.txt", 4);
            Put(path, "c.txt", 5);
            Own(path, "www-data");
            Assert.True(folder.IsLoaded());
            Folder to = folder.FindSubFolder("to");
            Run(dav, new Transfers.Links.LinkDownloadTask(folder.FindFile("m.txt"), to, dav));
            Run(dav, new Transfers.Copying.BasicTaskVariantB(folder.FindFile("c.txt"), to, dav));
            Run(dav, new Transfers.Copying.BasicTaskVariantB(folder.FindSubFolder("d"), to, dav));
            Assert.False(File.Exists(Path.Combine(path, "m.txt")));
            Assert.Equal(4, new FileInfo(Path.Combine(path, "to/m.txt")).Length);
            Assert.Equal(5, new FileInfo(Path.Combine(path, "to/c.txt")).Length);
            Assert.True(File.Exists(Path.Combine(path, "c.txt")) && File.Exists(Path.Combine(path, "to/d/in.txt")) && File.Exists(Path.Combine(path, "d/in.txt")));
        }

        [Fact]
        public void DeleteFileAndFolder()
        {
            Folder folder = NewDavFolder(out string path);
            Directory.CreateDirectory(Path.Combine(path, "d"));
            Put(Path.Combine(path, "d"), "in.txt", 3);
            Put(path, "f.txt", 3);
            Own(path, "www-data");
            Assert.True(folder.IsLoaded());
            Run(dav, new CloudDownloads2.BatchDownloadTask(new StorageNode[] { folder.FindFile("f.txt"), folder.FindSubFolder("d") }, dav));
            WaitFor(() => !File.Exists(Path.Combine(path, "f.txt")) && !Directory.Exists(Path.Combine(path, "d")));
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var drive = TransferManager.GetInstance().GetTaskEvents().FindDrive("WebDav");
            Assert.False(drive.Connect(DavAccount(f.Dav.Url, "wrong")));
            Assert.True(drive.Connect(DavAccount(f.Dav.Url, DavServer.Password)));
        }

        [Fact]
        public void CopyFileWebDavToSftp()
        {
            Folder from = NewDavFolder(out string davPath);
            byte[] data = File.ReadAllBytes(Put(davPath, "c.bin", 30000));
            Own(davPath, "www-data");
            Assert.True(from.IsLoaded());
            Folder to = NewSftpFolder(out string sshPath);
            FileEntry file = from.FindFile("c.bin");
            Run(sftp, new Transfers.Copying.FileTransferTask(file, to, new FolderCopyResolution.FolderCopyResolver(to, new List<StorageNode> { file }), sftp, null, false, null));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(sshPath, "c.bin")));
            Assert.True(File.Exists(Path.Combine(davPath, "c.bin")));
        }

        [Fact]
        public void MoveFileSftpToWebDav()
        {
            Folder from = NewSftpFolder(out string sshPath);
            byte[] data = File.ReadAllBytes(Put(sshPath, "m.bin", 30000));
            Own(sshPath, SshServer.User);
            Assert.True(from.IsLoaded());
            Folder to = NewDavFolder(out string davPath);
            FileEntry file = from.FindFile("m.bin");
            Run(dav, new Transfers.Copying.FileTransferTask(file, to, new FolderCopyResolution.FolderCopyResolver(to, new List<StorageNode> { file }), dav, null, true, null));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(davPath, "m.bin")));
            WaitFor(() => !File.Exists(Path.Combine(sshPath, "m.bin")));
        }

        // A folder with a file and a subfolder with a file, copied (or moved) into another account's folder.
        private CloudTransfer.FolderTransferTask TransferFolder(Folder from, string fromPath, CloudFileService target, Folder to, string toPath, bool move)
        {
            Directory.CreateDirectory(Path.Combine(fromPath, "tree/sub"));
            Put(Path.Combine(fromPath, "tree"), "a.txt", 11);
            Put(Path.Combine(fromPath, "tree/sub"), "b.txt", 12);
            Own(fromPath, fromPath.StartsWith(f.Dav.Root) ? "www-data" : SshServer.User);
            Assert.True(from.IsLoaded());
            Folder tree = from.FindSubFolder("tree");
            var task = new CloudTransfer.FolderTransferTask(tree, to, new FolderCopyResolution.FolderCopyResolver(to, new List<StorageNode> { tree }), target, move);
            target.SubscribeTask(task);
            WaitFor(() => task.SubTasks != null && !task.IsUnfinished()); // the folder task is done when its file tasks are
            Assert.Equal(11, new FileInfo(Path.Combine(toPath, "tree/a.txt")).Length);
            Assert.Equal(12, new FileInfo(Path.Combine(toPath, "tree/sub/b.txt")).Length);
            WaitFor(() => File.Exists(Path.Combine(fromPath, "tree/a.txt")) != move && File.Exists(Path.Combine(fromPath, "tree/sub/b.txt")) != move
                && Directory.Exists(Path.Combine(fromPath, "tree")) != move); // a move ends with the source folder gone
            return task;
        }

        [Fact]
        public void CopyFolderSftpToWebDav()
        {
            Folder from = NewSftpFolder(out string sshPath);
            Folder to = NewDavFolder(out string davPath);
            var task = TransferFolder(from, sshPath, dav, to, davPath, false);
            task.Pause(); // a paused folder task shows it, and resumes
            Assert.True(task.CanResume());
            task.Resume();
            Assert.Equal(TaskState.Running, task.State);
        }

        [Fact]
        public void MoveFolderWebDavToSftp()
        {
            Folder from = NewDavFolder(out string davPath);
            Folder to = NewSftpFolder(out string sshPath);
            TransferFolder(from, davPath, sftp, to, sshPath, true);
        }

        // The SFTP disk pools a second WebDAV account (rooted at the server's "pool/") for this test.
        [Fact]
        public void PooledDiskListsPlacesAndDeletesOnEveryMember()
        {
            Folder sshFolder = NewSftpFolder(out string sshPath);
            string davPath = Path.Combine(f.Dav.Root, "pool" + sshPath);
            Directory.CreateDirectory(davPath);
            Put(sshPath, "s.txt", 1);
            Put(davPath, "d.txt", 2);
            Put(sshPath, "both.txt", 3);
            Put(davPath, "both.txt", 3);
            Own(f.Dav.Root, "www-data");
            Own(sshPath, SshServer.User);
            AccountProvider disk = (AccountProvider)sftp.Provider;
            AccountInfo pooled = DavAccount(f.Dav.Url + "pool/", DavServer.Password);
            disk.OnDriveAdded(pooled);
            try
            {
                Folder merged = sftp.GetFolder("root" + sshPath);
                Assert.True(merged.IsLoaded());
                Assert.Equal(new[] { "both.txt", "d.txt", "s.txt" }, merged.GetFiles().Select(x => x.Name).OrderBy(n => n));
                string local = Put(Sandbox.Folder, "new-" + Guid.NewGuid().ToString("N"), 100);
                Run(sftp, new CloudUpload2.UploadTask(merged, local, new FileCopyConflicts.CopyBatch(merged, new List<string> { local }), sftp, null, false, false, false, null));
                Assert.True(File.Exists(Path.Combine(sshPath, Path.GetFileName(local)))); // FirstDisk: the first member with room
                Assert.False(File.Exists(Path.Combine(davPath, Path.GetFileName(local))));
                Run(sftp, new CloudDownloads2.BatchDownloadTask(new StorageNode[] { merged.FindFile("both.txt") }, sftp));
                Assert.False(File.Exists(Path.Combine(sshPath, "both.txt")) || File.Exists(Path.Combine(davPath, "both.txt")));
            }
            finally
            {
                disk.OnDriveRemoved(pooled);
            }
        }
    }
}
