/*
 * View model for one explorer tab that wraps a Windows Forms PanelExplorer and shows either a
 * cluster list or that panel. A tab built without an account provider shows the cluster list.
 * Opening a cluster through the cached open-cluster command looks up a provider and connects, or
 * sends a message asking for disk configuration. Panel events update the tab title and make WPF
 * re-check command availability on the UI dispatcher, and messenger notifications refresh the
 * panel or reload the clusters. Close undoes the event and messenger wiring done in the
 * constructor and disconnects the panel. The commands and view settings pass straight through to
 * PanelExplorer.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using RemoteFileExplorer;
using Imaging2;
using ClusterList;
using DiskAccounts;
using CloudTransfer2;
using Configuration2;
using SizeSource;

namespace ExplorerTabs
{
    public class ExplorerTab : ViewModelBase
    {
        /// <summary>
        /// ExplorerControl reads this to set the DataContext of its cluster tabs.
        /// </summary>
        internal ClustersViewModel GetClustersViewModel() => clustersViewModel;
        void SetClustersViewModel(ClustersViewModel a) => clustersViewModel = a;

        /// <summary>
        /// Created once in the constructor and hosted by ExplorerControl; every command and setting
        /// below acts on it.
        /// </summary>
        internal PanelExplorer PanelExplorer { get; private set; }
        private ClustersViewModel clustersViewModel;
        /// <summary>
        /// Null until a cluster is opened, which keeps the cluster list visible; OpenCluster
        /// replaces it, even with null when the lookup fails.
        /// </summary>
        AccountProvider accountProvider;

        /// <summary>
        /// Passing null gives a tab that starts on the cluster list.
        /// </summary>
        internal ExplorerTab(AccountProvider a)
        {
            // Sets the backing field directly, so no change notification is raised before anyone
            // can be listening.
            tabPath = Localizer.GetInstance()["NEWTAB"];
            PanelExplorer = new PanelExplorer();
            accountProvider = a;

            // Selection changes only refresh command state, an established connection also
            // refreshes all bindings and the title, and status changes recompute the tab name and
            // path.
            this.PanelExplorer.SelectionChanged += PanelExplorer_ConnectionChangedEvent;
            this.PanelExplorer.ConnectionEstablished += PanelExplorer_ConnectionClosedEvent;
            this.PanelExplorer.StatusChanged += PanelExplorer_PathChangedEvent;

            // Messenger.Default keeps these registrations until Close unregisters this tab.
            Messenger.Default.Register<NotificationMessage<string>>(this, NotifyMessage);
            Messenger.Default.Register<NotificationMessage>(this, OnNotificationMessage);
            // Receives the same cached command that a clusters-list reload passes later, so every
            // cluster entry ends in OpenCluster.
            SetClustersViewModel(new ClustersViewModel(GetOpenClusterCommand()));
        }

        /// <summary>
        /// Must be called when the tab goes away. Handlers are removed before Disconnect, so events
        /// raised while disconnecting do not reach this tab.
        /// </summary>
        public void Close()
        {
            this.PanelExplorer.SelectionChanged -= PanelExplorer_ConnectionChangedEvent;
            this.PanelExplorer.ConnectionEstablished -= PanelExplorer_ConnectionClosedEvent;
            this.PanelExplorer.StatusChanged -= PanelExplorer_PathChangedEvent;

            this.PanelExplorer.Disconnect();

            Messenger.Default.Unregister(this);
        }


        internal void RefreshExplorer()
        {
            PanelExplorer.RefreshFileList();
        }

        /// <summary>
        /// The two flags are always opposites, so exactly one of the cluster list and the panel is
        /// shown; Connect refreshes them through its all-properties notification.
        /// </summary>
        public bool ClustersListVisible => accountProvider == null;

        public bool PanelExplorerVisible => !ClustersListVisible;

        /// <summary>
        /// Null while no cluster is open.
        /// </summary>
        public uint? GetAccountId() => accountProvider?.Id;

        public string GetCurrentPath() => PanelExplorer.GetCurrentPath();

        private RelayCommand<DiskCollection> openClusterCommand;
        /// <summary>
        /// Built on first use and then reused, so ClustersViewModel always gets the same instance.
        /// </summary>
        internal RelayCommand<DiskCollection> GetOpenClusterCommand()
        {
            return openClusterCommand ?? (openClusterCommand = new RelayCommand<DiskCollection>(OpenCluster));
        }

        /// <summary>
        /// The optional argument goes unchanged to ConnectTo. The provider must already be set,
        /// because its session is read whenever no connection exists or is in progress.
        /// </summary>
        internal void Connect(string a = null)
        {
            // A null property name tells WPF that every property changed, so visibility flags
            // re-evaluate right after OpenCluster sets the provider.
            RaisePropertyChanged(null);
            // Skips the call when the panel is connected or still connecting, so repeated opens do
            // not start a second connection.
            if (!PanelExplorer.Connected() && !PanelExplorer.Connecting)
            {
                PanelExplorer.ConnectTo(accountProvider.GetSession(), a);
            }
        }

        /// <summary>
        /// Only the exact "themeChanged" notification redraws the file list; any other text is
        /// ignored.
        /// </summary>
        void NotifyMessage(NotificationMessage<string> message)
        {
            if (message.Notification == "themeChanged")
            {
                RefreshExplorer();
            }
        }


        /// <summary>
        /// Both arguments are ignored; the name comes from the panel's current path, keeping only
        /// the text after the last slash. For example, "/docs/reports" gives "reports", "/" gives
        /// an empty name, and a path without a slash is used whole.
        /// </summary>
        void PanelExplorer_PathChangedEvent (object path, string _path)
        {
            var fileName = PanelExplorer.GetCurrentPath();

            if (fileName.Contains("/"))
            {
                fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
            }
            TabName = fileName;

            // Needs an account provider, since the session's display name prefixes the path.
            TabPath = accountProvider.GetSession().DisplayName + " /" + $"{PanelExplorer.GetCurrentPath()}";
        }


        /// <summary>
        /// Wired to ConnectionEstablished. It refreshes command state, re-raises every binding on
        /// the UI thread, then recomputes the name and path; the "/" argument has no effect.
        /// </summary>
        void PanelExplorer_ConnectionClosedEvent()
        {
            UpdateCommands();
            DispatcherHelper.UIDispatcher.Invoke(() => RaisePropertyChanged(null));
            PanelExplorer_PathChangedEvent(null, "/");
        }

        void PanelExplorer_ConnectionChangedEvent(int Id)
        {
            UpdateCommands();
        }

        /// <summary>
        /// Invoke runs the requery on the UI dispatcher whichever thread raised the panel event, so
        /// WPF calls the Can methods below again.
        /// </summary>
        void UpdateCommands()
        {
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                CommandManager.InvalidateRequerySuggested();
            });
        }

        /// <summary>
        /// Reloads the clusters with the cached command when the list changes; other notification
        /// texts are ignored.
        /// </summary>
        private void OnNotificationMessage(NotificationMessage a)
        {
            if (a.Notification == "clustersListChanged")
            {
                GetClustersViewModel().LoadClusters(GetOpenClusterCommand());
            }
        }

        /// <summary>
        /// Finds the provider for the chosen collection. When the lookup gives null, or the
        /// session's accounts view is empty, the tab asks for disk configuration instead of
        /// connecting.
        /// </summary>
        private void OpenCluster(DiskCollection a)
        {
            accountProvider = TransferManager.GetInstance().GetTaskForItem(a);
            if (accountProvider != null)
            {
                if (((object)accountProvider.GetSession() as DiskCollection).GetAccountsView().Count == 0)
                {
                    Messenger.Default.Send(new NotificationMessage(this, "OpenBackStageDiskConfig"));
                }
                else
                {
                    Connect();
                }
            }
            else
            {
                Messenger.Default.Send(new NotificationMessage(this, "OpenBackStageDiskConfig"));
            }
        }

        /// <summary>
        /// Like the other setters here, this one calls Set only when the value differs, so equal
        /// assignments raise no PropertyChanged.
        /// </summary>
        public string TabName
        {
            get
            {
                return tabName;
            }
            set
            {
                if (tabName != value)
                {
                    Set(() => this.TabName, ref tabName, value);
                }
            }
        }

        public string TabPath
        {
            get
            {
                return tabPath;
            }
            set
            {
                if (tabPath != value)
                {
                    Set(() => this.TabPath, ref tabPath, value);
                }
            }
        }

        public bool IsPinned
        {
            get
            {
                return isPinned;
            }
            set
            {
                if (isPinned != value)
                {
                    Set(() => this.IsPinned, ref isPinned, value);
                }
            }
        }

        private string tabName;
        private string tabPath;
        bool isPinned = false;

        public System.Windows.Media.ImageSource TabIcon
        {
            get
            {
                return tabIcon;
            }
            set
            {
                // Object.Equals also handles a null current or new icon without throwing.
                if (!Object.Equals(tabIcon, value))
                {
                    Set(() => TabIcon, ref tabIcon, value);
                }
            }
        }

        System.Windows.Media.ImageSource tabIcon;


        #region Commands

        /// <summary>
        /// Each command is created on first access and cached. Delete, rename, cut, copy, open,
        /// properties and share link need selected items; new folder, copy path, select all,
        /// unselect all and invert selection need a connection; paste follows CanUseFileOperations.
        /// </summary>
        private RelayCommand deleteCommand;
        /// <summary>
        /// Gets the DeleteCommand.
        /// </summary>
        public RelayCommand DeleteCommand
        {
            get { return deleteCommand ?? (deleteCommand = new RelayCommand(ExecuteDelete, CanDelete)); }
        }

        void ExecuteDelete()
        {
            PanelExplorer.DeleteCommand();
        }

        bool CanDelete()
        {
            return PanelExplorer.HasSelectedItems();
        }

        private RelayCommand newFolderCommand;
        /// <summary>
        /// Gets the NewFolderCommand.
        /// </summary>
        public RelayCommand NewFolderCommand
        {
            get { return newFolderCommand ?? (newFolderCommand = new RelayCommand(ExecuteNewFolder, CanCreateFolder)); }
        }

        void ExecuteNewFolder()
        {
            PanelExplorer.NewFolderCommand();
        }

        bool CanCreateFolder()
        {
            return PanelExplorer.Connected();
        }

        private RelayCommand renameCommand;
        /// <summary>
        /// Gets the RenameCommand.
        /// </summary>
        public RelayCommand RenameCommand
        {
            get { return renameCommand ?? (renameCommand = new RelayCommand(ExecuteRename, CanRename)); }
        }

        void ExecuteRename()
        {
            PanelExplorer.RenameCommand();
        }

        bool CanRename()
        {
            return PanelExplorer.HasSelectedItems();
        }

        private RelayCommand cutCommand;
        /// <summary>
        /// Gets the CutCommand.
        /// </summary>
        public RelayCommand CutCommand
        {
            get { return cutCommand ?? (cutCommand = new RelayCommand(ExecuteCut, CanCut)); }
        }

        void ExecuteCut()
        {
            PanelExplorer.CutCommand();
        }

        bool CanCut()
        {
            return PanelExplorer.HasSelectedItems();
        }

        private RelayCommand copyCommand;
        /// <summary>
        /// Gets the CopyCommand.
        /// </summary>
        public RelayCommand CopyCommand
        {
            get { return copyCommand ?? (copyCommand = new RelayCommand(ExecuteCopy, CanCopy)); }
        }

        void ExecuteCopy()
        {
            PanelExplorer.CopyCommand();
        }

        bool CanCopy()
        {
            return PanelExplorer.HasSelectedItems();
        }

        private RelayCommand pasteCommand;
        /// <summary>
        /// Gets the PasteCommand.
        /// </summary>
        public RelayCommand PasteCommand
        {
            get { return pasteCommand ?? (pasteCommand = new RelayCommand(ExecutePaste, CanPaste)); }
        }

        void ExecutePaste()
        {
            PanelExplorer.PasteCommand();
        }

        bool CanPaste()
        {
            return PanelExplorer.CanUseFileOperations();
        }

        private RelayCommand copyPathCommand;
        /// <summary>
        /// Gets the CopyPathCommand.
        /// </summary>
        public RelayCommand CopyPathCommand
        {
            get { return copyPathCommand ?? (copyPathCommand = new RelayCommand(ExecuteCopyPath, CanCopyPath)); }
        }

        void ExecuteCopyPath()
        {
            // Copies the panel's current folder path as text, not the selected items.
            System.Windows.Clipboard.SetText(PanelExplorer.GetCurrentPath());
        }

        bool CanCopyPath()
        {
            return PanelExplorer.Connected();
        }

        private RelayCommand selectAllCommand;
        /// <summary>
        /// Gets the SelectAllCommand.
        /// </summary>
        public RelayCommand SelectAllCommand
        {
            get { return selectAllCommand ?? (selectAllCommand = new RelayCommand(ExecuteSelectAll, CanSelectAll)); }
        }

        void ExecuteSelectAll()
        {
            PanelExplorer.SelectAllCommand();
        }

        bool CanSelectAll()
        {
            return PanelExplorer.Connected();
        }

        private RelayCommand unSelectAllCommand;
        /// <summary>
        /// Gets the UnSelectAllCommand.
        /// </summary>
        public RelayCommand UnSelectAllCommand
        {
            get { return unSelectAllCommand ?? (unSelectAllCommand = new RelayCommand(ExecuteUnSelectAll, CanUnSelectAll)); }
        }

        void ExecuteUnSelectAll()
        {
            PanelExplorer.UnSelectAllCommand();
        }

        bool CanUnSelectAll()
        {
            return PanelExplorer.Connected();
        }

        private RelayCommand invertSelectionCommand;
        /// <summary>
        /// Gets the InvertSelectionCommand.
        /// </summary>
        public RelayCommand InvertSelectionCommand
        {
            get { return invertSelectionCommand ?? (invertSelectionCommand = new RelayCommand(ExecuteInvertSelection, CanInvertSelection)); }
        }

        void ExecuteInvertSelection()
        {
            PanelExplorer.InvertSelectionCommand();
        }

        bool CanInvertSelection()
        {
            return PanelExplorer.Connected();
        }

        private RelayCommand openCommand;
        /// <summary>
        /// Gets the OpenCommand.
        /// </summary>
        public RelayCommand OpenCommand
        {
            get { return openCommand ?? (openCommand = new RelayCommand(ExecuteOpen, CanOpen)); }
        }

        void ExecuteOpen()
        {
            PanelExplorer.OpenCommand();
        }

        bool CanOpen()
        {
            return PanelExplorer.HasSelectedItems();
        }

        private RelayCommand propertiesCommand;
        /// <summary>
        /// Gets the PropertiesCommand.
        /// </summary>
        public RelayCommand PropertiesCommand
        {
            get { return propertiesCommand ?? (propertiesCommand = new RelayCommand(ExecuteProperties, CanShowProperties)); }
        }

        void ExecuteProperties()
        {
            PanelExplorer.PropertiesCommand();
        }

        bool CanShowProperties()
        {
            return PanelExplorer.HasSelectedItems();
        }

        private RelayCommand shareLinkCommand;
        /// <summary>
        /// Gets the ShareLinkCommand.
        /// </summary>
        public RelayCommand ShareLinkCommand
        {
            get { return shareLinkCommand ?? (shareLinkCommand = new RelayCommand(ExecuteShareLink, CanShareLink)); }
        }

        void ExecuteShareLink()
        {
            PanelExplorer.ShareLinkCommand();
        }

        bool CanShareLink()
        {
            return PanelExplorer.HasSelectedItems();
        }

        #endregion

        /// <summary>
        /// Raises its own change notification only when the panel's tree visibility actually
        /// changes.
        /// </summary>
        public bool ShowTree
        {
            get
            {
                return PanelExplorer.TreeVisible;
            }
            set
            {
                if (PanelExplorer.TreeVisible != value)
                {
                    PanelExplorer.TreeVisible = value;
                    RaisePropertyChanged("ShowTree");
                }
            }
        }

        /// <summary>
        /// Unlike ShowTree, this setter and the two sort setters assign and notify even when the
        /// value is unchanged.
        /// </summary>
        internal ExplorerViewMode ViewMode
        {
            get
            {
                return PanelExplorer.ViewMode;
            }
            set
            {
                PanelExplorer.ViewMode = value;
                RaisePropertyChanged("ViewMode");
            }
        }

        internal int SortedColumn
        {
            get
            {
                return PanelExplorer.SortedColumn;
            }
            set
            {
                PanelExplorer.SortedColumn = value;
                RaisePropertyChanged("SortedColumn");
            }
        }

        internal bool AscendingSort
        {
            get
            {
                return PanelExplorer.AscendingSort;
            }
            set
            {
                PanelExplorer.AscendingSort = value;
                RaisePropertyChanged("AscendingSort");
            }
        }

        /// <summary>
        /// This setter and DecryptFileNames raise no change notification, so bindings do not see
        /// changes made through them.
        /// </summary>
        internal bool EncryptUploads
        {
            get
            {
                return PanelExplorer.EncryptUploads;
            }
            set
            {
                PanelExplorer.EncryptUploads = value;
            }
        }

        internal bool DecryptFileNames
        {
            get
            {
                return PanelExplorer.DecryptFileNames;
            }
            set
            {
                PanelExplorer.DecryptFileNames = value;
            }
        }

        /// <summary>
        /// Forwards to the panel; what gets broadcast is decided inside PanelExplorer.
        /// </summary>
        internal void BroadcastState()
        {
            PanelExplorer.BroadcastState();
        }

        internal void ReloadFolders()
        {
            PanelExplorer.ReloadFolders();
        }
    }
}
