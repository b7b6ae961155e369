/*
 * Represents one remote WebDAV file built from a PROPFIND response node and performs its file
 * operations as raw WebDAV requests (MOVE, COPY, DELETE, PROPPATCH) through WebClient, with
 * credentials and URL roots from the host provider. The constructors set the host before parsing,
 * because parsing already calls the provider to turn the href into a relative Id. Rename, MoveTo
 * and CopyTo share one retry rule: a WebException whose message contains "400" switches the shared
 * provider into old-server mode and repeats the call once. Local state (Name, Id, parent folder
 * and its file list) changes only after the server request succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Net;
using FileSystem;
using Folders;
using WebDavClient;
using Capabilities;
using Results2;
using Errors;
using Download2;
using Http;
using WebDavDownload;
using WebDavProviders;

namespace WebDavResources
{
    /// <summary>
    /// A file entry whose Id is its server path relative to the provider root; the value passed to
    /// SetName is the part of Id before its last '/'.
    /// </summary>
    class DavResource : FileEntry
    {
        /// <summary>
        /// Content cached by GetContent; null until the first successful fetch.
        /// </summary>
        byte[] data;
        /// <summary>
        /// SetName(owner.Id) is only a start value, since parseNodeInner replaces it with the
        /// parent path taken from the href.
        /// </summary>
        public DavResource(XmlNode node, Folder owner)
        {
            parentFolder2 = owner;
            SetName(owner.Id);
            SetHost(owner.GetHost());
            this.parseNodeInner(node);
        }
        /// <summary>
        /// Builds a resource with no parent folder; GetDisplayPath can attach one later, and until
        /// then Rename, Delete, MoveTo and CopyTo return false.
        /// </summary>
        public DavResource(XmlNode node, WebDavProviderBase ftp)
        {
            parentFolder2 = null;
            SetHost(ftp);
            this.parseNodeInner(node);
        }
        public override string GetDisplayPath()
        {
            // Creates the parent WebDavFolder lazily from the stored parent path, so after a
            // display-path call the guards on parentFolder2 in the other operations no longer stop
            // them.
            if (parentFolder2 == null && GetName() != null)
                parentFolder2 = new WebDavFolder(GetName(), (WebDavProviderBase)GetHost());
            if (parentFolder2 != null)
                return parentFolder2.GetDisplayPath() + "/" + Name;
            else if (Name == "/")
                return "";
            else
                return Name;
        }
        /// <summary>
        /// Fills Id, parent path, Name, Size and both timestamps from a DAV response element, e.g.
        /// Id "/docs/a%20b.txt" with no usable displayname gives parent "/docs" and Name "a b.txt".
        /// </summary>
        private void parseNodeInner(XmlNode node)
        {
            // The prefix "d" is bound to the "DAV:" namespace so the XPath queries match whatever
            // prefix the server used.
            XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            xmlnsManager.AddNamespace("d", "DAV:");

            XmlNode item = node.SelectSingleNode("d:href", xmlnsManager);
            Id = ((WebDavProviderBase)GetHost()).GetRelativePath(item.InnerText);
            
            // The root "/" has no parent, so the stored parent path is null.
            if (Id == "/")
                SetName(null);
            else
                SetName(Id.Substring(0, Id.LastIndexOf("/")));

            XmlNode itemName = node.SelectSingleNode(".//d:displayname", xmlnsManager);
            // Uses the server's displayname unless the provider ignores it or it is empty;
            // otherwise derives the name from the last path segment.
            if (!((WebDavProviderBase)GetHost()).IgnoresDisplayName() && itemName != null && !String.IsNullOrEmpty(itemName.InnerText))
                Name = itemName.InnerText;
            else
            {
                string url = Id;
                // A trailing slash is removed first, so "/docs/sub/" yields Name "sub" instead of
                // an empty string.
                if (url.EndsWith("/")) url = url.Substring(0, url.Length - 1);
                if (url.Contains("/"))
                    Name = url.Substring(url.LastIndexOf('/') + 1);
                else
                    Name = url;
                // Only the derived name is unescaped; a server displayname is kept as sent.
                Name = Uri.UnescapeDataString(Name);
            }

            XmlNode itemSize = node.SelectSingleNode(".//d:getcontentlength", xmlnsManager);
            if (itemSize != null)
            {
                long size = 0;
                // If the length doesn't parse, size stays 0.
                long.TryParse(itemSize.InnerText, out size);
                Size = size;
            }

            DateTime date;
            // When the text fails to parse, date stays DateTime.MinValue and both timestamps
            // receive it.
            DateTime.TryParse(node.SelectSingleNode(".//d:getlastmodified", xmlnsManager).InnerText, null, System.Globalization.DateTimeStyles.RoundtripKind, out date);
            SetCreatedAt(date);
            SetModifiedAt(date);
        }

        public override Result Rename(string name)
        {
            // Without a parent folder the rename returns false and no request is sent.
            if (parentFolder2 == null)
                return false;
            using (WebClient webclient = new WebClient())
            {
                try
                {
                    // Keeps the current directory and replaces the last segment; '#' is escaped by
                    // hand to "%23", e.g. Id "/docs/a.txt" with name "b#1.txt" gives
                    // "/docs/b%231.txt".
                    string destination = Id.Substring(0, Id.LastIndexOf("/")) + "/" + Uri.EscapeUriString(name).Replace("#", "%23");
                    // In old-server mode the Destination header is an absolute URL built from
                    // BaseUri with its trailing slash removed, so the two parts join with one
                    // slash.
                    if (((WebDavProviderBase)GetHost()).IsOldServer())
                    {
                        string baseUri = ((WebDavProviderBase)GetHost()).BaseUri();
                        if (baseUri.EndsWith("/")) baseUri = baseUri.Substring(0, baseUri.Length - 1);
                        destination = baseUri + destination;
                    }
                    else
                        destination = ((WebDavProviderBase)GetHost()).DestinationPrefix() + destination;
                    // This is a process-wide ServicePointManager setting, so it also affects later
                    // requests made elsewhere in the process.
                    ServicePointManager.Expect100Continue = false;
                    webclient.Credentials = ((WebDavProviderBase)GetHost()).Credentials();
                    webclient.Headers.Add("Destination", destination);
                    webclient.Headers.Add("Accept", "*/*");
                    webclient.Headers.Add("Overwrite", "T");
                    // The MOVE goes to BaseUri + Id, and "Overwrite: T" lets it replace an
                    // existing target.
                    string response = webclient.UploadString(((WebDavProviderBase)GetHost()).BaseUri() + Id, "MOVE", "");
                    Name = name;
                    // Id is recomputed from the full destination so it stays relative to the
                    // provider root.
                    Id = ((WebDavProviderBase)GetHost()).GetRelativePath(destination);
                    return true;
                }
                catch (WebException e)
                {
                    // Retries only once, because after SetOldServer(true) the IsOldServer check
                    // stops a second retry.
                    if (e.Message.Contains("400") && !((WebDavProviderBase)GetHost()).IsOldServer())
                    {
                        ((WebDavProviderBase)GetHost()).SetOldServer(true);
                        return Rename(name);
                    }
                    return new FailureResult(e.Message);
                }
                catch (Exception e)
                {
                    return new FailureResult(e.Message);
                }
            }
        }

        /// <summary>
        /// Sends a PROPPATCH that stores `to` as Unix seconds in a custom lastmodified property;
        /// returns true when the response parses and has a d:prop element, false on any exception.
        /// </summary>
        public override bool IsChangedBetween(DateTime from, DateTime to)
        {
            using (WebClient webclient = new WebClient())
            {
                try
                {
                    DateTime baseDate = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

                    // Seconds since 1970-01-01 UTC, e.g. to = 1970-01-01 00:01:40 UTC gives 100.
                    long seconds = Convert.ToInt64((to.ToUniversalTime() - baseDate).TotalSeconds);

                    ServicePointManager.Expect100Continue = false;

                    webclient.Credentials = ((WebDavProviderBase)GetHost()).Credentials();
                    webclient.Headers.Add("Depth", "0");
                    webclient.Headers.Add("Accept", "*/*");
                    string body = "<D:propertyupdate xmlns:D=\"DAV:\">\r\n  <D:set>\r\n   <D:prop>\r\n    <lastmodified xmlns=\"http://webdav.org/cadaver/custom-properties/\">" + seconds + "</lastmodified>\r\n   </D:prop>\r\n </D:set>\r\n</D:propertyupdate>";

                    string response = webclient.UploadString(((WebDavProviderBase)GetHost()).BaseUri() + Id, "PROPPATCH", body);
                    XmlDocument xmlResponse = new XmlDocument();

                    XmlNamespaceManager nsmgrResponse = new XmlNamespaceManager(xmlResponse.NameTable);
                    nsmgrResponse.AddNamespace("d", "DAV:");

                    xmlResponse.LoadXml(response);

                    // Throws when the response has no d:prop, which the catch turns into false.
                    string result = xmlResponse.SelectSingleNode(".//d:prop", nsmgrResponse).InnerText;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes the file on the server, then drops it from the parent's cached file list; any
        /// failure returns false and the list is left unchanged.
        /// </summary>
        public override Result Delete()
        {
            if (parentFolder2 == null)
                return false;
            using (WebClient webclient = new WebClient())
            {
                try
                {
                    ServicePointManager.Expect100Continue = false;
                    webclient.Credentials = ((WebDavProviderBase)GetHost()).Credentials();
                    webclient.Headers.Add("Accept", "*/*");
                    webclient.UploadString(((WebDavProviderBase)GetHost()).BaseUri() + Id, "DELETE", "");
                    if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                        parentFolder2.GetFiles().Remove(this);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Moving into the current parent folder returns false without a request.
        /// </summary>
        public override Result MoveTo(Folder folder)
        {
            if (parentFolder2 == null)
                return false;
            if (folder == GetParentFolder())
                return false;
            using (WebClient webclient = new WebClient())
            {
                try
                {
                    // folder.Id is concatenated directly with the escaped name, so it is expected
                    // to end with '/'.
                    string path = folder.Id + Uri.EscapeUriString(Name).Replace("#", "%23");
                    string destination;
                    if (((WebDavProviderBase)GetHost()).IsOldServer())
                    {
                        string baseUri = ((WebDavProviderBase)GetHost()).BaseUri();
                        if (baseUri.EndsWith("/")) baseUri = baseUri.Substring(0, baseUri.Length - 1);
                        destination = baseUri + path;
                    }
                    else
                        destination = ((WebDavProviderBase)GetHost()).DestinationPrefix() + path;
                    ServicePointManager.Expect100Continue = false;
                    webclient.Credentials = ((WebDavProviderBase)GetHost()).Credentials();
                    webclient.Headers.Add("Destination", destination);
                    webclient.Headers.Add("Accept", "*/*");
                    webclient.Headers.Add("Overwrite", "T");
                    string response = webclient.UploadString(((WebDavProviderBase)GetHost()).BaseUri() + Id, "MOVE", "");
                    // After the server accepts the MOVE, Id, parent, stored parent path and both
                    // folders' cached file lists are updated together.
                    Id = path;
                    if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                        parentFolder2.GetFiles().Remove(this);
                    parentFolder2 = folder;
                    SetName(folder.Id);
                    if(folder.GetFiles() != null)
                        folder.GetFiles().Add(this);
                    return true;
                }
                catch (WebException e)
                {
                    if (e.Message.Contains("400") && !((WebDavProviderBase)GetHost()).IsOldServer())
                    {
                        ((WebDavProviderBase)GetHost()).SetOldServer(true);
                        return MoveTo(folder);
                    }
                    return new FailureResult(e.Message);
                }
                catch (Exception e)
                {
                    return new FailureResult(e.Message);
                }
            }
        }
        /// <summary>
        /// Copies the file into another folder on the server; this object and its parent stay
        /// unchanged.
        /// </summary>
        public override Result CopyTo(Folder folder)
        {
            try
            {
                if (parentFolder2 == null)
                    return false;
                if (folder == GetParentFolder())
                    return false;
                using (WebClient webclient = new WebClient())
                {
                    string destination = folder.Id + Uri.EscapeUriString(Name).Replace("#", "%23");
                    if (((WebDavProviderBase)GetHost()).IsOldServer())
                    {
                        // In old-server mode this branch joins BaseUri and DestinationPrefix
                        // before the relative path, unlike the prefixes used in Rename and MoveTo.
                        string baseUri = ((WebDavProviderBase)GetHost()).BaseUri() + ((WebDavProviderBase)GetHost()).DestinationPrefix();
                        if (baseUri.EndsWith("/")) baseUri = baseUri.Substring(0, baseUri.Length - 1);
                        destination = baseUri + destination;
                    }
                    else
                        destination = ((WebDavProviderBase)GetHost()).DestinationPrefix() + destination; 
                    ServicePointManager.Expect100Continue = false;
                    webclient.Credentials = ((WebDavProviderBase)GetHost()).Credentials();
                    webclient.Headers.Add("Destination", destination);
                    webclient.Headers.Add("Accept", "*/*");
                    webclient.Headers.Add("Overwrite", "T");
                    string response = webclient.UploadString(((WebDavProviderBase)GetHost()).BaseUri() + Id, "COPY", "");
                    // Called on the target folder after a successful COPY.
                    folder.IsLoaded();
                    return true;
                }
            }
            catch (WebException e)
            {
                if (e.Message.Contains("400") && !((WebDavProviderBase)GetHost()).IsOldServer())
                {
                    ((WebDavProviderBase)GetHost()).SetOldServer(true);
                    return CopyTo(folder);
                }
                // Only a WebException that is not retried is logged; other exceptions just return
                // a failure result.
                Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Error, e.Message);
                return new FailureResult(e.Message);
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }
        /// <summary>
        /// Streaming goes through a ResourceDownloader for this file.
        /// </summary>
        public override StreamTransfer OpenStream(ref string referer)
        {
            return new ResourceDownloader(this);
        }

        /// <summary>
        /// Fetches the content from the provider on first use and returns the cached array
        /// afterwards; if the provider returns null, the next call asks again.
        /// </summary>
        public override byte[] GetContent()
        {
            if (data == null)
                data = ((WebDavProviderBase)GetHost()).Data(this);
            return data;
        }

        public override void Save()
        {

        }
        public override string GetMimeType()
        {
            return "";
        }

        /// <summary>
        /// Returns the provider's URL for this file.
        /// </summary>
        public override string GetDisplayName()
        {
            return ((WebDavProviderBase)GetHost()).GetUrl(this);
        }

        /// <summary>
        /// Rebuilds Id from the parent's current Id and this file's last segment, e.g. parent
        /// "/new/" and Id "/old/a.txt" give "/new/a.txt".
        /// </summary>
        internal void UpdatePathFromParent()
        {
            SetName(GetParentFolder().Id);
            Id = GetParentFolder().Id + Id.Substring(Id.LastIndexOf('/') + 1);
        }
    }

}
