/*
 * Holds a time-ordered item cache guarded by a lock, together with bookkeeping for two kinds of
 * in-flight request (visible data and full data), each stamped with a generation number. A caller
 * creates a generation and begins a request with it. It later ends the request, which takes effect
 * only if the stamp still matches. InvalidatePendingRequests bumps the generation and clears both
 * flags, so IsRequestGenerationActive returns false for replies to older requests. Only the cache
 * methods take the lock; the request flags and the generation counter are read and written without
 * it.
 */
namespace GalvaRia.Widgets;

internal sealed class StreamingListDataController<TData>
{
    /// <summary>
    /// Sorted ascending by time key, because UpsertCacheItem inserts in order, so index 0 is the
    /// oldest entry.
    /// </summary>
    private readonly List<KeyValuePair<DateTime, TData>> _cachedItems = new();
    private readonly object _sync = new();
    private int _requestGeneration;

    public int RequestCount { get; set; }

    public bool IsRequestingVisibleData { get; set; }

    public bool IsRequestingFullData { get; set; }

    /// <summary>
    /// -1 means no visible-data request is tracked; FullDataRequestGeneration uses the same
    /// convention.
    /// </summary>
    public int VisibleDataRequestGeneration { get; set; } = -1;

    public int FullDataRequestGeneration { get; set; } = -1;

    public int GetCachedCount()
    {
        lock (_sync)
        {
            return _cachedItems.Count;
        }
    }

    public int ClampFirstIndex(int desiredFirstIndex, int rowCount)
    {
        lock (_sync)
        {
            // Clamps to the range 0 to count minus rows. For example, 30 items, 10 rows and a
            // desired index of 25 give 20; with 5 items the result is 0.
            return Math.Max(0, Math.Min(desiredFirstIndex, Math.Max(0, _cachedItems.Count - rowCount)));
        }
    }

    public List<KeyValuePair<DateTime, TData>> GetCachedItemsSnapshot()
    {
        lock (_sync)
        {
            // A copy taken under the lock, so callers can enumerate it while other threads insert.
            return _cachedItems.ToList();
        }
    }

    public DateTime GetOldestCachedTime()
    {
        lock (_sync)
        {
            // Returns default(DateTime) when the cache is empty.
            return _cachedItems.Count > 0 ? _cachedItems[0].Key : default;
        }
    }

    public KeyValuePair<DateTime, TData>? TryGetCachedItem(int index)
    {
        lock (_sync)
        {
            // An out-of-range index yields null rather than throwing.
            return index >= 0 && index < _cachedItems.Count ? _cachedItems[index] : null;
        }
    }

    /// <summary>
    /// Never replaces an entry. A binary search finds the first position whose key is strictly
    /// later, so an equal time goes after the existing entries. For example, keys [1,2,2,3] with a
    /// new 2 inserts at index 3.
    /// </summary>
    public void UpsertCacheItem(DateTime dateTime, TData data)
    {
        lock (_sync)
        {
            var item = new KeyValuePair<DateTime, TData>(dateTime, data);
            var left = 0;
            var right = _cachedItems.Count - 1;
            while (left <= right)
            {
                // Adding half the span to left avoids overflow from summing left and right.
                var middle = left + ((right - left) / 2);
                if (_cachedItems[middle].Key <= dateTime)
                {
                    left = middle + 1;
                }
                else
                {
                    right = middle - 1;
                }
            }

            _cachedItems.Insert(left, item);
        }
    }

    public void ClearCachedItems()
    {
        lock (_sync)
        {
            _cachedItems.Clear();
        }
    }

    public bool TryBeginVisibleDataRequest(int requestGeneration)
    {
        // Only one visible request runs at a time; a second begin returns false and keeps the
        // stored generation.
        if (IsRequestingVisibleData)
        {
            return false;
        }

        IsRequestingVisibleData = true;
        VisibleDataRequestGeneration = requestGeneration;
        return true;
    }

    public void EndVisibleDataRequest(int requestGeneration)
    {
        // An end carrying a different generation is ignored, so a superseded request cannot clear
        // the flag of the current one.
        if (VisibleDataRequestGeneration != requestGeneration)
        {
            return;
        }

        IsRequestingVisibleData = false;
        VisibleDataRequestGeneration = -1;
    }

    public bool TryBeginFullDataRequest(int requestGeneration)
    {
        if (IsRequestingFullData)
        {
            return false;
        }

        IsRequestingFullData = true;
        FullDataRequestGeneration = requestGeneration;
        return true;
    }

    public void EndFullDataRequest(int requestGeneration)
    {
        if (FullDataRequestGeneration != requestGeneration)
        {
            return;
        }

        IsRequestingFullData = false;
        FullDataRequestGeneration = -1;
    }

    public int CreateRequestGeneration()
    {
        // Pre-increment, so the first generation handed out is 1.
        return ++_requestGeneration;
    }

    public int CaptureRequestGeneration()
    {
        return _requestGeneration;
    }

    public bool IsRequestGenerationActive(int requestGeneration)
    {
        return requestGeneration == _requestGeneration;
    }

    public void InvalidatePendingRequests()
    {
        // After the bump, any previously captured generation fails IsRequestGenerationActive.
        ++_requestGeneration;
        IsRequestingFullData = false;
        IsRequestingVisibleData = false;
        FullDataRequestGeneration = -1;
        VisibleDataRequestGeneration = -1;
    }
}
