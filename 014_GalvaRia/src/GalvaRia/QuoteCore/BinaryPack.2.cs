/*
 * Holds one wire packet as a single byte array: a 13-byte header (four 0xFD marker bytes, an
 * eight-character ASCII hex body length, a 0x09 type byte) followed by the body. Outgoing packets
 * start from a cloned header template, and ResizeBody rewrites their length field whenever the
 * body size changes. Incoming packets are built by AllocateForReceive from a header already read
 * off the socket. ParseBodyLength and BodyLength decode the same length field that WriteHex32
 * writes.
 */
namespace GalvaRia.QuoteCore
{
    /// <summary>
    /// 固定结构的封包，是标准的二进制封包类型
    /// 所有的封包均以固定长度 13 字节的包头开始，二进制表示为：FD FD FD FD 00 00 00 00 00 00 00 00 09，
    /// 其中第 4 到 11 字节是指明了 Packbody 的长度的数字，这里给出实际的包体的长度，不包括前面 13 字节的包头。最后是包的主体。
    /// 这里的长度数字是使用 8 个 ASCII 字符的十六进制字符串表示的。
    /// </summary>
    public sealed class BinaryPack
    {
        public BinaryPack()
        {
            // Cloned so that WriteHex32 edits this instance's copy and not the shared template.
            // Until ResizeBody or FillBody runs, the length bytes are 0x00, which are not hex
            // digits, so BodyLength reports 0.
            _fullBytes = GarvitiaHead.Clone() as byte[];
        }

        private BinaryPack(byte[] fullBytesPreAllocated)
        {
            // Takes the given array as the packet buffer without copying it.
            _fullBytes = fullBytesPreAllocated;
        }

        #region Static Methods

        /// <summary>
        /// 根据收到的实际包头申请包头加包体大小的内存，并将 head 复制到内存的起始位置。
        /// </summary>
        /// <param name="actualHead">当前收到的真实的包头</param>
        /// <param name="bodyLength">包体长度</param>
        /// <returns></returns>
        public static BinaryPack AllocateForReceive(ReadOnlySpan<byte> actualHead, int bodyLength)
        {
            if (actualHead.Length != GarvitiaHeadLength)
            {
                throw new ArgumentException($"actualHead length must be {GarvitiaHeadLength}.", nameof(actualHead));
            }
            // The body part can be smaller than the declared length; the reading loop passes a
            // capped capacity here and grows it with ResizeBody as bytes arrive.
            var tempMem = new byte[GarvitiaHeadLength + bodyLength];
            actualHead.CopyTo(tempMem);
            return new(tempMem);
        }

        /// <summary>
        /// 解析数据包头部获得应该获得的数据包的数据体长度
        /// </summary>
        /// <param name="head"></param>
        /// <returns></returns>
        public static int ParseBodyLength(ReadOnlySpan<byte> head)
        {
            // Only bytes 4 to 11 are read, so 12 bytes are enough; the marker and type bytes are
            // not examined.
            if (head.Length < 12)
            {
                return 0;
            }

            var bodyLength = 0;
            for (var i = 0; i < 8; i++)
            {
                var nibble = ParseHexNibble(head[4 + i]);
                if (nibble < 0)
                {
                    return 0;
                }

                // Each digit shifts in four bits, most significant first: "000001a0" gives 0x1A0 =
                // 416. A leading digit of 8 or more sets the sign bit and yields a negative int,
                // which the reading loop treats like 0.
                bodyLength = (bodyLength << 4) | nibble;
            }

            return bodyLength;
        }

        #endregion

        #region Properties

        /// <summary>
        /// 包头的实际长度：固定的 13 个字节：FD FD FD FD 00 00 00 00 00 00 00 00 09。
        /// 前4个字节是起始标记，然后 8 个字节的实际长度，
        /// 最后 1 个字节是类型标记。目前恒定值为 09。
        /// </summary>
        private static byte[] GarvitiaHead { get; } = [0xFD,  /*  0 */
                                        0xFD,         /*  1 */
                                        0xFD,         /*  2 */
                                        0xFD,         /*  3 */
                                        0x00,         /*  4 */
                                        0x00,         /*  5 */
                                        0x00,         /*  6 */
                                        0x00,         /*  7 */
                                        0x00,         /*  8 */
                                        0x00,         /*  9 */
                                        0x00,         /* 10 */
                                        0x00,         /* 11 */
                                        0x09,         /* 12 整个头的Bytes表达*/];

