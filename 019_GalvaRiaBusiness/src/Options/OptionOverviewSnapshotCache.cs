/*
 * Read hands back whatever is cached and may start one background refresh. That refresh can push
 * partial values through Publish before it returns the final value. Failures back off for longer
 * and longer, while a cancellation makes the next refresh due at once. Every piece of state is
 * read and written under one lock.
 */
using GalvaRia.Logging;

namespace GalvaRia.Business.Options;

/// <summary>
/// Stale-while-revalidate ownership for overview data which is expensive and
/// rate-limited to obtain. Callers receive the previous snapshot immediately;
/// the cache owns one background refresh at a time and invalidates by revision.
/// </summary>
internal sealed class OptionOverviewSnapshotCache<T>(TimeProvider? timeProvider = null)
    where T : class
{
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
    private const int PendingPollMs = 250;
    private readonly object _gate = new();
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private T? _value;
    private DateTimeOffset _publishedAt;
    private DateTimeOffset _nextRefresh;
    private bool _refreshing;
    private int _failures;
    private long _revision;
    private string? _error;

    internal CacheRead Read(bool active,
        Func<Action<T>, Task<T>> refresh)
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // The flag is checked and set under the lock, so only one refresh runs at a time.
            // Inactive readers never start a refresh.
            if (active && !_refreshing && now >= _nextRefresh)
            {
                _refreshing = true;
                _error = null;
                // The task is not awaited here; RefreshAsync handles its own exceptions.
                Task.Run(() => RefreshAsync(refresh));
            }

            // This is the hint for when to poll next. It is 250 ms while a refresh is running.
            // Otherwise it is the time left until the next refresh, clamped to between 1 s and 20
            // min.
            var wait = _refreshing
                ? PendingPollMs
                : (int)Math.Clamp((_nextRefresh - now).TotalMilliseconds,
                    1_000, RefreshInterval.TotalMilliseconds * 4);
            // A snapshot counts as stale only when one exists and it is at least five minutes old
            // or the last refresh failed.
            return new(_value, _revision, _refreshing,
                _value is not null &&
                (now - _publishedAt >= RefreshInterval || _error is not null),
                wait, _error);
        }
    }

    internal T? Peek()
    {
        lock (_gate) return _value;
    }

    private void Publish(T value)
    {
        lock (_gate)
        {
            _value = value;
            _publishedAt = _time.GetUtcNow();
            _revision++;
        }
    }

    private async Task RefreshAsync(Func<Action<T>, Task<T>> refresh)
    {
        try
        {
            var value = await refresh(Publish).ConfigureAwait(false);
            lock (_gate)
            {
                // If the final value is the same instance already passed to Publish, its timestamp
                // and revision stay as they are.
                if (!ReferenceEquals(_value, value))
                {
                    // A value not yet handed over through Publish is stamped with the current time.
                    _publishedAt = _time.GetUtcNow();
                    _value = value;
                    _revision++;
                }
                _failures = 0;
                _error = null;
                _nextRefresh = _time.GetUtcNow() + RefreshInterval;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation adds no backoff, so the next active read can retry at once.
            lock (_gate) _nextRefresh = _time.GetUtcNow();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn(
                $"[OptionMarketOverview] Refresh failed: {ex.Message}");
            lock (_gate)
            {
                _error = "本轮数据更新未完成，请稍后重试";
                // The failure count is capped at 3, so the delays run 5, 10 and then 20 minutes.
                _failures = Math.Min(_failures + 1, 3);
                _nextRefresh = _time.GetUtcNow() +
                    RefreshInterval * (1 << (_failures - 1));
            }
        }
        finally
        {
            // The flag is cleared after success or failure, so later reads can start a refresh
            // again.
            lock (_gate) _refreshing = false;
        }
    }

    internal sealed record CacheRead(T? Value, long Revision,
        bool IsRefreshing,
        bool IsStale, int NextRefreshMs, string? Error);
}
