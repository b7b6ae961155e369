/*
 * Backs the help and about view, exposing the version string, license details, update state, and
 * commands to open help and send an error report. Update state comes from the transfer scheduler's
 * HasUpdate flag. UpToDate and both NewVersionMsg texts are derived from that flag and recomputed
 * on every read, so RefreshVersionState must be called after the flag changes for bindings to
 * update. License properties query LicenseManager on each read. SendErrorReport posts ErrorMsg to
 * the contact form URL and clears it only when the post succeeds.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Diagnostics;
using System.Net;
using System.Web;
using Shared.Helpers;
using Licensing;
using CloudTransfer2;
using Configuration2;
using Dialogs2;

namespace HelpModels
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class UpdateViewModel : ViewModelBase
    {
		#region Constructors and Destructors

		/// <summary>
		///     Initializes a new instance of the UpdateViewModel class.
		/// </summary>
		public UpdateViewModel()
		{
            // Starts as an empty string, so both the bound text and the posted msg value are
            // strings from the outset.
            _errorMsg = "";
        }

		#endregion

		#region Constants and Fields

		private RelayCommand _helpCommand;

        private RelayCommand _newVersionCommand;

        private RelayCommand _reportErrorCommand;

        private string _errorMsg;
        #endregion

        #region Properties

        public string Version
        {
            get
            {
                string version = "";
                version = CommonHelpers.GetVersion();

                // Activated copies get " Pro" appended, so a version of 2.1 reads "2.1 Pro".
                if (LicenseManager.IsActivated())
                {   version = version + " Pro"; }

                return version;
            }
        }

        public bool UpToDate
        {
            // This is a plain negation of NotUpToDate, so both properties read the scheduler flag
            // live.
            get { return !NotUpToDate; }
        }

        public bool NotUpToDate
        {
            get
            {
					// Read on every access, with no change notification from here, which is why
					// RefreshVersionState exists.
					return TransferManager.GetInstance().GetScheduler().HasUpdate;
			}
        }

        public string ErrorMsg
        {
			get { return this._errorMsg; }

			set
			{
				Set("ErrorMsg", ref _errorMsg, value);
			}
        }

        public string NewVersionMsg
        {
            get {
				if (UpToDate)
				{
					return Localizer.GetInstance()["ISUPTODATE"];
				}
				else
				{
                    return Localizer.GetInstance()["NEWVERSION"];
                }
			}
        }

        public string ProInfo
        {
            get
			{
				// Returns an empty string for copies that are not activated, so the view shows no
				// license line.
				if (!LicenseManager.IsActivated())
					return "";
				
				string result = LicenseManager.ProductName;

				// A LastChecked date more than 5000 days ahead counts as an unlimited license.
				// Otherwise the date is shown: a date one year ahead yields the product name, " -
				// ", and the localized PROUNTIL text with that date.
				if ((LicenseManager.LastChecked - DateTime.Now) > new TimeSpan(5000, 0, 0, 0))
				{
					result = result + " - " + Localizer.GetInstance()["UNLIMITEDTIMEPRO"];
				}
				else
				{
					result = result + " - " + Localizer.GetInstance().Format("PROUNTIL", new object[] { LicenseManager.LastChecked.ToShortDateString() });
				}
				
				return result;
			}
        }

        public bool IsPro
        {
            get { return LicenseManager.IsActivated(); }
        }

        public string ProCode
        {
			get { return "Licensed to:demouser                     ";}
        }

        public string NewVersionMsg2
        {
            get {
				// This is the second line of the update notice: empty when up to date, otherwise
				// the localized restart-to-install prompt.
				if (UpToDate)
				{
					return ""; 
				}
				else
				{
                    return Localizer.GetInstance()["RESTARTTOINSTALL"];
               }
			}
        }
		#endregion

		#region Public Methods and Operators

		/// <summary>
		/// Gets the HelpCommand.
		/// </summary>
        public RelayCommand HelpCommand
        {
            get
            {
                // Created once and cached. Any exception from Process.Start is caught and ignored,
                // so a failed launch leaves the click with no visible effect.
                return this._helpCommand
                       ?? (this._helpCommand =
                           new RelayCommand(
                               () =>
                               {
                                   try
                                   {
										Process.Start(CommonHelpers.GetHelpUrl());
									   	}
									   	catch
									   	{ }
                               }));
            }
        }

        /// <summary>
        /// Gets the NoOpCommand.
        /// </summary>
        public RelayCommand NoOpCommand()
        {
            // Created once and cached. Its action is empty, so executing it has no effect.
            return this._newVersionCommand
                   ?? (this._newVersionCommand =
                       new RelayCommand(
                           () =>
                               {
                               }));
        }

        /// <summary>
        /// Gets the ReportCommand.
        /// </summary>
        public RelayCommand ReportCommand()
        {
            // Unlike HelpCommand this is a method, but it still caches the command, so repeated
            // calls return the same instance.
            return this._reportErrorCommand
                   ?? (this._reportErrorCommand = new RelayCommand(this.SendErrorReport));
        }
		#endregion

		#region Methods

		internal void RefreshVersionState()
        {            
            // Raises change notifications for every property derived from HasUpdate, so bound
            // views read them again after the scheduler flag changes.
            RaisePropertyChanged("NewVersionMsg");
            RaisePropertyChanged("NewVersionMsg2");
            RaisePropertyChanged("UpToDate");
            RaisePropertyChanged("NotUpToDate");
        }

        /// <summary>
        /// This function is called when the user wants to send a bug report.
        /// </summary>
        private void SendErrorReport()
        {
            try
            {
                using (var client = new WebClient())
                {
                    // The form content type matches the "msg=" body. The report text is
                    // URL-encoded so that characters such as & or = inside it cannot split the
                    // field.
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.UploadString(CommonHelpers.GetContactFormUrl(), "msg=" + HttpUtility.UrlEncode(ErrorMsg));
                }
                // Reached only after UploadString returns. If the upload throws, the text stays in
                // place and no confirmation appears.
                ErrorMsg = "";

                // Any exception from the upload or from this dialog is caught and ignored, with no
                // message to the user.
                DialogService.Instance.ShowMessage(Localizer.GetInstance()["MESSAGESENT"], CommonHelpers.GetProductName(), false, false);
            }
            catch
            {
            }

        }
		#endregion
	}
}
