/*
 * Keeps a cache of live market quotes keyed by exchange and symbol, and turns cached best prices
 * into suggested order prices for each order type. Callers subscribe under a request ID; a per-key
 * reference count decides when a push job is created or stopped, and both maps are changed only
 * under one lock. Pushes and one-off snapshot requests both end in HandleHQ or
 * UpdateArbitrageQuote, which merge the new fields over the previous cached quote, store the
 * result and may raise ReadyDataed. After the quote link comes back online, every counted key gets
 * a new push job, and Dispose stops all jobs and blocks further subscription changes.
 */
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace GalvaRia.TradeCenter;
/// <summary>
/// _objLock guards the two plain dictionaries and the creation and stopping of push jobs, while the
/// concurrent maps and the quote cache are also read and written outside it from push and request
/// callbacks.
/// </summary>
public sealed class TradeQuoteService : ITradeQuoteService
{
    /// <summary>
    /// Value equality on exchange and symbol, so a symbol under Exchange_F.NONE is a different
    /// key from the same symbol under a real exchange.
    /// </summary>
    private readonly record struct QuoteKey(Exchange_F Exchange, string Symbol)
    {
        /// <summary>
        /// Renders as exchange, underscore, symbol; for example exchange DCE with symbol ABC gives
        /// "DCE_ABC".
        /// </summary>
        public override string ToString() => $"{Exchange}_{Symbol}";
    }

    private readonly IQuoteDataCore _quoteDataCore;
    private readonly IAuthenticationService _authService;
    private readonly IQuoteReconnectNotificationService _quoteReconnectNotificationService;
    /// <summary>
    /// Volatile because UpdateArbitrageQuote reads it in its retry loop without taking _objLock, so
    /// it sees Dispose set it.
    /// </summary>
    private volatile bool _isClosingQuote;
    private int _nextRequestId;

    /// <summary>
    /// Every read returns a new value: 1 on the first read, then 2, 3 and so on. Interlocked keeps
    /// concurrent readers from getting the same number. Past int.MaxValue the counter wraps to
    /// int.MinValue.
    /// </summary>
    public int InstanceID => Interlocked.Increment(ref _nextRequestId);

    /// <summary>
    /// Raised with the symbol and the newly built quote, outside _objLock, on whatever thread
    /// handled the push or the awaited request.
    /// </summary>
    public event Action<string, QuoteInfo>? ReadyDataed;
    /// <summary>
    /// The fields requested for every security. GetFieldList copies this list before removing
    /// anything, so it is never changed after construction.
    /// </summary>
    private readonly List<QuoteField> _baseFieldList = new()
    {
        QuoteFields.latest,
        QuoteFields.ask_price_1,
        QuoteFields.ask_price_2,
        QuoteFields.ask_price_3,
        QuoteFields.ask_price_4,
        QuoteFields.ask_price_5,
        QuoteFields.ask_count_1,
        QuoteFields.ask_count_2,
        QuoteFields.ask_count_3,
        QuoteFields.ask_count_4,
        QuoteFields.ask_count_5,
        QuoteFields.bid_price_1,
        QuoteFields.bid_price_2,
        QuoteFields.bid_price_3,
        QuoteFields.bid_price_4,
        QuoteFields.bid_price_5,
        QuoteFields.bid_count_1,
        QuoteFields.bid_count_2,
        QuoteFields.bid_count_3,
        QuoteFields.bid_count_4,
        QuoteFields.bid_count_5,
        QuoteFields.open,
        QuoteFields.position_increase_daily,
        QuoteFields.upperlim,
        QuoteFields.pre_posistion,
        QuoteFields.lowerlim,
        QuoteFields.position,
        QuoteFields.high,
        QuoteFields.low,
        QuoteFields.TransactionVolume,
        QuoteFields.pre_settlement,
        QuoteFields.prev_close,
        QuoteFields.settlement_price,
        QuoteFields.original_code
    };
    private readonly object _objLock = new();
    /// <summary>
    /// At most one push job per Security; SubscribeFutHq stops the old job before storing a new one
    /// for the same Security.
    /// </summary>
    private readonly ConcurrentDictionary<Security, IPushJob<IRealTimePushData>> _pushJobs = new();
    /// <summary>
    /// Reverse map used by QuotationPushed to find a job's Security and optional arbitrage cache
    /// key. A job missing from it has been stopped or replaced, and its pushes are dropped.
    /// </summary>
    private readonly ConcurrentDictionary<IPushJob<IRealTimePushData>, (Security Security, QuoteKey? ArbitrageKey)> _pushJobOwners = new();
    /// <summary>
    /// Read by GetQuoteInfo without the lock. Entries are not removed on unsubscribe, only on
    /// Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<QuoteKey, QuoteInfo> _quoteCache = new();
    /// <summary>
    /// Request ID to the keys that request holds; a set, so one request counts each key only once.
    /// </summary>
    private readonly Dictionary<int, HashSet<QuoteKey>> _requestSubscriptions = new();
    /// <summary>
    /// Number of distinct request IDs holding each key. A key is present only while at least one
    /// request holds it, and OnQuoteOnlined resubscribes exactly these keys.
    /// </summary>
    private readonly Dictionary<QuoteKey, int> _subscriptionRefCounts = new();

