/*
 * Builds a hidden document entry from a property dictionary, taking name and size from
 * originalFilename and size when present and otherwise from the parent entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Documents2;
using FileSystem;

namespace OneDriveItems2 {
internal class ShareWithMeItem: DocumentInfo
{
    public ShareWithMeItem(Dictionary<String, Object> properties, FileEntry parentItem)
    {
        SetIsHidden(true);

        if (properties.ContainsKey("originalFilename"))
        {
            Name = properties["originalFilename"] as String;
        }
        else
        {
            Name = parentItem.Name;
        }

        // The id, lastModifiedDateTime and lastModifiedBy keys are read by indexer, so a missing
        // one throws.
        Id = properties["id"] as String;

        if (properties.ContainsKey("size"))
        {
            Size = Int64.Parse(properties["size"].ToString());
        }
        else
        {
            Size = parentItem.Size;
        }

        DateTime lastModified;
        // If the text does not parse, Date stays DateTime.MinValue; RoundtripKind keeps a UTC or
        // offset marker.
        DateTime.TryParse((String)properties["lastModifiedDateTime"], null, DateTimeStyles.RoundtripKind, out lastModified);
        Date = lastModified;

        var lastModifiedBy = properties["lastModifiedBy"] as Dictionary<String, Object>;
        lastModifiedBy = lastModifiedBy != null && lastModifiedBy.ContainsKey("user") ? lastModifiedBy["user"] as Dictionary<String, Object> : null;

        // User is set only when lastModifiedBy holds a user dictionary.
        if (lastModifiedBy != null)
        {
            User = lastModifiedBy["displayName"] as String;
        }
    }

}
}
