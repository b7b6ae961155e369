/*
 * Decides, for each source path copied into a target folder, what to do when an item of the same
 * name already exists there. The first GetAction call scans all sources once against the target
 * folder tree and records each clash as a FolderEntry whose Status starts Undefined. Later calls
 * look up the entry for a path and return its Status, applying the batch default or asking the
 * user through a task dialog on the UI thread. A checkbox in that dialog can copy one answer to
 * every still-undecided entry, so later files skip the prompt.
 */
using Configuration2;
using FileSystem;
using FolderEntryModels;
using Folders;
using Http;
using PSTaskDialog;
using Shared.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.Windows.Forms;
using Conflicts;
using MainWindows;

namespace FileCopyConflicts
{
    internal class CopyBatch
    {
        /// <summary>
        /// The defaultAction, when not Undefined, is written over the Status of every matched
        /// conflict in GetAction, so the user is never asked.
        /// </summary>
        public CopyBatch(Folder targetFolder, List<string> sources, ConflictAction defaultAction = ConflictAction.Undefined)
        {
            this.targetFolder = targetFolder;
            this.sources = sources;
            this.defaultAction = defaultAction;
        }

        /// <summary>
        /// This constructor leaves targetFolder null, so SetTargetFolder must run before the first
        /// GetAction, because the conflict scan reads targetFolder.
        /// </summary>
        public CopyBatch(string name)
        {
            this.name = name;
            this.sources = new List<string>();
        }

        public void AddSource(string source)
        {
            this.sources.Add(source);
        }

        /// <summary>
        /// Only the first non-null folder is kept; later calls leave the target unchanged.
        /// </summary>
        public void SetTargetFolder(Folder folder)
        {
            if (this.targetFolder == null)
            {
                this.targetFolder = folder;
            }
        }

        /// <summary>
        /// A plain file clashes only when a file of the same name sits directly in the target
        /// folder. A directory is matched by name against the target's subfolders and then scanned
        /// recursively.
        /// </summary>
        private void CollectConflicts()
        {
            this.conflicts = new List<FolderEntry>();
            foreach (string source in this.sources)
            {
                if (!CommonHelpers.IsDirectory(source))
                {
                    string fileName = Path.GetFileName(source);
                    if (this.targetFolder.FindFile(fileName) != null)
                    {
                        FolderEntry item = new FolderEntry(this.targetFolder, source);
                        this.conflicts.Add(item);
                    }
                }
                else if (CommonHelpers.IsDirectory(source))
                {
                    this.CollectFolderConflicts(this.targetFolder, source);
                }
            }
        }

