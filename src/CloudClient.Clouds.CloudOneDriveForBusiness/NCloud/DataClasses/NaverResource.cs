/*
 * Represents one file from an NDriveSession listing and carries out its remote operations. The
 * constructor splits the listing's href into a leaf name (Name), a parent path prefix (stored
 * through SetName) and the full path (Id). Later requests are built from those values and
 * resourceNo. Rename, MoveTo, CopyTo, Delete and GetDetails post form strings to the session and
 * read a JSON reply whose "message" must be "success". On success, the local Id, Name and prefix
 * are updated. Delete and MoveTo also update the cached file lists of the folders involved.
 * Thumbnail bytes are fetched once and cached.
 */
namespace NaverResources
{
    using Download2;
    using DownloadStreams;
    using Errors;
    using FileSystem;
    using Folders;
    using NDrive;
    using Results2;
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Script.Serialization;

    internal class NaverResource : FileEntry
    {
        /// <summary>
        /// Read from the required "resourceno" key; thumbnail and file-link requests use it.
        /// </summary>
        private string resourceNo;
        /// <summary>
        /// Holds the thumbnail bytes after the first non-null download, so later GetContent calls
        /// skip the request.
        /// </summary>
        private byte[] thumbnailInMemory;
        /// <summary>
        /// True when the listing has a "mediaType" key, whatever its value; it picks which
        /// thumbnail request GetContent sends.
        /// </summary>
        private bool mediaType;
        /// <summary>
        /// Set only when the listing has thumbnailpath "Y" and a resourceno; without it GetContent
        /// returns null.
        /// </summary>
        private bool showThumbnail;
        /// <summary>
        /// Last link URL obtained by GetDisplayName. It is returned again when the server says the
        /// link already exists and the details hold no URL.
        /// </summary>
        private string filelinkUrl;

        public NaverResource(Dictionary<string, object> properties, Folder folder)
        {
            this.parentFolder2 = folder;
            this.SetHost(folder.GetHost());
            this.ParsePropertiesFromListing(properties);
        }

        /// <summary>
        /// Used when no folder object exists; GetDisplayPath later builds one from the stored
        /// prefix.
        /// </summary>
        public NaverResource(Dictionary<string, object> properties, NDriveSession drive)
        {
            this.parentFolder2 = null;
            this.SetHost(drive);
            this.ParsePropertiesFromListing(properties);
        }

        /// <summary>
        /// Joins the parent's display path, a slash and the leaf name. With no parent, a folder is
        /// made from the stored prefix and kept in parentFolder2, so after this call MoveTo and
        /// CopyTo no longer stop at their null-parent check.
        /// </summary>
        public override string GetDisplayPath()
        {
            if (this.parentFolder2 == null && this.GetName() != null)
            {
                this.parentFolder2 = new NDriveFolder(this.GetName(), (NDriveSession)this.GetHost());
            }

            if (this.parentFolder2 != null)
            {
                return this.parentFolder2.GetDisplayPath() + "/" + this.Name;
            }
            else
            {
                return this.Name;
            }
        }

        private void ParsePropertiesFromListing(Dictionary<string, object> d)
        {
            if (d.ContainsKey("href"))
            {
                this.Id = (string)d["href"];
            }

            // The webdav to naver is weird. href contains fullpath.
            this.Name = this.Id.Substring(this.Id.LastIndexOf("/") + 1);
            // Everything up to and including the last slash becomes the prefix. For example, href
            // "/docs/a.txt" gives Name "a.txt", prefix "/docs/" and Id "/docs/a.txt". An href with
            // no slash gives LastIndexOf -1, so Name is the whole href and the prefix is empty.
            this.SetName(this.Id.Substring(0, this.Id.LastIndexOf("/") + 1));

            // Indexed directly, so a listing without "resourceno" throws KeyNotFoundException out
            // of the constructor.
            this.resourceNo = d["resourceno"].ToString();

            DateTime datetime;
            // A date that TryParse rejects leaves datetime at DateTime.MinValue, and that value is
            // still stored; creationdate works the same way.
            if (d.ContainsKey("getlastmodified"))
            {
                DateTime.TryParse((string)d["getlastmodified"], null, System.Globalization.DateTimeStyles.RoundtripKind, out datetime);
                this.SetModifiedAt(datetime);
            }

            if (d.ContainsKey("creationdate"))
            {
                DateTime.TryParse((string)d["creationdate"], null, System.Globalization.DateTimeStyles.RoundtripKind, out datetime);
                this.SetCreatedAt(datetime);
            }

            if (d.ContainsKey("getcontentlength"))
            {
                this.Size = long.Parse(d["getcontentlength"].ToString());
            }

            if (d.ContainsKey("thumbnailpath") && (d["thumbnailpath"] as string) == "Y" && d.ContainsKey("resourceno"))
            {
                this.showThumbnail = true;
            }

            this.mediaType = d.ContainsKey("mediaType");
        }

