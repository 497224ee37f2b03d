using Carbon.Core.Collections;
using Carbon.Network;

namespace Game.Common.Legacy
{
    /// <summary>A lobby countdown started, was cancelled or finished.</summary>
    public delegate void LobbyCountdownHandler();

    /// <summary>A player started loading the level.</summary>
    public delegate void LobbyLoadingHandler(NetworkPlayerID playerID);

    /// <summary>A player finished loading the level.</summary>
    public delegate void LobbyLoadingCompleteHandler(NetworkPlayerID playerID);

    /// <summary>A player was kicked from the lobby.</summary>
    public delegate void LobbyPlayerKickHandler(ulong groupID, NetworkPlayerID playerID);

    /// <summary>A player was made the lobby's host.</summary>
    public delegate void LobbySetHostHandler(ulong groupID, NetworkPlayerID playerID);

    /// <summary>The lobby's game session started.</summary>
    public delegate void LobbySessionStart(ulong sessionID, NetworkPlayerID sessionHost, Collection<NetworkPlayerID> sessionMembers);
}
