/*
 * Decides, for each source node, how copying into a destination Folder model should treat a
 * same-named file that is already there. It checks through FindFile and FindSubFolder rather than
 * the local file system. The first GetCopyAction call builds, under a lock, a list of conflicts
 * for top-level source files and for files inside source folders whose counterparts exist in the
 * destination. Later calls return a preset action or an earlier answer for the node, or else run a
 * task dialog on the UI thread to ask. Ticking the dialog's apply-to-all option gives the same
 * answer to every undecided conflict.
 */
using FolderCopyModels;
using System.Collections.Generic;
using System.Linq;
using Folders;

namespace FolderCopyResolution {
    class FolderCopyResolver {
        /// <summary>
        /// Stays null until the first GetCopyAction call fills it through BuildConflicts; the
        /// counting and dialog methods assume it is set.
        /// </summary>
        private List<PendingFolderCopy> pendingCopies;
        private Folder destinationFolder;
        private List<Core.StorageNode> sourceNodes;
        /// <summary>
        /// A non-Null preset is written into each conflict as it is looked up, which skips the
        /// dialog.
        /// </summary>
        private Conflicts.ConflictAction presetAction;
        public FolderCopyResolver(Folder targetFolder, List<Core.StorageNode> sources, Conflicts.ConflictAction defaultAction = Conflicts.ConflictAction.Null) {
            destinationFolder = targetFolder;
            sourceNodes = sources;
            presetAction = defaultAction;
        }
        private void BuildConflicts()
        {
            pendingCopies = new List<PendingFolderCopy>();
            foreach (Core.StorageNode fd in sourceNodes)
            {
                if (fd is FileSystem.FileEntry)
                {
                    string name = fd.Name;
                    // Only top-level files already present in destinationFolder are recorded; all
                    // others get Copy from GetCopyAction.
                    if (destinationFolder.FindFile(name) != null)
                    {
                        PendingFolderCopy obj = new PendingFolderCopy(destinationFolder, fd);
                        pendingCopies.Add(obj);
                    }
                }
                else if (fd is Folder)
                {
                    CollectFolderConflicts(destinationFolder, fd as Folder);
                }
            }
        }
        private void CollectFolderConflicts(Folder parent, Folder folder) {
            try {
                // IsReady is called on the destination parent before searching it, and again on
                // the match before its files are looked up.
                parent.IsReady();
                // If there is no same-named subfolder, nothing underneath can clash, so the
                // subtree is skipped.
                Folder dir = parent.FindSubFolder(folder.Name);
                if (dir == null)
                    return;

                dir.IsReady();
                foreach (FileSystem.FileEntry file in folder.GetFiles()) {
                    if (dir.FindFile(file.Name) != null) {
                        // dir is kept as the conflict's target so ShowConflictDialog can find the
                        // existing file and a free name inside it.
                        PendingFolderCopy obj = new PendingFolderCopy(dir, file);
                        pendingCopies.Add(obj);
                    }
                }

                // Recursion passes the matching destination subfolder as the new parent, so source
                // A/B/f is checked against destination A/B/f.
                foreach (Folder dir2 in folder.GetSubFolders())
                    CollectFolderConflicts(parent.FindSubFolder(folder.Name), dir2);
            } catch { }
        }
        /// <summary>
        /// Counts conflicts still undecided, including the one whose dialog is being prepared.
        /// </summary>
        private int CountUnresolved() {
            int num = 0;
            foreach (PendingFolderCopy obj in pendingCopies) {
                if (obj.Status == Conflicts.ConflictAction.Null) {
                    num++;
                }
            }
            return num;
        }
        public Conflicts.ConflictAction GetCopyAction(Core.StorageNode node) {
            // Locking this instance makes the lazy build happen once and serializes lookups.
            lock (this) {
                if (pendingCopies == null)
                    BuildConflicts();

                using (List<PendingFolderCopy>.Enumerator enumerator = pendingCopies.GetEnumerator()) {
                    while (enumerator.MoveNext()) {
                        PendingFolderCopy obj = enumerator.Current;
                        // Matches by reference, so the first entry for the node wins.
                        if (obj.Source == node) {
                            if (presetAction != Conflicts.ConflictAction.Null)
                                obj.Status = presetAction;
                            if (obj.Status != Conflicts.ConflictAction.Null)
                                return obj.Status;

                            // If the first attempt throws, a second request is made with emulate
                            // set to true.
                            try {
                                CloudTransfer2.TransferManager.GetInstance().RunOnUIThread((System.Action)(() => {
                                    ShowConflictDialog(obj, false);
                                }));
                            } catch {
                                CloudTransfer2.TransferManager.GetInstance().RunOnUIThread((System.Action)(() => {
                                    ShowConflictDialog(obj, true);
                                }));
                            }
                            // Returns whatever Status holds after RunOnUIThread returns; a button
                            // value outside the switch leaves it Null.
                            return obj.Status;
                        }
                    }
                }
                // Nodes without a conflict entry, folders included, are simply copied.
                return Conflicts.ConflictAction.Copy;
            }
        }
        private void ShowConflictDialog(PendingFolderCopy conflict, bool emulate) {
            // Looks up the clashing file in the target Folder to read its size, date and display
            // path.
            FileSystem.FileEntry existing = conflict.TargetFolder.FindFile(conflict.Source.Name);
            string text = "";
            string text2 = "";
            string text3 = "";
            string text4 = "";
            // Only the larger and the newer side get a tag; equal values leave both strings empty.
            // For example, a 5 MB source against a 7 MB existing file tags the existing line as
            // BIGGER.
            if (conflict.Source.Size > existing.Size)
                text = " (" + Configuration2.Localizer.GetInstance()["BIGGER"] + ")";
            else if (conflict.Source.Size < existing.Size)
                text2 = " (" + Configuration2.Localizer.GetInstance()["BIGGER"] + ")";

            if (conflict.Source.GetModifiedAt() > existing.GetModifiedAt())
                text3 = " (" + Configuration2.Localizer.GetInstance()["NEWER"] + ")";
            else if (conflict.Source.GetModifiedAt() < existing.GetModifiedAt())
                text4 = " (" + Configuration2.Localizer.GetInstance()["NEWER"] + ")";

            string text6 = conflict.Source.Name
                           + "\n" + conflict.Source.GetDisplayPath()
                           + "\n" + Configuration2.Localizer.GetInstance()["FILESIZE"] + ": " + Shared.Helpers.CommonHelpers.FormatByteSize(conflict.Source.Size) + text
                           + "\n" + Configuration2.Localizer.GetInstance()["FILEDATE"] + ": " + conflict.Source.GetModifiedAt() + text3;
            string text7 = existing.Name
                           + "\n" + existing.GetDisplayPath()
                           + "\n" + Configuration2.Localizer.GetInstance()["FILESIZE"] + ": " + Shared.Helpers.CommonHelpers.FormatByteSize(existing.Size) + text2
                           + "\n" + Configuration2.Localizer.GetInstance()["FILEDATE"] + ": " + existing.GetModifiedAt() + text4;
            // Asks the target Folder for a free name to use with the keep-both choice.
            string text8 = Shared.Helpers.CommonHelpers.GetUniqueItemName(conflict.TargetFolder, conflict.Source.Name);
            // This static setting stays in force for later dialogs.
            PSTaskDialog.cTaskDialog.ForceEmulationMode = emulate;
            // The apply-to-all checkbox text appears only when more than one conflict is
            // undecided.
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
            // Results map to the '|'-separated buttons: 0 is replace, 1 is don't copy, 2 is keep
            // both, and -1 counts as don't copy.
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
            // A ticked checkbox copies this choice to every Null conflict across the whole list.
            if (PSTaskDialog.cTaskDialog.VerificationChecked) {
                foreach (PendingFolderCopy obj2 in pendingCopies) {
                    if (obj2.Status == Conflicts.ConflictAction.Null)
                        obj2.Status = conflict.Status;
                }
            }
        }
    }
}
