// The Box account against the stand-in of Box's API (stubs/BoxServer): tokens, quota, every explorer job through its disk's
// CloudFileService and the queue, the chunked upload resumed after a failed part, and Box metadata through its own classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Accounts;
using BoxServer;
using BoxStorage;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using FileSystem;
using Folders;
using Http;
using ProcessState;
using MergedFileSystem;
using Storage.Merged;
using Transfers;
using Xunit;

namespace CydeTro.Tests
{
    public class BoxTests
    {
        private static BoxApiServer server;
        private static CloudFileService service;
        private static AccountInfo account;

        public BoxTests()
        {
            lock (typeof(BoxTests))
            {
                if (server != null) return;
                Sandbox.StartQueue();
                server = new BoxApiServer();
                server.Redirect("api.box.com", "upload.box.com");
                // what a sign-in stored, its access token expired since
                account = new AccountInfo { Provider = "Box", Name = "box" };
                account.SetProperty("Box.AccessToken", JsonEncoder.EncodeString("expired"));
                account.SetProperty("Box.RefreshToken", JsonEncoder.EncodeString(server.RefreshToken));
                account.SetProperty("Box.ExpireTime", DateTime.Now.AddHours(-1));
                service = Jobs.Disk(account);
            }
        }

        private static Folder Root => ((MergedFolder)service.GetFolder("root")).GetReadOnlyChildren()[0];
        private static BoxProvider Box => (BoxProvider)Root.GetHost();