        /// <summary>
        /// Rebuilds the prefix and Id from the current parent's Id by plain concatenation, so that
        /// Id must end in a slash: "/new/" plus "a.txt" gives "/new/a.txt".
        /// </summary>
        internal void RefreshPath()
        {
            this.SetName(this.GetParentFolder().Id);
            this.Id = this.GetParentFolder().Id + this.Name;
        }

        /// <summary>
        /// Reports no change for any pair of dates.
        /// </summary>
        public override bool IsChangedBetween(DateTime lastModified, DateTime creationDate)
        {
            return false;
        }

        /// <summary>
        /// A null download leaves the cache empty, so the next call sends the request again.
        /// </summary>
        public override byte[] GetContent()
        {
            if (this.thumbnailInMemory != null)
            {
                return this.thumbnailInMemory;
            }

            if (this.showThumbnail)
            {
                if (!this.mediaType)
                {
                    // Non-media entries ask for a png under the .thumbnail path, named after
                    // resourceNo; media entries pass resourceNo itself with a size argument.
                    this.thumbnailInMemory = (this.GetHost() as NDriveSession).DownloadThumbnail(false, ".thumbnail/" + this.resourceNo + "_thumbnail.png", "NDriveSvcType=NHN%2FND-WEB+Ver");
                }
                else
                {
                    this.thumbnailInMemory = (this.GetHost() as NDriveSession).DownloadThumbnail(true, this.resourceNo, "type=f200_200");
                }

                return this.thumbnailInMemory;
            }
            else
            {
                return null;
            }
        }

        public override StreamTransfer OpenStream(ref string path)
        {
            return new ContentDownloader(this);
        }

        public override string GetMimeType()
        {
            return string.Empty;
        }

        // No page of the file to open in a browser (the provider doesn't offer OpenInBrowser).
        public override void Save()
        {
        }

