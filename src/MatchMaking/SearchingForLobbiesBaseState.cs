/*
 * Runs the lobby search shared by the searching states. Each entry caches the matchmaking rules,
 * may widen the ranked MMR stage, and creates Steam callbacks that exit disposes. After the
 * evaluating time, one lobby list request filtered by build and match type is sent, and every
 * returned lobby but the own one gets a data request and a pending entry. When the last pending
 * lobby's data arrives, lobbies are validated and the best is picked by MMR window or fill; the
 * machine migrates there or calls the subclass wait transition.
 */
using System;
using System.Collections.Generic;
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;
using Carbon.Core;
using Carbon.Core.Numerics;
using Systems.Online.MatchMaking;
using Carbon.Attributes;
using Steamworks;

namespace Systems.Online.Steam.MatchMaking
{
    internal abstract class SearchingForLobbiesBaseState : AutomatchStateBase
    {
        private const int kMaxResults = 50;

        /// <summary>
        /// Reset on every entry, so each visit sends at most one request.
        /// </summary>
        private bool mRequestedPotentialLobbies;

        private CallResult<LobbyMatchList_t> mLobbyListHandler;
        private Callback<LobbyDataUpdate_t> mLobbyDataHandler;

        /// <summary>
        /// Lobbies whose data has been requested, keyed by Steam id; evaluation starts when this
        /// empties.
        /// </summary>
        private Dictionary<ulong, SteamAutomatchLobby> mPendingLobbyData = new Dictionary<ulong, SteamAutomatchLobby>();

        /// <summary>
        /// Cleared only when a new list with at least one result arrives.
        /// </summary>
        private List<IAutomatchLobby> mPotentialLobbiesBuffer = new List<IAutomatchLobby>();

        /// <summary>
        /// Passed to every validity check and comparison; stays 0 when the playlist is not a
        /// number.
        /// </summary>
        private uint mCurrentPlaylistBitmask;

        private MatchMakingRulesAttributes mMatchmakingRules;

        protected abstract LobbyEvaluationState EvaluationState { get; }

        internal SearchingForLobbiesBaseState(SteamAutomatchLobby automatchLobby) : base(automatchLobby)
        {
            UInt32.TryParse(AutomatchLobby.Playlist, out mCurrentPlaylistBitmask);
        }

        protected override void OnEnter()
        {
            base.OnEnter();

            var commonData = CommonData;

            // Cached before DetermineMMRExpansion, because the aggressive-stage check reads these
            // rules.
            mMatchmakingRules = AutomatchLobby.MatchMakingRules;

            DetermineMMRExpansion();

            mRequestedPotentialLobbies = false;

            mLobbyListHandler = CallResult<LobbyMatchList_t>.Create(OnSteamLobbyList);

            mLobbyDataHandler = Callback<LobbyDataUpdate_t>.Create(OnSteamLobbyData);
        }

        protected override void OnExit()
        {
            base.OnExit();

            mLobbyListHandler.Dispose();

            mLobbyDataHandler.Dispose();
        }

        protected override void OnTick()
        {
            base.OnTick();

            // One request per entry, after mEvaluatingTime (3 seconds).
            if (RunTime > mEvaluatingTime && !mRequestedPotentialLobbies)
            {
                RequestLobbyList();

                mRequestedPotentialLobbies = true;
            }
        }

        private void RequestLobbyList()
        {
            // Steam applies filters added before RequestLobbyList to that request, so these calls
            // come first: at most 50 lobbies, with equal build and match type.
            SteamMatchmaking.AddRequestLobbyListResultCountFilter(kMaxResults);
            SteamMatchmaking.AddRequestLobbyListNumericalFilter("__sys__build", AutomatchLobby.Build, ELobbyComparison.k_ELobbyComparisonEqual);
            SteamMatchmaking.AddRequestLobbyListNumericalFilter("__sys__matchtype", (Int32)AutomatchLobby.MatchType, ELobbyComparison.k_ELobbyComparisonEqual);

            var handle = SteamMatchmaking.RequestLobbyList();

            mLobbyListHandler.Set(handle);
        }

        /// <summary>
        /// On an IO failure the error handler runs and nothing else happens here. Results are
        /// walked last to first, the own lobby is skipped, and only lobbies whose data request
        /// Steam accepted are tracked. If nothing is pending, for example when the only match is
        /// the own lobby, the state moves to waiting at once.
        /// </summary>
        private void OnSteamLobbyList(LobbyMatchList_t pCallback, bool IOFailure)
        {
            if (IOFailure)
            {
                OnMatchmakingError();
                return;
            }

            if (pCallback.m_nLobbiesMatching >= 1)
            {
                mPotentialLobbiesBuffer.Clear();

                for (var lobbyIndex = (Int32)pCallback.m_nLobbiesMatching - 1; lobbyIndex >= 0; lobbyIndex--)
                {
                    CSteamID lobbySteamId = SteamMatchmaking.GetLobbyByIndex(lobbyIndex);

                    if (lobbySteamId == AutomatchLobby.SteamId)
                        continue;

                    if (SteamMatchmaking.RequestLobbyData(lobbySteamId))
                    {
                        mPendingLobbyData[lobbySteamId.m_SteamID] = new SteamAutomatchLobby(lobbySteamId.m_SteamID);
                    }
                }
            }

            if (mPendingLobbyData.Count < 1)
            {
                TransitiontoWaitState();
            }
        }

