/*
 * Holds one sync job's name, paths, accounts, providers and optional aliases for both sides, plus
 * its SyncConfig, and converts it to and from XML. The XmlNode constructor reads attributes under
 * property children of the given node and then normalizes each path against its provider. WriteXml
 * builds a Sync element in the same layout, so the XmlNode constructor can read its output back.
 * The name-only constructor leaves every other field null, including Properties.
 */
namespace SyncEngine.Models
{
    using System.Xml;
    using SyncProfiles;

    internal class SyncTask
    {
        public string Name;

        public string LeftPath;

        public string RightPath;

        public string LeftAccount;

        public string LeftAlias;

        public string RightAccount;

        public string RightAlias;

        public string LeftProvider;

        public string RightProvider;

        public SyncConfig Properties;

        public SyncTask(XmlNode a)
        {
            // Each required attribute is read straight through .Value, so if one is missing,
            // SelectSingleNode returns null and a NullReferenceException is thrown.
            this.Name = a.SelectSingleNode("@Name").Value;
            // The XPath property/@X matches X on any property child, and SelectSingleNode takes
            // the first match in document order, so attributes may be spread over several property
            // elements, as WriteXml does.
            this.LeftPath = a.SelectSingleNode("property/@LeftPath").Value;
            this.RightPath = a.SelectSingleNode("property/@RightPath").Value;
            this.LeftAccount = a.SelectSingleNode("property/@LeftAccount").Value;
            this.RightAccount = a.SelectSingleNode("property/@RightAccount").Value;
            this.LeftProvider = a.SelectSingleNode("property/@LeftProvider").Value;
            this.RightProvider = a.SelectSingleNode("property/@RightProvider").Value;
            // Aliases are optional: the null-conditional leaves the field null when the attribute
            // is absent.
            this.RightAlias = a.SelectSingleNode("property/@RightAlias")?.Value;
            this.LeftAlias = a.SelectSingleNode("property/@LeftAlias")?.Value;
            this.Properties = SyncConfig.LoadFromXml(a);
            // Normalization runs after the provider fields are set because it takes them as input;
            // WriteXml later stores these normalized paths, not the raw ones.
            this.RightPath = Shared.Helpers.CommonHelpers.NormalizeCloudName(this.RightProvider, this.RightPath);
            this.LeftPath = Shared.Helpers.CommonHelpers.NormalizeCloudName(this.LeftProvider, this.LeftPath);
        }

        /// <summary>
        /// Properties stays null here, so WriteXml throws on it unless Properties is assigned
        /// first.
        /// </summary>
        public SyncTask(string a)
        {
            this.Name = a;
        }

        public void WriteXml(XmlElement a)
        {
            XmlDocument ownerDocument = a.OwnerDocument;
            XmlElement xmlElement = ownerDocument.CreateElement("Sync");
            XmlAttribute xmlAttribute = ownerDocument.CreateAttribute("Name");
            xmlAttribute.Value = this.Name;
            xmlElement.Attributes.Append(xmlAttribute);
            // Each side's path goes in its own property element, while that side's account,
            // provider and alias share one more, giving four property children in all.
            XmlElement xmlElement2 = ownerDocument.CreateElement("property");
            xmlAttribute = ownerDocument.CreateAttribute("LeftPath");
            xmlAttribute.Value = this.LeftPath;
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlElement.AppendChild(xmlElement2);
            xmlElement2 = ownerDocument.CreateElement("property");
            xmlAttribute = ownerDocument.CreateAttribute("RightPath");
            xmlAttribute.Value = this.RightPath;
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlElement.AppendChild(xmlElement2);
            xmlElement2 = ownerDocument.CreateElement("property");
            xmlAttribute = ownerDocument.CreateAttribute("LeftAccount");
            xmlAttribute.Value = this.LeftAccount;
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlAttribute = ownerDocument.CreateAttribute("LeftProvider");
            xmlAttribute.Value = this.LeftProvider;
            xmlElement2.Attributes.Append(xmlAttribute);
            // A null or empty alias is left out, and the reader turns the missing attribute back
            // into a null field.
            if(!string.IsNullOrEmpty(this.LeftAlias))
            {
                xmlAttribute = ownerDocument.CreateAttribute("LeftAlias");
                xmlAttribute.Value = this.LeftAlias;
                xmlElement2.Attributes.Append(xmlAttribute);
            }
            xmlElement.AppendChild(xmlElement2);
            xmlElement2 = ownerDocument.CreateElement("property");
            xmlAttribute = ownerDocument.CreateAttribute("RightAccount");
            xmlAttribute.Value = this.RightAccount;
            xmlElement2.Attributes.Append(xmlAttribute);
            xmlAttribute = ownerDocument.CreateAttribute("RightProvider");
            xmlAttribute.Value = this.RightProvider;
            xmlElement2.Attributes.Append(xmlAttribute);
            if(!string.IsNullOrEmpty(this.RightAlias))
            {
                xmlAttribute = ownerDocument.CreateAttribute("RightAlias");
                xmlAttribute.Value = this.RightAlias;
                xmlElement2.Attributes.Append(xmlAttribute);
            }
            xmlElement.AppendChild(xmlElement2);
            // Properties receives the Sync element before that element is attached to a, so
            // anything it adds ends up inside this task's entry.
            this.Properties.SaveToXml(xmlElement);
            a.AppendChild(xmlElement);
        }
    }
}
