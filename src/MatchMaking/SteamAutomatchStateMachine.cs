/*
 * Drives Steam automatch through a state machine whose states share one AutomatchStateData.
 * AlliesPrepareState checks each tick whether the prepare lobby's shared data reports every
 * occupied human slot ready. When it does, it pushes team info, announces the search and moves to
 * WaitingForSearchCompleteAutomatchState. MigratingAutomatchState joins a target lobby
 * asynchronously and polls it each tick until the local player appears in its team info, then
 * hands that lobby to the waiting state. After twenty seconds it gives up and sends a
 * migrating-fail notice through the prepare lobby.
 */
namespace Systems.Online.Steam.MatchMaking
{
    using Carbon.Attributes;
    using Carbon.Core;
    using Carbon.Core.StateMachine;
    using Carbon.Network;
    using Carbon.Online.MatchMaking;
    using Game.Common;
    using Game.Common.Legacy;
    using Steamworks;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Holds the callbacks, search inputs and rules that states read through CommonData; only
    /// SatisfiedGameMode can be reassigned after construction.
    /// </summary>
    internal class AutomatchStateData
    {
        internal uint LocalPlaylistBitmask { get; private set; }

        internal int LocalPlayerMMR { get; private set; }

        internal System.Action<SteamGameLobby, int> OnMatchFound { get; private set; }

        internal System.Action OnMatchmakingError { get; private set; }

        internal IDictionary<GameModeSearchAttribute, Suid[]> GameModeSearchAttributes { get; private set; }

        /// <summary>
        /// Cleared by AlliesPrepareState on entry.
        /// </summary>
        internal GameModeSearchAttribute SatisfiedGameMode { get; set; }

        internal MatchMakingRulesAttributes MatchMakingRules { get; private set; }

        internal RealTimeClock MMRExpandingClock { get; private set; }

        internal NetworkMessageFactory MessageFactory { get; private set; }

        internal Dictionary<ulong, bool> PendingPlayerTransitions { get; private set; }

        internal IFeatureServiceFacade FeatureServiceFacade { get; private set; }

        internal bool IsFriendInvited { get; private set; }

        internal int SingleOneWaitSearchTimeSec { get; private set; }

        internal AutomatchStateData(
            System.Action<SteamGameLobby, int> onMatchFound,
            System.Action onMatchmakingError,
            uint localPlaylistBitmask,
            int localPlayerMMR,
            IDictionary<GameModeSearchAttribute, Suid[]> gameModeSearchAttributes,
            MatchMakingRulesAttributes matchMakingRules,
            NetworkMessageFactory messageFactory,
            IFeatureServiceFacade featureServiceFacade)
        {
            LocalPlaylistBitmask = localPlaylistBitmask;
            LocalPlayerMMR = localPlayerMMR;
            OnMatchFound = onMatchFound;
            OnMatchmakingError = onMatchmakingError;
            GameModeSearchAttributes = gameModeSearchAttributes;
            SatisfiedGameMode = null;
            MMRExpandingClock = new RealTimeClock();
            MatchMakingRules = matchMakingRules;
            MessageFactory = messageFactory;
            PendingPlayerTransitions = new Dictionary<ulong, bool>();
            FeatureServiceFacade = featureServiceFacade;

            //Automatch开启或者单机开启QM
            IsFriendInvited = matchMakingRules == null && onMatchmakingError == null;
            // IsFriendInvited above is true only when both the rules and the error callback are
            // null; without rules the wait time is 0.
            SingleOneWaitSearchTimeSec = matchMakingRules == null ? 0 : matchMakingRules.SingleOneWaitSearchTimeSec;
        }
    }

    internal class AutomatchStateMachine : StateMachineBase<AutomatchStateMachine, AutomatchStateData>
    {
        /// <summary>
        /// Null when the current state is not an AutomatchStateBase.
        /// </summary>
        public AutomatchStateBase CurrentAutomatchState => CurrentState as AutomatchStateBase;

        public AutomatchStateMachine(AutomatchStateData data) :
            base(data, StateMachineBase<AutomatchStateMachine, AutomatchStateData>.kDefaultDebugLogLevel)
        {
        }

        public void Shutdown()
        {
            // The state shuts down before the machine stops, and a full collection is forced
            // afterwards.
            CurrentAutomatchState.Shutdown();
            StopFSM();
            System.GC.Collect();
        }
    }

