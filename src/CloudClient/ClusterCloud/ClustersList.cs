namespace CloudClient.ClusterCloud
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using DiskAccounts;
    using Imaging2;
    using Logging;

    /// <summary>
    /// Clusters list class.
    /// </summary>
    internal class ClustersList
    {
        /// <summary>
        /// List of disks.
        /// </summary>
        private List<AccountProvider> clusters;

        /// <summary>
        /// Data folder path.
        /// </summary>
        protected string DataFolder;

        /// <summary>
        /// List file name.
        /// </summary>
        protected string FileName;

        /// <summary>
        /// XML root element.
        /// </summary>
        protected string RootElementName;

        /// <summary>
        /// Version read from the loaded XML tree.
        /// </summary>
        protected string DocumentVersion;

        /// <summary>
        /// Version written to the saved XML tree.
        /// </summary>
        protected string FileVersion;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClustersList"/> class.
        /// </summary>
        public ClustersList()
        {
            this.clusters = new List<AccountProvider>();
            this.DataFolder = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData) +
                Path.DirectorySeparatorChar +
                Shared.Helpers.CommonHelpers.GetProductName() +
                Path.DirectorySeparatorChar;
            this.FileName = "Accounts.xml";
            this.RootElementName = "Clusters";
            this.DocumentVersion = "1.0";
            this.FileVersion = "1.0";

            // Disks.
            this.LoadClusters();

            // If no disks, create one!
            if (this.clusters.Count == 0)
            {
                this.AddCluster();
            }
        }

        /// <summary>
        /// Gets the default disk.
        /// </summary>
        /// <returns>Disk object.</returns>
        public AccountProvider GetDefault()
        {
            // The constructor guarantees at least one entry, but RemoveAccount can empty the list,
            // and then this index throws.
            return this.clusters[0];
        }

        /// <summary>
        /// Gets a disk by it's account.
        /// </summary>
        /// <param name="account">Account to search by.</param>
        /// <returns>Disk object.</returns>
        public AccountProvider FindByAccount(DiskCollection account)
        {
            // The cast to object forces reference comparison, so only the exact session instance
            // matches, not an equal-valued one.
            return this.clusters.FirstOrDefault(c => (object)c.GetSession() == (object)account);
        }

        /// <summary>
        /// Creates a new disk.
        /// </summary>
        /// <returns>New disk object.</returns>
        public AccountProvider AddCluster()
        {
            string newName;

            AccountProvider cluster = new AccountProvider();
            cluster.Id = this.AllocateId();
            newName = cluster.GetSession().DisplayName;
            int x = 1;
            // The base name is re-read each pass and only changed at the end, so with "Disk" and
            // "Disk_1" taken the result is "Disk_2".
            while (this.clusters.Any(c => c.GetSession().DisplayName == newName))
            {
                newName = cluster.GetSession().DisplayName + "_" + x.ToString();
                x++;
            }

            cluster.GetSession().DisplayName = newName;

            this.clusters.Add(cluster);
            return cluster;
        }

        /// <summary>
        /// Gets disk by index.
        /// </summary>
        /// <param name="index">Disk index.</param>
        /// <returns>Disk object.</returns>
        public AccountProvider GetAt(int index)
        {
            // Only indices at or past the end return null; negative ones reach the list indexer.
            if (this.clusters.Count > index)
            {
                return this.clusters[index];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets disk by name.
        /// </summary>
        /// <param name="name">Disk name.</param>
        /// <returns>Disk object.</returns>
        public AccountProvider FindByName(string name)
        {
            return this.clusters.FirstOrDefault(c => c.GetSession().DisplayName == name);
        }

        /// <summary>
        /// Gets disk by id.
        /// </summary>
        /// <param name="id">Disk id.</param>
        /// <returns>Disk object.</returns>
        public AccountProvider FindById(uint id)
        {
            return this.clusters.FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// Loads the list from XML file.
        /// </summary>
        private void LoadClusters()
        {
            // Create directory if not exists.
            if (this.DataFolder.Length > 0 && !Directory.Exists(this.DataFolder))
            {
                Directory.CreateDirectory(this.DataFolder);
            }

            this.clusters = this.ReadClusters(Path.Combine(this.DataFolder, this.FileName));
        }

        /// <summary>
        /// Removes a disk by it's account.
        /// </summary>
        /// <param name="account">Account to search by.</param>
        internal void RemoveAccount(DiskCollection account)
        {
            this.clusters.RemoveAll(c => (object)c.GetSession() == (object)account);
        }

        /// <summary>
        /// Unique allocated id.
        /// </summary>
        /// <returns>Id.</returns>
        private uint AllocateId()
        {
            Random r = new Random();
            uint id;
            lock (this)
            {
                do
                {
                    // The upper bound is exclusive, so ids fall in 100 to int.MaxValue - 1 and
                    // never below 100. The draw repeats until no existing cluster has the id.
                    id = (uint)r.Next(100, int.MaxValue);
                }
                while (this.clusters.Any(cluster => cluster.Id == id));
            }

            return id;
        }

        /// <summary>
        /// Import from XML.
        /// </summary>
        /// <param name="input">Input file.</param>
        /// <returns>List of disks.</returns>
        protected List<AccountProvider> ReadClusters(string input)
        {
            List<AccountProvider> diskList = new List<AccountProvider>();

            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                doc.XmlResolver = null;
                doc.Load(input);

                // A missing version attribute or a missing disks element throws here or below and
                // ends up in the catch.
                this.DocumentVersion = doc.DocumentElement.Attributes["version"].InnerText;

                foreach (XmlElement e in doc.DocumentElement["disks"].ChildNodes.OfType<XmlElement>())
                {
                    if (e.Name == "disk")
                    {
                        AccountProvider account = new AccountProvider();
                        // Disk elements that fail to load are dropped silently and will be absent
                        // from the next Save.
                        if (account.LoadAccounts(e))
                        {
                            diskList.Add(account);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Error, "Could not load accounts.xml: " + e.Message);
                // Entries read before the failure are still returned, so a partly bad file yields
                // a partial list. An empty result makes the constructor add a fresh cluster.
                return diskList;
            }

            return diskList;
        }

        /// <summary>
        /// Get list of accounts from disks.
        /// </summary>
        /// <returns>List of accounts.</returns>
        internal List<DiskCollection> GetAccounts()
        {
            List<DiskCollection> accounts = new List<DiskCollection>();
            foreach (AccountProvider d in this.clusters)
            {
                // The as cast yields null for sessions that are not a DiskCollection, so the list
                // may contain nulls.
                accounts.Add(d.GetSession() as DiskCollection);
            }

            return accounts;
        }

        /// <summary>
        /// Saves the disks to XML.
        /// </summary>
        public void Save()
        {
            // Create directory if not exists.
            if (this.DataFolder.Length > 0 && !Directory.Exists(this.DataFolder))
            {
                Directory.CreateDirectory(this.DataFolder);
            }

            lock (this)
            {
                // Try for 6 times.
                for (int i = 0; i < 6; i++)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        // The saved root always carries FileVersion; the DocumentVersion read on
                        // load is not written back.
                        doc.LoadXml(
                            "<?xml version=\"1.0\"?>" +
                                "\n<" + this.RootElementName +
                                " version = \"" + this.FileVersion + "\" />");

                        XmlElement syncListElement = doc.CreateElement("disks");

                        foreach (AccountProvider d in this.clusters)
                        {
                            // Clusters whose element comes back null are not persisted.
                            XmlElement el = d.CreateDiskElement(syncListElement);
                            if (el != null)
                            {
                                syncListElement.AppendChild(el);
                            }
                        }

                        doc.DocumentElement.AppendChild(syncListElement);

                        // Serialising to the backup file first and then copying it over the real
                        // file means a failure while building or writing the XML leaves the
                        // previous Accounts.xml untouched.
                        doc.Save(Path.Combine(this.DataFolder, this.FileName + ".backup"));
                        File.Copy(
                            Path.Combine(this.DataFolder, this.FileName + ".backup"),
                            Path.Combine(this.DataFolder, this.FileName),
                            true);
                        AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Finest, "accounts.xml saved");

                        // Exit
                        return;
                    }
                    catch (Exception e)
                    {
                        AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Error, "Could not save accounts.xml: " + e.Message);
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
        }
    }
}
