/*
 * Shows the subfolders and files of one cloud folder in a virtual-mode list view. It turns
 * context-menu commands, shortcut keys, drag and drop, and label edits into calls on a
 * CloudFileService, the shared clipboard service, and a few forms and dialogs. RebuildItems copies
 * the current folder's children into the items list as node/item pairs and sorts them with
 * ListItemSorter. OnRetrieveVirtualItem then builds each ListViewItem only when the control first
 * asks for that row. Icons come from an IconCache2 that is replaced whenever the folder or view
 * mode changes, and icons that finish loading later arrive through OnIconLoaded. SetCloud has to
 * run before the context menu opens or anything creates, renames or deletes, because those steps
 * go through GetCloud().
 */
namespace CloudExplorer
{
    using App.Forms.Extensions;
    using App.ImageScaling;
    using AppSettings;
    using CloudClipboard;
    using CloudDrive.Sync;
    using CloudProviders;
    using CloudSearch;
    using Configuration2;
    using Core;
    using ExplorerEvents;
    using FileProperties2;
    using FileSystem;
    using Folders;
    using IconCache;
    using ListViewSorting;
    using MergedFileSystem;
    using Encryption;
    using Native;
    using Capabilities;
    using RemoteFileExplorer;
    using RemoteFileOpener;
    using Results2;
    using Shared.Helpers;
    using ShareLink;
    using ShareLinkWindows;
    using SizeSource;
    using Storage.Merged;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using TextInput;
    using ThumbnailCache;
    using StatusEvents;

    internal class FileListView : ListView
    {
        /// <summary>
        /// The constructor adds the five headers in this order: Name, Size, Date, Type, Cloud. That
        /// makes the Cloud column index 4, the index OnDrawSubItem checks for.
        /// </summary>
        private ColumnHeader columnName;
        private ColumnHeader columnSize;
        private ColumnHeader columnDate;
        private ColumnHeader columnType;
        private ColumnHeader columnCloud;
        /// <summary>
        /// The folder whose children are listed. While it is null, the list is sized to zero rows.
        /// </summary>
        private Folder currentFolder;
        /// <summary>
        /// Backing store for virtual mode, holding one pair per subfolder and file. Row indices map
        /// directly onto positions in this list. The ListViewItem half stays null until
        /// OnRetrieveVirtualItem builds and caches it, and RebuildItems drops every cached item.
        /// </summary>
        private List<KeyValuePair<StorageNode, ListViewItem>> items;
        /// <summary>
        /// The single row tinted as a drop target, or null. SetDropHighlight restores its
        /// background when the highlight moves.
        /// </summary>
        private ListViewItem highlightedItem;
        /// <summary>
        /// The sort column index and direction. ApplySort copies them into the sorter, and the
        /// constructor assigns them directly so that no sort runs during construction.
        /// </summary>
        private int sortedColumn;
        private ListItemSorter sorter;
        private bool ascendingSort;
        /// <summary>
        /// Replaced with a new instance whenever the folder or view mode changes. Its image list is
        /// attached as the small or large list, depending on the current View.
        /// </summary>
        private IconCache2 iconCache;
        /// <summary>
        /// When true, CreateListItem tries to decode names that carry the encoded suffix.
        /// </summary>
        private bool decryptFileNames;
        private IContainer components;
        private ContextMenuStrip contextMenuListItem;
        private ToolStripMenuItem menuItemDelete;
        private ToolStripMenuItem menuItemCut;
        private ToolStripMenuItem menuItemCopy;
        private ToolStripMenuItem menuItemPaste;
        private ToolStripSeparator separator1;
        private ToolStripMenuItem menuItemRename;
        private ToolStripSeparator separator2;
        private ToolStripMenuItem menuItemNewFolder;
        private ToolStripMenuItem menuItemOpenWebBrowser;
        private ToolStripSeparator separatorOptional;
        private ToolStripMenuItem menuItemPlay;
        private ToolStripMenuItem menuItemShareLink;
        private ToolStripMenuItem menuItemOpen;
        private ToolStripSeparator separator3;
        private ToolStripSeparator separatorProperties;
        private ToolStripMenuItem menuItemProperties;
        /// <summary>
        /// Supplies NavigateTo for folders that need loading, plus the EncryptUploads and
        /// EncryptFileNames flags passed to paste and drop.
        /// </summary>
        private PanelExplorer panelExplorer;
        private CloudFileService cloud;
        /// <summary>
        /// Starts at the enum's default value. SetViewMode only acts when the new mode differs from
        /// the stored one.
        /// </summary>
        private ExplorerViewMode viewMode;

        internal CloudFileService GetCloud()
        {
            return this.cloud;
        }

        internal PanelExplorer GetSettings()
        {
            return this.panelExplorer;
        }

        internal void SetSettings(PanelExplorer a)
        {
            this.panelExplorer = a;
        }

        /// <summary>
        /// Assigning the cloud immediately inserts one context-menu entry per provider revision.
        /// Each call inserts another set.
        /// </summary>
        internal void SetCloud(CloudFileService a)
        {
            this.cloud = a;
            this.AddProviderMenuItems();
        }

        /// <summary>
        /// Raised by SetListSize with the new row count, after VirtualListSize has been updated.
        /// </summary>
        internal event ExplorerIndexChangedHandler ListSizeRequested;

        /// <summary>
        /// Raised only by OpenSelection for a folder, with the folder, null, and true.
        /// </summary>
        internal event ChildStatusHandler FileOpenRequested;

        /// <summary>
        /// Setting either sort property re-sorts at once, which discards all cached rows.
        /// </summary>
        public int SortedColumn
        {
            get
            {
                return this.sortedColumn;
            }
            set
            {
                this.sortedColumn = value;
                this.ApplySort();
            }
        }

        public bool AscendingSort
        {
            get
            {
                return this.ascendingSort;
            }
            set
            {
                this.ascendingSort = value;
                this.ApplySort();
            }
        }

        public Folder GetCurrentFolder()
        {
            return this.currentFolder;
        }

        /// <summary>
        /// Replaces the icon cache and clears the selection only when the folder actually changes.
        /// The rest runs even for the same folder, so OnFolderChanged can reuse this method to
        /// reload.
        /// </summary>
        public void SetCurrentFolder(Folder a)
        {
            if (this.currentFolder != a)
            {
                // The new cache takes its icon size from the current view mode, and IconLoaded is
                // hooked so late icons reach rows that are already built.
                this.iconCache = new IconCache2(CommonHelpers.GetIconSize(this.viewMode));
                DpiScaler.ScaleImageList(this.iconCache.Images, this);
                this.iconCache.IconLoaded += new IconLoadedHandler(this.OnIconLoaded);
                // Details, List and SmallIcon draw from SmallImageList; only LargeIcon draws from
                // LargeImageList.
                if (((this.View == View.Details) || (this.View == View.List)) || (this.View == View.SmallIcon))
                {
                    this.SmallImageList = this.iconCache.Images;
                }
                else
                {
                    this.LargeImageList = this.iconCache.Images;
                }
                // Old selected indices refer to rows of the previous folder, so they are cleared
                // before the row set changes.
                this.SelectedIndices.Clear();
            }
            this.currentFolder = a;
            if (a == null)
            {
                this.SetListSize(0);
            }
            else if (this.currentFolder.NeedsRefresh())
            {
                this.GetSettings().NavigateTo(a, null);
                this.SetListSize(0);
            }
            else
            {
                this.RebuildItems();
            }
        }

        internal ExplorerViewMode GetViewMode()
        {
            return this.viewMode;
        }

