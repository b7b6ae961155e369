/*
 * Pairs one entry from the left tree with its counterpart on the right and decides, from the sync
 * settings, which sync action applies to the pair. It then carries out that action as a copy, a
 * folder creation or a delete. The constructor fixes the path relative to the scan root, and
 * UpdateRightItem can add the right side later. Compare picks the action, CycleSyncAction lets the
 * user step through the allowed actions, and Execute either finishes the work at once or returns a
 * TransferTask whose progress and completion are sent back through PropertyChanged and
 * OperationChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using AppSettings;
using CloudDownloads2;
using CloudDrive.Sync;
using CloudFileDownloads;
using CloudTransfer2;
using CloudUpload2;
using Configuration2;
using Conflicts;
using Core;
using FileCopyConflicts;
using FileCopyResolution;
using FileEntries;
using FileModel;
using FileSystem;
using FolderCopyResolution;
using FolderModel;
using Folders;
using HashedFiles;
using Hashing;
using Identity;
using LicenseHost;
using Logging;
using ProcessState;
using Results2;
using Shared.Helpers;
using ShellCore;
using StateEvents;
using TaskEvents;
using Transfers;
using Transfers.Copying;
using UrlFilters;
using SyncProfiles;

namespace FileSync.Comparison
{
    /// <summary>
    /// One row of a two-sided comparison. A null entry on one side means the path exists only on
    /// the other side. Status shown to bindings comes from the attached TransferTask while one is
    /// set, and from the stored state otherwise.
    /// </summary>
    internal class ComparisonItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The entries being compared on each side. Either may be null, but the constructor always
        /// sets one of them.
        /// </summary>
        private StorageEntry CpsItemLeft;
        private StorageEntry CpsItemRight;
        /// <summary>
        /// Scan roots for each side. The LastPath fields hold their normalized display paths with
        /// any trailing '/' removed, so the root length can be cut from item paths.
        /// </summary>
        private StorageEntry RemoteLeft;
        private StorageEntry RemoteRight;
        private string LastPathLeft;
        private string LastPathRight;
        private string _RelativePath;
        private SyncAction _SyncAction;

        private bool _Equal = false;
        private bool _SizeDifferenceDetected = false;

        /// <summary>
        /// Message from the last failed CreateFolder attempt, shown by StateStr while the state is
        /// Error and no task is attached.
        /// </summary>
        private string RemoteErrorMessage;
        /// <summary>
        /// Task running the current copy or delete. While it is set, State reads the task's state
        /// and ignores _State.
        /// </summary>
        private TransferTask _LocalRemoteProcess4;
        private TaskState _State;

        public event PropertyChangedEventHandler PropertyChanged;

        public event StateChangedHandler OperationChanged;

        public string GetRelativePath() { return _RelativePath; }
        private void SetRelativePath(string value) { _RelativePath = value; }
        public TransferTask GetOperation() { return _LocalRemoteProcess4; }
        public void SetOperation(TransferTask value) { _LocalRemoteProcess4 = value; }

        /// <summary>
        /// The setter raises PropertyChanged for "StateStr" rather than "State", because the
        /// display string is what bindings show. Exceptions from handlers are swallowed. Compare
        /// writes _State directly, so its changes raise no notification.
        /// </summary>
        public TaskState State { get { if (_LocalRemoteProcess4 == null) { return _State; } else { return _LocalRemoteProcess4.State; } } set { _State = value; try { if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("StateStr")); } } catch { } } }
        /// <summary>
        /// While a task is working, this shows progress and, if the speed is positive, the
        /// formatted speed, for example "42% - 1.5 MB/s". A task error adds the task's message, and
        /// with no task a stored RemoteErrorMessage is appended to Error. Done with
        /// _SizeDifferenceDetected set means Compare matched the hash keys, and then the localized
        /// "FILESARESAME" text is shown.
        /// </summary>
        public string StateStr { get { if (_LocalRemoteProcess4 != null) { if (_LocalRemoteProcess4.State == TaskState.Working) { string r_Fu = _LocalRemoteProcess4.Progress.ToString() + "%"; if (_LocalRemoteProcess4.GetSpeed() > 0) { r_Fu = r_Fu + " - " + CommonHelpers.FormatSpeed(_LocalRemoteProcess4.GetSpeed()); } return r_Fu; } else if (_LocalRemoteProcess4.State == TaskState.Error) { return CommonHelpers.GetStatusText(State) + " -" + _LocalRemoteProcess4.GetErrorMessage(); } } else if (State == TaskState.Error && !string.IsNullOrEmpty(RemoteErrorMessage)) { return CommonHelpers.GetStatusText(State) + " -" + RemoteErrorMessage; } if (State == TaskState.Done && _SizeDifferenceDetected) { return Localizer.GetInstance()["FILESARESAME"]; } return CommonHelpers.GetStatusText(State); } }
        /// <summary>
        /// Returns null for folder entries, so only files show a date. The time is converted to
        /// local time and formatted with the current culture.
        /// </summary>
        public string ModifiedLeft { get { if (CpsItemLeft != null && !(CpsItemLeft is FolderItem) && !(CpsItemLeft is Folder)) { DateTime dtimeLastModified = CpsItemLeft.GetModifiedAt(); dtimeLastModified = dtimeLastModified.ToLocalTime(); return dtimeLastModified.ToString(); } return null; } }
        public string ModifiedRight { get { if (CpsItemRight != null && !(CpsItemRight is FolderItem) && !(CpsItemRight is Folder)) { DateTime dtimeLastModified = CpsItemRight.GetModifiedAt(); dtimeLastModified = dtimeLastModified.ToLocalTime(); return dtimeLastModified.ToString(); } return null; } }
        /// <summary>
        /// Returns the size of the side that will be copied from, but only when it is a file. With
        /// NoSyncAction or a delete action it returns 0, unlike the Size property.
        /// </summary>
        public long GetSize() { if (_SyncAction == SyncAction.SyncToLeft) { if (CpsItemRight != null) { if (CpsItemRight is FileItem || CpsItemRight is FileEntry) { return CpsItemRight.Size; } } } else if (_SyncAction == SyncAction.SyncToRight) { if (CpsItemLeft != null) { if (CpsItemLeft is FileItem || CpsItemLeft is FileEntry) { return CpsItemLeft.Size; } } } return 0; }
        /// <summary>
        /// Same as GetSize for the two copy directions. For any other action it falls back to the
        /// right file's size and then to the left's, so rows that won't be copied still show a
        /// size.
        /// </summary>
        public long Size { get { if (_SyncAction == SyncAction.SyncToLeft) { if (CpsItemRight != null) { if (CpsItemRight is FileItem || CpsItemRight is FileEntry) { return CpsItemRight.Size; } } return 0; } else if (_SyncAction == SyncAction.SyncToRight) { if (CpsItemLeft != null) { if (CpsItemLeft is FileItem || CpsItemLeft is FileEntry) { return CpsItemLeft.Size; } } return 0; } else { if (CpsItemRight != null) { if (CpsItemRight is FileItem || CpsItemRight is FileEntry) { return CpsItemRight.Size; } } if (CpsItemLeft != null) { if (CpsItemLeft is FileItem || CpsItemLeft is FileEntry) { return CpsItemLeft.Size; } } } return 0; } }
        public string SizeLeft { get { if (CpsItemLeft != null) { if (CpsItemLeft is FileItem || CpsItemLeft is FileEntry) { return CommonHelpers.FormatByteSize(CpsItemLeft.Size); } } return null; } }
        public string SizeRight { get { if (CpsItemRight != null) { if (CpsItemRight is FileItem || CpsItemRight is FileEntry) { return CommonHelpers.FormatByteSize(CpsItemRight.Size); } } return null; } }
        /// <summary>
        /// Both sides share one relative path. These return it only for a side that is present, so
        /// the view can leave the missing side blank.
        /// </summary>
        public string RelativePathLeft { get { if (CpsItemLeft != null) { return GetRelativePath(); } return null; } }
        public string RelativePathRight { get { if (CpsItemRight != null) { return GetRelativePath(); } return null; } }
        public string GetSyncActionName() { return CommonHelpers.GetLicenseText(_SyncAction); }
        public SyncAction SyncActionValue { get { return _SyncAction; } set { _SyncAction = value; } }
        public bool Equal { get { return _Equal; } }

        /// <summary>
        /// ShellItem paths have '\' replaced by '/', so local and cloud paths can be compared and
        /// cut by the same rules. For example, "C:\Docs\a.txt" becomes "C:/Docs/a.txt".
        /// </summary>
        public static string NormalizePath(StorageEntry item_a)
        {
            if (item_a is ShellItem)
            {
                return item_a.GetDisplayPath().Replace('\\', '/');
            }
            else
            {
                return item_a.GetDisplayPath();
            }
        }

        /// <summary>
        /// item_a is the entry, left_a tells which side it belongs to, and scanitem_sub_a is the
        /// root of that side's scan. The relative path is the entry's normalized path minus the
        /// root's. For example, root "/Docs/" trimmed to "/Docs" and entry "/Docs/a/b.txt" give
        /// "/a/b.txt". The entry's path is expected to start with the root's path, since Remove
        /// only cuts by length.
        /// </summary>
        public ComparisonItem(StorageEntry item_a, bool left_a, StorageEntry scanitem_sub_a)
        {
            State = TaskState.NotStarted;

            if (left_a)
            {
                CpsItemLeft = item_a;
                RemoteLeft = scanitem_sub_a;
                LastPathLeft = NormalizePath(scanitem_sub_a);
                // Trimming the trailing slash keeps the leading '/' on the relative path, which
                // Execute relies on when it appends the path to a target root.
                if (LastPathLeft.EndsWith("/"))
                {
                    LastPathLeft = LastPathLeft.Remove(LastPathLeft.Length - 1);
                }
                SetRelativePath(NormalizePath(item_a).Remove(0, LastPathLeft.Length));
                // An entry at the root itself, such as "/Docs/", would leave just "/". That is
                // turned into "" so the root maps onto the target root with no extra separator.
                if (GetRelativePath() == "/")
                {
                    SetRelativePath("");
                }
            }
            else
            {
                CpsItemRight = item_a;
                RemoteRight = scanitem_sub_a;
                LastPathRight = NormalizePath(scanitem_sub_a);
                if (LastPathRight.EndsWith("/"))
                {
                    LastPathRight = LastPathRight.Remove(LastPathRight.Length - 1);
                }
                SetRelativePath(NormalizePath(item_a).Remove(0, LastPathRight.Length));
                if (GetRelativePath() == "/")
                {
                    SetRelativePath("");
                }
            }

            _SyncAction = SyncAction.NoSyncAction;
        }

        /// <summary>
        /// Attaches the matching right-side entry to a row built from the left. The relative path
        /// isn't recomputed, because both sides share it.
        /// </summary>
        internal void UpdateRightItem(StorageEntry cpsitem_right_a, StorageEntry scanitem_right_sub_a)
        {
            CpsItemRight = cpsitem_right_a;
            RemoteRight = scanitem_right_sub_a;
            LastPathRight = NormalizePath(RemoteRight);
            if (LastPathRight.EndsWith("/"))
            {
                LastPathRight = LastPathRight.Remove(LastPathRight.Length - 1);
            }
        }

        /// <summary>
        /// True when either side is a folder. Compare treats such pairs as equal, and
        /// CycleSyncAction won't change their action.
        /// </summary>
        public bool HasLinkItem()
        {
            return (CpsItemLeft is FolderItem) || (CpsItemRight is FolderItem) || (CpsItemLeft is Folder) || (CpsItemRight is Folder);
        }
        /// <summary>
        /// Compares the two files' keys for the given hash scope. Both entries must be HashedFile
        /// instances. Compare only calls this once the common-scope lookup has returned a value.
        /// </summary>
        private bool HasSameKey(HashAlgorithm enumcomparemode_a)
        {
            ScopedKey metadict_left_press = (CpsItemLeft as HashedFile).GetKeyForScope(enumcomparemode_a);
            ScopedKey metadict_right_press = (CpsItemRight as HashedFile).GetKeyForScope(enumcomparemode_a);
            if (metadict_left_press != metadict_right_press)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Sets _SyncAction, _Equal and _State from the settings. Checks run in a fixed order, and
        /// the first match wins: exclusion filter on either side, then old-file cutoff on either
        /// side, then one side missing, then the hash or timestamp comparison for two files. The
        /// order matters, because an excluded or old file is skipped even if it exists only on one
        /// side.
        /// </summary>
        public void Compare(SyncConfig syncsettings_a)
        {
            // Any relative path matching the settings' filter marks the row as done, with nothing
            // to sync.
            WildcardFilter compareexceptionfilter = new WildcardFilter(syncsettings_a.Filter);
            if (CpsItemLeft != null && compareexceptionfilter.MatchesAny(RelativePathLeft))
            {
                _Equal = true;
                _SyncAction = SyncAction.NoSyncAction;
                _State = TaskState.Done;
                return;
            }
            else if (CpsItemRight != null && compareexceptionfilter.MatchesAny(RelativePathRight))
            {
                _Equal = true;
                _SyncAction = SyncAction.NoSyncAction;
                _State = TaskState.Done;
                return;
            }
            else if (CpsItemLeft != null && syncsettings_a.DontSyncOldFiles && (DateTime.Now - CpsItemLeft.GetModifiedAt()) > syncsettings_a.GetOldFilesSpan())
            {
                _Equal = true;
                _SyncAction = SyncAction.NoSyncAction;
                _State = TaskState.Done;
                return;
            }
            else if (CpsItemRight != null && syncsettings_a.DontSyncOldFiles && (DateTime.Now - CpsItemRight.GetModifiedAt()) > syncsettings_a.GetOldFilesSpan())
            {
                _Equal = true;
                _SyncAction = SyncAction.NoSyncAction;
                _State = TaskState.Done;
                return;
            }
            else if ((CpsItemLeft != null) && (CpsItemRight == null))
            {
                // Entry exists only on the left. The action is whatever the settings configure for
                // that case, which may itself be NoSyncAction; the final check then marks the row
                // done.
                _SyncAction = syncsettings_a.OnlyExistsOnLeft;
            }
            else if ((CpsItemLeft == null) && (CpsItemRight != null))
            {
                _SyncAction = syncsettings_a.OnlyExistsOnRight;
            }
            else if (!HasLinkItem())
            {
                // Hashes are only compared when the sizes already match. The helper returns the
                // hash scope both entries share, or null, in which case the timestamp test
                // decides.
                if ((syncsettings_a.CompareHash) && (CpsItemLeft.Size == CpsItemRight.Size))
                {
                    HashAlgorithm? compeare_mode = CloudFileService.FindCommonParentId(CpsItemLeft, CpsItemRight);
                    if (compeare_mode != null)
                    {
                        if (HasSameKey(compeare_mode.Value))
                        {
                            _Equal = true;
                            _SyncAction = SyncAction.NoSyncAction;
                            _State = TaskState.Done;
                            // This flag lets StateStr show that the files are the same by content
                            // rather than just "done".
                            _SizeDifferenceDetected = true;
                            return;
                        }
                    }
                }
                // Both times have their sub-second ticks removed before comparing, so times that
                // differ only within the same second count as equal. For example, 10:00:00.700 and
                // 10:00:00.200 both become 10:00:00, and the row falls to the equal branch.
                if ((CpsItemLeft.GetModifiedAt().AddTicks(-(CpsItemLeft.GetModifiedAt().Ticks % TimeSpan.TicksPerSecond))).ToLocalTime() > (CpsItemRight.GetModifiedAt().AddTicks(-(CpsItemRight.GetModifiedAt().Ticks % TimeSpan.TicksPerSecond))).ToLocalTime())
                {
                    _SyncAction = syncsettings_a.LeftIsNewer;
                }
                else if ((CpsItemRight.GetModifiedAt().AddTicks(-(CpsItemRight.GetModifiedAt().Ticks % TimeSpan.TicksPerSecond))).ToLocalTime() > (CpsItemLeft.GetModifiedAt().AddTicks(-(CpsItemLeft.GetModifiedAt().Ticks % TimeSpan.TicksPerSecond))).ToLocalTime())
                {
                    _SyncAction = syncsettings_a.RightIsNewer;
                }
                else
                {
                    _Equal = true;
                    _SyncAction = SyncAction.NoSyncAction;
                    _State = TaskState.Done;
                }
            }
            else
            {
                // Folder pairs present on both sides need no action.
                _Equal = true;
                _SyncAction = SyncAction.NoSyncAction;
                _State = TaskState.Done;
            }

            // Settings values such as LeftIsNewer may also be NoSyncAction, so the final state is
            // derived from the chosen action rather than from the branch taken.
            if (_SyncAction == SyncAction.NoSyncAction)
            {
                _State = TaskState.Done;
                return;
            }
            _State = TaskState.NotStarted;
        }

        /// <summary>
        /// Steps the action to the next entry in the list allowed for this row and wraps around at
        /// the end. For example, with both files present and NoSyncAction set, index 2 becomes 3,
        /// which wraps to 0, giving SyncToLeft. An action not in the list has index -1 and so moves
        /// to the first entry. Folder pairs keep their action. The row needs at least one side set
        /// so that the list isn't empty.
        /// </summary>
        internal void CycleSyncAction()
        {
            List<SyncAction> listTodo_a = new List<SyncAction>();
            if ((CpsItemLeft != null) && (CpsItemRight != null))
            {
                if (HasLinkItem())
                {
                    return;
                }
                listTodo_a.Add(SyncAction.SyncToLeft);
                listTodo_a.Add(SyncAction.SyncToRight);
                listTodo_a.Add(SyncAction.NoSyncAction);
            }
            else if ((CpsItemLeft != null) && (CpsItemRight == null))
            {
                listTodo_a.Add(SyncAction.DeleteLeft);
                listTodo_a.Add(SyncAction.SyncToRight);
                listTodo_a.Add(SyncAction.NoSyncAction);
            }
            else if ((CpsItemLeft == null) && (CpsItemRight != null))
            {
                listTodo_a.Add(SyncAction.DeleteRight);
                listTodo_a.Add(SyncAction.SyncToLeft);
                listTodo_a.Add(SyncAction.NoSyncAction);
            }
            int nextindex_napkDJf = listTodo_a.IndexOf(_SyncAction);
            nextindex_napkDJf++;
            if (nextindex_napkDJf >= listTodo_a.Count)
            {
                nextindex_napkDJf = 0;
            }
            _SyncAction = listTodo_a[nextindex_napkDJf];
            // Resetting through the setter refreshes the status text.
            State = TaskState.NotStarted;
        }
        /// <summary>
        /// Copies the finished task's final state into _State before dropping the task, so State
        /// keeps reporting the outcome once it falls back to the stored field.
        /// </summary>
        internal void CompleteOperation()
        {
            if (_LocalRemoteProcess4 != null)
            {
                State = _LocalRemoteProcess4.State;
                _LocalRemoteProcess4 = null;
            }
        }
        /// <summary>
        /// Runs a BatchDownloadTask over the folder and polls every 500 ms until it is Done, Error
        /// or Interrupted. This blocks the caller. The "Retries" setting plus one gives the attempt
        /// count, 7 by default. After each failure the wait grows: 2 s, then 3 s, and so on, which
        /// totals 35 s of waiting with the default. A sleep follows even the last failed attempt.
        /// </summary>
        private void DeleteRemoteFolder(Folder object_local_a, CloudFileService RemoteSession)
        {
            int retries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6) + 1;
            int waitinseconds = 1;
            bool donezo = false;
            while (retries > 0)
            {
                BatchDownloadTask uploadProcess = new BatchDownloadTask(new StorageNode[] { object_local_a }, RemoteSession);
                uploadProcess.Start();
                while (uploadProcess.State != TaskState.Done)
                {
                    if (uploadProcess.State == TaskState.Error) { break; }
                    if (uploadProcess.State == TaskState.Interrupted) { break; }
                    System.Threading.Thread.Sleep(500);
                }
                if (uploadProcess.State == TaskState.Done)
                {
                    donezo = true;
                    break;
                }
                waitinseconds++;
                retries--;
                System.Threading.Thread.Sleep(waitinseconds * 1000);
            }
            if (donezo)
            {
                State = TaskState.Done;
                // Called directly because no task is attached whose Completed event would do it.
                doneprocess4(null);
            }
            else
            {
                State = TaskState.Error;
            }
        }

        /// <summary>
        /// Creates folderName under parentFolder on the remote service. This blocks and retries
        /// with the same attempt count and growing waits as DeleteRemoteFolder. A folder that
        /// already exists is logged and treated as success. On final failure the last message stays
        /// in RemoteErrorMessage so StateStr can show it.
        /// </summary>
        private void CreateRemoteFolder(CloudFileService remoteSession, Folder parentFolder, string folderName)
        {
            // Shows progress in the UI before the lookup and the network calls.
            State = TaskState.GettingLink;

            var item_right_press = parentFolder.FindSubFolder(folderName);
            if (item_right_press != null)
            {
                AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "CreateFolderRemoteItem", CommonHelpers.GetStatusText(TaskState.Done), "Folder already exists", folderName, "");
                State = TaskState.Done;
                doneprocess4(null);
                return;
            }
            int retries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6) + 1;
            int waitinseconds = 1;
            while (retries > 0)
            {
                Result createfolder_success_fCG = remoteSession.CreateFolder(parentFolder, folderName);
                if ((bool)createfolder_success_fCG == false)
                {
                    RemoteErrorMessage = createfolder_success_fCG.GetMessage();
                    waitinseconds++;
                    retries--;
                    System.Threading.Thread.Sleep(waitinseconds * 1000);
                    continue;
                }
                RemoteErrorMessage = null;
                State = TaskState.Done;
                doneprocess4(null);
                return;
            }
            AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "CreateFolderRemoteItem", CommonHelpers.GetStatusText(TaskState.Error), RemoteErrorMessage, folderName, "");
            State = TaskState.Error;
        }

        /// <summary>
        /// a and b are the left and right roots. SyncToRight copies from the left entry to b, and
        /// any other copy action copies from the right entry to a. Folder creation, local copies
        /// and deletes are done here at once and return null. Transfers are built and returned with
        /// their progress and completion hooked up, and aren't started here. Any exception escaping
        /// the branches sets Error and returns null.
        /// </summary>
        public TransferTask Execute(StorageEntry a, StorageEntry b)
        {
            try
            {
                if (_SyncAction == SyncAction.NoSyncAction)
                {
                    State = TaskState.Done;
                    return null;
                }
                else if ((_SyncAction != SyncAction.DeleteLeft) && (_SyncAction != SyncAction.DeleteRight))
                {
                    StorageEntry cpsitem_copy_type_source, cpsitem_copy_type_origin, cpsitem_copy_type_target;

                    if (_SyncAction == SyncAction.SyncToRight)
                    {
                        cpsitem_copy_type_source = CpsItemLeft;
                        cpsitem_copy_type_origin = a;
                        cpsitem_copy_type_target = b;
                    }
                    else
                    {
                        cpsitem_copy_type_source = CpsItemRight;
                        cpsitem_copy_type_origin = b;
                        cpsitem_copy_type_target = a;
                    }

                    // Source is a cloud entry. The target path is the target root's display path
                    // plus the shared relative path, for example "C:\Sync" plus "/a/b.txt".
                    if (cpsitem_copy_type_source is StorageNode)
                    {
                        string fullpath_a = cpsitem_copy_type_target.GetDisplayPath() + GetRelativePath();
                        if (cpsitem_copy_type_target is ShellItem)
                        {
                            if (cpsitem_copy_type_source is Folder)
                            {
                                try
                                {
                                    // The combined path mixes separators, so it is converted to
                                    // '\' for the file system.
                                    fullpath_a = fullpath_a.Replace('/', '\\');
                                    Directory.CreateDirectory(fullpath_a);
                                    AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "CreateFolderLocalItem", CommonHelpers.GetStatusText(TaskState.Done), "", fullpath_a, ""); State = TaskState.Done; doneprocess4(null);
                                }
                                catch (Exception ex)
                                {
                                    AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "CreateFolderLocalItem", CommonHelpers.GetStatusText(TaskState.Error), ex.Message, fullpath_a, "");
                                    State = TaskState.Error;
                                }
                                return null;
                            }
                            else
                            {
                                try
                                {
                                    // The download task takes the containing directory, not the
                                    // file path.
                                    fullpath_a = Path.GetDirectoryName(fullpath_a);
                                    FileCopyResolver parentitem_ok6 = new FileCopyResolver(fullpath_a, new List<StorageNode>(), ConflictAction.None);
                                    SingleFileDownloadTask copyprogschedulefile_crv = new SingleFileDownloadTask(cpsitem_copy_type_source as FileEntry, fullpath_a, parentitem_ok6, null, false);
                                    _LocalRemoteProcess4 = copyprogschedulefile_crv;
                                    _LocalRemoteProcess4.ProgressChanged += _LocalRemoteProcess4_ProgressChanged;
                                    _LocalRemoteProcess4.Completed += doneprocess4;
                                    return copyprogschedulefile_crv;
                                }
                                catch
                                {
                                    State = TaskState.Error;
                                    return null;
                                }
                            }
                        }

                        // Remote target. Cutting the path at its last '/' gives the parent folder,
                        // for example "/Remote/a/b.txt" becomes "/Remote/a". The parent is looked
                        // up as a file first and then as a folder.
                        CloudFileService object_remote_target_sis = TransferManager.GetInstance().GetManagerForReference(cpsitem_copy_type_target as StorageNode);
                        if (cpsitem_copy_type_source is Folder)
                        {
                            var type1fullpath_oaz = cpsitem_copy_type_source.Name;
                            fullpath_a = fullpath_a.Substring(0, fullpath_a.LastIndexOf('/'));
                            Folder remoteFolderPPB = object_remote_target_sis.GetFile(fullpath_a);
                            if (remoteFolderPPB == null) { remoteFolderPPB = object_remote_target_sis.GetFolder(fullpath_a); }
                            CreateRemoteFolder(object_remote_target_sis, remoteFolderPPB, type1fullpath_oaz);
                            return null;
                        }
                        else
                        {
                            CloudFileService object_remote_source_is = TransferManager.GetInstance().GetManagerForReference(cpsitem_copy_type_origin as StorageNode);
                            fullpath_a = fullpath_a.Substring(0, fullpath_a.LastIndexOf('/'));
                            Folder remoteFolder2PI = object_remote_target_sis.GetFile(fullpath_a);
                            if (remoteFolder2PI == null) { remoteFolder2PI = object_remote_target_sis.GetFolder(fullpath_a); }
                            // When source and target share one service, a single-service copy task
                            // is used. Otherwise a FileTransferTask with a FolderCopyResolver
                            // moves the file between services.
                            if (object_remote_source_is == object_remote_target_sis)
                            {
                                BasicTaskVariantB copyprogschedule_local_destination_object = new BasicTaskVariantB(cpsitem_copy_type_source as FileEntry, remoteFolder2PI, object_remote_source_is);
                                _LocalRemoteProcess4 = copyprogschedule_local_destination_object;
                                _LocalRemoteProcess4.ProgressChanged += _LocalRemoteProcess4_ProgressChanged;
                                _LocalRemoteProcess4.Completed += doneprocess4;
                                return copyprogschedule_local_destination_object;
                            }
                            else
                            {
                                FolderCopyResolver parentitem_ok5 = new FolderCopyResolver(remoteFolder2PI, new List<StorageNode>(), ConflictAction.None);
                                FileTransferTask copyprogschedulefiletopeer_crv_srj = new FileTransferTask(cpsitem_copy_type_source as FileEntry, remoteFolder2PI, parentitem_ok5, object_remote_target_sis, null, false, null);
                                _LocalRemoteProcess4 = copyprogschedulefiletopeer_crv_srj;
                                _LocalRemoteProcess4.ProgressChanged += _LocalRemoteProcess4_ProgressChanged;
                                _LocalRemoteProcess4.Completed += doneprocess4;
                                return copyprogschedulefiletopeer_crv_srj;
                            }
                        }
                    }

                    // Source is a local entry, and the target path is built the same way as above.
                    string fullpath_or = cpsitem_copy_type_target.GetDisplayPath() + GetRelativePath();
                    if (cpsitem_copy_type_target is ShellItem)
                    {
                        if (cpsitem_copy_type_source is FolderItem)
                        {
                            try
                            {
                                Directory.CreateDirectory(fullpath_or);
                                State = TaskState.Done;
                                AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "CreateFolderLocalItem", CommonHelpers.GetStatusText(TaskState.Done), "", fullpath_or, "");
                                doneprocess4(null);
                            }
                            catch (Exception ex)
                            {
                                AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "CreateFolderLocalItem", CommonHelpers.GetStatusText(TaskState.Error), ex.Message, fullpath_or, "");
                                State = TaskState.Error;
                            }
                            return null;
                        }
                        else
                        {
                            try
                            {
                                // Overwrites any existing file at the target. Log entries are
                                // written before and after the copy.
                                AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "CopyLocalItem", CommonHelpers.GetStatusText(TaskState.GettingLink), "", cpsitem_copy_type_source.GetDisplayPath(), fullpath_or); File.Copy(cpsitem_copy_type_source.GetDisplayPath(), fullpath_or, true); AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "CopyLocalItem", CommonHelpers.GetStatusText(TaskState.Done), "", cpsitem_copy_type_source.GetDisplayPath(), fullpath_or);
                                State = TaskState.Done;
                                State = TaskState.Done;
                                doneprocess4(null);
                            }
                            catch (Exception ex)
                            {
                                AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "CopyLocalItem", CommonHelpers.GetStatusText(TaskState.Error), ex.Message, cpsitem_copy_type_source.GetDisplayPath(), fullpath_or);
                                State = TaskState.Error;
                                return null;
                            }
                            return null;
                        }
                    }

                    // Local file to cloud: creates a folder remotely for folder sources, and
                    // otherwise an UploadTask into the parent folder found as above.
                    CloudFileService object_target_spp_a = TransferManager.GetInstance().GetManagerForReference(cpsitem_copy_type_target as StorageNode);
                    if (cpsitem_copy_type_source is FolderItem)
                    {
                        var foldername_miyu = cpsitem_copy_type_source.Name;
                        fullpath_or = fullpath_or.Substring(0, fullpath_or.LastIndexOf('/'));
                        Folder remoteFolder_create = object_target_spp_a.GetFile(fullpath_or);
                        if (remoteFolder_create == null) { remoteFolder_create = object_target_spp_a.GetFolder(fullpath_or); }
                        CreateRemoteFolder(object_target_spp_a, remoteFolder_create, foldername_miyu);
                        return null;
                    }
                    else
                    {
                        fullpath_or = fullpath_or.Substring(0, fullpath_or.LastIndexOf('/'));
                        Folder remoteFolder_remppa = object_target_spp_a.GetFile(fullpath_or);
                        if (remoteFolder_remppa == null) { remoteFolder_remppa = object_target_spp_a.GetFolder(fullpath_or); }
                        CopyBatch parentitem_for_itemqueue = new CopyBatch(fullpath_or);
                        UploadTask copyprogschedulepeertoremote_crv = new UploadTask(remoteFolder_remppa, cpsitem_copy_type_source.GetDisplayPath(), parentitem_for_itemqueue, object_target_spp_a, null, false, false, false, null);
                        _LocalRemoteProcess4 = copyprogschedulepeertoremote_crv;
                        _LocalRemoteProcess4.ProgressChanged += _LocalRemoteProcess4_ProgressChanged;
                        _LocalRemoteProcess4.Completed += doneprocess4;
                        return copyprogschedulepeertoremote_crv;
                    }
                }
                else
                {
                    // Delete actions act on the entry of the named side. For a cloud entry with no
                    // service found, the row is marked Done without raising OperationChanged.
                    StorageEntry cpsitem_delete_type_item_spp = (_SyncAction == SyncAction.DeleteLeft) ? CpsItemLeft : CpsItemRight;
                    if (cpsitem_delete_type_item_spp is StorageNode)
                    {
                        StorageNode file_mao = cpsitem_delete_type_item_spp as StorageNode;
                        CloudFileService RemoteSessionPPB = TransferManager.GetInstance().GetManagerForReference(file_mao);
                        if (RemoteSessionPPB == null) { State = TaskState.Done; return null; }
                        if (file_mao is Folder)
                        {
                            // Folders are handled synchronously through the retrying helper. Other
                            // cloud entries get a BatchDownloadTask that is returned to the
                            // caller.
                            DeleteRemoteFolder(file_mao as Folder, RemoteSessionPPB);
                            return null;
                        }
                        BatchDownloadTask deleteRemote1gz = new BatchDownloadTask(new StorageNode[] { file_mao }, RemoteSessionPPB);
                        _LocalRemoteProcess4 = deleteRemote1gz;
                        _LocalRemoteProcess4.ProgressChanged += _LocalRemoteProcess4_ProgressChanged;
                        _LocalRemoteProcess4.Completed += doneprocess4;
                        return deleteRemote1gz;
                    }
                    else
                    {
                        // A local entry already gone from disk counts as deleted.
                        if (!System.IO.Directory.Exists((cpsitem_delete_type_item_spp as ShellItem).GetDisplayPath()) &&
                            !System.IO.File.Exists((cpsitem_delete_type_item_spp as ShellItem).GetDisplayPath()))
                        {
                            State = TaskState.Done;
                            doneprocess4(null);
                            return null;
                        }
                        // Local deletes go to the recycle bin, and a false result marks the row as
                        // Error.
                        if ((cpsitem_delete_type_item_spp as ShellItem).MoveToRecycleBin())
                        {
                            AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "DeleteLocalItem", CommonHelpers.GetStatusText(TaskState.Done), null, (cpsitem_delete_type_item_spp as ShellItem).GetDisplayPath(), "");
                            State = TaskState.Done;
                            doneprocess4(null);
                        }
                        else
                        {
                            AppLogger.GetInstance().WriteTaskEntry(AppLogger.LogLevel.Information, "DeleteLocalItem", CommonHelpers.GetStatusText(TaskState.Error), null, (cpsitem_delete_type_item_spp as ShellItem).GetDisplayPath(), "");
                            State = TaskState.Error;
                        }
                        return null;
                    }
                }
            }
            catch
            {
                State = TaskState.Error;
                return null;
            }
        }
        /// <summary>
        /// Raises OperationChanged for this row. It serves both as the task's Completed handler and
        /// as a direct call after synchronous work, where the argument is null and goes unused.
        /// </summary>
        private void doneprocess4(TransferTask a)
        {
            if (OperationChanged != null)
            {
                OperationChanged(this);
            }
        }
        /// <summary>
        /// Refreshes the status text on each progress report except from an interrupted task.
        /// Exceptions thrown by handlers are swallowed.
        /// </summary>
        private void _LocalRemoteProcess4_ProgressChanged(TransferTask a)
        {
            if (a.State == TaskState.Interrupted)
            {
                return;
            }
            try { if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("StateStr")); } } catch { }
        }
    }
}
