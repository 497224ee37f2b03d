using System;

namespace Carbon.Core
{
    /// <summary>
    /// High-resolution time stamps and the time between two of them.
    /// </summary>
    public static class HighPrecisionSplitTime
    {
        /// <summary>
        /// The current time stamp, in the ticks of the system's high-resolution timer.
        /// </summary>
        public static long Now
        {
            get { return System.Diagnostics.Stopwatch.GetTimestamp(); }
        }

        public static TimeSpan CalculateDelta(long start, long end)
        {
            return System.Diagnostics.Stopwatch.GetElapsedTime(start, end);
        }
    }
}
