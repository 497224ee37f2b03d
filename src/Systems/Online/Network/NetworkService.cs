using Carbon.Core;
using Carbon.Network;

namespace Systems.Online.Network
{
    /// <summary>
    /// Base of a platform network service: wires the transport, connection manager and session
    /// manager together and pumps them from <see cref="Update"/>.
    /// </summary>
    public abstract class NetworkService : INetworkService
    {
        private ISessionConnectionManager mSessionManager;
        private ConnectionManagerBase mConnectionManager;
        private TransportLayerBase mTransportLayer;

        public IConnectionManager ConnectionManager { get { return mConnectionManager; } }

        public ISessionConnectionManager SessionManager { get { return mSessionManager; } }

        public NetworkMessageFactory NetworkMessageFactory { get; private set; }

        /// <summary>
        /// Makes playerIDManager the calling thread's <see cref="NetworkPlayerIDManager.Instance"/>,
        /// then initializes the transport, the connections and the sessions on one clock and
        /// message factory.
        /// </summary>
        protected void Initialize(ISessionConnectionManager sessionManager, ConnectionManagerBase connectionManager, TransportLayerBase transportLayer, NetworkPlayerIDManager playerIDManager)
        {
            NetworkPlayerIDManager.Instance = playerIDManager;

            var clock = new RealTimeClock();
            clock.StartClock();
            NetworkMessageFactory = new NetworkMessageFactory();

            mTransportLayer = transportLayer;
            mConnectionManager = connectionManager;
            mSessionManager = sessionManager;

            mTransportLayer.Initialize(clock, NetworkMessageFactory);
            mConnectionManager.Initialize(clock, NetworkMessageFactory, mTransportLayer);
            mSessionManager.Initialize(clock, NetworkMessageFactory, mTransportLayer);
        }

        /// <summary>
        /// Per-frame pump, called by the host.
        /// </summary>
        public void Update()
        {
            UpdateNetwork();
        }

        /// <summary>
        /// Receives from the transport, then updates the connections and the sessions.
        /// </summary>
        protected virtual void UpdateNetwork()
        {
            mTransportLayer.Update();
            mConnectionManager.Update();
            mSessionManager.Update();
        }

        /// <summary>
        /// Shuts down the sessions, the connections (telling the peers) and the transport.
        /// </summary>
        public virtual void Shutdown()
        {
            mSessionManager.Shutdown();
            mConnectionManager.Shutdown();
            mTransportLayer.Shutdown();
        }
    }
}
