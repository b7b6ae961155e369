/*
 * Pairs a source node with the destination Folder that already holds a same-named file, plus its
 * resolution, which starts at Null.
 */
using Folders;

namespace FolderCopyModels {
    class PendingFolderCopy {
        public Core.StorageNode Source;
        public Folder TargetFolder;
        public Conflicts.ConflictAction Status;
        public PendingFolderCopy(Folder targetFolder, Core.StorageNode source) {
            Source = source;
            TargetFolder = targetFolder;
            Status = Conflicts.ConflictAction.Null;
        }
    }
}
