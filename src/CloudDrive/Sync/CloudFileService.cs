/*
 * Wraps one storage provider and turns user actions into transfer tasks. Dropped or pasted local
 * paths become upload tasks. Cloud items from the destination's own manager become copy or move
 * tasks, and items from other managers become transfer tasks, each inserted into the
 * TransferManager settings and usually shown through createArrayTask. Status changes from those
 * tasks come back through addTaskChangedStatus, which raises the matching item event.
 * Slash-separated paths resolve by matching the first segment against the provider's top-level
 * children and then walking subfolders, and GetFolder also creates missing folders on the way.
 * getEntity and GetFolder connect first if needed, and ReportBytesTransferred counts bytes to
 * decide when to queue a background refresh that ends by raising SyncFinished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Accounts;
using AppSettings;
using CloudDownload;
using CloudDownloads2;
using CloudFileDownloads;
using CloudSearch;
using CloudTasks;
using CloudTransfer;
using CloudTransfer2;
using CloudUpload2;
using Core;
using Dialogs2;
using Errors;
using FileCopyConflicts;
using FileCopyResolution;
using FileEntries;
using FileSystem;
using FolderCopyResolution;
using FolderUpload;
using Folders;
using Identity;
using Imaging2;
using Logging;
using ProcessState;
using Results2;
using Shared.Helpers;
using ShellCore;
using TransferHost;
using Transfers.Copying;
using Transfers.Deferred;
using Transfers.Links;
using Conflicts;
using Events;
using ExplorerEvents;
using Hashing;
using StatusEvents;
using Transfers;
using TaskEvents;
using CloudClipboard;

namespace CloudDrive.Sync {
	/// <summary>
	/// Static helpers reach other instances through TransferManager lookups
	/// (GetManagerForReference, GetManagerByName), so cloud items are always handled by the service
	/// that owns their account.
	/// </summary>
	internal class CloudFileService {
		#region Properties

		private CloudDrive2 provider;
		public CloudDrive2 Provider {
			get { return provider; }
			private set { provider = value; }
		}

	    /// <summary>
	    /// Requires Provider to be an AccountProvider; otherwise the as-cast yields null and the
	    /// GetSession call throws.
	    /// </summary>
	    public AccountInfo Account
	    {
	        get
	        {
	            return (Provider as AccountProvider).GetSession();
	        }
	    }

	    /// <summary>
	    /// True only while Connect is inside its ConnectAllProviders call.
	    /// </summary>
	    private bool connecting = false;
		public bool Connecting {
			get { return connecting; }
			private set { connecting = value; }
		}

		private bool connected = false;
		public bool Connected {
			get { return connected; }
			private set { connected = value; }
		}
		#endregion

		#region Events

		/// <summary>
		/// Raised with a folder, caller data and a success flag by background reloads, folder-task
		/// state changes and successful CreateFolder calls.
		/// </summary>
		public event ChildStatusHandler Completed;
		/// <summary>
		/// Item events carry (item, done, extra), where done is true only when the task state is
		/// Completed; addTaskChangedStatus decides the extra data for each.
		/// </summary>
		public event IconLoadedHandler ItemChanged;
		public event IconLoadedHandler ItemRenamed;
		public event IconLoadedHandler ItemDeleted;
		public event IconLoadedHandler ItemMoved;
		public event IconLoadedHandler ItemCopied;
		public event ProgressEventHandler ProgressChanged;
		/// <summary>
		/// Raised from a thread-pool thread after a provider refresh, so handlers run off the UI
		/// thread.
		/// </summary>
		public event ExplorerRefreshHandler SyncFinished;
		#endregion

		/// <summary>
		/// Only stores the provider; nothing connects until Connect, getEntity or GetFolder runs.
		/// </summary>
		public CloudFileService (CloudDrive2 StorageProvider) {
			Provider = StorageProvider;
			Connecting = false;
		}

	    /// <summary>
	    /// Locking on this instance keeps concurrent callers from running ConnectAllProviders
	    /// together; a waiting caller then sees connected already true and returns success without
	    /// reconnecting. A failed attempt leaves connected false, so the next call tries again.
	    /// </summary>
	    public Result Connect() {
			lock (this) {
				if (!connected) {
					Connecting = true;
					connected = (bool)(Provider as AccountProvider).ConnectAllProviders();
					Connecting = false;
					return (Result)connected;
				} else
					return (Result)true;
			}
		}

		/// <summary>
		/// Reloads the folder on a BackgroundWorker thread and reports through Completed with the
		/// folder, the caller's Data and the Reload outcome; folder and Data travel as a
		/// two-element array that runInBackground_doWork unpacks by position.
		/// </summary>
		public void RunInBackground(Folder folder, object Data)
		{
			var bw = new BackgroundWorker();
			bw.DoWork += runInBackground_doWork;
			bw.RunWorkerCompleted += runInBackground_completed;
			object[] args = new object[] { folder, Data };
			bw.RunWorkerAsync(args);
		}

		private void runInBackground_doWork (object sender, DoWorkEventArgs e)
		{
			object[] Data = e.Argument as object[];

			Folder folder = (Folder)Data[0];
			bool result = folder.Reload();
			// Packs folder, caller data and reload result in that order, the order
			// runInBackground_completed reads them in.
			e.Result = new object[] { folder, Data[1], result };
		}

		/// <summary>
		/// Runs after DoWork finishes; the worker is disposed first, and with no Completed
		/// subscriber the result is dropped.
		/// </summary>
		private void runInBackground_completed (object sender, RunWorkerCompletedEventArgs e)
		{
			(sender as BackgroundWorker).Dispose();
			if (Completed != null) {
				object[] Data = e.Result as object[];
				Completed((Data[0] as Folder), Data[1], (bool)Data[2]);
			}
		}

		/// <summary>
		/// Passing null makes refreshProvider check this service's own Provider instead of a given
		/// one.
		/// </summary>
		public void QueueProviderRefresh(CloudDrive2 provider)
		{
			ThreadPool.QueueUserWorkItem(refreshProvider, provider);
		}

		/// <summary>
		/// Any exception is swallowed, and because SyncFinished comes last, a failed check or space
		/// update means SyncFinished is not raised.
		/// </summary>
		private void refreshProvider(object a)
		{
			try
			{
				// A given provider gets an online check followed by an available-space update of
				// this service's Provider when it is an AccountProvider; null only checks this
				// service's Provider.
				if (a != null)
				{
					((CloudDrive2)a).IsOnline();
					(Provider as AccountProvider)?.UpdateAvailableSpace();
				}
				else
					Provider.IsOnline();
				SyncFinished?.Invoke();
			}
			catch
			{
			}
		}

		/// <summary>
		/// All sources go into one BatchDownloadTask; an empty array returns without creating a
		/// task, and callAll false registers the task without opening a task window.
		/// </summary>
		public void EnqueueItems(StorageNode[] sources, bool callAll = true) {
			if (sources.Length == 0)
				return;
			BatchDownloadTask task = new BatchDownloadTask(sources, this);
			// Subscribing before InsertTask means status changes from the moment the task is
			// registered reach addTaskChangedStatus.
			task.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
            TransferManager.GetInstance().GetSettings().InsertTask(task, null);
			if (callAll) {
				List<TransferTask> addedTasks = new List<TransferTask> {
					task
				};
				createArrayTask(addedTasks);
			}
		}

		/// <summary>
		/// Queued without a task window; its Rename status later makes addTaskChangedStatus raise
		/// ItemRenamed with the source item.
		/// </summary>
		public void RenameItem(StorageNode source, string newName) {
			DeferredTransferTask task = new DeferredTransferTask(source, newName, this);
			task.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
            TransferManager.GetInstance().GetSettings().InsertTask(task, null);
		}

		/// <summary>
		/// Same-account copy: addTaskChangedStatus treats Save operations as this task type and
		/// raises ItemCopied for them.
		/// </summary>
		private TransferTask createCopyFileTask(StorageNode source, Folder destination) {
			BasicTaskVariantB task = new BasicTaskVariantB(source, destination, this);
			task.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
            TransferManager.GetInstance().GetSettings().InsertTask(task, null);
			return task;
		}

		/// <summary>
		/// Same-account move: addTaskChangedStatus treats Move operations as this task type and
		/// raises ItemMoved for them.
		/// </summary>
		private TransferTask createMoveFileTask (StorageNode source, Folder destination)
		{
			LinkDownloadTask task = new LinkDownloadTask (source, destination, this);
			task.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
            TransferManager.GetInstance().GetSettings().InsertTask(task, null);
			return task;
		}

		/// <summary>
		/// Builds one upload task per existing local path, UploadTask for files and
		/// FolderUploadTask for directories, all sharing one CopyBatch built from the full path
		/// list and transactionControl. A FileNotFoundException stops the loop but returns the
		/// tasks already created and inserted.
		/// </summary>
		private List<TransferTask> internalCopy (string[] localpath, Folder destination, bool isMoving, bool overwrite, bool keepboth, ConflictAction transactionControl = 0)
		{
			List<TransferTask> localTasks = new List<TransferTask> ();
			CopyBatch transaction;
			try {
				transaction = new CopyBatch(destination, new List<string>(localpath), transactionControl);
				foreach (string path in localpath) {
					// Paths that no longer exist get no task and are skipped silently.
					if (System.IO.File.Exists(path) || System.IO.Directory.Exists(path)) {
						if (!CommonHelpers.IsDirectory(path)) {
                            var subTask = new UploadTask(destination, path, transaction, this, null, isMoving, overwrite, keepboth, null);
                            subTask.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
                            TransferManager.GetInstance().GetSettings().InsertTask(subTask, null);
                            localTasks.Add(subTask);
						} else {
                            var subTask = new FolderUploadTask(destination, path, transaction, this, isMoving, overwrite, keepboth);
                            subTask.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
                            // Folder uploads also forward their TaskStateChanged to Completed
                            // through task_completed.
                            subTask.TaskStateChanged += new ChildStatusHandler(task_completed);
                            TransferManager.GetInstance().GetSettings().InsertTask(subTask, null);
							localTasks.Add(subTask);
						}
					}
				}
			} catch (FileNotFoundException fnfEx) {
				AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, fnfEx.Message + " " + fnfEx.FileName);
				return localTasks;
			}
			return localTasks;
		}

		/// <summary>
		/// Creates download tasks to a local destination path, sharing one FileCopyResolver;
		/// sources that are neither FileEntry nor Folder are skipped. These tasks get no status
		/// subscription, matching SubscribeTask, and the task window is shown here before the list
		/// is returned.
		/// </summary>
		public static List<TransferTask> BuildTasks(List<StorageNode> sources, string destination, bool keepboth, ConflictAction transactionControl = 0)
        {
            var addedTasks = new List<TransferTask>();
            var transaction = new FileCopyResolver(destination, sources, transactionControl);
			foreach (var source in sources) {
                if (source is FileEntry) {
                    var task = new SingleFileDownloadTask(source as FileEntry, destination, transaction, null, keepboth);
                    TransferManager.GetInstance().GetSettings().InsertTask(task, null);
					addedTasks.Add(task);
				}
				else if (source is Folder) {
					var task = new FolderDownloadTask(source as Folder, destination, transaction, keepboth);
					TransferManager.GetInstance().GetSettings().InsertTask(task, null);
					addedTasks.Add(task);
				}
			}
			createArrayTask(addedTasks);
			return addedTasks;
		}

		/// <summary>
		/// Used for items from another manager: FileTransferTask for files and FolderTransferTask
		/// for folders, sharing one FolderCopyResolver; addTaskChangedStatus later handles them
		/// under the Copy operation.
		/// </summary>
		private List<TransferTask> createMoveTasks(List<StorageNode> sources,  Folder destination, bool keepboth, ConflictAction transactionControl = 0)
		{
			var addedTasks = new List<TransferTask>();

            var transaction = new FolderCopyResolver(destination, sources, transactionControl);
			foreach (var source in sources) {
				if (source is FileEntry) {
					var task = new FileTransferTask(source as FileEntry, destination, transaction, this, null, keepboth, null);
					task.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
					TransferManager.GetInstance().GetSettings().InsertTask(task, null);
					addedTasks.Add(task);
				}
				else if (source is Folder) {
					var task = new FolderTransferTask(source as Folder, destination, transaction, this, keepboth);
                    task.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
                    task.ChildStatusChanged += new ChildStatusHandler(task_completed);
                    TransferManager.GetInstance().GetSettings().InsertTask(task, null);
					addedTasks.Add(task);
				}
			}
			return addedTasks;
		}

        /// <summary>
        /// Relays folder-level completion from folder tasks and CreateFolder to Completed
        /// unchanged.
        /// </summary>
        void task_completed(Folder folder, object Data, bool state)
        {
            if (Completed != null)
                Completed(folder, Data, state);
        }

        /// <summary>
        /// Dispatches on status.Operation and casts the task to the type expected for that
        /// operation, so a task of another type with the same Operation throws
        /// InvalidCastException. Each branch does nothing when its event has no subscribers.
        /// </summary>
        public void addTaskChangedStatus(TransferTask status)
		{
			if (status.Operation == TransferOperation.Remove) {
				if (ItemDeleted != null) {
					// Every completed file is reported as deleted with true, whatever the overall
					// task state.
					foreach (var item in ((BatchDownloadTask)status).GetCompletedFiles())
						ItemDeleted(item, true, null);
				}
			}
			else if (status.Operation == TransferOperation.Rename) {
				if (ItemRenamed != null) {
					var item = ((DeferredTransferTask) status).GetSourceItem();
					var done = status.State == TaskState.Completed;
					ItemRenamed(item, done, null);
					return;
				}
			}
			else if (status.Operation == TransferOperation.Save) {
				if (ItemCopied != null) {
					var file = ((BasicTaskVariantB) status).GetSourceItem();
					var parent = ((BasicTaskVariantB) status).GetDestinationFolder();
					// Extra data is a two-element array: the destination folder first, then the
					// value of GetParentFolder.
					var remotefile = ((BasicTaskVariantB) status).GetParentFolder();
					var done = status.State == TaskState.Completed;
					ItemCopied(file, done, new object[] { parent, remotefile });

					return;
				}
			}
			else if (status.Operation == TransferOperation.Move) {
				if (ItemMoved != null) {
					var file = ((LinkDownloadTask) status).GetSourceItem();
					var parent = ((LinkDownloadTask) status).GetDestinationFolder();
					var remotefile = ((LinkDownloadTask) status).GetParentFolder();
					var done = status.State == TaskState.Completed;
					ItemMoved(file, done, new object[] { parent, remotefile });

					return;
				}
			}
			else if (status.Operation == TransferOperation.Upload) {
				if (ItemChanged != null) {
					// Single-file uploads report their parent folder and folder uploads their root
					// folder; any other type with Upload fails the FolderUploadTask cast.
					var data = status is UploadTask ?
						((UploadTask)status).GetParentFolder() :
						((FolderUploadTask)status).GetRootFolder();
					var done = status.State == TaskState.Completed;
					// Extra data carries the task's Source and current State so subscribers can
					// tell which item changed and at what stage.
					ItemChanged(data, done, new object[] { status.Source, status.State });

					return;
				}
			}
			else if (status.Operation == TransferOperation.Copy) {
				if (ItemChanged != null) {
					// File transfers report their destination folder and folder transfers their
					// DestinationItem.
					var data = status is FileTransferTask ?
						((FileTransferTask)status).GetDestinationFolder() :
						((FolderTransferTask)status).DestinationItem;
					var done = status.State == TaskState.Completed;
					ItemChanged(data, done, new object[] { status.Source, status.State });
				}
			}
		}

		/// <summary>
		/// Two ShellItems short-circuit to HashAlgorithm.Storage; otherwise a StorageNode
		/// contributes GetPermissions, a ShellItem contributes ScopedKey.GetAllScopes, and anything
		/// else an empty list. The result is the first shared value in input1's order, since
		/// Intersect keeps first-sequence order: [A,B] against [B,A] gives A, and no overlap gives
		/// null.
		/// </summary>
		internal static HashAlgorithm? FindCommonParentId(StorageEntry input1, StorageEntry input2)
		{
			if (input1 is ShellItem && input2 is ShellItem)
			{
				return HashAlgorithm.Storage;
			}

			List<HashAlgorithm> input2ListPath;
			if (input2 is StorageNode)
			{
				input2ListPath = (input2 as StorageNode).GetPermissions();
			}
			else
				if (input2 is ShellItem)
			{
				input2ListPath = ScopedKey.GetAllScopes();
			}
			else
				input2ListPath = new List<HashAlgorithm>();

			List<HashAlgorithm> input1ListPath;
			if (input1 is StorageNode)
			{
				input1ListPath = (input1 as StorageNode).GetPermissions();
			}
			else
				if (input1 is ShellItem)
			{
				input1ListPath = ScopedKey.GetAllScopes();
			}
			else
				input1ListPath = new List<HashAlgorithm>();

			var common = input1ListPath.Intersect(input2ListPath).ToList();
			if (common.Count > 0)
				return common[0];
			return null;
		}

		/// <summary>
		/// Depth-first search of destination's tree: true if source is a direct file or subfolder
		/// of destination or of any folder below it. A null file or subfolder list counts as empty,
		/// so the answer covers only what is loaded.
		/// </summary>
		public static bool IsDescendantOf(StorageNode source, Folder destination)
		{
			if (source is FileEntry)
			{
				if (destination.GetFiles() != null && destination.GetFiles().Contains(source as FileEntry))
					return true;
			}	
			else if (source is Folder)
			{
				if (destination.GetSubFolders() != null && destination.GetSubFolders().Contains(source as Folder))
					return true;
			}

			if (destination.GetSubFolders() == null)
				return false;

			foreach (var item in destination.GetSubFolders()) {
				if (IsDescendantOf(source, item))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Rejects non-folder destinations and moving an item onto itself; files may go into any
		/// other folder. Example: moving folder A into A/B calls IsDescendantOf(B, A), which finds
		/// B under A and returns true, so the move is refused.
		/// </summary>
		public static bool CanMoveInto(StorageNode source, StorageNode destination)
		{
			if ((destination is Folder) == false)
				return false;

			if (source == destination)
				return false;

			// Folder child can't be moved into itself.
			if (source is FileEntry)
				return true;
			else if (source is Folder && ((IsDescendantOf(destination, source as Folder)==false)))
				return true;
			
			return false;
		}

		/// <summary>
		/// An empty list counts as not movable; otherwise every item must pass CanMoveInto.
		/// </summary>
		public static bool AllCanMove(List<StorageNode> sources, StorageNode destination)
		{
			if (sources.Count == 0)
				return false;
			foreach (var item in sources) {
				if (CanMoveInto(item, destination) == false)
					return false;
			}
			return true;

		}

		/// <summary>
		/// False if this folder or any descendant is unloaded while flagged NeedsRefresh or while
		/// ignoredStatus is set, so ignoredStatus true makes any unloaded folder block. Once temp
		/// is false, &amp;&amp; skips the remaining recursive calls.
		/// </summary>
		public static bool AllowsRecursiveAction(Folder input, bool ignoredStatus)
		{
			if ((input.NeedsRefresh() || ignoredStatus) && !input.IsLoaded())
				return false;
			bool temp = true;
			// Iterates a copy of the subfolder list so changes to the original during recursion
			// don't break the enumeration.
			foreach (Folder item in new List<Folder>(input.GetSubFolders()))
				temp = temp && AllowsRecursiveAction(item, ignoredStatus);
			return temp;
		}

		/// <summary>
		/// Resolves a slash-separated path relative to folder by exact Name: each segment before a
		/// slash must be a subfolder, and the last segment may be a file or a folder. Example:
		/// "a/b/c.txt" descends into a, then b, then looks for c.txt. Returns null for an unloaded
		/// folder with no file list or for any missing segment.
		/// </summary>
		private StorageNode findEntity(Folder folder, string path)
		{
			if (folder.GetFiles() == null && !folder.IsLoaded())
				return null;
            // Splits at the first slash: "a/b/c" gives leftPart "a" and rightPart "b/c"; with no
            // slash rightPart is empty, marking the last segment.
            string leftPart = path.Contains('/') ? path.Substring(0, path.IndexOf('/')) : path;
			string rightPart = path.Contains('/') ? path.Substring(path.IndexOf('/') + 1) : "";

			if (rightPart.Length == 0) {
				// Files are searched before subfolders, so when a file and a folder share a name
				// the file wins.
				lock(folder.GetFiles()) {
					var file = folder.GetFiles().FirstOrDefault(f => (f.Name == leftPart));

					if (file != null)
						return file;
				}
				lock (folder.GetSubFolders())
				{ 
				    var subfolder = folder.GetSubFolders().FirstOrDefault(f => (f.Name == leftPart));

				    return subfolder;
				}
			}
			else {
                // Intermediate segments match only subfolders.
                foreach (var subfolder in folder.GetSubFolders()) {
					if (subfolder.Name == leftPart) 
						return findEntity(subfolder, rightPart);
				}
				
				return null;
			}
		}

		/// <summary>
		/// Returns the resolved node only when it is a Folder; a file or an unresolved path yields
		/// null.
		/// </summary>
		public Folder GetFile(string path) {
			var output = getEntity(path);
			if (output is Folder)
				return output as Folder;

			return null;
		}

		/// <summary>
		/// Connects first if needed and returns null if that fails. The first segment picks a
		/// top-level child of the provider and findEntity resolves the rest: "Docs/x.txt" picks
		/// Docs, then looks for x.txt inside it.
		/// </summary>
		public StorageNode getEntity(string path)
		{
			bool isConnected = true;
			if (!Connected)
				isConnected = (bool)Connect();
			if (!isConnected)
				return null;
		    string leftPart = path.Contains('/') ? path.Substring(0, path.IndexOf('/')) : path;   
			string rightPart = path.Contains('/') ? path.Substring(path.IndexOf('/') + 1) : "";

            foreach (var folder in Provider.GetChildren())
            {
                if (folder.Name == leftPart)
                {
                    if (rightPart.Length == 0)
                    {
                        return folder;
                    }
                    else
                    {
                        return findEntity(folder, rightPart);
                    }
                }
            }

            return null;
		}

		/// <summary>
		/// Like findEntity but for folders only, creating each missing segment through CreateFolder
		/// and re-reading it with FindSubFolder. A failed create ends the walk with null, and an
		/// unloaded folder with no file list returns null at once.
		/// </summary>
		private Folder ensureFolder(Folder folder, string path) {
            if(folder.GetFiles() == null && !folder.IsLoaded())
                 return null;
            string leftPart = path.Contains('/') ? path.Substring(0, path.IndexOf('/')) : path;
            string rightPart = path.Contains('/') ? path.Substring(path.IndexOf('/') + 1) : "";

            if (rightPart.Length == 0) {
                var subfolder = folder.FindSubFolder(leftPart);
                if (subfolder != null)
                    return subfolder;

                // The new folder is taken from FindSubFolder, so a successful create whose folder
                // doesn't appear there still yields null.
                if ((bool)CreateFolder(folder, leftPart))
                    return folder.FindSubFolder(leftPart);
                else {
                    folder.IsLoaded();
                }
                return null;

            }
            else {
                var subfolder = folder.FindSubFolder(leftPart);
                if (subfolder == null)
                {
                    if ((bool)CreateFolder(folder, leftPart))
                        subfolder = folder.FindSubFolder(leftPart);
                    else
                    {
                        folder.IsLoaded();
                    }
                }

                if (subfolder != null)
                    return ensureFolder(subfolder, rightPart);
                return null;
			}
		}

		/// <summary>
		/// Like getEntity, but the remainder goes through ensureFolder, so missing folders under an
		/// existing top-level child are created; an unknown top-level name still returns null.
		/// </summary>
		public Folder GetFolder(string path) {
			bool isConnected = true;
			if (!Connected)
				isConnected = (bool)Connect();
			if (!isConnected)
				return null;
			
			string leftPart = path.Contains('/') ? path.Substring(0, path.IndexOf('/')) : path;
			string rightPart = path.Contains('/') ? path.Substring(path.IndexOf('/') + 1) : "";
			foreach (var folder in Provider.GetChildren()) {
				if (folder.Name == leftPart) {

					if (rightPart.Length == 0) {
						return folder;
					}
					else {
						return ensureFolder(folder, rightPart);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Logs a trace entry, asks the parent to create the folder, raises Completed for the
		/// parent on success, then logs the outcome. Any exception, including one from logging,
		/// becomes a FailureResult built with null.
		/// </summary>
		public Result CreateFolder(Folder parent, string path)
		{
		    try
		    {
                AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Trace, "CreateFolder", CommonHelpers.GetStatusText(TaskState.GettingLink), null, parent.GetDisplayPath(), path);

		        Result result = parent.CreateFolder(path);
			    if ((bool)result)
				    task_completed(parent, null, (bool)result);
                
                AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Normal, "CreateFolder", CommonHelpers.GetStatusText(((bool)result ? TaskState.Completed : TaskState.Failed)), result.GetMessage(), parent.GetDisplayPath(), path);

                return result;
			}
			catch
			{
                return new FailureResult(null);
		    }
		}

		/// <summary>
		/// Cloud items in the "cloudfiles" format become copy, move or transfer tasks; shell file
		/// drops become uploads through the manager that owns destination. isMoving is read before
		/// e.Effect is reset to Copy, so uploads still follow the effect in place at drop time.
		/// </summary>
		public static void HandleDrop(Folder destination, DragEventArgs e, bool overwrite, bool keepboth)
		{
            bool isMoving = (e.Effect == DragDropEffects.Move);
			List<TransferTask> addedTasks = new List<TransferTask>();

			if (e.Data.GetDataPresent("cloudfiles")) {
				CloudFileBundle _data = (CloudFileBundle)e.Data.GetData("cloudfiles");
				addedTasks.AddRange(handleCutFilesFromCloudDevice(_data, destination, isMoving));
			}
			else if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				e.Effect = DragDropEffects.Copy;
				string[] temp = (string[])e.Data.GetData(DataFormats.FileDrop);
				// If no manager covers the destination, the dropped files are ignored.
				var vault = TransferManager.GetInstance().GetManagerForReference(destination);
				if (vault != null)
					addedTasks.AddRange(vault.internalCopy(temp, destination, isMoving, overwrite, keepboth, 0));
			}

			if (addedTasks.Count > 0)
				createArrayTask(addedTasks);
		}

		/// <summary>
		/// Returns false only when a clipboard item from destination's own manager cannot be
		/// resolved, is already directly in destination, or fails CanMoveInto. Items from other
		/// managers, non-cloud contents and clipboard data that throws while being read all allow
		/// pasting.
		/// </summary>
		public static bool CanPasteFromClipboard(Folder destination)
		{
			try {
				if (Clipboard.ContainsData("cloudfiles")) {
					CloudFileBundle _data = (CloudFileBundle)Clipboard.GetData("cloudfiles");
					if (_data != null) {
						var s2 = TransferManager.GetInstance().GetManagerForReference(destination);
                        foreach (CloudFileEntry ssfile in _data.Files) {
							var s1 = TransferManager.GetInstance().GetManagerByName(ssfile.AccountDisplayName);

							if (s1 == s2) {
								var node = s2.getEntity(ssfile.Path);
								if (node != null) {
                                    if (node.GetParentFolder() != destination && CanMoveInto(node, destination))
                                        continue;
								}
								return false;
							}
						}
					}
				}
			}
			catch {
				// is invalid clipboard data. Just ignore this data. 
			}
			
			return true;
		}

		/// <summary>
		/// A cut in the shell sets "Preferred DropEffect" to DragDropEffects.Move (value 2, read
		/// here as four little-endian bytes). A cut moves items and clears the clipboard once cloud
		/// items are consumed; anything else copies.
		/// </summary>
		public static void PasteFromClipboard(Folder dest, bool overwrite, bool keepboth)
		{
			DataObject iData = Clipboard.GetDataObject() as DataObject;
			var stream = iData.GetData("Preferred DropEffect") as System.IO.MemoryStream;
			var isAColud = false;
			if (stream != null) {
				var data = new byte[4];
				stream.Read(data, 0, 4);
				isAColud = (data[0] == 2 && data[1] == 0 && data[2] == 0 && data[3] == 0);
			}

			List<TransferTask> addedTasks = new List<TransferTask>();
           
            if (Clipboard.ContainsData("cloudfiles"))
            {
				CloudFileBundle _data = (CloudFileBundle)Clipboard.GetData("cloudfiles");
				if (_data != null) {
					addedTasks.AddRange(handleCutFilesFromCloudDevice(_data, dest, isAColud));
				}
				if (isAColud)
					Clipboard.Clear();
			}
			else if (Clipboard.ContainsFileDropList()) {
                // Copies the file drop StringCollection into a string array for internalCopy.
                string[] fileDropList = new List<string>(iData.GetFileDropList().Cast<string>()).ToArray();
				var vault = TransferManager.GetInstance().GetManagerForReference(dest);
				addedTasks.AddRange(vault.internalCopy(fileDropList, dest, isAColud, overwrite, keepboth, 0));
			}

			createArrayTask(addedTasks);
		}

		/// <summary>
		/// Items from destination's own manager that resolve, aren't already in dest and pass
		/// CanMoveInto become copy or move tasks on that manager. Resolvable items from other known
		/// managers are gathered into one createMoveTasks batch. Items whose account has no
		/// manager, or whose path no longer resolves, are dropped.
		/// </summary>
		private static List<TransferTask> handleCutFilesFromCloudDevice(CloudFileBundle _data, Folder dest, bool isMoving)
		{
			List<StorageNode> validFiles = new List<StorageNode>();
			List<TransferTask> listTasks = new List<TransferTask> ();
			var currentStorage = TransferManager.GetInstance().GetManagerForReference(dest);

            foreach (var item in _data.Files)
            {
                var itemStorage = TransferManager.GetInstance().GetManagerByName(item.AccountDisplayName);
                if (itemStorage == currentStorage)
                {
                    var file = currentStorage.getEntity(item.Path);
                    if (file != null )
                    {
                        if (file.GetParentFolder() != dest && CanMoveInto(file, dest))
                        {
                            if (!isMoving)
                                listTasks.Add(currentStorage.createCopyFileTask(file, dest));
                            else
                                listTasks.Add(currentStorage.createMoveFileTask(file, dest));
                        }
                    }
                }
                else
                {
                    if (itemStorage != null)
                    {
                        var file = itemStorage.getEntity(item.Path);
                        if (file != null )
                            validFiles.Add(file);
                    }                    
                }
            }
            if (validFiles.Count > 0)
            {
                listTasks.AddRange(currentStorage.createMoveTasks(validFiles, dest, isMoving, 0));
            }
            
            return listTasks;
		}

		/// <summary>
		/// For a dragged List&lt;StorageNode&gt;, the default is Move when the first item shares
		/// the destination's host and Copy otherwise. If all items can move, the Ctrl key (KeyState
		/// bit 8) flips the default when the other effect is allowed; if any cannot, None. Example:
		/// same host with Ctrl held and Copy allowed gives Copy.
		/// </summary>
		public static DragDropEffects GetDragEffect(DragEventArgs e, Folder dest) {
			
			DragDropEffects res = DragDropEffects.Copy; // Default value
			if (e.Data.GetDataPresent(typeof(List<StorageNode>))) {
				var data = e.Data.GetData(typeof(List<StorageNode>)) as List<StorageNode>;
				
				if (data[0].GetHost() == dest.GetHost())
					res = DragDropEffects.Move;

				if (AllCanMove(data, dest)) {
					if ((e.KeyState & 8) == 8) {
						if (res == DragDropEffects.Copy && (e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
							res = DragDropEffects.Move;
						else if (res == DragDropEffects.Move && (e.AllowedEffect & DragDropEffects.Copy) == DragDropEffects.Copy)
							res = DragDropEffects.Copy;
					}
				}
				else {
					res = DragDropEffects.None;
				}
				
			}
			else if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				// Shell file drops default to Copy and switch to Move only with Ctrl held and Move
				// allowed.
				if ((e.KeyState & 8) == 8  && (e.AllowedEffect & DragDropEffects.Move) == DragDropEffects.Move)
					res = DragDropEffects.Move;
			}
			else {
				res = DragDropEffects.None;
			}
			return res;
		}

		/// <summary>
		/// Registers a task built elsewhere: upload and transfer types get the same subscriptions
		/// their creators here attach, download types get none, and every task is passed to
		/// InsertTask.
		/// </summary>
		internal void SubscribeTask(TransferTask subTask)
		{
		    if (!(subTask is SingleFileDownloadTask) && !(subTask is FolderDownloadTask))
		    {
		        if (subTask is UploadTask)
		        {
                    subTask.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
                }
                else if (subTask is FolderUploadTask)
		        {
                    subTask.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
                    (subTask as FolderUploadTask).TaskStateChanged += new ChildStatusHandler(task_completed);
		        }
		        else if (subTask is FileTransferTask)
		        {
                    subTask.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
                }
                else if (subTask is FolderTransferTask)
		        {
                    subTask.StatusChanged += new TaskEventHandler(addTaskChangedStatus);
		            (subTask as FolderTransferTask).ChildStatusChanged += new ChildStatusHandler(task_completed);
                }
		    }

            TransferManager.GetInstance().GetSettings().InsertTask(subTask, null);
		}
		
		/// <summary>
		/// Bytes reported with a null provider since the last queued refresh of this service's
		/// Provider.
		/// </summary>
		private long notifyBytes = 0;
		/// <summary>
		/// Does nothing while the settings store is paused, and swallows any exception. With a
		/// provider, AccumulateBytes decides whether a refresh is due; otherwise bytes build up
		/// here. Example: with Available 12,000,000 a third is 4,000,000, so a refresh is queued
		/// once more than 8,000,000 bytes accumulate, before the 10 MiB limit. When Available is
		/// not positive, nothing is queued and the count keeps growing.
		/// </summary>
		public void ReportBytesTransferred(long bytes, CloudDrive2 provider) {
			try {
				if (SettingsStore.GetInstance().IsPaused)
					return;

				lock (this) {
					if (provider != null) {
						if (provider.AccumulateBytes(bytes))
							QueueProviderRefresh(provider);
					}
					else {
						notifyBytes += bytes;
						long space = Provider.Available;
						long minimum = 10485760L; // 10mb
						if (space > 0) {
							if ((space - notifyBytes) < (space / 3)
								|| notifyBytes > minimum) {
								notifyBytes = 0;
								QueueProviderRefresh(null);
							}

						}
					}
				}
			}
			catch {
			}
		}

		/// <summary>
		/// Shows nothing for an empty list, the single task's own window for one task, and one
		/// GroupTask window for several.
		/// </summary>
		private static void createArrayTask(List<TransferTask> addedTasks)
		{
			if (addedTasks.Count == 0)
				return;
			if (addedTasks.Count == 1) {
				DialogService.Instance.ShowTaskWindow(addedTasks[0]);
				return;
			}
			GroupTask grouptask = new GroupTask(addedTasks);
			DialogService.Instance.ShowTaskWindow(grouptask);
		}
	}
}
