/*
 * Shows a window whose title and message text come from the caller; clicking its button closes the
 * window and returns nothing else.
 */
using System.Windows;
using System.Windows.Controls;

namespace WaitWindowViews
{
    /// <summary>
    /// Interaction logic for waitwindow.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        public WaitWindow(string caption, string message)
        {
            InitializeComponent();
            Title = caption;
            InfoLabel.Content = message;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
