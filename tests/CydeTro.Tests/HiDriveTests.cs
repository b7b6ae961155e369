// The HiDrive account against the stand-in of its API (stubs/HiDriveServer): token refresh, quota, and every explorer job
// through its disk's CloudFileService and the transfer queue, each checked in the stand-in's store.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Accounts;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using CloudClient.ClusterCloud;
using DiskAccounts;
using FileSystem;
using Folders;
using Imaging2;
using HiDriveServer;
using Http;
using ProcessState;
using Transfers;
using Xunit;
using static CydeTro.Tests.Jobs;

namespace CydeTro.Tests
{
    public class HiDriveTests
    {
        private static readonly HiDriveApiServer Server = new HiDriveApiServer();
        private static CloudFileService hd;

        public HiDriveTests()
        {
            lock (Server)
            {
                if (hd != null) return;
                Server.Redirect("api.hidrive.strato.com", "www.hidrive.strato.com");
                Sandbox.StartQueue();
                hd = Jobs.Disk(Account(false, out _));
            }
        }

        // An account as the sign-in leaves it: tokens under the keys the provider reads; stale: its access token has expired.
        private static AccountInfo Account(bool stale, out string refresh)
        {
            Server.IssueTokens(out string access, out refresh);
            var account = new AccountInfo { Provider = "HiDrive", Name = HiDriveApiServer.Alias };
            account.SetProperty("HiDrive.AccessToken", JsonEncoder.EncodeString(access));
            account.SetProperty("HiDrive.ExpireTime", DateTime.Now.AddMinutes(stale ? -1 : 60));
            account.SetProperty("HiDrive.RefreshToken", JsonEncoder.EncodeString(refresh));
            return account;
        }

        // A fresh folder in the store, as the disk lists it.
        private static Folder NewFolder(out HiDriveApiServer.Node node)
        {
            node = Server.Add(Server.Root, "t" + Guid.NewGuid().ToString("N").Substring(0, 8), null);
            Assert.True(hd.GetFolder("root").IsLoaded());
            return hd.GetFolder("root/" + node.Name);
        }

        private static void Run(TransferTask task) => Jobs.Run(hd, task);

        private static string Names(HiDriveApiServer.Node dir) => string.Join(",", Server.Children(dir).Select(n => n.Name));

        [Fact]
        public void StaleTokenIsRefreshedQuotaReadAndAccountKeptInAccountsXml()
        {
            AccountInfo account = Account(true, out string oldRefresh);
            var drive = TransferManager.GetInstance().GetTaskEvents().FindDrive("HiDrive");
            Assert.True(drive.Connect(account));
            Assert.False(Server.IsValidRefreshToken(oldRefresh));
            string refresh = JsonEncoder.DecodeString((string)account.FindProperty("HiDrive.RefreshToken"));
            Assert.True(Server.IsValidRefreshToken(refresh));
            Assert.True((DateTime)account.FindProperty("HiDrive.ExpireTime") > DateTime.Now.AddMinutes(50));
            Assert.True(drive.IsOnline()); // with the new access token: the old one has expired
            Assert.Equal(HiDriveApiServer.QuotaLimit, drive.GetTotalSpace());
            Assert.Equal(HiDriveApiServer.QuotaLimit - Server.Children(Server.Root).Sum(Size), drive.Available);

            var list = new ClustersList();
            AccountProvider cluster = list.AddCluster();
            Assert.True(((DiskCollection)cluster.GetSession()).AddAccount(account));
            list.Save();
            var member = ((DiskCollection)new ClustersList().FindById(cluster.Id.Value).GetSession()).GetAccountsView().Single();
            Assert.IsType<HiDrivePlugin.HiDriveProvider2>(member.Key);
            foreach (string key in new[] { "HiDrive.AccessToken", "HiDrive.RefreshToken" }) Assert.Equal(account.FindProperty(key), member.Value.FindProperty(key));
            Assert.InRange((DateTime)member.Value.FindProperty("HiDrive.ExpireTime") - (DateTime)account.FindProperty("HiDrive.ExpireTime"), TimeSpan.FromSeconds(-1), TimeSpan.Zero);
        }

        private static long Size(HiDriveApiServer.Node n) => n.IsDir ? Server.Children(n).Sum(Size) : n.Data.Length;

