/*
 * Joins an existing Steam lobby as a non-host player and then drives an automatch state machine
 * until a game lobby is found. Activation starts the asynchronous join. OnLobbyEnter builds a
 * SteamAutomatchLobby and starts the state machine in AlliesPrepareState, and Tick keeps ticking
 * that machine while the base task is unfinished. OnMatchFound stores the game lobby as the
 * result, but the task succeeds only when the machine then moves from AllInLobby back to
 * NotSearching. Complete disposes the join handler and shuts the machine down, which also leaves
 * the feature service's prepare lobby.
 */
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Game.Common;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using Systems.Online.Steam.Network;
using Systems.Online.Steam.Profile;

namespace Systems.Online.Steam.MatchMaking.Tasks
{
    internal class JoinAutomatchTask : MatchMakingTask<ILobbySession>
    {
        /// <summary>
        /// Assigned to mTaskTimeout in the constructor. If it elapses, the ResultTimeout case tells
        /// the listener the search is NotSearching.
        /// </summary>
        private const float kAutomatchTaskTimeout = 3000;

        CallResult<LobbyEnter_t> mLobbyEnterHandler;
        /// <summary>
        /// Null until a successful lobby entry creates it, and null again after
        /// ShutdownAutomatchStateMachine. Tick, PendingResult and Complete all test it for null.
        /// </summary>
        AutomatchStateMachine mAutomatchStateMachine;
        IFeatureServiceFacade mFeatureServiceFacade;
        SteamNetworkService mNetworkService;
        SteamProfileService mProfileService;
        Action<SteamGameLobby> mOnLobbyJoined;
        Action<AutomatchState, SteamAutomatchLobby> mOnAutomatchStateChanged;
        IDictionary<GameModeSearchAttribute, Carbon.Attributes.Suid[]> mGameModeSearchAttributes;
        private IEnumerable<KeyValuePair<Carbon.Attributes.Suid, int>> mLocalPlayerMMRStats;

        CSteamID mLobbyID;

        public JoinAutomatchTask(CSteamID lobbyID, INetworkService netService, SteamRunner runner, SteamProfileService profileService, Action<SteamGameLobby> lobbyJoined, Action<AutomatchState, SteamAutomatchLobby> onAutomatchStateChanged, IDictionary<GameModeSearchAttribute, Carbon.Attributes.Suid[]> gameModeSearchAttributes, IEnumerable<KeyValuePair<Carbon.Attributes.Suid, int>> localPlayerMMRStats, IFeatureServiceFacade featureServiceFacade) : base( runner )
        {
            mTaskTimeout = kAutomatchTaskTimeout;
            mFeatureServiceFacade = featureServiceFacade; 
            mOnAutomatchStateChanged = onAutomatchStateChanged;
            mOnLobbyJoined = lobbyJoined;
            // The service must be a SteamNetworkService. The as-cast yields null otherwise, and
            // OnLobbyEnter dereferences this field.
            mNetworkService = netService as SteamNetworkService;
            mProfileService = profileService;
            mLocalPlayerMMRStats = localPlayerMMRStats;

            mLobbyID = lobbyID;
            mGameModeSearchAttributes = gameModeSearchAttributes;
        }

        protected override void OnSteamStateChanged(SteamTask<ILobbySession> task, eSteamState oldState, eSteamState newState)
        {
            switch (newState)
            {
                case eSteamState.Enqueue: // Steam Task is ready to start
                    {
                        mRunner.EnqueueTask(this);
                    }
                    break;

                case eSteamState.Activate: // Request to join the lobby
                    {
                        RegisterCallbacks();

                        // The handler has to exist before Set, which is why RegisterCallbacks runs
                        // first.
                        SteamAPICall_t call = SteamMatchmaking.JoinLobby(mLobbyID);
                        mLobbyEnterHandler.Set(call);

                        SteamState = eSteamState.PendingResult;
                    }
                    break;

                case eSteamState.PendingResult:
                    // A cancel is only acted on here once the state machine exists. Before that
                    // point, OnLobbyEnter handles the cancel when the join response arrives.
                    if (mAutomatchStateMachine != null && mTaskError == SteamError.CancelledErr)
                    {
                        SteamState = eSteamState.ResultError;
                    }
                    break;

                case eSteamState.ResultTimeout:
                    // Reports NotSearching with no lobby, so the listener stops showing a search.
                    CleanupAfterError();
                    break;

                case eSteamState.Complete:
                    {
                        // Runs on every completion path, so the join handler is released, the
                        // prepare lobby is left and the state machine is released even after
                        // success.
                        UnregisterCallbacks();
                        ShutdownAutomatchStateMachine();
                    }
                    break;

                case eSteamState.FinalizeState:
                    {
                        if (mTaskError != null)
                        {
                            // The listener hears NotSearching with a null lobby before the task is
                            // marked Failed.
                            CleanupAfterError();

                            Status = RequestStatus.Failed;
                        }
                        else
                        {
                            Status = RequestStatus.Success;
                        }
                        break;
                    }
            }
        }