        public static int GarvitiaHeadLength { get; } = GarvitiaHead.Length;

        /// <summary>
        /// 封包全部的 Bytes，包括头数据、长度数据、以及封包主体数据，这是实例真实的 Bytes 数组
        /// </summary>
        public byte[] FullBytes => _fullBytes;

        //封包的头的位置
        public int HeadStartIndex => 0;

        /// <summary>
        /// 封包头的长度
        /// </summary>
        public int HeadLength => GarvitiaHeadLength;

        /// <summary>
        /// 封包数据开始的索引
        /// </summary>
        public int BodyStartIndex => HeadLength;

        /// <summary>
        /// 封包数据的长度
        /// </summary>
        public int BodyLength
        {
            get
            {
                // Decodes the length declared in this instance's header, not the array size;
                // during receive the array can still be shorter than this value.
                if (_fullBytes.Length < BodyLengthStartIndex + 8) return 0;

                int bodyLength = 0;
                for (var i = 0; i < 8; i++)
                {
                    var nibble = ParseHexNibble(_fullBytes[BodyLengthStartIndex + i]);
                    if (nibble < 0) return 0;
                    bodyLength = (bodyLength << 4) | nibble;
                }

                return bodyLength;
            }
        }

        //包含数据的 bytes 数据
        private byte[] _fullBytes;

        //当前的包体的长度位置
        private int BodyLengthStartIndex => 4;

        //当前的包的 Bytes 的长度
        public int FullBytesLength => FullBytes.Length;

        #endregion

        #region Methods

        /// <summary>
        /// 填充数据包的包身，要求实例已经初始化 Bytes 的内存空间
        /// </summary>
        /// <param name="bodyBytes"></param>
        public void FillBody(byte[] bodyBytes)
        {
            // Resizing first writes the new length into the header and makes room; the copy then
            // lands right after the 13 header bytes.
            ResizeBody(bodyBytes.Length);
            bodyBytes.CopyTo(_fullBytes, BodyStartIndex);
        }

        /// <summary>
        /// 重新计算下包整体长度
        /// 这个方法用于当外部修改了封包后，更新整个封包的长度
        /// </summary>
        public void ResizeBody(int newBodySize)
        {
            // Array.Resize can replace _fullBytes with a new array, keeping existing bytes up to
            // the shorter length, so a FullBytes reference taken before this call may point to the
            // old buffer.
            Array.Resize(ref _fullBytes, BodyStartIndex + newBodySize);
            WriteHex32(_fullBytes, BodyLengthStartIndex, newBodySize);
        }

        /// <summary>
        /// Accepts ASCII 0-9, a-f and A-F; anything else returns -1, which both decoders turn into
        /// a length of 0.
        /// </summary>
        private static int ParseHexNibble(byte value)
        {
            if (value is >= (byte)'0' and <= (byte)'9')
            {
                return value - (byte)'0';
            }

            if (value is >= (byte)'a' and <= (byte)'f')
            {
                return value - (byte)'a' + 10;
            }

            if (value is >= (byte)'A' and <= (byte)'F')
            {
                return value - (byte)'A' + 10;
            }

            return -1;
        }

        private static void WriteHex32(byte[] target, int offset, int value)
        {
            // Fills the eight characters from the right, one nibble per step, in lowercase: 300
            // (0x12C) becomes "0000012c". A negative value comes out as its two's-complement
            // digits, e.g. -1 as "ffffffff".
            for (var i = 7; i >= 0; i--)
            {
                var nibble = value & 0xF;
                target[offset + i] = (byte)(nibble < 10 ? '0' + nibble : 'a' + nibble - 10);
                value >>= 4;
            }
        }

        #endregion
    }
}
