/*
 * Represents one HiDrive file as a FileEntry and performs its operations through the HiDrive 2.1
 * REST API, using a new WebClient for each request with a bearer token from the host provider.
 * Item state comes from JSON dictionaries: the constructors, Rename and MoveTo all pass a server
 * response through ApplyProperties, which sets name, id, timestamps and size and keeps the raw
 * dictionary. Operations that change the tree also update the cached file lists of the parent or
 * target folder when those lists exist. Every method that sends a web request catches its failures
 * and returns a FailureResult, false, an empty string or null instead of throwing.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using Core;
using Errors;
using Download2;
using HiDriveProvider2;
using FileSystem;
using Folders;
using HiDriveProvider;
using System.Collections;
using System.IO;
using System.Web;
using Results2;

namespace HiDriveProvider2
{
    class HiDriveItem : FileEntry
    {
        /// <summary>
        /// The last dictionary given to ApplyProperties, kept as received from the server.
        /// </summary>
        private Dictionary<string, object> metadata;
        /// <summary>
        /// Thumbnail bytes cached by GetContent after the first successful download; stays null
        /// until then.
        /// </summary>
        private byte[] thumbnail;

        /// <summary>
        /// Returns the stored dictionary itself rather than a copy, so callers share it with this
        /// item.
        /// </summary>
        internal Dictionary<string, object> GetMetadata()
        {
            return metadata;
        }

        /// <summary>
        /// Takes the host from the parent folder, so that folder must already have one.
        /// </summary>
        public HiDriveItem(Dictionary<string, object> properties, Folder parent)
        {
            parentFolder2 = parent;
            SetHost(parent.GetHost());
            ApplyProperties(properties);
        }

        /// <summary>
        /// Used when no parent folder object is at hand; GetDisplayPath may later build one from
        /// GetName().
        /// </summary>
        public HiDriveItem(Dictionary<string, object> properties, HiDrivePlugin.HiDriveProvider2 provider)
        {
            parentFolder2 = null;
            SetHost(provider);
            ApplyProperties(properties);
        }

        /// <summary>
        /// After the base copy, this item points at the same metadata dictionary as the other item.
        /// The other item is expected to be a HiDriveItem.
        /// </summary>
        override public void CopyFrom(StorageNode other)
        {
            base.CopyFrom(other);
            metadata = (other as HiDriveItem).GetMetadata();
        }

        /// <summary>
        /// Builds the path by recursion through the parent chain. For example, a parent whose path
        /// is "/docs" and a Name of "a.txt" give "/docs/a.txt". With neither a parent nor a
        /// GetName() value, only Name is returned.
        /// </summary>
        override public string GetDisplayPath()
        {
            // Without a parent object, one is created on first use from GetName() and then kept in
            // parentFolder2.
            if (parentFolder2 == null && GetName() != null)
            {
                parentFolder2 = new HiDriveFolder(GetName(), (HiDrivePlugin.HiDriveProvider2)GetHost());
            }
            if (parentFolder2 != null)
            {
                return parentFolder2.GetDisplayPath() + "/" + Name;
            }
            return Name;
        }

        /// <summary>
        /// Fetches a fixed set of metadata fields for this item's id, including EXIF image data,
        /// and returns them as a dictionary. On any failure it returns null.
        /// </summary>
        public override Dictionary<string, object> GetDetails()
        {
            using (WebClient wc = new WebClient())
            {
                try
                {
                    string request = "https://api.hidrive.strato.com/2.1/meta?fields=ctime,has_dirs,mtime,readable,size,type,writable,image.exif" + "&pid=" + Id;
                    wc.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    wc.Encoding = Encoding.UTF8;

                    string json = wc.DownloadString(request);
                    // MaxJsonLength is raised to int.MaxValue so large responses are not rejected
                    // by the serializer's default size limit.
                    var detailsJs = new System.Web.Script.Serialization.JavaScriptSerializer
                    {
                        MaxJsonLength = int.MaxValue
                    };
                    return detailsJs.Deserialize<Dictionary<string, object>>(json);
                }
                catch (WebException e)
                {
                    // Writes the server's error body when there is one, otherwise the exception
                    // message, and then falls through to return null.
                    Console.WriteLine(e.Response == null ? e.Message : new StreamReader(e.Response.GetResponseStream()).ReadToEnd());
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Requires the keys "name", "id", "ctime" and "mtime"; if any is missing, the dictionary
        /// lookup throws. "parent_id" and "size" are optional.
        /// </summary>
        private void ApplyProperties(Dictionary<string, object> d)
        {
            metadata = d;
            // The server sends the name URL-encoded. For example, "my%20file.txt" becomes "my
            // file.txt". UrlDecode also turns "+" into a space.
            Name = HttpUtility.UrlDecode((string)(d["name"]));
            Id = (string)d["id"];
            if (d.ContainsKey("parent_id") && d["parent_id"] != null)
            {
                // The parent id is passed to SetName, as SyncParentId also does. A missing or null
                // parent_id sets null instead.
                SetName((string)d["parent_id"]);
            }
            else
            {
                SetName(null);
            }

            // Timestamps go through ToString before long.Parse, so any numeric type the serializer
            // produced is accepted. The values are Unix times converted by the provider.
            SetCreatedAt(HiDrivePlugin.HiDriveProvider2.FromUnixTime(long.Parse(d["ctime"].ToString())));
            SetModifiedAt(HiDrivePlugin.HiDriveProvider2.FromUnixTime(long.Parse(d["mtime"].ToString())));
            // If the size is absent, the previous Size is kept.
            if (d.ContainsKey("size"))
            {
                Size = long.Parse(d["size"].ToString());
            }
        }

        override public Result Rename(string newName)
        {
            // An item without a parent folder object is not renamed, and no request is sent.
            if (parentFolder2 == null)
            {
                return false;
            }
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                wc.Encoding = Encoding.UTF8;

                try
                {
                    // The new name is URL-encoded because it is placed directly into the
                    // form-encoded body next to pid.
                    newName = HttpUtility.UrlEncode(newName);
                    string d = "pid=" + Id + "&name=" + newName;
                    wc.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    var responseString = wc.UploadString("https://api.hidrive.strato.com/2.1/file/rename", "POST", d);

                    var responseJs = new System.Web.Script.Serialization.JavaScriptSerializer
                    {
                        MaxJsonLength = int.MaxValue
                    };

                    // The response describes the renamed item and replaces this item's properties,
                    // including Name and possibly Id.
                    Dictionary<string, object> data = responseJs.Deserialize<Dictionary<string, object>>(responseString);
                    string oldId = Id;
                    ApplyProperties(data);
                    // Only when the server returns a different id is the parent id passed to
                    // SetName again from the current parent folder.
                    if (Id != oldId)
                    {
                        SyncParentId();
                    }
                    return true;
                }
                catch (Exception e)
                {
                    return new FailureResult(e.Message);
                }
            }
        }


        /// <summary>
        /// Sends a PATCH to the meta endpoint that sets the item's mtime to end as a Unix time,
        /// then records end as the local modified time. It returns true only if the request did not
        /// throw.
        /// </summary>
        override public bool IsChangedBetween(DateTime start, DateTime end)
        {
            using (WebClient wc = new WebClient())
            {
                try
                {
                    string csd = "pid=" + Id + "&mtime=" + HiDrivePlugin.HiDriveProvider2.ToUnixTime(end).ToString();
                    wc.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wc.UploadString("https://api.hidrive.strato.com/2.1/meta", "PATCH", csd);

                    SetModifiedAt(end);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Items without a parent folder object are not deleted, and no request is sent.
        /// </summary>
        override public Result Delete()
        {
            if (parentFolder2 == null)
            {
                return false;
            }
            using (WebClient wc = new WebClient())
            {
                try
                {
                    string spd = "pid=" + Id;
                    wc.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wc.Encoding = Encoding.UTF8;

                    // The id goes in a form body on a DELETE request. The local list is changed
                    // only after the server call succeeds, so a failed delete leaves the cached
                    // list unchanged.
                    wc.UploadString("https://api.hidrive.strato.com/2.1/file", "DELETE", spd);
                    if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                    {
                        parentFolder2.GetFiles().Remove(this);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    return new FailureResult(e.Message);
                }
            }
        }

        /// <summary>
        /// Refuses to move an item that has no parent object, or whose target is the same folder
        /// object as the current parent (compared by reference).
        /// </summary>
        override public Result MoveTo(Folder target)
        {
            if (parentFolder2 == null)
            {
                return false;
            }
            if (target == GetParentFolder())
            {
                return false;
            }
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                wc.Encoding = Encoding.UTF8;

                try
                {
                    // on_exist=overwrite tells the server to replace a same-named file in the
                    // target. The item keeps its current name there.
                    string d = "on_exist=overwrite&src_id=" + Id + "&dst=" + HttpUtility.UrlEncode(Name) + "&dst_id=" + target.Id;
                    wc.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    var responseString = wc.UploadString("https://api.hidrive.strato.com/2.1/file/move", "POST", d);

                    var moveJS = new System.Web.Script.Serialization.JavaScriptSerializer
                    {
                        MaxJsonLength = int.MaxValue
                    };

                    Dictionary<string, object> data = moveJS.Deserialize<Dictionary<string, object>>(responseString);
                    ApplyProperties(data);
                    // The item must be removed from the old parent's list before parentFolder2 is
                    // reassigned. Otherwise the removal would act on the target's list.
                    if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                    {
                        parentFolder2.GetFiles().Remove(this);
                    }
                    parentFolder2 = target;
                    if (target.GetFiles() != null)
                    {
                        target.GetFiles().Add(this);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    return new FailureResult(e.Message);
                }
            }
        }

        /// <summary>
        /// Uses the same guards and request body as MoveTo, but against the copy endpoint. This
        /// item stays where it is, and a new HiDriveItem represents the copy.
        /// </summary>
        override public Result CopyTo(Folder target)
        {
            if (parentFolder2 == null)
            {
                return false;
            }
            if (target == GetParentFolder())
            {
                return false;
            }

            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    wc.Encoding = Encoding.UTF8;

                    string d = "on_exist=overwrite&src_id=" + Id + "&dst=" + HttpUtility.UrlEncode(Name) + "&dst_id=" + target.Id;
                    wc.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    var responseString = wc.UploadString("https://api.hidrive.strato.com/2.1/file/copy", "POST", d);

                    var moveJS = new System.Web.Script.Serialization.JavaScriptSerializer
                    {
                        MaxJsonLength = int.MaxValue
                    };

                    Dictionary<string, object> data = moveJS.Deserialize<Dictionary<string, object>>(responseString);

                    // The copy is built from the server's response, with target as its parent.
                    HiDriveItem c = new HiDriveItem(data, target);
                    if (target.GetFiles() != null)
                    {
                        // Because the server overwrote any same-named file, an existing cached
                        // entry with that name is removed before the copy is added. This avoids a
                        // duplicate in the target's list.
                        if (target.FindFile(Name) is HiDriveItem existing) 
                        {
                            target.GetFiles().Remove(existing);
                        }
                        target.GetFiles().Add(c);
                    }
                }
            }
            catch (Exception e)
            {
                return new FailureResult(e.Message);
            }
            return true;
        }

        /// <summary>
        /// Reading the file content is handed to a download stream bound to this item. The message
        /// argument is not changed.
        /// </summary>
        override public StreamTransfer OpenStream(ref string message)
        {
            return new HiDriveDownload.HiDriveDownloadStream(this);
        }

        /// <summary>
        /// Returns a 300x300 thumbnail of the file, not the file itself. A failed download returns
        /// null without caching, so the next call tries again.
        /// </summary>
        override public byte[] GetContent()
        {
            if (thumbnail != null)
            {
                return thumbnail;
            }

            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    thumbnail = wc.DownloadData("https://api.hidrive.strato.com/2.1/file/thumbnail?width=300&height=300&pid=" + Id);
                    return thumbnail;
                }
            }
            catch
            {
            }

            return null;
        }

        override public void Save()
        {
        }

        /// <summary>
        /// Asks the file/url endpoint for this id and returns its "url" field. It returns an empty
        /// string when the field is missing or the request fails.
        /// </summary>
        override public string GetMimeType()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    string result = wc.DownloadString("https://api.hidrive.strato.com/2.1/file/url?pid=" + Id);

                    var urlJS = new System.Web.Script.Serialization.JavaScriptSerializer
                    {
                        MaxJsonLength = int.MaxValue
                    };

                    Dictionary<string, object> urlMap = urlJS.Deserialize<Dictionary<string, object>>(result);
                    if (urlMap.ContainsKey("url"))
                    {
                        return urlMap["url"] as string;
                    }
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the uri of a share link for this file. It reuses the first valid existing share
        /// link that yields a uri and creates a new link if none does. It returns an empty string
        /// on failure.
        /// </summary>
        override public string GetDisplayName()
        {
            using (WebClient wc = new WebClient())
            {
                System.Web.Script.Serialization.JavaScriptSerializer resultsJS = new System.Web.Script.Serialization.JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue
                };

                try
                {
                    // Only the rshare field is requested, which lists the shares that exist for
                    // this item.
                    string infoReq = "?pid=" + Id + "&fields=rshare";
                    wc.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                    wc.Encoding = Encoding.UTF8;
                    string json = wc.DownloadString("https://api.hidrive.strato.com/2.1/meta" + infoReq);

                    Dictionary<string, object> resultMap = resultsJS.Deserialize<Dictionary<string, object>>(json);
                    if (resultMap.ContainsKey("rshare"))
                    {
                        var shares = (ArrayList)resultMap["rshare"];
                        
                        // Each entry is cast to a dictionary. Entries whose status is not "valid"
                        // or whose share_type is not "sharelink" are skipped.
                        foreach (Dictionary<string, object> s in HiDrivePlugin.HiDriveProvider2.CastToArrayList(shares))
                        {
                            if (s.ContainsKey("status") && (string)s["status"] == "valid" &&
                                s.ContainsKey("share_type") && (string)s["share_type"] == "sharelink")
                            {
                                using (WebClient wc2 = new WebClient())
                                {
                                    string sid = (string)s["id"];
                                    wc2.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                                    // A PUT with an empty body to the share link's id returns its
                                    // data. If the response has no "uri", the loop moves on to the
                                    // next share.
                                    json = wc2.UploadString("https://api.hidrive.strato.com/2.1/sharelink?id=" + sid, "PUT", "");
                                    resultMap = resultsJS.Deserialize<Dictionary<string, object>>(json);

                                    if (resultMap.ContainsKey("uri"))
                                    {
                                        return resultMap["uri"] as string;
                                    }
                                }
                            }
                        }
                    }
                    using (WebClient wc2 = new WebClient())
                    {
                        wc2.Headers.Add("Authorization", "Bearer " + ((HiDrivePlugin.HiDriveProvider2)GetHost()).GetAccessToken());
                        wc2.Encoding = Encoding.UTF8;
                        wc2.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                        string d = "type=file&pid=" + Id;
                        // UploadString without a method argument sends a POST, which creates a new
                        // file share link for this id. A response without "uri" throws here and
                        // ends up in the catch, which returns "".
                        json = wc2.UploadString("https://api.hidrive.strato.com/2.1/sharelink", d);
                        resultMap = resultsJS.Deserialize<Dictionary<string, object>>(json);
                        return resultMap["uri"] as string;
                    }
                }
                catch (WebException e)
                {
                    // Prints the server's error body if there is one, otherwise the message.
                    Console.WriteLine(e.Response == null ? e.Message : new StreamReader(e.Response.GetResponseStream()).ReadToEnd());
                    return "";
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Passes the current parent folder's Id to SetName, matching what ApplyProperties does
        /// with parent_id. Rename calls it after the server changes this item's id.
        /// </summary>
        internal void SyncParentId()
        {
            SetName(GetParentFolder().Id);
        }
    }
}
