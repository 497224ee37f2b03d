using Carbon.Online;
using Steamworks;

namespace Systems.Online.Steam.Social.Tasks
{
    /// <summary>
    /// Task for performing an action to a specific friend
    /// </summary>
    class FriendActionTask : SteamTask<EmptyResponse>
    {
        /// <summary>
        /// Main Steam Runner
        /// </summary>
        private SteamRunner mRunner;

        /// <summary>
        /// Friend Id
        /// </summary>
        private ulong mFriendId;

        /// <summary>
        /// Is this an unfriend action
        /// </summary>
        private bool mIsUnFriend;

        /// <summary>
        /// C'tor
        /// </summary>
        public FriendActionTask(SteamRunner runner, string friendId, bool unfriend) : base(null)
        {
            mRunner = runner;
            mSteamStateHandler = OnSteamStateChanged;

            // ulong.Parse throws on a null, empty, non-numeric or out-of-range id, so a bad friend
            // id fails here at construction rather than when the task runs.
            mFriendId = ulong.Parse(friendId);
            mIsUnFriend = unfriend;
        }

        /// <summary>
        /// Callback for Steam state is change. Called from base class
        /// </summary>
        /// <param name="task">Steam request task that just changed state.</param>
        /// <param name="oldState">Previous state.</param>
        /// <param name="newState">New state.</param>
        protected void OnSteamStateChanged(SteamTask<EmptyResponse> task, eSteamState oldState, eSteamState newState)
        {
            switch (newState)
            {
                case eSteamState.Enqueue:
                    // The task never runs on its own; it only goes to Activate once the runner
                    // picks it up from its queue.
                    mRunner.EnqueueTask(this);
                    break;
                case eSteamState.Activate:
                    // The overlay call returns nothing to check, so the task counts as a success
                    // once the overlay is asked to open, whatever the player then does in it.
                    var steamId = new CSteamID(mFriendId);
                    if (mIsUnFriend)
                    {
                        // show to remove
                        SteamFriends.ActivateGameOverlayToUser("friendremove", steamId);
                    }
                    else
                    {
                        SteamFriends.ActivateGameOverlayToUser("friendadd", steamId);
                    }

                    // Setting ResultSuccess here moves the task on to finalizing; mTaskError stays
                    // null on this path, so FinalizeState reports COMPLETED.
                    SteamState = eSteamState.ResultSuccess;
                    break;
                case eSteamState.FinalizeState:
                    if (mTaskError != null)
                    {
                        Status = Carbon.Online.RequestStatus.FAILED;
                    }
                    else
                    {
                        Status = Carbon.Online.RequestStatus.COMPLETED;
                    }

                    break;
            }
        }
    }
}
