/*
 * Shows the application's windows and dialogs from view models through one shared Instance.
 * ShowViewModel looks up the window type registered for a view model's type, sets it as
 * DataContext, and shows it modally. It records the window so that CloseViewModel can later close
 * it with a result. The class also shows a task window on the UI thread, a folder picker with a
 * Windows Forms fallback, and yes/no or information message boxes.
 */
using GalaSoft.MvvmLight.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Windows;
using GalaSoft.MvvmLight;
using AccountLimits;
using AutoUpdate;
using TaskWindows;
using TaskViewModels;
using ProgressViews;
using ConfirmViews;
using Transfers;

namespace Dialogs2
{
    class DialogService
    {
        /// <summary>
        /// Singleton instance
        /// </summary>
        public static readonly DialogService Instance = new DialogService();
        static DialogService() { } // made on first use, not when a method that names it is compiled (Mono would fail those methods without WPF)
        List<ITransferTaskHolder> transferTaskHolders = new List<ITransferTaskHolder>();
        /// <summary>
        /// Maps a view model type to the window type created for it. A view model type missing here
        /// makes ShowViewModel throw KeyNotFoundException.
        /// </summary>
        Dictionary<Type, Type> viewModelWindowTypes = new Dictionary<Type, Type>();
        /// <summary>
        /// Open modal windows keyed by their view model. The entry is added in ShowViewModel and
        /// removed in CloseViewModel.
        /// </summary>
        Dictionary<ViewModelBase, object> openWindows = new Dictionary<ViewModelBase, object>();

        public DialogService()
        {
            viewModelWindowTypes.Add(typeof(LicenseActivationViewModel), typeof(ProgressWindow));
            viewModelWindowTypes.Add(typeof(DownloadViewModel), typeof(ConfirmWindow));
        }

        public void ShowTaskWindow(TransferTask task)
        {
            // Runs the window creation directly when already on the UI thread, and queues it to
            // the dispatcher otherwise.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                TaskWindow window = new TaskWindow();
                window.SetOperation(task);
                window.Show();
            });
        }

        public bool? ShowViewModel(ViewModelBase viewModel, object[] args = null)
        {
            Type windowType = viewModelWindowTypes[viewModel.GetType()];
            Window window;
            if (args == null)
            {
                window = Activator.CreateInstance(windowType) as Window;
            }
            else
            {
                // The whole args array is passed as one constructor argument, so the window type
                // needs a constructor taking object[].
                window = Activator.CreateInstance(windowType, new object[] { args }) as Window;
            }
            // Any exception while assigning the main window as owner is swallowed, and the dialog
            // is shown without an owner.
            try
            {
                if (window != Application.Current.MainWindow)
                {
                    window.Owner = Application.Current.MainWindow;
                }
            }
            catch
            {
            }

            window.DataContext = viewModel;
            // Stored before ShowDialog, which blocks until the window closes. CloseViewModel,
            // called while the dialog is open, needs the entry to find the window.
            openWindows[viewModel] = window;
            return window.ShowDialog();
        }

        public void CloseViewModel(ViewModelBase viewModel, bool? res)
        {
            var window = (Window)openWindows[viewModel];
            // Setting DialogResult before closing makes the blocked ShowDialog in ShowViewModel
            // return res.
            window.DialogResult = res;
            window.Close();
            openWindows.Remove(viewModel);
        }

        public static string SelectFolder(string initialPath, IntPtr owner)
        {
            string selectedPath = null;
            // A null start path defaults to the user's Documents folder.
            if (initialPath == null)
            {
                initialPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            if (CommonFileDialog.IsPlatformSupported)
            {
                CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;
                dialog.InitialDirectory = initialPath;
                if (dialog.ShowDialog(owner) == CommonFileDialogResult.Ok)
                {
                    selectedPath = dialog.FileName;
                }
                dialog.Dispose();
            }
            else
            {
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.SelectedPath = initialPath;
                dialog.ShowNewFolderButton = true;
                // This fallback dialog is shown without the owner handle.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    selectedPath = dialog.SelectedPath;
                }
                dialog.Dispose();
            }

            // Null when the user cancels either dialog.
            return selectedPath;
        }
        
        public bool ShowMessage(string message, string title, bool yesno, bool alert = false)
        {
            var res = MessageBoxResult.None;
            if (yesno)
            {
                res = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            }
            else
            {
                res = MessageBox.Show(message, title, MessageBoxButton.OK, alert ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }

            // True only for Yes, so OK-only dialogs always return false.
            if (res == MessageBoxResult.Yes)
                return true;

            return false;
        }
    }
}
