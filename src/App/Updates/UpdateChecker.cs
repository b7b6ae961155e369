/*
 * Checks in the background whether a newer version exists and offers to install it.
 * CheckForUpdates starts an asynchronous download of the version-check URL. The completion handler
 * reads the reply, records the check time, keeps an accepted link in UpdateUrl and refreshes
 * UpdateViewModel. PromptUpgrade later uses UpdateUrl either to open a page or to show a download
 * dialog, and HasUpdate reports whether a link was kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using AppSettings;
using AutoUpdate;
using CommonServiceLocator;
using Configuration2;
using Dialogs2;
using GalaSoft.MvvmLight.Threading;
using HelpModels;
using Logging;
using Shared.Helpers;

namespace App.Updates
{
	internal class UpdateChecker
	{
		/// <summary>
		/// Non-null only while a check is running, so it also stops checks from overlapping.
		/// </summary>
		private WebClient webClient;

		public string UpdateUrl { get; private set; }

		public UpdateChecker()
		{
			UpdateUrl = "";
		}

		public bool HasUpdate
		{
			get
			{
				return !string.IsNullOrEmpty(UpdateUrl);
			}
		}

		public void CheckForUpdates()
		{
			if (webClient != null)
			{
				return;
			}
			webClient = new WebClient();
			try
			{
				webClient.DownloadStringCompleted += wDCCompleted;
				webClient.DownloadStringAsync(new Uri(CommonHelpers.GetVersionCheckUrl()));
			}
			catch
			{
				// If building the Uri or starting the request throws, the client is torn down so a
				// later call can try again.
				webClient.DownloadStringCompleted -= wDCCompleted;
				webClient.Dispose();
				webClient = null;
			}
		}

		private void wDCCompleted(object sender, DownloadStringCompletedEventArgs e)
		{
			// Cleared before the reply is handled, so CheckForUpdates can start again afterwards.
			webClient.DownloadStringCompleted -= wDCCompleted;
			webClient.Dispose();
			webClient = null;
			if (!e.Cancelled && e.Error == null)
			{
				string Result = e.Result;
				// Any reply other than "ok" counts as a new version. It becomes UpdateUrl only
				// when it starts with the website or download URL, but the notice is shown either
				// way.
				if (Result != "ok")
				{
					AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Info, Localizer.GetInstance()["NEWVERSION"]);
					SettingsStore.GetInstance().settingsFile.SetValue("LastVersioncheck", DateTime.Now.ToString());
					SettingsStore.GetInstance().settingsFile.Save();
					if (Result.StartsWith(CommonHelpers.GetWebsiteUrl()) || Result.StartsWith(CommonHelpers.GetDownloadUrl()))
					{
						UpdateUrl = Result;
					}
					string message = Localizer.GetInstance()["NEWVERSION"] + Environment.NewLine + Localizer.GetInstance()["RESTARTTOINSTALL"];
					DialogService.Instance.ShowMessage(message, CommonHelpers.GetProductName(), false, false);
				}
				else
				{
					AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, Localizer.GetInstance()["NONEWVERSION"]);
				}
			}
			// Also runs after cancellation or an error, so the view model is refreshed after every
			// completed check.
			ServiceLocator.Current.GetInstance<UpdateViewModel>().RefreshVersionState();
		}

		public void PromptUpgrade()
		{
			try
			{
				if (!string.IsNullOrEmpty(UpdateUrl) && DialogService.Instance.ShowMessage(Localizer.GetInstance()["NEWVERSION"] + ". " + Localizer.GetInstance()["UPGRADENOW"], CommonHelpers.GetProductName(), true, true))
				{
					Uri uri = new Uri(UpdateUrl);
					string fileName = Path.GetFileName(uri.LocalPath);
					// Example: a link ending in setup.exe or a .zip file opens the download
					// dialog, while any other path is handed to the shell through Process.Start.
					if (!fileName.EndsWith("exe") && !fileName.EndsWith("zip"))
					{
						try
						{
							Process.Start(UpdateUrl);
						}
						catch
						{
						}
						return;
					}
					DownloadViewModel updatewindowVM = new DownloadViewModel(UpdateUrl, "");
					// The dialog is shown on the UI thread. Any exception raised while prompting
					// is swallowed by the outer catch.
					DispatcherHelper.CheckBeginInvokeOnUI(delegate
					{
						DialogService.Instance.ShowViewModel(updatewindowVM, null);
					});
				}
			}
			catch
			{
			}
		}
	}
}
