// Delegates and event arguments of CydeTro, missing from the first commit.
namespace Folders
{
    public delegate void IconLoadedHandler(Core.StorageNode node, bool flag, object data);
}

namespace StatusEvents
{
    public delegate void ChildStatusHandler(Folders.Folder folder, object sender, bool success);
}

namespace ExplorerEvents
{
    public delegate void ExplorerRefreshHandler();
    public delegate void ExplorerIndexChangedHandler(int index);
}

namespace Events
{
    public delegate void ProgressHandler(object sender, Progress.ProgressEventArgs e);
    public delegate void ProgressEventHandler(object sender, Progress.ProgressEventArgs e);
}

namespace App.TaskTree
{
    public delegate void TasksChangedHandler(int count);
}

namespace LogEvents
{
    public delegate void LogEventHandler(Logging.AppLogger.LogLevel level, string message);
}

namespace Progress
{
    public class ProgressEventArgs : System.EventArgs
    {
        public long BytesReceived { get; }
        public long TotalBytes { get; }
        public long SessionBytes { get; }
        public int ProgressPercentage { get; }

        public ProgressEventArgs(long done, double total, long session)
        {
            BytesReceived = done;
            TotalBytes = (long)total;
            SessionBytes = session;
            ProgressPercentage = total > 0 ? (int)(100.0 * done / total) : 0;
        }
    }
}
