using Carbon.Network;

namespace Carbon.Online.MatchMaking
{
    /// <summary>Raised when the local automatch state changes.</summary>
    public delegate void AutmatchStateMachineUpdateHandler(AutomatchState previousState, AutomatchState newState);

    /// <summary>Raised when a player's seat in the automatch lobby changes.</summary>
    public delegate void AutomacthPlayerInfoChangedHandler(int playerIndex, bool isForce);

    /// <summary>Raised when the automatch lobby starts searching.</summary>
    public delegate void AutomatchLobbyStartHandler(string modeFilter, MatchType matchType);

    /// <summary>Raised when the local player left the lobby.</summary>
    public delegate void LocalPlayerLeaveLobbyHandler();

    /// <summary>Raised when a lobby's data changed.</summary>
    public delegate void OnLobbyDataChanged(ulong lobbyId);

    /// <summary>Raised when a lobby got a new host.</summary>
    public delegate void OnLobbyHostMigrated(ulong lobbyId, ulong newHostId);

    /// <summary>Raised when a member joined a lobby.</summary>
    public delegate void OnLobbyMemberJoined(ulong lobbyId, ulong memberId);

    /// <summary>Raised when a member left a lobby.</summary>
    public delegate void OnLobbyMemberLeft(ulong lobbyId, ulong memberId);

    /// <summary>Raised when moving the party to another lobby failed.</summary>
    public delegate void OnPlayerMigratingFailedHandler(ulong lobbyId);

    /// <summary>Raised when a chat line arrives in the lobby.</summary>
    public delegate void PlayerGroupPlayerChatHandler(NetworkPlayerID playerID, PlayerChatType chatType, string chatText);

    /// <summary>Raised when a player joined the lobby.</summary>
    public delegate void PlayerJoinLobbyHandler(NetworkPlayerID playerID);

    /// <summary>Raised when a player left the lobby.</summary>
    public delegate void PlayerLeaveLobbyHandler();

    /// <summary>Raised when a friend invites the local player to a lobby (friendId 0 when unknown).</summary>
    public delegate void ReceiveFriendInviteHandler(ulong lobbyId, ulong friendId);
}
