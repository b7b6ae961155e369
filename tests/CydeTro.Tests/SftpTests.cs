// The SFTP account on a real sshd: login, quota and every explorer job through CloudFileService and TransferManager's queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using CloudClipboard;
using CloudDrive.Sync;
using CloudTransfer2;
using Core;
using CydeTro.Tests.Servers;
using Folders;
using Http;
using ProcessState;
using StatusEvents;
using Transfers;
using Xunit;

namespace CydeTro.Tests
{
    [Collection("Servers")]
    public class SftpTests
    {
        private readonly ServersFixture f;
        private readonly string dir;

        public SftpTests(ServersFixture f)
        {
            this.f = f;
            Sandbox.Ensure();
            Sandbox.StartQueue();
            dir = f.Ssh.NewFolder("sftp");
        }

        // A disk holding one SFTP account with the login a sign-in stores, connected as the explorer connects it.
        private CloudFileService Connect(string password = SshServer.Password, string keyFile = "")
        {
            Processes.Run("chown", "-R " + SshServer.User + ": " + dir);
            var disk = TransferManager.GetInstance().GetPendingTasks();
            disk.OnDriveAdded(Account(password, keyFile));
            var service = TransferManager.GetInstance().GetManagerForProvider(disk);
            service.Connect();
            return service;
        }

        // The account with the login a sign-in stores.
        private AccountInfo Account(string password = SshServer.Password, string keyFile = "")
        {
            var account = new AccountInfo { Provider = "SFTP", Name = SshServer.User };
            account.SetProperty("SFTP.Server", JsonEncoder.EncodeString("127.0.0.1"));
            account.SetProperty("SFTP.Port", f.Ssh.Port.ToString());
            account.SetProperty("SFTP.Login", JsonEncoder.EncodeString(SshServer.User));
            account.SetProperty("SFTP.Password", JsonEncoder.EncodeString(password));
            account.SetProperty("SFTP.KeyFile", JsonEncoder.EncodeString(keyFile));
            return account;
        }

        // Opens a folder as the explorer pane does: loaded in the background, shown when the service reports back.
        private static Folder Open(CloudFileService service, string path)
        {
            Folder folder = service.GetFile("root" + path);
            var loaded = new ManualResetEventSlim();
            ChildStatusHandler done = (f, data, ok) => { if (f == folder && ok) loaded.Set(); };
            service.Completed += done;
            service.RunInBackground(folder, null);
            Assert.True(loaded.Wait(30000));
            service.Completed -= done;
            return folder;
        }

        // Runs an explorer action and waits (bounded) for the tasks it put on the queue to finish. After queueing, the
        // explorer shows the task window, which is WPF (DialogService) and fails to load here: that failure is let pass.
        internal static void Queued(Action action, bool failing = false)
        {
            var tree = TransferManager.GetInstance().GetSettings();
            List<TransferTask> before;
            lock (tree.RootTasks) before = tree.RootTasks.ToList();
            try { action(); }
            catch (TypeInitializationException e) when (e.TypeName == "Dialogs2.DialogService") { } // the WPF task window, opened after the tasks are queued
            List<TransferTask> added;
            lock (tree.RootTasks) added = tree.RootTasks.Except(before).ToList();
            Assert.NotEmpty(added);
            var until = DateTime.UtcNow.AddSeconds(60);
            // a folder task is done when its file tasks are (IsUnfinished), the others when they end
            Func<TransferTask, bool> done = t => t.SubTasks != null ? !t.IsUnfinished() : t.State == TaskState.Completed || t.State == TaskState.Error;
            while (!added.All(done) && DateTime.UtcNow < until) Thread.Sleep(100);
            Assert.All(added, t => Assert.True(done(t) && (t.State == TaskState.Error) == failing, t.GetType().Name + " " + t.State + " " + t.GetErrorMessage()));
        }

        // As FileListView drops: the last two flags are "Encrypt uploads" and "encrypt file names".
        private static void Drop(Folder target, DataObject data, DragDropEffects effect, bool encrypt = false) =>
            CloudFileService.HandleDrop(target, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, effect), encrypt, encrypt);

