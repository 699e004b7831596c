/*
 * Decodes compressed protocol payloads. Unzip3Sharp reads a 4-byte big-endian output length, then
 * expands a stream in which control bytes supply one flag bit at a time, interleaved with literal
 * bytes and run-length bytes. The flag bits choose between copying literals and repeating the last
 * byte c. The bounded dec_get_control2 overload refuses to fetch a control byte past the input
 * end, and every output write is checked against the declared length. Input that runs short,
 * leaves bytes over, or would overrun the length returns null. DecompressZipBytes only forwards to
 * ProtocolZlibHelper.
 */
using System;

namespace GalvaRia.QuoteCore.Protocols
{
    internal unsafe class PackUnzipper
    {
        /// <summary>
        /// Forwards to ProtocolZlibHelper.Decompress for the count bytes starting at index.
        /// </summary>
        internal static byte[] DecompressZipBytes(byte[] sourceByte, int index, int count)
        {
            return ProtocolZlibHelper.Decompress(sourceByte, index, count);
        }

        /// <summary>
        /// Mixes three bytes into a value in 0..65535; for example, x=y=z=1 gives 1 ^ 128 ^ 2048 =
        /// 2177.
        /// </summary>
        internal static int hash(ref byte x, ref byte y, ref byte z)
        {
            return ((x ^ (y << 7) ^ (z << 11)) & 0xFFFF);
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value: bytes 00 00 01 02 give 258.
        /// </summary>
        internal static uint getul(byte* p)
        {
            return
            (((uint)(*p++) << 8 | (uint)(*p++ & 0xFF)) << 8 | (uint)(*p++ & 0xFF)) << 8 | (uint)(*p++ & 0xFF);
        }

        /// <summary>
        /// Takes the top bit of control as the next flag (0x80 or 0), shifts the rest up, and after
        /// the eighth bit loads the byte at cp as a fresh control byte with a count of 8. Because
        /// control is an int, shifted-out bits stay above bit 7, but the 0x80 mask ignores them.
        /// </summary>
        internal static void dec_get_control(ref int getbit, ref int control, ref int controlb, ref byte* cp)
        {
            getbit = control & 0x80;
            control <<= 1;
            if (--controlb == 0)
            {
                control = *cp++;
                controlb = 8;
            }
        }

        /// <summary>
        /// Same step with byte-sized state, where the byte shift drops the old top bit.
        /// </summary>
        internal static void dec_get_control2(ref int getbit, ref byte control, ref byte controlb, ref byte* cp)
        {
            getbit = control & 0x80;
            control <<= 1;
            if (--controlb == 0)
            {
                control = *cp++;
                controlb = 8;
            }
        }

        /// <summary>
        /// Fails instead of reading past end when this step would use the last flag of the current
        /// byte and no byte remains to reload from. The reload is eager, so the input must hold a
        /// control byte after any byte whose eighth flag is used, even if no more flags are read.
        /// </summary>
        private static bool dec_get_control2(ref int getbit, ref byte control, ref byte controlb, ref byte* cp, byte* end)
        {
            if (controlb == 1 && cp >= end)
                return false;
            dec_get_control2(ref getbit, ref control, ref controlb, ref cp);
            return true;
        }

        /// <summary>
        /// Expands the data starting at index into exactly the declared length, or returns null;
        /// source_data must be non-null.
        /// </summary>
        internal static unsafe byte[] Unzip3Sharp(byte[] source_data, int index)
        {
            // Six bytes is the least input: four length bytes, the first control byte and the
            // first literal.
            if (index < 0 || index > source_data.Length || source_data.Length - index < 6)
                return null;
            fixed (byte* cp = source_data)
            {
                byte* source = cp + index;
                int source_len = source_data.Length - index;
                byte[] retVal = null;
                uint retLen = getul(source);
                // Rejects lengths an array cannot hold, or more than 16384 output bytes per input
                // byte after the header; with 10 such bytes the limit is 163840.
                if (retLen >= (uint)Array.MaxLength || (ulong)retLen > (ulong)(source_len - 4) * 0x4000)
                    return null;
                // One spare byte: writes are allowed while hashindex <= me, so a step may finish
                // one byte past retLen. That byte lands in the spare slot, and the final resize
                // drops it.
                retVal = new byte[retLen + 1];
                fixed (byte* px = retVal)
                {
                    int i = 0, r;
                    int len;
                    byte c, d;
                    byte controlb;
                    byte control;
                    int slen = source_len - 4;
                    byte* p = source + 4;
                    // hashindex is the output write pointer and me its declared end; m is the
                    // input read pointer and mEnd the input end.
                    byte* mEnd = p + slen;
                    byte* hashindex = px;
                    byte* me = ((byte*)((ulong)px + retLen));
                    byte* m = p;
                    // The local controlb holds the flag bits and control holds the number of flags
                    // left, matching the parameter order of dec_get_control2 (bits first, then
                    // count).
                    controlb = *m++;
                    control = 8;
                    *hashindex++ = c = *m++;

                    // Each pass starts with one flag: 0 copies two literal bytes, the second
                    // becoming c; 1 writes a run of c.
                    while (hashindex < me)
                    {
                        if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                        if (i == 0)
                        {
                            if (hashindex > me) return null;
                            if (m >= mEnd) return null;
                            *hashindex++ = *m++;
                            if (hashindex > me) return null;
                            if (m >= mEnd) return null;
                            *hashindex++ = c = *m++;
                        }
                        else
                        {
                            // In a run, a 0 flag first reads a new literal into c and writes it; a
                            // 1 repeats the previous c.
                            if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                            if (i == 0)
                            {
                                if (hashindex > me) return null;
                                if (m >= mEnd) return null;
                                *hashindex++ = c = *m++;
                            }
                            if (hashindex > me) return null;
                            *hashindex++ = c;
                            // From here the flags form a prefix-free count of c copies, including
                            // the one just written: 0→1, 100→2, 101→3, 110→4, 111000→5, 111001→6,
                            // 111010→7, 111011→8, 111100→9, 111101→10, 111110→11, and 111111→12
                            // plus byte-coded extras. Example: flags 1 0 1 0 1 with literal X
                            // write X four times (the literal plus three copies).
                            if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                            if (i != 0)
                            {
                                if (hashindex > me) return null;
                                *hashindex++ = c;
                                if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                if (i != 0)
                                {
                                    if (hashindex > me) return null;
                                    *hashindex++ = c;
                                    if (hashindex > me) return null;
                                    *hashindex++ = c;
                                    if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                    if (i != 0)
                                    {
                                        if (hashindex > me) return null;
                                        *hashindex++ = c;
                                        if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                        if (i != 0)
                                        {
                                            if (hashindex > me) return null;
                                            *hashindex++ = c;
                                            if (hashindex > me) return null;
                                            *hashindex++ = c;
                                            if (hashindex > me) return null;
                                            *hashindex++ = c;
                                            if (hashindex > me) return null;
                                            *hashindex++ = c;
                                            if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                            if (i != 0)
                                            {
                                                // Code 111111 writes three more copies, reaching 12,
                                                // then reads extra counts.
                                                if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                                if (i != 0)
                                                {
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                    // Each pass reads an extra count. A byte up to 127
                                                    // is the count itself. A byte above 127 keeps its
                                                    // low 7 bits as the high part of a 15-bit count,
                                                    // with the next byte as the low part, so 81 02 gives
                                                    // 258. Only the two-byte value 7FFF (bytes FF FF) is
                                                    // followed by another count.
                                                    do
                                                    {
                                                        if (m >= mEnd) return null;
                                                        d = *m++;
                                                        if (d < 0)
                                                        {
                                                            len = 256;
                                                            len += d;
                                                            r = len;
                                                        }
                                                        else
                                                        {
                                                            int n1 = d;
                                                            r = n1;
                                                            len = n1;
                                                        }
                                                        if (r > 127)
                                                        {
                                                            r -= 128;
                                                            r <<= 8;
                                                            if (m >= mEnd) return null;
                                                            d = *m++;
                                                            if (d < 0)
                                                            {
                                                                r += 256;
                                                            }
                                                            r += d;
                                                            len = r;
                                                        }
                                                        // Each copy is bounds-checked, so a count beyond the
                                                        // declared length returns null.
                                                        while (len-- > 0)
                                                        {
                                                            if (hashindex > me) return null;
                                                            *hashindex++ = c;
                                                        }
                                                    } while (r == 0x7fff);
                                                }
                                                else
                                                {
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                }
                                            }
                                            else
                                            {
                                                if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                                if (i != 0)
                                                {
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                            if (i != 0)
                                            {
                                                if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                                if (i != 0)
                                                {
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                }
                                                else
                                                {
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                }
                                            }
                                            else
                                            {
                                                if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                                if (i != 0)
                                                {
                                                    if (hashindex > me) return null;
                                                    *hashindex++ = c;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (!dec_get_control2(ref i, ref controlb, ref control, ref m, mEnd)) return null;
                                    if (i != 0)
                                    {
                                        if (hashindex > me) return null;
                                        *hashindex++ = c;
                                    }
                                }
                            }
                        }
                    }
                    // The input must be consumed exactly; leftover bytes make the data invalid.
                    if ((IntPtr)m != (IntPtr)(p + slen))
                        return null;
                }
                // Drops the spare byte.
                Array.Resize(ref retVal, (int)retLen);
                return retVal;
            }
        }
    }
}