        /// <summary>
        /// Maps six modes onto four WinForms views. Medium, Large and VeryLarge all use LargeIcon
        /// and differ only in the icon size GetIconSize gives the new cache. RebuildItems then
        /// drops cached rows so every row picks up image indices from the new cache.
        /// </summary>
        internal void SetViewMode(ExplorerViewMode a)
        {
            if (this.viewMode != a)
            {
                if (a == ExplorerViewMode.Details)
                {
                    base.View = View.Details;
                }
                else if (a == ExplorerViewMode.List)
                {
                    base.View = View.List;
                }
                else if (a == ExplorerViewMode.Small)
                {
                    base.View = View.SmallIcon;
                }
                else if (a == ExplorerViewMode.Medium)
                {
                    base.View = View.LargeIcon;
                }
                else if (a == ExplorerViewMode.Large)
                {
                    base.View = View.LargeIcon;
                }
                else if (a == ExplorerViewMode.VeryLarge)
                {
                    base.View = View.LargeIcon;
                }
                CommonHelpers.GetIconSize(this.viewMode);
                CommonHelpers.GetIconSize(a);
                this.iconCache = new IconCache2(CommonHelpers.GetIconSize(a));
                DpiScaler.ScaleImageList(this.iconCache.Images, this);
                this.iconCache.IconLoaded += new IconLoadedHandler(this.OnIconLoaded);
                if (((this.View == View.Details) || (this.View == View.List)) || (this.View == View.SmallIcon))
                {
                    this.SmallImageList = this.iconCache.Images;
                }
                else
                {
                    this.LargeImageList = this.iconCache.Images;
                }
                this.viewMode = a;
                this.RebuildItems();
            }
        }

        /// <summary>
        /// Names are decoded only when a row's item is built. The setter therefore refreshes all
        /// rows so the cached items do not keep the old text.
        /// </summary>
        public bool DecryptFileNames
        {
            get
            {
                return this.decryptFileNames;
            }
            set
            {
                if (value != this.decryptFileNames)
                {
                    this.decryptFileNames = value;
                    this.RefreshAll();
                }
            }
        }

        /// <summary>
        /// Sets VirtualListSize before notifying listeners, so handlers see the control already
        /// resized.
        /// </summary>
        private void SetListSize(int a)
        {
            base.VirtualListSize = a;
            if (this.ListSizeRequested != null)
            {
                this.ListSizeRequested(a);
            }
        }

        /// <summary>
        /// Snapshots the current folder's children into items and sorts them. The new ListViewItems
        /// stay null for lazy creation. For example, 3 subfolders and 5 files set the size to 8 and
        /// add 8 pairs, folders before files ahead of the sort. If the folder or either child list
        /// is null, items is emptied but VirtualListSize is left unchanged.
        /// </summary>
        private void RebuildItems()
        {
            if (((this.currentFolder != null) && (this.currentFolder.GetSubFolders() != null)) && (this.currentFolder.GetFiles() != null))
            {
                List<Folder> collection;
                List<FileEntry> list2;
                // Both child lists are locked at once, subfolders first, so the size given to
                // SetListSize and the two copies reflect the same moment. Filling items happens
                // after the locks are released.
                lock (this.currentFolder.GetSubFolders())
                {
                    lock (this.currentFolder.GetFiles())
                    {
                        this.SetListSize(this.currentFolder.GetSubFolders().Count + this.currentFolder.GetFiles().Count);
                        this.items.Clear();
                        collection = new List<Folder>(this.GetCurrentFolder().GetSubFolders());
                        list2 = new List<FileEntry>(this.GetCurrentFolder().GetFiles());
                    }
                }
                foreach (StorageNode folder in collection)
                {
                    this.items.Add(new KeyValuePair<StorageNode, ListViewItem>(folder, null));
                }
                foreach (StorageNode file in list2)
                {
                    this.items.Add(new KeyValuePair<StorageNode, ListViewItem>(file, null));
                }
                try
                {
                    // If the comparer throws, the error is swallowed and the rows keep their
                    // unsorted order.
                    this.items.Sort(this.sorter);
                }
                catch
                {
                }
                // Repaints only when there are rows to draw.
                if (this.VirtualListSize > 0)
                {
                    this.Invalidate();
                }
            }
            else
            {
                this.items.Clear();
            }
        }

        /// <summary>
        /// InitializeComponent must run first because it creates the context menu and menu items
        /// that the following lines configure.
        /// </summary>
        public FileListView()
        {
            this.InitializeComponent();
            base.DoubleBuffered = true;
            this.columnName = new ColumnHeader();
            this.columnSize = new ColumnHeader();
            this.columnDate = new ColumnHeader();
            this.columnType = new ColumnHeader();
            this.columnCloud = new ColumnHeader();
            // The hard-coded header texts and widths here are defaults. ApplyMenuText relabels the
            // headers, DpiScaler scales the widths, and RestoreColumnOrder then applies any saved
            // widths.
            base.Columns.AddRange(new ColumnHeader[] { this.columnName, this.columnSize, this.columnDate, this.columnType, this.columnCloud });
            this.columnName.Text = "Name";
            this.columnName.Width = 150;
            this.columnSize.Text = "Size";
            this.columnSize.Width = 110;
            this.columnDate.Text = "Date";
            this.columnDate.Width = 116;
            this.columnType.Text = "Type";
            this.columnType.Width = 116;
            this.columnCloud.Text = "Cloud";
            this.columnCloud.Width = 116;
            base.ContextMenuStrip = this.contextMenuListItem;
            DpiScaler.ScaleContextMenu(this.contextMenuListItem);
            base.View = View.Details;
            // Called while View is already Details, before VirtualMode is switched on.
            this.SetViewMode(ExplorerViewMode.Details);
            base.VirtualMode = true;
            base.LabelEdit = true;
            base.HideSelection = false;
            base.FullRowSelect = true;
            base.AllowDrop = true;
            base.ShowItemToolTips = true;
            base.AllowColumnReorder = true;
            this.LoadMenuIcons();
            this.menuItemDelete.Click += new EventHandler(this.DeleteSelected);
            this.menuItemCopy.Click += new EventHandler(this.CopyFiles);
            this.menuItemPaste.Click += new EventHandler(this.PasteFiles);
            this.menuItemCut.Click += new EventHandler(this.CutFiles);
            this.menuItemNewFolder.Click += new EventHandler(this.CreateFolder);
            this.menuItemOpenWebBrowser.Click += new EventHandler(this.OpenInBrowser);
            this.menuItemRename.Click += new EventHandler(this.RenameSelected);
            this.menuItemPlay.Click += new EventHandler(this.PlaySelected);
            this.menuItemShareLink.Click += new EventHandler(this.ShowShareLink);
            this.menuItemOpen.Click += new EventHandler(this.OpenSelected);
            this.menuItemProperties.Click += new EventHandler(this.ShowProperties);
            // Items are built only after construction; row retrieval and RebuildItems's non-null
            // branch need this list to exist.
            this.sorter = new ListItemSorter();
            this.items = new List<KeyValuePair<StorageNode, ListViewItem>>();
            this.sortedColumn = 0;
            this.ascendingSort = true;
            this.ApplyMenuText();
            base.Font = SystemFonts.IconTitleFont;
            DpiScaler.ScaleListViewColumns(this);
            // Runs after DPI scaling, so saved widths override the scaled defaults.
            this.RestoreColumnOrder("FilesList");
            // Reading Handle creates the window if needed, and then a native message is sent to
            // it. OnEnter and OnSelectedIndexChanged repeat the same call.
            NativeMethods.SendMessage(base.Handle, 0x127, 0x10001, 0);
            // With OwnerDraw false, the draw overrides below are not called, and the control
            // paints every column itself.
            base.OwnerDraw = false;
        }

        /// <summary>
        /// Public entry that re-renders every menu icon against this control.
        /// </summary>
        public void ReloadMenuIcons()
        {
            this.LoadMenuIcons();
        }

