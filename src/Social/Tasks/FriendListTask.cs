using System.Collections.Generic;
using Carbon.Online;
using Carbon.Online.Profile;
using Steamworks;
using Systems.Online.Steam.Profile;

namespace Systems.Online.Steam.Social.Tasks
{
    /// <summary>
    /// Task for getting friends list
    /// </summary>
    class FriendListTask : SteamTask<IEnumerable<IPlayerProfile>>
    {
        /// <summary>
        /// Main Steam Runner
        /// </summary>
        private SteamRunner mRunner;

        /// <summary>
        /// C'tor
        /// </summary>
        public FriendListTask(SteamRunner runner) : base(null)
        {
            mRunner = runner;
            mSteamStateHandler = OnSteamStateChanged;
        }

        /// <summary>
        /// Callback for Steam state is change. Called from base class
        /// </summary>
        /// <param name="task">Steam request task that just changed state.</param>
        /// <param name="oldState">Previous state.</param>
        /// <param name="newState">New state.</param>
        protected void OnSteamStateChanged(SteamTask<IEnumerable<IPlayerProfile>> task, eSteamState oldState, eSteamState newState)
        {
            switch (newState)
            {
                case eSteamState.Enqueue:
                    // Enqueueing through the runner keeps the Steam calls in Activate on the
                    // runner's update rather than on the caller's thread.
                    mRunner.EnqueueTask(this);
                    break;
                case eSteamState.Activate:
                    var friendList = new List<IPlayerProfile>();
                    // Walks the indices from count - 1 down to 0, so the list comes out in reverse
                    // of Steam's index order; a count of 0 gives an empty list rather than null.
                    // Only immediate friends: blocked, requested and ignored users are not friends.
                    for (var i = SteamFriends.GetFriendCount(EFriendFlags.k_EFriendFlagImmediate) - 1; i >= 0; --i)
                    {
                        var friendProfile = new SteamPlayerProfile();
                        // Only the persona name is loaded here; the friend's avatar is never
                        // fetched, so each profile's Avatar stays empty and IsVaid stays false.
                        friendProfile.Load(SteamFriends.GetFriendByIndex(i, EFriendFlags.k_EFriendFlagImmediate));
                        friendList.Add(friendProfile);
                    }

                    // The result has to be set before ResultSuccess, because finalizing may hand
                    // it to the caller at once.
                    mTaskResult = friendList;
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
