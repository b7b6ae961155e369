/*
 * Shows one transfer task in a window that the user cannot close until the task finishes.
 * SetOperation wraps the task in a holder, binds it, sets the title, and hooks finishing and
 * taskbar progress. A close request before finishing cancels the task instead. The finish action
 * then allows closing, and the close detaches progress and removes the task from the settings.
 */
using TaskViews;
using GalaSoft.MvvmLight.Threading;
using TaskViewModels;
using Transfers;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TaskWindows
{
    /// <summary>
    /// Interaction logic for TaskWindow.xaml
    /// </summary>
    public partial class TaskWindow : Window
    {
        /// <summary>
        /// Set only by the finish action; while false, Window_Closing turns a close into a cancel.
        /// </summary>
        private bool closeAllowed;

        public TaskWindow()
        {
            InitializeComponent();
        }

        internal void SetOperation(TransferTask task)
        {
            var context = new ITransferTaskHolder(task);
            taskControl.DataContext = context;
            this.Title = context.Operation;

            // An already set finish action is kept, and then this window never sets closeAllowed
            // itself.
            if (context.GetFinishAction() == null)
                context.Finish(() => DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    closeAllowed = true;
                    Close();
                }));

            context.ProgressChanged += Context_ProgressChanged;
        }

        private void Context_ProgressChanged(object sender, int e)
        {
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                try
                {
                    // Progress arrives as a percentage; 50 becomes 0.5 for the taskbar's 0-to-1
                    // range.
                    taskbarInfo.ProgressValue = (double)(e / 100f);
                }
                catch { }
            });
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!closeAllowed)
            {
                e.Cancel = true;
                // The cancel command is queued to the UI thread via Task.Run, after this closing
                // handler returns.
                Task.Run(() => DispatcherHelper.CheckBeginInvokeOnUI(() => (taskControl.DataContext as ITransferTaskHolder).Cancel.Execute(null)));
            }
            else
            {
                if (taskControl.DataContext != null)
                {
                    (taskControl.DataContext as ITransferTaskHolder).ProgressChanged -= Context_ProgressChanged;
                    CloudTransfer2.TransferManager.GetInstance().GetSettings().RemoveFromParent((this.taskControl.DataContext as ITransferTaskHolder).Task, null);
                }
            }
        }
    }
}
