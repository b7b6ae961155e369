// Stand-in for GalaSoft MvvmLight (not served by any registry): only the members CydeTro calls.
using System;
using System.Windows.Threading;

namespace GalaSoft.MvvmLight.Threading
{
    /// <summary>Remembers the UI thread's dispatcher and runs actions on it.</summary>
    public static class DispatcherHelper
    {
        public static Dispatcher UIDispatcher { get; private set; }

        /// <summary>Call on the UI thread: takes that thread's dispatcher.</summary>
        public static void Initialize()
        {
            if (UIDispatcher == null || !UIDispatcher.Thread.IsAlive) UIDispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>Runs the action now when there is no UI dispatcher or we are on its thread, else queues it there.</summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            if (action == null) return;
            var dispatcher = UIDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }
    }
}
