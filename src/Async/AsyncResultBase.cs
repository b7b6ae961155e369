using System;

namespace Async
{
    // Added: the base of the byte and text download/upload results, with the constructor they call.
    abstract class AsyncResultBase<T>
    {
        protected AsyncResultBase(AsyncCallback callback, Object state)
        {
        }
    }
}
