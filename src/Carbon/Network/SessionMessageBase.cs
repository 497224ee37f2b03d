namespace Carbon.Network
{
    /// <summary>
    /// Base of the game-session messages; the session manager forwards only these.
    /// </summary>
    public abstract class SessionMessageBase : GroupMessageBase
    {
        protected SessionMessageBase(ulong destinationGroupID)
            : base(destinationGroupID)
        {
        }
    }
}
