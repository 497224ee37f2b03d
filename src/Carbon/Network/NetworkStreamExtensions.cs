using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Writes and reads a <see cref="NetworkPlayerID"/> as its 64-bit id.
    /// </summary>
    public static class NetworkStreamExtensions
    {
        public static void WritePlayerID(this BinaryStreamWriter writer, NetworkPlayerID id)
        {
            writer.WriteUInt64(id.ID);
        }

        public static NetworkPlayerID ReadPlayerID(this BinaryStreamReader reader)
        {
            return new NetworkPlayerID(reader.ReadUInt64());
        }
    }
}
