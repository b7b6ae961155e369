// The explorer pane of a tab (PanelExplorer with its FileTreeView and FileListView) on an SFTP account: list, new folder, rename, delete, copy/paste, drop, open.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using CloudExplorer;
using CloudTransfer2;
using CydeTro.Tests.Servers;
using FileExplorer;
using Http;
using Imaging2;
using RemoteFileExplorer;
using Xunit;

namespace CydeTro.Tests
{
    [Collection("Servers")]
    public class ExplorerTests : IDisposable
    {
        private static AccountProvider disk;
        private readonly ServersFixture f;
        private readonly SynchronizationContext before = SynchronizationContext.Current;
        private readonly PanelExplorer panel;
        private readonly FileListView list;
        private readonly FileTreeView tree;
        private readonly string path; // the test's folder on the server, shown in the pane
        private string asked; // the title of the last dialog answered
        private bool labelsWhole; // and whether its labels showed whole, clear of the text boxes

        public ExplorerTests(ServersFixture f)
        {
            this.f = f;
            Sandbox.Ensure();
            var manager = TransferManager.GetInstance();
            lock (typeof(ExplorerTests))
            {
                Sandbox.StartQueue();
                if (disk == null)
                {
                    // as ClusterViewModel.addDisk does: a disk with the SFTP account, whose service connects
                    disk = manager.GetPendingTasks();
                    var account = new AccountInfo { Provider = "SFTP", Name = "explorer" };
                    account.SetProperty("SFTP.Server", JsonEncoder.EncodeString("127.0.0.1"));
                    account.SetProperty("SFTP.Port", f.Ssh.Port.ToString());
                    account.SetProperty("SFTP.Login", JsonEncoder.EncodeString(SshServer.User));
                    account.SetProperty("SFTP.Password", JsonEncoder.EncodeString(SshServer.Password));
                    disk.OnDriveAdded(account);
                    Assert.True((bool)manager.GetManagerForProvider(disk).Connect());
                }
            }
            path = f.Ssh.NewFolder("e");
            Directory.CreateDirectory(Path.Combine(path, "b"));
            File.WriteAllBytes(Path.Combine(path, "f.txt"), Enumerable.Range(0, 3000).Select(i => (byte)(i * 13)).ToArray());
            Processes.Run("chown", "-R " + SshServer.User + " " + path);
            Assert.True(TransferManager.GetInstance().GetManagerForProvider(disk).GetFile("root" + f.Ssh.Home).IsLoaded()); // the home folder's listing has the new folder
            // the pane lives on a UI thread: this one, pumped by DoEvents
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            panel = new PanelExplorer();
            var split = panel.Controls.OfType<SplitContainer>().Single();
            tree = (FileTreeView)split.Panel1.Controls[0];
            list = (FileListView)split.Panel2.Controls[0];
            panel.ConnectTo(disk.GetSession(), "root" + path); // as ExplorerTab.Connect does
            Pump(() => panel.Connected() && list.VirtualListSize == 2);
        }

        public void Dispose()
        {
            panel.Disconnect();
            panel.Dispose();
            SynchronizationContext.SetSynchronizationContext(before);
        }

        private static void Pump(Func<bool> done) => Jobs.WaitFor(done, true);

        private string[] Names() => Enumerable.Range(0, list.VirtualListSize).Select(i => list.Items[i].Text).ToArray();

        // Answers the next modal dialog (TextInputDialog's form, a MessageBox) as the user would: types the text, then OK/Yes.
        private void Answer(string text, DialogResult result)
        {
            EventHandler idle = null;
            idle = (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
                if (form == null) return;
                Application.Idle -= idle;
                asked = form.Text;
                labelsWhole = form.Controls.OfType<Label>().All(l => l.Width >= l.PreferredWidth && form.Controls.OfType<TextBox>().All(b => b.Left >= l.Right || b.Top > l.Bottom));
                foreach (TextBox box in form.Controls.OfType<TextBox>()) box.Text = text;
                form.DialogResult = result;
            };
            Application.Idle += idle;
        }

