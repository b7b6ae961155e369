/*
 * Code-behind that only loads the control's XAML in its constructor, adding no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClusterListItemViews
{
    /// <summary>
    /// Interaction logic for ClusterListItemControl.xaml
    /// </summary>
    public partial class ClusterListItemControl : UserControl
    {
        public ClusterListItemControl()
        {
            InitializeComponent();
        }
    }
}
