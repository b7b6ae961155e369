/*
 * Decides, for each source node, how copying into a local destination directory should treat a
 * same-named file that is already there. The first GetCopyAction call builds, under a lock, a list
 * of pending conflicts. It checks each source file against destinationPath and walks each source
 * folder against the matching local subdirectories. Later calls look up the node in that list and
 * return a preset action or an earlier answer at once; otherwise they run a task dialog on the UI
 * thread to ask. One answer can be applied to every undecided conflict, so a single choice may
 * settle many later lookups.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FileCopyResolution {
    class FileCopyResolver {
        /// <summary>
        /// Stays null until the first GetCopyAction call, when BuildConflicts fills it;
        /// CountUnresolved and ShowConflictDialog both need it to be non-null.
        /// </summary>
        private List<FileCopyModels.PendingFileCopy> pendingCopies;
        private string destinationPath;
        private List<Core.StorageNode> sourceNodes;
        /// <summary>
        /// When not Null, it overrides each conflict's status as that conflict is looked up, so no
        /// dialog is shown.
        /// </summary>
        private Conflicts.ConflictAction presetAction;
        public FileCopyResolver(string targetPath, List<Core.StorageNode> sources, Conflicts.ConflictAction defaultAction = Conflicts.ConflictAction.Null) {
            destinationPath = targetPath;
            sourceNodes = sources;
            presetAction = defaultAction;
        }
        private void BuildConflicts()
        {
            // Only conflicts are listed: a source file with no same-named file in destinationPath
            // gets no entry, and GetCopyAction then answers Copy for it.
            pendingCopies = new List<FileCopyModels.PendingFileCopy>();
            foreach (Core.StorageNode fd in sourceNodes)
            {
                if (fd is FileSystem.FileEntry)
                {
                    if (File.Exists(Path.Combine(destinationPath, fd.Name)))
                    {
                        FileCopyModels.PendingFileCopy iconflict = new FileCopyModels.PendingFileCopy(destinationPath, fd);
                        pendingCopies.Add(iconflict);
                    }
                }
                else if (fd is Folders.Folder)
                {
                    CloudDrive.Sync.CloudFileService.AllowsRecursiveAction(fd as Folders.Folder, false);
                    CollectFolderConflicts(destinationPath, fd as Folders.Folder);
                }
            }
        }
        private void CollectFolderConflicts(string parentPath, Folders.Folder folder) {
            try {
                // text is the destination counterpart of this source folder; if it does not exist,
                // nothing below it can clash, so the whole subtree is skipped.
                string text = Path.Combine(parentPath, folder.Name);
                if (!Directory.Exists(text))
                    return;

                // Each conflict stores text as its target folder, which ShowConflictDialog later
                // combines with the file name to read the existing file.
                foreach (FileSystem.FileEntry file in folder.GetFiles()) {
                    if (File.Exists(Path.Combine(text, file.Name))) {
                        FileCopyModels.PendingFileCopy iconflict = new FileCopyModels.PendingFileCopy(text, file);
                        pendingCopies.Add(iconflict);
                    }
                }

                // Recurses with text as the new parent, so source A/B/f.txt is checked against
                // destinationPath/A/B/f.txt.
                foreach (Folders.Folder dir in folder.GetSubFolders())
                    CollectFolderConflicts(text, dir);
            } catch { }
        }
        /// <summary>
        /// Counts conflicts still at Null, including the one whose dialog is being built.
        /// </summary>
        private int CountUnresolved() {
            int num = 0;
            foreach (FileCopyModels.PendingFileCopy iconflict in pendingCopies) {
                if (iconflict.Status == Conflicts.ConflictAction.Null) {
                    num++;
                }
            }
            return num;
        }
        public Conflicts.ConflictAction GetCopyAction(Core.StorageNode node) {
            // Locking this instance serializes lookups, so the list is built only once.
            lock (this) {
                if (pendingCopies == null)
                    BuildConflicts();

                using (List<FileCopyModels.PendingFileCopy>.Enumerator enumerator = pendingCopies.GetEnumerator()) {
                    while (enumerator.MoveNext()) {
                        FileCopyModels.PendingFileCopy iconflict = enumerator.Current;
                        // Matches by reference, and only the first entry for the node is used.
                        if (iconflict.Source == node) {
                            // Writing the preset into Status also stops CountUnresolved from
                            // counting this entry.
                            if (presetAction != Conflicts.ConflictAction.Null)
                                iconflict.Status = presetAction;
                            if (iconflict.Status != Conflicts.ConflictAction.Null)
                                return iconflict.Status;

                            // If the first RunOnUIThread attempt throws, the dialog is requested
                            // again with emulate set to true.
                            try {
                                CloudTransfer2.TransferManager.GetInstance().RunOnUIThread((System.Action)(() => {
                                    ShowConflictDialog(iconflict, false);
                                }));
                            } catch {
                                CloudTransfer2.TransferManager.GetInstance().RunOnUIThread((System.Action)(() => {
                                    ShowConflictDialog(iconflict, true);
                                }));
                            }
                            // Returns Status as it stands when RunOnUIThread returns; a button
                            // result the switch does not handle leaves it Null.
                            return iconflict.Status;
                        }
                    }
                }
                // Nodes with no entry need no decision; this includes folders, which are never
                // listed.
                return Conflicts.ConflictAction.Copy;
            }
        }
        private void ShowConflictDialog(FileCopyModels.PendingFileCopy conflict, bool emulate) {
            // Reads the existing destination file for its length and last write time.
            FileInfo FileInfo = new FileInfo(Path.Combine(conflict.TargetFolder, conflict.Source.Name));
            string text = "";
            string text2 = "";
            string text3 = "";
            string text4 = "";
            // Tags whichever side is larger, and below, whichever is newer; equal values get no
            // tag. For a 10 KB source against an 8 KB existing file, only the source line gets the
            // BIGGER tag.
            if (conflict.Source.Size > FileInfo.Length)
                text = " (" + Configuration2.Localizer.GetInstance()["BIGGER"] + ")";
            else if (conflict.Source.Size < FileInfo.Length)
                text2 = " (" + Configuration2.Localizer.GetInstance()["BIGGER"] + ")";

            if (conflict.Source.GetModifiedAt() > FileInfo.LastWriteTime)
                text3 = " (" + Configuration2.Localizer.GetInstance()["NEWER"] + ")";
            else if (conflict.Source.GetModifiedAt() < FileInfo.LastWriteTime)
                text4 = " (" + Configuration2.Localizer.GetInstance()["NEWER"] + ")";

            string text6 = conflict.Source.Name
                           + "\n" + conflict.Source.GetDisplayPath()
                           + "\n" + Configuration2.Localizer.GetInstance()["FILESIZE"] + ": " + Shared.Helpers.CommonHelpers.FormatByteSize(conflict.Source.Size) + text
                           + "\n" + Configuration2.Localizer.GetInstance()["FILEDATE"] + ": " + conflict.Source.GetModifiedAt() + text3;
            string text7 = FileInfo.Name
                           + "\n" + FileInfo.Directory.FullName
                           + "\n" + Configuration2.Localizer.GetInstance()["FILESIZE"] + ": " + Shared.Helpers.CommonHelpers.FormatByteSize(FileInfo.Length) + text2
                           + "\n" + Configuration2.Localizer.GetInstance()["FILEDATE"] + ": " + FileInfo.LastWriteTime + text4;
            // Proposes a free name for the keep-both choice, derived from the existing file's full
            // path.
            string text8 = Path.GetFileName(Shared.Helpers.CommonHelpers.GetUniqueFilePath(FileInfo.FullName));
            // ForceEmulationMode is static, so this value stays in force for later dialogs until
            // it is set again.
            PSTaskDialog.cTaskDialog.ForceEmulationMode = emulate;
            // The apply-to-all checkbox text is supplied only when more than one conflict is
            // undecided; with 3 undecided, DOACTIONFORALL is formatted with "3".
            int num = PSTaskDialog.cTaskDialog.ShowCommandBox(
                (System.Windows.Forms.IWin32Window)System.Windows.Application.Current.Windows.OfType<MainWindows.AppWindow>().FirstOrDefault(),
                Configuration2.Localizer.GetInstance()["COPYFILE"],
                Configuration2.Localizer.GetInstance()["ALREADYCONTAINS"],
                Configuration2.Localizer.GetInstance()["CLICKKEEP"],
                "", "",
                this.CountUnresolved() > 1 ? Configuration2.Localizer.GetInstance().Format("DOACTIONFORALL", new object[] { this.CountUnresolved().ToString() }) : "",
                Configuration2.Localizer.GetInstance()["COPYANDREPLACE"] + "\n" + text6 + "|" + Configuration2.Localizer.GetInstance()["DONTCOPY"] + "\n" + text7 + "|" + Configuration2.Localizer.GetInstance()["COPYKEEP"] + "\n" + Configuration2.Localizer.GetInstance().Format("COPYRENAMETO", new object[] { text8 }),
                true,
                (PSTaskDialog.eSysIcons)4,
                (PSTaskDialog.eSysIcons)2);
            // Results follow the order of the '|'-separated buttons: 0 is replace, 1 is don't
            // copy, 2 is keep both, and -1 is treated like don't copy. Any other value leaves
            // Status at Null.
            switch (num) {
                case 0:
                    conflict.Status = Conflicts.ConflictAction.Replace;
                    break;
                case 1:
                case -1:
                    conflict.Status = Conflicts.ConflictAction.Cancel;
                    break;
                case 2:
                    conflict.Status = Conflicts.ConflictAction.Rename;
                    break;
            }
            // With the checkbox ticked, every conflict still at Null, in any folder, takes this
            // choice, so later GetCopyAction calls for them return without a dialog.
            if (PSTaskDialog.cTaskDialog.VerificationChecked) {
                foreach (FileCopyModels.PendingFileCopy fers in pendingCopies) {
                    if (fers.Status == Conflicts.ConflictAction.Null)
                        fers.Status = conflict.Status;
                }
            }
        }
    }
}