        [Fact]
        public void ConnectsListsAndReadsQuota()
        {
            File.WriteAllText(dir + "/a.txt", "hello");
            Directory.CreateDirectory(dir + "/sub");
            var service = Connect();
            Assert.True(service.Connected);
            var folder = Open(service, dir);
            Assert.Equal(new[] { "a.txt" }, folder.GetFiles().Select(x => x.Name));
            Assert.Equal(new[] { "sub" }, folder.GetSubFolders().Select(x => x.Name));
            Assert.Equal(5, folder.GetFiles()[0].Size);
            var disk = new DriveInfo(dir);
            Assert.Equal(disk.TotalSize, service.Provider.GetTotalSpace());
            Assert.InRange(service.Provider.Available, disk.AvailableFreeSpace - (1 << 26), disk.AvailableFreeSpace + (1 << 26));
        }

        [Fact]
        public void CreatesAFolder()
        {
            var service = Connect();
            Assert.True((bool)service.CreateFolder(Open(service, dir), "made"));
            Assert.True(Directory.Exists(dir + "/made"));
        }

        // A folder renamed twice (its Id then ends in "/"), and a file in it.
        [Fact]
        public void RenamesFoldersAndFiles()
        {
            Directory.CreateDirectory(dir + "/one");
            File.WriteAllText(dir + "/one/f.txt", "x");
            var service = Connect();
            Folder folder = Open(service, dir).FindSubFolder("one");
            Queued(() => service.RenameItem(folder, "two"));
            Queued(() => service.RenameItem(folder, "three"));
            Queued(() => service.RenameItem(service.getEntity("root" + dir + "/three/f.txt"), "g.txt"));
            Assert.Equal(new[] { dir + "/three" }, Directory.GetDirectories(dir));
            Assert.Equal("x", File.ReadAllText(dir + "/three/g.txt"));
        }

        [Fact]
        public void MovesAndCopiesFilesAndFolders()
        {
            Directory.CreateDirectory(dir + "/src/sub");
            Directory.CreateDirectory(dir + "/moved");
            Directory.CreateDirectory(dir + "/copied");
            File.WriteAllText(dir + "/src/f.txt", "file");
            File.WriteAllText(dir + "/src/sub/g.txt", "sub");
            var service = Connect();
            Folder root = Open(service, dir), src = Open(service, dir + "/src");
            var items = new List<StorageNode> { src.FindFile("f.txt"), src.FindSubFolder("sub") };
            Queued(() => Drop(root.FindSubFolder("copied"), (DataObject)ClipboardService.Instance.CreateDragData(items), DragDropEffects.Copy));
            Queued(() => Drop(root.FindSubFolder("moved"), (DataObject)ClipboardService.Instance.CreateDragData(items), DragDropEffects.Move));
            Assert.Equal("file", File.ReadAllText(dir + "/copied/f.txt"));
            Assert.Equal("sub", File.ReadAllText(dir + "/copied/sub/g.txt"));
            Assert.Equal("file", File.ReadAllText(dir + "/moved/f.txt"));
            Assert.Equal("sub", File.ReadAllText(dir + "/moved/sub/g.txt"));
            Assert.Empty(Directory.GetFileSystemEntries(dir + "/src"));
        }

