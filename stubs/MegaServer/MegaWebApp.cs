// Stands in for another MEGA client (the web app), which CydeTro is not: the account's sign-up (its keys made and
// encrypted on the client side), folders and files added and read as that client encrypts them, and a public link
// opened. Written apart from CydeTro's crypto, on BouncyCastle, so that the tests check CydeTro against MEGA's formats.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace MegaServer
{
    public class MegaWebApp
    {
        private readonly MegaApiServer server;
        private readonly byte[] masterKey;
        public string User { get; }

        private MegaWebApp(MegaApiServer server, string user, byte[] masterKey)
        {
            this.server = server;
            User = user;
            this.masterKey = masterKey;
        }

        private static byte[] Random(int count)
        {
            byte[] data = new byte[count];
            new SecureRandom().NextBytes(data);
            return data;
        }

        private static byte[] Ecb(byte[] key, byte[] data, bool encrypt)
        {
            var aes = new AesEngine();
            aes.Init(encrypt, new KeyParameter(key));
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 16) aes.ProcessBlock(data, i, result, i);
            return result;
        }

        private static byte[] Cbc(byte[] key, byte[] data, bool encrypt)
        {
            IBufferedCipher cbc = new BufferedBlockCipher(new CbcBlockCipher(new AesEngine()));
            cbc.Init(encrypt, new ParametersWithIV(new KeyParameter(key), new byte[16]));
            return cbc.DoFinal(data);
        }

        private static byte[] Ctr(byte[] key, byte[] nonce, byte[] data)
        {
            IBufferedCipher ctr = new BufferedBlockCipher(new SicBlockCipher(new AesEngine()));
            ctr.Init(true, new ParametersWithIV(new KeyParameter(key), nonce.Concat(new byte[8]).ToArray()));
            return ctr.DoFinal(data);
        }

        private static byte[] Mpi(BigInteger n)
        {
            byte[] bytes = n.ToByteArrayUnsigned();
            return new[] { (byte)(n.BitLength >> 8), (byte)n.BitLength }.Concat(bytes).ToArray();
        }

        // The sign-up: a random master key encrypted with the password key (v2: PBKDF2-SHA512 of the password's UTF-8
        // bytes; v1: MEGA's prepare_key and e-mail hash), an RSA key pair whose private half is encrypted with the master key.
        public static MegaWebApp SignUp(MegaApiServer server, string user, string password, int version)
        {
            byte[] master = Random(16), passwordKey, salt = null;
            string hash;
            if (version == 2)
            {
                salt = Random(32);
                var pbkdf2 = new Pkcs5S2ParametersGenerator(new Sha512Digest());
                pbkdf2.Init(Encoding.UTF8.GetBytes(password), salt, 100000);
                byte[] derived = ((KeyParameter)pbkdf2.GenerateDerivedMacParameters(256)).GetKey();
                passwordKey = derived.Take(16).ToArray();
                using (var sha = SHA256.Create()) hash = MegaApiServer.Base64Url(sha.ComputeHash(derived.Skip(16).ToArray()));
            }
            else
            {
                byte[] words = Encoding.UTF8.GetBytes(password);
                words = words.Concat(new byte[(16 - words.Length % 16) % 16]).ToArray();
                passwordKey = new byte[] { 0x93, 0xC4, 0x67, 0xE3, 0x7D, 0xB0, 0xC7, 0xA4, 0xD1, 0xBE, 0x3F, 0x81, 0x01, 0x52, 0xCB, 0x56 };
                for (int r = 0; r < 0x10000; r++)
                    for (int j = 0; j < words.Length; j += 16) passwordKey = Ecb(words.Skip(j).Take(16).ToArray(), passwordKey, true);
                byte[] h = new byte[16];
                byte[] mail = Encoding.UTF8.GetBytes(user.ToLowerInvariant());
                for (int i = 0; i < mail.Length; i++) h[i % 16] ^= mail[i];
                for (int r = 0; r < 0x4000; r++) h = Ecb(passwordKey, h, true);
                hash = MegaApiServer.Base64Url(h.Take(4).Concat(h.Skip(8).Take(4)).ToArray());
            }
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var pair = generator.GenerateKeyPair();
            var rsa = (RsaPrivateCrtKeyParameters)pair.Private;
            byte[] privk = Mpi(rsa.P).Concat(Mpi(rsa.Q)).Concat(Mpi(rsa.Exponent)).Concat(Mpi(rsa.QInv)).ToArray();
            privk = privk.Concat(new byte[(16 - privk.Length % 16) % 16]).ToArray();
            server.AddAccount(user, version, salt == null ? null : MegaApiServer.Base64Url(salt), hash, MegaApiServer.Base64Url(Ecb(passwordKey, master, true)),
                MegaApiServer.Base64Url(Ecb(master, privk, true)), rsa.Modulus, rsa.PublicExponent);
            return new MegaWebApp(server, user, master);
        }

        private static string Attributes(string name, byte[] key)
        {
            byte[] data = Encoding.UTF8.GetBytes("MEGA{\"n\":\"" + name + "\"}");
            return MegaApiServer.Base64Url(Cbc(key, data.Concat(new byte[(16 - data.Length % 16) % 16]).ToArray(), true));
        }

        public string AddFolder(string parent, string name)
        {
            byte[] key = Random(16);
            return server.Put(User, parent, 1, Attributes(name, key), MegaApiServer.Base64Url(Ecb(masterKey, key, true)), null).Handle;
        }

        public string AddFile(string parent, string name, byte[] content)
        {
            byte[] key = Random(16), nonce = Random(8);
            byte[] mac = MetaMac(key, nonce, content);
            byte[] fileKey = key.Select((b, i) => (byte)(b ^ (i < 8 ? nonce[i] : mac[i - 8]))).Concat(nonce).Concat(mac).ToArray();
            return server.Put(User, parent, 0, Attributes(name, key), MegaApiServer.Base64Url(Ecb(masterKey, fileKey, true)), Ctr(key, nonce, content)).Handle;
        }

        // MEGA's chunk MACs (CBC-MAC per chunk of 128 KiB, 256 KiB, ... 1 MiB, 1 MiB ...) folded into the 8-byte meta-MAC.
        private static byte[] MetaMac(byte[] key, byte[] nonce, byte[] content)
        {
            var aes = new AesEngine();
            aes.Init(true, new KeyParameter(key));
            byte[] meta = new byte[16];
            for (long start = 0, size = 0x20000; start < content.Length; start += size, size = Math.Min(size + 0x20000, 0x100000))
            {
                byte[] mac = nonce.Concat(nonce).ToArray();
                for (long b = start; b < Math.Min(start + size, content.Length); b += 16)
                {
                    for (long i = b; i < Math.Min(b + 16, Math.Min(start + size, content.Length)); i++) mac[i - b] ^= content[i];
                    aes.ProcessBlock(mac, 0, mac, 0);
                }
                for (int i = 0; i < 16; i++) meta[i] ^= mac[i];
                aes.ProcessBlock(meta, 0, meta, 0);
            }
            return Enumerable.Range(0, 8).Select(i => (byte)(meta[i % 4 + i / 4 * 8] ^ meta[i % 4 + i / 4 * 8 + 4])).ToArray();
        }

        private byte[] NodeKey(MegaApiServer.Node node) => Ecb(masterKey, MegaApiServer.FromBase64Url(node.Key.Substring(node.Key.IndexOf(':') + 1)), false);

        private static byte[] AesKey(byte[] key) => key.Length == 16 ? key : key.Take(16).Select((b, i) => (byte)(b ^ key[i + 16])).ToArray();

        // The node's name, from its attributes decrypted with its key under the master key.
        public string Name(MegaApiServer.Node node)
        {
            string text = Encoding.UTF8.GetString(Cbc(AesKey(NodeKey(node)), MegaApiServer.FromBase64Url(node.Attributes), false)).TrimEnd('\0');
            return text.StartsWith("MEGA{") ? (string)((System.Collections.Generic.Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(text.Substring(4)))["n"] : null;
        }

        public byte[] Read(MegaApiServer.Node node) => Decrypt(node, NodeKey(node));

        // A public link https://mega.co.nz/#!<link handle>!<file key>: the node it names, read with the key it carries.
        public byte[] Open(string link)
        {
            string[] parts = link.Substring(link.IndexOf("#!") + 2).Split('!');
            return Decrypt(server.FindLink(parts[0]), MegaApiServer.FromBase64Url(parts[1]));
        }

        // The content decrypted; its MAC must be the one in the file key.
        private static byte[] Decrypt(MegaApiServer.Node node, byte[] fileKey)
        {
            byte[] key = AesKey(fileKey), nonce = fileKey.Skip(16).Take(8).ToArray();
            byte[] plain = Ctr(key, nonce, node.Data);
            if (!MetaMac(key, nonce, plain).SequenceEqual(fileKey.Skip(24))) throw new CryptographicException("MAC mismatch");
            return plain;
        }
    }
}
