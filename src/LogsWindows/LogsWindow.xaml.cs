/*
 * Shows the application log in a rich text box. On load it replays the logger's stored entries,
 * then subscribes to LogWritten for live lines, and it unsubscribes on closing. Each entry gets a
 * timestamp and a color for its level and is appended on the UI thread. Saving writes the whole
 * log to a user-chosen text file through the logger and reports the result in a message box.
 */
using System.Windows;
using Logging;
using System;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Forms;
using Configuration2;
using Shared.Helpers;
using System.ComponentModel;
using LogEntries;

namespace LogsWindows
{
    /// <summary>
    /// Interaction logic for LogsWindow.xaml
    /// </summary>
    public partial class LogsWindow : Window
    {
        public LogsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// LogWritten handler; wrapping level and text in a LogEntry sends live entries down the
        /// same path as replayed ones.
        /// </summary>
        private void OnLog(AppLogger.LogLevel level, string text)
        {
            AddLogEntry(new LogEntry(level, text));
        }

        private void AddLogEntry(LogEntry log)
        {
            try
            {
                if (log == null) return;

                string color;
                // Status and Error each get their own color; every other level shares a third.
                if (log.Level == AppLogger.LogLevel.Status)
                    color = "#0000ff";
                else if (log.Level == AppLogger.LogLevel.Error)
                    color = "#ff0000";
                else
                    color = "#000000";

                // The timestamp is taken at display time, so all replayed entries show the moment
                // the window loaded.
                AppendText(DateTime.Now.ToLongTimeString() + " " + log.Message + Environment.NewLine, color);
            }
            catch
            {
            }
        }

        private void AppendText(string text, string color)
        {
            // CheckBeginInvokeOnUI runs the lambda at once on the UI thread and queues it from any
            // other thread, so appends work from any caller.
            GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var converter = new System.Windows.Media.BrushConverter();
                // An empty range at the document end; setting its Text inserts there, so the color
                // applies only to the new line.
                var textRange = new TextRange(richText.Document.ContentEnd, richText.Document.ContentEnd);

                textRange.Text = text;

                try
                {
                    // A color string BrushConverter cannot parse leaves the line in the default
                    // color.
                    textRange.ApplyPropertyValue(TextElement.ForegroundProperty, converter.ConvertFromString(color));
                }
                catch (FormatException) { }

                //scroll to end
                richText.ScrollToEnd();
            });
        }

        /// <summary>
        /// Detaching stops the singleton logger from keeping and calling this window after it
        /// closes.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            AppLogger.GetInstance().LogWritten -= OnLog;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // History is replayed before subscribing so it appears ahead of live lines.
            foreach (LogEntry log in AppLogger.GetInstance().entries)
            {
                AddLogEntry((LogEntry)log);
            }//foreach
            AppLogger.GetInstance().LogWritten += OnLog;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            //If user clicks on the "Save log" button, a save file dialog is shown and if the users chooses "Ok", then all logs are written to file returned by the dialog

            var sfd = new SaveFileDialog
            {
                FileName = (Shared.Helpers.CommonHelpers.GetProductName() + "-logs.txt"),
                Filter = "Text files (*.txt)|*.txt",
                ValidateNames = true,
                CheckPathExists = true,
                Title = Localizer.GetInstance()["SAVE"]
            };

            var dialogResult = sfd.ShowDialog();

            // Anything but OK with a non-empty file name skips saving.
            if (dialogResult == System.Windows.Forms.DialogResult.OK && sfd.FileName.Length > 0) //Make sure user did not cancel dialog box
            {
                // The logger's boolean result picks the error or success message box.
                var succedded = AppLogger.GetInstance().SaveToFile(sfd.FileName);

                if (!succedded) System.Windows.Forms.MessageBox.Show("Error saving Logs, check folder permissions", Shared.Helpers.CommonHelpers.GetAppName(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                else System.Windows.Forms.MessageBox.Show("Logs saved successfully", Shared.Helpers.CommonHelpers.GetAppName(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }

            sfd.Dispose();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
