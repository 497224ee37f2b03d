namespace Carbon.Network
{
    /// <summary>
    /// The network service: connections to other players, pumped once per frame by the host.
    /// </summary>
    public interface INetworkService
    {
        IConnectionManager ConnectionManager { get; }

        /// <summary>
        /// Per-frame pump: receives, updates connections and sessions.
        /// </summary>
        void Update();
    }
}
