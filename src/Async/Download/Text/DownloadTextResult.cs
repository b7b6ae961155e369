/*
 * Binds the generic async result base to strings, forwarding callback and state unchanged.
 */
using System;

namespace Async.Download.Text
{
    class DownloadTextResult : Async.AsyncResultBase<string>
    {
        public DownloadTextResult(AsyncCallback callback, Object state)
            : base(callback, state)
        {
        }
    }
}