        /// <summary>
        /// Fires for any lobby's data update; those not pending are ignored. Each pending lobby is
        /// read into the buffer once, and evaluation runs when the last arrives.
        /// </summary>
        private void OnSteamLobbyData(LobbyDataUpdate_t pCallback)
        {
            if (mPendingLobbyData.Count > 0)
            {
                if (mPendingLobbyData.TryGetValue(pCallback.m_ulSteamIDLobby, out var lobby))
                {
                    mPendingLobbyData.Remove(pCallback.m_ulSteamIDLobby);

                    lobby.ReadLobbyInfo();

                    mPotentialLobbiesBuffer.Add(lobby);
                }

                if (mPendingLobbyData.Count < 1)
                {
                    EvaluatedReturnedLobbies(mPotentialLobbiesBuffer);
                }
            }
        }

        /// <summary>
        /// Filters with SlotsMaximum as the size limit; FindBestMatchedLobby checks again with
        /// MaxTeamSize, so a chosen lobby passes both. With no valid lobby or no pick, the wait
        /// transition runs.
        /// </summary>
        private void EvaluatedReturnedLobbies(List<IAutomatchLobby> lobbies)
        {
            var validLobbies = new List<IAutomatchLobby>(lobbies.Count);

            foreach (var lobby in lobbies)
            {
                var result = LobbyEvaluationInfo.IsLobbyValid(new LobbyEvaluationInfo(lobby), EvaluationState, mCurrentPlaylistBitmask, AutomatchLobby, AutomatchLobby.SlotsMaximum);

                if (result == LobbyEvaluationInfo.EvaluationResult.Success)
                {
                    validLobbies.Add(lobby);
                }
            }

            if (validLobbies.Count != 0)
            {
                var selectedLobby = FindBestMatchedLobby(validLobbies);

                if (selectedLobby != null)
                {
                    MigrateToNewLobby(selectedLobby.Id);
                    return;
                }
            }

            TransitiontoWaitState();
        }

