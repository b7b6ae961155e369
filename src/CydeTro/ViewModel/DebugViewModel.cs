/*
 * Holds an exception for an error-report dialog, turns it into readable report text, and either
 * posts that text to the bug-report URL or simply closes. Setting Ex also raises a change for
 * Message, because Message is computed from the stored exception. Both commands raise Completed so
 * the hosting dialog can close; the send path then shows any non-empty server reply to the user.
 */
using AppSettings;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Shared.Helpers;
using System;
using System.Collections.Specialized;

namespace ErrorReporting
{
    class ErrorReportViewModel : ViewModelBase
    {
        public event EventHandler Completed;
        private Exception _ex;
        public Exception Ex
        {
            get
            {
                return _ex;
            }
            set
            {
                Set("Ex", ref _ex, value);
                RaisePropertyChanged("Message");
            }
        }

        public string Message
        {
            get
            {
                // With no exception set the report text is empty rather than null.
                if (_ex == null)
                    return "";

                String message = _ex.ToString();
                String inner = "";
                if (_ex.InnerException != null)
                {
                    inner = _ex.InnerException.ToString();
                    // Removes each listed indented stack-frame prefix, for both the inner and the
                    // outer text.
                    inner = inner.Replace("   at ", "");
                    inner = inner.Replace("   en ", "");
                    inner = inner.Replace("   em ", "");
                    inner = inner.Replace("   à ", "");
                }
                message = message.Replace("   at ", "");
                message = message.Replace("   en ", "");
                message = message.Replace("   em ", "");
                message = message.Replace("   à ", "");

                // The layout is outer text, a blank line, the inner text and then the OS version
                // line.
                return message + Environment.NewLine
                    + Environment.NewLine
                    + inner + Environment.NewLine
                    + "OS version: " + Environment.OSVersion.ToString();
            }
        }

        private RelayCommand _sendCommand;
        public RelayCommand SendCommand
        {
            get
            {
                if (_sendCommand == null)
                {
                    _sendCommand = new RelayCommand(() =>
                    {
                        // The upload runs synchronously on the command's thread, and Completed
                        // fires before the reply box is shown.
                        String result = SendLog();
                        if (Completed != null)
                            Completed(this, null);
                        // An empty result, including the one SendLog returns after any failure,
                        // shows no message.
                        if (!String.IsNullOrEmpty(result))
                        {
                            UserInterface.Dialogs2.ShowMessage(result, CommonHelpers.GetProductName(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                        }
                    });
                }
                return _sendCommand;
            }
        }

        private RelayCommand _cancelCommand;
        public RelayCommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(() =>
                    {
                        if (Completed != null)
                            Completed(this, null);
                    });
                }
                return _cancelCommand;
            }
        }

        private String SendLog()
        {
            try
            {
                string url = CommonHelpers.GetBugReportUrl();

                using (var wb = new System.Net.WebClient())
                {
                    var data = new NameValueCollection();
                    data.Add("version", CommonHelpers.GetVersion());
                    data.Add("exception", Message);
                    // A failure reading the language only drops the lang field; the report is
                    // still sent.
                    try
                    {
                        string lang = SettingsStore.GetInstance().settingsFile.GetString("Language");
                        data.Add("lang", lang);
                    }
                    catch { }

                    var response = wb.UploadValues(url, "POST", data);
                    String message = System.Text.Encoding.UTF8.GetString(response);
                    if (message != null)
                        return message;
                }
            }
            catch { }
            // Every exception from building or posting the request ends here, so callers get an
            // empty string instead of an exception.
            return "";
        }
    }
}
