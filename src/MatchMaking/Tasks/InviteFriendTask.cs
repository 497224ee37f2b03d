/*
 * Opens the Steam overlay's invite dialog for a lobby as a task queued on the runner. On
 * activation the lobby id string is parsed into a 64-bit Steam ID and handed to the overlay. The
 * overlay call returns nothing to wait for, so the task goes straight to success, and finalization
 * maps any recorded error to Failed.
 */
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Steamworks;

namespace Systems.Online.Steam.MatchMaking.Tasks
{
    internal class InviteFriendTask : MatchMakingTask<ILobbySession>
    {
        string mLobbyId;

        public InviteFriendTask(SteamRunner runner, string steamIDLobby) : base(runner)
        {
            mRunner = runner;
            mLobbyId = steamIDLobby;
            mSteamStateHandler = OnSteamStateChanged;
        }

        protected override void OnSteamStateChanged(SteamTask<ILobbySession> task, eSteamState oldState, eSteamState newState)
        {
            switch( newState )
            {
                case eSteamState.Enqueue: // Steam Task is ready to start
                {
                    mRunner.EnqueueTask(this);
                }
                break;

                case eSteamState.Activate: // Open the invite overlay for the lobby
                {
                    // A non-numeric id makes ulong.Parse throw here, before the task reaches any
                    // result state.
                    SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(ulong.Parse(mLobbyId)));
                    // Success only means the dialog was opened, not that an invite was sent.
                    SteamState = eSteamState.ResultSuccess;
                }
                break;

                case eSteamState.FinalizeState:
                {
                    if( mTaskError != null ) // Error
                    {
                        Status = RequestStatus.Failed;
                    }
                    else
                    {
                        Status = RequestStatus.Success;
                    }
                }
                break;

                case eSteamState.Complete:
                {
                }
                break;
            }
        }
    }
}
