/*
 * Maps a server time to a market session state; the public overload fetches the security's current
 * trade spans and the internal one tests the time against each span.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.TradeDayAndTimeManager;

public static class MarketSessionStateResolver
{
    public static MarketSessionState Resolve(Security security, DateTime serverTime)
    {
        if (Security.IsNullOrBad(security))
            return MarketSessionState.Unknown;

        var currentTradeTime = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(security, 0);
        return Resolve(serverTime, currentTradeTime);
    }

    internal static MarketSessionState Resolve(
        DateTime serverTime,
        IReadOnlyList<TradeDateSpan> sessions)
    {
        // 没有交易时段数据时返回 Unknown
        if (sessions.Count == 0)
            return MarketSessionState.Unknown;

        foreach (var session in sessions)
        {
            // Each span is half-open, so a time equal to stop counts as closed unless another span
            // starts exactly there.
            if (serverTime >= session.start && serverTime < session.stop)
                return MarketSessionState.Trading;
        }

        return MarketSessionState.Closed;
    }
}