        /// <summary>
        /// A directory with no same-named subfolder under parent adds nothing, and neither does
        /// anything inside it. Any exception ends the scan of this branch silently, so conflicts
        /// found before it stay in the list.
        /// </summary>
        private void CollectFolderConflicts(Folder parent, string directoryPath)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);
                parent.IsReady();
                Folder subFolder = parent.FindSubFolder(directoryInfo.Name);
                if (subFolder == null)
                {
                    return;
                }
                subFolder.IsReady();
                foreach (FileInfo fileInfo in directoryInfo.GetFiles())
                {
                    if (subFolder.FindFile(fileInfo.Name) != null)
                    {
                        FolderEntry item = new FolderEntry(subFolder, fileInfo.FullName);
                        this.conflicts.Add(item);
                    }
                }
                foreach (DirectoryInfo childDirectory in directoryInfo.GetDirectories())
                {
                    // parent.FindSubFolder(directoryInfo.Name) is the same lookup that produced
                    // subFolder, so each child directory is matched one level deeper on the target
                    // side.
                    this.CollectFolderConflicts(parent.FindSubFolder(directoryInfo.Name), childDirectory.FullName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts entries still Undefined, which includes the one being asked about. For example,
        /// three open clashes give 3.
        /// </summary>
        private int CountUndecided()
        {
            int result = 0;
            foreach (FolderEntry entry in this.conflicts)
            {
                if (entry.Status == ConflictAction.Undefined)
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// The lock serialises callers, so the conflict list is built once and prompts don't
        /// overlap. Matching compares each entry's FolderName with the exact source path string.
        /// </summary>
        public ConflictAction GetAction(string source)
        {
            lock (this)
            {
                if (this.conflicts == null)
                {
                    // The scan runs lazily, on the first call only, while conflicts is still null.
                    this.CollectConflicts();
                }
                foreach (FolderEntry conflict in this.conflicts)
                {
                    if (conflict.FolderName == source)
                    {
                        if (this.defaultAction != ConflictAction.Undefined)
                        {
                            conflict.Status = this.defaultAction;
                        }
                        if (conflict.Status != ConflictAction.Undefined)
                        {
                            return conflict.Status;
                        }
                        try
                        {
                            // If running the dialog this way throws, the catch below tries again
                            // with emulate set to true.
                            CloudTransfer2.TransferManager.GetInstance().RunOnUIThread((System.Action)delegate()
                            {
                                this.AskUser(conflict, false);
                            });
                        }
                        catch
                        {
                            CloudTransfer2.TransferManager.GetInstance().RunOnUIThread((System.Action)delegate()
                            {
                                this.AskUser(conflict, true);
                            });
                        }
                        // The status is read right after the UI-thread call, and it is whatever
                        // AskUser left, or Undefined if no answer was recorded.
                        return conflict.Status;
                    }
                }
            }
            // A source with no recorded clash gets Never.
            return ConflictAction.Never;
        }

        /// <summary>
        /// The local file is the entry's FolderName path, and the existing one is found by the same
        /// name in the entry's target folder.
        /// </summary>
        private void AskUser(FolderEntry conflict, bool emulate)
        {
            FileInfo fileInfo = new FileInfo(conflict.FolderName);
            FileEntry existing = conflict.TargetFolder.FindFile(fileInfo.Name);
            string localSizeNote = "";
            string remoteSizeNote = "";
            string localDateNote = "";
            string remoteDateNote = "";
            // Only the larger side gets the "bigger" tag. For example, local 2048 bytes against
            // remote 1024 tags the local details; equal sizes tag neither side. Dates follow the
            // same rule with "newer".
            if (fileInfo.Length > existing.Size)
            {
                localSizeNote = " (" + Localizer.GetInstance()["BIGGER"] + ")";
            }
            else if (fileInfo.Length < existing.Size)
            {
                remoteSizeNote = " (" + Localizer.GetInstance()["BIGGER"] + ")";
            }
            if (fileInfo.LastWriteTime > existing.GetModifiedAt())
            {
                localDateNote = " (" + Localizer.GetInstance()["NEWER"] + ")";
            }
            else if (fileInfo.LastWriteTime < existing.GetModifiedAt())
            {
                remoteDateNote = " (" + Localizer.GetInstance()["NEWER"] + ")";
            }
            string localDetails = string.Concat(new string[]
            {
                fileInfo.Name,
                "\n",
                fileInfo.FullName,
                "\n",
                Localizer.GetInstance()["FILESIZE"],
                ": ",
                CommonHelpers.FormatByteSize(fileInfo.Length),
                localSizeNote,
                "\n",
                Localizer.GetInstance()["FILEDATE"],
                ": ",
                fileInfo.LastWriteTime.ToString(),
                localDateNote
            });
            string remoteDetails = string.Concat(new string[]
            {
                existing.Name,
                "\n",
                existing.GetDisplayPath(),
                "\n",
                Localizer.GetInstance()["FILESIZE"],
                ": ",
                CommonHelpers.FormatByteSize(existing.Size),
                remoteSizeNote,
                "\n",
                Localizer.GetInstance()["FILEDATE"],
                ": ",
                existing.GetModifiedAt().ToString(),
                remoteDateNote
            });
            // This name is shown in the third option only; choosing that option records KeepOld
            // and does not pass the name on.
            string renamedName = CommonHelpers.GetUniqueItemName(conflict.TargetFolder, fileInfo.Name);
            cTaskDialog.ForceEmulationMode = emulate;
            // The command buttons are split on "|", so index 0 is replace, 1 is don't copy and 2
            // is copy and keep. The apply-to-all checkbox text appears only when more than one
            // entry is undecided, for example "3" with three open clashes.
            int choice = cTaskDialog.ShowCommandBox((IWin32Window)System.Windows.Application.Current.Windows.OfType<AppWindow>().FirstOrDefault<AppWindow>(), Localizer.GetInstance()["COPYFILE"], Localizer.GetInstance()["ALREADYCONTAINS"], Localizer.GetInstance()["CLICKKEEP"], "", "", (this.CountUndecided() > 1) ? Localizer.GetInstance().Format("DOACTIONFORALL", new object[]
            {
                this.CountUndecided().ToString()
            }) : "", Localizer.GetInstance()["COPYANDREPLACE"] + "\n" + localDetails + "|" + Localizer.GetInstance()["DONTCOPY"] + "\n" + remoteDetails + "|" + Localizer.GetInstance()["COPYKEEP"] + "\n" + Localizer.GetInstance().Format("COPYRENAMETO", new object[]
            {
                renamedName
            }), true, eSysIcons.None, eSysIcons.Warning);
            // The mapping is 0 to Overwrite, 1 or -1 to Cancel, and 2 to KeepOld. Any other value
            // leaves the Status Undefined.
            if (choice == 0)
            {
                conflict.Status = ConflictAction.Overwrite;
            }
            else if (choice != 1)
            {
                if (choice != -1)
                {
                    if (choice == 2)
                    {
                        conflict.Status = ConflictAction.KeepOld;
                    }
                }
                else
                {
                    conflict.Status = ConflictAction.Cancel;
                }
            }
            else
            {
                conflict.Status = ConflictAction.Cancel;
            }
            // When checked, the chosen Status is copied to every entry still Undefined, so later
            // GetAction calls return it without a prompt.
            if (cTaskDialog.VerificationChecked)
            {
                using (List<FolderEntry>.Enumerator enumerator = this.conflicts.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        FolderEntry entry = enumerator.Current;
                        if (entry.Status == ConflictAction.Undefined)
                        {
                            entry.Status = conflict.Status;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stays null until the first GetAction; the null check there triggers the one-time scan.
        /// </summary>
        private List<FolderEntry> conflicts;

        private Folder targetFolder;

        private List<string> sources;

        /// <summary>
        /// Set only by the name constructor and not read anywhere else in this class.
        /// </summary>
        private string name;

        private ConflictAction defaultAction;
    }
}
