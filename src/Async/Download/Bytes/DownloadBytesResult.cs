/*
 * Binds the generic async result base to byte arrays, forwarding callback and state unchanged.
 */
using System;

namespace Async.Download.Bytes
{
    class DownloadBytesResult : Async.AsyncResultBase<byte[]>
    {
        public DownloadBytesResult(AsyncCallback callback, Object state)
            : base(callback, state)
        {
        }
    }
}
