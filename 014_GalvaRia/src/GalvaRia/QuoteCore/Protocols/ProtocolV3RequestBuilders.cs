/*
 * Builds version-3 requests, which join their parts with StringJoiner.JoinSegments and wrap them
 * with ProtocolRequest.CreateV3. The four arbitrage builders share a leading GetString181 part and
 * differ in their operation part and in which of code, details, name and digits they carry. The
 * two watch-assist builders share their leading parts and pass through WithTimeCondition, which
 * appends the optional time bounds last.
 */
using App.Interop;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols;

public static class ProtocolV3RequestBuilders
{
    public static ProtocolRequest AddDiyArbitrage(string details, string name, uint digits) =>
        ProtocolRequest.CreateV3(StringJoiner.JoinSegments(StringDecoder.GetString181(), StringDecoder.GetString182(), StringDecoder.GetString183() + details, StringDecoder.GetString184() + name, StringDecoder.GetString185() + digits));

    public static ProtocolRequest ModifyDiyArbitrage(string code, string details, string name, uint digits) =>
        ProtocolRequest.CreateV3(StringJoiner.JoinSegments(StringDecoder.GetString181(), StringDecoder.GetString186(), StringDecoder.GetString187() + code, StringDecoder.GetString183() + details, StringDecoder.GetString184() + name, StringDecoder.GetString185() + digits));

    public static ProtocolRequest DeleteDiyArbitrage(string code) =>
        ProtocolRequest.CreateV3(StringJoiner.JoinSegments(StringDecoder.GetString181(), StringDecoder.GetString188(), StringDecoder.GetString187() + code));

    public static ProtocolRequest DiyArbitrageList() =>
        ProtocolRequest.CreateV3(StringJoiner.JoinSegments(StringDecoder.GetString181(), StringDecoder.GetString189()));

    /// <summary>
    /// The market is sent as its LegacyId, and the codes value repeats that id as LegacyId +
    /// GetString191 + codes joined by GetString69 + GetString192. This is the same bracketed shape
    /// SortedSecurities builds for each market.
    /// </summary>
    public static ProtocolRequest SuperCash(ProtocolMarketRef market, IEnumerable<string> codes, int lowerLimit) =>
        ProtocolRequest.CreateV3(StringJoiner.JoinSegments(StringDecoder.GetString190(), StringJoiner.JoinPair(StringDecoder.GetString80(), market.LegacyId.ToString()), StringJoiner.JoinPair(StringDecoder.GetString72(), market.LegacyId.ToString() + StringDecoder.GetString191() + string.Join(StringDecoder.GetString69(), codes) + StringDecoder.GetString192()), StringDecoder.GetString193(), StringJoiner.JoinPair(StringDecoder.GetString194(), lowerLimit.ToString()), StringDecoder.GetString195()));

    public static ProtocolRequest OrderDetail(ProtocolMarketRef market, string code, long orderSequence) =>
        ProtocolRequest.CreateV3(StringJoiner.JoinSegments(StringDecoder.GetString196(), StringJoiner.JoinPair(StringDecoder.GetString80(), market.LegacyId.ToString()), StringJoiner.JoinPair(StringDecoder.GetString87(), code), StringJoiner.JoinPair(StringDecoder.GetString197(), orderSequence.ToString()), StringDecoder.GetString198()));

    /// <summary>
    /// The market is rendered with CodeText(false), while OptionWatchAssist uses CodeText(true).
    /// </summary>
    public static ProtocolRequest FuturesWatchAssist(ProtocolMarketRef market, string startTime, string endTime) =>
        ProtocolRequest.CreateV3(WithTimeCondition(StringJoiner.JoinSegments(StringDecoder.GetString199(), StringDecoder.GetString200(), StringJoiner.JoinPair(StringDecoder.GetString80(), market.CodeText(false)), StringDecoder.GetString201()), startTime, endTime));

    public static ProtocolRequest OptionWatchAssist(ProtocolMarketRef market, string startTime, string endTime, int maxCount)
    {
        var condition = StringDecoder.GetString202();
        // A non-positive maxCount is replaced by the GetString203 text, so 20 is sent as "20"
        // while 0 or -1 send that fixed text. The codes pair is CodeValue followed by
        // GetString204.
        return ProtocolRequest.CreateV3(WithTimeCondition(StringJoiner.JoinSegments(StringDecoder.GetString199(), StringDecoder.GetString200(), StringJoiner.JoinPair(StringDecoder.GetString80(), market.CodeText(true)), StringJoiner.JoinPair(StringDecoder.GetString124(), maxCount > 0 ? maxCount.ToString() : StringDecoder.GetString203()), condition, StringJoiner.JoinPair(StringDecoder.GetString72(), market.CodeValue + StringDecoder.GetString204())), startTime, endTime));
    }

    /// <summary>
    /// Appends the start bound and then the end bound, each only when non-empty. With only endTime
    /// given, just the GetString206 pair is added, and with neither the request comes back
    /// unchanged.
    /// </summary>
    private static string WithTimeCondition(string request, string startTime, string endTime)
    {
        if (!string.IsNullOrEmpty(startTime))
        {
            request = StringJoiner.JoinSegments(request, StringJoiner.JoinPair(StringDecoder.GetString205(), startTime));
        }

        if (!string.IsNullOrEmpty(endTime))
        {
            request = StringJoiner.JoinSegments(request, StringJoiner.JoinPair(StringDecoder.GetString206(), endTime));
        }

        return request;
    }
}
