/*
 * Low-level readers for raw protocol bytes. They copy from pointers, find zero terminators, decode
 * strings from terminated or fixed-size fields, and build integers from BitArray ranges with the
 * first bit as the least significant.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace GalvaRia.QuoteCore.Protocols
{
    internal static class QuoteProtocolBinaryHelper
    {
        internal static unsafe byte[] PointerToBytes(byte* source, int length)
        {
            var bytes = new byte[length];
            Marshal.Copy((IntPtr)source, bytes, 0, length);
            return bytes;
        }
        /// <summary>
        /// Scans until a zero byte with no upper bound, so the memory must contain a terminator;
        /// the count excludes it.
        /// </summary>
        internal static unsafe int GetNullTerminatedLength(byte* bytePointer)
        {
            byte* start_pointer = bytePointer;
            while (*bytePointer != 0)
            {
                bytePointer++;
            }
            return (int)(bytePointer - start_pointer);
        }

        /// <summary>
        /// Pins the array and counts from startIndex, so a zero must follow startIndex inside the
        /// array.
        /// </summary>
        internal static unsafe int GetNullTerminatedLength(byte[] bytes, int startIndex)
        {
            fixed (byte* ptr = bytes)
            {
                return GetNullTerminatedLength(ptr + startIndex);
            }
        }

        internal static unsafe string GetStringFromPointer(byte* ptr, Encoding encoding, int length = int.MaxValue)
        {
            // int.MaxValue marks a terminated string, where the bytes before the first zero are
            // decoded; any other length decodes exactly that many bytes, zeros included.
            if (length == int.MaxValue)
            {
                var byte_length = GetNullTerminatedLength(ptr);
                var terminated_bytes = PointerToBytes(ptr, byte_length);
                return encoding.GetString(terminated_bytes);
            }
            else
            {
                var fixed_length_bytes = PointerToBytes(ptr, length);
                return encoding.GetString(fixed_length_bytes);
            }
        }

        /// <summary>
        /// Decoding stops at the first zero. The result is empty when the first byte is zero or all
        /// length bytes equal emptyFillByte. With length 4, bytes 41 42 00 FF decode 41 42, while
        /// FF FF FF FF returns empty.
        /// </summary>
        internal static unsafe string GetStringFromFixedSlot(byte* ptr, Encoding encoding, int length, byte emptyFillByte = 0xFF)
        {
            var hasContent = false;
            var byteLength = length;

            for (var index = 0; index < length; index++)
            {
                var value = ptr[index];
                if (value != emptyFillByte)
                    hasContent = true;

                if (value == 0)
                {
                    byteLength = index;
                    break;
                }
            }

            if (!hasContent || byteLength == 0)
            {
                return string.Empty;
            }

            return encoding.GetString(new ReadOnlySpan<byte>(ptr, byteLength));
        }


        /// <summary>
        /// Packs subBitCount bits from startBitIndex with the first one as bit 0, so bits [1,0,1]
        /// give 5; at most 32 bits fit the one-int destination.
        /// </summary>
        internal static uint SubBitsToUInt32(BitArray sourceBits, int startBitIndex, int subBitCount)
        {
            var resultBits = new BitArray(subBitCount);
            var resultIndex = startBitIndex;
            for (var index = 0; resultIndex < startBitIndex + subBitCount; resultIndex++, index++)
            {
                resultBits[index] = sourceBits[resultIndex];
            }
            var dst = new int[1];
            resultBits.CopyTo(dst, 0);
            return (uint)dst[0];
        }

        /// <summary>
        /// lowBits form the low part, and the last two bits of highBits sit just above them: 8 low
        /// bits worth 16 with high bits ending 1,0 give 16 + 256 = 272.
        /// </summary>
        internal static int GetHeadSizeByBit(BitArray highBits, BitArray lowBits)
        {
            var size = new BitArray(lowBits.Count + 2);
            for (var index = 0; index < lowBits.Count; index++)
            {
                size[index] = lowBits[index];
            }
            size[lowBits.Count] = highBits[highBits.Count - 2];
            size[lowBits.Count + 1] = highBits[highBits.Count - 1];
            var dst = new int[1];
            size.CopyTo(dst, 0);
            return dst[0];
        }
        /// <summary>
        /// highBytes are shifted up by lowBytes.Count bits: 8 low bits worth 1 and 8 high bits
        /// worth 2 give 1 + 512 = 513.
        /// </summary>
        internal static int GetHeadSizeByByte(BitArray highBytes, BitArray lowBytes)
        {
            var size = new BitArray(lowBytes.Count + highBytes.Count);
            for (var index = 0; index < lowBytes.Count; index++)
            {
                size[index] = lowBytes[index];
            }
            for (var index = 0; index < highBytes.Count; index++)
            {
                size[lowBytes.Count + index] = highBytes[index];
            }
            var dst = new int[1];
            size.CopyTo(dst, 0);
            return dst[0];
        }
    }
}
