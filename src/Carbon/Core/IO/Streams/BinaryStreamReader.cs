using System.IO;
using System.Text;

namespace Carbon.Core.IO.Streams
{
    /// <summary>
    /// Reads the little-endian binary values written by <see cref="BinaryStreamWriter"/>; it can be
    /// re-pointed at another buffer with <see cref="ResetContents"/>.
    /// </summary>
    public class BinaryStreamReader
    {
        private BinaryReader mReader;

        /// <param name="stream">Stream to read from until the next ResetContents.</param>
        /// <param name="ownsStream">Whether the reader owns the stream; the stream is never closed here.</param>
        public BinaryStreamReader(Stream stream, bool ownsStream)
        {
            mReader = new BinaryReader(stream, Encoding.UTF8, true);
        }

        /// <summary>
        /// Reads from buffer[0..length) from now on, starting at offset 0.
        /// </summary>
        public void ResetContents(byte[] buffer, int length)
        {
            mReader = new BinaryReader(new MemoryStream(buffer, 0, length, false), Encoding.UTF8, false);
        }

        public byte ReadByte()
        {
            return mReader.ReadByte();
        }

        public ushort ReadUInt16()
        {
            return mReader.ReadUInt16();
        }

        public int ReadInt32()
        {
            return mReader.ReadInt32();
        }

        public long ReadInt64()
        {
            return mReader.ReadInt64();
        }

        public ulong ReadUInt64()
        {
            return mReader.ReadUInt64();
        }

        public string ReadString()
        {
            return mReader.ReadString();
        }
    }
}
