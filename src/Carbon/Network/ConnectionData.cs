using System.Collections.Generic;

namespace Carbon.Network
{
    /// <summary>
    /// What the connection manager knows about its connection to one player.
    /// </summary>
    public class ConnectionData
    {
        public ConnectionState ConnectionState { get; internal set; }

        /// <summary>
        /// Clock time (ms) when the player was last heard from, or the open was requested.
        /// </summary>
        internal long LastReceiveTimeMS;

        /// <summary>
        /// The player's last reported open connections, or null before its first report.
        /// </summary>
        internal KeyValuePair<NetworkPlayerID, long>[] NetworkView;

        /// <summary>
        /// The player's last reported ping variance.
        /// </summary>
        internal int VariancePing;
    }
}
