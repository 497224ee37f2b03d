/*
 * Immutable event payloads for the lobby countdown, host migration, level loading and session
 * start, each recording the player or session it concerns with values fixed by its constructor.
 * The group base queues these events and dispatches them in Update to handlers registered for
 * their exact runtime type, so a handler for one event class is not run for another.
 */
using Carbon.Core.Collections;
using Carbon.Network;

namespace Game.Common.Legacy
{
    /// <summary>A player started the lobby countdown.</summary>
    public class LobbyCountdownStartEvent : NetworkEvent
    {
        public NetworkPlayerID PlayerID { get; private set; }

        public LobbyCountdownStartEvent(NetworkPlayerID playerID)
        {
            PlayerID = playerID;
        }
    }

    /// <summary>A player cancelled the lobby countdown.</summary>
    public class LobbyCountdownCancelEvent : NetworkEvent
    {
        public NetworkPlayerID PlayerID { get; private set; }

        /// <summary>
        /// The group base posts this when a LobbyCountdownCancel message arrives, with the sender
        /// as playerID; unlike metadata, it is accepted from any member, not only the host.
        /// </summary>
        public LobbyCountdownCancelEvent(NetworkPlayerID playerID)
        {
            PlayerID = playerID;
        }
    }

    /// <summary>A player's lobby countdown finished.</summary>
    public class LobbyCountdownFinishEvent : NetworkEvent
    {
        /// <summary>Which countdown finished; the final one is acknowledged.</summary>
        public enum CountdownType
        {
            /// <summary>
            /// Initial has the value 0, so a default CountdownType is Initial.
            /// </summary>
            Initial,
            Final,
        }

        public NetworkPlayerID PlayerID { get; private set; }
        public CountdownType Type { get; private set; }

        public LobbyCountdownFinishEvent(NetworkPlayerID playerID, CountdownType type)
        {
            PlayerID = playerID;
            Type = type;
        }
    }

    /// <summary>A player was named the lobby's new host.</summary>
    public class LobbyHostMigrateEvent : NetworkEvent
    {
        public NetworkPlayerID PlayerID { get; private set; }
        public ulong DestinationGroupID { get; private set; }

        /// <summary>
        /// The group base registers a handler for this type when it initializes, so each queued
        /// instance reaches OnLobbyHostMigrate on the next Update.
        /// </summary>
        public LobbyHostMigrateEvent(NetworkPlayerID playerID, ulong destinationGroupID)
        {
            PlayerID = playerID;
            DestinationGroupID = destinationGroupID;
        }
    }

    /// <summary>A player started loading the level.</summary>
    public class LobbyLoadingStartEvent : NetworkEvent
    {
        public NetworkPlayerID PlayerID { get; private set; }

        public LobbyLoadingStartEvent(NetworkPlayerID playerID)
        {
            PlayerID = playerID;
        }
    }

    /// <summary>A player finished loading the level.</summary>
    public class LobbyLoadingFinishEvent : NetworkEvent
    {
        public NetworkPlayerID PlayerID { get; private set; }

        public LobbyLoadingFinishEvent(NetworkPlayerID playerID)
        {
            PlayerID = playerID;
        }
    }

    /// <summary>The lobby's game session started.</summary>
    public class LobbySessionStartEvent : NetworkEvent
    {
        public ulong SessionID { get; private set; }
        public NetworkPlayerID SessionHost { get; private set; }
        public Collection<NetworkPlayerID> SessionMembers { get; private set; }

        public LobbySessionStartEvent(ulong sessionID, NetworkPlayerID sessionHost, Collection<NetworkPlayerID> sessionMembers)
        {
            SessionID = sessionID;
            SessionHost = sessionHost;
            SessionMembers = sessionMembers;
        }
    }
}
