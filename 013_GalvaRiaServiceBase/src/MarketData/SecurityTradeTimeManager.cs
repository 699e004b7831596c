/*
 * Caches parsed trading-time spans per Security in a static concurrent dictionary. TrySetTradeTime
 * validates its input, parses the time string through Market.GetTradeTime and stores the result,
 * replacing any earlier entry for that security. GetCurrentSecurityTradeTime reads the entry back
 * and returns a new empty collection when the security is bad or nothing was stored.
 */
using System.Collections.Concurrent;

using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.ServiceBase.MarketData;

public class SecurityTradeTimeManager
{
    /// <summary>
    /// Private constructor; every member is static.
    /// </summary>
    private SecurityTradeTimeManager()
    {
    }

    /// <summary>
    /// Keyed by Security, so hits depend on Security's equality and hashing.
    /// </summary>
    private static readonly ConcurrentDictionary<Security, TradeTimeSpanCollection> _localSecurityTradeTimeSpanDic
        = new();

    /// <summary>
    /// 需要试图去解析交易时间，可能遭遇异常。
    /// </summary>
    /// <param name="sec">证券</param>
    /// <param name="timeString">交易时间换算</param>
    /// <param name="tradeDate">交易日期</param>
    /// <param name="convertTimeArg">时区信息之类的</param>
    /// <param name="tradeTimeSpans">交易时间, 始终非null</param>
    /// <returns>是否解析成功。</returns>
    public static bool TrySetTradeTime(Security sec,
                                       string timeString,
                                       ConvertTimeArg convertTimeArg,
                                       out TradeTimeSpanCollection tradeTimeSpans,
                                       int tradeDate)
    {
        // Set before validation so that the out value is non-null on every early return.
        tradeTimeSpans = new TradeTimeSpanCollection([]);

        //数据校验
        if (!Security.IsGood(sec))
            return false;

        if (!Market.IsGood(sec.Market))
            return false;

        if (string.IsNullOrEmpty(timeString))
            return false;

        try
        {
            // A parse failure, such as an odd number of fields or an empty input, throws inside
            // GetTradeTime. It is then logged and returns false, leaving both the cache and the
            // empty out collection untouched.
            tradeTimeSpans = sec.Market.GetTradeTime(timeString, convertTimeArg);
            _localSecurityTradeTimeSpanDic[sec] = tradeTimeSpans;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[TrySetTradeTime] Get security tradetime fail security is {sec}, exception below is {ex}");
            return false;
        }

        return true;
    }

    public static TradeTimeSpanCollection GetCurrentSecurityTradeTime(Security sec, int tradeDate)
    {
        if (!Security.IsGood(sec))
            return new([]);

        if (!_localSecurityTradeTimeSpanDic.TryGetValue(sec, out var ret))
            return new([]);

        return ret;
    }
}
