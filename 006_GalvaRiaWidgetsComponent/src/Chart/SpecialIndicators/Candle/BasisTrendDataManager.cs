/*
 * Fetches and caches per-contract basis data for candle charts in two HTTP steps. First it loads
 * the contract's spot-index info list and keeps the item flagged with defaultValue "Y"; then it
 * queries the trend series using that item's spotIndexId. Both results are kept in
 * case-insensitive dictionaries keyed by the contract code and guarded by one lock, which wraps
 * only dictionary reads and writes and never an await. BuildSnapshot turns the trend rows into a
 * date-sorted map and adds the spot info's own close values for its trade date when the series
 * lacks that date. Invalidate drops one contract's entries or all of them.
 */
using System.Globalization;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;

/// <summary>
/// Candle attachment data source for basis summary and basis trend.
/// Cached by contract to reduce repeated requests while switching candle periods.
/// </summary>
public sealed class BasisTrendDataManager
{
    /// <summary>
    /// Lazy with its default mode builds exactly one instance even if the first accesses race, and
    /// the private constructor leaves Instance as the only way to reach it.
    /// </summary>
    private static readonly Lazy<BasisTrendDataManager> _instance = new(() => new BasisTrendDataManager());

    public static BasisTrendDataManager Instance => _instance.Value;

    private readonly object _syncRoot = new();
    private readonly Dictionary<string, BasisTrendSnapshot> _snapshotCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Spot info is cached apart from snapshots, so when a trend request fails and its snapshot is
    /// not cached, the next call repeats only the trend request.
    /// </summary>
    private readonly Dictionary<string, BasisQuoteInfoItemData> _spotInfoCache = new(StringComparer.OrdinalIgnoreCase);

    private BasisTrendDataManager()
    {
    }

    /// <summary>
    /// Returns null when the security is not good, its code is blank, or no default spot info can
    /// be loaded. Otherwise it returns a snapshot, which after a failed trend request may hold only
    /// the spot-info point. Cancellation surfaces as OperationCanceledException.
    /// </summary>
    public async Task<BasisTrendSnapshot?> GetBasisTrendAsync(Security? security, CancellationToken cancellationToken = default)
    {
        if (!Security.IsGood(security))
        {
            return null;
        }

        string contract = security!.Code.ToString();
        if (string.IsNullOrWhiteSpace(contract))
        {
            return null;
        }

        // The lock covers only the lookup, so the network calls below run without blocking other
        // callers.
        lock (_syncRoot)
        {
            if (_snapshotCache.TryGetValue(contract, out var cached))
            {
                return cached;
            }
        }

        var spotInfo = await GetOrLoadSpotInfoAsync(contract, cancellationToken);
        if (spotInfo is null)
        {
            return null;
        }

        // The requests are not given the token, so cancellation is observed only between and after
        // them.
        cancellationToken.ThrowIfCancellationRequested();

        var (snapshot, loaded) = await LoadTrendSnapshotAsync(contract, spotInfo, cancellationToken);
        // Only a load the server answered with data is cached, so it stays until Invalidate is
        // called; the empty snapshot built after a failed or rejected trend request is returned
        // but not cached, and the next call asks again.
        if (loaded)
        {
            lock (_syncRoot)
            {
                _snapshotCache[contract] = snapshot;
            }
        }

        return snapshot;
    }

    /// <summary>
    /// A null or not-good security clears both caches; otherwise only that contract's two entries
    /// are removed, and removing a missing key does nothing.
    /// </summary>
    public void Invalidate(Security? security = null)
    {
        lock (_syncRoot)
        {
            if (security is null || !Security.IsGood(security))
            {
                _snapshotCache.Clear();
                _spotInfoCache.Clear();
                return;
            }

            // The key is built as in GetBasisTrendAsync, so it matches the same cache entries.
            string contract = security.Code.ToString();
            _snapshotCache.Remove(contract);
            _spotInfoCache.Remove(contract);
        }
    }

    private async Task<BasisQuoteInfoItemData?> GetOrLoadSpotInfoAsync(string contract, CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            if (_spotInfoCache.TryGetValue(contract, out var cached))
            {
                return cached;
            }
        }

        // The token is not passed here; it is checked once the response has arrived.
        string jsonContent = await HttpHelper.GetStringAsync(
            HttpEndpoints.Resolve(UrlType.PositionBasisFieldUrl, contract),
            "application/x-www-form-urlencoded",
            4000);
        cancellationToken.ThrowIfCancellationRequested();

        // An empty body, a nonzero code, null data or no default item all return null without
        // caching, so the next call asks again.
        if (string.IsNullOrWhiteSpace(jsonContent))
        {
            return null;
        }

        BasisQuoteInfoResponse? response = JsonHelper.DeserializeObjectByString<BasisQuoteInfoResponse>(jsonContent);
        // For a null response, the comparison null != 0 is true, so the method returns before
        // response.data is read.
        if (response?.code != 0 || response.data is null)
        {
            return null;
        }

        // The first item whose defaultValue is "Y", in any letter case, wins, and later flagged
        // items are ignored.
        BasisQuoteInfoItemData? selected = null;
        foreach (var item in response.data)
        {
            if (string.Equals(item.defaultValue, "Y", StringComparison.OrdinalIgnoreCase))
            {
                selected = item;
                break;
            }
        }

