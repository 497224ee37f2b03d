namespace Carbon.Network
{
    /// <summary>
    /// State of a connection to one player.
    /// </summary>
    public enum ConnectionState
    {
        Closed,
        Pending,
        Open,
    }

    /// <summary>
    /// Whether the connection manager dropped a connection because the peer went silent.
    /// </summary>
    public enum TimeoutStatus
    {
        None,
        TimedOut,
    }

    /// <summary>
    /// How a player joined a group.
    /// </summary>
    public enum JoinType
    {
        Normal,
    }

    /// <summary>
    /// Who a posted network event is meant for: the group object itself, or the whole group.
    /// </summary>
    public enum NetworkEventType
    {
        Internal,
        PlayerGroup,
    }

    /// <summary>
    /// Audience of a chat line.
    /// </summary>
    public enum PlayerChatType
    {
        All,
        Team,
    }

    /// <summary>
    /// Why a player left a group.
    /// </summary>
    public enum PlayerGroupLeaveReason
    {
        Disconnect,
        HostMigrate,
    }

    /// <summary>
    /// Result of creating or entering a group.
    /// </summary>
    public enum PlayerGroupSetupStatus
    {
        Success,
    }
}
