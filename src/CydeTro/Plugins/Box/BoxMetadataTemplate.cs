/*
 * Reads one parsed JSON object of a Box metadata template into a field description. For enum
 * fields, it also collects each option's key into a list that GetOptions returns.
 */
using System;
using System.Collections.Generic;
using ItemMetadata;
using BoxStorage;

namespace BoxMetadata
{
    /// <summary>
    /// Utility classes to support the instantiation of Box Metadata templates
    /// </summary>
    class BoxMetadataField : ItemDescriptor
    {
        private List<string> options;

        public bool Hidden { get; private set; }

        public string Description { get; private set; }

        public string Key { get; private set; }

        public List<string> GetOptions()
        {
            return options;
        }

        private void SetOptions(List<string> value)
        {
            options = value;
        }

        public BoxMetadataField (Dictionary<string, object> json) : base ()
        {
            Name = json["displayName"] as string;
            Type = json["type"] as string;
            // Unlike the as-casts, this cast throws when the value is null or not a bool.
            Hidden = (bool)json["hidden"];
            Description = json["description"] as string;
            Key = json["key"] as string;

            // Non-enum fields leave options null, so GetOptions returns null for them.
            if (Type == "enum")
            {
                SetOptions(new List<string>());

                foreach (Dictionary<string, object> option in BoxProvider.AsArrayList((System.Collections.ArrayList)json["options"]))
                {
                    GetOptions().Add(option["key"] as string);
                }
            }
        } 
    }
}
