/*
 * Turns quote-service replies for one security into summary-plus-detail envelopes covering
 * order-book depth, tick trade history, large-order buckets, per-price volume distribution and an
 * open/close turnover breakdown. Each public method first answers a null or bad security with an
 * unavailable envelope, then awaits requests on the injected IQuoteDataCore, checking the
 * cancellation token after each quote request, and reduces the reply to numbers. Trade rows come
 * through LoadTradeRowsAsync, which applies the normalized time window and a volclass-derived
 * direction. GetPriceVolumeStatisticsAsync chains the distribution method, those trade rows and a
 * reference-price lookup. Results pass through CreateEnvelope, which derives a quality label from
 * the missing-field list, while Normalize bounds the detail count and fills in time bounds.
 */
using System.Diagnostics.CodeAnalysis;
using GalvaRia.Business.BigOrder;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

public sealed class QuoteMicrostructurePort : IQuoteMicrostructurePort
{
    /// <summary>
    /// Fields for the depth snapshot: the name, the total and out volumes, and five price/count
    /// pairs per side; BuildBidAskLevels reads exactly these pairs, so adding a depth level means
    /// changing both places.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> BidAskFields =
    [
        QuoteFields.security_name,
        QuoteFields.transaction_volume,
        QuoteFields.out_volume,
        QuoteFields.bid_price_1, QuoteFields.bid_count_1,
        QuoteFields.bid_price_2, QuoteFields.bid_count_2,
        QuoteFields.bid_price_3, QuoteFields.bid_count_3,
        QuoteFields.bid_price_4, QuoteFields.bid_count_4,
        QuoteFields.bid_price_5, QuoteFields.bid_count_5,
        QuoteFields.ask_price_1, QuoteFields.ask_count_1,
        QuoteFields.ask_price_2, QuoteFields.ask_count_2,
        QuoteFields.ask_price_3, QuoteFields.ask_count_3,
        QuoteFields.ask_price_4, QuoteFields.ask_count_4,
        QuoteFields.ask_price_5, QuoteFields.ask_count_5,
    ];

    /// <summary>
    /// Per-tick fields: volclass drives the buy/sell direction in LoadTradeRowsAsync and
    /// position_increase feeds the turnover classification.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> TradeFields =
    [
        QuoteFields.date_time,
        QuoteFields.latest,
        QuoteFields.volclass,
        QuoteFields.latest_transaction_volume,
        QuoteFields.position_increase,
    ];

    /// <summary>
    /// Per-price-level fields read by BuildDistributionRows, which takes latest as the level's
    /// price.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> DistributionFields =
    [
        QuoteFields.latest,
        QuoteFields.transaction_volume,
        QuoteFields.out_volume,
        QuoteFields.transaction_count,
        QuoteFields.unusual_type,
    ];

    /// <summary>
    /// Order is a priority: ResolveReferencePriceAsync returns the first of these with a positive
    /// value, so pre_settlement beats prev_close, which beats open.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> ReferenceFields =
    [
        QuoteFields.pre_settlement,
        QuoteFields.prev_close,
        QuoteFields.open,
    ];

    /// <summary>
    /// Absolute tolerance for deciding that a tick's volume equals the size of its position change;
    /// inside it the tick is filed as 双开 or 双平 instead of a one-sided bucket.
    /// </summary>
    private const double PositionIncreaseTolerance = 1e-6;

    private readonly IQuoteDataCore _quoteDataCore;

    public QuoteMicrostructurePort(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
    }

