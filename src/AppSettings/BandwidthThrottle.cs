// The download (BandwidthThrottle) and upload (ProgressReporter) speed limits that the settings set (missing from the first commit).
using System;
using System.Diagnostics;
using System.Threading;

namespace AppSettings
{
    public class BandwidthThrottle
    {
        private static readonly BandwidthThrottle instance = new BandwidthThrottle();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private bool enabled;
        private long bytesPerSecond;
        private long bytes;

        public static BandwidthThrottle GetInstance() => instance;

        // limit in KB/s; the window restarts when the limit changes
        public void SetLimit(bool enable, int kilobytesPerSecond)
        {
            lock (clock)
            {
                enabled = enable && kilobytesPerSecond > 0;
                bytesPerSecond = kilobytesPerSecond * 1024L;
                bytes = 0;
                clock.Restart();
            }
        }

        // Counts the bytes just moved and sleeps as long as the limit needs.
        public void Throttle(int count)
        {
            int wait;
            lock (clock)
            {
                if (!enabled) return;
                bytes += count;
                wait = (int)(bytes * 1000 / bytesPerSecond - clock.ElapsedMilliseconds);
                if (clock.ElapsedMilliseconds > 10000)
                {
                    bytes = 0;
                    clock.Restart();
                }
            }
            if (wait > 0) Thread.Sleep(Math.Min(wait, 5000));
        }
    }

    public class ProgressReporter : BandwidthThrottle
    {
        private static readonly ProgressReporter instance = new ProgressReporter();
        public static new ProgressReporter GetInstance() => instance;
    }
}
