/*
 * Pairs a destination Folder with a folder name and a conflict action that starts at Null, meaning
 * not yet decided.
 */
using Folders;

namespace FolderEntryModels {
    class FolderEntry {
        public string FolderName;
        public Folder TargetFolder;
        public Conflicts.ConflictAction Status;
        public FolderEntry(Folder targetFolder, string folderName) {
            FolderName = folderName;
            TargetFolder = targetFolder;
            Status = Conflicts.ConflictAction.Null;
        }
    }
}
