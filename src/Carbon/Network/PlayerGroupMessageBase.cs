namespace Carbon.Network
{
    /// <summary>
    /// Base of the messages sent inside a player group.
    /// </summary>
    public abstract class PlayerGroupMessageBase : GroupMessageBase
    {
        protected PlayerGroupMessageBase(ulong destinationGroupID)
            : base(destinationGroupID)
        {
        }
    }
}
