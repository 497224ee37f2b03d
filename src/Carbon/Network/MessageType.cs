namespace Carbon.Network
{
    /// <summary>
    /// Wire id of each message class; sent as a UInt16.
    /// </summary>
    public enum MessageType : ushort
    {
        kBlankMessage = 0,

        // The connection manager's own messages.
        ConnectionRequest = 1,
        ConnectionReply = 2,
        ConnectionClose = 3,
        ConnectionNetworkView = 4,

        // Player group (lobby) messages.
        GroupPresenceUpdate = 10,
        LobbyChat = 11,
        LobbyHostMigrate = 12,
        LobbyMetaData = 13,
        LobbyCountdownCancel = 14,
        LobbyCountdownFinishAck = 15,

        // Session messages.
        SessionChat = 20,
        SessionExitGame = 21,
        SessionKickVote = 22,
        SessionPlayerVariancePing = 23,
        SessionPlayerAPM = 24,
        SessionPlayerSurrenderVote = 25,
    }

    /// <summary>
    /// The player group messages under their group names; each equals its <see cref="MessageType"/>.
    /// </summary>
    public enum PlayerGroupMessageTypes : ushort
    {
        Presence = MessageType.GroupPresenceUpdate,
        LobbyChatMessage = MessageType.LobbyChat,
    }
}