    public async Task<QuoteDataEnvelope<QuoteBidAskSummary, QuoteBidAskLevel>> GetBidAskAsync(
        Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default)
    {
        if (Security.IsNullOrBad(security))
        {
            return CreateUnavailable<QuoteBidAskSummary, QuoteBidAskLevel>(
                Security.BadSecurity,
                "quote-realtime",
                nameof(security));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The token is not handed to the request, so cancellation is only observed just before and
        // just after it.
        var reply = await _quoteDataCore.RequestRealtimeV2(security, BidAskFields).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // A missing reply, or one without an entry for this exact security key, yields an
        // unavailable envelope naming bid_ask_fields.
        if (reply?.data is null
            || !reply.data.TryGetValue(security, out var fields))
        {
            return CreateUnavailable<QuoteBidAskSummary, QuoteBidAskLevel>(
                security,
                "quote-realtime",
                "bid_ask_fields");
        }

        var transactionVolume = GetDouble(fields, QuoteFields.transaction_volume);
        var outVolume = GetDouble(fields, QuoteFields.out_volume);
        var missingFields = new List<string>();
        if (!transactionVolume.HasValue)
        {
            missingFields.Add(nameof(QuoteFields.transaction_volume));
        }

        if (!outVolume.HasValue)
        {
            missingFields.Add(nameof(QuoteFields.out_volume));
        }

        // Out volume is treated as the buy side and the rest as sell; e.g. total 1000 and out 600
        // give buy 600, sell 400 and pressure (600-400)/1000*100 = 20. An out volume of 1200 is
        // clamped to 1000, giving sell 0 and pressure 100; a total of 0 leaves pressure null.
        var totalVolume = Math.Max(0d, transactionVolume ?? 0d);
        var buyVolume = Math.Clamp(outVolume ?? 0d, 0d, totalVolume);
        var sellVolume = Math.Max(0d, totalVolume - buyVolume);
        var netPressure = totalVolume <= 0d
            ? (double?)null
            : (buyVolume - sellVolume) / totalVolume * 100d;

        // An empty book is recorded as missing, which makes the envelope partial while still
        // carrying the volume summary.
        var levels = BuildBidAskLevels(fields);
        if (levels.Count == 0)
        {
            missingFields.Add("bid_ask_levels");
        }

        // Details follow the level order from BuildBidAskLevels (bid 1, ask 1, bid 2, ...), so a
        // limit of 3 yields both first levels and the second bid.
        var normalized = Normalize(options);
        var details = normalized.IncludeDetails
            ? levels.Take(normalized.DetailLimit).ToArray()
            : Array.Empty<QuoteBidAskLevel>();

        return CreateEnvelope(
            security,
            GetString(fields, QuoteFields.security_name),
            "quote-realtime",
            new QuoteBidAskSummary(buyVolume, sellVolume, netPressure),
            details,
            missingFields,
            Array.Empty<string>());
    }

    public async Task<QuoteDataEnvelope<QuoteTradeHistorySummary, QuoteTradeHistoryDetail>> GetTradeHistoryAsync(
        Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default)
    {
        if (Security.IsNullOrBad(security))
        {
            return CreateUnavailable<QuoteTradeHistorySummary, QuoteTradeHistoryDetail>(
                Security.BadSecurity,
                "quote-trade-history",
                nameof(security));
        }

        // Unknown-direction ticks are kept here, so they count toward the row count and total
        // volume but neither the buy nor the sell sum; buy plus sell can therefore be less than
        // total.
        var rows = await LoadTradeRowsAsync(security, options, requireKnownDirection: false, cancellationToken).ConfigureAwait(false);
        var totalVolume = rows.Sum(item => item.Volume);
        var buyVolume = rows.Where(item => item.Direction == "buy").Sum(item => item.Volume);
        var sellVolume = rows.Where(item => item.Direction == "sell").Sum(item => item.Volume);
        // Null when no row carries a position change, so "no data" stays distinct from a net
        // change of zero.
        double? netPositionIncrease = rows.Any(item => item.PositionIncrease.HasValue)
            ? rows.Where(item => item.PositionIncrease.HasValue).Sum(item => item.PositionIncrease!.Value)
            : null;

        // With no rows the envelope becomes partial with an all-zero summary instead of
        // unavailable.
        var missingFields = rows.Count == 0
            ? new List<string>(1) { "trade_history" }
            : [];

        var normalized = Normalize(options);
        var details = normalized.IncludeDetails
            ? rows.Take(normalized.DetailLimit).Select(ToTradeDetail).ToArray()
            : Array.Empty<QuoteTradeHistoryDetail>();

        return CreateEnvelope(
            security,
            null,
            "quote-trade-history",
            new QuoteTradeHistorySummary(rows.Count, totalVolume, buyVolume, sellVolume, netPositionIncrease),
            details,
            missingFields,
            Array.Empty<string>());
    }

    public async Task<QuoteDataEnvelope<QuoteBigOrderSummary, QuoteBigOrderBucket>> GetBigOrdersAsync(
        Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default)
    {
        if (Security.IsNullOrBad(security))
        {
            return CreateUnavailable<QuoteBigOrderSummary, QuoteBigOrderBucket>(
                Security.BadSecurity,
                "quote-trade-history+big-order-threshold",
                nameof(security));
        }

        // Only buy and sell ticks are loaded here, so the four buckets below split the rows
        // completely and their counts add up to rows.Count.
        var rows = await LoadTradeRowsAsync(security, options, requireKnownDirection: true, cancellationToken).ConfigureAwait(false);
        var threshold = await BigOrderThresholdService.Instance.ResolveDefaultThresholdAsync(security, cancellationToken).ConfigureAwait(false);
        var rule = new BigOrderThresholdRule(threshold);
        var bigOrderCount = rows.Count(item => rule.IsBig(item.Volume));
        var totalVolume = rows.Sum(item => item.Volume);
        var bigVolume = rows.Where(item => rule.IsBig(item.Volume)).Sum(item => item.Volume);

        var normalized = Normalize(options);
        // Bucket order is fixed: big buy, big sell, small sell, small buy; a detail limit of 2
        // therefore returns only the two big buckets.
        var buckets = new[]
        {
            BuildBigBucket(rows, rule, "buy", isBig: true),
            BuildBigBucket(rows, rule, "sell", isBig: true),
            BuildBigBucket(rows, rule, "sell", isBig: false),
            BuildBigBucket(rows, rule, "buy", isBig: false),
        };
        var details = normalized.IncludeDetails
            ? buckets.Take(normalized.DetailLimit).ToArray()
            : Array.Empty<QuoteBigOrderBucket>();

        // Percentages are shares of all loaded rows and volume; e.g. 50 rows with 5 big ones give
        // a count share of 10, and zero rows or zero volume give 0 instead of dividing.
        return CreateEnvelope(
            security,
            null,
            "quote-trade-history+big-order-threshold",
            new QuoteBigOrderSummary(
                rule.Threshold,
                rows.Count,
                totalVolume,
                bigOrderCount,
                bigVolume,
                rows.Count == 0 ? 0d : bigOrderCount * 100d / rows.Count,
                totalVolume <= 0d ? 0d : bigVolume * 100d / totalVolume),
            details,
            rows.Count == 0 ? new List<string>(1) { "trade_history" } : new List<string>(),
            ["大单阈值沿用客户端规则：前一交易日平均每笔成交量的 5 倍。"]);
    }

    public async Task<QuoteDataEnvelope<QuotePriceVolumeDistributionSummary, QuotePriceVolumeDistributionDetail>> GetPriceVolumeDistributionAsync(
        Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default)
    {
        if (Security.IsNullOrBad(security))
        {
            return CreateUnavailable<QuotePriceVolumeDistributionSummary, QuotePriceVolumeDistributionDetail>(
                Security.BadSecurity,
                "quote-price-volume-distribution",
                nameof(security));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var reply = await _quoteDataCore.RequestPriceVolumeDistributionV2(security, DistributionFields).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // An absent reply becomes an empty row list, which leads to a partial envelope with zero
        // totals.
        var rows = reply?.data is null
            ? []
            : BuildDistributionRows(reply);

        var totalVolume = rows.Sum(item => item.TransactionVolume);
        var buyVolume = rows.Sum(item => item.BuyVolume);
        var sellVolume = rows.Sum(item => item.SellVolume);
        // Volume-weighted average over price levels; e.g. buy 100 at 10 and buy 300 at 11 give
        // (1000+3300)/400 = 10.75. It stays null when there is no buy volume.
        var buyAveragePrice = buyVolume <= 0d
            ? (double?)null
            : rows.Sum(item => item.BuyVolume * item.Price) / buyVolume;
        var sellAveragePrice = sellVolume <= 0d
            ? (double?)null
            : rows.Sum(item => item.SellVolume * item.Price) / sellVolume;

        var normalized = Normalize(options);
        var details = normalized.IncludeDetails
            ? rows.Take(normalized.DetailLimit).ToArray()
            : Array.Empty<QuotePriceVolumeDistributionDetail>();
        var missingFields = rows.Count == 0
            ? new List<string>(1) { "price_volume_distribution" }
            : [];
        var warnings = new List<string>(1)
        {
            "多方成交量沿用 out_volume，空方成交量为总成交量减去 out_volume。"
        };
        // The distribution reply is not filtered by time, so any time filter is flagged as a
        // missing field, which by itself turns the quality to partial.
        if (HasTimeFilter(normalized))
        {
            missingFields.Add("price_volume_time_filter");
            warnings.Add("价量分布接口仅支持当前交易时段聚合，无法按指定时间窗口拆分；时间过滤仅作用于成交明细。");
        }

        return CreateEnvelope(
            security,
            null,
            "quote-price-volume-distribution",
            new QuotePriceVolumeDistributionSummary(
                totalVolume,
                buyVolume,
                sellVolume,
                buyAveragePrice,
                sellAveragePrice,
                totalVolume <= 0d ? 0d : buyVolume * 100d / totalVolume,
                totalVolume <= 0d ? 0d : sellVolume * 100d / totalVolume),
            details,
            missingFields,
            warnings);
    }

    public async Task<QuoteDataEnvelope<QuotePriceVolumeStatisticsSummary, QuotePriceVolumeStatisticsDetail>> GetPriceVolumeStatisticsAsync(
        Security security,
        QuoteDataQueryOptions options,
        CancellationToken cancellationToken = default)
    {
        if (Security.IsNullOrBad(security))
        {
            return CreateUnavailable<QuotePriceVolumeStatisticsSummary, QuotePriceVolumeStatisticsDetail>(
                Security.BadSecurity,
                "quote-price-volume-distribution+trade-history",
                nameof(security));
        }

        var normalized = Normalize(options);
        // Passing the already-normalized options is harmless because Normalize leaves its own
        // output unchanged: the start is set, and so is the end whenever the start is.
        var distribution = await GetPriceVolumeDistributionAsync(security, normalized, cancellationToken).ConfigureAwait(false);
        var rows = await LoadTradeRowsAsync(security, normalized, requireKnownDirection: true, cancellationToken).ConfigureAwait(false);
        var referencePrice = await ResolveReferencePriceAsync(security, cancellationToken).ConfigureAwait(false);

        var accumulator = new TurnoverAccumulator();
        var yieldRows = new List<QuotePriceVolumeStatisticsDetail>();
        // Each tick that has a position change and a known direction is classified once; the
        // running totals in the accumulator depend on every such tick passing through
        // AccumulateTurnover exactly once.
        foreach (var row in rows)
        {
            if (row.PositionIncrease is not { } positionIncrease
                || row.Direction is not ("buy" or "sell"))
            {
                continue;
            }

            var turnover = AccumulateTurnover(accumulator, row.Volume, positionIncrease, row.Direction == "buy");
            yieldRows.Add(new QuotePriceVolumeStatisticsDetail(row.Time, row.Volume, positionIncrease, row.Direction, turnover));
        }

        var total = accumulator.Total;
        // An unavailable distribution has a null summary, so a zeroed summary keeps the averages
        // and volumes defined.
        var summary = distribution?.Summary ?? new QuotePriceVolumeDistributionSummary(0d, 0d, 0d, null, null, 0d, 0d);
        var statisticsSummary = new QuotePriceVolumeStatisticsSummary(
            referencePrice,
            summary.BuyAveragePrice,
            summary.SellAveragePrice,
            summary.BuyVolume,
            summary.SellVolume,
            summary.BuyPercent,
            summary.SellPercent,
            BuildTurnoverBuckets(accumulator, total));

        var missingFields = new List<string>();
        // Any missing field in the distribution, including the time-filter flag, marks the
        // distribution as missing here as well.
        if (distribution is null || distribution.MissingFields.Count > 0)
        {
            missingFields.Add("price_volume_distribution");
        }

        if (rows.Count == 0)
        {
            missingFields.Add("trade_history");
        }

        if (referencePrice is null)
        {
            missingFields.Add("reference_price");
        }

        var details = normalized.IncludeDetails
            ? yieldRows.Take(normalized.DetailLimit).ToArray()
            : Array.Empty<QuotePriceVolumeStatisticsDetail>();

        var warnings = new List<string>(1)
        {
            "开平结构沿用成交方向与 position_increase 的客户端分类规则。"
        };
        if (HasTimeFilter(normalized))
        {
            warnings.Add("价量均价来自当前交易时段按价位聚合的价量分布，无法按指定时间窗口拆分；开平明细已按时间过滤。");
        }

        return CreateEnvelope(
            security,
            null,
            "quote-price-volume-distribution+trade-history",
            statisticsSummary,
            details,
            missingFields.Distinct(StringComparer.Ordinal).ToArray(),
            warnings);
    }

    private async Task<List<TradeRow>> LoadTradeRowsAsync(
        Security security,
        QuoteDataQueryOptions options,
        bool requireKnownDirection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var history = await _quoteDataCore.RequestTradeHistoryV2(
            security,
            0,
            0,
            new List<QuoteField>(TradeFields),
            null,
            false,
            null).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        // Returns no rows when the reply has no data or when its code differs from the requested
        // security, compared case-insensitively as strings, so a reply for another instrument is
        // never mixed in.
        if (history?.data is null
            || Security.IsNullOrBad(history.Code)
            || !string.Equals(history.Code.ToString(), security.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var normalized = Normalize(options);
        var rows = new List<TradeRow>(history.data.Count);
        foreach (var item in history.data)
        {
            // Ticks with a missing, unusable or non-positive volume are dropped before any other
            // test.
            var volume = GetDouble(item.values, QuoteFields.latest_transaction_volume);
            if (!volume.HasValue || volume.Value <= 0d)
            {
                continue;
            }

            // Both bounds are inclusive: a tick stamped exactly at StartTime or EndTime is kept.
            if (normalized.StartTime.HasValue && item.date_time < normalized.StartTime.Value)
            {
                continue;
            }

            if (normalized.EndTime.HasValue && item.date_time > normalized.EndTime.Value)
            {
                continue;
            }

            var volumeClass = GetInt(item.values, QuoteFields.volclass);
            // volclass 5 maps to buy and 1 to sell; any other value, including a missing field
            // read as 0 by GetInt, becomes unknown.
            var direction = volumeClass switch
            {
                5 => "buy",
                1 => "sell",
                _ => "unknown",
            };
            if (requireKnownDirection && direction == "unknown")
            {
                continue;
            }

            rows.Add(new TradeRow(
                item.date_time,
                GetDouble(item.values, QuoteFields.latest),
                volume.Value,
                direction,
                GetDouble(item.values, QuoteFields.position_increase)));
        }

        return rows;
    }

    private static List<QuotePriceVolumeDistributionDetail> BuildDistributionRows(
        IPriceVolumeStatusReplyData reply)
    {
        var rows = new List<QuotePriceVolumeDistributionDetail>();
        foreach (var item in reply.data)
        {
            var price = GetDouble(item, QuoteFields.latest);
            var transactionVolume = GetDouble(item, QuoteFields.transaction_volume);
            var outVolume = GetDouble(item, QuoteFields.out_volume);
            // A level is skipped when its price or volume is missing or not positive, or when out
            // volume is absent, so every row kept has a real price for the weighted averages.
            if (!price.HasValue || price.Value <= 0d || !transactionVolume.HasValue || transactionVolume.Value <= 0d || !outVolume.HasValue)
            {
                continue;
            }

            // Same split as the bid-ask summary: out volume clamped to the level's volume counts
            // as buy, and the remainder as sell.
            var buyVolume = Math.Clamp(outVolume.Value, 0d, transactionVolume.Value);
            var sellVolume = Math.Max(0d, transactionVolume.Value - buyVolume);
            var transactionCount = Math.Max(0d, GetDouble(item, QuoteFields.transaction_count) ?? 0d);
            var unusualType = Math.Max(0d, GetDouble(item, QuoteFields.unusual_type) ?? 0d);
            rows.Add(new QuotePriceVolumeDistributionDetail(
                price.Value,
                buyVolume,
                sellVolume,
                transactionVolume.Value,
                transactionCount,
                unusualType,
                Math.Max(0d, transactionCount - unusualType)));
        }

        // Rows are returned in ascending price order, which is also the order the detail limit
        // cuts from.
        return rows.OrderBy(item => item.Price).ToList();
    }

    private async Task<double?> ResolveReferencePriceAsync(Security security, CancellationToken cancellationToken)
    {
        var reply = await _quoteDataCore.RequestRealtimeV2(security, ReferenceFields).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (reply?.data is null
            || !reply.data.TryGetValue(security, out var values))
        {
            return null;
        }

        foreach (var field in ReferenceFields)
        {
            var value = GetDouble(values, field);
            // Zero or negative values are passed over so that the next field in ReferenceFields
            // can serve as the fallback.
            if (value.HasValue && value.Value > 0d)
            {
                return value;
            }
        }

        return null;
    }

    private static List<QuoteBidAskLevel> BuildBidAskLevels(Dictionary<QuoteField, object> fields)
    {
        // The bid pairs are emitted with the side flag false and the ask pairs with true, matched
        // by depth index.
        var sellFields = new[]
        {
            (QuoteFields.bid_price_1, QuoteFields.bid_count_1),
            (QuoteFields.bid_price_2, QuoteFields.bid_count_2),
            (QuoteFields.bid_price_3, QuoteFields.bid_count_3),
            (QuoteFields.bid_price_4, QuoteFields.bid_count_4),
            (QuoteFields.bid_price_5, QuoteFields.bid_count_5),
        };
        var buyFields = new[]
        {
            (QuoteFields.ask_price_1, QuoteFields.ask_count_1),
            (QuoteFields.ask_price_2, QuoteFields.ask_count_2),
            (QuoteFields.ask_price_3, QuoteFields.ask_count_3),
            (QuoteFields.ask_price_4, QuoteFields.ask_count_4),
            (QuoteFields.ask_price_5, QuoteFields.ask_count_5),
        };

        var levels = new List<QuoteBidAskLevel>();
        // Levels are added in pairs per depth, bid first, so the list interleaves the two sides.
        for (var index = 0; index < sellFields.Length; index++)
        {
            levels.Add(new QuoteBidAskLevel(
                index + 1,
                false,
                GetDouble(fields, sellFields[index].Item1),
                GetDouble(fields, sellFields[index].Item2)));
            levels.Add(new QuoteBidAskLevel(
                index + 1,
                true,
                GetDouble(fields, buyFields[index].Item1),
                GetDouble(fields, buyFields[index].Item2)));
        }

        // A level survives if either its price or its count is positive; a slot with both missing
        // or zero is dropped.
        return levels.Where(item => item.Price is > 0 || item.Volume is > 0).ToList();
    }

    private static QuoteBigOrderBucket BuildBigBucket(
        IReadOnlyList<TradeRow> rows,
        BigOrderThresholdRule rule,
        string direction,
        bool isBig)
    {
        // A tick lands in this bucket only if both its direction and its big/small result match.
        var selected = rows
            .Where(item => item.Direction == direction && rule.IsBig(item.Volume) == isBig)
            .ToArray();
        return new QuoteBigOrderBucket(
            direction,
            isBig,
            selected.Length,
            selected.Sum(item => item.Volume),
            rows.Count == 0 ? 0d : selected.Length * 100d / rows.Count);
    }

    private static IReadOnlyList<QuoteTurnoverBucket> BuildTurnoverBuckets(
        TurnoverAccumulator accumulator,
        double total)
    {
        // Only the four one-sided buckets carry an accent volume; the other four pass 0. The eight
        // bucket volumes add up to accumulator.Total.
        return
        [
            Bucket("多换", accumulator.DuoHuan, 0d, total),
            Bucket("空换", accumulator.KongHuan, 0d, total),
            Bucket("双开", accumulator.ShuangKai, 0d, total),
            Bucket("双平", accumulator.ShuangPing, 0d, total),
            Bucket("多开", accumulator.DuoKai, accumulator.DuoKaiAccent, total),
            Bucket("空开", accumulator.KongKai, accumulator.KongKaiAccent, total),
            Bucket("空平", accumulator.KongPing, accumulator.KongPingAccent, total),
            Bucket("多平", accumulator.DuoPing, accumulator.DuoPingAccent, total),
        ];
    }

    /// <summary>
    /// Share of the accumulated total; a zero total gives 0 instead of dividing.
    /// </summary>
    private static QuoteTurnoverBucket Bucket(string name, double volume, double accentVolume, double total)
        => new(name, volume, total <= 0d ? 0d : volume * 100d / total, accentVolume);

    /// <summary>
    /// Files one tick into a bucket by the sign of its position change and how closely the change
    /// matches the volume, and returns that bucket's label. A change of 0 goes to 多换 for a buy and
    /// 空换 for a sell.
    /// </summary>
    private static string AccumulateTurnover(
        TurnoverAccumulator accumulator,
        double volume,
        double positionIncrease,
        bool isBuy)
    {
        // Every classified tick adds to the total first, so the bucket shares share one
        // denominator.
        accumulator.Total += volume;
        if (positionIncrease > 0d)
        {
            // Positive change: volume 10 with change 10 gives 双开; change 4 gives 多开 for a buy or
            // 空开 for a sell, with an accent of 6. Change 14 also lands one-sided, but the accent
            // is floored at 0.
            if (Math.Abs(volume - positionIncrease) >= PositionIncreaseTolerance && isBuy)
            {
                accumulator.DuoKai += volume;
                accumulator.DuoKaiAccent += Math.Max(0d, volume - positionIncrease);
                return "多开";
            }

            if (Math.Abs(volume - positionIncrease) >= PositionIncreaseTolerance)
            {
                accumulator.KongKai += volume;
                accumulator.KongKaiAccent += Math.Max(0d, volume - positionIncrease);
                return "空开";
            }

            accumulator.ShuangKai += volume;
            return "双开";
        }

        // Negative change mirrors this with volume plus change: volume 10 with change -10 gives
        // 双平; change -4 gives 多平 for a sell or 空平 for a buy, with an accent of 6.
        if (positionIncrease < 0d)
        {
            if (Math.Abs(volume + positionIncrease) >= PositionIncreaseTolerance && !isBuy)
            {
                accumulator.DuoPing += volume;
                accumulator.DuoPingAccent += Math.Max(0d, volume + positionIncrease);
                return "多平";
            }

            if (Math.Abs(volume + positionIncrease) >= PositionIncreaseTolerance)
            {
                accumulator.KongPing += volume;
                accumulator.KongPingAccent += Math.Max(0d, volume + positionIncrease);
                return "空平";
            }

            accumulator.ShuangPing += volume;
            return "双平";
        }

        if (isBuy)
        {
            accumulator.DuoHuan += volume;
            return "多换";
        }

        accumulator.KongHuan += volume;
        return "空换";
    }

    private static QuoteDataEnvelope<TSummary, TDetail> CreateEnvelope<TSummary, TDetail>(
        Security security,
        string? name,
        string source,
        TSummary summary,
        IReadOnlyList<TDetail> details,
        IReadOnlyList<string> missingFields,
        IReadOnlyList<string> warnings)
    {
        // Quality is complete with no missing fields; otherwise it is unavailable only when the
        // summary equals its type's default, such as null, and partial when any summary exists.
        var quality = missingFields.Count == 0
            ? "complete"
            : EqualityComparer<TSummary>.Default.Equals(summary, default!)
                ? "unavailable"
                : "partial";

        return new QuoteDataEnvelope<TSummary, TDetail>(
            new QuoteSecurityContext(security.Code.ToString(), security.Market.ToString(), name),
            DateTimeOffset.Now,
            quality,
            source,
            summary,
            details,
            missingFields,
            warnings);
    }

    /// <summary>
    /// Builds the early-exit result with a null summary, which the class constraints allow, and no
    /// details; the missing field names the input or reply part that failed.
    /// </summary>
    private static QuoteDataEnvelope<TSummary, TDetail> CreateUnavailable<TSummary, TDetail>(
        Security security,
        string source,
        string missingField)
        where TSummary : class
        where TDetail : class
    {
        return new QuoteDataEnvelope<TSummary, TDetail>(
            new QuoteSecurityContext(security.Code.ToString(), security.Market.ToString(), null),
            DateTimeOffset.Now,
            "unavailable",
            source,
            null,
            Array.Empty<TDetail>(),
            [missingField],
            Array.Empty<string>());
    }

    /// <summary>
    /// Returns a copy with the detail limit clamped to 1..500 and the time bounds filled in. With
    /// no start and a 30-minute window, the end defaults to now and the start becomes 30 minutes
    /// earlier, and a window above 1440 minutes is cut to 1440. A start without an end gets the end
    /// set to now, while an end without a start stays open below.
    /// </summary>
    private static QuoteDataQueryOptions Normalize(QuoteDataQueryOptions options)
    {
        var detailLimit = Math.Clamp(options.DetailLimit, 1, 500);
        var endTime = options.EndTime;
        var startTime = options.StartTime;
        if (startTime is null && options.WindowMinutes is > 0)
        {
            endTime ??= DateTime.Now;
            startTime = endTime.Value.AddMinutes(-Math.Clamp(options.WindowMinutes.Value, 1, 24 * 60));
        }
        else if (startTime is not null && endTime is null)
        {
            endTime = DateTime.Now;
        }

        return options with
        {
            StartTime = startTime,
            EndTime = endTime,
            DetailLimit = detailLimit,
        };
    }

    private static QuoteTradeHistoryDetail ToTradeDetail(TradeRow item)
        => new(item.Time, item.Price, item.Volume, item.Direction, item.PositionIncrease);

    /// <summary>
    /// For object-valued maps: a missing key, a null value or an unconvertible or unusable value
    /// all give null.
    /// </summary>
    private static double? GetDouble(
        IReadOnlyDictionary<QuoteField, object?> values,
        QuoteField field)
    {
        return values.TryGetValue(field, out var value)
            && value is not null
            && TryConvertDouble(value, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// For FieldValue maps: the value is converted with ValueAsDouble and rejected if
    /// IsUsableNumber fails.
    /// </summary>
    private static double? GetDouble(
        IReadOnlyDictionary<QuoteField, FieldValue> values,
        QuoteField field)
    {
        if (!values.TryGetValue(field, out var value))
        {
            return null;
        }

        var parsed = value.ValueAsDouble();
        return IsUsableNumber(parsed) ? parsed : null;
    }

    /// <summary>
    /// Truncates toward zero, and a missing or unusable field becomes 0, which LoadTradeRowsAsync
    /// treats as an unknown direction.
    /// </summary>
    private static int GetInt(
        IReadOnlyDictionary<QuoteField, FieldValue> values,
        QuoteField field)
        => (int)(GetDouble(values, field) ?? 0d);

    /// <summary>
    /// Returns the value's string form, or null when the key is absent or its value is null.
    /// </summary>
    private static string? GetString(
        IReadOnlyDictionary<QuoteField, object?> values,
        QuoteField field)
    {
        return values.TryGetValue(field, out var value) ? value?.ToString() : null;
    }

    /// <summary>
    /// Converts known numeric types and FieldValue directly, and falls back to parsing the string
    /// form; each path also requires IsUsableNumber.
    /// </summary>
    private static bool TryConvertDouble(object? value, out double result)
    {
        switch (value)
        {
            case null:
                result = 0d;
                return false;
            case FieldValue fieldValue:
                result = fieldValue.ValueAsDouble();
                return IsUsableNumber(result);
            case double typed:
                result = typed;
                return IsUsableNumber(result);
            case float typed:
                result = typed;
                return IsUsableNumber(typed);
            case decimal typed:
                result = (double)typed;
                return IsUsableNumber(result);
            case int typed:
                result = typed;
                return IsUsableNumber(result);
            case long typed:
                result = typed;
                return IsUsableNumber(result);
            default:
                // double.TryParse without a format provider uses the current culture, so decimal
                // separators follow the running thread's culture.
                return double.TryParse(value.ToString(), out result) && IsUsableNumber(result);
        }
    }

    /// <summary>
    /// True for explicit bounds or a positive window; on normalized options the window case already
    /// shows up as set bounds.
    /// </summary>
    private static bool HasTimeFilter(QuoteDataQueryOptions options)
        => options.StartTime is not null || options.EndTime is not null || options.WindowMinutes is > 0;

    /// <summary>
    /// Rejects NaN, both infinities and double.MinValue, so none of them reaches the sums or
    /// averages.
    /// </summary>
    private static bool IsUsableNumber(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value) && value != double.MinValue;

    /// <summary>
    /// Tick row after filtering; Volume is always positive, and Direction is buy, sell or unknown.
    /// </summary>
    private sealed record TradeRow(
        DateTime Time,
        double? Price,
        double Volume,
        string Direction,
        double? PositionIncrease);

    /// <summary>
    /// Running per-bucket volumes for one GetPriceVolumeStatisticsAsync call; the Accent values
    /// hold the part of a one-sided tick's volume not matched by its position change, and Total is
    /// the shared denominator.
    /// </summary>
    private sealed class TurnoverAccumulator
    {
        public double DuoHuan { get; set; }
        public double KongHuan { get; set; }
        public double ShuangKai { get; set; }
        public double ShuangPing { get; set; }
        public double DuoKai { get; set; }
        public double DuoKaiAccent { get; set; }
        public double KongKai { get; set; }
        public double KongKaiAccent { get; set; }
        public double KongPing { get; set; }
        public double KongPingAccent { get; set; }
        public double DuoPing { get; set; }
        public double DuoPingAccent { get; set; }
        public double Total { get; set; }
    }
}
