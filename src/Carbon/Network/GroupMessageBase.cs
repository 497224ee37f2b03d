using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Base of the messages addressed to a group, player-group and session messages alike; the
    /// body starts with the group id.
    /// </summary>
    public abstract class GroupMessageBase : Message
    {
        public ulong DestinationGroupID { get; private set; }

        protected GroupMessageBase(ulong destinationGroupID)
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
