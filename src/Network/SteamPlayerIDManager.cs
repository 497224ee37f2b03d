/*
 * Maps Steam user IDs to network player IDs and display names. The local ID is read once from
 * Steam at construction, and a set observing ID takes over the local-player test.
 */
using Carbon.Network;
using Steamworks;

namespace Systems.Online.Steam.Network
{
    /// <summary>
    /// Steam implementation of player ID manager.
    /// </summary>
    public sealed class SteamPlayerIDManager : NetworkPlayerIDManager
    {
        public override NetworkPlayerID LocalPlayerID
        {
            get
            {
                return mLocalPlayerID;
            }
        }

        public override NetworkPlayerID ObservingPlayerID
        {
            get { return mObservingPlayerID; }
            set { mObservingPlayerID = value; }
        }

        private NetworkPlayerID mLocalPlayerID;

        private NetworkPlayerID mObservingPlayerID;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public SteamPlayerIDManager()
        {
            // Reads the Steam user at construction, so Steamworks must already be initialized.
            mLocalPlayerID = new NetworkPlayerID(SteamUser.GetSteamID().m_SteamID);
        }

        public override NetworkPlayerID GetPlayerID(ulong id)
        {
            return new NetworkPlayerID(id);
        }

        /// <summary>
        /// An invalid ID gives "&lt;INVALID&gt;" and a running Steam client gives the persona name.
        /// Otherwise the raw numeric ID is returned as text, so 42 gives "42".
        /// </summary>
        public override string GetDisplayName(NetworkPlayerID playerID)
        {
            if (playerID == NetworkPlayerID.kInvalidID)
            {
                return "<INVALID>";
            }

            if (SteamAPI.IsSteamRunning())
            {
                return SteamFriends.GetFriendPersonaName(new CSteamID(playerID.ID));
            }

            return playerID.ID.ToString();
        }

        /// <summary>
        /// While an observing ID is set, only that ID counts as local, and the real local ID
        /// returns false.
        /// </summary>
        public override bool IsLocalPlayer(NetworkPlayerID playerID)
        {
            if (ObservingPlayerID != NetworkPlayerID.kInvalidID)
            {
                return playerID == ObservingPlayerID;
            }

            return playerID == mLocalPlayerID;
        }
    }
}
