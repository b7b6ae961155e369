// The pCloud account against the stand-in of its API (stubs/PCloudServer): log-in, quota, list and every explorer job through
// the disk's CloudFileService and the transfer queue, each checked in the stand-in's store.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Accounts;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using DiskAccounts;
using FileSystem;
using Folders;
using Http;
using Imaging2;
using LicenseHost;
using PCloudServer;
using ProcessState;
using SyncEngine;
using Transfers;
using Xunit;
using static CydeTro.Tests.Jobs;
using Item = PCloudServer.PCloudWebServer.Item;

namespace CydeTro.Tests
{
    public class PCloudTests
    {
        private const string Email = "pcloud-user@example.com", Password = "pcloud-test-pass";
        private static readonly PCloudWebServer Server = new PCloudWebServer(Email, Password);
        private static CloudFileService service;

        public PCloudTests()
        {
            Sandbox.Ensure();
            lock (typeof(PCloudTests))
            {
                if (service != null) return;
                Server.Redirect(PCloudWebServer.FileHosts.Concat(new[] { PCloudWebServer.ApiHost }).ToArray());
                Sandbox.StartQueue();
                // a disk of its own holding the account, as ClusterViewModel.addDisk adds it; then the disk's service connects
                service = Jobs.Disk(Account(Password, Server.NewAuth()));
            }
        }

        // What the provider keeps in the account after its log-in: login and password, and the auth token with its two expiry times.
        private static AccountInfo Account(string password, string auth)
        {
            var account = new AccountInfo { Provider = "pCloud", Name = Email };
            account.SetProperty("PCLoud.Login", JsonEncoder.EncodeString(Email));
            account.SetProperty("PCLoud.Password", JsonEncoder.EncodeString(password));
            account.SetProperty("PCLoud.Token", JsonEncoder.EncodeString(auth));
            account.SetProperty("PCLoud.ExpireTime", DateTime.Now.AddDays(365));
            account.SetProperty("PCLoud.ExpireTimeInactive", DateTime.Now.AddDays(31));
            return account;
        }

        private static AccountInfo Member() => ((DiskCollection)((AccountProvider)service.Provider).GetSession()).GetAccountsView().Single().Value;

        private static void Run(TransferTask task) => Jobs.Run(service, task);

        // A fresh folder made through the disk (createfolder), with the given files and subfolders put on the server, listed.
        private static Folder NewFolder(out Item item, params string[] files)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True((bool)service.CreateFolder(service.GetFolder("root"), name));
            item = Server.Find(0, name);
            Assert.True(item != null && item.IsFolder);
            foreach (string path in files)
            {
                long parent = item.Id;
                string[] parts = path.Split('/');
                foreach (string dir in parts.Take(parts.Length - 1)) parent = (Server.Find(parent, dir) ?? Server.AddFolder(parent, dir)).Id;
                if (parts.Last().Length > 0) Server.AddFile(parent, parts.Last(), Bytes(path.Length));
            }
            Folder folder = service.GetFolder("root/" + name);
            Assert.True(folder.IsLoaded());
            return folder;
        }

        private static Item At(Item folder, string path) => path.Split('/').Aggregate(folder, (f, part) => f == null ? null : Server.Find(f.Id, part));

