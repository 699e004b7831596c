/*
 * Holds the mutable state of one render IR: the time axis, series by plot id, objects and areas by
 * id, ordering counters, anchor-index lookups, styles and a cached Y range. Only HasContent takes
 * SyncRoot itself.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GalvaRia.Widgets.Chart;

public sealed class RenderIrState
{
    /// <summary>
    /// The Unsafe properties and Clear do not lock this object, so callers sharing the state across
    /// threads lock around them.
    /// </summary>
    public object SyncRoot { get; } = new();

    public long Version { get; set; }

    public int RowCount { get; set; }

    public List<JsonElement> Time { get; } = [];

    public Dictionary<string, int> TimeIndexByKey { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, RenderIrSeriesState> SeriesByPlotId { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, JsonElement> ObjectsById { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, int> ObjectSourceOrderBySourceKey { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, int> ObjectSourceOrderById { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, int> ObjectInsertionOrderById { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Clear resets this counter and NextObjectInsertionOrder to 0.
    /// </summary>
    public int NextObjectSourceOrder { get; set; }

    public int NextObjectInsertionOrder { get; set; }

    public Dictionary<string, RenderIrAreaState> AreasById { get; } = new(StringComparer.Ordinal);

    /// <summary>按锚点索引维护的对象索引，查询时不必线性扫描全部对象。</summary>
    public Dictionary<int, HashSet<string>> ObjectIdsByAnchorIndex { get; } = [];

    internal Dictionary<int, HashSet<string>> ShiftedLabelIdsByIndex { get; } = [];

    internal Dictionary<string, int> ShiftedLabelIndexById { get; } = new(StringComparer.Ordinal);

    /// <summary>保存对象当前用于查询的锚点索引，更新时可只删除旧索引。</summary>
    public Dictionary<string, int> ObjectAnchorIndexById { get; } = new(StringComparer.Ordinal);

    /// <summary>尚无锚点索引的对象单独保留。</summary>
    public HashSet<string> UnindexedObjectIds { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, JsonElement> Styles { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts at -1, and Clear restores -1.
    /// </summary>
    public int CoordinateStyle { get; set; } = -1;

    /// <summary>
    /// Starts dirty with no cached range, and Clear restores both so the Y range is recomputed.
    /// </summary>
    public bool IsYRangeDirty { get; set; } = true;

    public (double Min, double Max)? CachedYRange { get; set; }

    /// <summary>
    /// Counts objects and areas but not series, unlike HasContentUnsafe.
    /// </summary>
    public bool HasObjectsUnsafe => ObjectsById.Count > 0 || AreasById.Count > 0;

    public bool HasContentUnsafe => ObjectsById.Count > 0 || AreasById.Count > 0 || SeriesByPlotId.Count > 0;

    public bool HasContent()
    {
        lock (SyncRoot)
        {
            return HasContentUnsafe;
        }
    }

    /// <summary>
    /// Resets every collection, counter and cache to its initial value, Version included, without
    /// taking SyncRoot.
    /// </summary>
    public void Clear()
    {
        Version = 0;
        RowCount = 0;
        Time.Clear();
        TimeIndexByKey.Clear();
        SeriesByPlotId.Clear();
        ObjectsById.Clear();
        ObjectSourceOrderBySourceKey.Clear();
        ObjectSourceOrderById.Clear();
        ObjectInsertionOrderById.Clear();
        NextObjectSourceOrder = 0;
        NextObjectInsertionOrder = 0;
        AreasById.Clear();
        ObjectIdsByAnchorIndex.Clear();
        ShiftedLabelIdsByIndex.Clear();
        ShiftedLabelIndexById.Clear();
        ObjectAnchorIndexById.Clear();
        UnindexedObjectIds.Clear();
        Styles.Clear();
        CoordinateStyle = -1;
        CachedYRange = null;
        IsYRangeDirty = true;
    }
}
