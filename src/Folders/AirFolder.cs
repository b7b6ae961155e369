/*
 * Defines an abstract folder that caches its subfolders and files, refreshes them by merging newly
 * fetched lists by name, and tracks whether the cache is stale. Lookups first call IsReady, which
 * accepts the cache when both lists exist and are not stale, and otherwise defers to the
 * subclass's IsLoaded. MarkAllStale and Reload flag every cached descendant as stale. Each list is
 * locked on its own instance during lookups, merges and stale marking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using Core;
using FileSystem;
using Folders;
using Results2;
using Transfers2;

namespace Folders
{
    public abstract class Folder : StorageNode
    {
        /// <summary>
        /// Set by MarkStaleRecursive and cleared at the start of each merge. While it is true,
        /// NeedsRefresh reports the folder as needing a refresh.
        /// </summary>
        private bool isStale;
        internal bool GetIsStale() => isStale;
        internal void SetIsStale(bool a) => isStale = a;

        private List<Folder> subFolders;
        public List<Folder> GetSubFolders() => subFolders;
        protected void SetSubFolders(List<Folder> value) => subFolders = value;

        private List<FileEntry> files;
        public List<FileEntry> GetFiles() => files;
        protected void SetFiles(List<FileEntry> value) => files = value;

        public virtual bool IsRootFolder() => false;
        protected virtual void SetIsLocked(bool a) { }

        /// <summary>
        /// Returns null both when no subfolder has that name and when the folder is not ready, so
        /// HasSubFolder cannot tell the two cases apart.
        /// </summary>
        public Folder FindSubFolder(string a)
        {
            if (!IsReady()) return null;
            lock (GetSubFolders()) foreach (Folder f in GetSubFolders()) if (f.Name == a) return f;
            return null;
        }
        public FileEntry FindFile(string a)
        {
            if (!IsReady()) return null;
            // string.Compare here is culture-sensitive, unlike the == comparison that
            // FindSubFolder uses.
            lock (GetFiles()) return GetFiles().FirstOrDefault(f => string.Compare(f.Name, a) == 0);
        }

        /// <summary>
        /// On the first load newList itself becomes the cached list. Later loads match entries by
        /// name: matches are updated through CopyFrom, unmatched old entries are dropped, and
        /// leftover new entries are appended. For example, old {A,B} with new {B,C} keeps B updated
        /// from the new B, removes A and appends C. newList is consumed in the process.
        /// </summary>
        protected void MergeSubFolders(List<Folder> newList)
        {
            SetIsStale(false);
            if (GetSubFolders() == null)
            {
                SetSubFolders(newList);
            }
            else
            {
                // Removals are collected first and applied after the loop, because removing items
                // while enumerating the list would throw.
                List<Folder> t = new List<Folder>();
                lock (GetSubFolders())
                {
                    foreach (Folder folder in GetSubFolders())
                    {
                        Folder newFolder = newList.Find(f => f.Name == folder.Name);
                        if (newFolder == null)
                        {
                            t.Add(folder);
                        }
                        else
                        {
                            folder.CopyFrom(newFolder);
                        }
                        // Removes each matched entry so that only unmatched new entries remain for
                        // AddRange.
                        newList.Remove(newFolder);
                    }
                    foreach (Folder folder in t) GetSubFolders().Remove(folder);
                    GetSubFolders().AddRange(newList);
                }
            }
        }
        /// <summary>
        /// Uses the same name-based merge as MergeSubFolders, applied to files.
        /// </summary>
        protected void MergeFiles(List<FileEntry> newList)
        {
            SetIsStale(false);
            if (GetFiles() == null)
            {
                SetFiles(newList);
            }
            else
            {
                lock (GetFiles())
                {
                    List<FileEntry> t = new List<FileEntry>();
                    foreach (FileEntry file in GetFiles())
                    {
                        FileEntry newFile = newList.Find(f => f.Name == file.Name);
                        if (newFile == null)
                        {
                            t.Add(file);
                        }
                        else
                        {
                            file.CopyFrom(newFile);
                        }
                        newList.Remove(newFile);
                    }
                    foreach (FileEntry file in t) GetFiles().Remove(file);
                    GetFiles().AddRange(newList);
                }
            }
        }

        public void MarkAllStale() { MarkStaleRecursive(); }

        /// <summary>
        /// Reports false when not ready, so a folder that is not loaded never counts as empty.
        /// </summary>
        public bool IsEmpty()
        {
            if (!IsReady()) return false;
            return GetFiles().Count == 0 && GetSubFolders().Count == 0;
        }
        public bool HasSubFolder(string a) { return FindSubFolder(a) != null; }
        public bool HasFile(string a) { return FindFile(a) != null; }
        /// <summary>
        /// Ensures a subfolder with this name exists in a, copies every file into it, then recurses
        /// into each child. Because &amp;&amp; short-circuits, children after the first failure are
        /// skipped. Any exception results in false.
        /// </summary>
        public override Result CopyTo(Folder a)
        {
            try
            {
                IsReady();
                if (!a.HasSubFolder(Name)) a.CreateFolder(Name);
                Folder var = a.FindSubFolder(Name);
                foreach (FileEntry file in GetFiles()) file.CopyTo(var);
                bool tempbool = true;
                foreach (Folder child in GetSubFolders())
                    tempbool = tempbool && child.CopyTo(var);
                return tempbool;
            }
            catch { return false; }
        }
        public bool NeedsRefresh() => GetFiles() == null || GetSubFolders() == null || GetIsStale();
        /// <summary>
        /// IsLoaded is called only when NeedsRefresh is true.
        /// </summary>
        public bool IsReady()
        {
            return !NeedsRefresh() || IsLoaded();
        }

        /// <summary>
        /// Walks the subtree with an explicit stack instead of recursion. Each list is locked only
        /// while its children are pushed onto the stack.
        /// </summary>
        private void MarkStaleRecursive()
        {
            SetIsStale(true);
            if (GetSubFolders() != null)
            {
                Stack<Folder> toInitilize = new Stack<Folder>();
                lock (GetSubFolders()) GetSubFolders().ForEach(f => toInitilize.Push(f));
                while (toInitilize.Count > 0)
                {
                    Folder current = toInitilize.Pop();
                    current.SetIsStale(true);
                    if (current.GetSubFolders() != null) lock (current.GetSubFolders()) current.GetSubFolders().ForEach(f => toInitilize.Push(f));
                }
            }
        }
        /// <summary>
        /// Try to initilize info - return true if managed to load needed info.
        /// </summary>
        public bool Reload()
        {
            // Marking the subtree stale makes later IsReady calls go through IsLoaded until a
            // merge clears the flag.
            MarkStaleRecursive();
            return IsLoaded();
        }

        public abstract bool IsLoaded();

        /// <summary>
        /// Passes the notifier and this folder to the host's Search.
        /// </summary>
        public void Accept(ResultsNotifier a)
        {
            GetHost().Search(a, this);
        }

        public abstract Result CreateFolder(string a);
        public abstract FileTransferBase AddFile(Stream a, string b, long c, DateTime d, DateTime e, string f = "");
    }
}