        // An account as Accounts.xml holds it loads into a disk as the pCloud provider; its log-in by password keeps the auth token,
        // with which the quota is read. A wrong password is refused (the provider then offers the browser sign-in, closed here).
        [Fact]
        public void LogsInWithThePasswordKeepsTheTokenAndRefusesAWrongOne()
        {
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml("<disk><account Name='' Provider='CydeTro' DisplayName='P'/><accounts><account Name='" + Email + "' Provider='pCloud'>" +
                "<property key='PCLoud.Login' type='string' value='" + JsonEncoder.EncodeString(Email) + "'/>" +
                "<property key='PCLoud.Password' type='string' value='" + JsonEncoder.EncodeString(Password) + "'/></account></accounts></disk>");
            var cluster = new AccountProvider();
            Assert.True(cluster.LoadAccounts(xml.DocumentElement));
            var member = ((DiskCollection)cluster.GetSession()).GetAccountsView().Single();
            Assert.IsType<PCloudPlugin.PCloudProvider>(member.Key);
            Assert.True(member.Key.Connect(member.Value));
            Assert.NotEqual("", JsonEncoder.DecodeString(member.Value.GetStringProperty("PCLoud.Token", "")));
            Assert.InRange((DateTime)member.Value.FindProperty("PCLoud.ExpireTime"), DateTime.Now.AddDays(364), DateTime.Now.AddDays(366));
            Assert.True(member.Key.IsOnline()); // a call with the kept token
            Assert.Equal(PCloudWebServer.Quota, member.Key.GetTotalSpace()); // the total, as every provider keeps it
            Assert.Equal(PCloudWebServer.Quota - Server.Files.Values.Sum(f => f.Data.LongLength), member.Key.Available);

            var wrong = new AccountInfo { Provider = "pCloud" };
            wrong.SetProperty("PCLoud.Login", JsonEncoder.EncodeString(Email));
            wrong.SetProperty("PCLoud.Password", JsonEncoder.EncodeString("wrong"));
            int browsers = 0;
            EventHandler close = (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(x => x.Visible && x.Text == "pCloud").ToList()) { browsers++; form.Close(); }
            };
            Application.Idle += close;
            try
            {
                Assert.False(TransferManager.GetInstance().GetTaskEvents().FindDrive("pCloud").Connect(wrong));
            }
            finally
            {
                Application.Idle -= close;
            }
            Assert.Equal(1, browsers);
            Assert.Equal("", JsonEncoder.DecodeString(wrong.GetStringProperty("PCLoud.Token", "")));
        }

        // When the server no longer takes the kept token, the next call logs in again with the stored password and keeps the new token.
        [Fact]
        public void ARefusedTokenIsRenewedWithTheStoredPassword()
        {
            Folder folder = NewFolder(out Item item, "a.txt");
            string before = JsonEncoder.DecodeString(Member().GetStringProperty("PCLoud.Token", ""));
            Server.RevokeAuths();
            Assert.True(folder.IsLoaded());
            string after = JsonEncoder.DecodeString(Member().GetStringProperty("PCLoud.Token", ""));
            Assert.NotEqual(before, after);
            Assert.NotEqual("", after);
            Assert.True(folder.IsLoaded());
            Assert.Equal("a.txt", folder.GetFiles().Single().Name);
        }

        [Fact]
        public void CreatesAFolderAndListsItsItems()
        {
            Folder folder = NewFolder(out Item item, "sub/", "f.bin");
            Assert.Equal(new[] { "sub" }, folder.GetSubFolders().Select(d => d.Name));
            FileEntry file = folder.GetFiles().Single();
            Assert.Equal("f.bin", file.Name);
            Assert.Equal(5, file.Size);
            Item stored = At(item, "f.bin");
            Assert.Equal(stored.Modified.ToLocalTime().ToString("s"), file.GetModifiedAt().ToLocalTime().ToString("s")); // the modified time
            Assert.True((bool)service.CreateFolder(folder, "made"));
            Assert.True(At(item, "made").IsFolder);
            Assert.NotNull(folder.FindSubFolder("made"));
        }

        [Fact]
        public void RenamesAFileAndAFolder()
        {
            Folder folder = NewFolder(out Item item, "f.txt", "d/in.txt");
            service.RenameItem(folder.FindFile("f.txt"), "g #1.txt");
            service.RenameItem(folder.FindSubFolder("d"), "e 2");
            WaitFor(() => At(item, "g #1.txt") != null && At(item, "e 2/in.txt") != null);
            Assert.Null(At(item, "f.txt"));
            Assert.Null(At(item, "d"));
        }

        [Fact]
        public void MovesAndCopiesFilesAndFolders()
        {
            Folder folder = NewFolder(out Item item, "to/", "m.txt", "c.txt", "d/in.txt", "e/in2.txt");
            Folder to = folder.FindSubFolder("to");
            Run(new Transfers.Links.LinkDownloadTask(folder.FindFile("m.txt"), to, service));
            Run(new Transfers.Links.LinkDownloadTask(folder.FindSubFolder("e"), to, service));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindFile("c.txt"), to, service));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindSubFolder("d"), to, service));
            Assert.Null(At(item, "m.txt"));
            Assert.Null(At(item, "e"));
            Assert.Equal(Bytes(5), At(item, "to/m.txt").Data);
            Assert.Equal(Bytes(9), At(item, "to/e/in2.txt").Data);
            Assert.Equal(Bytes(5), At(item, "to/c.txt").Data);
            Assert.Equal(Bytes(8), At(item, "to/d/in.txt").Data);
            Assert.NotEqual(At(item, "c.txt").Id, At(item, "to/c.txt").Id);
            Assert.NotNull(At(item, "d/in.txt"));
        }

        [Fact]
        public void DeletesAFileAndAFolderTree()
        {
            Folder folder = NewFolder(out Item item, "f.txt", "d/deeper/in.txt", "keep.txt");
            Item inner = At(item, "d/deeper/in.txt");
            Run(new CloudDownloads2.BatchDownloadTask(new StorageNode[] { folder.FindFile("f.txt"), folder.FindSubFolder("d") }, service));
            WaitFor(() => At(item, "f.txt") == null && At(item, "d") == null);
            Assert.False(Server.Files.ContainsKey(inner.Id));
            Assert.NotNull(At(item, "keep.txt"));
        }

        // An upload PUTs the bytes (uploadfile) and the new file joins the folder's list.
        [Fact]
        public void UploadsAFile()
        {
            Folder folder = NewFolder(out Item item);
            string local = Path.Combine(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, Bytes(70000));
            Run(new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }), service, null, false, false, false, null));
            Assert.Equal(Bytes(70000), At(item, Path.GetFileName(local)).Data);
            Assert.Equal(70000, folder.FindFile(Path.GetFileName(local)).Size);
            // an empty file goes up in one request and completes too
            string empty = Path.Combine(Sandbox.Folder, "empty-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(empty, new byte[0]);
            Run(new CloudUpload2.UploadTask(folder, empty, new FileCopyConflicts.CopyBatch(folder, new List<string> { empty }), service, null, false, false, false, null));
            Assert.Empty(At(item, Path.GetFileName(empty)).Data);
        }

        // The download asks for the file link (getfilelink), then reads from the host it names, only the part not yet had (Range).
        [Fact]
        public void DownloadsTheRestOfAPartWithRange()
        {
            Folder folder = NewFolder(out Item item);
            byte[] data = Bytes(200000);
            Server.AddFile(item.Id, "big.bin", data);
            Assert.True(folder.IsLoaded());
            string target = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(target, "big.bin.part"), new byte[5000]); // a download stopped after 5000 bytes
            var file = (FileEntry)service.getEntity("root/" + item.Name + "/big.bin");
            Run(new CloudFileDownloads.SingleFileDownloadTask(file, target, new FileCopyResolution.FileCopyResolver(target, new List<StorageNode> { file }), null, false));
            Assert.Equal(new byte[5000].Concat(data.Skip(5000)), File.ReadAllBytes(Path.Combine(target, "big.bin")));
        }

        // The share dialog's public links of a file and a folder, each the link the server made for that item.
        [Fact]
        public void GivesPublicLinksOfAFileAndAFolder()
        {
            Folder folder = NewFolder(out Item item, "f.txt", "d/");
            string file = folder.FindFile("f.txt").GetDisplayName(), dir = folder.FindSubFolder("d").GetDisplayName();
            Assert.Equal("https://u.pcloud.link/publink/show?code=" + At(item, "f.txt").PublicCode, file);
            Assert.Equal("https://u.pcloud.link/publink/show?code=" + At(item, "d").PublicCode, dir);
            Assert.NotEqual(At(item, "f.txt").PublicCode, At(item, "d").PublicCode);
        }

        [Fact]
        public void GetsAThumbnailOfAnImage()
        {
            Folder folder = NewFolder(out Item item);
            using (var image = new Bitmap(1024, 512))
            using (var png = new MemoryStream())
            {
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                Server.AddFile(item.Id, "p.png", png.ToArray());
            }
            Assert.True(folder.IsLoaded());
            using (var thumb = Image.FromStream(new MemoryStream(folder.FindFile("p.png").GetContent())))
                Assert.Equal(new Size(256, 128), thumb.Size);
        }

        // Sync with hashes on: a same-size file of equal content (checksumfile) is equal whatever its date; of other content the newer wins.
        [Fact]
        public void SyncComparesTheChecksums()
        {
            Folder folder = NewFolder(out Item item);
            Server.AddFile(item.Id, "same.bin", Bytes(3000));
            Server.AddFile(item.Id, "other.bin", Bytes(3000).Select(b => (byte)~b).ToArray());
            string local = Path.Combine(Sandbox.Folder, "sync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            foreach (string name in new[] { "same.bin", "other.bin" })
            {
                File.WriteAllBytes(Path.Combine(local, name), Bytes(3000));
                File.SetLastWriteTimeUtc(Path.Combine(local, name), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            }
            Assert.True(folder.IsLoaded());
            var session = new SyncSession(new FolderModel.FolderItem(local, null), folder, item.Name);
            session.SetSyncOptions(new SyncModes.Bidirectional.BidirectionalMode(), false);
            Assert.False(session.RunComparison());
            Assert.Equal(SyncAction.NoAction, session.items["/same.bin"].SyncActionValue);
            Assert.Equal(SyncAction.CopyToLeft, session.items["/other.bin"].SyncActionValue);
        }
    }
}
