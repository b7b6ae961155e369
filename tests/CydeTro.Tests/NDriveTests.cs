// The Naver N Drive account against the stand-in of its web API (stubs/NDriveServer): sign-in, session and token, paged
// listing, quota and every explorer job through the disk's CloudFileService and TransferManager's queue, each checked in
// the stand-in's store.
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
using NDrive;
using NDriveServer;
using Xunit;
using static CydeTro.Tests.Jobs;

namespace CydeTro.Tests
{
    public class NDriveTests
    {
        private const string User = "cydetro", Password = "ndrive-test-pass";
        private static readonly Lazy<NDriveWebServer> server = new Lazy<NDriveWebServer>(() =>
        {
            var s = new NDriveWebServer(User, Password);
            s.Redirect(NDriveWebServer.Hosts);
            return s;
        });
        private static CloudFileService service;
        private readonly NDriveWebServer store = server.Value;
        private readonly string dir = "/t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public NDriveTests()
        {
            Sandbox.StartQueue();
            lock (server)
            {
                if (service != null) return;
                // as ClusterViewModel.addDisk does: the account joins a new disk, then the disk's service connects
                service = Jobs.Disk(Account(store.NewSession()));
            }
        }

        // What the sign-in stores in the account: the user id and the session cookies, encoded.
        private static AccountInfo Account(string cookies)
        {
            var account = new AccountInfo { Provider = "Naver", Name = User };
            account.SetProperty("NDrive.UserId", User);
            account.SetProperty("NDrive.Cookies", JsonEncoder.EncodeString(cookies));
            return account;
        }

        // The test's folder, put in the store with the given files (folders end in "/"), as the disk shows it once listed.
        private Folder Open(params string[] names)
        {
            store.PutFolder(dir + "/");
            foreach (string name in names)
            {
                if (name.EndsWith("/")) store.PutFolder(dir + "/" + name);
                else store.PutFile(dir + "/" + name, Bytes(name.Length * 1000));
            }
            Assert.True(service.GetFolder("root").IsLoaded());
            Folder folder = service.GetFolder("root" + dir);
            Assert.True(folder.IsLoaded());
            return folder;
        }

        // Answers the next modal dialogs as the user would: each gets its texts typed in, then OK.
        private static EventHandler Answer(params string[][] answers)
        {
            var queue = new Queue<string[]>(answers);
            EventHandler idle = (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && x.DialogResult == DialogResult.None);
                if (form == null || queue.Count == 0) return;
                string[] texts = queue.Dequeue();
                var boxes = form.Controls.OfType<TextBox>().ToList();
                for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
                form.DialogResult = DialogResult.OK;
            };
            Application.Idle += idle;
            return idle;
        }

        // An account stored in Accounts.xml loads into a disk as the Naver provider and lists its root. A folder of 501
        // items comes in two pages (500 a page) with the store's dates; the quota is the store's.
        [Fact]
        public void LoadsFromAccountsXmlListsPagesAndReadsQuota()
        {
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml("<disk><account Name='' Provider='CydeTro' DisplayName='N'/><accounts><account Name='" + User + "' Provider='Naver'>" +
                "<property key='NDrive.UserId' type='string' value='" + User + "'/>" +
                "<property key='NDrive.Cookies' type='string' value='" + JsonEncoder.EncodeString(store.NewSession()) + "'/></account></accounts></disk>");
            var disk = new AccountProvider();
            Assert.True(disk.LoadAccounts(xml.DocumentElement));
            Assert.True((bool)disk.ConnectAllProviders());
            var drive = Assert.IsType<NDriveSession>(((DiskCollection)disk.GetSession()).GetAccountsView().Single().Key);
            Assert.Equal("Naver [" + User + "]", drive.GetChildren().Single().Name);

            store.PutFolder(dir + "/");
            store.PutFolder(dir + "/sub/");
            store.Find(dir + "/sub/").Modified = new DateTime(2014, 7, 23, 6, 52, 45, DateTimeKind.Utc);
            for (int i = 0; i < 500; i++) store.PutFile(dir + "/f" + i.ToString("000") + ".txt", new byte[i % 3]);
            Folder folder = disk.GetChildren()[0];
            Assert.True(folder.IsLoaded());
            folder = folder.FindSubFolder(dir.Substring(1));
            Assert.True(folder.IsLoaded());
            Assert.Equal(new[] { "sub" }, folder.GetSubFolders().Select(x => x.Name));
            Assert.Equal(new DateTime(2014, 7, 23, 6, 52, 45), folder.GetSubFolders()[0].GetModifiedAt());
            Assert.Equal(500, folder.GetFiles().Count);
            Assert.Equal(2, folder.FindFile("f497.txt").Size);
            Assert.True(drive.IsOnline());
            Assert.Equal(NDriveWebServer.Total, drive.GetTotalSpace());
            Assert.InRange(drive.Available, 1, NDriveWebServer.Total - 499);
        }

