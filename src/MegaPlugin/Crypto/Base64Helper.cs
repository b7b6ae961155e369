// MEGA's encodings (missing from the first commit): base64url without padding, MPI numbers, sub-arrays and Unix times.
using System;
using Crypto;
using Org.BouncyCastle.Math;

namespace Utilities2
{
    public static class Base64Helper
    {
        // Reads base64url or standard base64, with or without padding.
        public static byte[] FromBase64(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/').TrimEnd('=');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }

        public static string ToBase64(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // A multi-precision integer: its length in bits (2 bytes, big-endian), then its bytes.
        public static BigNumber FromMpi(byte[] data)
        {
            return new BigNumber(new BigInteger(1, data, 2, ((data[0] << 8 | data[1]) + 7) / 8));
        }

        public static byte[] SubArray(byte[] data, int length, int offset)
        {
            byte[] result = new byte[length];
            Buffer.BlockCopy(data, offset, result, 0, length);
            return result;
        }

        public static DateTime UnixTimeToDateTime(int seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
    }
}
