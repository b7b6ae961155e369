// The MEGA crypto helpers that the Mega provider calls (missing from the first commit): AES-128 from .NET for the keys (ECB)
// and the node attributes (CBC, zero IV), the legacy password key (prepare_key, stringhash), the account's RSA private key
// and the raw RSA decryption of the session id (BouncyCastle: .NET has no RSA without padding), and the file MACs.
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Utilities2;

namespace Crypto
{
    public static class CryptoUtils
    {
        internal static ICryptoTransform Aes(byte[] key, bool encrypt, CipherMode mode = CipherMode.ECB)
        {
            var aes = System.Security.Cryptography.Aes.Create();
            aes.Mode = mode;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            aes.IV = new byte[16];
            return encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            using (transform) return transform.TransformFinalBlock(data, 0, data.Length);
        }

        // A node, share or master key (base64url), AES-ECB encrypted with the key above it.
        public static byte[] DecryptKey(string key, byte[] parentKey) => DecryptKey(Base64Helper.FromBase64(key), parentKey);

        public static byte[] DecryptKey(byte[] key, byte[] parentKey) => Transform(Aes(parentKey, false), key);

        public static byte[] EncryptKey(byte[] key, byte[] parentKey) => Transform(Aes(parentKey, true), key);

        // The legacy password key: the 16-byte blocks of the password encrypt a fixed value 65536 times.
        public static byte[] PrepareKey(byte[] password)
        {
            byte[] key = { 0x93, 0xC4, 0x67, 0xE3, 0x7D, 0xB0, 0xC7, 0xA4, 0xD1, 0xBE, 0x3F, 0x81, 0x01, 0x52, 0xCB, 0x56 };
            var rounds = new ICryptoTransform[(password.Length + 15) / 16];
            for (int i = 0; i < rounds.Length; i++)
            {
                byte[] part = new byte[16];
                Buffer.BlockCopy(password, i * 16, part, 0, Math.Min(16, password.Length - i * 16));
                rounds[i] = Aes(part, true);
            }
            byte[] next = new byte[16];
            for (int r = 0; r < 0x10000; r++)
            {
                foreach (ICryptoTransform round in rounds)
                {
                    round.TransformBlock(key, 0, 16, next, 0);
                    Buffer.BlockCopy(next, 0, key, 0, 16);
                }
            }
            foreach (ICryptoTransform round in rounds) round.Dispose();
            return key;
        }

        // The legacy user hash: the e-mail folded into 16 bytes, encrypted 16384 times with the password key; words 0 and 2.
        public static string StringHash(string text, byte[] key)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            byte[] hash = new byte[16], next = new byte[16];
            for (int i = 0; i < bytes.Length; i++) hash[i % 16] ^= bytes[i];
            using (ICryptoTransform aes = Aes(key, true))
            {
                for (int r = 0; r < 0x4000; r++)
                {
                    aes.TransformBlock(hash, 0, 16, next, 0);
                    Buffer.BlockCopy(next, 0, hash, 0, 16);
                }
            }
            byte[] result = new byte[8];
            Buffer.BlockCopy(hash, 0, result, 0, 4);
            Buffer.BlockCopy(hash, 8, result, 4, 4);
            return Base64Helper.ToBase64(result);
        }

        // A file's 32-byte key gives its 16-byte AES key as k[0..3] xor k[4..7]; a folder's key is used as it is.
        private static byte[] AesKey(byte[] key)
        {
            if (key.Length < 32) return key;
            byte[] result = new byte[16];
            for (int i = 0; i < 16; i++) result[i] = (byte)(key[i] ^ key[i + 16]);
            return result;
        }

        public static string DecryptAttributes(string attributes, string key) => DecryptAttributes(Base64Helper.FromBase64(attributes), Base64Helper.FromBase64(key));

        public static string DecryptAttributes(byte[] attributes, byte[] key)
        {
            return Encoding.UTF8.GetString(Transform(Aes(AesKey(key), false, CipherMode.CBC), attributes)).TrimEnd('\0');
        }

