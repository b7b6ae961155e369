/*
 * Binds the generic async result base to byte arrays for uploads, forwarding callback and state.
 */
using System;

namespace Async.Upload.Bytes
{
    class UploadBytesResult : Async.AsyncResultBase<byte[]>
    {
        public UploadBytesResult(AsyncCallback callback, Object state)
            : base(callback, state)
        {
        }
    }
}
