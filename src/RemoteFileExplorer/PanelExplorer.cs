// The explorer pane of a tab (missing from the first commit): folder tree, file list and path bar joined to one account's CloudFileService.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Accounts;
using App.Forms.Extensions;
using App.ImageScaling;
using BreadcrumbNavigation;
using CloudDrive.Sync;
using CloudExplorer;
using CloudSearch;
using CloudTransfer2;
using Configuration2;
using Core;
using ExplorerEvents;
using FileExplorer;
using Folders;
using GalaSoft.MvvmLight.Messaging;
using SizeSource;

namespace RemoteFileExplorer
{
    internal class PanelExplorer : UserControl
    {
        private readonly SplitContainer split;
        private readonly FileTreeView treeView;
        private readonly FileListView listView;
        private readonly SynchronizationContext ui;
        private readonly List<Folder> history = new List<Folder>();
        private int historyIndex = -1;
        private object navigator; // the PathNavigator (WPF), untyped so that the pane's type loads where WPF is missing
        private Control navigatorHost;
        private CloudFileService cloud;
        private bool connecting;
        private string statusText = "";
        private string selectedText = "";

        public event ExplorerIndexChangedHandler SelectionChanged;
        public event ExplorerRefreshHandler ConnectionEstablished;
        public event EventHandler<string> StatusChanged;

        public PanelExplorer()
        {
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            treeView = new FileTreeView { Dock = DockStyle.Fill };
            listView = new FileListView { Dock = DockStyle.Fill };
            split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(800, 500), SplitterDistance = DpiScaler.ScaleInt(220, this) };
            split.Panel1.Controls.Add(treeView);
            split.Panel2.Controls.Add(listView);
            Controls.Add(split);
            treeView.SetSettings(this);
            listView.SetSettings(this);
            treeView.AfterSelect += (s, e) => ShowFolder(e.Node.Tag as Folder);
            listView.FileOpenRequested += (a, b, c) => ShowFolder(a);
            listView.ListSizeRequested += a => SetStatusText(Localizer.GetInstance().Format("ITEMS", a));
            listView.SelectedIndexChanged += (s, e) => OnListSelectionChanged();
            listView.VirtualItemsSelectionRangeChanged += (s, e) => OnListSelectionChanged();
        }

        internal bool Connecting => connecting;

        internal bool Connected() => cloud != null && cloud.Connected && !connecting;

        internal bool TreeVisible
        {
            get { return !split.Panel1Collapsed; }
            set { split.Panel1Collapsed = !value; }
        }

        internal ExplorerViewMode ViewMode
        {
            get { return listView.GetViewMode(); }
            set { listView.SetViewMode(value); }
        }

        internal int SortedColumn
        {
            get { return listView.SortedColumn; }
            set { listView.SortedColumn = value; }
        }

        internal bool AscendingSort
        {
            get { return listView.AscendingSort; }
            set { listView.AscendingSort = value; }
        }

        internal bool DecryptFileNames
        {
            get { return listView.DecryptFileNames; }
            set { listView.DecryptFileNames = value; }
        }

        internal bool EncryptUploads { get; set; }

        // Uploads get encrypted names when the tab shows decrypted names.
        internal bool EncryptFileNames => DecryptFileNames;

        internal string GetCurrentPath() => listView.GetCurrentFolder()?.GetDisplayPath() ?? "";

        internal bool HasSelectedItems() => listView.SelectedIndices.Count > 0;

        internal bool CanUseFileOperations() => Connected() && listView.CanPaste();

