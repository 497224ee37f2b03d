using System.IO;
using System.Text;

namespace Carbon.Core.IO.Streams
{
    /// <summary>
    /// Writes little-endian binary values straight into the stream it is built over, with no
    /// buffering of its own: after a Write the bytes are already in the stream's array.
    /// </summary>
    public class BinaryStreamWriter
    {
        private readonly Stream mStream;
        private readonly BinaryWriter mWriter;

        /// <summary>
        /// Bytes written since construction or the last <see cref="Truncate"/>.
        /// </summary>
        public int DataLength { get { return (int)mStream.Position; } }

        /// <param name="stream">Stream to write into; a fixed MemoryStream throws when it is full.</param>
        /// <param name="ownsStream">Whether the writer owns the stream; the stream is never closed here.</param>
        public BinaryStreamWriter(Stream stream, bool ownsStream)
        {
            mStream = stream;
            mWriter = new BinaryWriter(stream, Encoding.UTF8, true);
        }

        /// <summary>
        /// Starts over at offset 0, so the next write overwrites the previous contents.
        /// </summary>
        public void Truncate()
        {
            mStream.Position = 0;
            mStream.SetLength(0);
        }

        public void WriteByte(byte value)
        {
            mWriter.Write(value);
        }

        public void WriteUInt16(ushort value)
        {
            mWriter.Write(value);
        }

        public void WriteInt32(int value)
        {
            mWriter.Write(value);
        }

        public void WriteInt64(long value)
        {
            mWriter.Write(value);
        }

        public void WriteUInt64(ulong value)
        {
            mWriter.Write(value);
        }

        /// <summary>
        /// Writes a length-prefixed UTF-8 string.
        /// </summary>
        public void WriteString(string value)
        {
            mWriter.Write(value);
        }
    }
}
