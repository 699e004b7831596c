/*
 * Fetches recent trade history for one security, and short-term unusual events for two markets,
 * directly from the quote core. The results are returned as rows shaped by
 * DshHostWindowDataReplies. Trade history picks one of two fixed field sets by market type, and
 * events are fetched in parallel and merged newest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>成交明细与短线异动直接访问行情接口。</summary>
internal sealed class DshQuoteWindowDataSource(IQuoteDataCore core) : IDshWindowDataSource
{
    private static readonly QuoteField[] StockTradeFields =
    [
        QuoteFields.date_time, QuoteFields.volclass, QuoteFields.latest_transaction_volume,
        QuoteFields.latest, QuoteFields.transaction_count, QuoteFields.QZXCCBHL
    ];

    /// <summary>
    /// Compared with the stock set, the futures set adds position_increase and drops
    /// transaction_count and QZXCCBHL.
    /// </summary>
    private static readonly QuoteField[] FuturesTradeFields =
    [
        QuoteFields.date_time, QuoteFields.latest, QuoteFields.volclass,
        QuoteFields.latest_transaction_volume, QuoteFields.position_increase
    ];

    /// <summary>
    /// The primary-constructor core may be null, and both request methods throw
    /// InvalidOperationException in that case.
    /// </summary>
    public bool IsAvailable => core is not null;

    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> TradeHistoryAsync(
        Security security, int count, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (core is null)
        {
            throw new InvalidOperationException();
        }

        QuoteField[] fields = UsesFuturesProfile(security) ? FuturesTradeFields : StockTradeFields;
        // A null reply is tolerated: its data reaches TradeHistory as null.
        IHistoryTradeReplyData? reply = await core.RequestTradeHistoryV2(security, 0, count, fields, null, false, null)
            .WaitAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return DshHostWindowDataReplies.TradeHistory(reply?.data);
    }

    public async Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ShortTermEventsAsync(
        int count, IReadOnlyList<int> dataTypes, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (core is null)
        {
            throw new InvalidOperationException();
        }

        // Both markets are queried concurrently with the same count. WhenAll rethrows if either
        // request fails or is cancelled, and the other market's result is then discarded.
        IUnusualEventReplyData[] replies = await Task.WhenAll(new Market[] { (Market)"USHA", (Market)"USZA" }
                .Select(market => core.RequestShortTermEventsV2(market, count).WaitAsync(token)))
            .ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // Rows are merged and sorted by timestamp descending, with rows lacking one placed last.
        // Take(count) caps the total, so with count 20 up to 40 fetched rows shrink to the newest
        // 20.
        return replies.SelectMany(reply => DshHostWindowDataReplies.ShortTermEvents(reply?.data, dataTypes))
            .OrderByDescending(row => row.TryGetValue("timestamp", out object? value)
                ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : long.MinValue)
            .Take(count).ToArray();
    }

    /// <summary>
    /// Futures, spot, option, arbitrage, custom arbitrage and futures-index markets use the futures
    /// field set, and every other market uses the stock set.
    /// </summary>
    private static bool UsesFuturesProfile(Security security)
    {
        Market market = security.Market;
        return market.IsFutureOrSpot() || market.IsOption() || market.IsArbitrageMarket()
            || market.IsDiyArbitrageMarket() || market.IsFuturesIndex();
    }
}
