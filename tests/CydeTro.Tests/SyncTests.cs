using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CloudDrive.Sync;
using CloudTransfer2;
using CydeTro.Tests.Servers;
using FolderModel;
using Folders;
using LicenseHost;
using SyncEngine;
using SyncProfiles;
using Xunit;

namespace CydeTro.Tests
{
    // Folder sync between a local folder and a WebDAV folder through SyncSession, ComparisonItem, the modes and the tasks.
    [Collection("Servers")]
    public class SyncTests
    {
        private readonly CloudFileService dav;
        private readonly ServersFixture f;
        private static readonly DateTime Old = new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc), Newer = Old.AddDays(1);

        public SyncTests(ServersFixture f)
        {
            this.f = f;
            Sandbox.Ensure();
            // WebDavTests' setup (the WebDAV account joins the default disk, its service connects) once for both classes, as that class adds the account unconditionally
            new WebDavTests(f);
            dav = TransferManager.GetInstance().GetManagerForProvider(TransferManager.GetInstance().GetTasks());
        }

        // Writes a file with a side's own content and modified time.
        private static void Put(string folder, string name, string side, DateTime time)
        {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, side + name);
            File.SetLastWriteTimeUtc(path, time);
        }

        // A local folder and a WebDAV folder holding: a file only left, one only right, one newer left, one newer right, one equal,
        // a folder with a file only left.
        private SyncSession Tree(out string left, out string right)
        {
            string name = "s" + Guid.NewGuid().ToString("N").Substring(0, 8);
            left = Path.Combine(Sandbox.Folder, name);
            right = Path.Combine(f.Dav.Root, name);
            Assert.True((bool)dav.CreateFolder(dav.GetFolder("root"), name));
            Put(left, "onlyL.txt", "L", Old); Put(left, "dirL/a.txt", "L", Old);
            Put(right, "onlyR.txt", "R", Old);
            Put(left, "newL.txt", "L", Newer); Put(right, "newL.txt", "R", Old);
            Put(left, "newR.txt", "L", Old); Put(right, "newR.txt", "R", Newer);
            Put(left, "same.txt", "L", Old); Put(right, "same.txt", "L", Old);
            Processes.Run("chown", "-R www-data " + right);
            Folder cloud = dav.GetFolder("root/" + name);
            return new SyncSession(new FolderItem(left, null), cloud, name);
        }

        private static SyncAction Action(SyncSession session, string path) => session.items["/" + path].SyncActionValue;

        private static void Run(SyncSession session)
        {
            var done = new ManualResetEvent(false);
            session.Finished += s => done.Set();
            session.Start();
            Assert.True(done.WaitOne(60000));
        }

        private static SyncConfig Mode(string name)
        {
            switch (name)
            {
                case "Mirror": return new MirrorProfiles.DefaultSyncConfig();
                case "MirrorUpdate": return new MirrorUpdateProfiles.MirrorUpdateSyncMethod();
                case "Update": return new UpdateProfiles.UpdateSyncMethod();
                case "Bidirectional": return new SyncModes.Bidirectional.BidirectionalMode();
                default: return new SyncModes.Custom.CustomMode();
            }
        }

        [Theory]
        [InlineData("Mirror", SyncAction.CopyRight, SyncAction.DeleteRight, SyncAction.CopyRight, SyncAction.CopyRight)]
        [InlineData("MirrorUpdate", SyncAction.CopyRight, SyncAction.DeleteRight, SyncAction.CopyRight, SyncAction.NoAction)]
        [InlineData("Update", SyncAction.CopyRight, SyncAction.NoAction, SyncAction.CopyRight, SyncAction.NoAction)]
        [InlineData("Bidirectional", SyncAction.CopyRight, SyncAction.CopyToLeft, SyncAction.CopyRight, SyncAction.CopyToLeft)]
        [InlineData("Custom", SyncAction.CopyRight, SyncAction.DeleteRight, SyncAction.CopyRight, SyncAction.CopyRight)]
        public void ModeComparesAndRunsBothSides(string mode, SyncAction onlyLeft, SyncAction onlyRight, SyncAction leftNewer, SyncAction rightNewer)
        {
            SyncAction[] expected = { onlyLeft, onlyRight, leftNewer, rightNewer };
            SyncSession session = Tree(out string left, out string right);
            session.SetSyncOptions(Mode(mode), false);
            Assert.False(session.RunComparison());
            string[] names = { "onlyL.txt", "onlyR.txt", "newL.txt", "newR.txt" };
            Assert.Equal(expected, names.Select(n => Action(session, n)).ToArray());
            Assert.Equal(SyncAction.NoAction, Action(session, "same.txt"));
            Run(session);
            for (int i = 0; i < names.Length; i++)
            {
                string l = Path.Combine(left, names[i]), r = Path.Combine(right, names[i]);
                switch (expected[i])
                {
                    case SyncAction.CopyRight: Assert.Equal("L" + names[i], File.ReadAllText(r)); break;
                    case SyncAction.CopyToLeft: Assert.Equal("R" + names[i], File.ReadAllText(l)); break;
                    case SyncAction.DeleteRight: Assert.False(File.Exists(r)); break;
                }
            }
            Assert.Equal("Lonly" + "L.txt", File.ReadAllText(Path.Combine(right, "onlyL.txt")));
            Assert.Equal("LdirL/a.txt", File.ReadAllText(Path.Combine(right, "dirL", "a.txt")));
        }

        // The user turns an item's action (Update leaves the newer right file alone; one click copies it to the left); the report counts what ran.
        [Fact]
        public void ChangedActionRunsAndReportCountsIt()
        {
            SyncSession session = Tree(out string left, out string right);
            session.SetSyncOptions(new UpdateProfiles.UpdateSyncMethod(), false);
            Assert.False(session.RunComparison());
            session.items["/newR.txt"].CycleSyncAction();
            Assert.Equal(SyncAction.CopyToLeft, Action(session, "newR.txt"));
            Run(session);
            Assert.Equal("RnewR.txt", File.ReadAllText(Path.Combine(left, "newR.txt")));
            Assert.True(File.Exists(Path.Combine(right, "onlyR.txt")));
            // files: 6 in all, 3 copied right, 1 copied left, 0 deleted, 2 ignored, 0 errors; folders: dirL copied right
            string report = session.GenerateReport();
            Assert.Contains("<td>6</td><td>3</td><td>1</td><td>0</td><td>2</td><td>0</td></tr>", report);
            Assert.Contains("<td>1</td><td>1</td><td>0</td><td>0</td><td>0</td><td>0</td></tr>", report);
        }

        // Excluded names and files older than the age limit get no action and stay where they are.
        [Fact]
        public void ExcludeAndAgeFilterKeepItemsOut()
        {
            SyncSession session = Tree(out string left, out string right);
            Put(left, "x.tmp", "L", DateTime.UtcNow); Put(left, "fresh.txt", "L", DateTime.UtcNow);
            SyncConfig mirror = new MirrorProfiles.DefaultSyncConfig { Filter = "*.tmp", DontSyncOldFiles = true, OldFilesValue = 2, OldFilesUnit = SyncConfig.ExcludeAgeUnit.Hour };
            session.SetSyncOptions(mirror, false);
            Assert.False(session.RunComparison());
            Assert.Equal(new[] { SyncAction.CopyRight, SyncAction.NoAction, SyncAction.NoAction, SyncAction.NoAction }, new[] { "fresh.txt", "x.tmp", "onlyL.txt", "onlyR.txt" }.Select(n => Action(session, n)).ToArray());
            Run(session);
            Assert.Equal(new[] { "fresh.txt", "newL.txt", "newR.txt", "onlyR.txt", "same.txt" }, Directory.GetFiles(right).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }

        // A paused run starts nothing; cancelling ends it without the finished event.
        [Fact]
        public void PausedRunWaitsAndCancelStopsIt()
        {
            SyncSession session = Tree(out string left, out string right);
            Assert.False(session.RunComparison());
            bool finished = false;
            session.Finished += s => finished = true;
            session.IsPaused = true;
            session.Start();
            Thread.Sleep(1500);
            Assert.True(session.IsRunning);
            Assert.False(File.Exists(Path.Combine(right, "onlyL.txt")));
            session.Cancel();
            for (int i = 0; i < 50 && session.IsRunning; i++) Thread.Sleep(100);
            Assert.False(session.IsRunning || finished);
            Assert.False(File.Exists(Path.Combine(right, "onlyL.txt")));
        }

        // A sync job saved to synctasks.xml loads back, in a fresh manager, with its sides and options.
        [Fact]
        public void SavedJobLoadsBackWithOptions()
        {
            SyncSession session = Tree(out string left, out string right);
            session.SetSyncOptions(new SyncModes.Custom.CustomMode { OnlyExistsOnRight = SyncAction.CopyToLeft, Filter = "*.bak", DontSyncOldFiles = true, OldFilesValue = 5, OldFilesUnit = SyncConfig.ExcludeAgeUnit.Minute, CompareHash = false }, false);
            SyncEngine.Tasks.SyncTaskManager.GetInstance().AddOrReplaceTask(session.CreateSyncReport("job " + Path.GetFileName(left)));
            SyncEngine.Models.SyncTask job = new SyncEngine.Tasks.SyncTaskManager().FindTask("job " + Path.GetFileName(left));
            Assert.Equal(new[] { left, "Local", "root/" + Path.GetFileName(left), "CydeTro" }, new[] { job.LeftPath, job.LeftProvider, job.RightPath, job.RightProvider });
            SyncConfig o = job.Properties;
            Assert.IsType<SyncModes.Custom.CustomMode>(o);
            Assert.Equal(new object[] { SyncAction.CopyRight, SyncAction.CopyToLeft, SyncAction.CopyRight, SyncAction.CopyRight, "*.bak", false, true, 5, SyncConfig.ExcludeAgeUnit.Minute },
                new object[] { o.OnlyExistsOnLeft, o.OnlyExistsOnRight, o.LeftIsNewer, o.RightIsNewer, o.Filter, o.CompareHash, o.DontSyncOldFiles, o.OldFilesValue, o.OldFilesUnit });
        }

        // The options dialog as the user works it: Custom and an age limit; OK gives a Custom mode whose actions are those the dialog's lists show.
        [Fact]
        public void OptionsDialogTakesCustomModeAndAgeLimit()
        {
            using (var form = new FolderSync.Forms.SyncOptionsForm())
            {
                form.SetOptions(new MirrorProfiles.DefaultSyncConfig(), true);
                form.Show();
                Application.DoEvents();
                T C<T>(string name) where T : Control => (T)form.Controls.Find(name, true)[0];
                C<RadioButton>("radioButtonCustomized").PerformClick();
                C<CheckBox>("checkBoxExcludeOldFiles").Checked = true;
                C<NumericUpDown>("numericUpDownExcludeOldFiles").Value = 3;
                C<ComboBox>("comboBoxExcludeOldFiles").SelectedIndex = 1;
                C<Button>("buttonOK").PerformClick();
                SyncConfig o = form.CurrentMethod;
                Assert.IsType<SyncModes.Custom.CustomMode>(o);
                Assert.Equal(new object[] { SyncAction.CopyRight, SyncAction.DeleteRight, SyncAction.CopyRight, SyncAction.CopyRight, true, 3, SyncConfig.ExcludeAgeUnit.Hour },
                    new object[] { o.OnlyExistsOnLeft, o.OnlyExistsOnRight, o.LeftIsNewer, o.RightIsNewer, o.DontSyncOldFiles, o.OldFilesValue, o.OldFilesUnit });
            }
        }

        private static void Pump(Func<bool> done) => Jobs.WaitFor(done, true);

        // The sync window from the main window's Sync button: local folder against the disk's WebDAV folder, compare, one action turned, run, job saved and loaded.
        [Fact]
        public void SyncWindowComparesRunsAndKeepsJob()
        {
            Tree(out string left, out string right);
            string name = Path.GetFileName(left);
            using (var window = new SyncWindow())
            {
                window.Show();
                T C<T>(string control) where T : Control => (T)window.Controls.Find(control, true)[0];
                C<TextBox>("leftPath").Text = left;
                C<ComboBox>("rightSide").SelectedIndex = 1;
                C<TextBox>("rightPath").Text = "root/" + name;
                C<ComboBox>("jobs").Text = name;
                C<Button>("compare").PerformClick();
                ListView list = C<ListView>("list");
                Pump(() => list.Items.Count == 7);
                list.Items.Cast<ListViewItem>().First(r => r.Text == "/onlyR.txt").Selected = true; // Mirror would delete it: turned to copy left
                C<Button>("action").PerformClick();
                C<Button>("run").PerformClick();
                Pump(() => C<Label>("status").Text == "Finished");
                Assert.Equal("RonlyR.txt", File.ReadAllText(Path.Combine(left, "onlyR.txt")));
                Assert.Equal("LnewR.txt", File.ReadAllText(Path.Combine(right, "newR.txt")));
                C<Button>("save").PerformClick();
            }
            using (var window = new SyncWindow())
            {
                window.Show();
                T C<T>(string control) where T : Control => (T)window.Controls.Find(control, true)[0];
                C<ComboBox>("jobs").Text = name;
                C<Button>("load").PerformClick();
                Assert.Equal(new[] { left, "root/" + name }, new[] { C<TextBox>("leftPath").Text, C<TextBox>("rightPath").Text });
                Assert.Equal(1, C<ComboBox>("rightSide").SelectedIndex);
            }
        }

        // A job whose right side is a disk after the first (the SFTP disk of WebDavTests' setup) reopens on that disk, not the first.
        [Fact]
        public void SavedJobReopensOnTheDiskItWasSavedWith()
        {
            string left = Path.Combine(Sandbox.Folder, "j" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(left);
            string name = Path.GetFileName(left), right = "root" + f.Ssh.NewFolder("job");
            Assert.True(WebDavTests.sftp.GetFolder("root" + f.Ssh.Home).IsLoaded());
            using (var window = new SyncWindow())
            {
                window.Show();
                T C<T>(string control) where T : Control => (T)window.Controls.Find(control, true)[0];
                C<TextBox>("leftPath").Text = left;
                C<ComboBox>("rightSide").SelectedItem = WebDavTests.sftp.Account;
                C<TextBox>("rightPath").Text = right;
                C<ComboBox>("jobs").Text = name;
                C<Button>("compare").PerformClick();
                Pump(() => C<Label>("status").Text.EndsWith("changes"));
                C<Button>("save").PerformClick();
            }
            using (var window = new SyncWindow())
            {
                window.Show();
                T C<T>(string control) where T : Control => (T)window.Controls.Find(control, true)[0];
                C<ComboBox>("jobs").Text = name;
                C<Button>("load").PerformClick();
                Assert.Equal(new object[] { "Local", WebDavTests.sftp.Account, right }, new[] { C<ComboBox>("leftSide").SelectedItem, C<ComboBox>("rightSide").SelectedItem, C<TextBox>("rightPath").Text });
            }
        }
    }
}
