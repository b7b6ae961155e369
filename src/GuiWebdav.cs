/*
 * Represents a folder on a WebDAV server. It reads the folder with PROPFIND and changes it with
 * MOVE, COPY, MKCOL and DELETE requests, each sent through a WebClient to the provider's base URI
 * plus the folder's relative Id. Parse turns one DAV:response element into the Id, parent path,
 * name, size and dates. IsLoaded runs a depth-1 PROPFIND, re-parses the folder's own entry and
 * builds child folders and resources, which it merges into the lists. Ids end with a slash; after
 * a rename or move, UpdatePaths rebuilds them down the tree from each parent's Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;
using Errors;
using FileSystem;
using Folders;
using Logging;
using Results2;
using Transfers2;
using WebDavProviders;
using WebDavResources;
using WebDavUploads;

namespace WebDavClient
{
    internal class WebDavFolder : Folder
    {
        /// <summary>
        /// Only the three-argument constructor sets this; Parse appends it in brackets to the name
        /// of a folder that has no parent path.
        /// </summary>
        private string hostname;
        private List<FileEntry> files;

        /// <summary>
        /// Takes the Id from a, the hostname from b and the provider from c; it sends no request
        /// and leaves the folder unloaded.
        /// </summary>
        public WebDavFolder(string a, string b, WebDavProviderBase c)
        {
            parentFolder2 = null;
            SetHost(c);
            Id = a;
            hostname = b;
        }

        /// <summary>
        /// Unlike the other constructors, this one contacts the server at once: IsLoaded fetches
        /// and merges the listing, and any failure is only logged.
        /// </summary>
        public WebDavFolder(string a, WebDavProviderBase b)
        {
            parentFolder2 = null;
            SetHost(b);
            Id = a;
            IsLoaded();
        }

        /// <summary>
        /// Builds a child from a PROPFIND response node. The parent's Id is stored as the path
        /// first, but Parse replaces it with the value derived from the href. The cast requires the
        /// parent to be a WebDavFolder.
        /// </summary>
        public WebDavFolder(XmlNode a, Folder b)
        {
            parentFolder2 = b;
            SetName(b.Id);
            SetHost(((WebDavFolder) b).GetHost());
            Parse(a);
        }

        public WebDavFolder(XmlNode a, WebDavProviderBase b)
        {
            parentFolder2 = null;
            SetHost(b);
            Parse(a);
        }

        /// <summary>
        /// Builds the path recursively from the root. For example, a folder "b" under "a" under the
        /// root gives "" + "/" + "a" + "/" + "b" = "/a/b", since the root itself yields "".
        /// </summary>
        public override string GetDisplayPath()
        {
            // With no parent object but a known parent path, a parent is built with the loading
            // constructor, which issues a PROPFIND for that path; it is then cached in
            // parentFolder2.
            if (parentFolder2 == null && GetName() != null)
            {
                parentFolder2 = new WebDavFolder(GetName(), (WebDavProviderBase) GetHost());
            }
            if (parentFolder2 != null)
            {
                return parentFolder2.GetDisplayPath() + "/" + Name;
            }
            if (Name != "/")
            {
                return Name;
            }
            return "";
        }

        /// <summary>
        /// Fills the folder from one DAV:response element. It is called both when a child is
        /// constructed and when IsLoaded meets the folder's own entry, so it may overwrite Name,
        /// Size and the dates on a live object.
        /// </summary>
        private void Parse(XmlNode node)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            nsmgr.AddNamespace("d", "DAV:");
            XmlNode n = node.SelectSingleNode("d:href", nsmgr);
            Id = ((WebDavProviderBase) GetHost()).GetRelativePath(n.InnerText);
            // A trailing slash is forced so that child Ids can be formed by plain concatenation,
            // as in CreateFolder and MoveTo.
            if (!Id.EndsWith("/"))
            {
                Id += "/";
            }
            if (Id == "/")
            {
                SetName(null);
            }
            else
            {
                // Keeps everything up to and including the last slash as the parent path; for
                // example, Id "/docs/a/" gives fold "/docs/a" and SetName("/docs/").
                string fold = Id;
                if (Id.EndsWith("/"))
                {
                    fold = Id.Substring(0, Id.Length - 1);
                }
                SetName(fold.Substring(0, fold.LastIndexOf("/") + 1));
            }
            XmlNode d = node.SelectSingleNode(".//d:displayname", nsmgr);
            // The server's displayname is used unless the provider ignores it or the value is
            // empty; otherwise the last segment of the Id is used, with its escapes decoded.
            if (!((WebDavProviderBase) GetHost()).IgnoresDisplayName() && d != null && !string.IsNullOrEmpty(d.InnerText))
            {
                Name = d.InnerText;
                if (Name.StartsWith("/"))
                {
                    Name = Name.Substring(1);
                }
            }
            else
            {
                string fold = Id;
                if (fold.EndsWith("/"))
                {
                    fold = fold.Substring(0, fold.Length - 1);
                }
                if (fold.Contains("/"))
                {
                    // For Id "/docs/my%20dir/", fold is "/docs/my%20dir", this picks "my%20dir",
                    // and unescaping then gives "my dir".
                    Name = fold.Substring(fold.LastIndexOf('/') + 1);
                }
                else
                {
                    Name = fold;
                }
                Name = Uri.UnescapeDataString(Name);
            }
            XmlNode s = node.SelectSingleNode(".//d:getcontentlength", nsmgr);
            if (s != null)
            {
                long l;
                // If the text does not parse, TryParse leaves l at 0, so the size becomes 0 rather
                // than the parse failing.
                long.TryParse(s.InnerText, out l);
                Size = l;
            }
            XmlNode m = node.SelectSingleNode(".//d:getlastmodified", nsmgr);
            if (m == null)
            {
                m = node.SelectSingleNode(".//d:creationdate", nsmgr);
            }
            if (m != null)
            {
                DateTime ct;
                // RoundtripKind keeps a trailing "Z" as UTC. An unparseable value leaves ct at
                // DateTime.MinValue, which is still stored.
                DateTime.TryParse(m.InnerText, null, System.Globalization.DateTimeStyles.RoundtripKind, out ct);
                SetCreatedAt(ct);
                SetModifiedAt(ct);
            }

            // Only a folder with no parent path (the root, Id "/") reaches this block. It gets the
            // hostname suffix or, failing that, the name of the provider's folder with the same
            // Id.
            if (GetName() == null || GetName().Length == 0)
            {
                if (this.hostname != null)
                {
                    Name = Name + " [" + this.hostname + "]";
                }
                
                else
                {
                    Folder share = ((WebDavProviderBase) GetHost()).GetFolder(this.Id);
                    if (share != null)
                    {
                        Name = share.Name;
                    }
                }
            }
        }

        /// <summary>
        /// Despite its name, this reloads the folder every time it is called. It returns false,
        /// after logging, on any exception from the request, the XML or the merge.
        /// </summary>
        public override bool IsLoaded()
        {
            try
            {
                // This is a process-wide switch, so it turns off Expect: 100-continue for every
                // request from this point on, not just this one.
                ServicePointManager.Expect100Continue = false;
                using (WebClient client = new WebClient())
                {
                    client.Credentials = ((WebDavProviderBase) GetHost()).Credentials();
                    // Depth 1 asks for the folder and its direct children only. The empty PROPFIND
                    // body asks the server for its default properties.
                    client.Headers.Add("Depth", "1");
                    client.Headers.Add("Accept", "*/*");
                    // The lock serializes reloads of the same folder, and AddFile takes the same
                    // lock before checking the file list.
                    lock (this)
                    {
                        client.Encoding = System.Text.Encoding.UTF8;
                        string ret = client.UploadString(((WebDavProviderBase) GetHost()).BaseUri() + Id, "PROPFIND", "");
                        List<FileEntry> fil = new List<FileEntry>();
                        List<Folder> fol = new List<Folder>();
                        XmlDocument doc = new XmlDocument();
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                        nsmgr.AddNamespace("d", "DAV:");
                        doc.LoadXml(ret);
                        XmlNodeList nodes = doc.SelectNodes("//d:response", nsmgr);
                        foreach (XmlNode node in nodes)
                        {
                            XmlNode n = node.SelectSingleNode("d:href", nsmgr);
                            String p = ((WebDavProviderBase) GetHost()).GetRelativePath(n.InnerText);
                            // The href of the folder's own entry may come back with or without a
                            // trailing slash, so both forms are compared with the stored Id.
                            if (Id == p || Id == p + "/")
                            {
                                // this entry is the folder itself, so just update ourself
                                Parse(node);
                            }
                            else
                            {
                                XmlNode r = node.SelectSingleNode(".//d:resourcetype", nsmgr);
                                // An entry counts as a subfolder when its resourcetype XML
                                // contains "collection". Everything else, including entries with
                                // no resourcetype, becomes a DavResource.
                                if ((r != null) && (r.InnerXml.Contains("collection")))
                                {
                                    WebDavFolder f = new WebDavFolder(node, this);
                                    fol.Add(f);
                                }
                                else
                                {
                                    DavResource f = new DavResource(node, this);
                                    fil.Add(f);
                                }
                            }
                        }
                        // The merge runs only after the whole response has been parsed, so a
                        // failure midway leaves the previous lists as they were.
                        MergeSubFolders(fol);
                        MergeFiles(fil);
                    }
                }
            }
            catch
            {
                AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Status, "Error refreshing Webdav folder " + (Name != null ? Name : ""));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the Id from the parent's Id plus this folder's last segment, then recurses into
        /// files and subfolders. For parent "/new/" and Id "/old/x/", segment "/old/x" yields "x"
        /// and the new Id is "/new/x/".
        /// </summary>
        internal void UpdatePaths()
        {
            SetName(GetParentFolder().Id);
            string segment = Id.TrimEnd('/');
            Id = GetParentFolder().Id + segment.Substring(segment.LastIndexOf('/') + 1) + "/";
            if (GetFiles() != null)
            {
                foreach (DavResource file in GetFiles())
                {
                    file.UpdatePathFromParent();
                }
            }
            if (GetSubFolders() != null)
            {
                foreach (WebDavFolder folder in GetSubFolders())
                {
                    folder.UpdatePaths();
                }
            }
        }

        /// <summary>
        /// The root, which has no parent object, cannot be renamed and returns false without a
        /// request.
        /// </summary>
        public override Result Rename(string newName)
        {
            if (parentFolder2 == null)
            {
                return (Result) false;
            }
            using (WebClient client = new WebClient())
            {
                try
                {
                    // Drops the trailing slash, keeps the parent part and appends the escaped new
                    // name. EscapeUriString leaves "#" alone, so it is escaped by hand. For
                    // example, "/docs/old/" with the name "a#b" gives "/docs/a%23b".
                    string relativename = Id.Remove(Id.Length - 1);
                    relativename = relativename.Substring(0, relativename.LastIndexOf("/")) + "/" +
                                   Uri.EscapeUriString(newName).Replace("#", "%23");
                    if (((WebDavProviderBase) GetHost()).IsOldServer())
                    {
                        string sname = ((WebDavProviderBase) GetHost()).BaseUri();
                        if (sname.EndsWith("/"))
                        {
                            sname = sname.Substring(0, sname.Length - 1);
                        }
                        relativename = sname + relativename;
                    }
                    else
                    {
                        relativename = ((WebDavProviderBase) GetHost()).DestinationPrefix() + relativename;
                    }
                    ServicePointManager.Expect100Continue = false;
                    client.Credentials = ((WebDavProviderBase) GetHost()).Credentials();
                    client.Headers.Add("Destination", relativename);
                    client.Headers.Add("Accept", "*/*");
                    client.Headers.Add("Overwrite", "T");
                    client.UploadString(((WebDavProviderBase) GetHost()).BaseUri() + Id, "MOVE", "");
                    Name = newName;
                    // This Id may still carry the Destination prefix, but UpdatePaths below
                    // rebuilds it from the parent's Id and the last segment.
                    Id = relativename + "/";
                    UpdatePaths();
                    return (Result) true;
                }
                catch (WebException e)
                {
                    // On a 400 error the provider is switched to old-server mode and the call is
                    // repeated. The mode flag is then set, so the retry cannot recurse a second
                    // time.
                    if (e.Message.Contains("400") && (!((WebDavProviderBase) GetHost()).IsOldServer()))
                    {
                        ((WebDavProviderBase) GetHost()).SetOldServer(true);
                        return Rename(newName);
                    }
                    return new FailureResult(e.Message);
                }
                catch (Exception e)
                {
                    return new FailureResult(e.Message);
                }
            }
        }

        public override Result MoveTo(Folder target)
        {
            if (parentFolder2 == null)
            {
                return (Result) false;
            }
            // Moving into the current parent is refused as a no-op, with no request sent.
            if (target == GetParentFolder())
            {
                return (Result) false;
            }
            using (WebClient client = new WebClient())
            {
                try
                {
                    string relativename = target.Id + Uri.EscapeUriString(Name).Replace("#", "%23");
                    if (((WebDavProviderBase) GetHost()).IsOldServer())
                    {
                        string sname = ((WebDavProviderBase) GetHost()).BaseUri();
                        if (sname.EndsWith("/"))
                        {
                            sname = sname.Substring(0, sname.Length - 1);
                        }
                        relativename = sname + relativename;
                    }
                    else
                    {
                        relativename = ((WebDavProviderBase) GetHost()).DestinationPrefix() + relativename;
                    }

                    ServicePointManager.Expect100Continue = false;
                    client.Credentials = ((WebDavProviderBase) GetHost()).Credentials();
                    client.Headers.Add("Destination", relativename);
                    client.Headers.Add("Accept", "*/*");
                    client.Headers.Add("Overwrite", "T");
                    client.UploadString(((WebDavProviderBase) GetHost()).BaseUri() + Id, "MOVE", "");
                    // After a successful MOVE, the folder is taken out of the old parent's list
                    // and added to the target's list, so both trees stay in step without a reload.
                    Id = relativename;
                    if (parentFolder2 != null && parentFolder2.GetSubFolders() != null)
                    {
                        parentFolder2.GetSubFolders().Remove(this);
                    }
                    parentFolder2 = target;
                    SetName(target.Id);
                    if (target.GetSubFolders() != null)
                    {
                        target.GetSubFolders().Add(this);
                    }
                    // Must run after parentFolder2 is set to the target, because UpdatePaths reads
                    // the new parent's Id.
                    UpdatePaths();
                    return (Result) true;
                }
                catch (WebException e)
                {
                    if (e.Message.Contains("400") && (!((WebDavProviderBase) GetHost()).IsOldServer()))
                    {
                        ((WebDavProviderBase) GetHost()).SetOldServer(true);
                        return MoveTo(target);
                    }
                    return new FailureResult(e.Message);
                }
                catch (Exception e)
                {
                    return new FailureResult(e.Message);
                }
            }
        }

        public override Result CreateFolder(string name)
        {
            // A subfolder that already exists with this name counts as success, and no MKCOL is
            // sent.
            if (FindSubFolder(name) != null)
            {
                return (Result) true;
            }
            using (WebClient client = new WebClient())
            {
                try
                {
                    string relativename = Id + Uri.EscapeUriString(name).Replace("#", "%23");
                    ServicePointManager.Expect100Continue = false;
                    client.Credentials = ((WebDavProviderBase) GetHost()).Credentials();
                    client.Headers.Add("Accept", "*/*");
                    client.UploadString(((WebDavProviderBase) GetHost()).BaseUri() + relativename, "MKCOL", "");
                    // Reloads this folder so the new child appears in the subfolder list. Any
                    // failure returns a plain false without a message.
                    IsLoaded();
                    return (Result) true;
                }
                catch
                {
                    return (Result) false;
                }
            }
        }

        public override Result Delete()
        {
            // The root cannot be deleted. On success the folder is removed only from its parent's
            // list; its own children are left untouched.
            if (parentFolder2 == null)
            {
                return (Result) false;
            }
            using (WebClient client = new WebClient())
            {
                try
                {
                    ServicePointManager.Expect100Continue = false;
                    client.Credentials = ((WebDavProviderBase) GetHost()).Credentials();
                    client.Headers.Add("Accept", "*/*");
                    client.UploadString(((WebDavProviderBase) GetHost()).BaseUri() + Id, "DELETE", "");
                    if (parentFolder2 != null && parentFolder2.GetSubFolders() != null)
                    {
                        parentFolder2.GetSubFolders().Remove(this);
                    }
                    return (Result) true;
                }
                catch (Exception e)
                {
                    return new FailureResult(e.Message);
                }
            }
        }

        public override Result CopyTo(Folder target)
        {
            Result res;
            try
            {
                // Copy requires the contents to be known. If the file and folder lists already
                // exist, no reload happens; otherwise IsLoaded must succeed, or the result is
                // false.
                if ((GetFiles() != null && GetSubFolders() != null) || IsLoaded())
                {
                    using (WebClient client = new WebClient())
                    {
                        string relativename = target.Id + Uri.EscapeUriString(Name).Replace("#", "%23");
                        if (((WebDavProviderBase) GetHost()).IsOldServer())
                        {
                            // In old-server mode this copy joins the base URI and the destination
                            // prefix, then trims one trailing slash before appending the target
                            // path.
                            string sname = ((WebDavProviderBase) GetHost()).BaseUri() +
                                           ((WebDavProviderBase) GetHost()).DestinationPrefix();
                            if (sname.EndsWith("/"))
                            {
                                sname = sname.Substring(0, sname.Length - 1);
                            }
                            relativename = sname + relativename;
                        }
                        else
                        {
                            relativename = ((WebDavProviderBase) GetHost()).DestinationPrefix() + relativename;
                        }
                            ServicePointManager.Expect100Continue = false;
                        client.Credentials = ((WebDavProviderBase) GetHost()).Credentials();
                        client.Headers.Add("Destination", relativename);
                        client.Headers.Add("Accept", "*/*");
                        client.Headers.Add("Overwrite", "T");
                        string erlFrom = ((WebDavProviderBase) GetHost()).BaseUri() + Id;
                        client.UploadString(erlFrom, "COPY", "");
                        // Refreshes the target so the copied folder shows up in its lists. This
                        // folder's own lists are left unchanged.
                        target.IsLoaded();
                        res = (Result) true;
                    }
                }
                else
                {
                    res = (Result) false;
                }
            }
            catch (WebException e)
            {
                if (e.Message.Contains("400") && (!((WebDavProviderBase) GetHost()).IsOldServer()))
                {
                    ((WebDavProviderBase) GetHost()).SetOldServer(true);
                    // Same single retry in old-server mode as in Rename and MoveTo, with the
                    // result of the retry returned unchanged.
                    res = CopyTo(target);
                }
                else
                {
                    res = new FailureResult(e.Message);
                }
            }
            catch (Exception e)
            {
                res = new FailureResult(e.Message);
            }
            return res;
        }

        /// <summary>
        /// Returns null when the folder has no file list and cannot be loaded. Otherwise it returns
        /// an upload transfer built for this folder with the given stream, name, length and dates.
        /// The hash argument is not passed on.
        /// </summary>
        public override FileTransferBase AddFile(Stream fin, string filename, long length, DateTime date, DateTime creationDate, string hash = "")
        {
            lock (this)
            {
                if ((GetFiles() == null) && (!IsLoaded()))
                {
                    return null;
                }
            }
            return new WebDavUploadStream(this, fin, filename, length, date, creationDate);
        }

        /// <summary>
        /// Does nothing: each rename, move, copy, create and delete above already sends its own
        /// request to the server.
        /// </summary>
        public override void Save()
        {
        }

        /// <summary>
        /// The display name is the URL the provider builds for this folder, not the folder's Name.
        /// </summary>
        public override string GetDisplayName()
        {
            return ((WebDavProviderBase) GetHost()).GetUrl(this);
        }
    }
}
