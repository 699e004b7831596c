/*
 * Caches real-time quotes for trading and derives order prices from them. Callers register
 * interest per request ID through QuoteRequestSub, and each exchange-and-symbol key is
 * reference-counted across requests. The first holder of a key triggers a one-shot snapshot and a
 * push job from the quote core, and the last release stops that job. Snapshots and pushes both
 * flow into CreateQuoteInfo, which maps the Security back to a trade code, merges the new fields
 * over the cached quote, stores the result in _quoteInfos and can raise ReadyDataed. The
 * order-price helpers read that cache, and on a quote reconnect all push jobs are stopped and
 * every key that still has a count is subscribed again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// Trade 服务行情服务实现
    /// </summary>
    public sealed class TradeQuoteService : GalvaRia.ServiceBase.MarketData.ITradeQuoteService
    {
        /// <summary>
        /// Source of both one-shot replies (RequestRealtimeV2) and push jobs (SubscribeRealtimeV2).
        /// </summary>
        private readonly IQuoteDataCore _quoteCore;
        /// <summary>
        /// Read only in HasReliableAskBidQuote, to check per-market level-2 permissions.
        /// </summary>
        private readonly IAuthenticationService _authService;
        /// <summary>
        /// Base field set for every request and subscription. GetSubscribeQuoteFields copies it per
        /// Security, so this shared list itself is never changed.
        /// </summary>
        private readonly List<GalvaRia.Model.QuoteField> _quoteFields = new List<GalvaRia.Model.QuoteField>
        {
            GalvaRia.ServiceBase.MarketData.QuoteFields.latest,
            GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_1, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_2, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_3, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_4, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_5,
            GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_1, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_2, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_3, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_4, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_5,
            GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_1, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_2, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_3, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_4, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_5,
            GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_1, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_2, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_3, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_4, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_5,
            GalvaRia.ServiceBase.MarketData.QuoteFields.open, GalvaRia.ServiceBase.MarketData.QuoteFields.position_increase_daily,
            GalvaRia.ServiceBase.MarketData.QuoteFields.upperlim, GalvaRia.ServiceBase.MarketData.QuoteFields.pre_posistion,
            GalvaRia.ServiceBase.MarketData.QuoteFields.lowerlim, GalvaRia.ServiceBase.MarketData.QuoteFields.position, GalvaRia.ServiceBase.MarketData.QuoteFields.high, GalvaRia.ServiceBase.MarketData.QuoteFields.low,
            GalvaRia.ServiceBase.MarketData.QuoteFields.TransactionVolume,
            GalvaRia.ServiceBase.MarketData.QuoteFields.pre_settlement, GalvaRia.ServiceBase.MarketData.QuoteFields.prev_close, GalvaRia.ServiceBase.MarketData.QuoteFields.settlement_price,
            GalvaRia.ServiceBase.MarketData.QuoteFields.original_code
        };
        /// <summary>
        /// Guards _requestSubscriptions and _symbolRefCounts, which are plain Dictionary instances
        /// and are not thread-safe on their own.
        /// </summary>
        private readonly object _lockSubscriptions = new object();
        /// <summary>
        /// At most one push job per Security. RegisterQuotation replaces and stops any earlier job
        /// before storing a new one.
        /// </summary>
        private readonly ConcurrentDictionary<Security, IPushJob<IRealTimePushData>> _pushQuotationMap = new ConcurrentDictionary<Security, IPushJob<IRealTimePushData>>();
        /// <summary>
        /// Reverse of _pushQuotationMap. QuotationPushed uses it to find which Security a push
        /// belongs to, so a job missing from this map has its pushes ignored.
        /// </summary>
        private readonly ConcurrentDictionary<IPushJob<IRealTimePushData>, Security> _pushJobSecurityMap = new ConcurrentDictionary<IPushJob<IRealTimePushData>, Security>();
        /// <summary>
        /// Last merged quote per key, written by both snapshot replies and pushes. The key comes
        /// from the Code_F derived in CreateQuoteInfo, which may differ from the exchange and
        /// symbol the caller subscribed with.
        /// </summary>
        private readonly ConcurrentDictionary<QuoteKey, QuoteInfo> _quoteInfos = new ConcurrentDictionary<QuoteKey, QuoteInfo>();
        /// <summary>
        /// Request ID to the set of keys that request holds. A request that holds the same key
        /// twice still counts once, because the set ignores duplicates.
        /// </summary>
        private readonly Dictionary<int, HashSet<QuoteKey>> _requestSubscriptions = new Dictionary<int, HashSet<QuoteKey>>();
        /// <summary>
        /// Number of request sets that hold each key. A key leaves this map only when its last
        /// holder releases it, and only then are its push jobs stopped.
        /// </summary>
        private readonly Dictionary<QuoteKey, int> _symbolRefCounts = new Dictionary<QuoteKey, int>();
        /// <summary>
        /// Its Onlined event is hooked in the constructor and unhooked in Dispose.
        /// </summary>
        private readonly IQuoteReconnectNotificationService _trdQuoteReconnectNotification;
        private bool _isDisposed;
        /// <summary>
        /// Backing counter for InstanceID, only changed through Interlocked.
        /// </summary>
        private int _instanceIdCounter;
        /// <summary>
        /// Backing delegate for ReadyDataed, raised from CreateQuoteInfo when a quote is built with
        /// datacallback set.
        /// </summary>
        private Action<string, QuoteInfo>? _readyDataed;

        /// <summary>
        /// Each read returns a new number: the first read gives 1, the next 2, and so on, even
        /// across threads.
        /// </summary>
        public int InstanceID
        {
            get
            {
                return Interlocked.Increment(ref _instanceIdCounter);
            }
        }

        public event Action<string, QuoteInfo>? ReadyDataed
        {
            // Lock-free add: the delegate is combined from a snapshot and written back only if the
            // field still holds that snapshot. Otherwise the loop retries with the value another
            // thread stored.
            add
            {
                Action<string, QuoteInfo> readyDataed = _readyDataed;
                Action<string, QuoteInfo> action;
                do
                {
                    action = readyDataed;
                    Action<string, QuoteInfo> combined = (Action<string, QuoteInfo>)global::System.Delegate.Combine(action, value);
                    readyDataed = Interlocked.CompareExchange(ref _readyDataed, combined, action);
                }
                while (readyDataed != action);
            }
            // Same compare-and-swap retry as add, using Delegate.Remove, so concurrent add and
            // remove calls do not lose each other's handlers.
            remove
            {
                Action<string, QuoteInfo> readyDataed = _readyDataed;
                Action<string, QuoteInfo> action;
                do
                {
                    action = readyDataed;
                    Action<string, QuoteInfo> remaining = (Action<string, QuoteInfo>)global::System.Delegate.Remove(action, value);
                    readyDataed = Interlocked.CompareExchange(ref _readyDataed, remaining, action);
                }
                while (readyDataed != action);
            }
        }

        public TradeQuoteService(IQuoteDataCore quoteDataCore, IAuthenticationService authService, IQuoteReconnectNotificationService quoteReconnectNotificationService)
        {
            _quoteCore = quoteDataCore;
            _authService = authService;
            _trdQuoteReconnectNotification = quoteReconnectNotificationService;
            // Reconnects trigger a full resubscribe through OnQuoteOnlined. Dispose removes this
            // handler again.
            _trdQuoteReconnectNotification.Onlined += OnQuoteOnlined;
        }

        /// <summary>
        /// Reads only the cache and never contacts the quote core. On failure the out value is a
        /// fresh empty QuoteInfo, not null, and a blank symbol fails at once.
        /// </summary>
        public bool GetQuoteInfo(string symbol, Exchange_F exchange, out QuoteInfo quote)
        {
            quote = new QuoteInfo();
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return false;
            }
            QuoteKey key = new QuoteKey(exchange, symbol);
            QuoteInfo cached;
            if (_quoteInfos.TryGetValue(key, out cached))
            {
                quote = cached;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cache-only price lookup. It returns false when no quote is cached, or when
        /// TryCalcOrderPrice yields NaN; price is 0.0 in the first case.
        /// </summary>
        public bool GetOrderQuote(string symbol, Exchange_F exchange, OrderType orderType, OrderSide orderSide, out double price)
        {
            price = 0.0;
            QuoteInfo quote;
            if (!GetQuoteInfo(symbol, exchange, out quote))
            {
                return false;
            }
            return TryCalcOrderPrice(symbol, orderType, orderSide, quote, out price);
        }

        /// <summary>
        /// Prefers the cached quote. On a miss it makes one awaited snapshot request with notify
        /// off, so ReadyDataed is not raised, although the reply still lands in the cache. Any
        /// failure returns NaN.
        /// </summary>
        public async Task<double> RequestOrderQuote(string symbol, Exchange_F exchange, OrderType orderType, OrderSide orderSide)
        {
            if (!GetQuoteInfo(symbol, exchange, out QuoteInfo? quoteInfo))
            {
                quoteInfo = await GetRealTimeQuote(symbol, exchange);
                if (quoteInfo == null)
                {
                    return double.NaN;
                }
            }
            double price = ((TryCalcOrderPrice(symbol, orderType, orderSide, quoteInfo, out double price2)) ? price2 : double.NaN);
            return price;
        }

        /// <summary>
        /// One-shot request with notify off. It returns null for a blank symbol, a Security that
        /// does not convert, or a reply without data for that Security.
        /// </summary>
        public async Task<QuoteInfo?> GetRealTimeQuote(string symbol, Exchange_F exchange = Exchange_F.CN)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return null;
            }
            return await RequestQuotationAsync(symbol, exchange, notify: false);
        }

        /// <summary>
        /// The return value of GetOrderQuote is not checked, so a cache miss leaves orderPrice at
        /// 0.0. With moveTick at 0, both branches add or subtract zero and return orderPrice passed
        /// through decimal. A variety missing from VarietyManager returns orderPrice directly.
        /// </summary>
        public double GetOverPrice(Code_F code, OrderSide orderSide)
        {
            int moveTick = 0;
            GetOrderQuote(code.InstrumentId, code.Exchange, OrderType.k_OntTickInner, orderSide, out double orderPrice);
            string varietyCode = code.GetVarietyCode();
            if (!VarietyManager.VarietyInfos.ContainsKey(varietyCode))
            {
                return orderPrice;
            }
            double priceStep = VarietyManager.VarietyInfos[varietyCode].PriceStep;
            return (double)((orderSide == OrderSide.OrderSide_OTC)
                ? orderPrice.ToDecimal() + (decimal)moveTick * priceStep.ToDecimal()
                : orderPrice.ToDecimal() - (decimal)moveTick * priceStep.ToDecimal());
        }

        /// <summary>
        /// Null or empty codes, or a disposed service, make this a no-op. Blank symbols are dropped
        /// and duplicate codes are merged by the HashSet before any counting.
        /// </summary>
        public void QuoteRequestSub(int requestID, List<Code_F> codes, Action<string, QuoteInfo> dataCallback)
        {
            if (_isDisposed || codes == null || codes.Count == 0)
            {
                return;
            }
            HashSet<QuoteKey> normalizedKeys = codes.Select((Code_F x) => new QuoteKey(x.Exchange, x.InstrumentId)).Where((QuoteKey x) => !string.IsNullOrWhiteSpace(x.Symbol)).ToHashSet();
            List<QuoteKey> readyDataKeys = new List<QuoteKey>();
            List<QuoteKey> newSubscribedKeys = new List<QuoteKey>();
            List<QuoteKey> keysToQuery = new List<QuoteKey>();
            // Counting example: request 1 subscribes key A, so A is new, its count becomes 1 and
            // it goes to keysToQuery. Request 2 subscribes A, so the count becomes 2. Request 1
            // sends A again; Add returns false and the count stays 2.
            lock (_lockSubscriptions)
            {
                HashSet<QuoteKey> existingSet;
                if (!_requestSubscriptions.TryGetValue(requestID, out existingSet))
                {
                    existingSet = new HashSet<QuoteKey>();
                    _requestSubscriptions.Add(requestID, existingSet);
                }
                foreach (QuoteKey key in normalizedKeys)
                {
                    bool isNewRequestSubscription = existingSet.Add(key);
                    int currentRefCount;
                    if (_symbolRefCounts.TryGetValue(key, out currentRefCount))
                    {
                        // Keys that already have a count get their cached quote delivered to this
                        // caller right away, below, and a fresh snapshot is requested for them
                        // too.
                        readyDataKeys.Add(key);
                        newSubscribedKeys.Add(key);
                        if (isNewRequestSubscription)
                        {
                            _symbolRefCounts[key] = currentRefCount + 1;
                        }
                    }
                    else
                    {
                        // Keys unknown to any request need both a snapshot and a push job; the
                        // list overload of RequestQuotationFireAsync does both.
                        keysToQuery.Add(key);
                        _symbolRefCounts[key] = 1;
                    }
                }
                if (keysToQuery.Count > 0)
                {
                    foreach (IGrouping<Exchange_F, QuoteKey> item in keysToQuery.GroupBy((QuoteKey x) => x.Exchange))
                    {
                        // Grouped by exchange because the list overload converts every symbol
                        // against a single exchange.
                        RequestQuotationFireAsync(item.Select((QuoteKey x) => x.Symbol).ToList(), item.Key);
                    }
                }
                foreach (QuoteKey item2 in newSubscribedKeys)
                {
                    // The single-symbol overload only requests a snapshot with notify on, so
                    // existing holders get a fresh ReadyDataed event without a second push job
                    // being registered.
                    RequestQuotationFireAsync(item2.Symbol, item2.Exchange);
                }
            }
            // Runs after the lock is released, so dataCallback does not execute while
            // _lockSubscriptions is held. Keys whose quote is not cached yet are skipped here and
            // arrive later through ReadyDataed.
            foreach (QuoteKey item3 in readyDataKeys)
            {
                if (GetQuoteInfo(item3.Symbol, item3.Exchange, out QuoteInfo quoteInfo) && dataCallback != null)
                {
                    dataCallback(item3.Symbol, quoteInfo);
                }
            }
        }

        /// <summary>
        /// Releases every key the request held. An unknown request ID or a disposed service does
        /// nothing.
        /// </summary>
        public void QuoteRequestUnSub(int requestID)
        {
            if (_isDisposed)
            {
                return;
            }
            List<QuoteKey> releasedKeys = new List<QuoteKey>();
            lock (_lockSubscriptions)
            {
                HashSet<QuoteKey> keys;
                // This drops the request and its key set in one step. Each key gives up one
                // reference, and keys whose count reaches zero have their push jobs stopped
                // inside the lock.
                if (!_requestSubscriptions.Remove(requestID, out keys))
                {
                    return;
                }
                foreach (QuoteKey key in keys)
                {
                    ReleaseSymbolRef(key, releasedKeys);
                }
                if (releasedKeys.Count > 0)
                {
                    UnsubscribeKeys(releasedKeys);
                }
            }
        }

        /// <summary>
        /// Releases one key from one request. The request entry is dropped once its set is empty,
        /// and nothing happens if the request never held that key.
        /// </summary>
        public void QuoteRequestUnSub(int requestID, string symbol, Exchange_F exchange)
        {
            if (_isDisposed)
            {
                return;
            }
            QuoteKey key = new QuoteKey(exchange, symbol);
            List<QuoteKey> list = new List<QuoteKey>();
            lock (_lockSubscriptions)
            {
                HashSet<QuoteKey> keys;
                if (!_requestSubscriptions.TryGetValue(requestID, out keys) || !keys.Remove(key))
                {
                    return;
                }
                if (keys.Count == 0)
                {
                    _requestSubscriptions.Remove(requestID);
                }
                ReleaseSymbolRef(key, list);
                if (list.Count > 0)
                {
                    UnsubscribeKeys(list);
                }
            }
        }

        /// <summary>
        /// Shorthand for the exchange overload with Exchange_F.CN.
        /// </summary>
        public void QuoteRequestUnSub(int requestID, string symbol)
        {
            QuoteRequestUnSub(requestID, symbol, Exchange_F.CN);
        }

        /// <summary>
        /// Removes the key from every request that holds it, releasing one reference for each.
        /// Example: if requests 1 and 2 hold A with count 2, both releases bring it to 0 and its
        /// push jobs are stopped.
        /// </summary>
        public void QuoteRequestUnSub(string symbol, Exchange_F exchange)
        {
            if (_isDisposed)
            {
                return;
            }
            QuoteKey key = new QuoteKey(exchange, symbol);
            List<QuoteKey> list = new List<QuoteKey>();
            lock (_lockSubscriptions)
            {
                // Empty requests are collected and removed after the loop, because removing
                // entries from a Dictionary while enumerating it throws InvalidOperationException.
                List<int> emptyRequestIds = new List<int>();
                foreach (KeyValuePair<int, HashSet<QuoteKey>> item in _requestSubscriptions)
                {
                    if (item.Value.Remove(key))
                    {
                        ReleaseSymbolRef(key, list);
                        if (item.Value.Count == 0)
                        {
                            emptyRequestIds.Add(item.Key);
                        }
                    }
                }
                foreach (int item2 in emptyRequestIds)
                {
                    _requestSubscriptions.Remove(item2);
                }
                if (list.Count > 0)
                {
                    UnsubscribeKeys(list);
                }
            }
        }

        /// <summary>
        /// Shorthand for the exchange overload with Exchange_F.CN.
        /// </summary>
        public void QuoteRequestUnSub(string symbol)
        {
            QuoteRequestUnSub(symbol, Exchange_F.CN);
        }

        /// <summary>
        /// For each symbol, starts a snapshot request with notify on without awaiting it, then
        /// registers a push job at once. The snapshot result reaches callers only through the cache
        /// and ReadyDataed. Symbols that fail to convert are logged and skipped.
        /// </summary>
        private void RequestQuotationFireAsync(List<string> symbols, Exchange_F exchange)
        {
            foreach (string symbol in symbols)
            {
                Security? security = QuerySupport.ConvertSymbolToSecurity(symbol, exchange);
                if (Security.IsNullOrBad(security))
                {
                    LogHelper.Trade.LogError("ConvertSymbolToSecurity failed when SubscribeQuote: " + symbol);
                    continue;
                }
                _ = RequestQuotationAsync(security, notify: true);
                RegisterQuotation(security);
            }
        }

        /// <summary>
        /// Snapshot only, with no push registration. The task is discarded, so its outcome is seen
        /// only through the cache and the event.
        /// </summary>
        private void RequestQuotationFireAsync(string symbol, Exchange_F exchange)
        {
            _ = FireAndForgetRequestQuotationAsync(symbol, exchange);
        }

        /// <summary>
        /// Wraps the awaited request so any exception is logged here instead of being left
        /// unobserved on a discarded task. A Security that fails to convert is skipped without a
        /// log entry.
        /// </summary>
        private async Task FireAndForgetRequestQuotationAsync(string symbol, Exchange_F exchange)
        {
            try
            {
                Security security = QuerySupport.ConvertSymbolToSecurity(symbol, exchange);
                if (!Security.IsNullOrBad(security))
                {
                    await RequestQuotationAsync(security, notify: true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("TradeQuoteService.RequestQuotationFireAsync failed: " + ex?.ToString());
            }
        }

        /// <summary>
        /// Converts the symbol first; a failed conversion returns null without sending a request.
        /// </summary>
        private async Task<QuoteInfo?> RequestQuotationAsync(string symbol, Exchange_F exchange, bool notify)
        {
            Security security = QuerySupport.ConvertSymbolToSecurity(symbol, exchange);
            if (Security.IsNullOrBad(security))
            {
                return null;
            }
            return await RequestQuotationAsync(security, notify);
        }

        /// <summary>
        /// forceValidInTickRange is false for snapshots, so a NaN in the reply overwrites the
        /// cached value, while fields absent from the reply keep it. An empty reply logs a warning,
        /// but a reply that only lacks this Security returns null silently.
        /// </summary>
        private async Task<QuoteInfo?> RequestQuotationAsync(Security security, bool notify = true)
        {
            List<QuoteField> quoteFields = GetSubscribeQuoteFields(security);
            IRealTimeReplyData reply = await _quoteCore.RequestRealtimeV2(security, quoteFields);
            Dictionary<Security, Dictionary<QuoteField, object>>? replyData = ((reply != null) ? reply.data : null);
            if (replyData == null || replyData.Count == 0)
            {
                LogHelper.Trade.LogWarn("RequestQuotation reply empty: " + security.Code?.ToString());
                return null;
            }
            if (!replyData.ContainsKey(security))
            {
                return null;
            }
            return CreateQuoteInfo(security, replyData[security], forceValidInTickRange: false, datacallback: notify);
        }

        /// <summary>
        /// The new job is created and its handler attached before any older job for the same
        /// Security is detached and stopped, then both maps are pointed at the new job.
        /// </summary>
        private void RegisterQuotation(Security security)
        {
            List<QuoteField> quoteFields = GetSubscribeQuoteFields(security);
            IPushJob<IRealTimePushData> pushJob = _quoteCore.SubscribeRealtimeV2(security, quoteFields);
            pushJob.Pushed += QuotationPushed;
            if (_pushQuotationMap.TryRemove(security, out IPushJob<IRealTimePushData> oldJob))
            {
                _ = _pushJobSecurityMap.TryRemove(oldJob, out var _);
                oldJob.Pushed -= new PushedEventHandler<IRealTimePushData>(QuotationPushed);
                oldJob.Stop();
            }
            _pushQuotationMap[security] = pushJob;
            _pushJobSecurityMap[pushJob] = security;
        }

        /// <summary>
        /// On reconnect, all push jobs are stopped under the lock and the counted keys are
        /// snapshotted. They are then resubscribed outside the lock. Reference counts and request
        /// sets are left unchanged, so existing subscribers keep their counts. Exceptions are
        /// logged rather than thrown back to the notifier.
        /// </summary>
        private void OnQuoteOnlined()
        {
            try
            {
                List<QuoteKey> list;
                lock (_lockSubscriptions)
                {
                    if (_isDisposed || _symbolRefCounts.Count == 0)
                    {
                        return;
                    }
                    UnsubscribeAllUnsafe();
                    list = _symbolRefCounts.Keys.ToList();
                }
                LogHelper.Trade.LogInfo($"TradeQuoteService.OnQuoteOnlined: resubscribe trade quote count={list.Count}");
                foreach (IGrouping<Exchange_F, QuoteKey> item in list.GroupBy((QuoteKey x) => x.Exchange))
                {
                    RequestQuotationFireAsync(item.Select((QuoteKey x) => x.Symbol).ToList(), item.Key);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("TradeQuoteService.OnQuoteOnlined failed: " + ex?.ToString());
            }
        }

        /// <summary>
        /// Push handler. forceValidInTickRange is true, so NaN fields in a push keep the previously
        /// cached value instead of wiping it. Jobs that are no longer in _pushJobSecurityMap, such
        /// as replaced or stopped ones, are ignored.
        /// </summary>
        private void QuotationPushed(IPushJob<IRealTimePushData> job, IRealTimePushData pushData)
        {
            if (pushData == null || pushData.data.Count == 0)
            {
                return;
            }
            try
            {
                if (!_pushJobSecurityMap.TryGetValue(job, out Security security) || Security.IsNullOrBad(security))
                {
                    return;
                }
                // A push can carry data for several securities, so only the entry for this job's
                // Security is used.
                Dictionary<QuoteField, object> dictionary = pushData.FindDataBySecurity(security);
                CreateQuoteInfo(security, dictionary, forceValidInTickRange: true, datacallback: true);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("QuotationPushed error: " + ex?.ToString());
            }
        }

        private void UnsubscribeKeys(List<QuoteKey> keysToUnsub)
        {
            if (keysToUnsub == null || keysToUnsub.Count == 0)
            {
                return;
            }
            foreach (QuoteKey item3 in keysToUnsub)
            {
                // Push jobs are keyed by Security, while subscriptions are keyed by exchange and
                // symbol. Each Security is matched against the Security converted from the key, or
                // mapped back to a Code_F and matched on InstrumentId and Exchange, and every
                // matching job is stopped.
                Security? tradeSecurity = QuerySupport.ConvertSymbolToSecurity(item3.Symbol, item3.Exchange);
                // ToList copies the matching Securities first, so _pushQuotationMap can be changed
                // inside the loop.
                foreach (Security item4 in _pushQuotationMap.Keys.Where((Security x) => (tradeSecurity != null && x.Equals(tradeSecurity)) || (new Code_F(((object)x.Code)?.ToString() ?? string.Empty, x.Market) is var code && !code.IsBad && code.InstrumentId == item3.Symbol && code.Exchange == item3.Exchange)).ToList())
                {
                    // TryRemove also covers a Security matched by both tests, or one already
                    // removed by another path.
                    if (_pushQuotationMap.TryRemove(item4, out var value))
                    {
                        _ = _pushJobSecurityMap.TryRemove(value, out var _);
                        value.Pushed -= new PushedEventHandler<IRealTimePushData>(QuotationPushed);
                        value.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Stops and detaches every push job. OnQuoteOnlined calls it under _lockSubscriptions, and
        /// Dispose calls it without taking the lock. Reverse-map entries are removed one by one and
        /// the forward map is cleared once after the loop.
        /// </summary>
        private void UnsubscribeAllUnsafe()
        {
            foreach (KeyValuePair<Security, IPushJob<IRealTimePushData>> item in _pushQuotationMap)
            {
                _ = _pushJobSecurityMap.TryRemove(item.Value, out var _);
                item.Value.Pushed -= new PushedEventHandler<IRealTimePushData>(QuotationPushed);
                item.Value.Stop();
            }
            _pushQuotationMap.Clear();
        }

        /// <summary>
        /// Returns a copy of _quoteFields. Stock markets drop pre_posistion, so for stocks
        /// PrePosition keeps its previous or default value in the inner CreateQuoteInfo.
        /// </summary>
        private List<QuoteField> GetSubscribeQuoteFields(Security security)
        {
            List<QuoteField> list = new List<QuoteField>(_quoteFields);
            if (security.Market.IsStock())
            {
                list.Remove(GalvaRia.ServiceBase.MarketData.QuoteFields.pre_posistion);
            }
            return list;
        }

        /// <summary>
        /// Maps the Security back to a trade Code_F, merges the new fields over the cached quote,
        /// caches the result and can raise ReadyDataed. A null dictionary returns null without
        /// touching the cache.
        /// </summary>
        private QuoteInfo? CreateQuoteInfo(Security security, Dictionary<QuoteField, object>? dictQuoteInfo, bool forceValidInTickRange = false, bool datacallback = true)
        {
            if (dictQuoteInfo == null)
            {
                return null;
            }
            Code_F code_F = Code_F.BadValue;
            // Option and arbitrage markets first use the original_code field when the reply
            // carries it. Otherwise options look up their trade code in QuerySupport.OptionCodes,
            // and arbitrage looks it up in CodeDBManager, falling back to the raw code.
            if (security.Market.IsProOrderOption() || security.Market.IsArbitrageMarket())
            {
                dictQuoteInfo.TryGetValue(GalvaRia.ServiceBase.MarketData.QuoteFields.original_code, out var originalCodeValue);
                string originalCode = originalCodeValue.ValueAsString();
                if (!string.IsNullOrEmpty(originalCode))
                {
                    code_F = new Code_F(originalCode, security.Market);
                }
                else if (security.Market.IsProOrderOption())
                {
                    JALSAVANOptionCode jalsavanOptionCode = QuerySupport.OptionCodes.Find((JALSAVANOptionCode item) => item.JALSAVANCode.Equals(((object)security.Code).ToString()));
                    if (jalsavanOptionCode != null)
                    {
                        code_F = new Code_F(jalsavanOptionCode.TradeCode, security.Market);
                    }
                }
                else if (security.Market.IsArbitrageMarket())
                {
                    CodeModel codeModel = CodeDBManager.GetCodeModel(((object)security.Code).ToString(), security.Market);
                    if (codeModel != null)
                    {
                        code_F = new Code_F(codeModel.TradeCode, security.Market);
                    }
                    else
                    {
                        code_F = new Code_F(((object)security.Code).ToString(), security.Market);
                    }
                }
            }
            else
            {
                // For other markets the raw code is tried first with the Security's own market. If
                // that gives no CodeModel, it is retried with Exchange_F.CN, and the retry is kept
                // only when it has a CodeModel and is not bad.
                code_F = new Code_F(((object)security.Code).ToString(), security.Market);
                if (code_F.CodeModel == null)
                {
                    Code_F code_F2 = new Code_F(((object)security.Code).ToString(), Exchange_F.CN);
                    if (code_F2.CodeModel != null && !code_F2.IsBad)
                    {
                        code_F = code_F2;
                    }
                }

            }
            bool reliableAskBidQuote = HasReliableAskBidQuote(security.Market);
            QuoteInfo quoteInfo = CreateQuoteInfo(code_F, security.Market, dictQuoteInfo, forceValidInTickRange, reliableAskBidQuote);
            // The cache key uses the derived exchange and InstrumentId. GetQuoteInfo therefore
            // finds this quote only when the caller's exchange and symbol match that derived code.
            _quoteInfos[new QuoteKey(code_F.Exchange, code_F.InstrumentId)] = quoteInfo;
            if (datacallback)
            {
                // Listeners receive the derived InstrumentId, not the exchange, so the same symbol
                // on two exchanges reaches them under one name.
                _readyDataed?.Invoke(code_F.InstrumentId, quoteInfo);
            }
            return quoteInfo;
        }

        /// <summary>
        /// True only when the market belongs to one of the four level-2 families and the user holds
        /// the matching permission. It decides whether depth levels 2 to 5 are filled in the inner
        /// CreateQuoteInfo.
        /// </summary>
        private bool HasReliableAskBidQuote(Market market)
        {
            IUserPermission userPermission = _authService.UserPermission;
            if (market.IsOneOf(Markets.DaLianFutures, Markets.DaLianAvgFutures, Markets.DLOption,Markets.UDFM) && userPermission.IsDLFutureLevel2)
            {
                return true;
            }
            if ((MarketTypeExtension.IsZhengZhouFutureLevel2Market(market)) && userPermission.IsZZFutureLevel2)
            {
                return true;
            }
            if ((MarketTypeExtension.IsGuangZhouFutureLevel2Market(market)) && userPermission.IsGZFutureLevel2)
            {
                return true;
            }
            if ((MarketTypeExtension.IsIndexFutureLevel2Market(market)) && userPermission.IsIndexFutureLevel2)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a new QuoteInfo and never changes the cached one. Each field starts from the
        /// cached value and is overwritten from the dictionary when present. copyFormerBAD means a
        /// NaN in the dictionary falls back to the cached value.
        /// </summary>
        private QuoteInfo CreateQuoteInfo(Code_F code, Market market, Dictionary<QuoteField, object> dictQuoteInfo, bool copyFormerBAD, bool reliableAskBidQuote)
        {
            GetQuoteInfo(code.InstrumentId, code.Exchange, out QuoteInfo quoteInfo);
            if (quoteInfo == null)
            {
                quoteInfo = new QuoteInfo();
            }
            // Only these four fields are set before CalcRise runs, so the reference resolver sees
            // last, previous close, previous settlement and open from this update merged with the
            // cache.
            QuoteInfo quote = new QuoteInfo
            {
                Symbol = code.InstrumentId,
                LastPrice = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.latest, quoteInfo.LastPrice, copyFormerBAD),
                PreClosePx = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.prev_close, quoteInfo.PreClosePx, copyFormerBAD),
                PreSettlementPx = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.pre_settlement, quoteInfo.PreSettlementPx, copyFormerBAD),
                OpenPrice = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.open, quoteInfo.OpenPrice, copyFormerBAD)
            };
            // Rise must be set before RisePercent, because CalcRisePercent reads quote.Rise.
            // Example: last 105 against a reference of 100 gives Rise 5, and RisePercent then
            // divides 5 by |100|.
            quote.Rise = CalcRise(market, quote);
            quote.RisePercent = CalcRisePercent(market, quote);
            quote.AskPrice1 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_1, quoteInfo.AskPrice1, copyFormerBAD);
            quote.BidPrice1 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_1, quoteInfo.BidPrice1, copyFormerBAD);
            // Depth beyond level 1 is copied only for SZ and SH, or when the user holds the
            // level-2 permission for this market. Otherwise levels 2 to 5 stay as a fresh
            // QuoteInfo has them and are not carried over from the cache.
            if ((code.Exchange == Exchange_F.SZ || code.Exchange == Exchange_F.SH) | reliableAskBidQuote)
            {
                quote.AskPrice2 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_2, quoteInfo.AskPrice2, copyFormerBAD);
                quote.AskPrice3 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_3, quoteInfo.AskPrice3, copyFormerBAD);
                quote.AskPrice4 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_4, quoteInfo.AskPrice4, copyFormerBAD);
                quote.AskPrice5 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_price_5, quoteInfo.AskPrice5, copyFormerBAD);
                quote.AskVolume2 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_2, quoteInfo.AskVolume2, copyFormerBAD);
                quote.AskVolume3 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_3, quoteInfo.AskVolume3, copyFormerBAD);
                quote.AskVolume4 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_4, quoteInfo.AskVolume4, copyFormerBAD);
                quote.AskVolume5 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_5, quoteInfo.AskVolume5, copyFormerBAD);
                quote.BidPrice2 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_2, quoteInfo.BidPrice2, copyFormerBAD);
                quote.BidPrice3 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_3, quoteInfo.BidPrice3, copyFormerBAD);
                quote.BidPrice4 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_4, quoteInfo.BidPrice4, copyFormerBAD);
                quote.BidPrice5 = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_price_5, quoteInfo.BidPrice5, copyFormerBAD);
                quote.BidVolume2 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_2, quoteInfo.BidVolume2, copyFormerBAD);
                quote.BidVolume3 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_3, quoteInfo.BidVolume3, copyFormerBAD);
                quote.BidVolume4 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_4, quoteInfo.BidVolume4, copyFormerBAD);
                quote.BidVolume5 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_5, quoteInfo.BidVolume5, copyFormerBAD);
            }
            quote.AskVolume1 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.ask_count_1, quoteInfo.AskVolume1, copyFormerBAD);
            quote.BidVolume1 = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.bid_count_1, quoteInfo.BidVolume1, copyFormerBAD);
            quote.UpperLimitPx = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.upperlim, quoteInfo.UpperLimitPx, copyFormerBAD);
            quote.LowerLimitPx = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.lowerlim, quoteInfo.LowerLimitPx, copyFormerBAD);
            quote.PrePosition = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.pre_posistion, quoteInfo.PrePosition, copyFormerBAD);
            quote.Position = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.position, quoteInfo.Position, copyFormerBAD);
            // Derived after both inputs are merged. Example: Position 1200 and PrePosition 1000
            // give TodayPosition 200.
            quote.TodayPosition = quote.Position - quote.PrePosition;
            quote.Volume = GetIntWithDefault(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.TransactionVolume, quoteInfo.Volume, copyFormerBAD);
            quote.SettlementPx = GetQuoteInfoValue(dictQuoteInfo, GalvaRia.ServiceBase.MarketData.QuoteFields.settlement_price, quoteInfo.SettlementPx, copyFormerBAD);
            return quote;
        }

        /// <summary>
        /// Chooses a price source from the order type and side. It returns false when the result is
        /// NaN. An OrderType_OTC order whose variety is unknown keeps 0.0 and still returns true.
        /// </summary>
        private bool TryCalcOrderPrice(string symbol, OrderType orderType, OrderSide orderSide, QuoteInfo quote, out double price)
        {
            price = 0.0;
            switch (orderType)
            {
                case OrderType.OrderType_OpenBuyOne:
                    price = ((orderSide == OrderSide.OrderSide_OTC) ? quote.BidPrice1 : quote.AskPrice1);
                    break;
                case OrderType.OrderType_OTC:
                    {
                        // Variety lookups here always build the code with Exchange_F.CN, whatever
                        // exchange the quote came from.
                        Code_F code4 = new Code_F(symbol, Exchange_F.CN);
                        if (VarietyManager.VarietyInfos.TryGetValue(code4.GetVarietyCode(), out VarietyInfo varietyInfo))
                        {
                            // Moves one price step past the opposite best: bid1 plus the step for
                            // OrderSide_OTC, otherwise ask1 minus the step.
                            price = ((orderSide == OrderSide.OrderSide_OTC) ? (quote.BidPrice1 + varietyInfo.PriceStep) : (quote.AskPrice1 - varietyInfo.PriceStep));
                        }
                        break;
                    }
                case OrderType.OrderType_PriceSameAsPlate1st:
                    price = ((orderSide == OrderSide.OrderSide_OTC) ? quote.AskPrice1 : quote.BidPrice1);
                    break;
                case OrderType.k_MarketPriceProt:
                    price = ((orderSide == OrderSide.OrderSide_OTC) ? quote.UpperLimitPx : quote.LowerLimitPx);
                    break;
                case OrderType.k_MarketPriceProt2:
                    if (double.IsNaN(quote.AskPrice1) || double.IsNaN(quote.BidPrice1))
                    {
                        price = double.NaN;
                    }
                    else
                    {
                        // Midpoint snapped down to the price grid, with one step added for
                        // OrderSide_OTC. Example: ask 10.3, bid 10.0 and step 0.2 give a midpoint
                        // of 10.15, which is not on the grid. 10.15/0.2 = 50.75 truncates to 50,
                        // giving 10.0, and OrderSide_OTC adds 0.2 to make 10.2. A midpoint already
                        // on the grid, or an unknown variety, is used as is.
                        decimal ret = (quote.AskPrice1.ToDecimal() + quote.BidPrice1.ToDecimal()) / 2m;
                        decimal value = ret;
                        Code_F code5 = new Code_F(symbol, Exchange_F.CN);
                        if (VarietyManager.VarietyInfos.TryGetValue(code5.GetVarietyCode(), out VarietyInfo stepInfo) && ret % stepInfo.PriceStep.ToDecimal() != 0m)
                        {
                            value = (decimal)(int)(ret / stepInfo.PriceStep.ToDecimal()) * stepInfo.PriceStep.ToDecimal();
                            value += ((orderSide == OrderSide.OrderSide_OTC) ? stepInfo.PriceStep.ToDecimal() : 0m);
                        }
                        price = (double)value;
                    }
                    break;
                case OrderType.OrderType_PriceSameAs1stShort:
                    // GetOverPrice calls GetOrderQuote again with k_OntTickInner, so the price
                    // comes back from the cache through TryCalcOrderPrice.
                    price = GetOverPrice(new Code_F(symbol, Exchange_F.CN), orderSide);
                    break;
                default:
                    // Any other order type uses the last traded price.
                    price = quote.LastPrice;
                    break;
            }
            return !double.IsNaN(price);
        }

        /// <summary>
        /// Difference between the last price and the display reference price that
        /// RiseFallReferenceResolver picks for the market.
        /// </summary>
        private static double CalcRise(Market market, QuoteInfo quote)
        {
            double referencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(market, quote);
            return quote.LastPrice - referencePrice;
        }

        /// <summary>
        /// Divides Rise by the absolute reference price, so a negative reference does not flip the
        /// sign. 0.0 is passed to Divide as its third argument.
        /// </summary>
        private static double CalcRisePercent(Market market, QuoteInfo quote)
        {
            double referencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(market, quote);
            return BaseTypeExtensions.Divide(quote.Rise, Math.Abs(referencePrice), 0.0);
        }

        /// <summary>
        /// The double is truncated toward zero by the int cast, so 12.9 becomes 12. A NaN that is
        /// not replaced by the default becomes 0.
        /// </summary>
        private static int GetIntWithDefault(Dictionary<QuoteField, object> dictQuoteInfo, QuoteField key, double defaultValue, bool returnDefaultWhenNaN = false)
        {
            double num = GetQuoteInfoValue(dictQuoteInfo, key, defaultValue, returnDefaultWhenNaN);
            if (!double.IsNaN(num))
            {
                return (int)num;
            }
            return 0;
        }

        /// <summary>
        /// A missing key returns defaultValue. A present key returns its value as a double, and a
        /// NaN is swapped for defaultValue only when returnDefaultWhenNaN is set.
        /// </summary>
        private static double GetQuoteInfoValue(Dictionary<QuoteField, object> dictQuoteInfo, QuoteField key, double defaultValue, bool returnDefaultWhenNaN = false)
        {
            if (!dictQuoteInfo.ContainsKey(key))
            {
                return defaultValue;
            }
            double num = dictQuoteInfo[key].ValueAsDouble();
            if (returnDefaultWhenNaN && double.IsNaN(num))
            {
                return defaultValue;
            }
            return num;
        }

        /// <summary>
        /// Sets the flag first so that later public calls that check it return early, then unhooks
        /// the reconnect handler before stopping push jobs and clearing all state.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
            _trdQuoteReconnectNotification.Onlined -= OnQuoteOnlined;
            UnsubscribeAllUnsafe();
            _quoteInfos.Clear();
            _requestSubscriptions.Clear();
            _symbolRefCounts.Clear();
        }

        /// <summary>
        /// Lowers the count for a key by one. A key with no count is ignored, so releasing twice
        /// does nothing.
        /// </summary>
        private void ReleaseSymbolRef(QuoteKey key, List<QuoteKey> keysToUnsub)
        {
            if (!_symbolRefCounts.TryGetValue(key, out var value))
            {
                return;
            }
            // A count of 1 or lower means this was the last holder. The key is removed and handed
            // back so the caller can stop its push jobs.
            if (value <= 1)
            {
                _symbolRefCounts.Remove(key);
                keysToUnsub.Add(key);
            }
            else
            {
                // Example: a count of 3 becomes 2, and the push job keeps running for the
                // remaining holders.
                _symbolRefCounts[key] = value - 1;
            }
        }

        /// <summary>
        /// Value key used for subscriptions and the cache. Symbol equality uses string ==, which is
        /// an ordinal and case-sensitive comparison.
        /// </summary>
        private readonly struct QuoteKey : IEquatable<QuoteKey>
        {
            public Exchange_F Exchange { get; }

            public string Symbol { get; }

            public QuoteKey(Exchange_F exchange, string symbol)
            {
                Exchange = exchange;
                Symbol = symbol;
            }

            public bool Equals(QuoteKey other)
            {
                return Exchange == other.Exchange && Symbol == other.Symbol;
            }

            public override bool Equals(object? obj)
            {
                if (obj is QuoteKey other)
                {
                    return Equals(other);
                }
                return false;
            }

            public override int GetHashCode()
            {
                // Combines the same two members that Equals compares, so equal keys always hash
                // alike in the dictionaries and sets.
                return HashCode.Combine(Exchange, Symbol);
            }

            public override string ToString()
            {
                // Renders as exchange, underscore, symbol.
                return $"{Exchange}_{Symbol}";
            }
        }
    }
}
