// The Google Drive account against the stand-in of its API (stubs/GoogleDriveServer): the stored tokens refreshed, quota,
// the roots, the paged listing and every explorer job through the disk's CloudFileService and the queue, checked in the stand-in's store.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Accounts;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using FileSystem;
using FolderModel;
using Folders;
using GoogleDrivePlugin;
using GoogleDriveServer;
using Http;
using Imaging2;
using LicenseHost;
using ProcessState;
using Storage.Merged;
using SyncEngine;
using Transfers;
using Xunit;
using static CydeTro.Tests.Jobs;
using Item = GoogleDriveServer.GoogleDriveWebServer.Item;

namespace CydeTro.Tests
{
    public class GoogleDriveTests
    {
        private static GoogleDriveWebServer server;
        private static CloudFileService service;
        private static AccountInfo account;
        private static GoogleDriveStorage drive;

        public GoogleDriveTests()
        {
            Sandbox.StartQueue();
            lock (typeof(GoogleDriveTests))
            {
                if (service != null) return;
                server = new GoogleDriveWebServer();
                server.Redirect();
                foreach (string owner in new[] { "Alice", "Bob", "Alice" })
                {
                    Item shared = server.Add(null, owner + "'s notes " + Guid.NewGuid().ToString("N").Substring(0, 4), new byte[] { 1, 2, 3 });
                    shared.Owner = owner;
                    shared.SharedWithMe = true;
                }
                // what the sign-in stored: the refresh token, and no access token that is still valid
                account = new AccountInfo { Provider = "GoogleDrive", Name = "google" };
                account.SetProperty("GoogleDrive.RefreshToken", JsonEncoder.EncodeString(server.RefreshToken));
                service = Jobs.Disk(account);
                drive = (GoogleDriveStorage)((MergedFolder)service.GetFolder("root")).EnumerateProviders().Single();
            }
        }

        // A fresh folder made through the disk (POST files), and its item in the store.
        private static Folder NewFolder(out Item item)
        {
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Folder folder = service.GetFolder("root/" + name);
            Assert.NotNull(folder);
            item = server.Find(server.RootId, name);
            Assert.True(item != null && item.IsFolder);
            return folder;
        }

        private static void Run(TransferTask task) => Jobs.Run(service, task);

        private static List<Item> Children(Item parent) => server.Items.Values.Where(i => i.Parents.Contains(parent.Id)).ToList();

        [Fact]
        public void ConnectRefreshesStoredTokenReadsQuotaAndRefreshesAgainWhenRefused()
        {
            Assert.True(server.TokensIssued >= 1);
            Assert.StartsWith("ya29.", JsonEncoder.DecodeString(account.GetStringProperty("GoogleDrive.AccessToken", "")));
            Assert.True((DateTime)account.FindProperty("GoogleDrive.ExpireTime") > DateTime.Now.AddMinutes(30));
            Folder folder = NewFolder(out Item item);
            server.Add(item.Id, "q.bin", Bytes(1000));
            Assert.True(drive.IsOnline());
            long used = server.Items.Values.Where(i => i.Owner == "me").Sum(i => (long)i.Content.Length);
            Assert.Equal(GoogleDriveWebServer.QuotaTotal, drive.GetTotalSpace());
            Assert.Equal(GoogleDriveWebServer.QuotaTotal - used, drive.Available);
            // the server stops taking the token: the call is refused (401), a new token is fetched, the call goes through
            server.ExpireTokens();
            int issued = server.TokensIssued;
            Assert.True(folder.IsLoaded());
            Assert.Equal("q.bin", Assert.Single(folder.GetFiles()).Name);
            Assert.Equal(issued + 1, server.TokensIssued);
            // the account as Accounts.xml keeps it loads into a new provider found by its name, whose stored token still serves
            var doc = new System.Xml.XmlDocument();
            var root = (System.Xml.XmlElement)doc.AppendChild(doc.CreateElement("accounts"));
            var loaded = new AccountInfo();
            Assert.True(loaded.LoadFromXml(account.ToXmlElement(root)));
            var again = Assert.IsType<GoogleDriveStorage>(TransferManager.GetInstance().GetTaskEvents().FindDrive(loaded.Provider));
            Assert.True(again.Connect(loaded) && again.Initialize());
            Assert.Equal(issued + 1, server.TokensIssued);
        }

        [Fact]
        public void ListsFolderPagedByNextLink()
        {
            Folder folder = NewFolder(out Item item);
            for (int i = 0; i < 230; i++) server.Add(item.Id, "f" + i + ".txt", Bytes(i));
            server.Add(server.Add(item.Id, "sub", null).Id, "inner.txt", Bytes(3));
            Assert.True(folder.IsLoaded());
            Assert.Equal(230, folder.GetFiles().Count);
            Assert.Equal(57, folder.FindFile("f57.txt").Size);
            Assert.Equal(new[] { "sub" }, folder.GetSubFolders().Select(f => f.Name));
            Assert.Contains(server.Log, l => l.Contains(item.Id) && l.Contains("pageToken=200"));
            // a later page refused: the listing fails and the folder keeps what it held
            server.RefusePages = true;
            try { Assert.False(folder.IsLoaded()); }
            finally { server.RefusePages = false; }
            Assert.Equal(230, folder.GetFiles().Count);
        }

