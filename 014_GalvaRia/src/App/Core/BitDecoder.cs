/*
 * Unpacks a run-length style byte stream and offers small bit and byte helpers. Decompress reads a
 * 4-byte big-endian output size, then walks a stream in which control bytes supply one flag bit at
 * a time, interleaved with literal bytes; the flags choose between copying literals and repeating
 * the most recent literal. TryShiftBitStateByte is the bit reader it uses, refilling the control
 * byte from the same input pointer after every eighth bit. Any input problem makes Decompress
 * return null rather than throw, and the input must end exactly where decoding stops. Slice hands
 * its data to a separate zlib routine instead.
 */
using System;

namespace App.Core
{
    class BitDecoder
    {
        /// <summary>
        /// Decompresses the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="offset">The start offset.</param>
        /// <param name="length">The length.</param>
        /// <returns></returns>
        internal static byte[] Slice(byte[] data, int offset, int length)
        {
            // Passes the arguments through to App.Interop.ZlibDecompressor.Decompress and returns
            // its result unchanged; no size header is read and no bounds are checked here, unlike
            // Decompress below.
            return global::App.Interop.ZlibDecompressor.Decompress(data, offset, length);
        }

        /// <summary>
        /// Folds three bytes into a 16-bit value by XOR: first stays in bits 0-7, second is shifted
        /// into bits 7-14, and the shift of third by 11 leaves only its low 5 bits inside the
        /// 0xFFFF mask. For example 1, 1, 1 gives 1 ^ 128 ^ 2048 = 2177. The ref parameters are
        /// only read.
        /// </summary>
        internal static int MixBits(ref byte first, ref byte second, ref byte third)
        {
            return (first ^ (second << 7) ^ (third << 11)) & 0xFFFF;
        }

        /// <summary>
        /// C# evaluates operands left to right, so the four post-increments take the bytes in
        /// order, most significant first. The pointer is a local copy, so the caller's pointer does
        /// not move. Bytes 00 00 01 02 give 258.
        /// </summary>
        internal static unsafe uint ReadBigEndianUInt32(byte* ptr)
        {
            return (uint)(((((*ptr++ << 8) | (*ptr++ & 0xFF)) << 8) | (*ptr++ & 0xFF)) << 8 | (*ptr++ & 0xFF));
        }

        /// <summary>
        /// Takes the top bit of control as 0x80 or 0 and shifts the next bit into place; after the
        /// eighth bit it loads a fresh control byte from source and resets the count to 8. control
        /// is an int here, so shifted-out bits pile up above bit 7, but only bit 7 is tested.
        /// source is read with no end check.
        /// </summary>
        internal static unsafe void ShiftBitState(ref int bit, ref int control, ref int bitCount, ref byte* source)
        {
            bit = control & 0x80;
            control <<= 1;
            if (--bitCount == 0)
            {
                control = *source++;
                bitCount = 8;
            }
        }

        /// <summary>
        /// Same steps as ShiftBitState, but control is a byte, so the cast drops bits shifted past
        /// bit 7. source is still read with no end check.
        /// </summary>
        internal static unsafe void ShiftBitStateByte(ref int bit, ref byte control, ref byte bitCount, ref byte* source)
        {
            bit = control & 0x80;
            control = (byte)(control << 1);
            if (--bitCount == 0)
            {
                control = *source++;
                bitCount = 8;
            }
        }

        /// <summary>
        /// Bit reader used by Decompress: it works like ShiftBitStateByte but returns false instead
        /// of reading when a refill is due and source has reached sourceEnd. The refill happens
        /// right after the eighth bit is taken, so even when the last flag of the stream is the
        /// eighth bit of a control byte, one more byte must be present or this returns false.
        /// </summary>
        private static unsafe bool TryShiftBitStateByte(ref int bit, ref byte control, ref byte bitCount, ref byte* source, byte* sourceEnd)
        {
            bit = control & 0x80;
            control = (byte)(control << 1);
            if (--bitCount == 0)
            {
                if (source >= sourceEnd)
                { return false; }
                control = *source++;
                bitCount = 8;
            }
            return true;
        }

