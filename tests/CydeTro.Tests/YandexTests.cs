// The Yandex Disk account against the stand-in of its API (stubs/YandexServer): stored token and its refresh, quota, paged list and
// every explorer job through the disk's CloudFileService and the transfer queue, each checked in the stand-in's store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Accounts;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using DiskAccounts;
using FileSystem;
using Folders;
using Http;
using Imaging2;
using ProcessState;
using Transfers;
using Xunit;
using static CydeTro.Tests.Jobs;
using YandexServer;

namespace CydeTro.Tests
{
    public class YandexTests
    {
        private const string Login = "yandex-user";
        private static readonly YandexWebServer Server = new YandexWebServer(Login);
        private static CloudFileService service;

        public YandexTests()
        {
            Sandbox.Ensure();
            lock (typeof(YandexTests))
            {
                if (service != null) return;
                Server.Redirect(YandexWebServer.Hosts);
                Sandbox.StartQueue();
                // a disk of its own holding the account, as ClusterViewModel.addDisk adds it; then the disk's service connects
                service = Jobs.Disk(Account(TimeSpan.FromDays(365)));
            }
        }

        // What the provider keeps in the account after its sign-in: the access token, its expiry and the refresh token.
        private static AccountInfo Account(TimeSpan life)
        {
            string access = Server.IssueTokens(life, out string refresh);
            var account = new AccountInfo { Provider = "Yandex", Name = Login };
            account.SetProperty("Yandex.Token", JsonEncoder.EncodeString(access));
            account.SetProperty("Yandex.RefreshToken", JsonEncoder.EncodeString(refresh));
            account.SetProperty("Yandex.ExpireTime", DateTime.Now + life);
            return account;
        }

        private static string Token(AccountInfo account) => JsonEncoder.DecodeString(account.GetStringProperty("Yandex.Token", ""));

        private static void Run(TransferTask task) => Jobs.Run(service, task);

        // A fresh folder made through the disk (PUT /disk/resources), with the given files and folders ("x/") put on the server, listed.
        private static Folder NewFolder(out string path, params string[] items)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True((bool)service.CreateFolder(service.GetFolder("root"), name));
            path = "/" + name;
            Assert.True(Server.Find(path).IsDir);
            foreach (string item in items)
            {
                string[] parts = item.TrimEnd('/').Split('/');
                for (int i = 1; i < parts.Length; i++) if (Server.Find(path + "/" + string.Join("/", parts.Take(i))) == null) Server.Add(path + "/" + string.Join("/", parts.Take(i)));
                Server.Add(path + "/" + item.TrimEnd('/'), item.EndsWith("/") ? null : Bytes(item.Length));
            }
            Folder folder = service.GetFolder("root/" + name);
            Assert.True(folder.IsLoaded());
            return folder;
        }

        // An account as Accounts.xml holds it loads into a disk as the Yandex provider and connects with its stored token; quota.
        // An expired token is refreshed on connecting, and a token the server stops taking is refreshed on the next call.
        [Fact]
        public void ConnectsWithTheStoredTokenAndRefreshesIt()
        {
            AccountInfo stored = Account(TimeSpan.FromDays(30));
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml("<disk><account Name='' Provider='CydeTro' DisplayName='Y'/><accounts><account Name='" + Login + "' Provider='Yandex'>" +
                string.Concat(stored.Properties.Select(p => "<property key='" + p.Key + "' type='" + (p.Value is DateTime ? "DateTime" : "string") + "' value='" + (p.Value is DateTime d ? d.ToString("o") : p.Value) + "'/>")) +
                "</account></accounts></disk>");
            var cluster = new AccountProvider();
            Assert.True(cluster.LoadAccounts(xml.DocumentElement));
            var member = ((DiskCollection)cluster.GetSession()).GetAccountsView().Single();
            Assert.IsType<YandexDisk.YandexDiskProvider>(member.Key);
            Assert.True(member.Key.Connect(member.Value));
            Assert.Equal(Token(stored), Token(member.Value));
            Assert.True(member.Key.IsOnline());
            Assert.Equal(YandexWebServer.TotalSpace, member.Key.GetTotalSpace()); // the total, as every provider keeps it
            Assert.Equal(YandexWebServer.TotalSpace - Server.Items.Values.Where(i => !i.IsDir).Sum(i => i.Data.LongLength), member.Key.Available);

            AccountInfo expired = Account(TimeSpan.FromSeconds(-1));
            var drive = TransferManager.GetInstance().GetTaskEvents().FindDrive("Yandex");
            Assert.True(drive.Connect(expired));
            Assert.True(Server.IsValidToken(Token(expired)));

            Server.RevokeAccessTokens();
            Assert.True(drive.IsOnline());
            Assert.True(Server.IsValidToken(Token(expired)));
        }

        // Listing reads pages of 1000 until the total.
        [Fact]
        public void ListsAFolderPageByPageAndCreatesAFolder()
        {
            Folder folder = NewFolder(out string path, "sub/");
            for (int i = 0; i < 1001; i++) Server.Add(path + "/f" + i.ToString("D4"), new byte[i % 7]);
            Assert.True(folder.IsLoaded());
            Assert.Equal(1001, folder.GetFiles().Count);
            Assert.Equal(6, folder.GetFiles().Single(f => f.Name == "f1000").Size);
            Assert.Equal(new[] { "sub" }, folder.GetSubFolders().Select(d => d.Name));
            Assert.True((bool)service.CreateFolder(folder.FindSubFolder("sub"), "made"));
            Assert.True(Server.Find(path + "/sub/made").IsDir);
        }

