using Carbon.Online.Profile;
using Steamworks;

namespace Systems.Online.Steam.Profile
{
    /// <summary>
    /// Base player profile.
    /// </summary>
    class SteamPlayerProfile : IPlayerProfile
    {
        //
        // Properties
        //

        /// <inheritdoc />
        /// <summary>
        /// <see cref="IPlayerProfile.Id"/>
        /// </summary>
        public string Id
        {
            // Id is the 64-bit Steam ID in decimal text, which is the form FriendActionTask parses
            // back with ulong.Parse.
            get { return mSteamID.ToString(); }
        }

        /// <inheritdoc />
        /// <summary>
        /// <see cref="IPlayerProfile.DisplayName"/>
        /// </summary>
        public string DisplayName { get; set; }

        /// <inheritdoc />
        /// <summary>
        /// <see cref="IPlayerProfile.Avatar"/>
        /// </summary>
        IPlayerAvatar IPlayerProfile.Avatar { get { return Avatar; } }

        /// <summary>
        /// Your locally-stored, persistent Steam CSteamID.
        /// </summary>
        private CSteamID mSteamID;

        public SteamPlayerAvatar Avatar { get; private set; }


        /// Constructor
        public SteamPlayerProfile()
        {
            // The parameterless constructor leaves the Steam ID at its default and DisplayName
            // null until Load is called.
            Avatar = new SteamPlayerAvatar();
        }

        /// Constructor
        public SteamPlayerProfile(CSteamID id)
        {
            mSteamID = id;
            // This may return a placeholder name until Steam has the persona data; the profile
            // task loads the name again after its persona callback.
            DisplayName = SteamFriends.GetFriendPersonaName(mSteamID);
            Avatar = new SteamPlayerAvatar();
        }


        /// <summary>
        /// Load the local player profile from Steam client.
        /// </summary>
        /// <returns>true if successful.</returns>
        public bool Load(CSteamID steamId)
        {
            mSteamID = steamId;

            // Load only refreshes the id and name; the avatar has to be loaded separately through
            // Avatar.
            DisplayName = SteamFriends.GetFriendPersonaName(steamId);
            return true;
        }
    }
}
