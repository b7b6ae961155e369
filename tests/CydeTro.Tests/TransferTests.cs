using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using AppSettings;
using CloudTransfer2;
using Conflicts;
using Core;
using Download2;
using Downloads2;
using FileCopyConflicts;
using FileCopyResolution;
using FileSystem;
using FolderCopyResolution;
using Folders;
using ProcessState;
using Results2;
using Transfers;
using Transfers.Deferred;
using Transfers2;
using Xunit;

namespace CydeTro.Tests
{
    public class TransferTests
    {
        // A cloud file whose rename fails a given number of times; renames are counted.
        internal class Node : FileEntry
        {
            public int Renames, Failures;
            public Node(string name, long size = 0) { Name = name; Size = size; }
            public override Result Rename(string a) { Renames++; return Renames > Failures; }
            public override Result Delete() => true;
            public override Result MoveTo(Folder a) => true;
            public override Result CopyTo(Folder a) => true;
            public override void Save() { }
            public override string GetDisplayName() => Name;
            public override string GetDisplayPath() => "/" + Name;
            public override bool IsChangedBetween(DateTime a, DateTime b) => false;
            public override byte[] GetContent() => null;
            public override StreamTransfer OpenStream(ref string a) => null;
            public override string GetMimeType() => "";
        }

        internal class Dir : Folder
        {
            public Dir(params FileEntry[] files) { Name = "dir"; SetFiles(files.ToList()); SetSubFolders(new List<Folder>()); }
            public override bool IsLoaded() => true;
            public override Result CreateFolder(string a) => true;
            public override FileTransferBase AddFile(Stream a, string b, long c, DateTime d, DateTime e, string f = "") => null;
            public override Result Rename(string a) => true;
            public override Result Delete() => true;
            public override Result MoveTo(Folder a) => true;
            public override Result CopyTo(Folder a) => true;
            public override void Save() { }
            public override string GetDisplayName() => Name;
            public override string GetDisplayPath() => "/" + Name;
        }

        // GETs a URL through HttpDownloadBase, as the pCloud downloader does.
        internal class UrlDownload : HttpDownloadBase
        {
            private readonly string url;
            private readonly long size;
            public UrlDownload(string url, long size) { this.url = url; this.size = size; }
            public override bool Transfer(Stream s, long from) => Start(s, from, url, new Dictionary<string, string>(), size);
        }

        private static bool WaitFor(Func<bool> condition, int ms = 15000)
        {
            for (int i = 0; i < ms / 50 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void QueueStartsQueuedKeepsPausedAndRetriesFailedUpToRetriesSetting()
        {
            Sandbox.Ensure();
            SettingsStore.GetInstance().settingsFile.SetValue("Retries", 3);
            var ok = new DeferredTransferTask(new Node("a.txt"), "b.txt", null);
            var paused = new DeferredTransferTask(new Node("p.txt"), "q.txt", null) { State = TaskState.Paused };
            var failing = new Node("f.txt") { Failures = 100 };
            var failed = new DeferredTransferTask(failing, "g.txt", null);
            var errorTime = typeof(TransferTask).GetField("errorTime", BindingFlags.NonPublic | BindingFlags.Instance);
            failed.StatusChanged += t => { if (t.State == TaskState.Error) errorTime.SetValue(t, DateTime.UtcNow.AddHours(-1)); };
            var tree = TransferManager.GetInstance().GetSettings();
            foreach (var t in new[] { ok, paused, failed }) tree.InsertTask(t, null);

            Sandbox.StartQueue();

            Assert.True(WaitFor(() => failing.Renames == 3 && failed.State == TaskState.Error));
            Thread.Sleep(1500);
            Assert.Equal(3, failing.Renames);
            Assert.Equal(TaskState.Completed, ok.State);
            Assert.Equal(1, ((Node)ok.GetSourceItem()).Renames);
            Assert.Equal(TaskState.Paused, paused.State);
            Assert.Equal(0, ((Node)paused.GetSourceItem()).Renames);
        }

        // Serves `data`, honouring "Range: bytes=a-" and "bytes=a-b"; a range starting at `slowFrom` is answered late.
        private sealed class RangeServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly List<string> Ranges = new List<string>();
            public readonly string Url;

            public RangeServer(byte[] data, long slowFrom = -1)
            {
                int port = Servers.Processes.FreePort();
                Url = "http://127.0.0.1:" + port + "/file.bin";
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext c;
                        try { c = listener.GetContext(); } catch { return; }
                        ThreadPool.QueueUserWorkItem(_ => Serve(c, data, slowFrom));
                    }
                }) { IsBackground = true }.Start();
            }

