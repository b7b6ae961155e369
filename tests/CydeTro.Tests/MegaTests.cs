// The Mega account against the stand-in of MEGA's API (stubs/MegaServer): the log-ins (v2, legacy, a stored or stale
// session, a wrong password), the tree with its names decrypted, the quota, and every explorer job through the disk's
// CloudFileService and the queue, each checked in the stand-in's store with the keys of another client (MegaWebApp).
using System;
using System.Collections.Generic;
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
using MegaPlugin;
using MegaServer;
using ProcessState;
using Storage.Merged;
using Transfers;
using Xunit;
using static CydeTro.Tests.Jobs;

namespace CydeTro.Tests
{
    public class MegaTests
    {
        private const string User = "cydetro@example.com", Password = "mega päss 1"; // v2 derives from the UTF-8 bytes
        private static readonly MegaApiServer server = new MegaApiServer();
        private static readonly MegaWebApp web;
        private static CloudFileService service;

        static MegaTests()
        {
            Sandbox.Ensure();
            server.Redirect(MegaApiServer.ApiHost, MegaApiServer.StorageHost);
            web = MegaWebApp.SignUp(server, User, Password, 2);
        }

        // One disk with the account as a sign-in leaves it (login and password), connected as the explorer connects it.
        public MegaTests()
        {
            lock (typeof(MegaTests))
            {
                if (service != null) return;
                Sandbox.StartQueue();
                service = Jobs.Disk(Account(User, Password));
            }
        }

        private static AccountInfo Account(string user, string password)
        {
            var account = new AccountInfo { Provider = "Mega", Name = user };
            account.SetProperty("Mega.Login", JsonEncoder.EncodeString(user));
            account.SetProperty("Mega.Password", JsonEncoder.EncodeString(password));
            return account;
        }

        // A fresh folder made by the web app in the account's root, as the disk lists it.
        private static Folder NewFolder(out string handle)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            handle = web.AddFolder(server.RootOf(User), name);
            Assert.True(service.GetFolder("root").IsLoaded());
            return service.GetFolder("root/" + name);
        }

        private static MegaServer.MegaApiServer.Node Child(string parent, string name) => server.Children(parent).SingleOrDefault(n => web.Name(n) == name);

        private static byte[] Bytes(int size, int seed) => Enumerable.Range(0, size).Select(i => (byte)(i * seed + i / 256)).ToArray();

        private static void Run(TransferTask task) => Jobs.Run(service, task);

        private static string Download(FileEntry file, string part = null)
        {
            string target = Path.Combine(Sandbox.Folder, "mega-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            if (part != null) File.WriteAllBytes(Path.Combine(target, file.Name + ".part"), server.Find(part).Data.Take(5000).ToArray());
            Run(new CloudFileDownloads.SingleFileDownloadTask(file, target, new FileCopyResolution.FileCopyResolver(target, new List<StorageNode> { file }), null, false));
            return Path.Combine(target, file.Name);
        }

        [Fact]
        public void LogsInByV2AndLegacyHashesReusesOrRenewsTheSessionAndRefusesAWrongPassword()
        {
            var v2 = Account(User, Password);
            Assert.True(TransferManager.GetInstance().GetTaskEvents().FindDrive("Mega").Connect(v2));
            string session = JsonEncoder.DecodeString(v2.GetStringProperty("Mega.Ses", ""));
            Assert.Equal(43, MegaApiServer.FromBase64Url(session).Length);
            int logins = server.Requests.Count(r => r == "us");
            Assert.True(TransferManager.GetInstance().GetTaskEvents().FindDrive("Mega").Connect(v2)); // the stored session and master key
            Assert.Equal(logins, server.Requests.Count(r => r == "us"));
            v2.SetProperty("Mega.Ses", JsonEncoder.EncodeString("c3RhbGU")); // a session the API no longer knows (-15): logs in again
            Assert.True(TransferManager.GetInstance().GetTaskEvents().FindDrive("Mega").Connect(v2));
            Assert.NotEqual("c3RhbGU", JsonEncoder.DecodeString(v2.GetStringProperty("Mega.Ses", "")));
            Assert.Equal(logins + 1, server.Requests.Count(r => r == "us"));

            MegaWebApp.SignUp(server, "Old@example.com", "old password", 1);
            Assert.True(TransferManager.GetInstance().GetTaskEvents().FindDrive("Mega").Connect(Account("Old@example.com", "old password")));

            // refused: the provider then asks for the login in its dialog, which is cancelled here
            int dialogs = 0;
            EventHandler cancel = (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.Text == "Mega Login");
                if (form == null) return;
                dialogs++;
                form.DialogResult = DialogResult.Cancel;
            };
            Application.Idle += cancel;
            try
            {
                Assert.False(TransferManager.GetInstance().GetTaskEvents().FindDrive("Mega").Connect(Account(User, "mega pass 2")));
                Assert.Equal(1, dialogs);
            }
            finally
            {
                Application.Idle -= cancel;
            }
        }

