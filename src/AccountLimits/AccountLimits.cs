/*
 * Backs a license-activation dialog. The view binds LicenseCode and OkCommand, and OK runs
 * LicenseManager.Activate on a background task so the UI stays responsive. IsActivating is set
 * before the task starts and drives the derived NotIsActivating, which the view can bind to in
 * order to disable input while activation runs. The result is handled back on the UI thread
 * through DispatcherHelper. That step either shows an expiry or error message and re-enables
 * input, or reports success and closes the dialog through DialogService.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;

using System.Security.Cryptography;

using Shared.Helpers;
using Licensing;
using Configuration2;
using Dialogs2;

namespace AccountLimits
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class LicenseActivationViewModel : ViewModelBase
    {
		#region Constants and Fields

		private string _licenseCode;

		private bool _isActivating;

		private string _proInfoText;

		private RelayCommand _okCommand;

		#endregion

		#region Constructors and Destructors

		/// <summary>
		///     Initializes a new instance of the LicenseActivationViewModel class.
		/// </summary>
        public LicenseActivationViewModel(string message)
		{
			// Starts as an empty string, not null, so StartActivation can read LicenseCode.Length
			// before the user has typed anything.
			_licenseCode = "";
            // A null or empty message falls back to the localized ONLYPRO text.
            if (!string.IsNullOrEmpty(message))
				ProInfoText = message;
            else
				ProInfoText = Localizer.GetInstance()["ONLYPRO"];
		}

		#endregion

		#region Properties
		public string LicenseCode
        {
            get
            {
				return _licenseCode;
			}
			set
			{
				Set("LicenseCode", ref _licenseCode, value);
			}
        }

        public string BuyLicenseUrl
        {
            get
            {
                return CommonHelpers.GetProVersionUrl();
            }
        }

        public bool IsActivating
        {
            get
            {
                return _isActivating;
            }
            set
            {
                Set("IsActivating", ref _isActivating, value);
                // NotIsActivating is computed from _isActivating, so its change has to be
                // announced here, or bindings to it would keep the old value.
                RaisePropertyChanged("NotIsActivating");
            }
        }

		public string ProInfoText
		{
			get { return this._proInfoText; }

			set
			{
				Set("ProInfoText", ref _proInfoText, value);
                RaisePropertyChanged("ProInfoText");
			}
		}

        public bool NotIsActivating
        {
            get
            {
                return !_isActivating;
            }
        }

        public RelayCommand OkCommand
        {
            get
            {
                // The command is created on first access and the same instance is returned
                // afterwards.
                return _okCommand
                       ?? (_okCommand = new RelayCommand(StartActivation));
            }
        }
        #endregion

        #region Methods

        /// <summary>
		/// This function is called when the user clicks on "OK" on the activate popup.
		/// The TASK doesn't block the UI 
		/// </summary>
        private void StartActivation()
        {
            // An empty code does nothing: the flag is not changed and no task is started.
            if (LicenseCode.Length > 0)
            {
                IsActivating = true;
                // The task is not awaited, because RunActivation reports its own result by posting
                // to the UI thread.
                var t = Task.Factory.StartNew(RunActivation);
            }
        }

        /// <summary>
        /// This function runs the logic asyncronously
        /// </summary>
        private void RunActivation()
        {
            // Runs on the worker thread. A result of "OK" means success, and any other string is
            // shown to the user as the error message.
            string res = LicenseManager.Activate(LicenseCode);

            // Dialogs and property changes are posted to the UI thread as one block, so all of the
            // result handling runs there in order.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    if (res == "OK")
                    {
                        // Even with an OK result, a LastChecked date already in the past is
                        // reported as expired, and the dialog stays open with input re-enabled.
                        if ((LicenseManager.LastChecked) < DateTime.Now)
                        {

                            DialogService.Instance.ShowMessage(Localizer.GetInstance().Format("LICENSEEXPIRED", new object[] { LicenseManager.LastChecked.ToShortDateString() }), CommonHelpers.GetAppName(), false, false);
                            
                            IsActivating = false;
                        }
                        else
                        {

                            DialogService.Instance.ShowMessage(Localizer.GetInstance()["ACTIVATESUCCESS"], CommonHelpers.GetAppName(), false, false);

                            // Passes true as the dialog result. IsActivating stays true here
                            // because the view is being closed.
                            DialogService.Instance.CloseViewModel(this, true);

                        }
                    }
                    else
                    {

                        DialogService.Instance.ShowMessage(res, CommonHelpers.GetAppName(), false, false);

                        IsActivating = false;
                    }
                });
        }

		#endregion
	}
}
