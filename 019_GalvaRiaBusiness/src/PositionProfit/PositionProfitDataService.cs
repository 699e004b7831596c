/*
 * Builds an intraday equity curve for one broker account. LoadAsync first resolves the session
 * window from the trade login info and the previous trade day. It then loads positions,
 * transactions and the asset from the trade data centres and collects every symbol they mention.
 * For each symbol it fetches one-minute closes since session start and a daily base. Everything
 * goes to PositionProfitCalculator, and PositionProfitTimeline fills the points between session
 * start and end. Daily bases are kept per symbol in _dailyBaseCache across calls, so
 * ClearDailyBaseCache belongs before an account switch.
 */
using System.Collections.Concurrent;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.PositionProfit;

/// <summary>
///     盈亏图数据服务。
///     <para>
///         持仓/流水/资产（真实权益） + 行情日 K（pre_settlement / prev_close）
///         + 多标的分钟 K（close） 在内存计算得到权益曲线。
///     </para>
/// </summary>
public sealed class PositionProfitDataService
{
    /// <summary>
    /// Source tag passed with the transaction and asset refresh requests.
    /// </summary>
    private const string PositionProfitRequestSource = "position-profit";
    /// <summary>
    /// Sent as the start and end arguments of the daily candle request instead of encoded times;
    /// ParseDailyBase reads only the last bar of the reply.
    /// </summary>
    private const string DailyRangeStart = "-1";
    private const string DailyRangeEnd = "0";

    /// <summary>
    /// Minute requests ask only for the two fields that CollectMinuteCloses reads.
    /// </summary>
    private static readonly GalvaRia.Model.QuoteField[] MinuteFields = new[]
    {
        QuoteFields.date_time,
        QuoteFields.close
    };

    /// <summary>
    /// Daily requests ask only for the time and the two base prices that ParseDailyBase reads.
    /// </summary>
    private static readonly GalvaRia.Model.QuoteField[] DailyFields = new[]
    {
        QuoteFields.date_time,
        QuoteFields.prev_close,
        QuoteFields.pre_settlement
    };

    private readonly GalvaRia.Interface.Trade.ITrade _trade;
    /// <summary>
    /// Keyed by symbol alone, not by account, and kept across LoadAsync calls. Only statics with a
    /// parsed PrevClose are stored, so a symbol whose daily base came back empty is requested again
    /// on the next load.
    /// </summary>
    private readonly ConcurrentDictionary<string, PositionProfitSecurityStatic> _dailyBaseCache = new();

    public PositionProfitDataService(GalvaRia.Interface.Trade.ITrade trade)
    {
        _trade = trade ?? throw new ArgumentNullException(nameof(trade));
    }

    /// <summary>
    ///     切换账户前清理 prevClose/preSettlement 日 K 缓存，避免换组合后盈亏基准沿用旧期货代码。
    /// </summary>
    public void ClearDailyBaseCache() => _dailyBaseCache.Clear();

