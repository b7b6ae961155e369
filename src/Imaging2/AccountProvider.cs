/*
 * Presents several configured cloud drives as one drive. The accounts live in a DiskCollection
 * held as this drive's session. ConnectAllProviders connects them in parallel and then calls
 * Initialize. Initialize merges each drive's first root folder into a single "root" MergedFolder
 * and totals the available and used space. SelectBestDrive picks which member drive should receive
 * a new upload of a given size, counting transfers still pending. LoadAccounts and
 * CreateDiskElement read and write the account list as XML, and OnDriveAdded and OnDriveRemoved
 * rebuild the merged tree when the list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Results2;
using Accounts;
using CloudTransfer2;
using Errors;
using Folders;
using Storage.Merged;
using DiskAccounts;
using CloudSearch;
using Logging;
using CloudClient.Properties;
using Capabilities;

namespace Imaging2
{
    class AccountProvider : CloudDrive2
    {
        #region p/u/b/l/i/c
        /// <summary>
        /// Stored on the DiskCollection, so replacing the session in LoadAccounts replaces the Id
        /// too.
        /// </summary>
        public uint? Id
        {
            get { return GetDisks().Id; }
            set { GetDisks().Id = value; }
        }

        public AccountProvider()
        {
            SetSession(new DiskCollection());
            SetThumbnail(Resources.CydeTroLogo16);
            SetThumbnailLarge(Resources.CydeTroLogo32);
            SetPreviewImage(Resources.CydeTroLogo48);
        }

        /// <summary>
        /// The merged drive has no session or connection of its own. Member drives are connected
        /// through ConnectAllProviders.
        /// </summary>
        public override AccountInfo OpenSession()
        {
            throw new NotSupportedException();
        }

        public override bool Connect(AccountInfo account)
        {
            throw new NotSupportedException();
        }

        public override void Disconnect(AccountInfo account)
        {
        }

        public override bool ValidateToken(ProviderCapability capability)
        {
            // Reports only the Cluster capability.
            return capability == ProviderCapability.Cluster;
        }

        /// <summary>
        /// Returns the first non-null revision list found among the member drives, or null if none
        /// has one.
        /// </summary>
        public override List<CloudProviders.CloudProvider> GetRevisions() => GetDisks().GetAccountsView().Select(p => p.Key.GetRevisions()).FirstOrDefault(l => l != null);
        #endregion

        #region d/a/t/a/ /m/a/n/a/g/e/m/e/n/t
        public Result ConnectAllProviders()
        {
            List<Task<Result>> tasks = new List<Task<Result>>();
            foreach (var provider in GetDisks().GetAccountsView())
            {
                // Each account is connected on its own task. ConnectProvider returns at once for
                // drives that already have a root folder.
                tasks.Add(Task.Factory.StartNew(() => ConnectProvider(provider)));
            }
            try
            {
                Task.WaitAll(tasks.ToArray());
                // Only when every connection succeeds is the merged tree built. For example, with
                // three accounts where one fails, the result is a FailureResult holding that one
                // message.
                if (tasks.All(t => (bool)t.Result))
                {
                    Initialize();
                    return (Result)true;
                }

                string errors = "";
                foreach (var task in tasks)
                {
                    if (!(bool)task.Result)
                    {
                        if (!string.IsNullOrEmpty(errors))
                            errors += Environment.NewLine;
                        errors += task.Result.GetMessage();
                    }
                }
                return new FailureResult(errors);
            }
            catch
            {
                return (Result)false;
            }
        }

        public override bool Initialize()
        {
            List<Folder> roots = new List<Folder>();
            foreach (var provider in GetDisks().GetAccountsView())
            {
                // Drives without a non-null first child folder are left out of the merged root
                // rather than failing the whole merge.
                if (provider.Key.GetChildren() != null && provider.Key.GetChildren().Count > 0 && provider.Key.GetChildren()[0] != null)
                {
                    roots.Add(provider.Key.GetChildren()[0]);
                }
            }
            // Replaces the folder tree each time, so callers holding the old Children list keep a
            // stale tree.
            Children = new List<Folder>();
            Children.Add(new MergedFolder("root", roots, this));
            UpdateAvailableSpace();
            return true;
        }

        public override bool IsOnline()
        {
            try
            {
                List<Task<bool>> tasks = new List<Task<bool>>();
                foreach (var provider in GetDisks().GetAccountsView())
                {
                    tasks.Add(Task.Factory.StartNew(() => provider.Key.IsOnline()));
                }
                Task.WaitAll(tasks.ToArray());

                // All on an empty list is true, so with no accounts the merged drive reports
                // online. Space totals are refreshed only when every drive answers online.
                bool online = tasks.All(t => t.Result);
                if (online)
                    UpdateAvailableSpace();

                return online;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public void UpdateAvailableSpace()
        {
            // Locked so that concurrent refreshes from IsOnline and Initialize do not interleave
            // the two totals.
            lock (this)
            {
                long available = 0L;
                long used = 0L;
                foreach (var provider in GetDisks().GetAccountsView())
                {
                    available += provider.Key.Available;
                    used += provider.Key.GetTotalSpace();
                }
                Available = available;
                SetTotalSpace(used);
            }
        }
        #endregion

        #region d/r/i/v/e/ /m/a/n/a/g/e/m/e/n/t
        /// <summary>
        /// Falls back to the first account, so the collection needs at least one account.
        /// </summary>
        internal CloudDrive2 SelectBestDrive(long size)
        {
            CloudDrive2 best = GetDisks().GetAccountsView()[0].Key;
            // Write policy 0 means first fit: the first drive whose free space minus pending
            // transfers exceeds the size and whose free space is over 1024000 bytes. If none fits,
            // the first drive is used anyway.
            if (GetDisks().WritePolicy == 0)
            {
                foreach (var provider in GetDisks().GetAccountsView())
                {
                    long pending = TransferManager.GetInstance().SumTaskSizes(provider.Key);
                    if (provider.Key.Available - pending > size && provider.Key.Available > 1024000L)
                    {
                        return provider.Key;
                    }
                }
                return best;
            }

            // Any other policy picks the drive with the most free space after pending transfers.
            // For example, A with 500 free and 200 pending gives 300, and B with 400 free and none
            // pending gives 400, so B wins. If no drive has a positive margin, the first drive
            // stays selected.
            long maxAvailable = 0L;
            foreach (var provider in GetDisks().GetAccountsView())
            {
                long pending = TransferManager.GetInstance().SumTaskSizes(provider.Key);
                if (provider.Key.Available - pending > maxAvailable)
                {
                    best = provider.Key;
                    maxAvailable = provider.Key.Available - pending;
                }
            }
            return best;
        }

        internal bool LoadAccounts(XmlElement stream)
        {
            try
            {
                // A fresh collection is installed before loading, so a failed load leaves an empty
                // account list rather than the previous one.
                SetSession(new DiskCollection());
                return GetDisks().LoadFromXml2(stream);
            }
            catch (Exception e)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Error, "Could not load accounts.xml: " + e.Message);
                return false;
            }
        }

        internal XmlElement CreateDiskElement(XmlElement root)
        {
            // The element is created in root's document but not attached to root. The caller must
            // append it.
            XmlElement elm = root.OwnerDocument.CreateElement("disk");
            GetDisks().SaveToXml(elm);
            return elm;
        }

        internal void OnDriveAdded(AccountInfo account)
        {
            // Only a newly added account triggers a reconnect. Initialize already runs inside a
            // successful ConnectAllProviders and runs again here.
            if (GetDisks().AddAccount(account) && (bool)ConnectAllProviders())
            {
                Initialize();
            }
        }

        internal void OnDriveRemoved(AccountInfo account)
        {
            // The tree is rebuilt only if it was built before, so removing an account before the
            // first connect does not build it.
            if (GetDisks().Remove(account) && Children != null)
            {
                Initialize();
            }
        }
        #endregion

        #region p/r/i/v/a/t/e
        private DiskCollection GetDisks()
        {
            return GetSession() as DiskCollection;
        }

        private Result ConnectProvider(KeyValuePair<CloudDrive2, AccountInfo> provider)
        {
            // An already initialized drive, one with a non-null first child folder, counts as
            // connected without reconnecting.
            if (provider.Key.GetChildren() != null && provider.Key.GetChildren().Count > 0 && provider.Key.GetChildren()[0] != null)
            {
                return (Result)true;
            }

            bool connected;
            if (provider.Key.Connect(provider.Value))
            {
                connected = provider.Key.Initialize();
            }
            else
            {
                connected = false;
            }

            if (connected)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Connected successfully to " + provider.Key.Name);
                return (Result)connected;
            }

            string message = "Error connecting to " + provider.Key.Name;
            // The source path is appended only when present, and the text becomes the failure
            // message collected by ConnectAllProviders.
            if (!string.IsNullOrEmpty(provider.Key.GetSourcePath()))
            {
                message += " : " + provider.Key.GetSourcePath();
            }
            AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, message);
            return new FailureResult(message);
        }
        #endregion
    }
}
