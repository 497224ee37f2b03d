/*
 * Serializes a group's key/value metadata after the base message fields: the metadata type and
 * send type as one byte each, then a 16-bit entry count, then each key followed by its value. Read
 * mirrors Write field for field, so the two must change together.
 */
using System.Collections.Generic;
using Carbon.Core.IO.Streams;
using Carbon.Network;

namespace Game.Common.Legacy
{
    /// <summary>
    /// Carries a group's key/value metadata, all of it (New) or changed keys (Update).
    /// </summary>
    public abstract class PlayerGroupMetaDataMessageBase : PlayerGroupMessageBase
    {
        public PlayerGroupMetaDataType MetaDataType { get; private set; }

        public PlayerGroupMetaDataSendType SendType { get; set; }

        public Dictionary<string, string> Data { get; private set; }

        protected PlayerGroupMetaDataMessageBase(PlayerGroupMetaDataType type, ulong destinationGroupID)
            : base(destinationGroupID)
        {
            MetaDataType = type;
            Data = new Dictionary<string, string>();
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            writer.WriteByte((byte)MetaDataType);
            writer.WriteByte((byte)SendType);
            // Data must hold at most 65535 entries, since the count is written as 16 bits.
            writer.WriteUInt16((ushort)Data.Count);
            foreach (var entry in Data)
            {
                writer.WriteString(entry.Key);
                writer.WriteString(entry.Value);
            }
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            MetaDataType = (PlayerGroupMetaDataType)reader.ReadByte();
            SendType = (PlayerGroupMetaDataSendType)reader.ReadByte();
            int count = reader.ReadUInt16();
            // Clearing first leaves a reused message with only the entries just read; a repeated
            // key keeps its last value.
            Data.Clear();
            for (int i = 0; i < count; i++)
            {
                string key = reader.ReadString();
                Data[key] = reader.ReadString();
            }
        }
    }
}
