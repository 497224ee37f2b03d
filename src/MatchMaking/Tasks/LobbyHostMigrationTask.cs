/*
 * Hands ownership of a Steam lobby to another player. The player's network ID is used as a raw
 * Steam ID for SetLobbyOwner. A false return goes through the base error path with k_EResultFail,
 * and a true return sets Status to Success directly in the Activate step. Finalization maps any
 * recorded error to Failed.
 */
using Carbon.Network;
using Carbon.Online;
using Steamworks;

namespace Systems.Online.Steam.MatchMaking.Tasks
{
    internal class LobbyHostMigrationTask : MatchMakingTask<EmptyResponse>
    {
        CSteamID lobbyID;
        NetworkPlayerID mNewHostId;

        public LobbyHostMigrationTask(SteamRunner runner, CSteamID lobbyId, NetworkPlayerID newHostId) : base(runner)
        {
            lobbyID = lobbyId;
            mNewHostId = newHostId;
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

                case eSteamState.Activate: // Hand lobby ownership to the new host
                    {
                        // NetworkPlayerID.ID is taken as the 64-bit Steam ID value of the new
                        // owner.
                        CSteamID newHostID = new CSteamID(mNewHostId.ID);

                        // A refused change (the caller is not the owner or the new host is not a
                        // member) fails the task.
                        if (SteamMatchmaking.SetLobbyOwner(lobbyID, newHostID) == false)
                        {
                            OnError(EResult.k_EResultFail);
                        }
                        else
                        {
                            // Success is set on Status directly. SteamState is not moved in this
                            // branch.
                            Status = RequestStatus.Success;
                        }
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

                case eSteamState.Complete:
                    {
                    }
                    break;
            }
        }
    }
}
