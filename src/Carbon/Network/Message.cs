using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// A network message; its body is written by <see cref="Write"/> and read back, after the
    /// type, by <see cref="NetworkMessageFactory.ConstructItem"/>.
    /// </summary>
    public abstract class Message
    {
        public abstract MessageType UniqueType { get; }

        /// <summary>
        /// Writes the body; <see cref="Read"/> must read exactly what this writes.
        /// </summary>
        public abstract void Write(BinaryStreamWriter writer);

        public abstract void Read(BinaryStreamReader reader);
    }
}