        [Fact]
        public void CreatesAFolder()
        {
            Folder folder = Open();
            Assert.True((bool)service.CreateFolder(folder, "made"));
            Assert.True(store.Find(dir + "/made/").IsFolder);
            Assert.Equal(new[] { "made" }, folder.GetSubFolders().Select(x => x.Name));
        }

        // A folder renamed, then a file in it (under its new path).
        [Fact]
        public void RenamesAFolderAndAFileInIt()
        {
            Folder folder = Open("one/");
            store.PutFile(dir + "/one/f.txt", Bytes(5));
            Folder one = folder.FindSubFolder("one");
            Assert.True(one.IsLoaded());
            SftpTests.Queued(() => service.RenameItem(one, "two"));
            SftpTests.Queued(() => service.RenameItem(folder.FindSubFolder("two").FindFile("f.txt"), "g.txt"));
            Assert.Null(store.Find(dir + "/one/"));
            Assert.Equal(Bytes(5), store.Find(dir + "/two/g.txt").Data);
            Assert.Null(store.Find(dir + "/two/f.txt"));
        }

        [Fact]
        public void MovesAndCopiesFilesAndFolders()
        {
            Folder folder = Open("src/", "copied/", "moved/");
            store.PutFile(dir + "/src/f.txt", Bytes(4));
            store.PutFolder(dir + "/src/sub/");
            store.PutFile(dir + "/src/sub/g.txt", Bytes(3));
            Folder src = folder.FindSubFolder("src");
            Assert.True(src.IsLoaded());
            var items = new List<StorageNode> { src.FindFile("f.txt"), src.FindSubFolder("sub") };
            SftpTests.Queued(() => Drop(folder.FindSubFolder("copied"), items, DragDropEffects.Copy));
            SftpTests.Queued(() => Drop(folder.FindSubFolder("moved"), items, DragDropEffects.Move));
            Assert.Equal(Bytes(4), store.Find(dir + "/copied/f.txt").Data);
            Assert.Equal(Bytes(3), store.Find(dir + "/copied/sub/g.txt").Data);
            Assert.Equal(Bytes(4), store.Find(dir + "/moved/f.txt").Data);
            Assert.Equal(Bytes(3), store.Find(dir + "/moved/sub/g.txt").Data);
            Assert.Null(store.Find(dir + "/src/f.txt"));
            Assert.Null(store.Find(dir + "/src/sub/"));
        }

        [Fact]
        public void DeletesAFileAndAFolderTree()
        {
            Folder folder = Open("tree/", "b.txt");
            store.PutFile(dir + "/tree/a.txt", Bytes(1));
            SftpTests.Queued(() => service.EnqueueItems(new StorageNode[] { folder.FindSubFolder("tree"), folder.FindFile("b.txt") }));
            Assert.Null(store.Find(dir + "/tree/"));
            Assert.Null(store.Find(dir + "/tree/a.txt"));
            Assert.Null(store.Find(dir + "/b.txt"));
            Assert.NotNull(store.Find(dir + "/"));
        }

        [Fact]
        public void UploadsAFile()
        {
            Folder folder = Open();
            string local = Path.Combine(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            File.WriteAllBytes(local + "/big file.bin", Bytes(200000));
            SftpTests.Queued(() => CloudFileService.HandleDrop(folder, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { local + "/big file.bin" }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy), false, false));
            Assert.Equal(Bytes(200000), store.Find(dir + "/big file.bin").Data);
            Assert.Equal(200000, folder.FindFile("big file.bin").Size);
        }

