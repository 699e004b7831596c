/*
 * Builds version-2 subscription requests. Most builders pass a fixed protocol number and a
 * security to the private Encode pair, which emits the protocol, market, grouped codes and field
 * ids in that order. The single-security overload wraps the code in a one-element collection and
 * defers to the list overload, so both produce the same layout. Level2Rank and ShortTermEvents
 * build their text directly and send no field ids.
 */
using App.Interop;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols;

public static class ProtocolV2SubscriptionBuilders
{
    public static ProtocolRequest TradeHistory(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(Encode(10121, security, fieldIds));

    public static ProtocolRequest Trend(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(Encode(10101, security, fieldIds));

    public static ProtocolRequest Bid(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(Encode(10122, security, fieldIds));

    public static ProtocolRequest Realtime(string market, IEnumerable<string> codes, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(Encode(10001, market, codes, fieldIds));

    public static ProtocolRequest CapitalFlow(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(Encode(10200, security, fieldIds));

    /// <summary>
    /// The kind is mapped through Level2Code with true, and the code is sent under GetString72
    /// rather than through JoinGroupedMarkets.
    /// </summary>
    public static ProtocolRequest Level2Rank(ProtocolLevel2Kind kind, ProtocolSecurityRef security) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringJoiner.JoinPair(StringDecoder.GetString40(), FieldCodeMap.Level2Code(kind, true).ToString()), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString72(), security.Code)));

    public static ProtocolRequest TasTradeHistory(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(Encode(10125, security, fieldIds));

    public static ProtocolRequest TraderDetail(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(Encode(10201, security, fieldIds));

    public static ProtocolRequest BidAsk500Rank(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(Encode(10207, security, fieldIds));

    /// <summary>
    /// Only a fixed GetString180 part and the market pair are sent; there are no codes or fields.
    /// </summary>
    public static ProtocolRequest ShortTermEvents(string market) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString180(), StringJoiner.JoinPair(StringDecoder.GetString80(), market)));

    /// <summary>
    /// Here the protocol number depends on kind through Level2Code(kind, true), not on a fixed
    /// literal, and the rest goes through the shared Encode.
    /// </summary>
    public static ProtocolRequest Level2Order(ProtocolLevel2Kind kind, ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(Encode(FieldCodeMap.Level2Code(kind, true), security, fieldIds));

    /// <summary>
    /// A one-element collection expression keeps single-security subscriptions on the same
    /// grouped-code path as Realtime.
    /// </summary>
    private static string Encode(int protocolId, ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        Encode(protocolId, security.Market, [security.Code], fieldIds);

    private static string Encode(int protocolId, string market, IEnumerable<string> codes, IEnumerable<uint> fieldIds) =>
        StringJoiner.JoinParts(StringJoiner.JoinPair(StringDecoder.GetString40(), protocolId.ToString()), StringJoiner.JoinPair(StringDecoder.GetString80(), market), SecurityRefFormatter.JoinGroupedMarkets(codes), StringJoiner.JoinUints(fieldIds));
}
