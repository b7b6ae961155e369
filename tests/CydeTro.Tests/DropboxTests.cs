// The Dropbox account against its API stand-in (stubs/DropboxServer): every explorer job through its disk's CloudFileService and the
// transfer queue, the links, thumbnail and content hash, the versions page, and the rules they rest on (token refresh, 429, resume).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using DiskAccounts;
using DropboxServer;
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
    public class DropboxTests
    {
        private static DropboxApiServer server;
        private static AccountInfo account;
        private static CloudFileService service;

        public DropboxTests()
        {
            Sandbox.StartQueue();
            lock (typeof(DropboxTests))
            {
                if (server != null) return;
                server = new DropboxApiServer();
                server.Redirect("api.dropboxapi.com", "content.dropboxapi.com", "dl.dropboxusercontent.com");
                // the tokens a sign-in stores; the access token has expired, so connecting refreshes it
                account = new AccountInfo { Provider = "Dropbox", Name = server.Email };
                account.SetProperty("Dropbox.AccessToken", JsonEncoder.EncodeString(server.IssueToken(TimeSpan.Zero)));
                account.SetProperty("Dropbox.RefreshToken", JsonEncoder.EncodeString(server.RefreshToken));
                account.SetProperty("Dropbox.ExpireTime", DateTime.Now.AddHours(-1));
                service = Jobs.Disk(account);
            }
        }

        private static DropBoxPlugin.DropBoxStorage Drive() => (DropBoxPlugin.DropBoxStorage)((DiskCollection)((AccountProvider)service.Provider).GetSession()).GetAccountsView().Single(m => m.Value == account).Key;

        // A fresh folder on the server, listed in the disk.
        private static Folder NewFolder(out string path)
        {
            path = "/t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            server.PutFolder(path);
            Assert.True(service.GetFolder("root").IsLoaded());
            Folder folder = service.GetFolder("root" + path);
            Assert.True(folder.IsLoaded());
            return folder;
        }

        private static void Run(TransferTask task) => Jobs.Run(service, task);

        private static void WaitFor(Func<bool> done) => Jobs.WaitFor(done, true);

        private static string Upload(Folder folder, byte[] data, DateTime modified)
        {
            string local = Local(data, modified);
            Run(new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }), service, null, false, false, false, null));
            return Path.GetFileName(local);
        }

        [Fact]
        public void ConnectsWithRefreshedTokenListsPagesAndReadsQuota()
        {
            Assert.NotEqual(server.RefreshToken, JsonEncoder.DecodeString(account.GetStringProperty("Dropbox.AccessToken", "")));
            Assert.True((DateTime)account.FindProperty("Dropbox.ExpireTime") > DateTime.Now.AddHours(3)); // refreshed at connect
            Folder folder = NewFolder(out string path);
            for (int i = 0; i < 30; i++) server.PutFile(path + "/f" + i + ".txt", Bytes(i), DateTime.UtcNow);
            server.PutFolder(path + "/Sub");
            server.Calls.Clear();
            Assert.True(folder.IsLoaded());
            Assert.Equal(30, folder.GetFiles().Count);
            Assert.Equal(12, folder.FindFile("f12.txt").Size);
            Assert.Equal(new[] { "Sub" }, folder.GetSubFolders().Select(f => f.Name));
            Assert.Contains("api.dropboxapi.com/files/list_folder/continue", server.Calls); // 31 items, pages of 25
            DropBoxPlugin.DropBoxStorage drive = Drive();
            Assert.True(drive.IsOnline());
            Assert.Equal(server.Allocated, drive.GetTotalSpace());
            Assert.Equal(server.Allocated - server.Used, drive.Available);
        }

        // An account as Accounts.xml keeps it loads into a disk as a Dropbox drive, which connects with the stored refresh token.
        [Fact]
        public void AnAccountInAccountsXmlLoadsAndConnects()
        {
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml("<disk><account Name='' Provider='CydeTro' DisplayName='D'/><accounts><account Name='u' Provider='Dropbox'>" +
                "<property key='Dropbox.RefreshToken' type='string' value='" + JsonEncoder.EncodeString(server.RefreshToken) + "'/>" +
                "<property key='Dropbox.ExpireTime' type='DateTime' value='2020-01-01T00:00:00'/></account></accounts></disk>");
            var cluster = new AccountProvider();
            Assert.True(cluster.LoadAccounts(xml.DocumentElement));
            var member = ((DiskCollection)cluster.GetSession()).GetAccountsView().Single();
            Assert.IsType<DropBoxPlugin.DropBoxStorage>(member.Key);
            Assert.True(member.Key.Connect(member.Value));
            Assert.True((DateTime)member.Value.FindProperty("Dropbox.ExpireTime") > DateTime.Now);
        }

        [Fact]
        public void ExpiredTokenIsRefreshedAndThrottledCallsWaitRetryAfter()
        {
            Folder folder = NewFolder(out string path);
            server.PutFile(path + "/a.txt", Bytes(3), DateTime.UtcNow);
            server.ExpireTokens();
            server.Throttle = 2;
            server.Calls.Clear();
            var started = DateTime.UtcNow;
            Assert.True(folder.IsLoaded());
            Assert.Equal("a.txt", folder.GetFiles().Single().Name);
            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(2));
            Assert.Contains("api.dropboxapi.com/oauth2/token", server.Calls);
        }

        [Fact]
        public void CreatesAFolder()
        {
            Folder folder = NewFolder(out string path);
            Assert.True((bool)service.CreateFolder(folder, "made"));
            Assert.True(server.Find(path + "/made").IsFolder);
        }

        [Fact]
        public void RenamesFileAndFolder()
        {
            Folder folder = NewFolder(out string path);
            server.PutFile(path + "/f.txt", Bytes(5), DateTime.UtcNow);
            server.PutFile(path + "/d/in.txt", Bytes(2), DateTime.UtcNow);
            Assert.True(folder.IsLoaded());
            service.RenameItem(folder.FindFile("f.txt"), "g #1.txt");
            service.RenameItem(folder.FindSubFolder("d"), "e 2");
            WaitFor(() => server.Find(path + "/g #1.txt") != null && server.Find(path + "/e 2/in.txt") != null);
            Assert.Null(server.Find(path + "/f.txt") ?? server.Find(path + "/d"));
        }

        [Fact]
        public void MovesAndCopiesFileAndFolder()
        {
            Folder folder = NewFolder(out string path);
            server.PutFolder(path + "/to");
            server.PutFile(path + "/m.txt", Bytes(4), DateTime.UtcNow);
            server.PutFile(path + "/c.txt", Bytes(5), DateTime.UtcNow);
            server.PutFile(path + "/d/in.txt", Bytes(3), DateTime.UtcNow);
            server.PutFile(path + "/e/x.txt", Bytes(6), DateTime.UtcNow);
            Assert.True(folder.IsLoaded());
            Folder to = folder.FindSubFolder("to");
            Run(new Transfers.Links.LinkDownloadTask(folder.FindFile("m.txt"), to, service));
            Run(new Transfers.Links.LinkDownloadTask(folder.FindSubFolder("e"), to, service));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindFile("c.txt"), to, service));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindSubFolder("d"), to, service));
            Assert.Null(server.Find(path + "/m.txt") ?? server.Find(path + "/e"));
            Assert.Equal(Bytes(6), server.Find(path + "/to/e/x.txt").Current.Data);
            Assert.Equal(Bytes(4), server.Find(path + "/to/m.txt").Current.Data);
            Assert.Equal(Bytes(5), server.Find(path + "/to/c.txt").Current.Data);
            Assert.NotNull(server.Find(path + "/c.txt"));
            Assert.Equal(Bytes(3), server.Find(path + "/to/d/in.txt").Current.Data);
            Assert.NotNull(server.Find(path + "/d/in.txt"));
        }

        [Fact]
        public void DeletesFileAndFolder()
        {
            Folder folder = NewFolder(out string path);
            server.PutFile(path + "/f.txt", Bytes(3), DateTime.UtcNow);
            server.PutFile(path + "/d/in.txt", Bytes(3), DateTime.UtcNow);
            Assert.True(folder.IsLoaded());
            Run(new CloudDownloads2.BatchDownloadTask(new StorageNode[] { folder.FindFile("f.txt"), folder.FindSubFolder("d") }, service));
            WaitFor(() => server.Find(path + "/f.txt") == null && server.Find(path + "/d") == null && server.Find(path + "/d/in.txt") == null);
        }

        [Fact]
        public void UploadsASmallFileWithItsModifiedTime()
        {
            Folder folder = NewFolder(out string path);
            var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            server.Calls.Clear();
            string name = Upload(folder, Bytes(70000), time);
            DropboxApiServer.Entry stored = server.Find(path + "/" + name);
            Assert.Equal(Bytes(70000), stored.Current.Data);
            Assert.Equal(time, stored.Current.ClientModified);
            Assert.Contains("content.dropboxapi.com/files/upload", server.Calls);
        }

        [Fact]
        public void UploadsALargeFileThroughASession()
        {
            Folder folder = NewFolder(out string path);
            byte[] data = Bytes(12 << 20, 13);
            server.Calls.Clear();
            string name = Upload(folder, data, DateTime.UtcNow);
            Assert.Equal(data, server.Find(path + "/" + name).Current.Data);
            Assert.Equal(new[] { "start", "append_v2", "append_v2", "finish" }, server.Calls.Where(c => c.Contains("upload_session/")).Select(c => c.Substring(c.LastIndexOf('/') + 1)));
        }

        // A session stopped after 4 MiB (State = its id) goes on from the server's offset: the first bytes are not sent again.
        [Fact]
        public void AStoppedUploadSessionGoesOnFromTheServersOffset()
        {
            Folder folder = NewFolder(out string path);
            byte[] data = Bytes(12 << 20, 11);
            string session = server.StartSession(new byte[4 << 20]); // what the server kept: marked as zeros
            Folder target = folder is Storage.Merged.MergedFolder merged ? merged.FindFolderByProvider(Drive()) : folder;
            var upload = target.AddFile(new MemoryStream(data), "big.bin", data.Length, DateTime.Now, DateTime.Now, session);
            var done = new ManualResetEventSlim();
            Exception error = null;
            upload.Completed += (s, e) => { error = e.Error; done.Set(); };
            Assert.True(upload.Execute());
            Assert.True(done.Wait(60000));
            Assert.Null(error);
            Assert.Equal(new byte[4 << 20].Concat(data.Skip(4 << 20)), server.Find(path + "/big.bin").Current.Data);
        }

        [Fact]
        public void DownloadResumesWithRange()
        {
            Folder folder = NewFolder(out string path);
            byte[] data = Bytes(200000);
            server.PutFile(path + "/big.bin", data, DateTime.UtcNow);
            Assert.True(folder.IsLoaded());
            string target = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(target, "big.bin.part"), new byte[5000]); // a download stopped after 5000 bytes
            FileEntry file = folder.FindFile("big.bin");
            Run(new CloudFileDownloads.SingleFileDownloadTask(file, target, new FileCopyResolution.FileCopyResolver(target, new List<StorageNode> { file }), null, false));
            Assert.Equal(new byte[5000].Concat(data.Skip(5000)), File.ReadAllBytes(Path.Combine(target, "big.bin")));
        }

        [Fact]
        public void TemporaryAndSharedLinks()
        {
            Folder folder = NewFolder(out string path);
            server.PutFile(path + "/s.txt", Bytes(100), DateTime.UtcNow);
            Assert.True(folder.IsLoaded());
            FileEntry file = folder.FindFile("s.txt");
            using (var client = new WebClient()) Assert.Equal(Bytes(100), client.DownloadData(file.GetMimeType()));
            string link = file.GetDisplayName();
            Assert.Equal(server.Find(path + "/s.txt").SharedLink, link);
            Assert.Equal(link, file.GetDisplayName()); // "already exists": the existing link
            Assert.Contains("api.dropboxapi.com/sharing/list_shared_links", server.Calls);
            string folderLink = folder.GetDisplayName();
            Assert.Equal(server.Find(path).SharedLink, folderLink);
        }

        [Fact]
        public void ThumbnailAndContentHash()
        {
            Folder folder = NewFolder(out string path);
            var png = new MemoryStream();
            using (var image = new Bitmap(300, 200)) image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            server.PutFile(path + "/p.png", png.ToArray(), DateTime.UtcNow);
            Assert.True(folder.IsLoaded());
            FileEntry file = folder.FindFile("p.png");
            using (var thumb = Image.FromStream(new MemoryStream(file.GetContent()))) Assert.Equal(new Size(128, 85), thumb.Size);
            Assert.Equal(DropboxApiServer.ContentHash(png.ToArray()), file.GetKeyForScope(Hashing.HashAlgorithm.SHA1).Value);
        }

        // The versions page of the file's Properties: lists the revisions, opens (downloads) an old one, restores it.
        [Fact]
        public void VersionsPageListsOpensAndRestoresRevisions()
        {
            Folder folder = NewFolder(out string path);
            string name = "v" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt";
            for (int i = 1; i <= 3; i++) server.PutFile(path + "/" + name, Bytes(1000 * i, i), DateTime.UtcNow);
            Assert.True(folder.IsLoaded());
            var page = (Tabs.VersionsTab)folder.FindFile(name).GetTags().Single();
            ListView list = page.GetView().Controls.OfType<ListView>().Single();
            Assert.NotEqual(IntPtr.Zero, list.Handle); // created as when the Properties window shows the page: Mono's ListView has no selection without one
            Assert.Equal(new[] { 3000L, 2000, 1000 }, list.Items.Cast<ListViewItem>().Select(i => ((Documents2.DocumentInfo)i.Tag).Size));
            string temp = Path.Combine(Path.GetTempPath(), Shared.Helpers.CommonHelpers.GetProductName() + "Temp", name);
            if (File.Exists(temp)) File.Delete(temp);
            list.Items[2].Selected = true;
            list.ContextMenuStrip.Items[0].PerformClick(); // Open
            WaitFor(() => File.Exists(temp));
            Assert.Equal(Bytes(1000, 1), File.ReadAllBytes(temp));
            list.Items[2].Selected = true;
            list.ContextMenuStrip.Items[2].PerformClick(); // Restore
            Assert.Equal(Bytes(1000, 1), server.Find(path + "/" + name).Current.Data);
            Assert.Equal(4, list.Items.Count);
        }
    }
}
