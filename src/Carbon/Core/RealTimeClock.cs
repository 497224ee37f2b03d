namespace Carbon.Core
{
    /// <summary>
    /// Wall-time clock in milliseconds; it counts from construction until StartClock restarts it.
    /// </summary>
    public class RealTimeClock : IClock
    {
        private long mStartTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();

        public void StartClock()
        {
            mStartTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public long GetElapsedTimeSinceStart()
        {
            return (long)System.Diagnostics.Stopwatch.GetElapsedTime(mStartTimestamp).TotalMilliseconds;
        }
    }
}
