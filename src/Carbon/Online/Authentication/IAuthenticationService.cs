namespace Carbon.Online.Authentication
{
    /// <summary>
    /// A credential presented to authenticate a session.
    /// </summary>
    public interface IAuthenticationClaim
    {
    }

    /// <summary>
    /// An authenticated session's tokens.
    /// </summary>
    public interface IOnlineSession
    {
        string AccessToken { get; }
        string RefreshToken { get; }
        int ExpireInSeconds { get; }
    }

    /// <summary>
    /// Authenticates the local player with the platform.
    /// </summary>
    public interface IAuthenticationService
    {
        IRequest<IOnlineSession> AuthenticateSession(IAuthenticationClaim token);
    }
}