        // The disk as Accounts.xml keeps it loads into a new disk whose Mega member connects with the stored session.
        [Fact]
        public void TheDiskSavedInAccountsXmlLoadsAndConnectsWithItsStoredSession()
        {
            var xml = new System.Xml.XmlDocument();
            xml.AppendChild(xml.CreateElement("clusters"));
            var disk = new AccountProvider();
            Assert.True(disk.LoadAccounts(((AccountProvider)service.Provider).CreateDiskElement(xml.DocumentElement)));
            int logins = server.Requests.Count(r => r == "us");
            Assert.True((bool)disk.ConnectAllProviders());
            Assert.IsType<MegaProvider>(((DiskCollection)disk.GetSession()).GetAccountsView().Single().Key);
            Assert.Equal(logins, server.Requests.Count(r => r == "us"));
            Assert.Equal("Mega", ((MergedFolder)disk.GetChildren()[0]).GetReadOnlyChildren().Single().Name.Substring(0, 4));
        }

        // Under load the API answers -3: the call is sent again.
        [Fact]
        public void LoadsTheTreeWithDecryptedNamesAndTheQuota()
        {
            Folder folder = NewFolder(out string handle);
            web.AddFolder(web.AddFolder(handle, "sub dir"), "deeper");
            web.AddFile(handle, "a b.txt", Bytes(1000, 3));
            Assert.True(folder.IsLoaded());
            Assert.Equal(new[] { "sub dir" }, folder.GetSubFolders().Select(d => d.Name));
            Assert.Equal(1000, Assert.Single(folder.GetFiles(), f => f.Name == "a b.txt").Size);
            Assert.True(folder.FindSubFolder("sub dir").IsLoaded());
            Assert.Equal("deeper", folder.FindSubFolder("sub dir").GetSubFolders().Single().Name);
            server.Busy = 2;
            Assert.True(service.Provider.IsOnline());
            Assert.Equal(0, server.Busy);
            long stored = server.Children(handle).Sum(n => n.Data?.Length ?? 0);
            Assert.Equal(server.Quota, service.Provider.GetTotalSpace()); // the provider keeps the total there
            Assert.InRange(server.Quota - service.Provider.Available, stored, stored + (10 << 20));
        }

        [Fact]
        public void CreatesAFolder()
        {
            Folder folder = NewFolder(out string handle);
            Assert.True((bool)service.CreateFolder(folder, "new one"));
            var made = Child(handle, "new one");
            Assert.Equal(1, made.Type);
            Assert.DoesNotContain("new one", made.Attributes);
            Assert.NotNull(folder.FindSubFolder("new one"));
        }

        [Fact]
        public void RenamesAFileAndAFolder()
        {
            Folder folder = NewFolder(out string handle);
            string d = web.AddFolder(handle, "d"), f = web.AddFile(handle, "f.txt", Bytes(10, 1));
            Assert.True(folder.IsLoaded());
            service.RenameItem(folder.FindFile("f.txt"), "g 1.txt");
            service.RenameItem(folder.FindSubFolder("d"), "e 2");
            WaitFor(() => web.Name(server.Find(f)) == "g 1.txt" && web.Name(server.Find(d)) == "e 2");
            Assert.Equal(Bytes(10, 1), web.Read(server.Find(f)));
        }

        [Fact]
        public void MovesAFileAndAFolder()
        {
            Folder folder = NewFolder(out string handle);
            string to = web.AddFolder(handle, "to"), d = web.AddFolder(handle, "d"), f = web.AddFile(handle, "m.txt", Bytes(4, 1));
            Assert.True(folder.IsLoaded());
            Run(new Transfers.Links.LinkDownloadTask(folder.FindFile("m.txt"), folder.FindSubFolder("to"), service));
            Run(new Transfers.Links.LinkDownloadTask(folder.FindSubFolder("d"), folder.FindSubFolder("to"), service));
            Assert.Equal(to, server.Find(f).Parent);
            Assert.Equal(to, server.Find(d).Parent);
        }

