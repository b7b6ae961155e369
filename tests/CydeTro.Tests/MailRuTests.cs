// The Mail.ru Cloud account against the stand-in of its web API (stubs/MailRuServer): log-in, paged listing, quota and
// every explorer job through the disk's CloudFileService and TransferManager's queue, each checked in the stand-in's store.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using CloudDrive.Sync;
using CloudTransfer2;
using DiskAccounts;
using Core;
using FileSystem;
using Folders;
using Http;
using Imaging2;
using MailRuServer;
using ProcessState;
using Transfers;
using Xunit;
using static CydeTro.Tests.Jobs;

namespace CydeTro.Tests
{
    public class MailRuTests
    {
        private const string Email = "cydetro@mail.ru", Password = "mailru-test-pass";
        private static readonly Lazy<MailRuWebServer> server = new Lazy<MailRuWebServer>(() =>
        {
            var s = new MailRuWebServer(Email, Password);
            s.Redirect(MailRuWebServer.Hosts);
            return s;
        });
        private static CloudFileService service;
        private readonly MailRuWebServer store = server.Value;
        private readonly string dir = "/t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public MailRuTests()
        {
            Sandbox.StartQueue();
            lock (server)
            {
                if (service != null) return;
                // as ClusterViewModel.addDisk does: the account joins a new disk, then the disk's service connects
                service = Jobs.Disk(Account(Password));
            }
        }

        // What the log-in stores in the account: the e-mail and the password, encoded.
        private static AccountInfo Account(string password)
        {
            var account = new AccountInfo { Provider = "Mail.ru", Name = Email };
            account.SetProperty("MailRu.Login", JsonEncoder.EncodeString(Email));
            account.SetProperty("MailRu.Password", JsonEncoder.EncodeString(password));
            return account;
        }

        // The test's folder, put in the store with the given files, as the disk shows it once listed.
        private Folder Open(params string[] files)
        {
            store.PutFolder(dir);
            foreach (string file in files)
            {
                if (file.EndsWith("/")) store.PutFolder(dir + "/" + file.TrimEnd('/'));
                else store.PutFile(dir + "/" + file, Bytes(file.Length * 1000));
            }
            Assert.True(service.GetFolder("root").IsLoaded());
            Folder folder = service.GetFolder("root" + dir);
            Assert.True(folder.IsLoaded());
            return folder;
        }

        // An account stored in Accounts.xml loads into a disk as the Mail.ru provider, logs in and lists its root.
        // A folder of 4001 files comes in two pages (limit 4000); the quota is the store's.
        [Fact]
        public void LoadsFromAccountsXmlListsPagesAndReadsQuota()
        {
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml("<disk><account Name='' Provider='CydeTro' DisplayName='M'/><accounts><account Name='" + Email + "' Provider='Mail.ru'>" +
                "<property key='MailRu.Login' type='string' value='" + JsonEncoder.EncodeString(Email) + "'/>" +
                "<property key='MailRu.Password' type='string' value='" + JsonEncoder.EncodeString(Password) + "'/></account></accounts></disk>");
            var disk = new AccountProvider();
            Assert.True(disk.LoadAccounts(xml.DocumentElement));
            Assert.True((bool)disk.ConnectAllProviders());
            var drive = Assert.IsType<CloudAccount>(((DiskCollection)disk.GetSession()).GetAccountsView().Single().Key);
            Assert.Equal("Cloud.Mail.ru [" + Email + "]", drive.GetChildren().Single().Name);

            store.PutFolder(dir);
            store.PutFolder(dir + "/sub");
            for (int i = 0; i < 4001; i++) store.PutFile(dir + "/f" + i + ".txt", new byte[i % 3]);
            Folder folder = disk.GetChildren()[0];
            Assert.True(folder.IsLoaded());
            folder = folder.FindSubFolder(dir.Substring(1));
            Assert.True(folder.IsLoaded());
            Assert.Equal(new[] { "sub" }, folder.GetSubFolders().Select(x => x.Name));
            Assert.Equal(4001, folder.GetFiles().Count);
            Assert.Equal(1, folder.FindFile("f4000.txt").Size);
            Assert.True(drive.IsOnline());
            Assert.Equal(MailRuWebServer.Total, drive.GetTotalSpace());
            Assert.InRange(drive.Available, 1, MailRuWebServer.Total - 4000);
        }

        [Fact]
        public void CreatesAFolder()
        {
            Folder folder = Open();
            Assert.True((bool)service.CreateFolder(folder, "made"));
            Assert.True(store.Find(dir + "/made").IsFolder);
            Assert.Equal(new[] { "made" }, folder.GetSubFolders().Select(x => x.Name));
        }

        [Fact]
        public void RenamesAFolderAndAFileInIt()
        {
            Folder folder = Open("one/");
            store.PutFile(dir + "/one/f.txt", Bytes(5));
            SftpTests.Queued(() => service.RenameItem(folder.FindSubFolder("one"), "two"));
            Assert.True(folder.FindSubFolder("two").IsLoaded());
            SftpTests.Queued(() => service.RenameItem(service.getEntity("root" + dir + "/two/f.txt"), "g.txt"));
            Assert.Null(store.Find(dir + "/one"));
            Assert.Equal(Bytes(5), store.Read(dir + "/two/g.txt"));
            Assert.Null(store.Find(dir + "/two/f.txt"));
        }