        internal void ConnectTo(AccountInfo a, string b)
        {
            CloudFileService service = TransferManager.GetInstance().GetManagerByName(a.DisplayName);
            if (service == null)
            {
                return;
            }
            cloud = service;
            connecting = true;
            SetStatusText(Localizer.GetInstance()["CONNECTING"]);
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) => e.Result = (bool)service.Connect() && !string.IsNullOrEmpty(b) ? service.GetFile(b) : null;
            worker.RunWorkerCompleted += (s, e) =>
            {
                worker.Dispose();
                OnConnected(service, e.Error == null ? e.Result as Folder : null);
            };
            worker.RunWorkerAsync();
        }

        private void OnConnected(CloudFileService a, Folder b)
        {
            connecting = false;
            if (cloud != a || !a.Connected)
            {
                SetStatusText(Localizer.GetInstance()["ERRORCONNECTING"]);
                return;
            }
            a.Completed += OnFolderLoaded;
            a.ItemChanged += OnItemChanged;
            a.ItemRenamed += OnItemChanged;
            a.ItemDeleted += OnItemChanged;
            a.ItemMoved += OnItemChanged;
            a.ItemCopied += OnItemChanged;
            a.SyncFinished += OnSyncFinished;
            listView.SetCloud(a);
            treeView.SetOperations(a);
            List<Folder> roots = a.Provider.GetChildren();
            foreach (Folder root in roots)
            {
                treeView.AddRootItem(root);
            }
            try
            {
                CreateNavigator(roots, b?.GetDisplayPath() ?? "");
            }
            catch
            {
            }
            ShowFolder(b ?? (roots.Count > 0 ? roots[0] : null));
            ConnectionEstablished?.Invoke();
            Messenger.Default.Send(new NotificationMessage<CloudDrive2>(a.Provider, "clusterConnected"));
        }

        // The path bar is WPF, hosted in an ElementHost; kept apart so the pane works where WPF is missing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateNavigator(List<Folder> a, string b)
        {
            PathNavigator pathNavigator = new PathNavigator(a, b, cloud);
            pathNavigator.SelectedPathChanged += (f, s, ok) => ShowFolder(f);
            pathNavigator.RefreshRequested += RefreshFileList;
            pathNavigator.BackRequested += GoBack;
            pathNavigator.ForwardRequested += GoForward;
            navigatorHost = new ElementHost { Dock = DockStyle.Top, Height = DpiScaler.ScaleInt(30, this), Child = pathNavigator.GetBreadcrumbBar() };
            Controls.Add(navigatorHost);
            navigator = pathNavigator;
        }

        internal void Disconnect()
        {
            if (cloud != null)
            {
                cloud.Completed -= OnFolderLoaded;
                cloud.ItemChanged -= OnItemChanged;
                cloud.ItemRenamed -= OnItemChanged;
                cloud.ItemDeleted -= OnItemChanged;
                cloud.ItemMoved -= OnItemChanged;
                cloud.ItemCopied -= OnItemChanged;
                cloud.SyncFinished -= OnSyncFinished;
            }
            cloud = null;
        }

        // Loads a folder in the background; the list and tree show it when cloud.Completed reports back.
        internal void NavigateTo(Folder a, object b)
        {
            if (navigator != null) ShowNavigatorProgress(true);
            cloud.RunInBackground(a, b);
        }

        private void ShowFolder(Folder a)
        {
            if (a == null || a == listView.GetCurrentFolder())
            {
                return;
            }
            history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            history.Add(a);
            historyIndex = history.Count - 1;
            OpenFolder(a);
        }

        private void OpenFolder(Folder a)
        {
            listView.SetCurrentFolder(a);
            treeView.SelectItem(a);
            if (navigator != null)
            {
                SetNavigatorPath(a);
            }
            StatusChanged?.Invoke(this, GetCurrentPath());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetNavigatorPath(Folder a)
        {
            PathNavigator pathNavigator = (PathNavigator)navigator;
            pathNavigator.Path = a.GetDisplayPath();
            pathNavigator.SetBackEnabled(historyIndex > 0);
            pathNavigator.SetForwardEnabled(historyIndex < history.Count - 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowNavigatorProgress(bool a)
        {
            if (a) ((PathNavigator)navigator).StartProgressAnimation(); else ((PathNavigator)navigator).StopProgressAnimation();
        }

        private void GoBack()
        {
            if (historyIndex > 0)
            {
                OpenFolder(history[--historyIndex]);
            }
        }

        private void GoForward()
        {
            if (historyIndex < history.Count - 1)
            {
                OpenFolder(history[++historyIndex]);
            }
        }

        private void OnFolderLoaded(Folder a, object b, bool c)
        {
            ui.Post(x =>
            {
                if (c)
                {
                    listView.OnFolderChanged(a, b);
                }
                treeView.RefreshTreeNode(a, b);
                if (navigator != null) ShowNavigatorProgress(false);
            }, null);
        }

        // Transfers report on their own threads: the node (or its folder) and, for copies and moves, the target folder in data[0].
        private void OnItemChanged(StorageNode a, bool b, object c)
        {
            ui.Post(x =>
            {
                treeView.RefreshTreeNode(a as Folder, null);
                treeView.RefreshTreeNode(a?.GetParentFolder(), null);
                if (c is object[] data && data.Length > 0)
                {
                    treeView.RefreshTreeNode(data[0] as Folder, null);
                }
                listView.SetCurrentFolder(listView.GetCurrentFolder());
            }, null);
        }

        private void OnSyncFinished()
        {
            CloudFileService service = cloud;
            ui.Post(x => Messenger.Default.Send(new NotificationMessage<CloudDrive2>(service?.Provider, "quotaRefreshed")), null);
        }

        private void OnListSelectionChanged()
        {
            int count = listView.SelectedIndices.Count;
            selectedText = count == 0 ? "" : Localizer.GetInstance().Format("ITEMSSELECTED", count);
            Messenger.Default.Send(new NotificationMessage<string>(this, selectedText, "statusSelectedChanged"));
            SelectionChanged?.Invoke(count);
        }

        private void SetStatusText(string a)
        {
            statusText = a;
            Messenger.Default.Send(new NotificationMessage<string>(this, a, "statusTextChanged"));
        }

        internal void BroadcastState()
        {
            Messenger.Default.Send(new NotificationMessage<string>(this, statusText, "statusTextChanged"));
            Messenger.Default.Send(new NotificationMessage<string>(this, selectedText, "statusSelectedChanged"));
            if (Connected())
            {
                Messenger.Default.Send(new NotificationMessage<CloudDrive2>(cloud.Provider, "quotaRefreshed"));
            }
        }

        internal void RefreshFileList()
        {
            Folder folder = listView.GetCurrentFolder();
            if (folder != null && cloud != null)
            {
                NavigateTo(folder, null);
            }
        }

        internal void ReloadFolders()
        {
            if (!Connected())
            {
                return;
            }
            treeView.Nodes.Clear();
            foreach (Folder root in cloud.Provider.GetChildren())
            {
                treeView.AddRootItem(root);
            }
            RefreshFileList();
        }

        internal void DeleteCommand() => listView.DeleteSelected(this, EventArgs.Empty);

        internal void NewFolderCommand() => listView.CreateFolder(this, EventArgs.Empty);

        internal void RenameCommand() => listView.RenameSelected(this, EventArgs.Empty);

        internal void CutCommand() => listView.CutFiles(this, EventArgs.Empty);

        internal void CopyCommand() => listView.CopyFiles(this, EventArgs.Empty);

        internal void PasteCommand() => listView.PasteFiles(this, EventArgs.Empty);

        internal void SelectAllCommand() => listView.SelectAllItems();

        internal void UnSelectAllCommand() => listView.SelectedIndices.Clear();

        internal void InvertSelectionCommand() => listView.InvertSelection();

        internal void OpenCommand() => listView.OpenSelected(this, EventArgs.Empty);

        internal void PropertiesCommand() => listView.ShowProperties(this, EventArgs.Empty);

        internal void ShareLinkCommand() => listView.ShowShareLink(this, EventArgs.Empty);
    }
}
