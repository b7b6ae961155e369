/*
 * Copies a cloud folder tree as one parent task built from per-file child tasks. Start hands the
 * work to the thread pool, where InternalFolderStart resolves the source and destination folders.
 * It then waits for the source tree to load using up to eight parallel loaders, and walks the tree
 * to build a FileTransferTask for each file while recording folders that have no content. Next it
 * creates those empty folders at the destination and registers every child with the transfer
 * settings, with this task as the parent. Pause, resume and cancel fan out to SubTasks under a
 * lock on that list.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;

using AppSettings;
using CloudDrive.Sync;
using CloudTransfer2;
using Configuration2;
using Conflicts;
using Core;
using FileSystem;
using FolderCopyResolution;
using Folders;
using ProcessState;
using StatusEvents;
using TaskEvents;
using TransferHost;
using Transfers.Copying;
using Transfers;

namespace CloudTransfer
{
	internal class FolderTransferTask : TransferTask
	{
		/// <summary>
		/// Raised with a child's destination folder each time one of the child file tasks
		/// completes.
		/// </summary>
		public event ChildStatusHandler ChildStatusChanged;

		private Folder SourceFolder;
		private Folder DestinationFolder;

		private FolderCopyResolver resolver;
		private CloudFileService sourceService;

		private bool _backgroundJob;
		/// <summary>
		/// A 0/1 flag, swapped with Interlocked.Exchange so the source folder is enqueued at most
		/// once, even when several children complete at the same moment.
		/// </summary>
		private int sourceDeleted;

		/// <summary>
		/// Number of queued folder-load workers; startTraverseFolders stops dispatching new ones at
		/// 8, and populateFoldersRecursive waits for it to return to zero.
		/// </summary>
		private int activeFolderThreads;

		/// <summary>
		/// Paths at the destination for source folders that have neither files nor subfolders,
		/// filled by the mapping pass and then created by createFoldersForTask.
		/// </summary>
		private List<string> ExistingFolders;

		public Folder DestinationItem { get { return DestinationFolder; } }
		public CloudFileService SourceService { get { return sourceService; } }

		public FolderTransferTask(Folder _sourceFolder, Folder _destinationFolder, FolderCopyResolver _resolver, CloudFileService _sourceService, bool backgroundJob)
            : base(_sourceService, null)
        {
			resolver = _resolver;
			State = TaskState.Queued;
            Operation = TransferOperation.Copy;
            
            SourceFolder = _sourceFolder;
            DestinationFolder = _destinationFolder;
            Source = _sourceFolder.GetDisplayPath();
            Destination = _destinationFolder.GetDisplayPath();
            NotifyChanged();
			Size = _sourceFolder.Size;
            _backgroundJob = backgroundJob;
			// The constructor's service argument goes to the base, while sourceService is looked
			// up from the transfer manager for SourceFolder.
			sourceService = TransferManager.GetInstance().GetManagerForReference(SourceFolder);
        }

		public override void Cancel()
		{
			State = TaskState.Canceled;
			NotifyChanged();
			// SubTasks stays null until InternalFolderStart reaches its final stage, so cancelling
			// earlier only sets the state, which the worker loops check.
			if (SubTasks == null) return;

			lock (SubTasks)
			{
				foreach (TransferTask childTask in SubTasks)
				{
					childTask.Cancel();
				}
			}
		}

        public override void Start()
		{
			State = TaskState.GettingLink;
			NotifyChanged();
			// The walk blocks on sleeps and network loads, so it runs on a pool thread and Start
			// returns immediately.
			ThreadPool.QueueUserWorkItem(new WaitCallback(InternalFolderStart), DestinationFolder);
		}

		private void populateFoldersRecursive(Folder cloudFolder)
		{						
			Stack<Folder> pending = new Stack<Folder>();
			pending.Push(cloudFolder);
			// Blocks until no folders are pending and no loader is active, polling every 300 ms; a
			// cancel ends the wait early.
			activeFolderThreads = 0;
			startTraverseFolders(pending);
			
			int c = pending.Count;
			while (c > 0 || activeFolderThreads > 0)
			{
				lock (pending) c = pending.Count;
				if (State == TaskState.Canceled) break;
				Thread.Sleep(300);
			}
		}

		private void traverseFolders(Folder cloudFolder, Stack<Folder> pending)
		{
			// Incremented before queueing, so the wait loop and the cap of 8 already count this
			// worker while it is still only queued.
			Interlocked.Increment(ref activeFolderThreads);
			ThreadPool.QueueUserWorkItem(state =>
			{
				int maxRetries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6);

				bool folderSet = false;
				int cnt = 1;
				while (!folderSet)
				{
					if (cnt > maxRetries) break;
					SetErrorMessage(Localizer.GetInstance()["CALCULATING"] + " - " + cloudFolder.Name);

					NotifyChanged();

					// The back-off grows as 3^cnt × 300 ms: 900 ms after the first failed check,
					// then 2700 ms and 8100 ms. With the default 6 retries, the last wait is
					// 218700 ms. A folder that never loads adds no subfolders to the walk.
					if (!(folderSet = cloudFolder.IsLoaded()))					
						Thread.Sleep((int)Math.Pow(3, cnt) * 300); 
					cnt++;
				}

				if (folderSet)
				{
					if (State == TaskState.Canceled)
					{
						Interlocked.Decrement(ref activeFolderThreads);
						return;
					}
					foreach (Folder subFolder in cloudFolder.GetSubFolders())
					{
						lock (pending)
						{
							pending.Push(subFolder);
						}
					}
				}
				// The count drops first so that the following startTraverseFolders call has room
				// under the cap to dispatch the folders just pushed.
				Interlocked.Decrement(ref activeFolderThreads);
				startTraverseFolders(pending);
			});
		}
		
		private void startTraverseFolders(Stack<Folder> pending)
		{
			lock (pending)
			{
				while (activeFolderThreads < 8)
				{
					if (pending.Count <= 0) break;
					Folder cloudFolder = pending.Pop();
					// A folder that needs no refresh is expanded inline without a worker, and the
					// continue lets the loop pop its children straight away.
					if (!cloudFolder.NeedsRefresh())
					{
						foreach (Folder folder2 in cloudFolder.GetSubFolders())
						{
							lock (pending)
							{
								pending.Push(folder2);
							}
						}
						continue;
					}					
					traverseFolders(cloudFolder, pending);
				}
			}
		}

		private void GetTasksFromSourceFolder(string _path, Folder _srcFolder, List<FileTransferTask> transferFileTasks)
		{			
			try
			{
				// Reset on each run so that a restart does not create empty folders left over from
				// an earlier walk.
				ExistingFolders = new List<string>();

				populateFoldersRecursive(_srcFolder);

				SetErrorMessage("");
				NotifyChanged();
				if (State == TaskState.Canceled) return;

				// Runs only after the whole tree is loaded, so the mapping pass reads folder
				// contents without waiting on the network.
				mapFolderrsTaskToFoldFlat(_srcFolder, _path, transferFileTasks);
			}
			catch(Exception e) {
				SetErrorMessage(e.ToString());				
				State = TaskState.Error;
			}
		}

		private void mapFolderrsTaskToFoldFlat (Folder _srcFolder, string _path, List<FileTransferTask> transferFileTasks)
		{
			try
			{
				if (State == TaskState.Canceled) return;
				// Example: a destination of "/Backup" and a source folder named "Photos" give
				// "/Backup/Photos".
				string currentPath = _path + "/" + _srcFolder.Name;

				// This lookup is null when the folder does not exist at the destination yet; the
				// child task then gets the path string and no folder object.
				Folder destinationFolder = GetService().GetFile(currentPath);
				
				if (!_srcFolder.IsReady())
				{
					State = TaskState.Error;
					NotifyChanged();
					return;
				}

				bool hasContent = false;

				List<FileEntry> files;

				// The file list is copied under its own lock, so the loop works on a snapshot
				// while other threads may still change the folder.
				lock (_srcFolder.GetFiles()) files = new List<FileEntry>(_srcFolder.GetFiles());
								
				foreach (FileEntry SourceFile in files)
				{
					hasContent = true;
					if (State == TaskState.Canceled) return;
					if (State == TaskState.Error) return;
					
					FileTransferTask tf;
					if (destinationFolder != null)
						tf = new FileTransferTask(SourceFile, destinationFolder, resolver, GetService(), this, _backgroundJob, null);
					else
						tf = new FileTransferTask(SourceFile, null, resolver, GetService(), this, _backgroundJob, currentPath);

					tf.Completed += HandleFileCompleted ;

					transferFileTasks.Add(tf);
					// Size was set to 0 in InternalFolderStart, so it ends up as the sum of all
					// child file sizes.
					Size += tf.Size;
				}
				NotifyChanged();


				List<Folder> subFolders;

				lock( _srcFolder.GetSubFolders()) subFolders = new List<Folder>(_srcFolder.GetSubFolders());

				if (subFolders.Count > 0)
				{
					foreach (Folder subFolder in subFolders)
					{
						hasContent = true;
						if (State == TaskState.Canceled) return;
						if (State == TaskState.Error) return;

						// Children are placed under the destination folder's display path when it
						// exists, otherwise under the path built here, which keeps nesting the
						// same as in the source.
						if (destinationFolder != null)
							mapFolderrsTaskToFoldFlat(subFolder, destinationFolder.GetDisplayPath(), transferFileTasks);
						else
							mapFolderrsTaskToFoldFlat(subFolder, currentPath, transferFileTasks);
					}
				}
				else if (destinationFolder!=null)
					destinationFolder.IsLoaded();

				// Only folders with no files and no subfolders are recorded, because any file task
				// already carries its folder path.
				if (!hasContent)
				{					
					ExistingFolders.Add(currentPath);					
				}
			}
			catch (Exception e) {
				SetErrorMessage(e.ToString());
				State = TaskState.Error;
            }
        }

		private void createFoldersForTask()
		{
			
			bool exitSuccess = false;
			int maxRetries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6);
			int k = 1;
			foreach (string path in ExistingFolders)
            {
				k = 1;
				exitSuccess = false;
				while (!exitSuccess)
				{
					if (k > maxRetries) break;
					if (State == TaskState.Canceled) return;
					if (State == TaskState.Error) return;

					SetErrorMessage(Localizer.GetInstance().Format("CREATINGFOLDER", path));
					NotifyChanged();
					exitSuccess = GetService().GetFolder(path) != null;
					k++;

					// k is incremented before this wait, so the first failure waits 3^2 × 300 =
					// 2700 ms, plus 333 ms. After maxRetries failed attempts the path is skipped
					// and the loop moves on to the next one.
					if (!exitSuccess && k<= maxRetries) Thread.Sleep((int)Math.Pow(3, k) * 300);
					Thread.Sleep(333);
				}
			}
		}

		private void HandleFileCompleted(TransferTask FileTask)
        {
			FileTransferTask fileTask = FileTask as FileTransferTask;

			// The event fires for every completed file, even when the removal below is not
			// reached.
			if (ChildStatusChanged != null)
				ChildStatusChanged(fileTask.GetDestinationFolder(), null, true);
			// a move: once all of the folder's files have moved, the source folder goes too, through the source's own delete
			if (_backgroundJob && State == TaskState.Running && !IsUnfinished() && Interlocked.Exchange(ref sourceDeleted, 1) == 0)
				lock (SubTasks) if (SubTasks.TrueForAll(t => t.State == TaskState.Completed)) sourceService.EnqueueItems(new StorageNode[] { SourceFolder }, false);
        }

        private void InternalFolderStart(object obj)
		{
			// The folder can be null only when the task was built without one, so it is looked up
			// again by its display path.
			if(SourceFolder == null) SourceFolder = sourceService.GetFile(Source);
			
			if (SourceFolder == null )
            {
				State = TaskState.Error;
				return;
            }
			
			if (DestinationFolder == null)
            {
				DestinationFolder = GetService().GetFile(Destination);
				// GetFile finds an existing destination, and GetFolder is the fallback when
				// GetFile returns null.
				if(DestinationFolder == null) DestinationFolder = GetService().GetFolder(Destination);
            }
			if (resolver == null)
				resolver = new FolderCopyResolver(DestinationFolder, new List<StorageNode>() { SourceFolder }, ConflictAction.Ask);
            if (DestinationFolder == null)
            {
                State = TaskState.Error;
                return;
            }


			List<FileTransferTask> transferFileTasks = new List<FileTransferTask>();
			if (State == TaskState.Canceled) return;
			if (State == TaskState.Error) return;


			
				SetErrorMessage(Localizer.GetInstance()["CALCULATING"]);
				NotifyChanged();

				// Size is cleared because the mapping pass adds each file's size again.
				Size = 0;

				GetTasksFromSourceFolder(DestinationFolder.GetDisplayPath(), SourceFolder, transferFileTasks);
				if (State == TaskState.Canceled) return;
				if (State == TaskState.Error) return;

				createFoldersForTask();
				SetErrorMessage("");
				NotifyChanged();
				
				// A new list is created here, and InsertTask is given this task as the parent for
				// each child.
				SubTasks = new List<TransferTask>();

				foreach (FileTransferTask task in transferFileTasks)
				{
					TransferManager.GetInstance().GetSettings().InsertTask(task, this);
				}
				State = TaskState.Running;
				NotifyChanged();				
		}

		public override bool IsUnfinished()
		{
			// An empty or unset child list counts as unfinished, so the task never looks done
			// before its children have been registered.
			if (SubTasks!=null && SubTasks.Count > 0)
			{
				lock (SubTasks)
				{
					foreach (TransferTask child in SubTasks)
					{
						if (child.IsUnfinished()) return true;
					}
				}

				return false;
			}return true;
		}

		public override bool CanRetry()
		{
			return false;
		}

		/// <summary>
		/// CanRetry returns false, yet Restart runs the whole resolve, walk and register sequence
		/// again from the start.
		/// </summary>
		public override void Restart()
		{
			Start();
		}
		public override bool CanPause()
		{
			if (State == TaskState.Running) return true;
			return false;
		}
		public override bool CanResume()
		{
			if (State == TaskState.Paused) return true;
			return false;
		}
		public override void Pause()
		{
			if (CanPause())
			{
				lock (SubTasks)
				{
					foreach (TransferTask task in SubTasks)
					{
						if (task.CanPause())
							task.Pause();
					}
				}
				State = TaskState.Paused;
				NotifyChanged();
			}
		}

		public override void Resume()
		{
			if (CanResume())
			{
				lock (SubTasks)
				{
					foreach (TransferTask task in SubTasks)
					{
						if (task.CanResume())
							task.Resume();
					}
				}
				State = TaskState.Running;
				NotifyChanged();
			}
		}

		/// <summary>
		/// Writes a "Task" element of type "TransferFolder", holding one "property" element for
		/// each value and a "Subtasks" element into which each child writes itself.
		/// </summary>
		public override void SaveToXml(XmlElement tasks)
		{
			XmlDocument taskDoc = tasks.OwnerDocument;
			XmlAttribute taskType = null;
			XmlElement taskRoot = taskDoc.CreateElement("Task");
			taskType = taskDoc.CreateAttribute("type");
			taskType.Value = "TransferFolder";
			taskRoot.Attributes.Append(taskType);

			XmlElement taskProperty = null;

			taskProperty = taskDoc.CreateElement("property");
			taskType = taskDoc.CreateAttribute("State");
			taskType.Value = State.ToString();
			taskProperty.Attributes.Append(taskType);
			taskRoot.AppendChild(taskProperty);

			taskProperty = taskDoc.CreateElement("property");
			taskType = taskDoc.CreateAttribute("Destination");
			taskType.Value = Destination;
			taskProperty.Attributes.Append(taskType);
			taskRoot.AppendChild(taskProperty);

			taskProperty = taskDoc.CreateElement("property");
			taskType = taskDoc.CreateAttribute("Source");
			taskType.Value = Source;
			taskProperty.Attributes.Append(taskType);
			taskRoot.AppendChild(taskProperty);

			taskProperty = taskDoc.CreateElement("property");
			taskType = taskDoc.CreateAttribute("Size");
			taskType.Value = Size.ToString();
			taskProperty.Attributes.Append(taskType);
			taskRoot.AppendChild(taskProperty);

			// Account name and provider share one property element; the source side below follows
			// the same shape.
			taskProperty = taskDoc.CreateElement("property");
			taskType = taskDoc.CreateAttribute("DestAccount");
			taskType.Value = GetService().Account.Name;
			taskProperty.Attributes.Append(taskType);

			taskType = taskDoc.CreateAttribute("DestProvider");
			taskType.Value = GetService().Account.Provider;
			taskProperty.Attributes.Append(taskType);

			taskRoot.AppendChild(taskProperty);


			taskProperty = taskDoc.CreateElement("property");
			taskType = taskDoc.CreateAttribute("SourceAccount");
			taskType.Value = sourceService.Account.Name;
			taskProperty.Attributes.Append(taskType);

			taskType = taskDoc.CreateAttribute("SourceProvider");
			taskType.Value = sourceService.Account.Provider;
			taskProperty.Attributes.Append(taskType);
			taskRoot.AppendChild(taskProperty);


			XmlElement taskOwn = taskDoc.CreateElement("Subtasks");
			if (SubTasks != null)
			{
				lock (SubTasks)
				{
					foreach (TransferTask subtask in SubTasks)
					{
						subtask.SaveToXml(taskOwn);
					}
				}
			}

			taskRoot.AppendChild(taskOwn);


			tasks.AppendChild(taskRoot);
		}

		public override Image GetSourceIcon() 
		{
			// Returns null when no source service was found, so callers must expect no icon.
			if (sourceService != null) return sourceService.Provider.GetThumbnail();
			return null;
		}

        public override Image GetDestinationIcon()
        {
            if (GetService() != null) return GetService().Provider.GetThumbnail();
            return null;
        }
    }
}
