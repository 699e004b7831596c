/*
 * Builds and parses packets made of a fixed 13-byte header and a body, where header bytes 4 to 11
 * hold the body length as eight ASCII hex digits. A sender starts from the default constructor and
 * calls FillBody or ResizeBody, which grow the array and rewrite those digits. A receiver reads a
 * header, passes it to ParseBodyLength, then calls AllocateForReceive to get a buffer sized for
 * the body. FullBytes returns the internal array itself, so writes through it change the packet.
 */
using System;
using System.Buffers.Binary;

namespace GalvaRia.QuoteCore
{
    /// <summary>
    /// 行情包格式
    /// </summary>
    public sealed class BinaryPack
    {
        /// <summary>
        /// 一个同花顺包头
        /// </summary>
        static readonly byte[] GarvitiaHeadOne = [0xFD, 0xFD, 0xFD, 0xFD, 0, 0, 0, 0, 0, 0, 0, 0, 0x09];

        static readonly int GarvitiaHeadOneLength = GarvitiaHeadOne.Length;

        /// <summary>
        /// 同花顺的包头长度
        /// </summary>
        public static int GarvitiaHeadLength => GarvitiaHeadOneLength;

        /// <summary>
        /// 拥有此有效包的字节数组
        /// </summary>
        byte[] FullBits;

        /// <summary>
        /// 构造
        /// </summary>
        public BinaryPack()
        {
            // Each instance gets its own header array, because the length digits are later written
            // in place and would otherwise alter the shared static template.
            FullBits = (GarvitiaHeadOne.Clone() as byte[])!;
        }

        private BinaryPack(byte[] bits)
        {
            FullBits = bits;
        }

        public static BinaryPack AllocateForReceive(ReadOnlySpan<byte> actualHead, int bodyLength)
        {
            if (actualHead.Length != GarvitiaHeadLength)
            {
                throw new ArgumentException($"包头长度必须是{GarvitiaHeadLength}", nameof(actualHead));
            }
            // Keeping the body at most Array.MaxLength minus the header length stops the sum on
            // the next line from overflowing or exceeding the largest allowed array.
            if (bodyLength < 0 || bodyLength > Array.MaxLength - GarvitiaHeadLength)
            {
                throw new ArgumentOutOfRangeException(nameof(bodyLength));
            }
            byte[] bits = new byte[GarvitiaHeadLength + bodyLength];
            // Only the header is copied in; the body stays zero until the caller fills it through
            // FullBytes.
            actualHead.CopyTo(bits);
            return new BinaryPack(bits);
        }

        /// <summary>
        /// 从包头中读取 bodyLength，不到12字节时返回0
        /// </summary>
        public static int ParseBodyLength(ReadOnlySpan<byte> head)
        {
            // head[0..3] = FD FD FD FD, head[4..11] = 16 进制 ASCII，head[12] = 09
            if (head.Length < 12) return 0;
            int length = 0;
            for (int i = 0; i < 8; i++)
            {
                int digit = HexDigitValue(head[4 + i]);
                if (digit < 0) return 0;
                // Each hex digit shifts in four bits, so "0000001a" gives 26. Eight digits can
                // reach 0xFFFFFFFF, which wraps to a negative int and is turned into 0 below.
                length = length << 4 | digit;
            }
            if (length < 0) return 0;
            return length;
        }

        public int HeadStartIndex => 0;

        public int HeadLength => GarvitiaHeadLength;

        public int BodyStartIndex => HeadLength;

        public int BodyLength
        {
            get
            {
                // 4 字节标识（FD FD FD FD）之后紧跟 8 字节的 16 进制 ASCII
                // 表示包体积，可以直接用固定偏移读取而不必遍历 FullBits 长度。
                if (FullBits.Length < BodyBytesCountStart + 8) return 0;
                int length = 0;
                for (int i = 0; i < 8; i++)
                {
                    int digit = HexDigitValue(FullBits[BodyBytesCountStart + i]);
                    if (digit < 0) return 0;
                    length = length << 4 | digit;
                }
                if (length < 0) return 0;
                return length;
            }
        }

        /// <summary>
        /// The length digits follow the four marker bytes.
        /// </summary>
        int BodyBytesCountStart => 4;

        public int FullBytesLength => FullBytes.Length;

        /// <summary>
        /// 拥有此有效包的字节数组
        /// </summary>
        public byte[] FullBytes => FullBits;

        public void FillBody(byte[] bodyBytes)
        {
            // Resizing first makes room for the body and updates the header digits to match its
            // length.
            ResizeBody(bodyBytes.Length);
            bodyBytes.CopyTo(FullBits, BodyStartIndex);
        }

        /// <summary>
        /// 修改包的大小
        /// </summary>
        public void ResizeBody(int newBodySize)
        {
            Array.Resize(ref FullBits, BodyStartIndex + newBodySize);
            // 写入大小
            WriteBodyBytesCount(FullBits, BodyBytesCountStart, newBodySize);
        }

        static int HexDigitValue(byte b)
        {
            if (b >= '0' && b <= '9') return b - '0';
            if (b >= 'a' && b <= 'f') return b - 'a' + 10;
            if (b >= 'A' && b <= 'F') return b - 'A' + 10;
            return -1;
        }

        static void WriteBodyBytesCount(byte[] fullBits, int offset, int size)
        {
            //包大小数字设置为8为16进制字符串，不足则前面填0
            for (int i = 7; i >= 0; i--)
            {
                int num = size & 0x0F;
                // Digits are filled from the rightmost position leftward in lowercase, with zeros
                // padding the front, so a size of 26 writes "0000001a".
                fullBits[offset + i] = (byte)(num < 10 ? '0' + num : 'a' + (num - 10));
                size >>= 4;
            }
        }
    }
}
