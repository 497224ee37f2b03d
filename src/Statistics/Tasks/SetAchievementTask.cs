/*
 * Unlocks one achievement for the current user and asks Steam to store the stats. The task does
 * this in a single Activate step and reports success in that same step, without waiting for the
 * store to finish.
 */
using Carbon.Online;
using Steamworks;

namespace Systems.Online.Steam.Statistics.Tasks
{
	internal class SetAchievementTask : SteamTask<EmptyResponse>
	{
		#region Fields -----------------------------------------

		SteamRunner mRunner;

		string mAchievementID;

		#endregion Fields

		public SetAchievementTask(SteamRunner runner, string achievementID)
			:base(null)
		{
			mRunner = runner;
			mSteamStateHandler = OnSteamStateChanged;

			mAchievementID = achievementID;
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
						SteamUserStats.SetAchievement(mAchievementID);
						SteamUserStats.StoreStats();

						// mTaskError is not set anywhere in this task, so finalize takes the
						// success branch.
						SteamState = eSteamState.ResultSuccess;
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
			}
		}
	}
}