        /// <summary>
        /// Renames within the same prefix: prefix "/docs/" and name "b.txt" give "/docs/b.txt",
        /// sent with overwrite=T. Name and Id change only on "success", and the folder's cached
        /// list is left as it is. Any exception, such as non-JSON text or a reply without
        /// "message", becomes a FailureResult carrying the exception text.
        /// </summary>
        public override Result Rename(string name)
        {
            try
            {
                string destPath = this.GetName() + name;
                string queryString = "dummy=38404&overwrite=T&bShareFireCopy=true&orgresource=" + HttpUtility.UrlEncode(this.Id) + "&dstresource=" + HttpUtility.UrlEncode(destPath);
                string response = (this.GetHost() as NDriveSession).PostRequest("DoMove.ndrive", queryString, true, true, false);
                Dictionary<string, object> responseData = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(response);
                if (responseData["message"] as string == "success")
                {
                    this.Name = name;
                    this.Id = destPath;
                    return true;
                }
                else
                {
                    return new FailureResult(responseData["message"] as string);
                }
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        public override Result Delete()
        {
            try
            {
                // Substring(1) drops the first character of Id, so "/docs/a.txt" is sent as
                // "docs/a.txt".
                string html = (this.GetHost() as NDriveSession).DeleteResource(this.Id.Substring(1));
                Dictionary<string, object> responseData = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(html);
                if (responseData["message"] as string == "success")
                {
                    if (this.parentFolder2 != null && this.parentFolder2.GetFiles() != null)
                    {
                        this.parentFolder2.GetFiles().Remove(this);
                    }

                    return true;
                }
                else
                {
                    return new FailureResult(responseData["message"] as string);
                }
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        public override Result MoveTo(Folder parent)
        {
            // Without a parent, or when the target is the same parent object, nothing is sent and
            // false is returned.
            if (this.parentFolder2 == null)
            {
                return false;
            }

            if (parent == this.GetParentFolder())
            {
                return false;
            }

            try
            {
                string destPath = parent.Id + this.Name;

                string queryString = "dummy=38404&overwrite=T&bShareFireCopy=true&orgresource=" + HttpUtility.UrlEncode(this.Id) + "&dstresource=" + HttpUtility.UrlEncode(destPath);
                string response = (this.GetHost() as NDriveSession).PostRequest("DoMove.ndrive", queryString, true, true, false);
                Dictionary<string, object> responseData = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(response);
                if (responseData["message"] as string == "success")
                {
                    this.Id = destPath;
                    // The entry leaves the old list before parentFolder2 is reassigned; in the
                    // other order, Remove would act on the target's list.
                    if (this.parentFolder2 != null && this.parentFolder2.GetFiles() != null)
                    {
                        this.parentFolder2.GetFiles().Remove(this);
                    }

                    this.parentFolder2 = parent;
                    this.SetName(parent.Id);
                    if (parent.GetFiles() != null)
                    {
                        parent.GetFiles().Add(this);
                    }

                    return true;
                }
                else
                {
                    return new FailureResult(responseData["message"] as string);
                }
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        /// <summary>
        /// Uses the same guards and destination path as MoveTo but posts DoCopy.ndrive. This entry
        /// keeps its Id and parent, and no copy is added to any list here.
        /// </summary>
        public override Result CopyTo(Folder parent)
        {
            if (this.parentFolder2 == null)
            {
                return false;
            }

            if (parent == this.GetParentFolder())
            {
                return false;
            }

            try
            {
                string destPath = parent.Id + this.Name;

                string queryString = "dummy=38404&overwrite=T&bShareFireCopy=true&orgresource=" + HttpUtility.UrlEncode(this.Id) + "&dstresource=" + HttpUtility.UrlEncode(destPath);
                string response = (this.GetHost() as NDriveSession).PostRequest("DoCopy.ndrive", queryString, true, true, false);
                Dictionary<string, object> responseData = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(response);
                if (responseData["message"] as string == "success")
                {
                    if (parent.GetFiles() != null)
                    {
                        parent.IsLoaded();
                    }

                    return true;
                }
                else
                {
                    return new FailureResult(responseData["message"] as string);
                }
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        /// <summary>
        /// Asks the session to create a file link for resourceNo, then returns the short_url inside
        /// resultvalue and stores it. If the reply says the link already exists, the URL comes from
        /// the "filelinkurl" key of GetDetails. Without that key, the stored value is returned,
        /// which is null if none was ever set. Any other message, or any exception, gives an empty
        /// string.
        /// </summary>
        public override string GetDisplayName()
        {
            try
            {
                string post = "_callback=window.__jindo_callback._8920&resourceno=" + this.resourceNo;
                string response = (this.GetHost() as NDriveSession).PostRequest("/api/files/createFileLink.nhn", post, true, true, true);
                Dictionary<string, object> obj = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(response);
                if (obj["message"] as string == "success")
                {
                    obj = obj["resultvalue"] as Dictionary<string, object>;
                    this.filelinkUrl = obj["short_url"] as string;
                    return this.filelinkUrl;
                }
                else
                {
                    if (obj["message"] as string == "Already Exist File Link")
                    {
                        Dictionary<string, object> details = this.GetDetails();
                        if (details.ContainsKey("filelinkurl"))
                        {
                            this.filelinkUrl = details["filelinkurl"] as string;
                        }

                        return this.filelinkUrl;
                    }

                    return string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Posts GetProperty.ndrive for the full Id and returns resultvalue. The result is null on
        /// any exception or when resultvalue is not a dictionary.
        /// </summary>
        public override Dictionary<string, object> GetDetails()
        {
            try
            {
                string post = "dummy=56184&orgresource=" + HttpUtility.UrlEncode(this.Id);
                string response = (this.GetHost() as NDriveSession).PostRequest("GetProperty.ndrive", post, true, true, false);
                Dictionary<string, object> obj = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(response);
                return obj["resultvalue"] as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }
    }
}