        // A file's node is added again under the target with its key; a folder is made there and its files copied the same way.
        [Fact]
        public void CopiesAFileAndAFolderWithinTheAccount()
        {
            Folder folder = NewFolder(out string handle);
            string to = web.AddFolder(handle, "to"), d = web.AddFolder(handle, "d");
            web.AddFile(d, "in.txt", Bytes(300, 3));
            web.AddFile(handle, "c.txt", Bytes(200, 2));
            Assert.True(folder.IsLoaded());
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindFile("c.txt"), folder.FindSubFolder("to"), service));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindSubFolder("d"), folder.FindSubFolder("to"), service));
            Assert.Equal(Bytes(200, 2), web.Read(Child(to, "c.txt")));
            Assert.Equal(Bytes(300, 3), web.Read(Child(Child(to, "d").Handle, "in.txt")));
        }

        [Fact]
        public void DeletesAFileAndAFolderTree()
        {
            Folder folder = NewFolder(out string handle);
            string d = web.AddFolder(handle, "d"), inner = web.AddFile(d, "in.txt", Bytes(3, 1)), f = web.AddFile(handle, "f.txt", Bytes(3, 2));
            Assert.True(folder.IsLoaded());
            Run(new CloudDownloads2.BatchDownloadTask(new StorageNode[] { folder.FindFile("f.txt"), folder.FindSubFolder("d") }, service));
            WaitFor(() => server.Find(f) == null && server.Find(d) == null && server.Find(inner) == null);
        }

        // 400000 bytes: four MAC chunks (128, 256, 384 KiB boundaries).
        [Fact]
        public void UploadsEncryptedAndDownloadsBackTheSameBytes()
        {
            Folder folder = NewFolder(out string handle);
            byte[] data = Bytes(400000, 7);
            string local = Path.Combine(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, data);
            Run(new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }), service, null, false, false, false, null));
            var stored = Child(handle, Path.GetFileName(local));
            Assert.Equal(data.Length, stored.Data.Length);
            Assert.NotEqual(data, stored.Data);
            Assert.Equal(data, web.Read(stored)); // the other client reads it with CydeTro's file key, and its MAC holds
            Assert.True(folder.IsLoaded());
            Assert.Equal(data, File.ReadAllBytes(Download(folder.FindFile(Path.GetFileName(local)))));
        }

        // A download stopped after 5000 (encrypted) bytes goes on from there with a Range request, then decrypts the whole file.
        [Fact]
        public void DownloadResumesWithRangeAndDecrypts()
        {
            Folder folder = NewFolder(out string handle);
            byte[] data = Bytes(300000, 5);
            string f = web.AddFile(handle, "big.bin", data);
            Assert.True(folder.IsLoaded());
            Assert.Equal(data, File.ReadAllBytes(Download(folder.FindFile("big.bin"), f)));
            Assert.Equal("GET bytes=5000-", server.Requests.Last(r => r.StartsWith("GET")));
        }

        // Copying streams the download, decrypted on the fly (its MAC checked), into a new upload.
        [Fact]
        public void CopiesAFileDecryptingOnTheFly()
        {
            Folder folder = NewFolder(out string handle);
            byte[] data = Bytes(200000, 11);
            web.AddFile(handle, "c.bin", data);
            string to = web.AddFolder(handle, "to");
            Assert.True(folder.IsLoaded());
            FileEntry file = folder.FindFile("c.bin");
            Folder target = folder.FindSubFolder("to");
            Run(new Transfers.Copying.FileTransferTask(file, target, new FolderCopyResolution.FolderCopyResolver(target, new List<StorageNode> { file }), service, null, false, null));
            Assert.Equal(data, web.Read(Child(to, "c.bin")));
        }

        [Fact]
        public void SharesAPublicLinkThatOpensTheFile()
        {
            Folder folder = NewFolder(out string handle);
            byte[] data = Bytes(5000, 13);
            web.AddFile(handle, "shared.txt", data);
            Assert.True(folder.IsLoaded());
            string link = folder.FindFile("shared.txt").GetDisplayName();
            Assert.StartsWith("https://mega.co.nz/#!", link);
            Assert.Equal(data, web.Open(link));
        }

        [Fact]
        public void SearchFindsNamesAnywhereInTheTree()
        {
            Folder folder = NewFolder(out string handle);
            string token = Guid.NewGuid().ToString("N").Substring(0, 6);
            web.AddFile(web.AddFolder(web.AddFolder(handle, "a"), "Found-" + token), "x-" + token.ToUpper() + ".txt", Bytes(1, 1));
            web.AddFile(handle, "other.txt", Bytes(1, 1));
            Assert.True(folder.IsLoaded());
            MegaProvider mega = ((MergedFolder)service.GetFolder("root")).EnumerateProviders().OfType<MegaProvider>().Single();
            var search = new ResultsNotifier(token);
            var found = new List<StorageNode>();
            search.ResultsReady += (s, e) => found.AddRange(e.ResultItems());
            mega.Search(search);
            Assert.Equal(new[] { "Found-" + token, "x-" + token.ToUpper() + ".txt" }, found.Select(n => n.Name).OrderBy(n => n));
        }
    }
}
