namespace Carbon.Network
{
    /// <summary>A connection to a player opened or closed.</summary>
    public delegate void NetworkConnectionHandler(NetworkPlayerID playerID);

    /// <summary>A decoded message arrived from a player's connection.</summary>
    public delegate void NetworkConnectionMessageHandler(NetworkPlayerID playerID, Message message);

    /// <summary>A session connection to a player changed.</summary>
    public delegate void SessionConnectionHandler(NetworkPlayerID playerID);

    /// <summary>A session message arrived from a player.</summary>
    public delegate void SessionConnectionMessageHandler(NetworkPlayerID playerID, Message message);

    /// <summary>The proxy's group was created.</summary>
    public delegate void PlayerGroupProxyGroupCreatedHandler(ulong groupID);

    /// <summary>The proxy's group changed host.</summary>
    public delegate void PlayerGroupProxyHostMigratedHandler(ulong groupID, NetworkPlayerID preHost, NetworkPlayerID newHost);

    /// <summary>A player joined the proxy's group.</summary>
    public delegate void PlayerGroupProxyPlayerJoinHandler(NetworkPlayerID playerID);

    /// <summary>A player left the proxy's group.</summary>
    public delegate void PlayerGroupProxyPlayerLeaveHandler(NetworkPlayerID playerID);

    /// <summary>A group message other than presence arrived from a player.</summary>
    public delegate void PlayerGroupProxyPlayerMessageHandler(NetworkPlayerID playerID, Message message);
}
