/*
 * Fetches one page of a named Steam leaderboard, as a task driven by state changes. On Activate it
 * registers two call results and asks Steam to find the board. OnLeaderboardFound then chooses the
 * request kind and the range and starts the score download. OnLeaderboardResults builds a
 * SteamLeaderboard from that page and marks success. On finalize the callback gets the leaderboard
 * only when no error was recorded, and on Complete both call results are disposed.
 */
using System;
using Carbon.Online;
using Carbon.Online.Statistics;
using Steamworks;

namespace Systems.Online.Steam.Statistics.Tasks
{
	internal class GetLeaderboardTask : SteamTask<IPlayerLeaderboard>
	{
		#region Fields -----------------------------------------

		SteamRunner mRunner;

		SteamLeaderboard_t mLeaderboardHandle;

		/// <summary>
		/// Built in OnLeaderboardResults and passed to the callback in FinalizeState.
		/// </summary>
		SteamLeaderboard mLeaderBoarder;

		CallResult<LeaderboardFindResult_t> mFindLeaderboardHandler = default;

		CallResult<LeaderboardScoresDownloaded_t> mLeaderboardScoresHandler = default;

		readonly Action<SteamLeaderboard> mOnLeaderboardRetrieved = default;

		LeaderboardType mLeaderboardType = LeaderboardType.Global;

		string mLeaderboardId;

		// For convenience the caller can supply a user id to make this call directly in to leaderboard request mode. Exposing user id to the Leaderboader
		// interface would make the request look confusing as it would be ignored.
		ulong mPlayerId;

		int mOffset;

		int mMaxEntries;

		bool mFriendsOnly;

		#endregion Fields

		public GetLeaderboardTask(SteamRunner runner, string leaderboardId, string userId, int startPos, int entryCount, bool friendsOnly, Action<SteamLeaderboard> onLeaderboardRetrieved)
			: base(null)
		{
			mRunner = runner;
			mSteamStateHandler = OnSteamStateChanged;

			mLeaderboardId = leaderboardId;
			// Only whether a user id was supplied is kept. Any non-empty id becomes 1, which later
			// selects an around-user request; the id's text is not used.
			mPlayerId = string.IsNullOrEmpty(userId) ? 0ul : 1ul;

			mOffset = startPos;
			mMaxEntries = entryCount;
			mFriendsOnly = friendsOnly;

			mOnLeaderboardRetrieved = onLeaderboardRetrieved;
			mLeaderboardType = LeaderboardType.Global;
		}

		protected void OnSteamStateChanged(SteamTask<IPlayerLeaderboard> task, eSteamState oldState, eSteamState newState)
		{
			switch(newState)
			{
				case eSteamState.Enqueue:
					{
						mRunner.EnqueueTask(this);
					}
					break;
				case eSteamState.Activate:
					{
						// The download handler is created here as well, so that it already exists
						// when OnLeaderboardFound sets it with the download call.
						mFindLeaderboardHandler = CallResult<LeaderboardFindResult_t>.Create(OnLeaderboardFound);
						mLeaderboardScoresHandler = CallResult<LeaderboardScoresDownloaded_t>.Create(OnLeaderboardResults);

						SteamAPICall_t hSteamAPICall = SteamUserStats.FindLeaderboard(mLeaderboardId);
						mFindLeaderboardHandler.Set(hSteamAPICall);

						// The task now waits until OnLeaderboardFound or OnLeaderboardResults
						// moves it to a result state.
						SteamState = eSteamState.PendingResult;
					}
					break;

				case eSteamState.FinalizeState:
					{
						if (mTaskError != null)
						{
							Status = RequestStatus.Error;
						}
						else
						{
							mOnLeaderboardRetrieved(mLeaderBoarder);
							Status = RequestStatus.Success;
						}
					}
					break;

				case eSteamState.Complete:
					{
						mFindLeaderboardHandler.Dispose();
						mLeaderboardScoresHandler.Dispose();
					}
					break;
			}
		}

		private void OnLeaderboardFound(LeaderboardFindResult_t pCallback, bool bIOFailure)
		{
			// A board that Steam does not find is reported with the same error as an IO failure.
			if (bIOFailure || pCallback.m_bLeaderboardFound == 0)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
			}
			else
			{
				mLeaderboardHandle = pCallback.m_hSteamLeaderboard;
				ELeaderboardDataRequest eDataReq = ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal;
				mLeaderboardType = LeaderboardType.Global;

				if(mPlayerId != 0)
				{
					eDataReq = ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser;
					mLeaderboardType = LeaderboardType.Local;
				}

				// Friends-only is checked last, so it wins over an around-user request: a user id
				// together with friendsOnly gives a Friends request.
				if(mFriendsOnly)
				{
					eDataReq = ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends;
					mLeaderboardType = LeaderboardType.Friends;
				}

				// For around-user requests mOffset and mMaxEntries are read by the platform as a
				// range relative to the player, not absolute ranks; a global page ends
				// mMaxEntries - 1 ranks after its start.
				int rangeEnd = eDataReq == ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal ? mOffset + mMaxEntries - 1 : mMaxEntries;
				// Example: a global request with offset 1 and 10 entries asks for ranks 1 to 10.
				// An around-user request with offset -5 and 10 entries asks for 5 above the player
				// to 10 below.
				SteamAPICall_t hSteamAPICall = SteamUserStats.DownloadLeaderboardEntries(mLeaderboardHandle, eDataReq, mOffset, rangeEnd);
				mLeaderboardScoresHandler.Set(hSteamAPICall);
			}
		}

		private void OnLeaderboardResults(LeaderboardScoresDownloaded_t pCallback, bool IOFailure)
		{
			if (IOFailure)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
			}
			else
			{
				// The type recorded here is the one chosen in OnLeaderboardFound. The offset is
				// the one given at construction, even for relative requests.
				mLeaderBoarder = new SteamLeaderboard(mLeaderboardId, mLeaderboardType);
				mLeaderBoarder.Load(mOffset, ref pCallback);

				mTaskResult = mLeaderBoarder;
				SteamState = eSteamState.ResultSuccess;
			}
		}
	}
}