        /// <summary>
        /// Renders each icon at 16 pixels for this control. menuItemOpen gets no image.
        /// </summary>
        private void LoadMenuIcons()
        {
            this.menuItemDelete.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_DELETE_16", 16, this);
            this.menuItemCopy.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_COPY_16", 16, this);
            this.menuItemPaste.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_PASTE_16", 16, this);
            this.menuItemCut.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_CUT", 16, this);
            this.menuItemNewFolder.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_NEWFOLDER_16", 16, this);
            this.menuItemOpenWebBrowser.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_OPENINBROWSER", 16, this);
            this.menuItemRename.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_RENAME_16", 16, this);
            this.menuItemPlay.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_PLAY", 16, this);
            this.menuItemShareLink.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_SHARELINK_16", 16, this);
            this.menuItemProperties.Image = (Image) CommonHelpers.RenderIconBitmap("IMG_PROPERTIES_16", 16, this);
        }

        /// <summary>
        /// Can be called again at any time to relabel the headers and menu. Only the share-link
        /// label gets "..." appended.
        /// </summary>
        public void ApplyMenuText()
        {
            this.columnName.Text = Localizer.GetInstance()["NAME"];
            this.columnSize.Text = Localizer.GetInstance()["SIZE"];
            this.columnDate.Text = Localizer.GetInstance()["DATE"];
            this.columnType.Text = Localizer.GetInstance()["TYPE"];
            this.columnCloud.Text = Localizer.GetInstance()["CLOUD"];
            this.menuItemDelete.Text = Localizer.GetInstance()["DELETE"];
            this.menuItemCopy.Text = Localizer.GetInstance()["COPY"];
            this.menuItemPaste.Text = Localizer.GetInstance()["PASTE"];
            this.menuItemRename.Text = Localizer.GetInstance()["RENAME"];
            this.menuItemCut.Text = Localizer.GetInstance()["CUT"];
            this.menuItemNewFolder.Text = Localizer.GetInstance()["NEWFOLDER"];
            this.menuItemOpenWebBrowser.Text = Localizer.GetInstance()["OPENINBROWSER"];
            this.menuItemPlay.Text = Localizer.GetInstance()["PLAY"];
            this.menuItemShareLink.Text = Localizer.GetInstance()["SHARELINK"] + "...";
            this.menuItemOpen.Text = Localizer.GetInstance()["OPEN"];
            this.menuItemProperties.Text = Localizer.GetInstance()["PROPERTIES"];
        }

        /// <summary>
        /// With nothing selected, shows properties for the current folder. Otherwise it uses the
        /// first selected row, whose Tag CreateListItem set to the node when virtual mode retrieved
        /// it. A node that is neither a file nor a folder opens nothing.
        /// </summary>
        internal void ShowProperties(object a, EventArgs b)
        {
            if (base.SelectedIndices.Count == 0)
            {
                FolderPropertiesForm folderForm = new FolderPropertiesForm(this.currentFolder, null);
                folderForm.Show();
            }
            else
            {
                StorageNode node = base.Items[base.SelectedIndices[0]].Tag as StorageNode;
                if (node is FileEntry)
                {
                    FilePropertiesForm fileForm = new FilePropertiesForm(node as FileEntry, null);
                    fileForm.Show();
                }
                else if (node is Folder)
                {
                    FolderPropertiesForm folderForm2 = new FolderPropertiesForm(node as Folder, null);
                    folderForm2.Show();
                }
            }
        }

