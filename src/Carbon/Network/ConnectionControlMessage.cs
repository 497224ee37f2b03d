using System.Collections.Generic;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// The connection manager's own messages: open request and reply, close, and the network
    /// view (the sender's open connections, each with the ms since it last heard from that player).
    /// </summary>
    internal sealed class ConnectionControlMessage : Message
    {
        private readonly MessageType mType;

        public override MessageType UniqueType { get { return mType; } }

        /// <summary>
        /// Only carried by ConnectionNetworkView.
        /// </summary>
        public List<KeyValuePair<NetworkPlayerID, long>> NetworkView { get; private set; }

        public ConnectionControlMessage(MessageType type)
        {
            mType = type;
            NetworkView = new List<KeyValuePair<NetworkPlayerID, long>>();
        }

        public override void Write(BinaryStreamWriter writer)
        {
            if (mType == MessageType.ConnectionNetworkView)
            {
                writer.WriteUInt16((ushort)NetworkView.Count);
                foreach (var entry in NetworkView)
                {
                    writer.WritePlayerID(entry.Key);
                    writer.WriteInt64(entry.Value);
                }
            }
        }

        public override void Read(BinaryStreamReader reader)
        {
            if (mType == MessageType.ConnectionNetworkView)
            {
                int count = reader.ReadUInt16();
                for (int i = 0; i < count; i++)
                {
                    NetworkPlayerID id = reader.ReadPlayerID();
                    NetworkView.Add(new KeyValuePair<NetworkPlayerID, long>(id, reader.ReadInt64()));
                }
            }
        }
    }
}
