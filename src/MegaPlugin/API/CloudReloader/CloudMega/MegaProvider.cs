/*
 * Implements a Mega cloud storage provider that logs in, keeps a session, loads the account's file
 * tree and searches it by name. Every server call goes through SendApiRequest, which posts a JSON
 * command array and retries on timeouts, server errors and some negative error codes. Connect
 * reads stored credentials from the AccountInfo and calls Login, or shows a login dialog if that
 * fails. Login sets the session id and master key that later requests use. Initialize must run
 * after a successful Connect: it fetches the node list, stores node keys in the shared nodeKeys
 * map and builds the single root folder that GetRootNode and Search read from Children[0].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Accounts;
using App.Labels;
using App.Metadata;
using CloudSearch;
using Core;
using Crypto;
using Http;
using KeyDerivation;
using Logging;
using MegaHttp;
using MegaStorage;
using Folders;
using Utilities2;
using Capabilities;

namespace MegaPlugin
{
    [Note("Mega")]
    [Tag("Mega plugin")]
    public class MegaProvider : CloudDrive2
    {
        /// <summary>
        /// Sent as the sid query parameter when not empty; Login clears it to an empty string when
        /// a stored session no longer answers.
        /// </summary>
        private string sessionId;

        private byte[] masterKey;

        /// <summary>
        /// Starts at a random value in the constructor and goes up by one on each SendApiRequest
        /// call, not on each retry, because retries reuse the same id.
        /// </summary>
        private int sequenceNumber;

        private string userName;

        /// <summary>
        /// Remembers the last error code for which a reconnect was tried, so a repeated -15 is
        /// returned instead of looping through reconnects.
        /// </summary>
        private int lastErrorCode;

        /// <summary>
        /// Maps a node handle to its key string as received in the "ok" list; the first key stored
        /// for a handle is kept.
        /// </summary>
        private Dictionary<string, string> nodeKeys;

        internal byte[] GetMasterKey()
        {
            return masterKey;
        }

        private void SetMasterKey(byte[] a)
        {
            masterKey = a;
        }

        public Dictionary<string, string> GetNodeKeys()
        {
            return nodeKeys;
        }

        private void SetNodeKeys(Dictionary<string, string> value)
        {
            nodeKeys = value;
        }

        /// <summary>
        /// Reconnects through Connect with the current session when the cached id is empty, then
        /// returns whatever id that attempt left behind.
        /// </summary>
        internal string GetSessionId()
        {
            if (sessionId.Length > 0)
            {
                return sessionId;
            }
            Connect(GetSession());
            return sessionId;
        }

        public override void Disconnect(AccountInfo a)
        {
        }

        public MegaProvider()
        {
            Name = "Mega";
            SetThumbnail(CloudMega.Properties.Resources.MegaIcon());
            SetThumbnailLarge(CloudMega.Properties.Resources.MegaIconLarge());
            SetPreviewImage(CloudMega.Properties.Resources.MegaPreview());
            Random random = new Random();
            sequenceNumber = random.Next();
            SetNodeKeys(new Dictionary<string, string>());
        }

        /// <summary>
        /// Returns the raw response text, or the error code as a string such as "-9" when the reply
        /// starts with a negative number. Retries reuse one counter: on a timeout or HTTP 500 it
        /// retries while the counter is below 10, and on -3, -6 or -18 until it reaches 13. Other
        /// web errors leave the text empty, which matches no error code and is returned as "".
        /// </summary>
        public string SendApiRequest(string a)
        {
            try
            {
                sequenceNumber++;
                int num = 0;
                while (true)
                {
                    if (num > 0)
                    {
                        // For any count of 1 or more, Math.Pow gives at least 2, so Math.Min caps
                        // the factor at 2 and each retry waits 1000 ms.
                        Thread.Sleep(Math.Min((int)Math.Pow(2.0, num), 2) * 500);
                    }
                    string text = "";
                    bool retry = false;
                    using (MegaWebClient client = new MegaWebClient())
                    {
                        try
                        {
                            client.Headers.Add(HttpRequestHeader.UserAgent, JsonEncoder.GetAppName() + " " + JsonEncoder.Version);
                            text = client.UploadString("https://g.api.mega.co.nz/cs?id=" + sequenceNumber.ToString() + ((!string.IsNullOrEmpty(sessionId)) ? ("&sid=" + sessionId) : ""), a);
                        }
                        catch (WebException ex)
                        {
                            if (ex.Status == WebExceptionStatus.Timeout)
                            {
                                num++;
                                retry = num < 10;
                            }
                            else if (((ex.Response as HttpWebResponse)?.StatusCode).GetValueOrDefault(HttpStatusCode.OK) == HttpStatusCode.InternalServerError)
                            {
                                num++;
                                retry = num < 10;
                            }
                        }
                    }
                    if (retry)
                    {
                        continue;
                    }
                    // Matches a negative number at the very start or just after a "[" bracket, so
                    // both a bare "-3" and "[-3]" are read as error code -3.
                    Match match = Regex.Match(text, "(^|\\[)(\\-\\d+)", RegexOptions.Singleline);
                    if (match == null || !match.Success)
                    {
                        return text;
                    }
                    int num2 = int.Parse(match.Result("${2}"));
                    switch (num2)
                    {
                        case -3:
                        case -18:
                        case -6:
                            num++;
                            if (num >= 13)
                            {
                                return text;
                            }
                            continue;
                        case -15:
                            // After an expired-session code, tries one reconnect with the stored
                            // account and sends the same request again. If -15 comes back again,
                            // lastErrorCode already holds it and the code is returned.
                            if (lastErrorCode != num2)
                            {
                                lastErrorCode = num2;
                                if (Connect(GetSession()))
                                {
                                    continue;
                                }
                                throw new Exception("Login error");
                            }
                            break;
                    }
                    return num2.ToString();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Creates a fresh AccountInfo tagged with the provider name, then returns it only if
        /// Connect succeeds; otherwise returns null.
        /// </summary>
        public override AccountInfo OpenSession()
        {
            SetSession(new AccountInfo());
            GetSession().Provider = "Mega";
            if (Connect(GetSession()))
            {
                return GetSession();
            }
            return null;
        }

        /// <summary>
        /// Reverses the four bytes of a 32-bit value, so 0x11223344 becomes 0x44332211.
        /// </summary>
        private static uint SwapBytes(uint v)
        {
            return ((v & 0xFF) << 24) + ((v & 0xFF00) << 8) + ((v & 0xFF0000) >> 8) + ((v & 0xFF000000u) >> 24);
        }

        /// <summary>
        /// Works on a copy so the caller's array is unchanged. After each value is swapped,
        /// BlockCopy on a little-endian machine writes every int's bytes in big-endian order.
        /// </summary>
        private static byte[] ToBigEndianBytes(int[] data)
        {
            int[] array = new int[data.Length];
            Array.Copy(data, array, data.Length);
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = (int)SwapBytes((uint)array[i]);
            }
            byte[] array2 = new byte[array.Length * 4];
            Buffer.BlockCopy(array, 0, array2, 0, array2.Length);
            return array2;
        }

        /// <summary>
        /// Packs four characters into each int, first character in the highest byte; a partial last
        /// int is zero-padded. For example, "ab" gives 0x61620000, which comes out as the bytes 61
        /// 62 00 00.
        /// </summary>
        private byte[] StringToKeyBytes(string a)
        {
            int[] array = new int[a.Length + 3 >> 2];
            char[] array2 = a.ToCharArray();
            for (int i = 0; i < a.Length; i++)
            {
                array[i >> 2] |= array2[i] << 24 - (i & 3) * 8;
            }
            return ToBigEndianBytes(array);
        }

        /// <summary>
        /// Older login scheme: derives the password key through CryptoUtils.PrepareKey and hashes
        /// the lower-cased email with it; the key goes out in c for decrypting the master key.
        /// </summary>
        private string ComputeLegacyHash(string a, string b, out byte[] c)
        {
            byte[] passwordKey = StringToKeyBytes(b);
            c = CryptoUtils.PrepareKey(passwordKey);
            return CryptoUtils.StringHash(a.ToLowerInvariant(), c);
        }

        /// <summary>
        /// Runs PBKDF2 over the UTF-8 password and the decoded salt with 100000 iterations into 32
        /// bytes. The first 16 bytes become the password key returned in d, and the last 16 are
        /// Base64-encoded as the login hash.
        /// </summary>
        private string ComputeV2Hash(string a, string b, string c, out byte[] d)
        {
            byte[] cipherData = Base64Helper.FromBase64(c);
            byte[] array = Pbkdf2.DeriveKey(32, System.Text.Encoding.UTF8.GetBytes(b), cipherData, 100000);
            byte[] array2 = new byte[array.Length / 2];
            Buffer.BlockCopy(array, array.Length / 2, array2, 0, array2.Length);
            byte[] array3 = new byte[array.Length / 2];
            Buffer.BlockCopy(array, 0, array3, 0, array3.Length);
            d = array3;
            return Base64Helper.ToBase64(array2);
        }

        /// <summary>
        /// Leaves b null unless the server reports version "2" for this user, in which case b gets
        /// the salt. Any failure, including an error reply that does not parse, is swallowed, so
        /// Login then falls back to the legacy hash.
        /// </summary>
        private void GetSalt(string a, out string b)
        {
            b = null;
            try
            {
                string response = SendApiRequest("[{\"a\":\"us0\",\"user\":" + new JavaScriptSerializer().Serialize(a) + "}]");
                Dictionary<string, object> dictionary = ((object[])new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue
                }.DeserializeObject(response))[0] as Dictionary<string, object>;
                if (dictionary["v"].ToString() == "2")
                {
                    b = (dictionary["s"] as string);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reuses an existing session when both a session id and master key are present and a quota
        /// request still succeeds. Otherwise it hashes the credentials, sends the login command,
        /// and decrypts the master key, the RSA private key and finally the session id. It then
        /// saves all four values on the session. Any exception gives false.
        /// </summary>
        private bool Login(string a, string b, string c)
        {
            try
            {
                if (!string.IsNullOrEmpty(sessionId) && GetMasterKey() != null)
                {
                    if (IsOnline())
                    {
                        userName = a;
                        return true;
                    }
                    sessionId = "";
                }
                GetSalt(a, out var b2);
                byte[] a2;
                string b3 = (!string.IsNullOrEmpty(b2)) ? ComputeV2Hash(a, b, b2, out a2) : ComputeLegacyHash(a, b, out a2);
                string text = "[{\"a\":\"us\",\"user\":" + new JavaScriptSerializer().Serialize(a) + ",\"uh\":\"" + b3 + "\"";
                // The mfa field is added only when a code was entered, which happens on the dialog
                // path; Connect passes null.
                if (!string.IsNullOrEmpty(c))
                {
                    text = text + ",\"mfa\":" + new JavaScriptSerializer().Serialize(c);
                }
                text += "}]";
                string a3 = SendApiRequest(text);
                // Error replies from SendApiRequest start with a minus sign, so this catches
                // rejected logins before any JSON parsing.
                if (a3.StartsWith("-"))
                {
                    AppLogger.GetInstance().WriteEntry(AppLogger.LogLevel.Normal, "Mega login error: " + a3);
                    return false;
                }
                Dictionary<string, object> dictionary = ((object[])new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue
                }.DeserializeObject(a3))[0] as Dictionary<string, object>;
                byte[] encryptedKey = Base64Helper.FromBase64(dictionary["k"] as string);
                // The master key must be set before the next line, because the RSA private key is
                // decrypted with it.
                SetMasterKey(CryptoUtils.DecryptKey(encryptedKey, a2));
                BigNumber[] array = CryptoUtils.DecryptRsaPrivateKey(Base64Helper.FromBase64(dictionary["privk"] as string), GetMasterKey());
                byte[] value = CryptoUtils.RsaDecrypt(Base64Helper.FromMpi(Base64Helper.FromBase64(dictionary["csid"] as string)), array[0], array[1], array[2]);
                sessionId = Base64Helper.ToBase64(Base64Helper.SubArray(value, 43, 0));
                GetSession().SetProperty("Mega.Login", JsonEncoder.EncodeString(a), false);
                GetSession().SetProperty("Mega.Password", JsonEncoder.EncodeString(b), false);
                GetSession().SetProperty("Mega.Ses", JsonEncoder.EncodeString(sessionId), false);
                GetSession().SetProperty("Mega.Mkey", JsonEncoder.EncodeString(Convert.ToBase64String(GetMasterKey())), false);
                GetSession().Name = a;
                userName = a;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// If available, log in using the stored information.
        /// </summary>
        public override bool Connect(AccountInfo a)
        {
            SetSession(a);
            string text = JsonEncoder.DecodeString(a.GetStringProperty("Mega.Login", ""));
            string b = JsonEncoder.DecodeString(a.GetStringProperty("Mega.Password", ""));
            sessionId = JsonEncoder.DecodeString(a.GetStringProperty("Mega.Ses", ""));
            string text2 = JsonEncoder.DecodeString(a.GetStringProperty("Mega.Mkey", ""));
            if (!string.IsNullOrEmpty(text2))
            {
                SetMasterKey(Convert.FromBase64String(text2));
            }
            bool flag = false;
            if (text.Length > 0 && b.Length > 0)
            {
                flag = Login(text, b, null);
            }
            return flag || PromptLogin(text, b);
        }

        private bool PromptLogin(string a, string b)
        {
            string c = "";
            // The dialog edits a, b and c in place. Login runs only if the dialog returns true, so
            // cancelling gives false.
            return UserInterface.Dialogs2.ShowLoginDialog(ref a, ref b, ref c, CloudMega.Properties.Resources.MegaLogo(), Name + " Login", true) && Login(a, b, c);
        }

        /// <summary>
        /// Leaves Children with a single root folder on success, or null and false on most
        /// failures. An InvalidProgramException is rethrown instead. The IsOnline call refreshes
        /// the space figures, and its result is ignored.
        /// </summary>
        public override bool Initialize()
        {
            try
            {
                Children = new List<Folder>();
                IsOnline();
                string text = "[{\"a\":\"f\",\"c\":1,\"r\":1}]";
                string a = SendApiRequest(text);
                Dictionary<string, object> properties = ((object[])new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue
                }.DeserializeObject(a))[0] as Dictionary<string, object>;
                StoreNodeKeys(properties);
                List<ILookup<string, object>> lookup = BuildNodeLookups(properties["f"] as object[]);
                MegaFolder item = new MegaFolder("", userName, this, lookup);
                Children.Add(item);
            }
            catch (InvalidProgramException ex)
            {
                throw ex;
            }
            catch
            {
                Children = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns two lookups over the same node dictionaries: index 0 by handle "h", index 1 by
        /// parent handle "p". Nodes without a string value for the field are grouped under a null
        /// key.
        /// </summary>
        internal static List<ILookup<string, object>> BuildNodeLookups(object[] a)
        {
            ILookup<string, object> item = a.ToLookup((object itemProperties) => (itemProperties as Dictionary<string, object>)["p"] as string, (object itemProperties) => itemProperties);
            ILookup<string, object> item2 = a.ToLookup((object itemProperties) => (itemProperties as Dictionary<string, object>)["h"] as string, (object itemProperties) => itemProperties);
            return new List<ILookup<string, object>>
        {
            item2,
            item
        };
        }

        /// <summary>
        /// Requests the node list again only to add keys for handles not already in nodeKeys;
        /// Children is not rebuilt.
        /// </summary>
        public void RefreshNodeKeys()
        {
            string text = "[{\"a\":\"f\",\"c\":1,\"r\":1}]";
            string a = SendApiRequest(text);
            Dictionary<string, object> properties = ((object[])new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue
            }.DeserializeObject(a))[0] as Dictionary<string, object>;
            StoreNodeKeys(properties);
        }

        /// <summary>
        /// Does nothing when the reply has no "ok" entry. Handles already present keep their
        /// earlier key, so duplicates never throw.
        /// </summary>
        public void StoreNodeKeys(Dictionary<string, object> properties)
        {
            if (!properties.ContainsKey("ok"))
            {
                return;
            }
            object[] array = properties["ok"] as object[];
            foreach (Dictionary<string, object> item in array)
            {
                string key = item["h"] as string;
                if (!GetNodeKeys().ContainsKey(key))
                {
                    GetNodeKeys().Add(key, item["k"] as string);
                }
            }
        }

        /// <summary>
        /// Sends a quota request and sets total space from "mstrg" and free space as total minus
        /// "cstrg". For example, 100 total and 30 used leaves 70 available. Any error, including an
        /// error reply that does not parse, gives false.
        /// </summary>
        public override bool IsOnline()
        {
            string a = "";
            try
            {
                a = SendApiRequest("[{\"a\":\"uq\",\"strg\":1,\"xfer\":1,\"pro\":1}]");
                Dictionary<string, object> dictionary = ((object[])new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue
                }.DeserializeObject(a))[0] as Dictionary<string, object>;
                SetTotalSpace((long)dictionary["mstrg"]);
                long b = long.Parse(dictionary["cstrg"].ToString());
                Available = GetTotalSpace() - b;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The argument is ignored; the only root is the folder built by Initialize.
        /// </summary>
        internal Folder GetRootNode(string a)
        {
            return Children[0];
        }

        /// <summary>
        /// Reports true only for Search and Refresh; upload, download, folder creation, deletion
        /// and any other capability give false.
        /// </summary>
        public override bool ValidateToken(ProviderCapability a)
        {
            switch (a)
            {
                case ProviderCapability.Upload:
                case ProviderCapability.Download:
                case ProviderCapability.CreateFolder:
                case ProviderCapability.Delete:
                    return false;
                case ProviderCapability.Search:
                    return true;
                default:
                    return false;
                case ProviderCapability.Refresh:
                    return true;
            }
        }

        /// <summary>
        /// Walks the tree depth-first and matches by case-insensitive substring through ToLower. A
        /// matching folder is listed before the matches inside it. If an exception occurs partway,
        /// the matches found so far are returned.
        /// </summary>
        private List<StorageNode> FindNodes(Folder a, string b)
        {
            List<StorageNode> list = new List<StorageNode>();
            try
            {
                if (a.GetFiles() != null)
                {
                    foreach (StorageNode item in a.GetFiles())
                    {
                        if (item.Name.ToLower().Contains(b.ToLower()))
                        {
                            list.Add(item);
                        }
                    }
                }
                if (a.GetSubFolders() != null)
                {
                    foreach (Folder item2 in a.GetSubFolders())
                    {
                        if (item2.Name.ToLower().Contains(b.ToLower()))
                        {
                            list.Add(item2);
                        }
                        List<StorageNode> collection = FindNodes(item2, b);
                        list.AddRange(collection);
                    }
                }
            }
            catch
            {
                return list;
            }
            return list;
        }

        /// <summary>
        /// Searches from the root folder created by Initialize and reports all results in one call,
        /// with the second argument set to true.
        /// </summary>
        public override void Search(ResultsNotifier a)
        {
            List<StorageNode> b = FindNodes(Children[0], a.Text);
            a.RaiseResultsReady(b, true);
        }
    }
}
