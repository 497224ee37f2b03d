namespace Carbon.Online
{
    /// <summary>
    /// Progress of a request. The success and failure values carry several names that the
    /// callers use interchangeably; each group is one value.
    /// </summary>
    public enum RequestStatus
    {
        Pending,
        Executing,
        Success,
        Failed,
        Cancelled,

        Complete = Success,
        COMPLETED = Success,

        FAILED = Failed,
        Failure = Failed,
        Error = Failed
    }

    /// <summary>
    /// Why a request failed.
    /// </summary>
    public enum ErrorReason
    {
        PlatformErr,
        TimeOut,
        FeatureUnavailable,
        Cancelled
    }

    /// <summary>
    /// Raised when a request's status changes.
    /// </summary>
    public delegate void RequestStatusChanged(IRequest request, RequestStatus status);
}
