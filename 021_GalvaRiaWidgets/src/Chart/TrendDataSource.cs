/*
 * Holds the data behind an intraday price chart and keeps running statistics about it so callers
 * don't have to rescan the data. There are three stores. The first is one day's points, each
 * paired with a flat candle at the same index. The second is a date-keyed set of whole days that
 * switches the source into multi-day mode whenever it is non-empty. The third is a list of overlay
 * series for other securities. Single-day points arrive through LoadItems or ProcessRealtimeUpdate
 * and can be copied into the multi-day set. RestoreSingleTrendMode copies one stored day back and
 * then empties that set. Most mutations end by raising DataChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;

using Avalonia.Media;



namespace GalvaRia.Widgets.Chart;

public class TrendDataSource
{
    /// <summary>
    /// Kept in step with _pluginCandles: every path that adds, replaces or clears an item does the
    /// same to the candle at the same index, so both lists always have equal counts.
    /// </summary>
    private readonly List<TrendItem> _items = new List<TrendItem>(512);
    private readonly List<CandleItem> _pluginCandles = new List<CandleItem>(512);

    /// <summary>
    /// The single-day counters and max describe _items only; the multiple* ones describe the sum
    /// over every stored day and are kept correct by subtracting a replaced day's counts before
    /// adding the new ones.
    /// </summary>
    private int _averagePricePointCount;
    private int _multipleAveragePricePointCount;
    private int _leadBarPointCount;
    private int _multipleLeadBarPointCount;
    private double _maxAbsLeadBarValue;
    private double _multipleMaxAbsLeadBarValue;
    private readonly List<OverlayTrendData> _overlays = new List<OverlayTrendData>();

    /// <summary>
    /// Keys are always date-only values (callers pass dates through .Date), so two timestamps on
    /// the same day map to one entry.
    /// </summary>
    private readonly Dictionary<DateTime, List<TrendItem>> _multipleTrendDays = new Dictionary<DateTime, List<TrendItem>>();
    private readonly Dictionary<DateTime, double> _multipleTrendPreCloses = new Dictionary<DateTime, double>();
    /// <summary>
    /// These three caches are derived from _multipleTrendDays and are dropped together by
    /// InvalidateCombinedCache; any change to the stored days has to call it, or callers keep
    /// reading stale results.
    /// </summary>
    private List<DateTime>? _cachedSortedDates;
    private List<TrendItem>? _cachedCombinedMultiDayItems;
    private IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>>? _cachedMultipleTrendDays;

    /// <summary>
    /// Theme brush keys handed out by index; with five keys, index 5 wraps back to the first and
    /// index 7 gives the third.
    /// </summary>
    private static readonly string[] MultipleTrendColorKeys = new[]
    {
        "Brush.NewTrend3",
        "Brush.NewTrend1",
        "Brush.DataAveLine",
        "Brush.DataTrendLine",
        "Brush.NewTrend2"
    };

    public IReadOnlyList<TrendItem> Items => _items;

    public IReadOnlyList<CandleItem> PluginCandles => _pluginCandles;

    public IReadOnlyList<OverlayTrendData> Overlays => _overlays;

    public int Count => _items.Count;

    public Security Security { get; set; } = default!;

    public double PreClose { get; set; }

    public Period Period { get; set; } = Periods.trend;

    public double UpperLimit { get; set; } = double.NaN;

    public double LowerLimit { get; set; } = double.NaN;

    public DateTime? CurrentTrendDate { get; private set; }

    /// <summary>
    /// These three properties pick the multi-day statistics whenever any day is stored, and the
    /// single-day ones otherwise.
    /// </summary>
    public bool HasAveragePriceData => IsMultipleTrendMode ? _multipleAveragePricePointCount > 0 : _averagePricePointCount > 0;

    public bool HasLeadBarData => IsMultipleTrendMode ? _multipleLeadBarPointCount > 0 : _leadBarPointCount > 0;

    public double MaxAbsLeadBarValue => IsMultipleTrendMode ? _multipleMaxAbsLeadBarValue : _maxAbsLeadBarValue;

    public bool IsMultipleTrendMode => _multipleTrendDays.Count > 0;

    /// <summary>
    /// Built on first read and reused until invalidated; each value wraps the stored list rather
    /// than copying it.
    /// </summary>
    public IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>> MultipleTrendDays =>
        _cachedMultipleTrendDays ??= _multipleTrendDays.ToDictionary(
            kvp => kvp.Key,
            kvp => (IReadOnlyList<TrendItem>)kvp.Value.AsReadOnly());

    public IReadOnlyDictionary<DateTime, double> MultipleTrendPreCloses => _multipleTrendPreCloses;

    /// <summary>
    /// A brush that is not a solid-colour brush yields Transparent instead of a colour.
    /// </summary>
    public static Color GetMultipleTrendColor(int index) =>
        ResolveThemeColor(MultipleTrendColorKeys[index % MultipleTrendColorKeys.Length]);

    public static IBrush GetMultipleTrendBrush(int index)
    {
        string key = MultipleTrendColorKeys[index % MultipleTrendColorKeys.Length];
        return Themes.Brushes[key]!;
    }

    private static Color ResolveThemeColor(string brushKey)
    {
        var brush = Themes.Brushes[brushKey];
        return brush is ISolidColorBrush solid ? solid.Color : Colors.Transparent;
    }

    /// <summary>
    /// A null or empty list is ignored. The list is stored by reference, and an existing entry for
    /// the same date is replaced. For example, if the old day had 238 valid average prices and the
    /// new one has 241, the multi-day count changes by -238 and then +241. The max is rescanned in
    /// full because the replaced day may have held it.
    /// </summary>
    public void AddMultipleTrendDay(DateTime date, List<TrendItem> items, double preClose)
    {
        if (items == null || items.Count == 0)
            return;

        var d = date.Date;

        if (_multipleTrendDays.TryGetValue(d, out var oldItems))
        {
            _multipleAveragePricePointCount -= CountValidAveragePricePoints(oldItems);
            _multipleLeadBarPointCount -= CountValidLeadBarPoints(oldItems);
        }

        _multipleTrendDays[d] = items;

        _multipleAveragePricePointCount += CountValidAveragePricePoints(items);
        _multipleLeadBarPointCount += CountValidLeadBarPoints(items);
        RecalculateMultipleLeadBarMax();

        _multipleTrendPreCloses[d] = preClose;
        InvalidateCombinedCache();
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Applies the same per-day replacement as AddMultipleTrendDay for each entry, but rescans the
    /// max, invalidates caches and raises DataChanged only once at the end, and not at all when
    /// every entry was null or empty.
    /// </summary>
    public void AddMultipleTrendDays(IReadOnlyList<(DateTime Date, List<TrendItem> Items, double PreClose)> days)
    {
        if (days == null || days.Count == 0)
            return;

        bool anyChanged = false;
        foreach (var (date, items, preClose) in days)
        {
            if (items == null || items.Count == 0)
                continue;

            var d = date.Date;

            if (_multipleTrendDays.TryGetValue(d, out var oldItems))
            {
                _multipleAveragePricePointCount -= CountValidAveragePricePoints(oldItems);
                _multipleLeadBarPointCount -= CountValidLeadBarPoints(oldItems);
            }

            _multipleTrendDays[d] = items;

            _multipleAveragePricePointCount += CountValidAveragePricePoints(items);
            _multipleLeadBarPointCount += CountValidLeadBarPoints(items);
            _multipleTrendPreCloses[d] = preClose;
            anyChanged = true;
        }

        if (!anyChanged)
            return;

        RecalculateMultipleLeadBarMax();
        InvalidateCombinedCache();
        DataChanged?.Invoke();
    }

    public void AddTodayToMultipleTrend()
    {
        AddCurrentToMultipleTrend(DateTime.Today);
    }

    /// <summary>
    /// Snapshots the current single-day items under the given date and records that date as
    /// CurrentTrendDate so later syncs can find it. It adds the single-day counters instead of
    /// recounting, relying on them matching _items.
    /// </summary>
    public void AddCurrentToMultipleTrend(DateTime tradeDate)
    {
        if (_items.Count == 0)
            return;

        var d = tradeDate.Date;
        CurrentTrendDate = d;

        if (_multipleTrendDays.TryGetValue(d, out var oldItems))
        {
            _multipleAveragePricePointCount -= CountValidAveragePricePoints(oldItems);
            _multipleLeadBarPointCount -= CountValidLeadBarPoints(oldItems);
        }

        _multipleTrendDays[d] = _items.ToList();
        _multipleAveragePricePointCount += _averagePricePointCount;
        _multipleLeadBarPointCount += _leadBarPointCount;
        RecalculateMultipleLeadBarMax();

        _multipleTrendPreCloses[d] = PreClose;
        InvalidateCombinedCache();
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Refreshes the stored copy of the current day in place from _items. Nothing happens unless
    /// multi-day mode is on and CurrentTrendDate still has an entry. The max here only ever grows,
    /// and no DataChanged is raised.
    /// </summary>
    public void SyncCurrentToMultipleTrend()
    {
        if (!IsMultipleTrendMode || !CurrentTrendDate.HasValue)
            return;

        var d = CurrentTrendDate.Value.Date;
        if (!_multipleTrendDays.TryGetValue(d, out var oldItems))
            return;

        _multipleAveragePricePointCount -= CountValidAveragePricePoints(oldItems);
        _multipleLeadBarPointCount -= CountValidLeadBarPoints(oldItems);

        // The same list instance is refilled rather than replaced, so anything already holding
        // that day's list sees the new contents.
        oldItems.Clear();
        oldItems.AddRange(_items);

        _multipleAveragePricePointCount += _averagePricePointCount;
        _multipleLeadBarPointCount += _leadBarPointCount;
        foreach (var item in _items)
        {
            if (IsValidLeadBarValue(item.LeadBarValue))
                UpdateMultipleLeadBarMaxIncremental(Math.Abs(item.LeadBarValue));
        }
        InvalidateCombinedCache();
    }

    /// <summary>
    /// Besides the day itself and its pre-close, the same date is stripped from every overlay.
    /// </summary>
    public void RemoveMultipleTrendDay(DateTime date)
    {
        var d = date.Date;
        if (_multipleTrendDays.TryGetValue(d, out var items) && _multipleTrendDays.Remove(d))
        {
            _multipleAveragePricePointCount -= CountValidAveragePricePoints(items);
            _multipleLeadBarPointCount -= CountValidLeadBarPoints(items);
            RecalculateMultipleLeadBarMax();
            _multipleTrendPreCloses.Remove(d);
            RemoveOverlayTrendDay(d);
            InvalidateCombinedCache();
            DataChanged?.Invoke();
        }
    }

    /// <summary>
    /// CurrentTrendDate is left as it is; only ClearCurrentTrendDate or a security change resets
    /// it.
    /// </summary>
    public void ClearMultipleTrendDays()
    {
        _multipleTrendDays.Clear();
        _multipleTrendPreCloses.Clear();
        _multipleAveragePricePointCount = 0;
        _multipleLeadBarPointCount = 0;
        _multipleMaxAbsLeadBarValue = 0d;
        InvalidateCombinedCache();
        DataChanged?.Invoke();
    }

    public void ClearCurrentTrendDate()
    {
        CurrentTrendDate = null;
    }

    /// <summary>
    /// Only the single-day data is reset; PreClose, the limits, the multi-day set and overlays
    /// stay.
    /// </summary>
    public void ClearItems()
    {
        _items.Clear();
        _pluginCandles.Clear();
        _averagePricePointCount = 0;
        _leadBarPointCount = 0;
        _maxAbsLeadBarValue = 0d;
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Resets everything except overlays and overlay metadata, and raises no DataChanged.
    /// </summary>
    public void ClearForSecurityChange()
    {
        _multipleTrendDays.Clear();
        _multipleTrendPreCloses.Clear();
        _multipleAveragePricePointCount = 0;
        _multipleLeadBarPointCount = 0;
        _multipleMaxAbsLeadBarValue = 0d;
        _items.Clear();
        _pluginCandles.Clear();
        _averagePricePointCount = 0;
        _leadBarPointCount = 0;
        _maxAbsLeadBarValue = 0d;
        PreClose = double.NaN;
        UpperLimit = double.NaN;
        LowerLimit = double.NaN;
        CurrentTrendDate = null;
        InvalidateCombinedCache();
    }

    /// <summary>
    /// Chooses the day to keep: CurrentTrendDate if that day is stored, otherwise the latest stored
    /// date. With stored days on the 3rd, 4th and 5th, a CurrentTrendDate of the 4th keeps the 4th
    /// and one of the 7th keeps the 5th. That day's items rebuild _items, the candles and the
    /// counters, and its pre-close replaces PreClose. An empty chosen day leaves the current items
    /// untouched. The multi-day set is cleared in every case, and that clear raises DataChanged.
    /// </summary>
    public void RestoreSingleTrendMode()
    {
        if (_multipleTrendDays.Count > 0)
        {
            DateTime latestDate;
            if (CurrentTrendDate.HasValue)
            {
                latestDate = CurrentTrendDate.Value.Date;
                if (!_multipleTrendDays.ContainsKey(latestDate))
                    latestDate = _multipleTrendDays.Keys.Max();
            }
            else
            {
                latestDate = _multipleTrendDays.Keys.Max();
            }

            if (_multipleTrendDays.TryGetValue(latestDate, out var targetItems) && targetItems.Count > 0)
            {
                _items.Clear();
                _pluginCandles.Clear();
                _averagePricePointCount = 0;
                _leadBarPointCount = 0;
                _maxAbsLeadBarValue = 0d;
                foreach (var item in targetItems)
                {
                    _items.Add(item);
                    if (IsValidAveragePrice(item.AveragePrice))
                        _averagePricePointCount++;
                    TrackLeadBarPoint(item);
                    _pluginCandles.Add(ToPluginCandle(item));
                }

                if (_multipleTrendPreCloses.TryGetValue(latestDate, out var pc))
                    PreClose = pc;
            }
        }
        ClearMultipleTrendDays();
    }

    /// <summary>
    /// Not raised by SyncCurrentToMultipleTrend, ClearForSecurityChange, ClearOverlaysSilently,
    /// ProcessRealtimeUpdate or the overlay-meta methods; callers of those must refresh on their
    /// own.
    /// </summary>
    public event Action? DataChanged;

    /// <summary>
    /// Wraps one day of items, dated tradeDate or today, into a new overlay. An existing overlay
    /// for the same security is replaced at its position, which keeps the list order; otherwise the
    /// overlay is appended.
    /// </summary>
    public void AddOverlay(Security security, List<TrendItem> items, string colorKey, double preClose = 0, DateTime? tradeDate = null)
    {
        var date = (tradeDate ?? DateTime.Today).Date;
        var multipleDays = new Dictionary<DateTime, List<TrendItem>> { [date] = items };
        var preCloses = new Dictionary<DateTime, double> { [date] = preClose };
        var idx = _overlays.FindIndex(o => o.Security == security);
        if (idx >= 0)
        {
            _overlays[idx] = new OverlayTrendData(security, multipleDays, colorKey, preCloses);
        }
        else
        {
            _overlays.Add(new OverlayTrendData(security, multipleDays, colorKey, preCloses));
        }
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Same upsert as AddOverlay, but the caller's dictionaries are stored as given, not copied.
    /// </summary>
    public void AddOverlayMultipleDays(
        Security security,
        Dictionary<DateTime, List<TrendItem>> multipleDays,
        Dictionary<DateTime, double> preCloses,
        string colorKey)
    {
        var idx = _overlays.FindIndex(o => o.Security == security);
        if (idx >= 0)
        {
            _overlays[idx] = new OverlayTrendData(security, multipleDays, colorKey, preCloses);
        }
        else
        {
            _overlays.Add(new OverlayTrendData(security, multipleDays, colorKey, preCloses));
        }
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Upserts each overlay by security and raises a single DataChanged; if the input holds two
    /// entries for one security, the later one wins.
    /// </summary>
    public void AddOverlays(IReadOnlyList<OverlayTrendData> overlays)
    {
        if (overlays == null || overlays.Count == 0)
            return;

        foreach (var overlay in overlays)
        {
            var idx = _overlays.FindIndex(o => o.Security == overlay.Security);
            if (idx >= 0)
            {
                _overlays[idx] = overlay;
            }
            else
            {
                _overlays.Add(overlay);
            }
        }
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Only extends an overlay that already exists. Because OverlayTrendData is immutable, both
    /// dictionaries are rebuilt and then changed, with each day's list shallow-copied, and the
    /// record is replaced. The old record's dictionaries are never mutated.
    /// </summary>
    public void AddOverlaySingleDay(Security security, DateTime date, List<TrendItem> items, double preClose)
    {
        var idx = _overlays.FindIndex(o => o.Security == security);
        if (idx < 0)
            return;

        var ov = _overlays[idx];
        var newMultipleDays = ov.MultipleDays.ToDictionary(k => k.Key, v => v.Value.ToList());
        var newPreCloses = ov.PreCloses.ToDictionary(k => k.Key, v => v.Value);
        newMultipleDays[date.Date] = items;
        newPreCloses[date.Date] = preClose;

        _overlays[idx] = new OverlayTrendData(security, newMultipleDays, ov.ColorKey, newPreCloses);
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Raises no event of its own; RemoveMultipleTrendDay raises one after calling it.
    /// </summary>
    private void RemoveOverlayTrendDay(DateTime date)
    {
        var d = date.Date;
        for (int i = 0; i < _overlays.Count; i++)
        {
            var ov = _overlays[i];
            if (ov.MultipleDays.ContainsKey(d) || ov.PreCloses.ContainsKey(d))
            {
                var newMultipleDays = ov.MultipleDays.ToDictionary(k => k.Key, v => v.Value.ToList());
                var newPreCloses = ov.PreCloses.ToDictionary(k => k.Key, v => v.Value);
                newMultipleDays.Remove(d);
                newPreCloses.Remove(d);
                _overlays[i] = new OverlayTrendData(ov.Security, newMultipleDays, ov.ColorKey, newPreCloses);
            }
        }
    }

    public void RemoveOverlay(Security security)
    {
        _overlays.RemoveAll(o => o.Security == security);
        DataChanged?.Invoke();
    }

    public void ClearOverlays()
    {
        _overlays.Clear();
        DataChanged?.Invoke();
    }

    public void ClearOverlaysSilently()
    {
        _overlays.Clear();
    }

    /// <summary>
    /// Filled by SaveOverlayMetas and emptied by ClearOverlayMetas; GetOverlayMetas builds its
    /// result from _overlays, not from this list.
    /// </summary>
    private readonly List<OverlayMeta> _overlayMetas = new List<OverlayMeta>();

    public void SaveOverlayMetas()
    {
        _overlayMetas.Clear();
        _overlayMetas.AddRange(_overlays.Select(o => new OverlayMeta(o.Security, o.ColorKey)));
    }

    public IReadOnlyList<OverlayMeta> GetOverlayMetas()
    {
        return _overlays.Select(o => new OverlayMeta(o.Security, o.ColorKey)).ToList();
    }

    public void ClearOverlayMetas()
    {
        _overlayMetas.Clear();
    }

    /// <summary>
    /// Lazily enumerates the live overlay list, so changing overlays while iterating the result
    /// throws.
    /// </summary>
    public IEnumerable<Security> GetOverlaySecurities()
    {
        return _overlays.Select(o => o.Security);
    }

    /// <summary>
    /// FirstOrDefault on a struct yields a default record with a null Security when nothing
    /// matches, which is how a missing overlay is detected.
    /// </summary>
    public IReadOnlyList<TrendItem>? GetOverlayItemsForDate(Security security, DateTime date)
    {
        var overlay = _overlays.FirstOrDefault(o => o.Security == security);
        if (overlay.Security == null) return null;

        if (overlay.MultipleDays.TryGetValue(date.Date, out var items))
            return items.AsReadOnly();
        return null;
    }

    public IReadOnlyList<DateTime> GetOverlayDates(Security security)
    {
        var overlay = _overlays.FirstOrDefault(o => o.Security == security);
        if (overlay.Security == null) return Array.Empty<DateTime>();
        return overlay.MultipleDays.Keys.OrderBy(d => d).ToList();
    }

    /// <summary>
    /// Sorted ascending. The cache is rebuilt when it was invalidated or its count no longer
    /// matches the number of stored days.
    /// </summary>
    public IReadOnlyList<DateTime> GetMultipleTrendDates()
    {
        if (_cachedSortedDates == null || _cachedSortedDates.Count != _multipleTrendDays.Count)
        {
            _cachedSortedDates = _multipleTrendDays.Keys.OrderBy(d => d).ToList();
        }
        return _cachedSortedDates;
    }

    /// <summary>
    /// Flattens every stored day and orders all points by time, building a new list on each call
    /// with no caching.
    /// </summary>
    public List<TrendItem> GetAllMultipleTrendItemsSorted()
    {
        return _multipleTrendDays.Values.SelectMany(items => items).OrderBy(i => i.Time).ToList();
    }

    /// <summary>
    /// Orders days by date and keeps each day's own point order, then caches the result until the
    /// next invalidation.
    /// </summary>
    public IReadOnlyList<TrendItem> GetCombinedMultiDayItems()
    {
        if (_cachedCombinedMultiDayItems != null)
            return _cachedCombinedMultiDayItems;

        _cachedCombinedMultiDayItems = _multipleTrendDays
            .OrderBy(kvp => kvp.Key)
            .SelectMany(kvp => kvp.Value)
            .ToList();
        return _cachedCombinedMultiDayItems;
    }

    private void InvalidateCombinedCache()
    {
        _cachedCombinedMultiDayItems = null;
        _cachedSortedDates = null;
        _cachedMultipleTrendDays = null;
    }

    /// <summary>
    /// An out-of-range index returns null instead of throwing.
    /// </summary>
    public TrendItem? this[int index] => index >= 0 && index < _items.Count ? _items[index] : null;

    public void LoadItems(IEnumerable<TrendItem> items, double preClose)
    {
        LoadItems(items, preClose, null);
    }

    /// <summary>
    /// Replaces all single-day data and rebuilds the counters and candles in one pass. Items are
    /// stored as given, without the volume normalization that realtime updates get.
    /// </summary>
    public void LoadItems(IEnumerable<TrendItem> items, double preClose, DateTime? currentTrendDate)
    {
        _items.Clear();
        _pluginCandles.Clear();
        _averagePricePointCount = 0;
        _leadBarPointCount = 0;
        _maxAbsLeadBarValue = 0d;
        PreClose = preClose;
        CurrentTrendDate = currentTrendDate?.Date;

        foreach (var item in items)
        {
            _items.Add(item);
            if (IsValidAveragePrice(item.AveragePrice))
                _averagePricePointCount++;
            TrackLeadBarPoint(item);
            _pluginCandles.Add(ToPluginCandle(item));
        }
        DataChanged?.Invoke();
    }

    /// <summary>
    /// Merges one live point. A default time, NaN price or MinValue price is rejected with a
    /// default result, and so is a point older than the last one. An empty list takes the point as
    /// index 0. A point with the same time as the last one replaces it, normalized against the one
    /// before, and an unchanged point returns default. A newer point is normalized against the last
    /// one and appended. Replacement returns (true, false, index) and append returns (true, true,
    /// index).
    /// </summary>
    public TrendRealtimeMergeResult ProcessRealtimeUpdate(TrendItem latestItem)
    {
        if (latestItem.Time == default || double.IsNaN(latestItem.Price) || latestItem.Price == double.MinValue)
            return default;

        if (_items.Count == 0)
        {
            var firstItem = NormalizeItem(latestItem, null);
            _items.Add(firstItem);
            if (IsValidAveragePrice(firstItem.AveragePrice))
                _averagePricePointCount++;
            TrackLeadBarPoint(firstItem);
            _pluginCandles.Add(ToPluginCandle(firstItem));
            return new TrendRealtimeMergeResult(true, true, 0);
        }

        var lastItem = _items[^1];
        if (latestItem.Time < lastItem.Time)
            return default;

        if (latestItem.Time == lastItem.Time)
        {
            var normalized = NormalizeItem(latestItem, _items.Count > 1 ? _items[^2] : null);
            if (lastItem.Equals(normalized))
                return default;

            // The counters are adjusted by delta, not recounted, because only the last point
            // changed.
            _items[^1] = normalized;
            _averagePricePointCount += GetAveragePointCountDelta(lastItem, normalized);
            UpdateLeadBarStatsForReplacement(lastItem, normalized);
            _pluginCandles[^1] = ToPluginCandle(normalized);
            return new TrendRealtimeMergeResult(true, false, _items.Count - 1);
        }

        var appended = NormalizeItem(latestItem, lastItem);
        _items.Add(appended);
        if (IsValidAveragePrice(appended.AveragePrice))
            _averagePricePointCount++;
        TrackLeadBarPoint(appended);
        _pluginCandles.Add(ToPluginCandle(appended));
        return new TrendRealtimeMergeResult(true, true, _items.Count - 1);
    }

    /// <summary>
    /// Counts only valid lead-bar values toward the count and the running max of absolute values.
    /// </summary>
    private void TrackLeadBarPoint(TrendItem item)
    {
        if (!IsValidLeadBarValue(item.LeadBarValue))
            return;

        _leadBarPointCount++;
        _maxAbsLeadBarValue = Math.Max(_maxAbsLeadBarValue, Math.Abs(item.LeadBarValue));
    }

    /// <summary>
    /// Keeps the count and max correct when one point changes. With a max of 5, a new value of 7
    /// sets the max to 7. An old value of 5 replaced by 3 forces a full rescan, since the old point
    /// may have been the only one at 5. An old 2 replaced by 3 changes nothing.
    /// </summary>
    private void UpdateLeadBarStatsForReplacement(TrendItem oldItem, TrendItem newItem)
    {
        bool oldValid = IsValidLeadBarValue(oldItem.LeadBarValue);
        bool newValid = IsValidLeadBarValue(newItem.LeadBarValue);
        if (oldValid && !newValid)
            _leadBarPointCount--;
        else if (!oldValid && newValid)
            _leadBarPointCount++;

        double oldAbs = oldValid ? Math.Abs(oldItem.LeadBarValue) : 0d;
        double newAbs = newValid ? Math.Abs(newItem.LeadBarValue) : 0d;
        if (newAbs >= _maxAbsLeadBarValue)
        {
            _maxAbsLeadBarValue = newAbs;
            return;
        }

        if (oldAbs >= _maxAbsLeadBarValue)
            RecalculateLeadBarMax();
    }

    private void RecalculateLeadBarMax()
    {
        _maxAbsLeadBarValue = 0d;
        foreach (var item in _items)
        {
            if (IsValidLeadBarValue(item.LeadBarValue))
                _maxAbsLeadBarValue = Math.Max(_maxAbsLeadBarValue, Math.Abs(item.LeadBarValue));
        }
    }

    /// <summary>
    /// Full rescan of every stored day, used whenever a day is replaced or removed and the old
    /// maximum may have disappeared.
    /// </summary>
    private void RecalculateMultipleLeadBarMax()
    {
        _multipleMaxAbsLeadBarValue = 0d;
        foreach (var items in _multipleTrendDays.Values)
        {
            foreach (var item in items)
            {
                if (IsValidLeadBarValue(item.LeadBarValue))
                    _multipleMaxAbsLeadBarValue = Math.Max(_multipleMaxAbsLeadBarValue, Math.Abs(item.LeadBarValue));
            }
        }
    }

    /// <summary>
    /// Can only raise the multi-day max, never lower it.
    /// </summary>
    private void UpdateMultipleLeadBarMaxIncremental(double newAbsValue)
    {
        if (newAbsValue > _multipleMaxAbsLeadBarValue)
            _multipleMaxAbsLeadBarValue = newAbsValue;
    }

    /// <summary>
    /// Returns +1 when a point gains a valid average, -1 when it loses one and 0 otherwise.
    /// </summary>
    private static int GetAveragePointCountDelta(TrendItem oldItem, TrendItem newItem)
    {
        bool oldValid = IsValidAveragePrice(oldItem.AveragePrice);
        bool newValid = IsValidAveragePrice(newItem.AveragePrice);
        if (oldValid == newValid)
            return 0;
        return newValid ? 1 : -1;
    }

    private static int CountValidAveragePricePoints(IEnumerable<TrendItem> items)
    {
        int count = 0;
        foreach (var item in items)
        {
            if (IsValidAveragePrice(item.AveragePrice))
                count++;
        }
        return count;
    }

    private static int CountValidLeadBarPoints(IEnumerable<TrendItem> items)
    {
        int count = 0;
        foreach (var item in items)
        {
            if (IsValidLeadBarValue(item.LeadBarValue))
                count++;
        }
        return count;
    }

    /// <summary>
    /// NaN, either infinity and MinValue all count as missing.
    /// </summary>
    private static bool IsValidAveragePrice(double averagePrice)
    {
        return !double.IsNaN(averagePrice)
            && !double.IsInfinity(averagePrice)
            && averagePrice != double.MinValue;
    }

    /// <summary>
    /// Zero is excluded as well, so zero-height bars neither count as data nor affect the max.
    /// </summary>
    private static bool IsValidLeadBarValue(double leadBarValue)
    {
        return !double.IsNaN(leadBarValue)
            && !double.IsInfinity(leadBarValue)
            && leadBarValue != 0d
            && leadBarValue != double.MinValue;
    }

    /// <summary>
    /// Derives volume from the change in cumulative volume. With a previous cumulative volume of
    /// 1000 and a new one of 1250, the volume becomes 250 whatever the item reported. A NaN or
    /// negative cumulative value is rebuilt from the previous total plus the item's volume, so 1000
    /// plus 30 gives 1030. If the cumulative value falls, for example to 900, the item's own volume
    /// is used when valid, or else 900.
    /// </summary>
    private static TrendItem NormalizeItem(TrendItem item, TrendItem? previous)
    {
        double cumulativeVolume = item.CumulativeVolume;
        if (double.IsNaN(cumulativeVolume) || cumulativeVolume < 0)
        {
            cumulativeVolume = previous == null
                ? Math.Max(0, item.Volume)
                : Math.Max(previous.CumulativeVolume, previous.CumulativeVolume + Math.Max(0, item.Volume));
        }

        double volume;
        if (previous != null && cumulativeVolume >= previous.CumulativeVolume)
        {
            volume = cumulativeVolume - previous.CumulativeVolume;
        }
        else
        {
            volume = double.IsNaN(item.Volume) || item.Volume < 0
                ? Math.Max(0, cumulativeVolume)
                : item.Volume;
        }

        // MinValue becomes NaN so it is treated the same as a missing average, while infinity
        // passes through unchanged.
        double averagePrice = double.IsNaN(item.AveragePrice) || item.AveragePrice == double.MinValue
            ? double.NaN
            : item.AveragePrice;

        return item with
        {
            AveragePrice = averagePrice,
            Volume = Math.Max(0, volume),
            CumulativeVolume = Math.Max(0, cumulativeVolume)
        };
    }

    /// <summary>
    /// Builds a flat candle where open, high, low and close all equal the point's price.
    /// </summary>
    private static CandleItem ToPluginCandle(TrendItem item)
    {
        return new CandleItem(item.Time, item.Price, item.Price, item.Price, item.Price, item.Volume, item.Position);
    }

    /// <summary>
    /// The dictionaries inside are mutable, but the methods above rebuild them before any change
    /// instead of editing them in place.
    /// </summary>
    public readonly record struct OverlayTrendData(
        Security Security,
        Dictionary<DateTime, List<TrendItem>> MultipleDays,
        string ColorKey,
        Dictionary<DateTime, double> PreCloses);

    public readonly record struct OverlayMeta(
        Security Security,
        string ColorKey);
}
