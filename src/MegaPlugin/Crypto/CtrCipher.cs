// AES-128 in counter mode (missing from the first commit), the cipher of MEGA's file content: the counter block is
// the 8-byte nonce then the 64-bit big-endian block number. Encrypting and decrypting are the same keystream xor;
// successive calls go on where the last one stopped.
using System;
using System.Security.Cryptography;
using Crypto;

namespace Ciphers
{
    public class CtrCipher
    {
        private readonly ICryptoTransform aes;
        private readonly byte[] nonce = new byte[8];
        private long position;

        public CtrCipher(byte[] key, byte[] iv)
        {
            aes = CryptoUtils.Aes(key, true);
            Buffer.BlockCopy(iv, 0, nonce, 0, 8);
        }

        public byte[] Decrypt(byte[] data)
        {
            long first = position / 16;
            int skip = (int)(position % 16);
            int blocks = (skip + data.Length + 15) / 16;
            byte[] counters = new byte[blocks * 16], stream = new byte[blocks * 16];
            for (int b = 0; b < blocks; b++)
            {
                Buffer.BlockCopy(nonce, 0, counters, b * 16, 8);
                long n = first + b;
                for (int i = 0; i < 8; i++) counters[b * 16 + 15 - i] = (byte)(n >> (8 * i));
            }
            if (blocks > 0) aes.TransformBlock(counters, 0, counters.Length, stream, 0);
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++) result[i] = (byte)(data[i] ^ stream[skip + i]);
            position += data.Length;
            return result;
        }
    }
}