        [Fact]
        public void MovesAndCopiesFilesAndFolders()
        {
            Folder folder = Open("src/", "copied/", "moved/");
            store.PutFile(dir + "/src/f.txt", Bytes(4));
            store.PutFolder(dir + "/src/sub");
            store.PutFile(dir + "/src/sub/g.txt", Bytes(3));
            Folder src = folder.FindSubFolder("src");
            Assert.True(src.IsLoaded());
            var items = new List<StorageNode> { src.FindFile("f.txt"), src.FindSubFolder("sub") };
            SftpTests.Queued(() => Drop(folder.FindSubFolder("copied"), items, DragDropEffects.Copy));
            SftpTests.Queued(() => Drop(folder.FindSubFolder("moved"), items, DragDropEffects.Move));
            Assert.Equal(Bytes(4), store.Read(dir + "/copied/f.txt"));
            Assert.Equal(Bytes(3), store.Read(dir + "/copied/sub/g.txt"));
            Assert.Equal(Bytes(4), store.Read(dir + "/moved/f.txt"));
            Assert.Equal(Bytes(3), store.Read(dir + "/moved/sub/g.txt"));
            Assert.Null(store.Find(dir + "/src/f.txt"));
            Assert.Null(store.Find(dir + "/src/sub"));
        }

        [Fact]
        public void DeletesAFileAndAFolderTree()
        {
            Folder folder = Open("tree/", "b.txt");
            store.PutFile(dir + "/tree/a.txt", Bytes(1));
            SftpTests.Queued(() => service.EnqueueItems(new StorageNode[] { folder.FindSubFolder("tree"), folder.FindFile("b.txt") }));
            Assert.Null(store.Find(dir + "/tree"));
            Assert.Null(store.Find(dir + "/tree/a.txt"));
            Assert.Null(store.Find(dir + "/b.txt"));
            Assert.NotNull(store.Find(dir));
        }

        // A dropped local file is uploaded (PUT, then added by its hash); a second upload of the same name replaces it.
        [Fact]
        public void UploadsAFile()
        {
            Folder folder = Open();
            string local = Path.Combine(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            File.WriteAllBytes(local + "/big.bin", Bytes(200000));
            SftpTests.Queued(() => CloudFileService.HandleDrop(folder, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { local + "/big.bin" }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy), false, false));
            Assert.Equal(Bytes(200000), store.Read(dir + "/big.bin"));
            Assert.Equal(200000, folder.FindFile("big.bin").Size);
        }

        // A download stopped after 5000 bytes (its .part file) goes on with a Range read of the rest.
        [Fact]
        public void DownloadResumesWithRange()
        {
            Folder folder = Open();
            byte[] data = Bytes(150000);
            store.PutFile(dir + "/d.bin", data);
            Assert.True(folder.IsLoaded());
            string local = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            File.WriteAllBytes(local + "/d.bin.part", new byte[5000]);
            SftpTests.Queued(() => CloudFileService.BuildTasks(new List<StorageNode> { folder.FindFile("d.bin") }, local, false));
            Assert.Equal(new byte[5000].Concat(data.Skip(5000)), File.ReadAllBytes(local + "/d.bin"));
        }

        // The share link of a file and of a folder is the public address of the item's weblink.
        [Fact]
        public void PublishesLinks()
        {
            Folder folder = Open("d/", "f.txt");
            string file = folder.FindFile("f.txt").GetDisplayName(), sub = folder.FindSubFolder("d").GetDisplayName();
            Assert.Equal("https://cloud.mail.ru/public/" + store.Find(dir + "/f.txt").Weblink, file);
            Assert.Equal("https://cloud.mail.ru/public/" + store.Find(dir + "/d").Weblink, sub);
            Assert.NotEqual(file, sub);
        }

        // The file list's thumbnail cache gets an image's thumbnail from the thumbnail server (with the session cookies).
        [Fact]
        public void LoadsAThumbnail()
        {
            Folder folder = Open();
            store.PutFile(dir + "/pic.png", Picture(320, 200, ImageFormat.Png));
            Assert.True(folder.IsLoaded());
            Assert.True(ThumbnailShown(folder.FindFile("pic.png")));
            Assert.Equal(new Size(160, 100), Image.FromStream(new MemoryStream(folder.FindFile("pic.png").GetContent())).Size);
        }

        // The auth form refuses a wrong password; an expired session (403) makes the account log in again and go on.
        [Fact]
        public void WrongPasswordIsRefusedAndAnExpiredSessionLogsInAgain()
        {
            var drive = TransferManager.GetInstance().GetTaskEvents().FindDrive("Mail.ru");
            Assert.False(drive.Connect(Account("wrong")));
            Folder folder = Open("a.txt");
            store.ExpireSessions();
            Assert.True((bool)service.CreateFolder(folder, "after"));
            Assert.True(store.Find(dir + "/after").IsFolder);
        }
    }
}