        // A fresh folder in the Box root, and its folder in the disk.
        private static Folder NewFolder(out BoxApiServer.Item item)
        {
            item = server.AddFolder("0", "t" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Assert.True(service.GetFolder("root").IsLoaded());
            Folder folder = service.GetFolder("root/" + item.Name);
            Assert.True(folder.IsLoaded());
            return folder;
        }

        private static T Real<T>(StorageNode merged) where T : StorageNode =>
            (T)(merged is MergedFolder d ? (StorageNode)d.GetReadOnlyChildren()[0] : ((MergedFile)merged).Files()[0]);

        private static string LocalFile(int size, DateTime modified) => Jobs.Local(Enumerable.Range(0, size).Select(i => (byte)(i * 31 + i / 7)).ToArray(), modified);

        private static TransferTask Upload(Folder folder, string local) =>
            new CloudUpload2.UploadTask(folder, local, new FileCopyConflicts.CopyBatch(folder, new List<string> { local }), service, null, false, false, false, null);

        private static void Run(TransferTask task) => Jobs.Run(service, task);

        [Fact]
        public void ConnectRefreshesTheStoredTokenAndReadsQuotaAndRoot()
        {
            Assert.True(server.Refreshes >= 1);
            Assert.Equal(server.RefreshToken, JsonEncoder.DecodeString(account.GetStringProperty("Box.RefreshToken", "")));
            Assert.Equal("All Files [Test User]", Root.Name);
            server.AddFile("0", "q" + Guid.NewGuid().ToString("N"), new byte[1234]);
            Assert.True(Box.IsOnline());
            Assert.Equal(BoxApiServer.SpaceAmount, Box.GetTotalSpace());
            Func<string, long> used = null;
            used = id => server.Children(id).Sum(i => i.Type == "file" ? i.Content.LongLength : used(i.Id));
            Assert.Equal(BoxApiServer.SpaceAmount - used("0"), Box.Available);
        }

        // A 401 refreshes the token and repeats the call; a 429 waits its Retry-After and repeats it.
        [Fact]
        public void RefreshesOn401AndRetriesAfter429()
        {
            Folder folder = NewFolder(out var item);
            server.AddFile(item.Id, "a.txt", new byte[3]);
            int refreshes = server.Refreshes;
            server.RevokeAccessToken();
            Assert.True(folder.IsLoaded());
            Assert.Equal(refreshes + 1, server.Refreshes);
            Assert.Equal(server.AccessToken, JsonEncoder.DecodeString(account.GetStringProperty("Box.AccessToken", "")));
            server.AddFile(item.Id, "b.txt", new byte[3]);
            server.ThrottleNext = 2;
            Assert.True(folder.IsLoaded());
            Assert.Equal(0, server.ThrottleNext);
            Assert.Equal(new[] { "a.txt", "b.txt" }, folder.GetFiles().Select(f => f.Name).OrderBy(n => n));
        }

        [Fact]
        public void ListsFolderPastOnePage()
        {
            BoxApiServer.Item item;
            Folder folder = NewFolder(out item);
            for (int i = 0; i < 1001; i++) server.AddFile(item.Id, "f" + i, new byte[i % 5]);
            server.AddFolder(item.Id, "sub");
            Assert.True(folder.IsLoaded());
            Assert.Equal(1001, folder.GetFiles().Count);
            Assert.Equal(4, Assert.Single(folder.GetFiles(), f => f.Name == "f999").Size);
            Assert.Equal("sub", Assert.Single(folder.GetSubFolders()).Name);
        }

        [Fact]
        public void ShowsLockAndCollaborationState()
        {
            Folder folder = NewFolder(out var item);
            server.AddFile(item.Id, "locked.doc", new byte[1]).Lock = new Dictionary<string, object> { { "is_download_prevented", true }, { "expires_at", null }, { "created_by", new Dictionary<string, object> { { "name", "Ann" } } } };
            server.AddFile(item.Id, "free.doc", new byte[1]);
            server.AddFolder(item.Id, "theirs").HasCollaborations = true;
            server.Get(server.Find(item.Id, "theirs").Id).ExternallyOwned = true;
            server.AddFolder(item.Id, "mine").HasCollaborations = true;
            server.AddFolder(item.Id, "plain");
            Assert.True(folder.IsLoaded());
            var locked = Real<FileEntry>(folder.FindFile("locked.doc"));
            Assert.Equal(CollaborationRole.WriteLocked, locked.GetKind());
            Assert.Contains("Ann", locked.GetDescription());
            Assert.Equal(CollaborationRole.None, Real<FileEntry>(folder.FindFile("free.doc")).GetKind());
            Assert.Equal(CollaborationRole.SharedWithMe, Real<Folder>(folder.FindSubFolder("theirs")).GetKind());
            Assert.Equal(CollaborationRole.SharedByMe, Real<Folder>(folder.FindSubFolder("mine")).GetKind());
            Assert.Equal(CollaborationRole.None, Real<Folder>(folder.FindSubFolder("plain")).GetKind());
            using (var list = new CloudExplorer.FileListView()) // its rows show the disk's items with their real items' state
            {
                list.SetCurrentFolder(folder);
                var rows = Enumerable.Range(0, list.VirtualListSize).Select(i => list.Items[i]).ToDictionary(row => row.Text);
                Assert.Equal((int)CollaborationRole.WriteLocked, rows["locked.doc"].ImageIndex);
                Assert.Contains("Ann", rows["locked.doc"].ToolTipText);
                Assert.Equal((int)CollaborationRole.SharedByMe, rows["mine"].ImageIndex);
            }
        }

        [Fact]
        public void CreatesAFolder()
        {
            Folder folder = NewFolder(out var item);
            Assert.True((bool)service.CreateFolder(folder, "made"));
            Assert.Equal("folder", server.Find(item.Id, "made").Type);
        }

        [Fact]
        public void RenamesAFolderAndAFile()
        {
            Folder folder = NewFolder(out var item);
            var sub = server.AddFolder(item.Id, "one");
            var file = server.AddFile(item.Id, "f.txt", new byte[] { 1 });
            Assert.True(folder.IsLoaded());
            SftpTests.Queued(() => service.RenameItem(folder.FindSubFolder("one"), "two"));
            SftpTests.Queued(() => service.RenameItem(folder.FindFile("f.txt"), "g.txt"));
            Assert.Equal("two", sub.Name);
            Assert.Equal("g.txt", file.Name);
        }

        [Fact]
        public void MovesAndCopiesFilesAndFolders()
        {
            Folder folder = NewFolder(out var item);
            var src = server.AddFolder(item.Id, "src");
            var sub = server.AddFolder(src.Id, "sub");
            server.AddFile(sub.Id, "inner.txt", new byte[] { 7 });
            var file = server.AddFile(src.Id, "f.txt", new byte[] { 1, 2 });
            var copied = server.AddFolder(item.Id, "copied");
            var moved = server.AddFolder(item.Id, "moved");
            Assert.True(folder.IsLoaded());
            Folder from = service.GetFolder("root/" + item.Name + "/src");
            Assert.True(from.IsLoaded());
            var items = new List<StorageNode> { from.FindFile("f.txt"), from.FindSubFolder("sub") };
            SftpTests.Queued(() => Jobs.Drop(folder.FindSubFolder("copied"), items, DragDropEffects.Copy));
            Assert.Equal(new byte[] { 1, 2 }, server.Find(copied.Id, "f.txt").Content);
            Assert.Equal(new byte[] { 7 }, server.Find(server.Find(copied.Id, "sub").Id, "inner.txt").Content);
            SftpTests.Queued(() => Jobs.Drop(folder.FindSubFolder("moved"), items, DragDropEffects.Move));
            Assert.Equal(moved.Id, file.ParentId);
            Assert.Equal(moved.Id, sub.ParentId);
            Assert.Empty(server.Children(src.Id));
        }

        [Fact]
        public void DeletesAFileAndAFolderTree()
        {
            Folder folder = NewFolder(out var item);
            var tree = server.AddFolder(item.Id, "tree");
            var inner = server.AddFile(server.AddFolder(tree.Id, "deeper").Id, "a.txt", new byte[1]);
            server.AddFile(item.Id, "b.txt", new byte[1]);
            Assert.True(folder.IsLoaded());
            SftpTests.Queued(() => service.EnqueueItems(new StorageNode[] { folder.FindSubFolder("tree"), folder.FindFile("b.txt") }));
            Assert.Empty(server.Children(item.Id));
            Assert.Null(server.Get(inner.Id));
        }

        [Fact]
        public void UploadsAFileWithItsModifiedTime()
        {
            Folder folder = NewFolder(out var item);
            var stamp = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            string local = LocalFile(300000, stamp);
            Run(Upload(folder, local));
            var stored = server.Find(item.Id, Path.GetFileName(local));
            Assert.Equal(File.ReadAllBytes(local), stored.Content);
            Assert.Equal(stamp, stored.Modified);
            Assert.Contains(server.Requests, r => r.StartsWith("POST /upload.box.com/api/2.0/files/content"));
        }

        // Above 40 MiB the upload goes in 8 MiB parts. The name was taken meanwhile: the pre-flight's 409 has the folder listed
        // again and the file goes as a new version. A part refused by the server fails the task; the queue's retry lists the
        // parts the session holds, sends only the others and commits with the file's SHA-1.
        [Fact]
        public void ChunkedUploadResumesAfterAFailedPart()
        {
            Folder folder = NewFolder(out var item);
            string local = LocalFile(41943040 + 5000, new DateTime(2022, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            var taken = server.AddFile(item.Id, Path.GetFileName(local), new byte[] { 1 });
            server.FailPartAt = 2 * BoxApiServer.PartSize;
            var task = Upload(folder, local);
            var errorTime = typeof(TransferTask).GetField("errorTime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            int failures = 0;
            task.StatusChanged += t => { if (t.State == TaskState.Error) { failures++; errorTime.SetValue(t, DateTime.UtcNow.AddHours(-1)); } };
            service.SubscribeTask(task);
            for (int i = 0; i < 1200 && task.State != TaskState.Completed && failures < 2; i++) Thread.Sleep(100);
            Assert.True(task.State == TaskState.Completed, task.State + " " + task.GetErrorMessage());
            Assert.Equal(1, failures);
            Assert.Equal(File.ReadAllBytes(local), taken.Content);
            Assert.Equal(2, taken.Versions.Count);
            Assert.Contains("OPTIONS /api.box.com/2.0/files/content", server.Requests);
            Assert.Contains("POST /upload.box.com/api/2.0/files/" + taken.Id + "/upload_sessions", server.Requests);
            List<string> parts;
            lock (server.Requests) parts = server.Requests.Where(r => r.StartsWith("PUT /upload.box.com/api/2.0/files/upload_sessions/")).Select(r => r.Split(' ')[3].Split('-')[0]).ToList();
            Assert.Equal(new[] { 0L, 1, 2, 2, 3, 4, 5 }.Select(n => (n * BoxApiServer.PartSize).ToString()), parts);
            Assert.Contains(server.Requests, r => r.Contains("/parts?limit=1000&offset=0"));
        }

        [Fact]
        public void DownloadsAFileThenAPartWithRangeAndAnOlderVersion()
        {
            Folder folder = NewFolder(out var item);
            byte[] first = Enumerable.Range(0, 50000).Select(i => (byte)i).ToArray(), second = first.Select(b => (byte)(b ^ 0x5a)).ToArray();
            var file = server.AddFile(item.Id, "d.bin", first);
            file.Versions.Add(new KeyValuePair<string, byte[]>("v2", second));
            Assert.True(folder.IsLoaded());
            string local = Path.Combine(Sandbox.Folder, "boxdown-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            SftpTests.Queued(() => CloudFileService.BuildTasks(new List<StorageNode> { folder.FindFile("d.bin") }, local, false));
            Assert.Equal(second, File.ReadAllBytes(Path.Combine(local, "d.bin")));
            var box = Real<FileEntry>(folder.FindFile("d.bin"));
            Assert.Equal(second, Fetch(new BoxDownloads.BoxFileDownloader(box), second.Take(20000).ToArray()));
            Assert.Equal(first, Fetch(new BoxDownloads.BoxFileDownloader(box, file.Versions[0].Key), new byte[0]));
        }

        // The downloader's transfer into a stream already holding 'head': it asks for the rest with Range.
        private static byte[] Fetch(Downloads2.HttpDownloadBase download, byte[] head)
        {
            var stream = new MemoryStream();
            stream.Write(head, 0, head.Length);
            var done = new ManualResetEventSlim();
            download.Completed += (s, e) => done.Set();
            Assert.True(download.Transfer(stream, head.Length));
            Assert.True(done.Wait(30000));
            return stream.ToArray();
        }

        [Fact]
        public void SharesAFileAndAFolderByLink()
        {
            Folder folder = NewFolder(out var item);
            var file = server.AddFile(item.Id, "s.txt", new byte[1]);
            var sub = server.AddFolder(item.Id, "shared");
            Assert.True(folder.IsLoaded());
            Assert.Null(file.SharedLink);
            string link = folder.FindFile("s.txt").GetDisplayName();
            Assert.Equal((string)file.SharedLink["url"], link);
            Assert.Equal("open", file.SharedLink["access"]);
            Assert.Equal(link, folder.FindFile("s.txt").GetDisplayName());
            string folderLink = Real<Folder>(folder.FindSubFolder("shared")).GetDisplayName();
            Assert.StartsWith("https://app.box.com/s/", folderLink);
            Assert.Equal((string)sub.SharedLink["url"], folderLink);
        }

        // Box answers 202 with Retry-After while it makes the thumbnail, then 200 with the image.
        [Fact]
        public void FetchesAThumbnailOnceItIsMade()
        {
            Folder folder = NewFolder(out var item);
            server.AddFile(item.Id, "p.png", new byte[10]);
            Assert.True(folder.IsLoaded());
            byte[] png = folder.FindFile("p.png").GetContent();
            Assert.NotNull(png);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            Assert.Equal(2, server.Requests.Count(r => r.Contains("/thumbnail.png?min_height=128&min_width=128")));
        }

        [Fact]
        public void MetadataTemplatesListedAndAnInstanceSavedAsJsonPatch()
        {
            Folder folder = NewFolder(out var item);
            var file = server.AddFile(item.Id, "m.txt", new byte[1]);
            Func<string, string, string, object[], Dictionary<string, object>> field = (key, name, type, options) => new Dictionary<string, object>
            {
                { "key", key }, { "displayName", name }, { "type", type }, { "hidden", false }, { "description", name + "?" },
                { "options", options?.Select(o => (object)new Dictionary<string, object> { { "key", o } }).ToArray() }
            };
            server.Templates.Add(new Dictionary<string, object>
            {
                { "templateKey", "contract" }, { "scope", "enterprise_11" }, { "displayName", "Contract" }, { "hidden", false },
                { "fields", new[] { field("client", "Client", "string", null), field("status", "Status", "enum", new object[] { "draft", "signed" }), field("amount", "Amount", "float", null) } }
            });
            file.Metadata.Add(new Dictionary<string, object> { { "$id", "i1" }, { "$parent", "file_" + file.Id }, { "$template", "contract" }, { "$scope", "enterprise_11" }, { "$version", 0 }, { "client", "Acme" }, { "amount", 5 } });
            Assert.True(folder.IsLoaded());
            var box = Real<FileEntry>(folder.FindFile("m.txt"));
            var js = new JavaScriptSerializer();
            using (var client = new WebClient())
            {
                client.Headers.Add("Authorization", "Bearer " + Box.GetAccessToken());
                var templates = (ArrayList)js.Deserialize<Dictionary<string, object>>(Box.SendGetRequest(client, "https://api.box.com/2.0/metadata_templates/enterprise"))["entries"];
                var template = new Metadata.Templates.MetadataTemplate((Dictionary<string, object>)templates[0]);
                Assert.Equal("contract", template.Key);
                Assert.Equal(new[] { "Client", "Status", "Amount" }, template.GetItems().Select(i => i.Name));
                Assert.Equal(new[] { "draft", "signed" }, ((BoxMetadata.BoxMetadataField)template.GetItems()[1]).GetOptions());
                var instances = (ArrayList)js.Deserialize<Dictionary<string, object>>(Box.SendGetRequest(client, "https://api.box.com/2.0/files/" + file.Id + "/metadata"))["entries"];
                var instance = new Metadata.Instances.MetadataInstance((Dictionary<string, object>)instances[0], box);
                Assert.Equal("Acme", instance.GetAttributes()["client"]);
                Assert.True(instance.ApplyChanges(new Dictionary<string, object> { { "client", "Beta" }, { "status", "signed" } }).IsOk());
            }
            var saved = file.Metadata[0];
            Assert.Equal("Beta", saved["client"]);
            Assert.Equal("signed", saved["status"]);
            Assert.False(saved.ContainsKey("amount"));
        }
    }
}
