namespace Carbon.Online
{
    /// <summary>
    /// Helpers for code that holds requests as plain IRequest.
    /// </summary>
    public static class RequestExtensions
    {
        /// <summary>
        /// True once the request has finished, whether it succeeded, failed or was cancelled.
        /// </summary>
        public static bool IsComplete(this IRequest request)
        {
            RequestStatus status = request.Status;
            return status == RequestStatus.Success || status == RequestStatus.Failed || status == RequestStatus.Cancelled;
        }

        /// <summary>
        /// The same request seen as IRequest&lt;T&gt;; null if it produces another result type.
        /// </summary>
        public static IRequest<T> ResultCastAs<T>(this IRequest request)
        {
            return request as IRequest<T>;
        }
    }
}
