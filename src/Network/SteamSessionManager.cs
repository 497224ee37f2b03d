using Carbon.Core.Collections;
using Carbon.Network;
using System.Collections.Generic;

namespace Systems.Online.Steam.Network
{
    /// <summary>
    /// Steam implementation of session service.
    /// </summary>
    public sealed class SteamSessionManager : ISessionConnectionManager
    {
        public int HighestLatencyMS { get { return 0; } }

        public event SessionConnectionHandler OnConnectionFailed = e => { };
        public event SessionConnectionHandler OnConnectionOpened = e => { };
        public event SessionConnectionHandler OnConnectionClosed = e => { };
        public event SessionConnectionMessageHandler OnMessageReceived = (e, m) => { };

        /// <summary>
        /// Connection manager for Steam
        /// </summary>
        private readonly SteamConnectionManager mConnectionManager;

        /// <summary>
        /// List with the player IDs we have connections (session) open
        /// </summary>
        private readonly Collection<NetworkPlayerID> mSessionConnections;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="connManager">Network connection manager</param>
        public SteamSessionManager(SteamConnectionManager connManager)
        {
            mConnectionManager = connManager;
            mSessionConnections = new Collection<NetworkPlayerID>();
        }

        /// <summary>
        /// The clock, factory and transport are not used here; Initialize only subscribes to the
        /// connection manager's events and must be paired with Shutdown so the handlers are
        /// removed.
        /// </summary>
        public void Initialize(Carbon.Core.IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer)
        {
            // Register the callbacks from the connection manager
            mConnectionManager.NetworkConnectionOpen += OnChannelOpened;
            mConnectionManager.NetworkConnectionDisconnect += OnChannelClosed;
            mConnectionManager.NetworkConnectionMessageReceive += OnChannelMessage;
        }

        /// <summary>
        /// Update call
        /// </summary>
        public void Update()
        {
        }

        /// <summary>
        /// Shutdown and clean-up.
        /// </summary>
        public void Shutdown()
        {
            // Unregister the callbacks from the connection manager.
            mConnectionManager.NetworkConnectionOpen -= OnChannelOpened;
            mConnectionManager.NetworkConnectionDisconnect -= OnChannelClosed;
            mConnectionManager.NetworkConnectionMessageReceive -= OnChannelMessage;
        }

        /// <summary>
        /// OpenConnection
        /// </summary>
        /// <param name="playerID">Player to open connection with</param>
        public void OpenConnection(NetworkPlayerID playerID)
        {
            // Add the player ID to our list of session connections if we are not tracking it... this allow us to only track the channels we need to.
            if (!mConnectionManager.IsPlayerConnectionOpen(playerID, true)
                    && !mSessionConnections.Contains(playerID))
            {
                mSessionConnections.Add(playerID);
            }

            // If there is a connection open already or we can open a new one, then signal the session that a connection has made it though.
            if (mConnectionManager.IsPlayerConnectionOpen(playerID, true)
                    || mConnectionManager.OpenConnection(playerID))
            {
                OnConnectionOpened(playerID);
            }
        }

        public void DisconnectFromPlayer(NetworkPlayerID playerID)
        {
            // Remove the player ID from our tracked connections list as no longer want to call callbacks for it.
            if (mSessionConnections.Contains(playerID))
            {
                mSessionConnections.Remove(playerID);
            }

            // Close the connection to the player
            mConnectionManager.RequestCloseConnection(playerID);

            // OnConnectionClosed is raised right after the close is requested, not when the
            // connection has actually closed, and OnChannelClosed may raise it again.
            OnConnectionClosed(playerID);
        }

        /// <summary>
        /// Only closes players that were tracked by OpenConnection; the list is left as it is and
        /// no OnConnectionClosed is raised from here.
        /// </summary>
        public void DisconnectFromAllPlayers()
        {
            foreach (NetworkPlayerID currentPlayerID in mSessionConnections)
            {
                mConnectionManager.RequestCloseConnection(currentPlayerID);
            }
        }

        public bool IsConnected(NetworkPlayerID playerID)
        {
            return mConnectionManager.IsPlayerConnectionOpen(playerID, true);
        }

        public bool SendMessage(NetworkPlayerID playerID, Message message)
        {
            return mConnectionManager.SendMessage(playerID, message);
        }

        /// <summary>
        /// Called when the connection manager opens a connection.
        /// </summary>
        /// <param name="playerID">Player whose connection was opened.</param>
        private void OnChannelOpened(NetworkPlayerID playerID)
        {
            // Tell our callers that we have a new connection.
            OnConnectionOpened(playerID);
        }

        /// <summary>
        /// Called when the connection manager closes a connection.
        /// </summary>
        /// <param name="playerID">Player whose connection was closed.</param>
        private void OnChannelClosed(NetworkPlayerID playerID)
        {
            OnConnectionClosed(playerID);
        }

        /// <summary>
        /// Called when the connection manager receives a message.
        /// </summary>
        /// <param name="playerID">Player the message came from.</param>
        /// <param name="message">Received message.</param>
        private void OnChannelMessage(NetworkPlayerID playerID, Message message)
        {
            // Do a quick check to make sure we aren't getting a bad message or if it doesn't belong to us.
            if (message != null && message is SessionMessageBase)
            {
                OnMessageReceived(playerID, message);
            }
        }
    }
}
