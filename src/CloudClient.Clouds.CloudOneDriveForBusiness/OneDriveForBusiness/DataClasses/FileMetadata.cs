/*
 * Fills a hidden document-info record from one item dictionary, taking name and size from the
 * dictionary when present and otherwise from the given FileEntry.
 */
namespace FileProperties
{
    using Documents2;
    using FileSystem;
    using System;
    using System.Collections.Generic;

    internal class FileMetadata : DocumentInfo
    {
        public FileMetadata(Dictionary<string, object> properties, FileEntry file)
            : base()
        {
            this.SetIsHidden(true);
            if (properties.ContainsKey("originalFilename"))
            {
                this.Name = properties["originalFilename"] as string;
            }
            else
            {
                this.Name = file.Name;
            }

            this.Id = properties["id"] as string;

            if (properties.ContainsKey("size"))
            {
                // long.Parse throws on a non-numeric size, which ends construction.
                this.Size = long.Parse(properties["size"].ToString());
            }
            else
            {
                this.Size = file.Size;
            }

            DateTime lastModDate;
            // lastModifiedDateTime is a required key; text that fails to parse stores
            // DateTime.MinValue.
            DateTime.TryParse((string)properties["lastModifiedDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out lastModDate);
            this.Date = lastModDate;

            Dictionary<string, object> lastModByObject = properties["lastModifiedBy"] as Dictionary<string, object>;
            object lastModByUser;
            // User is set only when lastModifiedBy holds a "user" dictionary; otherwise it keeps
            // its default.
            if (lastModByObject != null && lastModByObject.TryGetValue("user", out lastModByUser) && lastModByUser is Dictionary<string, object>)
            {
                lastModByObject = (Dictionary<string, object>)lastModByUser;
                this.User = lastModByObject["displayName"] as string;
            }
        }
    }
}