    /// <summary>
    /// Returns NoAccount for a null account or an unresolved window, NotOpened before session
    /// start, Ok with the filled curve, or Failed on any other error; cancellation is rethrown.
    /// </summary>
    public async System.Threading.Tasks.Task<PositionProfitLoadResult> LoadAsync(
        GalvaRia.Model.BrokerAccount account,
        System.Threading.CancellationToken token = default)
    {
        try
        {
            if (account is null)
            {
                return new PositionProfitLoadResult { Status = PositionProfitLoadStatus.NoAccount };
            }

            // A null window covers a missing trade caller service, unusable login info and a
            // failed previous-trade-day lookup, and all of them are reported as NoAccount.
            var window = await ResolveWindowAsync(account).ConfigureAwait(false);
            if (window is null)
            {
                return new PositionProfitLoadResult { Status = PositionProfitLoadStatus.NoAccount };
            }

            var (start, end) = window.Value;
            // The helpers awaited here take no token, so cancellation is checked only between
            // steps.
            token.ThrowIfCancellationRequested();

            // Before the session opens, no trade or quote data is requested; the window is still
            // returned so the caller can show the session bounds.
            if (DateTimeService.ServerTime < start)
            {
                return new PositionProfitLoadResult
                {
                    Status = PositionProfitLoadStatus.NotOpened,
                    SessionStart = start,
                    SessionEnd = end
                };
            }

            // Each trade source fails on its own: a failed source leaves an empty list or a null
            // asset instead of aborting the load.
            var (positions, transactions, asset) = await LoadTradeDataAsync(account).ConfigureAwait(false);
            // Symbols come from transactions as well as positions, so instruments traded during
            // the day but no longer held still get quotes.
            var contexts = BuildSymbolContexts(positions, transactions);
            token.ThrowIfCancellationRequested();

            var (statics, quoteSnapshots) = await LoadQuotesAsync(contexts, start, token).ConfigureAwait(false);

            var result = PositionProfitCalculator.Calculate(
                asset,
                positions,
                DateTimeService.ServerTime,
                transactions,
                quoteSnapshots,
                statics);

            // The calculator's points are filled over the whole session window, using the opening
            // equity and the current server time.
            var filled = PositionProfitTimeline.FillGaps(
                result.Points,
                result.OpeningEquity,
                start,
                end,
                DateTimeService.ServerTime);

            GalvaRia.Logging.LogHelper.Trade.LogInfo(
                $"[PositionProfit] Result: openingEquity={result.OpeningEquity:F2}, " +
                $"points={result.Points.Count}=>{filled.Count}, session={start:MM-dd HH:mm}~{end:MM-dd HH:mm}, " +
                $"serverTime={DateTimeService.ServerTime:MM-dd HH:mm}.");

            // Only the opening equity, the ratio flag and the filled points reach the caller; the
            // unfilled point count appears only in the log.
            var profit = new PositionProfitResult
            {
                OpeningEquity = result.OpeningEquity,
                IsProfitRatioAvailable = result.IsProfitRatioAvailable,
                Points = filled
            };

            return new PositionProfitLoadResult
            {
                Status = PositionProfitLoadStatus.Ok,
                SessionStart = start,
                SessionEnd = end,
                Profit = profit
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation reaches the caller instead of becoming a Failed
            // status.
            throw;
        }
        catch (Exception ex)
        {
            // Any other error is logged and turned into a Failed result with no session bounds or
            // profit.
            GalvaRia.Logging.LogHelper.Quote.LogError($"[PositionProfit] Failed to load position profit data: {ex}");
            return new PositionProfitLoadResult { Status = PositionProfitLoadStatus.Failed };
        }
    }

    /// <summary>
    /// Each data centre is optional; when its property is null, the matching result stays an empty
    /// list or null.
    /// </summary>
    private async System.Threading.Tasks.Task<(
        System.Collections.Generic.List<GalvaRia.Model.PositionInfo> positions,
        System.Collections.Generic.List<GalvaRia.Model.TransactionInfo> transactions,
        GalvaRia.Model.AssetInfo? asset)> LoadTradeDataAsync(GalvaRia.Model.BrokerAccount account)
    {
        var positions = new System.Collections.Generic.List<GalvaRia.Model.PositionInfo>();
        var transactions = new System.Collections.Generic.List<GalvaRia.Model.TransactionInfo>();
        GalvaRia.Model.AssetInfo? asset = null;

        if (_trade.PositionDataCenter is { } positionCenter)
        {
            try
            {
                // Positions are fetched with a single GetAndRequest call, whereas transactions and
                // the asset are requested first and then read.
                var positionData = await positionCenter.GetAndRequest(account).ConfigureAwait(false);
                positions = positionData ?? new System.Collections.Generic.List<GalvaRia.Model.PositionInfo>();
            }
            catch (Exception ex)
            {
                // Only the message is logged, and positions keeps its empty list.
                GalvaRia.Logging.LogHelper.Trade.LogError("[PositionProfit] Request positions failed: " + ex.Message);
            }
        }

        if (_trade.TransactionDataCenter is { } transactionCenter)
        {
            try
            {
                // The transaction centre is asked to refresh first and is then read.
                await transactionCenter.Request(account, PositionProfitRequestSource)
                    .ConfigureAwait(false);
                transactions = transactionCenter.Get(account)
                               ?? new System.Collections.Generic.List<GalvaRia.Model.TransactionInfo>();
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError("[PositionProfit] Request transactions failed: " + ex.Message);
            }
        }

        if (_trade.AssetDataCenter is { } assetCenter)
        {
            try
            {
                await assetCenter.Request(account, PositionProfitRequestSource).ConfigureAwait(false);
                // The asset can stay null here, and the calculator then receives null.
                asset = assetCenter.Get(account);
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError("[PositionProfit] Request asset failed: " + ex.Message);
            }
        }

        GalvaRia.Logging.LogHelper.Trade.LogInfo(
            $"[PositionProfit] Trade data loaded: {positions.Count} positions, {transactions.Count} transactions, asset={(asset is null ? "null" : "ok")}.");

        return (positions, transactions, asset);
    }

    /// <summary>
    /// Needs both the trading day from login info and the previous trade day; ResolveTradeWindow
    /// derives the window from the two, and any missing piece yields null.
    /// </summary>
    private static async System.Threading.Tasks.Task<(System.DateTime Start, System.DateTime End)?> ResolveWindowAsync(
        GalvaRia.Model.BrokerAccount account)
    {
        var tradeCaller = GalvaRia.ServiceBase.Infrastructure.ServiceLocator
            .TryGetService<GalvaRia.Interface.Trade.ITradeCallerService>();
        if (tradeCaller is null)
        {
            GalvaRia.Logging.LogHelper.Quote.LogWarn("[PositionProfit] ITradeCallerService is not registered.");
            return null;
        }

        var loginInfo = await tradeCaller.GetTradeLoginInfo(account).ConfigureAwait(false);
        if (loginInfo is null || loginInfo.IsError || loginInfo.Data is null)
        {
            GalvaRia.Logging.LogHelper.Quote.LogWarn("[PositionProfit] Trade login info is empty.");
            return null;
        }

        var tradingDay = loginInfo.Data.TradingDay;
        var lastTradeDayResult = await TradeDate.GetLastTradeDay(tradingDay).ConfigureAwait(false);
        if (lastTradeDayResult is null || lastTradeDayResult.IsError)
        {
            GalvaRia.Logging.LogHelper.Quote.LogWarn("[PositionProfit] Failed to resolve last trade day.");
            return null;
        }

        return PositionProfitSessionSchedule.ResolveTradeWindow(tradingDay, lastTradeDayResult.Data);
    }

    /// <summary>
    /// Positions are scanned before transactions and the first entry for a symbol wins. A symbol
    /// held and also traded therefore uses the exchange from its position. Null entries and empty
    /// symbols are skipped.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyDictionary<string, SymbolContext> BuildSymbolContexts(
        System.Collections.Generic.IReadOnlyList<GalvaRia.Model.PositionInfo> positions,
        System.Collections.Generic.IReadOnlyList<GalvaRia.Model.TransactionInfo> transactions)
    {
        var contexts = new System.Collections.Generic.Dictionary<string, SymbolContext>();

        foreach (var position in positions.Where(p => !string.IsNullOrEmpty(p?.Symbol)))
        {
            TryAdd(contexts, position.Symbol, position.Exchange);
        }

        foreach (var transaction in transactions.Where(t => !string.IsNullOrEmpty(t?.Symbol)))
        {
            TryAdd(contexts, transaction.Symbol, transaction.Exchange);
        }

        return contexts;
    }

