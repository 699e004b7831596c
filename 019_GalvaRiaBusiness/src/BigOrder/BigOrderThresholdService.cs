/*
 * Works out, per security, the trade volume at which an order counts as big.
 * ResolveDefaultThresholdAsync checks a cache keyed by market and code. On a miss it takes a
 * single-slot semaphore, checks again, then asks the quote core for one daily candle with trade
 * count and total volume. The average trade size times DefaultGlobalRatio becomes the threshold;
 * unusable data or a failed request falls back to DefaultThreshold. The result is cached until
 * ClearCache runs. BigOrderThresholdRule holds one threshold and classifies volumes against it.
 */
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Business.BigOrder;

public sealed class BigOrderThresholdRule
{
    public const double DefaultGlobalRatio = 5d;
    public const double DefaultThreshold = 5d;

    public double Threshold { get; private set; }

    public BigOrderThresholdRule(double threshold = DefaultThreshold)
    {
        Threshold = NormalizeThreshold(threshold);
    }

    public void SetThreshold(double threshold)
    {
        Threshold = NormalizeThreshold(threshold);
    }

    public bool IsBig(double volume)
    {
        // NaN is never big, and the test is inclusive: with threshold 5, a volume of exactly 5
        // counts.
        return !double.IsNaN(volume) && volume >= Threshold;
    }

    public static double NormalizeThreshold(double threshold)
    {
        // NaN, zero and negative inputs all become DefaultThreshold, so a stored threshold is
        // never zero, negative or NaN.
        return double.IsNaN(threshold) || threshold <= 0d ? DefaultThreshold : threshold;
    }
}

public sealed class BigOrderThresholdService
{
    public static BigOrderThresholdService Instance { get; } = new BigOrderThresholdService();

    private static readonly IReadOnlyList<QuoteField> PreviousDayAverageFields =
    [
        QuoteFields.transaction_count,
        QuoteFields.transaction_volume
    ];

    private readonly ConcurrentDictionary<string, double> _thresholdCache = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private BigOrderThresholdService()
    {
    }

    public void ClearCache()
    {
        _thresholdCache.Clear();
    }

    public async Task<double> ResolveDefaultThresholdAsync(Security security, CancellationToken cancellationToken = default)
    {
        if (Security.IsNullOrBad(security))
        {
            return BigOrderThresholdRule.DefaultThreshold;
        }

        var cacheKey = BuildCacheKey(security);
        if (_thresholdCache.TryGetValue(cacheKey, out var cachedThreshold))
        {
            return cachedThreshold;
        }

        // Only one request runs at a time across all securities. A waiter that finds its key
        // filled by the previous holder returns without a second request.
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            if (_thresholdCache.TryGetValue(cacheKey, out cachedThreshold))
            {
                return cachedThreshold;
            }

            var threshold = await RequestDefaultThresholdAsync(security, cancellationToken);
            // Fallback values are cached too, so a failed lookup is not retried for this key until
            // ClearCache.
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
            var quoteCore = ServiceLocator.TryGetService<IQuoteDataCore>();
            if (quoteCore == null)
            {
                LogHelper.Quote.LogError("[BigOrderThreshold] IQuoteDataCore is not registered.");
                return BigOrderThresholdRule.DefaultThreshold;
            }

            var response = await quoteCore.RequestCandleV2(
                security,
                Periods.day,
                count: 1,
                end_time: "0",
                fields: PreviousDayAverageFields,
                rights_args: new RightArgs { Status = RightStatus.Backward });
            cancellationToken.ThrowIfCancellationRequested();

            if (TryResolvePreviousDayAverageVolume(response, out var averageVolume))
            {
                // Example: total volume 1,000,000 over 2,000 trades averages 500, giving threshold
                // 2,500.
                return BigOrderThresholdRule.NormalizeThreshold(averageVolume * BigOrderThresholdRule.DefaultGlobalRatio);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the caller's cache write, so a cancelled lookup leaves no entry.
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[BigOrderThreshold] Resolve previous day average volume failed: {ex}");
        }

        return BigOrderThresholdRule.DefaultThreshold;
    }

    public static bool TryResolvePreviousDayAverageVolume(ICandleReplyData? reply, out int averageVolume)
    {
        averageVolume = 0;
        if (reply?.data == null || reply.data.Count == 0)
        {
            return false;
        }

        var row = reply.data[0];
        if (!row.TryGetValue(QuoteFields.transaction_count, out var countValue)
            || !row.TryGetValue(QuoteFields.transaction_volume, out var totalVolumeValue))
        {
            return false;
        }

        var transactionCount = countValue.ValueAsInt32();
        var totalVolume = totalVolumeValue.ValueAsInt64();
        // Division truncates toward zero. With no trades the average is DefaultThreshold (5),
        // which still returns true, so the caller's threshold becomes 25.
        averageVolume = transactionCount > 0
            ? (int)(totalVolume / transactionCount)
            : (int)BigOrderThresholdRule.DefaultThreshold;
        return averageVolume > 0;
    }

    private static string BuildCacheKey(Security security)
    {
        // Market is part of the key, so the same code in two markets is cached separately.
        return $"{security.Market}:{security.Code}";
    }

}
