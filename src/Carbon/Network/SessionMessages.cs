/*
 * Defines the game-session messages, each a SessionMessageBase with a UniqueType naming its kind.
 * A sender uses the public constructor and calls Write; the factory builds a receiver's instance
 * through the internal constructor and then calls Read. Write and Read each start with the base
 * fields and then handle the message's own fields in one fixed order, so the two methods must
 * change together or every later field is misread.
 */
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// A chat line sent during a game session.
    /// </summary>
    public class SessionChatMessage : SessionMessageBase, IChatMessage
    {
        /// <summary>
        /// Must match the key under which NetworkMessageFactory builds this class.
        /// </summary>
        public override MessageType UniqueType { get { return MessageType.SessionChat; } }

        public PlayerChatType ChatType { get; private set; }

        public string ChatText { get; private set; }

        /// <summary>
        /// destinationGroupID goes to the base; chatType and chatText are stored as given, and
        /// Write later sends ChatText through WriteString.
        /// </summary>
        public SessionChatMessage(PlayerChatType chatType, string chatText, ulong destinationGroupID)
            : base(destinationGroupID)
        {
            ChatType = chatType;
            ChatText = chatText;
        }

        /// <summary>
        /// Used by the factory, which passes group 0 and then calls Read.
        /// </summary>
        internal SessionChatMessage()
            : base(0)
        {
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            // The chat type travels as a single byte, ahead of the text.
            writer.WriteByte((byte)ChatType);
            writer.WriteString(ChatText);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            // Reads back in the order Write used: the type byte, then the text.
            ChatType = (PlayerChatType)reader.ReadByte();
            ChatText = reader.ReadString();
        }
    }

    /// <summary>
    /// A player leaves the running game.
    /// </summary>
    public class SessionExitGameMessage : SessionMessageBase
    {
        public override MessageType UniqueType { get { return MessageType.SessionExitGame; } }

        public NetworkPlayerID ExitingPlayerID { get; private set; }

        public SessionExitGameMessage(NetworkPlayerID exitingPlayerID, ulong destinationGroupID)
            : base(destinationGroupID)
        {
            ExitingPlayerID = exitingPlayerID;
        }

        internal SessionExitGameMessage()
            : base(0)
        {
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            // The id goes out as an unsigned 64-bit value through WritePlayerID.
            writer.WritePlayerID(ExitingPlayerID);
        }

        /// <summary>
        /// Fills ExitingPlayerID after the base fields, matching Write.
        /// </summary>
        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            ExitingPlayerID = reader.ReadPlayerID();
        }
    }

    /// <summary>
    /// The sender votes to kick a player.
    /// </summary>
    public class SessionKickVoteMessage : SessionMessageBase
    {
        public override MessageType UniqueType { get { return MessageType.SessionKickVote; } }

        public NetworkPlayerID PlayerIDToKick { get; private set; }

        public SessionKickVoteMessage(NetworkPlayerID playerIDToKick, ulong destinationGroupID)
            : base(destinationGroupID)
        {
            PlayerIDToKick = playerIDToKick;
        }

        internal SessionKickVoteMessage()
            : base(0)
        {
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            // Only the target's id follows the base fields.
            writer.WritePlayerID(PlayerIDToKick);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            PlayerIDToKick = reader.ReadPlayerID();
        }
    }

    /// <summary>
    /// The sender's ping variance.
    /// </summary>
    public class SessionPlayerVariancePingMessage : SessionMessageBase
    {
        public override MessageType UniqueType { get { return MessageType.SessionPlayerVariancePing; } }

        public int VariancePing { get; private set; }

        /// <summary>
        /// variancePing is sent unchanged as a signed 32-bit value, so negative values survive the
        /// round trip.
        /// </summary>
        public SessionPlayerVariancePingMessage(int variancePing, ulong destinationGroupID)
            : base(destinationGroupID)
        {
            VariancePing = variancePing;
        }

        internal SessionPlayerVariancePingMessage()
            : base(0)
        {
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            writer.WriteInt32(VariancePing);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            VariancePing = reader.ReadInt32();
        }
    }

    /// <summary>
    /// The sender's actions per minute.
    /// </summary>
    public class SessionPlayerAPMMessage : SessionMessageBase
    {
        public override MessageType UniqueType { get { return MessageType.SessionPlayerAPM; } }

        public int PlayerAPM { get; private set; }

        /// <summary>
        /// playerAPM goes out as a signed 32-bit value with no range check.
        /// </summary>
        public SessionPlayerAPMMessage(int playerAPM, ulong destinationGroupID)
            : base(destinationGroupID)
        {
            PlayerAPM = playerAPM;
        }

        /// <summary>
        /// Used by the factory; PlayerAPM stays 0 until Read runs.
        /// </summary>
        internal SessionPlayerAPMMessage()
            : base(0)
        {
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            writer.WriteInt32(PlayerAPM);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            PlayerAPM = reader.ReadInt32();
        }
    }

    /// <summary>
    /// The sender's surrender vote for a team.
    /// </summary>
    public class SessionPlayerSurrenderVoteMessage : SessionMessageBase
    {
        public override MessageType UniqueType { get { return MessageType.SessionPlayerSurrenderVote; } }

        public int TeamID { get; private set; }

        public int SurrenderState { get; private set; }

        public int UpdateData { get; private set; }

        public SessionPlayerSurrenderVoteMessage(int teamID, int surrenderState, int updateData, ulong destinationGroupID)
            : base(destinationGroupID)
        {
            TeamID = teamID;
            SurrenderState = surrenderState;
            UpdateData = updateData;
        }

        /// <summary>
        /// Used by the factory; all three fields stay 0 until Read runs.
        /// </summary>
        internal SessionPlayerSurrenderVoteMessage()
            : base(0)
        {
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            // Three Int32 values follow the base fields in this order; since they share a type,
            // reordering them here or in Read would raise no error but would silently swap the
            // fields.
            writer.WriteInt32(TeamID);
            writer.WriteInt32(SurrenderState);
            writer.WriteInt32(UpdateData);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            // Must read TeamID, SurrenderState and UpdateData in the order Write produced them.
            TeamID = reader.ReadInt32();
            SurrenderState = reader.ReadInt32();
            UpdateData = reader.ReadInt32();
        }
    }
}
