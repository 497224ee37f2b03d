/*
 * Uploads one score, with its detail values, to a named Steam leaderboard. Activate registers
 * handlers for the find and for the upload, then starts the find. OnLeaderboardFound uploads with
 * ForceUpdate when the board exists and marks the task successful straight away, without waiting
 * for the upload. Complete disposes both handlers.
 */
using Carbon.Online;
using Steamworks;
using System;

namespace Systems.Online.Steam.Statistics.Tasks
{
	internal class UpdatePlayerLeaderboardTask : SteamTask<EmptyResponse>
	{
		#region Fields -----------------------------------------

		SteamRunner mRunner;

		CallResult<LeaderboardFindResult_t> mFindLeaderboardHandler = default;

		CallResult<LeaderboardScoreUploaded_t> mUpdatedLeaderboardHandler = default;

		string mLeaderboardId;

		int mScore;

		int[] mDetails;

		#endregion Fields

		public UpdatePlayerLeaderboardTask(SteamRunner runner, string leaderboardId, int score, int[] details)
			:base(null)
		{
			mRunner = runner;
			mSteamStateHandler = OnSteamStateChanged;

			mLeaderboardId = leaderboardId;
			mScore = score;

			// The details are copied, so later changes to the caller's array do not change what is
			// uploaded. A null array throws here, at construction.
			mDetails = new int[details.Length];
			Array.Copy(details, mDetails, details.Length);
		}

		protected void OnSteamStateChanged(SteamTask<EmptyResponse> task, eSteamState oldState, eSteamState newState)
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
						mUpdatedLeaderboardHandler = CallResult<LeaderboardScoreUploaded_t>.Create(OnUpdatedLeaderboard);
						mFindLeaderboardHandler = CallResult<LeaderboardFindResult_t>.Create(OnLeaderboardFound);

						SteamAPICall_t hSteamAPICall = SteamUserStats.FindLeaderboard(mLeaderboardId);
						mFindLeaderboardHandler.Set(hSteamAPICall);

						SteamState = eSteamState.PendingResult;
					}
					break;

				case eSteamState.FinalizeState:
					{
						if(mTaskError != null)
						{
							Status = RequestStatus.Error;
						}
						else
						{
							Status = RequestStatus.Success;
						}
					}
					break;

				case eSteamState.Complete:
					{
						if (mFindLeaderboardHandler != null)
						{
							mFindLeaderboardHandler.Dispose();
							mFindLeaderboardHandler = null;
						}

						if (mUpdatedLeaderboardHandler != null)
						{
							mUpdatedLeaderboardHandler.Dispose();
							mUpdatedLeaderboardHandler = null;
						}
					}
					break;
			}
		}

		private void OnLeaderboardFound(LeaderboardFindResult_t pCallback, bool bIOFailure)
		{
			if (bIOFailure)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
			}
			else
			{
				// A board that is not found is skipped, and the task still ends in success; only
				// an IO failure ends it in error.
				if(pCallback.m_bLeaderboardFound != 0)
				{
					// ForceUpdate writes this score even when it is lower than the one already
					// stored.
					SteamAPICall_t hSteamAPICall = SteamUserStats.UploadLeaderboardScore(pCallback.m_hSteamLeaderboard, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate, mScore, mDetails, mDetails.Length);

					if (mUpdatedLeaderboardHandler != null)
					{
						mUpdatedLeaderboardHandler.Set(hSteamAPICall);
					}
				}

				// Success is set before the upload's own result arrives.
				SteamState = eSteamState.ResultSuccess;
			}
		}

		private void OnUpdatedLeaderboard(LeaderboardScoreUploaded_t pCallback, bool bIOFailure)
		{
			if(!bIOFailure)
			{
				var success = pCallback.m_bSuccess;
			}
		}
	}
}
