namespace Carbon.Network
{
    /// <summary>
    /// Identifies a player on the network by its 64-bit platform id; compared by value, and
    /// default(NetworkPlayerID) equals <see cref="kInvalidID"/>.
    /// </summary>
    public record struct NetworkPlayerID
    {
        /// <summary>
        /// The id of no player (0); also the broadcast target in group messages.
        /// </summary>
        public static readonly NetworkPlayerID kInvalidID = new NetworkPlayerID(0);

        private readonly ulong mID;

        public ulong ID { get { return mID; } }

        public NetworkPlayerID(ulong id)
        {
            mID = id;
        }

        public override string ToString()
        {
            return mID.ToString();
        }
    }
}
