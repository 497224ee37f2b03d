namespace Carbon.Core
{
    /// <summary>
    /// Measures elapsed time in seconds as a float, for comparison with float timeouts.
    /// </summary>
    public class Stopwatch
    {
        private readonly System.Diagnostics.Stopwatch mWatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Seconds since the last Restart (0 before the first).
        /// </summary>
        public float Elapsed
        {
            get { return (float)mWatch.Elapsed.TotalSeconds; }
        }

        public void Restart()
        {
            mWatch.Restart();
        }
    }
}
