/*
 * Sorts tree nodes by their text, but keeps the node at index 0 of a tree's root level ahead of
 * all others.
 */
using System.Collections;
using System.Windows.Forms;

namespace App.TreeViewSorting
{
	public class TreeNodeComparer : IComparer
        {
            public int Compare(object a, object b)
            {
                TreeNode ax = a as TreeNode;
                TreeNode bx = b as TreeNode;
                // A node counts as first only while it is attached to a tree, at root level, at
                // index 0.
                bool aFirst = ax.TreeView != null && ax.Parent == null && ax.Level == 0 && ax.Index == 0;
                bool bFirst = bx.TreeView != null && bx.Parent == null && bx.Level == 0 && bx.Index == 0;
                if(aFirst || bFirst)
                {
                    // Two first nodes tie; otherwise the first node sorts before the other.
                    return aFirst == bFirst ? 0 : (aFirst ? -1 : 1);
                }
                return string.Compare(ax.Text, bx.Text);
            }
        }
}
