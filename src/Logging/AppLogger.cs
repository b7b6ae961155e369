/*
 * Keeps one process-wide log: recent messages go to an in-memory list, can be appended to a
 * per-day text file, and are passed to listeners through LogWritten. WriteEntry is the core path,
 * and WriteTaskEntry formats a task line and sends it through WriteEntry. LogFormatted bypasses
 * WriteEntry and writes only to the list and the listeners. The entries list is also the lock for
 * both the list and the shared file writer, and SaveToFile takes the same lock to dump the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AppSettings;
using Configuration2;
using LogEntries;
using LogEvents;
using Shared.Helpers;

namespace Logging
{
    public class AppLogger
    {
        private static readonly AppLogger instance = new AppLogger();
        /// <summary>
        /// Stays open between calls and is reopened only when the computed log path changes, so
        /// currentLogFile must name the file this writer points at.
        /// </summary>
        private StreamWriter writer;
        private string currentLogFile;

        public event LogEventHandler LogWritten;

        public List<LogEntry> entries = new List<LogEntry>();

        public static AppLogger GetInstance()
        {
            return instance;
        }

        public void CloseWriter()
        {
            if (writer != null)
            {
                writer.Close();
                writer = null;
            }
        }

        public void WriteEntry(LogLevel level, string message)
        {
            // Detail and its aliases, such as Debug, share one value, so all of them are dropped
            // here unless DetailedLog is on.
            if (level == LogLevel.Detail && !SettingsStore.GetInstance().settingsFile.GetBool("DetailedLog"))
            {
                return;
            }

            lock (entries)
            {
                try
                {
                    // FileOnly messages skip the list but can still reach the file and the event.
                    if (level != LogLevel.FileOnly)
                    {
                        // Trimming before adding holds the list at 10001 entries: with 10001
                        // present, the oldest is removed and the new one brings the count back to
                        // 10001.
                        if (entries.Count > 10000)
                        {
                            entries.RemoveAt(0);
                        }
                        entries.Add(new LogEntry(level, message));
                    }
                    if (SettingsStore.GetInstance().settingsFile.GetBool("SaveLogs") && !SettingsStore.GetInstance().IsPaused)
                    {
                        // The name includes the current date, so the first write after the date
                        // changes produces a new name, and the branch below switches files.
                        string logName = Path.Combine(SettingsStore.GetInstance().settingsFile.GetString("LogFolder"), DateTime.Now.ToString("yyyMMdd") + "_" + CommonHelpers.GetProductName() + ".txt");
                        if (writer == null)
                        {
                            writer = new StreamWriter(logName, true);
                            currentLogFile = logName;
                        }
                        else if (currentLogFile != logName)
                        {
                            CloseWriter();
                            writer = new StreamWriter(logName, true);
                            currentLogFile = logName;
                        }
                        writer.WriteLine(DateTime.Now.ToString() + "\t" + message);
                        writer.Flush();
                    }
                }
                catch
                {
                }
            }

            // Raised outside the lock, whether or not the file write succeeded, because the catch
            // above swallows every exception.
            if (LogWritten != null)
            {
                LogWritten(level, message);
            }
        }

        public enum LogLevel
        {
            Detail = 1,
            Normal = 2,
            Status = 3,
            FileOnly = 4,
            Error = 5,
            Debug = Detail, Trace = Detail, Verbose = Detail, Finest = Detail, Information = Normal, Info = Normal
        }

        public void WriteTaskEntry(LogLevel level, string taskName, string state, string text, string source, string destination)
        {
            if (level == LogLevel.Detail && !SettingsStore.GetInstance().settingsFile.GetBool("DetailedLog"))
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("Task: ");
            sb.Append(taskName);
            sb.Append("\tState: ");
            sb.Append(state);
            if (!string.IsNullOrEmpty(text))
            {
                sb.Append(" : ");
                sb.Append(text);
            }
            if (!string.IsNullOrEmpty(source))
            {
                sb.Append("\tSource: ");
                sb.Append(source);
            }
            if (!string.IsNullOrEmpty(destination))
            {
                sb.Append("\tDestination: ");
                sb.Append(destination);
            }

            // Example: taskName Copy, state Done, empty text and source, and destination D give
            // "Task: Copy\tState: Done\tDestination: D", which goes through the singleton.
            instance.WriteEntry(level, sb.ToString());
        }

        internal bool SaveToFile(string path)
        {
            try
            {
                // Overwrites any file at path, writing each entry's long time string and message;
                // any exception returns false.
                using (StreamWriter w = new StreamWriter(path))
                {
                    lock (entries)
                    {
                        foreach (var l in entries)
                        {
                            w.WriteLine(l.Time.ToLongTimeString() + " " + l.Message);
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void LogFormatted(LogLevel level, string key, object[] args)
        {
            // Inserts at the front, where WriteEntry appends, and formats the message a second
            // time for the event.
            entries.Insert(0, new LogEntry(level, Localizer.GetInstance().Format(key, args)));
            if (LogWritten != null)
            {
                LogWritten(level, Localizer.GetInstance().Format(key, args));
            }
        }
    }
}