        [Fact]
        public void SharedWithMeIsOneRootPerOwner()
        {
            Folder alice = drive.GetChildren().Single(f => f.Id == "-Friend-Alice");
            Assert.Single(drive.GetChildren(), f => f.Id == "-Friend-Bob");
            server.PageLimit = 1; // one shared item a page: the listing follows nextLink
            try { Assert.True(alice.IsLoaded()); }
            finally { server.PageLimit = 100; }
            Assert.Equal("Alice Drive", alice.Name);
            Assert.Equal(2, alice.GetFiles().Count);
            Assert.All(alice.GetFiles(), f => Assert.StartsWith("Alice's notes", f.Name));
        }

        [Fact]
        public void RenamesFileAndFolder()
        {
            Folder folder = NewFolder(out Item item);
            Item file = server.Add(item.Id, "f.txt", Bytes(5)), sub = server.Add(item.Id, "d", null);
            Assert.True(folder.IsLoaded());
            service.RenameItem(folder.FindFile("f.txt"), "g \"1\".txt");
            service.RenameItem(folder.FindSubFolder("d"), "e 2");
            WaitFor(() => file.Title == "g \"1\".txt" && sub.Title == "e 2");
        }

        [Fact]
        public void MovesAndCopiesFilesAndFolders()
        {
            Folder folder = NewFolder(out Item item);
            Item to = server.Add(item.Id, "to", null), d = server.Add(item.Id, "d", null), m = server.Add(item.Id, "m.txt", Bytes(4));
            server.Add(server.Add(d.Id, "deeper", null).Id, "in.txt", Bytes(3));
            server.Add(item.Id, "c.txt", Bytes(5));
            Assert.True(folder.IsLoaded());
            Folder target = folder.FindSubFolder("to");
            Run(new Transfers.Links.LinkDownloadTask(folder.FindFile("m.txt"), target, service));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindFile("c.txt"), target, service));
            Run(new Transfers.Copying.BasicTaskVariantB(folder.FindSubFolder("d"), target, service));
            Assert.Equal(new[] { to.Id }, m.Parents);
            Assert.Equal(new[] { "c.txt", "d", "m.txt" }, Children(to).Select(i => i.Title).OrderBy(n => n));
            Assert.Equal(Bytes(5), server.Find(to.Id, "c.txt").Content);
            Assert.NotNull(server.Find(item.Id, "c.txt"));
            Item deeper = server.Find(server.Find(to.Id, "d").Id, "deeper");
            Assert.Equal(Bytes(3), server.Find(deeper.Id, "in.txt").Content);
            Assert.NotNull(server.Find(d.Id, "deeper"));
            Run(new Transfers.Links.LinkDownloadTask(folder.FindSubFolder("d"), target, service));
            Assert.Equal(new[] { to.Id }, d.Parents);
        }

        [Fact]
        public void DeletesFileAndFolderTree()
        {
            Folder folder = NewFolder(out Item item);
            Item f = server.Add(item.Id, "f.txt", Bytes(3)), d = server.Add(item.Id, "d", null), inner = server.Add(d.Id, "in.txt", Bytes(3));
            Assert.True(folder.IsLoaded());
            Run(new CloudDownloads2.BatchDownloadTask(new StorageNode[] { folder.FindFile("f.txt"), folder.FindSubFolder("d") }, service));
            WaitFor(() => !server.Items.ContainsKey(f.Id) && !server.Items.ContainsKey(d.Id) && !server.Items.ContainsKey(inner.Id));
        }

        private static TransferTask Upload(Folder folder, string local, bool overwrite) =>
            new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }, overwrite ? Conflicts.ConflictAction.Replace : Conflicts.ConflictAction.Undefined), service, null, false, false, false, null);

        // A new file gets the local modified time (set after the upload); the same name again replaces the file's content.
        [Fact]
        public void UploadsNewFileWithItsModifiedTimeAndOverwrites()
        {
            Folder folder = NewFolder(out Item item);
            string local = Path.Combine(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(local, Bytes(70000));
            var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(local, time);
            Run(Upload(folder, local, false));
            Item up = server.Find(item.Id, Path.GetFileName(local));
            Assert.Equal(Bytes(70000), up.Content);
            Assert.Equal(time, up.Modified);
            File.WriteAllBytes(local, Bytes(1000, 3));
            Run(Upload(folder, local, true));
            Assert.Equal(Bytes(1000, 3), Assert.Single(Children(item)).Content);
            Assert.Contains(server.Log, l => l.StartsWith("PUT /www.googleapis.com/upload/drive/v2/files/" + up.Id + "?uploadType=resumable"));
        }

        // 11 MiB: two pieces of the session (308 with Range after the first); the connection drops inside the second,
        // the queue starts the task again and the upload goes on from the Range the server reports.
        [Fact]
        public void InterruptedUploadResumesFromServerRange()
        {
            Folder folder = NewFolder(out Item item);
            string local = Path.Combine(Sandbox.Folder, "big-" + Guid.NewGuid().ToString("N"));
            byte[] data = Bytes(11 << 20, 13);
            File.WriteAllBytes(local, data);
            long breakAt = (21 << 20) / 2;
            server.BreakUploadAt = breakAt;
            TransferTask task = Upload(folder, local, false);
            service.SubscribeTask(task);
            WaitFor(() => task.State == TaskState.Error);
            task.Retries = 0; // as if the queue's wait after a failure (40 s per try) were over
            WaitFor(() => task.State == TaskState.Completed);
            Assert.Equal(data, server.Find(item.Id, Path.GetFileName(local)).Content);
            Assert.Contains(server.Log, l => l.EndsWith("bytes 10485760-11534335/11534336"));
            Assert.Contains(server.Log, l => l.EndsWith("bytes */11534336"));
            Assert.Contains(server.Log, l => l.EndsWith("bytes " + breakAt + "-11534335/11534336"));
        }

        // A download stopped after 5000 bytes fetches only the rest (Range); a Google Docs document comes as its export.
        [Fact]
        public void DownloadsResumingWithRangeAndExportsDocs()
        {
            Folder folder = NewFolder(out Item item);
            byte[] data = Bytes(200000);
            server.Add(item.Id, "big.bin", data);
            server.Add(item.Id, "Doc", System.Text.Encoding.UTF8.GetBytes("text of the doc"), GoogleDriveWebServer.DocMime);
            Assert.True(folder.IsLoaded());
            string target = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(target, "big.bin.part"), new byte[5000]);
            foreach (string name in new[] { "big.bin", "Doc" })
            {
                FileEntry file = folder.FindFile(name);
                Run(new CloudFileDownloads.SingleFileDownloadTask(file, target, new FileCopyResolution.FileCopyResolver(target, new List<StorageNode> { file }), null, false));
            }
            Assert.Equal(new byte[5000].Concat(data.Skip(5000)), File.ReadAllBytes(Path.Combine(target, "big.bin")));
            // the name gains ".docx" where the destination path is Windows-style only; the bytes are the export
            Assert.Equal("docx:text of the doc", File.ReadAllText(Directory.GetFiles(target, "Doc*").Single(p => !p.EndsWith(".part"))));
        }

        // The public link (an "anyone" reader permission, made once), the thumbnail, setting the modified time.
        [Fact]
        public void PublicLinkThumbnailAndModifiedTime()
        {
            Folder folder = NewFolder(out Item item);
            Item pic = server.Add(item.Id, "p.png", Bytes(300), "image/png");
            Assert.True(folder.IsLoaded());
            FileEntry file = folder.FindFile("p.png");
            Assert.Equal("https://drive.google.com/uc?id=" + pic.Id + "&export=download", file.GetDisplayName());
            Assert.Equal("https://drive.google.com/uc?id=" + pic.Id + "&export=download", file.GetDisplayName());
            Assert.Equal("anyone", Assert.Single(pic.Permissions)["type"]);
            Assert.Equal(Bytes(300), file.GetContent());
            var time = new DateTime(2019, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            Assert.True(file.IsChangedBetween(time, time));
            Assert.Equal(time, pic.Modified);
        }

        // Sync compares Google files with local ones by MD5: same bytes are equal whatever the times, other bytes of the same size are not.
        [Fact]
        public void SyncComparesByMd5()
        {
            Folder folder = NewFolder(out Item item);
            server.Add(item.Id, "same.bin", Bytes(100));
            server.Add(item.Id, "other.bin", Bytes(100, 3));
            string left = Path.Combine(Sandbox.Folder, "sync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(left);
            foreach (string name in new[] { "same.bin", "other.bin" })
            {
                File.WriteAllBytes(Path.Combine(left, name), Bytes(100));
                File.SetLastWriteTimeUtc(Path.Combine(left, name), DateTime.UtcNow.AddDays(-3));
            }
            Assert.True(folder.IsLoaded());
            var session = new SyncSession(new FolderItem(left, null), folder, Path.GetFileName(left));
            session.SetSyncOptions(new SyncModes.Bidirectional.BidirectionalMode { CompareHash = true }, false);
            session.RunComparison();
            Assert.Equal(SyncAction.NoAction, session.items["/same.bin"].SyncActionValue);
            Assert.Equal(SyncAction.CopyToLeft, session.items["/other.bin"].SyncActionValue);
        }

        // Rate limited (429): the call waits the Retry-After and goes through.
        [Fact]
        public void RateLimitedCallWaitsRetryAfter()
        {
            Folder folder = NewFolder(out Item item);
            server.Add(item.Id, "r.txt", Bytes(2));
            server.Throttle = 2;
            var watch = Stopwatch.StartNew();
            Assert.True(folder.IsLoaded());
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2));
            Assert.Equal(0, server.Throttle);
            Assert.Equal("r.txt", Assert.Single(folder.GetFiles()).Name);
        }
    }
}
