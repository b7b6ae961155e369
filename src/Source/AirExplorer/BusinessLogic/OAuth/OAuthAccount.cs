/*
 * Holds one cloud storage account's fixed fields and a loosely typed key/value property bag, and
 * converts the account to and from an XML "account" element. Callers write settings through
 * SetProperty and read them with GetOrAddProperty and its typed wrappers, which store the supplied
 * default on the first read of a missing key. ToXmlElement and ToEncodedXmlElement write the fixed
 * fields as attributes and each non-null property as a child "property" element tagged with a type
 * name. LoadFromXml reverses this: it clears the bag and parses each tagged element back into a
 * typed value. The encoded writer differs only for string values, which it passes through
 * Http.JsonEncoder and tags "stringdec" so that LoadFromXml decodes them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Accounts
{
    /// <summary>
    /// Account class. This represents the index of a specific cloud storage account/profile in the user interface.
    /// </summary>
    public class AccountInfo
    {
        #region Properties
        private string _name;
        /// <summary>
        /// Name of the account
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _displayName;
        /// <summary>
        /// DisplayName of the account
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        private string _description;
        /// <summary>
        /// Description of the account
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        private string _provider;
        /// <summary>
        /// Name of the cloud storage provider
        /// </summary>
        public string Provider
        {
            get { return _provider; }
            set { _provider = value; }
        }

        private string _password;
        /// <summary>
        /// Setting that protects the access to the account
        /// </summary>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Null means the account has no identifier; the XML writers then emit no Id attribute, and
        /// LoadFromXml sets it only when that attribute is present.
        /// </summary>
        private uint? _id;
        /// <summary>
        /// Unique identifier of the account
        /// </summary>
        public uint? Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Read and written only through GetHidden and SetHidden; neither XML writer stores it, so
        /// after a reload it keeps whatever value the instance already had, false for a new
        /// instance.
        /// </summary>
        private bool _isHidden;
        public bool GetHidden()
        {
            return _isHidden;
        }
        public void SetHidden(bool hidden)
        {
            _isHidden = hidden;
        }

        /// <summary>
        /// Every method here indexes this dictionary directly, so it must never be null; assigning
        /// through the internal Properties setter replaces the whole bag. The runtime type of each
        /// value decides which type tag the XML writers emit for it.
        /// </summary>
        private Dictionary<string, object> _properties;
        /// <summary>
        /// Collection of properties and their respective values
        /// </summary>
        internal Dictionary<string, object> Properties
        {
            get { return _properties; }
            set { _properties = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Starts every text field as an empty string rather than null, so the writers always have
        /// a value for each fixed attribute, and starts with an empty property bag.
        /// </summary>
        public AccountInfo()
        {
            _isHidden = false;
            Name = "";
            DisplayName = "";
            Description = "";
            Provider = "";
            Password = "";
            _properties = new Dictionary<string, object>();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sets a property of the account and its value
        /// </summary>
        /// <param name="key">Property key</param>
        /// <param name="value">Property value</param>
        /// <param name="save">If the value of 'save' is true, it will call ClearTasks() on the transfer manager after the setting has been set</param>
        public void SetProperty(string key, object value, bool save = false)
        {
            // A null value is not stored; it removes the key instead. For example,
            // SetProperty("x", null) after SetProperty("x", 5) leaves no "x" entry at all, and
            // FindProperty("x") then returns null.
            if (value != null)
            {
                if (!_properties.ContainsKey(key))
                    _properties.Add(key, value);
                else
                {
                    // Equals on the new value decides whether to overwrite, so a boxed 5 replacing
                    // a boxed 5 leaves the stored object in place; a value of another type, such
                    // as 5L replacing 5, is not Equal and is written.
                    object current = _properties[key];
                    if (!value.Equals(current))
                        _properties[key] = value;
                }
            }
            else
            {
                // Removing a key that is absent is skipped, so clearing an unknown key is a no-op.
                if (_properties.ContainsKey(key))
                    _properties.Remove(key);
            }

            // Runs after the dictionary update and whether or not anything changed, so passing
            // save as true always calls ClearTasks on the transfer manager singleton.
            if (save)
                CloudTransfer2.TransferManager.GetInstance().ClearTasks();
        }

        /// <summary>
        /// Returns the property value from key
        /// </summary>
        /// <param name="key">Property key</param>
        /// <param name="value">Result can be parsed. If the key is not found, this value is stored and returned</param>
        /// <returns></returns>
        public object GetOrAddProperty(string key, object value)
        {
            // On a missing key the supplied default is both stored and returned, so a later
            // FindProperty on that key sees it. Example: with no "retries" key,
            // GetOrAddProperty("retries", 3) stores 3 and returns 3; a second call with 7 returns
            // the stored 3.
            if (!_properties.ContainsKey(key))
            {
                // A null default is returned but not stored, which keeps the rule that the bag
                // holds no null values.
                if (value != null)
                    _properties[key] = value;
                return value;
            }
            // An existing key wins over the default, even when the stored value has a different
            // type than the default.
            return _properties[key];
        }

        /// <summary>
        /// Returns the property value from key as string
        /// </summary>
        /// <param name="key">Property key</param>
        /// <param name="value">Result can be parsed. If the key is not found, this value is returned</param>
        /// <returns></returns>
        public string GetStringProperty(string key, string value)
        {
            // ToString is applied to whatever is stored, so a stored int 42 comes back as "42".
            // The default must be non-null whenever the key may be missing, because a null result
            // from GetOrAddProperty has no ToString to call.
            return GetOrAddProperty(key, value).ToString();
        }

        /// <summary>
        /// Returns the property value from key as boolean
        /// </summary>
        /// <param name="key">Property key</param>
        /// <param name="value">Result can be parsed. If the key is not found, this value is returned</param>
        /// <returns></returns>
        internal bool GetBoolProperty(string key, bool value)
        {
            // The default is boxed and stored on first read; the unboxing cast throws
            // InvalidCastException if the key already holds a non-bool value, such as the string
            // "true".
            return (bool)GetOrAddProperty(key, value as Object);
        }

        /// <summary>
        /// Returns the raw property type from key
        /// </summary>
        /// <param name="key">Property key</param>
        /// <returns></returns>
        public object FindProperty(string key)
        {
            // Unlike GetOrAddProperty, this lookup never inserts anything, so it is the way to
            // test for a setting without creating it.
            if (!_properties.ContainsKey(key))
                return null;
            return _properties[key];
        }

        /// <summary>
        /// Load an account from a provided xml element.
        /// </summary>
        /// <param name="node">the node of this account.</param>
        internal bool LoadFromXml(XmlElement node)
        {
            // GetAttribute returns an empty string for a missing attribute, so absent fixed fields
            // load as empty strings rather than null.
            Name = node.GetAttribute("Name");
            Provider = node.GetAttribute("Provider");
            DisplayName = node.GetAttribute("DisplayName");
            Description = node.GetAttribute("Description");

            // Parsed outside the try block below, so a malformed Id throws to the caller instead
            // of making this method return false; when the attribute is absent, the current Id is
            // kept.
            if (node.HasAttribute("Id"))
                Id = uint.Parse(node.GetAttribute("Id"));
            // An account saved without a display name shows its Name instead; for example, Name
            // "Work" with an empty DisplayName loads as DisplayName "Work".
            if (string.IsNullOrEmpty(DisplayName))
                DisplayName = Name;

            // The bag is emptied before parsing, so after a load it holds only the properties
            // found in this node, plus nothing from earlier use of the instance.
            _properties.Clear();

            // The foreach casts every child node to XmlElement, so the node is expected to contain
            // only elements; children with another element name are ignored. The try covers one
            // property at a time, but the catch returns at once, so properties parsed before a
            // failing one stay loaded while later ones are never read.
            foreach (XmlElement child in node.ChildNodes)
                if (child.Name == "property")
                    try
                    {
                        // A missing type, key or value attribute makes the indexer return null and
                        // the access throws, which the catch turns into a false result; a type
                        // name not listed here matches no case and the element is skipped without
                        // error.
                        switch (child.Attributes["type"].InnerText)
                        {
                            case "string":
                                // Plain strings are taken verbatim from the value attribute,
                                // matching what ToXmlElement writes for strings.
                                _properties[child.Attributes["key"].InnerText] = child.Attributes["value"].InnerText;
                                break;
                            case "string[]":
                                // An empty array is written with no entry children, so this check
                                // leaves such a key absent after loading rather than storing a
                                // zero-length array.
                                if (child.HasChildNodes)
                                {
                                    // The array is sized by the child count and filled in document
                                    // order, so entries a, b, c load as {"a","b","c"} at indexes
                                    // 0, 1, 2.
                                    string[] values = new string[child.ChildNodes.Count];
                                    int i = 0;
                                    foreach (XmlElement entry in child)
                                    {
                                        values[i] = entry.InnerText;
                                        i++;
                                    }
                                    // The key is read only after every entry has been copied, so a
                                    // failure inside the loop stores nothing for this property.
                                    _properties[child.Attributes["key"].InnerText] = values;
                                }
                                break;
                            case "byte":
                                // Each numeric case parses the text that ToString produced on
                                // save; text out of range for the tagged type, such as 300 for
                                // byte, throws and ends the load with false.
                                _properties[child.Attributes["key"].InnerText] = byte.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "int":
                                _properties[child.Attributes["key"].InnerText] = int.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "uint":
                                _properties[child.Attributes["key"].InnerText] = uint.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "bool":
                                _properties[child.Attributes["key"].InnerText] = bool.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "short":
                                _properties[child.Attributes["key"].InnerText] = short.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "ushort":
                                _properties[child.Attributes["key"].InnerText] = ushort.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "float":
                                _properties[child.Attributes["key"].InnerText] = float.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "long":
                                _properties[child.Attributes["key"].InnerText] = long.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "ulong":
                                _properties[child.Attributes["key"].InnerText] = ulong.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "double":
                                _properties[child.Attributes["key"].InnerText] = double.Parse(child.Attributes["value"].InnerText);
                                break;
                            case "byte[]":
                                byte[] bytes = null;
                                // The value attribute holds the Base64 text written by
                                // Convert.ToBase64String, so the round trip restores the same
                                // bytes; invalid Base64 throws and yields false.
                                bytes = Convert.FromBase64String(child.Attributes["value"].InnerText);
                                _properties[child.Attributes["key"].InnerText] = bytes;
                                break;
                            case "enum":
                                // Enum values were saved as their ToString name, and no enum type
                                // is recorded, so they come back as that name string rather than
                                // as an enum value.
                                _properties[child.Attributes["key"].InnerText] = child.Attributes["value"].InnerText;
                                break;
                            case "stringdec":
                                // Reverses the encoding applied by ToEncodedXmlElement, so a
                                // string saved as "stringdec" is stored here as its plain decoded
                                // text.
                                string decoded = Http.JsonEncoder.DecodeString(child.Attributes["value"].InnerText);
                                _properties[child.Attributes["key"].InnerText] = decoded;
                                break;
                            case "DateTime":
                                // Parses the text that DateTime.ToString wrote on save.
                                _properties[child.Attributes["key"].InnerText] = DateTime.Parse(child.Attributes["value"].InnerText);
                                break;
                        }
                    }
                    catch { return false; }
            // Reached only when every child property element parsed without an exception.
            return true;
        }

        /// <summary>
        /// Save this account as an XML tag.
        /// Key-value pairs are stored as property.
        /// For each type an exposed implementation should exist.
        /// </summary>
        /// <param name="parentNode">the node of this account.</param>
        internal XmlElement ToXmlElement(XmlElement parentNode)
        {
            // Only the owner document of parentNode is used to create nodes; the returned element
            // is not attached to parentNode, so the caller must append it.
            XmlElement accountElement = parentNode.OwnerDocument.CreateElement("account");

            XmlAttribute nameAttribute = parentNode.OwnerDocument.CreateAttribute("Name");
            nameAttribute.Value = Name;
            accountElement.Attributes.Append(nameAttribute);

            XmlAttribute providerAttribute = parentNode.OwnerDocument.CreateAttribute("Provider");
            providerAttribute.Value = Provider;
            accountElement.Attributes.Append(providerAttribute);

            XmlAttribute displayNameAttribute = parentNode.OwnerDocument.CreateAttribute("DisplayName");
            displayNameAttribute.Value = DisplayName;
            accountElement.Attributes.Append(displayNameAttribute);

            XmlAttribute descriptionAttribute = parentNode.OwnerDocument.CreateAttribute("Description");
            descriptionAttribute.Value = Description;
            accountElement.Attributes.Append(descriptionAttribute);

            // Omitting the attribute for a null Id is what lets LoadFromXml tell an unset Id apart
            // from any stored number.
            if (Id.HasValue)
            {
                XmlAttribute idAttribute = parentNode.OwnerDocument.CreateAttribute("Id");
                idAttribute.Value = Id.ToString();
                accountElement.Attributes.Append(idAttribute);
            }

            // Null values are skipped here, mirroring SetProperty, which never stores null.
            XmlDocument document = parentNode.OwnerDocument;
            foreach (KeyValuePair<string, object> property in _properties)
                if (property.Value != null)
                {
                    // Each "is" test below is a separate if, and an empty type string means no
                    // test matched. A value of any other type still produces a property element,
                    // but one carrying only its key attribute.
                    string type = "";
                    XmlElement propertyElement = document.CreateElement("property");
                    XmlAttribute keyAttribute = document.CreateAttribute("key");
                    keyAttribute.InnerText = property.Key.ToString();
                    propertyElement.Attributes.Append(keyAttribute);
                    // Each scalar case writes ToString text into a value attribute; for example an
                    // int 42 under key "port" becomes a property element with key "port", value
                    // "42" and type "int". A boxed enum matches none of the numeric tests, only
                    // the Enum test further down.
                    if (property.Value is byte)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "byte";
                    }
                    if (property.Value is int)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "int";
                    }
                    if (property.Value is uint)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "uint";
                    }
                    if (property.Value is bool)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "bool";
                    }
                    if (property.Value is short)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "short";
                    }
                    if (property.Value is ushort)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "ushort";
                    }
                    if (property.Value is float)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "float";
                    }
                    if (property.Value is long)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "long";
                    }
                    if (property.Value is ulong)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "ulong";
                    }
                    if (property.Value is double)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "double";
                    }
                    if (property.Value is string)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "string";
                    }
                    // String arrays use child entry elements instead of a value attribute, one per
                    // item in order, so items containing any text survive the round trip; an empty
                    // array yields no children.
                    if (property.Value is string[])
                    {
                        type = "string[]";
                        foreach (string entry in (string[])property.Value)
                        {
                            XmlElement entryElement = document.CreateElement("entry");
                            entryElement.InnerText = entry;
                            propertyElement.AppendChild(entryElement);
                        }
                    }
                    // Bytes are written as Base64 because raw bytes cannot be placed in attribute
                    // text.
                    if (property.Value is byte[])
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = Convert.ToBase64String((byte[])property.Value);
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "byte[]";
                    }
                    // Stores only the enum member's name, which LoadFromXml reads back as a plain
                    // string.
                    if (property.Value is Enum)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "enum";
                    }
                    if (property.Value is DateTime)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "DateTime";
                    }
                    // The type attribute is appended last, after key and value, and only when one
                    // of the tests above matched.
                    if (type != "")
                    {
                        XmlAttribute typeAttribute = document.CreateAttribute("type");
                        typeAttribute.InnerText = type;
                        propertyElement.Attributes.Append(typeAttribute);
                    }
                    // Every non-null property is appended, including those with no recognised
                    // type, which then have only a key attribute.
                    accountElement.AppendChild(propertyElement);
                }
            // The caller receives an element detached from parentNode and decides where to insert
            // it.
            return accountElement;
        }

        /// <summary>
        /// Save this account as an XML tag with encoded string values.
        /// Key-value pairs are stored as property.
        /// For each type an exposed implementation should exist.
        /// </summary>
        /// <param name="parentNode">the node of this account.</param>
        internal XmlElement ToEncodedXmlElement(XmlElement parentNode)
        {
            // Same layout as ToXmlElement, and like it the element is created in parentNode's
            // document but not appended to it.
            XmlElement accountElement = parentNode.OwnerDocument.CreateElement("account");

            XmlAttribute nameAttribute = parentNode.OwnerDocument.CreateAttribute("Name");
            nameAttribute.Value = Name;
            accountElement.Attributes.Append(nameAttribute);

            XmlAttribute providerAttribute = parentNode.OwnerDocument.CreateAttribute("Provider");
            providerAttribute.Value = Provider;
            accountElement.Attributes.Append(providerAttribute);

            XmlAttribute displayNameAttribute = parentNode.OwnerDocument.CreateAttribute("DisplayName");
            displayNameAttribute.Value = DisplayName;
            accountElement.Attributes.Append(displayNameAttribute);

            XmlAttribute descriptionAttribute = parentNode.OwnerDocument.CreateAttribute("Description");
            descriptionAttribute.Value = Description;
            accountElement.Attributes.Append(descriptionAttribute);

            if (Id.HasValue)
            {
                XmlAttribute idAttribute = parentNode.OwnerDocument.CreateAttribute("Id");
                idAttribute.Value = Id.ToString();
                accountElement.Attributes.Append(idAttribute);
            }

            XmlDocument document = parentNode.OwnerDocument;
            // Every value type except string is written exactly as ToXmlElement writes it, so the
            // two outputs differ only in string properties.
            foreach (KeyValuePair<string, object> property in _properties)
                if (property.Value != null)
                {
                    string type = "";
                    XmlElement propertyElement = document.CreateElement("property");
                    XmlAttribute keyAttribute = document.CreateAttribute("key");
                    keyAttribute.InnerText = property.Key.ToString();
                    propertyElement.Attributes.Append(keyAttribute);
                    if (property.Value is byte)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "byte";
                    }
                    if (property.Value is int)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "int";
                    }
                    if (property.Value is uint)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "uint";
                    }
                    if (property.Value is bool)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "bool";
                    }
                    if (property.Value is short)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "short";
                    }
                    if (property.Value is ushort)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "ushort";
                    }
                    if (property.Value is float)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "float";
                    }
                    if (property.Value is long)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "long";
                    }
                    if (property.Value is ulong)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "ulong";
                    }
                    if (property.Value is double)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "double";
                    }
                    // Strings are passed through Http.JsonEncoder.EncodeString; a non-empty result
                    // is stored and tagged "stringdec" so that LoadFromXml decodes it, otherwise
                    // the plain text is stored under the ordinary "string" tag.
                    if (property.Value is string)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");

                        string plain = property.Value.ToString();
                        string encoded = Http.JsonEncoder.EncodeString(plain);
                        if (!string.IsNullOrEmpty(encoded))
                        {
                            valueAttribute.InnerText = encoded;
                            type = "stringdec";
                        }
                        else
                        {
                            // When the encoder returns null or empty, the original text is kept,
                            // so the value is still readable on load as a plain string.
                            valueAttribute.InnerText = plain;
                            type = "string";
                        }
                        propertyElement.Attributes.Append(valueAttribute);
                    }
                    if (property.Value is string[])
                    {
                        type = "string[]";
                        foreach (string entry in (string[])property.Value)
                        {
                            XmlElement entryElement = document.CreateElement("entry");
                            entryElement.InnerText = entry;
                            propertyElement.AppendChild(entryElement);
                        }
                    }
                    if (property.Value is byte[])
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = Convert.ToBase64String((byte[])property.Value);
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "byte[]";
                    }
                    // Same as the plain writer: the enum's name is stored and reloads as a string.
                    if (property.Value is Enum)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "enum";
                    }
                    if (property.Value is DateTime)
                    {
                        XmlAttribute valueAttribute = document.CreateAttribute("value");
                        valueAttribute.InnerText = property.Value.ToString();
                        propertyElement.Attributes.Append(valueAttribute);
                        type = "DateTime";
                    }
                    // As in ToXmlElement, a value of an unrecognised type leaves the element with
                    // only its key attribute.
                    if (type != "")
                    {
                        XmlAttribute typeAttribute = document.CreateAttribute("type");
                        typeAttribute.InnerText = type;
                        propertyElement.Attributes.Append(typeAttribute);
                    }
                    accountElement.AppendChild(propertyElement);
                }
            // Returned detached, exactly like the result of ToXmlElement.
            return accountElement;
        }
        #endregion
    }
}
