/*
 * Tallies a SyncChangeMap into fixed counts and byte totals. The constructor locks the map, walks
 * every entry once and sorts each into folder or file by whether it has a link item, then by State
 * and, for Different entries, by SyncActionValue. Only file entries contribute sizes. All setters
 * are private and called only from the constructor, so an instance is a snapshot of the map at
 * construction and does not follow later changes.
 */
namespace SyncEngine.Statistics
{
    using System.Collections.Concurrent;
    using SyncEngine.Changes;
    using FileSync.Comparison;
    using ProcessState;
    using LicenseHost;

    internal class SyncStatistics
    {
        /// <summary>
        /// Every visited entry adds to this and to exactly one of folderCount or fileCount, so
        /// totalCount always equals their sum.
        /// </summary>
        private int totalCount;

        private int folderCount;

        private int folderActionFiveCount;

        private int folderActionThreeOrFourCount;

        private int folderStateTwoCount;

        private int folderActionTwoCount;

        private int folderActionOneCount;

        private int fileCount;

        /// <summary>
        /// Sums Size over every file entry, including any that matches none of the buckets below.
        /// </summary>
        private long totalFileSize;

        /// <summary>
        /// File buckets mirror the folder ones, each paired with a long byte total;
        /// fileActionFiveCount and fileActionFiveSize both grow only for Different file entries
        /// with action Skip.
        /// </summary>
        private int fileActionFiveCount;

        private long fileActionFiveSize;

        private int fileActionOneCount;

        private long fileActionOneSize;

        private int fileActionTwoCount;

        private long fileActionTwoSize;

        private int fileStateTwoCount;

        private long fileStateTwoSize;

        private int fileActionThreeOrFourCount;

        private long fileActionThreeOrFourSize;

        public int GetTotalCount()
        {
            return this.totalCount;
        }

        /// <summary>
        /// Setters are private and used only by the constructor, so counts cannot be changed from
        /// outside once it returns.
        /// </summary>
        private void SetTotalCount(int a)
        {
            this.totalCount = a;
        }

        public int GetFolderCount()
        {
            return this.folderCount;
        }

        private void SetFolderCount(int a)
        {
            this.folderCount = a;
        }

        public int GetFolderActionFiveCount()
        {
            return this.folderActionFiveCount;
        }

        private void SetFolderActionFiveCount(int a)
        {
            this.folderActionFiveCount = a;
        }

        public int GetFolderActionThreeOrFourCount()
        {
            return this.folderActionThreeOrFourCount;
        }

        private void SetFolderActionThreeOrFourCount(int a)
        {
            this.folderActionThreeOrFourCount = a;
        }

        public int GetFolderStateTwoCount()
        {
            return this.folderStateTwoCount;
        }

        private void SetFolderStateTwoCount(int a)
        {
            this.folderStateTwoCount = a;
        }

        public int GetFolderActionTwoCount()
        {
            return this.folderActionTwoCount;
        }

        private void SetFolderActionTwoCount(int a)
        {
            this.folderActionTwoCount = a;
        }

        public int GetFolderActionOneCount()
        {
            return this.folderActionOneCount;
        }

        private void SetFolderActionOneCount(int a)
        {
            this.folderActionOneCount = a;
        }

        public int GetFileCount()
        {
            return this.fileCount;
        }

        private void SetFileCount(int a)
        {
            this.fileCount = a;
        }

        public long GetTotalFileSize()
        {
            return this.totalFileSize;
        }

        private void SetTotalFileSize(long a)
        {
            this.totalFileSize = a;
        }

        public int GetFileActionFiveCount()
        {
            return this.fileActionFiveCount;
        }

        private void SetFileActionFiveCount(int a)
        {
            this.fileActionFiveCount = a;
        }

        public long GetFileActionFiveSize()
        {
            return this.fileActionFiveSize;
        }

        private void SetFileActionFiveSize(long a)
        {
            this.fileActionFiveSize = a;
        }

        public int GetFileActionOneCount()
        {
            return this.fileActionOneCount;
        }

        private void SetFileActionOneCount(int a)
        {
            this.fileActionOneCount = a;
        }

        public long GetFileActionOneSize()
        {
            return this.fileActionOneSize;
        }

        private void SetFileActionOneSize(long a)
        {
            this.fileActionOneSize = a;
        }

        public int GetFileActionTwoCount()
        {
            return this.fileActionTwoCount;
        }

        private void SetFileActionTwoCount(int a)
        {
            this.fileActionTwoCount = a;
        }

        public long GetFileActionTwoSize()
        {
            return this.fileActionTwoSize;
        }

        private void SetFileActionTwoSize(long a)
        {
            this.fileActionTwoSize = a;
        }

        public int GetFileStateTwoCount()
        {
            return this.fileStateTwoCount;
        }

        private void SetFileStateTwoCount(int a)
        {
            this.fileStateTwoCount = a;
        }

        public long GetFileStateTwoSize()
        {
            return this.fileStateTwoSize;
        }

        private void SetFileStateTwoSize(long a)
        {
            this.fileStateTwoSize = a;
        }

