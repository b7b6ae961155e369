// The main window (missing from the first commit): the tabs, commands, status bar and backstage pages of MainViewModel.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using Imaging2;
using CommonServiceLocator;
using MainWindowModels;
using SizeSource;
using CloudTransfer2;
using ProcessState;
using Transfers;

namespace MainWindows
{
    public partial class AppWindow : Window, System.Windows.Forms.IWin32Window
    {
        public AppWindow()
        {
            InitializeComponent();
            viewModes.ItemsSource = Enum.GetValues(typeof(ExplorerViewMode));
            DataContext = ServiceLocator.Current.GetInstance<MainViewModel>();
        }

        public IntPtr Handle => new WindowInteropHelper(this).Handle;

        private MainViewModel Model => (MainViewModel)DataContext;

        internal void NavigateTo(AccountProvider disk, string path)
        {
            Model.OpenTab(disk, path);
            Activate();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Model.RestoreOpenTabs();
        }

        // Searches the selected tab's disk (the first disk when no disk is open).
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            new ClusterSearchViews.SearchWindow(Model.SelectedTab?.GetAccountId()) { Owner = this }.Show();
        }

        // Shows the progress of the first running or queued transfer (closing that window cancels it).
        private void Task_Click(object sender, RoutedEventArgs e)
        {
            TransferTask task;
            lock (TransferManager.GetInstance().GetSettings().FlatTasks)
                task = TransferManager.GetInstance().GetSettings().FlatTasks.Find(t => t.State == TaskState.Running || t.State == TaskState.Queued);
            if (task != null)
                Dialogs2.DialogService.Instance.ShowTaskWindow(task);
        }

        private void Logs_Click(object sender, RoutedEventArgs e)
        {
            new LogsWindows.LogsWindow { Owner = this }.Show();
        }

        // Opens the sync window (WinForms) over this window.
        private void Sync_Click(object sender, RoutedEventArgs e)
        {
            new SyncEngine.SyncWindow().Show(this);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Model.SaveOpenTabs();
            Model.Cleanup();
            CloudTransfer2.TransferManager.GetInstance().GetScheduler().PromptUpgrade(); // the newer version that the check found is offered as the program closes
        }
    }

    // Visible when both values are the same object: shows the explorer of the selected tab only.
    public class SameItemToVisibility : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Length == 2 && ReferenceEquals(values[0], values[1]) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