        private IAutomatchLobby FindBestMatchedLobby(List<IAutomatchLobby> lobbies)
        {
            // Starts with no lobby, so null is returned when nothing is accepted.
            var bestMatchedLobby = new LobbyEvaluationInfo(null);

            var evaluationState = EvaluationState;

            Int32 hostMMR = 0, clientMMR = 0;

            foreach (var lobby in lobbies)
            {
                var lobbyEvaluationInfo = new LobbyEvaluationInfo(lobby);

                var result = LobbyEvaluationInfo.IsLobbyValid(lobbyEvaluationInfo, evaluationState, mCurrentPlaylistBitmask, AutomatchLobby, AutomatchLobby.MaxTeamSize);

                if (result != LobbyEvaluationInfo.EvaluationResult.Success)
                    continue;

                var commonData = CommonData;

                if (AutomatchLobby.MatchType == MatchType.Ranked)
                {
                    // When GetMMRRatings succeeds it supplies hostMMR and clientMMR by ref; the
                    // lobby is kept only if clientMMR lies in the current stage window around
                    // hostMMR.
                    if (LobbyEvaluationInfo.GetMMRRatings(lobbyEvaluationInfo, evaluationState, AutomatchLobby.TeamInfo[AutomatchLobby.LocalTeamID], ref hostMMR, ref clientMMR))
                    {
                        Int32 minMMR = GetCurrentStageMinimumMMR(hostMMR);

                        Int32 maxMMR = GetCurrentStageMaximumMMR(hostMMR);

                        if (clientMMR >= minMMR && clientMMR <= maxMMR)
                        {
                            // Every accepted lobby, the first too, gets its MinMMRDiff before
                            // CompareRanked.
                            lobbyEvaluationInfo.MinMMRDiff = Math.Abs(hostMMR - clientMMR);

                            if (bestMatchedLobby.Lobby == null)
                            {
                                bestMatchedLobby = lobbyEvaluationInfo;
                            }
                            else
                            {
                                if (LobbyEvaluationInfo.CompareRanked(lobbyEvaluationInfo, bestMatchedLobby, evaluationState, mCurrentPlaylistBitmask) == LobbyCompareResult.Better)
                                {
                                    bestMatchedLobby = lobbyEvaluationInfo;
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (bestMatchedLobby.Lobby == null)
                    {
                        bestMatchedLobby = lobbyEvaluationInfo;
                    }
                    else
                    {
                        // A lobby whose players plus own active slots fill both teams ends the
                        // search. Example: MaxTeamSize 2, 2 active slots and 2 lobby players give
                        // 4 == 2 * 2. The first valid lobby skips this check.
                        if (lobbyEvaluationInfo.PlayerCount + AutomatchLobby.SlotsActive == AutomatchLobby.MaxTeamSize * 2)
                        {
                            bestMatchedLobby = lobbyEvaluationInfo;
                            break;
                        }

                        if (LobbyEvaluationInfo.CompareUnranked(lobbyEvaluationInfo, bestMatchedLobby, evaluationState, mCurrentPlaylistBitmask) == LobbyCompareResult.Better)
                        {
                            bestMatchedLobby = lobbyEvaluationInfo;
                        }
                    }
                }
            }

            return bestMatchedLobby.Lobby;
        }

        protected abstract void TransitiontoWaitState();

        /// <summary>
        /// True once the stage index passes the last configured stage, making the MMR window
        /// unbounded; false when rules or stages are missing.
        /// </summary>
        private Boolean IsAggressiveStageSearching => AutomatchLobby != null
                                                   && mMatchmakingRules != null
                                                   && mMatchmakingRules.RankedMatchmakingStages != null
                                                   && AutomatchLobby.CurrentAutomatchStage >= mMatchmakingRules.RankedMatchmakingStages.Length;

        /// <summary>
        /// below = round(teamMMR * MMRRangePercentBelow), raised to MinRangeBelow when that is 0 or
        /// more; the bound never goes under MinMMR. Example: 1000, 0.1, MinRangeBelow 150 gives
        /// 100, raised to 150, bound 850 if MinMMR is lower.
        /// </summary>
        private Int32 GetCurrentStageMinimumMMR(Int32 teamMMR)
        {
            if (IsAggressiveStageSearching)
            {
                return Int32.MinValue;
            }

            MatchmakingStageAttributes mmrRangeBelow = mMatchmakingRules.RankedMatchmakingStages[AutomatchLobby.CurrentAutomatchStage];

            var belowMMR = Q64.Real.IntValue(Q64.Math.Round(Q64.Real.UnsafeFromFloat(teamMMR * mmrRangeBelow.MMRRangePercentBelow)));

            var minBelow = mmrRangeBelow.MinRangeBelow;

            if (minBelow >= 0)
            {
                belowMMR = Q64.Math.Max(minBelow, belowMMR);
            }

            return Q64.Math.Max(teamMMR - belowMMR, mMatchmakingRules.MinMMR);
        }

        /// <summary>
        /// Mirrors the lower bound, but MinRangeAbove applies only when above 0 and the sum is
        /// uncapped. Example: 1000, 0.2, MinRangeAbove 100 gives 200, bound 1200.
        /// </summary>
        private Int32 GetCurrentStageMaximumMMR(Int32 teamMMR)
        {
            if (IsAggressiveStageSearching)
            {
                return Int32.MaxValue;
            }

            MatchmakingStageAttributes mmrRangeAbove = mMatchmakingRules.RankedMatchmakingStages[AutomatchLobby.CurrentAutomatchStage];

            var aboveMMR = Q64.Real.IntValue(Q64.Math.Round(Q64.Real.UnsafeFromFloat(teamMMR * mmrRangeAbove.MMRRangePercentAbove)));

            var minAbove = mmrRangeAbove.MinRangeAbove;

            if (minAbove > 0)
            {
                aboveMMR = Q64.Math.Max(minAbove, aboveMMR);
            }

            return teamMMR + aboveMMR;
        }

        private Single CurrentStageTimeSec => IsAggressiveStageSearching ? Single.MaxValue : ((MatchmakingStageAttributes)mMatchmakingRules.RankedMatchmakingStages[AutomatchLobby.CurrentAutomatchStage]).TimeInStage;

        /// <summary>
        /// Runs once per entry, so a ranked stage advances at most one step per visit. A stage
        /// below 0 starts stage 0 and the clock, and is tested first so CurrentStageTimeSec never
        /// indexes with a negative stage. Otherwise the clock's elapsed value divided by 1000 must
        /// reach TimeInStage.
        /// </summary>
        private void DetermineMMRExpansion()
        {
            var commonData = CommonData;

            if (AutomatchLobby.MatchType != MatchType.Ranked || IsAggressiveStageSearching)
                return;

            if (AutomatchLobby.CurrentAutomatchStage < 0 || (commonData.MMRExpandingClock.GetElapsedTimeSinceStart() / 1000) >= CurrentStageTimeSec)
            {
                commonData.MMRExpandingClock.StartClock();

                AutomatchLobby.CurrentAutomatchStage++;

                var localTeamInfo = AutomatchLobby.TeamInfo[AutomatchLobby.LocalTeamID];

                var aggressive = IsAggressiveStageSearching;
            }
        }

        /// <summary>
        /// If the id does not parse as a 64-bit Steam id, no transition is made.
        /// </summary>
        private void MigrateToNewLobby(String foundLobbyId)
        {
            if (UInt64.TryParse(foundLobbyId, out var steamId))
            {
                TransitionTo(new MigratingAutomatchState(AutomatchLobby, new CSteamID(steamId)));
            }
        }
    }
}
