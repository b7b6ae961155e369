using FolderCopyModels;
using System.Collections.Generic;
using System.Linq;
using Folders;

namespace FolderCopyResolution {
    class FolderCopyResolver {
        private List<PendingFolderCopy> pendingCopies;
        private Folder destinationFolder;
        private List<Core.StorageNode> sourceNodes;
        private wfilUqNo8xMlfcIsChr.ConflictAction presetAction;
        public FolderCopyResolver(Folder targetFolder, List<Core.StorageNode> sources, wfilUqNo8xMlfcIsChr.ConflictAction defaultAction = wfilUqNo8xMlfcIsChr.ConflictAction.Null) {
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
                parent.IsReady();
                Folder dir = parent.FindSubFolder(folder.Name);
                if (dir == null)
                    return;

                dir.IsReady();
                foreach (FileSystem.FileEntry file in folder.GetFiles()) {
                    if (dir.FindFile(file.Name) != null) {
                        PendingFolderCopy obj = new PendingFolderCopy(dir, file);
                        pendingCopies.Add(obj);
                    }
                }

                foreach (Folder dir2 in folder.GetSubFolders())
                    CollectFolderConflicts(parent.FindSubFolder(folder.Name), dir2);
            } catch { }
        }
        private int CountUnresolved() {
            int num = 0;
            foreach (PendingFolderCopy obj in pendingCopies) {
                if (obj.Status == wfilUqNo8xMlfcIsChr.ConflictAction.Null) {
                    num++;
                }
            }
            return num;
        }
        public wfilUqNo8xMlfcIsChr.ConflictAction GetCopyAction(Core.StorageNode node) {
            lock (this) {
                if (pendingCopies == null)
                    BuildConflicts();

                using (List<PendingFolderCopy>.Enumerator enumerator = pendingCopies.GetEnumerator()) {
                    while (enumerator.MoveNext()) {
                        PendingFolderCopy obj = enumerator.Current;
                        if (obj.Source == node) {
                            if (presetAction != wfilUqNo8xMlfcIsChr.ConflictAction.Null)
                                obj.Status = presetAction;
                            if (obj.Status != wfilUqNo8xMlfcIsChr.ConflictAction.Null)
                                return obj.Status;

                            try {
                                xvF8SW4W7P1smhrBiw0.JsonEncoder.hiCDKEE3V7Y(() => {
                                    ShowConflictDialog(obj, false);
                                });
                            } catch {
                                xvF8SW4W7P1smhrBiw0.JsonEncoder.hiCDKEE3V7Y(() => {
                                    ShowConflictDialog(obj, true);
                                });
                            }
                            return obj.Status;
                        }
                    }
                }
                return wfilUqNo8xMlfcIsChr.ConflictAction.Copy;
            }
        }
        private void ShowConflictDialog(PendingFolderCopy conflict, bool emulate) {
            FileSystem.FileEntry existing = conflict.TargetFolder.FindFile(conflict.Source.Name);
            string text = "";
            string text2 = "";
            string text3 = "";
            string text4 = "";
            if (conflict.Source.Size > existing.Size)
                text = " (" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["BIGGER"] + ")";
            else if (conflict.Source.Size < existing.Size)
                text2 = " (" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["BIGGER"] + ")";

            if (conflict.Source.GetCreatedAt() > existing.GetCreatedAt())
                text3 = " (" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["NEWER"] + ")";
            else if (conflict.Source.GetCreatedAt() < existing.GetCreatedAt())
                text4 = " (" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["NEWER"] + ")";

            string text6 = conflict.Source.Name
                           + "\n" + conflict.Source.GetDisplayPath()
                           + "\n" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["FILESIZE"] + ": " + Shared.Helpers.CommonHelpers.FormatByteSize(conflict.Source.Size) + text
                           + "\n" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["FILEDATE"] + ": " + conflict.Source.GetCreatedAt() + text3;
            string text7 = existing.Name
                           + "\n" + existing.GetDisplayPath()
                           + "\n" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["FILESIZE"] + ": " + Shared.Helpers.CommonHelpers.FormatByteSize(existing.Size) + text2
                           + "\n" + NlX9fD1QZeUy8otbWdo.Localizer.u0lDn6loAXt()["FILEDATE"] + ": " + existing.GetCreatedAt() + text4;
            string text8 = Shared.Helpers.CommonHelpers.GetUniqueItemName(conflict.TargetFolder, conflict.Source.Name);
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
                foreach (PendingFolderCopy obj2 in pendingCopies) {
                    if (obj2.Status == wfilUqNo8xMlfcIsChr.ConflictAction.Null)
                        obj2.Status = conflict.Status;
                }
            }
        }
    }
}
