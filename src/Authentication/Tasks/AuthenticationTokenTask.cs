/*
 * Produces an IOnlineSession from a Steam auth ticket, as a SteamTask driven by its state handler.
 * On Activate it registers for ticket responses and loads an AuthToken. The response that matches
 * that ticket's handle either completes the task with the token or records the error.
 * FinalizeState turns the recorded error into Status, and Complete drops the response callback.
 */
using Carbon.Online;
using Carbon.Online.Authentication;
using Steamworks;

namespace Systems.Online.Steam.Authentication.Tasks
{
  internal class AuthenticationTokenTask : SteamTask<IOnlineSession>
  {
    public AuthenticationTokenTask(SteamRunner runner)
      : base(null)
    {
      mRunner = runner;
      mSteamStateHandler = OnSteamStateChanged;
    }

    protected void OnSteamStateChanged(SteamTask<IOnlineSession> task, eSteamState oldState, eSteamState newState)
    {
      switch (newState)
      {
        case eSteamState.Enqueue:
          {
            mRunner.EnqueueTask(this);
            break;
          }
        case eSteamState.Activate:
          {
            // Registered before the ticket is requested, so the response to that request reaches
            // this task.
            mAuthTicketHandler = Callback<GetAuthSessionTicketResponse_t>.Create(OnGetAuthSessionTicketResponse);
            mTicket = new AuthToken();
            // A failed load means a zero handle that no response would match, so the task fails
            // at once.
            if (!mTicket.Load())
            {
              OnError(EResult.k_EResultFail);
              break;
            }
            SteamState = eSteamState.PendingResult;
            break;
          }
        case eSteamState.FinalizeState:
          {
            if (mTaskError != null)
            {
              Status = RequestStatus.Failed;
            }
            else
            {
              Status = RequestStatus.Success;
            }
            break;
          }
        case eSteamState.Complete:
          {
            mAuthTicketHandler.Dispose();
            break;
          }
      }
    }

    private void OnGetAuthSessionTicketResponse(GetAuthSessionTicketResponse_t pCallback)
    {
      // The callback is raised for every ticket the user requests; only the one held by this task
      // is handled.
      if (pCallback.m_hAuthTicket.m_HAuthTicket != mTicket.TicketHandle) return;

      if (pCallback.m_eResult != EResult.k_EResultOK)
      {
        OnError(pCallback.m_eResult);
        return;
      }

      // The token itself is the session handed to the caller.
      mTaskResult = mTicket;
      SteamState = eSteamState.ResultSuccess;
    }

    private SteamRunner mRunner;
    private Callback<GetAuthSessionTicketResponse_t> mAuthTicketHandler;
    private AuthToken mTicket;
  }
}
