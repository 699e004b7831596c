/*
 * Reads bytes and strings from raw memory and packs selected BitArray bits into integers. The
 * string readers either stop at a zero byte or take a given length. The bit helpers build a new
 * BitArray whose index 0 becomes the lowest bit of the returned int.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;

namespace App.Core
{
    static class BufferHelper
    {
        /// <summary>
        /// source must point at length readable bytes.
        /// </summary>
        internal static unsafe byte[] ReadBytes(byte* source, int length)
        {
            byte[] buffer = new byte[length];
            Marshal.Copy((IntPtr)source, buffer, 0, length);

            return buffer;
        }

        /// <summary>
        /// The scan has no limit, so a zero byte must follow somewhere in readable memory.
        /// </summary>
        internal static unsafe int MeasureCString(byte* source)
        {
            byte* tmp = source;
            while (*source != 0) { source++; }
            return (int)(source - tmp);
        }

        internal static unsafe int MeasureCStringAt(byte[] data, int offset)
        {
            fixed (byte* ptr = data)
            {
                // The scan is not bounded by data.Length, so data needs a zero byte at or after
                // offset.
                return MeasureCString(ptr + offset); // call short string version
            }
        }

        internal static unsafe string ReadString(byte* source, Encoding encoding, int length = int.MaxValue/*不指定默认为 byte* 结束*/)
        {
            // int.MaxValue stands for "not given": the length is then measured up to the first
            // zero byte, which is not decoded.
            if (length == int.MaxValue)
            {
                int len = MeasureCString(source);
                var bytesBuffer = ReadBytes(source, len);

                return encoding.GetString(bytesBuffer);
            }

            byte[] bytesBuffer2 = ReadBytes(source, length);
            return encoding.GetString(bytesBuffer2);
        }

        internal static unsafe String ReadStringUntil(byte* source, Encoding encoding, int length, byte filler = 0xFF) {
            bool effective = false;
            int actualLength = length;

            // The loop stops at the first zero byte; effective records whether any byte before it
            // is neither zero nor filler. Filler bytes are still decoded when such a byte exists,
            // so 41 FF 00 decodes two bytes, while FF FF 00 gives an empty string.
            for (int index = 0; index < length; index++) {
                byte current = source[index];
                if (current != filler && current != 0) {
                    effective = true;
                }
                if (current == 0) {
                    actualLength = index;
                    break;
                }
            }
            
            if (!effective || actualLength == 0) {
                return string.Empty;
            }
            
            return encoding.GetString(new ReadOnlySpan<byte>(source, actualLength));
        }

        internal static uint ExtractBits(BitArray bits, int offset, int length)
        {
            BitArray tmp = new BitArray(length);

            // Bit offset + j of bits becomes bit j of the result, so true, false, true gives 5.
            // length must be at most 32, so that CopyTo fits the bits into one int.
            for (int i = offset, j = 0; i < offset + length; i++, j++)
            {
                tmp[j] = bits[i];
            }

            int[] conver = new int[1];
            tmp.CopyTo(conver, 0);

            return (uint)conver[0];
        }

        internal static int AppendTrailingBits(BitArray source, BitArray head)
        {
            BitArray tmp = new BitArray(head.Count + 2);

            for (int i = 0; i < head.Count; i++)
            {
                tmp[i] = head[i];
            }
            // The last two bits of source go just above the bits of head.
            tmp[head.Count] = source[source.Count - 2];
            tmp[head.Count + 1] = source[source.Count - 1];

            int[] conver = new int[1];
            tmp.CopyTo(conver, 0);

            return conver[0];
        }

        internal static int ConcatBits(BitArray tail, BitArray head)
        {
            BitArray tmp = new BitArray(head.Count + tail.Count);

            for (int i = 0; i < head.Count; i++)
            {
                tmp[i] = head[i];
            }

            for (int i = 0; i < tail.Count; i++)
            {
                tmp[head.Count + i] = tail[i];
            }

            int[] conver = new int[1];
            tmp.CopyTo(conver, 0);

            return conver[0];
        }
    }
}