    public TradeQuoteService(IQuoteDataCore quoteDataCore, IAuthenticationService authService, IQuoteReconnectNotificationService quoteReconnectNotificationService)
    {
        _quoteDataCore = quoteDataCore;
        _authService = authService;
        _quoteReconnectNotificationService = quoteReconnectNotificationService;
        // Removed again in Dispose, before the closing flag is set.
        _quoteReconnectNotificationService.Onlined += OnQuoteOnlined;
    }

    /// <inheritdoc />
    public bool GetQuoteInfo(string symbol, Exchange_F exchange, out QuoteInfo quote)
    {
        // On failure the out value is an empty QuoteInfo, never null.
        quote = new QuoteInfo();
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        // Exact key match: a quote cached under a real exchange is not found when asked for with
        // Exchange_F.NONE, or the other way round.
        if (_quoteCache.TryGetValue(new QuoteKey(exchange, symbol), out QuoteInfo? cachedQuote))
        {
            quote = cachedQuote;
            return true;
        }

        return false;
    }

    /// <inheritdoc />
    public bool GetOrderQuote(string symbol, Exchange_F exchange, OrderType orderType, OrderSide orderSide, out double price)
    {
        price = 0;
        if (!GetQuoteInfo(symbol, exchange, out QuoteInfo quote))
        {
            return false;
        }

        // Returns false if the cached quote yields NaN for this order type; a price of 0 still
        // counts as found.
        return GetOrderTypePrice(symbol, orderType, orderSide, quote, out price);
    }

    /// <inheritdoc />
    public async Task<double> RequestOrderQuote(string symbol, Exchange_F exchange, OrderType orderType, OrderSide orderSide)
    {
        // On a cache miss this makes a one-off snapshot request without subscribing. The snapshot
        // is still written to the cache, but ReadyDataed is not raised for it.
        if (!GetQuoteInfo(symbol, exchange, out QuoteInfo quote))
        {
            QuoteInfo? realTimeQuote = await GetRealTimeQuote(symbol, exchange);
            if (realTimeQuote is null)
            {
                return double.NaN;
            }
            quote = realTimeQuote;
        }

        // NaN means either no quote could be obtained or the chosen price field was NaN.
        return GetOrderTypePrice(symbol, orderType, orderSide, quote, out double order_price) ? order_price : double.NaN;
    }

