namespace Game.Common.Legacy
{
    /// <summary>
    /// How far creating or joining a player group has come.
    /// </summary>
    public enum GroupCreationStage
    {
        None,
        InProgress,
        Successful,
    }

    /// <summary>
    /// Who may find and join a lobby.
    /// </summary>
    public enum LobbyType
    {
        Public,
        FriendsOnly,
        Private,
    }

    /// <summary>
    /// Whether a metadata message replaces all of the receiver's metadata or updates some keys.
    /// </summary>
    public enum PlayerGroupMetaDataSendType : byte
    {
        New,
        Update,
    }

    /// <summary>
    /// Which metadata a metadata message carries.
    /// </summary>
    public enum PlayerGroupMetaDataType : byte
    {
        Global,
    }
}
