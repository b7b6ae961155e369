/*
 * Code-behind that only loads the tab control's XAML, with no logic.
 */
using ClusterDisks.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace NewTabViews
{
    public partial class NewTabControl : UserControl
    {
        public NewTabControl()
        {
            InitializeComponent();
        }
    }
}
