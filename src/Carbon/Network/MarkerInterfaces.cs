namespace Carbon.Network
{
    /// <summary>Marks a chat message.</summary>
    public interface IChatMessage
    {
    }

    /// <summary>Marks a message that belongs to a lobby.</summary>
    public interface ILobbyMessage
    {
    }

    /// <summary>A game session started from a lobby.</summary>
    public interface ISession
    {
    }

    /// <summary>Debug latency source handed to the connection manager.</summary>
    public interface IDebugPlayerPing
    {
    }
}
