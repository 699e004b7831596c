/*
 * Turns candle replies into the inputs of the profit calculation. CollectMinuteCloses merges one
 * symbol's one-minute closes into a time-keyed bucket that the caller shares across symbols.
 * ParseDailyBase takes the base prices from the final daily bar. Bars that lack a field, fall in
 * hour 8 or carry an unusable close are dropped, and missing daily prices stay NaN.
 */
using GalvaRia.Util;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.PositionProfit;

/// <summary>
///     分钟 K / 日 K 解析器：把 RequestCandleV2 返回的时间与字段值翻译为
///     PositionProfit 计算需要的快照结构。
/// </summary>
public static class PositionProfitQuoteParser
{
    /// <summary>竞价分钟 K 在本端视为噪声，直接丢弃。</summary>
    public const int AuctionHour = 8;

    /// <summary>
    ///     把单个合约的 1 分钟 K 解析后写入 closeByTime 桶（key=时间，value=symbol->close）。
    /// </summary>
    public static void CollectMinuteCloses(
        GalvaRia.Interface.QuoteResponse.ICandleReplyData? reply,
        string symbol,
        System.Collections.Generic.SortedDictionary<System.DateTime, System.Collections.Generic.Dictionary<string, double>> closeByTime)
    {
        // The bucket is required, but a null reply or an empty symbol is a silent no-op.
        System.ArgumentNullException.ThrowIfNull(closeByTime);

        if (reply?.data is null || string.IsNullOrEmpty(symbol))
        {
            return;
        }

        foreach (var dict in reply.data)
        {
            if (!dict.TryGetValue(QuoteFields.date_time, out var dateTimeField)
                || !dict.TryGetValue(QuoteFields.close, out var closeField))
            {
                continue;
            }

            // The hour filter below applies to this converted local time.
            var localTime = TimeHelper.FromLegacyUnixSeconds(dateTimeField.ValueAsInt64());
            // Any bar in hour 8 is dropped, whatever its minute; an 08:59 bar is skipped just like
            // an 08:00 bar.
            if (localTime.Hour == AuctionHour)
            {
                continue;
            }

            var close = closeField.ValueAsDouble();
            if (!IsUsableClose(close))
            {
                continue;
            }

            if (!closeByTime.TryGetValue(localTime, out var perSymbol))
            {
                perSymbol = new System.Collections.Generic.Dictionary<string, double>();
                closeByTime[localTime] = perSymbol;
            }

            // A later bar with the same time for the same symbol overwrites the earlier close.
            perSymbol[symbol] = close;
        }
    }

    public static (double PrevClose, double PreSettlement) ParseDailyBase(GalvaRia.Interface.QuoteResponse.ICandleReplyData? daily)
    {
        var prevClose = double.NaN;
        var preSettlement = double.NaN;

        var dict = daily?.TimeToDictionary;
        if (dict is null || dict.Count <= 0)
        {
            return (prevClose, preSettlement);
        }

        // Takes the last entry in the dictionary's enumeration order. A field missing from that
        // entry leaves its price as NaN, even if an earlier bar has it.
        var latest = dict.Last().Value;
        if (latest.TryGetValue(QuoteFields.prev_close, out var prev))
        {
            prevClose = prev.ValueAsDouble();
        }

        if (latest.TryGetValue(QuoteFields.pre_settlement, out var ps))
        {
            preSettlement = ps.ValueAsDouble();
        }

        return (prevClose, preSettlement);
    }

    /// <summary>
    ///     排除非法 close（NaN、无穷大以及 <see cref="double.MinValue"/>）。
    /// </summary>
    private static bool IsUsableClose(double close) =>
        !double.IsNaN(close) && !double.IsInfinity(close) && !close.Equals(double.MinValue);
}
