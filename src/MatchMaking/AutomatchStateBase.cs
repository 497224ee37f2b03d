/*
 * Provides the shared base for the Steam automatch states: it holds the current automatch lobby
 * and the behaviour its states share around it. On entry the host publishes the state to the lobby
 * and the lobby's member-joined, member-left and host-migrated events are hooked; exit unhooks
 * them. Each tick updates the lobby and checks whether the search should be cancelled. On the
 * host, joins and leaves start one move to PlayersTransitioningAutomatchState and are recorded in
 * CommonData.PendingPlayerTransitions. Cancelling or a failed migration brings the machine back to
 * the prepare lobby, leaving any other lobby first.
 */
using System;
using Steamworks;
using Carbon.Core.StateMachine;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Simulation.Data;
using Game.Online;
using Carbon.Attributes;

namespace Systems.Online.Steam.MatchMaking
{
    internal abstract class AutomatchStateBase : StateBase<AutomatchStateData>
    {
        /// <summary>
        /// Defaults to -1. In SatisfiedGameMode, when its value equals the local team's player
        /// count, the first playlisted mode is chosen without checking its TeamSize.
        /// </summary>
        public static readonly ConfigIntVar sMaxAutomatchTeamSizeOverride = new ConfigIntVar("online", "automatch_max_team_size", "The max number of players in a team for automatching", -1);

        private SteamAutomatchLobby mAutomatchLobby;

        /// <summary>
        /// Set when a member join or leave starts the move to PlayersTransitioningAutomatchState,
        /// so later events in the same state only update the pending map; UpdateAutomatchLobby
        /// clears it.
        /// </summary>
        private Boolean mTransitioningState;

        private Callback<LobbyDataUpdate_t> m_LobbyDataUpdate;

        public abstract AutomatchState AutomatchState { get; }

        public SteamAutomatchLobby AutomatchLobby
        {
            get => mAutomatchLobby;
            protected set => mAutomatchLobby = value;
        }

        /// <summary>
        /// SearchingForLobbiesBaseState compares RunTime against this before requesting the lobby
        /// list.
        /// </summary>
        protected readonly TimeSpan mEvaluatingTime = TimeSpan.FromSeconds(3d);

        internal AutomatchStateBase(SteamAutomatchLobby automatchLobby) : base()
        {
            AutomatchLobby = automatchLobby;
        }

        /// <summary>
        /// Swaps in a new lobby and clears the transitioning flag, so the next join or leave can
        /// start another transition.
        /// </summary>
        internal virtual void UpdateAutomatchLobby(SteamAutomatchLobby updatedLobby)
        {
            AutomatchLobby = updatedLobby;

            mTransitioningState = false;
        }

        /// <summary>
        /// Only the host writes the state to the lobby. With no lobby, as in the NotSet state,
        /// nothing is hooked, and OnExit likewise skips unhooking.
        /// </summary>
        protected override void OnEnter()
        {
            if (AutomatchLobby != null)
            {
                if (AutomatchLobby.IsHost)
                {
                    AutomatchLobby.AutomatchState = AutomatchState;
                }

                RegisterLobbyHandlers();
            }
        }

        protected override void OnTick()
        {
            if (AutomatchLobby != null)
            {
                AutomatchLobby.Update();
            }

            IsAnyOneCancelSearch();
        }

        protected override void OnExit()
        {
            if (AutomatchLobby != null)
                UnregisterLobbyHandlers();
        }

        private void RegisterLobbyHandlers()
        {
            AutomatchLobby.OnLobbyMemberJoined += OnLobbyMemberJoinedHandler;
            AutomatchLobby.OnLobbyMemberLeft += OnLobbyMemberLeftHandler;
            AutomatchLobby.OnLobbyHostMigrated += OnLobbyHostMigratedHandler;
        }

        private void UnregisterLobbyHandlers()
        {
            AutomatchLobby.OnLobbyMemberJoined -= OnLobbyMemberJoinedHandler;
            AutomatchLobby.OnLobbyMemberLeft -= OnLobbyMemberLeftHandler;
            AutomatchLobby.OnLobbyHostMigrated -= OnLobbyHostMigratedHandler;
        }

        /// <summary>
        /// Requires a non-null lobby. Unhooking here and then clearing AutomatchLobby means a later
        /// OnExit finds no lobby and does not unhook a second time.
        /// </summary>
        protected void LeaveAutomatchLobby()
        {
            AutomatchLobby.Leave();

            var commonData = CommonData;

            UnregisterLobbyHandlers();

            AutomatchLobby = null;
        }

