/*
 * Represents one entry of a Mail.Ru cloud account in the application's storage tree, built from a
 * property dictionary read from the service's JSON. Rename, delete, copy, move and publish each
 * post form data to the cloud.mail.ru v2 API. Every request sends the entry's Id as "home", along
 * with the account token and email. A call counts as successful when the raw response text
 * contains "\"status\":200". After a rename or move, UpdatePath rebuilds the Id from the parent's
 * Id and the name. Thumbnails for picture and video extensions are fetched with the account
 * cookies and kept in a field, so later calls do not download them again.
 */
using Accounts;
using Core;
using Download2;
using Errors;
using FileSystem;
using Folders;
using Results2;
using Streams;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Script.Serialization;

namespace CloudMailProvider
{
    class MailRuFolder : FileEntry
    {
        #region CONSTRUCTORS

        /// <summary>
        /// Takes the host from the parent, so every request goes through the same account as the
        /// containing folder.
        /// </summary>
        public MailRuFolder(Dictionary<string, object> properties, Folder parent)
        {
            parentFolder2 = parent;
            SetHost(parent.GetHost());
            LoadProperties(properties);
        }

        /// <summary>
        /// Used for entries with no known parent. GetDisplayPath may create a parent for it later.
        /// </summary>
        public MailRuFolder(Dictionary<string, object> properties, CloudAccount account)
        {
            parentFolder2 = null;
            SetHost(account);
            LoadProperties(properties);
        }

        #endregion CONSTRUCTORS

        #region MANIPULATION

        public override void CopyFrom(StorageNode node)
        {
            base.CopyFrom(node);
            // The node must be a MailRuFolder; otherwise the as-cast yields null and the
            // GetProperties call throws. The dictionary reference is shared, not duplicated.
            properties = (node as MailRuFolder).GetProperties();
        }

        public override string GetDisplayPath()
        {
            // When no parent is set, one is built from GetName(), which LoadProperties fills with
            // the parent path. Example: Id "/docs/a.txt" gives GetName "/docs" and a display path
            // ending in "/docs/a.txt".
            if (this.parentFolder2 == null && GetName() != null)
            {
                this.parentFolder2 = new MailRuCloud.MailRuFolder(GetName(), (CloudAccount)GetHost());
            }
            if (parentFolder2 != null)
            {
                return parentFolder2.GetDisplayPath() + "/" + Name;
            }
            else
            {
                return Name;
            }
        }

        private void LoadProperties(Dictionary<string, object> d)
        {
            // "name", "mtime" and "size" are required keys. When "home" is absent, Id keeps
            // whatever value it already had.
            properties = d;
            if (d.ContainsKey("home"))
            {
                this.Id = (string)d["home"];
            }
            this.Name = (string)d["name"];
            // Id must contain a slash; otherwise LastIndexOf returns -1 and Substring throws.
            // Example: "/docs/a.txt" sets the name to "/docs".
            SetName(Id.Substring(0, Id.LastIndexOf("/")));

            // "mtime":1438723850
            long mtime;
            // mtime is Unix seconds. If parsing fails, mtime stays 0 and both dates fall on the
            // epoch.
            long.TryParse(d["mtime"].ToString(), out mtime);
            DateTime mtme = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(mtime);
            // The created time is converted to local time, while the modified time keeps UTC kind.
            SetCreatedAt(mtme.ToLocalTime());
            SetModifiedAt(mtme);
            // long.Parse throws on a missing or non-numeric size, which aborts construction.
            this.Size = long.Parse(d["size"].ToString());
        }