        public override bool Tick()
        {
            // Once the base task reports completion the machine is no longer ticked. Until then it
            // advances once per task tick.
            bool completed = base.Tick();

            if (completed)
            {
                return true;
            }

            else if (mAutomatchStateMachine != null)
            {
                mAutomatchStateMachine.Tick();
            }

            return false;
        }

        void RegisterCallbacks()
        {
            mLobbyEnterHandler = CallResult<LobbyEnter_t>.Create(OnLobbyEnter);
        }

        void UnregisterCallbacks()
        {
            mLobbyEnterHandler.Dispose();
        }

        private void OnMatchFound(SteamGameLobby foundLobby, int localTeamID)
        {
            foundLobby.Initialize(mRunner, mNetworkService, mProfileService, localTeamID);
            // Reads the automatch lobby from the machine's current state, so this runs only while
            // the machine is alive.
            foundLobby.InitializeFromAutomatch(mGameModeSearchAttributes, mAutomatchStateMachine.CurrentAutomatchState.AutomatchLobby);
            mOnLobbyJoined(foundLobby);

            // Storing the result does not finish the task. OnStateTransition does that on the
            // later AllInLobby to NotSearching step.
            mTaskResult = foundLobby;
        }

        private void OnStateTransition(Carbon.Core.StateMachine.IState<AutomatchStateData> from, Carbon.Core.StateMachine.IState<AutomatchStateData> to)
        {
            AutomatchStateBase fromState = from as AutomatchStateBase;
            AutomatchStateBase toState = to as AutomatchStateBase;

            // Both states must derive from AutomatchStateBase, since a failed as-cast would be
            // dereferenced. For example, AllInLobby to NotSearching after OnMatchFound gives
            // success. The same move without a result only notifies the listener.
            if (mTaskResult != null && fromState.AutomatchState == AutomatchState.AllInLobby && toState.AutomatchState == AutomatchState.NotSearching)
            {
                SteamState = eSteamState.ResultSuccess;
            }

            // The listener is told about every transition, including the one that completes the
            // task.
            mOnAutomatchStateChanged?.Invoke(toState.AutomatchState, toState.AutomatchLobby);
        }

        private void CleanupAfterError()
        {
            // Unlike the transition path, this call has no null check, so the state-change
            // callback must be set.
            mOnAutomatchStateChanged(AutomatchState.NotSearching, null);
        }

        private void ShutdownAutomatchStateMachine()
        {
            if (mAutomatchStateMachine != null)
            {
                // Detaching before Shutdown means transitions raised while shutting down are
                // neither forwarded nor able to set success.
                mAutomatchStateMachine.OnPostStateTransition -= OnStateTransition;
                mAutomatchStateMachine.Shutdown();
                // Assumes the feature service's prepare lobby is set. It is left and then cleared
                // so the next automatch starts without it.
                mFeatureServiceFacade.LobbyService.AutomatchPrepareLobby.Leave();
                mFeatureServiceFacade.LobbyService.AutomatchPrepareLobby = null;
                mAutomatchStateMachine = null;
            }
        }

        private void OnLobbyEnter(LobbyEnter_t pCallback, bool IOFailure)
        {
            // We were interrupted by the cancel button fired while awaiting the lobby entry response.
            // We only flag the task as failed and leave a lobby that the join entered.
            if (mTaskError == SteamError.CancelledErr)
            {
                // A late response after a cancel sets no lobby up, and the error stays
                // CancelledErr.
                if (!IOFailure && (EChatRoomEnterResponse)pCallback.m_EChatRoomEnterResponse == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                {
                    SteamMatchmaking.LeaveLobby(new CSteamID(pCallback.m_ulSteamIDLobby));
                }
                SteamState = eSteamState.ResultError;
                return;
            }
            else if (IOFailure)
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
                // A refused entry records a SteamError carrying the response code and moves to
                // ResultError.
                OnMatchMakingError(code);
                return;
            }

            // Built from the lobby id the response reports as entered, as a normal (non-host)
            // player.
            SteamAutomatchLobby lobby = new SteamAutomatchLobby(pCallback.m_ulSteamIDLobby);
            lobby.InitializeByNormalPlayer(mNetworkService, mNetworkService.NetworkMessageFactory, mFeatureServiceFacade);
            lobby.LocalPlayerMMRStats = mLocalPlayerMMRStats;

            // Only OnMatchFound and the search attributes, message factory and feature service are
            // passed in. The remaining arguments are left null or zero.
            AutomatchStateData stateData = new AutomatchStateData(
                OnMatchFound,
                null,
                0,
                0,
                mGameModeSearchAttributes,
                null,
                mNetworkService.NetworkMessageFactory,
                mFeatureServiceFacade);

            mAutomatchStateMachine = new AutomatchStateMachine(stateData);
            mAutomatchStateMachine.OnPostStateTransition += OnStateTransition;

            // The machine starts in AlliesPrepareState with the joined lobby and the local
            // player's MMR stats. Later transitions arrive through OnStateTransition.
            mAutomatchStateMachine.StartFSM(new AlliesPrepareState(lobby, mLocalPlayerMMRStats));

            // The join response arrives once, so its handler is released here; Complete releases
            // it on the other paths.
            mLobbyEnterHandler.Dispose();
        }
    }
}
