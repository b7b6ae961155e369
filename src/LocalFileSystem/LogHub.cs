// File hashes that FileItem computes for sync comparisons, as lowercase hex (missing from the first commit).
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Tracing
{
    internal static class LogHub
    {
        private static uint[] crcTable;

        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        private static string ComputeHash(System.Security.Cryptography.HashAlgorithm algorithm, string path)
        {
            using (algorithm)
            using (FileStream stream = File.OpenRead(path))
            {
                return ToHex(algorithm.ComputeHash(stream));
            }
        }

        public static string ComputeMd5(string path)
        {
            return ComputeHash(MD5.Create(), path);
        }

        public static string ComputeSha1(string path)
        {
            return ComputeHash(SHA1.Create(), path);
        }

        public static string ComputeSha256(string path)
        {
            return ComputeHash(SHA256.Create(), path);
        }

        // CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320), as used by zip.
        public static string ComputeCrc32(string path)
        {
            if (crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    }
                    table[i] = c;
                }
                crcTable = table;
            }
            uint crc = 0xFFFFFFFF;
            byte[] buffer = new byte[81920];
            using (FileStream stream = File.OpenRead(path))
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        crc = crcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                    }
                }
            }
            return (crc ^ 0xFFFFFFFF).ToString("x8");
        }
    }
}
