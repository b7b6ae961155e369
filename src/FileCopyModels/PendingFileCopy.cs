/*
 * Records one file that collides with an existing file in TargetFolder, plus its chosen conflict
 * action, which starts at Null.
 */
namespace FileCopyModels {
    class PendingFileCopy {
        public Core.StorageNode Source;
        public string TargetFolder;
        public Conflicts.ConflictAction Status;
        public PendingFileCopy(string targetFolder, Core.StorageNode source) {
            Source = source;
            TargetFolder = targetFolder;
            Status = Conflicts.ConflictAction.Null;
        }
    }
}
