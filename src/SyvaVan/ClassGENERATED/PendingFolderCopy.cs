using Folders;

namespace FolderCopyModels {
    class PendingFolderCopy {
        public Core.StorageNode Source;
        public Folder TargetFolder;
        public wfilUqNo8xMlfcIsChr.ConflictAction Status;
        public PendingFolderCopy(Folder targetFolder, Core.StorageNode source) {
            Source = source;
            TargetFolder = targetFolder;
            Status = wfilUqNo8xMlfcIsChr.ConflictAction.Null;
        }
    }
}