        [Fact]
        public void DeletesAFileAndAFolderTree()
        {
            Directory.CreateDirectory(dir + "/tree/deeper");
            File.WriteAllText(dir + "/tree/deeper/a.txt", "a");
            File.WriteAllText(dir + "/b.txt", "b");
            var service = Connect();
            Folder root = Open(service, dir);
            Queued(() => service.EnqueueItems(new StorageNode[] { root.FindSubFolder("tree"), root.FindFile("b.txt") }));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        // Uploads keep the local modified time on the server.
        [Fact]
        public void UploadsAFileAndAFolder()
        {
            string local = Path.Combine(Sandbox.Folder, "up-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local + "/tree/inner");
            var bytes = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(local + "/big.bin", bytes);
            File.WriteAllText(local + "/tree/inner/c.txt", "c");
            var stamp = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(local + "/big.bin", stamp);
            var service = Connect();
            Folder target = Open(service, dir);
            Queued(() => Drop(target, new DataObject(DataFormats.FileDrop, new[] { local + "/big.bin" }), DragDropEffects.Copy));
            Assert.Equal(bytes, File.ReadAllBytes(dir + "/big.bin"));
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(dir + "/big.bin"));
            Queued(() => Drop(target, new DataObject(DataFormats.FileDrop, new[] { local + "/tree" }), DragDropEffects.Copy));
            Assert.Equal("c", File.ReadAllText(dir + "/tree/inner/c.txt"));
        }

        [Fact]
        public void DownloadsAFileAndAFolder()
        {
            var bytes = Enumerable.Range(0, 150000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(dir + "/d.bin", bytes);
            Directory.CreateDirectory(dir + "/tree/inner");
            File.WriteAllText(dir + "/tree/inner/e.txt", "e");
            string local = Path.Combine(Sandbox.Folder, "down-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local);
            var service = Connect();
            Folder root = Open(service, dir);
            Queued(() => CloudFileService.BuildTasks(new List<StorageNode> { root.FindFile("d.bin") }, local, false));
            Assert.Equal(bytes, File.ReadAllBytes(local + "/d.bin"));
            Queued(() => CloudFileService.BuildTasks(new List<StorageNode> { root.FindSubFolder("tree") }, local, false));
            Assert.Equal("e", File.ReadAllText(local + "/tree/inner/e.txt"));
        }

        // "Encrypt uploads" with encrypted names: the server holds neither the plain bytes nor the plain name. Downloaded with the
        // account's password, the file comes back as it was; with a wrong one ("Invalid password", then the password prompt
        // cancelled), it stays encrypted.
        [Fact]
        public void EncryptedUploadComesBackOnlyWithThePassword()
        {
            string local = Path.Combine(Sandbox.Folder, "enc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(local + "/right");
            Directory.CreateDirectory(local + "/wrong");
            var bytes = Enumerable.Range(0, 200000).Select(i => (byte)(i * 3)).ToArray();
            File.WriteAllBytes(local + "/secret.bin", bytes);
            var service = Connect();
            service.Account.Password = "right password";
            Queued(() => Drop(Open(service, dir), new DataObject(DataFormats.FileDrop, new[] { local + "/secret.bin" }), DragDropEffects.Copy, true));
            string stored = Directory.GetFiles(dir).Single();
            Assert.DoesNotContain("secret", Path.GetFileName(stored));
            Assert.NotEqual(bytes, File.ReadAllBytes(stored).Skip(96).ToArray());
            var file = Open(service, dir).GetFiles().Single();
            Queued(() => CloudFileService.BuildTasks(new List<StorageNode> { file }, local + "/right", false));
            Assert.Equal(bytes, File.ReadAllBytes(local + "/right/secret.bin"));

            service.Account.Password = "wrong password";
            var answered = new List<Form>(); // the dialogs that the queue's thread shows, each answered on that thread
            var answering = new Thread(() =>
            {
                while (answered.Count < 3)
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList().Where(x => x.Modal && !answered.Contains(x)))
                    {
                        answered.Add(form);
                        form.BeginInvoke(new Action(() => form.DialogResult = DialogResult.Cancel));
                    }
                    Thread.Sleep(100);
                }
            }) { IsBackground = true };
            answering.Start();
            Queued(() => CloudFileService.BuildTasks(new List<StorageNode> { file }, local + "/wrong", false), true);
            Assert.Equal(File.ReadAllBytes(stored), File.ReadAllBytes(Directory.GetFiles(local + "/wrong").Single()));
            Assert.Equal(3, answered.Count);
        }

        // An encrypted upload with no password kept whose password dialog is dismissed is cancelled: nothing goes up in plain form.
        [Fact]
        public void AnEncryptedUploadIsCancelledWhenNoPasswordIsGiven()
        {
            string local = Path.Combine(Sandbox.Folder, "nopass-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, new byte[] { 1, 2, 3 });
            var service = Connect();
            service.Account.Password = "";
            var tree = TransferManager.GetInstance().GetSettings();
            List<TransferTask> before;
            lock (tree.RootTasks) before = tree.RootTasks.ToList();
            new Thread(() =>
            {
                for (int i = 0; i < 600; i++, Thread.Sleep(100))
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList())
                    {
                        form.BeginInvoke(new Action(() => form.DialogResult = DialogResult.Cancel));
                        return;
                    }
            }) { IsBackground = true }.Start();
            try { Drop(Open(service, dir), new DataObject(DataFormats.FileDrop, new[] { local }), DragDropEffects.Copy, true); }
            catch (TypeInitializationException e) when (e.TypeName == "Dialogs2.DialogService") { } // the WPF task window
            TransferTask task;
            lock (tree.RootTasks) task = tree.RootTasks.Except(before).Single();
            Jobs.WaitFor(() => task.State == TaskState.Cancelled);
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void LogsInWithAKeyFile()
        {
            File.WriteAllText(dir + "/k.txt", "k");
            var service = Connect("", f.Ssh.KeyFile);
            Assert.True(service.Connected);
            Assert.Equal("k.txt", Open(service, dir).GetFiles().Single().Name);
        }

        // The server's key is kept with the account at the first login and taken again; the same server showing another
        // key is refused, and the login dialog that follows is cancelled.
        [Fact]
        public void AServerShowingAnotherHostKeyIsRefused()
        {
            AccountInfo account = Account();
            Assert.True(TransferManager.GetInstance().GetTaskEvents().FindDrive("SFTP").Connect(account));
            string key = account.GetStringProperty("SFTP.HostKey", "");
            Assert.StartsWith("127.0.0.1:" + f.Ssh.Port + " ", key);
            Assert.True(TransferManager.GetInstance().GetTaskEvents().FindDrive("SFTP").Connect(account));
            account.SetProperty("SFTP.HostKey", key + "x");
            EventHandler cancel = (s, e) => Application.OpenForms.OfType<App.Sftp.SftpLoginForm>().FirstOrDefault(x => x.Visible && x.DialogResult == DialogResult.None)
                ?.Controls.OfType<Button>().Single(b => b.Name == "buttonCancel").PerformClick();
            Application.Idle += cancel;
            try { Assert.False(TransferManager.GetInstance().GetTaskEvents().FindDrive("SFTP").Connect(account)); }
            finally { Application.Idle -= cancel; }
            Assert.Equal(key + "x", account.GetStringProperty("SFTP.HostKey", ""));
        }

        // Adding the account: its login is typed into SftpLoginForm. A refused password adds no account; the right one
        // gives the account, named "user - server", with its login stored.
        [Fact]
        public void AddingTheAccountRefusesAWrongPasswordAndKeepsTheRightOne()
        {
            var answers = new Queue<string>(new[] { "wrong-password", SshServer.Password });
            EventHandler answer = (s, e) =>
            {
                var form = Application.OpenForms.OfType<App.Sftp.SftpLoginForm>().FirstOrDefault(x => x.Visible && x.DialogResult == DialogResult.None);
                if (form == null) return;
                string password = answers.Dequeue();
                foreach (var box in form.Controls.OfType<TextBox>())
                    box.Text = box.Name == "textBoxServer" ? "127.0.0.1" : box.Name == "textBoxUser" ? SshServer.User : box.Name == "textBoxPassword" ? password : "";
                form.Controls.OfType<NumericUpDown>().Single().Value = f.Ssh.Port;
                form.Controls.OfType<Button>().Single(b => b.Name == "buttonOK").PerformClick();
            };
            Application.Idle += answer;
            try
            {
                Assert.Null(TransferManager.GetInstance().GetTaskEvents().FindDrive("SFTP").OpenSession());
                Assert.Single(answers);
                AccountInfo account = TransferManager.GetInstance().GetTaskEvents().FindDrive("SFTP").OpenSession();
                Assert.Equal(SshServer.User + " - 127.0.0.1", account.Name);
                Assert.Equal(SshServer.Password, JsonEncoder.DecodeString(account.GetStringProperty("SFTP.Password", "")));
            }
            finally
            {
                Application.Idle -= answer;
            }
        }
    }
}
