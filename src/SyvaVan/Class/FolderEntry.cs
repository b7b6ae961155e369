using Folders;

namespace FolderEntryModels {
    class FolderEntry {
        public string FolderName;
        public Folder TargetFolder;
        public wfilUqNo8xMlfcIsChr.ConflictAction Status;
        public FolderEntry(Folder targetFolder, string folderName) {
            FolderName = folderName;
            TargetFolder = targetFolder;
            Status = wfilUqNo8xMlfcIsChr.ConflictAction.Null;
        }
    }
}
