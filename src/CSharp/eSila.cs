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
                if(ax.Parent == null && ax.Level == 0 && ax.Index == 0)
                {
                    return 0;
                }
                return string.Compare(ax.Text, bx.Text);
            }
        }
}
