/*
 * Window code-behind whose hyperlink handler starts a process for the link's absolute URI;
 * navigation is marked handled only when that start succeeds.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace ProgressViews
{
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }
        
        private void Link(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // A failure here skips the Handled flag, and the empty catch stops the exception
                // from leaving the handler.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
            catch
            {

            }
        }
    }
}
