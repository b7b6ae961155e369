/*
 * Downloads an update file with WebClient while a dialog shows progress, then runs the file. The
 * command from GetStartCommand saves the file into an updates folder under the settings data path.
 * WebClient events then drive Progress and ProgressText. On completion, a cancelled file is
 * deleted, an error is reported, or the file is launched with the given arguments, and then the
 * dialog closes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using AppSettings;
using Dialogs2;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Shared.Helpers;

namespace AutoUpdate
{
    public class DownloadViewModel :ViewModelBase
    {
        private float progress;

        //Download progress 
        private string progressText = "";
        private RelayCommand cancelCommand;
        private RelayCommand startUpdateCommand;
        /// <summary>
        /// Set only once StartUpdate runs; until then, cancelling does nothing.
        /// </summary>
        private WebClient client;
        private string filePath;
        private string pathToFile;
        private string pathArgs;
     

        public DownloadViewModel(string pathToFile,string pathArgs )
        {
            this.pathToFile = pathToFile;
            this.pathArgs = pathArgs;
        }

        public float Progress
        {
            get { return progress; }
            set { Set(() => Progress, ref progress, value); }
        }

        public string ProgressText
        {
            get { return progressText; }
            set { Set(() => ProgressText, ref progressText, value); }
        }

        public RelayCommand CancelCommand
        {
            get
            {
                return cancelCommand ?? ( cancelCommand = new RelayCommand(CancelUpdateExecute)); ;
            }
        }

        public RelayCommand GetStartCommand()
        {
            return startUpdateCommand ?? (startUpdateCommand = new RelayCommand(StartUpdate));
        }

        private void StartUpdate()
        {
            Uri uri = new Uri(pathToFile);

            // Create file name
            string fileName = Path.GetFileName(uri.LocalPath);
            
            // Create File Path
            string updatesPath = SettingsStore.GetInstance().settingsFile.GetDataPathTrailingSlash() + @"updates/";
           
            // Create directory if not exists
            if (!Directory.Exists(updatesPath))
            {
                Directory.CreateDirectory(updatesPath);
            }

            // Full path
            filePath = Path.Combine(updatesPath, fileName);

            
            WebClient webClient = new WebClient();
            client = webClient;
            webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
            webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
            // This call returns at once, and progress and completion arrive later through the two
            // handlers attached above. The handlers are attached before starting so that no event
            // is missed.
            webClient.DownloadFileAsync(new Uri(pathToFile), filePath);

        }

        void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                try
                {
                    // A cancelled download may leave a partial file behind, so the file is
                    // removed. Any failure to delete it is ignored.
                    File.Delete(filePath);
                }
                catch { }
            }
            else if (e.Error != null)
            {
                DialogService.Instance.ShowMessage("Error downloading the newer version: " + e.Error.Message, CommonHelpers.GetProductName(), false,false);
            }
            else if (!e.Cancelled && e.Error == null)
            {
                // Execute the file
                try
                {
                    
                    Process.Start(filePath, this.pathArgs);
                }
                catch { }
            }

            // Reached in every outcome, so the dialog closes after a cancel, an error or a launch.
            DialogService.Instance.CloseViewModel(this, false);
        }

        private void CancelUpdateExecute()
        {
            if (client != null)
                client.CancelAsync();
        }

       
        void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            ProgressText = CommonHelpers.FormatSizeProgress(e.BytesReceived, e.TotalBytesToReceive);
            // Maps a percentage to the range 0 to 1; for example, 45 becomes 0.45f. Dividing by
            // the float 100f avoids integer division, which would give 0.
            Progress = e.ProgressPercentage/100f;
        }
    }
}
