/*
 * Fetches the local Steam user's name and large avatar as a profile, driven by state changes from
 * the SteamTask base. Activation asks Steam for the user's data and either loads it at once or
 * waits for a persona-change callback. LoadPersona then either finishes with the avatar or waits
 * again for an avatar-loaded callback. Completion disposes whichever Steam callbacks were
 * registered, and finalization reports the profile to the owner only when no error was recorded.
 */
using Carbon.Online;
using Carbon.Online.Profile;
using Steamworks;
using System;

namespace Systems.Online.Steam.Profile.Tasks
{
    class SteamPlayerProfileTask : SteamTask<IPlayerProfile>
    {
        private readonly SteamRunner mRunner;
        private Callback<PersonaStateChange_t> mPersonaHandler;
        private Callback<AvatarImageLoaded_t> mAvatarLoadedHandler;
        private CSteamID mSteamID;
        private SteamPlayerProfile mProfile;
        private readonly Action<SteamPlayerProfile> mOnProfileRetrieved;

        /// <summary>
        /// Constructor
        /// </summary>
        public SteamPlayerProfileTask(SteamRunner runner, Action<SteamPlayerProfile> onProfileRetrieved) : base(null)
        {
            mRunner = runner;
            // Routes every state change of the base task through OnSteamStateChanged.
            mSteamStateHandler = OnSteamStateChanged;
            mOnProfileRetrieved = onProfileRetrieved;
        }

        /// <summary>
        /// Callback for Steam state is change.
        /// Called from base class
        /// </summary>
        /// <param name="oldState">Previous state</param>
        /// <param name="newState">New state</param>
        /// <param name="task">Steam request task thats just changed state</param>
        protected void OnSteamStateChanged(SteamTask<IPlayerProfile> task, eSteamState oldState, eSteamState newState)
        {
            switch (newState)
            {
                case eSteamState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;
                case eSteamState.Activate:
                    mPersonaHandler = Callback<PersonaStateChange_t>.Create(OnPersonaChanged);
                    mSteamID = SteamUser.GetSteamID();
                    mProfile = new SteamPlayerProfile(mSteamID);
                    // Passing true asks for the name only. A true result means Steam still has to
                    // fetch the data, so the task waits for OnPersonaChanged. A false result means
                    // the data is cached and is loaded now.
                    if (SteamFriends.RequestUserInformation(mSteamID, true))
                    {
                        SteamState = eSteamState.PendingResult;
                        return;
                    }

                    LoadPersona();

                    break;
                // Disposing here stops further Steam callbacks from reaching the task after it
                // ends.
                case eSteamState.Complete:
                    if (mPersonaHandler != null)
                    {
                        mPersonaHandler.Dispose();
                        mPersonaHandler = null;
                    }

                    if (mAvatarLoadedHandler != null)
                    {
                        mAvatarLoadedHandler.Dispose();
                        mAvatarLoadedHandler = null;
                    }

                    break;
                case eSteamState.FinalizeState:
                    // On error the owner's callback is skipped, so any profile the owner cached
                    // earlier stays as it was.
                    if (mTaskError != null)
                    {
                        Status = Carbon.Online.RequestStatus.FAILED;
                    }
                    else
                    {
                        // Runs before Status changes, so the owner holds the profile by the time
                        // the request reads as completed.
                        mOnProfileRetrieved(mProfile);
                        Status = Carbon.Online.RequestStatus.COMPLETED;
                    }

                    break;
            }
        }

        /// <summary>
        /// Persona (player) state has changed in Steam
        /// </summary>
        /// <param name="callback">Persona state change data from Steam.</param>
        private void OnPersonaChanged(PersonaStateChange_t callback)
        {
            // Steam raises persona changes for every user, so only the local user's change reloads
            // the profile. Each such change runs LoadPersona again.
            if (callback.m_ulSteamID != mSteamID.m_SteamID)
            {
                return;
            }

            LoadPersona();
        }

        private void LoadPersona()
        {
            // Refreshes the ID and name, which may have arrived since the constructor read them.
            mProfile.Load(mSteamID);

            // Initiate avatar image load.
            var avatarHandle = SteamFriends.GetLargeFriendAvatar(mSteamID);
            // A handle of -1 means Steam is still fetching the image; the task then waits for
            // AvatarImageLoaded for this user; a later persona update keeps the one registration.
            if (avatarHandle == -1)
            {
                if (mAvatarLoadedHandler == null)
                {
                    mAvatarLoadedHandler = Callback<AvatarImageLoaded_t>.Create(OnAvatarLoaded);
                }
                SteamState = eSteamState.PendingResult;
            }
            else
            {
                mProfile.Avatar.Load(avatarHandle);
                mTaskResult = mProfile;

                // Request complete.
                SteamState = eSteamState.ResultSuccess;
            }
        }

        private void OnAvatarLoaded(AvatarImageLoaded_t callback)
        {
            if (callback.m_steamID != mSteamID)
            {
                return;
            }

            // Uses the size Steam reports in the callback, so the avatar skips its own size query.
            mProfile.Avatar.Load(callback.m_iImage, callback.m_iWide, callback.m_iTall);
            mTaskResult = mProfile;

            // Request complete.
            SteamState = eSteamState.ResultSuccess;
        }
    }
}
