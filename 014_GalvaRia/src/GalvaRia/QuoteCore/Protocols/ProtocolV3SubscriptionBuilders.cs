/*
 * Builds version-3 subscribe and unsubscribe requests: isSubscribe picks GetString211 or
 * GetString210 under the GetString209 key, so one builder serves both directions.
 */
using App.Interop;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols;

public static class ProtocolV3SubscriptionBuilders
{
    /// <summary>
    /// instanceId leads as its own pair, and the codes use the same LegacyId-bracketed shape as
    /// SuperCash, followed by the lower limit.
    /// </summary>
    public static ProtocolRequest BigTrade(int instanceId, ProtocolMarketRef market, IEnumerable<string> codes, bool isSubscribe, int lowerLimit) =>
        ProtocolRequest.CreateV3(StringJoiner.JoinSegments(StringJoiner.JoinPair(StringDecoder.GetString207(), instanceId.ToString()), StringDecoder.GetString208(), StringJoiner.JoinPair(StringDecoder.GetString80(), market.LegacyId.ToString()), StringJoiner.JoinPair(StringDecoder.GetString72(), market.LegacyId.ToString() + StringDecoder.GetString191() + string.Join(StringDecoder.GetString69(), codes) + StringDecoder.GetString192()), StringJoiner.JoinPair(StringDecoder.GetString209(), isSubscribe ? StringDecoder.GetString211() : StringDecoder.GetString210()), StringJoiner.JoinPair(StringDecoder.GetString194(), lowerLimit.ToString())));

    /// <summary>
    /// The market is rendered with CodeText(false), as in FuturesWatchAssist, and a fixed
    /// GetString195 part closes the request.
    /// </summary>
    public static ProtocolRequest FuturesWatchAssistEvents(ProtocolMarketRef market, bool isSubscribe) =>
        ProtocolRequest.CreateV3(StringJoiner.JoinSegments(StringDecoder.GetString212(), StringJoiner.JoinPair(StringDecoder.GetString80(), market.CodeText(false)), StringJoiner.JoinPair(StringDecoder.GetString209(), isSubscribe ? StringDecoder.GetString211() : StringDecoder.GetString210()), StringDecoder.GetString195()));
}
