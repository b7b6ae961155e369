/*
 * Runs a text search against one chosen cluster and streams the matches into a hosted file list.
 * The cluster combo box is filled once the content renders. Starting a search swaps the buttons,
 * runs connect-and-search on a worker task and receives result batches through a ResultsNotifier
 * event. Cancelling sets a flag on that notifier, and the closed field stops late results and UI
 * resets after the window shuts. The window placement is saved on closing and restored on load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using GalaSoft.MvvmLight.Threading;
using AppSettings;
using CloudTransfer2;
using Configuration2;
using Core;
using DiskAccounts;
using FileExplorer.Lists;
using Imaging2;
using WindowPlacement;

namespace ClusterSearchViews
{
    /// <summary>
    /// WindowSearch.xaml 的交互逻辑
    /// </summary>
    public partial class SearchWindow : Window
    {
        FileListView intelligentSearch;
        uint selectedClusterId;
        AccountProvider searchClient;
        /// <summary>
        /// Set in dialog_Closing and read by the search code, so that callbacks arriving after the
        /// close leave the controls alone.
        /// </summary>
        bool closed;
        /// <summary>
        /// Non-null only while a search is running; the cancel handler uses it to reach the active
        /// search.
        /// </summary>
        ResultsNotifier searchOption;

        public SearchWindow(System.Nullable<uint> selectedId)
        {
            InitializeComponent();
            closed = false;
            // A null id becomes 0, which RefreshCluster treats as no preselection.
            selectedClusterId = selectedId.GetValueOrDefault();
        }

        private void dialog_ContentRendered(object sender, EventArgs e)
        {
            intelligentSearch = new FileListView();
            windowsFormsHost1.Child = intelligentSearch;
            RefreshCluster();
        }

        void RefreshCluster()
        {
            foreach (DiskCollection item in TransferManager.GetInstance().GetQueuedItems())
            {
                ComboBoxItem comboboxItem = new ComboBoxItem();
                comboboxItem.Content = item.DisplayName;
                comboboxItem.Tag = item;
                comboboxItem.IsSelected = item.Id == selectedClusterId;
                comboboxCluster.Items.Add(comboboxItem);
            }
            // With no id given, the first cluster is selected. With an id that matches no item,
            // nothing is selected, and a search then returns early.
            if (selectedClusterId == 0)
                comboboxCluster.SelectedIndex = 0;
        }

        private async void button2_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(textBoxSearch.Text)) return;
            // A disabled search button means a search is already running, so pressing Enter in the
            // text box cannot start a second one.
            if (!buttonSearch.IsEnabled) return;
            intelligentSearch.Items.Clear();
            ComboBoxItem comboboxItem = this.comboboxCluster.SelectedItem as ComboBoxItem;
            if (comboboxItem == null) return;
            DiskCollection cluster = comboboxItem.Tag as DiskCollection;
            searchClient = TransferManager.GetInstance().GetTaskForItem(cluster);
            {
                progressbar1.Visibility = Visibility.Visible;
                buttonSearch.IsEnabled = false;
                buttonConcel.Visibility = Visibility.Visible;
                buttonConcel.Content = Localizer.GetInstance()["CANCEL"];//canel
                buttonConcel.IsEnabled = true;

                string path = textBoxSearch.Text;
                Title = Localizer.GetInstance()["SEARCH"] + " " + path;
                searchOption = new ResultsNotifier(path);
                searchOption.ResultsReady += searchOption_Progress;
                // Connecting and searching run on a thread-pool task so the UI thread stays free,
                // and results arrive through the ResultsReady handler while the task runs.
                await Task.Run(() =>
                {
                    if (TransferManager.GetInstance().GetManagerForProvider(searchClient).Connect())
                        searchClient.Search(searchOption);
                });
                // Unsubscribing and clearing the field once the task ends turns a later cancel
                // click into a no-op.
                searchOption.ResultsReady -= searchOption_Progress;
                searchOption = null;
                if (!closed)
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        progressbar1.Visibility = Visibility.Hidden;
                        buttonConcel.Visibility = Visibility.Collapsed;
                        buttonConcel.IsEnabled = true;
                        buttonSearch.IsEnabled = true;
                    });
                }
            }
           
        }
        void RefreshUI(List<StorageNode> results)
        {
            if (closed)
                return;
            // The event may fire on the worker thread running Search, so adding items is
            // marshalled onto the UI thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                intelligentSearch.AddItems(results);
            });
            
        }

        void searchOption_Progress(object sender, ResultsNotifier.ResultsEventArgs e)
        {
            RefreshUI(e.ResultItems());   
        }

        private void Button2_Click_1(object sender, RoutedEventArgs e)
        {
            buttonConcel.IsEnabled = false;
            buttonConcel.Content = Localizer.GetInstance()["CANCELLING"];
            // This only sets the notifier flag; the buttons are restored by button2_Click once the
            // search task returns.
            if (searchOption != null)
                searchOption.Cancelled = true;
        }

        private void textBoxSearch_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                e.Handled = true;
                // Reuses the search handler, which never reads its event arguments, so null is
                // passed.
                button2_Click(sender, null);
            }
        }

        private void dialog_Closing(object sender, CancelEventArgs e)
        {
            // Setting closed first keeps pending result batches and the end-of-search reset from
            // touching the closing window.
            closed = true;
            if(buttonConcel.IsEnabled)
                Button2_Click_1(sender, null);
            SettingsStore.GetInstance().settingsFile.SetValue("SearchWindowPlacement", WindowPlacementPersistence.SavePlacement(this));
        }

        private void dialog_Loaded(object sender, RoutedEventArgs e)
        {
            string placement = SettingsStore.GetInstance().settingsFile.GetString("SearchWindowPlacement", "");
            if(!string.IsNullOrEmpty(placement))
            {
                WindowPlacementPersistence.RestorePlacement(this, placement);
            }
        }
    }
}
