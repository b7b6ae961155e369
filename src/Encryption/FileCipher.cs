// The cipher of the ".cloudencoded" files and names (missing from the first commit): AES-256 in counter mode,
// keyed from the account's password the way SingleFileDownloadTask derives it.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Encryption
{
    public class FileCipher
    {
        private readonly ICryptoTransform aes;
        private readonly byte[] counter;
        private readonly byte[] keystream = new byte[16];
        private int used = 16;

        public FileCipher(byte[] key, byte[] iv)
        {
            var algorithm = Aes.Create();
            algorithm.Mode = CipherMode.ECB;
            algorithm.Padding = PaddingMode.None;
            aes = algorithm.CreateEncryptor(key, null);
            counter = (byte[])iv.Clone();
        }

        public static FileCipher ForPassword(string password)
        {
            byte[] key = new PasswordDeriveBytes(password, Encoding.ASCII.GetBytes("SALT_PLACEHOLDER")).GetBytes(32);
            return new FileCipher(key, new byte[] { key[2], key[1], key[4], key[3], key[5], key[6], key[7], key[8], 0, 0, 0, 0, 0, 0, 0, 0 });
        }

        // Encrypts or decrypts (the same operation), going on from where the last call stopped.
        public byte[] Transform(byte[] data)
        {
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                if (used == 16)
                {
                    aes.TransformBlock(counter, 0, 16, keystream, 0);
                    for (int j = 15; j >= 0 && ++counter[j] == 0; j--) { }
                    used = 0;
                }
                result[i] = (byte)(data[i] ^ keystream[used++]);
            }
            return result;
        }
    }

    public static class NameDecoder
    {
        public static string Encode(string name, string password)
        {
            return Convert.ToBase64String(FileCipher.ForPassword(password).Transform(Encoding.UTF8.GetBytes(name)));
        }

        public static string Decrypt(string encoded, string password)
        {
            return Encoding.UTF8.GetString(FileCipher.ForPassword(password).Transform(Convert.FromBase64String(encoded)));
        }
    }
}