        // More than one page (4000 members a page); names come URL-encoded; mtime is the date shown, ctime the other.
        [Fact]
        public void ListsEveryPageWithNamesAndDates()
        {
            Folder folder = NewFolder(out var node);
            Server.Add(node, "sub dir", null);
            for (int i = 0; i < 4001; i++) Server.Add(node, "f" + i.ToString("D4") + " +%&.txt", new byte[i % 5]);
            Server.Children(node)[0].Ctime = 1000000000;
            Server.Children(node)[0].Mtime = 1500000000;
            Assert.True(folder.IsLoaded());
            Assert.Equal(new[] { "sub dir" }, folder.GetSubFolders().Select(d => d.Name));
            Assert.Equal(4001, folder.GetFiles().Count);
            FileEntry first = folder.FindFile("f0000 +%&.txt"), last = folder.FindFile("f4000 +%&.txt");
            Assert.Equal(0, first.Size);
            Assert.Equal(0, last.Size);
            Assert.Equal(4, folder.FindFile("f0004 +%&.txt").Size);
            Assert.Equal(new DateTime(2017, 7, 14, 2, 40, 0, DateTimeKind.Utc), first.GetModifiedAt());
            Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc), first.GetCreatedAt());
        }

        // A new folder is made on the server; a name the server already has (not yet listed) is refused there (409).
        [Fact]
        public void CreatesFolderAndRefusesTakenName()
        {
            Folder folder = NewFolder(out var node);
            Assert.True((bool)hd.CreateFolder(folder, "new dir"));
            Assert.True(Server.Find("/" + node.Name + "/new dir").IsDir);
            Server.Add(node, "taken", new byte[1]);
            Assert.False((bool)hd.CreateFolder(folder, "taken"));
            Assert.Equal("new dir,taken", Names(node));
        }

        [Fact]
        public void RenamesFileAndFolder()
        {
            Folder folder = NewFolder(out var node);
            Server.Add(Server.Add(node, "d", null), "in.txt", new byte[2]);
            Server.Add(node, "f.txt", new byte[3]);
            Assert.True(folder.IsLoaded());
            hd.RenameItem(folder.FindFile("f.txt"), "g #1.txt");
            hd.RenameItem(folder.FindSubFolder("d"), "e 2+");
            WaitFor(() => Names(node) == "e 2+,g #1.txt");
            Assert.Equal("in.txt", Names(Server.Find("/" + node.Name + "/e 2+")));
        }

        [Fact]
        public void MovesAndCopiesFilesAndFolders()
        {
            Folder folder = NewFolder(out var node);
            HiDriveApiServer.Node to = Server.Add(node, "to", null);
            Server.Add(Server.Add(node, "d", null), "in.txt", new byte[3]);
            Server.Add(Server.Add(node, "e", null), "in.txt", new byte[3]);
            Server.Add(node, "m.txt", Bytes(4));
            Server.Add(node, "c.txt", Bytes(5));
            Assert.True(folder.IsLoaded());
            Folder target = folder.FindSubFolder("to");
            Run(new Transfers.Links.LinkDownloadTask(folder.FindFile("m.txt"), target, hd));
            Run(new Transfers.Links.LinkDownloadTask(folder.FindSubFolder("e"), target, hd));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindFile("c.txt"), target, hd));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindSubFolder("d"), target, hd));
            Assert.Equal("c.txt,d,e,m.txt", Names(to));
            Assert.Equal("c.txt,d,to", Names(node));
            Assert.Equal(Bytes(5), Server.Find("/" + node.Name + "/to/c.txt").Data);
            Assert.Equal("in.txt", Names(Server.Find("/" + node.Name + "/to/d")));
            Assert.Equal("in.txt", Names(Server.Find("/" + node.Name + "/to/e")));
        }

        // Into a folder listed but never opened: the server's copy is all there is to do.
        [Fact]
        public void CopiesFolderIntoFolderNotYetOpened()
        {
            Folder folder = NewFolder(out var node);
            Server.Add(node, "to", null);
            Server.Add(Server.Add(node, "d", null), "in.txt", new byte[3]);
            Assert.True(folder.IsLoaded());
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindSubFolder("d"), folder.FindSubFolder("to"), hd));
            Assert.Equal("in.txt", Names(Server.Find("/" + node.Name + "/to/d")));
        }

        [Fact]
        public void DeletesFileAndFolder()
        {
            Folder folder = NewFolder(out var node);
            Server.Add(Server.Add(node, "d", null), "in.txt", new byte[3]);
            Server.Add(node, "f.txt", new byte[3]);
            Server.Add(node, "kept.txt", new byte[3]);
            Assert.True(folder.IsLoaded());
            Run(new CloudDownloads2.BatchDownloadTask(new StorageNode[] { folder.FindFile("f.txt"), folder.FindSubFolder("d") }, hd));
            WaitFor(() => Names(node) == "kept.txt");
        }

        // The upload is one POST; its reply joins the folder and the file then gets the local modified time (PATCH meta).
        [Fact]
        public void UploadStoresFileAndSetsModifiedTime()
        {
            Folder folder = NewFolder(out var node);
            string local = Path.Combine(Sandbox.Folder, "up " + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, Bytes(70000));
            var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(local, time);
            Run(new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }), hd, null, false, false, false, null));
            HiDriveApiServer.Node file = Server.Find("/" + node.Name + "/" + Path.GetFileName(local));
            Assert.Equal(Bytes(70000), file.Data);
            Assert.Equal(1588748889, file.Mtime);
        }

        // A download stopped after 5000 bytes goes on with a Range read of the file's stream address.
        [Fact]
        public void DownloadResumesWithRange()
        {
            Folder folder = NewFolder(out var node);
            Server.Add(node, "big.bin", Bytes(200000));
            Assert.True(folder.IsLoaded());
            string target = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(target, "big.bin.part"), new byte[5000]);
            var file = (FileEntry)hd.getEntity("root/" + node.Name + "/big.bin");
            Run(new CloudFileDownloads.SingleFileDownloadTask(file, target, new FileCopyResolution.FileCopyResolver(target, new List<StorageNode> { file }), null, false));
            Assert.Equal(new byte[5000].Concat(Bytes(200000).Skip(5000)), File.ReadAllBytes(Path.Combine(target, "big.bin")));
        }

        // A folder's share and a file's share link are made once, then the valid one is given again.
        [Fact]
        public void ShareLinksAreMadeOnceForFolderAndFile()
        {
            Folder folder = NewFolder(out var node);
            HiDriveApiServer.Node fileNode = Server.Add(node, "s.txt", new byte[1]);
            Assert.True(folder.IsLoaded());
            FileEntry file = folder.FindFile("s.txt");
            string folderLink = folder.GetDisplayName(), fileLink = file.GetDisplayName();
            HiDriveApiServer.Share share = Server.Shares.Single(s => s.NodeId == node.Id);
            HiDriveApiServer.Share link = Server.Shares.Single(s => s.NodeId == fileNode.Id);
            Assert.Equal(("sharedir", "https://www.hidrive.strato.com/share/" + share.Id), (share.Type, folderLink));
            Assert.Equal(("sharelink", "https://www.hidrive.strato.com/lnk/" + link.Id), (link.Type, fileLink));
            Assert.Equal(folderLink, folder.GetDisplayName());
            Assert.Equal(fileLink, file.GetDisplayName());
            Assert.Equal(2, Server.Shares.Count(s => s.NodeId == node.Id || s.NodeId == fileNode.Id));
        }

        [Fact]
        public void ThumbnailIsTheServersScaledImage()
        {
            Folder folder = NewFolder(out var node);
            using (var image = new Bitmap(600, 400))
            using (var png = new MemoryStream())
            {
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                Server.Add(node, "p.png", png.ToArray());
            }
            Assert.True(folder.IsLoaded());
            byte[] thumb = folder.FindFile("p.png").GetContent();
            using (var image = Image.FromStream(new MemoryStream(thumb)))
            {
                Assert.Equal(new Size(300, 200), image.Size);
            }
        }

        // The details that the Properties window lists for a file of the disk.
        [Fact]
        public void DetailsAreTheServersMetadata()
        {
            Folder folder = NewFolder(out var node);
            Server.Add(node, "m.txt", new byte[9]).Mtime = 1600000000;
            Assert.True(folder.IsLoaded());
            Dictionary<string, object> details = folder.FindFile("m.txt").GetDetails();
            Assert.Equal(new object[] { 9, 1600000000, "file", true }, new[] { details["size"], details["mtime"], details["type"], details["writable"] });
        }
    }
}
