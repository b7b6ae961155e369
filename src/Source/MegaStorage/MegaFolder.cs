/*
 * Models one folder of the Mega storage service and keeps a cached tree of its subfolders and
 * files. The JSON node list from the API is indexed two ways: by node handle and by parent handle.
 * AddToObject finds this folder's own node, decrypts its key and name in ExtractIndex, then builds
 * a child MegaFolder for each folder child, and each child does the same, so building the root
 * builds the whole tree. Share keys must be stored in the provider before that walk, because
 * ExtractIndex decrypts keys from other users with them. Delete, move, rename and create send
 * single API commands and then patch the cached parent lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System.Web.Script.Serialization;
using GalaSoft.MvvmLight;
namespace MegaStorage {
    class MegaFolder : Folders.Folder {
        string accountName;
        /// <summary>
        /// Set only the first time ExtractIndex finds a key, and sent back unchanged by Rename.
        /// </summary>
        string encodedKey; // encoded node key
        string encryptedAttributes; // encrypted attributes
        /// <summary>
        /// Node key after decryption, kept so that Rename can encrypt new attributes for this node.
        /// </summary>
        byte[] nodeKey; // decrypted node key
        /// <summary>
        /// Builds an account's top folder from nodes that are already indexed, so no request is
        /// sent.
        /// </summary>
        public MegaFolder(string id, string name, MegaPlugin.MegaProvider x, List<ILookup<string, object>> indexedNodes) {
            parentFolder2 = null;
            SetHost(x);
            Id = id;
            accountName = name;
            SetSubFolders(new List<Folders.Folder>());
            SetFiles(new List<FileSystem.FileEntry>());
            AddToObject(indexedNodes);
        }

        /// <summary>
        /// Fetches and parses the node list at once through IsLoaded; the Id must be set before
        /// that call because IsLoaded reads it.
        /// </summary>
        public MegaFolder(string id, MegaPlugin.MegaProvider l) {
            parentFolder2 = null;
            SetHost(l);
            Id = id;
            IsLoaded();
        }

        /// <summary>
        /// Child folder: the parent must be a MegaFolder because the host is taken from it by cast,
        /// and its own node and children are read recursively from the same lookups.
        /// </summary>
        public MegaFolder(string id, List<ILookup<string, object>> indexedNodes, Folders.Folder parent) {
            parentFolder2 = parent;
            Id = id;
            SetHost(((MegaFolder)parent).GetHost());
            SetSubFolders(new List<Folders.Folder>());
            SetFiles(new List<FileSystem.FileEntry>());
            AddToObject(indexedNodes);
        }

        public override string GetDisplayPath() {
            // When there is a name but no parent, a parent is built from the name and cached, so
            // that later calls reuse it.
            if (parentFolder2 == null && GetName() != null && GetName() != "") {
                parentFolder2 = new MegaFolder(GetName(), (MegaPlugin.MegaProvider)GetHost());
            }
            if (parentFolder2 != null) {
                return parentFolder2.GetDisplayPath() + "/" + Name;
            }

            return Name;
        }

        private void ExtractIndex(Dictionary<string, object> d) {
            Id = (string)d["h"]; // node id
            SetName((string)d["p"]);

            // Unix seconds; the one value sets both the created and the modified time.
            int n = (int)d["ts"]; // time stamp
            SetCreatedAt(Utilities2.Base64Helper.UnixTimeToDateTime(n));
            SetModifiedAt(Utilities2.Base64Helper.UnixTimeToDateTime(n));
            encryptedAttributes = (string)d["a"]; // encrypted attributes

            if (d.ContainsKey("k")) {
                // if we have keys
                string s = (string)d["k"];
                if (s.Contains("/")) {
                    s = s.Substring(0, s.IndexOf("/"));
                }
                s = s.Substring(((string)d["k"]).IndexOf(':') + 1); // remove user portion

                string z;
                if (s.Length == 0) {
                    z = "";
                } else {
                    z = ((string)d["k"]).Substring(0, ((string)d["k"]).IndexOf(':'));
                }

                string u = (string)d["u"];
                // The logged-in user's master key is the default decryption key.
                byte[] k = ((MegaPlugin.MegaProvider)GetHost()).GetMasterKey();

                //if the key ('k' in the JSON) is not from the logged in user, we need to decrypt it using a shared key
                if (z.Length > 0 && z != u) {
                    string sharek;
                    bool success = false;
                    if (((MegaPlugin.MegaProvider)GetHost()).GetNodeKeys().TryGetValue(z, out sharek)) {
                        success = true;
                    } else {
                        ((MegaPlugin.MegaProvider)GetHost()).RefreshNodeKeys(); // if we haven't fetched shared folder info, try again
                        if (((MegaPlugin.MegaProvider)GetHost()).GetNodeKeys().TryGetValue(z, out sharek)) {
                            success = true;
                        }
                    }
                    if (success) {
                        k = Crypto.CryptoUtils.DecryptKey(sharek, k);
                    }
                }

                nodeKey = Crypto.CryptoUtils.DecryptKey(s, k);
                string o = Crypto.CryptoUtils.DecryptAttributes(Utilities2.Base64Helper.FromBase64(encryptedAttributes), nodeKey);
                // Attributes decrypt to text such as MEGA{"n":"Docs"}, and the first capture group
                // gives "Docs".
                Name = Regex.Match(o, "MEGA{\"n\":\\s*\"([^\"]+)\"(}|,)").Result("${1}");
                if (encodedKey == null) {
                    encodedKey = s;
                }
            } else {
                // A node with no key gets a fixed name and an empty key.
                encodedKey = "";
                Name = "Mega";
            }

            if (d.ContainsKey("s")) {
                // File Size
                Size = long.Parse(d["s"].ToString());
            }

            // A nameless node takes the account name in brackets, or else the name of the
            // provider's root node for this Id.
            if (GetName() == null || GetName().Length == 0) {
                if (accountName != null) {
                    Name = Name + " [" + accountName + "]";
                } else {
                    Folders.Folder x = ((MegaPlugin.MegaProvider)GetHost()).GetRootNode(Id);
                    if (x != null) {
                        Name = x.Name;
                    }
                }
            }
        }

        // Add serialized JSON nodes to the object
        private void AddToObject(List<ILookup<string, object>> indexedNodes) {
            List<Folders.Folder> folderList = new List<Folders.Folder>();
            List<FileSystem.FileEntry> fileList = new List<FileSystem.FileEntry>();

            ILookup<string, object> indexedHandle = indexedNodes[0];     // indexed by node handle (h)
            ILookup<string, object> indexedParent = indexedNodes[1];     // indexed by parent ID

            if (Id.Length == 0) {
                // if we are adding to the root folder, we need to find the root folder node
                var rootGroup = indexedHandle.First(keyValues =>
                        (int)(keyValues.First() as Dictionary<string, object>)["t"] == 2); // 2 = root folder
                ExtractIndex(rootGroup.First() as Dictionary<string, object>);
            } else {
                Dictionary<string, object> d = (Dictionary<string, object>)(indexedHandle[Id]).First();
                ExtractIndex(d);
            }
            // Children come from the parent index. Type 1 becomes a subfolder and type 0 a file,
            // and other types are skipped. A child that fails to build is logged and left out, so
            // one bad node does not stop the rest.
            foreach (Dictionary<string, object> c in indexedParent[Id]) {
                int T = (int)c["t"]; // T==1 If a sub folder
                string h = (string)c["h"];

                if (T == 1) {
                    try {
                        MegaFolder subFolder = new MegaFolder(h, indexedNodes, this);
                        folderList.Add(subFolder);
                    } catch {
                        Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Status, "Error reading Mega folder ");
                    }
                } else if (T == 0) {
                    // If a file T==0
                    try {
                        fgeVWirEGUpXup9bGVC.MegaFile file = new fgeVWirEGUpXup9bGVC.MegaFile(c, this);
                        fileList.Add(file);
                    } catch (Exception) {
                        Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Status, "Error reading Mega file ");
                    }
                }
            }

            MergeSubFolders(folderList);
            MergeFiles(fileList);
        }

        // Read a complete folder and its contents in JSON format into Object
        private void ReadNode(string returnData) {
            // The cached lists are reset first, so a reload replaces the tree instead of adding to
            // it.
            SetSubFolders(new List<Folders.Folder>());
            SetFiles(new List<FileSystem.FileEntry>());

            // Deserialize the JSON
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> f = ((object[])ser.DeserializeObject(returnData))[0] as Dictionary<string, object>;
            ((MegaPlugin.MegaProvider)GetHost()).StoreNodeKeys(f); // potential sharekeys for folders we didn't create

            AddToObject(MegaPlugin.MegaProvider.BuildNodeLookups((object[])f["f"]));
        }

        public override bool IsLoaded()  {
            string returnData;
            try {
                if (Id.Length == 0) {
                    // A fetch command for the whole node list; the response is handed to ReadNode.
                    returnData = "[{\"a\":\"f\",\"c\":1,\"r\":1}]";
                } else {
                    returnData = "[{\"a\":\"f\",\"c\":1,\"r\":1}]";
                }
                string d = ((MegaPlugin.MegaProvider)GetHost()).SendApiRequest(returnData);
                ReadNode(d);
            } catch {
                Logging.AppLogger.GetInstance().WriteEntry(Logging.AppLogger.LogLevel.Status, "Error refreshing Mega folder " + (Name ?? ""));
                return false;
            }
            return true;
        }

        public override Transfers2.FileTransferBase AddFile(Stream InputStream, string Path,long numBytes,DateTime dateModified,DateTime dateCreated,string checkSum="") {
            // Loads the folder first if its file list was never built.
            if (GetFiles() == null) {
                IsLoaded();
            }
            return new Uploads.MegaUploadTask(this, InputStream, Path, numBytes, dateModified, dateCreated);
        }

        public override Results2.Result Delete() {
            // A folder with no parent is the top of the tree and is not deleted; the bool converts
            // to a Result.
            if (parentFolder2 == null) {
                return false;
            }

            try {
                string returnData = "[{\"a\":\"d\",\"n\":\"" + Id + "\"}]";
                string r = ((MegaPlugin.MegaProvider)GetHost()).SendApiRequest(returnData);
                // A response that starts with a minus sign, bare or inside an array, is read as an
                // API error code.
                if (r.StartsWith("-") || r.StartsWith("[-")) {
                    return false;
                }
                if (parentFolder2 != null && parentFolder2.GetSubFolders() != null) {
                    // The cached parent list is patched only after the server accepts the command.
                    parentFolder2.GetSubFolders().Remove(this);
                }
                return true;
            } catch (Exception e) {
                return new Errors.FailureResult(e.Message);
            }
        }

        public override Results2.Result MoveTo(Folders.Folder target) {
            if (parentFolder2 == null) {
                return false;
            }
            // Moving into the current parent is refused without sending a request.
            if (target == GetParentFolder()) {
                return false;
            }
            try {
                string returnData = "[{\"a\":\"m\",\"n\":\"" + Id + "\",\"t\":\"" + target.Id + "\"}]";
                string r = ((MegaPlugin.MegaProvider)GetHost()).SendApiRequest(returnData);
                if (r.StartsWith("-") || r.StartsWith("[-")) {
                    return false;
                }
                if (parentFolder2 != null && parentFolder2.GetSubFolders() != null) {
                    parentFolder2.GetSubFolders().Remove(this);
                }
                // The parent field and both cached lists are updated locally to match the server.
                parentFolder2 = target;
                if (target.GetSubFolders() != null) {
                    target.GetSubFolders().Add(this);
                }
                return true;
            } catch (Exception e) {
                return new Errors.FailureResult(e.Message);
            }
        }

        public override Results2.Result CreateFolder(string n) {
            // An existing subfolder with the same name counts as success, and no request is sent.
            if (FindSubFolder(n) != null)
                return true;
            try {
                string folderName = "MEGA{\"n\": \"" + n + "\"}";

                // The folder gets its own random key. The name attributes are encrypted with that
                // key, and the key is stored encrypted with the master key so that ExtractIndex
                // can decrypt it later.
                byte[] k1 = Crypto.CryptoUtils.GenerateRandomKey(); //Create Random iv and key for the folder (it needs it only for the attribute)

                // Encrypt FolderName
                byte[] encFolderName = Crypto.CryptoUtils.EncryptAttributes(folderName, k1);
                //Encrypt Key
                byte[] keyData = Crypto.CryptoUtils.EncryptKey(k1, ((MegaPlugin.MegaProvider)GetHost()).GetMasterKey());
                //Create Folder
                string returnData = "[{\"a\":\"p\",\"t\":\"" + Id + "\",\"n\":[{\"h\":\"xxxxxxxx\", \"t\":1, \"a\":\"" + Utilities2.Base64Helper.ToBase64(encFolderName) + "\", \"k\":\"" + Utilities2.Base64Helper.ToBase64(keyData) + "\"}] }]";
                string r = ((MegaPlugin.MegaProvider)GetHost()).SendApiRequest(returnData);
                if (r.StartsWith("-")) {
                    return false;
                }
                JavaScriptSerializer ser = new JavaScriptSerializer();
                ser.MaxJsonLength = int.MaxValue;
                object o = ser.DeserializeObject(r);
                // The new node is the first entry of the "f" array in the first response element;
                // it is indexed alone so that the child constructor can read it.
                Dictionary<string, object> d = ((object[])o)[0] as Dictionary<string, object>;
                d = ((object[])d["f"])[0] as Dictionary<string, object>;
                if ((int)d["t"] == 1) {
                    MegaFolder newFolder = new MegaFolder((string)d["h"], MegaPlugin.MegaProvider.BuildNodeLookups(new object[] { d }), this);
                    if (GetSubFolders() != null) GetSubFolders().Add(newFolder);
                }
                return true;
            } catch {
                // Any exception while encrypting, sending or parsing is reported as false.
                return false;
            }
        }

        public override Results2.Result Rename(string newName) {
            if (parentFolder2 == null) {
                return false;
            }
            try {
                // The new name is encrypted with the stored node key, and the key is sent in its
                // original encoded form.
                byte[] encName = Crypto.CryptoUtils.EncryptAttributes("MEGA{\"n\": \"" + newName + "\"}", nodeKey);
                string returnData = "[{\"a\":\"a\",\"n\":\"" + Id + "\", \"attr\":\"" + Utilities2.Base64Helper.ToBase64(encName) + "\", \"key\":\"" + encodedKey + "\" }]";
                string r = ((MegaPlugin.MegaProvider)GetHost()).SendApiRequest(returnData);
                if (!r.StartsWith("-") && !r.StartsWith("[-")) {
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    ser.MaxJsonLength = int.MaxValue;
                    object o = ser.DeserializeObject(r);
                    // If the response carries a node it is parsed again with ExtractIndex;
                    // otherwise the cached name is set directly.
                    try {
                        Dictionary<string, object> d = ((object[])o)[0] as Dictionary<string, object>;
                        if (d != null) {
                            ExtractIndex(d);
                        } else {
                            Name = newName;
                        }
                    } catch {
                        Name = newName;
                    }
                    return true;
                }
                return false;
            } catch (Exception e) {
                return new Errors.FailureResult(e.Message);
            }
        }

        public override void Save() {
            try {
                // Opens the service's web page in the default browser and ignores any failure.
                System.Diagnostics.Process.Start("http://mega.co.nz/");
            } catch {
            }
        }

        public override string GetDisplayName() {
            // Always returns an empty string.
            return ""; 
        }
    }
}
