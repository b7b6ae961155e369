using System;

namespace Async
{
    // Added: the base of the byte and text download/upload results; keeps the caller's callback and state.
    abstract class AsyncResultBase<T>
    {
        protected readonly AsyncCallback callback;
        protected readonly Object state;

        protected AsyncResultBase(AsyncCallback callback, Object state)
        {
            this.callback = callback;
            this.state = state;
        }
    }
}
