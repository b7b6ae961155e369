/*
 * Models one OneDrive for Business file as a FileEntry whose remote operations are built from a
 * drive-item request path. setProperties turns a JSON-decoded item dictionary into name, id,
 * dates, size, web and thumbnail URLs and that path. Most operations (rename, move, copy, delete,
 * versions, thumbnails, links) join GetRequestPath to the OneDriveBusinessProvider host's endpoint
 * and token. Operations that change the item feed the service's response back into setProperties,
 * so local fields follow the server. The parent folder reference must be set before rename,
 * delete, move or copy will run, and its cached file list is updated on delete and move.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Actions;
using CloudUploadRequests;
using Core;
using Documents2;
using Download2;
using Errors;
using FileProperties;
using FileSystem;
using Folders;
using Http;
using OneDriveForBusinessClient;
using SuccessResults;
using Results2;
using Tabs;

namespace OneDriveItems
{
    internal class OneDriveItem : FileEntry
    {
        /// <summary>
        /// Thumbnail bytes cached by GetContent; once set they are returned for the life of this
        /// object and are not carried over by CopyFrom.
        /// </summary>
        private byte[] _PreviewImage = null;

        String webUrl;
        String thumbnailUrl;
        String driveId;
        /// <summary>
        /// Service-relative path of this item, filled by setProperties; when null, GetRequestPath
        /// falls back to the signed-in user's own drive.
        /// </summary>
        String requestPath;

        public String GetWebUrl()
        {
            return webUrl;
        }

        private void SetWebUrl(String value)
        {
            webUrl = value;
        }

        public String GetThumbnailUrl()
        {
            return thumbnailUrl;
        }

        private void SetThumbnailUrl(String value)
        {
            thumbnailUrl = value;
        }

        public String GetDriveId()
        {
            return driveId;
        }

        private void SetDriveId(String value)
        {
            driveId = value;
        }
        
        /// <summary>
        /// The host provider is taken from the parent folder, so the parent must already have one
        /// before setProperties runs.
        /// </summary>
        public OneDriveItem(Dictionary<String, Object> properties, Folder p)
        {
            parentFolder2 = p;
            SetHost(p.GetHost());
            setProperties(properties);
        }

        /// <summary>
        /// Builds an item with no parent folder; until GetDisplayPath creates one, Rename, Delete,
        /// MoveTo and CopyTo return false.
        /// </summary>
        public OneDriveItem(Dictionary<String, Object> properties, OneDriveBusinessProvider ss)
        {
            parentFolder2 = null;
            SetHost(ss);

            setProperties(properties);
        }

        /// <summary>
        /// The source must be an OneDriveItem, since the cast throws otherwise; GetRequestPath is
        /// used, so a source with no stored path still gives a concrete "/me/drive/items/" path.
        /// </summary>
        public override void CopyFrom(StorageNode cp)
        {
            base.CopyFrom(cp);
            requestPath = ((OneDriveItem)cp).GetRequestPath();
            SetWebUrl(((OneDriveItem)cp).GetWebUrl());
            SetThumbnailUrl(((OneDriveItem)cp).GetThumbnailUrl());
            SetDriveId(((OneDriveItem)cp).GetDriveId());
        }

        internal String GetRequestPath()
        {
            // For example, with no stored path and Id "X1" this returns "/me/drive/items/X1".
            return requestPath == null ? "/me/drive/items/" + Id : requestPath;
        }

        /// <summary>
        /// Chooses between a path on a specific drive and one on the user's default drive;
        /// setProperties calls this last, because it reads Id and the drive id set earlier in that
        /// method.
        /// </summary>
        private string getRealDrivePath(Dictionary<String,Object> properties)
        {
            // Shared items take their drive id from parentReference so that requests go to the
            // owner's drive.
            if (properties.ContainsKey("shared"))
            {
                if (properties.ContainsKey("parentReference"))
                {
                    Dictionary<String, Object> parentRef = properties["parentReference"] as Dictionary<String, Object>;
                    SetDriveId(parentRef["driveId"] as string);
                    return "/drives/" + GetDriveId() + "/items/" + Id;
                }
                return "/me/drive/items/" + Id;
            }
            else
            {
                // A drive id saved earlier from parentReference keeps non-shared items addressed
                // on their own drive.
                if (!string.IsNullOrEmpty(GetDriveId()))
                {
                    return "/drives/" + GetDriveId() + "/items/" + Id;
                }
                else
                {
                    return "/me/drive/items/" + Id;
                }
            }
        }

        public override String GetDisplayPath()
        {
            // A top-level item gets a folder object built from its own name and drive id and
            // cached in parentFolder2, so later calls reuse it and the mutating operations stop
            // returning false.
            if (parentFolder2 == null && GetName() != null)
            {
                //根目录下
                parentFolder2 = new OneDriveStorage2.OneDriveItem(GetName(), (OneDriveBusinessProvider)GetHost(), GetDriveId());
            }
            if (parentFolder2 != null)
            {
                // Recurses up through the parent folders, so a file "a.txt" in folder "Docs" under
                // the root yields the parent's path followed by "/a.txt".
                return parentFolder2.GetDisplayPath() + "/" + this.Name;
            }
            //至此parentFolder2==null，因为如果is null and parent id is null，则当前认为其parent是drive，而本文件路径就是其名称
            //则本文件就是drive下面的第一层文件
            return this.Name;
        }

        public override Dictionary<String, Object> GetDetails()
        {
            // Fetches fresh metadata from the service on each call rather than reading the cached
            // fields.
            string basicPath = GetRequestPath()+"/";
            return ((OneDriveBusinessProvider)GetHost()).GetJsonObject(basicPath, "");
        }

        /// <summary>
        /// Indexing "name", "id", "size" and the two date keys throws if any is missing, so callers
        /// must pass a full item dictionary.
        /// </summary>
        private void setProperties(Dictionary<String, Object> d)
        {
            this.Name = (String)d["name"];
            this.Id = (String)d["id"];
            if (d.ContainsKey("parentReference"))
            {
                Dictionary<String, Object> parentRef = (Dictionary<String, Object>)d["parentReference"];
                SetName(parentRef["id"] as String);
                if (parentRef.ContainsKey("driveId"))
                {
                    SetDriveId(parentRef["driveId"] as string);
                }
            }
            Dictionary<string, object> infos = d;
            // Dates come from fileSystemInfo when present, otherwise from the top-level item
            // fields.
            if(d.ContainsKey("fileSystemInfo"))
            {
                infos = (Dictionary<String, Object>)d["fileSystemInfo"];
            }
            DateTime result;
            // RoundtripKind keeps the UTC or offset kind of ISO 8601 text; if parsing fails,
            // result becomes default(DateTime) and is still stored.
            DateTime.TryParse((String)infos["createdDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out result);
            SetCreatedAt(result);
            DateTime.TryParse((String)infos["lastModifiedDateTime"], null, System.Globalization.DateTimeStyles.RoundtripKind, out result);
            SetModifiedAt(result);
            // Size goes through ToString because the JSON decoder may box the number as int, long
            // or another numeric type.
            this.Size = long.Parse(d["size"].ToString());
            if (d.ContainsKey("webUrl"))
            {
                SetWebUrl(d["webUrl"] as string);
            }
            // Only uses thumbnails included inline in this dictionary; GetContent fetches them
            // later when none came with it.
            SetThumbnailUrl(getDownloadUrl(d));
            requestPath = getRealDrivePath(d);
        }

        
        /// <summary>
        /// Sends a PATCH with the new name and reloads all fields from the returned item; any
        /// exception becomes a FailureResult carrying its message.
        /// </summary>
        public override Result Rename(string name)
        {
            if (parentFolder2 == null)
            {
                return (Result)false;
            }
            try
            {
                // Only wraps the name in quotes; no JSON escaping is applied to it.
                name = "\"" + name + "\"";
                string payload = "{\"name\": "+name+"}";
                String url = GetRequestPath();
                Dictionary<String, Object> update_meta_response =((OneDriveBusinessProvider)GetHost()).PostJsonObject(url, payload, "PATCH");
                this.setProperties(update_meta_response);
                return (Result)true;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        /// <summary>
        /// Rather than only comparing, this PATCHes fileSystemInfo with both dates in round-trip
        /// ("o") format and reloads the item; it returns true only when that request succeeds.
        /// </summary>
        public override bool IsChangedBetween(DateTime creationDate, DateTime lastModificationDate)
        {
            try
            {
                var json = "{\"fileSystemInfo\": {\"createdDateTime\" : \"" + creationDate.ToString("o") + "\", \"lastModifiedDateTime\" : \"" + lastModificationDate.ToString("o") + "\"}}";
                String url = this.GetRequestPath();
                Dictionary<String, Object> update_meta_response = ((OneDriveBusinessProvider)GetHost()).PostJsonObject(url, json, "PATCH");
                setProperties(update_meta_response);
            }
            catch (System.Net.WebException we)
            {
                // The error body is read to the end and dropped, and the method still returns
                // false.
                if (we.Response != null)
                {
                    using (var stream = we.Response.GetResponseStream())
                    using (var sr = new StreamReader(stream))
                    {
                        sr.ReadToEnd();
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
        /// Issues a DELETE on the item path; the local removal from the parent's file list happens
        /// only after the request returns without throwing.
        /// </summary>
        public override Result Delete()
        {
            if (parentFolder2 == null)
            {
                return (Result)false;
            }
            try
            {
                ((OneDriveBusinessProvider)GetHost()).PostJsonObject(this.GetRequestPath(), "", "DELETE");
                if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                {
                    parentFolder2.GetFiles().Remove(this);
                }
                return (Result)true;
            }
            catch (Exception e)
            {
                return new FailureResult( e.Message);
            }
        }

        /// <summary>
        /// Moving into the current parent is refused with false before any request is sent.
        /// </summary>
        public override Result MoveTo(Folder destiny)
        {
            if (parentFolder2 == null)
            {
                return (Result)false;
            }
            if (destiny == GetParentFolder())
            {
                return (Result)false;
            }
            try
            {

                String json;
                // The destination's drive id is added to parentReference only when it has one, so
                // moves within the default drive send just the folder id.
                if (string.IsNullOrEmpty(((OneDriveStorage2.OneDriveItem)destiny).GetDriveId()))
                {
                    json = "{\"parentReference\" : {\"id\": \"" + destiny.Id + "\"}}";
                }
                else
                {
                    json = "{\"parentReference\" : {\"driveId\": \"" + ((OneDriveStorage2.OneDriveItem)destiny).GetDriveId() + "\", \"id\": \"" + destiny.Id + "\"}}";
                }
                Dictionary<String, Object> updateResult = ((OneDriveBusinessProvider)GetHost()).PostJsonObject(GetRequestPath(), json, "PATCH");
                // The PATCH response is the moved item, so reloading it updates the request path
                // and drive id for later calls.
                setProperties(updateResult);
                if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                {
                    parentFolder2.GetFiles().Remove(this);
                }
                // The item leaves the old parent's cached list and joins the destination's list,
                // when those lists exist.
                parentFolder2 = destiny;
                if (destiny.GetFiles() != null)
                {
                    destiny.GetFiles().Add(this);
                }
                return (Result)true;

            }
            catch (Exception e)
            {
                return new FailureResult( e.Message);
            }
        }

        /// <summary>
        /// Starts a server-side copy and blocks while polling its status; the copied item is not
        /// returned, and the destination is asked to reload instead.
        /// </summary>
        public override Result CopyTo(Folder destiny)
        {
            if (parentFolder2 == null)
            {
                return (Result)false;
            }
            if (destiny == GetParentFolder())
            {
                return (Result)false;
            }
            try
            {
                String json;
                if (string.IsNullOrEmpty(((OneDriveStorage2.OneDriveItem)destiny).GetDriveId()))
                {
                    json = "{\"parentReference\" : {\"id\": \"" + destiny.Id + "\"}}";
                }
                else
                {
                    json = "{\"parentReference\" : {\"driveId\": \"" + ((OneDriveStorage2.OneDriveItem)destiny).GetDriveId() + "\", \"id\": \"" + destiny.Id + "\"}}";
                }
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8; 
                    // The call is made with a plain WebClient, so the bearer token from the host
                    // is added by hand.
                    wc.Headers.Add("Authorization", "Bearer " + ((OneDriveBusinessProvider)GetHost()).GetValidAccessToken());
                    wc.Headers.Add(System.Net.HttpRequestHeader.ContentType, "application/json; charset=utf-8");
                    wc.UploadString(((OneDriveBusinessProvider)GetHost()).serviceEndpointUri + GetRequestPath() + "/copy", "POST", json);
                    // OneDrive会返回一个地址，该地址包含了对应的复制后文件的状态。
                    string returnUrl = wc.ResponseHeaders["Location"];
                    try
                    {
                        // 1200 polls at 2 seconds each give a limit of about 40 minutes; when it
                        // runs out without a final status, the method still reports success.
                        int tryTimes = 600 * 2;
                        using (System.Net.WebClient monitor = new System.Net.WebClient())
                        {
                            string monitorResponse = "";
                            do
                            {
                                System.Threading.Thread.Sleep(2000);
                                monitorResponse = monitor.DownloadString(returnUrl);
                                tryTimes--;
                            }while (!monitorResponse.Contains("status\":\"completed") && !monitorResponse.Contains("status\":\"failed") && tryTimes > 0);
                            if (monitorResponse.Contains("status\":\"failed"))
                            {
                                return new FailureResult("Copy failed");
                            }
                            // Waits a further 1.5 seconds after completion before the destination
                            // is reloaded.
                            System.Threading.Thread.Sleep(1500);
                        }
                    }
                    catch { }
                }
                // Also reached when polling throws, since the empty catch swallows monitor errors.
                destiny.IsLoaded();
                return (Result)true;
            }
            catch (System.Net.WebException wexception)
            {
                // Web errors from the copy request itself are turned into the provider's Graph
                // exception so that its message is reported.
                return new FailureResult(OneDriveBusinessProvider.ToGraphException(wexception).Message);
            }
            catch (Exception e)
            {
                return new FailureResult( e.Message);
            }
        }

        public override StreamTransfer OpenStream(ref String error)
        {
            // A null revision id makes the downloader read the current content.
            return new FileContentDownloader(this, null);
        }

        private Dictionary<String, Object> get_thumbnails()
        {

            return ((OneDriveBusinessProvider)GetHost()).GetJsonObject(GetRequestPath() + "/thumbnails", "");
        }

        /// <summary>
        /// Despite its name, returns a thumbnail URL: from the first thumbnail set it takes medium,
        /// then large, then small, and gives null when none exists or the data has an unexpected
        /// shape.
        /// </summary>
        private String getDownloadUrl(Dictionary<String, Object> properties)
        {
            if (properties.ContainsKey("thumbnails"))
            {
                try
                {
                    ArrayList list = OneDriveBusinessProvider.ToArrayList((ArrayList)properties["thumbnails"]);
                    String url = "";
                    if (list.Count > 0)
                    {
                        Dictionary<String, Object> d = (Dictionary<String, Object>)list[0];
                        if (d.ContainsKey("medium"))
                        {
                            url = (String)((Dictionary<String, Object>)d["medium"])["url"];
                        }
                        else if (d.ContainsKey("large"))
                        {
                            url = (String)((Dictionary<String, Object>)d["large"])["url"];
                        }
                        else if (d.ContainsKey("small"))
                        {
                            url = (String)((Dictionary<String, Object>)d["small"])["url"];
                        }
                        else
                        {
                            return null;
                        }
                        return url;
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
        /// <summary>
        /// Loads the preview thumbnail; when none was known, it queries the thumbnails endpoint and
        /// wraps its "value" in a dictionary so getDownloadUrl can read it. Any failure returns
        /// null.
        /// </summary>
        public override byte[] GetContent()
        {
            if (_PreviewImage != null)
            {
                return _PreviewImage;
            }
            try
            {
                if (string.IsNullOrEmpty(GetThumbnailUrl()))
                {
                    Dictionary<String, Object> r = this.get_thumbnails();

                    Dictionary<String, Object> prs = new Dictionary<string, object>();
                    prs.Add("thumbnails", r["value"]);
                    SetThumbnailUrl(getDownloadUrl(prs));
                }
                if (!string.IsNullOrEmpty(GetThumbnailUrl()))
                {
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        wc.Headers.Add("Authorization", "Bearer " + ((OneDriveBusinessProvider)GetHost()).GetValidAccessToken());
                        // The download is cached so later calls make no network request.
                        _PreviewImage = wc.DownloadData(GetThumbnailUrl());
                        return _PreviewImage;
                    }
                }
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Opens the item's web URL with the shell's default handler; a null URL or launch error is
        /// ignored.
        /// </summary>
        public override void Save()
        {
            try
            {
                System.Diagnostics.Process.Start(GetWebUrl());
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Requests the content without following redirects and returns the redirect Location,
        /// which is the download address rather than a MIME type; it is null if the response has no
        /// Location header.
        /// </summary>
        public override string GetMimeType()
        {
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(((OneDriveBusinessProvider)GetHost()).serviceEndpointUri + GetRequestPath() + "/content");
            request.Headers.Add("Authorization", "Bearer " + ((OneDriveBusinessProvider)GetHost()).GetValidAccessToken());
            request.AllowAutoRedirect = false;
            System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
            string url = response.Headers["Location"];
            response.Close();
            return url;
        }

        /// <summary>
        /// Creates a view sharing link on each call and returns its web URL, or an empty string
        /// when the request or the response shape fails.
        /// </summary>
        public override String GetDisplayName()
        {
            try
            {
                String payload = "{\"type\": \"view\"}";
                Dictionary<String, Object> link = ((OneDriveBusinessProvider)GetHost()).PostJsonObject(GetRequestPath() + "/createLink", payload, "POST");
                return (link["link"] as Dictionary<String, Object>)["webUrl"] as String;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Lists the item's versions as FileMetadata inside a SuccessResult; entries that fail
        /// conversion are skipped, so the list can be empty.
        /// </summary>
        public override Result GetStatus()
        {
            List<DocumentInfo> rs = new List<DocumentInfo>();
            try
            {
                Dictionary<String, Object> revisions = ((OneDriveBusinessProvider)GetHost()).GetJsonObject(this.GetRequestPath() + "/versions", "");

                if (revisions.ContainsKey("value"))
                {
                    foreach (Dictionary<String, Object> revision in OneDriveBusinessProvider.ToArrayList((ArrayList)revisions["value"]))
                    {
                        try
                        {
                            FileMetadata r = new FileMetadata(revision, this);
                            rs.Add(r);
                        }
                        catch
                        {
                        }
                    }
                }
                SuccessResult success = new SuccessResult();
                success.SetData(rs);
                return success;
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }

        public override StreamTransfer FindNode(DocumentInfo revision)
        {
            // Passing the revision id makes the downloader fetch that version's content.
            return new FileContentDownloader(this, revision.Id);
        }

        /// <summary>
        /// Returns one versions tab with a localized title; the false argument is passed through
        /// unchanged.
        /// </summary>
        public override List<ModuleBase> GetTags()
        {
            List<ModuleBase> p = new List<ModuleBase>();
            VersionsTab u = new VersionsTab(Configuration2.Localizer.GetInstance()["VERSIONSHISTORY"], this, false);
            p.Add(u);
            return p;
        }

        /// <summary>
        /// Asks the service to restore the given version as the current content; the local fields
        /// are not refreshed afterwards.
        /// </summary>
        public override Result Locate(DocumentInfo revision)
        {
            try
            {
                ((OneDriveBusinessProvider)GetHost()).PostJsonObject(GetRequestPath() + "/versions/" + revision.Id + "/restoreVersion", "", "POST");
                return new SuccessResult();
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
        }
    }

    
}
