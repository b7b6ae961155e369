// The OneDrive account (against the Graph stand-in, stubs/OneDriveServer) end to end through its disk's CloudFileService and the transfer queue,
// the provider's own calls (shared with me, search), the versions and collaborators pages, the token refresh and the 429 wait.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using CloudDrive.Sync;
using CloudSearch;
using CloudTransfer2;
using Core;
using DiskAccounts;
using Documents2;
using FileSystem;
using Folders;
using Http;
using Imaging2;
using MergedFileSystem;
using OneDriveServer;
using ProcessState;
using Storage.Merged;
using Transfers;
using Xunit;
using static CydeTro.Tests.Jobs;

namespace CydeTro.Tests
{
    // One Graph stand-in for the run, its hosts redirected; "me" is the signed-in user, Alice shares a folder with me.
    internal static class GraphStandIn
    {
        public static readonly GraphServer Server = new GraphServer { PageSize = 3 };
        public static readonly GraphServer.User Me = Server.AddUser("Test User", "me@example.com");
        public static readonly GraphServer.User Alice = Server.AddUser("Alice", "alice@example.com");
        public static readonly GraphServer.User Bea = Server.AddUser("Bea Business", "bea@contoso.example"); // a work account

        static GraphStandIn()
        {
            Server.Redirect("graph.microsoft.com", "login.microsoftonline.com");
            GraphServer.Item holiday = Server.Add(Alice.Drive.Root, "Holiday");
            Server.Add(holiday, "beach.jpg", new byte[] { 1, 2, 3 });
            holiday.Permissions.Add(new GraphServer.Permission { Id = "p-me", Role = "read", User = Me });
            holiday.Permissions.Add(new GraphServer.Permission { Id = "p-bea", Role = "read", User = Bea });
        }

        // The properties the browser sign-in stores: the access token, its expiry and the refresh token.
        public static void SignIn(AccountInfo account, GraphServer.User user, TimeSpan lifetime, string prefix)
        {
            string[] tokens = Server.SignIn(user, lifetime);
            account.SetProperty(prefix + ".AccessToken", JsonEncoder.EncodeString(tokens[0]));
            account.SetProperty(prefix + ".ExpireTime", DateTime.Now + lifetime);
            account.SetProperty(prefix + ".RefreshToken", JsonEncoder.EncodeString(tokens[1]));
        }
    }

    // A disk with one account of a Graph provider, and the helpers of its tests.
    public abstract class GraphDiskTests
    {
        private static readonly Dictionary<Type, AccountProvider> disks = new Dictionary<Type, AccountProvider>();
        private protected readonly AccountProvider disk;
        private protected readonly CloudFileService service;
        protected static GraphServer Server => GraphStandIn.Server;

        protected abstract string ProviderName { get; }
        protected abstract string TokenPrefix { get; } // where the sign-in keeps the tokens
        protected abstract GraphServer.User User { get; }

        protected GraphDiskTests()
        {
            Sandbox.Ensure();
            lock (disks)
            {
                if (!disks.TryGetValue(GetType(), out disk))
                {
                    Sandbox.StartQueue();
                    var account = new AccountInfo { Provider = ProviderName, Name = ProviderName };
                    GraphStandIn.SignIn(account, User, TimeSpan.FromHours(1), TokenPrefix);
                    // as ClusterViewModel.addDisk does: the account joins a disk, then the disk's service connects
                    disk = disks[GetType()] = TransferManager.GetInstance().GetPendingTasks();
                    Jobs.Disk(disk, account);
                }
            }
            service = TransferManager.GetInstance().GetManagerForProvider(disk);
        }

        protected CloudDrive2 Provider() => ((DiskCollection)disk.GetSession()).GetAccountsView().Single().Key;

        private protected void Run(TransferTask task) => Jobs.Run(service, task);

