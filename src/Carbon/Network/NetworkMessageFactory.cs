/*
 * Creates incoming messages from their wire type: a table maps each known MessageType to a
 * parameterless factory, and ConstructItem looks the type up, builds an empty message and lets
 * that message read its own body from the stream. An unknown type gives null.
 */
using System;
using System.Collections.Generic;
using Carbon.Core.IO.Streams;
using Game.Common.Legacy;

namespace Carbon.Network
{
    /// <summary>
    /// Builds a message from its wire type and body; knows every message that travels.
    /// </summary>
    public class NetworkMessageFactory
    {
        /// <summary>
        /// Holds factories rather than instances, so every call returns a new message and no
        /// received message is shared between calls.
        /// </summary>
        private readonly Dictionary<MessageType, Func<Message>> mConstructors;

        public NetworkMessageFactory()
        {
            // ConnectionControlMessage serves four types, so its entries pass the type in; the
            // other classes are built through their internal parameterless constructors.
            mConstructors = new Dictionary<MessageType, Func<Message>>
            {
                { MessageType.ConnectionRequest, () => new ConnectionControlMessage(MessageType.ConnectionRequest) },
                { MessageType.ConnectionReply, () => new ConnectionControlMessage(MessageType.ConnectionReply) },
                { MessageType.ConnectionClose, () => new ConnectionControlMessage(MessageType.ConnectionClose) },
                { MessageType.ConnectionNetworkView, () => new ConnectionControlMessage(MessageType.ConnectionNetworkView) },
                { MessageType.GroupPresenceUpdate, () => new PlayerGroupPresenceMessage() },
                { MessageType.LobbyChat, () => new LobbyChatMessage() },
                { MessageType.LobbyHostMigrate, () => new LobbyHostMigrateMessage() },
                { MessageType.LobbyMetaData, () => new LobbyMetaDataMessage() },
                { MessageType.LobbyCountdownCancel, () => new LobbyCountdownCancelMessage() },
                { MessageType.LobbyCountdownFinishAck, () => new LobbyCountdownFinishAckMessage() },
                { MessageType.SessionChat, () => new SessionChatMessage() },
                { MessageType.SessionExitGame, () => new SessionExitGameMessage() },
                { MessageType.SessionKickVote, () => new SessionKickVoteMessage() },
                { MessageType.SessionPlayerVariancePing, () => new SessionPlayerVariancePingMessage() },
                { MessageType.SessionPlayerAPM, () => new SessionPlayerAPMMessage() },
                { MessageType.SessionPlayerSurrenderVote, () => new SessionPlayerSurrenderVoteMessage() },
            };
        }

        /// <summary>
        /// Reads the body of a message of the given type; null for an unknown type.
        /// </summary>
        public Message ConstructItem(MessageType type, BinaryStreamReader reader)
        {
            Func<Message> constructor;
            // An unknown type returns null before anything is read, so its body bytes stay in the
            // reader and the caller must handle null.
            if (!mConstructors.TryGetValue(type, out constructor))
            {
                return null;
            }

            Message message = constructor();
            // The message is empty until Read fills it from the reader.
            message.Read(reader);
            return message;
        }
    }
}
