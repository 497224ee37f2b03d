using System;

namespace Carbon.Network
{
    /// <summary>
    /// Answers who the local player is and how players are named. Each player runs on its own
    /// thread, so <see cref="Instance"/> is kept per thread.
    /// </summary>
    public abstract class NetworkPlayerIDManager
    {
        [ThreadStatic]
        private static NetworkPlayerIDManager sInstance;

        /// <summary>
        /// The calling thread's manager, set by the network service that owns it.
        /// </summary>
        public static NetworkPlayerIDManager Instance
        {
            get { return sInstance; }
            internal set { sInstance = value; }
        }

        public abstract NetworkPlayerID LocalPlayerID { get; }

        /// <summary>
        /// The player being observed, or kInvalidID; while set, that player counts as local.
        /// </summary>
        public abstract NetworkPlayerID ObservingPlayerID { get; set; }

        public abstract NetworkPlayerID GetPlayerID(ulong id);

        public abstract string GetDisplayName(NetworkPlayerID playerID);

        public abstract bool IsLocalPlayer(NetworkPlayerID playerID);
    }
}
