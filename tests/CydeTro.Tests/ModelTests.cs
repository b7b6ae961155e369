using System;
using System.IO;
using System.Linq;
using Accounts;
using Capabilities;
using CloudClient.ClusterCloud;
using CloudSearch;
using CloudTransfer2;
using CydeTro.Tests.Servers;
using DiskAccounts;
using Folders;
using Hashing;
using Http;
using Imaging2;
using Storage.Merged;
using Xunit;

namespace CydeTro.Tests
{
    [Collection("Servers")]
    public class ModelTests
    {
        private readonly ServersFixture f;

        public ModelTests(ServersFixture f)
        {
            this.f = f;
            Sandbox.Ensure();
        }

        [Fact]
        public void AccountsXmlKeepsDisksAccountsPropertiesWritePolicyAndBaseFolder()
        {
            var list = new ClustersList();
            AccountProvider cluster = list.AddCluster();
            var disk = (DiskCollection)cluster.GetSession();
            disk.WritePolicy = WritePolicy.Balanced;
            disk.UseBaseFolder = true;
            disk.BaseFolder = "/Backups";
            var account = new AccountInfo { Name = "cydetro - 127.0.0.1", Provider = "SFTP", DisplayName = "Home server", Description = "d", Id = 7 };
            account.SetProperty("SFTP.Port", "2222");
            account.SetProperty("Count", 5);
            account.SetProperty("Quota", 1L << 40);
            account.SetProperty("Key", true);
            account.SetProperty("Hosts", new[] { "a", "b" });
            Assert.True(disk.AddAccount(account));
            Assert.False(disk.AddAccount(new AccountInfo { Provider = "No such cloud" }));
            list.Save();

            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CydeTro", "Accounts.xml");
            Assert.Equal(File.ReadAllText(file + ".backup"), File.ReadAllText(file));
            var stored = new System.Xml.XmlDocument();
            stored.Load(file);
            stored.DocumentElement["disks"].PrependChild(stored.CreateComment("a note among the disks is passed over"));
            stored.Save(file);
            var loaded = (DiskCollection)new ClustersList().FindById(cluster.Id.Value).GetSession();
            Assert.Equal(new object[] { disk.DisplayName, WritePolicy.Balanced, true, "/Backups" }, new object[] { loaded.DisplayName, loaded.WritePolicy, loaded.UseBaseFolder, loaded.BaseFolder });
            var member = loaded.GetAccountsView().Single();
            Assert.IsType<SftpConnector.SftpPlugin>(member.Key);
            Assert.Equal(new object[] { account.Name, "SFTP", account.DisplayName, "d", 7u }, new object[] { member.Value.Name, member.Value.Provider, member.Value.DisplayName, member.Value.Description, member.Value.Id });
            Assert.Equal(account.Properties, member.Value.Properties);
        }

        [Fact]
        public void AMemberWhoseProviderIsUnknownIsDroppedOnLoadAndTheDiskKept()
        {
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml("<disk BaseFolder='x'><account Name='' Provider='CydeTro' DisplayName='D' Id='42'/><accounts>" +
                "<account Name='a' Provider='Gone cloud'/><account Name='b' Provider='WebDav'><property key='n' type='int' value='3'/></account></accounts></disk>");
            var cluster = new AccountProvider();
            Assert.True(cluster.LoadAccounts(xml.DocumentElement));
            var disk = (DiskCollection)cluster.GetSession();
            Assert.Equal(new object[] { 42u, "D", WritePolicy.FirstDisk, false }, new object[] { cluster.Id, disk.DisplayName, disk.WritePolicy, disk.UseBaseFolder });
            Assert.Equal(3, disk.GetAccountsView().Single().Value.FindProperty("n"));
        }

        [Fact]
        public void FindDriveGivesANewProviderOfTheStoredNameAsTheColourListSpellsIt()
        {
            TaskEventHub hub = TransferManager.GetInstance().GetTaskEvents();
            foreach (var expected in new[] { ("SFTP", typeof(SftpConnector.SftpPlugin)), ("WebDav", typeof(WebDavProviders.WebDavProviderBase)),
                ("Magenta Cloud", typeof(WebDavProviders.MagentaCloudProvider)), ("Stack", typeof(WebDavProviders.StackProvider)), ("Adrive", typeof(WebDavProviders.AdriveProvider)),
                ("Mail.com", typeof(WebDavProviders.MailComProvider)), ("Dattodrive", typeof(WebDavProviders.DattodriveProvider)) })
            {
                CloudDrive2 drive = hub.FindDrive(expected.Item1);
                Assert.Equal(expected, (drive.Name, drive.GetType()));
                Assert.NotSame(drive, hub.FindDrive(expected.Item1));
            }
            Assert.Null(hub.FindDrive("No such cloud"));
            Assert.Null(hub.FindDrive(null));
        }