        // A download stopped after 5000 bytes (its .part file) goes on with a Range read of the rest; the files host's
        // token has expired, so the first answer is 401: the token is refreshed and the download completes.
        [Fact]
        public void DownloadResumesWithRangeAndRefreshesAnExpiredToken()
        {
            Folder folder = Open();
            byte[] data = Bytes(150000);
            store.PutFile(dir + "/d.bin", data);
            Assert.True(folder.IsLoaded());
            string local = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            File.WriteAllBytes(local + "/d.bin.part", new byte[5000]);
            store.ExpireTokens();
            SftpTests.Queued(() => CloudFileService.BuildTasks(new List<StorageNode> { folder.FindFile("d.bin") }, local, false));
            Assert.Equal(new byte[5000].Concat(data.Skip(5000)), File.ReadAllBytes(local + "/d.bin"));
        }

        // A folder's share link carries the password typed for it; a file's link is its short URL. Asked again, each
        // gives the link it already has.
        [Fact]
        public void SharesAFolderWithAPasswordAndAFile()
        {
            Folder folder = Open("d/", "f.txt");
            EventHandler idle = Answer(new[] { "secret" }, new[] { "other" });
            try
            {
                string link = folder.FindSubFolder("d").GetDisplayName();
                Assert.Equal(store.Find(dir + "/d/").ShareUrl, link);
                Assert.Equal("secret", store.Find(dir + "/d/").SharePassword);
                Assert.Equal(link, folder.FindSubFolder("d").GetDisplayName());
            }
            finally { Application.Idle -= idle; }
            FileEntry file = folder.FindFile("f.txt");
            string fileLink = file.GetDisplayName();
            Assert.Equal(store.Find(dir + "/f.txt").FileLink, fileLink);
            Assert.StartsWith("https://", fileLink);
            Assert.Equal(fileLink, file.GetDisplayName());
        }

        // The file list's thumbnail cache gets an image's thumbnail from the files host; a photo's comes from the
        // thumbnail host.
        [Fact]
        public void LoadsThumbnails()
        {
            Folder folder = Open();
            store.PutFile(dir + "/pic.png", Picture(320, 200, ImageFormat.Png));
            store.PutFile(dir + "/photo.jpg", Picture(320, 200, ImageFormat.Jpeg));
            Assert.True(folder.IsLoaded());
            Assert.True(ThumbnailShown(folder.FindFile("pic.png")));
            Assert.True(ThumbnailShown(folder.FindFile("photo.jpg"))); // the photo host's JPEG
            Assert.Equal(new Size(160, 100), Image.FromStream(new MemoryStream(folder.FindFile("pic.png").GetContent())).Size);
            Assert.Equal(new Size(200, 125), Image.FromStream(new MemoryStream(folder.FindFile("photo.jpg").GetContent())).Size);
        }

        // The Properties window's details of a file are its properties from the API.
        [Fact]
        public void ShowsDetails()
        {
            Folder folder = Open("f.txt");
            using (var form = new FileProperties2.FilePropertiesForm(folder.FindFile("f.txt"), null))
            {
                var rows = form.Controls.OfType<TabControl>().Single().TabPages[0].Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().ToDictionary(r => r.Text, r => r.SubItems[1].Text);
                Assert.Equal(dir + "/f.txt", rows["href"]);
                Assert.Equal("5000", rows["getcontentlength"]);
                Assert.Equal(store.Find(dir + "/f.txt").No.ToString(), rows["resourceno"]);
            }
        }

        // Adding the account: the Naver log-in refuses a wrong password; the right one stores the session, which
        // connects. A session that has ended is refused.
        [Fact]
        public void SignsInAndRefusesAWrongPasswordOrAnEndedSession()
        {
            EventHandler idle = Answer(new[] { User, "wrong" }, new[] { User, Password });
            try
            {
                // as ClusterViewModel.addDisk does: the provider of that name opens a new session
                Assert.Null(TransferManager.GetInstance().GetTaskEvents().FindDrive("Naver").OpenSession());
                AccountInfo account = TransferManager.GetInstance().GetTaskEvents().FindDrive("Naver").OpenSession();
                Assert.Equal(User, account.Name);
                Assert.True(new NDriveSession().Connect(account));
                Assert.Contains("NID_SES=", JsonEncoder.DecodeString(account.GetStringProperty("NDrive.Cookies", "")));
            }
            finally { Application.Idle -= idle; }
            Assert.False(new NDriveSession().Connect(Account("NID_AUT=a; NID_SES=ended")));
        }
    }
}
