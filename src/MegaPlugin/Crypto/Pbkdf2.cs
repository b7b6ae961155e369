// The v2 log-in's key derivation (missing from the first commit): PBKDF2 with HMAC-SHA512, as MEGA uses, from .NET.
using System.Security.Cryptography;

namespace KeyDerivation
{
    public static class Pbkdf2
    {
        public static byte[] DeriveKey(int length, byte[] password, byte[] salt, int iterations)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA512))
            {
                return pbkdf2.GetBytes(length);
            }
        }
    }
}
