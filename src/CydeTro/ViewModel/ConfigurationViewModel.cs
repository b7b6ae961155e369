/*
 * Exposes the application's settings to a bound settings view, reading and writing each value
 * straight through the shared SettingsStore settings file on every access rather than caching
 * anything in the view model. Most setters write one key and then call Save at once, so each
 * change is persisted individually. Several options are license-gated: turning them on, or raising
 * a concurrency count above 5, without an activated license opens the activation dialog and then
 * re-enters the same setter with the allowed value. Theme changes go through Fluent's ThemeManager
 * and are broadcast on the default Messenger.
 */
using AppSettings;
using Fluent;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Shared.Helpers;
using System;
using System.Collections.Generic;

namespace SettingsViewModels
{
    class SettingsViewModel : ViewModelBase
    {

        /// <summary>
        /// Builds a fresh list from the localization service on each read; nothing is kept between
        /// reads.
        /// </summary>
        public List<string> Languages
        {
            get
            {
                return CloudTransfer2.TransferManager.GetInstance().GetLocalization().GetAvailableLanguages(true, null, null);
            }
        }

        public String CurrentLanguage
        {
            get
            {
                return CloudTransfer2.TransferManager.GetInstance().GetLocalization().GetUserLanguage();
            }
            set
            {
                // The language is changed first and the whole settings file is saved afterwards,
                // so the new language is on disk as soon as the setter returns.
                CloudTransfer2.TransferManager.GetInstance().GetLocalization().SetUserLanguage(value, false);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }

        public string MoreLanguagesUrl
        {
            get
            {
                return CommonHelpers.GetTranslateUrl();
            }
        }

        public bool EnableParallelDownloads
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetBool("EnableParallelChunks");
            }
            set
            {
                // Only enabling is gated; setting false is always allowed. When unlicensed, the
                // recursive assignment below passes false, which skips this check and writes
                // false, so the recursion stops after one extra call.
                if (value && !Licensing.LicenseManager.IsActivated())
                {
                    AccountLimits.LicenseActivationViewModel activationViewModel = new AccountLimits.LicenseActivationViewModel(null);
                    Dialogs2.DialogService.Instance.ShowViewModel(activationViewModel, null);
                    EnableParallelDownloads = false;
                    return;
                }

                SettingsStore.GetInstance().settingsFile.SetValue("EnableParallelChunks", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }
        
        public int SimultaneousDownloads
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetInt("ConcurrentDownloads");
            }
            set
            {
                // Values of 5 or less, including zero and negatives, are stored without any check
                // here. For example, 8 on an unlicensed install opens the dialog and then
                // re-enters with 5, which passes and stores 5.
                if (value > 5 && !Licensing.LicenseManager.IsActivated())
                {
                    AccountLimits.LicenseActivationViewModel activationViewModel = new AccountLimits.LicenseActivationViewModel(null);
                    Dialogs2.DialogService.Instance.ShowViewModel(activationViewModel, null);
                    SimultaneousDownloads = 5;
                    return;
                }

                SettingsStore.GetInstance().settingsFile.SetValue("ConcurrentDownloads", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }

        public int SimultaneousUploads
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetInt("ConcurrentUploads");
            }
            set
            {
                // Same gate as SimultaneousDownloads: above 5 needs an activated license,
                // otherwise the setter re-enters with 5 and stores that.
                if (value > 5 && !Licensing.LicenseManager.IsActivated())
                {
                    AccountLimits.LicenseActivationViewModel activationViewModel = new AccountLimits.LicenseActivationViewModel(null);
                    Dialogs2.DialogService.Instance.ShowViewModel(activationViewModel, null);
                    SimultaneousUploads = 5;
                    return;
                }

                SettingsStore.GetInstance().settingsFile.SetValue("ConcurrentUploads", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }

        public int DownloadSpeedLimit
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetInt("DownloadSpeedLimit");
            }
            // The value is stored as given; this setter applies no license or range check.
            set
            {
                SettingsStore.GetInstance().settingsFile.SetValue("DownloadSpeedLimit", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }

        public int UploadSpeedLimit
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetInt("UploadSpeedLimit");
            }
            set
            {
                SettingsStore.GetInstance().settingsFile.SetValue("UploadSpeedLimit", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }

        public int Retries
        {
            get
            {
                // Passes 6 to GetInt as a second argument, which the other integer reads in this
                // class do not.
                return SettingsStore.GetInstance().settingsFile.GetInt("Retries", 6);
            }
            set
            {
                SettingsStore.GetInstance().settingsFile.SetValue("Retries", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }

        public bool EnableDownloadSpeedLimit
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetBool("EnableDownloadSpeedLimit");
            }
            set
            {
                // Enabling the limit needs a license; an unlicensed attempt shows the dialog and
                // re-enters with false, which is stored.
                if (value && !Licensing.LicenseManager.IsActivated())
                {
                    AccountLimits.LicenseActivationViewModel activationViewModel = new AccountLimits.LicenseActivationViewModel(null);
                    Dialogs2.DialogService.Instance.ShowViewModel(activationViewModel, null);
                    EnableDownloadSpeedLimit = false;
                    return;
                }

                SettingsStore.GetInstance().settingsFile.SetValue("EnableDownloadSpeedLimit", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }
        
        public bool EnableUploadSpeedLimit
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetBool("EnableUploadSpeedLimit");
            }
            set
            {
                // Same license gate as EnableDownloadSpeedLimit, applied to the upload key.
                if (value && !Licensing.LicenseManager.IsActivated())
                {
                    AccountLimits.LicenseActivationViewModel activationViewModel = new AccountLimits.LicenseActivationViewModel(null);
                    Dialogs2.DialogService.Instance.ShowViewModel(activationViewModel, null);
                    EnableUploadSpeedLimit = false;
                    return;
                }

                SettingsStore.GetInstance().settingsFile.SetValue("EnableUploadSpeedLimit", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }

        public bool DetailedLog
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetBool("DetailedLog");
            }
            set
            {
                // Turning detailed logging on requires activation; turning it off never does.
                if (value && !Licensing.LicenseManager.IsActivated())
                {
                    AccountLimits.LicenseActivationViewModel activationViewModel = new AccountLimits.LicenseActivationViewModel(null);
                    Dialogs2.DialogService.Instance.ShowViewModel(activationViewModel, null);
                    DetailedLog = false;
                    return;
                }

                SettingsStore.GetInstance().settingsFile.SetValue("DetailedLog", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }

        public bool SaveLogs
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetBool("SaveLogs");
            }
            set
            {
                // Same license gate as DetailedLog, for the save-logs option.
                if (value && !Licensing.LicenseManager.IsActivated())
                {
                    AccountLimits.LicenseActivationViewModel activationViewModel = new AccountLimits.LicenseActivationViewModel(null);
                    Dialogs2.DialogService.Instance.ShowViewModel(activationViewModel, null);
                    SaveLogs = false;
                    return;
                }

                SettingsStore.GetInstance().settingsFile.SetValue("SaveLogs", value);
                SettingsStore.GetInstance().settingsFile.Save();
            }
        }

        public string LogFolder
        {
            get
            {
                return SettingsStore.GetInstance().settingsFile.GetString("LogFolder");
            }
            set
            {
                SettingsStore.GetInstance().settingsFile.SetValue("LogFolder", value);
                SettingsStore.GetInstance().settingsFile.Save();
                // The only setter here that raises PropertyChanged itself, so a bound view sees
                // the new folder right away.
                RaisePropertyChanged("LogFolder");
            }
        }

        public List<string> Themes
        {
            get
            {
                // Every theme whose name starts with "Dark." is left out, and the rest are sorted
                // alphabetically, so the list is built anew on each read.
                List<string> themes = new List<string>();
                foreach(Theme theme in ThemeManager.Themes)
                    if (!theme.Name.StartsWith("Dark."))
                        themes.Add(theme.Name);
                themes.Sort();
                return themes;
            }
        }

        public string CurrentTheme
        {
            get
            {
                return ThemeManager.DetectTheme().Name;
            }
            set
            {
                // Nothing happens when the requested theme is already active, so setting the same
                // name neither changes the theme nor sends a message.
                if (ThemeManager.DetectTheme().Name != value)
                {
                    ThemeManager.ChangeTheme(System.Windows.Application.Current, value);
                    // This setter writes the Theme key without calling Save.
                    SettingsStore.GetInstance().settingsFile.SetValue("Theme", value);
                    // Listeners registered on the default Messenger receive the new theme name
                    // with the notification "themeChanged".
                    Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<String>(this, value, "themeChanged"));
                }
            }
        }
    }
}
