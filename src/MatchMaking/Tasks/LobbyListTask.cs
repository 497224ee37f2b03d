/*
 * Searches for Steam lobbies that match a set of filters and returns beacons with their data
 * loaded. Activation registers the list call result and a lobby-data callback, turns each
 * LobbyFilter into a Steam request filter, adds distance and count limits, and starts the request.
 * OnSteamLobbyList asks for the data of every returned lobby and records each accepted request in
 * mPendingLobbyData. OnSteamLobbyData removes each entry as its data arrives and keeps the
 * successful ones in mLobbyDetails. The result is set once the list has arrived and nothing is
 * left pending.
 */
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Steamworks;
using System;
using System.Collections.Generic;

namespace Systems.Online.Steam.MatchMaking.Tasks
{
    internal class LobbyListTask : MatchMakingTask<IEnumerable<ILobbyBeacon>>
    {
        /// <summary>
        /// A null filter set adds no key filters, so only the distance and count limits apply.
        /// </summary>
        private readonly IEnumerable<LobbyFilter> mFilters;
        private readonly int mResultCount;
        CallResult<LobbyMatchList_t> mLobbyListHandler;
        /// <summary>
        /// This callback fires for any lobby data update. Only updates for ids in mPendingLobbyData
        /// are acted on.
        /// </summary>
        Callback<LobbyDataUpdate_t> mLobbyDataHandler;

        /// <summary>
        /// Null until the list response arrives. OnSteamLobbyData treats a non-null value as
        /// meaning the list has been received.
        /// </summary>
        List<ILobbyBeacon> mLobbyDetails;
        /// <summary>
        /// Keyed by the 64-bit Steam lobby id, and holds lobbies whose data has been requested but
        /// not yet reported.
        /// </summary>
        Dictionary<ulong, SteamLobbyBeacon> mPendingLobbyData;

        public LobbyListTask(SteamRunner runner, int resultCount, IEnumerable<LobbyFilter> filters) : base(runner)
        {
            mFilters = filters;
            mResultCount = resultCount;
            mLobbyDetails = null;
        }

        protected override void OnSteamStateChanged(SteamTask<IEnumerable<ILobbyBeacon>> task, eSteamState oldState, eSteamState newState)
        {
            switch (newState)
            {
                case eSteamState.Enqueue: // Steam Task is ready to start
                    {
                        mRunner.EnqueueTask(this);
                    }
                    break;

                case eSteamState.Activate: // Request the lobby list
                    {
                        mLobbyListHandler = CallResult<LobbyMatchList_t>.Create(OnSteamLobbyList);
                        // Registered together with the list handler, before OnSteamLobbyList
                        // requests any lobby data.
                        mLobbyDataHandler = Callback<LobbyDataUpdate_t>.Create(OnSteamLobbyData);

                        // A fresh dictionary on each activation, so no pending entries carry over
                        // from an earlier run.
                        mPendingLobbyData = new Dictionary<ulong, SteamLobbyBeacon>();

                        // Create the Games Filter which will be sent to the search
                        //    Note - if no filters, just get all the available games
                        if (mFilters != null)
                        {
                            foreach (var filter in mFilters)
                            {
                                switch (filter.FilterType)
                                {
                                    case LobbyFilter.eFilterType.HasKey:
                                        // HasKey is expressed as a not-equal test against an empty
                                        // string, which an unset key reads as.
                                        SteamMatchmaking.AddRequestLobbyListStringFilter(filter.Key, string.Empty, ELobbyComparison.k_ELobbyComparisonNotEqual);
                                        break;
                                    case LobbyFilter.eFilterType.String:
                                        // A String filter keeps only lobbies whose value for the
                                        // key exactly equals the given string.
                                        SteamMatchmaking.AddRequestLobbyListStringFilter(filter.Key, filter.StringValue, ELobbyComparison.k_ELobbyComparisonEqual);
                                        break;
                                    case LobbyFilter.eFilterType.Numeric:
                                        // A Numeric filter keeps only lobbies whose numeric value
                                        // for the key equals the given number.
                                        SteamMatchmaking.AddRequestLobbyListNumericalFilter(filter.Key, filter.NumericValue, ELobbyComparison.k_ELobbyComparisonEqual);
                                        break;
                                    case LobbyFilter.eFilterType.NearValue:
                                        // A NearValue filter does not exclude lobbies. It orders
                                        // the results by how close their value is to the given
                                        // number.
                                        SteamMatchmaking.AddRequestLobbyListNearValueFilter(filter.Key, filter.NumericValue);
                                        break;
                                }
                            }
                        }

                        // Lower values  -> better latency
                        SteamMatchmaking.AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter.k_ELobbyDistanceFilterFar);
                        // Caps the number of lobbies returned at mResultCount. Like the filters
                        // above, it applies to the RequestLobbyList call that follows.
                        SteamMatchmaking.AddRequestLobbyListResultCountFilter(mResultCount);

                        // Steam applies the filters added above to this request.
                        SteamAPICall_t call = SteamMatchmaking.RequestLobbyList();
                        mLobbyListHandler.Set(call);

                        SteamState = eSteamState.PendingResult;
                    }
                    break;

                case eSteamState.Complete:
                    {
                        mLobbyListHandler.Dispose();
                        mLobbyDataHandler.Dispose();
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

        private void OnSteamLobbyList(LobbyMatchList_t callback, bool ioFailure)
        {
            if (ioFailure)
            {
                mTaskError = SteamError.FeatureUnvailableErr;
                SteamState = eSteamState.ResultError;
                return;
            }

            mLobbyDetails = new List<ILobbyBeacon>();
            // Walks indices from the last match down to zero. For example, three matches visit 2,
            // 1 and 0, and zero matches skip the loop.
            for (int i = (int)callback.m_nLobbiesMatching - 1; i >= 0; i--)
            {
                CSteamID lobbyId = SteamMatchmaking.GetLobbyByIndex(i);
                // A lobby whose data request is refused never becomes pending and is left out of
                // the results.
                if (SteamMatchmaking.RequestLobbyData(lobbyId))
                {
                    mPendingLobbyData[lobbyId.m_SteamID] = new SteamLobbyBeacon(lobbyId.m_SteamID);
                }
            }

            // With no matches, or with every data request refused, the task succeeds at once with
            // an empty list.
            if (mPendingLobbyData.Count < 1)
            {
                Result = mLobbyDetails;

                SteamState = eSteamState.ResultSuccess;
            }
        }

        private void OnSteamLobbyData(LobbyDataUpdate_t callback)
        {
            SteamLobbyBeacon tmpLobbyPtr;
            // Updates for lobbies this task did not request are ignored. Each requested lobby is
            // removed once, so repeated updates are not added twice, and a lobby that no longer
            // exists (success flag cleared) is left out.
            if (mPendingLobbyData.TryGetValue(callback.m_ulSteamIDLobby, out tmpLobbyPtr))
            {
                mPendingLobbyData.Remove(callback.m_ulSteamIDLobby);

                if (callback.m_bSuccess != 0)
                {
                    // The lobby data has now arrived, so the beacon can read its details.
                    tmpLobbyPtr.LoadDetails();

                    mLobbyDetails.Add(tmpLobbyPtr);
                }
            }

            // The task finishes only when every pending lobby has reported, and not before the
            // list itself has arrived. A lobby that never reports leaves it pending.
            if (mLobbyDetails != null && mPendingLobbyData.Count < 1)
            {
                // For example, if three lobbies are pending and two report success while one does
                // not, the third update finishes the task with two beacons.
                Result = mLobbyDetails;

                SteamState = eSteamState.ResultSuccess;
            }
        }
    }
}
