namespace FileCopyModels {
    class PendingFileCopy {
        public Core.StorageNode Source;
        public string TargetFolder;
        public wfilUqNo8xMlfcIsChr.ConflictAction Status;
        public PendingFileCopy(string targetFolder, Core.StorageNode source) {
            Source = source;
            TargetFolder = targetFolder;
            Status = wfilUqNo8xMlfcIsChr.ConflictAction.Null;
        }
    }
}
