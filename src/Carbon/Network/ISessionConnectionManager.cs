/*
 * Declares the session-level connection contract: Initialize, Update and Shutdown for the
 * lifecycle, where Initialize takes the same clock, factory and transport as
 * ConnectionManagerBase.Initialize, plus opening, disconnecting, checking and messaging single
 * players, with events for failed, opened and closed connections and received messages.
 */
using Carbon.Core;

namespace Carbon.Network
{
    /// <summary>
    /// Game-session view of the connections: open, close and message session players.
    /// </summary>
    public interface ISessionConnectionManager
    {
        int HighestLatencyMS { get; }

        event SessionConnectionHandler OnConnectionFailed;
        event SessionConnectionHandler OnConnectionOpened;
        event SessionConnectionHandler OnConnectionClosed;
        event SessionConnectionMessageHandler OnMessageReceived;

        void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer);

        void Update();

        void Shutdown();

        void OpenConnection(NetworkPlayerID playerID);

        void DisconnectFromPlayer(NetworkPlayerID playerID);

        void DisconnectFromAllPlayers();

        bool IsConnected(NetworkPlayerID playerID);

        bool SendMessage(NetworkPlayerID playerID, Message message);
    }
}
