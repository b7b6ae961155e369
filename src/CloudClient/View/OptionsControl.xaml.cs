/*
 * Code-behind for an options view. It opens clicked hyperlinks with Process.Start. A folder
 * picker, owned by the host window, sets the LogFolder of the SettingsViewModel in DataContext. A
 * proxy settings form is shown modally with the app theme applied.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SettingsViewModels;
using Shared.Helpers;
using Dialogs2;
using ProxyOptions;

namespace CloudClient.View
{
    /// <summary>
    /// Interaction logic for OptionsControl.xaml
    /// </summary>
    public partial class OptionsControl : UserControl
    {
        public OptionsControl()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                // Handled is set only if Process.Start returned without throwing; any exception is
                // discarded.
                e.Handled = true;
            }
            catch
            {
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The current LogFolder seeds the dialog, and the containing window's native handle is
            // passed as its owner.
            var path = DialogService.SelectFolder((DataContext as SettingsViewModel).LogFolder, new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle);
            // A null or empty path leaves LogFolder as it was.
            if (!string.IsNullOrEmpty(path))
            {
                (DataContext as SettingsViewModel).LogFolder = path;
            }
        }

        private void ProxyButton_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the form once the modal ShowDialog returns.
            using (var wnd = new ProxyOptionsForm())
            {
                CommonHelpers.ApplyThemeToForm(wnd);
                wnd.ShowDialog();
            }
        }
    }
}
