/*
 * Wraps a generic streaming list controller for trade-history rows. It adds duplicate rejection
 * when rows are cached and owns a live push subscription through a feed scope. Rows enter through
 * one of two upsert paths, each checked against its own key set under a shared lock.
 * ClearCachedRows empties both sets together with the inner cache so they stay in step. History
 * and quote requests record the requested count and go straight to the quote core. Request
 * generations from the inner controller let callers test whether a pending request is still active
 * after StopLiveUpdates or InvalidatePendingRequests.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets;

/// <summary>
/// 체결내역 정렬·채움 상태와 실시간 구독 수명을 담당합니다.
/// 컨트롤 내부의 보조 로직입니다.
/// </summary>
internal sealed class TradeHistoryDataController : IDisposable
{
    /// <summary>
    /// Key under which EnsureTradeHistorySubscription registers its push job with the feed scope.
    /// </summary>
    private const string TradeHistoryFeedKey = "trade-history:live";

    private readonly StreamingListDataController<TradeHistoryRowData> _innerController = new();

    private readonly IQuoteDataCore _quoteCoreCenter;

    private readonly WidgetFeedScope _feedScope;
    /// <summary>
    /// Shared by both upsert paths and ClearCachedRows, so a key-set check and its cache insert
    /// happen as one step and cannot interleave with a clear.
    /// </summary>
    private readonly object _cacheSync = new();
    /// <summary>
    /// Holds row identities built from the time plus every display text and brush/image key. Two
    /// rows with the same time but any differing display field are both kept.
    /// </summary>
    private readonly HashSet<TradeHistoryRowIdentity> _displayedRowIdentities = [];
    /// <summary>
    /// Keys of stock rows. These are tracked apart from display identities, so the two upsert paths
    /// never reject each other's rows.
    /// </summary>
    private readonly HashSet<StockTradeKey> _stockRowKeys = [];

    /// <summary>
    /// Read by EnsureTradeHistorySubscription to decide whether a feed is already running.
    /// </summary>
    public int ActiveSubscriptionCount => _feedScope.ActiveCount;
    public TradeHistoryDataController(IQuoteDataCore quoteCoreCenter)
    {
        _quoteCoreCenter = quoteCoreCenter;
         _feedScope = new WidgetFeedScope(this);
    }

    public int RequestCount
    {
        get => _innerController.RequestCount;
        set => _innerController.RequestCount = value;
    }

    public int VisibleDataRequestGeneration
    {
        get => _innerController.VisibleDataRequestGeneration;
        set => _innerController.VisibleDataRequestGeneration = value;
    }

    public int FullDataRequestGeneration
    {
        get => _innerController.FullDataRequestGeneration;
        set => _innerController.FullDataRequestGeneration = value;
    }

    public bool IsRequestingVisibleData
    {
        get => _innerController.IsRequestingVisibleData;
        set => _innerController.IsRequestingVisibleData = value;
    }

    public bool IsRequestingFullData
    {
        get => _innerController.IsRequestingFullData;
        set => _innerController.IsRequestingFullData = value;
    }

    public int GetCachedCount() => _innerController.GetCachedCount();

    public int ClampFirstIndex(int desiredFirstIndex, int rowCount)
        => _innerController.ClampFirstIndex(desiredFirstIndex, rowCount);

    public List<KeyValuePair<DateTime, TradeHistoryRowData>> GetCachedItemsSnapshot()
        => _innerController.GetCachedItemsSnapshot();

    public DateTime GetOldestCachedTime() => _innerController.GetOldestCachedTime();

    public KeyValuePair<DateTime, TradeHistoryRowData> GetCachedItem(int index)
    {
        var hasItem = _innerController.TryGetCachedItem(index);
        // TryGetCachedItem yields a nullable pair. An index with no item comes back as a default
        // time with an empty display row instead of throwing.
        return hasItem ?? new KeyValuePair<DateTime, TradeHistoryRowData>(
            default,
            new TradeHistoryRowData(TradeHistoryRowDisplay.Empty));
    }

    public bool TryUpsertCacheItem(DateTime dateTime, TradeHistoryRowData data)
    {
        lock (_cacheSync)
        {
            var identity = TradeHistoryRowIdentity.Create(dateTime, data.Display);

            // HashSet.Add returns false for an identity already seen, so a duplicate returns false
            // and never reaches the inner cache.
            if (!_displayedRowIdentities.Add(identity))
            {
                return false;
            }

            _innerController.UpsertCacheItem(dateTime, data);
            return true;
        }
    }

    /// <summary>
    /// Stock rows: a trade whose key is already cached (the same trade from a history page and the
    /// live feed) is rejected; a new one is stored under the key's time.
    /// </summary>
    public bool TryUpsertStockCacheItem(StockTradeKey key, TradeHistoryRowData data)
    {
        lock (_cacheSync)
        {
            // Same check as the display path, but keyed on StockTradeKey. A matching key is
            // rejected even if its display values differ.
            if (!_stockRowKeys.Add(key))
            {
                return false;
            }

            _innerController.UpsertCacheItem(key.Time, data);
            return true;
        }
    }

    public void ClearCachedRows()
    {
        lock (_cacheSync)
        {
            // All three are cleared together. Clearing only the cache would leave old keys behind,
            // and re-fetched rows would then be rejected as duplicates.
            _displayedRowIdentities.Clear();
            _stockRowKeys.Clear();
            _innerController.ClearCachedItems();
        }
    }

    public void EnsureTradeHistorySubscription(
        Model.Security security,
        IReadOnlyList<QuoteField> tradeFields,
        PushedEventHandler<IHistoryTradeReplyData> pushedHandler)
    {
        // Only the count is checked. A call for another security while a feed is active returns
        // here and keeps the existing subscription.
        if (ActiveSubscriptionCount > 0)
            return;

        // The fields are copied into a new list because the quote core takes a List rather than
        // the read-only view.
        var pushJob = _quoteCoreCenter.SubscribeTradeHistoryV2(
            security,
            new List<QuoteField>(tradeFields));

        _feedScope.TryRegisterPushJob(
            TradeHistoryFeedKey,
            security,
            pushJob,
            pushedHandler);
    }
    public void StopLiveUpdates(bool invalidatePending)
    {
        // Invalidating first makes the generations of in-flight requests inactive before the feed
        // stops.
        if (invalidatePending)
            _innerController.InvalidatePendingRequests();

        _feedScope.StopAll();
        // After this, RequestCount is zero until the next history request sets it.
        RequestCount = 0;
    }

    public void Dispose()
    {
        _feedScope.Dispose();
    }

    public bool TryBeginVisibleDataRequest(int requestGeneration)
        => _innerController.TryBeginVisibleDataRequest(requestGeneration);

    public void EndVisibleDataRequest(int requestGeneration)
        => _innerController.EndVisibleDataRequest(requestGeneration);

    public bool TryBeginFullDataRequest(int requestGeneration)
        => _innerController.TryBeginFullDataRequest(requestGeneration);

    public void EndFullDataRequest(int requestGeneration)
        => _innerController.EndFullDataRequest(requestGeneration);

    public async Task<double> RequestPrevCloseAsync(Model.Security security)
    {
        var result = await _quoteCoreCenter.RequestRealtimeV2(
            security,
            new List<QuoteField>
            {
                QuoteFields.prev_close
            });

        // Returns NaN when the reply lacks the security or its prev_close field.
        if (result.data.TryGetValue(security, out var fields) &&
            fields.TryGetValue(QuoteFields.prev_close, out var value))
        {
            return value.ValueAsDouble();
        }

        return double.NaN;
    }

    public async Task<double> RequestDisplayReferencePriceAsync(Model.Security security)
    {
        var result = await _quoteCoreCenter.RequestRealtimeV2(
            security,
            new List<QuoteField>
            {
                QuoteFields.prev_close,
                QuoteFields.pre_settlement,
                QuoteFields.open
            });

        // The resolver picks the reference price from prev_close, pre_settlement and open. NaN is
        // returned when the security is absent from the reply.
        return result.data.TryGetValue(security, out var fields)
            ? RiseFallReferenceResolver.GetDisplayReferencePrice(
                security,
                fields)
            : double.NaN;
    }

    public Task<IHistoryTradeReplyData> RequestTradeHistoryAsync(
        Model.Security security,
        int start,
        int requestCount,
        IReadOnlyList<QuoteField> tradeFields)
    {
        // The stored count is the caller's value, not the one-larger count sent below.
        RequestCount = requestCount;

        // Asks for one row more than requested. For example, requestCount 50 stores RequestCount
        // 50 but fetches up to 51 rows from index start.
        return _quoteCoreCenter.RequestTradeHistoryV2(
            security,
            start,
            requestCount + 1,
            new List<QuoteField>(tradeFields));
    }

    public Task<IHistoryTradeReplyData> RequestTradeHistoryAsync(
        Model.Security security,
        DateTime startTime,
        int requestCount,
        IReadOnlyList<QuoteField> tradeFields)
    {
        // Unlike the index-based overload, this time-based one fetches exactly requestCount rows
        // starting at startTime.
        RequestCount = requestCount;

        return _quoteCoreCenter.RequestTradeHistoryV2(
            security,
            startTime,
            requestCount,
            new List<QuoteField>(tradeFields));
    }

    /// <summary>
    /// 최근 체결내역을 요청 수만큼 조회합니다.
    /// </summary>
    public Task<IHistoryTradeReplyData> RequestRecentTradeHistoryAsync(
        Model.Security security,
        int requestCount,
        IReadOnlyList<QuoteField> tradeFields)
    {
        // Zero or a negative count throws before RequestCount changes or any request is sent.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(requestCount);

        RequestCount = requestCount;

        // Starts at index 0 with the exact count, without the extra row the index-based overload
        // adds.
        return _quoteCoreCenter.RequestTradeHistoryV2(
            security,
            0,
            requestCount,
            new List<QuoteField>(tradeFields));
    }

    public int CreateRequestGeneration() => _innerController.CreateRequestGeneration();

    public int CaptureRequestGeneration() => _innerController.CaptureRequestGeneration();

    public bool IsRequestGenerationActive(int requestGeneration)
        => _innerController.IsRequestGenerationActive(requestGeneration);

    public void InvalidatePendingRequests() => _innerController.InvalidatePendingRequests();

    /// <summary>
    /// Being a record struct gives value equality over all eleven fields, which is what the HashSet
    /// in TryUpsertCacheItem relies on.
    /// </summary>
    private readonly record struct TradeHistoryRowIdentity(
        DateTime DateTime,
        string TimeText,
        string PriceText,
        string CountText,
        string BidText,
        string ExtraText,
        string PriceBrushKey,
        string CountBrushKey,
        string CountImageKey,
        string BidBrushKey,
        string ExtraBrushKey)
    {
        public static TradeHistoryRowIdentity Create(
            DateTime dateTime,
            TradeHistoryRowDisplay display)
            => new(
                dateTime,
                display.TimeText,
                display.PriceText,
                display.CountText,
                display.BidText,
                display.ExtraText,
                display.PriceBrushKey,
                display.CountBrushKey,
                display.CountImageKey,
                display.BidBrushKey,
                display.ExtraBrushKey);
    }

    public Task<IHistoryTradeReplyData> RequestCurrentSessionTradeHistoryAsync(
        Model.Security security,
        IReadOnlyList<QuoteField> tradeFields)
    {
        // Both the stored count and the count sent to the quote core are zero here.
        RequestCount = 0;

        return _quoteCoreCenter.RequestTradeHistoryV2(
            security,
            0,
            0,
            new List<QuoteField>(tradeFields));
    }
}