        /// <summary>
        /// Parses the playlist as a bitmask in which bit i stands for the i-th key of
        /// GameModeSearchAttributes in enumeration order. It returns the first mode whose bit is
        /// set and whose TeamSize (or the override) equals the local team's player count, with that
        /// single bit as the out value. Example: playlist "6" sets bits 1 and 2; with a local team
        /// of 2 and modes of team size 1, 2, 3, mode 0 is skipped and mode 1 is returned with
        /// bitmask 2. A non-numeric playlist or no match gives null and 0.
        /// </summary>
        protected GameModeSearchAttribute SatisfiedGameMode(out UInt32 satsifiedBitmask)
        {
            Int32 gameModeIndex = 0;

            satsifiedBitmask = 0;

            if (!UInt32.TryParse(AutomatchLobby.Playlist, out var playlist))
                return null;

            foreach (var gameMode in CommonData.GameModeSearchAttributes.Keys)
            {
                UInt32 bitmask = 1u << gameModeIndex;

                if ((bitmask & playlist) != 0 && (sMaxAutomatchTeamSizeOverride.Value == AutomatchLobby.TeamInfo[AutomatchLobby.LocalTeamID].PlayerCount))
                {
                    satsifiedBitmask = bitmask;

                    var gameModedef = (GameModeDefinitionAttribute)gameMode.GameModeDefinition;

                    return gameMode;
                }

                if ((bitmask & playlist) != 0 && gameMode.TeamSize == AutomatchLobby.TeamInfo[AutomatchLobby.LocalTeamID].PlayerCount)
                {
                    satsifiedBitmask = bitmask;

                    var gameModedef = (GameModeDefinitionAttribute)gameMode.GameModeDefinition;

                    return gameMode;
                }

                gameModeIndex++;
            }

            return null;
        }

        /// <summary>
        /// Only the host of this lobby reacts, and not once the search is complete. The first event
        /// moves to PlayersTransitioningAutomatchState with the current state; every event records
        /// the member, true marking a pending join.
        /// </summary>
        protected virtual void OnLobbyMemberJoinedHandler(UInt64 lobbyId, UInt64 memberNo)
        {
            if (lobbyId == AutomatchLobby.SteamId.m_SteamID && AutomatchLobby.IsHost)
            {
                if (AutomatchState == AutomatchState.SearchComplete)
                    return;

                if (!mTransitioningState)
                {
                    mTransitioningState = true;
                    TransitionTo(new PlayersTransitioningAutomatchState(AutomatchLobby, AutomatchState));
                }

                var commonData = CommonData;

                // A join for a member with a pending leave cancels that entry, as a leave cancels a
                // pending join. A duplicate join changes nothing.
                if (!commonData.PendingPlayerTransitions.ContainsKey(memberNo))
                {
                    commonData.PendingPlayerTransitions.Add(memberNo, true);
                }
                else if (!commonData.PendingPlayerTransitions[memberNo])
                {
                    commonData.PendingPlayerTransitions.Remove(memberNo);
                }
            }
        }

        /// <summary>
        /// Mirrors the join handler, with false marking a pending leave, and is also ignored while
        /// migrating to a lobby. A leave removes any existing entry, so a repeated leave clears a
        /// pending leave too.
        /// </summary>
        protected virtual void OnLobbyMemberLeftHandler(UInt64 lobbyId, UInt64 memberNo)
        {
            if (lobbyId == AutomatchLobby.SteamId.m_SteamID && AutomatchLobby.IsHost)
            {
                if (AutomatchState == AutomatchState.SearchComplete || AutomatchState == AutomatchState.MigratingToLobby)
                    return;

                if (!mTransitioningState)
                {
                    mTransitioningState = true;
                    TransitionTo(new PlayersTransitioningAutomatchState(AutomatchLobby, AutomatchState));
                }

                var commonData = CommonData;

                if (!commonData.PendingPlayerTransitions.ContainsKey(memberNo))
                {
                    commonData.PendingPlayerTransitions.Add(memberNo, false);
                }
                else
                {
                    commonData.PendingPlayerTransitions.Remove(memberNo);
                }
            }
        }

        protected virtual void OnLobbyHostMigratedHandler(UInt64 lobbId, UInt64 newHostId)
        {
        }

