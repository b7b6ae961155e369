/*
 * Orders pairs of storage node and list-view row by the node's file name or path, size, modified
 * time or shell type name, chosen by Column, in the direction set by Ascending; folders and files
 * are grouped apart before the column is looked at.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Core;
using Folders;
using FileSystem;

namespace ListViewSorting
{
    class ListItemSorter : IComparer<KeyValuePair<StorageNode, ListViewItem>>
    {
        public int Column = 0;
        public bool Ascending = true;

        public int Compare(KeyValuePair<StorageNode, ListViewItem> xpar, KeyValuePair<StorageNode, ListViewItem> ypar)
        {
            try
            {
                // Swapping the operands reverses every result below, including the grouping, so
                // descending order puts files ahead of folders.
                if (!Ascending)
                {
                    var temp = xpar;
                    xpar = ypar;
                    ypar = temp;
                }

                var x = xpar.Key;
                var y = ypar.Key;

                if (x is Folder && y is FileEntry)
                    return -1;

                if (y is Folder && x is FileEntry)
                    return 1;

                // A Column outside 0 to 3 leaves this -1, so every pair compares as less.
                int result = -1;
                switch (Column)
                {
                    case 0: //fileName
                        {
                            // The path is compared when present, and the bare Name only when the
                            // path is null or empty.
                            var nameX = !string.IsNullOrEmpty(x.GetPath()) ? x.GetPath() : x.Name;
                            var nameY = !string.IsNullOrEmpty(y.GetPath()) ? y.GetPath() : y.Name;
                            result = nameX.CompareTo(nameY);
                            break;
                        }
                    case 1: //size
                        {
                            result = x.Size.CompareTo(y.Size);
                            break;
                        }
                    case 2:
                        {
                            result = x.GetModifiedAt().CompareTo(y.GetModifiedAt());
                            break;
                        }
                    case 3: //type
                        {
                            // Items sort by the type text the shell gives for each name.
                            var typeX = IconCache.ShellIconProvider.GetInstance().GetDisplayName(x.Name);
                            var typeY = IconCache.ShellIconProvider.GetInstance().GetDisplayName(y.Name);
                            result = typeX.CompareTo(typeY);
                            break;
                        }
                }

                return result;
            }
            catch
            {
                // Any exception while comparing makes the two items count as equal.
                return 0;
            }
        }
    }
}