        [Fact]
        public void RenamesAFileAndAFolder()
        {
            Folder folder = NewFolder(out string path, "f.txt", "d/in.txt");
            service.RenameItem(folder.FindFile("f.txt"), "g #1.txt");
            service.RenameItem(folder.FindSubFolder("d"), "e 2");
            for (int i = 0; i < 300 && (Server.Find(path + "/g #1.txt") == null || Server.Find(path + "/e 2/in.txt") == null); i++) Thread.Sleep(100);
            Assert.Equal(Bytes(5), Server.Find(path + "/g #1.txt").Data);
            Assert.NotNull(Server.Find(path + "/e 2/in.txt"));
            Assert.Null(Server.Find(path + "/f.txt"));
            Assert.Null(Server.Find(path + "/d"));
        }

        // A file moves and copies at once; a folder's move and copy are operations, polled to their end before the task is done.
        [Fact]
        public void MovesAndCopiesFilesAndFoldersPollingTheOperations()
        {
            Folder folder = NewFolder(out string path, "to/", "m.txt", "c.txt", "d/in.txt", "e/in2.txt");
            Folder to = folder.FindSubFolder("to");
            int polls = Server.OperationPolls;
            Run(new Transfers.Links.LinkDownloadTask(folder.FindSubFolder("e"), to, service));
            Assert.NotNull(Server.Find(path + "/to/e/in2.txt"));
            Assert.Null(Server.Find(path + "/e"));
            Assert.True(Server.OperationPolls > polls);
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindSubFolder("d"), to, service));
            Assert.Equal(Bytes(8), Server.Find(path + "/to/d/in.txt").Data);
            Assert.NotNull(Server.Find(path + "/d/in.txt"));
            Run(new Transfers.Links.LinkDownloadTask(folder.FindFile("m.txt"), to, service));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindFile("c.txt"), to, service));
            Assert.Null(Server.Find(path + "/m.txt"));
            Assert.Equal(Bytes(5), Server.Find(path + "/to/m.txt").Data);
            Assert.Equal(Bytes(5), Server.Find(path + "/to/c.txt").Data);
            Assert.NotNull(Server.Find(path + "/c.txt"));
        }

        [Fact]
        public void DeletesAFileAndAFolderTree()
        {
            Folder folder = NewFolder(out string path, "f.txt", "d/deeper/in.txt", "keep.txt");
            Run(new CloudDownloads2.BatchDownloadTask(new StorageNode[] { folder.FindFile("f.txt"), folder.FindSubFolder("d") }, service));
            for (int i = 0; i < 300 && (Server.Find(path + "/f.txt") != null || Server.Find(path + "/d/deeper/in.txt") != null); i++) Thread.Sleep(100);
            Assert.Null(Server.Find(path + "/f.txt"));
            Assert.Null(Server.Find(path + "/d"));
            Assert.Null(Server.Find(path + "/d/deeper/in.txt"));
            Assert.NotNull(Server.Find(path + "/keep.txt"));
        }

        // The upload asks for its link, PUTs the bytes there, and the file joins the folder's list.
        [Fact]
        public void UploadsAFile()
        {
            Folder folder = NewFolder(out string path);
            string local = Path.Combine(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, Bytes(70000));
            Run(new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }), service, null, false, false, false, null));
            Assert.Equal(Bytes(70000), Server.Find(path + "/" + Path.GetFileName(local)).Data);
            Assert.Equal(70000, folder.FindFile(Path.GetFileName(local)).Size);
        }

        // The download asks for its link, then reads from the download host only the part not yet had (Range).
        [Fact]
        public void DownloadsTheRestOfAPartWithRange()
        {
            Folder folder = NewFolder(out string path);
            byte[] data = Bytes(200000);
            Server.Add(path + "/big.bin", data);
            Assert.True(folder.IsLoaded());
            string target = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(target, "big.bin.part"), new byte[5000]); // a download stopped after 5000 bytes
            var file = (FileEntry)service.getEntity("root" + path + "/big.bin");
            Run(new CloudFileDownloads.SingleFileDownloadTask(file, target, new FileCopyResolution.FileCopyResolver(target, new List<StorageNode> { file }), null, false));
            Assert.Equal(new byte[5000].Concat(data.Skip(5000)), File.ReadAllBytes(Path.Combine(target, "big.bin")));
        }

        // The share dialog's link: the item is published, and its public link read back.
        // The listing's preview link of an image (size M, 300 wide), read with the account's token, is its thumbnail.
        [Fact]
        public void ShowsAnImagesPreviewAsItsThumbnail()
        {
            Folder folder = NewFolder(out string path, "f.txt");
            Server.Add(path + "/pic.png", Picture(800, 400, System.Drawing.Imaging.ImageFormat.Png));
            Assert.True(folder.IsLoaded());
            Assert.True(ThumbnailShown(folder.FindFile("pic.png")));
            Assert.Equal(new System.Drawing.Size(300, 150), System.Drawing.Image.FromStream(new MemoryStream(folder.FindFile("pic.png").GetContent())).Size);
            Assert.Null(folder.FindFile("f.txt").GetContent());
        }

        [Fact]
        public void PublishesLinksOfAFileAndAFolder()
        {
            Folder folder = NewFolder(out string path, "f.txt", "d/");
            string file = folder.FindFile("f.txt").GetDisplayName(), dir = folder.FindSubFolder("d").GetDisplayName();
            Assert.Equal("https://yadi.sk/d/" + Server.Find(path + "/f.txt").PublicKey, file);
            Assert.Equal("https://yadi.sk/d/" + Server.Find(path + "/d").PublicKey, dir);
            Assert.NotEqual(file, dir);
        }
    }
}
