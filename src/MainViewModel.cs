/*
 * Backs the main window, which holds a collection of explorer tabs, each optionally tied to an
 * account. Window-level commands such as delete, copy and paste forward to the command of the same
 * name on SelectedTab, and are disabled when no tab is selected. View settings like ShowTree,
 * ViewMode and sorting read from and write to the selected tab, with fixed defaults when there is
 * none. Status bar text arrives as Messenger messages, which are registered in Initialize and
 * unregistered in Cleanup. Open account tabs are saved to the settings store as two index-aligned
 * string arrays and restored from them, and restoring always ends with at least one tab open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using AppSettings;
using CloudSearch;
using CloudTransfer2;
using Configuration2;
using Licensing;
using Shared.Helpers;
using ExplorerTabs;
using Imaging2;
using SizeSource;
using AccountLimits;
using Dialogs2;

namespace MainWindowModels;

public class MainViewModel : ViewModelBase
{
    private bool backstageIsOpen;
    private bool backStageDiskConfigSelected;
    private bool backStageAboutSelected;
    /// <summary>
    /// Overwritten on every read of Title, so it only caches the last computed title.
    /// </summary>
    private string title;
    private ExplorerTab selectedTab;
    private string statusLeftText;
    private string statusSelectedItems;
    private string statusTotalSize;

    public RelayCommand AddTabCommand { get; set; }
    public RelayCommand<ExplorerTab> CloseTabCommand { get; set; }
    /// <summary>
    /// Created in Initialize rather than at declaration, so it exists before the second constructor
    /// adds to it.
    /// </summary>
    public ObservableCollection<ExplorerTab> ItemCollection { get; set; }
    public RelayCommand DeleteCommand { get; set; }
    public RelayCommand NewFolderCommand { get; set; }
    public RelayCommand RenameCommand { get; set; }
    public RelayCommand CutCommand { get; set; }
    public RelayCommand CopyCommand { get; set; }
    public RelayCommand PasteCommand { get; set; }
    public RelayCommand CopyPathCommand { get; set; }
    public RelayCommand SelectAllCommand { get; set; }
    public RelayCommand UnSelectAllCommand { get; set; }
    public RelayCommand InvertSelectionCommand { get; set; }
    public RelayCommand OpenCommand { get; set; }
    public RelayCommand PropertiesCommand { get; set; }
    public RelayCommand OpenAboutCommand { get; set; }
    public RelayCommand ShareLinkCommand { get; set; }

    /// <summary>
    /// SimpleIoc uses this constructor when it resolves the view model from the container.
    /// </summary>
    [PreferredConstructor]
    public MainViewModel()
    {
        title = "";
        Initialize();
    }

    /// <summary>
    /// Seeds the window with one tab. The tab is added as given, without the PropertyChanged
    /// subscription that CreateTab adds and without becoming SelectedTab.
    /// </summary>
    public MainViewModel(ExplorerTab a)
    {
        title = "";
        Initialize();
        ItemCollection.Add(a);
    }

    /// <summary>
    /// Shared by both constructors; it must run before anything touches ItemCollection or the
    /// commands.
    /// </summary>
    private void Initialize()
    {
        this.AddTabCommand = new RelayCommand(this.AddTab, () => true);
        this.CloseTabCommand = new RelayCommand<ExplorerTab>(this.CloseTab, (ExplorerTab tab) => true);
        this.ItemCollection = new ObservableCollection<ExplorerTab>();

        // Each forwarding command's CanExecute re-queries the selected tab. The WPF RelayCommand
        // re-evaluates it when CommandManager raises RequerySuggested, which the SelectedTab
        // setter forces.
        this.DeleteCommand = new RelayCommand(ExecuteDelete, CanExecuteDelete);
        this.NewFolderCommand = new RelayCommand(ExecuteNewFolder, CanExecuteNewFolder);
        this.RenameCommand = new RelayCommand(ExecuteRename, CanExecuteRename);
        this.CutCommand = new RelayCommand(ExecuteCut, CanExecuteCut);
        this.CopyCommand = new RelayCommand(ExecuteCopy, CanExecuteCopy);
        this.PasteCommand = new RelayCommand(ExecutePaste, CanExecutePaste);
        this.CopyPathCommand = new RelayCommand(ExecuteCopyPath, CanExecuteCopyPath);
        this.SelectAllCommand = new RelayCommand(ExecuteSelectAll, CanExecuteSelectAll);
        this.UnSelectAllCommand = new RelayCommand(ExecuteUnSelectAll, CanExecuteUnSelectAll);
        this.InvertSelectionCommand = new RelayCommand(ExecuteInvertSelection, CanExecuteInvertSelection);
        this.OpenCommand = new RelayCommand(ExecuteOpen, CanExecuteOpen);
        this.PropertiesCommand = new RelayCommand(ExecuteProperties, CanExecuteProperties);
        this.ShareLinkCommand = new RelayCommand(ExecuteShareLink, CanExecuteShareLink);

        // No CanExecute delegate is passed here, unlike the commands above, so About is always
        // enabled.
        this.OpenAboutCommand = new RelayCommand(OpenAbout, true);

        // Registrations match the exact message type, so a plain NotificationMessage does not
        // reach the string or CloudDrive2 handlers. Cleanup removes all three.
        Messenger.Default.Register<NotificationMessage<string>>(this, OnStatusMessage);
        Messenger.Default.Register<NotificationMessage>(this, OnNotificationMessage);
        Messenger.Default.Register<NotificationMessage<CloudDrive2>>(this, OnCloudDriveMessage);
    }

    public bool BackstageIsOpen
    {
        get { return backstageIsOpen; }
        set { Set(ref backstageIsOpen, value); }
    }

    public bool BackStageDiskConfigSelected
    {
        get { return backStageDiskConfigSelected; }
        set { Set(ref backStageDiskConfigSelected, value); }
    }

    public bool BackStageAboutSelected
    {
        get { return backStageAboutSelected; }
        set { Set(ref backStageAboutSelected, value); }
    }

    /// <summary>
    /// The tab name is the account session's DisplayName, or the localized "NEWTAB" text when there
    /// is no account. The handler subscribed here is removed again in CloseTab.
    /// </summary>
    private ExplorerTab CreateTab(AccountProvider a = null)
    {
        ExplorerTab tab = new ExplorerTab(a)
        {
            TabName = a != null ? a.GetSession().DisplayName : Localizer.GetInstance()["NEWTAB"]
        };
        tab.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnTabPropertyChanged);
        return tab;
    }

    /// <summary>
    /// Any change on any subscribed tab, selected or not, raises PropertyChanged with a null name.
    /// WPF treats that as all properties changed, so the pass-through properties below are read
    /// again.
    /// </summary>
    private void OnTabPropertyChanged(object a, System.ComponentModel.PropertyChangedEventArgs b)
    {
        RaisePropertyChanged(null);
    }

    /// <summary>
    /// Rebuilt on every read from the app name, plus " Pro" when the license is activated. A value
    /// assigned through the setter is therefore replaced on the next get.
    /// </summary>
    public string Title
    {
        get
        {
            title = CommonHelpers.GetAppName();
            if (LicenseManager.IsActivated())
            {
                title += " Pro";
            }
            return title;
        }
        set { Set("Title", ref title, value); }
    }

    public ExplorerTab SelectedTab
    {
        get { return selectedTab; }
        // Acts only on a real change. The command requery is run synchronously on the UI
        // dispatcher, and the null-name notification refreshes every property that reads through
        // the tab. Then the new tab is asked to broadcast its state.
        set
        {
            if (selectedTab != value)
            {
                Set(() => SelectedTab, ref selectedTab, value);
                DispatcherHelper.UIDispatcher.Invoke((Action)(() => CommandManager.InvalidateRequerySuggested()));
                RaisePropertyChanged(null);
                if (SelectedTab != null)
                {
                    SelectedTab.BroadcastState();
                }
            }
        }
    }

    /// <summary>
    /// Set by OnStatusMessage when a tab's explorer reports new status text.
    /// </summary>
    public string StatusLeftText
    {
        get { return statusLeftText; }
        set
        {
            if (statusLeftText != value)
            {
                Set(() => StatusLeftText, ref statusLeftText, value);
            }
        }
    }

    public string StatusSelectedItems
    {
        get { return statusSelectedItems; }
        set
        {
            if (statusSelectedItems != value)
            {
                Set(() => StatusSelectedItems, ref statusSelectedItems, value);
            }
        }
    }

    public string StatusTotalSize
    {
        get { return statusTotalSize; }
        set
        {
            if (statusTotalSize != value)
            {
                Set(() => StatusTotalSize, ref statusTotalSize, value);
            }
        }
    }

    /// <summary>
    /// Checks only the selected tab. It is false when no tab is selected, even if other tabs are
    /// connected.
    /// </summary>
    public bool AnyCloudOpen
    {
        get { return SelectedTab != null && SelectedTab.PanelExplorer.Connected(); }
    }

    /// <summary>
    /// This and the following pass-through properties fall back to defaults with no selected tab:
    /// tree shown, Details view, column 0, ascending, no encryption, no name decryption. Their
    /// setters drop the value in that case. They raise no notification themselves, so bindings
    /// update only when the tab's own PropertyChanged reaches OnTabPropertyChanged.
    /// </summary>
    public bool ShowTree
    {
        get { return (SelectedTab == null) ? true : SelectedTab.ShowTree; }
        set
        {
            if (SelectedTab != null)
            {
                SelectedTab.ShowTree = value;
            }
        }
    }

    public ExplorerViewMode ViewMode
    {
        get { 
            return (SelectedTab == null) ? ExplorerViewMode.Details : SelectedTab.ViewMode;
        }
        set
        {
            if (SelectedTab != null)
            {
                SelectedTab.ViewMode = value;
            }
        }
    }

    public int SortColumn
    {
        get { return (SelectedTab == null) ? 0 : SelectedTab.SortedColumn; }
        set
        {
            if (SelectedTab != null)
            {
                SelectedTab.SortedColumn = value;
            }
        }
    }

    public bool AscendingSort
    {
        get { return (SelectedTab == null) ? true : SelectedTab.AscendingSort; }
        set
        {
            if (SelectedTab != null)
            {
                SelectedTab.AscendingSort = value;
            }
        }
    }
    
    public bool EncryptUploads
    {
        get { return (SelectedTab == null) ? false : SelectedTab.EncryptUploads; }
        // Without an activated license the value is not stored. The license activation dialog is
        // shown instead, even when no tab is selected.
        set
        {
            if (LicenseManager.IsActivated())
            {
                if (SelectedTab != null)
                {
                    SelectedTab.EncryptUploads = value;
                }
            }
            else
            {
                LicenseActivationViewModel activation = new LicenseActivationViewModel(null);
                DialogService.Instance.ShowViewModel(activation, null);
            }

            return;
        }
    }

    public bool DecryptFileNames
    {
        get { return (SelectedTab == null) ? false : SelectedTab.DecryptFileNames; }
        set
        {
            if (SelectedTab != null)
            {
                SelectedTab.DecryptFileNames = value;
            }
        }
    }

    /// <summary>
    /// Lets other code force every binding on this view model to re-read.
    /// </summary>
    public void RaiseAllChanged()
    {
        RaisePropertyChanged(null);
    }

    #region Tabs

    /// <summary>
    /// Adds the tab at the end without selecting it.
    /// </summary>
    private void AddTab()
    {
        ItemCollection.Add(CreateTab());
    }

    /// <summary>
    /// The argument must not be null. The handler is detached before closing so the closing tab's
    /// last property changes do not refresh the window.
    /// </summary>
    private void CloseTab(ExplorerTab a)
    {
        a.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnTabPropertyChanged);
        a.Close();
        ItemCollection.Remove(a);
    }

    /// <summary>
    /// Only tabs with an account id are saved, and both lists grow together so each index pairs an
    /// id with its path. Example: tabs for account 5 at "/docs", an empty new tab, and account 9 at
    /// "/" give clusters ["5","9"] and paths ["/docs","/"].
    /// </summary>
    public void SaveOpenTabs()
    {
        List<string> cloudList = new List<string>();
        List<string> pathList = new List<string>();

        foreach (ExplorerTab tab in ItemCollection)
        {
            if (tab.GetAccountId().HasValue)
            {
                cloudList.Add(tab.GetAccountId().ToString());
                pathList.Add(tab.GetCurrentPath());
            }
        }

        SettingsStore.GetInstance().settingsFile.WriteStringArray("PanelPages-clusters", cloudList.ToArray());
        SettingsStore.GetInstance().settingsFile.WriteStringArray("PanelPages-paths", pathList.ToArray());
    }

    /// <summary>
    /// Nothing is opened if either array is missing from the settings. The counter c advances for
    /// every entry, including unparsable ids and ids with no account, so paths stay aligned with
    /// their ids. A missing path entry becomes null.
    /// </summary>
    public void RestoreOpenTabs()
    {
        string[] clouds = SettingsStore.GetInstance().settingsFile.ReadStringArray("PanelPages-clusters");
        string[] paths = SettingsStore.GetInstance().settingsFile.ReadStringArray("PanelPages-paths");

        if (clouds != null && paths != null)
        {
            int c = 0;
            foreach (string s in clouds)
            {
                uint id;

                if (uint.TryParse(s, out id))
                {
                    // Entries whose id no longer resolves to an account are skipped.
                    AccountProvider a = TransferManager.GetInstance().GetTaskById(id);
                    if (a != null)
                    {
                        string path = null;
                        if (paths.Length > c)
                        {
                            path = paths[c];
                        }

                        this.OpenTab(a, path);
                    }
                }

                c++;
            }
        }

        this.EnsureTabExists();
    }

    /// <summary>
    /// An empty window gets a fresh tab through AddTabCommand, which is then selected. Otherwise
    /// nothing changes.
    /// </summary>
    public void EnsureTabExists()
    {
        if (ItemCollection.Count == 0)
        {
            AddTabCommand.Execute(null);
            SelectedTab = ItemCollection[0];
        }
    }

    #endregion

    /// <summary>
    /// Connects using path b, which may be null, and selects the tab only after Connect has been
    /// called.
    /// </summary>
    internal void OpenTab(AccountProvider a, string b)
    {
        ExplorerTab tab = this.CreateTab(a);

        ItemCollection.Add(tab);
        tab.Connect(b);
        SelectedTab = tab;
    }

    /// <summary>
    /// Each tab is closed but left in ItemCollection with its handler attached. Only the Messenger
    /// registrations are removed.
    /// </summary>
    public override void Cleanup()
    {
        foreach (ExplorerTab tab in ItemCollection)
        {
            tab.Close();
        }

        Messenger.Default.Unregister(this);
    }

    /// <summary>
    /// "..." is a placeholder shown until a quota message for the selected account overwrites it in
    /// OnCloudDriveMessage.
    /// </summary>
    internal void BeginRefresh()
    {
        StatusTotalSize = "...";
        if (SelectedTab != null)
        {
            SelectedTab.RefreshExplorer();
        }
    }

    /// <summary>
    /// This and each Execute/CanExecute pair below forward to the same-named command on the
    /// selected tab with a null parameter. Execute does nothing and CanExecute returns false while
    /// no tab is selected.
    /// </summary>
    private void ExecuteDelete()
    {
        if (SelectedTab != null)
            SelectedTab.DeleteCommand.Execute(null);
    }

    private bool CanExecuteDelete()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.DeleteCommand.CanExecute(null);
    }

    private void ExecuteNewFolder()
    {
        if (SelectedTab != null)
            SelectedTab.NewFolderCommand.Execute(null);
    }

    private bool CanExecuteNewFolder()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.NewFolderCommand.CanExecute(null);
    }

    private void ExecuteRename()
    {
        if (SelectedTab != null)
            SelectedTab.RenameCommand.Execute(null);
    }

    private bool CanExecuteRename()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.RenameCommand.CanExecute(null);
    }

    private void ExecuteCut()
    {
        if (SelectedTab != null)
            SelectedTab.CutCommand.Execute(null);
    }

    private bool CanExecuteCut()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.CutCommand.CanExecute(null);
    }

    private void ExecuteCopy()
    {
        if (SelectedTab != null)
            SelectedTab.CopyCommand.Execute(null);
    }

    private bool CanExecuteCopy()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.CopyCommand.CanExecute(null);
    }

    private void ExecutePaste()
    {
        if (SelectedTab != null)
            SelectedTab.PasteCommand.Execute(null);
    }

    private bool CanExecutePaste()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.PasteCommand.CanExecute(null);
    }

    /// <summary>
    /// Same forwarding pattern; what is copied is decided by the tab's command.
    /// </summary>
    private void ExecuteCopyPath()
    {
        if (SelectedTab != null)
            SelectedTab.CopyPathCommand.Execute(null);
    }

    private bool CanExecuteCopyPath()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.CopyPathCommand.CanExecute(null);
    }

    private void ExecuteSelectAll()
    {
        if (SelectedTab != null)
            SelectedTab.SelectAllCommand.Execute(null);
    }

    private bool CanExecuteSelectAll()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.SelectAllCommand.CanExecute(null);
    }

    private void ExecuteUnSelectAll()
    {
        if (SelectedTab != null)
            SelectedTab.UnSelectAllCommand.Execute(null);
    }

    private bool CanExecuteUnSelectAll()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.UnSelectAllCommand.CanExecute(null);
    }

    private void ExecuteInvertSelection()
    {
        if (SelectedTab != null)
            SelectedTab.InvertSelectionCommand.Execute(null);
    }

    private bool CanExecuteInvertSelection()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.InvertSelectionCommand.CanExecute(null);
    }

    private void ExecuteOpen()
    {
        if (SelectedTab != null)
            SelectedTab.OpenCommand.Execute(null);
    }

    private bool CanExecuteOpen()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.OpenCommand.CanExecute(null);
    }

    private void ExecuteProperties()
    {
        if (SelectedTab != null)
            SelectedTab.PropertiesCommand.Execute(null);
    }

    private bool CanExecuteProperties()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.PropertiesCommand.CanExecute(null);
    }

    /// <summary>
    /// Same forwarding pattern for sharing links.
    /// </summary>
    private void ExecuteShareLink()
    {
        if (SelectedTab != null)
            SelectedTab.ShareLinkCommand.Execute(null);
    }

    private bool CanExecuteShareLink()
    {
        if (SelectedTab == null)
            return false;
        else
            return SelectedTab.ShareLinkCommand.CanExecute(null);
    }

    /// <summary>
    /// The About page is chosen before the backstage opens.
    /// </summary>
    private void OpenAbout()
    {
        BackStageAboutSelected = true;
        BackstageIsOpen = true;
    }

    /// <summary>
    /// Only senders that are the PanelExplorer of one of this window's tabs are accepted, compared
    /// by reference. Any tab qualifies, not just the selected one. Other notification names are
    /// ignored.
    /// </summary>
    private void OnStatusMessage(NotificationMessage<string> message)
    {
        if (message.Notification == "statusTextChanged")
        {
            if (ItemCollection.Any(tab => tab.PanelExplorer == message.Sender))
            {
                StatusLeftText = message.Content;
            }
        }

        if (message.Notification == "statusSelectedChanged")
        {
            if (ItemCollection.Any(tab => tab.PanelExplorer == message.Sender))
            {
                StatusSelectedItems = message.Content;
            }
        }

        return;
    }

    /// <summary>
    /// The sender must be one of this window's tabs or this view model. A sender that is not a tab
    /// becomes null through the cast, so it passes only when it is this view model.
    /// </summary>
    private void OnNotificationMessage(NotificationMessage a)
    {
        if (a.Notification == "OpenBackStageDiskConfig")
        {
            if (ItemCollection.Contains(a.Sender as ExplorerTab) || a.Sender == this)
            {
                BackstageIsOpen = true;
                BackStageDiskConfigSelected = true;

                // With exactly one queued transfer item that has no accounts, an "addAccount"
                // request is sent from this view model.
                if (TransferManager.GetInstance().GetQueuedItems().Count == 1 && TransferManager.GetInstance().GetQueuedItems()[0].GetAccountsView().Count == 0)
                {
                    Messenger.Default.Send(new NotificationMessage(this, "addAccount"));
                }
            }
        }

        return;
    }

    /// <summary>
    /// Handles quota and connection updates for the selected tab only. Example: selected tab has
    /// account 7. A message for drive 7 shows the free space from Available. A message for drive 3
    /// returns and leaves the text unchanged.
    /// </summary>
    private void OnCloudDriveMessage(NotificationMessage<CloudDrive2> message)
    {
        if (message.Notification == "quotaRefreshed" || message.Notification == "clusterConnected")
        {
            if (SelectedTab != null)
            {
                if (SelectedTab.GetAccountId() != null && message.Content != null)
                {
                    if (SelectedTab.GetAccountId() == message.Content.GetSession().Id)
                    {
                        StatusTotalSize = Localizer.GetInstance().Format("FREE", new object[] { CommonHelpers.FormatByteSize(message.Content.Available) });
                    }
                    return;
                }
            }

            // Reached when no tab is selected, the tab has no account, or the message carries no
            // drive, so the free-space text is cleared.
            StatusTotalSize = "";
        }
    }
}
