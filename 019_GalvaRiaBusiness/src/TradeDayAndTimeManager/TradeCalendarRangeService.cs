/*
 * Fetches the trade dates of one security over an inclusive date range and caches the outcome per
 * market, code, start and end. GetTradeDatesAsync checks its input and returns an unexpired cached
 * result if there is one. Otherwise it joins or starts a single shared fetch for that key through
 * a Lazy task held in _inflight. FetchAndParseAsync calls the injected fetch delegate, which by
 * default is an HTTP GET, and turns the reply, a bad payload or an exception into a
 * TradeCalendarRangeResult instead of throwing. Successful results are kept for 12 hours and
 * failures for 3 seconds, and TrimCache bounds the cache before each store.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Business.TradeDayAndTimeManager;

/// <summary>
/// 交易日范围查询服务。
/// 按 Security + Range 的精确业务语义做缓存：
/// 命中= 缓存未过期；去重 = 相同 Key 只允许一个请求飞行。
/// </summary>
internal sealed class TradeCalendarRangeService
{
    /// <summary>
    /// Timeout in milliseconds, passed to HttpHelper by FetchFromServerAsync.
    /// </summary>
    private const int RequestTimeoutMilliseconds = 3000;
    /// <summary>
    /// Once the cache reaches this count, TrimCache evicts entries so that the next store does not
    /// push it past the cap.
    /// </summary>
    private const int MaxCacheEntries = 256;
    /// <summary>
    /// Takes the security and eight-digit yyyyMMdd start and end strings and returns the raw reply
    /// text; the internal constructor lets a different source replace the HTTP fetch.
    /// </summary>
    private readonly Func<GalvaRia.Model.Security, string, string, Task<string>> _fetchAsync;

    private TradeCalendarRangeService()
        : this(FetchFromServerAsync)
    {
    }

    // ---------- 缓存数据结构 ----------

    private sealed record TradeCalendarRangeKey(
        string Market,
        string Code,
        DateOnly StartDate,
        DateOnly EndDate);

    /// <summary>
    /// Completed results with their expiry time; failures are stored here too, under the short TTL.
    /// </summary>
    private readonly ConcurrentDictionary<TradeCalendarRangeKey, TradeCalendarCacheEntry> _cache = new();
    /// <summary>
    /// Holds one shared Lazy task per key only while its fetch is running, so concurrent callers
    /// for the same key await the same task.
    /// </summary>
    private readonly ConcurrentDictionary<TradeCalendarRangeKey, Lazy<Task<TradeCalendarRangeResult>>> _inflight = new();

    private static readonly TimeSpan SuccessCacheDuration = TimeSpan.FromHours(12);
    /// <summary>
    /// A failed lookup repeated within 3 seconds returns the cached failure instead of calling the
    /// server again.
    /// </summary>
    private static readonly TimeSpan FailureCacheDuration = TimeSpan.FromSeconds(3);

    internal static TradeCalendarRangeService Instance { get; } = new();

    internal TradeCalendarRangeService(Func<GalvaRia.Model.Security, string, string, Task<string>> fetchAsync)
    {
        _fetchAsync = fetchAsync ?? throw new ArgumentNullException(nameof(fetchAsync));
    }

    private sealed record TradeCalendarCacheEntry(TradeCalendarRangeResult Result, DateTimeOffset ExpiresAt);

    // ---------- 公开入口 ----------

    /// <summary>
    /// 查询 [startDate, endDate] 范围内的交易日列表。
    /// 业务语义：
    /// - 不同 Security 之间不去重、不合并。
    /// - 不同 Range 之间不去重、不合并。
    /// - 相同 Security + Range 的并发请求合并为一次网络调用。
    /// - 有 TTL 的时间型缓存：命中期返回，过期自动清理并重查。
    /// </summary>
    internal async Task<TradeCalendarRangeResult> GetTradeDatesAsync(
        GalvaRia.Model.Security security,
        DateOnly startDate,
        DateOnly endDate)
    {
        if (!GalvaRia.Model.Security.IsGood(security))
        {
            throw new ArgumentException("交易日查询需要有效合约。", nameof(security));
        }

        if (endDate < startDate)
        {
            throw new ArgumentOutOfRangeException(nameof(endDate), "交易日查询结束日期不能早于开始日期。");
        }

        // The key holds the text of Market and Code, so securities whose text matches share an
        // entry through record value equality.
        var key = new TradeCalendarRangeKey(
            security.Market.ToString(),
            security.Code.ToString(),
            startDate,
            endDate);

        // 1) 缓存命中
        var now = DateTimeOffset.UtcNow;
        if (_cache.TryGetValue(key, out var entry))
        {
            // The comparison is strict, so an entry that expires exactly now counts as expired and
            // is fetched again.
            if (entry.ExpiresAt > now)
            {
                return entry.Result;
            }

            // 过期自动清理
            _cache.TryRemove(key, out _);
        }

        // 2) 并发去重：同 Key 只放一个飞行中的网络请求
        var pending = _inflight.GetOrAdd(
            key,
            _ => new Lazy<Task<TradeCalendarRangeResult>>(
                () => FetchAndParseAsync(security, startDate, endDate),
                LazyThreadSafetyMode.ExecutionAndPublication));

        // Under contention GetOrAdd may build extra Lazy objects, but only the stored one is
        // returned, and ExecutionAndPublication starts its fetch once.
        try
        {
            var result = await pending.Value;
            // A result with IsAvailable set lives 12 hours; any other result lives 3 seconds.
            var ttl = result.IsAvailable ? SuccessCacheDuration : FailureCacheDuration;

            // LRU-lite: 缓存满时剔除最老/已过期项
            TrimCache(DateTimeOffset.UtcNow);

            // Expiry is measured from when the fetch completed. Every caller that awaited the same
            // task writes the same result here.
            _cache[key] = new TradeCalendarCacheEntry(result, DateTimeOffset.UtcNow.Add(ttl));
            return result;
        }
        finally
        {
            // 3) 只移除自己持有的飞行条目，防止误杀他人
            if (_inflight.TryGetValue(key, out var currentPending) && ReferenceEquals(currentPending, pending))
            {
                // The reference check keeps a newer Lazy, added by a later caller after this one
                // was removed, from being dropped.
                _inflight.TryRemove(key, out _);
            }
        }
    }

    private async Task<TradeCalendarRangeResult> FetchAndParseAsync(
        GalvaRia.Model.Security security,
        DateOnly startDate,
        DateOnly endDate)
    {
        var start = startDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var end = endDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        try
        {
            var reply = await _fetchAsync(security, start, end);

            if (!TryParseTradeDates(reply, startDate, endDate, out var tradeDates))
            {
                return new TradeCalendarRangeResult(
                    false,
                    Array.Empty<string>(),
                    "交易日服务返回了无效数据。");
            }

            // An empty list after range filtering is treated as unavailable, so it is cached only
            // briefly.
            if (tradeDates.Count == 0)
            {
                return new TradeCalendarRangeResult(
                    false,
                    Array.Empty<string>(),
                    "交易日服务暂未提供所选月份的日期数据。");
            }

            return new TradeCalendarRangeResult(true, tradeDates, string.Empty);
        }
        catch (Exception ex)
        {
            // The exception is logged and turned into a failure result, so callers of
            // GetTradeDatesAsync see no fetch exceptions.
            LogHelper.Quote.LogError($"[TradeCalendarRangeService] request failed: security={security}, start={start}, end={end}, error={ex}");
            return new TradeCalendarRangeResult(
                false,
                Array.Empty<string>(),
                "交易日服务请求失败，请重试。");
        }
    }

    private static Task<string> FetchFromServerAsync(GalvaRia.Model.Security security, string startDate, string endDate)
    {
        return HttpHelper.GetStringAsync(
            HttpEndpoints.Resolve(
                UrlType.TradeDayAndTimeUrl,
                security.Code.ToString(),
                security.Market.ToString(),
                startDate,
                endDate),
            "application/x-www-form-urlencoded",
            RequestTimeoutMilliseconds);
    }

    // ---------- 缓存清理 / 解析工具 ----------

    private void TrimCache(DateTimeOffset now)
    {
        // Below the cap nothing is evicted.
        if (_cache.Count < MaxCacheEntries)
        {
            return;
        }

        // Expired entries are dropped first; ConcurrentDictionary allows removal while it is being
        // enumerated.
        foreach (var pair in _cache)
        {
            if (pair.Value.ExpiresAt <= now)
            {
                _cache.TryRemove(pair.Key, out _);
            }
        }

        // The overflow count leaves room for one new entry: with 256 unexpired entries, overflow
        // is 1, and the entry with the earliest expiry is removed.
        var overflow = Math.Max(0, _cache.Count - MaxCacheEntries + 1);
        // ToArray fixes the victims before removal. Because failure entries have short TTLs, they
        // sort first.
        foreach (var pair in _cache.OrderBy(static pair => pair.Value.ExpiresAt).Take(overflow).ToArray())
        {
            _cache.TryRemove(pair.Key, out _);
        }
    }

    /// <summary>
    /// Returns false only when the reply's shape is wrong; entries that do not parse or fall
    /// outside the range are dropped without failing.
    /// </summary>
    internal static bool TryParseTradeDates(string? reply, DateOnly startDate, DateOnly endDate, out IReadOnlyList<string> tradeDates)
    {
        tradeDates = Array.Empty<string>();

        if (JsonHelper.ParseObject(reply ?? string.Empty) is not JsonObject root
            || root["status_code"]?.ToString() != "0"
            || root["data"] is not JsonObject data
            || data["trade_dates"] is not JsonArray values)
        {
            return false;
        }

        // For example, an entry listed twice, one unparseable entry and one outside the range
        // produce a single copy, sorted ascending and formatted again as yyyyMMdd.
        tradeDates = values
            .Select(static node => node?.ToString() ?? string.Empty)
            .Select(static value => DateOnly.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? parsed
                : (DateOnly?)null)
            .Where(date => date.HasValue && date.Value >= startDate && date.Value <= endDate)
            .Select(static date => date!.Value)
            .Distinct()
            .OrderBy(static date => date)
            .Select(static date => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture))
            .ToArray();

        return true;
    }
}

/// <summary>
/// Message is empty on success and holds a user-facing reason otherwise, and TradeDates is empty
/// when IsAvailable is false.
/// </summary>
internal sealed record TradeCalendarRangeResult(
    bool IsAvailable,
    IReadOnlyList<string> TradeDates,
    string Message);
