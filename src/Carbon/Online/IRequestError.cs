using System;

namespace Carbon.Online
{
    /// <summary>
    /// The error recorded on a failed or cancelled request.
    /// </summary>
    public interface IRequestError
    {
        ErrorReason Reason { get; }
        int ErrorCode { get; }
        Exception Exception { get; }
        string Message { get; }
    }
}
