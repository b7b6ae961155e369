using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FileCopyResolution {
    class FileCopyResolver {
        private List<FileCopyModels.PendingFileCopy> pendingCopies;
        private string destinationPath;
        private List<Core.StorageNode> sourceNodes;
        private wfilUqNo8xMlfcIsChr.ConflictAction presetAction;
        public FileCopyResolver(string targetPath, List<Core.StorageNode> sources, wfilUqNo8xMlfcIsChr.ConflictAction defaultAction = wfilUqNo8xMlfcIsChr.ConflictAction.Null) {
            destinationPath = targetPath;
            sourceNodes = sources;
            presetAction = defaultAction;
        }
        private void BuildConflicts()
        {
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
                string text = Path.Combine(parentPath, folder.Name);
                if (!Directory.Exists(text))
                    return;

                foreach (FileSystem.FileEntry file in folder.GetFiles()) {
                    if (File.Exists(Path.Combine(text, file.Name))) {
                        FileCopyModels.PendingFileCopy iconflict = new FileCopyModels.PendingFileCopy(text, file);
                        pendingCopies.Add(iconflict);
                    }
                }

                foreach (Folders.Folder dir in folder.GetSubFolders())
                    CollectFolderConflicts(text, dir);
            } catch { }
        }
        private int CountUnresolved() {
            int num = 0;
            foreach (FileCopyModels.PendingFileCopy iconflict in pendingCopies) {
                if (iconflict.Status == wfilUqNo8xMlfcIsChr.ConflictAction.Null) {
                    num++;
                }
            }
            return num;
        }
        public wfilUqNo8xMlfcIsChr.ConflictAction GetCopyAction(Core.StorageNode node) {
            lock (this) {
                if (pendingCopies == null)
                    BuildConflicts();

                using (List<FileCopyModels.PendingFileCopy>.Enumerator enumerator = pendingCopies.GetEnumerator()) {
                    while (enumerator.MoveNext()) {
                        FileCopyModels.PendingFileCopy iconflict = enumerator.Current;
                        if (iconflict.Source == node) {
                            if (presetAction != wfilUqNo8xMlfcIsChr.ConflictAction.Null)
                                iconflict.Status = presetAction;
                            if (iconflict.Status != wfilUqNo8xMlfcIsChr.ConflictAction.Null)
                                return iconflict.Status;

                            try {
                                xvF8SW4W7P1smhrBiw0.JsonEncoder.hiCDKEE3V7Y(() => {
                                    ShowConflictDialog(iconflict, false);
                                });
                            } catch {
                                xvF8SW4W7P1smhrBiw0.JsonEncoder.hiCDKEE3V7Y(() => {
                                    ShowConflictDialog(iconflict, true);
                                });
                            }
                            return iconflict.Status;
                        }
                    }
                }
                return wfilUqNo8xMlfcIsChr.ConflictAction.Copy;
            }
        }
        private void ShowConflictDialog(FileCopyModels.PendingFileCopy conflict, bool emulate) {
            FileInfo FileInfo = new FileInfo(Path.Combine(conflict.TargetFolder, conflict.Source.Name));
            string text = "";
            string text2 = "";
            string text3 = "";
            string text4 = "";
            if (conflict.Source.Size > FileInfo.Length)
                text = " (" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["BIGGER"] + ")";
            else if (conflict.Source.Size < FileInfo.Length)
                text2 = " (" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["BIGGER"] + ")";

            if (conflict.Source.GetCreatedAt() > FileInfo.LastWriteTime)
                text3 = " (" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["NEWER"] + ")";
            else if (conflict.Source.GetCreatedAt() < FileInfo.LastWriteTime)
                text4 = " (" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["NEWER"] + ")";

            string text6 = conflict.Source.Name
                           + "\n" + conflict.Source.GetDisplayPath()
                           + "\n" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["FILESIZE"] + ": " + Shared.Helpers.CommonHelpers.FormatByteSize(conflict.Source.Size) + text
                           + "\n" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["FILEDATE"] + ": " + conflict.Source.GetCreatedAt() + text3;
            string text7 = FileInfo.Name
                           + "\n" + FileInfo.Directory.FullName
                           + "\n" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["FILESIZE"] + ": " + Shared.Helpers.CommonHelpers.FormatByteSize(FileInfo.Length) + text2
                           + "\n" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["FILEDATE"] + ": " + FileInfo.LastWriteTime + text4;
            string text8 = Path.GetFileName(Shared.Helpers.CommonHelpers.uP1DTiprHwk(FileInfo.FullName));
            PSTaskDialog.cTaskDialog.ForceEmulationMode = emulate;
            int num = PSTaskDialog.cTaskDialog.ShowCommandBox(
                (System.Windows.Forms.IWin32Window)System.Windows.Application.Current.Windows.OfType<AFmkA4QI1RMj7k5UiM.AppWindow>().FirstOrDefault(),
                NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["COPYFILE"],
                NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["ALREADYCONTAINS"],
                NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["CLICKKEEP"],
                "", "",
                this.CountUnresolved() > 1 ? NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt().otQDnlrv1go("DOACTIONFORALL", new object[] { this.CountUnresolved().ToString() }) : "",
                NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["COPYANDREPLACE"] + "\n" + text6 + "|" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["DONTCOPY"] + "\n" + text7 + "|" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["COPYKEEP"] + "\n" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt().otQDnlrv1go("COPYRENAMETO", new object[] { text8 }),
                true,
                (PSTaskDialog.eSysIcons)4,
                (PSTaskDialog.eSysIcons)2);
            switch (num) {
                case 0:
                    conflict.Status = wfilUqNo8xMlfcIsChr.ConflictAction.Replace;
                    break;
                case 1:
                case -1:
                    conflict.Status = wfilUqNo8xMlfcIsChr.ConflictAction.Cancel;
                    break;
                case 2:
                    conflict.Status = wfilUqNo8xMlfcIsChr.ConflictAction.Rename;
                    break;
            }
            if (PSTaskDialog.cTaskDialog.VerificationChecked) {
                foreach (FileCopyModels.PendingFileCopy fers in pendingCopies) {
                    if (fers.Status == wfilUqNo8xMlfcIsChr.ConflictAction.Null)
                        fers.Status = conflict.Status;
                }
            }
        }
    }
}
