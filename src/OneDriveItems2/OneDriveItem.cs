/*
 * Represents one OneDrive file item built from a parsed JSON dictionary and carries out the
 * generic file operations through calls on the owning OneDriveProvider. InitWithDict fills the
 * name, id, dates, size, web and thumbnail URLs, the API item path and the SHA-1 hash. It runs in
 * both constructors and again after each PATCH, so the object mirrors the server's latest reply.
 * Each request to the item's API endpoint is built from GetItemPath, which prefers the path stored
 * in _driveUrl. Rename, Delete, MoveTo and CopyTo refuse to act without a parent folder, and
 * Delete and MoveTo also update the loaded file lists of the folders involved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using Actions;
using CloudDownloads;
using Core;
using Documents2;
using Download2;
using Errors;
using FileSystem;
using Folders;
using Http;
using Identity;
using OneDrive;
using OneDrive.Plugin;
using Results2;
using Hashing;
using SuccessResults;
using Tabs;

namespace OneDriveItems2
{
    /// <summary>
    /// Wraps a single drive item; the fields below are refreshed from server JSON by InitWithDict.
    /// </summary>
    internal class OneDriveItem : FileEntry
    {
        /// <summary>
        /// Thumbnail bytes cached by GetContent after the first successful download; once set,
        /// later calls return them without any request.
        /// </summary>
        private byte[] _thumb;
        private string _webUrl;
        private string _thumbnailUrl;
        /// <summary>
        /// API-relative item path such as "/drive/items/{id}" or "/drives/{driveId}/items/{id}",
        /// set by ConstructDriveUrl or copied in CopyFrom.
        /// </summary>
        private string _driveUrl;
        /// <summary>
        /// Lower-cased SHA-1 from the file's hashes facet; stays null when the reply has none.
        /// </summary>
        private string _sha1Hash;

        public string GetWebUrl()
        {
            return _webUrl;
        }

        private void SetWebUrl(string a)
        {
            _webUrl = a;
        }

        public string GetThumbnailUrl()
        {
            return _thumbnailUrl;
        }

        private void SetThumbnailUrl(string a)
        {
            _thumbnailUrl = a;
        }

        public string GetSha1Hash()
        {
            return _sha1Hash;
        }

        private void Setsha1Hash(string a)
        {
            _sha1Hash = a;
        }

        /// <summary>
        /// Constructor for an item inside a known folder; the host is taken from that folder before
        /// parsing so later requests can reach the provider.
        /// </summary>
        public OneDriveItem(Dictionary<string, object> properties, Folder parent)
        {
            parentFolder2 = parent;
            SetHost(parent.GetHost());
            InitWithDict(properties);
        }

        /// <summary>
        /// Constructor for an item with no folder; parentFolder2 starts as null, so Rename, Delete,
        /// MoveTo and CopyTo refuse it until a parent is set.
        /// </summary>
        public OneDriveItem(Dictionary<string, object> properties, OneDriveProvider parent)
        {
            parentFolder2 = null;
            SetHost(parent);
            InitWithDict(properties);
        }

        /// <summary>
        /// Copies the OneDrive-specific fields after the base copy; the source is expected to be
        /// another OneDriveItem.
        /// </summary>
        public override void CopyFrom(StorageNode a)
        {
            base.CopyFrom(a);
            _driveUrl = (a as OneDriveItem).GetItemPath();
            SetWebUrl((a as OneDriveItem).GetWebUrl());
            SetThumbnailUrl((a as OneDriveItem).GetThumbnailUrl());
            Setsha1Hash((a as OneDriveItem).GetSha1Hash());
        }

        internal string GetItemPath()
        {
            // Falls back to the default-drive path when no path was stored, e.g. Id "42" gives
            // "/drive/items/42".
            return _driveUrl ?? ("/drive/items/" + Id);
        }

        private string ConstructDriveUrl(Dictionary<string, object> properties)
        {
            // Items shared from another drive must be addressed through that drive: for Id "123"
            // with parentReference.driveId "abc" the path is "/drives/abc/items/123"; in every
            // other case the default drive path is used.
            if (properties.ContainsKey("shared"))
            {
                if (properties.ContainsKey("parentReference"))
                {
                    var pr = properties["parentReference"] as Dictionary<string, object>;
                    var driveId = pr["driveId"] as string;
                    return "/drives/" + driveId + "/items/" + Id;
                }
                return "/drive/items/" + Id;
            }
            return "/drive/items/" + Id;
        }

        public override string GetDisplayPath()
        {
            // When there is no parent but a name is set, a OneDriveFolder is created from that
            // name and kept in parentFolder2, so this call can give the item a parent.
            if (parentFolder2 == null && GetName() != null)
            {
                parentFolder2 = new OneDriveFolder(GetName(), (OneDriveProvider)GetHost());
            }

            if (parentFolder2 != null)
            {
                // Builds the path from the parent's path, e.g. parent path "/Docs" and Name
                // "a.txt" give "/Docs/a.txt".
                return parentFolder2.GetDisplayPath() + "/" + Name;
            }

            return Name;
        }

        public override Dictionary<string, object> GetDetails()
        {
            // Fetches the item's current metadata from the server on each call instead of using
            // the cached fields.
            return (GetHost() as OneDriveProvider).GetDictionary(GetItemPath() + "/", string.Empty);
        }

        private void InitWithDict(Dictionary<string, object> d)
        {
            // The name, id and size keys, and both date keys in sd, are read without checks, so a
            // reply missing one of them throws.
            Name = (string) d["name"];
            Id = (string) d["id"];
            if (d.ContainsKey("parentReference"))
            {
                var parent = (Dictionary<string, object>) d["parentReference"];
                SetName(parent["id"] as string);
            }

            // Dates are read from fileSystemInfo when it is present, which holds the values
            // written by IsChangedBetween, and otherwise from the top-level item.
            Dictionary<string, object> sd = d;

            if (d.ContainsKey("fileSystemInfo"))
            {
                sd = (Dictionary<string, object>)d["fileSystemInfo"];
            }

            DateTime date;
            // Parses ISO 8601 text and keeps its UTC or local kind; on a parse failure TryParse
            // leaves date as DateTime.MinValue, and that value is stored.
            DateTime.TryParse((string) sd["createdDateTime"], null, DateTimeStyles.RoundtripKind, out date);
          SetCreatedAt(date);
            DateTime.TryParse((string) sd["lastModifiedDateTime"], null, DateTimeStyles.RoundtripKind, out date);
            SetModifiedAt(date);
            // The JSON parser may hand back any numeric type, so the size goes through its string
            // form.
            Size = long.Parse(d["size"].ToString());
            if (d.ContainsKey("webUrl"))
            {
                SetWebUrl(d["webUrl"] as string);
            }

            SetThumbnailUrl(GetThumbnails(d));
            // Must run after Id is assigned, because the path embeds Id.
            _driveUrl = ConstructDriveUrl(d);

            if (d.ContainsKey("file"))
            {
                var fileO = d["file"] as Dictionary<string, object>;

                if (fileO.ContainsKey("hashes"))
                {
                    fileO = fileO["hashes"] as Dictionary<string, object>;
                    if (fileO.ContainsKey("sha1Hash"))
                    {
                        // Lower-cased so hash comparisons do not depend on the letter case the
                        // server uses.
                        Setsha1Hash((fileO["sha1Hash"] as string)?.ToLower());
                    }
                }
            }
        }

        /// <summary>
        /// Sends a PATCH with the new name and reloads every field from the reply, so Name reflects
        /// what the server stored.
        /// </summary>
        public override Result Rename(string a)
        {
            if (parentFolder2 == null) return false;
            try
            {
                // Wraps the new name in quotes as a JSON string value.
                a = '"' + a + '"';
                string s = "{\"name\": " + a + "}";
                string url = GetItemPath();

                Dictionary<string, object> d = (GetHost() as OneDriveProvider).
                    PostDictionary(url, s, "PATCH");
                InitWithDict(d);
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        /// <summary>
        /// Set file modified datetime.
        /// </summary>
        /// <param name="dateCreation">Sets file created datetime.</param>
        /// <param name="dateModification">Sets file modified datetime.</param>
        /// <returns>True on success.</returns>
        public override bool IsChangedBetween(DateTime dateCreation, DateTime dateModification)
        {
            string s;
            try
            {
                // The "o" format writes round-trip ISO 8601 text with fractional seconds and
                // either an offset or Z.
                s = "{\"fileSystemInfo\": {\"createdDateTime\" : \"" + dateCreation.ToString("o") +
                    "\", \"lastModifiedDateTime\" : \"" + dateModification.ToString("o") + "\"}}";
                Dictionary<string, object> d = (GetHost() as OneDriveProvider).PostDictionary(GetItemPath(), s, "PATCH");
                InitWithDict(d);
            }
            catch (WebException wex)
            {
                // The error body is read and discarded; whatever the failure, the method reports
                // false.
                if (wex.Response != null)
                {
                    using (Stream respStream = wex.Response.GetResponseStream())
                    {
                        using (StreamReader read = new StreamReader(respStream))
                        {
                            read.ReadToEnd();
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Delete a file.
        /// </summary>
        public override Result Delete()
        {
            if (parentFolder2 == null) return false;
            try
            {
                (GetHost() as OneDriveProvider).PostDictionary(GetItemPath(), "", "DELETE");
                // Removes this item from the parent's loaded file list, so the folder view matches
                // the server without a reload.
                if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                    parentFolder2.GetFiles().Remove(this);
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        /// <summary>
        /// Move request.
        /// </summary>
        public override Result MoveTo(Folder directory)
        {
            if (parentFolder2 == null) return false;
            // Moving into the current parent is refused without sending a request; the check
            // compares folder references.
            if (directory == GetParentFolder()) return false;
            try
            {
                // The move is a PATCH that sets only the new parent id.
                string sJson = "{\"parentReference\" : {\"id\": \"" + directory.Id + "\"}}";

                Dictionary<string, object> jo = (GetHost() as OneDriveProvider).PostDictionary(GetItemPath(), sJson, "PATCH");
                InitWithDict(jo);
                // Local lists change only after the server reply has been parsed; an exception
                // before this point leaves both folder lists untouched.
                var dir = parentFolder2;
                if (dir != null && dir.GetFiles() != null)
                    dir.GetFiles().Remove(this);

                parentFolder2 = directory;
                if (directory.GetFiles() != null)
                    directory.GetFiles().Add(this);
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        /// <summary>
        /// Copy request.
        /// </summary>
        public override Result CopyTo(Folder directory)
        {
            if (parentFolder2 == null) return false;
            if (directory == GetParentFolder()) return false;
            try
            {
                string sJson = "{\"parentReference\" : {\"id\": \"" + directory.Id + "\"}}";

                // The server copies asynchronously: the POST returns a Location header holding a
                // monitor URL, which is polled until it reports completed or failed.
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    wc.Headers.Add("Authorization", "Bearer " + (GetHost() as OneDriveProvider).GetAccessToken());
                    wc.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
                    wc.UploadString((GetHost() as OneDriveProvider).apiBaseUrl + GetItemPath()
                        + "/" + (GetHost() as OneDriveProvider).GetDrivePrefix() + "copy", "POST", sJson);
                    string loc = wc.ResponseHeaders["Location"];
                    try
                    {
                        // Allows up to 1200 polls two seconds apart, so waiting stops after about
                        // 40 minutes even if no final status appears.
                        int mn = 600 * 2;
                        using (WebClient wp = new WebClient())
                        {
                            string dc;

                            do
                            {
                                System.Threading.Thread.Sleep(2000);
                                // The monitor URL is fetched without the Authorization header.
                                dc = wp.DownloadString(loc);
                                mn--;
                            } while (!dc.Contains("status\":\"completed") && !dc.Contains("status\":\"failed") && mn > 0);
                            // Only an explicit failed status yields a failure; running out of
                            // polls, or an exception while polling, is swallowed and the method
                            // goes on to return true.
                            if (dc.Contains("status\":\"failed"))
                                return new FailureResult("Copy failed");
                            // Short pause after the final status, before the destination folder is
                            // touched.
                            System.Threading.Thread.Sleep(1500);
                        }
                    }
                    catch
                    {
                    }
                }

                directory.IsLoaded();
                return true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        public override StreamTransfer OpenStream(ref string err)
        {
            // A null version means the downloader fetches the current content; FindNode passes a
            // version id instead.
            return new FileContentDownloader(this, null);
        }

        private Dictionary<string, object> RawRetrieveThumb()
        {
            // Queries the thumbnails endpoint, whose reply keeps the thumbnail sets under "value".
            return (GetHost() as OneDriveProvider).GetDictionary(GetItemPath() + "/thumbnails", "");
        }

        /// <summary>
        /// Picks a URL from the first thumbnail set, preferring medium, then large, then small; a
        /// set with none of these gives "", while a missing, empty or malformed list gives null.
        /// </summary>
        private string GetThumbnails(Dictionary<string, object> properties)
        {
            if (properties.ContainsKey("thumbnails"))
            {
                try
                {
                    ArrayList arr = OneDriveProvider.ToArrayList((ArrayList) properties["thumbnails"]);
                    string retval = "";
                    if (arr.Count > 0)
                    {
                        var di = (Dictionary<string, object>) arr[0];

                        if (di.ContainsKey("medium"))
                        {
                            retval = (string) (di["medium"] as Dictionary<string, object>)["url"];
                        }
                        else if (di.ContainsKey("large"))
                        {
                            retval = (string) (di["large"] as Dictionary<string, object>)["url"];
                        }
                        else if (di.ContainsKey("small"))
                        {
                            retval = (string) (di["small"] as Dictionary<string, object>)["url"];
                        }
                        return retval;
                    }

                    return null;
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        public override byte[] GetContent()
        {
            if (_thumb != null) return _thumb;
            try
            {
                // When the item JSON carried no thumbnails, the list is fetched separately and
                // wrapped under "thumbnails", so GetThumbnails can parse it the same way.
                if (string.IsNullOrEmpty(GetThumbnailUrl()))
                {
                    var jsonObject = RawRetrieveThumb();
                    Dictionary<string, object> newvals = new Dictionary<string, object>();
                    newvals.Add("thumbnails", jsonObject["value"]);
                    SetThumbnailUrl(GetThumbnails(newvals));
                }

                if (!string.IsNullOrEmpty(GetThumbnailUrl()))
                    using (WebClient wb = new WebClient())
                    {
                        wb.Headers.Add("Authorization", "Bearer " + (GetHost() as OneDriveProvider).GetAccessToken());
                        // Any failure, including a missing thumbnail, ends in the empty catch and
                        // returns null; nothing is cached, so the next call tries again.
                        _thumb = wb.DownloadData(GetThumbnailUrl());
                        return _thumb;
                    }
            }
            catch
            {
            }
            return null;
        }

        public override void Save()
        {
            try
            {
                // Opens the item's web URL with the system's default handler; any error is
                // ignored.
                System.Diagnostics.Process.Start(GetWebUrl());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requests the content endpoint without following redirects and returns the Location
        /// header, i.e. the URL the content is redirected to. The result is null when that header
        /// is absent, and a failed request throws to the caller.
        /// </summary>
        public override string GetMimeType()
        {
            var webRequest =
                (HttpWebRequest)
                    WebRequest.Create((GetHost() as OneDriveProvider).apiBaseUrl + GetItemPath() + "/content");

            webRequest.Headers.Add("Authorization", "Bearer " + (GetHost() as OneDriveProvider).GetAccessToken());
            webRequest.AllowAutoRedirect = false;

            HttpWebResponse HttpWResp = (HttpWebResponse)webRequest.GetResponse();
            string retVal = HttpWResp.Headers["Location"];
            HttpWResp.Close();

            return retVal;
        }

        public override string GetDisplayName()
        {
            try
            {
                // Asks the createLink action for a view-type sharing link and returns that link's
                // web URL; any failure gives "".
                string json = "{\"type\": \"view\"}";
                var res = (GetHost() as OneDriveProvider).PostDictionary(GetItemPath() + "/" + (GetHost() as OneDriveProvider).GetDrivePrefix() + "createLink",
                    json, "POST")["link"] as Dictionary<string, object>;
                return res["webUrl"] as string;
            }
            catch
            {
                return "";
            }
        }

        public override ScopedKey GetKeyForScope(HashAlgorithm algorithm)
        {
            // Only SHA-1 is supported, and only when the server reported a hash; every other case
            // gives null, so callers must handle a missing key.
            if (algorithm == HashAlgorithm.Sha1 && !string.IsNullOrEmpty(GetSha1Hash()))
            {
                return new ScopedKey(HashAlgorithm.Sha1, GetSha1Hash());
            }
            return null;
        }

        public override Result GetStatus()
        {
            var arr = new List<DocumentInfo>();

            try
            {
                // Lists the item's versions; an entry that fails to convert is skipped on its own,
                // so one bad entry does not fail the whole list.
                var jo = (GetHost() as OneDriveProvider).GetDictionary(GetItemPath() + "/versions", "");

                if (jo.ContainsKey("value"))
                {
                    var addon = OneDriveProvider.ToArrayList((ArrayList)jo["value"]);
                    foreach (Dictionary<string, object> item in addon)
                    {
                        try
                        {
                            ShareWithMeItem acount = new ShareWithMeItem(item, this);
                            arr.Add(acount);
                        }
                        catch
                        {

                        }
                    }
                }

                // The result carries the list of DocumentInfo entries, which is empty when the
                // reply has no "value".
                SuccessResult success = new SuccessResult();
                success.SetData(arr);

                return success;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        public override StreamTransfer FindNode(DocumentInfo version)
        {
            // version.Id selects which stored version the downloader fetches.
            return new FileContentDownloader(this, version.Id);
        }

        public override Result Locate(DocumentInfo version)
        {
            // Posts restoreVersion for the given version id, making it the current content on the
            // server; any error is returned as a FailureResult.
            try
            {
                (GetHost() as OneDriveProvider).PostDictionary(GetItemPath() + "/versions/" + version.Id + "/restoreVersion", "", "POST");

                return new SuccessResult();
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        public override List<ModuleBase> GetTags()
        {
            var items = new List<ModuleBase>();
            // The item offers a single versions tab, titled by the localized VERSIONSHISTORY
            // string.
            VersionsTab wdvdv = new VersionsTab(
                Configuration2.Localizer.GetInstance()["VERSIONSHISTORY"],
                this, false);
            items.Add(wdvdv);
            return items;
        }
    }
}
