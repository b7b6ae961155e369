/*
 * A view model for one selected cluster of cloud disks and the list of all queued clusters. It
 * exposes that cluster's settings, its per-account view models and two pie charts (free versus
 * used space, and space per account). It also offers commands to connect, add or remove clusters
 * and add disks. A shared provider and current-cluster pair is swapped through CurrentAccount;
 * after each swap, the account list and charts are rebuilt from that pair. Updates also arrive
 * through the collection-changed event of the cluster's accounts view and through Messenger
 * notifications, which are filtered by notification text and provider.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Forms;
using GalaSoft.MvvmLight.Command;
using System.Threading;
using PSTaskDialog;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Data;
using Dialogs2;
using GalaSoft.MvvmLight.Threading;
using LiveCharts;
using LiveCharts.Wpf;
using LiveCharts.Defaults;
using LiveCharts.Helpers;
namespace ClusterDisks.ViewModels
{
    internal class ClusterViewModel : ViewModelBase
    {
        DiskAccounts.DiskCollection currentCluster;
        Imaging2.AccountProvider clusterProvider;

        public SeriesCollection PieSizeValues { get; private set; } 

        public SeriesCollection PieCloudsValues { get; private set; }

        public Collections2.ObservableList<DiskAccounts.DiskCollection> ClustersList { get; private set; }

        /// <summary>
        /// The provider must be stored before the session is read from it, and ClustersList must
        /// exist before refreshClustersList fills it. The chart builders then read both
        /// currentCluster and clusterProvider.
        /// </summary>
        public ClusterViewModel(Imaging2.AccountProvider a)
        {
            
            PieSizeValues = new SeriesCollection();
            PieCloudsValues = new SeriesCollection();

            clusterProvider = a;
            currentCluster = clusterProvider.GetSession() as DiskAccounts.DiskCollection;
            ClustersList = new Collections2.ObservableList<DiskAccounts.DiskCollection>();

            refreshClustersList();

            setAccountsChart();

            setCloudsChart();
            
            ((INotifyCollectionChanged)currentCluster.GetAccountsView()).CollectionChanged += accounts_CollectionChanged;

            // Both handlers register for the same message type, so each receives every CloudDrive2
            // notification and filters it by its Notification text.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage<CloudSearch.CloudDrive2>>(this, this.forceSyncImmediateStarted);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage<CloudSearch.CloudDrive2>>(this, this.forceSyncImmediateCompleted);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage>(this, OnSendCommand);
            
        }

        /// <summary>
        /// Removes every Messenger registration held by this instance; the accounts-view
        /// CollectionChanged handler is not detached here.
        /// </summary>
        internal void UnregisterEvents()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister(this);
        }

        /// <summary>
        /// Clears and refills the list from the transfer manager's queued items, so the list
        /// matches the manager's current contents.
        /// </summary>
        internal void refreshClustersList()
        {
            ClustersList.Clear();
            foreach (var item in CloudTransfer2.TransferManager.GetInstance().GetQueuedItems())
            {
                ClustersList.Add(item);
            }
        }

        /// <summary>
        /// Rebuilds both the account view models and the pie charts; it is called after the
        /// provider changes or its quota or connection state changes.
        /// </summary>
        internal void storageChanged()
        {
            setAccountsChart();
            setCloudsChart();
        }
        
        /// <summary>
        /// Replaces both chart collections with new instances rather than editing them. For
        /// example, with 100 GB total and 30 GB available, the first pie gets slices of 30 GB and
        /// 70 GB, labelled with the formatted size and its share as a percentage.
        /// </summary>
        private void setCloudsChart()
        {
            PieSizeValues = new SeriesCollection()
            {
                    new PieSeries
                    {
                        Title = Configuration2.Localizer.GetInstance()["FREESPACE"],
                        Values = new ChartValues<ObservableValue> {new ObservableValue(clusterProvider.Available)},
                        DataLabels = true,
                        Fill = Shared.Helpers.CommonHelpers.GetThemeBrush("AccentColorBrush40"),
                        Foreground = Brushes.Black,
                        LabelPoint = chartPoint =>
                        string.Format("{0} ({1:P})", Shared.Helpers.CommonHelpers.FormatByteSize((long)chartPoint.Y), chartPoint.Participation)
                    },
                    new PieSeries
                    {
                        Title = Configuration2.Localizer.GetInstance()["USED"],
                        Values = new ChartValues<ObservableValue> {new ObservableValue(clusterProvider.GetTotalSpace()-clusterProvider.Available)},
                        DataLabels = true,
                        Fill =Shared.Helpers.CommonHelpers.GetThemeBrush("AccentBaseColorBrush"),
                        Foreground = Brushes.Black,
                        LabelPoint = chartPoint =>string.Format("{0} ({1:P})", Shared.Helpers.CommonHelpers.FormatByteSize((long)chartPoint.Y), chartPoint.Participation)
                    }
            };

            // One slice per account in the current cluster, sized by that account's own total
            // space and coloured by its name through getCloudColor.
            PieCloudsValues = new SeriesCollection();


            foreach (var cloud in currentCluster.GetAccountsView())
            {
                PieCloudsValues.Add(new PieSeries
                {
                    Title = cloud.Key.Name,
                    Values = new ChartValues<ObservableValue> { new ObservableValue(cloud.Key.GetTotalSpace()) },
                    DataLabels = true,
                    Fill = new SolidColorBrush(getCloudColor(cloud.Key.Name)),
                    Foreground = Brushes.Black,
                    LabelPoint = chartPoint =>
                    string.Format("{0} ({1:P})", Shared.Helpers.CommonHelpers.FormatByteSize((long)chartPoint.Y), chartPoint.Participation)
                }) ;
                
            }
            // A null property name notifies every property, so bindings pick up the newly created
            // PieSizeValues and PieCloudsValues instances.
            RaisePropertyChanged(null);
        }
        
        private void accounts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
           setAccountsChart();
        }

        /// <summary>
        /// Locks the list while clearing and refilling it, and builds one DiskViewModel from each
        /// key/value pair of the accounts view together with the current provider.
        /// </summary>
        private void setAccountsChart()
        {
            lock (AccountsList)
            {
                AccountsList.Clear();

                foreach (var cloud in currentCluster.GetAccountsView())
                {
                    ClusterDiskViewModels.DiskViewModel n = new ClusterDiskViewModels.DiskViewModel(cloud.Value, cloud.Key, clusterProvider);
                    AccountsList.Add(n);
                }
            }
        }

        /// <summary>
        /// Initialised at declaration, so it already exists when the constructor calls
        /// setAccountsChart.
        /// </summary>
        Collections2.ObservableList<ClusterDiskViewModels.DiskViewModel> accountsList = new Collections2.ObservableList<ClusterDiskViewModels.DiskViewModel>();

        public Collections2.ObservableList<ClusterDiskViewModels.DiskViewModel> AccountsList
        {
            get { return accountsList; }
            set { Set(ref accountsList, value); }
        }
        

        public string DiskName
        {
            get
            {
                // The settings properties below read and write the current cluster directly and
                // raise a notification only when the value actually changes.
                return currentCluster.DisplayName;
            }
            set
            {
                if (currentCluster.DisplayName != value)
                {
                    currentCluster.DisplayName = value;
                    RaisePropertyChanged();

                    //force refresh the list
                    CollectionViewSource.GetDefaultView(ClustersList).Refresh();
                }
            }

        }

        public bool UseBaseFolder
        {
            get
            {
                return currentCluster.UseBaseFolder;
            }
            set
            {
                if (currentCluster.UseBaseFolder != value)
                {
                    currentCluster.UseBaseFolder = value;
                    RaisePropertyChanged();
                }
            }

        }

        public string BaseFolder
        {
            get
            {
                return currentCluster.BaseFolder;
            }
            set
            {
                if (currentCluster.BaseFolder != value)
                {
                    currentCluster.BaseFolder = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string TotalSize
        {
            get
            {
                // Returns an empty string when no provider is set; otherwise the localized label
                // followed by the formatted total size.
                if (clusterProvider != null)
                    return Configuration2.Localizer.GetInstance()["TOTAL"] + ": " + Shared.Helpers.CommonHelpers.FormatByteSize(clusterProvider.GetTotalSpace());
                else return "";
            }
        }

        

        /// <summary>
        /// Maps the write policy onto two radio-style booleans. Setting true picks FirstDisk, and
        /// setting false picks Balanced.
        /// </summary>
        public bool UseCloudsInOrder
        {
            get
            {
                return currentCluster.WritePolicy == CloudClient.ClusterCloud.WritePolicy.FirstDisk;
            }
            set
            {
                CloudClient.ClusterCloud.WritePolicy p;

                if (value) p = CloudClient.ClusterCloud.WritePolicy.FirstDisk;
                else p = CloudClient.ClusterCloud.WritePolicy.Balanced;

                if (currentCluster.WritePolicy != p)
                {
                    currentCluster.WritePolicy = p;
                    RaisePropertyChanged();
                }
            }
        }
        /// <summary>
        /// The mirror of UseCloudsInOrder: setting this to false selects FirstDisk, so both
        /// booleans always describe one of the two policies.
        /// </summary>
        public bool UseCloudsBalanced
        {
            get
            {
                return currentCluster.WritePolicy == CloudClient.ClusterCloud.WritePolicy.Balanced;
            }
            set
            {
               
                CloudClient.ClusterCloud.WritePolicy p;
              
                if (value) p = CloudClient.ClusterCloud.WritePolicy.Balanced;
                else p = CloudClient.ClusterCloud.WritePolicy.FirstDisk;

                if (currentCluster.WritePolicy != p)
                {
                    currentCluster.WritePolicy = p;
                    RaisePropertyChanged();
                }
            }
        }
        
        /// <summary>
        /// Both chart toggles read the single ChartinSizeMode flag, so ViewSizeChart and
        /// ViewCloudsChart are always opposites.
        /// </summary>
        public bool ViewSizeChart
        {
            get { return ChartinSizeMode; }
            set
            {
                Set(ref ChartinSizeMode, value);
                RaisePropertyChanged();
            }
        }

        public bool ViewCloudsChart
        {
            get { return !ChartinSizeMode; }
            set
            {
                Set(ref ChartinSizeMode, !value);
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Starts true, so the size chart is the one shown first.
        /// </summary>
        bool ChartinSizeMode = true;
        

        public DiskAccounts.DiskCollection CurrentAccount
        {
            get
            {
                return currentCluster;
            }
            set
            {
                // A null selection is ignored, which keeps the previous cluster and its handler in
                // place.
                if (value == null)
                    return;

                ((INotifyCollectionChanged)currentCluster.GetAccountsView()).CollectionChanged -= accounts_CollectionChanged;
                Set(ref currentCluster, value);
                ((INotifyCollectionChanged)currentCluster.GetAccountsView()).CollectionChanged += accounts_CollectionChanged;

                // The provider is looked up for the new cluster. The charts are rebuilt and all
                // properties notified only if it differs from the current provider.
                var provider = CloudTransfer2.TransferManager.GetInstance().GetTaskForItem(value);
                
                if (clusterProvider != provider)
                {
                    clusterProvider = provider;

                    storageChanged();
                    RaisePropertyChanged();
                }
            }
        }

        public bool ButtonConnectEnabled
        {
            get
            {
                // Enabled only when the provider's manager is neither connecting nor connected;
                // with no manager, both read false, so the button is enabled.
                return (!Connecting && !Connected);
            }
        }

        public bool Connected
        {
            get
            {
                // Returns false when the transfer manager has no manager for the current provider.
                var cluster = CloudTransfer2.TransferManager.GetInstance().GetManagerForProvider(clusterProvider);
                if (cluster != null)
                    return cluster.Connected;
                else return false;
            }
        }
        public bool NotConnected
        {
            get
            {
                return !Connected;
            }
        }

        public bool Connecting
        {
            get
            {
                // Like Connected, this falls back to false when no manager exists for the
                // provider.
                var cluster = CloudTransfer2.TransferManager.GetInstance().GetManagerForProvider(clusterProvider);
                if (cluster != null)
                    return cluster.Connecting;
                else return false;
            }
        }

        RelayCommand _ConnectClusterCommand;
        RelayCommand _AddClusterCommand;
        RelayCommand<DiskAccounts.DiskCollection> _RemoveClusterCommand;
        RelayCommand _AddDiskCommand;

        public RelayCommand ConnectClusterCommand
        {
            get
            {
                // Each command is created on first access and cached in its backing field.
                return _ConnectClusterCommand ?? (_ConnectClusterCommand = new RelayCommand(connectCluster));
            }
        }

        private void connectCluster()
        {
            // Connect runs on a background task, and the continuation handles completion. The
            // calling thread then blocks for one second before notifying all properties, so the
            // Connecting and ButtonConnectEnabled bindings are re-read.
            Task.Factory.StartNew(() => connect()).ContinueWith(onConnectCompleted);
            Thread.Sleep(1000);
            RaisePropertyChanged(null);
        }

        private bool connect()
        {
            var cluster = CloudTransfer2.TransferManager.GetInstance().GetManagerForProvider(clusterProvider);
            // Assumes a manager exists for the provider; the result is passed to
            // onConnectCompleted as the task's value.
            return cluster.Connect();
        }

        private void onConnectCompleted(Task<bool> res)
        {
            // The continuation runs off the UI thread, so the refresh is marshalled to the
            // dispatcher. It runs whatever the connect result was.
            DispatcherHelper.CheckBeginInvokeOnUI(
    () =>
    {
        refreshAfterConnect();
    });
        }

        private void refreshAfterConnect()
        {
            storageChanged();
        }


        public RelayCommand AddClusterCommand
        {
            get
            {
                return _AddClusterCommand ?? (_AddClusterCommand = new RelayCommand(addCluster));
            }
        }
        
        private void addCluster()
        {
            // Without activation, a new cluster is refused once the queued count reaches the value
            // from GetNumberTwo. In that case the license activation dialog is shown instead.
            if (!Licensing.LicenseManager.IsActivated() && CloudTransfer2.TransferManager.GetInstance().GetQueuedItems().Count >= Shared.Helpers.CommonHelpers.GetNumberTwo())
            {
                AccountLimits.LicenseActivationViewModel av = new AccountLimits.LicenseActivationViewModel(Configuration2.Localizer.GetInstance()["PROCLUSTERLIMIT"]);
                DialogService.Instance.ShowViewModel(av, null);
                return;
            }
            // The provider returned here supplies the session that becomes the selected cluster
            // after the list is refreshed. Other views are then told through the
            // clustersListChanged message.
            Imaging2.AccountProvider provider = CloudTransfer2.TransferManager.GetInstance().GetPendingTasks();
            refreshClustersList();
            CurrentAccount = (provider.GetSession()) as DiskAccounts.DiskCollection;
            Messenger.Default.Send(new NotificationMessage("clustersListChanged"));
        }


        public RelayCommand<DiskAccounts.DiskCollection> RemoveClusterCommand
        {
            get
            {
                return _RemoveClusterCommand ?? (_RemoveClusterCommand = new RelayCommand<DiskAccounts.DiskCollection>(removeCluster));
            }
        }

        private void removeCluster(DiskAccounts.DiskCollection cluster)
        {
            // The last remaining cluster cannot be removed; with one or zero entries the call does
            // nothing.
            if (ClustersList.Count <= 1)
                return;

            Configuration2.Localizer localizer = Configuration2.Localizer.GetInstance();
            string message = localizer.Format("REMOVEACCOUNT", new object[] { cluster.DisplayName });

            // Nothing changes unless the user answers Yes to the localized confirmation.
            if (UserInterface.Dialogs2.ShowMessage(message, Shared.Helpers.CommonHelpers.GetProductName(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The selection is captured before removal. If the removed cluster was selected,
                // the first remaining one takes its place: with list A, B and A selected, removing
                // A selects B.
                DiskAccounts.DiskCollection selected = CurrentAccount;
                CloudTransfer2.TransferManager.GetInstance().AddItem(cluster);
                ClustersList.Remove(cluster);
                if (selected == cluster)
                    selected = ClustersList[0];
                CurrentAccount = selected;
                Messenger.Default.Send(new NotificationMessage("clustersListChanged"));
            }
        }
        
        public RelayCommand AddDiskCommand
        {
            get
            {
                return _AddDiskCommand ?? (_AddDiskCommand = new RelayCommand(addDisk));
            }
        }

        private void addDisk()
        {
            // Without activation, a cluster may hold at most as many accounts as the value from
            // GetNumberThree before the activation dialog is shown.
            if (!Licensing.LicenseManager.IsActivated() && currentCluster.GetAccountsView().Count >= Shared.Helpers.CommonHelpers.GetNumberThree())
            {
                AccountLimits.LicenseActivationViewModel av = new AccountLimits.LicenseActivationViewModel(Configuration2.Localizer.GetInstance()["PROACCOUNTSLIMIT"]);
                DialogService.Instance.ShowViewModel(av, null);
                return;
            }

            AddDisk.AddDiskForm form = new AddDisk.AddDiskForm();
            form.ShowDialog();
            // An empty or null selection means no disk was chosen, and the method returns.
            if (string.IsNullOrEmpty(form.GetSelectedDisk()))
                return;

            // Finds the chosen drive through the transfer manager's task events and opens a
            // session on it; a null session is reported to the user.
            Accounts.AccountInfo account = CloudTransfer2.TransferManager.GetInstance().GetTaskEvents().FindDrive(form.GetSelectedDisk()).OpenSession();
            if (account == null)
            {
                System.Windows.MessageBox.Show("Error adding account");
            }
            else
            {
                // The provider is told about the new account before the charts are rebuilt, and
                // then other listeners get clusterDisksChanged with this provider as content.
                clusterProvider.OnDriveAdded(account);
                setCloudsChart();
                Messenger.Default.Send(new NotificationMessage<CloudSearch.CloudDrive2>(clusterProvider, "clusterDisksChanged"));
            }
            form.Dispose();
        }

        /// <summary>
        /// Maps a cloud's display name to a fixed slice colour; the two OneDrive names share one
        /// colour, and any name not listed gets LightBlue.
        /// </summary>
        private System.Windows.Media.Color getCloudColor(string m)
        {
            switch (m)
            {
                case "Magenta Cloud":
                    return Color.FromRgb(245, 35, 144);

                case "Stack":
                    return Color.FromRgb(82, 79, 226);

                case "Adrive":
                    return Color.FromRgb(190, 230, 251);

                case "SFTP":
                    return Color.FromRgb(242, 147, 56);

                case "HiDrive":
                    return Color.FromRgb(248, 158, 46);

                case "OneDrive":
                    return Color.FromRgb(8, 73, 178);

                case "Dropbox":
                    return Color.FromRgb(0, 96, 255);

                case "WebDav":
                    return Color.FromRgb(117, 121, 128);


                case "OneDrive For Business":
                    return Color.FromRgb(8, 73, 178);

                case "Naver":
                    return Color.FromRgb(0, 201, 58);

                case "Mail.ru":
                    return Color.FromRgb(255, 230, 0);

                case "Mail.com":
                    return Color.FromRgb(0, 55, 121);

                case "Box":
                    return Color.FromRgb(109, 155, 212);

                case "GoogleDrive":
                    return Color.FromRgb(255, 207, 98);

                case "Yandex":
                    return Color.FromRgb(104, 63, 63);

                case "Dattodrive":
                    return Color.FromRgb(0, 160, 227);

                case "Mega":
                    return Color.FromRgb(249, 21, 28);



                default:
                    return Colors.LightBlue;
            }
        }

        private void forceSyncImmediateStarted(GalaSoft.MvvmLight.Messaging.NotificationMessage<CloudSearch.CloudDrive2> message)
        {
            // Reacts only to clusterDisksRemoved for the current provider; setCloudsChart rebuilds
            // both pie charts.
            if (message.Notification == "clusterDisksRemoved" && message.Content == clusterProvider)
            {
               
                setCloudsChart();
            }
            
        }

        private void forceSyncImmediateCompleted(GalaSoft.MvvmLight.Messaging.NotificationMessage<CloudSearch.CloudDrive2> message)
        {
            // A connection or quota refresh for the current provider rebuilds the account list and
            // both charts; messages about other providers are ignored.
            if (message.Notification == "clusterConnected" || message.Notification == "quotaRefreshed")
            {
                if (message.Content == clusterProvider)
                    storageChanged();
            }
        }

        private void OnSendCommand(GalaSoft.MvvmLight.Messaging.NotificationMessage arg)
        {
            // An addAccount notification runs the same path as the Add Disk button, including the
            // license limit check.
            if (arg.Notification == "addAccount")
                AddDiskCommand.Execute(this);
        }
    }
}
