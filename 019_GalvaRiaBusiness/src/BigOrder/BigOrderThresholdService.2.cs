/*
 * Finds a default big-order threshold for each security. It divides the previous day's transaction
 * volume by its transaction count, multiplies by five, and passes the result to
 * BigOrderThresholdRule for normalizing. Results are cached by market and code until ClearCache.
 * One semaphore covers all securities, so cache misses are fetched one at a time. A bad security,
 * a missing service, or unusable data gives 5, and cancellation reaches the caller.
 */
using System.Collections.Concurrent;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.BigOrder;

public sealed class BigOrderThresholdService
{
    public static BigOrderThresholdService Instance { get; } = new();

    /// <summary>
    /// Only the two fields needed for the average are requested.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> PreviousDayAverageFields =
    [
        QuoteFields.transaction_count,
        QuoteFields.transaction_volume
    ];

    private readonly ConcurrentDictionary<string, double> _thresholdCache =
        new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private BigOrderThresholdService()
    {
    }

    public void ClearCache()
    {
        _thresholdCache.Clear();
    }

    public async Task<double> ResolveDefaultThresholdAsync(
        Security security,
        CancellationToken cancellationToken = default)
    {
        if (Security.IsNullOrBad(security))
        {
            // Returned without caching.
            return 5;
        }

        var cacheKey = BuildCacheKey(security);

        double cachedThreshold;
        if (_thresholdCache.TryGetValue(cacheKey, out cachedThreshold))
        {
            return cachedThreshold;
        }

        // One lock covers every key, so a slow request for one security delays misses for all
        // others.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // 双重检查锁：等待锁时可能已被其他线程填充
            if (_thresholdCache.TryGetValue(cacheKey, out cachedThreshold))
            {
                return cachedThreshold;
            }

            var threshold = await RequestDefaultThresholdAsync(security, cancellationToken);
            // The fallback 5 is cached too, so a failed lookup is not retried until ClearCache.
            _thresholdCache[cacheKey] = threshold;
            return threshold;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private static async Task<double> RequestDefaultThresholdAsync(
        Security security,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var quoteDataService = ServiceLocator.TryGetService<IQuoteDataCore>();
            if (quoteDataService is null)
            {
                LogHelper.Quote.LogError("[BigOrderThreshold] IQuoteDataCore is not registered.");
                return 5;
            }

            var result = await quoteDataService.RequestCandleV2(
                security,
                Periods.day,
                1,
                "0",
                PreviousDayAverageFields,
                new RightArgs { Status = RightStatus.None });
            cancellationToken.ThrowIfCancellationRequested();

            if (TryResolvePreviousDayAverageVolume(result, out var previousDayAverageVolume))
            {
                // Example: an average of 120 gives 600 before normalizing.
                return BigOrderThresholdRule.NormalizeThreshold(previousDayAverageVolume * 5d);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller sees the cancellation and nothing gets cached.
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[BigOrderThreshold] Resolve previous day average volume failed: {ex}");
        }

        return 5;
    }

    public static bool TryResolvePreviousDayAverageVolume(
        ICandleReplyData? reply,
        out int averageVolume)
    {
        averageVolume = 0;

        if (reply?.data is null || reply.data.Count == 0)
        {
            return false;
        }

        // Only the first row is read.
        var row = reply.data[0];
        if (!row.TryGetValue(QuoteFields.transaction_count, out var transactionCountValue) ||
            !row.TryGetValue(QuoteFields.transaction_volume, out var transactionVolumeValue))
        {
            return false;
        }

        var transactionCount = transactionCountValue.ValueAsInt32();
        var transactionVolume = transactionVolumeValue.ValueAsInt64();
        // Integer division, e.g. volume 1000 and count 8 give 125; a count of 0 gives 5; volume 3
        // and count 8 give 0, so the method returns false.
        averageVolume = transactionCount > 0
            ? (int)(transactionVolume / transactionCount)
            : 5;
        return averageVolume > 0;
    }

    private static string BuildCacheKey(Security security)
    {
        // Keys look like "market:code", compared ordinally.
        return $"{security.Market}:{security.Code}";
    }
}
