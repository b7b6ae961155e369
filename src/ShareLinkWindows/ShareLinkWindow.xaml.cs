/*
 * Window code-behind whose copy and email buttons run the matching command from the
 * ShareLinkViewModel in DataContext with a null parameter; close just closes.
 */
using ShareLink;
using System.Windows;
using System.Windows.Controls;

namespace ShareLinkWindows
{
    /// <summary>
    /// Interaction logic for ShareLinkWindow.xaml
    /// </summary>
    public partial class ShareLinkWindow : Window
    {
        public ShareLinkWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// DataContext must be a ShareLinkViewModel when clicked, or the cast yields null.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as ShareLinkViewModel).GetCopyLinkCommand().Execute(null);
        }

        private void EmailButton_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as ShareLinkViewModel).GetShareEmailCommand().Execute(null);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
