/*
 * Keeps a per-security cache of trades that are classified as buy or sell, and publishes snapshots
 * that split them into big and retail buckets using a threshold rule. Setting Security clears
 * everything and publishes an empty snapshot. Start then resolves the default threshold,
 * subscribes to trade pushes, loads the trade history once, and republishes on every later push. A
 * request version counter is bumped by Stop, by resets and by each new request, and async
 * continuations drop their results whenever it has changed. Pushes are applied on the UI thread.
 */
using Avalonia.Threading;
using GalvaRia.Business.BigOrder;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using System.Diagnostics.CodeAnalysis;

namespace GalvaRia.Widgets;

internal sealed class BigOrderWindowController : IDisposable
{
    private const string TradeHistoryFeedKey = "big-order:trade-history";
    private readonly BigOrderThresholdRule _rule;
    private readonly IQuoteDataCore _quoteCore;
    private readonly WidgetFeedScope _feedScope;
    private readonly List<QuoteField> _fields;
    /// <summary>
    /// The key holds every trade field, so the same trade arriving in both the history reply and a
    /// push keeps a single entry, and the later copy overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<BigOrderTradeKey, BigOrderTradeItem> _cache;
    private Security _security;
    private int _requestVersion;
    private bool _isRequestingCurrentSecurity;
    private bool _hasRequestedCurrentSecurity;

    public event Action<BigOrderWindowSnapshot>? SnapshotChanged;

    public BigOrderWindowController()
        : this(new BigOrderThresholdRule(5d))
    {
    }

    public BigOrderWindowController(BigOrderThresholdRule rule)
    {
        _quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
        _fields =
        [
            QuoteFields.date_time,
            QuoteFields.latest,
            QuoteFields.volclass,
            QuoteFields.latest_transaction_volume,
            QuoteFields.position_increase
        ];
        _cache = new Dictionary<BigOrderTradeKey, BigOrderTradeItem>();
        _security = Security.BadSecurity;
        _rule = rule;
        _feedScope = new WidgetFeedScope(this);
    }

    public Security Security
    {
        get => _security;
        set
        {
            if (value == _security)
            {
                return;
            }

            _security = value;
            // The setter only resets the cache. Loading data for the new security waits for the
            // next Start call.
            ResetSessionState();
            PublishSnapshot();
        }
    }

    /// <summary>
    /// Start is async void, so every failure is caught and logged here. If the history has already
    /// loaded, Start only restores the subscription, which covers a Start after Stop. If a request
    /// is still in flight, Start republishes the current snapshot and returns.
    /// </summary>
    public async void Start()
    {
        if (Security.IsNullOrBad(_security))
        {
            ResetSessionState();
            PublishSnapshot();
            return;
        }

        // A version of 0 means this call never started a request, so the finally block leaves the
        // in-flight flag alone on the early returns.
        var requestVersion = 0;

        try
        {
            if (_hasRequestedCurrentSecurity)
            {
                EnsureSubscription();
                PublishSnapshot();
                return;
            }

            if (_isRequestingCurrentSecurity)
            {
                PublishSnapshot();
                return;
            }

            requestVersion = ++_requestVersion;
            _isRequestingCurrentSecurity = true;
            // The threshold is resolved before the history so that the first full snapshot already
            // classifies trades with it.
            await RefreshDefaultThresholdAsync(_security);
            if (requestVersion != _requestVersion)
            {
                return;
            }

            EnsureSubscription();
            var reply = await _quoteCore.RequestTradeHistoryV2(_security, 0, 0, _fields);
            // The reply is applied only if no reset or Stop happened while awaiting and it belongs
            // to the current security.
            if (requestVersion != _requestVersion || Security.IsNullOrBad(reply.Code) || reply.Code != _security)
            {
                return;
            }

            _cache.Clear();
            AppendReply(reply);
            _hasRequestedCurrentSecurity = true;
            PublishSnapshot();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[BigOrderWindow] Request trade history failed: {ex}");
        }
        finally
        {
            // Only the call that still owns the current version clears the flag. A superseded call
            // leaves it to the reset or Stop, which already cleared it.
            if (requestVersion != 0 && requestVersion == _requestVersion)
            {
                _isRequestingCurrentSecurity = false;
            }
        }
    }

    private async Task RefreshDefaultThresholdAsync(Security security)
    {
        var requestVersion = _requestVersion;
        var resolved = await BigOrderThresholdService.Instance.ResolveDefaultThresholdAsync(security);
        if (requestVersion != _requestVersion || security != _security)
        {
            return;
        }

        _rule.SetThreshold(resolved);
    }

    /// <summary>
    /// Stop keeps the cache and the loaded flag, so a later Start only resubscribes instead of
    /// fetching the history again.
    /// </summary>
    public void Stop()
    {
        _requestVersion++;
        _isRequestingCurrentSecurity = false;
        StopSubscription();
    }

    public void Dispose()
    {
        Stop();
        _feedScope.Dispose();
        _cache.Clear();
    }

    private void ResetSessionState()
    {
        _requestVersion++;
        _isRequestingCurrentSecurity = false;
        _hasRequestedCurrentSecurity = false;
        _rule.SetThreshold(5d);
        _cache.Clear();
        StopSubscription();
    }

