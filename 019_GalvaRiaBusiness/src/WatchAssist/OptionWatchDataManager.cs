/*
 * Keeps one process-wide cache of option unusual-activity events, keyed by event timestamp and
 * filled from two sources: paged history requests that walk each of five option markets backward
 * in time, and live v3 pushes subscribed on three parent markets. Both sources turn raw
 * security-to-field maps into items through TryCreateWatchAssistItem. AddOptionDataToCacheDicAsync
 * then drops duplicates, fetches quote fields (plus the mapped target's latest price) through a
 * shared per-security field cache, and stores the models. The first subscriber starts the push
 * subscription, an initial 300-item fetch and a background preload; removing the last subscriber
 * stops the pushes. Subscribers get null after history loads and a snapshot of new items after
 * debounced pushes, while UpdateRealQuoteFieldsAsync and the threshold methods refresh and filter
 * what is already cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.Options;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.WatchAssist;

/// <summary>
/// 期权异动总管理（Avalonia，BLL 层）。
/// <para>
/// 先拿到合约集合，再配合历史异动数据与 v3 推送做拉取/刷新。
/// 按市场请求 options 异动，并支持向后分批预拉取全部历史异动（紧邻历史点续拉）。
/// </para>
/// </summary>
public sealed class OptionWatchDataManager
{
    // ---------------------------------------------------------------
    // 市场与异动类型映射：unusual_type 取值 → 异动类型
    // ---------------------------------------------------------------
    private static readonly IReadOnlyList<Market> OptionMarketsList =
        new[] { Markets.ZZOption, Markets.DLOption, Markets.GZOption, Markets.IndexOption, Markets.SHOption };

    /// <summary>
    /// Push subscriptions are opened on these three markets, not on the option markets themselves;
    /// pushed items are still limited to option markets by TryCreateWatchAssistItem.
    /// </summary>
    private static readonly IReadOnlyList<Market> OptionParentMarketsList =
        new[] { Markets.CommodityIndex, Markets.UIFI, Markets.UGFI };

    /// <summary>
    /// Only these four unusual_type values produce items; any other value makes
    /// TryCreateWatchAssistItem reject the event.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, WatchAssistKey> UnusualIdMap =
        new Dictionary<int, WatchAssistKey>
        {
            [723901] = WatchAssistKey.BigBuy,
            [723902] = WatchAssistKey.BigSell,
            [723903] = WatchAssistKey.RiseQuickly,
            [723904] = WatchAssistKey.FallQuickly,
        };

    /// <summary>
    /// IsAcceptedNewEvent checks an item's kind against this set, so it has to stay in step with
    /// the values of UnusualIdMap.
    /// </summary>
    private static readonly HashSet<WatchAssistKey> OptionWatchKindList = new()
    {
        WatchAssistKey.BigBuy,
        WatchAssistKey.BigSell,
        WatchAssistKey.RiseQuickly,
        WatchAssistKey.FallQuickly,
    };

    // 历史请求行情字段（期权特有字段集）
    private static readonly List<QuoteField> ReqOptionQuoteFields = new()
    {
        QuoteFields.option_exercise_day,
        QuoteFields.option_exercise_price,
        QuoteFields.option_expire_day,
        QuoteFields.security_name,
        QuoteFields.position,
        QuoteFields.transaction_amount,
        QuoteFields.TransactionVolume,
        QuoteFields.option_callput_flag,
    };

    // 实时刷新字段
    private static readonly List<QuoteField> RealOptionQuoteFields = new()
    {
        QuoteFields.position,
        QuoteFields.transaction_amount,
        QuoteFields.transaction_count,
    };

    /// <summary>
    /// Created lazily by GetInstance; the private constructor keeps every caller on this one
    /// instance.
    /// </summary>
    private static OptionWatchDataManager? _instance;

    /// <summary>
    /// 获取期权异动总管理单例实例。
    /// </summary>
    public static OptionWatchDataManager GetInstance()
    {
        _instance ??= new OptionWatchDataManager();
        return _instance;
    }

    // ---------------------------------------------------------------
    // 公共属性
    // ---------------------------------------------------------------

    /// <summary>
    /// 期权合约集合（去重、线程安全快照）。用于订阅时的合约集合。
    /// </summary>
    public IReadOnlyList<Security> OptionSecurities
    {
        get
        {
            // The copy is taken under the same lock AddOptionSecurity writes with, so callers can
            // enumerate the result while new securities are being added.
            lock (_securitiesLock)
            {
                return _optionSecurities.ToList();
            }
        }
    }

    /// <summary>
    /// Resolved once when the singleton is built; all history, push and realtime requests go
    /// through it.
    /// </summary>
    private readonly IQuoteDataCore _quoteCore = ServiceLocator.GetService<IQuoteDataCore>();

    /// <summary>向前置请求时，异动（时间）缓存</summary>
    public ConcurrentDictionary<long, OptionWatchAssistItemModel> AllOptionWatchDataCacheDic { get; } = new();

    /// <summary>订阅时的合约集合（时间→合约）</summary>
    public ConcurrentDictionary<long, Security> AllSecurityCacheDic { get; } = new();

    /// <summary>是否能向前请求历史数据（全部市场已追到最早时为 false）</summary>
    public bool IsCanRequestForward { get; private set; } = true;

    /// <summary>
    /// Holds push items not yet delivered to subscribers; OnPushed drains it into a snapshot once
    /// the debounce window has passed.
    /// </summary>
    private readonly ConcurrentDictionary<long, OptionWatchAssistItemModel> _tempDic = new();
    /// <summary>
    /// Backward cursor per market. A market is removed once its request yields no valid item, and
    /// an empty dictionary means history is exhausted for every market.
    /// </summary>
    private readonly Dictionary<Market, WatchAssistRequestTimeLine> _requestEndTimeDic = new();
    /// <summary>
    /// Quote fields per option security. RequestOptionQuoteFieldsAsync fills it and
    /// UpdateRealQuoteFieldsAsync updates the stored dictionaries in place; every access goes
    /// through _fieldCacheLock.
    /// </summary>
    private readonly Dictionary<Security, Dictionary<QuoteField, object>> _fieldCache = new();
    private readonly object _fieldCacheLock = new();

    private readonly List<Security> _optionSecurities = new();
    private readonly object _securitiesLock = new();

    /// <summary>
    /// A non-empty list means pushes are active; EnsurePushSubscribed checks it so it never
    /// subscribes twice.
    /// </summary>
    private readonly List<IPushJob<IDataResponseV3>> _pushJobs = new();
    private readonly List<Action<IReadOnlyDictionary<long, OptionWatchAssistItemModel>>> _subscribers = new();
    private readonly object _subscriberLock = new();
    /// <summary>
    /// Serializes RequestOptionUnusualDataAsync calls, so the initial fetch, preload rounds and
    /// RequestDataForward never read and move the cursors at the same time.
    /// </summary>
    private readonly SemaphoreSlim _requestLock = new(1, 1);

    /// <summary>
    /// Cleared by the first subscriber, so the initial fetch and preload run once per process, even
    /// if subscribers later drop to zero and come back.
    /// </summary>
    private bool _isFirstRequest = true;
    private DateTime _lastPushNotifyUtc = DateTime.MinValue;
    private DateTime _lastRealQuoteUtc = DateTime.MinValue;

    // 单次请求上限、节流参数
    private const int MaxRequestTimes = 100;
    /// <summary>
    /// Minimum gap between two push notifications; items that arrive inside the gap wait in
    /// _tempDic for a later push.
    /// </summary>
    private const int PushNotifyDebounceMs = 1000;
    /// <summary>
    /// UpdateRealQuoteFieldsAsync returns false without making a request when called within 5000 ms
    /// of its last run.
    /// </summary>
    private const int RealQuoteRefreshThrottleMs = 5000;

    // 预拉取守卫：缓存不超过此条数、最多迭代轮数
    private const int PreloadMaxCacheCount = 8000;
    /// <summary>
    /// Together with PreloadMaxCacheCount this bounds the background preload: at most 30 rounds of
    /// 500 requested items, stopping once the cache holds 8000 entries.
    /// </summary>
    private const int PreloadMaxIterations = 30;

    private OptionWatchDataManager()
    {
        // Cursors must exist before any request, because an empty _requestEndTimeDic makes the
        // first request mark history as exhausted.
        InitTimeCursors();
    }

    // ---------------------------------------------------------------
    // 订阅管理
    // ---------------------------------------------------------------

    /// <summary>
    /// 添加订阅者。首个订阅者：订阅推送，必要时拉取初始数据。
    /// </summary>
    public async Task AddSubscriber(Action<IReadOnlyDictionary<long, OptionWatchAssistItemModel>> subscriber)
    {
        // The check and the add happen under one lock, so only the call that moves the count from
        // zero to one sees isFirst as true; a subscriber already present is ignored.
        var isFirst = false;
        lock (_subscriberLock)
        {
            if (!_subscribers.Contains(subscriber))
            {
                _subscribers.Add(subscriber);
                isFirst = _subscribers.Count == 1;
            }
        }
        if (!isFirst)
        {
            return;
        }

        // Subscribing before the history fetch lets pushes that arrive during the fetch land in
        // the cache too; duplicates are dropped by timestamp.
        EnsurePushSubscribed();
        if (_isFirstRequest)
        {
            _isFirstRequest = false;
            // The initial fetch notifies subscribers with null after each round that adds items.
            // The preload that follows is started without being awaited, so AddSubscriber returns
            // once this first fetch ends.
            await RequestOptionUnusualDataAsync(300, true);
            PreloadRemainingAsync();
        }
    }

    /// <summary>
    /// 移除订阅者。最后一个订阅者移除时停止推送。
    /// </summary>
    public Task RemoveSubscriber(Action<IReadOnlyDictionary<long, OptionWatchAssistItemModel>> subscriber)
    {
        var isEmpty = false;
        lock (_subscriberLock)
        {
            // Remove returns false for an unknown subscriber, so removing the same one twice
            // cannot trigger a second cancellation.
            if (_subscribers.Remove(subscriber) && _subscribers.Count == 0)
            {
                isEmpty = true;
            }
        }
        if (isEmpty)
        {
            // Only the push jobs stop; the event caches, cursors and field cache are kept for the
            // next subscriber.
            CancelPushSubscribe();
        }
        return Task.CompletedTask;
    }

    // ---------------------------------------------------------------
    // 历史请求
    // ---------------------------------------------------------------

    /// <summary>
    /// 向前请求历史数据（不通知订阅者）。
    /// </summary>
    public Task<List<OptionWatchAssistItemModel>> RequestDataForward(int count = 200)
    {
        // Pages further back on demand. It returns only items newly added to the cache, and
        // subscribers are not notified.
        return RequestOptionUnusualDataAsync(count, false);
    }

    /// <summary>
    /// 预拉取全部历史异动（带守卫，分批请求）。
    /// </summary>
    private async Task PreloadRemainingAsync()
    {
        try
        {
            var guard = 0;
            var totalAdded = 0;
            // guard++ is compared before it increments, so at most 30 rounds run; the loop also
            // stops when every market is exhausted or the cache reaches 8000 entries.
            while (IsCanRequestForward && AllOptionWatchDataCacheDic.Count < PreloadMaxCacheCount && guard++ < PreloadMaxIterations)
            {
                var added = await RequestOptionUnusualDataAsync(500, false);
                // A round that adds nothing means the history requests gave no new events (or
                // failed and were logged), so further rounds are skipped.
                if (added.Count == 0)
                {
                    break;
                }
                totalAdded += added.Count;
            }
            if (totalAdded > 0)
            {
                // A single null notification after the whole preload, rather than one per round.
                NotifySubscribers(null);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchDataManager] 预加载历史异动失败: {ex}");
        }
    }

    private async Task<List<OptionWatchAssistItemModel>> RequestOptionUnusualDataAsync(int count, bool notify)
    {
        var result = new List<OptionWatchAssistItemModel>();
        // Held across all rounds, including the awaits on market requests, and released in finally
        // even when a round throws.
        await _requestLock.WaitAsync();
        try
        {
            var times = 0;
            var newCount = 0;

            // newCount counts only items actually added to the cache, so a round that returns
            // already-cached events does not bring the loop closer to count; MaxRequestTimes
            // bounds that case.
            while (newCount < count)
            {
                if (_requestEndTimeDic.Count == 0)
                {
                    IsCanRequestForward = false;
                    break;
                }

                // 各市场请求（某市场无新数据则移出时间线）
                var markets = _requestEndTimeDic.Keys.ToList();
                // The requested count is split evenly over the markets still on the timeline and
                // rounded up. For example, 300 over 5 markets asks 60 each and 500 over 3 asks 167
                // each, so one round may return more than count.
                var perMarket = Math.Max(1, (int)Math.Ceiling(count * 1.0 / markets.Count));

                // Markets are requested in parallel. Task.WhenAll returns results in the same
                // order as the tasks, which the index loop below relies on.
                var tasks = markets.Select(m => RequestMarketAsync(m, perMarket)).ToList();
                var responses = await Task.WhenAll(tasks);

                var merged = new List<WatchAssistItemDataModel>();
                for (var i = 0; i < markets.Count; i++)
                {
                    merged.AddRange(responses[i].items);
                    // -1 means the market returned no valid item, including after a failed
                    // request, so it is dropped from further paging; otherwise ChangeRequestTime
                    // gets one below its earliest returned timestamp.
                    if (responses[i].rangeFirstTs == -1)
                    {
                        _requestEndTimeDic.Remove(markets[i]);
                    }
                    else if (_requestEndTimeDic.TryGetValue(markets[i], out var timeLine))
                    {
                        timeLine.ChangeRequestTime(responses[i].rangeFirstTs);
                    }
                }

                var added = await AddOptionDataToCacheDicAsync(merged);
                result.AddRange(added.Values);
                newCount += added.Count;

                // With notify set, subscribers are told after every round that added something,
                // not once at the end.
                if (notify && added.Count > 0)
                {
                    NotifySubscribers(null);
                }

                // ++times > MaxRequestTimes stops the loop after 101 rounds; IsCanRequestForward
                // turns false only when no market remains.
                if (_requestEndTimeDic.Count == 0 || ++times > MaxRequestTimes)
                {
                    if (_requestEndTimeDic.Count == 0)
                    {
                        IsCanRequestForward = false;
                    }
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchDataManager] RequestOptionUnusualDataAsync 失败: {ex}");
        }
        finally
        {
            _requestLock.Release();
        }
        // After an exception, items added in earlier rounds are still returned.
        return result;
    }

    /// <summary>返回单市场请求结果：异动项列表 + 本市场返回的最早时间戳（-1 表示已追到最早）。</summary>
    private async Task<(List<WatchAssistItemDataModel> items, long rangeFirstTs)> RequestMarketAsync(
        Market market, int maxCount)
    {
        var items = new List<WatchAssistItemDataModel>();
        // Starts at long.MaxValue so any parsed timestamp replaces it; if none does, the market is
        // reported as exhausted.
        var firstTs = long.MaxValue;
        try
        {
            // 传当前游标（本市场已抓到的最早一条时间戳），接着往更早抓
            var requestTime = _requestEndTimeDic.TryGetValue(market, out var timeLine) && timeLine.RequestTimeRangeList.Count > 0
                ? timeLine.RequestTimeRangeList[^1].EndTime.ToString(CultureInfo.InvariantCulture) : string.Empty;
            var resp = await _quoteCore.RequestOptionWatchAssistV3Async(market, string.Empty, requestTime, maxCount);
            if (resp?.data != null)
            {
                // Response data is grouped by type and then by security; the type key goes unused,
                // because TryCreateWatchAssistItem reads the kind from unusual_type.
                foreach (var (type, security) in resp.data)
                {
                    foreach (var (sec, fields) in security)
                    {
                        if (TryCreateWatchAssistItem(sec, fields, out var item) && item is not null)
                        {
                            items.Add(item);
                            if (item.Timestamp < firstTs)
                            {
                                firstTs = item.Timestamp;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchDataManager] 请求 {market} 期权异动失败: {ex}");
        }
        // Subtracting one makes the next request start strictly before the earliest item already
        // received; for example, items at 1500 and 1000 give 999.
        return (items, firstTs == long.MaxValue ? -1 : firstTs - 1);
    }

    // ---------------------------------------------------------------
    // 推送管理
    // ---------------------------------------------------------------

    private void EnsurePushSubscribed()
    {
        if (_pushJobs.Count > 0)
        {
            return;
        }

        // Each parent market gets its own push job. A market whose subscription returns null or
        // throws is skipped, so fewer than three jobs may be active.
        foreach (var market in OptionParentMarketsList)
        {
            try
            {
                var job = _quoteCore.SubscribeFuturesWatchAssistEventsV3(market, true);
                if (job is null)
                {
                    continue;
                }
                job.Pushed += OnPushed;
                _pushJobs.Add(job);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionWatchDataManager] 订阅 {market} 期权异动推送失败: {ex}");
            }
        }
    }

    private void CancelPushSubscribe()
    {
        foreach (var job in _pushJobs)
        {
            // Detaching the handler means later pushes from this job are not handled here.
            job.Pushed -= OnPushed;
            job.Stop();
        }
        _pushJobs.Clear();
    }

    /// <summary>
    /// Runs as an event handler, so any exception is caught and logged here. Pushed items go
    /// through the same parsing and deduplication as history items.
    /// </summary>
    private async void OnPushed(IPushJob<IDataResponseV3> job, IDataResponseV3 data)
    {
        try
        {
            // 提取推送数据中的异动项（合约 → 字段）
            var securityDic = data?.AsSecurityDic();
            if (securityDic == null || securityDic.Count == 0)
            {
                return;
            }

            var dataList = new List<WatchAssistItemDataModel>();
            foreach (var kvp in securityDic)
            {
                if (TryCreateWatchAssistItem(kvp.Key, kvp.Value, out var item) && item is not null)
                {
                    dataList.Add(item);
                }
            }

            // Only items new to the cache are buffered, so a push that repeats a known timestamp
            // triggers nothing.
            var added = await AddOptionDataToCacheDicAsync(dataList);
            foreach (var kvp in added)
            {
                _tempDic.TryAdd(kvp.Key, kvp.Value);
            }

            // 防抖：距上次推送通知时间不足 1s 不推
            var now = DateTime.UtcNow;
            // Example: pushes at 0.0 s, 0.4 s and 1.2 s. The first notifies at once, the second
            // only buffers, and the third delivers both the 0.4 s and 1.2 s items in one snapshot.
            if ((now - _lastPushNotifyUtc).TotalMilliseconds > PushNotifyDebounceMs && !_tempDic.IsEmpty)
            {
                _lastPushNotifyUtc = now;
                // The snapshot is copied before Clear, and subscribers receive that copy rather
                // than the live buffer.
                var snapshot = _tempDic.ToDictionary(kv => kv.Key, kv => kv.Value);
                _tempDic.Clear();
                NotifySubscribers(snapshot);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchDataManager] 处理推送失败: {ex}");
        }
    }

    // ---------------------------------------------------------------
    // 缓存与实时刷新
    // ---------------------------------------------------------------

    /// <summary>
    /// 数据去重 + 合约集合更新，返回新增项快照。
    /// </summary>
    private async Task<Dictionary<long, OptionWatchAssistItemModel>> AddOptionDataToCacheDicAsync(List<WatchAssistItemDataModel> dataList)
    {
        var added = new Dictionary<long, OptionWatchAssistItemModel>();
        if (dataList is null || dataList.Count == 0)
        {
            return added;
        }

        // Securities are taken only from accepted events, so fields are fetched once per distinct
        // security even when it has several events.
        var uniqueSecurities = dataList
            .Where(IsAcceptedNewEvent)
            .Select(item => item.Security)
            .Distinct()
            .ToList();

        // 合约详情走 RequestRealtimeV2，这里直接使用解析好的强类型 Security。
        var fieldBatch = await GetQuoteFieldsCacheAsync(ReqOptionQuoteFields, uniqueSecurities);

        foreach (var item in dataList)
        {
            // Checked again because an earlier item in this same list, or another caller during
            // the await, may already have cached this timestamp; of two events with the same
            // timestamp only the first is kept.
            if (!IsAcceptedNewEvent(item))
            {
                continue;
            }

            fieldBatch.TryGetValue(item.Security, out var fields);
            // A security whose fields could not be fetched still gets a model, built with an empty
            // field dictionary.
            var model = new OptionWatchAssistItemModel(item, fields ?? new Dictionary<QuoteField, object>());
            AddOptionSecurity(item.Security);

            // Both dictionaries are keyed by event timestamp, so each timestamp maps to one model
            // and to the security that model exposes.
            AllOptionWatchDataCacheDic.TryAdd(item.Timestamp, model);
            AllSecurityCacheDic.TryAdd(item.Timestamp, model.Security);
            added[item.Timestamp] = model;
        }

        return added;
    }

    private bool IsAcceptedNewEvent(WatchAssistItemDataModel item)
    {
        // The timestamp check is what makes this the duplicate filter; the market and kind checks
        // repeat what item creation already ensures.
        return item.Security.Market.IsOption()
            && OptionWatchKindList.Contains(item.UnusualName)
            && !AllOptionWatchDataCacheDic.ContainsKey(item.Timestamp);
    }

    /// <summary>
    /// 期权合约命中缓存直接复用，其余批量请求后回写。
    /// </summary>
    private async Task<Dictionary<Security, Dictionary<QuoteField, object>>> GetQuoteFieldsCacheAsync(
        List<QuoteField> fields,
        List<Security> securities)
    {
        var resultDic = new Dictionary<Security, Dictionary<QuoteField, object>>();
        var uncached = new List<Security>();

        // Cache hits and misses are split under the lock, and the lock is released before the
        // network request.
        lock (_fieldCacheLock)
        {
            foreach (var security in securities)
            {
                if (_fieldCache.TryGetValue(security, out var cachedFields))
                {
                    resultDic[security] = cachedFields;
                }
                else
                {
                    uncached.Add(security);
                }
            }
        }

        if (uncached.Count > 0)
        {
            // RequestOptionQuoteFieldsAsync stores what it fetches in _fieldCache itself, so here
            // its result is only merged in.
            var requestedData = await RequestOptionQuoteFieldsAsync(fields, uncached);
            foreach (var kvp in requestedData)
            {
                resultDic[kvp.Key] = kvp.Value;
            }
        }

        return resultDic;
    }

    private async Task<Dictionary<Security, Dictionary<QuoteField, object>>> RequestOptionQuoteFieldsAsync(
        List<QuoteField> fields,
        List<Security> securities)
    {
        var fieldDic = new Dictionary<Security, Dictionary<QuoteField, object>>();
        if (securities.Count == 0)
        {
            return fieldDic;
        }

        try
        {
            // Two sources are merged per option: its own fields from this RequestRealtimeV2 call,
            // and the latest price of the security OptionSecurityCatalog maps it to.
            var optionData = (await _quoteCore.RequestRealtimeV2(securities, fields)).data;
            var targetMap = await OptionSecurityCatalog.GetTargetSecurityMapAsync(securities);
            // Only good targets are requested, and each distinct target once, even when several
            // options map to it.
            var targetsToRequest = targetMap.Values.Where(Security.IsGood).Distinct().ToList();
            Dictionary<Security, Dictionary<QuoteField, object>> targetData = targetsToRequest.Count > 0
                ? (await _quoteCore.RequestRealtimeV2(targetsToRequest, new List<QuoteField> { QuoteFields.latest })).data
                : new Dictionary<Security, Dictionary<QuoteField, object>>();

            foreach (var security in securities)
            {
                optionData.TryGetValue(security, out var optionFields);
                // A new dictionary is built so that adding latest does not change the dictionary
                // returned by RequestRealtimeV2.
                var merged = optionFields is null
                    ? new Dictionary<QuoteField, object>()
                    : new Dictionary<QuoteField, object>(optionFields);

                if (targetMap.TryGetValue(security, out var targetSecurity)
                    && Security.IsGood(targetSecurity)
                    && targetData.TryGetValue(targetSecurity, out var underlyingFields)
                    && underlyingFields.TryGetValue(QuoteFields.latest, out var latest))
                {
                    // latest comes from the mapped target and overwrites any latest value among
                    // the option's own fields.
                    merged[QuoteFields.latest] = latest;
                }

                lock (_fieldCacheLock)
                {
                    // Every requested security is cached, even one with no data, so later batches
                    // reuse it instead of asking again; after an exception, securities not yet
                    // reached are neither cached nor returned.
                    _fieldCache[security] = merged;
                }
                fieldDic[security] = merged;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchDataManager] 请求期权行情字段失败: {ex}");
        }

        return fieldDic;
    }

    /// <summary>
    /// 刷新缓存合约的实时字段（持仓量/成交额/成交笔数），节流 5 秒一次。
    /// </summary>
    public async Task<bool> UpdateRealQuoteFieldsAsync()
    {
        // The throttle is checked first; the timestamp it uses is set only at the end, after a
        // request has been tried.
        if ((DateTime.UtcNow - _lastRealQuoteUtc).TotalMilliseconds < RealQuoteRefreshThrottleMs)
        {
            return false;
        }

        var securities = OptionSecurities.ToList();
        if (securities.Count == 0)
        {
            return false;
        }

        var refreshed = false;
        try
        {
            // Asks only for position, transaction amount and transaction count, for every security
            // seen so far.
            var dic = await _quoteCore.RequestRealtimeV2(securities, RealOptionQuoteFields);
            if (dic.data.Count > 0)
            {
                refreshed = true;
                lock (_fieldCacheLock)
                {
                    foreach (var kvp in dic.data)
                    {
                        // Only securities already in the field cache are updated, and only the
                        // returned fields are overwritten; other cached values such as latest stay
                        // as they were.
                        if (_fieldCache.TryGetValue(kvp.Key, out var cached))
                        {
                            foreach (var f in kvp.Value)
                            {
                                cached[f.Key] = f.Value;
                            }
                        }
                    }
                }
                foreach (var model in AllOptionWatchDataCacheDic.Values)
                {
                    // Called on every cached model after the shared field dictionaries have
                    // changed.
                    model.UpdateFieldsValue();
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[OptionWatchDataManager] 刷新实时字段失败: {ex}");
        }

        // Set even when the request failed or returned nothing, so a failure also waits 5000 ms
        // before the next try.
        _lastRealQuoteUtc = DateTime.UtcNow;
        return refreshed;
    }

    // ---------------------------------------------------------------
    // 异动判定
    // ---------------------------------------------------------------

    /// <summary>
    /// 全量缓存条目经阈值（见 <see cref="OptionWatchSettings"/>）筛选后的列表。
    /// 供实时区按设置筛选展示（修改阈值设置后实时区随之更新）。
    /// </summary>
    public List<OptionWatchAssistItemModel> GetThresholdFilteredModels()
    {
        // Settings are read at call time, so changing thresholds changes the result without
        // touching the cache.
        return AllOptionWatchDataCacheDic.Values.Where(PassesDetectionThreshold).ToList();
    }

    /// <summary>用户可配置的阈值判定总入口（见 <see cref="OptionWatchSettings"/>）。</summary>
    /// <remarks>
    /// 大手买入/卖出：默认以 <c>OpenVol</c> 与倍数比较；按手数判定时改用 <c>TransactionAmount</c> 与手数比较。
    /// 急速买入/卖出：<c>TransactionAmount</c> 除以 100 取绝对值后与左右侧门槛比较。
    /// 缺失值（NaN）一律放行。
    /// </remarks>
    public bool PassesDetectionThreshold(OptionWatchAssistItemModel model)
    {
        var s = OptionWatchSettingsManager.Current;
        switch (model.UnusualName)
        {
            case WatchAssistKey.BigBuy:
                return PassBig(model, s.BigBuyUseHand, s.BigBuyHand, s.BigBuyMultiple);
            case WatchAssistKey.BigSell:
                return PassBig(model, s.BigSellUseHand, s.BigSellHand, s.BigSellMultiple);
            case WatchAssistKey.RiseQuickly:
                return PassRiseFall(model, s.RiseLeft, s.RiseRight);
            case WatchAssistKey.FallQuickly:
                return PassRiseFall(model, s.FallLeft, s.FallRight);
            // Kinds other than the four handled ones pass unfiltered.
            default:
                return true;
        }
    }

    private static bool PassBig(OptionWatchAssistItemModel model, bool useHand, double hand, double multiple)
    {
        if (useHand)
        {
            // NaN means the field was missing or unparsable in the event, and such an item passes.
            return double.IsNaN(model.TransactionAmount) || model.TransactionAmount >= hand;
        }
        return double.IsNaN(model.OpenVol) || model.OpenVol >= multiple;
    }

    private static bool PassRiseFall(OptionWatchAssistItemModel model, double left, double right)
    {
        if (double.IsNaN(model.TransactionAmount))
        {
            return true;
        }
        // The compared figure is the absolute value of TransactionAmount divided by 100; for -250
        // it is 2.5.
        var amount = Math.Abs(model.TransactionAmount / 100.0);
        // A right value above 1 removes the upper bound. Example with amount 2.5: left 2 and right
        // 0.5 fails, left 2 and right 3 passes, and left 3 fails whatever right is.
        return left <= amount && (right > 1 || right >= amount);
    }

    // ---------------------------------------------------------------
    // 内部辅助
    // ---------------------------------------------------------------

    private void InitTimeCursors()
    {
        _requestEndTimeDic.Clear();
        // The starting cursor is server time plus one minute, in the legacy microsecond unit that
        // RequestMarketAsync sends as its request time.
        var endTimestamp = TimeHelper.ToLegacyUnixMicroseconds(DateTimeService.ServerTime.AddMinutes(1));
        foreach (var market in OptionMarketsList)
        {
            var timeLine = new WatchAssistRequestTimeLine();
            // Each timeline starts with one range, and RequestMarketAsync reads that range's
            // EndTime as the cursor.
            timeLine.RequestTimeRangeList.Add(new RequestTimeRange { StartTime = -1, EndTime = endTimestamp });
            _requestEndTimeDic[market] = timeLine;
        }
        IsCanRequestForward = true;
    }

    private void AddOptionSecurity(Security security)
    {
        lock (_securitiesLock)
        {
            // Contains keeps each security in the list once.
            if (!_optionSecurities.Contains(security))
            {
                _optionSecurities.Add(security);
            }
        }
    }

    private void NotifySubscribers(IReadOnlyDictionary<long, OptionWatchAssistItemModel>? added)
    {
        List<Action<IReadOnlyDictionary<long, OptionWatchAssistItemModel>>> subscribers;
        lock (_subscriberLock)
        {
            // Subscribers are copied under the lock and called outside it, so a callback may add
            // or remove subscribers, and one throwing callback does not stop the rest.
            subscribers = _subscribers.ToList();
        }
        foreach (var subscriber in subscribers)
        {
            try
            {
                // History paths pass null here; the push path passes a snapshot of new items.
                subscriber(added!);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionWatchDataManager] 通知订阅者失败: {ex}");
            }
        }
    }

    /// <summary>
    /// 构造异动条目并过滤（合约详情走 RequestRealtimeV2，这里直接使用强类型 Security）。
    /// </summary>
    private static bool TryCreateWatchAssistItem(Security security, Dictionary<QuoteField, object> fields, out WatchAssistItemDataModel? item)
    {
        item = null;

        // Events are rejected in this order: bad or non-option security, missing or unparsable
        // timestamp, unknown unusual_type, then missing or zero unusual_color.
        if (!Security.IsGood(security) || !security.Market.IsOption())
        {
            return false;
        }

        if (!TryGetLong(fields, QuoteFields.TimeStamp, out var timestamp))
        {
            return false;
        }

        if (!TryGetInt(fields, QuoteFields.unusual_type, out var type)
            || !UnusualIdMap.TryGetValue(type, out var unusualName))
        {
            return false;
        }

        if (!TryGetInt(fields, QuoteFields.unusual_color, out var colorCode) || colorCode == 0)
        {
            return false;
        }

        // The numeric fields are optional: GetDouble yields NaN when they are absent, and the
        // threshold checks let NaN pass.
        item = new WatchAssistItemDataModel
        {
            Timestamp = timestamp,
            Time = TimeHelper.FromLegacyUnixMicroseconds(timestamp),
            UnusualName = unusualName,
            FullCode = security.ToString(),
            UnusualColor = colorCode,
            TransactionCount = GetDouble(fields, QuoteFields.transaction_count),
            TransactionAmount = GetDouble(fields, QuoteFields.transaction_amount),
            OpenVol = GetDouble(fields, QuoteFields.open_vol),
            Security = security,
        };
        return true;
    }

    private static bool TryGetLong(Dictionary<QuoteField, object> fields, QuoteField field, out long value)
    {
        value = 0;
        if (!fields.TryGetValue(field, out var raw))
        {
            return false;
        }
        // Values are parsed from their string form, so any boxed integer type works; a fractional
        // value such as 12.5 fails long parsing and the event is rejected.
        return long.TryParse(raw?.ToString(), out value);
    }

    private static bool TryGetInt(Dictionary<QuoteField, object> fields, QuoteField field, out int value)
    {
        value = 0;
        if (!fields.TryGetValue(field, out var raw))
        {
            return false;
        }
        return int.TryParse(raw?.ToString(), out value);
    }

    private static double GetDouble(Dictionary<QuoteField, object> fields, QuoteField field)
    {
        if (!fields.TryGetValue(field, out var raw) || !double.TryParse(raw?.ToString(), out var value))
        {
            // NaN marks a missing or unparsable value, kept distinct from a real zero.
            return double.NaN;
        }
        return value;
    }
}
