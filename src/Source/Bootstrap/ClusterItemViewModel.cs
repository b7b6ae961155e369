/*
 * Each entry in the cluster selection list wraps either a DiskCollection or null, where null
 * stands for the entry that configures a disk. The entry's name and icon depend on whether the
 * item is null. Its open command passes the item to a command shared by all entries, unless a
 * license check stops it and shows an activation dialog instead.
 */
using System.Drawing;
using AccountLimits;
using Configuration2;
using Dialogs2;
using DiskAccounts;
using GalaSoft.MvvmLight.CommandWpf;
using Imaging2;
using Licensing;
using Shared.Helpers;

namespace ClusterSelection
{
    class ClusterItemViewModel
    {
        private DiskCollection clusterViewModel;
        private RelayCommand<DiskCollection> pOpenCommand;
        private RelayCommand cmdCloudOpen;

        public ClusterItemViewModel(DiskCollection iItem, RelayCommand<DiskCollection> connectCommand)
        {
            clusterViewModel = iItem;
            pOpenCommand = connectCommand;
        }

        public RelayCommand CloudOpenCommand
        {
            // The command is created on first read and reused after that, so every binding sees
            // the same instance.
            get { return cmdCloudOpen ?? (cmdCloudOpen = new RelayCommand(CloudOpenCommandExecute)); }
        }

        public string ClusterName
        {
            get
            {
                if (clusterViewModel != null)                    
                    return clusterViewModel.DisplayName;
                else
                    return Localizer.GetInstance()["CONFIGUREDISK"];
            }
        }

        public object ClusterIcon
        {
            get
            {
                if (clusterViewModel != null)
                    return CommonHelpers.ToBitmapImage((Bitmap)new AccountProvider().GetPreviewImage());
                else
                    return CommonHelpers.GetDrawingImageIcon("IMG_EDIT");
            }

        }

        void CloudOpenCommandExecute()
        {
            //Null action for "Create a drive"
            if (!LicenseManager.IsActivated() && clusterViewModel != null && clusterViewModel.GetAccountsView() != null && clusterViewModel.GetAccountsView().Count > CommonHelpers.GetNumberThree())            {

                LicenseActivationViewModel mbox = new LicenseActivationViewModel(Localizer.GetInstance()["PROACCOUNTSLIMIT"]);
                DialogService.Instance.ShowViewModel(mbox, null);

                return;
            }

            // The placeholder entry reaches this line with null, so the shared command must accept
            // a null item.
            pOpenCommand.Execute(clusterViewModel);
           
        }
    }
}