        // A member drive whose free space is the account's "free" property.
        private class QuotaDrive : CloudDrive2
        {
            public QuotaDrive() { Name = "QuotaTest"; }
            public override bool Connect(AccountInfo account) { SetSession(account); Available = (long)account.FindProperty("free"); return true; }
            public override bool Initialize() => true;
            public override bool IsOnline() => true;
            public override AccountInfo OpenSession() => null;
            public override bool ValidateToken(ProviderCapability capability) => false;
            public override void Disconnect(AccountInfo account) { }
        }

        [Fact]
        public void BestDriveFollowsTheDiskWritePolicy()
        {
            TransferManager.GetInstance().GetTaskEvents().GetCloudNames()["QuotaTest"] = typeof(QuotaDrive);
            var cluster = new AccountProvider();
            var disk = (DiskCollection)cluster.GetSession();
            foreach (long free in new[] { 500000L, 50000000L, 90000000L })
            {
                var account = new AccountInfo { Provider = "QuotaTest" };
                account.SetProperty("free", free);
                disk.AddAccount(account);
            }
            TransferManager.GetInstance().GetTaskEvents().GetCloudNames().Remove("QuotaTest");
            Assert.True(cluster.ConnectAllProviders());
            var drives = disk.GetAccountsView().Select(kv => kv.Key).ToList();
            Assert.Equal(140500000L, cluster.Available);

            Assert.Same(drives[1], cluster.SelectBestDrive(1024000));
            Assert.Same(drives[2], cluster.SelectBestDrive(60000000));
            Assert.Same(drives[0], cluster.SelectBestDrive(100000000));
            disk.WritePolicy = WritePolicy.Balanced;
            Assert.Same(drives[2], cluster.SelectBestDrive(1024000));
        }

        [Fact]
        public void MergedRootListsTheUnionOfTheMembersWithSameNamedFoldersMerged()
        {
            var cluster = new AccountProvider();
            var disk = (DiskCollection)cluster.GetSession();
            foreach (string member in new[] { "a", "b" })
            {
                string sub = "merged-" + member + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Directory.CreateDirectory(Path.Combine(f.Dav.Root, sub, "Shared"));
                File.WriteAllText(Path.Combine(f.Dav.Root, sub, "only-" + member + ".txt"), member);
                File.WriteAllText(Path.Combine(f.Dav.Root, sub, "Shared", member + ".txt"), member);
                var account = new AccountInfo { Provider = "WebDav" };
                account.SetProperty("WebDav.Login", JsonEncoder.EncodeString(DavServer.User));
                account.SetProperty("WebDav.Password", JsonEncoder.EncodeString(DavServer.Password));
                account.SetProperty("WebDav.Server", JsonEncoder.EncodeString(f.Dav.Url + sub + "/"));
                Assert.True(disk.AddAccount(account));
            }
            Assert.True(cluster.ConnectAllProviders());

            var root = (MergedFolder)cluster.GetChildren()[0];
            Assert.True(root.IsReady());
            Assert.Equal(new[] { "only-a.txt", "only-b.txt" }, root.GetFiles().Select(x => x.Name).OrderBy(n => n));
            var shared = (MergedFolder)root.GetSubFolders().Single();
            Assert.Equal("Shared", shared.Name);
            Assert.Equal(2, shared.GetReadOnlyChildren().Count);
            Assert.True(shared.IsReady());
            Assert.Equal(new[] { "a.txt", "b.txt" }, shared.GetFiles().Select(x => x.Name).OrderBy(n => n));
        }

        [Fact]
        public void LocalDiskListsCreatesRenamesDeletesAndHashesFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cydetro-local-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "fox.txt"), "The quick brown fox jumps over the lazy dog");
            File.WriteAllText(Path.Combine(dir, ".hidden"), "");
            var folder = new FolderModel.FolderItem(dir, null);
            Assert.Empty(folder.SubFolders());
            Assert.True(folder.CreateSubFolder("New"));
            folder.Refresh();

            FileModel.FileItem fox = folder.Files().Single();
            Assert.Equal("9e107d9d372bb6826bd81d3542a419d6", fox.GetKeyForScope(HashAlgorithm.MD5).Value);
            Assert.Equal("414fa339", fox.GetKeyForScope(HashAlgorithm.CRC32).Value);
            Assert.Equal("2fd4e1c67a2d28fced849ee1bb76e7391b93eb12", fox.GetKeyForScope(HashAlgorithm.SHA1).Value);
            Assert.Equal("d7a8fbb307d7809469ca9abcb0082e4f8d5651e46d3cdb762d02d0bf37c9e592", fox.GetKeyForScope(HashAlgorithm.SHA256).Value);
            Assert.True(folder.FindChild("New").Rename("Renamed"));
            Assert.True(fox.Rename("dog.txt"));
            Assert.True(Directory.Exists(Path.Combine(dir, "Renamed")) && File.Exists(Path.Combine(dir, "dog.txt")));
            Assert.True(folder.FindChild("Renamed").MoveToRecycleBin());
            Assert.True(fox.MoveToRecycleBin());
            Assert.Empty(folder.SubFolders());
            Assert.Empty(folder.Files());
            Assert.Equal(new[] { Path.Combine(dir, ".hidden") }, Directory.GetFileSystemEntries(dir));
            Directory.Delete(dir, true);
        }
    }
}
