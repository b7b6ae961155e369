/*
 * Displays a hierarchy of cloud folders in a Windows Forms tree, building child nodes lazily and
 * offering clipboard, drag-and-drop, rename, delete and new-folder actions. Each TreeNode carries
 * its Folder in Tag, and a node whose children are not yet built holds a blue "Loading..." child
 * keyed VIRT. Expanding such a node either asks the PanelExplorer to navigate to the folder or
 * builds the children at once from the folder's cached subfolder list through SyncNodeChildren.
 * Context-menu handlers find their target from the point of the last mouse release and send
 * changes to CloudFileService; renamed or deleted nodes stay grey until a later sync repaints
 * them. SetOperations and SetSettings must be called before any menu, label-edit, expand or drop
 * action reaches GetOperations or GetSettings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using App.ImageScaling;
using App.TreeViewSorting;
using CloudClipboard;
using CloudDrive.Sync;
using Configuration2;
using Core;
using Folders;
using Native;
using RemoteFileExplorer;
using Results2;
using Shared.Helpers;
using SizeModel;
using TextInput;
using ThumbnailCache;

namespace FileExplorer {

    internal class FileTreeView : TreeView {

        private TreeNode emptyNode;

        /// <summary>
        /// Client point of the last mouse button release. Each context-menu handler resolves its
        /// target node from it with GetNodeAt, so the last release decides which node the menu acts
        /// on.
        /// </summary>
        private Point lastMousePoint;

        private CloudFileService operations;

        private PanelExplorer settings;

        /// <summary>
        /// The single node currently painted LightGray as a drop target, or null. Only
        /// SetDropHighlight changes it, which lets the previous node's background be restored.
        /// </summary>
        private TreeNode dropHighlightNode;

        /// <summary>
        /// Time of the last auto-scroll step while dragging. It starts at MinValue so the first
        /// step is never held back.
        /// </summary>
        private DateTime lastAutoScroll;

        /// <summary>
        /// Underlined font used only for the placeholder children made by AddPlaceholderNode.
        /// </summary>
        private Font placeholderFont;

        private System.ComponentModel.IContainer components;

        private ContextMenuStrip contextMenu;

        private ToolStripMenuItem menuItemNewFolder;

        private ToolStripMenuItem menuItemDelete;

        private ImageList imageListTree;

        private ToolStripMenuItem menuItemExpand;

        private ToolStripSeparator separator1;

        private ToolStripMenuItem menuItemCut;

        private ToolStripMenuItem menuItemCopy;

        private ToolStripMenuItem menuItemPaste;

        private ToolStripSeparator separator2;

        private ToolStripMenuItem menuItemRename;

        private ToolStripSeparator separator3;

        private ToolStripSeparator separator4;

        private ToolStripMenuItem menuItemProperties;


		internal CloudFileService GetOperations()
		{
			return operations;
		}

		internal void SetOperations(CloudFileService a)
		{
			operations = a;
		}

        internal PanelExplorer GetSettings()
        {
            return settings;
        }

        internal void SetSettings(PanelExplorer a)
        {
            settings = a;
        }

        /// <summary>
        /// Order matters: InitializeComponent creates the menu and image list before they are
        /// scaled, assigned and given icons here.
        /// </summary>
        public FileTreeView()
        {
            lastAutoScroll = DateTime.MinValue;
            InitializeComponent();
            placeholderFont = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Underline);
            DpiScaler.ScaleContextMenu(contextMenu);
            emptyNode = new TreeNode();
            HideSelection = false;
            ShowLines = false;
            FullRowSelect = true;
            AllowDrop = true;
            ImageList = imageListTree;
            dropHighlightNode = null;
            // With sorting on through TreeNodeComparer, nodes added later land in comparer order,
            // not in insertion order.
            TreeViewNodeSorter = new TreeNodeComparer();
            Sorted = true;
            DpiScaler.ScaleImageList(imageListTree, this);
            // When a folder icon loads, it replaces the designer's images and becomes index 0;
            // otherwise the designer images stay. AddRootItem later appends the host thumbnail as
            // index 1.
            IconCache2 iconCache = new IconCache2(IconSize.Small);
            int num = iconCache.LoadIconFromPath(".FOLDER");
            if (num >= 0)
            {
                Image image = iconCache.Images.Images[num];
                if (image != null)
                {
                    imageListTree.Images.Clear();
                    imageListTree.Images.Add(image);
                }
            }
            menuItemDelete.Image = CommonHelpers.RenderIconBitmap("IMG_DELETE_16", 16, this);
            menuItemCopy.Image = CommonHelpers.RenderIconBitmap("IMG_COPY_16", 16, this);
            menuItemPaste.Image = CommonHelpers.RenderIconBitmap("IMG_PASTE_16", 16, this);
            menuItemCut.Image = CommonHelpers.RenderIconBitmap("IMG_CUT", 16, this);
            menuItemNewFolder.Image = CommonHelpers.RenderIconBitmap("IMG_NEWFOLDER_16", 16, this);
            menuItemRename.Image = CommonHelpers.RenderIconBitmap("IMG_RENAME_16", 16, this);
            menuItemProperties.Image = CommonHelpers.RenderIconBitmap("IMG_PROPERTIES_16", 16, this);
            menuItemExpand.Click += OnExpandClick;
            menuItemNewFolder.Click += OnNewFolderClick;
            menuItemDelete.Click += OnDeleteClick;
            menuItemRename.Click += OnRenameClick;
            menuItemCut.Click += OnCutClick;
            menuItemCopy.Click += OnCopyClick;
            menuItemPaste.Click += OnPasteClick;
            menuItemProperties.Click += OnPropertiesClick;
            // Overwrites the designer's menu texts with localized strings. It is public, so it can
            // be run again later.
            ApplyLocalizedText();
        }

        public void ApplyLocalizedText()
        {
            menuItemExpand.Text = Localizer.GetInstance()["EXPAND"];
            menuItemNewFolder.Text = Localizer.GetInstance()["NEWFOLDER"];
            menuItemDelete.Text = Localizer.GetInstance()["DELETE"];
            menuItemCopy.Text = Localizer.GetInstance()["COPY"];
            menuItemCut.Text = Localizer.GetInstance()["CUT"];
            menuItemPaste.Text = Localizer.GetInstance()["PASTE"];
            menuItemRename.Text = Localizer.GetInstance()["RENAME"];
            menuItemProperties.Text = Localizer.GetInstance()["PROPERTIES"];
        }

        private void OnPasteClick(object a, EventArgs b)
        {
            // A null node means the menu was opened over empty space, so nothing happens.
            TreeNode nodeAt = GetNodeAt(lastMousePoint);
            if (nodeAt == null)
            {
                return;
            }
            Folder folder = (Folder)nodeAt.Tag;
            // When the folder cannot take the clipboard contents, the user sees a not-allowed
            // message naming the target as a subfolder. Otherwise the paste uses the panel's
            // encryption settings for uploads and for file names.
            if (CloudFileService.CanPasteFromClipboard(folder))
            {
                CloudFileService.PasteFromClipboard(folder, GetSettings().EncryptUploads, GetSettings().EncryptFileNames);
            }
            else
            {
                MessageBox.Show(Localizer.GetInstance()["OPERATIONNOTALLOWED"] + Environment.NewLine + Localizer.GetInstance()["TARGETISSUBFOLDER"], Localizer.GetInstance()["PASTE"], MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void OnCopyClick(object a, EventArgs b)
        {
            TreeNode nodeAt = GetNodeAt(lastMousePoint);
            if (nodeAt == null)
            {
                return;
            }
            // The clipboard service takes a list, so the node's single item is wrapped in a
            // one-element list. OnCutClick does the same for a cut.
            StorageNode storageNode = (StorageNode)nodeAt.Tag;
            List<StorageNode> list = new List<StorageNode>();
            list.Add(storageNode);
            ClipboardService.Instance.CopyToClipboard(list);
        }

        private void OnCutClick(object a, EventArgs b)
        {
            TreeNode nodeAt = GetNodeAt(lastMousePoint);
            if (nodeAt == null)
            {
                return;
            }
            StorageNode storageNode = (StorageNode)nodeAt.Tag;
            List<StorageNode> list = new List<StorageNode>();
            list.Add(storageNode);
            ClipboardService.Instance.CutToClipboard(list);
        }

        private void OnExpandClick(object a, EventArgs b)
        {
            TreeNode nodeAt = GetNodeAt(lastMousePoint);
            if (nodeAt != null)
            {
                if (nodeAt.IsExpanded)
                {
                    nodeAt.Collapse();
                }
                else
                {
                    nodeAt.Expand();
                }
            }
        }

        private void OnRenameClick(object a, EventArgs b)
        {
            TreeNode nodeAt = GetNodeAt(lastMousePoint);
            // Folders without a parent are roots and are not renamed. OnBeforeLabelEdit repeats
            // this check for edits started any other way.
            if (nodeAt != null && ((Folder)(StorageNode)nodeAt.Tag).GetParentFolder() != null)
            {
                nodeAt.BeginEdit();
            }
        }

        private void OnPropertiesClick(object a, EventArgs b)
        {
            TreeNode nodeAt = GetNodeAt(lastMousePoint);
            if (nodeAt != null)
            {
                StorageNode storageNode = nodeAt.Tag as Folder;
            }
        }

        /// <summary>
        /// Adds an extended window style bit to the creation parameters of the native tree window.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                createParams.ExStyle |= 33554432;
                return createParams;
            }
        }

        protected override void InitLayout()
        {
            base.InitLayout();
            try
            {
                // Gives the tree the native explorer theme. Any failure is swallowed, so the
                // control still works with the default look.
                NativeMethods.SetWindowTheme(Handle, "explorer", null);
            }
            catch
            {
            }
        }

        private void OnDeleteClick(object a, EventArgs b)
        {
            new Point(contextMenu.Location.X, contextMenu.Location.Y);
            TreeNode nodeAt = GetNodeAt(lastMousePoint);
            if (nodeAt != null)
            {
                // Root folders, which have no parent, cannot be deleted from here.
                if (((Folder)(StorageNode)nodeAt.Tag).GetParentFolder() == null)
                {
                    return;
                }
                if (MessageBox.Show(Localizer.GetInstance().Format("DELETESURE", new object[] { nodeAt.Text }), Localizer.GetInstance()["DELETE"], MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    Folder folder = (Folder)nodeAt.Tag;
                    // The folder is queued on the operations service rather than removed from the
                    // tree. Selection moves to the parent, and the node stays grey until a later
                    // SyncNodeChildren either drops it or resets its colour.
                    GetOperations().EnqueueItems(new StorageNode[]
                    {
                        folder
                    }, true);
                    SelectedNode = nodeAt.Parent;
                    nodeAt.ForeColor = Color.Gray;
                }
            }
        }

        private void OnNewFolderClick(object a, EventArgs b)
        {
            string inputResult = "";
            new Point(contextMenu.Location.X, contextMenu.Location.Y);
            TreeNode nodeAt = GetNodeAt(lastMousePoint);
            // The condition short-circuits: no node, a cancelled dialog or an empty name each end
            // the handler before anything is created.
            if (nodeAt != null && TextInputDialog.Show(Localizer.GetInstance().Format("CREATESUBFOLDERFOR", new object[] { nodeAt.Text }), Localizer.GetInstance()["NEWFOLDERNAME"], ref inputResult) == DialogResult.OK && inputResult.Length > 0)
            {
                Folder targetFolder = (Folder)nodeAt.Tag;
                Result result = GetOperations().CreateFolder(targetFolder, inputResult);
                // Result converts to bool for success. Its message, when present, is appended
                // after a colon.
                if (!(bool)result)
                {
                    MessageBox.Show("Error creating folder " + inputResult + ((result.GetMessage() != null) ? (":" + result.GetMessage()) : ""), Localizer.GetInstance()["NEWFOLDER"], MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                // Runs whether or not creation succeeded, and selects a child only if a node with
                // the new name is already in the tree. If several children match, the last one
                // stays selected.
                foreach (TreeNode treeNode in nodeAt.Nodes)
                {
                    if (treeNode.Text == inputResult)
                    {
                        SelectedNode = treeNode;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a node's children from scratch. Every subfolder gets a fresh node with image 0
        /// and its own placeholder, and a folder with no subfolder list gets a placeholder itself.
        /// The closing Expand raises OnAfterExpand, which handles a placeholder left on this node.
        /// </summary>
        private void ReloadNode(TreeNode a, bool b)
        {
            Folder folder = (Folder)a.Tag;
            if (b)
            {
                folder.IsLoaded();
            }
            a.Text = folder.Name;
            a.Nodes.Clear();
            if (folder.GetSubFolders() != null)
            {
                foreach (Folder subFolder in folder.GetSubFolders())
                {
                    TreeNode treeNode = new TreeNode(subFolder.Name);
                    treeNode.ContextMenuStrip = contextMenu;
                    treeNode.Tag = subFolder;
                    treeNode.ImageIndex = 0;
                    AddPlaceholderNode(treeNode);
                    a.Nodes.Add(treeNode);
                }
            }
            else
            {
                AddPlaceholderNode(a);
            }
            a.Expand();
        }

        /// <summary>
        /// Picks the image list index. A nonzero folder kind is used directly as the index, a
        /// shared folder of kind 0 gets 2, and anything else gets 0, the folder icon; for example,
        /// kind 0 and shared gives 2.
        /// </summary>
        private int GetImageIndex(Folder a)
        {
            if ((int)a.GetKind() != 0)
            {
                return (int)a.GetKind();
            }
            if (a.IsShared())
            {
                return 2;
            }
            return 0;
        }

        public void AddRootItem(Folder a)
        {
            // Row height follows the current font: the height of a sample text plus 6 pixels, so a
            // 13-pixel text height gives 19-pixel rows.
            ItemHeight = TextRenderer.MeasureText("TEST", Font).Height + 6;
            NativeMethods.SetWindowTheme(Handle, "explorer", null);
            // Height and theme are set even when the root has no name; only the node itself is
            // skipped.
            if (a.Name == null)
            {
                return;
            }
            // The host thumbnail is added once, as index 1, while the list holds just the folder
            // icon. Roots added later reuse that image.
            if (ImageList.Images.Count <= 1)
            {
                ImageList.Images.Add(a.GetHost().GetThumbnail());
            }
            // A root shows the folder name followed by the session display name and uses image 1.
            // Its children get placeholders, so each one loads when first expanded.
            TreeNode treeNode = new TreeNode(a.Name + " - " + a.GetHost().GetSession().DisplayName);
            treeNode.ContextMenuStrip = contextMenu;
            treeNode.Tag = a;
            treeNode.ImageIndex = 1;
            treeNode.SelectedImageIndex = 1;
            if (a.GetSubFolders() != null)
            {
                foreach (Folder folder in a.GetSubFolders())
                {
                    TreeNode treeNode2 = new TreeNode(folder.Name);
                    treeNode2.ContextMenuStrip = contextMenu;
                    treeNode2.Tag = folder;
                    treeNode2.ImageIndex = GetImageIndex(folder);
                    treeNode2.SelectedImageIndex = treeNode2.ImageIndex;
                    AddPlaceholderNode(treeNode2);
                    treeNode.Nodes.Add(treeNode2);
                }
            }
            Nodes.Add(treeNode);
            // Expands whichever root the comparer placed at index 0.
            Nodes[0].Expand();
        }

        /// <summary>
        /// The key VIRT is how OnAfterExpand, SyncNodeChildren and FindNodeRecursive recognise a
        /// node whose children are not built yet.
        /// </summary>
        private void AddPlaceholderNode(TreeNode a)
        {
            TreeNode treeNode = new TreeNode();
            treeNode.Text = "Loading...";
            treeNode.Name = "VIRT";
            treeNode.ForeColor = Color.Blue;
            treeNode.NodeFont = placeholderFont;
            a.Nodes.Add(treeNode);
        }

        protected override void OnAfterLabelEdit(NodeLabelEditEventArgs a)
        {
            // A null label means the edit was cancelled, and an unchanged label needs no server
            // call; in both cases the edit is cancelled so the text stays as it was. A real change
            // goes to RenameItem, and the node is greyed until its parent is synced again.
            if (a.Label != null && a.Label != a.Node.Text)
            {
                Folder folder = (Folder)a.Node.Tag;
                GetOperations().RenameItem(folder, a.Label);
                a.Node.ForeColor = Color.Gray;
            }
            else
            {
                a.CancelEdit = true;
            }
            base.OnAfterLabelEdit(a);
        }

        protected override void OnBeforeLabelEdit(NodeLabelEditEventArgs a)
        {
            Folder folder = (Folder)a.Node.Tag;
            // Blocks editing of nodes that have no folder and of root folders.
            if (folder == null || folder.GetParentFolder() == null)
            {
                a.CancelEdit = true;
            }
            base.OnBeforeLabelEdit(a);
        }

        protected override void OnMouseUp(MouseEventArgs a)
        {
            lastMousePoint = new Point(a.X, a.Y);
            base.OnMouseUp(a);
        }

        protected override void OnAfterExpand(TreeViewEventArgs a)
        {
            base.OnAfterExpand(a);
            // Only nodes still holding a placeholder are loaded. A folder that needs a refresh
            // goes through the panel's NavigateTo with this node; otherwise the children are built
            // at once from the folder's cached subfolders.
            if (a.Node.Nodes.ContainsKey("VIRT"))
            {
                Folder folder = (Folder)a.Node.Tag;
                if (folder.NeedsRefresh())
                {
                    GetSettings().NavigateTo(folder, a.Node);
                }
                else
                {
                    SyncNodeChildren(a.Node);
                }
            }
        }

        protected override void OnItemDrag(ItemDragEventArgs a)
        {
            // Dragging uses the same clipboard service as copy and cut. If it returns no data
            // object, no drag starts.
            List<StorageNode> list = new List<StorageNode>();
            list.Add(((TreeNode)a.Item).Tag as StorageNode);
            object obj = ClipboardService.Instance.CreateDragData(list);
            if (obj != null)
            {
                DoDragDrop(obj, DragDropEffects.Copy | DragDropEffects.Move);
            }
            base.OnItemDrag(a);
        }

        protected override void OnDragEnter(DragEventArgs a)
        {
            // A Move effect is offered on entry, and OnDragOver then sets the real effect for each
            // node.
            a.Effect = DragDropEffects.Move;
            base.OnDragEnter(a);
        }

        /// <summary>
        /// Scrolls by one node when the pointer is within 20 pixels of the top or within 30 pixels
        /// of the bottom. It steps at most once every 300 ms, shared by both edges. For example, on
        /// a tree 400 pixels tall, a pointer at y 380 reveals the next visible node, and the next
        /// step waits until 300 ms have passed.
        /// </summary>
        private void AutoScrollWhileDragging(TreeNode a, Point b)
        {
            if (b.Y < 20 && a.PrevVisibleNode != null && DateTime.UtcNow - lastAutoScroll > new TimeSpan(0, 0, 0, 0, 300))
            {
                a.PrevVisibleNode.EnsureVisible();
                lastAutoScroll = DateTime.UtcNow;
            }
            if (b.Y > Size.Height - 30 && a.NextVisibleNode != null && DateTime.UtcNow - lastAutoScroll > new TimeSpan(0, 0, 0, 0, 300))
            {
                a.NextVisibleNode.EnsureVisible();
                lastAutoScroll = DateTime.UtcNow;
            }
        }

        protected override void OnDragOver(DragEventArgs a)
        {
            // Drag coordinates arrive in screen space and must be converted to client space before
            // GetNodeAt can use them.
            Point point = default(Point);
            point.X = a.X;
            point.Y = a.Y;
            point = PointToClient(point);
            TreeNode nodeAt = GetNodeAt(point.X, point.Y);
            if (nodeAt == null)
            {
                // Over empty space the drop is refused and any highlight is cleared.
                a.Effect = DragDropEffects.None;
                SetDropHighlight(null);
                return;
            }
            AutoScrollWhileDragging(nodeAt, point);
            Folder targetFolder = (Folder)nodeAt.Tag;
            // CloudFileService decides the effect from the dragged data and the target folder.
            // Only a node that accepts the drop is highlighted.
            a.Effect = CloudFileService.GetDragEffect(a, targetFolder);
            if (a.Effect != DragDropEffects.None && nodeAt != null && nodeAt.Tag is Folder)
            {
                SetDropHighlight(nodeAt);
            }
            else
            {
                SetDropHighlight(null);
            }
            base.OnDragOver(a);
        }

        protected override void OnDragDrop(DragEventArgs a)
        {
            // The highlight is cleared first, so it never outlives the drop, even when the point
            // hits no node.
            SetDropHighlight(null);
            Point point = default(Point);
            point.X = a.X;
            point.Y = a.Y;
            point = PointToClient(point);
            TreeNode nodeAt = GetNodeAt(point.X, point.Y);
            if (nodeAt == null)
            {
                a.Effect = DragDropEffects.None;
                SetDropHighlight(null);
                return;
            }
            Folder folder = (Folder)nodeAt.Tag;
            // The drop itself is handled by CloudFileService, using the panel's encryption
            // settings.
            CloudFileService.HandleDrop(folder, a, GetSettings().EncryptUploads, GetSettings().EncryptFileNames);
            base.OnDragDrop(a);
        }

        protected override void OnDragLeave(EventArgs a)
        {
            SetDropHighlight(null);
        }

        /// <summary>
        /// Syncs the node of the destination folder and the node of the given parent. Each is found
        /// by folder because no node is passed, and a null folder is skipped by RefreshTreeNode.
        /// </summary>
        public void RefreshItems(Folder destFolder, bool reverse, Folder virtualParent)
        {
            RefreshTreeNode(destFolder, null);
            RefreshTreeNode(virtualParent, null);
        }

        /// <summary>
        /// Brings a node's children in line with its folder's subfolder list without rebuilding
        /// nodes that still match. A null list leaves the node, and any placeholder, as they are.
        /// </summary>
        private void SyncNodeChildren(TreeNode a)
        {
            Folder folder = (Folder)a.Tag;
            if (a.Text != folder.Name)
            {
                a.Text = folder.Name;
            }
            a.ForeColor = Color.FromKnownColor(KnownColor.WindowText);
            if (folder.GetSubFolders() == null)
            {
                return;
            }
            // Once the list exists, the placeholder is removed.
            a.Nodes.RemoveByKey("VIRT");
            List<Folder> list;
            // The list is copied under a lock on the list object itself, so the steps below work
            // on a snapshot.
            lock (folder.GetSubFolders())
            {
                list = new List<Folder>(folder.GetSubFolders());
            }
            List<TreeNode> list2 = new List<TreeNode>();
            // Each existing child whose folder is still present is refreshed and struck from the
            // snapshot. The others are collected and removed after the loop, because the
            // collection cannot change while it is enumerated. What remains in the snapshot
            // becomes new nodes; for example, folder children {A, B} with nodes {A, C} removes C
            // and adds B.
            foreach (object obj in a.Nodes)
            {
                TreeNode treeNode = (TreeNode)obj;
                Folder item = (Folder)treeNode.Tag;
                if (folder.GetSubFolders().Contains(item))
                {
                    if (treeNode.Text != item.Name)
                    {
                        treeNode.Text = item.Name;
                    }
                    // Resets the grey colour set by a rename or a delete.
                    treeNode.ForeColor = Color.FromKnownColor(KnownColor.WindowText);
                    list.Remove(item);
                }
                else
                {
                    list2.Add(treeNode);
                }
            }
            foreach (TreeNode node in list2)
            {
                a.Nodes.Remove(node);
            }
            foreach (Folder subFolder in list)
            {
                TreeNode treeNode2 = new TreeNode(subFolder.Name);
                treeNode2.ContextMenuStrip = contextMenu;
                treeNode2.Tag = subFolder;
                treeNode2.ImageIndex = GetImageIndex(subFolder);
                treeNode2.SelectedImageIndex = treeNode2.ImageIndex;
                AddPlaceholderNode(treeNode2);
                a.Nodes.Add(treeNode2);
            }
        }

        /// <summary>
        /// When a node is passed, it is synced directly. Otherwise the tree is searched for the
        /// folder, and any exception during the search just means nothing is synced.
        /// </summary>
        public void RefreshTreeNode(Folder destFolder, object treeNodeObject)
        {
            TreeNode treeNode = null;
            if (treeNodeObject != null && treeNodeObject is TreeNode)
            {
                treeNode = (treeNodeObject as TreeNode);
                SyncNodeChildren(treeNode);
            }
            else if (destFolder != null)
            {
                try
                {
                    treeNode = FindNode(destFolder);
                }
                catch
                {
                }
                if (treeNode != null)
                {
                    SyncNodeChildren(treeNode);
                }
            }
        }

        /// <summary>
        /// Depth-first search that matches Folder objects by reference, guided by display path
        /// prefixes. A node still holding a placeholder is synced first when both its subfolder and
        /// file lists are loaded, so the search can walk into folders that were never expanded.
        /// </summary>
        private TreeNode FindNodeRecursive(Folder destFolder, TreeNode a)
        {
            Folder folder = (Folder)a.Tag;
            if (destFolder == folder)
            {
                return a;
            }
            if (a.Nodes.ContainsKey("VIRT") && folder.GetSubFolders() != null && folder.GetFiles() != null)
            {
                SyncNodeChildren(a);
            }
            foreach (object obj in a.Nodes)
            {
                TreeNode treeNode = (TreeNode)obj;
                Folder childFolder = (Folder)treeNode.Tag;
                // Only children whose display path is a string prefix of the target's are
                // searched; for a target /a/b/c, a child /a/b is entered and /a/x is skipped. A
                // child that passes the prefix test but holds no match returns null, and the loop
                // goes on.
                if (childFolder != null && destFolder.GetDisplayPath() != null && destFolder.GetDisplayPath().StartsWith(childFolder.GetDisplayPath()))
                {
                    TreeNode treeNode2 = FindNodeRecursive(destFolder, treeNode);
                    if (treeNode2 != null)
                    {
                        return treeNode2;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first root whose display path is a prefix of the target's is searched. If that
        /// root lacks the folder, the loop stops and null is returned without trying later roots.
        /// </summary>
        private TreeNode FindNode(Folder destFolder)
        {
            TreeNode treeNode = null;
            foreach (object obj in Nodes)
            {
                TreeNode treeNode2 = (TreeNode)obj;
                Folder folder = (Folder)treeNode2.Tag;
                if (destFolder.GetDisplayPath().StartsWith(folder.GetDisplayPath()))
                {
                    treeNode = FindNodeRecursive(destFolder, treeNode2);
                    if (treeNode != null)
                    {
                        return treeNode;
                    }
                    break;
                }
            }
            return treeNode;
        }

        /// <summary>
        /// Selecting can build placeholder children along the path, because FindNode syncs nodes on
        /// its way down.
        /// </summary>
        public void SelectItem(Folder destFolder)
        {
            TreeNode treeNode = FindNode(destFolder);
            if (treeNode != null)
            {
                SelectedNode = treeNode;
            }
        }

        private void SetDropHighlight(TreeNode a)
        {
            // The same node means no repaint. Otherwise the old node goes back to the Window
            // colour, and the new one, if any, turns LightGray.
            if (a == dropHighlightNode)
            {
                return;
            }
            if (dropHighlightNode != null)
            {
                dropHighlightNode.BackColor = Color.FromKnownColor(KnownColor.Window);
            }
            dropHighlightNode = a;
            if (dropHighlightNode != null)
            {
                dropHighlightNode.BackColor = Color.FromKnownColor(KnownColor.LightGray);
            }
        }

        private void OnContextMenuOpening(object a, CancelEventArgs b)
        {
            // Paste is enabled only when the system clipboard holds a file drop list or data in
            // the cloudfiles format. Anything else disables it before the menu shows.
            if (!Clipboard.ContainsFileDropList() && !Clipboard.ContainsData("cloudfiles"))
            {
                menuItemPaste.Enabled = false;
                return;
            }
            menuItemPaste.Enabled = true;
        }

        /// <summary>
        /// Disposes the designer container, which owns the context menu and the image list.
        /// </summary>
        protected override void Dispose(bool a)
        {
            if (a && components != null)
            {
                components.Dispose();
            }
            base.Dispose(a);
        }

        /// <summary>
        /// Designer layout: builds the menu items in display order, hooks the Opening handler that
        /// gates Paste, and loads the image list from resources. The constructor then overwrites
        /// the texts and images set here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(FileTreeView));
            contextMenu = new ContextMenuStrip(components);
            menuItemExpand = new ToolStripMenuItem();
            separator1 = new ToolStripSeparator();
            menuItemCut = new ToolStripMenuItem();
            menuItemCopy = new ToolStripMenuItem();
            menuItemPaste = new ToolStripMenuItem();
            separator2 = new ToolStripSeparator();
            menuItemDelete = new ToolStripMenuItem();
            menuItemRename = new ToolStripMenuItem();
            separator3 = new ToolStripSeparator();
            menuItemNewFolder = new ToolStripMenuItem();
            separator4 = new ToolStripSeparator();
            menuItemProperties = new ToolStripMenuItem();
            imageListTree = new ImageList(components);
            contextMenu.SuspendLayout();
            SuspendLayout();
            contextMenu.Items.AddRange(new ToolStripItem[]
            {
                menuItemExpand,
                separator1,
                menuItemCut,
                menuItemCopy,
                menuItemPaste,
                separator2,
                menuItemDelete,
                menuItemRename,
                separator3,
                menuItemNewFolder,
                separator4,
                menuItemProperties
            });
            contextMenu.Name = "contextMenu";
            contextMenu.Size = new Size(135, 204);
            contextMenu.Opening += OnContextMenuOpening;
            menuItemExpand.Name = "toolStripMenuItemExpand";
            menuItemExpand.Size = new Size(134, 22);
            menuItemExpand.Text = "Expand";
            separator1.Name = "toolStripSeparator1";
            separator1.Size = new Size(131, 6);
            menuItemCut.Name = "toolStripMenuItemCut";
            menuItemCut.Size = new Size(134, 22);
            menuItemCut.Text = "Cut";
            menuItemCopy.Name = "toolStripMenuItemCopy";
            menuItemCopy.Size = new Size(134, 22);
            menuItemCopy.Text = "Copy";
            menuItemPaste.Name = "toolStripMenuItemPaste";
            menuItemPaste.Size = new Size(134, 22);
            menuItemPaste.Text = "Paste";
            separator2.Name = "toolStripSeparator2";
            separator2.Size = new Size(131, 6);
            menuItemDelete.Name = "toolStripMenuItemDelete";
            menuItemDelete.Size = new Size(134, 22);
            menuItemDelete.Text = "Delete";
            menuItemRename.Name = "toolStripMenuItemRename";
            menuItemRename.Size = new Size(134, 22);
            menuItemRename.Text = "Rename";
            separator3.Name = "toolStripSeparator3";
            separator3.Size = new Size(131, 6);
            menuItemNewFolder.Name = "toolStripMenuItemNewFolder";
            menuItemNewFolder.Size = new Size(134, 22);
            menuItemNewFolder.Text = "New Folder";
            separator4.Name = "toolStripSeparator4";
            separator4.Size = new Size(131, 6);
            menuItemProperties.Name = "toolStripMenuItemProperties";
            menuItemProperties.Size = new Size(134, 22);
            menuItemProperties.Text = "Properties";
            imageListTree.ImageStream = (ImageListStreamer)componentResourceManager.GetObject("imageListTree.ImageStream");
            imageListTree.TransparentColor = Color.Transparent;
            imageListTree.Images.SetKeyName(0, "Folder 003.ico");
            LineColor = Color.Black;
            contextMenu.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
