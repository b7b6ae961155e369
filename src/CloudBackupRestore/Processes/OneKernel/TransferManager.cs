/*
 * Runs a single shared transfer manager that holds the task tree, the account list, per-account
 * file services, localization and the update checker, and drives transfers from a background
 * thread named "Kernel". Start creates the account list, launches ProcessQueue on that thread and
 * checks for updates. About every 333 ms, the loop counts running downloads and uploads, starts
 * the first queued or retryable failed task that fits the configured limits, and removes finished
 * tasks. Stop only sets a flag; when the loop next checks it, it saves the accounts, closes the
 * log and saves settings. Code reading FlatTasks here locks on that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using App.TaskTree;
using App.Updates;
using AppSettings;
using CloudClient.ClusterCloud;
using CloudDownload;
using CloudDownloads2;
using CloudDrive.Sync;
using CloudFileDownloads;
using CloudSearch;
using CloudTransfer;
using CloudUpload2;
using Core;
using DiskAccounts;
using FolderUpload;
using GalaSoft.MvvmLight.Threading;
using Imaging2;
using Licensing;
using Logging;
using ProcessState;
using Transfers;
using Transfers.Copying;
using Transfers.Deferred;
using Transfers.Links;

namespace CloudTransfer2
{
    internal class TransferManager
    {
        public object RunOnUIThread(Delegate a)
        {
            object res = null;
            // Invoke blocks until the delegate has run on the UI thread, so res already holds its
            // return value when it is returned.
            DispatcherHelper.UIDispatcher.Invoke((Action) delegate { res = a.DynamicInvoke(); });

            return res;
        }

        private static TransferManager instance;

        /// <summary>
        /// The static constructor builds the one instance when the type is first used, and
        /// GetInstance always hands back that same object.
        /// </summary>
        static TransferManager()
        {
            instance = new TransferManager();
        }

        public static TransferManager GetInstance()
        {
            return instance;
        }

        List<CloudFileService> fileServices;
        ClustersList clusters;
        bool stopRequested;


        Thread workerThread;

        private TaskTree2 taskTree;

        public TaskTree2 GetSettings()
        {
            return taskTree;
        }

        private void SetTaskTree(TaskTree2 a)
        {
            taskTree = a;
        }

        private Configuration2.LanguageManager localization;

        public Configuration2.LanguageManager GetLocalization()
        {
            return localization;
        }

        private void SetLocalization(Configuration2.LanguageManager a)
        {
            localization = a;
        }

        readonly TaskEventHub taskEvents;

        internal TaskEventHub GetTaskEvents()
        {
            return taskEvents;
        }

        UpdateChecker updateChecker;

        internal UpdateChecker GetScheduler()
        {
            return updateChecker;
        }

        private void SetUpdateChecker(UpdateChecker a)
        {
            updateChecker = a;
        }

        private TransferManager()
        {
            taskEvents = new TaskEventHub();
            SetTaskTree(new TaskTree2());
            SetUpdateChecker(new UpdateChecker());
            fileServices = new List<CloudFileService>();

            // Localization is loaded only when a UI dispatcher exists; without one,
            // GetLocalization returns null.
            if (DispatcherHelper.UIDispatcher != null)
            {
                LoadLanguage();
            }
        }

        // WPF's resources, apart so that Mono (no WPF) can compile the constructor.
        private void LoadLanguage()
        {
                SetLocalization(new Configuration2.LanguageManager(Application.Current.Resources, "en-US", null, "Language", "strings"));
                // Applies the user's saved "Language" setting on top of the en-US default.
                GetLocalization().SetUserLanguage(SettingsStore.GetInstance().settingsFile.GetString("Language"), true);
        }

        public void Start()
        {
            // The license refresh runs on the thread pool, so Start does not wait for it.
            ThreadPool.QueueUserWorkItem((o) => { LicenseManager.Refresh(); });

            // The account list is created here, so the methods that use clusters fail with a null
            // reference if called before Start.
            clusters = new ClustersList();
            stopRequested = false;
            workerThread = new Thread(ProcessQueue);
            workerThread.Name = "Kernel";
            workerThread.Start();

            GetScheduler().CheckForUpdates();
        }

        public AccountProvider GetTasks()
        {
            return clusters.GetDefault();
        }

        public AccountProvider GetTaskById(uint a)
        {
            return clusters.FindById(a);
        }

        public List<DiskCollection> GetQueuedItems()
        {
            return clusters.GetAccounts();
        }

        public AccountProvider GetPendingTasks()
        {
            return clusters.AddCluster();
        }

        public void AddItem(DiskCollection a)
        {
            clusters.RemoveAccount(a);
        }

        public AccountProvider GetTaskForItem(DiskCollection a)
        {
            return clusters.FindByAccount(a);
        }

        public void Stop()
        {
            stopRequested = true;
        }

        public CloudFileService GetManagerByName(string a)
        {
            return FindOrCreateManager(a);
        }

        public CloudFileService GetManagerForProvider(CloudDrive2 a)
        {
            // A service already bound to this exact drive object is reused; otherwise the lookup
            // falls back to the session display name, which can return null when no account has
            // that name.
            return fileServices.Find(manager => manager.Provider == a) ?? FindOrCreateManager(a.GetSession().DisplayName);
        }

        public CloudFileService GetManagerForReference(StorageNode a)
        {
            if (a == null)
            {
                return null;
            }
            return GetManagerForProvider(a.GetHost());
        }

        internal CloudFileService FindOrCreateManager(string a)
        {
            foreach (CloudFileService d in fileServices)
            {
                if ((d.Provider as AccountProvider).GetSession().DisplayName == a)
                {
                    return d;
                }
            }

            // A service is created and cached only for an account that exists; later calls with
            // the same name find it in the loop above.
            var b = clusters.FindByName(a);
            if (b != null)
            {
                var c = new CloudFileService(b);
                fileServices.Add(c);
                return c;
            }
            return null;
        }

        int CountActiveDownloads(CloudFileService a)
        {
            lock (GetSettings().FlatTasks)
            {
                // FileTransferTask counts as a download here and as an upload in
                // CountActiveUploads, so one such running task uses a slot in both limits.
                return GetSettings().FlatTasks.Count((TransferTask task) => (task is SingleFileDownloadTask || task is FileTransferTask) && (task.State == TaskState.GettingLink || task.State == TaskState.Running));
            }
        }

        int CountActiveUploads(CloudFileService a)
        {
            lock (GetSettings().FlatTasks)
            {
                return GetSettings().FlatTasks.Count((TransferTask task) => (task is UploadTask || task is FileTransferTask) && (task.State == TaskState.GettingLink || task.State == TaskState.Running));
            }
        }

        public long SumTaskSizes(CloudDrive2 a)
        {
            lock (GetSettings().FlatTasks)
            {
                return GetSettings().FlatTasks.Sum((TransferTask task) =>
                {
                    // Unlike the two counters, this sum includes Paused tasks and only those whose
                    // target drive is a.
                    if ((task is UploadTask || task is FileTransferTask) && task.GetTargetDrive() == a &&
                        (task.State == TaskState.GettingLink || task.State == TaskState.Running || task.State == TaskState.Paused))
                    {
                        return task.Size;
                    }
                    return 0L;
                });
            }
        }

        public void ProcessQueue()
        {
            // Waits 1.5 s before the first poll.
            Thread.Sleep(1500);

            int sleep = 333;
            while (!stopRequested)
            {
                Thread.Sleep(sleep);
                // Resets the delay to 333 ms after each wait, so the 15 ms shortcut below lasts
                // only one iteration.
                sleep = 333;

                int downloadingTasks = CountActiveDownloads(null);
                int uploadingTasks = CountActiveUploads(null);

                TransferTask nextTask = null;

                // Limits are reread on every pass, so setting changes take effect without a
                // restart; downloads default to 5 and retries to 6.
                int maxdownloads = SettingsStore.GetInstance().settingsFile.GetInt("ConcurrentDownloads", 5);
                int maxuploads = SettingsStore.GetInstance().settingsFile.GetInt("ConcurrentUploads");
                int maxretries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6);

                var downloadsThatCanStartOrContinue = new Predicate<TransferTask>(task =>
                {
                    if (task.State == TaskState.Queued)
                    {
                        // Queued folder, batch, deferred, link and BasicTaskVariantB tasks are
                        // always eligible; single-file tasks only while their counter is under its
                        // limit.
                        return task is FolderDownloadTask || task is FolderUploadTask || task is FolderTransferTask ||
                            task is BatchDownloadTask || task is DeferredTransferTask || task is LinkDownloadTask ||
                            task is BasicTaskVariantB ||
                            (downloadingTasks < maxdownloads && (task is SingleFileDownloadTask || task is FileTransferTask)) ||
                            (uploadingTasks < maxuploads && (task is UploadTask || task is FileTransferTask));
                    }

                    if (task.State == TaskState.Failed)
                    {
                        // Backoff grows by 40 s per retry: with Retries = 2 the task waits more
                        // than 80 s after its error time, and it is never retried once Retries
                        // reaches maxretries.
                        if (task.Retries >= maxretries || !(DateTime.UtcNow - task.GetErrorTime() > new TimeSpan(0, 0, (40 * task.Retries))))
                        {
                            return false;
                        }

                        // Failed folder tasks are not in this list, so this loop never restarts
                        // them.
                        return task is BatchDownloadTask || task is DeferredTransferTask || task is LinkDownloadTask ||
                            task is BasicTaskVariantB ||
                            (downloadingTasks < maxdownloads && (task is SingleFileDownloadTask || task is FileTransferTask)) ||
                            (uploadingTasks < maxuploads && (task is UploadTask || task is FileTransferTask));
                    }

                    return false;
                });

                lock (GetSettings().FlatTasks)
                {
                    // Find returns the first eligible task in list order; since the counts were
                    // taken once above, at most one task starts per pass.
                    nextTask = GetSettings().FlatTasks.Find(downloadsThatCanStartOrContinue);
                }

                if (nextTask != null)
                {
                    // Start runs outside the lock, so a slow start does not block other threads
                    // reading FlatTasks.
                    nextTask.Start();
                }

                // When any finished task is removed, the next wait drops to 15 ms so the next task
                // is picked up quickly.
                if (GetSettings().RemoveDoneTasks(SettingsStore.GetInstance().settingsFile.GetInt("ClearCompleted") == 1) > 0)
                {
                    sleep = 15;
                }
            }

            // After Stop, the accounts are saved first, then the log writer is closed, finished
            // tasks are removed and settings are written to disk.
            ClearTasks();
            AppLogger.GetInstance().CloseWriter();
            GetSettings().RemoveDoneTasks(false);
            SettingsStore.GetInstance().settingsFile.Save();
        }

        public void ClearTasks()
        {
            // Only the account list is saved; the task list itself is not changed here.
            clusters.Save();
        }
    }
}
