/*
 * Pairs a string value with the hash algorithm scoping it; two keys are equal when both parts
 * match.
 */
using System.Collections.Generic;
using Hashing;

namespace Identity
{
    public class ScopedKey
    {
        /// <summary>
        /// Builds a new list on each call, so a caller can change the list it gets without
        /// affecting other callers.
        /// </summary>
        public static List<HashAlgorithm> GetAllScopes() => new List<HashAlgorithm> { HashAlgorithm.Generic, HashAlgorithm.LocalNetwork, HashAlgorithm.Zensano, HashAlgorithm.FTP };

        public readonly HashAlgorithm Scope;
        public readonly string Value;
        public ScopedKey(HashAlgorithm a, string b)
        {
            Scope = a;
            Value = b;
        }

        public static bool operator ==(ScopedKey a, ScopedKey b)
        {
            if (ReferenceEquals(a, b)) return true;
            // Casting to object keeps these null checks from calling this operator again.
            if ((object)a == null || (object)b == null) return false;

            return a.Scope == b.Scope && a.Value == b.Value;
        }

        public static bool operator !=(ScopedKey a, ScopedKey b)
        {
            return !(a == b);
        }
    }
}
