/*
 * Represents one remote file node in the local file tree, built from a property dictionary
 * returned by the storage API. LoadProperties splits the node's key field, picks the master key or
 * a share key from the provider, and decrypts the attributes to recover the file name. It also
 * keeps the key material for later calls. Rename, Delete, MoveTo, CopyTo and GetDisplayName each
 * build a JSON request by hand, send it through the provider, and treat a response starting with
 * "-" or "[-" as failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Crypto;
using MegaPlugin;
using MegaStorage;
using Results2;
using Download2;
using FileDownloads;
using Utilities2;

namespace fgeVWirEGUpXup9bGVC
{
    internal class MegaFile : FileSystem.FileEntry
    {
        /// <summary>
        /// nodeKey is the still-encrypted key text after ':' in the "k" property; encodedKey is
        /// that key decrypted and Base64-encoded, set only once a name has been decrypted.
        /// </summary>
        private string nodeKey;
        private string attributes;
        private string encodedKey;
        internal string NodeKey { get { return nodeKey; } }
        internal string GetEncodedKey() { return encodedKey; }
        internal string Attributes { get { return attributes; } }

        public MegaFile(Dictionary<string, object> properties, Folders.Folder folder)
            : base()
        {
            parentFolder2 = folder;
            SetHost(folder.GetHost());
            LoadProperties(properties);
        }

        /// <summary>
        /// For a file with no known parent; parentFolder2 stays null, so Rename, Delete and MoveTo
        /// return false until GetDisplayPath fills it in.
        /// </summary>
        public MegaFile(Dictionary<string, object> properties, MegaPlugin.MegaProvider provider)
            : base()
        {
            parentFolder2 = null;
            SetHost(provider);
            LoadProperties(properties);
        }

        /// <summary>
        /// node must be a MegaFile, since any other type makes the as casts yield null and the
        /// first property access throws.
        /// </summary>
        public override void CopyFrom(Core.StorageNode node)
        {
            base.CopyFrom(node);
            attributes = (node as MegaFile).Attributes;
            encodedKey = (node as MegaFile).GetEncodedKey();
            nodeKey = (node as MegaFile).NodeKey;
        }
        
        public override string GetDisplayPath()
        {
            // With no parent, a MegaFolder named after this entry is built and kept in
            // parentFolder2, so later calls reuse it and the null-parent guards in Rename, Delete
            // and MoveTo no longer apply.
            if (parentFolder2 == null && GetName() != null)
            {
                parentFolder2 = new MegaFolder(GetName(), (MegaProvider)GetHost());
            }
            if (parentFolder2 != null)
                return parentFolder2.GetDisplayPath() + "/" + Name;
            else
                return Name;
        }

        private void LoadProperties(Dictionary<string, object> properties)
        {
            Id = (string)properties["h"];
            SetName((string)properties["p"]);
            // The "ts" value must be boxed as an int or the cast throws; the same Unix time sets
            // both the created and modified dates.
            int date_added = (int)properties["ts"];
            SetCreatedAt(Base64Helper.UnixTimeToDateTime(date_added));
            SetModifiedAt(Base64Helper.UnixTimeToDateTime(date_added));
            string key = (string)properties["k"];
            string user = null;
            // Only the text before the first '/' is kept, and it must contain ':'. For
            // "u1:K1/u2:K2" this gives key "u1:K1", nodeKey "K1" and user "u1". Without ':' the
            // user Substring throws.
            if (key.Contains("/"))
            {
                key = key.Substring(0, key.IndexOf("/"));
            }
            nodeKey = key.Substring(((string)properties["k"]).IndexOf(':') + 1);
            user = key.Substring(0, key.IndexOf(':'));

            string owner = (string)properties["u"];
            byte[] key2 = ((MegaProvider)GetHost()).GetMasterKey();

            byte[] encKey = null;
            bool is_shared = false;
            // A share key is looked up only when the key names a user other than the owner "u". On
            // a miss the provider's key table is refreshed once and the lookup retried, and a
            // found share key is decrypted with the master key.
            if (user.Length > 0)
            {
                if (owner != user)
                {
                    string share_key;
                    if (((MegaProvider)GetHost()).GetNodeKeys().TryGetValue(user, out share_key))
                    {
                        is_shared = true;
                    }
                    else 
                    {
                        ((MegaProvider)GetHost()).RefreshNodeKeys();
                        if (((MegaProvider)GetHost()).GetNodeKeys().TryGetValue(user, out share_key))
                        {
                            is_shared = true;
                        }
                    }
                    if (is_shared)
                    {
                        encKey = CryptoUtils.DecryptKey(share_key, key2);
                    }
                }
            }

            attributes = (string)properties["a"];
            bool ok = false;
            // The node key is first decrypted with the master key, and the "n" value is taken from
            // the decrypted attributes by regex; a failed match or any exception sets ok so the
            // share key is tried instead.
            try
            {
                string keyb64 = Convert.ToBase64String(CryptoUtils.DecryptKey(nodeKey, key2));
                string decrBytes = CryptoUtils.DecryptAttributes(attributes, keyb64);
                if (Regex.Match(decrBytes, "\"n\":\\s*\"([^\"]+)\"(}|,)").Success)
                {
                    Name = Regex.Match(decrBytes, "\"n\":\\s*\"([^\"]+)\"(}|,)").Result("${1}");
                    encodedKey = keyb64;
                }
                else ok = true;
            }
            catch { ok = true; }

            if (ok)
            {
                // With no share key to fall back on, this throws, so the constructor fails for any
                // node whose name cannot be decrypted.
                if (encKey != null)
                {
                    string keyb64 = Convert.ToBase64String(CryptoUtils.DecryptKey(nodeKey, encKey));
                    string decrBytes = CryptoUtils.DecryptAttributes(attributes, keyb64);
                    Name = Regex.Match(decrBytes, "\"n\":\\s*\"([^\"]+)\"(}|,)").Result("${1}");
                    encodedKey = keyb64;
                }
                else
                    throw new Exception("No masterkey");
            }

            // Size is set only when "s" is present, by parsing its text form, so an int, long or
            // string value all parse.
            if (properties.ContainsKey("s"))
            {
                Size = long.Parse(properties["s"].ToString());
            }
        }

        public override Result Rename(string newName)
        {
            if (parentFolder2 == null)
                return false;
            try
            {
                // The new name goes into a fresh attribute JSON encrypted with the decrypted node
                // key and is sent with the unchanged encrypted nodeKey; Name changes locally only
                // if the response is not an error code.
                var attrs = "MEGA{\"n\": \"" + newName + "\"}";
                var key = Convert.FromBase64String(encodedKey);
                byte[] attrBytes = CryptoUtils.EncryptAttributes(attrs, key);
                string req_data = "[{\"a\":\"a\",\"n\":\"" + Id + "\", \"attr\":\"" + Base64Helper.ToBase64(attrBytes) + "\", \"key\":\"" + nodeKey + "\" }]";
                string response = ((MegaProvider)GetHost()).SendApiRequest(req_data);
                if (!response.StartsWith("-") && !response.StartsWith("[-"))
                {
                    Name = newName;
                    return true;
                }
                return false;
            }
            catch (Exception exc)
            {
                return new Errors.FailureResult(exc.Message);
            }
        }

        public override bool IsChangedBetween(DateTime from, DateTime to)
        {
            return false;
        }

        public override Result Delete()
        {
            if (parentFolder2 == null)
                return false;
            try
            {
                string data = "[{\"a\":\"d\",\"n\":\"" + Id + "\"}]";
                string response = ((MegaProvider)GetHost()).SendApiRequest(data);
                // An error response returns before the local list is touched, so the cached folder
                // contents change only after the server has accepted the delete.
                if (response.StartsWith("-") || response.StartsWith("[-")) return false;
                if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                    parentFolder2.GetFiles().Remove((FileSystem.FileEntry)this);
                return true;
            }
            catch (Exception exc)
            {
                return new Errors.FailureResult(exc.Message);
            }
        }

        public override Result MoveTo(Folders.Folder folder)
        {
            if (parentFolder2 == null)
                return false;
            if (folder == GetParentFolder())
                return false;
            try
            {
                string data = "[{\"a\":\"m\",\"n\":\"" + Id + "\",\"t\":\"" + folder.Id + "\"}]";
                string response = ((MegaProvider)GetHost()).SendApiRequest(data);
                if (response.StartsWith("-") || response.StartsWith("[-")) return false;
                // After success the entry leaves the old folder's cached list and joins the
                // target's list, where those lists exist, and parentFolder2 then points to the
                // target.
                if (parentFolder2 != null && parentFolder2.GetFiles() != null)
                    parentFolder2.GetFiles().Remove((FileSystem.FileEntry)this);
                parentFolder2 = folder;
                if (folder.GetFiles() != null)
                    folder.GetFiles().Add((FileSystem.FileEntry)this);
                return true;
            }
            catch (Exception exc)
            {
                return new Errors.FailureResult(exc.Message);
            }
        }

        public override Result CopyTo(Folders.Folder folder)
        {
            try
            {
                // The stored encrypted attributes and nodeKey are sent unchanged, so the copy
                // keeps this file's name and key; parentFolder2 is neither read nor changed.
                string rnew = "[{\"h\":\"" + Id + "\",\"t\":0,\"a\":\"" + attributes + "\",\"k\":\"" + nodeKey + "\"}]";
                string req = "[{\"a\":\"p\",\"t\":\"" + folder.Id + "\",\"n\":" + rnew + "}]";
                string response = ((MegaProvider)GetHost()).SendApiRequest(req);
                if (!response.StartsWith("-") && !response.StartsWith("[-"))
                {
                    folder.IsLoaded();
                    return true;
                }
                return false;
            }
            catch (Exception exc)
            {
                return new Errors.FailureResult(exc.Message);
            }
        }

        public override StreamTransfer OpenStream(ref string pass)
        {
            return new MegaDownloadSession(this);
        }

        public override byte[] GetContent()
        {
            return null;
        }
        public override void Save()
        {
            try
            {
                Process.Start("http://mega.co.nz/");
            }
            catch { }
        }

        public override string GetMimeType()
        {
            return "";
        }

        public override string GetDisplayName()
        {
            try
            {
                string data = "[{\"a\":\"l\",\"n\":\"" + Id + "\"}]";
                string response = ((MegaProvider)GetHost()).SendApiRequest(data);
                if (!response.StartsWith("-") && !response.StartsWith("[-"))
                {
                    // The brackets and quotes around the returned handle are stripped, and the key
                    // is turned into URL-safe Base64: "=" removed, "+" to "-" and "/" to "_", so
                    // "ab+/cd==" becomes "ab-_cd". Any error or exception yields an empty string.
                    response = response.Replace("[\"", "").Replace("\"]", "");
                    return "https://mega.co.nz/#!" + response + "!" + encodedKey.Replace("=", "").Replace("+", "-").Replace("/", "_");
                }
                return "";
            }
            catch { return ""; }
        }
    }
}
