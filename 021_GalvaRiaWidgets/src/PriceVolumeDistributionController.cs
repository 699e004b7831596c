/*
 * Keeps a price-volume distribution for one security and hands snapshots to the SnapshotChanged
 * listener. Start loads a realtime quote, subscribes to realtime pushes through the feed scope,
 * then requests the distribution. Each push updates the prices and asks for the distribution again
 * on the UI thread. A version counter is raised by Start, Stop and ResetSessionState so that late
 * async replies can be dropped, and a flag keeps one distribution request in flight. Changing
 * Security clears rows and prices and stops the subscription; data for the new security only loads
 * after Start is called again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets;

internal sealed class PriceVolumeDistributionController : IDisposable
{
    /// <summary>
    /// Key under which the realtime push job is registered with the feed scope, so StopAll can stop
    /// it.
    /// </summary>
    private const string RealtimeFeedKey = "price-volume-distribution:realtime";
    private readonly IQuoteDataCore _quoteCore;
    private readonly WidgetFeedScope _feedScope;
    /// <summary>
    /// Fields read from each price level of the distribution reply by BuildRows.
    /// </summary>
    private readonly List<QuoteField> _distributionFields;
    /// <summary>
    /// Latest price plus the three candidates ApplyRealtimeFields tries for the reference price.
    /// </summary>
    private readonly List<QuoteField> _realtimeFields;
    private Security _security;
    private List<PriceVolumeRow> _rows;
    private double _latestPrice;
    private double _referencePrice;
    /// <summary>
    /// While set, RequestDistributionAsync returns at once, so at most one distribution request
    /// runs.
    /// </summary>
    private bool _isRequestingDistribution;
    /// <summary>
    /// Each async continuation compares the value it captured with this one and gives up when they
    /// differ, so replies for a stopped session or an earlier security are discarded.
    /// </summary>
    private int _requestVersion;

    public PriceVolumeDistributionController()
    {
        _quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
        _distributionFields =
        [
            QuoteFields.latest,
            QuoteFields.transaction_volume,
            QuoteFields.transaction_count,
            QuoteFields.out_volume,
            QuoteFields.unusual_type,
        ];
        _realtimeFields =
        [
            QuoteFields.latest,
            QuoteFields.prev_close,
            QuoteFields.pre_settlement,
            QuoteFields.open,
        ];
        _security = Security.BadSecurity;
        _rows = [];
        // NaN means unknown; the summary then shows "--" and the tertiary brush.
        _latestPrice = double.NaN;
        _referencePrice = double.NaN;
        _feedScope = new WidgetFeedScope(this);
    }

    public event Action<PriceVolumeDistributionSnapshot> SnapshotChanged;

    public Security Security
    {
        get => _security;
        set
        {
            // Assigning the same security keeps the running subscription and rows untouched.
            if (value == _security)
            {
                return;
            }

            _security = value;
            // The reset stops pushes and bumps the version, but nothing restarts here; Start must
            // be called for the new security.
            ResetSessionState();
            PublishSnapshot();
        }
    }

    /// <summary>
    /// async void: failures are caught below, and callers cannot await completion.
    /// </summary>
    public async void Start()
    {
        if (Security.IsNullOrBad(_security))
        {
            ResetSessionState();
            PublishSnapshot();
            return;
        }

        var requestVersion = ++_requestVersion;
        // A superseded request never clears the flag in its finally block, so the flag is cleared
        // here to keep it from blocking this session.
        _isRequestingDistribution = false;
        try
        {
            // Any earlier push job is stopped first so pushes are not delivered twice.
            StopRealtimeSubscription();
            var realtimeReply = await _quoteCore.RequestRealtimeV2(_security, _realtimeFields);
            if (requestVersion != _requestVersion)
            {
                return;
            }

            if (realtimeReply.data.TryGetValue(_security, out var snapshot))
            {
                ApplyRealtimeFields(snapshot);
            }

            var pushJob = _quoteCore.SubscribeRealtimeV2(_security, _realtimeFields);
            if (requestVersion != _requestVersion)
            {
                // The job is stopped instead of registered when the session moved on meanwhile.
                pushJob.Stop();
                return;
            }

            _feedScope.TryRegisterPushJob(RealtimeFeedKey, _security, pushJob, OnRealtimePushed);
            await RequestDistributionAsync(requestVersion);
        }
        catch (Exception ex)
        {
            // Failures from a superseded session are not logged or published.
            if (requestVersion != _requestVersion)
            {
                return;
            }

            LogHelper.Quote.LogError($"[PriceVolumeDistribution] Start failed: {ex}");
            // Listeners still get a snapshot of whatever state is present.
            PublishSnapshot();
        }
    }

    public void Stop()
    {
        _requestVersion++;
        _isRequestingDistribution = false;
        StopRealtimeSubscription();
    }

    public void Dispose()
    {
        Stop();
        _feedScope.Dispose();
        _rows.Clear();
    }

    private void ResetSessionState()
    {
        _requestVersion++;
        _isRequestingDistribution = false;
        _rows = [];
        _latestPrice = double.NaN;
        _referencePrice = double.NaN;
        StopRealtimeSubscription();
    }

    private void StopRealtimeSubscription()
    {
        _feedScope.StopAll();
    }

    private void OnRealtimePushed(
        IPushJob<IRealTimePushData> pushJob,
        IRealTimePushData pushData)
    {
        // A push can arrive after the security was cleared.
        if (Security.IsNullOrBad(_security))
        {
            return;
        }

        var fields = pushData.FindDataBySecurity(_security);
        if (fields == null || fields.Count == 0)
        {
            return;
        }

        // Fields, rows and the event are handled on the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                ApplyRealtimeFields(fields);
                PublishSnapshot();
                // Passes the version current when this runs, not one captured earlier, so each
                // push refreshes the distribution unless a request is already in flight.
                await RequestDistributionAsync(_requestVersion);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PriceVolumeDistribution] Push handling failed: {ex}");
            }
        });
    }

    private async Task RequestDistributionAsync(int requestVersion)
    {
        if (_isRequestingDistribution || Security.IsNullOrBad(_security))
        {
            return;
        }

        try
        {
            _isRequestingDistribution = true;
            var reply = await _quoteCore.RequestPriceVolumeDistributionV2(
                _security,
                _distributionFields);
            // A reply for a stale session is ignored.
            if (requestVersion != _requestVersion)
            {
                return;
            }

            _rows = BuildRows(reply);
            PublishSnapshot();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[PriceVolumeDistribution] Request distribution failed: {ex}");
        }
        finally
        {
            // Only the current session clears the flag; for a stale one Start clears it instead.
            if (requestVersion == _requestVersion)
            {
                _isRequestingDistribution = false;
            }
        }
    }

    private void ApplyRealtimeFields(Dictionary<QuoteField, object> fields)
    {
        // The latest price is only replaced by a positive, non-NaN value; otherwise the previous
        // one stays.
        if (fields.TryGetValue(QuoteFields.latest, out var latestValue))
        {
            var latest = latestValue.ValueAsDouble();
            if (!double.IsNaN(latest) && latest > 0)
            {
                _latestPrice = latest;
            }
        }

        // Priority order; the first positive value wins. Example: pre_settlement missing and
        // prev_close 10.5 gives a reference of 10.5 even if open is 10.8. If none qualifies, the
        // previous reference is kept.
        QuoteField[] referenceCandidates =
        [
            QuoteFields.pre_settlement,
            QuoteFields.prev_close,
            QuoteFields.open,
        ];
        foreach (var candidate in referenceCandidates)
        {
            if (!fields.TryGetValue(candidate, out var value))
            {
                continue;
            }

            var parsed = value.ValueAsDouble();
            if (double.IsNaN(parsed) || parsed <= 0)
            {
                continue;
            }

            _referencePrice = parsed;
            break;
        }
    }

    private List<PriceVolumeRow> BuildRows(IPriceVolumeStatusReplyData reply)
    {
        var rows = new List<PriceVolumeRow>();
        foreach (var item in reply.data)
        {
            var price = GetDouble(item, QuoteFields.latest);
            var transactionVolume = GetDouble(item, QuoteFields.transaction_volume);
            var outVolume = GetDouble(item, QuoteFields.out_volume);
            var transactionCount = GetDouble(item, QuoteFields.transaction_count);
            var unusualType = GetDouble(item, QuoteFields.unusual_type);
            // Levels without a positive price, without out volume or without positive volume are
            // dropped.
            if (double.IsNaN(price)
                || price <= 0
                || double.IsNaN(transactionVolume)
                || double.IsNaN(outVolume)
                || transactionVolume <= 0)
            {
                continue;
            }

            // Out volume counts as buy volume and the rest of the volume as sell, clamped at zero.
            // Example: volume 100 and out 130 give buy 130 and sell 0.
            var sellVolume = Math.Max(0, transactionVolume - outVolume);
            // unusual_type is used as the buy count and a missing value counts as 0. Example:
            // count 12 and unusual_type 5 give buy 5 and sell 7.
            var normalBuyTimes = double.IsNaN(unusualType) ? 0 : unusualType;
            var transactionCountValue = double.IsNaN(transactionCount) ? 0 : transactionCount;
            rows.Add(
                new PriceVolumeRow(
                    Price: price,
                    BuyVolume: Math.Max(0, outVolume),
                    SellVolume: sellVolume,
                    TransactionVolume: transactionVolume,
                    TransactionCount: transactionCountValue,
                    BuyTimes: normalBuyTimes,
                    SellTimes: Math.Max(0, transactionCountValue - normalBuyTimes)));
        }

        // Rows are kept in ascending price order.
        return rows.OrderBy(row => row.Price).ToList();
    }

    private void PublishSnapshot()
    {
        if (Security.IsNullOrBad(_security))
        {
            SnapshotChanged?.Invoke(PriceVolumeDistributionSnapshot.Empty(_security));
            return;
        }

        var totalVolume = _rows.Sum(row => row.TransactionVolume);
        // Max is 0 for no rows because Max throws on an empty sequence.
        var maxVolume = _rows.Count == 0 ? 0 : _rows.Max(row => row.TransactionVolume);
        SnapshotChanged?.Invoke(
            new PriceVolumeDistributionSnapshot(
                _security,
                _rows,
                _latestPrice,
                _referencePrice,
                totalVolume,
                maxVolume,
                BuildSummary(totalVolume)));
    }

    private PriceVolumeSummary BuildSummary(double totalVolume)
    {
        var latestRow = FindLatestRow();
        var latestText = double.IsNaN(_latestPrice)
            ? "--"
            : CodeDecimalHelper.FormatDisplayPrice(_security, _latestPrice);
        // Placeholders are used when no row matches or the total is zero, which also avoids
        // dividing by zero.
        if (latestRow == null || totalVolume <= 0)
        {
            return new PriceVolumeSummary(
                LatestPriceText: latestText,
                LatestVolumeText: "--",
                LatestVolumeRatioText: "--",
                BuyText: "--",
                SellText: "--",
                LatestPriceBrushKey: ResolvePriceBrushKey(_latestPrice));
        }

        // Shares of the row's buy plus sell volume. Example: buy 30 and sell 70 give 30.0% and
        // 70.0%.
        var buyRatio = latestRow.TotalDirectionalVolume <= 0
            ? 0
            : latestRow.BuyVolume / latestRow.TotalDirectionalVolume * 100;
        var sellRatio = latestRow.TotalDirectionalVolume <= 0
            ? 0
            : latestRow.SellVolume / latestRow.TotalDirectionalVolume * 100;
        return new PriceVolumeSummary(
            LatestPriceText: latestText,
            LatestVolumeText: FormatHands(latestRow.TransactionVolume),
            LatestVolumeRatioText: $"占总成交量 {latestRow.TransactionVolume / totalVolume * 100:F1}%",
            BuyText: $"{FormatHands(latestRow.BuyVolume)}手/{buyRatio:F1}%  {latestRow.BuyTimes:F0}笔",
            SellText: $"{FormatHands(latestRow.SellVolume)}手/{sellRatio:F1}%  {latestRow.SellTimes:F0}笔",
            LatestPriceBrushKey: ResolvePriceBrushKey(_latestPrice));
    }

    private PriceVolumeRow FindLatestRow()
    {
        if (double.IsNaN(_latestPrice) || _rows.Count == 0)
        {
            return null;
        }

        // Picks the row nearest the latest price. OrderBy is stable over rows already sorted by
        // price, so on a tie the lower price wins: latest 10.5 between rows 10 and 11 picks 10.
        return _rows
            .OrderBy(row => Math.Abs(row.Price - _latestPrice))
            .FirstOrDefault();
    }

    private string ResolvePriceBrushKey(double price)
    {
        // Without both prices there is no rise or fall to show.
        if (double.IsNaN(price) || double.IsNaN(_referencePrice))
        {
            return "Brush.TextTertiary";
        }

        if (price > _referencePrice)
        {
            return "Brush.DataRise";
        }

        return price < _referencePrice ? "Brush.DataFall" : "Brush.TextPrimary";
    }

    private static double GetDouble(
        IReadOnlyDictionary<QuoteField, FieldValue> item,
        QuoteField field)
    {
        // A missing field becomes NaN, which BuildRows either rejects or replaces with 0.
        return item.TryGetValue(field, out var value) ? value.ValueAsDouble() : double.NaN;
    }

    private static string FormatHands(double value)
    {
        // F0 rounds to whole hands.
        return double.IsNaN(value) ? "--" : value.ToString("F0");
    }
}
