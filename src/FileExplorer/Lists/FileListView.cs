/*
 * Shows storage nodes from merged cloud drives in an owner-drawn details list and turns user
 * actions on them into calls to clipboard, transfer and navigation services. AddItems builds one
 * row per node through CreateListItem and keeps the node in the row's Tag, and each handler reads
 * the selection back through that Tag. Delete and rename gray the rows first and wait for
 * callbacks from the node's CloudFileService, which are marshalled onto the UI thread, to remove
 * or restore them. OnDrawSubItem paints the cloud column with provider thumbnails, and column
 * clicks update the shared sorter with the column and direction.
 */
namespace FileExplorer.Lists {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Linq;
	using System.Windows.Forms;
	using App.Forms.Extensions;
	using App.ImageScaling;
	using Capabilities;
	using CloudClipboard;
	using CloudDrive.Sync;
	using CloudSearch;
	using CloudTransfer2;
	using Core;
	using FileSystem;
	using Folders;
	using IconCache;
	using Imaging2;
	using ListViewExtensions;
	using ListViewSorting3;
	using MainWindows;
	using MergedFileSystem;
	using Native;
	using Shared.Helpers;
	using SizeSource;
	using Storage.Merged;
	using ThumbnailCache;
	using ListViewSorting3;

	internal class FileListView : PersistentListView {
		/// <summary>
		/// Set as ListViewItemSorter, so OnColumnClick only has to update its Column and Ascending
		/// before calling Sort.
		/// </summary>
		private ListViewItemComparer sorter;
		/// <summary>
		/// Starts at column 0 with sortAscending false, so the first click on column 0 switches
		/// straight to ascending.
		/// </summary>
		private int sortColumn;
		private bool sortAscending;
		private IconCache2 iconCache;
		private ExplorerViewMode viewMode;
		private ColumnHeader nameColumnHeader;
		private ColumnHeader sizeColumnHeader;
		private ColumnHeader dateColumnHeader;
		private ColumnHeader folderColumnHeader;
		private ColumnHeader cloudColumnHeader;
		private ColumnHeader typeColumnHeader;
		/// <summary>
		/// Maps a node's GetName value to its parent folder once a pending folder cell is resolved
		/// in OnMouseDown; each key is added at most once.
		/// </summary>
		private Dictionary<String, Folder> resolvedFolders;
		/// <summary>
		/// Owns the context menu created in InitializeComponent and is disposed with the control.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private ContextMenuStrip contextMenuListItem;
		private ToolStripMenuItem toolStripMenuItemCut;
		private ToolStripMenuItem toolStripMenuItemCopy;
		private ToolStripMenuItem toolStripMenuItemPaste;
		private ToolStripSeparator toolStripSeparator1;
		private ToolStripMenuItem toolStripMenuItemRename;
		private ToolStripMenuItem toolStripMenuItemDelete;
		private ToolStripSeparator toolStripSeparator2;
		private ToolStripMenuItem toolStripMenuItemOpenWebBrowser;
		private ToolStripMenuItem toolStripMenuItemOpenLocation;
		private ToolStripSeparator toolStripSeparator3;
		private ToolStripMenuItem toolStripMenuItemPlay;

		/// <summary>
		/// InitializeComponent must run first because the menu items it creates are wired to
		/// handlers and scaled further down.
		/// </summary>
		public FileListView() {
			InitializeComponent();
			this.DoubleBuffered = true;

			this.nameColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.sizeColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.dateColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.folderColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.cloudColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.typeColumnHeader = new System.Windows.Forms.ColumnHeader();

			// Columns are added as name, size, date, type, cloud, folder, so sub-item index 4 is
			// the cloud column and index 5 is the folder column used by the drawing and
			// pending-folder code.
			this.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
										   this.nameColumnHeader,
										   this.sizeColumnHeader,
										   this.dateColumnHeader,
										   this.typeColumnHeader,
										   this.cloudColumnHeader,
										   this.folderColumnHeader});
			this.View = System.Windows.Forms.View.Details;

			//
			// nameCHeader
			//
			this.nameColumnHeader.Text = "Name";
			// Widths are unscaled pixels; ScaleListViewColumns adjusts them for the current DPI
			// further down.
			this.nameColumnHeader.Width = 150;
			//
			// sizeCHeader
			//
			this.sizeColumnHeader.Text = "Size";
			this.sizeColumnHeader.Width = 110;
			//
			// dateCHeader
			//
			this.dateColumnHeader.Text = "Date";
			this.dateColumnHeader.Width = 116;
			//
			// folderCHeader
			//
			this.folderColumnHeader.Text = "Folder";
			this.folderColumnHeader.Width = 116;
			this.cloudColumnHeader.Text = "Cloud";
			this.cloudColumnHeader.Width = 116;

