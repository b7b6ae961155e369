/*
 * Base for a cloud storage drive: subclasses supply session, connection and token handling, while
 * the base holds drive metadata and runs a name search over the folder tree. Search seeds a stack
 * with one folder or every root in Children, then FetchMetaForSearch drains it, handing folders
 * that need a refresh to thread-pool workers, at most eight at once, which re-enter
 * FetchMetaForSearch when done. The pending stack, locked for each pop, push and clear, and the
 * threads counter are shared between the caller and workers. AccumulateBytes separately tracks
 * downloaded bytes to say when free space should be rechecked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading;
using Accounts;
using AppSettings;
using CloudProviders;
using Collaborators2;
using Core;
using FileSystem;
using Folders;
using Results2;
using Capabilities;
using Hashing;

namespace CloudSearch
{
    /// <summary>
    /// Subclasses set the metadata through the protected setters and fill Children before Search is
    /// called without a parent.
    /// </summary>
    public abstract class CloudDrive2
    {
        #region Properties

        public string Name { get; protected set; }

        private Image thumbnail;

        private Image thumbnailLarge;

        private Image previewImage;

        /// <summary>
        /// Top-level folders; Search with no parent starts from every entry here.
        /// </summary>
        protected List<Folder> Children;

        private long totalSpace;

        /// <summary>
        /// Free space in bytes read by AccumulateBytes; a negative value means it never asks for a
        /// recheck.
        /// </summary>
        public long Available { get; protected set; }

        private string sourcePath;

        private AccountInfo session;

        private long downloadSpace;

        public Image GetThumbnail()
        {
            return thumbnail;
        }

        protected void SetThumbnail(Image value)
        {
            thumbnail = value;
        }

        public Image GetThumbnailLarge()
        {
            return thumbnailLarge;
        }

        protected void SetThumbnailLarge(Image value)
        {
            thumbnailLarge = value;
        }

        public Image GetPreviewImage()
        {
            return previewImage;
        }

        protected void SetPreviewImage(Image value)
        {
            previewImage = value;
        }

        public long GetTotalSpace()
        {
            return totalSpace;
        }

        protected void SetTotalSpace(long value)
        {
            totalSpace = value;
        }

        public string GetSourcePath()
        {
            return sourcePath;
        }

        protected void SetSourcePath(string value)
        {
            sourcePath = value;
        }

        public List<Folder> GetChildren()
        {
            return Children;
        }

        public AccountInfo GetSession()
        {
            return session;
        }

        protected void SetSession(AccountInfo value)
        {
            session = value;
        }

        #endregion

        #region Methods

        public abstract AccountInfo OpenSession();
        
        public abstract bool Connect(AccountInfo account);

        public abstract bool Initialize();

        public abstract bool IsOnline();

        public abstract bool ValidateToken(ProviderCapability capability);

        public abstract void Disconnect(AccountInfo account);

        /// <summary>
        /// The base filters accept every node; subclasses override them to narrow results.
        /// </summary>
        public virtual Result ShouldInclude(StorageNode node)
        {
            return true;
        }

        public virtual Result ShouldInclude(StorageNode node, Collaborator collaborator)
        {
            return true;
        }

        public virtual Result ShouldInclude(StorageNode node, Collaborator collaborator, string value)
        {
            return true;
        }

        public virtual Result MatchesPattern(StorageNode node, string pattern, string value)
        {
            return true;
        }

        public virtual void Search(ResultsNotifier searchHandler)
        {
            Search(searchHandler, null);
        }

        /// <summary>
        /// Search the given directory for children that contain the search string in their file name.
        /// </summary>
        /// <param name="searchHandler"></param>
        /// <param name="parent"></param>
        public virtual void Search(ResultsNotifier searchHandler, Folder parent)
        {
            // Folders still to examine; shared with worker threads, so after seeding each access
            // is under a lock on this stack.
            Stack<Folder> pending = new Stack<Folder>();

            if (parent != null)
                pending.Push(parent);
            else
            {
                foreach (var item in Children)
                    pending.Push(item);
            }

            // Reset so the wait loop below counts only workers started by this search.
            threads = 0;

            FetchMetaForSearch(pending, searchHandler);

            int num = pending.Count;

            // Polls every 300 ms until no folder is pending and no worker is running; a cancelled
            // worker clears the stack, so the loop ends once the remaining workers finish.
            while (num > 0 || threads > 0)
            {
                lock (pending)
                {
                    num = pending.Count + threads;
                }
                Thread.Sleep(300);
            }

            // Sent once after all work ends, with an empty list and the flag true, whereas every
            // partial batch is raised with false.
            searchHandler.RaiseResultsReady(new List<StorageNode>(), true);

        }

        /// <summary>
        /// Queued or running workers; changed with Interlocked and read to cap work at eight and to
        /// detect completion.
        /// </summary>
        int threads = 0;

        private void PerformMetaSearchThreaded(Folder cloudFolder, Stack<Folder> pending, ResultsNotifier searchHandler)
        {
            // Counted before queueing so the wait loop in Search cannot see zero workers while
            // this item still waits in the pool.
            Interlocked.Increment(ref threads);

            System.Threading.ThreadPool.QueueUserWorkItem(x =>
            {
                bool success = false;
                
                // Total attempts are the Retries setting plus one, e.g. 7 with the default of 6.
                int retries = SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6) + 1;

                for (int i = 1; !success && i <= retries; )
                {
                   success = cloudFolder.IsLoaded();

                    if (searchHandler.Cancelled)
                    {
                        Interlocked.Decrement(ref threads);
                        // Clearing the stack stops new work and lets the wait loop in Search end.
                        lock (pending)
                        {
                            pending.Clear();
                        }

                        return;
                    }

                    i++;

                    // Back-off grows by powers of three: after the first failed attempt i is 2, so
                    // the wait is 9 × 300 = 2700 ms, then 8100 ms; no wait follows the last
                    // attempt.
                    if(!success && i <= retries)
                        System.Threading.Thread.Sleep((int)Math.Pow(3, i) * 300);
                }

                if (searchHandler.Cancelled)
                {
                    Interlocked.Decrement(ref threads);
                    return;
                }

                if (success)
                {
                    var children = new List<StorageNode>();

                    foreach (var folderChild in cloudFolder.GetFiles())
                    {
                        if (folderChild.Name.ToLower().Contains(searchHandler.LowerText()))
                            children.Add(folderChild);
                    }

                    if(children.Count > 0)
                        searchHandler.RaiseResultsReady(children, false);

                    foreach (var folderChild in cloudFolder.GetSubFolders())
                    {
                        lock (pending)
                        {
                            if (!searchHandler.Cancelled)
                                pending.Push(folderChild);
                        }
                    }
                }

                // Decremented before refilling so this slot counts as free under the limit of
                // eight.
                Interlocked.Decrement(ref threads);

                // Each finished worker pulls more folders itself, keeping up to eight workers busy
                // without a separate scheduler.
                FetchMetaForSearch(pending, searchHandler);
            });
        }

        private void FetchMetaForSearch(Stack<Folder> pending, ResultsNotifier searchHandler)
        {
            lock (pending)
            {
                // Holds the stack lock for the whole drain; folders left when eight workers are
                // busy are picked up as each worker finishes.
                while (threads < 8 && pending.Count > 0)
                {

                    Folder item = pending.Pop();

                    // A folder is reported itself when its lowercased name contains LowerText().
                    if (item.Name.ToLower().Contains(searchHandler.LowerText()))
                        searchHandler.RaiseResultsReady(new List<StorageNode>() { item }, false);

                    // Folders needing a refresh are loaded on a worker; others are searched here
                    // from their current contents.
                    if (item.NeedsRefresh())
                    {
                        PerformMetaSearchThreaded(item, pending, searchHandler);
                    }
                    else
                    {
                        var children = new List<StorageNode>();

                        foreach (var folderChild in item.GetFiles())
                        {
                            if (folderChild.Name.ToLower().Contains(searchHandler.LowerText()))
                                children.Add(folderChild);
                        }

                        if (children.Count > 0)
                            searchHandler.RaiseResultsReady(children, false);

                        foreach (var folderChild in item.GetSubFolders())
                        {
                            // Monitor locks are reentrant, so retaking the lock already held here
                            // does not block.
                            lock (pending)
                            {
                                if (!searchHandler.Cancelled)
                                    pending.Push(folderChild);
                            }
                        }
                    }

                    if (searchHandler.Cancelled)
                        break;
                }
            }
        }

        public virtual List<HashAlgorithm> GetSharedItems()
        {
            return new List<HashAlgorithm>();
        }

        /// <summary>
        /// The base returns null rather than an empty list, so callers must check for it.
        /// </summary>
        public virtual List<CloudProvider> GetRevisions()
        {
            return null;
        }

        #endregion

        #region Space Management

        /// <summary>
        /// Adds to the total downloaded so far and checks to see if it is necessary to 
        /// check the available space on the target file system.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public bool AccumulateBytes(long bytes)
        {
            downloadSpace += bytes;

            long available = Available;

            // Recheck after 10 MiB by default, or after 50 MiB when more than 1 GiB is free; e.g.
            // with 2 GiB free, a running total of 60 MiB returns true and resets.
            long checkThreshold = 1024 * 1024 * 10;

            if (available > 1024 * 1024 * 1024)
                checkThreshold = 50 * 1024 * 1024;

            if (available >= 0)
            {
                //11 MB must always be available on the target system and no more than the threshold
                //can be downloaded before available spaces is checked again,
                //reset download space
                if (available - downloadSpace < 1024 * 1024 * 11 || downloadSpace > checkThreshold)
                {
                    downloadSpace = 0;
                    return true;
                }
            }

            return false;
        }

        #endregion

    }
}
