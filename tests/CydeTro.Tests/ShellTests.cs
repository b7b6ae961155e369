// The shell's jobs that run without WPF: update check, error report, contact message, licence activation, Pro gates, settings page, single instance.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Accounts;
using AppSettings;
using ClusterSelection;
using DiskAccounts;
using GalaSoft.MvvmLight.CommandWpf;
using App.Updates;
using ErrorReporting;
using HelpModels;
using Licensing;
using SettingsViewModels;
using SingleInstance;
using Xunit;

namespace CydeTro.Tests
{
    public class ShellTests
    {
        // The UI thread's queue: the update check's answer is handed to the thread that started it.
        private class UiQueue : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
            public override void Post(SendOrPostCallback d, object state) => Work.Add(() => d(state));
        }

        private static string Request(string path, Func<string, bool> match = null)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(50))
            {
                var found = Sandbox.Web.Received.ToList().LastOrDefault(r => r.Key.Contains(path) && (match == null || match(r.Value)));
                if (found.Key != null) return found.Key + " " + found.Value;
            }
            return null;
        }

        // Runs the check the way TransferManager.Start does, with the answer handled on the starting thread; returns what that handler threw.
        private static Exception CheckForUpdates(UpdateChecker checker)
        {
            var ui = new UiQueue();
            var before = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(ui);
            try { checker.CheckForUpdates(); }
            finally { SynchronizationContext.SetSynchronizationContext(before); }
            Exception thrown = null;
            for (int wait = 10000; ui.Work.TryTake(out Action posted, wait); wait = 1000) // progress, then the answer
            {
                try { posted(); } catch (Exception e) { thrown = e; }
            }
            return thrown;
        }

        [Fact]
        public void UpdateCheckReportsNoUpdateThenTheUpdateOnTheDownloadHost()
        {
            Sandbox.Ensure();
            var checker = new UpdateChecker();
            Sandbox.Web.LatestVersionUrl = null;
            Assert.Null(CheckForUpdates(checker));
            Assert.False(checker.HasUpdate);
            Assert.NotNull(Request("/checkversion/?v=1.1.0&l="));

            Sandbox.Web.LatestVersionUrl = "https://download.filesync-app.example/CydeTro-1.2.0.exe";
            Exception messageBox = CheckForUpdates(checker); // then "new version" is shown in a WPF MessageBox, which can't open here
            Assert.True(checker.HasUpdate);
            Assert.Equal(Sandbox.Web.LatestVersionUrl, checker.UpdateUrl);
            Assert.IsType<TypeInitializationException>(messageBox);
        }

        [Fact]
        public void AnUpdateUrlOnAnotherHostIsNotTaken()
        {
            Sandbox.Ensure();
            var checker = new UpdateChecker();
            Sandbox.Web.LatestVersionUrl = "https://elsewhere.example/CydeTro-1.2.0.exe";
            Assert.IsType<TypeInitializationException>(CheckForUpdates(checker)); // answered: the "new version" message (WPF) is still shown
            Sandbox.Web.LatestVersionUrl = null;
            Assert.False(checker.HasUpdate);
        }

        [Fact]
        public void ErrorReportReachesTheServerWithVersionExceptionAndLanguage()
        {
            Sandbox.Ensure();
            var report = new ErrorReportViewModel { Ex = new InvalidOperationException("disk vanished " + Guid.NewGuid()) };
            bool completed = false;
            report.Completed += (s, e) => completed = true;
            report.SendCommand.Execute(null);
            string sent = Request("/links/bugReport/sendbug.php", b => b.Contains(Uri.EscapeDataString(report.Ex.Message).Replace("%20", "+")));
            Assert.NotNull(sent);
            Assert.Contains("version=1.1.0", sent);
            Assert.Contains("exception=System.InvalidOperationException", sent);
            Assert.Contains("&lang=", sent);
            Assert.True(completed);
        }

        [Fact]
        public void ContactMessageReachesTheServerAndIsCleared()
        {
            Sandbox.Ensure();
            string id = Guid.NewGuid().ToString();
            var about = new UpdateViewModel { ErrorMsg = "Hello & thanks " + id };
            about.ReportCommand().Execute(null);
            Assert.NotNull(Request("/links/contactform/", b => b == "msg=Hello+%26+thanks+" + id));
            Assert.Equal("", about.ErrorMsg);
        }

        [Fact]
        public void LicenceActivationFromTheDialogIsRefused()
        {
            Sandbox.Ensure();
            var dialog = new AccountLimits.LicenseActivationViewModel(null) { LicenseCode = "KEY-" + Guid.NewGuid() };
            dialog.OkCommand.Execute(null);
            Assert.True(dialog.IsActivating);
            Assert.NotNull(Request("/store/activate.php", b => b.Contains("key=" + dialog.LicenseCode)));
            Thread.Sleep(300);
            Assert.False(LicenseManager.IsActivated());
            Assert.Equal("", SettingsStore.GetInstance().settingsFile.GetString("LicenseKey", ""));
        }

        [Fact]
        public void SettingsPageConcurrencyAndRetriesReachTheQueuesKeysOnDisk()
        {
            Sandbox.Ensure();
            var page = new SettingsViewModel();
            page.SimultaneousDownloads = 4;
            page.SimultaneousUploads = 3;
            page.Retries = 7;
            var file = new AppPaths("", "cydetro.xml"); // the file as the next start reads it; keys and defaults as TransferManager's ProcessQueue reads them
            Assert.Equal(4, file.GetInt("ConcurrentDownloads", 5));
            Assert.Equal(3, file.GetInt("ConcurrentUploads"));
            Assert.Equal(7, file.GetInt("Retries", 6));
        }

        [Fact]
        public void ProGatesStayShutWithoutLicence()
        {
            Sandbox.Ensure();
            var page = new SettingsViewModel();
            page.SimultaneousDownloads = 5;
            // More than 5 concurrent transfers opens the licence window (WPF, can't open here) and keeps the value.
            Assert.ThrowsAny<Exception>(() => page.SimultaneousDownloads = 8);
            Assert.Equal(5, page.SimultaneousDownloads);
            Assert.ThrowsAny<Exception>(() => page.EnableParallelDownloads = true);
            Assert.False(page.EnableParallelDownloads);
        }

        // The new-tab page opens a disk of up to three accounts; a fourth needs the licence (its window is WPF, can't open here).
        [Fact]
        public void OpeningADiskOfMoreThanThreeAccountsNeedsTheLicence()
        {
            Sandbox.StartQueue();
            var disk = (DiskCollection)CloudTransfer2.TransferManager.GetInstance().GetPendingTasks().GetSession();
            DiskCollection opened = null;
            var item = new ClusterItemViewModel(disk, new RelayCommand<DiskCollection>(d => opened = d));
            for (int i = 0; i < 3; i++) disk.AddAccount(new AccountInfo { Provider = "SFTP", Name = "gate" + i });
            item.CloudOpenCommand.Execute(null);
            Assert.Same(disk, opened);
            opened = null;
            disk.AddAccount(new AccountInfo { Provider = "SFTP", Name = "gate3" });
            Assert.Equal("Dialogs2.DialogService", Assert.Throws<TypeInitializationException>(() => item.CloudOpenCommand.Execute(null)).TypeName);
            Assert.Null(opened);
            CloudTransfer2.TransferManager.GetInstance().AddItem(disk); // the disk page's remove
        }

        // The add-account dialog, as the disks page's addDisk opens it: its resources load and it lists the registered providers.
        [Fact]
        public void AddAccountDialogListsTheRegisteredProviders()
        {
            Sandbox.Ensure();
            using (var form = new AddDisk.AddDiskForm())
            {
                var names = ((System.Windows.Forms.ListView)form.Controls[0]).Items.Cast<System.Windows.Forms.ListViewItem>().Select(i => i.Text).ToList();
                Assert.Contains("SFTP", names);
                Assert.Contains("WebDav", names);
                Assert.Equal(CloudTransfer2.TransferManager.GetInstance().GetTaskEvents().GetCloudNames().Count, names.Count);
            }
        }

        [Fact]
        public void SecondInstanceIsDetectedAndItsArgumentReachesTheFirst()
        {
            var id = Guid.NewGuid();
            using (var first = new SingleInstanceGuard(id))
            {
                var second = new SingleInstanceGuard(id);
                Assert.True(first.IsFirstInstance());
                Assert.False(second.IsFirstInstance());
                var got = new BlockingCollection<string>();
                first.MessageReceived += (s, e) => got.Add(e.Data);
                // The pipe server needs Windows' PipeSecurity; what it reads is handed on here.
                first.OnMessageReceived(@"C:\files\report.pdf");
                first.OnMessageReceived(null);
                Assert.Equal(new[] { @"C:\files\report.pdf", "" }, got.ToArray());
            }
        }
    }
}