    //除了定时器所有分支状态全是继承AutomatchStateBase
    internal sealed class AlliesPrepareState : AutomatchStateBase
    {
        /// <summary>
        /// Per-player MMR pairs handed to SetTeamInfoFromSharedData once everyone is ready.
        /// </summary>
        private IEnumerable<KeyValuePair<Suid, int>> mLocalPlayerMMRStats;

        public override AutomatchState AutomatchState
        {
            get { return AutomatchState.AlliesPrepare; }
        }

        public AlliesPrepareState(SteamAutomatchLobby automatchLobby, IEnumerable<KeyValuePair<Suid, int>> localPlayerMMRStats) :
            base(automatchLobby)
        {
            mLocalPlayerMMRStats = localPlayerMMRStats;
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            // Clears any chosen game mode and migration lobby left from a previous pass.
            CommonData.SatisfiedGameMode = null;
            AutomatchLobby.MigrationLobbyId = CSteamID.Nil.m_SteamID;
        }

        protected override void OnTick()
        {
            base.OnTick();

            // Checked every tick; the transition happens on the first tick where all occupied
            // human slots are ready.
            if (AutomatchLobby.SharedLobbyData != null &&
                (AutomatchLobby.SharedLobbyData as ISharedAutomatchData).IsAllPlayerReady())
            {
                // Team info is set and the start is announced before this state is left.
                UpdateLobbyInfoFromShareData();
                TransitionTo(new WaitingForSearchCompleteAutomatchState(AutomatchLobby));
            }
        }

        private void UpdateLobbyInfoFromShareData()
        {
            AutomatchStateData stateData = CommonData;
            string gameMode = AutomatchLobby.SetTeamInfoFromSharedData(stateData.GameModeSearchAttributes, mLocalPlayerMMRStats);
            AutomatchLobby.NotifyAutomatchStart(gameMode, AutomatchLobby.MatchType);
        }

        protected override void OnLobbyMemberJoinedHandler(ulong lobbyId, ulong memberNo)
        {
            //不需要
        }

        protected override void OnLobbyMemberLeftHandler(ulong lobbyId, ulong memberNo)
        {
            // Only departures from this lobby matter. The host removes the leaver, and every
            // client then clears its own ready flag, so the group must ready up again.
            if (lobbyId == AutomatchLobby.SteamId.m_SteamID)
            {
                //离开并且是Host，则remove player，只能确保自己粗问题，队友逸搞不搞的清
                if (AutomatchLobby.IsHost)
                {
                    AutomatchLobby.RemovePlayer(memberNo);
                }

                (AutomatchLobby.SharedLobbyData as ISharedAutomatchData).SetLocalPlayerReady(false);
            }
        }

        protected override void OnLobbyHostMigratedHandler(ulong lobbId, ulong newHostId)
        {
            // After the base handling, a client that is now host restarts from
            // PrepareInLobbyAutomatchState.
            base.OnLobbyHostMigratedHandler(lobbId, newHostId);
            
            if (AutomatchLobby.IsHost)
            {
                TransitionTo(new PrepareInLobbyAutomatchState(AutomatchLobby, AutomatchLobby.LocalPlayerMMRStats));
            }
        }
    }

    internal sealed class MigratingAutomatchState : AutomatchStateBase
    {
        /// <summary>
        /// Limit for both joining the target lobby and finding the local player in its team info,
        /// measured against RunTime.
        /// </summary>
        protected readonly System.TimeSpan mTimeOut = System.TimeSpan.FromSeconds(20);

        // lobby id to migrate to
        private CSteamID mMigrationLobbyId;

        // result of joining the migration lobby
        private CallResult<LobbyEnter_t> mLobbyEnterHandler;

        private SteamAutomatchLobby mMigratingLobby;

        /// <summary>
        /// Makes the timeout handling act once, although OnTick keeps calling it after the limit.
        /// </summary>
        bool mTransitioningState;

        public override AutomatchState AutomatchState
        {
            get { return AutomatchState.MigratingState; }
        }

        internal MigratingAutomatchState(SteamAutomatchLobby automatchLobby, CSteamID migrationLobbyID) :
            base(automatchLobby)
        {
            mMigrationLobbyId = migrationLobbyID;
            mMigratingLobby = null;
            mTransitioningState = false;
        }

        protected override void OnEnter()
        {
            base.OnEnter();

            if (AutomatchLobby.IsHost)
            {
                // The host records the target and closes the current lobby to joins.
                AutomatchLobby.MigrationLobbyId = mMigrationLobbyId.m_SteamID;

                AutomatchLobby.JoinState = LobbyJoinableState.JoinClosed;
            }

            // The join finishes asynchronously in OnLobbyJoin; the handler exists before the call
            // so the result can be bound to it.
            mLobbyEnterHandler = CallResult<LobbyEnter_t>.Create(OnLobbyJoin);

            SteamAPICall_t pCall = SteamMatchmaking.JoinLobby(mMigrationLobbyId);

            mLobbyEnterHandler.Set(pCall, null);

            RegisterMigratingFailEvents();
        }