        if (selected is null)
        {
            return null;
        }

        lock (_syncRoot)
        {
            _spotInfoCache[contract] = selected;
        }

        return selected;
    }

    /// <summary>
    /// Loaded is true only when the server answered with code 0 and non-null data. Any other
    /// exception is logged and yields a snapshot built from the spot info alone. The filter lets
    /// OperationCanceledException propagate to the caller.
    /// </summary>
    private static async Task<(BasisTrendSnapshot Snapshot, bool Loaded)> LoadTrendSnapshotAsync(
        string contract,
        BasisQuoteInfoItemData spotInfo,
        CancellationToken cancellationToken)
    {
        try
        {
            // This response is decoded with EncodingHelper.GbkEncoding; the spot-info request
            // passes no encoding.
            string jsonContent = await HttpHelper.GetStringAsync(
                HttpEndpoints.Resolve(UrlType.BasisDataQueryUrl, contract, spotInfo.spotIndexId),
                "application/x-www-form-urlencoded",
                4000,
                EncodingHelper.GbkEncoding);
            cancellationToken.ThrowIfCancellationRequested();

            BasisTrendResponse? response = JsonHelper.DeserializeObjectByString<BasisTrendResponse>(jsonContent);
            // An empty but non-null list still counts as loaded, so a snapshot without trend rows
            // can be cached.
            bool loaded = response?.code == 0 && response.data is not null;
            List<BasisTrendItemData> data =
                loaded
                    ? response!.data!
                    : [];

            return (BuildSnapshot(spotInfo, data), loaded);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogHelper.Quote.LogError($"[BasisTrendDataManager] LoadTrendSnapshot failed: {ex}");
            return (BuildSnapshot(spotInfo, []), false);
        }
    }

    private static BasisTrendSnapshot BuildSnapshot(
        BasisQuoteInfoItemData spotInfo,
        IReadOnlyList<BasisTrendItemData> trendItems)
    {
        // The sorted map keeps dates ascending, and a later row with the same date overwrites an
        // earlier one.
        SortedDictionary<DateTime, BasisTrendPoint> sortedValues = new();
        bool containsTodayValue = false;

        foreach (BasisTrendItemData item in trendItems)
        {
            if (!TryParseTrendDate(item.tranDate, out DateTime date))
            {
                continue;
            }

            // The raw strings are compared ordinally, so a row marks today only if its text equals
            // the spot tranDate exactly.
            if (string.Equals(item.tranDate, spotInfo.tranDate, StringComparison.Ordinal))
            {
                containsTodayValue = true;
            }

            sortedValues[date] = new BasisTrendPoint(
                item.closePrice,
                item.futuresConvertPrice,
                item.closeBasisValue,
                item.closeBasisRate);
        }

        // The spot point fills in only when its date parses and no row has that date. With an
        // empty trend list, the snapshot holds at most this one point.
        if (!containsTodayValue && TryParseTrendDate(spotInfo.tranDate, out DateTime todayDate) && !sortedValues.ContainsKey(todayDate))
        {
            sortedValues[todayDate] = new BasisTrendPoint(
                spotInfo.closePrice,
                spotInfo.futuresConvertPrice,
                spotInfo.closeBasisValue,
                spotInfo.closeBasisRate);
        }

        return new BasisTrendSnapshot(
            spotInfo.dataSource ?? string.Empty,
            sortedValues);
    }

    /// <summary>
    /// Only the exact pattern "yyyy.MM.dd" is accepted. DateTimeStyles.None rejects surrounding
    /// whitespace, and on failure the date is reset to default.
    /// </summary>
    private static bool TryParseTrendDate(string? rawDate, out DateTime date)
    {
        if (!string.IsNullOrWhiteSpace(rawDate) &&
            DateTime.TryParseExact(
                rawDate,
                "yyyy.MM.dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out date))
        {
            return true;
        }

        date = default;
        return false;
    }

    private sealed class BasisTrendResponse
    {
        public int code { get; set; }
        public List<BasisTrendItemData>? data { get; set; }
    }

    private sealed class BasisQuoteInfoResponse
    {
        public int code { get; set; }
        public List<BasisQuoteInfoItemData>? data { get; set; }
    }

    private sealed class BasisQuoteInfoItemData
    {
        public string? dataSource { get; set; }
        public string? tranDate { get; set; }
        public int spotIndexId { get; set; }
        public double futuresConvertPrice { get; set; }
        public double closePrice { get; set; }
        public double closeBasisValue { get; set; }
        public double closeBasisRate { get; set; }
        public string? defaultValue { get; set; }
    }

    private sealed class BasisTrendItemData
    {
        public string? tranDate { get; set; }
        public double futuresConvertPrice { get; set; }
        public double closePrice { get; set; }
        public double closeBasisValue { get; set; }
        public double closeBasisRate { get; set; }
    }

    /// <summary>
    /// The record exposes the SortedDictionary itself, so every caller given a cached snapshot for
    /// a contract shares that same map.
    /// </summary>
    public sealed record BasisTrendSnapshot(string SpotDataSource,
        SortedDictionary<DateTime, BasisTrendPoint> PointsByDate);

    public sealed record BasisTrendPoint(
        double ClosePrice,
        double FuturesConvertPrice,
        double CloseBasisValue,
        double CloseBasisRate);
}
