// Base of UserProfile: a named set of string values (missing from the first commit).
using System.Collections.Generic;

namespace Storage2
{
    internal abstract class ProfileStorage
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        protected string GetValue(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        protected void SetValue(string key, string value)
        {
            values[key] = value;
        }
    }
}
