// Small shared types of CydeTro, missing from the first commit.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace HashedFiles
{
    public interface HashedFile
    {
        Identity.ScopedKey GetKeyForScope(Hashing.HashAlgorithm algorithm);
    }
}

namespace Collections2
{
    public class ObservableList<T> : ObservableCollection<T>
    {
    }
}

namespace LogEntries
{
    public class LogEntry
    {
        public Logging.AppLogger.LogLevel Level { get; }
        public string Message { get; }
        public DateTime Time { get; } = DateTime.Now;

        public LogEntry(Logging.AppLogger.LogLevel level, string message)
        {
            Level = level;
            Message = message;
        }
    }
}