        public static byte[] EncryptAttributes(string attributes, byte[] key)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(attributes);
            Array.Resize(ref bytes, (bytes.Length + 15) / 16 * 16);
            return Transform(Aes(AesKey(key), true, CipherMode.CBC), bytes);
        }

        public static byte[] GenerateRandomKey() => RandomBytes(16);

        internal static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (var random = new RNGCryptoServiceProvider()) random.GetBytes(bytes);
            return bytes;
        }

        // The account's RSA private key: p, q, d and u as MPIs, AES-ECB encrypted with the master key.
        public static BigNumber[] DecryptRsaPrivateKey(byte[] privateKey, byte[] masterKey)
        {
            byte[] plain = DecryptKey(privateKey, masterKey);
            var numbers = new BigNumber[4];
            int offset = 0;
            for (int i = 0; i < 4; i++)
            {
                int length = ((plain[offset] << 8 | plain[offset + 1]) + 7) / 8;
                numbers[i] = new BigNumber(new BigInteger(1, plain, offset + 2, length));
                offset += 2 + length;
            }
            return numbers;
        }

        // Raw RSA (no padding): m^d mod pq, as unsigned big-endian bytes.
        public static byte[] RsaDecrypt(BigNumber m, BigNumber p, BigNumber q, BigNumber d)
        {
            var rsa = new RsaEngine();
            rsa.Init(false, new RsaKeyParameters(true, p.Value.Multiply(q.Value), d.Value));
            byte[] input = m.Value.ToByteArrayUnsigned();
            return rsa.ProcessBlock(input, 0, input.Length);
        }

        // A file's 32-byte key: the AES key, the meta-MAC (k[6], k[7]) and the CTR counter's start (nonce k[4], k[5], then 0).
        public static void SplitFileKey(byte[] fileKey, out byte[] key, out byte[] metaMac, out byte[] iv)
        {
            key = AesKey(fileKey);
            iv = new byte[16];
            Buffer.BlockCopy(fileKey, 16, iv, 0, 8);
            metaMac = new byte[8];
            Buffer.BlockCopy(fileKey, 24, metaMac, 0, 8);
        }

        // Big-endian 32-bit words, as MEGA's keys are written.
        public static int[] ToInt32Array(byte[] bytes)
        {
            int[] words = new int[(bytes.Length + 3) / 4];
            for (int i = 0; i < bytes.Length; i++) words[i / 4] |= bytes[i] << (24 - i % 4 * 8);
            return words;
        }

        public static byte[] ToByteArray(int[] words)
        {
            byte[] bytes = new byte[words.Length * 4];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(words[i / 4] >> (24 - i % 4 * 8));
            return bytes;
        }
    }

    // A big integer of the RSA key (BouncyCastle's).
    public class BigNumber
    {
        internal BigInteger Value { get; }

        internal BigNumber(BigInteger value)
        {
            Value = value;
        }
    }

    // The MACs of a file's plaintext: a CBC-MAC per chunk (128 KiB, 256 KiB, ... up to 1 MiB, then 1 MiB each), started
    // from the nonce twice; the chunk MACs CBC-MAC'd from zero give the 8-byte meta-MAC (words 0^1 and 2^3).
    internal class FileMac
    {
        private readonly ICryptoTransform aes;
        private readonly byte[] start = new byte[16], mac = new byte[16], meta = new byte[16], block = new byte[16];
        private int filled;
        private long position, chunkEnd, chunkSize = 0x20000;

        public FileMac(byte[] key, byte[] nonce)
        {
            aes = CryptoUtils.Aes(key, true);
            Buffer.BlockCopy(nonce, 0, start, 0, 8);
            Buffer.BlockCopy(nonce, 0, start, 8, 8);
            Buffer.BlockCopy(start, 0, mac, 0, 16);
            chunkEnd = chunkSize;
        }

        public void Update(byte[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                block[filled++] ^= data[i];
                position++;
                if (filled == 16) Block();
                if (position == chunkEnd) EndChunk();
            }
        }

        private void Block()
        {
            for (int i = 0; i < 16; i++) block[i] ^= mac[i];
            aes.TransformBlock(block, 0, 16, mac, 0);
            Array.Clear(block, 0, 16);
            filled = 0;
        }

        private void EndChunk()
        {
            if (filled > 0) Block();
            for (int i = 0; i < 16; i++) block[i] = (byte)(meta[i] ^ mac[i]);
            aes.TransformBlock(block, 0, 16, meta, 0);
            Array.Clear(block, 0, 16);
            Buffer.BlockCopy(start, 0, mac, 0, 16);
            if (chunkSize < 0x100000) chunkSize += 0x20000;
            chunkEnd += chunkSize;
        }

        public byte[] MetaMac()
        {
            if (position != chunkEnd - chunkSize) EndChunk(); // the last chunk, unless it ended on its boundary
            byte[] result = new byte[8];
            for (int i = 0; i < 4; i++)
            {
                result[i] = (byte)(meta[i] ^ meta[i + 4]);
                result[i + 4] = (byte)(meta[i + 8] ^ meta[i + 12]);
            }
            return result;
        }
    }
}
