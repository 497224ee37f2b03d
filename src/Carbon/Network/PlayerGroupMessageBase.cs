using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Base of the messages sent inside a player group; the body starts with the group id.
    /// </summary>
    public abstract class PlayerGroupMessageBase : Message
    {
        public ulong DestinationGroupID { get; private set; }

        protected PlayerGroupMessageBase(ulong destinationGroupID)
        {
            DestinationGroupID = destinationGroupID;
        }

        public override void Write(BinaryStreamWriter writer)
        {
            writer.WriteUInt64(DestinationGroupID);
        }

        public override void Read(BinaryStreamReader reader)
        {
            DestinationGroupID = reader.ReadUInt64();
        }
    }
}
