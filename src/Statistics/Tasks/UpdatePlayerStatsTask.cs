/*
 * Applies a batch of integer stat increments, writing plain stats in one pass and leaderboard
 * scores one board at a time. The constructor sorts the updates by an "lb:" name prefix into plain
 * stats and leaderboard totals, adding each increment to a starting value. Activate sets and
 * stores the plain stats, then starts a find for the first queued board. Each find result uploads
 * that board's total and starts the next find, until the queue is empty and the task succeeds.
 */
using Carbon.Online;
using Carbon.Online.Statistics;
using Steamworks;
using System.Collections.Generic;

namespace Systems.Online.Steam.Statistics.Tasks
{
	internal class UpdatePlayerStatsTask : SteamTask<EmptyResponse>
	{
		#region Fields -----------------------------------------

		SteamRunner mRunner;

		Dictionary<string, int> mUpdates;

		Queue<KeyValuePair<string, int>> mLeaderboardUpdateQueue;

		CallResult<LeaderboardFindResult_t> mFindLeaderboardHandler = default;

		#endregion Fields

		/// <summary>
		/// Splits on ':'. "lb:Score" gives "Score" and true, "x:Score" gives "Score" and false, and
		/// "Score" stays as it is and gives false. Any part after a second colon is dropped.
		/// </summary>
		private bool IsLeaderboardStatName(string statName, out string name)
		{
			name = statName;
			string[] splitName = statName.Split(':');

			if(splitName.Length > 1)
			{
				name = splitName[1];
				return splitName[0] == "lb";
			}

			return false;
		}

		public UpdatePlayerStatsTask(SteamRunner runner, IEnumerable<IStatistic> statUpdates, Dictionary<string, IStatistic> currentStats)
			:base(null)
		{
			mRunner = runner;
			mSteamStateHandler = OnSteamStateChanged;

			mUpdates = new Dictionary<string, int>();
			mLeaderboardUpdateQueue = new Queue<KeyValuePair<string, int>>();

			Dictionary<string, int> leaderboardupdates = new Dictionary<string, int>();


			// Break updates out in to one of 2 dictionaries so we handle achievements in one go
			foreach(var update in statUpdates)
			{
				if(update.ValueType == StatisticValueType.Int)
				{
					var intStatUpdate = (IIntegerStatistic)update;
					string leaderboardName;

					// Updates are keyed by the name after the prefix. Later updates for the same
					// name add to the running total rather than reading the base value again.
					var updates = IsLeaderboardStatName(update.Id, out leaderboardName) ? leaderboardupdates : mUpdates;

					int updateValue = 0;
					if(updates.ContainsKey(leaderboardName))
					{
						updateValue = updates[leaderboardName];
					}
					else
					{
						IStatistic stat;
						// The base value is looked up by the full id, prefix included, and only
						// for App usage. A Global stat, or an id not in currentStats, starts from
						// 0. Example: current 10 with updates +3 and +4 gives 13, then 17.
						if(intStatUpdate.Usage == StatisticUsageType.App && currentStats.TryGetValue(update.Id, out stat))
						{
							updateValue = ((IIntegerStatistic)stat).Value;
						}
					}

					updates[leaderboardName] = updateValue + ((IIntegerStatistic)update).Value;
				}
			}

			// Boards are queued in the dictionary's enumeration order, one entry per board name.
			foreach(var entry in leaderboardupdates)
			{
				mLeaderboardUpdateQueue.Enqueue(entry);
			}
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
						// Update the achievements
						if(mUpdates.Count > 0)
						{
							foreach(var entry in mUpdates)
							{
								SteamUserStats.SetStat(entry.Key, entry.Value);
							}

							// StoreStats is called once, after all SetStat calls, so the whole
							// batch is committed together.
							SteamUserStats.StoreStats();
						}

						// Update the leaderboards
						if(mLeaderboardUpdateQueue.Count > 0)
						{
							mFindLeaderboardHandler = CallResult<LeaderboardFindResult_t>.Create(OnLeaderboardFound);

							// Peek rather than Dequeue: the entry stays at the head of the queue
							// until its find result arrives, where OnLeaderboardFound removes it.
							var leaderboardStat = mLeaderboardUpdateQueue.Peek();
							SteamAPICall_t hSteamAPICall = SteamUserStats.FindLeaderboard(leaderboardStat.Key);
							mFindLeaderboardHandler.Set(hSteamAPICall);

							SteamState = eSteamState.PendingResult;
						}
						else
						{
							// With no boards queued, the task succeeds as soon as the plain stats
							// are stored.
							SteamState = eSteamState.ResultSuccess;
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
					}
					break;
			}
		}

		private void OnLeaderboardFound(LeaderboardFindResult_t pCallback, bool bIOFailure)
		{
			// An IO failure ends the task in error, and the boards still in the queue are not
			// uploaded.
			if (bIOFailure)
			{
				mTaskError = SteamError.FeatureUnvailableErr;
				SteamState = eSteamState.ResultError;
			}
			else
			{
				// Dequeued whether or not the board is found, so a missing board is skipped and
				// the chain moves on.
				var leaderboard = mLeaderboardUpdateQueue.Dequeue();

				if(pCallback.m_bLeaderboardFound != 0)
				{
					// The upload result is not tracked; the next find starts at once. ForceUpdate, as
					// in UpdatePlayerLeaderboardTask, puts the summed value on the board.
					SteamUserStats.UploadLeaderboardScore(pCallback.m_hSteamLeaderboard, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate, leaderboard.Value, null, 0);
				}

				if(mLeaderboardUpdateQueue.Count > 0)
				{
					var nextLeaderboardStat = mLeaderboardUpdateQueue.Peek();
					SteamAPICall_t hSteamAPICall = SteamUserStats.FindLeaderboard(nextLeaderboardStat.Key);
					// The same call-result handler is reused for each find, and every result comes
					// back to this method until the queue runs out.
					mFindLeaderboardHandler.Set(hSteamAPICall);
				}
				else
				{
					SteamState = eSteamState.ResultSuccess;
				}
			}
		}
	}
}
