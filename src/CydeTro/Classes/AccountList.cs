/*
 * Keeps an ordered list of accounts, each paired with the cloud drive that TransferManager finds
 * for its Provider, and is itself an AccountInfo so it carries its own account data. Accounts join
 * the list through AddAccount or LoadFromXml2, and each is added only when a drive is found.
 * Callers can reorder the list with MoveUp and MoveDown, remove entries, and read it through a
 * read-only view. SaveToXml writes the settings as attributes, the collection's own account as a
 * child element and the list inside an "accounts" element, which is the layout LoadFromXml2 reads
 * back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Accounts;
using CloudSearch;
using CloudTransfer2;
using Logging;
using Shared.Helpers;

namespace DiskAccounts
{
    internal class DiskCollection : AccountInfo
    {
        private string baseFolder;

        private CloudClient.ClusterCloud.WritePolicy writePolicy;

        private bool useBaseFolder;

        /// <summary>
        /// Every pair stored here has a non-null drive, because AddAccount and LoadFromXml2 both
        /// skip accounts whose drive lookup returns null.
        /// </summary>
        private readonly ObservableCollection<KeyValuePair<CloudDrive2, AccountInfo>> accounts;

        /// <summary>
        /// Made once in the constructor over the same accounts instance, so callers see every later
        /// change but cannot change the list through it.
        /// </summary>
        private ReadOnlyObservableCollection<KeyValuePair<CloudDrive2, AccountInfo>> accountsView;

        public string BaseFolder
        {
            get
            {
                return baseFolder;
            }

            set
            {
                baseFolder = value;
            }
        }

        public CloudClient.ClusterCloud.WritePolicy WritePolicy
        {
            get
            {
                return writePolicy;
            }

            set
            {
                writePolicy = value;
            }
        }

        public bool UseBaseFolder
        {
            get
            {
                return useBaseFolder;
            }

            set
            {
                useBaseFolder = value;
            }
        }

        public ReadOnlyObservableCollection<KeyValuePair<CloudDrive2, AccountInfo>> GetAccountsView()
        {
            return accountsView;
        }

        private void SetAccountsView(ReadOnlyObservableCollection<KeyValuePair<CloudDrive2, AccountInfo>> value)
        {
            accountsView = value;
        }

        public DiskCollection()
        {
            accounts = new ObservableCollection<KeyValuePair<CloudDrive2, AccountInfo>>();
            SetAccountsView(new ReadOnlyObservableCollection<KeyValuePair<CloudDrive2, AccountInfo>>(accounts));
            this.Provider = CommonHelpers.GetProductName();
            WritePolicy = CloudClient.ClusterCloud.WritePolicy.FirstDisk;
            BaseFolder = "";
            UseBaseFolder = false;
            DisplayName = CommonHelpers.GetProductName() + "_Disk";
        }

        public bool AddAccount(AccountInfo account)
        {
            // When no drive matches account.Provider, nothing is added and the method returns
            // false.
            CloudDrive2 drive = TransferManager.GetInstance().GetTaskEvents().FindDrive(account.Provider);
            if (drive != null)
            {
                accounts.Add(new KeyValuePair<CloudDrive2, AccountInfo>(drive, account));
            }

            return drive != null;
        }

        public bool IsNotLastAccount(AccountInfo account)
        {
            // On an empty list, ElementAtOrDefault returns a default pair whose Value is null, so
            // passing a null account gives false and any other account gives true.
            if (accounts.ElementAtOrDefault(accounts.Count - 1).Value == account)
            {
                return false;
            }

            return true;
        }

        public void MoveDown(AccountInfo account)
        {
            AccountInfo disk = account;
            // Returning here keeps the last entry from being handed to MoveObservableItem with a
            // downward move.
            if (!IsNotLastAccount(disk))
            {
                return;
            }

            // If the account is not in the list, item is the default pair.
            var item = accounts.FirstOrDefault(kv => kv.Value == disk);
            CommonHelpers.MoveObservableItem(accounts, item, CloudClient.MoveDirection.Down);
        }

        public bool IsNotFirstAccount(AccountInfo account)
        {
            if (accounts.ElementAtOrDefault(0).Value == account)
            {
                return false;
            }

            return true;
        }

        public void MoveUp(AccountInfo account)
        {
            AccountInfo disk = account;
            // Same guard as MoveDown, applied to the first entry before moving up.
            if (!IsNotFirstAccount(disk))
            {
                return;
            }

            var item = accounts.FirstOrDefault(kv => kv.Value == disk);
            CommonHelpers.MoveObservableItem(accounts, item, CloudClient.MoveDirection.Up);
        }

        public bool Remove(AccountInfo account)
        {
            // An unknown account yields the default pair, which has a null drive; no stored pair
            // has one, so Remove then returns false.
            var item = accounts.FirstOrDefault(kv => kv.Value == account);
            return accounts.Remove(item);
        }

        internal bool LoadFromXml2(XmlElement element)
        {
            // The list is cleared before parsing, so a load that fails partway leaves only the
            // accounts read before the failure.
            accounts.Clear();

            try
            {
                BaseFolder = element.GetAttribute("BaseFolder");
                // A missing or unparsable value makes TryParse set useBaseFolder to false, and
                // makes Enum.TryParse set writePolicy to the enum's default value.
                bool.TryParse(element.GetAttribute("UseBaseFolder"), out useBaseFolder);
                Enum.TryParse(element.GetAttribute("WritePolicy"), out writePolicy);
                // Each child node is cast to XmlElement, so a child of another node type throws
                // and is caught below, which returns false.
                foreach (XmlElement child in element.ChildNodes)
                {
                    if (child.Name == "account")
                    {
                        // An "account" child holds this collection's own AccountInfo data, which
                        // SaveToXml writes first.
                        this.LoadFromXml(child);
                    }
                    else if (child.Name == "accounts")
                    {
                        foreach (XmlElement ac in child.ChildNodes)
                        {
                            if (ac.Name == "account")
                            {
                                var acc = new AccountInfo();
                                if (acc.LoadFromXml(ac))
                                {
                                    // Accounts that fail to load, or whose provider has no drive,
                                    // are left out without being logged.
                                    var provider = TransferManager.GetInstance().GetTaskEvents().FindDrive(acc.Provider);
                                    if (provider != null)
                                    {
                                        accounts.Add(new KeyValuePair<CloudDrive2, AccountInfo>(provider, acc));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Error, "Could not load accounts.xml: " + ex.Message);
                return false;
            }

            return true;
        }

        internal void SaveToXml(XmlElement element)
        {
            // The collection's own account data is appended only when ToXmlElement returns an
            // element, since the is check is false for null.
            XmlElement xmlEl = this.ToXmlElement(element);
            if (xmlEl is XmlElement)
            {
                element.AppendChild(xmlEl);
            }

            XmlAttribute xattr = element.OwnerDocument.CreateAttribute("BaseFolder");
            xattr.Value = BaseFolder;
            element.Attributes.Append(xattr);
            element.SetAttribute("UseBaseFolder", UseBaseFolder.ToString());
            element.SetAttribute("WritePolicy", WritePolicy.ToString());
            XmlElement accountsElement = element.OwnerDocument.CreateElement("accounts");
            foreach (KeyValuePair<CloudDrive2, AccountInfo> kv in accounts)
            {
                // Each account builds its element from the parent element, and a null result is
                // skipped, so that account is not saved.
                XmlElement xml = kv.Value.ToXmlElement(element);
                if (xml is XmlElement)
                {
                    accountsElement.AppendChild(xml);
                }
            }

            element.AppendChild(accountsElement);
        }
    }
}
