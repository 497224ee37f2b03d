using System;
using Carbon.Core;

namespace Carbon.Network
{
    /// <summary>
    /// Moves raw packets to and from players; received packets are handed on synchronously
    /// through <see cref="OnDataReceived"/>.
    /// </summary>
    public abstract class TransportLayerBase
    {
        /// <summary>
        /// Raised for every received packet; the buffer is reused once the handlers return.
        /// </summary>
        internal event Action<byte[], int, NetworkPlayerID> DataReceived;

        public abstract void Initialize(IClock clock, NetworkMessageFactory messageFactory);

        public abstract void Shutdown();

        public abstract bool SendNetworkData(byte[] data, int numBytesToSend, NetworkPlayerID peer);

        public abstract void Flush();

        public abstract void CloseConnection(NetworkPlayerID playerID);

        /// <summary>
        /// Receives the waiting packets.
        /// </summary>
        public abstract void Update();

        protected void OnDataReceived(byte[] buffer, int length, NetworkPlayerID sender)
        {
            if (DataReceived != null)
            {
                DataReceived(buffer, length, sender);
            }
        }
    }
}
