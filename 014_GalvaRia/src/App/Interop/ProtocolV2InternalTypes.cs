/*
 * Declares packed structs and integer enums that give protocol records, quote fields and order,
 * connection and session states fixed byte layouts and numeric values, plus the gateway, delegate
 * and session contracts the quote core uses. With Pack = 1, fields are laid out with no padding,
 * so a struct's size is the sum of its field sizes and it can be matched byte for byte against a
 * buffer. None of these types hold shared state, and none need calls in any order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace App.Interop
{
    /// <summary>
    /// Pack = 1 inserts no padding, so the size is 2 + 4 + 4 = 10 bytes, with Length at offset 2
    /// and Offset at offset 6.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedRecordHeader
    {
        public short Flags;
        public int Length;
        public int Offset;
    }

    /// <summary>
    /// Packed to 4 + 2 = 6 bytes, with Precision at offset 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedPriceTick
    {
        public int Price;
        public short Precision;
    }

    internal enum QuoteStage : int
    {
        Unset = 0,
        Opening = 1,
        Pending = 2,
        Trading = 3,
        Halted = 4,
        Closed = 5,
    }

    /// <summary>
    /// The members are multiples of 4096 (0x1000) in bits 12 to 14, not independent bits: Group3
    /// (0x3000) equals Group1 | Group2, and Enum.HasFlag(Group1) is also true for Group3, Group5
    /// and Group7.
    /// </summary>
    internal enum ResponseFlagMask : int
    {
        Group1 = 4096,
        Group2 = 8192,
        Group3 = 12288,
        Group4 = 16384,
        Group5 = 20480,
        Group6 = 24576,
        Group7 = 28672,
        NoGroup = 0,
    }

    /// <summary>
    /// Three ints then four bytes with no padding give 12 + 4 = 16 bytes, with Side at offset 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedQuoteFields
    {
        internal int Code;
        internal int Sequence;
        internal int Timestamp;
        internal byte Side;
        internal byte Level;
        internal byte Source;
        internal byte Reserved;
    }

    internal enum VisibilityKind : int
    {
        Hidden = 0,
        Visible = 1,
    }

    /// <summary>
    /// No member has the value 0, so default(SubscriptionKind) matches no name, and Heartbeat (241)
    /// lies outside the 1 to 5 run of the others.
    /// </summary>
    internal enum SubscriptionKind : int
    {
        Snapshot = 1,
        Incremental = 2,
        Depth = 3,
        Tick = 4,
        Candle = 5,
        Heartbeat = 241,
    }

    /// <summary>
    /// Holds a string reference, so unlike the Packed structs it is not blittable; Category takes
    /// values from the byte-backed OrderState.
    /// </summary>
    internal struct MarketEntry
    {
        public OrderState Category;
        public int Number;
        public long Volume;
        public double Ratio;
        public string Label;
    }

    internal enum OrderSide : int
    {
        Buy = 0,
        Sell = 1,
    }

    /// <summary>
    /// Pack = 1 gives 2 + 2 + 2 + 4 + 2 + 2 + 2 + 2 = 18 bytes and puts Sequence at offset 6 rather
    /// than the 4-byte-aligned offset 8 it would get by default.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedMarketRecord
    {
        internal ushort RecordType;
        internal ushort Reserved1;
        internal ushort Status;
        internal uint Sequence;
        internal ushort Reserved2;
        internal ushort Reserved3;
        internal ushort Version;
        internal ushort Reserved4;
    }

    /// <summary>
    /// Flagged (0x100) and Extended (0x200) are separate bits, so the two can be combined into
    /// 0x300.
    /// </summary>
    internal enum ReportFlag : int
    {
        NoFlag = 0,
        Flagged = 256,
        Extended = 512,
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedPair
    {
        public int First;
        public int Second;
    }

    /// <summary>
    /// Four packed bytes: a 2-byte code, then two single bytes; the fields are private and the
    /// struct declares no members that expose them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedStatusBytes
    {
        private short code;
        private byte status;
        private byte flags;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedShortPair
    {
        public short Low;
        public short High;
    }

    internal enum AccessLevel : int
    {
        Basic = 0,
        Premium = 0x10,
    }

    /// <summary>
    /// Packed to 16 + 4 + 4 + 4 = 28 bytes, so Version starts at offset 16, after the padding
    /// block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedBlock
    {
        internal PackedBlock.PaddedBlock16 Padding;
        internal int Version;
        internal int Checksum;
        internal int Length;

        /// <summary>
        /// Size = 16 makes this struct take 16 bytes though it declares one byte field, and
        /// UnsafeValueType marks it as an unsafe buffer whose first byte is Start.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        [System.Runtime.CompilerServices.UnsafeValueType]
        public struct PaddedBlock16
        {
            public byte Start;
        }
    }

    /// <summary>
    /// Declared out of value order: numerically the members run Standard (0), Advanced (1),
    /// Professional (2), and default(MarketTier) is Standard.
    /// </summary>
    internal enum MarketTier : int
    {
        Advanced = 1,
        Standard = 0,
        Professional = 2,
    }

    /// <summary>
    /// Byte-backed, so a value fits in one byte; by number the members run Normal, Urgent,
    /// Deferred, Retry, Timeout, Cancelled.
    /// </summary>
    internal enum OrderState : byte
    {
        Normal = 0,
        Deferred = 2,
        Timeout = 4,
        Urgent = 1,
        Retry = 3,
        Cancelled = 5,
    }

    /// <summary>
    /// By value the states run Idle, Connecting, Connected, Subscribed, Closed, so numeric
    /// comparisons follow that order and not the declaration order.
    /// </summary>
    internal enum ConnectionState : int
    {
        Idle = 0,
        Connected = 2,
        Closed = 4,
        Connecting = 1,
        Subscribed = 3,
    }

    /// <summary>
    /// Same packed 18-byte shape as PackedMarketRecord, with Kind in place of RecordType and
    /// Sequence at offset 6.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedFeedRecord
    {
        internal ushort Kind;
        internal ushort Reserved1;
        internal ushort Status;
        internal uint Sequence;
        internal ushort Reserved2;
        internal ushort Reserved3;
        internal ushort Version;
        internal ushort Reserved4;
    }

    /// <summary>
    /// Packed to 30 + 2 + 2 + 2 = 36 bytes, with Version at offset 30.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedBlockHeader
    {
        internal PackedBlockHeader.PaddedBlock30 Padding;
        internal ushort Version;
        internal ushort Length;
        internal ushort Checksum;

        [StructLayout(LayoutKind.Sequential, Size = 30)]
        [System.Runtime.CompilerServices.UnsafeValueType]
        public struct PaddedBlock30
        {
            public byte Data;
        }
    }

    /// <summary>
    /// Uses the same bit values as ReportFlag (0x100, 0x200) but is a distinct type, so a value
    /// needs a cast to pass between them.
    /// </summary>
    internal enum SessionFlag : int
    {
        Active = 256,
        NoFlag = 0,
        Paused = 512,
    }
}

namespace App.Core
{
    /// <summary>
    /// Starts at 1, so default(LinkState) is 0 and matches no member.
    /// </summary>
    internal enum LinkState : int
    {
        Open = 1,
        Busy = 2,
        Shut = 3,
    }

    internal enum ToggleKind : int
    {
        Off = 0,
        On = 1,
    }

    /// <summary>
    /// Packed to 2 + 4 + 4 + 2 + 4 + 1 = 17 bytes, with Price at offset 2, Flags at 10, Timestamp
    /// at 12 and Level at 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct PackedOrderRecord
    {
        public ushort Kind;
        public int Price;
        public uint Quantity;
        public ushort Flags;
        public int Timestamp;
        public byte Level;
    }

    internal enum QuoteFieldKind : int
    {
        Last = 1,
        Ask = 3,
        High = 5,
        Unknown = 0,
        Bid = 2,
        Open = 4,
        Low = 6,
    }

    /// <summary>
    /// Turns text into a DataRequest and a BinaryPack into a DataResponse, and offers Normalize and
    /// IsValid over the same kind of text input.
    /// </summary>
    internal interface IQuoteGateway
    {
        string Normalize(string text);
        bool IsValid(string text);
        GalvaRia.QuoteCore.Protocols.DataRequest CreateRequest(string text);
        GalvaRia.QuoteCore.Protocols.DataResponse ParseResponse(GalvaRia.QuoteCore.BinaryPack pack);
    }

    internal enum TradeStatus : byte
    {
        Active = 1,
        Stopped = 3,
        Rejected = 5,
        Idle = 0,
        Paused = 2,
        Expired = 4,
    }
}

namespace GalvaRia.QuoteCore.Protocols
{
    /// <summary>
    /// Plain uint constants rather than an enum, so they compare against a uint value with no cast.
    /// </summary>
    public static class ProtocolV2BizResponseTypes
    {
        public const uint HxRecordPush = 10001;
        public const uint OldMarketAutoPush = 10100;
        public const uint TrendPush = 10101;
        public const uint ExtraFullCodePush = 10122;
        public const uint KickUsers = 10123;
        public const uint MarketAutoPush = 10124;
        public const uint StockOrderPushA = 10204;
        public const uint StockOrderPushB = 10205;
    }

    /// <summary>
    /// Byte-backed tag whose default, 0, is None, so an unset value reads as None.
    /// </summary>
    public enum QuoteDecodedValueKind : byte
    {
        None = 0,
        Int32 = 1,
        Int64 = 2,
        Double = 3,
        String = 4,
        DbNull = 5,
        SecurityRef = 6,
    }

    public delegate void MarketInitialEventHandler(DataResponse data_response);

    public delegate void RequestedEventHandler(DataRequest data_request);

    public delegate void ResponsedEventHandler(DataResponse data_response);

    /// <summary>
    /// 协议层数据请求句柄接口
    /// </summary>
    public interface IDataSession
    {
        /// <summary>
        /// 会话标记字符串
        /// </summary>
        string TagString { get; }

        /// <summary>
        /// 当前已连接的远端端点（未连接时为 null）
        /// </summary>
        IPEndPoint? ConnectedEndPoint { get; }

        /// <summary>
        /// 下线并切换节点上线
        /// </summary>
        Task<GalvaRia.QuoteCore.Protocols.LoginResult> LogoffAndLogin(IPEndPoint end_point);

        /// <summary>
        /// 停止推送任务
        /// </summary>
        /// <param name="data_push_job"></param>
        void StopPushJob(ProtocolPushJob data_push_job);

        /// <summary>
        /// 获取当前请求的推送任务列表
        /// </summary>
        List<ProtocolPushJob> GetAllPushjobs();
    }
}
