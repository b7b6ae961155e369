/*
 * Keeps transfer tasks in a two-level tree, where each root task is either a standalone task or a
 * parent whose SubTasks list holds its children, and maps that tree to the rows of a list view
 * that shows a parent's children only while it is expanded. GetTaskAt and IndexOfTask work out row
 * positions on demand, counting one row per root plus its children when that root is expanded. A
 * separate cached flat list holds only leaf tasks and feeds the size, speed and state totals.
 * Methods that add, remove or reorder tasks rebuild that cache and raise TasksChanged with the new
 * visible row count, and most methods lock RootTasks and each SubTasks list on the list object
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CloudDownloads2;
using CloudFileDownloads;
using CloudUpload2;
using Shared.Helpers;
using Transfers.Copying;
using Transfers.Deferred;
using Transfers.Links;
using Transfers;
using TaskState = ProcessState.TaskState;

namespace App.TaskTree
{
    class TaskTree2
    {
        /// <summary>
        /// Both start at -1, and no method in this class reads or changes them after construction.
        /// </summary>
        public int FocusedIndex = -1;
        public int SelectedIndex = -1;
        /// <summary>
        /// Raised after structural or expansion changes, with TaskCount (the number of visible
        /// rows) as its argument.
        /// </summary>
        public event TasksChangedHandler TasksChanged;

        public List<TransferTask> RootTasks = null;
        /// <summary>
        /// Cache of leaf tasks built by RebuildFlatList; it stays null until first built.
        /// </summary>
        private List<TransferTask> list = null;

        public long TotalSize { get; private set; }
        public long CompletedSize { get; private set; }
        /// <summary>
        /// RecalculateTotals stores the summed GetSpeed of upload and FileTransferTask leaves here,
        /// so this holds a speed sum.
        /// </summary>
        public double PrimaryProgress { get; protected set; }

        /// <summary>
        /// RecalculateTotals stores the summed GetSpeed of SingleFileDownloadTask and
        /// FileTransferTask leaves here.
        /// </summary>
        public double SecondaryProgress { get; protected set; }

        public TaskTree2()
        {
            RootTasks = new List<TransferTask>();
            FocusedIndex = -1;
            SelectedIndex = -1;
        }

        public int TaskCount
        {
            get
            {
                lock (RootTasks)
                    return RootTasks.Sum(task => 1 + (task.SubTasks == null || !(task.Expanded) ? 0 : task.SubTasks.Count));
            }
        }

        public List<TransferTask> FlatTasks
        {
            get
            {
                // Built only on first use and not rebuilt here, so the list reflects the last
                // change that called RebuildFlatList.
                if (list == null) RebuildFlatList();
                return list;
            }
        }

        /// <summary>
        /// A root with a SubTasks list contributes only its children, and a root without one
        /// contributes itself. Parents therefore never appear, and their sizes are not counted
        /// again beside their children. Expansion state does not affect the result.
        /// </summary>
        public List<TransferTask> RebuildFlatList()
        {
            List<TransferTask> newList = new List<TransferTask>();
            lock (RootTasks)
            {
                foreach (var item in this.RootTasks)
                {
                    if (item.SubTasks != null)
                        lock (item.SubTasks)
                        {
                            newList.AddRange(item.SubTasks);
                        }
                    else
                        newList.Add(item);
                }
            }
            list = newList;
            return list;
        }

        /// <summary>
        /// Appends each task to its own parent's SubTasks, so each task needs a parent with a
        /// non-null SubTasks list. Parents are not added to RootTasks here, so they must already be
        /// roots for their children to get rows.
        /// </summary>
        public void AttachTasks(List<TransferTask> list)
        {
            foreach (var i in list)
            {
                lock (i.ParentTask().SubTasks)
                {
                    i.ParentTask().SubTasks.Add(i);
                }
            }
            // The event fires before the cache is rebuilt, so a handler reading FlatTasks at that
            // moment still gets the previous list.
            if (TasksChanged != null) TasksChanged(TaskCount);
            RebuildFlatList();
        }

        /// <summary>
        /// Placement follows item.ParentTask(). A parentless task becomes a root unless it is
        /// already present. A child first makes sure its parent is a root and is then appended to
        /// the parent's SubTasks with no duplicate check.
        /// </summary>
        public void InsertTask(TransferTask item, TransferTask parent)
        {
            if (item.ParentTask() == null)
            {
                lock (RootTasks)
                    if (!RootTasks.Contains(item)) RootTasks.Add(item);
            }
            else
            {
                lock (RootTasks)
                {
                    if (!RootTasks.Contains(item.ParentTask())) RootTasks.Add(item.ParentTask());
                }
                lock (item.ParentTask().SubTasks)
                {
                    item.ParentTask().SubTasks.Add(item);
                }
            }
            if (TasksChanged != null) TasksChanged(TaskCount);
            RebuildFlatList();
        }

        /// <summary>
        /// A parent left with no children stays in RootTasks here, unlike in RemoveTaskEverywhere
        /// and RemoveWhere.
        /// </summary>
        public void RemoveFromParent(TransferTask item, TransferTask parent)
        {
            if (parent == null)
            {
                lock (RootTasks)
                    RootTasks.Remove(item);
            }
            else
            {
                lock (parent.SubTasks)
                {
                    parent.SubTasks.Remove(item);
                }
            }
            if (TasksChanged != null) TasksChanged(TaskCount);
            RebuildFlatList();
        }

        /// <summary>
        /// Only tasks with a SubTasks list can expand. The cache is not rebuilt because its
        /// contents do not depend on expansion.
        /// </summary>
        public void ToggleExpansion(TransferTask item)
        {
            if (item.SubTasks != null)
                lock (RootTasks)
                {
                    item.SetExpanded(!item.Expanded);
                    if (TasksChanged != null) TasksChanged(TaskCount);
                }
        }

        /// <summary>
        /// Maps a visible row to a task. Example: root A at row 0 with 3 expanded children, then B.
        /// Index 2 returns A.SubTasks[2 - 0 - 1], which is SubTasks[1]. Index 4 passes A (i becomes
        /// 3, then 4) and returns B. Rows past the end give null.
        /// </summary>
        public TransferTask GetTaskAt(int index)
        {
            int i = 0;

            lock (RootTasks)
            {
                foreach (var item in RootTasks)
                {
                    if (i == index)
                        return item;
                    else
                    {
                        if (item.SubTasks != null)
                        {
                            lock (item.SubTasks)
                            {
                                if (item.Expanded)
                                    if (i + item.SubTasks.Count >= index)
                                        return item.SubTasks[index - i - 1];
                                    else
                                        i += item.SubTasks.Count;
                            }
                        }
                        i++;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Inverse of GetTaskAt. A child's row is its parent's row plus its position plus one. The
        /// result is -1 when the task is absent or hidden under a collapsed parent.
        /// </summary>
        public int IndexOfTask(TransferTask item)
        {
            int i = 0;
            lock (RootTasks)
            {
                foreach (var p in RootTasks)
                {
                    if (item == p)
                        return i;
                    else
                    {
                        if (p.SubTasks != null)
                            if (p.Expanded)
                            {
                                lock (p.SubTasks)
                                {
                                    int k = p.SubTasks.FindIndex((task) => task == item);
                                    if (k >= 0) return i + k + 1;
                                    i += p.SubTasks.Count;
                                }
                            }
                        i++;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Unlike ToggleExpansion, ExpandAll and CollapseAll walk RootTasks without taking its
        /// lock.
        /// </summary>
        public void ExpandAll()
        {
            foreach (var item in RootTasks)
            {
                if (item.SubTasks != null)
                    item.SetExpanded(true);
            }
            if (TasksChanged != null) TasksChanged(TaskCount);
        }

        public void CollapseAll()
        {
            foreach (var item in RootTasks)
            {
                if (item.SubTasks != null)
                    item.SetExpanded(false);
            }
            if (TasksChanged != null) TasksChanged(TaskCount);
        }

        /// <summary>
        /// Refreshes the parent's progress before returning it; a root task yields null.
        /// </summary>
        internal TransferTask GetParentTask(TransferTask t)
        {
            TransferTask par = t.ParentTask();
            par?.UpdateProgress();
            return par;
        }

        /// <summary>
        /// Checks children first, then roots themselves, and stops at the first match. Removing a
        /// parent's last child also drops the parent from RootTasks. Each removal is followed at
        /// once by a return, because continuing to enumerate a modified list would throw. The inner
        /// locks on RootTasks re-enter the lock this thread already holds.
        /// </summary>
        internal void RemoveTaskEverywhere(TransferTask task)
        {
            lock (RootTasks)
            foreach (var i in this.RootTasks)
            {
                if (i.SubTasks != null)
                    lock (i.SubTasks)
                    {
                        foreach (var j in i.SubTasks)
                        {
                            if (j == task)
                            {
                                i.SubTasks.Remove(task);
                                if (i.SubTasks.Count == 0)
                                {
                                    lock (RootTasks)
                                        this.RootTasks.Remove(i);
                                }
                                else
                                    i.UpdateProgress();
                                RebuildFlatList();
                                if (TasksChanged != null) TasksChanged(TaskCount);
                                return;
                            }
                        }
                    }
                if (i == task)
                {
                    lock (RootTasks)
                        this.RootTasks.Remove(i);
                    RebuildFlatList();
                    if (TasksChanged != null) TasksChanged(TaskCount);
                    return;
                }
            }
        }

        /// <summary>
        /// Children are tested and parents are not. A standalone root is tested itself. Roots to
        /// drop are collected and removed after the loop, because removing from RootTasks while
        /// enumerating it would throw. Example: A has a succeeded and a pending child, and B is a
        /// succeeded standalone task; with a Success predicate, A loses one child and refreshes its
        /// progress, B is dropped, and 2 is returned.
        /// </summary>
        internal int RemoveWhere(Func<TransferTask, bool> conditionMethod)
        {
            int removed = 0;
            List<TransferTask> emptyParents = new List<TransferTask>();
            lock (RootTasks)
            {
                foreach (var item in RootTasks)
                {
                    if (item.SubTasks != null)
                    {
                        lock (item.SubTasks)
                        {
                            int count = item.SubTasks.RemoveAll(task => conditionMethod(task));
                            if (count > 0)
                                removed += count;
                        }
                        // This also holds for a parent whose SubTasks list was already empty, so
                        // that parent is dropped even though nothing matched.
                        if (item.SubTasks.Count == 0)
                            emptyParents.Add(item);
                        else
                            item.UpdateProgress();
                    }
                    else if (conditionMethod(item))
                    {
                        removed++;
                        emptyParents.Add(item);
                    }
                }
            }
            foreach (var item in emptyParents)
            {
                lock (RootTasks)
                {
                    RootTasks.Remove(item);
                    // When only such already-empty parents were dropped, the result becomes 1, so
                    // the cache is rebuilt and the event fires.
                    if (removed == 0)
                        removed++;
                }
            }
            if (removed > 0)
            {
                RebuildFlatList();
                if (TasksChanged != null) TasksChanged(TaskCount);
            }
            return removed;
        }

        internal void RemoveCompletedTasks()
        {
            RemoveWhere(task => task.State == TaskState.Success);
        }

        internal void RemoveCompletedBasicTasks()
        {
            // Removes succeeded tasks of the four listed types only.
            RemoveWhere(t => t.State == TaskState.Success && (t is BatchDownloadTask || t is BasicTaskVariantB || t is LinkDownloadTask || t is DeferredTransferTask));
        }

        internal void RemovePendingTasks()
        {
            RemoveWhere(task => task.State == TaskState.Pending);
        }

        internal void RemoveCancelledTasks()
        {
            RemoveWhere(task => task.State == TaskState.Canceled);
        }

        /// <summary>
        /// Canceled tasks are always removed. Succeeded tasks are all removed when onlybasicTasks
        /// is false, and otherwise only those of the four listed types. Any exception, whether from
        /// the predicate, a progress update or an event handler, makes this return 0, even if some
        /// tasks were already removed.
        /// </summary>
        internal int RemoveDoneTasks(bool onlybasicTasks)
        {
            try
            {
                return RemoveWhere(t => t.State == TaskState.Canceled || (t.State == TaskState.Success && !onlybasicTasks) ||
                (t.State == TaskState.Success && (t is BatchDownloadTask || t is BasicTaskVariantB || t is LinkDownloadTask || t is DeferredTransferTask)));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sums over leaf tasks only, so parent totals are not added on top of their children's.
        /// FileTransferTask leaves count toward both speed totals. The lock is taken on whichever
        /// list instance is cached when the method starts.
        /// </summary>
        public void RecalculateTotals()
        {
            if (list == null) RebuildFlatList();
            lock (list)
            {
                TotalSize = list.Sum(t => t.Size);
                CompletedSize = list.Sum(t => t.GetTransferredBytes());
                SecondaryProgress = list.Where(t => t is SingleFileDownloadTask || t is FileTransferTask).Sum(t => t.GetSpeed());
                PrimaryProgress = list.Where(t => t is UploadTask || t is FileTransferTask).Sum(t => t.GetSpeed());
            }
        }

        /// <summary>
        /// A parent or standalone task moves within RootTasks, and a child moves within its
        /// parent's SubTasks. The return value is the task's new row, or -1 for a child under a
        /// collapsed parent.
        /// </summary>
        public int MoveTask(TransferTask item, CloudClient.MoveDirection direction)
        {
            if (item.IsParent())
            {
                CommonHelpers.MoveListItem(this.RootTasks, item, direction);
            }
            else
            {
                TransferTask pr = item.ParentTask();
                if (pr != null)
                {
                    CommonHelpers.MoveListItem(pr.SubTasks, item, direction);
                }
                else
                    CommonHelpers.MoveListItem(this.RootTasks, item, direction);
            }
            if (TasksChanged != null) TasksChanged(TaskCount);
            RebuildFlatList();
            return IndexOfTask(item);
        }

        /// <summary>
        /// Counts leaf tasks from the cached list, and states other than Success, Failed and
        /// Pending add only to total. Example: 2 succeeded, 1 failed, 1 canceled and 1 pending give
        /// total 5, completed 2, failed 1 and pending 1.
        /// </summary>
        public void CountStates(out int total, out int completed, out int failed, out int pending)
        {
            total = 0;
            completed = 0;
            failed = 0;
            pending = 0;
            if (list == null) RebuildFlatList();
            lock (list)
            {
                foreach (var item in list)
                {
                    total++;
                    if (item.State == TaskState.Success)
                        completed++;
                    if (item.State == TaskState.Failed)
                        failed++;
                    if (item.State == TaskState.Pending)
                        pending++;
                }
            }
        }
    }
}