        public override Result Rename(string newName)
        {
            try
            {
                #region request

                // Argument {3} fills both email and x-email. conflict=rename asks the server to
                // resolve name clashes itself.
                string data = string.Format("home={0}&api={1}&token={2}&email={3}&x-email={3}&conflict=rename&name={4}",
                    HttpUtility.UrlEncode(this.Id), 2, ((CloudAccount)GetHost()).Token, ((CloudAccount)GetHost()).GetEmail(), HttpUtility.UrlEncode(newName));
                string url = string.Format("{0}/api/v2/file/rename", "https://cloud.mail.ru");

                string response = ((CloudAccount)GetHost()).Post(url, data, "");

                #endregion

                // Success is detected by a text search, not by parsing JSON. On a match, the local
                // name changes and the Id is rebuilt under the same parent.
                if (response.Contains("\"status\":200"))
                {
                    this.Name = newName;
                    UpdatePath();
                    return true;
                }
                return false;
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
                #region request

                string data = string.Format("home={0}&api={1}&token={2}&email={3}&x-email={3}", HttpUtility.UrlEncode(this.Id), 2,
                     ((CloudAccount)GetHost()).Token, ((CloudAccount)GetHost()).GetEmail());

                string url = string.Format("{0}/api/v2/file/remove", "https://cloud.mail.ru");

                string response = ((CloudAccount)GetHost()).Post(url, data, "");

                #endregion

                if (response.Contains("\"status\":200"))
                {
                    // The entry is dropped from the parent's cached list only when that list has
                    // been loaded.
                    if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                    {
                        parentFolder2.GetFiles().Remove(this);
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        public override Result CopyTo(Folder folder)
        {
            try
            {
                #region request

                // An empty destination Id stands for the root and is sent as "/".
                string data = string.Format("home={0}&api={1}&token={2}&email={3}&x-email={3}&conflict=rename&folder={4}", HttpUtility.UrlEncode(this.Id), 2,
                     ((CloudAccount)GetHost()).Token, ((CloudAccount)GetHost()).GetEmail(), HttpUtility.UrlEncode(folder.Id.Length == 0 ? "/" : folder.Id));

                string url = string.Format("{0}/api/v2/file/{1}", "https://cloud.mail.ru", "copy");

                string response = ((CloudAccount)GetHost()).Post(url, data, "");

                #endregion

                if (response.Contains("\"status\":200"))
                {
                    // Only the destination is notified. This entry's own parent and Id stay
                    // unchanged because the original still exists.
                    folder.IsLoaded();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        public override Result MoveTo(Folder folder)
        {
            try
            {
                #region request

                string data = string.Format("home={0}&api={1}&token={2}&email={3}&x-email={3}&conflict=rename&folder={4}", HttpUtility.UrlEncode(this.Id), 2,
                     ((CloudAccount)GetHost()).Token, ((CloudAccount)GetHost()).GetEmail(), HttpUtility.UrlEncode(folder.Id.Length == 0 ? "/" : folder.Id));

                string url = string.Format("{0}/api/v2/file/{1}", "https://cloud.mail.ru", "move");

                string response = ((CloudAccount)GetHost()).Post(url, data, "");

                #endregion

                if (response.Contains("\"status\":200"))
                {
                    // The order matters: first leave the old list, then set the new parent, then
                    // join its list. UpdatePath must run last so it reads the destination's Id.
                    if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                    {
                        parentFolder2.GetFiles().Remove(this);
                    }
                    this.parentFolder2 = folder;
                    if (folder.GetFiles() != null)
                    {
                        folder.GetFiles().Add(this);
                    }
                    UpdatePath();

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return new FailureResult(ex.Message);
            }
        }

        public override byte[] GetContent()
        {
            if (thumbnail != null)
            {
                return thumbnail;
            }
            // Names without a dot never get a thumbnail.
            int dot = Name.LastIndexOf(".");
            if (dot < 0)
            {
                return null;
            }
            // The extension is compared in lower case, so ".JPG" is treated like ".jpg".
            String h = Name.Substring(dot).ToLower();
            if (".jpg .jpeg .png .tiff .tif .gif .bmp .avi .mov .mp4 .3gp".Contains(h))
            {
                try
                {
                    // The thumbnail URL is the account's "thumbnails" server plus "w6/", the
                    // entry's "hash" property and ".jpg". Any failure, including a missing hash,
                    // returns null through the catch.
                    HttpWebRequest loginRequest = (HttpWebRequest)HttpWebRequest.Create(new Uri(((CloudAccount)GetHost()).GetServerUrl("thumbnails") + "w6/" + (string)properties["hash"] + ".jpg").OriginalString);
                    loginRequest.CookieContainer = ((CloudAccount)GetHost()).Cookies;
                    loginRequest.Method = "GET";
                    loginRequest.Accept = "*/*";
                    loginRequest.UserAgent = "Mozilla / 5.0(Windows; U; Windows NT 5.1; en - US; rv: 1.9.0.1) Gecko / 2008070208 Firefox / 3.0.1";
                    using (HttpWebResponse rsp = loginRequest.GetResponse() as HttpWebResponse)
                    {
                        if (rsp.StatusCode == HttpStatusCode.OK)
                        {
                            using (BinaryReader binaryReader = new BinaryReader(rsp.GetResponseStream()))
                            {
                                // Reads exactly ContentLength bytes, then caches them so the next
                                // call skips the request.
                                thumbnail = binaryReader.ReadBytes((int)rsp.ContentLength);
                                return thumbnail;
                            }
                        }
                        else { throw new Exception("Request error"); }
                    }
                }
                catch { return null; }
            }
            return null;


        }

        public override bool IsChangedBetween(DateTime from, DateTime to)
        {
            // Always reports no change, whatever the range.
            return false;
        }

        public override string GetDisplayName()
        {
            try
            {
                #region request

                // Posts to the publish endpoint with the Id under the key "home". The returned
                // "body" becomes the public link. Any error gives an empty string.
                string data = string.Format("{5}={0}&api={1}&token={2}&email={3}&x-email={4}", HttpUtility.UrlEncode(this.Id), 2,
                     ((CloudAccount)GetHost()).Token, ((CloudAccount)GetHost()).GetEmail(), ((CloudAccount)GetHost()).GetEmail(), "home");

                string url = string.Format("{0}/api/v2/file/{1}", "https://cloud.mail.ru", "publish");

                string response = ((CloudAccount)GetHost()).Post(url, data, "");

                JavaScriptSerializer js = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                var d = js.Deserialize<Dictionary<string, object>>(response);

                #endregion

                return "https://cloud.mail.ru" + "/public/" + (string)d["body"];
            }
            catch
            {
                return "";
            }
        }

        public override void Save()
        {
            try
            {
                // Opens the entry's web page in the default handler for the URL. Failures to
                // launch are ignored.
                Process.Start("https://cloud.mail.ru" + "/home" + this.Id);
            }
            catch { }
        }

        #endregion MANIPULATION

        #region STREAM

        public override StreamTransfer OpenStream(ref string path)
        {
            // The path argument is not read. The stream wraps this entry.
            return new ReadStream(this);
        }

        // No stream URL a player could open: the "get" server wants the session cookies.
        public override string GetMimeType()
        {
            return "";
        }

        #endregion STREAM

        #region PRIVATE

        /// <summary>
        /// The same instance is returned by GetProperties and GetDetails, so callers share it with
        /// this entry.
        /// </summary>
        private Dictionary<string, object> properties;

        byte[] thumbnail;

        internal Dictionary<string, object> GetProperties()
        {
            return properties;
        }

        internal void UpdatePath()
        {
            // Example: a parent Id "/docs" and Name "b.txt" give name "/docs" and Id
            // "/docs/b.txt".
            SetName(GetParentFolder().Id);
            this.Id = GetParentFolder().Id + "/" + Name;
        }

        #endregion PRIVATE

        public override Dictionary<string, object> GetDetails()
        {
            // Returns the raw dictionary from LoadProperties or CopyFrom, including keys such as
            // "hash" and "mtime".
            return properties;
        }
    }
}
