// A revision of a Dropbox file (missing from the first commit), as the versions page lists it: an entry of files/list_revisions,
// whose Id is the revision ("rev") that the download and the restore ask for.
using System;
using System.Collections.Generic;
using System.Globalization;
using Documents2;
using DropboxProvider;

namespace DropBoxPlugin
{
    internal class RevisionEntry : DocumentInfo
    {
        public RevisionEntry(Dictionary<string, object> properties, DropboxFile file)
        {
            SetIsHidden(true); // a revision can be restored
            Id = (string)properties["rev"];
            Name = properties.ContainsKey("name") ? (string)properties["name"] : file.Name;
            Size = properties.ContainsKey("size") ? long.Parse(properties["size"].ToString()) : file.Size;
            DateTime modified;
            DateTime.TryParse((string)properties["server_modified"], null, DateTimeStyles.RoundtripKind, out modified);
            Date = modified;
            User = "";
        }
    }
}
