/*
 * Joins a Steam lobby picked from a beacon and, on success, hands the resulting SteamGameLobby to
 * a caller's callback. The constructor builds a SteamLobbyBeacon from the beacon id and refreshes
 * its data. Activation starts the asynchronous join, and OnLobbyJoin wraps that beacon in an
 * initialised game lobby. FinalizeState calls the callback only when no error was recorded.
 */
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Steamworks;
using System;
using Systems.Online.Steam.Profile;

namespace Systems.Online.Steam.MatchMaking.Tasks
{
    internal class JoinLobbyTask : MatchMakingTask<ILobbySession>
    {
        INetworkService mNetworkService;
        SteamProfileService mProfileService;
        string mLobbyId;
        Action<SteamGameLobby> mOnJoined;
        CallResult<LobbyEnter_t> mLobbyEnterHandler;
        SteamLobbyBeacon mLobbyBeacon;

        public JoinLobbyTask(INetworkService netService, SteamRunner runner, SteamProfileService profileService, ILobbyBeacon lobby, Action<SteamGameLobby> lobbyJoined) : base(runner)
        {
            mNetworkService = netService;
            mProfileService = profileService;
            mRunner = runner;
            mLobbyId = lobby.Id;
            mOnJoined = lobbyJoined;

            ulong lobbyId;
            ulong.TryParse(lobby.Id, out lobbyId);

            mLobbyBeacon = new SteamLobbyBeacon(lobbyId);
            // The beacon is refreshed at construction, before the join. OnLobbyJoin later wraps
            // this same beacon object in the game lobby.
            mLobbyBeacon.OnLobbyDataUpdated();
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

                case eSteamState.Activate: // Request to join the lobby
                    {
                        // A new handler is created on each activation and disposed in the Complete
                        // case.
                        mLobbyEnterHandler = CallResult<LobbyEnter_t>.Create(OnLobbyJoin);

                        // The id is parsed again here with Parse, which throws on a non-numeric
                        // id.
                        SteamAPICall_t call = SteamMatchmaking.JoinLobby(new CSteamID(ulong.Parse(mLobbyId)));
                        mLobbyEnterHandler.Set(call);

                        SteamState = eSteamState.PendingResult;
                    }
                    break;

                case eSteamState.Complete:
                {
                    // Assumes Activate ran, because the handler is created only there.
                    mLobbyEnterHandler.Dispose();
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
                        if (mTaskResult != null)
                        {
                            // The callback is held back until finalization, so it fires only for a
                            // task that ended without error and produced a lobby.
                            mOnJoined((mTaskResult as SteamGameLobby));
                        }

                        Status = RequestStatus.Success;
                    }
                }
                break;
            }
        }

        private void OnLobbyJoin(LobbyEnter_t pCallback, bool IOFailure)
        {
            if (IOFailure)
            {
                // An I/O failure on the join call becomes FeatureUnvailableErr and ends the task
                // in error.
                mTaskError = SteamError.FeatureUnvailableErr;
                SteamState = eSteamState.ResultError;
                return;
            }

            EChatRoomEnterResponse code = (EChatRoomEnterResponse)pCallback.m_EChatRoomEnterResponse;
            if (code != EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                // A non-success entry response records a SteamError with that code and moves the
                // task to ResultError.
                OnMatchMakingError(code);
                return;
            }

            SteamGameLobby lobby = new SteamGameLobby(mLobbyBeacon);

            // Note - we don't have the team id here
            lobby.Initialize(mRunner, mNetworkService, mProfileService, -1);

            // The result is read back and passed to the join callback in FinalizeState.
            mTaskResult = lobby;

            SteamState = eSteamState.ResultSuccess;
        }
    }
}