        private void Select(params string[] names)
        {
            list.SelectedIndices.Clear();
            foreach (string name in names) list.SelectedIndices.Add(Array.IndexOf(Names(), name));
        }

        // The job's tasks are queued, then CloudFileService.createArrayTask shows them in the WPF TaskWindow, which can't open here.
        private static void QueuedThenTaskWindow(Action command)
        {
            Exception e = Record.Exception(command);
            e = e is TargetInvocationException ? e.InnerException : e;
            Assert.Equal("Dialogs2.DialogService", Assert.IsType<TypeInitializationException>(e).TypeName);
        }

        private static void Protected(object target, string method, object args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new[] { args });

        [Fact]
        public void ListShowsTheFolderAndTheTreeSelectsIt()
        {
            Assert.Equal(new[] { "b", "f.txt" }, Names());
            Assert.Equal("b", tree.SelectedNode.Nodes.Cast<TreeNode>().Single().Text);
            Assert.EndsWith(path, panel.GetCurrentPath());
        }

        [Fact]
        public void NewFolderTakesTheNameFromTheDialog()
        {
            Answer("new dir", DialogResult.OK);
            panel.NewFolderCommand();
            Assert.True(labelsWhole);
            Assert.True(Directory.Exists(Path.Combine(path, "new dir")));
            Pump(() => Names().Contains("new dir"));
        }

        [Fact]
        public void RenameInPlace()
        {
            Select("f.txt");
            Protected(list, "OnAfterLabelEdit", new LabelEditEventArgs(list.SelectedIndices[0], "g #1.txt"));
            Pump(() => File.Exists(Path.Combine(path, "g #1.txt")) && !File.Exists(Path.Combine(path, "f.txt")));
            Pump(() => Names().Contains("g #1.txt")); // the pane hears the task's end
        }

        [Fact]
        public void DeleteAfterConfirming()
        {
            Select("f.txt", "b");
            Answer(null, DialogResult.Yes);
            QueuedThenTaskWindow(panel.DeleteCommand);
            Pump(() => !File.Exists(Path.Combine(path, "f.txt")) && !Directory.Exists(Path.Combine(path, "b")));
            Pump(() => list.VirtualListSize == 0);
        }

        [Fact]
        public void CopyThenPasteIntoTheSelectedFolder()
        {
            Select("f.txt");
            panel.CopyCommand();
            Select("b");
            QueuedThenTaskWindow(panel.PasteCommand);
            Pump(() => File.Exists(Path.Combine(path, "b/f.txt")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(path, "f.txt")), File.ReadAllBytes(Path.Combine(path, "b/f.txt")));
        }

        [Fact]
        public void PasteOfAFolderIntoItselfIsRefused()
        {
            Select("b");
            panel.CopyCommand();
            Answer(null, DialogResult.OK);
            panel.PasteCommand(); // into the selected folder: "b" itself
            Assert.Equal(Configuration2.Localizer.GetInstance()["PASTE"], asked);
            Thread.Sleep(1000);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(path, "b")));
        }

        [Fact]
        public void DropOfALocalFileUploadsIt()
        {
            string local = Path.Combine(Sandbox.Folder, "drop-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(local, Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { local }), 0, -5000, -5000, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.Copy);
            QueuedThenTaskWindow(() => Protected(list, "OnDragDrop", drop));
            string up = Path.Combine(path, Path.GetFileName(local));
            Pump(() => File.Exists(up) && new FileInfo(up).Length == 5000);
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(up));
            Pump(() => Names().Contains(Path.GetFileName(local)));
        }

        [Fact]
        public void OpenDownloadsTheFileToTheTempFolder()
        {
            string temp = Path.Combine(Path.GetTempPath(), Shared.Helpers.CommonHelpers.GetProductName() + "Temp", "f.txt");
            if (File.Exists(temp)) File.Delete(temp);
            Select("f.txt");
            panel.OpenCommand();
            Pump(() => File.Exists(temp) && new FileInfo(temp).Length == 3000);
            Assert.Equal(File.ReadAllBytes(Path.Combine(path, "f.txt")), File.ReadAllBytes(temp));
        }
    }
}
