/*
 * Builds a price and volume statistics snapshot for one security and raises SnapshotChanged
 * whenever it changes. Start runs three quote requests in order: a realtime reference price, a
 * per-price volume distribution split into buy and sell sides, and the trade history. It then
 * subscribes to pushed trades, which are merged into the same trade cache on the UI thread. Every
 * publish recomputes four turnover pairs from the whole cache. An integer request version is
 * bumped by Stop, by a security change and by each Start, so replies from an older run see that
 * they are stale and drop their results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets;

internal sealed class PriceVolumeStatisticsController : IDisposable
{
    /// <summary>
    /// Key passed along with the trade history push job when it is registered with the feed scope.
    /// </summary>
    private const string TradeHistoryFeedKey = "price-volume-statistics:trade-history";

    private readonly IQuoteDataCore _quoteCore;
    private readonly WidgetFeedScope _feedScope;
    private readonly List<QuoteField> _distributionFields;
    private readonly List<QuoteField> _tradeFields;
    private readonly List<QuoteField> _realtimeFields;
    /// <summary>
    /// Holds trades from both the initial history and later pushes, keyed so that a trade with an
    /// existing key replaces that entry instead of being counted twice.
    /// </summary>
    private readonly Dictionary<PriceVolumeStatisticsTradeKey, PriceVolumeStatisticsTradeItem> _tradeCache;

    private Security _security;
    private PriceVolumeSideSummary _buySide;
    private PriceVolumeSideSummary _sellSide;
    /// <summary>
    /// Stays NaN until RequestRealtimeReferenceAsync finds a positive value, and goes back to NaN
    /// on every session reset.
    /// </summary>
    private double _referencePrice;
    /// <summary>
    /// Incremented by Start, Stop and ResetSessionState; each awaited step compares its captured
    /// copy with this value and discards its result when they differ, so a newer run or a stop wins
    /// over an older reply.
    /// </summary>
    private int _requestVersion;
    /// <summary>
    /// Blocks a second Start while one is in flight; Stop and ResetSessionState clear it directly
    /// because the running Start's finally block will no longer match the version.
    /// </summary>
    private bool _isRequesting;

    public event Action<PriceVolumeStatisticsSnapshot>? SnapshotChanged;

    public PriceVolumeStatisticsController()
    {
        _quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
        _distributionFields =
        [
            QuoteFields.latest,
            QuoteFields.transaction_volume,
            QuoteFields.out_volume,
        ];
        _tradeFields =
        [
            QuoteFields.date_time,
            QuoteFields.latest,
            QuoteFields.volclass,
            QuoteFields.latest_transaction_volume,
            QuoteFields.position_increase,
        ];
        _realtimeFields =
        [
            QuoteFields.pre_settlement,
            QuoteFields.prev_close,
            QuoteFields.open,
        ];
        _tradeCache = [];
        _security = Security.BadSecurity;
        _buySide = EmptyBuySide;
        _sellSide = EmptySellSide;
        _referencePrice = double.NaN;
        _feedScope = new WidgetFeedScope(this);
    }

    /// <summary>
    /// Expression-bodied, so each read yields a new record with NaN price and zero volume and
    /// percent; used for the initial state and for every reset.
    /// </summary>
    private static PriceVolumeSideSummary EmptyBuySide => new("多方均价", double.NaN, 0, 0, "Brush.DataRise");

    private static PriceVolumeSideSummary EmptySellSide => new("空方均价", double.NaN, 0, 0, "Brush.DataFall");

    public Security Security
    {
        get => _security;
        set
        {
            // Assigning the same security is a no-op, so the cache and subscription are kept.
            if (value == _security)
            {
                return;
            }

            _security = value;
            // A new security discards old statistics and cancels in-flight work; the setter
            // publishes the emptied state but requests nothing, so Start must be called again.
            ResetSessionState();
            PublishSnapshot();
        }
    }

    /// <summary>
    /// The three requests run one after another because each writes shared fields, and the push is
    /// subscribed last so it merges onto the freshly loaded trade cache.
    /// </summary>
    public async void Start()
    {
        if (Security.IsNullOrBad(_security))
        {
            ResetSessionState();
            PublishSnapshot();
            return;
        }

        // Ignores repeated calls while a run is still in flight.
        if (_isRequesting)
        {
            return;
        }

        // Captures this run's version; any later Start, Stop or security change makes the
        // comparisons below fail.
        var requestVersion = ++_requestVersion;

        try
        {
            _isRequesting = true;
            // Stops any previous push before reloading, so old pushes cannot append trades while
            // the history is being replaced.
            StopTradeSubscription();

            await RequestRealtimeReferenceAsync(requestVersion);
            await RequestDistributionAsync(requestVersion);
            await RequestTradeHistoryAsync(requestVersion);

            // If the run was superseded during the awaits, nothing is subscribed or published.
            if (requestVersion != _requestVersion)
            {
                return;
            }

            var pushJob = _quoteCore.SubscribeTradeHistoryV2(_security, _tradeFields);
            // Rechecked after subscribing; a superseded run stops the new job instead of
            // registering it.
            if (requestVersion != _requestVersion)
            {
                pushJob.Stop();
                return;
            }

            _feedScope.TryRegisterPushJob(
                TradeHistoryFeedKey,
                _security,
                pushJob,
                OnTradeHistoryPushed);

            // Publishes once, after all three requests and the push registration, rather than
            // after each request.
            PublishSnapshot();
        }
        catch (Exception ex)
        {
            // Failures from a superseded run are dropped silently; for the current run the error
            // is logged and whatever state was already filled is still published.
            if (requestVersion != _requestVersion)
            {
                return;
            }

            LogHelper.Quote.LogError($"[PriceVolumeStatistics] Start failed: {ex}");
            PublishSnapshot();
        }
        finally
        {
            // Only the current run clears the flag; a superseded run leaves it to the run or reset
            // that replaced it.
            if (requestVersion == _requestVersion)
            {
                _isRequesting = false;
            }
        }
    }

    /// <summary>
    /// Invalidates any in-flight Start and stops the push, but keeps the cached statistics.
    /// </summary>
    public void Stop()
    {
        _requestVersion++;
        _isRequesting = false;
        StopTradeSubscription();
    }

    public void Dispose()
    {
        // Stops first, so pending requests from a running Start find the version changed and leave
        // the cache alone.
        Stop();
        _tradeCache.Clear();
        _feedScope.Dispose();
    }

    /// <summary>
    /// Returns all derived state to its empty values and bumps the version so results from an older
    /// run are discarded.
    /// </summary>
    private void ResetSessionState()
    {
        _requestVersion++;
        _isRequesting = false;
        _buySide = EmptyBuySide;
        _sellSide = EmptySellSide;
        _referencePrice = double.NaN;
        _tradeCache.Clear();
        StopTradeSubscription();
    }

    private void StopTradeSubscription()
    {
        _feedScope.StopAll();
    }

    /// <summary>
    /// Takes the first of pre_settlement, prev_close and open, in that order, that is a positive
    /// number; if none is, the reference price keeps its current value.
    /// </summary>
    private async Task RequestRealtimeReferenceAsync(int requestVersion)
    {
        var realtimeData = await _quoteCore.RequestRealtimeV2(_security, _realtimeFields);
        if (requestVersion != _requestVersion)
        {
            return;
        }

        if (!realtimeData.data.TryGetValue(_security, out var item))
        {
            return;
        }

        foreach (var field in _realtimeFields)
        {
            if (!item.TryGetValue(field, out var rawValue))
            {
                continue;
            }

            var value = rawValue.ValueAsDouble();
            if (!double.IsNaN(value) && value > 0)
            {
                _referencePrice = value;
                return;
            }
        }
    }

    /// <summary>
    /// Treats each distribution row as one price level: out_volume counts as buy volume and the
    /// rest of transaction_volume as sell volume. For example, latest 10, transaction 100 and out
    /// 60 give buy 60 with value 600 and sell 40 with value 400, and each side's average price is
    /// its value divided by its volume.
    /// </summary>
    private async Task RequestDistributionAsync(int requestVersion)
    {
        var distributionData = await _quoteCore.RequestPriceVolumeDistributionV2(_security, _distributionFields);
        if (requestVersion != _requestVersion)
        {
            return;
        }

        double buyVolume = 0;
        double sellVolume = 0;
        double buyValue = 0;
        double sellValue = 0;

        foreach (var item in distributionData.data)
        {
            var latest = GetDouble(item, QuoteFields.latest);
            var transactionVolume = GetDouble(item, QuoteFields.transaction_volume);
            var outVolume = GetDouble(item, QuoteFields.out_volume);
            // Rows missing any of the three fields, or with a non-positive price or transaction
            // volume, are skipped.
            if (double.IsNaN(latest) || double.IsNaN(transactionVolume) || double.IsNaN(outVolume))
            {
                continue;
            }

            if (latest <= 0 || transactionVolume <= 0)
            {
                continue;
            }

            // Clamped at zero, so an out volume above the transaction volume cannot produce a
            // negative sell volume.
            var sellVolumePart = Math.Max(0, transactionVolume - outVolume);
            var buyVolumePart = outVolume;

            buyVolume += buyVolumePart;
            sellVolume += sellVolumePart;
            buyValue += buyVolumePart * latest;
            sellValue += sellVolumePart * latest;
        }

        // Percentages are each side's share of the combined volume, so 60 and 40 give 60 and 40;
        // an empty distribution yields NaN prices and zero percent.
        var totalVolume = buyVolume + sellVolume;
        _buySide = new PriceVolumeSideSummary(
            "多方均价",
            buyVolume <= 0 ? double.NaN : buyValue / buyVolume,
            buyVolume,
            totalVolume <= 0 ? 0 : buyVolume / totalVolume * 100,
            "Brush.DataRise");
        _sellSide = new PriceVolumeSideSummary(
            "空方均价",
            sellVolume <= 0 ? double.NaN : sellValue / sellVolume,
            sellVolume,
            totalVolume <= 0 ? 0 : sellVolume / totalVolume * 100,
            "Brush.DataFall");
    }

    /// <summary>
    /// Drops the reply if the run is stale or the reply is for another security; otherwise clears
    /// the cache first, so trades from an earlier load are not kept.
    /// </summary>
    private async Task RequestTradeHistoryAsync(int requestVersion)
    {
        var tradeHistory = await _quoteCore.RequestTradeHistoryV2(_security, 0, 0, _tradeFields);
        if (requestVersion != _requestVersion || Security.IsNullOrBad(tradeHistory.Code) || tradeHistory.Code != _security)
        {
            return;
        }

        _tradeCache.Clear();
        AppendTradeHistory(tradeHistory);
    }

    /// <summary>
    /// Called for each pushed batch; the security is checked before posting and again on the UI
    /// thread because it can change in between.
    /// </summary>
    private void OnTradeHistoryPushed(
        IPushJob<IHistoryTradeReplyData> pushJob,
        IHistoryTradeReplyData reply)
    {
        if (Security.IsNullOrBad(reply.Code) || reply.Code != _security)
        {
            return;
        }

        // Cache updates and the snapshot raise are marshalled onto the UI thread, and exceptions
        // are logged inside the posted action.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (Security.IsNullOrBad(reply.Code) || reply.Code != _security)
                {
                    return;
                }

                AppendTradeHistory(reply);
                PublishSnapshot();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PriceVolumeStatistics] Push handling failed: {ex}");
            }
        });
    }

    /// <summary>
    /// Adds or replaces each valid trade by key, so a pushed trade already present from the history
    /// overwrites it rather than duplicating it.
    /// </summary>
    private void AppendTradeHistory(IHistoryTradeReplyData reply)
    {
        foreach (var item in reply.data)
        {
            if (!TryCreateTradeItem(item, out var tradeItem))
            {
                continue;
            }

            _tradeCache[PriceVolumeStatisticsTradeKey.FromTrade(tradeItem)] = tradeItem;
        }
    }

    /// <summary>
    /// Accepts a trade only with a positive volume, a numeric position increase and a volclass of 5
    /// or 1; volclass 5 sets IsBuy, 1 clears it, and any other value rejects the trade.
    /// </summary>
    private static bool TryCreateTradeItem(
        TradeHistroyDataItem item,
        [NotNullWhen(true)] out PriceVolumeStatisticsTradeItem? tradeItem)
    {
        tradeItem = null;
        if (!item.values.TryGetValue(QuoteFields.latest_transaction_volume, out var volumeValue)
            || !item.values.TryGetValue(QuoteFields.position_increase, out var positionIncreaseValue)
            || !item.values.TryGetValue(QuoteFields.volclass, out var volumeClassValue))
        {
            return false;
        }

        var volume = volumeValue.ValueAsDouble();
        var positionIncrease = positionIncreaseValue.ValueAsDouble();
        if (double.IsNaN(volume) || volume <= 0 || double.IsNaN(positionIncrease))
        {
            return false;
        }

        var volumeClass = volumeClassValue.ValueAsDouble();
        if (volumeClass != 5 && volumeClass != 1)
        {
            return false;
        }

        tradeItem = new PriceVolumeStatisticsTradeItem(
            item.date_time,
            volume,
            positionIncrease,
            volumeClass == 5);
        return true;
    }

    /// <summary>
    /// A bad security publishes the Empty snapshot; otherwise a new snapshot is built from the
    /// current fields, with turnover pairs recomputed from the whole cache.
    /// </summary>
    private void PublishSnapshot()
    {
        if (Security.IsNullOrBad(_security))
        {
            SnapshotChanged?.Invoke(PriceVolumeStatisticsSnapshot.Empty(_security));
            return;
        }

        SnapshotChanged?.Invoke(
            new PriceVolumeStatisticsSnapshot(
                _security,
                _referencePrice,
                _buySide,
                _sellSide,
                BuildTurnoverPairs()));
    }

    /// <summary>
    /// Sums every cached trade into one accumulator, then lays out four fixed pairs; the first two
    /// pairs carry no accent volume, and every percent is taken against the total volume of all
    /// trades.
    /// </summary>
    private IReadOnlyList<PriceVolumeTurnoverPair> BuildTurnoverPairs()
    {
        var accumulator = new PriceVolumeTurnoverAccumulator();
        foreach (var item in _tradeCache.Values)
        {
            AccumulateTurnover(accumulator, item);
        }

        var total = accumulator.Total;
        return
        [
            CreatePair(
                "多换", accumulator.DuoHuan, default,
                "Brush.DataRise", "Brush.Crimson4",
                "空换", accumulator.KongHuan, 0,
                "Brush.DataFall", "Brush.Emerald4",
                total),
            CreatePair(
                "双开", accumulator.ShuangKai, default,
                "Brush.TextPrimary", "Brush.Divider08",
                "双平", accumulator.ShuangPing, 0,
                "Brush.TextPrimary", "Brush.Divider08",
                total),
            CreatePair(
                "多开", accumulator.DuoKai, accumulator.DuoKaiAccent,
                "Brush.DataRise", "Brush.Crimson4",
                "空开", accumulator.KongKai, accumulator.KongKaiAccent,
                "Brush.DataFall", "Brush.Emerald4",
                total),
            CreatePair(
                "空平", accumulator.KongPing, accumulator.KongPingAccent,
                "Brush.DataRise", "Brush.Crimson4",
                "多平", accumulator.DuoPing, accumulator.DuoPingAccent,
                "Brush.DataFall", "Brush.Emerald4",
                total),
        ];
    }

    /// <summary>
    /// Classifies one trade by the sign of its position increase and its side, adding its full
    /// volume to one bucket and to the total. With a positive increase, a volume equal to the
    /// increase goes to ShuangKai; otherwise a buy goes to DuoKai and a sell to KongKai, with an
    /// accent of volume minus increase. For example, volume 10, increase 4 and a buy add 10 to
    /// DuoKai and 6 to its accent.
    /// </summary>
    private static void AccumulateTurnover(
        PriceVolumeTurnoverAccumulator accumulator,
        PriceVolumeStatisticsTradeItem item)
    {
        accumulator.Total += item.Volume;

        if (item.PositionIncrease > 0)
        {
            if (item.Volume != item.PositionIncrease && item.IsBuy)
            {
                accumulator.DuoKai += item.Volume;
                accumulator.DuoKaiAccent += Math.Max(0, item.Volume - item.PositionIncrease);
            }
            else if (item.Volume != item.PositionIncrease && !item.IsBuy)
            {
                accumulator.KongKai += item.Volume;
                accumulator.KongKaiAccent += Math.Max(0, item.Volume - item.PositionIncrease);
            }
            else
            {
                accumulator.ShuangKai += item.Volume;
            }

            return;
        }

        // With a negative increase, an increase equal to minus the volume goes to ShuangPing;
        // otherwise a sell goes to DuoPing and a buy to KongPing, with an accent of volume plus
        // increase. For example, volume 10, increase -4 and a sell add 10 to DuoPing and 6 to its
        // accent.
        if (item.PositionIncrease < 0)
        {
            if (item.Volume + item.PositionIncrease != 0 && !item.IsBuy)
            {
                accumulator.DuoPing += item.Volume;
                accumulator.DuoPingAccent += Math.Max(0, item.Volume + item.PositionIncrease);
            }
            else if (item.Volume + item.PositionIncrease != 0 && item.IsBuy)
            {
                accumulator.KongPing += item.Volume;
                accumulator.KongPingAccent += Math.Max(0, item.Volume + item.PositionIncrease);
            }
            else
            {
                accumulator.ShuangPing += item.Volume;
            }

            return;
        }

        // A zero increase splits by side only: a buy goes to DuoHuan and a sell to KongHuan.
        if (item.IsBuy)
        {
            accumulator.DuoHuan += item.Volume;
        }
        else
        {
            accumulator.KongHuan += item.Volume;
        }
    }

    /// <summary>
    /// Builds a left and right bar pair; each percent is volume over the shared total times 100, so
    /// 30 of 120 gives 25, and a non-positive total gives 0. Both sides use the same accent brush
    /// key.
    /// </summary>
    private static PriceVolumeTurnoverPair CreatePair(
        string leftTitle,
        double leftVolume,
        double leftAccent,
        string leftTextBrushKey,
        string leftBarBrushKey,
        string rightTitle,
        double rightVolume,
        double rightAccent,
        string rightTextBrushKey,
        string rightBarBrushKey,
        double total)
    {
        return new PriceVolumeTurnoverPair(
            new PriceVolumeTurnoverItem(
                leftTitle,
                leftVolume,
                total <= 0 ? 0 : leftVolume / total * 100,
                leftAccent,
                leftTextBrushKey,
                leftBarBrushKey,
                "Brush.Divider08"),
            new PriceVolumeTurnoverItem(
                rightTitle,
                rightVolume,
                total <= 0 ? 0 : rightVolume / total * 100,
                rightAccent,
                rightTextBrushKey,
                rightBarBrushKey,
                "Brush.Divider08"));
    }

    /// <summary>
    /// Returns NaN for a missing field, so callers can reject the row with a single NaN check.
    /// </summary>
    private static double GetDouble(IReadOnlyDictionary<GalvaRia.Model.QuoteField, GalvaRia.Model.FieldValue> item, GalvaRia.Model.QuoteField field)
    {
        return item.TryGetValue(field, out var value) ? value.ValueAsDouble() : double.NaN;
    }
}
