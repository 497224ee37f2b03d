using Carbon.Network;

namespace Systems.Online.Steam.Network
{
    /// <summary>
    /// Steam implementation of INetworkService. Only handles Carbon reliable packets
    /// </summary>
    public sealed class SteamNetworkService : Systems.Online.Network.NetworkService
    {
        /// <summary>
        /// Denotes a delegate type to handle Steam network update requests.
        /// </summary>
        public delegate void NetworkUpdateHandler();
        
        /// <summary>
        /// Callback to use when the NetworkService is updating.
        /// </summary>
        private readonly NetworkUpdateHandler mNetworkUpdateCallback;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="updateCallback">Callback to use when the NetworkService is updating.</param>
        public SteamNetworkService(NetworkUpdateHandler updateCallback)
        {
            mNetworkUpdateCallback = updateCallback;

            // The player ID manager reads SteamUser in its constructor, so Steam must already be
            // initialized when this service is built.
            var playerIdManager = new SteamPlayerIDManager();
            var transport = new SteamTransportLayer();
            var connections = new SteamConnectionManager();
            // The session manager takes the same connection manager instance that is passed to
            // Initialize, so its event subscriptions see the connections this service drives.
            var sessions = new SteamSessionManager(connections);

            Initialize(sessions, connections, transport, playerIdManager);
        }

        /// <summary>
        /// Sets the debug ping to use when debugging latency. 
        /// </summary>
        /// <param name="playerPing">The debug player ping to use.</param>
        public void SetDebugPlayerPing(IDebugPlayerPing playerPing)
        {
            if (ConnectionManager != null)
            {
                ConnectionManager.SetDebugPlayerPing(playerPing);
            }
        }

        public override void Shutdown()
        {
            base.Shutdown();
        }

        protected override void UpdateNetwork()
        {
            if (mNetworkUpdateCallback != null)
            {
                // The outside callback runs before the base network update in every tick.
                mNetworkUpdateCallback();
            }

            base.UpdateNetwork();
        }
    }
}