    /// <summary>
    /// A symbol whose security cannot be resolved is left out entirely, so it gets neither quotes
    /// nor a static. The multiplier comes from the variety trade coefficient, and the option flag
    /// comes from the security's market.
    /// </summary>
    private static void TryAdd(
        System.Collections.Generic.Dictionary<string, SymbolContext> contexts,
        string symbol,
        GalvaRia.Model.Exchange_F exchange)
    {
        // The duplicate check comes before conversion, so a repeated symbol costs no further
        // lookups.
        if (contexts.ContainsKey(symbol))
        {
            return;
        }

        var security = GalvaRia.ServiceBase.SecurityData.QuerySupport.ConvertSymbolToSecurity(symbol, exchange);
        if (security is null)
        {
            GalvaRia.Logging.LogHelper.Trade.LogWarn(
                $"[PositionProfit] ConvertSymbolToSecurity failed: {symbol}@{exchange}");
            return;
        }

        var multiplier = GalvaRia.ServiceBase.Instruments.VarietyManager.GetTradeCoefficient(
            new GalvaRia.ServiceBase.Instruments.Code_F(symbol, exchange));
        contexts[symbol] = new SymbolContext(security, multiplier, security.Market.IsOption());
    }

    /// <summary>
    /// Requests run one symbol at a time. Minute closes from session start to the current server
    /// time are merged into one time-sorted bucket, and the daily base is fetched unless it is
    /// cached. Without a quote core, both results come back empty.
    /// </summary>
    private async System.Threading.Tasks.Task<(
        System.Collections.Generic.Dictionary<string, PositionProfitSecurityStatic> Statics,
        System.Collections.Generic.List<PositionProfitQuoteSnapshot> Snapshots)> LoadQuotesAsync(
        System.Collections.Generic.IReadOnlyDictionary<string, SymbolContext> contexts,
        System.DateTime start,
        System.Threading.CancellationToken token)
    {
        var statics = new System.Collections.Generic.Dictionary<string, PositionProfitSecurityStatic>();
        // Sorted by time, so snapshots come out in ascending order. Closes of different symbols at
        // the same minute share one entry: for example, a 09:01 close of 3500 for one symbol and
        // 70000 for another form one snapshot with two prices.
        var closeByTime = new System.Collections.Generic.SortedDictionary<System.DateTime,
            System.Collections.Generic.Dictionary<string, double>>();

        var quoteCore = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Quote.IQuoteDataCore>();
        if (quoteCore is null)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError("[PositionProfit] IQuoteDataCore is not registered.");
            return (statics, new System.Collections.Generic.List<PositionProfitQuoteSnapshot>());
        }

