/*
 * Hosts an explorer tab's Windows Forms panel inside WPF and points the cluster tabs at that tab's
 * clusters view model, wiring both when the control first loads.
 */
using ExplorerTabs;
using System.Windows;
using System.Windows.Controls;

namespace ExplorerControls
{
    public partial class ExplorerControl : System.Windows.Controls.UserControl
    {
        public ExplorerControl()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; the empty-host
            // check makes this wiring run only once.
            if (windowsFormsHost.Child == null)
            {
                // DataContext must already be an ExplorerTab here, or the cast throws.
                cloudsTabControl.DataContext = ((ExplorerTab)DataContext).GetClustersViewModel();
                windowsFormsHost.Child = ((ExplorerTab)DataContext)?.PanelExplorer;
            }
        }
    }
}