			this.typeColumnHeader.Text = "Type";
			this.typeColumnHeader.Width = 116;


			//
			// SearchListView
			//
			this.HideSelection = false;
			this.FullRowSelect = true;
			this.LabelEdit = true;
			this.viewMode = ExplorerViewMode.Details;
			// Owner drawing lets OnDrawSubItem paint provider icons in the cloud column;
			// OnDrawItem and OnDrawColumnHeader decide which parts use default drawing.
			this.OwnerDraw = true;

			sorter = new ListViewItemComparer();
			ListViewItemSorter = sorter;
			ContextMenuStrip = this.contextMenuListItem;

			this.toolStripMenuItemCopy.Click += new System.EventHandler(this.OnCopyClick);
			this.toolStripMenuItemCut.Click += new System.EventHandler(this.OnCutClick);
			this.toolStripMenuItemRename.Click += new System.EventHandler(this.OnRenameClick);
			this.toolStripMenuItemDelete.Click += new System.EventHandler(this.OnDeleteClick);
			this.toolStripMenuItemOpenWebBrowser.Click += new System.EventHandler(this.OnOpenInBrowserClick);
			this.toolStripMenuItemOpenLocation.Click += new System.EventHandler(this.OnOpenLocationClick);
			this.toolStripMenuItemPlay.Click += new System.EventHandler(this.OnPlayClick);

			DpiScaler.ScaleContextMenu(this.contextMenuListItem);

			resolvedFolders = new Dictionary<string, Folder>();

			DpiScaler.ScaleListViewColumns(this);