        protected override void OnTick()
        {
            base.OnTick();

            // Once OnLobbyJoin has built the lobby, each tick refreshes it and looks for the local
            // player's team.
            if (mMigratingLobby != null)
            {
                if (RunTime >= mTimeOut)
                {
                    OnTimeOutWithNoMigratingLobby(mMigratingLobby.SteamId.m_SteamID, SteamUser.GetSteamID().m_SteamID);
                    return;
                }

                mMigratingLobby.Update();
                mMigratingLobby.ReadLobbyInfo();

                bool satisfied = false;

                //无论成功还是失败，房主要认为自己在队伍里，因为接下去会直接进战局
                int teamID;
                // Satisfied means the target lobby's team info lists the local Steam user.
                if (mMigratingLobby.TeamInfo != null &&
                   mMigratingLobby.TryGetPlayerTeamID(SteamUser.GetSteamID().m_SteamID, out teamID))
                {
                    satisfied = true;
                }

                if (satisfied)
                {
                    // we matched! cool beans
                    SteamAutomatchLobby previousAutomatchLobby =
                        CommonData.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby as SteamAutomatchLobby;
                    // LeaveAutomatchLobby runs only when the current lobby differs from the
                    // service's prepare lobby.
                    if (!AutomatchLobby.Id.Equals(previousAutomatchLobby.Id))
                    {
                        // We'll leave the previous automatch prepare lobby when we
                        // find the new one.
                        LeaveAutomatchLobby();
                    }

                    // Detached before hand-off, so this state stops receiving that lobby's
                    // member-left events.
                    mMigratingLobby.OnLobbyMemberLeft -= OnLobbyMemberLeftHandler;
                    TransitionTo(new WaitingForSearchCompleteAutomatchState(mMigratingLobby));
                }
                return;
            }
            
            // The join never completed within the limit.
            if (RunTime >= mTimeOut)
            {
                OnTimeOutWithNoMigratingLobby(mMigrationLobbyId.m_SteamID, SteamUser.GetSteamID().m_SteamID);
                return;
            }
        }

        protected override void OnExit()
        {
            base.OnExit();
            // Disposing the call result stops OnLobbyJoin from running after exit.
            mLobbyEnterHandler.Dispose();

            UnRegisterMigratingFailEvents();
        }

        private void OnLobbyJoin(LobbyEnter_t pCallback, bool IOFailure)
        {
            if (IOFailure)
            {
                // An I/O failure ends the attempt through the error path instead of waiting for
                // the timeout.
                OnMatchmakingError();
                return;
            }

            // Cleared once joined; the lobby object built below is used from here on.
            mMigrationLobbyId = CSteamID.Nil;

            AutomatchStateData stateData = CommonData;

            mMigratingLobby = new SteamAutomatchLobby(pCallback.m_ulSteamIDLobby);
            // Copies state over from the current automatch lobby.
            mMigratingLobby.CopyFormMigratingLobby(pCallback.m_ulSteamIDLobby, AutomatchLobby, stateData.FeatureServiceFacade);
        }

        protected override void OnLobbyMemberLeftHandler(ulong lobbyId, ulong memberNo)
        {
            //不需要处理，退出大厅在OnTimeOutWithNoMigratingLobby里处理
        }

        private void OnTimeOutWithNoMigratingLobby(ulong lobbyId, ulong memberNo)
        {
            int teamID;
            SteamAutomatchLobby previousAutomatchLobby =
                                CommonData.FeatureServiceFacade.LobbyService.AutomatchPrepareLobby as SteamAutomatchLobby;
            // Acts only if the local player still holds a team in the prepare lobby, and only
            // once.
            if (previousAutomatchLobby.TryGetPlayerTeamID(memberNo, out teamID) && !mTransitioningState)
            {
                mTransitioningState = true;

                if (mMigratingLobby != null)
                {
                    mMigratingLobby.OnLobbyMemberLeft -= OnLobbyMemberLeftHandler;
                    // Leaves the joined target lobby before the fail notice goes out.
                    mMigratingLobby.Leave();
                    mMigratingLobby = null;
                }

                // Sent through the prepare lobby.
                previousAutomatchLobby.SendMigratingFail();
            }
        }
    }
}
