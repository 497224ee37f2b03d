/*
 * Loads the current user's integer statistics as a state-driven task. Activate first tries to read
 * the stats directly. If any read fails, it subscribes to the stats-received callback, asks Steam
 * for the current stats and waits, and OnUserStatsReceived reloads them once they arrive. Finalize
 * passes the statistics to the callback only when no error was recorded, and Complete drops the
 * subscription if one was made.
 */
using Carbon.Online;
using Carbon.Online.Statistics;
using Steamworks;
using System;
using System.Collections.Generic;

namespace Systems.Online.Steam.Statistics.Tasks
{
	internal class GetPlayerStatsTask : SteamTask<IPlayerStatistics>
	{
		#region Fields -----------------------------------------

		readonly SteamRunner mRunner;

		SteamPlayerStatistics mPlayerStats = default;

		readonly IEnumerable<StatisticAttribute> mStatisticAttributes;

		Callback<UserStatsReceived_t> mUserStatsReceived = default;

		readonly Action<SteamPlayerStatistics> mOnStatsRetrieved = default;

		#endregion Fields

		public GetPlayerStatsTask(SteamRunner runner, IEnumerable<StatisticAttribute> statisticAttributes, Action<SteamPlayerStatistics> onStatsRetrieved)
			:base(null)
		{
			mRunner = runner;
			mSteamStateHandler = OnSteamStateChanged;

			mStatisticAttributes = statisticAttributes;
			mOnStatsRetrieved = onStatsRetrieved;
		}

		protected void OnSteamStateChanged(SteamTask<IPlayerStatistics> task, eSteamState oldState, eSteamState newState)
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
						CSteamID currentUserId = SteamUser.GetSteamID();
						// A new statistics object is made on each activation, so no values carry
						// over from an earlier run.
						mPlayerStats = new SteamPlayerStatistics(mStatisticAttributes);
						// If every stat reads at once, the task succeeds in the same step and no
						// request is sent.
						if(mPlayerStats.Load(currentUserId))
						{
							mTaskResult = mPlayerStats;
							SteamState = eSteamState.ResultSuccess;
						}
						else
						{
							// The subscription is made only on this path, which is why Complete
							// checks it for null before disposing it.
							mUserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
							SteamUserStats.RequestCurrentStats();

							SteamState = eSteamState.PendingResult;
						}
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
							mOnStatsRetrieved(mPlayerStats);
							Status = RequestStatus.Success;
						}
					}
					break;

				case eSteamState.Complete:
					{
						// Cleared after disposal, so a second Complete does not dispose it twice.
						if (mUserStatsReceived != null)
						{
							mUserStatsReceived.Dispose();
							mUserStatsReceived = null;
						}
					}
					break;
			}
		}

		private void OnUserStatsReceived(UserStatsReceived_t callback)
		{
			// Another user's stats leave the task pending; a failed request is an error. The task
			// succeeds even if the reload still fails for some stats.
			if(callback.m_steamIDUser != SteamUser.GetSteamID())
			{
				return;
			}

			if(callback.m_eResult != EResult.k_EResultOK)
			{
				// The Steam result code goes into the message to make the failure readable.
				mTaskError = new SteamError { Reason = ErrorReason.PlatformErr, Message = string.Format("Unable to retrieve stats: {0}", callback.m_eResult) };
				SteamState = eSteamState.ResultError;
				return;
			}

			// The same object made in Activate is reloaded, so the reference already stored in
			// mPlayerStats stays valid.
			mPlayerStats.Load(callback.m_steamIDUser);

			mTaskResult = mPlayerStats;
			SteamState = eSteamState.ResultSuccess;
		}
	}
}
