/*
 * Code-behind for a disk configuration view. Outside the designer, its DataContext is a
 * ClusterViewModel built from the transfer manager's tasks. The methods and click handler forward
 * to that view model to refresh clusters, apply storage changes or select an account.
 */
using ClusterDisks.ViewModels;
using GalaSoft.MvvmLight;
using System.Windows;
using System.Windows.Controls;

namespace DiskConfigViews
{
    /// <summary>
    /// Interaction logic for DiskConfigControl.xaml
    /// </summary>
    public partial class DiskConfigControl : UserControl
    {
        public DiskConfigControl()
        {
            InitializeComponent();

            // Skipped at design time so the designer does not reach the transfer manager
            // singleton.
            if (!ViewModelBase.IsInDesignModeStatic)
            {
                this.DataContext = new ClusterViewModel(CloudTransfer2.TransferManager.GetInstance().GetTasks());
            }
        }

        internal void ReloadViewModel()
        {
            (this.DataContext as ClusterViewModel).refreshClustersList();
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is its bound item, cast to a DiskCollection.
            var button = (Button)sender;
            (this.DataContext as ClusterViewModel).CurrentAccount = (DiskAccounts.DiskCollection)button.DataContext;
        }

        internal void ApplyDiskConfig()
        {
            (this.DataContext as ClusterViewModel).storageChanged();
        }
    }
}
