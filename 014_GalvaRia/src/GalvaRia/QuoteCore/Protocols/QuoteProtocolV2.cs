/*
 * Declares V2 pack types, a byte-packed response header, and numeric business response types for
 * pushes and other server messages.
 */
using System.Runtime.InteropServices;

namespace GalvaRia.QuoteCore.Protocols;

internal enum PackType
{
    Auth = 0x0000,
    Normal = 0x0001,
}

/// <summary>
/// With no padding the header is 2 + 4 + 4 + 2 + 4 + 1 = 17 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct ResponseInfoV2
{
    public ushort RspDataLength;
    public int InstanceID;
    public uint BizRspType;
    public ushort FormatFlag;
    public int TotalRecordsLength;
    public byte RecordCount;
}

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
