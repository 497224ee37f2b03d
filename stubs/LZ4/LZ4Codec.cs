// Stands in for the lz4net library's LZ4.LZ4Codec (the block codec the game ships with),
// handing on to the package K4os.Compression.LZ4.
using System;

namespace LZ4
{
    /// <summary>
    /// LZ4 block compression with the lz4net signatures, over K4os.Compression.LZ4.
    /// </summary>
    public static class LZ4Codec
    {
        /// <summary>
        /// Compresses input[inputOffset..+inputLength) into output; returns the compressed length,
        /// or a negative value when output is too small.
        /// </summary>
        public static int Encode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength)
        {
            return global::K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, output, outputOffset, outputLength);
        }

        /// <summary>
        /// Decompresses into output; returns the decoded length, or a negative value on corrupt
        /// input. With knownOutputLength the result must fill outputLength exactly.
        /// </summary>
        public static int Decode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, bool knownOutputLength)
        {
            int decoded = global::K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, output, outputOffset, outputLength);
            if (knownOutputLength && decoded != outputLength)
            {
                throw new ArgumentException("LZ4 block did not decode to the expected length.");
            }
            return decoded;
        }
    }
}
