namespace Carbon.Online
{
    /// <summary>
    /// An asynchronous platform request: started with Execute, followed through Status and
    /// StateChanged.
    /// </summary>
    public interface IRequest
    {
        RequestStatus Status { get; }
        IRequestError Error { get; }

        event RequestStatusChanged StateChanged;

        bool Execute();
        bool Terminate();
    }

    /// <summary>
    /// A request that produces a result of type T once it succeeds.
    /// </summary>
    public interface IRequest<T> : IRequest
    {
        T Result { get; }
    }
}
