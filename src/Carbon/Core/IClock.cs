namespace Carbon.Core
{
    /// <summary>
    /// A clock that reports the milliseconds elapsed since it started.
    /// </summary>
    public interface IClock
    {
        long GetElapsedTimeSinceStart();
    }
}