        protected void OnMatchmakingError()
        {
            var commonData = CommonData;

            // A joined party passes no handler.
            commonData.OnMatchmakingError?.Invoke();
        }

        /// <summary>
        /// Returns early in the prepare, allies-prepare, wait-for-host and migrating states, with
        /// no lobby or shared data, once the lobby itself is migrating, or when the lobby refuses
        /// cancellation. Otherwise readiness is read from the prepare lobby, not necessarily the
        /// current one: if anyone is not ready, the cancel is flagged for telemetry and the machine
        /// returns to preparing.
        /// </summary>
        private void IsAnyOneCancelSearch()
        {
            if (AutomatchState == AutomatchState.PrepareLobby ||
                AutomatchState == AutomatchState.AlliesPrepare ||
                AutomatchState == AutomatchState.WaitHostAutomatchComplete ||
                AutomatchState == AutomatchState.MigratingToLobby ||
                AutomatchLobby == null ||
                AutomatchLobby.AutomatchState == AutomatchState.MigratingToLobby ||
                AutomatchLobby.SteamSharedData == null ||
                !AutomatchLobby.CanCancel(AutomatchState))
            {
                return;
            }

            if (!(CommonData.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby as SteamAutomatchLobby).SteamSharedData.IsAllPlayerReady())
            {
                OrcaTelemetryHelper.sIsCancelAutomatch = true;
                TransitionToPrepareState();
            }
        }

        /// <summary>
        /// When the current lobby is not the prepare lobby, the current one is left and unhooked,
        /// the prepare lobby's state is reset to NotSet and it becomes current. The host then goes
        /// to PrepareInLobbyAutomatchState, others to AlliesPrepareState, both with the local MMR
        /// stats.
        /// </summary>
        protected void TransitionToPrepareState()
        {
            var commonData = CommonData;

            var prepareLobby = commonData.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby as SteamAutomatchLobby;

            if (!commonData.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby.Id.Equals(AutomatchLobby.Id))
            {
                LeaveAutomatchLobby();

                prepareLobby.AutomatchState = AutomatchState.NotSet;

                AutomatchLobby = prepareLobby;
            }

            if (AutomatchLobby.IsHost)
            {
                TransitionTo(new PrepareInLobbyAutomatchState(AutomatchLobby, AutomatchLobby.LocalPlayerMMRStats));
            }
            else
            {
                TransitionTo(new AlliesPrepareState(AutomatchLobby, AutomatchLobby.LocalPlayerMMRStats));
            }
        }

        /// <summary>
        /// Hooks the prepare lobby, which may differ from AutomatchLobby;
        /// UnRegisterMigratingFailEvents removes the handler from the same property.
        /// </summary>
        protected void RegisterMigratingFailEvents()
        {
            var commonData = CommonData;

            (commonData.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby as SteamAutomatchLobby).OnPlayerMigratingFailed += OnOneMigratingFail;
        }

        protected void UnRegisterMigratingFailEvents()
        {
            var commonData = CommonData;

            (commonData.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby as SteamAutomatchLobby).OnPlayerMigratingFailed -= OnOneMigratingFail;
        }

        /// <summary>
        /// Ignores failures reported for any other lobby. It falls back to the prepare lobby as
        /// TransitionToPrepareState does, but the host then goes to
        /// PlayersTransitioningAutomatchState and others to WaitingForSearchCompleteAutomatchState.
        /// </summary>
        protected void OnOneMigratingFail(UInt64 lobbyId)
        {
            var commonData = CommonData;

            var prepareLobby = commonData.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby as SteamAutomatchLobby;

            if (prepareLobby.SteamId.m_SteamID != lobbyId)
            {
                return;
            }

            if (!prepareLobby.Id.Equals(AutomatchLobby.Id))
            {
                LeaveAutomatchLobby();

                prepareLobby.AutomatchState = AutomatchState.NotSet;

                AutomatchLobby = prepareLobby;
            }
            
            if (AutomatchLobby.IsHost)
            {
                TransitionTo(new PlayersTransitioningAutomatchState(AutomatchLobby, AutomatchState));
            }
            else
            {
                TransitionTo(new WaitingForSearchCompleteAutomatchState(AutomatchLobby));
            }
        }

        /// <summary>
        /// Does nothing when no lobby is held.
        /// </summary>
        internal void Shutdown()
        {
            if (AutomatchLobby != null)
            {
                LeaveAutomatchLobby();
            }
        }
    }
}
