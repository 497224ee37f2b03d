/*
 * Defines the lobby messages, each reporting its fixed MessageType. Chat and host-migrate messages
 * write their own fields after the base's, while countdown cancel and finish-ack carry nothing
 * beyond what the base writes. Each message has a public constructor that takes the group id and
 * an internal parameterless one that leaves the fields at their defaults until Read fills them.
 */
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// A chat line sent to a lobby.
    /// </summary>
    public class LobbyChatMessage : PlayerGroupMessageBase, ILobbyMessage, IChatMessage
    {
        public override MessageType UniqueType { get { return MessageType.LobbyChat; } }

        public PlayerChatType ChatType { get; private set; }

        public string ChatText { get; private set; }

        public LobbyChatMessage(PlayerChatType chatType, string chatText, ulong destinationGroupID)
            : base(destinationGroupID)
        {
            ChatType = chatType;
            ChatText = chatText;
        }

        /// <summary>
        /// Group id starts at 0 and the chat fields start empty; Read sets all of them from the
        /// stream.
        /// </summary>
        internal LobbyChatMessage()
            : base(0)
        {
        }

        public override void Write(BinaryStreamWriter writer)
        {
            // The base fields go first here, and Read calls base.Read first, so both sides agree
            // on the order; changing one order without the other misreads every field after it.
            base.Write(writer);
            // ChatType travels as one byte, enough for PlayerChatType's All and Team values.
            writer.WriteByte((byte)ChatType);
            writer.WriteString(ChatText);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            ChatType = (PlayerChatType)reader.ReadByte();
            ChatText = reader.ReadString();
        }
    }

    /// <summary>
    /// The host tells the lobby that the countdown was cancelled.
    /// </summary>
    public class LobbyCountdownCancelMessage : PlayerGroupMessageBase, ILobbyMessage
    {
        public override MessageType UniqueType { get { return MessageType.LobbyCountdownCancel; } }

        public LobbyCountdownCancelMessage(ulong groupID)
            : base(groupID)
        {
        }

        internal LobbyCountdownCancelMessage()
            : base(0)
        {
        }
    }

    /// <summary>
    /// Acknowledges a player's final countdown finish.
    /// </summary>
    public class LobbyCountdownFinishAckMessage : PlayerGroupMessageBase, ILobbyMessage
    {
        public override MessageType UniqueType { get { return MessageType.LobbyCountdownFinishAck; } }

        public LobbyCountdownFinishAckMessage(ulong groupID)
            : base(groupID)
        {
        }

        internal LobbyCountdownFinishAckMessage()
            : base(0)
        {
        }
    }

    /// <summary>
    /// Names the player who becomes the lobby's host.
    /// </summary>
    public class LobbyHostMigrateMessage : PlayerGroupMessageBase, ILobbyMessage
    {
        public override MessageType UniqueType { get { return MessageType.LobbyHostMigrate; } }

        public NetworkPlayerID TargetPlayerID { get; private set; }

        public LobbyHostMigrateMessage(NetworkPlayerID targetPlayerID, ulong destinationGroupID)
            : base(destinationGroupID)
        {
            TargetPlayerID = targetPlayerID;
        }

        internal LobbyHostMigrateMessage()
            : base(0)
        {
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            // The target player id follows the base fields and is read back in the same position
            // by Read.
            writer.WritePlayerID(TargetPlayerID);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            TargetPlayerID = reader.ReadPlayerID();
        }
    }
}
