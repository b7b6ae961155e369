/*
 * Compares two storage trees (cloud folders or local folders), turns the differences into a map of
 * per-path sync items, then runs the resulting transfers and reports on them. RunComparison fills
 * the shared map by walking the left tree and then the right tree, and recomputes each item's
 * action against the current SyncConfig. Start launches RunSyncLoop on its own thread, which feeds
 * items into transfer operations under a concurrency limit and retries failed ones.
 * OnItemStateChanged counts completions as operations report back. GenerateReport fills an HTML
 * template from the timings, the statistics and the items left in error state. The map and the
 * active list are shared across threads and guarded by locking on the collections themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using AppSettings;
using CloudClient.Properties;
using CloudDrive.Sync;
using CloudTransfer2;
using Configuration2;
using Core;
using FileEntries;
using FileModel;
using FileSync.Comparison;
using FileSystem;
using FolderModel;
using Folders;
using LicenseHost;
using Logging;
using ProcessState;
using SessionEvents;
using Shared.Helpers;
using SyncEngine.Changes;
using SyncEngine.Models;
using SyncEngine.Statistics;
using MirrorProfiles;
using Transfers;
using SyncProfiles;

namespace SyncEngine {
	class SyncSession {
		private StorageEntry leftItem;
		private StorageEntry rightItem;
		private string leftPath;
		private string rightPath;
		private SyncConfig syncConfig;

#region CancelPublic
		private bool cancelled;
		/// <summary>
		/// Items whose transfer operation has been created and started; guarded by
		/// lock(activeItems) and replaced with a new list on each Start.
		/// </summary>
		List<ComparisonItem> activeItems = null;
		/// <summary>
		/// Number of queued folder refresh work items, changed with Interlocked; ProcessPending
		/// stops queuing more while it is 8 or above.
		/// </summary>
		int runningRefreshes;
		string syncName;

		/// <summary>
		/// All comparison items keyed by relative path; the prefix matching in MarkChildrenDone and
		/// SetChildrenAction relies on '/' separating path segments in these keys.
		/// </summary>
		public SyncChangeMap items;

		public bool IsRunning
		{
			get { return isRunning; }
			private set { isRunning = value; }
		}

		public bool IsComparing
		{
			get { return isComparing; }
			private set { isComparing = value; }
		}

		public bool IsPaused
		{
			get { return isPaused; }
			set { isPaused = value; }
		}

		/// <summary>
		/// Sum of GetSize over items whose action is DownloadFile or UploadFile, as computed by
		/// CalculateTotals.
		/// </summary>
		public long TotalSize { get;private set; }

		public int ChangedCount
		{
			get { return changedCount; }
			private set { changedCount = value; }
		}

		public int CompletedCount
		{
			get { return completedCount; }
			private set { completedCount = value; }
		}

		public long CompletedBytes
		{
			get { return completedBytes; }
			private set { completedBytes = value; }
		}

		public DateTime StartTime
		{
			get { return startTime; }
			private set { startTime = value; }
		}

		public DateTime TransferStartTime
		{
			get { return transferStartTime; }
			private set { transferStartTime = value; }
		}

		public DateTime FinishTime
		{
			get { return finishTime; }
			private set { finishTime = value; }
		}

		public TimeSpan ComparisonDuration
		{
			get { return comparisonDuration; }
			private set { comparisonDuration = value; }
		}

		public TimeSpan TransferDuration
		{
			// Derived from the two timestamps, so it reflects the current run only after
			// RunSyncLoop has set FinishTime.
			get { return FinishTime - TransferStartTime; }
		}
		/// <summary>
		/// Falls back to a name built from StartTime when no name was given to the constructor or
		/// CreateSyncReport.
		/// </summary>
		public string GetSyncName() { return syncName != null ? syncName : "Sync_" + StartTime.ToString(); }

		public event FinishedHandler Finished;
		public event ItemChangedHandler ItemChanged;

		bool isRunning;

		bool isComparing;
		bool isPaused;

		private int changedCount;
		private int completedCount;
		private long completedBytes;
		private DateTime startTime;
		private DateTime transferStartTime;
		private DateTime finishTime;
		private TimeSpan comparisonDuration;
#endregion

		public SyncSession(StorageEntry left, StorageEntry right, string name = null) {
			syncName = name;
			leftPath = ComparisonItem.NormalizePath(left);
			rightPath = ComparisonItem.NormalizePath(right);
			leftItem = left;
			rightItem = right;
			items = new SyncChangeMap();
			syncConfig = new DefaultSyncConfig();
			cancelled = false;
			IsRunning = false;
			IsPaused = false;
		}

		/// <summary>
		/// Records the name and builds a task description of both sides: a FolderItem side is
		/// reported as local, any other side is looked up through TransferManager to get its cloud
		/// account's provider, name and display name.
		/// </summary>
		public SyncTask CreateSyncReport(string name) {
			syncName = name;
			SyncTask task = new SyncTask(name);
			task.LeftPath = leftItem.GetDisplayPath();
			task.RightPath = rightItem.GetDisplayPath();
			if(leftItem is FolderItem) {
				task.LeftProvider = "Local";
				task.LeftAccount = "Local";
			}
			else {
				CloudFileService leftService = TransferManager.GetInstance().GetManagerForReference(leftItem as StorageNode);
				task.LeftProvider = leftService.Account.Provider;
				task.LeftAccount = leftService.Account.Name;
				task.LeftAlias = leftService.Account.DisplayName;
			}
			if(rightItem is FolderItem) {
				task.RightProvider = "Local";
				task.RightAccount = "Local";
			}
			else {
				CloudFileService rightService = TransferManager.GetInstance().GetManagerForReference(rightItem as StorageNode);
				task.RightProvider = rightService.Account.Provider;
				task.RightAccount = rightService.Account.Name;
				task.RightAlias = rightService.Account.DisplayName;
			}
			task.Properties = syncConfig;
			return task;
		}

        /// <summary>
        /// Returns true when the comparison was cancelled and false when it ran to the end; only a
        /// completed run sets ComparisonDuration.
        /// </summary>
        public bool RunComparison()
        {
			StartTime = DateTime.Now;
			IsComparing = true;

			// A fresh map is created so items from an earlier comparison never mix with this one.
			items = new SyncChangeMap();

			cancelled = false;

			if (CollectItems(true)) {
				IsComparing = false;
				return true;
			}
			if (CollectItems(false)) {
                IsComparing = false;
                return true;
			}

			// Passing the config makes every collected item recompute its action before the counts
			// and sizes are summed.
			CalculateTotals(syncConfig);
			// If cancel is selected, return true
			if (cancelled) {
				IsComparing = false;
				return true;
			}
			IsComparing = false;
			ComparisonDuration = DateTime.Now - StartTime;
			return false;
		}

        /// <summary>
        /// Sets the flag polled by the collection and sync loops, and while a sync is running also
        /// cancels the operations of active items whose CanPause returns true.
        /// </summary>
        public void Cancel()
        {
			cancelled = true;
			if(IsRunning) {
				List<ComparisonItem> snapshot;
				// The list is copied under the lock so that the Cancel calls on the operations run
				// without holding it.
				lock(activeItems) { snapshot = new List<ComparisonItem>(activeItems); }
				foreach(ComparisonItem item in snapshot) {
					if(item.GetOperation() != null && item.GetOperation().CanPause())
						item.GetOperation().Cancel();
				}
			}
		}

		/// <summary>
		/// With recalculate left true, every item is compared again so ChangedCount and TotalSize
		/// match the new options.
		/// </summary>
		public void SetSyncOptions(SyncConfig config, bool recalculate = true) {
			syncConfig = config;
			if(recalculate) CalculateTotals(config);
		}

		/// <summary>
		/// Counts items whose action is not Nothing and sums sizes of file transfers. When a config
		/// is passed, each item is first compared against the stored syncConfig. A cancel stops the
		/// walk early, leaving partial totals.
		/// </summary>
		public void CalculateTotals(SyncConfig config = null) {
			int count = 0;
			long size = 0;
			foreach(KeyValuePair<string, ComparisonItem> pair in items) {
				if (config != null) {
					pair.Value.Compare(syncConfig);
				}
				if (pair.Value.SyncActionValue != SyncAction.Nothing) count++;
				if(pair.Value.SyncActionValue == SyncAction.DownloadFile || pair.Value.SyncActionValue == SyncAction.UploadFile) size += pair.Value.GetSize();
				if (cancelled) break;
			}
			TotalSize = size;
			ChangedCount = count;
		}

        public SyncConfig GetSyncOptions()
        {
			return syncConfig;
		}

		/// <summary>
		/// Counts the refresh as running before it is queued, so the limit check in ProcessPending
		/// sees it at once.
		/// </summary>
		private void QueueFolderRefresh(Folder folder, StorageEntry root, bool isLeft, Stack<Folder> pending) {
			Interlocked.Increment(ref runningRefreshes);
			ThreadPool.QueueUserWorkItem(x => {
				bool success = false;
				int Retries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6);
				int i = 1;
				while (!success && i <= Retries) {
					success = folder.IsLoaded();
					// Exponential backoff
					if (!success) {
						// Waits 3^i * 300 ms between checks: 900 ms after the first failed check,
						// 2700 ms after the second, and with the default of 6 retries up to 218700
						// ms after the last.
						Thread.Sleep((int)Math.Pow(3, i) * 300);
					}
					i++;
				}
				if (success) {
					// A cancelled refresh still decrements the counter but adds nothing and does
					// not continue with the pending stack.
					if (cancelled) {
						Interlocked.Decrement(ref runningRefreshes);
						return;
					}
					lock (items) {
						items.AddChange(folder, root, isLeft);
					}

					foreach (FileEntry file in folder.GetFiles()) {
						lock (items) {
							items.AddChange(file, root, isLeft);
						}
					}

					// Subfolders are pushed before the counter is decremented, so the polling loop
					// in CollectItems never sees both zero pending and zero running while this
					// folder still has children to visit.
					foreach (Folder subFolder in folder.GetSubFolders()) {
						lock (pending) {
							pending.Push(subFolder);
						}
					}
				}
				else {
					AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Error, "Error refreshing folder " + folder.Name);
				}

				Interlocked.Decrement(ref runningRefreshes);
				// Each finished refresh pulls more work off the stack, which keeps the walk going
				// without a dedicated coordinator thread.
				ProcessPending(root, isLeft, pending);
			});
		}
		/// <summary>
		/// Drains the stack until 8 refreshes are running. Folders that need a refresh are handed
		/// to a worker, and loaded ones are added inline along with their files, with their
		/// subfolders pushed back onto the stack. The nested locks on pending are re-entrant, since
		/// the caller already holds that lock.
		/// </summary>
		private void ProcessPending(StorageEntry root, bool isLeft, Stack<Folder> pending) {
			lock(pending) {
				while (runningRefreshes < 8 && pending.Count > 0) {
					Folder item = pending.Pop();
					if (item.NeedsRefresh()) {
						QueueFolderRefresh(item, root, isLeft, pending);
					}
					else {
						lock (items) {
							items.AddChange(item, root, isLeft);
						}
						foreach (FileEntry f in item.GetFiles()) {
							lock (items) {
								items.AddChange(f, root, isLeft);
							}
						}
						foreach (Folder k in item.GetSubFolders()) {
							lock (pending) {
								pending.Push(k);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Walks one side into the map and returns true only when cancelled. Cloud folders are
		/// walked with background refreshes and polled every 300 ms until the stack is empty and no
		/// refresh is running. Local folders are walked synchronously, depth first.
		/// </summary>
		private bool CollectItems(bool isLeft) {
			StorageEntry root = isLeft ? leftItem : rightItem;
			if (root is Folder) {
				Stack<Folder> pendingFolders = new Stack<Folder>();
				Folder rootFolder = root as Folder;
				pendingFolders.Push(rootFolder);
				// Resetting the counter here relies on the previous side's walk having finished,
				// which the polling loop ensures before it returns.
				runningRefreshes = 0;
				ProcessPending(root, isLeft, pendingFolders);
				int pending, running;
				while (true) {
					lock (pendingFolders) {
						pending = pendingFolders.Count;
						running = Volatile.Read(ref runningRefreshes);
					}
					if (running == 0 && pending == 0) break;
					if (cancelled) {
						return true;
					}
					Thread.Sleep(300);
				}
			}
			else if(root is FolderItem) {
				Stack<FolderItem> folderStack = new Stack<FolderItem>();
				FolderItem folder = root as FolderItem;
				folderStack.Push(folder);
				while (folderStack.Count > 0) {
					folder = folderStack.Pop();
					lock (items) {
						items.AddChange(folder, root, isLeft);
					}
					// Cancellation is checked once per local folder, after the folder itself has
					// been added and before its files.
					if (cancelled) {
						return true;
					}
					foreach (FileItem file in folder.Files()) {
						lock (items) {
							items.AddChange(file, root, isLeft);
						}
					}
					foreach (FolderItem subFolder in folder.SubFolders()) {
						folderStack.Push(subFolder);
					}
				}
			}
			return false;
		}

        /// <summary>
        /// Resets the progress counters and runs the sync loop on a new dedicated thread; IsRunning
        /// is set before the thread starts, so Cancel can reach active items immediately.
        /// </summary>
        public void Start()
        {
			TransferStartTime = DateTime.Now;

			cancelled = false;
			CompletedCount = 0;
			CompletedBytes = 0;

			// Queue items
			if(activeItems != null)
				activeItems.Clear();

			IsRunning = true;
			activeItems = new List<ComparisonItem>();
			new Thread(RunSyncLoop).Start();
		}

		/// <summary>
		/// Each pass, unless paused, checks how many items are waiting or getting a link. If fewer
		/// than the ConcurrentUploads setting (default 5), it starts the first item in Active
		/// state. Without one, it retries an item in ActiveError state or drops it, and the loop
		/// ends once the active list is empty.
		/// </summary>
		public void RunSyncLoop() {

			AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Normal, "SyncTask", CommonHelpers.GetStatusText(TaskState.GettingLink), "", leftPath, rightPath);

			while (!cancelled) {
				if (IsPaused) {
					Thread.Sleep(333);
					continue;
				}
				bool shouldSleep = true;
				int count = 0;
				lock(activeItems) { count = activeItems.Count(taskitem => taskitem.State == TaskState.Waiting || taskitem.State == TaskState.GettingLink); }
				if (count < SettingsStore.GetInstance().settingsFile.GetInt("ConcurrentUploads", 5)) {
					ComparisonItem next = items.Values.FirstOrDefault(item => item.State == TaskState.Active);
					if (next == null) {
						lock(activeItems) { next = activeItems.FirstOrDefault(taskitem => taskitem.State == TaskState.ActiveError); }
						if (next != null) {
							// An operation may run the configured retry count plus one times; with
							// the default of 6, an item is dropped once its operation's Retries
							// reaches 7.
							int Retries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6) + 1;
							if (next.GetOperation().Retries < Retries) {
								next.State = TaskState.Waiting;
								// Ensures that an update is sent
								next.OperationChanged -= OnItemStateChanged;
								next.OperationChanged += OnItemStateChanged;
								next.GetOperation().Start();
								continue;
							}
							else {
								lock(activeItems) { activeItems.Remove(next); }
								next = null;
							}
						}
						if (activeItems.Count == 0) break;
					}
					if (next != null) {
						next.OperationChanged += OnItemStateChanged;
						TransferTask task = next.Execute(leftItem, rightItem);
						next.SetOperation(task);
						// A null task means nothing was started for the item; skipping the pause
						// lets the next candidate be picked on the following pass at once.
						if (task != null) {
							lock(activeItems) { activeItems.Add(next); }
							next.State = TaskState.Waiting;
							task.Start();
						}
						else
							shouldSleep = false;
					}
				}
				if(shouldSleep) Thread.Sleep(333);
			}
			AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Normal, "SyncTask", cancelled ? CommonHelpers.GetStatusText(TaskState.Canceled) : CommonHelpers.GetStatusText(TaskState.Done), "", leftPath, rightPath);

			IsRunning = false;
			FinishTime = DateTime.Now;
			// Finished is raised only for a run that ended without cancellation.
			if(Finished != null && !cancelled)
				Finished(this);
		}

		/// <summary>
		/// On Done, the item's operation is removed from the transfer manager and completed, its
		/// size and a count are added to the progress totals, and it leaves the active list. The
		/// handler then detaches itself, so each subscription delivers one notification, and
		/// forwards the item through ItemChanged.
		/// </summary>
		private void OnItemStateChanged(ComparisonItem item) {
			if (item.State == TaskState.Done) {
				if (item.GetOperation() != null) {
					TransferManager.GetInstance().GetSettings().RemoveTaskEverywhere(item.GetOperation());
					item.CompleteOperation();
				}

				lock(activeItems) {
					CompletedBytes = CompletedBytes + item.GetSize();
					int ActiveTasks = CompletedCount;
					CompletedCount = ActiveTasks + 1;
					activeItems.Remove(item);
				}

				// A deleted folder takes its contents with it, so matching child items are marked
				// done without being run.
				if(item.SyncActionValue == SyncAction.DeleteRight || item.SyncActionValue == SyncAction.DeleteLeft) {
					MarkChildrenDone(item);
				}
			}
			item.OperationChanged -= OnItemStateChanged;
			if (ItemChanged != null)
				ItemChanged(item);
		}

		/// <summary>
		/// Marks as done every item under the deleted item's path that carries the same delete
		/// action. For example, a key "a/b" matches "a/b/c.txt" but not "a/bc". Each match adds one
		/// to CompletedCount and raises ItemChanged with the deleted parent item.
		/// </summary>
		private void MarkChildrenDone(ComparisonItem item) {
			if (item.SyncActionValue != SyncAction.DeleteRight && item.SyncActionValue != SyncAction.DeleteLeft) return;
			string relativePath = item.GetRelativePath();
			foreach (KeyValuePair<string, ComparisonItem> keyval in items.Where(
				keyval => keyval.Key.StartsWith(relativePath + "/") && keyval.Value.SyncActionValue == item.SyncActionValue)) {
				keyval.Value.State = TaskState.Done;
				lock(activeItems) { int count = CompletedCount; CompletedCount = count + 1; }
				if (ItemChanged != null)
					ItemChanged(item);
			}
		}

		/// <summary>
		/// Copies the item's action onto the item itself and every key beneath its path.
		/// </summary>
		internal void SetChildrenAction(ComparisonItem item) {
			string relativePath = item.GetRelativePath();
			foreach (KeyValuePair<string, ComparisonItem> keyval in items.Where(keyval => keyval.Key == relativePath || keyval.Key.StartsWith(relativePath + "/")))
				keyval.Value.SyncActionValue = item.SyncActionValue;
		}

		/// <summary>
		/// For an upload or download, climbs the path by cutting at the last '/', setting each
		/// existing parent item to the same action. An empty prefix, as from a key like "/a.txt",
		/// ends the climb.
		/// </summary>
		internal void PropagateToParents(ComparisonItem item) {
			if (item.SyncActionValue == SyncAction.DownloadFile || item.SyncActionValue == SyncAction.UploadFile) {
				string s = item.GetRelativePath().Substring(0, item.GetRelativePath().LastIndexOf('/'));
				if (s.Length > 0) {
					ComparisonItem parent = items[s];
					if(parent != null) {
						parent.SyncActionValue = item.SyncActionValue;
						PropagateToParents(parent);
					}
				}
			}
		}

		/// <summary>
		/// Refuses while a sync is running. Otherwise it marks cloud trees stale and refreshes
		/// local ones, so the next comparison reloads both sides into a fresh map.
		/// </summary>
		internal bool ResetState() {
			if (IsRunning) return false;
			if (leftItem is Folder)
				(leftItem as Folder).MarkAllStale();
			if (rightItem is Folder)
				(rightItem as Folder).MarkAllStale();
			if (leftItem is FolderItem)
				(leftItem as FolderItem).Refresh();
			if (rightItem is FolderItem)
				(rightItem as FolderItem).Refresh();
			
			items = new SyncChangeMap();
			cancelled = false;
			return true;
		}

		internal SyncStatistics GetStatistics() {
			return new SyncStatistics(items);
		}

		/// <summary>
		/// Finds every &lt;%=LBL_name%&gt; placeholder in the template and looks each distinct name
		/// up in the localizer. StringDictionary stores keys in lower case, so the replacement is
		/// built from the upper-cased key and only matches placeholders written in upper case.
		/// </summary>
		private string LoadReportTemplate() {
			StringBuilder b = new StringBuilder(SyncReportTemplate.Load());
			Regex myRegex = new Regex("<%=LBL_(?<variable>.[^%]+)%>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
			Match myMatch = myRegex.Match(b.ToString());
			StringDictionary parameters = new StringDictionary();
			while (myMatch.Success) {
				string s = myMatch.Groups["variable"].ToString();
				if (!parameters.ContainsKey(s)) {
					parameters.Add(s, Localizer.GetInstance()[s]);
				}
				myMatch = myMatch.NextMatch();
			}
			foreach (DictionaryEntry parameter in parameters) {
				b.Replace("<%=LBL_" + ((string)parameter.Key).ToUpper() + "%>", (string)parameter.Value);
			}
			return b.ToString();
		}

		/// <summary>
		/// Drops the fractional seconds, so 1 day 2:03:04.567 is shown as 1.02:03:04.
		/// </summary>
		private string FormatDuration(TimeSpan duration) {
			return new TimeSpan(duration.Days, duration.Hours, duration.Minutes, duration.Seconds).ToString();
		}

		/// <summary>
		/// Fills the localized template with HTML-encoded names, paths and options, the timings and
		/// the counts from SyncStatistics, and then appends one table row per item left in
		/// ActiveError state.
		/// </summary>
		public string GenerateReport() {
			string report = LoadReportTemplate();
			report = report.Replace("<%=Title%>", Localizer.GetInstance()["SYNCHRONIZATIONREPORT"] + ": " + WebUtility.HtmlEncode(GetSyncName()));
			// Only a cloud Folder side has a host and an account; any other side is shown as
			// local, with "-" as its account.
			string source = (leftItem is Folder) ? (leftItem as Folder).GetHost().Name : "Local";
			string destination = (rightItem is Folder) ? (rightItem as Folder).GetHost().Name : "Local";
			string sourceAccount = (leftItem is Folder) ? 
				TransferManager.GetInstance().GetManagerForReference(leftItem as Folder).Account.DisplayName : "-";
			string destinationAccount = (rightItem is Folder) ? 
				TransferManager.GetInstance().GetManagerForReference(rightItem as Folder).Account.DisplayName : "-";
			report = report.Replace("<%=Source%>", WebUtility.HtmlEncode(source));
			report = report.Replace("<%=SourceAccount%>", WebUtility.HtmlEncode(sourceAccount));
			report = report.Replace("<%=DestinationAccount%>", WebUtility.HtmlEncode(destinationAccount));
			report = report.Replace("<%=Destination%>", WebUtility.HtmlEncode(destination));
			report = report.Replace("<%=SourcePath%>", WebUtility.HtmlEncode(leftItem.GetDisplayPath()));
			report = report.Replace("<%=DestinationPath%>", WebUtility.HtmlEncode(rightItem.GetDisplayPath()));
			report = report.Replace("<%=SyncType%>", WebUtility.HtmlEncode(syncConfig.Name + ": " + syncConfig.Description));
			report = report.Replace("<%=HashEnabled%>", syncConfig.CompareHash.ToString());
			report = report.Replace("<%=Filter%>", WebUtility.HtmlEncode(syncConfig.Filter.Replace(Environment.NewLine, "; ")));
			report = report.Replace("<%=Started%>", StartTime.ToString());
			report = report.Replace("<%=TransferStarted%>", TransferStartTime.ToString());
			report = report.Replace("<%=Finished%>", FinishTime.ToString());
			report = report.Replace("<%=TransferDuration%>", FormatDuration(TransferDuration));
			report = report.Replace("<%=ComparisonDuration%>", FormatDuration(ComparisonDuration));
			SyncStatistics stats = GetStatistics();
			report = report.Replace("<%=TotalTasks%>", (stats.GetFileCount() + stats.GetFolderCount()).ToString());
			report = report.Replace("<%=TotalSize%>", CommonHelpers.FormatByteSize(stats.GetTotalFileSize()));
			// The transfer size shown is the sum of these three statistics sizes.
			report = report.Replace("<%=TransferSize%>", CommonHelpers.FormatByteSize(stats.GetFileActionTwoSize() + stats.GetFileActionOneSize() + stats.GetFileStateTwoSize()));
			report = report.Replace("<%=TotalErrors%>", (stats.GetFolderStateTwoCount() + stats.GetFileStateTwoCount()).ToString());
			report = report.Replace("<%=TotalFolders%>", stats.GetFolderCount().ToString());
			report = report.Replace("<%=IgnoredFolders%>", stats.GetFolderActionFiveCount().ToString());
			report = report.Replace("<%=ToRightFolders%>", stats.GetFolderActionOneCount().ToString());
			report = report.Replace("<%=ToLeftFolders%>", stats.GetFolderActionTwoCount().ToString());
			report = report.Replace("<%=DeletedFolders%>", stats.GetFolderActionThreeOrFourCount().ToString());
			report = report.Replace("<%=FailedFolders%>", stats.GetFolderStateTwoCount().ToString());
			report = report.Replace("<%=TotalFiles%>", stats.GetFileCount().ToString());
			report = report.Replace("<%=UploadedFiles%>", stats.GetFileActionOneCount().ToString());
			report = report.Replace("<%=DownloadedFiles%>", stats.GetFileActionTwoCount().ToString());
			report = report.Replace("<%=IgnoredFiles%>", stats.GetFileActionFiveCount().ToString());
			report = report.Replace("<%=DeletedFiles%>", stats.GetFileActionThreeOrFourCount().ToString());
			report = report.Replace("<%=FailedFiles%>", stats.GetFileStateTwoCount().ToString());
			report = report.Replace("<%=TotalFilesSize%>", CommonHelpers.FormatByteSize(stats.GetTotalFileSize()));
			report = report.Replace("<%=UploadedFilesSize%>", CommonHelpers.FormatByteSize(stats.GetFileActionOneSize()));
			report = report.Replace("<%=DownloadedFilesSize%>", CommonHelpers.FormatByteSize(stats.GetFileActionTwoSize()));
			report = report.Replace("<%=IgnoredFilesSize%>", CommonHelpers.FormatByteSize(stats.GetFileActionFiveSize()));
			report = report.Replace("<%=DeletedFilesSize%>", CommonHelpers.FormatByteSize(stats.GetFileActionThreeOrFourSize()));
			report = report.Replace("<%=FailedFilesSize%>", CommonHelpers.FormatByteSize(stats.GetFileStateTwoSize()));
			// These placeholders receive CSS display values, so only one of the error and no-error
			// sections is shown.
			if (stats.GetFileStateTwoCount() + stats.GetFolderStateTwoCount() > 0) {
				report = report.Replace("<%=NOERRORS%>", "none");
				report = report.Replace("<%=ERRORS%>", "block");
			}
			else {
				report = report.Replace("<%=NOERRORS%>", "block");
				report = report.Replace("<%=ERRORS%>", "none");
			}
			StringBuilder errors = new StringBuilder();
			lock (items) {
				foreach (KeyValuePair<string, ComparisonItem> pair in items) {
					if (pair.Value.State == TaskState.ActiveError) {
						// Each failed item becomes a row naming its transfer operation, or its
						// sync action when it has no operation, with "-" as the error date in that
						// case.
						string error = "\r\n  <tr>\r\n    <td><%=Operation%></td>\r\n    <td><%=Path%></td>\r\n    <td><%=ErrorMessage%></td>\r\n    <td><%=ErrorDate%></td>\r\n    <td><%=ErrorSize%></td>\r\n  </tr>\r\n"
						.Replace("<%=Operation%>", WebUtility.HtmlEncode(pair.Value.GetOperation() != null ? CommonHelpers.GetTransferOperationText(pair.Value.GetOperation().Operation) : pair.Value.GetSyncActionName()));
						error = error.Replace("<%=Path%>", WebUtility.HtmlEncode(pair.Value.GetRelativePath()));
						error = error.Replace("<%=ErrorMessage%>", WebUtility.HtmlEncode(pair.Value.StateStr));
						error = error.Replace("<%=ErrorDate%>", pair.Value.GetOperation()?.GetErrorTime().ToLocalTime().ToString() ?? "-");
						error = error.Replace("<%=ErrorSize%>", CommonHelpers.FormatByteSize(pair.Value.GetSize()));
						errors.Append(error);
					}
				}
			}
			report = report.Replace("<%=ErrorsList%>", errors.ToString());

			return report;
		}
	}
}
