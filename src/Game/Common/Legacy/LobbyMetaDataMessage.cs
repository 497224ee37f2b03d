/*
 * Lobby form of the group metadata message: it reports the LobbyMetaData message type and leaves
 * writing and reading to the base.
 */
using Carbon.Network;

namespace Game.Common.Legacy
{
    /// <summary>
    /// A lobby's metadata, sent by its host.
    /// </summary>
    public class LobbyMetaDataMessage : PlayerGroupMetaDataMessageBase
    {
        public override MessageType UniqueType { get { return MessageType.LobbyMetaData; } }

        public LobbyMetaDataMessage(PlayerGroupMetaDataType type, ulong destinationGroupID)
            : base(type, destinationGroupID)
        {
        }

        /// <summary>
        /// Starts as Global with group 0; the base Read then replaces the metadata type and send
        /// type from the stream.
        /// </summary>
        internal LobbyMetaDataMessage()
            : base(PlayerGroupMetaDataType.Global, 0)
        {
        }
    }
}
