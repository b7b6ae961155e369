/*
 * Wraps one cloud disk account that belongs to a pool, exposing its alias, provider, icon and
 * space figures for binding, plus commands that remove the disk or move it up or down. The pool's
 * ordering lives in the session of the AccountProvider node, read as a DiskCollection; this view
 * model only asks it for first/last position and tells it to move or drop the account. After each
 * reorder or removal it raises change notifications for both button-visibility properties so the
 * view re-reads them.
 */
using System.Web;
using System.Windows.Media.Imaging;
using Accounts;
using CloudSearch;
using CloudTransfer2;
using DiskAccounts;
using Imaging2;
using Shared.Helpers;

namespace ClusterDiskViewModels
{
    class DiskViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        AccountInfo acount;
        CloudDrive2 cloud;
        AccountProvider clusterPoolNode;
        GalaSoft.MvvmLight.Command.RelayCommand remove;
        GalaSoft.MvvmLight.Command.RelayCommand moveDown;
        GalaSoft.MvvmLight.Command.RelayCommand moveUp;

        public AccountInfo Account { get { return acount; } }


        public DiskViewModel(AccountInfo cloudAccount, CloudDrive2 cloudDrive, AccountProvider node)
        {
            this.acount = cloudAccount;
            this.cloud = cloudDrive;
            this.clusterPoolNode = node;
        }

        public string GetAccountName()
        {
            return acount.Name;
        }
        /// <summary>
        /// Falls back to the account Name when DisplayName is null or empty, so setting an empty
        /// alias makes the getter show the Name again. The setter writes straight into the shared
        /// AccountInfo.
        /// </summary>
        public string CloudAccountAlias
        {
            get
            {
                if (!string.IsNullOrEmpty(acount.DisplayName))
                    return acount.DisplayName;
                return acount.Name;
            }
            set
            {
                acount.DisplayName = value;
                RaisePropertyChanged("CloudAccountAlias");
            }
        }
        public string CloudName
        {
            get
            {
                return acount.Provider;
            }
        }
        /// <summary>
        /// With an attached drive its own preview is used; otherwise a drive is looked up by
        /// provider name through the TransferManager instance, and a failed lookup passes null to
        /// ToBitmapImage.
        /// </summary>
        public BitmapImage CloudAccountIcon
        {
            get
            {
                if (this.cloud != null)
                    return CommonHelpers.ToBitmapImage(cloud?.GetPreviewImage() as System.Drawing.Bitmap);
                return CommonHelpers.ToBitmapImage(TransferManager.GetInstance().GetTaskEvents().FindDrive(acount.Provider)?.GetPreviewImage() as System.Drawing.Bitmap);
            }
        }

        /// <summary>
        /// Returns -1 when no drive is attached, keeping "unknown" apart from a real size of zero.
        /// </summary>
        public long Size
        {
            get
            {
                if (cloud != null)
                    return cloud.GetTotalSpace();
                return -1;
            }
        }
        public long Available
        {
            get
            {
                if (cloud != null)
                    return cloud.Available;
                return -1;
            }
        }

        /// <summary>
        /// Same position check as the MoveUp command's CanExecute, so button visibility and command
        /// availability agree.
        /// </summary>
        public bool UpButtonVisible
        {
            get
            {                
                return (clusterPoolNode.GetSession() as DiskCollection).IsNotFirstAccount(acount);
            }
        }
        public bool DownButtonVisible
        {
            get
            {              
                return (clusterPoolNode.GetSession() as DiskCollection).IsNotLastAccount(acount);
            }
        }
        /// <summary>
        /// Each command is created once on first read and cached, so every binding gets the same
        /// instance.
        /// </summary>
        public GalaSoft.MvvmLight.Command.RelayCommand Remove
        {
            get
            {
                if (remove == null)
                {
                    remove = new GalaSoft.MvvmLight.Command.RelayCommand(RemoveClusterDisk);
                }
                return remove;
            }
        }
        public GalaSoft.MvvmLight.Command.RelayCommand MoveDown
        {
            get
            {
                if (moveDown == null)
                {
                    // NextVisibleNode is the CanExecute predicate, so moving down is disabled for
                    // the last account.
                    moveDown = new GalaSoft.MvvmLight.Command.RelayCommand(MoveCloudDown, NextVisibleNode);
                }
                return moveDown;
            }
        }
        public GalaSoft.MvvmLight.Command.RelayCommand MoveUp
        {
            get
            {
                if (moveUp == null)
                {
                    moveUp = new GalaSoft.MvvmLight.Command.RelayCommand(MoveCloudUp, PrevVisibleNode);
                }
                return moveUp;
            }
        }

        /// <summary>
        /// Nothing changes unless the user answers Yes.
        /// </summary>
        void RemoveClusterDisk()
        {
            if(UserInterface.Dialogs2.ShowMessage("Are you sure you want to remove the disk?", CommonHelpers.GetAppName(), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                clusterPoolNode.OnDriveRemoved(acount);
                RaisePropertyChanged("DownButtonVisible");
                RaisePropertyChanged("UpButtonVisible");
                // Broadcasts "clusterDisksRemoved" with the pool node as content, so registered
                // listeners can refresh the disk list.
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new GalaSoft.MvvmLight.Messaging.NotificationMessage<CloudDrive2>(this.clusterPoolNode, "clusterDisksRemoved"));
            }
        }
        void MoveCloudDown()
        {
            (clusterPoolNode.GetSession() as DiskCollection).MoveDown(acount);
            // Both flags are raised because one move can change both. For example, moving the
            // first of three accounts down makes it second, so it is neither first nor last and
            // both buttons show.
            RaisePropertyChanged("DownButtonVisible");
            RaisePropertyChanged("UpButtonVisible");
        }
        bool NextVisibleNode()
        {
            return (clusterPoolNode.GetSession() as DiskCollection).IsNotLastAccount(acount);
        }
        void MoveCloudUp()
        {
            (clusterPoolNode.GetSession() as DiskCollection).MoveUp(acount);
            RaisePropertyChanged("DownButtonVisible");
            RaisePropertyChanged("UpButtonVisible");
        }
        bool PrevVisibleNode()
        {
            return (clusterPoolNode.GetSession() as DiskCollection).IsNotFirstAccount(acount);
        }
    }
}
