/*
 * Packs one network message with its target player for sending over Steam and unpacks it on
 * receipt. Write puts the player ID, then the message type as a 16-bit value, then the message's
 * own body. Reading is split into two steps: ReadHeader must run before ReadBody, which builds the
 * message through the factory from the type the header left in mMessageType.
 */
using Carbon.Core.IO.Streams;
using Carbon.Network;
using System;

namespace Systems.Online.Steam.MatchMaking
{
    internal struct SteamMessageWrapper
    {
        //
        // Constants
        //

        /// <summary>
        /// Maximum size of Steam message uncompressed.
        /// 4 KB.
        /// </summary>
        public const int kMaxSteamMessageSize = 4 * 1024;

        private NetworkMessageFactory mMessageFactory;
        private NetworkPlayerID mTargetPlayer;
        /// <summary>
        /// Set by the message constructor and by ReadHeader, and read only by ReadBody. Write takes
        /// the type from mMessage.UniqueType instead, so replacing Message still writes a matching
        /// type.
        /// </summary>
        private MessageType mMessageType;
        private Message mMessage;

        public NetworkPlayerID TargetPlayerID
        {
            get
            {
                return mTargetPlayer;
            }
            set
            {
                mTargetPlayer = value;
            }
        }

        public Message Message
        {
            get
            {
                return mMessage;
            }
            set
            {
                mMessage = value;
            }
        }

        public SteamMessageWrapper(NetworkMessageFactory factory)
        {
            mMessageFactory = factory;
            mTargetPlayer = NetworkPlayerID.kInvalidID;
            mMessageType = MessageType.kBlankMessage;
            mMessage = null;
        }

        public SteamMessageWrapper(NetworkMessageFactory factory, NetworkPlayerID targetPlayer, Message msg)
        {
            mMessageFactory = factory;
            mTargetPlayer = targetPlayer;
            mMessageType = msg.UniqueType;
            mMessage = msg;
        }

        /// <summary>
        /// Needs Message to be set, since both the written type and the body come from it.
        /// </summary>
        public void Write(BinaryStreamWriter writer)
        {
            writer.WritePlayerID(mTargetPlayer);
            writer.WriteUInt16((UInt16)mMessage.UniqueType);
            mMessage.Write(writer);
        }

        public void ReadHeader(BinaryStreamReader reader)
        {
            mTargetPlayer = reader.ReadPlayerID();
            mMessageType = (MessageType)reader.ReadUInt16();
        }

        public void ReadBody(BinaryStreamReader reader)
        {
            mMessage = mMessageFactory.ConstructItem(mMessageType, reader);
        }
    }
}