    /// <inheritdoc />
    public async Task<QuoteInfo?> GetRealTimeQuote(string symbol, Exchange_F exchange = Exchange_F.NONE)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return null;
        }

        // isNeedPush false keeps this call from raising ReadyDataed; the cache is still updated.
        return await RequestQuotation(symbol, exchange, false);
    }

    /// <inheritdoc />
    public double GetOverPrice(Code_F code, OrderSide orderSide)
    {
        // Number of price steps added for a buy or taken off for a sell; the result is the limit
        // price shifted by this many ticks.
        int overboxPriceNum = 0;
        // The bool result is ignored. When no quote is cached the out price is 0. OrderType.Limit
        // is not one of the cases in GetOrderTypePrice, so it takes the default branch, the last
        // price, and does not come back here.
        GetOrderQuote(code.InstrumentId, code.Exchange, OrderType.Limit, orderSide, out double db_price_limit);

        string varietyCode = code.GetVarietyCode();
        if (!VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo varietyInfo))
        {
            // With no variety info there is no tick size, so the limit price is returned
            // unshifted.
            return db_price_limit;
        }

        double db_price_step = varietyInfo.PriceStep;
        // Done in decimal so that adding whole ticks such as 0.2 does not pick up binary
        // floating-point error.
        return (double)(orderSide == OrderSide.Buy
            ? db_price_limit.ToDecimal() + overboxPriceNum * db_price_step.ToDecimal()
            : db_price_limit.ToDecimal() - overboxPriceNum * db_price_step.ToDecimal());
    }

    /// <inheritdoc />
    public void QuoteRequestSub(int requestID, List<Code_F> codes, Action<string, QuoteInfo>? dataCallback)
    {
        // Null or empty input changes nothing and invokes no callback.
        if (codes is null || codes.Count == 0)
        {
            return;
        }

        // Duplicate codes collapse into one key, and codes with a blank instrument ID are dropped.
        var subscriptionKeys = codes
            .Select(x => new QuoteKey(x.Exchange, x.InstrumentId))
            .Where(x => !string.IsNullOrWhiteSpace(x.Symbol))
            .ToHashSet();
        var fireKeys = new List<QuoteKey>();
        var cachedCallbackKeys = new List<QuoteKey>();
        var subscribeKeys = new List<QuoteKey>();
        lock (_objLock)
        {
            // After Dispose no new request entries or push jobs are created.
            if (_isClosingQuote)
            {
                return;
            }
            if (!_requestSubscriptions.TryGetValue(requestID, out HashSet<QuoteKey>? requestKeys))
            {
                requestKeys = [];
                _requestSubscriptions.Add(requestID, requestKeys);
            }

            foreach (QuoteKey key in subscriptionKeys)
            {
                // False when this request already holds the key, so a repeated subscribe by the
                // same request does not raise the count.
                bool isNewRequestKey = requestKeys.Add(key);
                // Someone already holds the key, so a push job exists or was attempted. Trace:
                // request 1 subscribes K, count 1, job made; request 2 subscribes K, count 2, no
                // new job; request 1 subscribes K again, count stays 2.
                if (_subscriptionRefCounts.TryGetValue(key, out int refCount))
                {
                    fireKeys.Add(key);
                    cachedCallbackKeys.Add(key);
                    if (isNewRequestKey)
                    {
                        _subscriptionRefCounts[key] = refCount + 1;
                    }
                    continue;
                }

                // First holder of the key: count starts at 1 and a push job is created below.
                subscribeKeys.Add(key);
                _subscriptionRefCounts[key] = 1;
            }

            // Called inside the lock so the push-job maps change together with the counts and
            // cannot race an unsubscribe of the same key.
            SubscribeQuotes(subscribeKeys);
        }

        // Snapshot requests are started outside the lock and not awaited. Their results reach
        // callers only through ReadyDataed, not through dataCallback.
        foreach (QuoteKey key in subscribeKeys.Concat(cachedCallbackKeys))
        {
            RequestQuotationFire(key.Symbol, key.Exchange);
        }

        // Only keys that were already subscribed and already cached are delivered to dataCallback,
        // straight away. Brand-new keys get nothing here, and the callback is not kept for later
        // pushes.
        foreach (QuoteKey key in fireKeys)
        {
            if (GetQuoteInfo(key.Symbol, key.Exchange, out QuoteInfo quote))
            {
                dataCallback?.Invoke(key.Symbol, quote);
            }
        }
    }

    /// <inheritdoc />
    public void QuoteRequestUnSub(int requestID)
    {
        var removeCodes = new List<QuoteKey>();
        lock (_objLock)
        {
            if (_isClosingQuote)
            {
                return;
            }
            // Removing the whole request releases one count on each key it held.
            if (!_requestSubscriptions.Remove(requestID, out HashSet<QuoteKey>? requestKeys))
            {
                return;
            }

            foreach (QuoteKey key in requestKeys)
            {
                DecrementSubscriptionCountUnsafe(key, removeCodes);
            }

            // Push jobs stop only for keys whose count reached zero; their cached quotes stay in
            // _quoteCache.
            UnSubscribeQuote(removeCodes);
        }
    }

    /// <inheritdoc />
    public void QuoteRequestUnSub(int requestID, string symbol, Exchange_F exchange)
    {
        var key = new QuoteKey(exchange, symbol);
        var removeCodes = new List<QuoteKey>();
        lock (_objLock)
        {
            if (_isClosingQuote)
            {
                return;
            }
            // Does nothing when the request is unknown or never held this exact exchange and
            // symbol pair.
            if (!_requestSubscriptions.TryGetValue(requestID, out HashSet<QuoteKey>? requestKeys) || !requestKeys.Remove(key))
            {
                return;
            }

            // Empty request entries are dropped so _requestSubscriptions holds no request without
            // keys.
            if (requestKeys.Count == 0)
            {
                _requestSubscriptions.Remove(requestID);
            }

            DecrementSubscriptionCountUnsafe(key, removeCodes);
            UnSubscribeQuote(removeCodes);
        }
    }

    /// <inheritdoc />
    public void QuoteRequestUnSub(int requestID, string symbol)
    {
        // Matches only keys that were subscribed with Exchange_F.NONE.
        QuoteRequestUnSub(requestID, symbol, Exchange_F.NONE);
    }

    /// <inheritdoc />
    public void QuoteRequestUnSub(string symbol, Exchange_F exchange)
    {
        var key = new QuoteKey(exchange, symbol);
        var removeCodes = new List<QuoteKey>();
        lock (_objLock)
        {
            if (_isClosingQuote)
            {
                return;
            }
            var emptyRequestIDs = new List<int>();
            // Each request that held the key releases one count, so the count reaches zero only
            // when every holder has been found.
            foreach (KeyValuePair<int, HashSet<QuoteKey>> pair in _requestSubscriptions)
            {
                if (!pair.Value.Remove(key))
                {
                    continue;
                }

                DecrementSubscriptionCountUnsafe(key, removeCodes);
                if (pair.Value.Count == 0)
                {
                    emptyRequestIDs.Add(pair.Key);
                }
            }

            // Removed after the loop because a Dictionary cannot be changed while it is being
            // enumerated.
            foreach (int requestID in emptyRequestIDs)
            {
                _requestSubscriptions.Remove(requestID);
            }

            UnSubscribeQuote(removeCodes);
        }
    }

    /// <inheritdoc />
    public void QuoteRequestUnSub(string symbol)
    {
        // Only removes keys stored with Exchange_F.NONE.
        QuoteRequestUnSub(symbol, Exchange_F.NONE);
    }

    /// <summary>
    /// Must run under _objLock; every caller holds it.
    /// </summary>
    private void SubscribeQuotes(List<QuoteKey> keys)
    {
        foreach (QuoteKey key in keys)
        {
            Security security = QuerySupport.ConvertSymbolToSecurity(key.Symbol, key.Exchange);
            // The caller has already counted the key, so a failed conversion leaves it counted
            // without a job, and OnQuoteOnlined tries it again.
            if (Security.IsNullOrBad(security))
            {
                LogHelper.Trade.LogError("ConvertSymbolToSecurity failed when SubscribeQuote: " + key.Symbol);
                continue;
            }

            // For arbitrage markets the caller's key goes with the job, so pushes are cached under
            // the same key the subscriber asked for.
            QuoteKey? arbitrageKey = GetArbitrageQuoteKey(security, key.Symbol, key.Exchange);
            SubscribeFutHq(security, arbitrageKey);
        }
    }

    private void RequestQuotationFire(string symbol, Exchange_F exchange)
    {
        // The task is discarded on purpose; RequestQuotationFireAsync catches and logs its own
        // exceptions, so nothing goes unobserved.
        _ = RequestQuotationFireAsync(symbol, exchange);
    }

    private async Task RequestQuotationFireAsync(string symbol, Exchange_F exchange)
    {
        try
        {
            Security security = QuerySupport.ConvertSymbolToSecurity(symbol, exchange);
            if (Security.IsNullOrBad(security))
            {
                return;
            }
            // Uses the default isNeedPush of true, so a successful snapshot raises ReadyDataed.
            await RequestQuotation(security, GetArbitrageQuoteKey(security, symbol, exchange));
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("TradeQuoteService.RequestQuotationFireAsync failed: " + ex);
        }
    }

    private async Task<QuoteInfo?> RequestQuotation(string symbol, Exchange_F exchange, bool isNeedPush)
    {
        var security = QuerySupport.ConvertSymbolToSecurity(symbol, exchange);
        if (Security.IsNullOrBad(security))
        {
            return null;
        }
        return await RequestQuotation(security, GetArbitrageQuoteKey(security, symbol, exchange), isNeedPush);
    }

    /// <summary>
    /// Null for non-arbitrage markets. The caller's symbol and exchange are kept so the cache key
    /// matches the subscription; with Exchange_F.NONE the exchange is parsed from the symbol.
    /// </summary>
    private static QuoteKey? GetArbitrageQuoteKey(Security security, string symbol, Exchange_F exchange)
    {
        if (!security.Market.IsArbitrageMarket())
        {
            return null;
        }

        if (exchange != Exchange_F.NONE)
        {
            return new QuoteKey(exchange, symbol);
        }

        var parsedCode = new Code_F(symbol, security.Market);
        return new QuoteKey(parsedCode.Exchange, parsedCode.InstrumentId);
    }

    private async Task<QuoteInfo?> RequestQuotation(Security security, QuoteKey? arbitrageKey, bool isNeedPush = true)
    {
        // Snapshot of the cache entry before the await. UpdateArbitrageQuote compares it with the
        // current entry to tell whether a push landed while this request was in flight.
        QuoteInfo? quoteAtRequest = null;
        if (arbitrageKey is QuoteKey key)
        {
            _quoteCache.TryGetValue(key, out quoteAtRequest);
        }

        List<QuoteField> fieldList = GetFieldList(security);
        var reply = await _quoteDataCore.RequestRealtimeV2(security, fieldList);
        var dataList = reply?.data;
        // An empty reply is logged and gives null; the cache is left as it was.
        if (dataList is null || dataList.Count == 0)
        {
            LogHelper.Trade.LogWarn("RequestQuotation reply empty: " + security.Code);
            return null;
        }

        var securityData = dataList;
        // The reply may hold data for other securities only, in which case nothing is cached.
        if (!securityData.TryGetValue(security, out Dictionary<QuoteField, object>? data))
        {
            return null;
        }

        // Arbitrage quotes use the caller's key and compare-and-swap updates; all others derive
        // their key from the security code in HandleHQ.
        return arbitrageKey is QuoteKey arbitrageQuoteKey
            ? UpdateArbitrageQuote(arbitrageQuoteKey, security.Market, data, false, isNeedPush, quoteAtRequest)
            : HandleHQ(security, data, false, isNeedPush);
    }

    private void SubscribeFutHq(Security security, QuoteKey? arbitrageKey)
    {
        List<QuoteField> fieldList = GetFieldList(security);
        // The new job is created before the old one is removed, so each Security keeps at most one
        // job in _pushJobs.
        IPushJob<IRealTimePushData> pushJob = _quoteDataCore.SubscribeRealtimeV2(security, fieldList);
        // The replaced job loses its owner entry, handler and feed, so none of its later pushes
        // can overwrite the cache.
        if (_pushJobs.TryRemove(security, out IPushJob<IRealTimePushData>? oldPushJob))
        {
            _pushJobOwners.TryRemove(oldPushJob, out _);
            oldPushJob.Pushed -= QuotationPushed;
            oldPushJob.Stop();
        }
        _pushJobs[security] = pushJob;
        // The owner is registered before the handler is attached, so the first push already finds
        // its Security.
        _pushJobOwners[pushJob] = (security, arbitrageKey);
        pushJob.Pushed += QuotationPushed;
    }

    private void OnQuoteOnlined()
    {
        try
        {
            List<QuoteKey> keys;
            lock (_objLock)
            {
                // Nothing to resubscribe after Dispose or when no key is counted.
                if (_isClosingQuote || _subscriptionRefCounts.Count == 0)
                {
                    return;
                }

                // Clears every old job and owner entry first, so each counted key gets a fresh job
                // on the restored link.
                StopAllPushJobs();
                // Copied under the lock so the loop after the lock does not enumerate a dictionary
                // other threads may change.
                keys = _subscriptionRefCounts.Keys.ToList();
                SubscribeQuotes(keys);
            }

            LogHelper.Trade.LogInfo($"TradeQuoteService.OnQuoteOnlined: resubscribe trade quote count={keys.Count}");
            foreach (QuoteKey key in keys)
            {
                // A snapshot per key refreshes the cache and raises ReadyDataed, covering anything
                // missed while offline.
                RequestQuotationFire(key.Symbol, key.Exchange);
            }
        }
        catch (Exception ex)
        {
            // Runs inside the notification service's event, so failures are logged instead of
            // thrown into it.
            LogHelper.Trade.LogError("TradeQuoteService.OnQuoteOnlined failed: " + ex);
        }
    }

    private void QuotationPushed(IPushJob<IRealTimePushData> pushJob, IRealTimePushData reply)
    {
        if (reply == null || reply.data == null || reply.data.Count == 0)
        {
            return;
        }

        try
        {
            // A push from a job that was stopped or replaced after this call began finds no owner
            // and is dropped.
            if (!_pushJobOwners.TryGetValue(pushJob, out (Security Security, QuoteKey? ArbitrageKey) owner))
            {
                return;
            }

            var quoteData = reply.FindDataBySecurity(owner.Security);
            if (quoteData is null)
            {
                return;
            }

            if (owner.ArbitrageKey is QuoteKey key)
            {
                // isPush true, so NaN values in the push keep the previous cached value instead of
                // clearing it.
                UpdateArbitrageQuote(key, owner.Security.Market, quoteData, true);
            }
            else
            {
                HandleHQ(owner.Security, quoteData, true, true);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("QuotationPushed error: " + ex);
        }
    }

    private void UnSubscribeQuote(List<QuoteKey> removeCodes)
    {
        if (removeCodes == null || removeCodes.Count == 0)
        {
            return;
        }

        foreach (var key in removeCodes)
        {
            // 取消订阅
            foreach (var s in _pushJobs.Keys.Where(s =>
            {
                // Arbitrage jobs match on the stored caller key; all other jobs match by parsing
                // the Security code back into an instrument ID and exchange and comparing both
                // with the key.
                if (s.Market.IsArbitrageMarket()
                    && _pushJobs.TryGetValue(s, out IPushJob<IRealTimePushData>? existingPushJob)
                    && _pushJobOwners.TryGetValue(existingPushJob, out (Security Security, QuoteKey? ArbitrageKey) owner)
                    && owner.ArbitrageKey is QuoteKey arbitrageKey)
                {
                    return arbitrageKey.Equals(key);
                }

                var parsed = new Code_F(s.Code?.ToString() ?? string.Empty, s.Market);
                return !parsed.IsBad && parsed.InstrumentId == key.Symbol && parsed.Exchange == key.Exchange;
            }).ToList())
            {
                // TryRemove makes sure only one caller stops a given job. Removing the owner first
                // makes any late push from it be ignored.
                if (_pushJobs.TryRemove(s, out IPushJob<IRealTimePushData>? pushJob))
                {
                    _pushJobOwners.TryRemove(pushJob, out _);
                    pushJob.Pushed -= QuotationPushed;
                    pushJob.Stop();
                }
            }
        }
    }

    private void StopAllPushJobs()
    {
        // Called under _objLock from OnQuoteOnlined and Dispose. Owner entries go first, so pushes
        // still arriving are dropped.
        foreach (KeyValuePair<Security, IPushJob<IRealTimePushData>> pair in _pushJobs)
        {
            _pushJobOwners.TryRemove(pair.Value, out _);
            pair.Value.Pushed -= QuotationPushed;
            pair.Value.Stop();
        }

        _pushJobs.Clear();
    }

    private List<QuoteField> GetFieldList(Security security)
    {
        // A fresh copy per call, so the removal below never changes _baseFieldList.
        var fieldList = new List<QuoteField>(_baseFieldList);

        // 2025/01/08 根据最新的需求变更，大菜订阅实时数据时不再订阅该字段
        if (MarketEx.IsStock(security.Market))
        {
            fieldList.Remove(QuoteFields.pre_posistion);
        }

        return fieldList;
    }

    private QuoteInfo? HandleHQ(Security security, Dictionary<QuoteField, object> data, bool isPush = false, bool isNeedPush = true)
    {
        if (data == null) { return null; }

        #region 处理行情数据
        Code_F code = Code_F.BadValue;
        // Options of this kind take their code from the original_code field when present,
        // otherwise from the QuerySupport.OptionCodes mapping. If neither gives one, code stays
        // Code_F.BadValue and the cache key is built from it.
        if (security.Market.IsProOrderOption())
        {
            data.TryGetValue(QuoteFields.original_code, out object? tempOriCode);
            var originalCode = tempOriCode.ValueAsString();
            if (!string.IsNullOrEmpty(originalCode))
            {
                code = new Code_F(originalCode, security.Market);
            }
            else
            {
                JALSAVANOptionCode? optionCode = QuerySupport.OptionCodes.Find(x => x.JALSAVANCode.Equals(security.Code.ToString()));
                if (optionCode is not null)
                {
                    code = new Code_F(optionCode.TradeCode, security.Market);
                }
            }
        }
        else
        {
            code = new Code_F(security.Code.ToString(), security.Market);
            // When parsing with the market gives no model, it is parsed again with Exchange_F.NONE
            // and used only if that result is valid.
            if (code.CodeModel is null)
            {
                var upperCampCode = new Code_F(security.Code.ToString(), Exchange_F.NONE);
                if (upperCampCode.CodeModel is not null && !upperCampCode.IsBad)
                {
                    code = upperCampCode;
                }
            }
        }

        var isLevel2 = IsFutureLevel2(security.Market);

        // The key comes from the resolved code, not from the symbol the caller subscribed with, so
        // GetQuoteInfo finds it only when the caller used the same exchange and instrument ID.
        var key = new QuoteKey(code.Exchange, code.InstrumentId);
        _quoteCache.TryGetValue(key, out QuoteInfo? oldInfo);
        var qi = BuildQuoteInfo(key, security.Market, data, oldInfo, isPush, isLevel2);
        // A plain read, build and overwrite; unlike UpdateArbitrageQuote, no compare-and-swap is
        // done.
        _quoteCache[key] = qi;

        if (isNeedPush)
        {
            // Raised with the resolved instrument ID, which can differ from the symbol the caller
            // subscribed with.
            ReadyDataed?.Invoke(code.InstrumentId, qi);
        }
        #endregion
        return qi;
    }

    private QuoteInfo? UpdateArbitrageQuote(QuoteKey key, Market market, Dictionary<QuoteField, object> data, bool isPush, bool isNeedPush = true, QuoteInfo? quoteAtRequest = null)
    {
        // Optimistic retry loop: it ends on a successful add or update, or returns null once
        // Dispose has set the closing flag.
        while (!_isClosingQuote)
        {
            _quoteCache.TryGetValue(key, out QuoteInfo? oldInfo);
            // For snapshot replies only: if the cache entry was replaced during the request, by a
            // push for example, and has a finite last price, that newer entry is returned as is
            // and no event is raised.
            if (!isPush && !ReferenceEquals(oldInfo, quoteAtRequest) && oldInfo is not null && double.IsFinite(oldInfo.LastPrice))
            {
                return oldInfo;
            }

            var qi = BuildQuoteInfo(key, market, data, oldInfo, isPush, IsFutureLevel2(market));
            // A NaN or infinite last price falls back to the previous one, so the cache keeps a
            // usable last price once it has had one.
            if (!double.IsFinite(qi.LastPrice) && oldInfo is not null)
            {
                qi.LastPrice = oldInfo.LastPrice;
            }

            // TryAdd fails if another thread added the key first, and TryUpdate fails if the entry
            // no longer equals oldInfo; either way the loop reads the entry again and rebuilds.
            if (oldInfo is null ? _quoteCache.TryAdd(key, qi) : _quoteCache.TryUpdate(key, qi, oldInfo))
            {
                if (isNeedPush)
                {
                    ReadyDataed?.Invoke(key.Symbol, qi);
                }
                return qi;
            }
        }
        return null;
    }

    private bool IsFutureLevel2(Market market)
    {
        // Level-2 access is checked per exchange group; a true result makes BuildQuoteInfo take
        // depth levels 2 to 5.
        IUserPermission permission = _authService.UserPermission;
        if (market.IsOneOf(Markets.DaLianFutures, Markets.DaLianAvgFutures, Markets.DLOption, Markets.UDFM)
            && permission.IsDLFutureLevel2)
        {
            return true;
        }

        if (market.IsZhengZhouFutureLevel2Market() && permission.IsZZFutureLevel2)
        {
            return true;
        }

        if (market.IsGuangZhouFutureLevel2Market() && permission.IsGZFutureLevel2)
        {
            return true;
        }

        return market.IsIndexFutureLevel2Market() && permission.IsIndexFutureLevel2;
    }

    private QuoteInfo BuildQuoteInfo(QuoteKey key, Market market, Dictionary<QuoteField, object> data, QuoteInfo? old, bool isPush, bool isLevel2)
    {
        // Without a previous quote, missing fields fall back to the defaults of a new QuoteInfo.
        old ??= new QuoteInfo();

        #region 处理行情数据
        // Only fields present in data replace old values. On a push a NaN value keeps the old one
        // too, while a snapshot can set a field to NaN.
        var qi = new QuoteInfo
        {
            Symbol = key.Symbol,
            LastPrice = GetQuoteDicValue(data, QuoteFields.latest, old.LastPrice, isPush),
            PreClosePx = GetQuoteDicValue(data, QuoteFields.prev_close, old.PreClosePx, isPush),
            PreSettlementPx = GetQuoteDicValue(data, QuoteFields.pre_settlement, old.PreSettlementPx, isPush),
            OpenPrice = GetQuoteDicValue(data, QuoteFields.open, old.OpenPrice, isPush),
        };

        // 两个重要的数据直接给出来
        qi.Rise = GetRisePrice(market, qi);
        // Computed after LastPrice and the reference prices are merged, so both use this update's
        // values.
        qi.RisePercent = GetRisePercent(market, qi);

        // For arbitrage markets this is false even on a push, so a NaN best price or best volume
        // in the push clears the old level-1 value instead of keeping it.
        bool isRealtimePush = isPush && !MarketTypeExtension.IsArbitrageMarket(market);

        qi.AskPrice1 = GetQuoteDicValue(data, QuoteFields.ask_price_1, old.AskPrice1, isRealtimePush);
        qi.BidPrice1 = GetQuoteDicValue(data, QuoteFields.bid_price_1, old.BidPrice1, isRealtimePush);
        // Depth levels 2 to 5 are filled only for DCE or UDFutures keys or with level-2
        // permission. Otherwise they are not copied from old and keep the new object's defaults.
        if (key.Exchange is Exchange_F.DCE or Exchange_F.UDFutures || isLevel2)
        {
            qi.AskPrice2 = GetQuoteDicValue(data, QuoteFields.ask_price_2, old.AskPrice2, isPush);
            qi.AskPrice3 = GetQuoteDicValue(data, QuoteFields.ask_price_3, old.AskPrice3, isPush);
            qi.AskPrice4 = GetQuoteDicValue(data, QuoteFields.ask_price_4, old.AskPrice4, isPush);
            qi.AskPrice5 = GetQuoteDicValue(data, QuoteFields.ask_price_5, old.AskPrice5, isPush);

            qi.AskVolume2 = GetVolumeValue(data, QuoteFields.ask_count_2, old.AskVolume2, isPush);
            qi.AskVolume3 = GetVolumeValue(data, QuoteFields.ask_count_3, old.AskVolume3, isPush);
            qi.AskVolume4 = GetVolumeValue(data, QuoteFields.ask_count_4, old.AskVolume4, isPush);
            qi.AskVolume5 = GetVolumeValue(data, QuoteFields.ask_count_5, old.AskVolume5, isPush);

            qi.BidPrice2 = GetQuoteDicValue(data, QuoteFields.bid_price_2, old.BidPrice2, isPush);
            qi.BidPrice3 = GetQuoteDicValue(data, QuoteFields.bid_price_3, old.BidPrice3, isPush);
            qi.BidPrice4 = GetQuoteDicValue(data, QuoteFields.bid_price_4, old.BidPrice4, isPush);
            qi.BidPrice5 = GetQuoteDicValue(data, QuoteFields.bid_price_5, old.BidPrice5, isPush);

            qi.BidVolume2 = GetVolumeValue(data, QuoteFields.bid_count_2, old.BidVolume2, isPush);
            qi.BidVolume3 = GetVolumeValue(data, QuoteFields.bid_count_3, old.BidVolume3, isPush);
            qi.BidVolume4 = GetVolumeValue(data, QuoteFields.bid_count_4, old.BidVolume4, isPush);
            qi.BidVolume5 = GetVolumeValue(data, QuoteFields.bid_count_5, old.BidVolume5, isPush);
        }

        qi.AskVolume1 = GetVolumeValue(data, QuoteFields.ask_count_1, old.AskVolume1, isRealtimePush);
        qi.BidVolume1 = GetVolumeValue(data, QuoteFields.bid_count_1, old.BidVolume1, isRealtimePush);

        qi.UpperLimitPx = GetQuoteDicValue(data, QuoteFields.upperlim, old.UpperLimitPx, isPush);
        qi.LowerLimitPx = GetQuoteDicValue(data, QuoteFields.lowerlim, old.LowerLimitPx, isPush);

        qi.PrePosition = GetVolumeValue(data, QuoteFields.pre_posistion, old.PrePosition, isPush);
        qi.Position = GetVolumeValue(data, QuoteFields.position, old.Position, isPush);
        // Today's position change; for example a position of 1200 with a previous position of 1000
        // gives 200.
        qi.TodayPosition = qi.Position - qi.PrePosition;

        qi.Volume = GetVolumeValue(data, QuoteFields.TransactionVolume, old.Volume, isPush);

        qi.SettlementPx = GetQuoteDicValue(data, QuoteFields.settlement_price, old.SettlementPx, isPush);
        #endregion

        return qi;
    }

    private bool GetOrderTypePrice(string symbol, OrderType orderType, OrderSide orderSide, QuoteInfo quote, out double price)
    {
        price = 0;
        switch (orderType)
        {
            case OrderType.LineUp:
                // Queue on your own side: a buy rests at the best bid, a sell at the best ask.
                price = orderSide == OrderSide.Buy ? quote.BidPrice1 : quote.AskPrice1;
                break;
            case OrderType.Best:
                // The variety is parsed from the symbol with Exchange_F.NONE. With no variety info
                // the price stays 0, which still returns true.
                var code = new Code_F(symbol, Exchange_F.NONE);
                if (VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out VarietyInfo varietyInfo))
                {
                    // One tick better than your own side's best: with bid 10.0 and step 0.2, a buy
                    // gives 10.2.
                    price = orderSide == OrderSide.Buy ? quote.BidPrice1 + varietyInfo.PriceStep : quote.AskPrice1 - varietyInfo.PriceStep;
                }
                break;
            case OrderType.CounterParty:
                // Crosses the spread: a buy takes the best ask, a sell the best bid.
                price = orderSide == OrderSide.Buy ? quote.AskPrice1 : quote.BidPrice1;
                break;
            case OrderType.Market:
                // Buys at the upper limit price and sells at the lower one.
                price = orderSide == OrderSide.Buy ? quote.UpperLimitPx : quote.LowerLimitPx;
                break;
            case OrderType.Middle:
                if (double.IsNaN(quote.AskPrice1) || double.IsNaN(quote.BidPrice1))
                {
                    price = double.NaN;
                    break;
                }
                decimal middlePrice = quote.AskPrice1.ToDecimal() + quote.BidPrice1.ToDecimal();
                middlePrice /= 2;
                decimal order_price_middle = middlePrice;
                var code1 = new Code_F(symbol, Exchange_F.NONE);
                if (VarietyManager.VarietyInfos.TryGetValue(code1.GetVarietyCode(), out VarietyInfo varietyInfo1))
                {
                    // An off-tick mid price is truncated down to a tick, and a buy then adds one
                    // tick. Trace: ask 10.3, bid 10.0, step 0.2 gives mid 10.15; 10.15 divided by
                    // 0.2 is 50.75, cast to 50, so 10.0; a buy becomes 10.2 and a sell stays 10.0.
                    if (middlePrice % varietyInfo1.PriceStep.ToDecimal() != 0)
                    {
                        order_price_middle = (int)(middlePrice / varietyInfo1.PriceStep.ToDecimal()) * varietyInfo1.PriceStep.ToDecimal();
                        order_price_middle += orderSide == OrderSide.Buy ? varietyInfo1.PriceStep.ToDecimal() : 0;
                    }
                }
                price = (double)order_price_middle;
                break;
            case OrderType.OverPrice:
                // Looks the quote up again by symbol under Exchange_F.NONE instead of using the
                // quote passed in.
                price = GetOverPrice(new Code_F(symbol, Exchange_F.NONE), orderSide);
                break;

            default:
                price = quote.LastPrice;
                break;
        }

        // Only NaN counts as failure; a price of 0 is returned as success.
        return !double.IsNaN(price);
    }

    private static double GetRisePrice(Market market, QuoteInfo hq)
    {
        double referencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(market, hq);
        // Change against the market's display reference price; for example a last price of 105
        // against a reference of 100 gives 5.
        return hq.LastPrice - referencePrice;
    }

    private static double GetRisePercent(Market market, QuoteInfo hq)
    {
        double referencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(market, hq);
        // The divisor is the reference's absolute value, so the percentage has the same sign as
        // Rise.
        return hq.Rise.Divide(Math.Abs(referencePrice));
    }

    private static int GetVolumeValue(Dictionary<QuoteField, object>? datalist, QuoteField field, double oldquote, bool isPush = false)
    {
        double value = GetQuoteDicValue(datalist, field, oldquote, isPush);
        // NaN becomes 0, and the cast truncates toward zero, so 12.9 becomes 12.
        return double.IsNaN(value) ? 0 : (int)value;
    }

    private static double GetQuoteDicValue(Dictionary<QuoteField, object>? datalist, QuoteField field, double oldquote, bool isPush = false)
    {
        // A field that is absent keeps the previous value, for both pushes and snapshots.
        if (datalist is null || !datalist.TryGetValue(field, out object? value))
        {
            return oldquote;
        }

        var v = value.ValueAsDouble();
        // Only pushes ignore NaN; a snapshot's NaN is returned and replaces the old value.
        if (isPush && double.IsNaN(v))
        {
            return oldquote;
        }
        return v;
    }

    public void Dispose()
    {
        // Unhooked first, so a reconnect that arrives during shutdown cannot resubscribe.
        _quoteReconnectNotificationService.Onlined -= OnQuoteOnlined;
        lock (_objLock)
        {
            // Set under the lock, so any subscribe or unsubscribe still waiting for the lock sees
            // it and returns.
            _isClosingQuote = true;
            StopAllPushJobs();
            _quoteCache.Clear();
            _requestSubscriptions.Clear();
            _subscriptionRefCounts.Clear();
        }
    }

    /// <summary>
    /// Callers must hold _objLock, since it changes the plain _subscriptionRefCounts dictionary. An
    /// unknown key is ignored. A count of 1 removes the key and adds it to removeCodes so its push
    /// job can be stopped; a higher count drops by one.
    /// </summary>
    private void DecrementSubscriptionCountUnsafe(QuoteKey key, List<QuoteKey> removeCodes)
    {
        if (!_subscriptionRefCounts.TryGetValue(key, out int refCount))
        {
            return;
        }

        if (refCount <= 1)
        {
            _subscriptionRefCounts.Remove(key);
            removeCodes.Add(key);
            return;
        }

        _subscriptionRefCounts[key] = refCount - 1;
    }
}
