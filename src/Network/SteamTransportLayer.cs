using Carbon.Core;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Steamworks;

namespace Systems.Online.Steam.Network
{
    /// <summary>
    /// Steam implementation of ITransportLayer.
    /// </summary>
    public sealed class SteamTransportLayer : TransportLayerBase
    {
        /// <summary>
        /// A 1 MB buffer is allocated once and used for every read; a packet larger than this fails
        /// to read.
        /// </summary>
        private const int kP2PBufferMaxSize = 1024 * 1024;

        /// <summary>
        /// Whether the transport layer is currently flushing the platform.
        /// This is usually set before and after a Flush call has been made.
        /// </summary>
        private bool mFlushing;

        /// <summary>
        /// Shared buffer for network packages to minimize allocations.
        /// </summary>
        private readonly byte[] mP2PBuffer;

        private Callback<P2PSessionRequest_t> mCallbackP2PSessionRequest;
        private Callback<P2PSessionConnectFail_t> mCallbackP2PSessionConnectFail;

        public SteamTransportLayer()
        {
            mFlushing = false;
            mP2PBuffer = new byte[kP2PBufferMaxSize];
        }

        public override void Initialize(IClock clock, NetworkMessageFactory messageFactory)
        {
            // These callbacks are registered with the game server variants and disposed in
            // Shutdown.
            mCallbackP2PSessionRequest = Callback<P2PSessionRequest_t>.CreateGameServer(OnP2PSessionRequest);
            mCallbackP2PSessionConnectFail = Callback<P2PSessionConnectFail_t>.CreateGameServer(OnP2PSessionConnectFail);
        }

        public override void Shutdown()
        {
            mCallbackP2PSessionRequest.Dispose();
            mCallbackP2PSessionConnectFail.Dispose();
        }

        public override bool SendNetworkData(byte[] data, int numBytesToSend, NetworkPlayerID peer)
        {
            // Every send is reliable; numBytesToSend must not be larger than data, and the return
            // value only says whether Steam accepted the packet for sending.
            return SteamNetworking.SendP2PPacket(new CSteamID(peer.ID), data, (uint)numBytesToSend, EP2PSend.k_EP2PSendReliable);
        }

        public override void Flush()
        {
            // While flushing, pending packets are read and thrown away, which empties Steam's
            // incoming queue without delivering anything.
            mFlushing = true;
            Update();
            mFlushing = false;
        }

        public override void CloseConnection(NetworkPlayerID playerID)
        {
            SteamNetworking.CloseP2PSessionWithUser(new CSteamID(playerID.ID));
        }

        public override void Update()
        {
            CSteamID steamId;
            steamId = default(CSteamID);

            uint packetSize;
            // Drains every packet waiting this frame, so a steady stream of packets keeps this
            // loop running until the queue is empty.
            while (SteamNetworking.IsP2PPacketAvailable(out packetSize))
            {
                if (SteamNetworking.ReadP2PPacket(mP2PBuffer, kP2PBufferMaxSize, out packetSize, out steamId))
                {
                    if (!mFlushing)
                    {
                        // A zero-length packet is logged but still passed on with a length of 0.
                        if (packetSize == 0)
                        {
                            Log.Error(Log.Channel.Network, "We have received an invalid packet from steam ID {0}!", steamId);
                        }

                        // The shared buffer is reused on the next read, so receivers must copy
                        // what they need before returning.
                        OnDataReceived(mP2PBuffer, (int)packetSize, new NetworkPlayerID(steamId.m_SteamID));
                    }
                }
            }
        }

        /// <summary>
        /// Allow incoming P2P connections when steam has asked us first!
        /// </summary>
        /// <param name="sessionRequest">Session request data from Steam.</param>
        private static void OnP2PSessionRequest(P2PSessionRequest_t sessionRequest)
        {
            // Every incoming session request is accepted, from any user, without any check.
            SteamNetworking.AcceptP2PSessionWithUser(sessionRequest.m_steamIDRemote);
        }

        private static void OnP2PSessionConnectFail(P2PSessionConnectFail_t sessionConnectFailure)
        {
            // Close the session.
            SteamNetworking.CloseP2PSessionWithUser(sessionConnectFailure.m_steamIDRemote);
        }
    }
}