            private void Serve(HttpListenerContext c, byte[] data, long slowFrom)
            {
                try
                {
                    string range = c.Request.Headers["Range"];
                    lock (Ranges) Ranges.Add(range);
                    long from = 0, to = data.Length - 1;
                    c.Response.ContentType = "application/octet-stream";
                    c.Response.AddHeader("Accept-Ranges", "bytes");
                    if (range != null)
                    {
                        string[] p = range.Substring(6).Split('-');
                        from = long.Parse(p[0]);
                        if (p[1].Length > 0) to = long.Parse(p[1]);
                        c.Response.StatusCode = 206;
                        c.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
                    }
                    if (from == slowFrom) Thread.Sleep(800);
                    c.Response.ContentLength64 = to - from + 1;
                    c.Response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
                    c.Response.Close();
                }
                catch { }
            }

            public void Dispose() => listener.Close();
        }

        private static byte[] Bytes(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 % 251)).ToArray();

        // Runs the download into `part` and returns the file's bytes at the moment Completed is raised.
        private static byte[] Download(string url, string part, long from, long size)
        {
            var done = new ManualResetEvent(false);
            byte[] atCompletion = null;
            Exception error = null;
            using (var fs = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                var download = new UrlDownload(url, size);
                download.Completed += (s, e) =>
                {
                    error = e.Error;
                    fs.Flush();
                    atCompletion = File.ReadAllBytes(part);
                    done.Set();
                };
                download.Transfer(fs, from);
                Assert.True(done.WaitOne(20000));
            }
            Assert.Null(error);
            return atCompletion;
        }

        [Fact]
        public void HttpDownloadResumesPartialFileWithRangeRequest()
        {
            byte[] data = Bytes(150000);
            string part = Path.GetTempFileName();
            File.WriteAllBytes(part, data.Take(60000).ToArray());
            using (var server = new RangeServer(data))
            {
                Assert.Equal(data, Download(server.Url, part, 60000, data.Length));
                Assert.Equal(new[] { "bytes=60000-" }, server.Ranges);
            }
        }

        [Fact]
        public void SegmentedDownloadJoinsAllSegmentsBeforeCompleting()
        {
            byte[] data = Bytes(300000);
            string part = Path.GetTempFileName();
            // A saved state of 3 segments, each partly done; the file holds the bytes done so far.
            long[][] segments = { new long[] { 0, 99999, 40000 }, new long[] { 100000, 199999, 130000 }, new long[] { 200000, 299999, 200000 } };
            var file = new byte[data.Length];
            foreach (var s in segments) Array.Copy(data, s[0], file, s[0], s[2] - s[0]);
            File.WriteAllBytes(part, file);
            File.WriteAllText(part + ".segments", "3\n" + string.Join("\n", segments.SelectMany(s => s)) + "\n");
            using (var server = new RangeServer(data, slowFrom: 200000))
            {
                Assert.Equal(data, Download(server.Url, part, 0, data.Length));
                Assert.Equal(new[] { "bytes=130000-199999", "bytes=200000-299999", "bytes=40000-" }, server.Ranges.OrderBy(r => r));
                Assert.False(File.Exists(part + ".segments"));
            }
        }

        // A segment saved with only its last byte missing (position at its inclusive end) fetches that byte.
        [Fact]
        public void ASegmentMissingOnlyItsLastByteFetchesIt()
        {
            byte[] data = Bytes(300000);
            string part = Path.GetTempFileName();
            var file = data.ToArray();
            Array.Clear(file, 40000, 110000);
            file[299999] = 0;
            File.WriteAllBytes(part, file);
            File.WriteAllText(part + ".segments", "2\n0\n149999\n40000\n150000\n299999\n299999\n");
            using (var server = new RangeServer(data))
            {
                Assert.Equal(data, Download(server.Url, part, 0, data.Length));
                Assert.Contains("bytes=299999-299999", server.Ranges);
            }
        }

        [Fact]
        public void ResolversApplyTheirPresetToAConflictWithoutAsking()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
            string local = Path.Combine(dir, "up", "a.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, "new");
            var node = new Node("a.txt", 3);
            var fresh = new Node("b.txt", 3);
            foreach (var preset in new[] { ConflictAction.Replace, ConflictAction.Skip, ConflictAction.Rename })
            {
                Assert.Equal(preset, new FileCopyResolver(dir, new List<StorageNode> { node }, preset).GetCopyAction(node));
                Assert.Equal(preset, new FolderCopyResolver(new Dir(new Node("a.txt")), new List<StorageNode> { node }, preset).GetCopyAction(node));
                Assert.Equal(preset, new CopyBatch(new Dir(new Node("a.txt")), new List<string> { local }, preset).GetAction(local));
            }
            Assert.Equal(ConflictAction.Copy, new FileCopyResolver(dir, new List<StorageNode> { fresh }, ConflictAction.Replace).GetCopyAction(fresh));
        }
    }
}
