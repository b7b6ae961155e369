/*
 * Builds a path-sorted map of comparison items from storage entries on two sides. AddChange routes
 * an entry pair by its flag: a left entry creates an item only for a non-empty path not yet
 * present, while a right entry merges into an existing item through UpdateRightItem or else
 * creates one. Merging needs the left entry for a path to arrive first; a left entry for a path
 * that is already present is dropped.
 */
namespace SyncEngine.Changes
{
    using System;
    using System.Collections.Generic;

    internal class SyncChangeMap : SortedDictionary<string, FileSync.Comparison.ComparisonItem>
    {
        private void AddLeftItem(FileEntries.StorageEntry a, FileEntries.StorageEntry b)
        {
            FileSync.Comparison.ComparisonItem value = new FileSync.Comparison.ComparisonItem(a, true, b);
            if (value.GetRelativePath().Length > 0 && !this.ContainsKey(value.GetRelativePath()))
            {
                this.Add(value.GetRelativePath(), value);
            }
        }

        private void AddRightItem(FileEntries.StorageEntry a, FileEntries.StorageEntry b)
        {
            FileSync.Comparison.ComparisonItem value = new FileSync.Comparison.ComparisonItem(a, false, b);
            FileSync.Comparison.ComparisonItem fullInfo;
            // The item built above only supplies the lookup key when the path is already present;
            // it is then discarded and the stored item is updated instead.
            if (this.TryGetValue(value.GetRelativePath(), out fullInfo))
            {
                fullInfo.UpdateRightItem(a, b);
            }
            else
            {
                if (value.GetRelativePath().Length > 0)
                {
                    this.Add(value.GetRelativePath(), value);
                }
            }
        }

        public void AddChange(FileEntries.StorageEntry a, FileEntries.StorageEntry b, bool c)
        {
            if (c)
            {
                this.AddLeftItem(a, b);
            }
            else
            {
                this.AddRightItem(a, b);
            }
        }
    }
}
