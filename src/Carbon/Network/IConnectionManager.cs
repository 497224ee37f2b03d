namespace Carbon.Network
{
    /// <summary>
    /// Connections to other players, as the network service exposes them.
    /// </summary>
    public interface IConnectionManager
    {
        /// <summary>
        /// Whether the platform's match-making backend is reachable.
        /// </summary>
        bool IsMatchMakingConnected { get; }

        void SetDebugPlayerPing(IDebugPlayerPing playerPing);

        /// <summary>
        /// Starts a connection to the player; true when one exists or was started.
        /// </summary>
        bool OpenConnection(NetworkPlayerID playerID);

        void RequestCloseConnection(NetworkPlayerID playerID);
    }
}
