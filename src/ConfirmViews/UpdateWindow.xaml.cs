/*
 * Code-behind for a window that drives the DownloadViewModel in its DataContext: loading the
 * window runs the view model's start command, and the Cancel button runs its cancel command.
 */
using AutoUpdate;
using System.Windows;

namespace ConfirmViews
{
    public partial class ConfirmWindow : Window
    {
        public ConfirmWindow()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as DownloadViewModel).CancelCommand.Execute(null);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (this.DataContext as DownloadViewModel).GetStartCommand().Execute(null);
        }
    }
}
