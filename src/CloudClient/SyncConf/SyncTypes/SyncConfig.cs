namespace SyncProfiles
{
    using System;
    using System.Xml;
    using LicenseHost;

    /// <summary>
    /// Abstract sync type containing options for synchronization.
    /// </summary>
    internal abstract partial class SyncConfig
    {
        /// <summary>
        /// Unit of the age limit of old files (persisted as int).
        /// </summary>
        public enum ExcludeAgeUnit { Day, Hour, Minute }

        /// <summary>
        /// Action when a file exists only on the left side.
        /// </summary>
        public SyncAction OnlyExistsOnLeft;

        /// <summary>
        /// Action when a file exists only on the right side.
        /// </summary>
        public SyncAction OnlyExistsOnRight;

        /// <summary>
        /// Action when the left file is newer.
        /// </summary>
        public SyncAction LeftIsNewer;

        /// <summary>
        /// Action when the right file is newer.
        /// </summary>
        public SyncAction RightIsNewer;

        /// <summary>
        /// Description of the sync type.
        /// </summary>
        public string Description;

        /// <summary>
        /// Name.
        /// </summary>
        public string Name;

        /// <summary>
        /// Sync configuration type identifier.
        /// </summary>
        protected string SyncType;

        /// <summary>
        /// Compare hash.
        /// </summary>
        public bool CompareHash;

        /// <summary>
        /// Filter string.
        /// </summary>
        public string Filter;

        /// <summary>
        /// Skip files with no activity for particular time.
        /// </summary>
        public bool DontSyncOldFiles;

        /// <summary>
        /// Min time of the file with no activity for particular time.
        /// </summary>
        public int OldFilesValue;

        /// <summary>
        /// Unit of the min time of the file with no activity.
        /// </summary>
        public ExcludeAgeUnit OldFilesUnit;

        /// <summary>
        /// Gets the min TimeSpan value.
        /// </summary>
        /// <returns>TimeSpan Object.</returns>
        public TimeSpan GetOldFilesSpan()
        {
            switch (this.OldFilesUnit)
            {
                default:
                    return new TimeSpan(0, this.OldFilesValue, 0, 0);
                case ExcludeAgeUnit.Day:
                    return new TimeSpan(this.OldFilesValue, 0, 0, 0);
                case ExcludeAgeUnit.Hour:
                    return new TimeSpan(0, this.OldFilesValue, 0, 0);
                case ExcludeAgeUnit.Minute:
                    return new TimeSpan(0, 0, this.OldFilesValue, 0);
            }
        }

        /// <summary>
        /// Saves the element to XmlElement.
        /// </summary>
        /// <param name="parent">The parent, whose child will be this element.</param>
        public void SaveToXml(XmlElement parent)
        {
            // Document
            XmlDocument doc = parent.OwnerDocument;

            // Create the type of this sync type.
            XmlAttribute attr;
            XmlElement syncTypeElement = doc.CreateElement("SyncConf");
            attr = doc.CreateAttribute("Type");
            attr.Value = this.SyncType;
            syncTypeElement.Attributes.Append(attr);

            // OnlyLeft.
            XmlElement syncPropertyElement = doc.CreateElement("property");
            attr = doc.CreateAttribute("OnlyExistsOnLeft");
            attr.Value = ((int)this.OnlyExistsOnLeft).ToString();
            syncPropertyElement.Attributes.Append(attr);
            syncTypeElement.AppendChild(syncPropertyElement);

            // OnlyRight.
            syncPropertyElement = doc.CreateElement("property");
            attr = doc.CreateAttribute("OnlyExistsOnRight");
            attr.Value = ((int)this.OnlyExistsOnRight).ToString();
            syncPropertyElement.Attributes.Append(attr);
            syncTypeElement.AppendChild(syncPropertyElement);

            // LeftIsNewer.
            syncPropertyElement = doc.CreateElement("property");
            attr = doc.CreateAttribute("LeftIsNewer");
            attr.Value = ((int)this.LeftIsNewer).ToString();
            syncPropertyElement.Attributes.Append(attr);
            syncTypeElement.AppendChild(syncPropertyElement);

            // RightIsNewer.
            syncPropertyElement = doc.CreateElement("property");
            attr = doc.CreateAttribute("RightIsNewer");
            attr.Value = ((int)this.RightIsNewer).ToString();
            syncPropertyElement.Attributes.Append(attr);
            syncTypeElement.AppendChild(syncPropertyElement);

            // Compare Hash
            syncPropertyElement = doc.CreateElement("property");
            attr = doc.CreateAttribute("CompareHash");
            attr.Value = this.CompareHash.ToString();
            syncPropertyElement.Attributes.Append(attr);
            syncTypeElement.AppendChild(syncPropertyElement);

            // Filter
            syncPropertyElement = doc.CreateElement("property");
            attr = doc.CreateAttribute("Filter");
            attr.Value = this.Filter;
            syncPropertyElement.Attributes.Append(attr);
            syncTypeElement.AppendChild(syncPropertyElement);

            // DontSync
            syncPropertyElement = doc.CreateElement("property");
            attr = doc.CreateAttribute("DontSyncOldFiles");
            attr.Value = this.DontSyncOldFiles.ToString();
            syncPropertyElement.Attributes.Append(attr);
            syncTypeElement.AppendChild(syncPropertyElement);

            // Min Old File Time
            syncPropertyElement = doc.CreateElement("property");
            attr = doc.CreateAttribute("OldFilesValue");
            attr.Value = this.OldFilesValue.ToString();
            syncPropertyElement.Attributes.Append(attr);
            syncTypeElement.AppendChild(syncPropertyElement);

            // Min Old File Time unit
            syncPropertyElement = doc.CreateElement("property");
            attr = doc.CreateAttribute("OldFilesUnit");
            attr.Value = ((int)this.OldFilesUnit).ToString();
            syncPropertyElement.Attributes.Append(attr);
            syncTypeElement.AppendChild(syncPropertyElement);

            // Append to our parent.
            parent.AppendChild(syncTypeElement);
        }

        /// <summary>
        /// Loads the element from file.
        /// </summary>
        /// <param name="element">XmlNode to load the element from.</param>
        /// <returns>SyncConfig object.</returns>
        public static SyncConfig LoadFromXml(XmlNode element)
        {
            SyncConfig type;
            XmlNode syncTypeElement = element.SelectSingleNode("SyncConf");

            switch (syncTypeElement.Attributes["Type"].Value)
            {
                case "Mirror":
                    type = new MirrorProfiles.DefaultSyncConfig();
                    break;
                case "MirrorUpdate":
                    type = new MirrorUpdateProfiles.MirrorUpdateSyncMethod();
                    break;
                case "Update":
                    type = new UpdateProfiles.UpdateSyncMethod();
                    break;
                case "Bidirectional":
                    type = new SyncModes.Bidirectional.BidirectionalMode();
                    break;
                default:
                    type = new SyncModes.Custom.CustomMode()
                    {
                        OnlyExistsOnLeft = (SyncAction)int.Parse(syncTypeElement.SelectSingleNode("property/@OnlyExistsOnLeft").Value),
                        OnlyExistsOnRight = (SyncAction)int.Parse(syncTypeElement.SelectSingleNode("property/@OnlyExistsOnRight").Value),
                        LeftIsNewer = (SyncAction)int.Parse(syncTypeElement.SelectSingleNode("property/@LeftIsNewer").Value),
                        RightIsNewer = (SyncAction)int.Parse(syncTypeElement.SelectSingleNode("property/@RightIsNewer").Value)
                    };
                    break;
            }

            if (syncTypeElement.SelectSingleNode("property/@CompareHash") != null)
            {
                type.CompareHash = bool.Parse(syncTypeElement.SelectSingleNode("property/@CompareHash").Value);
            }
            else
            {
                type.CompareHash = false;
            }

            if (syncTypeElement.SelectSingleNode("property/@Filter") != null)
            {
                type.Filter = syncTypeElement.SelectSingleNode("property/@Filter").Value;
            }
            else
            {
                type.Filter = string.Empty;
            }

            if (syncTypeElement.SelectSingleNode("property/@DontSyncOldFiles") != null)
            {
                type.DontSyncOldFiles =
                    bool.Parse(syncTypeElement.SelectSingleNode("property/@DontSyncOldFiles").Value);
            }
            else
            {
                type.DontSyncOldFiles = false;
            }

            if (syncTypeElement.SelectSingleNode("property/@OldFilesValue") != null)
            {
                type.OldFilesValue = int.Parse(syncTypeElement.SelectSingleNode("property/@OldFilesValue").Value);
            }
            else
            {
                type.OldFilesValue = 7;
            }

            if (syncTypeElement.SelectSingleNode("property/@OldFilesUnit") != null)
            {
                type.OldFilesUnit =
                    (ExcludeAgeUnit)int.Parse(syncTypeElement.SelectSingleNode("property/@OldFilesUnit").Value);
            }
            else
            {
                type.OldFilesUnit = ExcludeAgeUnit.Day;
            }

            return type;
        }
    }
}
