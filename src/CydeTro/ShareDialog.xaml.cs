/*
 * View model for a dialog that shares a storage node by link. The constructor starts a background
 * task that fills Link from the node and then clears GettingLink. Both commands can run only after
 * GettingLink is false. The copy command puts Link on the clipboard, and the email command opens a
 * mailto URI built from the node's name, Link and localized text.
 */
using CloudSearch;
using Core;
using GalaSoft.MvvmLight.Command;
using MergedFileSystem;
using Shared.Helpers;
using Storage.Merged;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media.Imaging;

namespace ShareLink
{
    class ShareLinkViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Node given to the constructor; FileName, StatusText, CloudAccountIcon and the email
        /// command all read it.
        /// </summary>
        private StorageNode _storageItem;

        public ShareLinkViewModel(StorageNode item)
        {
            Link = "";
            // GettingLink starts true, so both commands stay disabled until the task succeeds.
            GettingLink = true;
            _storageItem = item;
            // Runs as a separate task, so the constructor returns before Link is known.
            System.Threading.Tasks.Task.Factory.StartNew(() => {
                String tempLink = _storageItem.GetDisplayName();
                // On a null or empty result, Link stays "" and GettingLink stays true, so the
                // commands remain disabled after the message.
                if (!String.IsNullOrEmpty(tempLink))
                {
                    Link = tempLink;
                    GettingLink = false;
                }
                else
                {
                    UserInterface.Dialogs2.ShowMessage("Shared link could not be generated", CommonHelpers.GetProductName(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                }
            });
        }

        private String _link;
        public String Link
        {
            get
            {
                return _link;
            }
            set
            {
                Set("Link", ref _link, value);
            }
        }

        public String FileName
        {
            get
            {
                return _storageItem.Name;
            }
        }

        private bool _gettingLink;
        public bool GettingLink
        {
            get
            {
                return _gettingLink;
            }
            set
            {
                Set("GettingLink", ref _gettingLink, value);
            }
        }

        public string StatusText
        {
            get { return "Getting link for " + _storageItem.Name; }
        }

        public BitmapImage CloudAccountIcon
        {
            get
            {
                // Folders use their host's thumbnail. Any other node is cast to MergedFile, and
                // the thumbnail of the first entry from EnumerateSources is used.
                if (_storageItem is MergedFolder)
                    return CommonHelpers.ToBitmapImage((System.Drawing.Bitmap)_storageItem.GetHost().GetThumbnail());
                else
                    return CommonHelpers.ToBitmapImage((System.Drawing.Bitmap)(_storageItem as MergedFile).EnumerateSources().ToList<CloudDrive2>()[0].GetThumbnail());
            }
        }

        private RelayCommand _copyCommand;
        /// <summary>
        /// Built on the first call and cached, so every later call returns the same command
        /// instance.
        /// </summary>
        public RelayCommand GetCopyLinkCommand()
        {
            if (_copyCommand == null)
            {
                _copyCommand = new RelayCommand(
                    () =>
                    {
                        try
                        {
                            // Clipboard exceptions are swallowed, so a failed copy gives no
                            // feedback.
                            System.Windows.Forms.Clipboard.SetText(Link);
                        }
                        catch { }
                    },
                    () =>
                    {
                        return !GettingLink;
                    });
            }
            return _copyCommand;
        }

        private RelayCommand _shareEmailCommand;
        public RelayCommand GetShareEmailCommand()
        {
            if (_shareEmailCommand == null)
            {
                _shareEmailCommand = new RelayCommand(
                    () =>
                    {
                        try
                        {
                            // Name and Link are escaped, and %0D%0A encodes a line break in the
                            // body. For example, a name "a b.txt" becomes "a%20b.txt", and each
                            // localized heading is followed by a colon and a new line.
                            Process.Start("mailto:?subject=" + Uri.EscapeDataString(_storageItem.Name)
                            + "&body=" + Configuration2.Localizer.GetInstance()["IHAVESHARED"] + ":%0D%0A"
                            + Uri.EscapeDataString(_storageItem.Name) + "%0D%0A%0D%0A"
                            + Configuration2.Localizer.GetInstance()["CLICKONLINK"] + ":%0D%0A"
                            + Uri.EscapeDataString(Link) + "%0D%0A%0D%0A"
                            + Configuration2.Localizer.GetInstance()["SHAREDUSING"]);
                        }
                        catch
                        {
                            // Any exception while building or starting the mailto URI shows this
                            // message instead.
                            UserInterface.Dialogs2.ShowMessage("Email could not be sent", CommonHelpers.GetProductName(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                        }
                    },
                    () =>
                    {
                        return !GettingLink;
                    });
            }
            return _shareEmailCommand;
        }
    }
}