        // Both ends of the minute range are encoded with GarvitiaTimeCodec and sent as strings.
        var startTime = GalvaRia.Util.GarvitiaTimeCodec.ToGarvitiaTime(start).ToString();
        var endTime = GalvaRia.Util.GarvitiaTimeCodec.ToGarvitiaTime(DateTimeService.ServerTime).ToString();

        foreach (var (symbol, context) in contexts)
        {
            token.ThrowIfCancellationRequested();

            var minuteReply = await quoteCore.RequestCandleV2(
                context.Security,
                GalvaRia.Model.Periods.one_min,
                startTime,
                endTime,
                MinuteFields,
                new GalvaRia.Model.RightArgs { Status = GalvaRia.Model.RightStatus.Exclude })
                .ConfigureAwait(false);

            // Minute closes are collected for every symbol, cached or not; the cache only spares
            // the daily request.
            PositionProfitQuoteParser.CollectMinuteCloses(minuteReply, symbol, closeByTime);

            if (_dailyBaseCache.TryGetValue(symbol, out var cachedStatic))
            {
                statics[symbol] = cachedStatic;
                continue;
            }

            var dailyReply = await quoteCore.RequestCandleV2(
                context.Security,
                GalvaRia.Model.Periods.day,
                DailyRangeStart,
                DailyRangeEnd,
                DailyFields,
                new GalvaRia.Model.RightArgs { Status = GalvaRia.Model.RightStatus.Exclude })
                .ConfigureAwait(false);

            var staticData = BuildStatic(dailyReply, context);
            statics[symbol] = staticData;
            // Caching depends only on PrevClose; a NaN PreSettlement alone does not stop the
            // static from being cached.
            if (!double.IsNaN(staticData.PrevClose))
            {
                _dailyBaseCache[symbol] = staticData;
            }
        }

        // Each snapshot holds the same per-minute dictionary that closeByTime built, not a copy.
        var snapshots = closeByTime
            .Select(pair => new PositionProfitQuoteSnapshot
            {
                Time = pair.Key,
                CloseBySymbol = pair.Value
            })
            .ToList();

        GalvaRia.Logging.LogHelper.Trade.LogInfo(
            $"[PositionProfit] Quote loaded: {contexts.Count} securities, {snapshots.Count} minute snapshots, " +
            $"range={startTime}~{endTime}.");

        return (statics, snapshots);
    }

    /// <summary>
    /// Combines the parsed daily prices, which are both NaN for an empty reply, with the context's
    /// multiplier and option flag.
    /// </summary>
    private static PositionProfitSecurityStatic BuildStatic(
        GalvaRia.Interface.QuoteResponse.ICandleReplyData? daily,
        SymbolContext context)
    {
        var (prevClose, preSettlement) = PositionProfitQuoteParser.ParseDailyBase(daily);

        return new PositionProfitSecurityStatic
        {
            PrevClose = prevClose,
            PreSettlement = preSettlement,
            Multiplier = context.Multiplier,
            IsOption = context.IsOption
        };
    }

    private readonly record struct SymbolContext(
        GalvaRia.Model.Security Security,
        double Multiplier,
        bool IsOption);
}
