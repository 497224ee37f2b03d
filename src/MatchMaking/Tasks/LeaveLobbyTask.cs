/*
 * Leaves a Steam lobby as a task queued on the runner. Activation calls LeaveLobby, which returns
 * nothing to wait for, so the task moves straight to success. Complete then runs the lobby's own
 * Cleanup, and finalization maps any recorded error to Failed.
 */
using Carbon.Network;
using Carbon.Online;
using Steamworks;

namespace Systems.Online.Steam.MatchMaking.Tasks
{
    internal class LeaveLobbyTask : MatchMakingTask<EmptyResponse>
    {
        SteamGameLobby mLobby;

        public LeaveLobbyTask(SteamRunner runner, SteamGameLobby lobby) : base( runner )
        {
            mRunner = runner;
            mLobby = lobby;
        }

        protected override void OnSteamStateChanged(SteamTask<EmptyResponse> task, eSteamState oldState, eSteamState newState)
        {
            switch (newState)
            {
                case eSteamState.Enqueue: // Steam Task is ready to start
                    {
                        mRunner.EnqueueTask(this);
                    }
                    break;

                case eSteamState.Activate: // Leave the lobby
                    {
                        // The lobby's SteamId identifies which lobby to leave.
                        SteamMatchmaking.LeaveLobby(mLobby.SteamId);
                        SteamState = eSteamState.ResultSuccess;
                    }
                    break;

                case eSteamState.Complete:
                {
                    // The local lobby object is cleaned up after the Steam leave has been issued.
                    mLobby.Cleanup();
                }
                break;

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
                }
                break;
            }
        }
    }
}
