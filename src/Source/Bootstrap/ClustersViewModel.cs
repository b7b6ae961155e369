/*
 * Builds the list shown for cluster selection. The list starts with a placeholder entry, followed
 * by one entry for each item queued in TransferManager, and all entries share one open command.
 */
using System.Collections.Generic;
using ClusterSelection;
using CloudTransfer2;
using Collections2;
using DiskAccounts;
using GalaSoft.MvvmLight.CommandWpf;

namespace ClusterList
{
    class ClustersViewModel
    {
        #region Fields

        public ObservableList<ClusterItemViewModel> ClustersList { get; private set; }
        #endregion

        #region Constructors

        public ClustersViewModel(RelayCommand<DiskCollection> openCommand)
        {
            ClustersList = new ObservableList<ClusterItemViewModel>();
            LoadClusters(openCommand);
        }
        #endregion

        #region Cmd List Creation

        internal  void LoadClusters(RelayCommand<DiskCollection> openCommand)
        {
            // Clearing first lets LoadClusters be called again to refresh the list without
            // duplicating entries. The placeholder is re-added as the first item each time.
            ClustersList.Clear();

            ClustersList.Add(new ClusterItemViewModel(null, openCommand));

            foreach (DiskCollection item in TransferManager.GetInstance().GetQueuedItems())
            {
                ClustersList.Add(new ClusterItemViewModel(item, openCommand));
               
            }
        }

        #endregion

    }
}
