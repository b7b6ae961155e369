using System.IO;
using System.ComponentModel;
using Events;
using Progress;

namespace Download2
{
    /// <summary>
    /// Base class to be implemented by various download types
    /// </summary>
    public abstract class StreamTransfer
    {
        #region Protected Members

        protected Stream InputStream;

        protected long Position;

        protected string DestinationPath;

        #endregion

        #region Public Events

        public event AsyncCompletedEventHandler Completed;

        public event ProgressHandler ProgressChanged;

        #endregion

        #region Protected Methods

        /// <summary>
        /// Sends event handler to upstream notified handlers that download
        /// has completed
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnCompleted(AsyncCompletedEventArgs e)
        {
            if (Completed != null)
                Completed(this, e);
        }

        /// <summary>
        /// Sends event handler to upstream notified handlers that download progress
        /// has changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected virtual void OnProgressChanged(object sender, ProgressEventArgs args)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, args);
        }

        protected virtual void LogProgress(int downloaded)
        {
            AppSettings.BandwidthThrottle.GetInstance().Throttle(downloaded);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Method must be implemented by inheriting classes.
        /// </summary>
        /// <param name="output"></param>
        /// <param name="rangeStart"></param>
        /// <returns></returns>
        public abstract bool Transfer(Stream output, long rangeStart);

        /// <summary>
        /// Necessary method to cancel an in-progress asynchornous download
        /// </summary>
        public abstract void Cancel();

        #endregion
    }
}
