/*
 * Compresses and decompresses byte ranges in the zlib format through ZLibStream. The whole-array
 * overloads forward to the range overloads, and both directions pass through a shared bounds
 * check.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace GalvaRia.Util
{
    public static class ZlibHelper
    {
        public static byte[] Compress(byte[] sourceBytes)
        {
            ArgumentNullException.ThrowIfNull(sourceBytes);
            return Compress(sourceBytes, 0, sourceBytes.Length);
        }

        public static byte[] Compress(byte[] sourceBytes, int index, int count)
        {
            ArgumentNullException.ThrowIfNull(sourceBytes);
            ValidateRange(sourceBytes, index, count);

            using MemoryStream output = new MemoryStream();
            // The zlib stream must be disposed before ToArray so that its final block and checksum
            // reach output; leaveOpen keeps output usable after that.
            using (ZLibStream zlibStream = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            {
                zlibStream.Write(sourceBytes, index, count);
            }

            return output.ToArray();
        }

        public static byte[] Decompress(byte[] compressedBytes)
        {
            ArgumentNullException.ThrowIfNull(compressedBytes);
            return Decompress(compressedBytes, 0, compressedBytes.Length);
        }

        public static byte[] Decompress(byte[] compressedBytes, int index, int count)
        {
            ArgumentNullException.ThrowIfNull(compressedBytes);
            ValidateRange(compressedBytes, index, count);

            using MemoryStream input = new MemoryStream(compressedBytes, index, count, writable: false);
            using ZLibStream zlibStream = new ZLibStream(input, CompressionMode.Decompress);
            using MemoryStream output = new MemoryStream();

            // Throws InvalidDataException when the range is not valid zlib data.
            zlibStream.CopyTo(output);
            return output.ToArray();
        }

        private static void ValidateRange(byte[] sourceBytes, int index, int count)
        {
            // Comparing index with Length - count avoids overflow in index + count; for example,
            // length 10, index 8 and count 3 give 8 > 7, which throws.
            if (index < 0 || count < 0 || index > sourceBytes.Length - count)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "index/count 超出数组范围。");
            }
        }
    }
}
