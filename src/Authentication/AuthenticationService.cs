/*
 * Answers session authentication with a new AuthenticationTokenTask on the shared runner; the
 * session comes from the Steam user's own ticket, not from the claim passed in.
 */
using Carbon.Core.Pipeline;
using Carbon.Online;
using Carbon.Online.Authentication;

namespace Systems.Online.Steam.Authentication
{
  internal class AuthenticationService : ServiceProxy, IAuthenticationService
  {
    public AuthenticationService(SteamRunner runner)
      : base(runner, "authentication")
    { }

    public IRequest<IOnlineSession> AuthenticateSession(IAuthenticationClaim token)
    {
      return new Tasks.AuthenticationTokenTask(Runner);
    }
  }
}