        /// <summary>
        /// Decompresses the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="offset">The start offset.</param>
        /// <returns></returns>
        internal static unsafe byte[] Decompress(byte[] data, int offset)
        {
            // Needs at least the 4-byte size header after offset; a negative or too large offset,
            // or fewer than 4 bytes, gives null.
            if (offset < 0 || offset > data.Length || data.Length - offset < 4)
            {
                return null;
            }

            fixed (byte* compBuffer = data)
            {
                byte* pcLit = compBuffer + offset;
                // lit_size counts the bytes from offset to the end of data; srcEnd is the bound
                // that every read below is checked against.
                int lit_size = (int)data.Length - offset;
                byte* srcEnd = compBuffer + data.Length;

                uint dst_size = ReadBigEndianUInt32(pcLit);

                int fileDataLength = 0;
                byte b2 = 0;

                // nData is the payload size after the header; the final check requires decoding to
                // consume exactly this many bytes.
                int nData = lit_size - 4;

                // Every input byte expands to at most 32768 output bytes.
                if (dst_size >= (uint)Array.MaxLength || (ulong)dst_size > (ulong)nData * 32768UL)
                {
                    // For example a 10-byte payload allows a declared size of up to 327680.
                    // Refusing sizes at or above Array.MaxLength keeps dst_size + 1 within the
                    // array limit.
                    return null;
                }

                // One slot more than dst_size is allocated, and the returned array keeps that
                // length. The checks before each write allow a write at endPcDst, which lands in
                // this extra slot.
                byte[] dstBuffer = new byte[dst_size + 1];

                // Skips the size header; pcLit now marks the start of the payload.
                pcLit = pcLit + 4;

                fixed (byte* pbDst = dstBuffer)
                {
                    byte* pcDst = pbDst;
                    byte* endPcDst = pbDst + dst_size;

                    byte* requestCompBufed_ = pcLit;

                    // The payload must hold at least the first control byte and the first literal.
                    if (srcEnd - requestCompBufed_ < 2)
                    { return null; }

                    // The stream starts with a control byte, then a literal. b2 always holds the
                    // most recent literal and is the byte that every run below repeats.
                    byte controlByte = *requestCompBufed_++;
                    // Bits left in the current control byte; TryShiftBitStateByte reloads it after
                    // eight.
                    byte _requestCompBufed = 8;

                    //
                    // put first byte
                    //
                    b2 = *pcDst++ = *requestCompBufed_++;

                    // Each round reads flags into fileDataLength as 0 or 0x80. Flag 0 copies two
                    // literals; flags 10 copy one literal and repeat it once; flags 11 repeat b2
                    // once. Both 1x cases then read a prefix code that adds copies of b2, giving a
                    // run of 0 to 1, 100 to 2, 101 to 3, 110 to 4 and 111000 to 111111 for 5 to 12
                    // repeats; 12 is followed by extension bytes.
                    while (pcDst < endPcDst)
                    {
                        if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                        { return null; }

                        // Flag 0: two literal bytes are copied, and the second becomes b2.
                        if (fileDataLength == 0)
                        {
                            if (pcDst > endPcDst)
                            { return null; }
                            if (requestCompBufed_ >= srcEnd)
                            { return null; }
                            *pcDst++ = *requestCompBufed_++;

                            if (pcDst > endPcDst)
                            { return null; }
                            if (requestCompBufed_ >= srcEnd)
                            { return null; }
                            b2 = *pcDst++ = *requestCompBufed_++;
                            continue;
                        }

                        if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                        { return null; }
                        // With flags 10 a new literal is copied and becomes b2; with flags 11 the
                        // previous b2 is kept. Either way b2 is then written once, as the first
                        // repeat of the run.
                        if (fileDataLength == 0)
                        {
                            if (pcDst > endPcDst)
                            { return null; }
                            if (requestCompBufed_ >= srcEnd)
                            { return null; }
                            b2 = *pcDst++ = *requestCompBufed_++;
                        }

                        if (pcDst > endPcDst)
                        { return null; }
                        *pcDst++ = b2;

                        if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                        { return null; }
                        // A 0 here ends the run at 1 repeat. A 1 writes a second repeat; then bits
                        // 0,0 give 2 repeats and bits 0,1 give 3.
                        if (fileDataLength != 0)
                        {
                            if (pcDst > endPcDst)
                            { return null; }
                            *pcDst++ = b2;

                            if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                            { return null; }
                            // Code 11 so far gives 4 repeats. A following 0 stops there, while a 1
                            // writes a fifth repeat and reads more bits.
                            if (fileDataLength != 0)
                            {
                                if (pcDst > endPcDst)
                                { return null; }
                                *pcDst++ = b2;

                                if (pcDst > endPcDst)
                                { return null; }
                                *pcDst++ = b2;

                                if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                                { return null; }
                                if (fileDataLength != 0)
                                {
                                    if (pcDst > endPcDst)
                                    { return null; }
                                    *pcDst++ = b2;

                                    if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                                    { return null; }
                                    // With code 1111 the run already has 9 repeats; the next two
                                    // bits select 9, 10, 11 or 12, and only 12 goes on to the
                                    // extension bytes.
                                    if (fileDataLength != 0)
                                    {
                                        if (pcDst > endPcDst)
                                        { return null; }
                                        *pcDst++ = b2;

                                        if (pcDst > endPcDst)
                                        { return null; }
                                        *pcDst++ = b2;

                                        if (pcDst > endPcDst)
                                        { return null; }
                                        *pcDst++ = b2;

                                        if (pcDst > endPcDst)
                                        { return null; }
                                        *pcDst++ = b2;

                                        if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                                        { return null; }
                                        if (fileDataLength != 0)
                                        {
                                            if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                                            { return null; }
                                            if (fileDataLength != 0)
                                            {
                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;

                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;

                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;

                                                // Extension: a byte below 128 adds that many more
                                                // repeats, so 0x00 adds none. A byte of 128 or more
                                                // combines with the next byte into a 15-bit count;
                                                // 0x81 0x02 adds (1 << 8) + 2 = 258. Only a count of
                                                // 32767, from 0xFF 0xFF, makes the loop read another
                                                // count.
                                                int frameRF = 0;

                                                do
                                                {
                                                    if (requestCompBufed_ >= srcEnd)
                                                    { return null; }
                                                    byte tempFileDataLength = *requestCompBufed_++;
                                                    fileDataLength = tempFileDataLength;
                                                    frameRF = tempFileDataLength;

                                                    if (fileDataLength > 127)
                                                    {
                                                        fileDataLength -= 128;
                                                        fileDataLength <<= 8;

                                                        if (requestCompBufed_ >= srcEnd)
                                                        { return null; }
                                                        tempFileDataLength = *requestCompBufed_++;
                                                        fileDataLength += tempFileDataLength;

                                                        frameRF = fileDataLength;
                                                    }

                                                    while (frameRF-- != 0)
                                                    {
                                                        if (pcDst > endPcDst)
                                                        { return null; }
                                                        *pcDst++ = b2;
                                                    }

                                                    // 當且僅當 fileDataLength == kMaxDataFrameLength(32767) 時進入下一輪迴圈。
                                                } while (fileDataLength == 32767);
                                            }
                                            else
                                            {
                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;

                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;
                                            }
                                        }
                                        else
                                        {
                                            if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                                            { return null; }
                                            if (fileDataLength != 0)
                                            {
                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Code 1110 means 5 repeats so far. The next two bits add
                                        // 0 to 3, so 00 gives 5, 01 gives 6, 10 gives 7 and 11
                                        // gives 8.
                                        if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                                        { return null; }
                                        if (fileDataLength != 0)
                                        {
                                            if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                                            { return null; }
                                            if (fileDataLength != 0)
                                            {
                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;

                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;

                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;
                                            }
                                            else
                                            {
                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;

                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;
                                            }
                                        }
                                        else
                                        {
                                            if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                                            { return null; }
                                            if (fileDataLength != 0)
                                            {
                                                if (pcDst > endPcDst)
                                                { return null; }
                                                *pcDst++ = b2;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (!TryShiftBitStateByte(ref fileDataLength, ref controlByte, ref _requestCompBufed, ref requestCompBufed_, srcEnd))
                                { return null; }
                                if (fileDataLength != 0)
                                {
                                    if (pcDst > endPcDst)
                                    { return null; }
                                    *pcDst++ = b2;
                                }
                            }
                        }
                    }

                    // pcLit + nData equals srcEnd, so input bytes left over after the output is
                    // full make the result null.
                    var test1 = pcLit + nData;
                    var test2 = requestCompBufed_;
                    if (test2 != test1)
                    {
                        return null;
                    }
                }

                // Reached only after at least dst_size bytes were written and the input was fully
                // consumed.
                return dstBuffer;
            }
        }
    }
}
