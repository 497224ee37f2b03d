using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Base of the game-session messages; the session manager forwards only these. The body
    /// starts with the group id.
    /// </summary>
    public abstract class SessionMessageBase : Message
    {
        public ulong DestinationGroupID { get; private set; }

        protected SessionMessageBase(ulong destinationGroupID)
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
