using System.Collections.Generic;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Announces that a player joined, left, was kicked from or failed to migrate with a group;
    /// the host's greeting also carries the member list.
    /// </summary>
    public class PlayerGroupPresenceMessage : PlayerGroupMessageBase
    {
        /// <summary>
        /// What happened to the player.
        /// </summary>
        public enum PresenceStatus : byte
        {
            Joined,
            Left,
            Kick,
            MigratingFail,
        }

        public override MessageType UniqueType { get { return MessageType.GroupPresenceUpdate; } }

        public NetworkPlayerID PlayerID { get; private set; }

        public PresenceStatus Status { get; private set; }

        /// <summary>
        /// The group's members, or null when the message carries none.
        /// </summary>
        public List<NetworkPlayerID> GroupMembers { get; set; }

        public PlayerGroupPresenceMessage(NetworkPlayerID playerID, PresenceStatus status, ulong groupID)
            : base(groupID)
        {
            PlayerID = playerID;
            Status = status;
        }

        internal PlayerGroupPresenceMessage()
            : base(0)
        {
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            writer.WritePlayerID(PlayerID);
            writer.WriteByte((byte)Status);
            int count = GroupMembers == null ? 0 : GroupMembers.Count;
            writer.WriteUInt16((ushort)count);
            for (int i = 0; i < count; i++)
            {
                writer.WritePlayerID(GroupMembers[i]);
            }
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            PlayerID = reader.ReadPlayerID();
            Status = (PresenceStatus)reader.ReadByte();
            int count = reader.ReadUInt16();
            GroupMembers = count == 0 ? null : new List<NetworkPlayerID>(count);
            for (int i = 0; i < count; i++)
            {
                GroupMembers.Add(reader.ReadPlayerID());
            }
        }
    }
}