        public int GetFileActionThreeOrFourCount()
        {
            return this.fileActionThreeOrFourCount;
        }

        private void SetFileActionThreeOrFourCount(int a)
        {
            this.fileActionThreeOrFourCount = a;
        }

        public long GetFileActionThreeOrFourSize()
        {
            return this.fileActionThreeOrFourSize;
        }

        private void SetFileActionThreeOrFourSize(long a)
        {
            this.fileActionThreeOrFourSize = a;
        }

        /// <summary>
        /// For example, a map holding an Identical folder, a 100-byte Different file with
        /// CopyLeftToRight and a 50-byte Different file with Skip gives totalCount 3, folderCount
        /// 1, folderStateTwoCount 1, fileCount 2, totalFileSize 150, fileActionOneCount 1 with size
        /// 100 and fileActionFiveCount 1 with size 50.
        /// </summary>
        public SyncStatistics(SyncChangeMap a)
        {
            // Locking on the map instance excludes only code that locks on that same object; a
            // SortedDictionary changed by another thread during the foreach can make enumeration
            // throw.
            lock (a)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, ComparisonItem> current in a)
                {
                    this.SetTotalCount(this.GetTotalCount() + 1);
                    // An entry with a link item is counted as a folder, and its Size is never
                    // added to any total.
                    if (current.Value.HasLinkItem())
                    {
                        this.SetFolderCount(this.GetFolderCount() + 1);
                        // Identical is tested first, so an Identical folder never reaches an
                        // action bucket, whatever its SyncActionValue.
                        if (current.Value.State == TaskState.Identical)
                        {
                            this.SetFolderStateTwoCount(this.GetFolderStateTwoCount() + 1);
                        }
                        else
                            if (current.Value.State == TaskState.Different)
                            {
                                // Action buckets apply only to Different entries; a folder with
                                // another state, or a Different one whose action is none of the
                                // four tested, adds only to totalCount and folderCount.
                                if (current.Value.SyncActionValue == SyncAction.Skip)
                                {
                                    this.SetFolderActionFiveCount(this.GetFolderActionFiveCount() + 1);
                                }
                                else if (current.Value.SyncActionValue == SyncAction.DeleteRight || current.Value.SyncActionValue == SyncAction.DeleteLeft)
                                {
                                    this.SetFolderActionThreeOrFourCount(this.GetFolderActionThreeOrFourCount() + 1);
                                }
                                else if (current.Value.SyncActionValue == SyncAction.CopyRightToLeft)
                                {
                                    this.SetFolderActionTwoCount(this.GetFolderActionTwoCount() + 1);
                                }
                                else if (current.Value.SyncActionValue == SyncAction.CopyLeftToRight)
                                {
                                    this.SetFolderActionOneCount(this.GetFolderActionOneCount() + 1);
                                }
                            }
                    }
                    else
                    {
                        // Count and size grow before the state is tested, so every file adds to
                        // fileCount and totalFileSize even if it lands in no bucket.
                        this.SetFileCount(this.GetFileCount() + 1);
                        this.SetTotalFileSize(this.GetTotalFileSize() + current.Value.Size);
                        if (current.Value.State == TaskState.Identical)
                        {
                            // Identical files add both a count and their Size, unlike Identical
                            // folders, which add a count only.
                            this.SetFileStateTwoCount(this.GetFileStateTwoCount() + 1);
                            this.SetFileStateTwoSize(this.GetFileStateTwoSize() + current.Value.Size);
                        }
                        else if (current.Value.State == TaskState.Different)
                        {
                            if (current.Value.SyncActionValue == SyncAction.Skip)
                            {
                                this.SetFileActionFiveCount(this.GetFileActionFiveCount() + 1);
                                this.SetFileActionFiveSize(this.GetFileActionFiveSize() + current.Value.Size);
                            }
                            else if (current.Value.SyncActionValue == SyncAction.DeleteRight || current.Value.SyncActionValue == SyncAction.DeleteLeft)
                            {
                                // Both delete directions share one counter and one size, so these
                                // statistics cannot tell them apart.
                                this.SetFileActionThreeOrFourCount(this.GetFileActionThreeOrFourCount() + 1);
                                this.SetFileActionThreeOrFourSize(this.GetFileActionThreeOrFourSize() + current.Value.Size);
                            }
                            else if (current.Value.SyncActionValue == SyncAction.CopyRightToLeft)
                            {
                                this.SetFileActionTwoCount(this.GetFileActionTwoCount() + 1);
                                this.SetFileActionTwoSize(this.GetFileActionTwoSize() + current.Value.Size);
                            }
                            else if (current.Value.SyncActionValue == SyncAction.CopyLeftToRight)
                            {
                                // This is the last bucket; a Different file whose action is none
                                // of the four tested is counted only in fileCount and
                                // totalFileSize.
                                this.SetFileActionOneCount(this.GetFileActionOneCount() + 1);
                                this.SetFileActionOneSize(this.GetFileActionOneSize() + current.Value.Size);
                            }
                        }
                    }
                }
            }
        }
    }
}
