/*
 * Write accepts a message and discards it, because its body is empty.
 */
using System.Security.Cryptography;
using System.Web;

namespace Utilities3
{
    class DebugLog
    {
        #region i/n/t/e/r/n/a/l
        internal static void Write(string message)
        {
        }
        #endregion
    }
}