			// Restores a saved column order under the key SearchList, after the columns exist and
			// have been scaled.
			this.RestoreColumnOrder("SearchList");
			// Must follow setting View to Details, since InitializeImageLists picks the small or
			// large image list from the current View.
			this.InitializeImageLists();
			// Overwrites the English header and menu texts set above with localized strings.
			this.ApplyLocalizedText();
		}

		/// <summary>
		/// Can be called again later; it reads each string from the localizer's current instance.
		/// </summary>
		public void ApplyLocalizedText() {
			this.nameColumnHeader.Text = Configuration2.Localizer.GetInstance()["NAME"];
			this.sizeColumnHeader.Text = Configuration2.Localizer.GetInstance()["SIZE"];
			this.dateColumnHeader.Text = Configuration2.Localizer.GetInstance()["DATE"];
			this.folderColumnHeader.Text = Configuration2.Localizer.GetInstance()["FOLDER"];
			this.cloudColumnHeader.Text = Configuration2.Localizer.GetInstance()["CLOUD"];
			this.typeColumnHeader.Text = Configuration2.Localizer.GetInstance()["TYPE"];
			this.toolStripMenuItemDelete.Text = Configuration2.Localizer.GetInstance()["DELETE"];
			this.toolStripMenuItemCopy.Text = Configuration2.Localizer.GetInstance()["COPY"];
			this.toolStripMenuItemPaste.Text = Configuration2.Localizer.GetInstance()["PASTE"];
			this.toolStripMenuItemCut.Text = Configuration2.Localizer.GetInstance()["CUT"];
			this.toolStripMenuItemRename.Text = Configuration2.Localizer.GetInstance()["RENAME"];
			this.toolStripMenuItemOpenWebBrowser.Text = Configuration2.Localizer.GetInstance()["OPENINBROWSER"];
			this.toolStripMenuItemOpenLocation.Text = Configuration2.Localizer.GetInstance()["OPENLOCATION"];
			this.toolStripMenuItemPlay.Text = Configuration2.Localizer.GetInstance()["PLAY"];
		}

		/// <summary>
		/// Navigates the main window to the first selected node's location. A folder opens itself
		/// and a file opens its parent folder, and any open dialogs are closed afterwards.
		/// </summary>
		private void OnOpenLocationClick(object sender, EventArgs e) {
			if (this.SelectedIndices.Count == 0) {
				return;
			}

			StorageNode file = this.Items[this.SelectedIndices[0]].Tag as StorageNode;

			string directoryFullPath;
			// A failure to build the path is reported with the node's name as caption and stops
			// the navigation.
			try {
				directoryFullPath = file.GetDisplayPath();
			}
			catch {
				MessageBox.Show("Error getting full path", file.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// For a file, the path from above is replaced by its parent's path, so the main window
			// shows the folder that contains it.
			if (file is FileEntry) {
				file = file.GetParentFolder();
				directoryFullPath = file.GetDisplayPath();
			}

			var main = System.Windows.Application.Current.MainWindow as AppWindow;
			main.NavigateTo(file.GetHost() as AccountProvider, directoryFullPath);
			UserInterface.Dialogs2.CloseActiveDialogs();
		}

		/// <summary>
		/// Calls Save on the first selected node while the wait cursor is shown.
		/// </summary>
		private void OnOpenInBrowserClick(object sender, EventArgs e) {
			Cursor = Cursors.WaitCursor;

			if (this.SelectedIndices.Count == 0) {
				return;
			}
			var file = this.Items[this.SelectedIndices[0]].Tag as StorageNode;
			file.Save();

			Cursor = Cursors.Default;
		}

		/// <summary>
		/// Asks for confirmation, then hands all selected nodes to one CloudFileService chosen from
		/// the first node and grays their rows until OnDeleteCompleted reports each result.
		/// </summary>
		private void OnDeleteClick(object sender, EventArgs e) {
			if (this.SelectedIndices.Count == 0) {
				return;
			}

			string text;
			// One item shows its name in the prompt; for three items the count 3 is formatted into
			// the plural message instead.
			if (this.SelectedIndices.Count == 1) {
				text = Configuration2.Localizer.GetInstance().Format("DELETESURE", this.Items[this.SelectedIndices[0]].Text);
			} else {
				text = Configuration2.Localizer.GetInstance().Format("DELETESUREITEMS", this.SelectedIndices.Count.ToString());
			}

			if (MessageBox.Show(text, Configuration2.Localizer.GetInstance()["DELETE"], MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) {
				return;
			}

			List<StorageNode> items = new List<StorageNode>();
			for (int i = 0; i < this.SelectedIndices.Count; i++) {
				ListViewItem item = this.Items[this.SelectedIndices[i]];
				StorageNode file = (StorageNode)item.Tag;
				items.Add(file);

				item.ForeColor = Color.Gray;
			}

			CloudFileService service = TransferManager.GetInstance().GetManagerForReference(items[0]);
			// Removing the handler before adding it keeps a single subscription, so repeated
			// deletes through the same service call OnDeleteCompleted once per item.
			service.ItemDeleted -= this.OnDeleteCompleted;
			service.ItemDeleted += this.OnDeleteCompleted;
			service.EnqueueItems(items.ToArray(), true);
			SelectedIndices.Clear();
		}

		/// <summary>
		/// May be raised off the UI thread, so it re-enters itself through Invoke before touching
		/// Items. The row is found by reference equality on Tag. On success the row is removed, on
		/// failure its color goes back to the list's ForeColor, and a node no longer in the list is
		/// ignored.
		/// </summary>
		private void OnDeleteCompleted(StorageNode item, bool success, object tag) {
			if (this.InvokeRequired) {
				this.Invoke(new MethodInvoker(() => { this.OnDeleteCompleted(item, success, tag); }));
				return;
			}

			TransferManager.GetInstance().GetManagerForReference(item);

			ListViewItem itemToRemove = null;
			foreach (ListViewItem i in Items) {
				if ((StorageNode)i.Tag == item) {
					itemToRemove = i;
					break;
				}
			}

			if (itemToRemove == null) {
				return;
			}

			if (success) {
				Items.Remove(itemToRemove);

				return;
			}

			itemToRemove.ForeColor = ForeColor;
		}

		/// <summary>
		/// Starts in-place editing of the first selected row; LabelEdit is enabled in the
		/// constructor, so OnAfterLabelEdit receives the result.
		/// </summary>
		private void OnRenameClick(object sender, EventArgs e) {
			if (this.SelectedItems.Count > 0) {
				this.SelectedItems[0].BeginEdit();
			}
		}


		/// <summary>
		/// Label is null when the edit is cancelled, and then nothing is renamed. Otherwise the
		/// rename goes to the node's service and the row stays gray until OnRenameCompleted runs.
		/// </summary>
		protected override void OnAfterLabelEdit(LabelEditEventArgs e) {
			if (e.Label == null) {
				return;
			}

			var file = (StorageNode)Items[e.Item].Tag;
			var provider = TransferManager.GetInstance().GetManagerForReference(file);
			provider.ItemRenamed += this.OnRenameCompleted;

			provider.RenameItem(file, e.Label);

			Items[e.Item].ForeColor = Color.Gray;

			base.OnAfterLabelEdit(e);
		}

		/// <summary>
		/// Marshals onto the UI thread, unsubscribes itself from the service and restores the color
		/// of each row holding the node. On failure the row text, already changed by the edit, is
		/// set back to the node's Name.
		/// </summary>
		private void OnRenameCompleted(StorageNode item, bool success, object tag) {
			if (this.InvokeRequired) {
				this.Invoke(new MethodInvoker(() => { this.OnRenameCompleted(item, success, tag); }));
				return;
			}

			TransferManager.GetInstance().GetManagerForReference(item).ItemRenamed -= this.OnRenameCompleted;

			foreach (ListViewItem i in Items) {
				if ((StorageNode)i.Tag == item) {
					i.ForeColor = ForeColor;
					if (!success) {
						i.Text = item.Name;
					}
				}
			}
		}


		/// <summary>
		/// Collects the Tag of each selected row in selection order; a row whose Tag is not a
		/// StorageNode adds null.
		/// </summary>
		private List<StorageNode> GetSelectedFiles() {
			List<StorageNode> items = new List<StorageNode>();
			for (int i = 0; i < this.SelectedIndices.Count; i++) {
				var item = this.Items[this.SelectedIndices[i]];
				var file = item.Tag as StorageNode;
				items.Add(file);
			}
			return items;
		}
		/// <summary>
		/// Any exception from the clipboard service is shown as a message and does not propagate.
		/// </summary>
		private void OnCutClick(object sender, EventArgs e) {
			Cursor = Cursors.WaitCursor;
			try {
				List<StorageNode> items = GetSelectedFiles();
				ClipboardService.Instance.CutToClipboard(items);
			}
			catch {
				MessageBox.Show("Files could not be cut");
			}
			Cursor = Cursors.Default;
		}

		/// <summary>
		/// Same pattern as OnCutClick, but the selection is copied instead of cut.
		/// </summary>
		private void OnCopyClick(object sender, EventArgs e) {
			Cursor = Cursors.WaitCursor;
			try {
				List<StorageNode> items = this.GetSelectedFiles();
				ClipboardService.Instance.CopyToClipboard(items);
			} catch {
				MessageBox.Show("Files could not be coiped");
			}
			Cursor = Cursors.Default;
		}


		/// <summary>
		/// Applies the explorer visual theme to the native handle and shows the initial sort arrow;
		/// errors from either call are ignored so layout still completes.
		/// </summary>
		protected override void InitLayout() {
			base.InitLayout();
			try {
				NativeMethods.SetWindowTheme(this.Handle, "explorer", null);
				ListViewExtensions2.SetColumnSortOrder(this, this.sortColumn, this.sortAscending ? SortOrder.Ascending : SortOrder.Descending);
			}
			catch {
			}
		}

		/// <summary>
		/// The cache's icon size follows viewMode. Details, List and SmallIcon views use
		/// SmallImageList, and any other view gets LargeImageList.
		/// </summary>
		private void InitializeImageLists() {
			this.iconCache = new IconCache2(CommonHelpers.GetIconSize(this.viewMode));
			DpiScaler.ScaleImageList(this.iconCache.Images, this);
			if (this.View != System.Windows.Forms.View.Details && this.View != System.Windows.Forms.View.List && this.View != System.Windows.Forms.View.SmallIcon) {
				this.LargeImageList = this.iconCache.Images;
				return;
			}
			this.SmallImageList = this.iconCache.Images;
		}

		/// <summary>
		/// Builds a row whose cells match the column order: name, formatted size, modified time,
		/// type, cloud label and folder path. The cloud label lists each source or provider as its
		/// name plus the session display name, and any node that is not a MergedFile is read as a
		/// MergedFolder.
		/// </summary>
		private ListViewItem CreateListItem(StorageNode node) {
			string label;
			if (node is MergedFile cloud) {
				label = string.Join(",", cloud.EnumerateSources().Select(e => e.Name + " " + e.GetSession().DisplayName));
			}
			else {
				var folder = node as MergedFolder;
				label = string.Join(", ", folder.EnumerateProviders().Select(f => f.Name + " " + f.GetSession().DisplayName));
			}

			// Folders get the shell display name for .FOLDER and files get the one for their name;
			// the sixth cell starts as the localized VIEWFOLDER text.
			var item = new ListViewItem(new string[] { node.Name, CommonHelpers.FormatByteSize(node.Size), node.GetModifiedAt().ToString(), node is Folder ? ShellIconProvider.GetInstance().GetDisplayName(".FOLDER") : ShellIconProvider.GetInstance().GetDisplayName(node.Name), label, Configuration2.Localizer.GetInstance()["VIEWFOLDER"] });

			// Replaces the VIEWFOLDER placeholder with the parent folder's display path.
			item.SubItems[5].Text = node.GetParentFolder().GetDisplayPath();

			item.Tag = node;

			// Folders use image index 0; files get an index that the icon cache looks up from the
			// file entry.
			if (node is Folder) {
				item.ImageIndex = 0;
			}
			else {
				item.ImageIndex = this.iconCache.GetIconIndex(node as FileEntry);
			}

			return item;
		}

		/// <summary>
		/// Null or empty lists are ignored; otherwise all rows are added between BeginUpdate and
		/// EndUpdate so the control repaints once.
		/// </summary>
		public void AddItems(List<StorageNode> items) {
			if (items == null || items.Count == 0) {
				return;
			}

			this.BeginUpdate();
			foreach (StorageNode item in items) {
				ListViewItem listItem = this.CreateListItem(item);
				this.Items.Add(listItem);
			}
			this.EndUpdate();
		}

		/// <summary>
		/// Only column 4, the cloud column, is custom painted; every other cell uses default
		/// drawing.
		/// </summary>
		protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e) {

			if (e.ColumnIndex == 4) {
				List<CloudDrive2> folders;
				StorageNode file = (e.Item.Tag as StorageNode);

				if (file is MergedFile cloud) {
					folders = cloud.EnumerateSources().ToList();
				}
				else {
					var directory = (file as MergedFolder);
					folders = directory.EnumerateProviders().ToList();
				}

				// With one source, the thumbnail is drawn at the cell's left edge and the label
				// text follows 2 pixels to its right, cut with an ellipsis.
				if (folders.Count == 1) {
					var folder = folders[0];
					var image = folder.GetThumbnail();

					// A 16-pixel thumbnail is treated as unscaled and enlarged for the current
					// DPI.
					if (image.Width == 16) {
						image = DpiScaler.ScaleImage(image, this);
					}

					e.Graphics.DrawImage(image, new Rectangle(e.SubItem.Bounds.Location.X, e.SubItem.Bounds.Location.Y, image.Width, image.Height));

					int textStartPositionX = e.SubItem.Bounds.Location.X + image.Width + 2;
					int textWidth = e.Bounds.Width - image.Width - 2;

					TextRenderer.DrawText(e.Graphics, e.SubItem.Text, e.SubItem.Font, new Rectangle(textStartPositionX, e.SubItem.Bounds.Location.Y, textWidth, e.SubItem.Bounds.Height), Color.Black, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

					e.DrawDefault = false;
				}
				else if (folders.Count > 1) {
					int folderImageX = e.SubItem.Bounds.Location.X;
					foreach (var folder in folders) {
						var folderImage = folder.GetThumbnail();

						if (folderImage.Width == 16) {
							folderImage = DpiScaler.ScaleImage(folderImage, this);
						}

						int w = folderImage.Width;

						if (folderImageX + w >= e.SubItem.Bounds.Right) {
							w = e.SubItem.Bounds.Right - folderImageX;
						}

						e.Graphics.DrawImage(folderImage, new Rectangle(folderImageX, e.SubItem.Bounds.Location.Y, w, folderImage.Height));

						folderImageX = folderImageX + folderImage.Width + 2;
					}
				}
				else {
					e.DrawDefault = true;
				}
			}
			else {
				e.DrawDefault = true;
			}
			base.OnDrawSubItem(e);
		}

		/// <summary>
		/// Shows a hand cursor over any cell named folderPending to mark it as clickable;
		/// OnMouseDown resolves those cells.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e) {
			ListViewHitTestInfo info = this.HitTest(e.Location);

			if (info.SubItem != null && info.SubItem.Name == "folderPending") {
				this.Cursor = Cursors.Hand;
			}
			else {
				this.Cursor = Cursors.Default;
			}

			base.OnMouseMove(e);
		}

		/// <summary>
		/// Resolves every other row for the same node name at once. Each pending folder cell whose
		/// node's GetName equals cloudPath gets the folder path plus the node's Name, loses its
		/// folderPending name and takes the list's normal font and color.
		/// </summary>
		private void UpdatePendingFolders(string cloudPath, string virtualFolderPath) {
			foreach (ListViewItem item in Items) {
				StorageNode file = (StorageNode)item.Tag;

				if (item.SubItems[5].Name == "folderPending" && file.GetName() == cloudPath) {
					item.SubItems[5].Text = virtualFolderPath + "/" + file.Name;
					item.SubItems[5].Name = "";
					item.SubItems[5].Font = this.Font;
					item.SubItems[5].ForeColor = this.ForeColor;
				}
			}
		}

		/// <summary>
		/// Clicking a folderPending cell replaces it with the node's display path, resolves
		/// matching rows through UpdatePendingFolders and records the parent in resolvedFolders.
		/// Errors are ignored, and the cursor is reset in both cases.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e) {
			ListViewHitTestInfo info = this.HitTest(e.Location);

			if (info.SubItem != null && info.SubItem.Name == "folderPending") {
				this.Cursor = Cursors.WaitCursor;

				try {
					StorageNode file = (StorageNode)info.Item.Tag;

					info.SubItem.Text = file.GetDisplayPath();
					info.SubItem.Name = "";
					info.SubItem.Font = this.Font;
					info.SubItem.ForeColor = this.ForeColor;

					this.UpdatePendingFolders(file.GetName(), file.GetParentFolder().GetDisplayPath());

					if (!this.resolvedFolders.ContainsKey(file.GetName())) {
						this.resolvedFolders.Add(file.GetName(), file.GetParentFolder());
					}
				}
				catch {
				}

				this.Cursor = Cursors.Default;
			}

			base.OnMouseDown(e);
		}

		protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e) {
			// Headers keep default drawing even though OwnerDraw is on.
			e.DrawDefault = true;

			base.OnDrawColumnHeader(e);
		}
		/// <summary>
		/// Rows are not drawn as a whole; OnDrawSubItem paints each cell instead.
		/// </summary>
		protected override void OnDrawItem(DrawListViewItemEventArgs e) {
			e.DrawDefault = false;

			base.OnDrawItem(e);
		}
		/// <summary>
		/// Clicking the current column flips the direction, and clicking another column keeps the
		/// current direction. From column 0 descending, a click on column 0 gives ascending, and a
		/// following click on column 2 sorts it ascending too.
		/// </summary>
		protected override void OnColumnClick(ColumnClickEventArgs e) {
			if (this.sortColumn == e.Column) {
				this.sortAscending = !this.sortAscending;
			}

			this.sortColumn = e.Column;
			this.sorter.Column = this.sortColumn;
			this.sorter.Ascending = this.sortAscending;

			ListViewExtensions2.SetColumnSortOrder(this, this.sortColumn, this.sortAscending ? SortOrder.Ascending : SortOrder.Descending);

			this.Sort();

			base.OnColumnClick(e);
		}
		/// <summary>
		/// Drags all selected nodes as data built by the clipboard service, allowing copy or move;
		/// if no data object is returned, no drag starts.
		/// </summary>
		protected override void OnItemDrag(ItemDragEventArgs e) {
			List<StorageNode> items = new List<StorageNode>();
			for (int i = 0; i < this.SelectedIndices.Count; i++) {
				var item = this.Items[this.SelectedIndices[i]];
				items.Add(item.Tag as StorageNode);
			}

			object dataObj = ClipboardService.Instance.CreateDragData(items);
			if (dataObj != null) {
				this.DoDragDrop(dataObj, DragDropEffects.Copy | DragDropEffects.Move);
			}

			base.OnItemDrag(e);
		}

		/// <summary>
		/// With nothing selected, the menu items are hidden and opening is cancelled. Otherwise
		/// Open with Web Browser depends on whether the first node's host passes ValidateToken for
		/// OpenInBrowser, and Play is considered only for a single selection.
		/// </summary>
		private void OnContextMenuOpening(object sender, System.ComponentModel.CancelEventArgs e) {
			if (this.SelectedIndices.Count == 0) {
				this.toolStripMenuItemOpenLocation.Visible = false;
				this.toolStripMenuItemCopy.Visible = false;
				this.toolStripMenuItemCut.Visible = false;
				this.toolStripMenuItemDelete.Visible = false;
				this.toolStripSeparator1.Visible = false;
				this.toolStripMenuItemRename.Visible = false;
				this.toolStripMenuItemOpenWebBrowser.Visible = false;
				this.toolStripMenuItemPlay.Visible = false;

				e.Cancel = true;

				return;
			}

			var showOpenInBrowser = false;

			var fileList = this.GetSelectedFiles();
			if (fileList.Count > 0) {
				showOpenInBrowser = fileList[0].GetHost().ValidateToken(ProviderCapability.OpenInBrowser);
			}

			this.toolStripMenuItemOpenLocation.Visible = true;
			this.toolStripMenuItemCopy.Visible = true;
			this.toolStripMenuItemCut.Visible = true;
			this.toolStripMenuItemDelete.Visible = true;
			this.toolStripSeparator1.Visible = true;
			this.toolStripMenuItemRename.Visible = true;
			this.toolStripMenuItemOpenWebBrowser.Visible = showOpenInBrowser;

			if (fileList.Count == 1) {
				var extension = CommonHelpers.GetFileExtensionSafe(this.Items[this.SelectedIndices[0]].Text);
				// The lowercased extension is searched for as a substring of the listed media
				// extensions, so .mp4 matches; an empty extension is ruled out first.
				var videoFile = !string.IsNullOrEmpty(extension) && ".avi.mkv.mp4.flv.mpeg.mpg.mov.3gp.mp3.wma.ogg.flac.wav".Contains(extension.ToLower());

				// Play is enabled for media files but shown only when the host also passes
				// ValidateToken for PlayMedia.
				this.toolStripMenuItemPlay.Enabled = videoFile;

				var showPlayerMenu = videoFile && fileList[0].GetHost().ValidateToken(ProviderCapability.PlayMedia);
				this.toolStripMenuItemPlay.Visible = showPlayerMenu;
			} else {
				this.toolStripMenuItemPlay.Visible = false;
			}
		}
		/// <summary>
		/// Shortcuts call the same handlers as the menu: Ctrl+E selects all, Ctrl+C copies, Ctrl+X
		/// cuts and Delete deletes. The handlers receive null event args and do not read them.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e) {
			if (e.KeyData == (Keys.Control | Keys.E)) {
				ListViewExtensions2.SelectAllItems(this);
			}

			if (e.KeyData == (Keys.Control | Keys.C)) {
				this.OnCopyClick(this, null);
			}

			if (e.KeyData == (Keys.Control | Keys.X)) {
				this.OnCutClick(this, null);
			}

			if (e.KeyData == Keys.Delete) {
				this.OnDeleteClick(this, null);
			}

			base.OnKeyDown(e);
		}


		/// <summary>
		/// Starts a player for the first selected file, using the value from GetMimeType as the
		/// path and stopping if it is empty. Double quotes in it become %22 so the path can be
		/// wrapped in quotes on the command line.
		/// </summary>
		private void OnPlayClick(object sender, EventArgs e) {
			try {
				if (this.SelectedIndices.Count == 0) {
					return;
				}

				var file = this.Items[this.SelectedIndices[0]].Tag as FileEntry;

				string path = file.GetMimeType();
				if (path.Length == 0) {
					return;
				}
				path = path.Replace("\"", "%22");

				string exeFileName;
				string exeParamters;

				// read default VLC player start path
				string exeFileNameDefault = CommonHelpers.GetVlcInstallPath();
				// A VLC install path, when found, is used directly with a network caching option;
				// otherwise the command registered for the file's extension is used.
				if (!string.IsNullOrEmpty(exeFileNameDefault)) {
					exeFileName = exeFileNameDefault;
					exeParamters = "--network-caching 10000 --started-from-file \"" + path + "\"";

				} else {
					string commandLineFormat = CommonHelpers.GetFileAssociationCommand(CommonHelpers.GetFileExtensionSafe(file.Name));

					// Both the %1 and %L placeholders are replaced by the path.
					commandLineFormat = commandLineFormat.Replace("%1", path);
					commandLineFormat = commandLineFormat.Replace(@"%L", path);

					// A command that starts with a quote is split at the closing quote. For
					// "player.exe" "%1", the program is player.exe and the arguments are the rest,
					// starting with the space before the quoted path. Without a leading quote, the
					// split is at the first space.
					if (commandLineFormat.StartsWith(@"""")) {
						exeFileName = commandLineFormat.Substring(1, commandLineFormat.IndexOf('"', 1) - 1);
						exeParamters = commandLineFormat.Substring(commandLineFormat.IndexOf('"', 1) + 1);

					} else {
						exeFileName = commandLineFormat.Substring(0, commandLineFormat.IndexOf(' ', 1));
						exeParamters = commandLineFormat.Substring(commandLineFormat.IndexOf(' ', 1) + 1);
					}
				}

				// remove string to allow working from old registry associations
				exeParamters = exeParamters.Replace("--started-from-file ", "");

				// Finally starting process
				System.Diagnostics.Process.Start(exeFileName, exeParamters);
			}
			catch {
				// Any failure along the way, such as a missing association, ends in a warning that
				// suggests installing the VideoLAN player.
				MessageBox.Show("Could not open default player, we recommend to install VideoLAN player", CommonHelpers.GetAppName(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// Disposes the components container, and with it the context menu, only when called with
		/// disposing true.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && this.components != null) {
				this.components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the context menu with its items, icons and sizes before the constructor wires the
		/// item clicks and scales the menu. Paste and Play start hidden, and OnContextMenuOpening
		/// sets visibility each time the menu opens.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.contextMenuListItem = new ContextMenuStrip(this.components);
			this.toolStripMenuItemOpenLocation = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuItemCut = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItemCopy = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItemPaste = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuItemRename = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItemDelete = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripMenuItemOpenWebBrowser = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItemPlay = new System.Windows.Forms.ToolStripMenuItem();
			this.contextMenuListItem.SuspendLayout();
			this.SuspendLayout();
			//
			// contextItemMenu
			//
			this.contextMenuListItem.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {this.toolStripMenuItemOpenLocation,
			this.toolStripSeparator3,
			this.toolStripMenuItemCut,
			this.toolStripMenuItemCopy,
			this.toolStripMenuItemPaste,
			this.toolStripSeparator1,
			this.toolStripMenuItemRename,
			this.toolStripMenuItemDelete,
			this.toolStripSeparator2,
			this.toolStripMenuItemOpenWebBrowser,
			this.toolStripMenuItemPlay});
			this.contextMenuListItem.Name = "contextMenuListItem";
			this.contextMenuListItem.Size = new System.Drawing.Size(202, 198);
			this.contextMenuListItem.Opening += this.OnContextMenuOpening;

			this.toolStripMenuItemOpenLocation.Image = (System.Drawing.Image)CommonHelpers.RenderIconBitmap("IMG_SEARCHFOLDER", 16, this);
			this.toolStripMenuItemOpenLocation.Name = "toolStripMenuItemOpenLocation";
			this.toolStripMenuItemOpenLocation.Size = new System.Drawing.Size(201, 22);
			this.toolStripMenuItemOpenLocation.Text = "Open file location";

			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(198, 6);
			//
			// toolStripMenuItemCut
			//
			this.toolStripMenuItemCut.Image = (System.Drawing.Image)CommonHelpers.RenderIconBitmap("IMG_CUT", 16, this);
			this.toolStripMenuItemCut.Name = "toolStripMenuItemCut";
			this.toolStripMenuItemCut.Size = new System.Drawing.Size(201, 22);
			this.toolStripMenuItemCut.Text = "Cut";
			//
			// toolStripMenuItemCopy
			//
			this.toolStripMenuItemCopy.Image = (System.Drawing.Image)CommonHelpers.RenderIconBitmap("IMG_COPY_16", 16, this);
			this.toolStripMenuItemCopy.Name = "toolStripMenuItemCopy";
			this.toolStripMenuItemCopy.Size = new System.Drawing.Size(201, 22);
			this.toolStripMenuItemCopy.Text = "Copy";
			//
			// toolStripMenuItemPaste
			//
			this.toolStripMenuItemPaste.Image = (System.Drawing.Image)CommonHelpers.RenderIconBitmap("IMG_PASTE_16", 16, this);
			this.toolStripMenuItemPaste.Name = "toolStripMenuItemPaste";
			this.toolStripMenuItemPaste.Size = new System.Drawing.Size(201, 22);
			this.toolStripMenuItemPaste.Text = "Paste";
			this.toolStripMenuItemPaste.Visible = false;
			//
			// toolStripSeparator1
			//
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(198, 6);
			//
			// toolStripMenuItemRename
			//
			this.toolStripMenuItemRename.Image = (System.Drawing.Image)CommonHelpers.RenderIconBitmap("IMG_RENAME_16", 16, this);
			this.toolStripMenuItemRename.Name = "toolStripMenuItemRename";
			this.toolStripMenuItemRename.Size = new System.Drawing.Size(201, 22);
			this.toolStripMenuItemRename.Text = "Rename";
			//
			// toolStripMenuItemDelete
			//
			this.toolStripMenuItemDelete.Image = (System.Drawing.Image)CommonHelpers.RenderIconBitmap("IMG_DELETE_16", 16, this);
			this.toolStripMenuItemDelete.Name = "toolStripMenuItemDelete";
			this.toolStripMenuItemDelete.Size = new System.Drawing.Size(201, 22);
			this.toolStripMenuItemDelete.Text = "Delete";
			//
			// toolStripSeparator2
			//
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(198, 6);
			//
			// toolStripMenuItemOpenWebBrowser
			//
			this.toolStripMenuItemOpenWebBrowser.Image = (System.Drawing.Image)CommonHelpers.RenderIconBitmap("IMG_OPENINBROWSER", 16, this);
			this.toolStripMenuItemOpenWebBrowser.Name = "toolStripMenuItemOpenWebBrowser";
			this.toolStripMenuItemOpenWebBrowser.Size = new System.Drawing.Size(201, 22);
			this.toolStripMenuItemOpenWebBrowser.Text = "Open with Web Browser";
			//
			// toolStripMenuItemPlay
			//
			this.toolStripMenuItemPlay.Name = "toolStripMenuItemPlay";
			this.toolStripMenuItemPlay.Size = new System.Drawing.Size(201, 22);
			this.toolStripMenuItemPlay.Text = "Play Video";
			this.toolStripMenuItemPlay.Visible = false;
			this.contextMenuListItem.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