    private void EnsureSubscription()
    {
        // The check allows at most one push job at a time; StopSubscription empties the scope so
        // this can subscribe again.
        if (_feedScope.ActiveCount > 0 || Security.IsNullOrBad(_security))
        {
            return;
        }

        var job = _quoteCore.SubscribeTradeHistoryV2(_security, _fields);
        _feedScope.TryRegisterPushJob(TradeHistoryFeedKey, _security, job, OnTradeHistoryPushed);
    }

    private void StopSubscription()
    {
        _feedScope.StopAll();
    }

    private void OnTradeHistoryPushed(
        IPushJob<IHistoryTradeReplyData> pushJob,
        IHistoryTradeReplyData reply)
    {
        if (Security.IsNullOrBad(reply.Code) || reply.Code != _security)
        {
            return;
        }

        // The security is checked again inside the posted action because it may change before the
        // UI thread runs it.
        Dispatcher.UIThread.Post(() =>
        {
            if (Security.IsNullOrBad(reply.Code) || reply.Code != _security)
            {
                return;
            }

            AppendReply(reply);
            PublishSnapshot();
        });
    }

    private void AppendReply(IHistoryTradeReplyData reply)
    {
        foreach (var item in reply.data)
        {
            if (!TryCreateTradeItem(item, out var tradeItem))
            {
                continue;
            }

            _cache[BigOrderTradeKey.FromTrade(tradeItem)] = tradeItem;
        }
    }

    /// <summary>
    /// Rejects trades whose volume is NaN and trades whose volclass is neither 1 (sell) nor 5
    /// (buy). A position increase equal to double.MinValue is stored as NaN.
    /// </summary>
    private static bool TryCreateTradeItem(
        TradeHistroyDataItem item,
        [NotNullWhen(true)] out BigOrderTradeItem? tradeItem)
    {
        tradeItem = null;

        item.values.TryGetValue(QuoteFields.latest, out var latestValue);
        item.values.TryGetValue(QuoteFields.latest_transaction_volume, out var volumeValue);
        item.values.TryGetValue(QuoteFields.volclass, out var volclassValue);
        item.values.TryGetValue(QuoteFields.position_increase, out var positionIncreaseValue);

        var volume = volumeValue.ValueAsDouble();
        if (double.IsNaN(volume))
        {
            return false;
        }

        var direction = volclassValue.ValueAsInt32() switch
        {
            1 => BigOrderDirection.Sell,
            5 => BigOrderDirection.Buy,
            _ => BigOrderDirection.Unknown,
        };
        if (direction == BigOrderDirection.Unknown)
        {
            return false;
        }

        var positionIncrease = positionIncreaseValue.ValueAsDouble();
        if (positionIncrease == double.MinValue)
        {
            positionIncrease = double.NaN;
        }

        tradeItem = new BigOrderTradeItem(
            item.date_time,
            latestValue.ValueAsDouble(),
            volume,
            positionIncrease,
            direction);
        return true;
    }

    private void PublishSnapshot()
    {
        SnapshotChanged?.Invoke(BuildSnapshot());
    }

    /// <summary>
    /// Percents count trades, not volume. With 10 cached trades, 3 of them big buys, buyBig gets
    /// 30. The bucket list is ordered big buy, big sell, retail sell, retail buy.
    /// </summary>
    private BigOrderWindowSnapshot BuildSnapshot()
    {
        var allTrades = _cache.Values.ToArray();
        var estimatedTotal = allTrades.Length;
        var totalVolume = allTrades.Sum(item => item.Volume);
        var buyBig = CreateBucket(allTrades, "大单主买", "Brush.DataRise", BigOrderDirection.Buy, isBig: true);
        var sellBig = CreateBucket(allTrades, "大单主卖", "Brush.DataFall", BigOrderDirection.Sell, isBig: true);
        var buyRetail = CreateBucket(allTrades, "散单主买", "Brush.DataRise40", BigOrderDirection.Buy, isBig: false);
        var sellRetail = CreateBucket(allTrades, "散单主卖", "Brush.DataFall40", BigOrderDirection.Sell, isBig: false);
        var bigCount = allTrades.Count(item => _rule.IsBig(item.Volume));
        var bigVolume = allTrades.Where(item => _rule.IsBig(item.Volume)).Sum(item => item.Volume);

        return new BigOrderWindowSnapshot(
        [
            buyBig,
            sellBig,
            sellRetail,
            buyRetail
        ],
        estimatedTotal,
        bigCount,
        bigVolume,
        totalVolume,
        _rule.Threshold);
    }

    private BigOrderBucket CreateBucket(
        IReadOnlyCollection<BigOrderTradeItem> allTrades,
        string title,
        string brushKey,
        BigOrderDirection direction,
        bool isBig)
    {
        var matched = allTrades
            .Where(item => item.Direction == direction && _rule.IsBig(item.Volume) == isBig)
            .ToArray();
        var volume = matched.Sum(item => item.Volume);
        // An empty cache yields 0 for every bucket instead of dividing by zero.
        var percent = allTrades.Count <= 0
            ? 0
            : matched.Length * 100d / allTrades.Count;
        return new BigOrderBucket(title, brushKey, matched.Length, volume, percent);
    }
}