        /// <summary>
        /// Starts an external player for the first selected file. The string returned by
        /// GetMimeType is what gets passed as the path, and an empty string does nothing. Any
        /// exception, including a null entry or a malformed command, ends in the warning message
        /// box.
        /// </summary>
        private void PlaySelected(object a, EventArgs b)
        {
            try
            {
                if (base.SelectedIndices.Count != 0)
                {
                    string fileName;
                    string arguments;
                    FileEntry file = base.Items[base.SelectedIndices[0]].Tag as FileEntry;
                    string path = file.GetMimeType();
                    if (path.Length != 0)
                    {
                        // If GetVlcInstallPath returns a path, that program runs with a
                        // network-caching argument and the quoted path. Otherwise the shell
                        // association command for the file's extension is used.
                        string vlcPath = CommonHelpers.GetVlcInstallPath();
                        if (!string.IsNullOrEmpty(vlcPath))
                        {
                            fileName = vlcPath;
                            arguments = "--network-caching 10000 --started-from-file \"" + path + "\"";
                        }
                        else
                        {
                            string commandLineFormatForFile = CommonHelpers.GetFileAssociationCommand(CommonHelpers.GetFileExtensionSafe(file.Name));
                            // Both the %1 and %L placeholders are replaced with the same path.
                            commandLineFormatForFile = commandLineFormatForFile.Replace("%1", path);
                            commandLineFormatForFile = commandLineFormatForFile.Replace("%L", path);
                            // A quoted command is split after its closing quote. For example,
                            // "C:\P\p.exe" "%1" gives the program C:\P\p.exe and the argument text
                            // that follows. An unquoted command is split at its first space, so
                            // "player.exe /play x" gives player.exe and "/play x".
                            if (commandLineFormatForFile.StartsWith("\""))
                            {
                                fileName = commandLineFormatForFile.Substring(1, commandLineFormatForFile.IndexOf('"', 1) - 1);
                                arguments = commandLineFormatForFile.Substring(commandLineFormatForFile.IndexOf('"', 1) + 1);
                            }
                            else
                            {
                                fileName = commandLineFormatForFile.Substring(0, commandLineFormatForFile.IndexOf(' ', 1));
                                arguments = commandLineFormatForFile.Substring(commandLineFormatForFile.IndexOf(' ', 1) + 1);
                            }
                        }
                        // Removes the marker added on the first branch, so that branch passes only
                        // the caching option and the quoted path.
                        arguments = arguments.Replace("--started-from-file ", "");
                        Process.Start(fileName, arguments);
                    }
                }
            }
            catch
            {
                MessageBox.Show("Could not open default player, we recommend to install VideoLAN player", CommonHelpers.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Hands the first selected node to its Save method; nothing happens with no selection.
        /// </summary>
        private void OpenInBrowser(object a, EventArgs b)
        {
            if (base.SelectedIndices.Count != 0)
            {
                (base.Items[base.SelectedIndices[0]].Tag as StorageNode).Save();
            }
        }

        /// <summary>
        /// Shows the share-link window modally, bound to a view model for the first selected node.
        /// </summary>
        internal void ShowShareLink(object a, EventArgs b)
        {
            if (base.SelectedIndices.Count != 0)
            {
                StorageNode tag = base.Items[base.SelectedIndices[0]].Tag as StorageNode;
                new ShareLinkWindow { DataContext = new ShareLinkViewModel(tag) }.ShowDialog();
            }
        }

        /// <summary>
        /// Searches items linearly for the node whose icon finished loading. If its row has already
        /// been built, the row gets the new image index and is redrawn. Rows not built yet get the
        /// index later, when CreateListItem asks the cache.
        /// </summary>
        private void OnIconLoaded(StorageNode a, bool b, object c)
        {
            foreach (KeyValuePair<StorageNode, ListViewItem> pair in this.items)
            {
                if (pair.Key == a)
                {
                    if (pair.Value != null)
                    {
                        pair.Value.ImageIndex = (int) c;
                        int index = pair.Value.Index - 1;
                        if (index < 0)
                        {
                            index = 0;
                        }
                        int endIndex = index;
                        base.RedrawItems(index, endIndex, true);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Starts in-place editing of the first selected row. OnBeforeLabelEdit and
        /// OnAfterLabelEdit handle the rest.
        /// </summary>
        public void RenameSelected(object a, EventArgs b)
        {
            if (base.SelectedIndices.Count > 0)
            {
                base.Items[base.SelectedIndices[0]].BeginEdit();
            }
        }

        /// <summary>
        /// The new folder goes under the first selected item if that item is a folder, otherwise
        /// under the current folder. Cancelling the dialog or entering an empty name does nothing.
        /// A failed result shows an error, with the result's message appended when there is one.
        /// </summary>
        public void CreateFolder(object a, EventArgs b)
        {
            string sName = "";
            Folder targetFolder = this.currentFolder;
            if (base.SelectedIndices.Count > 0)
            {
                StorageNode node = base.Items[base.SelectedIndices[0]].Tag as StorageNode;
                if (node is Folder)
                {
                    targetFolder = node as Folder;
                }
            }
            if (targetFolder != null)
            {
                string caption = Localizer.GetInstance().Format("CREATESUBFOLDERFOR", new object[] { targetFolder.Name });
                if ((TextInputDialog.InputBox(caption, Localizer.GetInstance()["NEWFOLDERNAME"], ref sName) == DialogResult.OK) && (sName.Length > 0))
                {
                    Result result = this.GetCloud().CreateFolder(targetFolder, sName);
                    // Result converts to bool for success; false means the folder was not created.
                    if (!(bool) result)
                    {
                        string messageBoxText = "Error creating folder " + sName;
                        if (result.GetMessage() != null)
                        {
                            messageBoxText = messageBoxText + ":" + result.GetMessage();
                        }
                        MessageBox.Show(messageBoxText, Localizer.GetInstance()["NEWFOLDER"], MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first selected folder, or the current folder when nothing is selected or the
        /// selection is a file. Returns null when the selected row has no item or no Tag.
        /// </summary>
        private Folder GetPasteTarget()
        {
            Folder target = this.currentFolder;
            if (base.SelectedIndices.Count > 0)
            {
                ListViewItem item = base.Items[base.SelectedIndices[0]];
                if ((item != null) && (item.Tag != null))
                {
                    StorageNode node = item.Tag as StorageNode;
                    if (node is Folder)
                    {
                        target = node as Folder;
                    }
                }
                else
                {
                    return null;
                }
            }
            return target;
        }

        public void PasteFiles(object a, EventArgs b)
        {
            Folder target = this.GetPasteTarget();
            // CloudFileService decides whether the clipboard contents may go into the target. The
            // refusal message tells the user the target is a subfolder.
            if (CloudFileService.CanPasteFromClipboard(target))
            {
                CloudFileService.PasteFromClipboard(target, this.GetSettings().EncryptUploads, this.GetSettings().EncryptFileNames);
            }
            else
            {
                MessageBox.Show(Localizer.GetInstance()["OPERATIONNOTALLOWED"] + Environment.NewLine + Localizer.GetInstance()["TARGETISSUBFOLDER"], Localizer.GetInstance()["PASTE"], MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Returns nodes in SelectedIndices order. A Tag that is not a StorageNode becomes a null
        /// entry rather than being skipped.
        /// </summary>
        private List<StorageNode> GetSelectedNodes()
        {
            List<StorageNode> list = new List<StorageNode>();
            foreach (int num in base.SelectedIndices)
            {
                StorageNode item = base.Items[num].Tag as StorageNode;
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Shows the wait cursor while the selection goes to the clipboard. On failure it shows a
        /// localized message, and the cursor is restored either way.
        /// </summary>
        public void CopyFiles(object a, EventArgs b)
        {
            base.Cursor = Cursors.WaitCursor;
            try
            {
                List<StorageNode> list = this.GetSelectedNodes();
                ClipboardService.Instance.CopyToClipboard(list);
            }
            catch
            {
                MessageBox.Show(Localizer.GetInstance()["FILESNOTCOPIED"]);
            }
            base.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Same flow as CopyFiles but uses CutToClipboard. Its failure message is a fixed English
        /// string.
        /// </summary>
        public void CutFiles(object a, EventArgs b)
        {
            base.Cursor = Cursors.WaitCursor;
            try
            {
                List<StorageNode> list = this.GetSelectedNodes();
                ClipboardService.Instance.CutToClipboard(list);
            }
            catch
            {
                MessageBox.Show("Files could not be cut");
            }
            base.Cursor = Cursors.Default;
        }

        /// <summary>
        /// The confirmation text names the item when one row is selected and gives a count
        /// otherwise. Any answer other than No proceeds. Rows with a node are greyed to mark them
        /// pending, queued on the cloud with true, and the selection is cleared. The rows stay
        /// listed until the folder is rebuilt.
        /// </summary>
        public void DeleteSelected(object a, EventArgs b)
        {
            if (base.SelectedIndices.Count != 0)
            {
                string sMessage;
                if (base.SelectedIndices.Count == 1)
                {
                    sMessage = Localizer.GetInstance().Format("DELETESURE", new object[] { base.Items[base.SelectedIndices[0]].Text });
                }
                else
                {
                    sMessage = Localizer.GetInstance().Format("DELETESUREITEMS", new object[] { base.SelectedIndices.Count.ToString() });
                }
                if (MessageBox.Show(sMessage, Localizer.GetInstance()["DELETE"], MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.No)
                {
                    List<StorageNode> list = new List<StorageNode>();
                    foreach (int num in base.SelectedIndices)
                    {
                        ListViewItem item = base.Items[num];
                        // This is a direct cast, so a non-node Tag throws here; null Tags are
                        // skipped.
                        StorageNode tag = (StorageNode) item.Tag;
                        if (tag != null)
                        {
                            list.Add(tag);
                            item.ForeColor = Color.Gray;
                        }
                    }
                    this.GetCloud().EnqueueItems(list.ToArray(), true);
                    base.SelectedIndices.Clear();
                }
            }
        }

        /// <summary>
        /// Passes true, so folders open too, unlike a double-click.
        /// </summary>
        internal void OpenSelected(object a, EventArgs b)
        {
            this.OpenSelection(true);
        }

        /// <summary>
        /// Requires a current folder. Resizes to the folder's child count, then rebuilds, which
        /// drops every cached item so names and icons are recreated.
        /// </summary>
        public void RefreshAll()
        {
            this.SetListSize(this.currentFolder.GetSubFolders().Count + this.currentFolder.GetFiles().Count);
            this.RebuildItems();
        }

        /// <summary>
        /// Once the handle exists, applies the explorer window theme and shows the sort arrow on
        /// the header. Failures are ignored.
        /// </summary>
        protected override void InitLayout()
        {
            base.InitLayout();
            try
            {
                NativeMethods.SetWindowTheme(base.Handle, "explorer", null);
                ListViewExtensions2.SetColumnSortOrder(this, this.sortedColumn, this.ascendingSort ? SortOrder.Ascending : SortOrder.Descending);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reacts only to changes of the folder on display. Passing the same folder to
        /// SetCurrentFolder keeps the icon cache and the selection, then reloads or rebuilds.
        /// </summary>
        public void OnFolderChanged(Folder a, object b)
        {
            if (this.currentFolder == a)
            {
                this.SetCurrentFolder(a);
            }
        }

        /// <summary>
        /// Builds the five column texts, tooltip and image index for one node. A null node gives a
        /// row of five empty strings.
        /// </summary>
        private ListViewItem CreateListItem(StorageNode a)
        {
            if (a == null)
            {
                return new ListViewItem(new string[] { "", "", "", "", "" });
            }
            string size = "";
            if (a is FileEntry)
            {
                size = CommonHelpers.FormatByteSize(a.Size);
            }
            string text = "";
            a.GetModifiedAt();
            // Folders with no modification time show a blank date. Every other node shows local
            // time, formatted by DateTime.ToString in the current culture.
            if ((a.GetModifiedAt() == DateTime.MinValue) && (a is Folder))
            {
                text = "";
            }
            else
            {
                DateTime time = a.GetModifiedAt();
                time = time.ToLocalTime();
                text = time.ToString();
            }
            string name = a.Name;
            // Decoding needs the flag set, a non-empty account password, and the encoded suffix.
            // The suffix is stripped, '_' and '-' are mapped back to '+' and '/', and the rest is
            // decrypted with the password.
            if ((this.decryptFileNames && !string.IsNullOrEmpty(this.GetCloud().Account.Password)) && name.EndsWith(".cloudencoded2"))
            {
                string s = NameDecoder.Decrypt(name.Replace("_", "+").Replace("-", "/").Replace(".cloudencoded2", ""), this.GetCloud().Account.Password);
                // The decoded name is used only if it ends with the six-character "-vrfy-" marker,
                // which is removed. For example, "report.pdf-vrfy-" becomes "report.pdf";
                // otherwise the stored name is shown.
                if (s.EndsWith("-vrfy-"))
                {
                    s = s.Remove(s.Length - 6);
                    name = s;
                }
            }
            string cloud = "";
            // Merged files list their sources joined with "," and folders list their providers
            // joined with ", ". Each entry is the name, a space, and the session display name.
            if (a is MergedFile)
            {
                cloud = string.Join(",", from k in (a as MergedFile).EnumerateSources() select k.Name + " " + k.GetSession().DisplayName);
            }
            else
            {
                cloud = string.Join(", ", from o in (a as MergedFolder).EnumerateProviders() select o.Name + " " + o.GetSession().DisplayName);
            }
            ListViewItem item = new ListViewItem(new string[] { name, size, text, (a is Folder) ? ShellIconProvider.GetInstance().GetDisplayName(".FOLDER") : ShellIconProvider.GetInstance().GetDisplayName(a.Name), cloud }) {
                Tag = a
            };
            // A node with a collaboration role uses the role's enum value as its image index.
            // Folders use index 2 when shared and 0 otherwise. Files take their index from the
            // icon cache.
            if (a.GetKind() != CollaborationRole.None)
            {
                item.ImageIndex = (int) a.GetKind();
            }
            else if (a is Folder)
            {
                if ((a as Folder).IsShared())
                {
                    item.ImageIndex = 2;
                }
                else
                {
                    item.ImageIndex = 0;
                }
            }
            else
            {
                item.ImageIndex = this.iconCache.GetIconIndex(a as FileEntry);
            }
            if (!string.IsNullOrEmpty(a.GetDescription()))
            {
                item.ToolTipText = a.GetDescription();
            }
            return item;
        }

        /// <summary>
        /// Builds and caches a row's item the first time the control asks for it. If the index is
        /// past the end of items, the folder is snapshotted again first.
        /// </summary>
        protected override void OnRetrieveVirtualItem(RetrieveVirtualItemEventArgs a)
        {
            if (this.items.Count <= a.ItemIndex)
            {
                this.RebuildItems();
            }
            ListViewItem value = this.items[a.ItemIndex].Value;
            if (value == null)
            {
                StorageNode key = this.items[a.ItemIndex].Key;
                value = this.CreateListItem(key);
                this.items[a.ItemIndex] = new KeyValuePair<StorageNode, ListViewItem>(key, value);
            }
            a.Item = value;
        }

        /// <summary>
        /// Folders without a parent cannot be renamed. For other nodes, a native message fetches a
        /// window handle, and a second message goes to that handle with the name's length without
        /// its extension. For example, "notes.txt" gives 5. Errors in that step are ignored.
        /// </summary>
        protected override void OnBeforeLabelEdit(LabelEditEventArgs a)
        {
            // Reads the cached item straight from items; it exists because the row was retrieved
            // for display before editing.
            ListViewItem item = this.items[a.Item].Value;
            StorageNode tag = (StorageNode) item.Tag;
            if ((tag is Folder) && (tag.GetParentFolder() == null))
            {
                a.CancelEdit = true;
            }
            else
            {
                IntPtr hWnd = IntPtr.Zero;
                hWnd = NativeMethods.SendMessagePtr(base.Handle, 0x1018, 0, IntPtr.Zero);
                try
                {
                    int length = Path.GetFileNameWithoutExtension(item.Text).Length;
                    NativeMethods.SendMessagePtr(hWnd, 0xb1, 0, (IntPtr) length);
                }
                catch
                {
                }
            }
            base.OnBeforeLabelEdit(a);
        }

        /// <summary>
        /// A null label means the edit was cancelled, and nothing happens. Otherwise the rename is
        /// sent to the cloud and the row is greyed until the folder is rebuilt.
        /// </summary>
        protected override void OnAfterLabelEdit(LabelEditEventArgs a)
        {
            if (a.Label != null)
            {
                StorageNode tag = (StorageNode) base.Items[a.Item].Tag;
                this.GetCloud().RenameItem(tag, a.Label);
                base.Items[a.Item].ForeColor = Color.Gray;
                base.OnAfterLabelEdit(a);
            }
        }

        /// <summary>
        /// Packs the selected nodes into drag data from the clipboard service. If it returns null,
        /// no drag starts. DoDragDrop does not return until the drop ends.
        /// </summary>
        protected override void OnItemDrag(ItemDragEventArgs a)
        {
            if (base.SelectedIndices.Count > 0)
            {
                List<StorageNode> collection = new List<StorageNode>();
                foreach (int num in base.SelectedIndices)
                {
                    ListViewItem item = base.Items[num];
                    collection.Add(item.Tag as StorageNode);
                }
                object dataObject = ClipboardService.Instance.CreateDragData(collection);
                if (dataObject != null)
                {
                    base.DoDragDrop(dataObject, DragDropEffects.Copy | DragDropEffects.Move);
                }
                base.OnItemDrag(a);
            }
        }

        protected override void OnDragEnter(DragEventArgs a)
        {
            // Move is only the initial effect; OnDragOver replaces it on every move.
            a.Effect = DragDropEffects.Move;
            base.OnDragEnter(a);
        }

        /// <summary>
        /// Converts the screen coordinates of the drag to client coordinates. A folder row under
        /// the cursor becomes the target; empty space or a file row targets the current folder. The
        /// row is highlighted only when it is a folder and CloudFileService allows the drop.
        /// </summary>
        protected override void OnDragOver(DragEventArgs a)
        {
            Folder targetFolder;
            Point point = new Point {
                X = a.X,
                Y = a.Y
            };
            point = base.PointToClient(point);
            ListViewItem itemAt = this.GetItemAt(point.X, point.Y);
            if (itemAt == null)
            {
                targetFolder = this.GetCurrentFolder();
            }
            else if (itemAt.Tag is Folder)
            {
                targetFolder = (Folder) itemAt.Tag;
            }
            else
            {
                targetFolder = this.GetCurrentFolder();
            }
            a.Effect = CloudFileService.GetDragEffect(a, targetFolder);
            if ((a.Effect != DragDropEffects.None) && ((itemAt != null) && (itemAt.Tag is Folder)))
            {
                this.SetDropHighlight(itemAt);
            }
            else
            {
                this.SetDropHighlight(null);
            }
            base.OnDragOver(a);
        }

        /// <summary>
        /// Clears the highlight first, picks the target by the same rule as OnDragOver, and passes
        /// the drop to CloudFileService with the panel's encryption flags.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs a)
        {
            this.SetDropHighlight(null);
            Point point = new Point {
                X = a.X,
                Y = a.Y
            };
            point = base.PointToClient(point);
            ListViewItem itemAt = this.GetItemAt(point.X, point.Y);
            Folder targetFolder;
            if (itemAt == null)
            {
                targetFolder = this.GetCurrentFolder();
                this.SetDropHighlight(null);
            }
            else if (itemAt.Tag is Folder)
            {
                targetFolder = (Folder) itemAt.Tag;
            }
            else
            {
                targetFolder = this.GetCurrentFolder();
            }
            CloudFileService.HandleDrop(targetFolder, a, this.GetSettings().EncryptUploads, this.GetSettings().EncryptFileNames);
            base.OnDragDrop(a);
        }

        protected override void OnDragLeave(EventArgs a)
        {
            this.SetDropHighlight(null);
        }

        /// <summary>
        /// Keeps at most one highlighted row, restoring the previous row's window color before
        /// tinting the new one. Passing the row that is already highlighted does nothing.
        /// </summary>
        private void SetDropHighlight(ListViewItem a)
        {
            if (a != this.highlightedItem)
            {
                if (this.highlightedItem != null)
                {
                    this.highlightedItem.BackColor = Color.FromKnownColor(KnownColor.Window);
                }
                this.highlightedItem = a;
                if (this.highlightedItem != null)
                {
                    this.highlightedItem.BackColor = Color.FromKnownColor(KnownColor.LightGray);
                }
            }
        }

        protected override void OnEnter(EventArgs a)
        {
            NativeMethods.SendMessage(base.Handle, 0x127, 0x10001, 0);
            base.OnEnter(a);
        }

        protected override void OnSelectedIndexChanged(EventArgs a)
        {
            base.OnSelectedIndexChanged(a);
            NativeMethods.SendMessage(base.Handle, 0x127, 0x10001, 0);
        }

        /// <summary>
        /// Clicking the sorted column flips the direction. A new column keeps the current
        /// direction. For example, with Name ascending, clicking Name gives descending, and then
        /// clicking Size sorts Size descending.
        /// </summary>
        protected override void OnColumnClick(ColumnClickEventArgs a)
        {
            if (this.sortedColumn == a.Column)
            {
                this.ascendingSort = !this.ascendingSort;
            }
            this.sortedColumn = a.Column;
            this.ApplySort();
            base.OnColumnClick(a);
        }

        /// <summary>
        /// Copies column and direction into the sorter, rebuilds the sorted snapshot with no cached
        /// items, and updates the header sort arrow.
        /// </summary>
        private void ApplySort()
        {
            this.sorter.Column = this.sortedColumn;
            this.sorter.Ascending = this.ascendingSort;
            this.items.Clear();
            this.RebuildItems();
            ListViewExtensions2.SetColumnSortOrder(this, this.sortedColumn, this.ascendingSort ? SortOrder.Ascending : SortOrder.Descending);
        }

        /// <summary>
        /// Each shortcut is tested on its own, and the base handler always runs afterwards. Ctrl+C
        /// or Ctrl+Insert copies, Ctrl+X cuts, and Ctrl+V or Shift+Insert pastes. Alt+Enter shows
        /// properties, and plain Enter opens the selection, including folders.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs a)
        {
            if (a.KeyData == (Keys.E | Keys.Control))
            {
                ListViewExtensions2.SelectAllItems(this);
            }
            if ((a.KeyData == (Keys.C | Keys.Control)) || (a.KeyData == (Keys.Insert | Keys.Control)))
            {
                this.CopyFiles(this, a);
            }
            if (a.KeyData == (Keys.X | Keys.Control))
            {
                this.CutFiles(this, a);
            }
            if ((a.KeyData == (Keys.V | Keys.Control)) || (a.KeyData == (Keys.Insert | Keys.Shift)))
            {
                this.PasteFiles(this, a);
            }
            if (a.KeyData == Keys.Delete)
            {
                this.DeleteSelected(this, a);
            }
            if (a.KeyData == Keys.F2)
            {
                this.RenameSelected(this, a);
            }
            if (a.KeyData == (Keys.Return | Keys.Alt))
            {
                this.ShowProperties(this, null);
            }
            if (a.KeyData == Keys.Return)
            {
                this.OpenSelection(true);
            }
            base.OnKeyDown(a);
        }

        /// <summary>
        /// Runs as the menu opens. With no selection, only Paste, New Folder and Properties stay
        /// visible. With a selection, the file commands appear, and the browser, Play and
        /// share-link entries depend on the provider's capabilities. Play and share link need
        /// exactly one selected row.
        /// </summary>
        private void ContextMenuOpening(object a, CancelEventArgs b)
        {
            if (base.SelectedIndices.Count == 0)
            {
                this.menuItemCopy.Visible = false;
                this.menuItemCut.Visible = false;
                this.menuItemDelete.Visible = false;
                this.separator1.Visible = false;
                this.menuItemRename.Visible = false;
                this.menuItemOpenWebBrowser.Visible = false;
                this.menuItemShareLink.Visible = false;
                this.separator2.Visible = false;
                this.menuItemOpen.Visible = false;
                this.separator3.Visible = false;
                this.menuItemPlay.Visible = false;
                this.separatorProperties.Visible = true;
                this.menuItemProperties.Visible = true;
            }
            else
            {
                this.menuItemCopy.Visible = true;
                this.menuItemCut.Visible = true;
                this.menuItemDelete.Visible = true;
                this.separator1.Visible = true;
                this.menuItemRename.Visible = true;
                this.separatorProperties.Visible = true;
                this.menuItemProperties.Visible = true;
                bool flag = this.GetCloud().Provider.ValidateToken(ProviderCapability.OpenInBrowser);
                this.menuItemOpenWebBrowser.Visible = flag;
                bool flag2 = false;
                bool flag3 = false;
                this.menuItemOpen.Visible = true;
                this.separator3.Visible = true;
                if (base.SelectedIndices.Count == 1)
                {
                    string str = CommonHelpers.GetFileExtensionSafe(base.Items[base.SelectedIndices[0]].Text);
                    // Play is enabled when the extension occurs in the media extension list. It is
                    // visible only if the provider also supports downloads.
                    bool flag4 = !string.IsNullOrEmpty(str) && ".avi.mkv.mp4.flv.mpeg.mpg.mov.3gp.mp3.wma.ogg.flac.wav".Contains(str.ToLower());
                    this.menuItemPlay.Enabled = flag4;
                    flag2 = flag4 && this.GetCloud().Provider.ValidateToken(ProviderCapability.Download);
                    this.menuItemPlay.Visible = flag2;
                    flag3 = this.GetCloud().Provider.ValidateToken(ProviderCapability.ShareLinks);
                    this.menuItemShareLink.Visible = flag3;
                }
                else
                {
                    this.menuItemPlay.Enabled = false;
                    this.menuItemPlay.Visible = false;
                    this.menuItemShareLink.Visible = false;
                }
                this.separatorOptional.Visible = flag || flag2;
            }
            // Paste is enabled from the system clipboard state, whatever the selection.
            this.menuItemPaste.Enabled = this.CanPaste();
            foreach (object obj2 in this.contextMenuListItem.Items)
            {
                if (obj2 is ToolStripMenuItem)
                {
                    ToolStripMenuItem item = obj2 as ToolStripMenuItem;
                    // A non-null Tag marks the entries AddProviderMenuItems inserted. Enabled
                    // comes from IsSingleSelection and Visible from CanHandle. The label is
                    // reloaded from GetIcon when either method sets its out flag.
                    if (item.Tag != null)
                    {
                        CloudProvider provider = item.Tag as CloudProvider;
                        List<StorageNode> files = this.GetSelectedNodes();
                        bool visible = false;
                        item.Enabled = provider.IsSingleSelection(files, out visible);
                        bool flag8 = false;
                        item.Visible = provider.CanHandle(files, out flag8);
                        if (visible || flag8)
                        {
                            item.Text = provider.GetIcon();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the clipboard holds a file drop list or data in the "cloudfiles" format.
        /// </summary>
        public bool CanPaste()
        {
            return (Clipboard.ContainsFileDropList() || Clipboard.ContainsData("cloudfiles"));
        }

        protected override void OnDoubleClick(EventArgs a)
        {
            base.OnDoubleClick(a);
            // Passes false, so a double-click opens files but never raises FileOpenRequested for
            // folders.
            this.OpenSelection(false);
        }

        /// <summary>
        /// Acts on the first selected node only. A file opens a RemoteOpenForm, which starts the
        /// download after it is shown. A folder raises FileOpenRequested only when folders are
        /// allowed and someone is subscribed.
        /// </summary>
        private void OpenSelection(bool a)
        {
            List<StorageNode> list = this.GetSelectedNodes();
            if (list.Count > 0)
            {
                if (list[0] is FileEntry)
                {
                    RemoteOpenForm form = new RemoteOpenForm();
                    form.Show();
                    form.StartDownload(list[0] as FileEntry);
                }
                else if ((a && (list[0] is Folder)) && (this.FileOpenRequested != null))
                {
                    this.FileOpenRequested(list[0] as Folder, null, true);
                }
            }
        }

        /// <summary>
        /// Finds the first name at or after StartIndex that starts with the typed text, ignoring
        /// case. If none is found there, it wraps to the first match before StartIndex. For
        /// example, with Alpha, Beta and Apple and StartIndex 1, "a" finds Apple at 2; from
        /// StartIndex 3 it wraps to Alpha at 0.
        /// </summary>
        protected override void OnSearchForVirtualItem(SearchForVirtualItemEventArgs a)
        {
            int firstMatch = -1;
            int position = 0;
            foreach (KeyValuePair<StorageNode, ListViewItem> pair in this.items)
            {
                if (position >= a.StartIndex)
                {
                    if (pair.Key.Name.ToLower().StartsWith(a.Text.ToLower()))
                    {
                        a.Index = position;
                        break;
                    }
                }
                else if ((firstMatch < 0) && pair.Key.Name.ToLower().StartsWith(a.Text.ToLower()))
                {
                    firstMatch = position;
                }
                position++;
            }
            if ((firstMatch >= 0) && (a.Index < 0))
            {
                a.Index = firstMatch;
            }
            base.OnSearchForVirtualItem(a);
        }

        protected override void OnColumnReordered(ColumnReorderedEventArgs a)
        {
            base.OnColumnReordered(a);
            // Every reorder or width change writes the whole layout and saves the settings file.
            this.SaveColumnLayout("FilesList");
        }

        protected override void OnColumnWidthChanged(ColumnWidthChangedEventArgs a)
        {
            base.OnColumnWidthChanged(a);
            this.SaveColumnLayout("FilesList");
        }

        /// <summary>
        /// Stores each column's width and display position under the prefix plus "ColumnWidth-" or
        /// "ColumnPosition-" and the column's creation index, then saves the file once.
        /// </summary>
        public void SaveColumnLayout(string a)
        {
            for (int i = 0; i < base.Columns.Count; i++)
            {
                SettingsStore.GetInstance().settingsFile.SetValue(a + "ColumnWidth-" + i.ToString(), base.Columns[i].Width);
                SettingsStore.GetInstance().settingsFile.SetValue(a + "ColumnPosition-" + i.ToString(), base.Columns[i].DisplayIndex);
            }
            SettingsStore.GetInstance().settingsFile.Save();
        }

        protected void RestoreColumnWidths(string a)
        {
            for (int i = 0; i < base.Columns.Count; i++)
            {
                int width = SettingsStore.GetInstance().settingsFile.GetInt(a + "ColumnWidth-" + i.ToString(), -1);
                // Only widths from 1 to 1999 are applied. A missing value (-1) or one out of range
                // leaves the current width.
                if ((width != -1) && ((width < 2000) && (width > 0)))
                {
                    base.Columns[i].Width = width;
                }
            }
        }

        /// <summary>
        /// Restores widths, then display order. If any column lacks a saved position, the order is
        /// left unchanged. Positions that collide move up to the next free key, so saved positions
        /// 0, 0 and 1 become keys 0, 1 and 2. Keys at or beyond the column count are clamped to the
        /// last index, and assignments run in ascending key order.
        /// </summary>
        public void RestoreColumnOrder(string a)
        {
            this.RestoreColumnWidths(a);
            SortedList list = new SortedList();
            for (int i = 0; i < base.Columns.Count; i++)
            {
                int position = SettingsStore.GetInstance().settingsFile.GetInt(a + "ColumnPosition-" + i.ToString(), -1);
                if (position < 0)
                {
                    return;
                }
                while (list.Contains(position))
                {
                    position++;
                }
                list.Add(position, i);
            }
            foreach (int key in list.Keys)
            {
                int displayIndex = key;
                if (displayIndex >= base.Columns.Count)
                {
                    displayIndex = base.Columns.Count - 1;
                }
                base.Columns[(int) list[key]].DisplayIndex = displayIndex;
            }
        }

        /// <summary>
        /// Adds one entry per provider revision, labelled with GetIcon and tagged with the provider
        /// so ContextMenuOpening can recognize it. Each entry is inserted at index 8, which at
        /// first is just after Delete. Later providers therefore appear above earlier ones.
        /// </summary>
        private void AddProviderMenuItems()
        {
            List<CloudProvider> list = this.GetCloud().Provider.GetRevisions();
            if (list != null)
            {
                foreach (CloudProvider provider in list)
                {
                    ToolStripMenuItem item = new ToolStripMenuItem(provider.GetIcon(), null, new EventHandler(this.ProviderMenuItemClick));
                    item.Tag = provider;
                    item.Image = DpiScaler.GetScaledImage(provider.GetIconFileName(), 16, this, null);
                    base.ContextMenuStrip.Items.Insert(8, item);
                }
            }
        }

        /// <summary>
        /// Runs CreateQuery on the selected nodes. On failure it shows the result message. On
        /// success with a message, it opens properties for the current folder when nothing is
        /// selected, or for the first selected file or folder. The no-selection branch returns
        /// before RefreshAll, and every other path refreshes the list.
        /// </summary>
        private void ProviderMenuItemClick(object a, EventArgs b)
        {
            Result result = (((ToolStripMenuItem) a).Tag as CloudProvider).CreateQuery(this.GetSelectedNodes());
            if (!(bool) result)
            {
                MessageBox.Show("Error locking file: " + result.GetMessage(), CommonHelpers.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (!string.IsNullOrEmpty(result.GetMessage()))
            {
                if (base.SelectedIndices.Count == 0)
                {
                    FolderPropertiesForm folderForm = new FolderPropertiesForm(this.currentFolder, result.GetMessage());
                    folderForm.Show();
                    return;
                }
                StorageNode tag = base.Items[base.SelectedIndices[0]].Tag as StorageNode;
                if (tag is FileEntry)
                {
                    FilePropertiesForm fileForm = new FilePropertiesForm(tag as FileEntry, result.GetMessage());
                    fileForm.Show();
                }
                else if (tag is Folder)
                {
                    FolderPropertiesForm folderForm2 = new FolderPropertiesForm(tag as Folder, result.GetMessage());
                    folderForm2.Show();
                }
            }
            this.RefreshAll();
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs a)
        {
            a.DrawDefault = true;
        }

        /// <summary>
        /// In Details view the item itself is not drawn by default, leaving the columns to
        /// OnDrawSubItem; other views draw normally.
        /// </summary>
        protected override void OnDrawItem(DrawListViewItemEventArgs a)
        {
            a.DrawDefault = !base.View.Equals(View.Details);
        }

        /// <summary>
        /// Column 4 shows each source drive's thumbnail, and 16-pixel thumbnails are DPI-scaled
        /// first. A single drive draws its icon and then the column text 2 pixels to the right,
        /// ellipsized. Several drives draw icons only, 2 pixels apart, with the last one cropped at
        /// the column's right edge. With no drives, or for any other column, default drawing is
        /// used.
        /// </summary>
        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs a)
        {
            if (a.ColumnIndex == 4)
            {
                List<CloudDrive2> list;
                StorageNode tag = a.Item.Tag as StorageNode;
                if (tag is MergedFile)
                {
                    list = (tag as MergedFile).EnumerateSources().ToList<CloudDrive2>();
                }
                else
                {
                    list = (tag as MergedFolder).EnumerateProviders().ToList<CloudDrive2>();
                }
                if (list.Count == 1)
                {
                    Image image = list[0].GetThumbnail();
                    if (image.Width == 16)
                    {
                        image = DpiScaler.ScaleImage(image, this);
                    }
                    a.Graphics.DrawImage(image, new Rectangle(a.SubItem.Bounds.Location.X, a.SubItem.Bounds.Location.Y, image.Width, image.Height));
                    int x = a.SubItem.Bounds.Location.X + (image.Width + 2);
                    int width = a.Bounds.Width - (image.Width + 2);
                    TextRenderer.DrawText(a.Graphics, a.SubItem.Text, a.SubItem.Font, new Rectangle(x, a.SubItem.Bounds.Location.Y, width, a.SubItem.Bounds.Height), Color.Black, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    a.DrawDefault = false;
                }
                else
                {
                    if (list.Count <= 1)
                    {
                        a.DrawDefault = true;
                        return;
                    }
                    int left = a.SubItem.Bounds.Location.X;
                    foreach (CloudDrive2 drive in list)
                    {
                        Image image2 = drive.GetThumbnail();
                        if (image2.Width == 16)
                        {
                            image2 = DpiScaler.ScaleImage(image2, this);
                        }
                        int width = image2.Width;
                        // For example, a column starting at X 300 that is 50 wide, with 20-pixel
                        // icons, gets icons at 300, 322 and 344. The third is cut to 6 pixels.
                        if ((left + width) >= a.SubItem.Bounds.Right)
                        {
                            width = a.SubItem.Bounds.Right - left;
                        }
                        a.Graphics.DrawImage(image2, new Rectangle(left, a.SubItem.Bounds.Location.Y, width, image2.Height));
                        left += image2.Width + 2;
                    }
                }
            }
            else
            {
                a.DrawDefault = true;
            }
        }

        /// <summary>
        /// Disposes the container that owns the context menu, then the control itself.
        /// </summary>
        protected override void Dispose(bool a)
        {
            if (a && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(a);
        }

        /// <summary>
        /// Builds the context menu in its base order: Open, separator, Cut, Copy, Paste, separator,
        /// Rename, Delete, separator, share link, browser, Play, optional separator, New Folder,
        /// separator, Properties. Play starts disabled and hidden, and Opening is wired to
        /// ContextMenuOpening.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.contextMenuListItem = new ContextMenuStrip(this.components);
            this.menuItemOpen = new ToolStripMenuItem();
            this.separator3 = new ToolStripSeparator();
            this.menuItemCut = new ToolStripMenuItem();
            this.menuItemCopy = new ToolStripMenuItem();
            this.menuItemPaste = new ToolStripMenuItem();
            this.separator1 = new ToolStripSeparator();
            this.menuItemRename = new ToolStripMenuItem();
            this.menuItemDelete = new ToolStripMenuItem();
            this.separator2 = new ToolStripSeparator();
            this.menuItemShareLink = new ToolStripMenuItem();
            this.menuItemOpenWebBrowser = new ToolStripMenuItem();
            this.menuItemPlay = new ToolStripMenuItem();
            this.separatorOptional = new ToolStripSeparator();
            this.menuItemNewFolder = new ToolStripMenuItem();
            this.separatorProperties = new ToolStripSeparator();
            this.menuItemProperties = new ToolStripMenuItem();
            this.contextMenuListItem.SuspendLayout();
            base.SuspendLayout();
            this.contextMenuListItem.Items.AddRange(new ToolStripItem[] { this.menuItemOpen, this.separator3, this.menuItemCut, this.menuItemCopy, this.menuItemPaste, this.separator1, this.menuItemRename, this.menuItemDelete, this.separator2, this.menuItemShareLink, this.menuItemOpenWebBrowser, this.menuItemPlay, this.separatorOptional, this.menuItemNewFolder, this.separatorProperties, this.menuItemProperties });
            this.contextMenuListItem.Name = "contextMenuListItem";
            this.contextMenuListItem.Size = new Size(202, 276);
            this.contextMenuListItem.Opening += new CancelEventHandler(this.ContextMenuOpening);
            this.menuItemOpen.Name = "toolStripMenuItemOpen";
            this.menuItemOpen.Size = new Size(201, 22);
            this.menuItemOpen.Text = "Open";
            this.separator3.Name = "toolStripSeparator3";
            this.separator3.Size = new Size(198, 6);
            this.menuItemCut.Name = "toolStripMenuItemCut";
            this.menuItemCut.Size = new Size(201, 22);
            this.menuItemCut.Text = "Cut";
            this.menuItemCopy.Name = "toolStripMenuItemCopy";
            this.menuItemCopy.Size = new Size(201, 22);
            this.menuItemCopy.Text = "Copy";
            this.menuItemPaste.Name = "toolStripMenuItemPaste";
            this.menuItemPaste.Size = new Size(201, 22);
            this.menuItemPaste.Text = "Paste";
            this.separator1.Name = "toolStripSeparator1";
            this.separator1.Size = new Size(198, 6);
            this.menuItemRename.Name = "toolStripMenuItemRename";
            this.menuItemRename.Size = new Size(201, 22);
            this.menuItemRename.Text = "Rename";
            this.menuItemDelete.Name = "toolStripMenuItemDelete";
            this.menuItemDelete.Size = new Size(201, 22);
            this.menuItemDelete.Text = "Delete";
            this.separator2.Name = "toolStripSeparator2";
            this.separator2.Size = new Size(198, 6);
            this.menuItemShareLink.Name = "toolStripMenuItemShareLink";
            this.menuItemShareLink.Size = new Size(201, 22);
            this.menuItemShareLink.Text = "Share Link ...";
            this.menuItemOpenWebBrowser.Name = "toolStripMenuItemOpenWebBrowser";
            this.menuItemOpenWebBrowser.Size = new Size(201, 22);
            this.menuItemOpenWebBrowser.Text = "Open with Web Browser";
            this.menuItemPlay.Enabled = false;
            this.menuItemPlay.Name = "toolStripMenuItemPlay";
            this.menuItemPlay.Size = new Size(201, 22);
            this.menuItemPlay.Text = "Play";
            this.menuItemPlay.Visible = false;
            this.separatorOptional.Name = "toolStripSeparatorOptional";
            this.separatorOptional.Size = new Size(198, 6);
            this.menuItemNewFolder.Name = "toolStripMenuItemNewFolder";
            this.menuItemNewFolder.Size = new Size(201, 22);
            this.menuItemNewFolder.Text = "New Folder...";
            this.separatorProperties.Name = "toolStripSeparatorProperties";
            this.separatorProperties.Size = new Size(198, 6);
            this.menuItemProperties.Name = "toolStripMenuItemProperties";
            this.menuItemProperties.Size = new Size(201, 22);
            this.menuItemProperties.Text = "Properties";
            this.contextMenuListItem.ResumeLayout(false);
            base.ResumeLayout(false);
        }
    }
}
