/*
 * Caches one snapshot task per security so repeated and concurrent requests share a single
 * quote-server load. GetAsync returns a reusable entry or stores a new pending task and starts
 * CompleteLoadAsync without awaiting it. LoadAsync fetches trend and realtime data concurrently
 * and merges them. When the load finishes, OnLoadCompleted gives the entry an expiry, 30 seconds
 * with trend points or 60 without, or removes it if the load failed or returned no trend data.
 * Every read and write of the dictionary and of entry expiries happens under Gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Model;
using GalvaRia.Widgets.Chart;

namespace GalvaRia.Widgets.MiniTrend;

internal static class MiniTrendSnapshotCache
{
    private static readonly Lock Gate = new();
    private static readonly Dictionary<Security, Entry> Entries = [];
    private static readonly TimeSpan TrendTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan EmptyTrendTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Pruning runs only once this many entries exist and removes only expired ones; entries still
    /// loading have no expiry and are never pruned.
    /// </summary>
    private const int PruneThreshold = 256;

    public static Task<MiniTrendSnapshot> GetAsync(IQuoteDataCore quoteCore, Security security)
    {
        var now = DateTime.UtcNow;

        TaskCompletionSource<MiniTrendSnapshot> completion;
        lock (Gate)
        {
            if (Entries.TryGetValue(security, out var entry) && entry.IsReusable(now))
                return entry.Task;

            if (Entries.Count >= PruneThreshold)
                PruneExpired(now);

            // Insert the placeholder before starting the load so concurrent
            // callers share the in-flight request instead of each sending
            // their own.
            completion = new TaskCompletionSource<MiniTrendSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
            Entries[security] = new Entry(completion.Task);
        }

        // Exceptions from the load are caught in CompleteLoadAsync and surface through the
        // returned task.
        _ = CompleteLoadAsync(quoteCore, security, completion);

        return completion.Task;
    }

    /// <summary>
    /// The task completes before OnLoadCompleted runs. In that window a caller can receive the
    /// finished task if it is cacheable, and a failed one makes GetAsync start a new load.
    /// </summary>
    private static async Task CompleteLoadAsync(IQuoteDataCore quoteCore,
                                                Security security,
                                                TaskCompletionSource<MiniTrendSnapshot> completion)
    {
        try
        {
            completion.SetResult(await LoadAsync(quoteCore, security).ConfigureAwait(false));
        }
        catch (Exception exception)
        {
            completion.SetException(exception);
        }

        OnLoadCompleted(security, completion.Task);
    }

    /// <summary>
    /// Removed securities load afresh on the next GetAsync, and a load still running for them is
    /// ignored when it finishes.
    /// </summary>
    public static void Invalidate(IEnumerable<Security> securities)
    {
        lock (Gate)
        {
            foreach (var security in securities)
                Entries.Remove(security);
        }
    }

    private static async Task<MiniTrendSnapshot> LoadAsync(IQuoteDataCore quoteCore, Security security)
    {
        var trendFields = TrendChartWidget.BuildTrendRequestFields(security);
        var realtimeFields = TrendChartWidget.BuildRealtimeRequestFields(security);
        // Both requests start before either is awaited so they run in parallel. A trend failure
        // faults the snapshot, while realtime failures are swallowed.
        var trendTask = quoteCore.RequestTrendSnapshotV2(security, "0", trendFields);
        var realtimeTask = RequestRealtimeValuesAsync(quoteCore, security, realtimeFields);

        var reply = await trendTask.ConfigureAwait(false);
        var realtimeValues = await realtimeTask.ConfigureAwait(false);

        // Fold realtime values into the trend reply's data_ex.
        if (reply != null && realtimeValues != null)
            reply.data_ex = realtimeValues.ConvertToFieldValueDic();

        return new MiniTrendSnapshot(reply, realtimeValues);
    }

    private static async Task<Dictionary<QuoteField, object>?> RequestRealtimeValuesAsync(IQuoteDataCore quoteCore,
                                                                                         Security security,
                                                                                         HashSet<QuoteField> realtimeFields)
    {
        try
        {
            var realtimeReply = await quoteCore.RequestRealtimeV2(security, realtimeFields).ConfigureAwait(false);
            return realtimeReply?.data != null && realtimeReply.data.TryGetValue(security, out var values)
                ? values
                : null;
        }
        catch
        {
            // Realtime is best-effort; on failure fall back to trend-only data.
            return null;
        }
    }

    private static bool IsCacheable(Task<MiniTrendSnapshot> task)
    {
        // Only a successful load with a non-null trend data collection is kept; an empty
        // collection is still cached, with the longer TTL.
        return task.Status == TaskStatus.RanToCompletion
               && task.Result.Trend?.data is not null;
    }

    private static void OnLoadCompleted(Security security, Task<MiniTrendSnapshot> completed)
    {
        lock (Gate)
        {
            // The entry may have been invalidated or replaced by a newer load, so only the entry
            // holding this exact task is updated.
            if (!Entries.TryGetValue(security, out var entry) || !ReferenceEquals(entry.Task, completed))
                return;

            if (!IsCacheable(completed))
            {
                Entries.Remove(security);
                return;
            }

            entry.MarkCompleted(DateTime.UtcNow, completed.Result.HasTrendPoints ? TrendTtl : EmptyTrendTtl);
        }
    }

    private static void PruneExpired(DateTime now)
    {
        var expired = Entries
            .Where(pair => pair.Value.IsExpired(now))
            .Select(pair => pair.Key)
            .ToList();

        foreach (var security in expired)
            Entries.Remove(security);
    }

    private sealed class Entry
    {
        public Entry(Task<MiniTrendSnapshot> task)
        {
            Task = task;
        }

        public Task<MiniTrendSnapshot> Task { get; }

        public bool IsReusable(DateTime now)
            => !Task.IsCompleted || IsCacheable(Task) && !IsExpired(now);

        public bool IsExpired(DateTime now)
            => _expiresUtc.HasValue && now >= _expiresUtc.Value;

        public void MarkCompleted(DateTime now, TimeSpan ttl)
        {
            _expiresUtc = now + ttl;
        }

        private DateTime? _expiresUtc;
    }
}

/// <summary>
/// Pairs the trend reply with the realtime values, either of which may be null; HasTrendPoints
/// needs non-empty trend data.
/// </summary>
internal sealed record MiniTrendSnapshot(ITrendReplyData? Trend,
                                        Dictionary<QuoteField, object>? RealtimeValues)
{
    public bool HasTrendPoints => Trend?.data is { Count: > 0 };
}