        // A fresh folder made through the disk, and its item on the server.
        protected Folder NewFolder(out GraphServer.Item item)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True((bool)service.CreateFolder(service.GetFolder("root"), name));
            item = Server.Find(User.Drive.Root, name);
            Assert.True(item.IsFolder);
            return service.GetFolder("root/" + name);
        }

        private protected TransferTask Upload(Folder folder, string local) =>
            new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }), service, null, false, false, false, null);
    }

    // OneDriveBusinessTests runs these tests again on a OneDrive for Business account.
    public class OneDriveTests : GraphDiskTests
    {
        protected override string ProviderName => "OneDrive";
        protected override string TokenPrefix => "OneDriveV2";
        protected override GraphServer.User User => GraphStandIn.Me;
        protected virtual string RootName => "OneDrive [Test User]";

        [Fact]
        public void ConnectReadsQuotaRootAndSharedWithMe()
        {
            var provider = Provider();
            Assert.True(provider.IsOnline());
            Assert.Equal(User.Drive.Total - Server.Used(User.Drive), provider.Available);
            Assert.True(provider.Initialize());
            Assert.Equal(new[] { RootName, "Alice Drive" }, provider.GetChildren().Select(f => f.Name));
            Folder shared = Assert.Single(provider.GetChildren()[1].GetSubFolders());
            Assert.Equal("Holiday", shared.Name);
            Assert.True(shared.IsLoaded());
            Assert.Equal("beach.jpg", Assert.Single(shared.GetFiles()).Name);
        }

        [Fact]
        public void ListFollowsEveryPage()
        {
            Folder folder = NewFolder(out var item);
            for (int i = 0; i < 7; i++) Server.Add(item, "f" + i + ".txt", Bytes(i + 1));
            Server.Add(item, "sub");
            Assert.True(folder.IsLoaded());
            Assert.Equal(Enumerable.Range(0, 7).Select(i => "f" + i + ".txt"), folder.GetFiles().Select(f => f.Name).OrderBy(n => n));
            Assert.Equal(4, folder.FindFile("f3.txt").Size);
            Assert.Equal("sub", Assert.Single(folder.GetSubFolders()).Name);
        }

        [Fact]
        public void RenameFileAndFolder()
        {
            Folder folder = NewFolder(out var item);
            GraphServer.Item file = Server.Add(item, "f.txt", Bytes(5)), sub = Server.Add(item, "d");
            Assert.True(folder.IsLoaded());
            service.RenameItem(folder.FindFile("f.txt"), "g #1.txt");
            service.RenameItem(folder.FindSubFolder("d"), "e 2");
            WaitFor(() => file.Name == "g #1.txt" && sub.Name == "e 2");
        }

        [Fact]
        public void MoveAndCopyWithinAccount()
        {
            Folder folder = NewFolder(out var item);
            GraphServer.Item to = Server.Add(item, "to"), d = Server.Add(item, "d"), moved = Server.Add(item, "m.txt", Bytes(4));
            Server.Add(d, "in.txt", Bytes(3));
            Server.Add(item, "c.txt", Bytes(5));
            Assert.True(folder.IsLoaded());
            Folder target = folder.FindSubFolder("to");
            Run(new Transfers.Links.LinkDownloadTask(folder.FindFile("m.txt"), target, service));
            Assert.Same(to, moved.Parent);
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindFile("c.txt"), target, service));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindSubFolder("d"), target, service));
            // the copies are there when the tasks end: the provider waited for the copy monitor
            Assert.Equal(Bytes(5), Server.Find(to, "c.txt").Content);
            Assert.Equal(Bytes(3), Server.Find(to, "d/in.txt").Content);
            Assert.NotNull(Server.Find(item, "c.txt"));
            Assert.NotNull(Server.Find(item, "d/in.txt"));
            Assert.Contains(Server.Requests.ToArray(), r => r.StartsWith("GET graph.microsoft.com/monitor/"));
            // a copy that the copy monitor reports failed (the name is taken in the target) fails at once
            Assert.False((bool)folder.FindFile("c.txt").CopyTo(target));
            Assert.False((bool)folder.FindSubFolder("d").CopyTo(target));
        }

        [Fact]
        public void DeleteFileAndFolder()
        {
            Folder folder = NewFolder(out var item);
            Server.Add(Server.Add(item, "d"), "in.txt", Bytes(3));
            Server.Add(item, "f.txt", Bytes(3));
            Assert.True(folder.IsLoaded());
            Run(new CloudDownloads2.BatchDownloadTask(new StorageNode[] { folder.FindFile("f.txt"), folder.FindSubFolder("d") }, service));
            WaitFor(() => Server.Children(item).Count == 0);
        }

        [Fact]
        public void SmallUploadPutsFileAndSetsModifiedTime()
        {
            Folder folder = NewFolder(out var item);
            var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            string local = Local(Bytes(70000), time);
            Run(Upload(folder, local));
            GraphServer.Item file = Server.Find(item, Path.GetFileName(local));
            Assert.Equal(File.ReadAllBytes(local), file.Content);
            Assert.Equal(time, file.Modified);
            Assert.Equal(70000, folder.FindFile(Path.GetFileName(local)).Size);
        }

        // A 12 MiB file goes up in a session of 10 MiB fragments; the connection breaks in the second, the queue retries the task,
        // which asks the session where to go on and sends only the rest.
        [Fact]
        public void LargeUploadGoesInFragmentsAndResumesAfterABreak()
        {
            Folder folder = NewFolder(out var item);
            var time = new DateTime(2019, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            int size = 12 * 1024 * 1024 + 123;
            string local = Local(Bytes(size, 11), time);
            Server.BreakUploadAt(11 * 1024 * 1024);
            int fragments = Server.Fragments.Count;
            TransferTask task = Upload(folder, local);
            var errorTime = typeof(TransferTask).GetField("errorTime", BindingFlags.NonPublic | BindingFlags.Instance);
            task.StatusChanged += t => { if (t.State == TaskState.Error) errorTime.SetValue(t, DateTime.UtcNow.AddHours(-1)); };
            service.SubscribeTask(task);
            WaitFor(() => task.State == TaskState.Completed);
            Assert.Equal(File.ReadAllBytes(local), Server.Find(item, Path.GetFileName(local)).Content);
            Assert.Equal(time, Server.Find(item, Path.GetFileName(local)).Modified);
            Assert.Equal(new[] { "0-10485759/" + size, "10485760-" + (size - 1) + "/" + size }, Server.Fragments.Skip(fragments));
            Assert.True(task.Retries > 1);
        }

        [Fact]
        public void DownloadResumesPartWithRange()
        {
            Folder folder = NewFolder(out var item);
            byte[] data = Bytes(200000, 3);
            Server.Add(item, "big.bin", data);
            Assert.True(folder.IsLoaded());
            string target = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(target, "big.bin.part"), new byte[5000]); // a download stopped after 5000 bytes
            var file = (FileEntry)service.getEntity("root/" + item.Name + "/big.bin");
            Run(new CloudFileDownloads.SingleFileDownloadTask(file, target, new FileCopyResolution.FileCopyResolver(target, new List<StorageNode> { file }), null, false));
            Assert.Equal(new byte[5000].Concat(data.Skip(5000)), File.ReadAllBytes(Path.Combine(target, "big.bin"))); // only the rest was fetched
        }

        [Fact]
        public void ShareLinkIsTheItemsViewLink()
        {
            Folder folder = NewFolder(out var item);
            GraphServer.Item file = Server.Add(item, "s.txt", Bytes(9));
            Assert.True(folder.IsLoaded());
            string url = folder.FindFile("s.txt").GetDisplayName();
            Assert.Equal(Assert.Single(file.Permissions).LinkUrl, url);
            Assert.Equal(url, folder.FindFile("s.txt").GetDisplayName()); // asked again, the same link
        }

        [Fact]
        public void ThumbnailIsTheMediumImage()
        {
            Folder folder = NewFolder(out var item);
            Server.Add(item, "p.png", Bytes(30));
            Assert.True(folder.IsLoaded());
            using (var image = Image.FromStream(new MemoryStream(folder.FindFile("p.png").GetContent())))
            {
                Assert.Equal(176, image.Width);
            }
        }

        [Fact]
        public void SearchFindsFilesAndFoldersByName()
        {
            NewFolder(out var item);
            Server.Add(Server.Add(item, "Needle dir"), "a needle.txt", Bytes(2));
            Server.Add(item, "hay.txt", Bytes(2));
            var search = new ResultsNotifier("needle");
            List<StorageNode> found = null;
            search.ResultsReady += (s, e) => found = e.ResultItems();
            Provider().Search(search);
            Assert.Equal(new[] { "a needle.txt", "Needle dir" }, found.Select(n => n.Name).OrderBy(n => n));
            Assert.IsAssignableFrom<Folder>(found.Single(n => n.Name == "Needle dir"));
        }

        // The page a provider menu entry of the disk's file list opens in the node's Properties window (as FileListView does).
        private Form Properties<T>(StorageNode node) where T : CloudProviders.CloudProvider
        {
            string page = disk.GetRevisions().OfType<T>().Single().CreateQuery(new List<StorageNode> { node }).GetMessage();
            Form form = node is FileEntry ? new FileProperties2.FilePropertiesForm((FileEntry)node, page) : (Form)new FileProperties2.FolderPropertiesForm((Folder)node, page);
            form.Show();
            return form;
        }

        // The Versions page of a file (its Properties window's tab): the list, Open (to the temp folder), a download, Restore.
        [Fact]
        public void VersionsPageListsOpensDownloadsAndRestores()
        {
            var before = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                Folder folder = NewFolder(out var item);
                string name = "v" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt";
                GraphServer.Item file = Server.Add(item, name, Bytes(100, 1));
                file.Versions.Add(new GraphServer.Version { Id = "2.0", Content = Bytes(150, 2), Modified = DateTime.UtcNow, By = "Alice" });
                Assert.True(folder.IsLoaded());
                FileEntry entry = folder.FindFile(name);
                Form properties = Properties<VersionHistory.VersionHistoryProvider>(entry);
                var list = (ListView)properties.Controls.OfType<TabControl>().Single().SelectedTab.Controls.Find("listViewCollaboratos", true).Single();
                Assert.Equal(new[] { "Alice", User.Name }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text));
                list.Items[1].Selected = true; // the older version
                list.ContextMenuStrip.Items[0].PerformClick(); // Open
                string opened = Path.Combine(Path.GetTempPath(), Shared.Helpers.CommonHelpers.GetProductName() + "Temp", name);
                WaitFor(() => File.Exists(opened) && new FileInfo(opened).Length == 100, true);
                Assert.Equal(Bytes(100, 1), File.ReadAllBytes(opened));

                var version = (DocumentInfo)list.Items[1].Tag;
                string saved = Path.Combine(Sandbox.Folder, "saved-" + name);
                var form = new VersionDownloader.VersionOpenForm();
                form.Show();
                Assert.True(form.BeginDownload(((MergedFile)entry).Files().Single().FindNode(version), version, saved)); // as Download does after its save dialog
                WaitFor(() => File.Exists(saved), true);
                Assert.Equal(Bytes(100, 1), File.ReadAllBytes(saved));

                list.Items[1].Selected = true;
                list.ContextMenuStrip.Items[2].PerformClick(); // Restore
                Assert.Equal(Bytes(100, 1), file.Content);
                Assert.Equal(3, list.Items.Count);
                properties.Close();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(before);
            }
        }

        // The Collaborators page of a folder: the list (the owner), invite, change the role, remove.
        [Fact]
        public void CollaboratorsPageInvitesChangesRoleAndRemoves()
        {
            Folder folder = NewFolder(out var item);
            using (Form properties = Properties<Collaborators.CollaboratorsProvider>(folder))
            {
                Control Find(string name) => properties.Controls.OfType<TabControl>().Single().SelectedTab.Controls.Find(name, true).Single();
                var list = (ListView)Find("listViewCollaboratos");
                Assert.Equal(User.Name, Assert.Single(list.Items.Cast<ListViewItem>()).Text);

                Find("textBoxEmail").Text = "bob@example.com";
                ((ComboBox)Find("comboBoxRoles")).SelectedIndex = 1; // read
                ((Button)Find("buttonAdd")).PerformClick();
                GraphServer.Permission bob = Assert.Single(item.Permissions);
                Assert.Equal(new[] { "bob@example.com", "read" }, new[] { bob.Email, bob.Role });
                Assert.Equal(2, list.Items.Count);

                list.Items.Cast<ListViewItem>().Single(i => i.Text == "bob@example.com").Selected = true;
                list.ContextMenuStrip.Items[0].PerformClick(); // write
                Assert.Equal("write", bob.Role);

                list.Items.Cast<ListViewItem>().Single(i => i.Text == "bob@example.com").Selected = true;
                ((Button)Find("buttonRemove")).PerformClick();
                Assert.Empty(item.Permissions);
                Assert.Single(list.Items);
            }
        }

        // An account in Accounts.xml whose access token has expired: the disk loads it, the provider refreshes the token once and stores the new one.
        [Fact]
        public void AccountsXmlAccountWithExpiredTokenIsRefreshedOnce()
        {
            var account = new AccountInfo();
            GraphStandIn.SignIn(account, User, TimeSpan.FromHours(-1), TokenPrefix);
            string oldToken = (string)account.FindProperty(TokenPrefix + ".AccessToken");
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml("<disk><account Name='' Provider='CydeTro' DisplayName='Graph disk'/><accounts><account Name='me' Provider='" + ProviderName + "'>" +
                string.Join("", new[] { "AccessToken", "RefreshToken" }.Select(k => "<property key='" + TokenPrefix + "." + k + "' type='string' value='" + account.FindProperty(TokenPrefix + "." + k) + "'/>")) +
                "<property key='" + TokenPrefix + ".ExpireTime' type='DateTime' value='" + ((DateTime)account.FindProperty(TokenPrefix + ".ExpireTime")).ToString("o") + "'/></account></accounts></disk>");
            var cluster = new AccountProvider();
            Assert.True(cluster.LoadAccounts(xml.DocumentElement));
            var member = ((DiskCollection)cluster.GetSession()).GetAccountsView().Single();
            int refreshes = Server.TokenRefreshes;
            Assert.True((bool)cluster.ConnectAllProviders());
            Assert.True(member.Key.Initialize());
            Assert.Equal(refreshes + 1, Server.TokenRefreshes);
            Assert.NotEqual(oldToken, member.Value.FindProperty(TokenPrefix + ".AccessToken"));
            Assert.True((DateTime)member.Value.FindProperty(TokenPrefix + ".ExpireTime") > DateTime.Now);
        }

        [Fact]
        public void ThrottledRequestWaitsRetryAfterAndIsRetried()
        {
            Folder folder = NewFolder(out var item);
            Server.Add(item, "x.txt", Bytes(1));
            int throttled = Server.Throttled;
            Server.RequestsPerSecond = 1;
            try
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                Assert.True(folder.IsLoaded());
                Assert.True(folder.IsLoaded());
                Assert.True(Server.Throttled > throttled);
                Assert.True(watch.ElapsedMilliseconds >= 1000);
                Assert.Equal("x.txt", Assert.Single(folder.GetFiles()).Name);
            }
            finally
            {
                Server.RequestsPerSecond = 0;
            }
        }
    }
}
