/*
 * Draws one indicator's RenderIR state onto an Avalonia drawing context. Render takes the state's
 * lock and copies what the visible bar range needs into a frame: anchored and unanchored objects,
 * areas, a style map, and series values in pooled buffers. It then draws that frame outside the
 * lock and returns the buffers. RenderState interleaves object drawings, areas and series in fixed
 * z bands, and RenderDrawings batches adjacent bar and trade objects without changing their order.
 * Per-call fields such as line colors, visibility flags and indicator identity are set at the
 * start of Render and reset in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Chart;

/// <summary>RenderIR 优先绘图渲染器。</summary>
internal sealed partial class RenderIrRenderer
{
    /// <summary>
    /// Optional cache held by the renderer; SetImageCache replaces the reference, and passing null
    /// removes it.
    /// </summary>
    private IndicatorImageCache? _imageCache;

    internal void SetImageCache(IndicatorImageCache? cache) => _imageCache = cache;
    private const double DojiMinBodyHeight = 1;
    private const double SinglePointRadius = 1;
    private const double BarRectThreshold = 1;
    private const double RenderIrAxisSentinel = 1000000000;
    private const double RenderIrLineBarDefaultWidth = 1;
    private const double ColorStickBarWidth = 1;
    private const double RenderIrAreaOpacity = 0.28;
    private const double LabelTextSizeMin = 8;
    private const double LabelTextSizeMax = 72;
    private const double TradeMarkerLineLength = 35;
    private const double TradeMarkerArrowOffset = 5;
    private const double TradeMarkerArrowSize = 15;
    private const double TradeMarkerDotRadius = 3;
    private const double TradeMarkerBackgroundWidth = 25;
    private const double TradeMarkerBackgroundHeight = 15;
    private const double TradeMarkerTextGap = 2;
    private const int MaxSeriesHistoryEntries = 256;

    /// <summary>
    /// Holds the field indexes, not source indexes, of series drawn during the most recent Render.
    /// The set is cleared at the start of every call and filled by MarkSeriesRendered.
    /// </summary>
    public IReadOnlySet<int> RenderedSeriesSourceIndexes => _renderedSeriesSourceIndexes;

    /// <summary>
    /// Stores the rise and fall brushes and derives a background brush and a dotted pen from each,
    /// so a theme change takes effect on the next render that reads these _trade fields.
    /// </summary>
    public void SetTheme(IBrush riseBrush, IBrush fallBrush)
    {
        _tradeRiseBrush = riseBrush;
        _tradeFallBrush = fallBrush;
        _tradeRiseBackgroundBrush = CreateOpacityBrush(riseBrush);
        _tradeFallBackgroundBrush = CreateOpacityBrush(fallBrush);
        _tradeRiseDottedPen = CreateTradeDottedPen(riseBrush);
        _tradeFallDottedPen = CreateTradeDottedPen(fallBrush);
    }
    /// <summary>交易标记轴内边距，顶底各预留一个标签高度</summary>
    internal static double GetTradeMarkerAxisPadding(double plotHeight)
    {
        // Zero, negative, NaN or infinite heights fall back to the minimum padding fraction of
        // 0.08.
        if (!double.IsFinite(plotHeight) || plotHeight <= 0d)
        {
            return 0.08d;
        }

        // The label height is one and a half times the Smaller font size. markerSpace adds it to a
        // fixed 49.5 but is capped at 35% of the plot, so on short plots the reserve shrinks with
        // the height.
        var labelHeight = UI.Themes.Fonts[UI.FontKeys.Smaller] * 1.5d;
        var markerSpace = Math.Min(49.5d + labelHeight, plotHeight * 0.35d);
        // Returns markerSpace as a fraction of the height left after reserving markerSpace at both
        // top and bottom. The 35% cap keeps that remainder at no less than 30% of plotHeight, so
        // the divisor stays positive. Example with a font size of 12: the label is 18; plotHeight
        // 400 gives markerSpace 67.5 and 67.5 / 265 ≈ 0.255, while plotHeight 100 gives
        // markerSpace 35 and 35 / 30 ≈ 1.17.
        return Math.Max(0.08d, markerSpace / (plotHeight - 2 * markerSpace));
    }

    /// <summary>
    /// Returns true only when something was drawn. It returns false when there is no RenderIR
    /// state, the state has no content, nothing falls in range, or an exception was logged.
    /// Arguments are first copied into per-call fields because the frame builder and draw helpers
    /// read those fields instead of taking parameters.
    /// </summary>
    public bool Render(
        DrawingContext dc,
        FormulaResult result,
        int visibleStart,
        int visibleEnd,
        ViewPort? viewPort,
        YAxis yAxis,
        Rect plotArea,
        Func<int, double> indexToCenterX,
        Func<int, double> indexToLeftX,
        Func<double> getBarWidth,
        IReadOnlyList<IndicatorDrawType>? fieldDrawTypes = null,
        string? cacheScopeKey = null,
        Func<int, (double low, double high)?>? getBarPriceRange = null)
    {
        // Cleared first so the set describes only this call, even when the method returns early.
        _renderedSeriesSourceIndexes.Clear();
        // Null arrays from the result become empty arrays, so later lookups only need a bounds
        // check.
        _activeLineIsVisibleFlags = result.LineFieldIsVisibleFlags ?? Array.Empty<bool>();
        _activeFieldDrawTypes = fieldDrawTypes ?? Array.Empty<IndicatorDrawType>();
        _activeLineWidths = result.LineFieldWidths ?? Array.Empty<int>();
        _activeLineIsDashed = result.LineFieldIsDashed ?? Array.Empty<bool>();
        _activeIndicatorId = result.IndicatorId ?? string.Empty;
        _activeIndicatorName = result.IndicatorName ?? string.Empty;
        try
        {
            // Line colors are prepared before the lock is taken; their keys are cleared in the
            // finally block, so no color carries over to the next indicator.
            PrepareLineColors(result);
            if (result.RenderIrState is RenderIrState state)
            {
                RenderIrRenderFrame frame;
                int rowCount;
                var renderEnd = visibleEnd;
                // With a viewport, renderEnd extends past visibleEnd to the last bar index the
                // plot width can hold, which is used to admit right-shifted labels. Example:
                // StartIndex 100, width 600 and unit 10 give ceil(160) = 160, so with visibleEnd
                // 150 renderEnd becomes 160. It never drops below visibleEnd.
                if (viewPort != null && viewPort.CandleUnitWidth > 0d)
                {
                    var lastVisible = Math.Ceiling(viewPort.StartIndex + plotArea.Width / viewPort.CandleUnitWidth);
                    // The finite and int.MaxValue checks keep the cast from overflowing on extreme
                    // zoom values.
                    if (double.IsFinite(lastVisible) && lastVisible < int.MaxValue)
                    {
                        renderEnd = Math.Max(visibleEnd, (int)lastVisible);
                    }
                }
                // 可见范围只用于生成当前帧快照；后台写入可以在绘制前发生。
                lock (state.SyncRoot)
                {
                    // The row count is read inside the lock so the mapping matches the snapshot,
                    // even if a writer appends right after the lock is released.
                    rowCount = state.Time.Count;
                    if (!state.HasContentUnsafe)
                    {
                        // Returning here happens before the frame is built, so no pooled buffers
                        // exist that would need returning.
                        return false;
                    }
                    // Everything the draw phase reads is copied or collected here, including
                    // series values rented from the array pool. Drawing happens after the lock is
                    // released, so writers are not held up by rendering.
                    frame = BuildRenderFrame(
                        state,
                        visibleStart,
                        visibleEnd,
                        renderEnd,
                        new SeriesCacheContext(
                            result.DrawingIdentity,
                            cacheScopeKey ?? string.Empty,
                            new RenderMapping(
                                viewPort,
                                indexToCenterX,
                                indexToLeftX,
                                getBarWidth,
                                getBarPriceRange,
                                rowCount,
                                renderEnd),
                            yAxis,
                            plotArea));
                    // An empty frame has no series items and therefore no rented buffers, so
                    // returning here leaves nothing unreturned.
                    if (frame.Objects.Count == 0 &&
                        frame.Areas.Count == 0 &&
                        frame.SeriesItems.Count == 0)
                    {
                        return false;
                    }
                }

                // Rebuilt with the same arguments as the mapping inside the cache context, for use
                // by the draw helpers.
                var mapping = new RenderMapping(
                    viewPort,
                    indexToCenterX,
                    indexToLeftX,
                    getBarWidth,
                    getBarPriceRange,
                    rowCount,
                    renderEnd);
                try
                {
                    return RenderState(dc, frame, visibleStart, visibleEnd, mapping, yAxis, plotArea);
                }
                finally
                {
                    // Every rented series buffer goes back to the pool even when drawing throws;
                    // the exception then reaches the outer catch.
                    ReturnSeriesBuffers(frame.SeriesItems);
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            // Errors are logged and reported as "not rendered" instead of propagating into the
            // caller's render pass.
            LogHelper.Quote.LogError($"[RenderIrRenderer] RenderIR 渲染异常: {ex.Message}");
            return false;
        }
        finally
        {
            // Resets every per-call field so a later call sees empty defaults rather than the
            // previous indicator's settings.
            _activeLineColorKeys = Array.Empty<string>();
            _resolvedLineColorKeys.Clear();
            _activeLineIsVisibleFlags = Array.Empty<bool>();
            _activeFieldDrawTypes = Array.Empty<IndicatorDrawType>();
            _activeLineWidths = Array.Empty<int>();
            _activeLineIsDashed = Array.Empty<bool>();
            _activeIndicatorId = string.Empty;
            _activeIndicatorName = string.Empty;
        }
    }

    /// <summary>
    /// Draws the objects whose zIndex lies in the half-open range [minZInclusive, maxZExclusive)
    /// and returns whether any was drawn. RenderState calls it once per z band over the same object
    /// list. Bars and trade markers are collected and drawn in runs; every other type is drawn at
    /// once.
    /// </summary>
    private bool RenderDrawings(
        DrawingContext dc,
        IEnumerable<JsonElement> drawings,
        Dictionary<string, int> timeIndexMap,
        Dictionary<string, JsonElement> stylesMap,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea,
        int minZInclusive = int.MinValue,
        int maxZExclusive = int.MaxValue,
        IReadOnlySet<int>? suppressedSeriesSourceIndexes = null,
        IReadOnlyDictionary<int, string>? sarCircleColorBySourceId = null)
    {
        var rendered = false;
        // Run buffers. At most one of them holds items at any time, because a trade object flushes
        // bars before joining its run and every non-trade object flushes trades.
        var pendingBars = new List<BarItem>();
        var pendingTrades = new List<TradeMarkerItem>();

        // BitVol / ATRP 这类对象化 bar 需要保持流式顺序，但相邻对象可以
        // 批量提交。任何非 bar 对象都会先冲刷缓冲，保证多图形类型交叠
        // 的绘制顺序仍与 RenderIR 写入顺序一致，只减少 bar 类型的切换。
        void FlushPendingBars()
        {
            if (pendingBars.Count == 0)
            {
                return;
            }
            // rendered is set only when a non-empty run was actually drawn.
            DrawBars(dc, pendingBars, mapping, yAxis, plotArea);
            pendingBars.Clear();
            rendered = true;
        }

        void FlushPendingTrades()
        {
            if (pendingTrades.Count == 0)
            {
                return;
            }
            DrawTradeMarkers(dc, pendingTrades, mapping, yAxis, plotArea);
            pendingTrades.Clear();
            rendered = true;
        }

        // 对象按照 zIndex 分段渲染，相同 z 保持 RenderIR 写入顺序。
        foreach (var ordered in BuildOrderedDrawings(
            drawings,
            timeIndexMap,
            visibleStart,
            visibleEnd,
            mapping.ShiftedLabelVisibleEnd))
        {
            // Objects outside this band are skipped before any flush, so they do not split a run.
            if (ordered.Order.ZIndex < minZInclusive || ordered.Order.ZIndex >= maxZExclusive)
            {
                continue;
            }

            var draw = ordered.Drawing;
            // JSON entries that are not objects are ignored.
            if (draw.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var drawType = ReadString(draw, "type");
            // 所有非 trade 对象会打断交易标记批量。
            if (!string.Equals(drawType, "trade", StringComparison.OrdinalIgnoreCase))
            {
                // The flush happens before the suppression and visibility checks below, so even a
                // skipped non-trade object ends the trade run.
                FlushPendingTrades();
            }

            // A polyline, curve or bar whose id maps to a field that also has a series in the
            // state is skipped, because the series path draws that field instead.
            if (IsSuppressedSeriesDrawing(drawType, draw, suppressedSeriesSourceIndexes))
            {
                continue;
            }
            // Hidden fields, and draw types turned off for this indicator, are dropped here.
            if (!IndicatorRenderVisibility.IsDrawingVisible(
                    draw,
                    _activeFieldDrawTypes,
                    _activeLineIsVisibleFlags))
            {
                continue;
            }

            // Types without a case are ignored; their only effect was ending a trade run.
            switch (drawType)
            {
                case "image":
                    FlushPendingBars();
                    rendered |= DrawImage(dc, draw, timeIndexMap, mapping, yAxis, plotArea);
                    break;
                case "background":
                    FlushPendingBars();
                    rendered |= DrawBackground(dc, draw, timeIndexMap, mapping, plotArea, stylesMap);
                    break;
                case "polyline":
                    FlushPendingBars();
                    rendered |= DrawPolyline(dc, draw, timeIndexMap, visibleStart, visibleEnd, mapping, yAxis, plotArea, stylesMap);
                    break;
                case "curve":
                    FlushPendingBars();
                    rendered |= DrawPolyline(dc, draw, timeIndexMap, visibleStart, visibleEnd, mapping, yAxis, plotArea, stylesMap);
                    break;
                case "area":
                    FlushPendingBars();
                    rendered |= DrawArea(dc, draw, timeIndexMap, visibleStart, visibleEnd, mapping, yAxis, plotArea, stylesMap);
                    break;
                case "hline":
                    FlushPendingBars();
                    rendered |= DrawHLine(dc, draw, timeIndexMap, visibleStart, visibleEnd, mapping, yAxis, plotArea, stylesMap);
                    break;
                case "segment":
                    FlushPendingBars();
                    rendered |= DrawSegment(dc, draw, timeIndexMap, visibleStart, visibleEnd, mapping, yAxis, plotArea, stylesMap);
                    break;
                case "vline":
                    FlushPendingBars();
                    rendered |= DrawVLine(dc, draw, timeIndexMap, visibleStart, visibleEnd, mapping, yAxis, plotArea, stylesMap);
                    break;
                case "bar":
                    // A readable bar joins the pending run unless IsLegacyCoveredVolStickDrawing
                    // rejects it. Nothing is drawn until a non-bar object or the end of the loop
                    // flushes the run.
                    if (TryReadBar(draw, timeIndexMap, visibleStart, visibleEnd, stylesMap, out var bar) &&
                        !IsLegacyCoveredVolStickDrawing(draw))
                    {
                        pendingBars.Add(bar);
                    }
                    break;
                case "candle":
                    FlushPendingBars();
                    // A single candle is drawn immediately, so it keeps its place between
                    // neighbouring objects.
                    if (TryReadCandle(draw, timeIndexMap, visibleStart, visibleEnd, stylesMap, out var candle))
                    {
                        DrawCandles(dc, [candle], mapping, yAxis, plotArea);
                        rendered = true;
                    }
                    break;
                case "candleSeries":
                    FlushPendingBars();
                    // Candles of one series are grouped by style bucket and each bucket is drawn
                    // in one call. Buckets are drawn in the order they first appeared, as recorded
                    // in bucketOrder, rather than in dictionary enumeration order.
                    var buckets = new Dictionary<CandleStyleBucket, List<CandleItem>>();
                    var bucketOrder = new List<CandleStyleBucket>();
                    if (TryAppendCandleSeries(
                            draw,
                            timeIndexMap,
                            visibleStart,
                            visibleEnd,
                            stylesMap,
                            buckets,
                            bucketOrder))
                    {
                        foreach (var styleBucket in bucketOrder)
                        {
                            if (buckets.TryGetValue(styleBucket, out var items))
                            {
                                DrawCandles(dc, items, mapping, yAxis, plotArea);
                            }
                        }
                        // Counted as rendered whenever TryAppendCandleSeries returned true.
                        rendered = true;
                    }
                    break;
                case "label":
                case "icon":
                    FlushPendingBars();
                    // Labels and icons with a non-zero offset are accepted up to
                    // mapping.ShiftedLabelVisibleEnd instead of visibleEnd. Example: with
                    // visibleEnd 150 and an extended end of 160, a shifted label at index 155 can
                    // still pass TryReadLabel.
                    var labelVisibleEnd = RenderIrLabelPosition.ReadOffset(draw) != 0
                        ? mapping.ShiftedLabelVisibleEnd
                        : visibleEnd;
                    if (TryReadLabel(draw, timeIndexMap, visibleStart, labelVisibleEnd, stylesMap, sarCircleColorBySourceId, out var label))
                    {
                        DrawLabel(dc, label, mapping, yAxis, plotArea);
                        rendered = true;
                    }
                    break;
                case "trade":
                    FlushPendingBars();
                    // A trade joins a run that stays open across consecutive trade objects and is
                    // drawn by a single DrawTradeMarkers call.
                    if (TryReadTradeMarker(draw, timeIndexMap, visibleStart, visibleEnd, mapping, out var marker))
                    {
                        pendingTrades.Add(marker);
                    }
                    break;
            }
        }
        // The final flushes draw whichever run is still open.
        FlushPendingTrades();

        FlushPendingBars();
        return rendered;
    }

    /// <summary>
    /// Draws the frame in a fixed layer order: objects below z 1, areas in the band below 1,
    /// objects at z 1, bar-type series, areas in the band from 1 to 2, objects at z 2, curve
    /// series, and finally objects at z 3 and above. Later layers paint over earlier ones, so
    /// changing this order changes what covers what. Returns true if any layer drew.
    /// </summary>
    private bool RenderState(
        DrawingContext dc,
        RenderIrRenderFrame frame,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea)
    {
        var rendered = false;
        if (frame.Objects.Count > 0)
        {
            rendered |= RenderDrawings(
                dc,
                frame.Objects,
                frame.TimeIndexMap,
                frame.Styles,
                visibleStart,
                visibleEnd,
                mapping,
                yAxis,
                plotArea,
                minZInclusive: int.MinValue,
                maxZExclusive: 1,
                suppressedSeriesSourceIndexes: frame.SuppressedSeriesSourceIndexes,
                sarCircleColorBySourceId: frame.SarCircleColorBySourceId);
        }
        if (frame.Areas.Count > 0)
        {
            rendered |= RenderAreas(
                dc,
                frame.Areas,
                visibleStart,
                visibleEnd,
                mapping,
                yAxis,
                plotArea,
                minZInclusive: int.MinValue,
                maxZExclusive: 1);
        }
        if (frame.Objects.Count > 0)
        {
            rendered |= RenderDrawings(
                dc,
                frame.Objects,
                frame.TimeIndexMap,
                frame.Styles,
                visibleStart,
                visibleEnd,
                mapping,
                yAxis,
                plotArea,
                minZInclusive: 1,
                maxZExclusive: 2,
                suppressedSeriesSourceIndexes: frame.SuppressedSeriesSourceIndexes,
                sarCircleColorBySourceId: frame.SarCircleColorBySourceId);
        }
        // Horizontal-line and volume-stick series sit above z 1 objects but below areas in the
        // band from 1 to 2.
        rendered |= RenderSeries(
            dc,
            frame.SeriesItems,
            visibleStart,
            visibleEnd,
            mapping,
            yAxis,
            plotArea,
            drawBars: true,
            drawCurves: false);
        if (frame.Areas.Count > 0)
        {
            rendered |= RenderAreas(
                dc,
                frame.Areas,
                visibleStart,
                visibleEnd,
                mapping,
                yAxis,
                plotArea,
                minZInclusive: 1,
                maxZExclusive: 3);
        }
        if (frame.Objects.Count > 0)
        {
            rendered |= RenderDrawings(
                dc,
                frame.Objects,
                frame.TimeIndexMap,
                frame.Styles,
                visibleStart,
                visibleEnd,
                mapping,
                yAxis,
                plotArea,
                minZInclusive: 2,
                maxZExclusive: 3,
                suppressedSeriesSourceIndexes: frame.SuppressedSeriesSourceIndexes,
                sarCircleColorBySourceId: frame.SarCircleColorBySourceId);
        }
        // Curves are drawn after z 2 objects, so only objects at z 3 or above can cover a curve.
        rendered |= RenderSeries(
            dc,
            frame.SeriesItems,
            visibleStart,
            visibleEnd,
            mapping,
            yAxis,
            plotArea,
            drawBars: false,
            drawCurves: true);
        if (frame.Objects.Count > 0)
        {
            rendered |= RenderDrawings(
                dc,
                frame.Objects,
                frame.TimeIndexMap,
                frame.Styles,
                visibleStart,
                visibleEnd,
                mapping,
                yAxis,
                plotArea,
                minZInclusive: 3,
                maxZExclusive: int.MaxValue,
                suppressedSeriesSourceIndexes: frame.SuppressedSeriesSourceIndexes,
                sarCircleColorBySourceId: frame.SarCircleColorBySourceId);
        }
        return rendered;
    }

    /// <summary>
    /// Runs under the state's lock and collects everything the draw phase needs. Objects come from
    /// two sources: those indexed by anchor bar, and those without an index, which are tested one
    /// by one. The combined list is then sorted by source and insertion order.
    /// </summary>
    private RenderIrRenderFrame BuildRenderFrame(
        RenderIrState state,
        int visibleStart,
        int visibleEnd,
        int shiftedLabelVisibleEnd,
        SeriesCacheContext cacheContext)
    {
        // The time-to-index map is built only when unindexed objects exist; otherwise an empty
        // ordinal map is passed along.
        var timeIndexMap = state.UnindexedObjectIds.Count > 0 ? BuildTimeIndexMap(state) : new Dictionary<string, int>(StringComparer.Ordinal);
        // Styles are copied into a new case-insensitive dictionary, so the draw phase does not
        // read the state's own map after the lock is released.
        var frame = new RenderIrRenderFrame
        {
            TimeIndexMap = timeIndexMap,
            Styles = new Dictionary<string, JsonElement>(state.Styles, StringComparer.OrdinalIgnoreCase),
            SuppressedSeriesSourceIndexes = BuildSuppressedSeriesSourceIndexes(state)
        };
        if (state.ObjectsById.Count > 0)
        {
            AddIndexedObjectsForVisibleRange(
                state,
                visibleStart,
                visibleEnd,
                shiftedLabelVisibleEnd,
                frame.Objects);
            AddUnindexedObjectsForVisibleRange(
                state,
                timeIndexMap,
                visibleStart,
                visibleEnd,
                shiftedLabelVisibleEnd,
                frame.Objects);
            SortObjectsForRendering(state, frame.Objects);
        }
        if (state.AreasById.Count > 0)
        {
            AddAreasForVisibleRange(
                state,
                visibleStart,
                visibleEnd,
                frame.Areas);
        }
        // SAR circle colors are computed only for the SAR main indicator. This reads
        // _activeIndicatorId and _activeIndicatorName, which Render sets before taking the lock.
        if (IsSarMainIndicator(_activeIndicatorId, _activeIndicatorName))
        {
            frame.SarCircleColorBySourceId = BuildSarCircleColorBySourceId(state);
        }

        // Each series item holds a buffer rented from the shared array pool; Render returns them
        // through ReturnSeriesBuffers after drawing.
        foreach (var item in ResolveRenderableSeries(
                     state,
                     visibleStart,
                     visibleEnd,
                     cacheContext))
        {
            frame.SeriesItems.Add(item);
        }

        return frame;
    }

    private static void AddAreasForVisibleRange(
        RenderIrState state,
        int visibleStart,
        int visibleEnd,
        List<RenderIrAreaState> areas)
    {
        foreach (var area in state.AreasById.Values)
        {
            // An area is kept when it has at least two indexes and overlaps the visible range,
            // with EndIndex inclusive and visibleEnd exclusive. Example: for the visible range 100
            // to 150, an area spanning 90 to 100 is kept, while one starting at 150 is dropped.
            if (area.Indexes.Length < 2 ||
                area.EndIndex < visibleStart ||
                area.StartIndex >= visibleEnd)
            {
                continue;
            }
            areas.Add(area);
        }
        // Ordered by zIndex, then by source order. The tie-breaker matters because List.Sort is
        // not stable.
        areas.Sort((left, right) =>
        {
            var compare = left.ZIndex.CompareTo(right.ZIndex);
            return compare != 0 ? compare : left.SourceOrder.CompareTo(right.SourceOrder);
        });
    }

    /// <summary>
    /// Adds objects by id from two index maps; ids without a stored object are skipped, and a
    /// negative visibleStart is clamped to 0.
    /// </summary>
    private static void AddIndexedObjectsForVisibleRange(
        RenderIrState state,
        int visibleStart,
        int visibleEnd,
        int shiftedLabelVisibleEnd,
        List<JsonElement> objects)
    {
        // 先收集右侧外延标签，再收集原 bar 的对象。
        for (var barIndex = Math.Max(0, visibleStart);
             barIndex < shiftedLabelVisibleEnd;
             barIndex++)
        {
            if (!state.ShiftedLabelIdsByIndex.TryGetValue(barIndex, out var ids))
            {
                continue;
            }
            foreach (var id in ids)
            {
                if (state.ObjectsById.TryGetValue(id, out var drawing))
                {
                    objects.Add(drawing);
                }
            }
        }
        // Anchored objects use the exclusive visibleEnd, while the loop above runs to
        // shiftedLabelVisibleEnd so labels shifted right past the last visible bar are still
        // collected.
        for (var barIndex = Math.Max(0, visibleStart); barIndex < visibleEnd; barIndex++)
        {
            if (!state.ObjectIdsByAnchorIndex.TryGetValue(barIndex, out var ids))
            {
                continue;
            }
            foreach (var id in ids)
            {
                if (state.ObjectsById.TryGetValue(id, out var drawing))
                {
                    objects.Add(drawing);
                }
            }
        }
    }

    /// <summary>
    /// Objects without an anchor index are tested one at a time; ShouldIncludeSinglePointDrawing
    /// decides using the time map and both range ends.
    /// </summary>
    private static void AddUnindexedObjectsForVisibleRange(
        RenderIrState state,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        int shiftedLabelVisibleEnd,
        List<JsonElement> objects)
    {
        foreach (var id in state.UnindexedObjectIds)
        {
            if (!state.ObjectsById.TryGetValue(id, out var drawing))
            {
                continue;
            }
            if (ShouldIncludeSinglePointDrawing(
                    drawing,
                    timeIndexMap,
                    visibleStart,
                    visibleEnd,
                    shiftedLabelVisibleEnd))
            {
                objects.Add(drawing);
            }
        }
    }

    /// <summary>
    /// Sorts in place using CompareObjectDrawingOrder; it is internal so other code can apply the
    /// same order.
    /// </summary>
    internal static void SortObjectsForRendering(
        RenderIrState state,
        List<JsonElement> objects)
    {
        objects.Sort((left, right) => CompareObjectDrawingOrder(state, left, right));
    }

    private static int CompareObjectDrawingOrder(
        RenderIrState state,
        JsonElement left,
        JsonElement right)
    {
        // objectId is preferred; a blank or whitespace value falls back to id.
        var leftId = ReadString(left, "objectId");
        if (string.IsNullOrWhiteSpace(leftId))
        {
            leftId = ReadString(left, "id");
        }
        var rightId = ReadString(right, "objectId");
        if (string.IsNullOrWhiteSpace(rightId))
        {
            rightId = ReadString(right, "id");
        }

        return CompareObjectRenderOrder(state, leftId, rightId);
    }

    /// <summary>
    /// Objects are ordered by source order, then insertion order, then ordinal id. Ids missing from
    /// either map count as int.MaxValue and sort after known ones. Example: two objects with source
    /// order 3 and insertion orders 10 and 7 draw the second one first.
    /// </summary>
    private static int CompareObjectRenderOrder(
        RenderIrState state,
        string? left,
        string? right)
    {
        var leftSource = state.ObjectSourceOrderById.TryGetValue(left, out var leftSourceValue)
            ? leftSourceValue
            : int.MaxValue;
        var rightSource = state.ObjectSourceOrderById.TryGetValue(right, out var rightSourceValue)
            ? rightSourceValue
            : int.MaxValue;
        var sourceCompare = leftSource.CompareTo(rightSource);
        if (sourceCompare != 0)
        {
            return sourceCompare;
        }

        var leftInsertion = state.ObjectInsertionOrderById.TryGetValue(left, out var leftInsertionValue)
            ? leftInsertionValue
            : int.MaxValue;
        var rightInsertion = state.ObjectInsertionOrderById.TryGetValue(right, out var rightInsertionValue)
            ? rightInsertionValue
            : int.MaxValue;
        var insertionCompare = leftInsertion.CompareTo(rightInsertion);

        // The final ordinal comparison gives a total order, so the unstable List.Sort produces the
        // same sequence every frame.
        return insertionCompare != 0 ? insertionCompare : StringComparer.Ordinal.Compare(left, right);
    }

    /// <summary>
    /// Builds one render item per visible, in-range series and copies its values into a pooled
    /// buffer.
    /// </summary>
    private List<SeriesRenderItem> ResolveRenderableSeries(
        RenderIrState state,
        int visibleStart,
        int visibleEnd,
        SeriesCacheContext cacheContext)
    {
        var result = new List<SeriesRenderItem>(state.SeriesByPlotId.Count);
        foreach (var series in state.SeriesByPlotId.Values)
        {
            var sourceIndex = ResolveSeriesSourceIndex(series);
            var fieldIndex = ResolveSeriesFieldIndex(series);
            // Series whose field is hidden, or whose draw type cannot be resolved, are skipped.
            if (!IndicatorRenderVisibility.TryGetSeriesDrawType(
                    series,
                    _activeFieldDrawTypes,
                    _activeLineIsVisibleFlags,
                    out var drawType))
            {
                continue;
            }

            // A non-blank active color key for the field wins, and the key resolved at the same
            // field index is used; otherwise the series' own key applies.
            var colorKey = fieldIndex >= 0 &&
                           fieldIndex < _activeLineColorKeys.Count &&
                           !string.IsNullOrWhiteSpace(_activeLineColorKeys[fieldIndex])
                ? _resolvedLineColorKeys[fieldIndex]
                : series.ColorKey;
            // Line width comes from the field settings when the field index is in range, otherwise
            // from the series, and is at least 1 either way; a width of 0 becomes 1.
            var lineWidth = fieldIndex >= 0 && fieldIndex < _activeLineWidths.Count
                ? Math.Max(1, _activeLineWidths[fieldIndex])
                : Math.Max(1, series.LineWidth);
            // A line style supplied by RenderIR overrides the field's dashed flag.
            var isDashed = series.HasLineStyleFromRenderIr
                ? series.IsDashedFromRenderIr
                : fieldIndex >= 0 &&
                  fieldIndex < _activeLineIsDashed.Count &&
                  _activeLineIsDashed[fieldIndex];
            // The copied range is clamped to [max(0, visibleStart), min(visibleEnd,
            // Values.Count)); an empty or inverted range yields no item.
            var start = Math.Max(0, visibleStart);
            var end = Math.Min(visibleEnd, series.Values.Count);
            if (start >= end)
            {
                continue;
            }

            var historySignature = CreateSeriesHistorySignature(
                series,
                state.RowCount,
                start,
                end,
                sourceIndex,
                fieldIndex,
                drawType,
                colorKey,
                isDashed,
                lineWidth,
                cacheContext);
            // When a history entry matches, copying resumes from the signature's End. Curves back
            // up by up to two points so the new part joins the cached line, while other types
            // start exactly at End. Example: with start 100 and End 150, a curve starts at 148 and
            // a bar at 150.
            var historyCache = FindSeriesHistory(historySignature);
            if (historyCache is not null)
            {
                var previousEnd = historySignature!.Value.End;
                start = drawType == IndicatorDrawType.Curve
                    ? Math.Max(start, previousEnd - 2)
                    : previousEnd;
            }
            var itemValueCount = end - start;
            // Rent may return a longer array. itemValueCount carries the real length, and
            // ReturnSeriesBuffers hands the array back after drawing.
            var itemValues = ArrayPool<double?>.Shared.Rent(itemValueCount);
            for (var index = start; index < end; index++)
            {
                itemValues[index - start] = series.Values[index];
            }
            result.Add(new SeriesRenderItem(
                series.PlotId,
                itemValues,
                itemValueCount,
                start,
                sourceIndex,
                fieldIndex,
                drawType,
                colorKey,
                isDashed,
                lineWidth,
                0,
                historySignature,
                historyCache));
        }
        // Items are ordered by field index with negative indexes last, then by PlotId ordinally.
        // This fixes the order in which series draw within each pass.
        result.Sort((left, right) =>
        {
            var leftFieldIndex = left.FieldIndex < 0 ? int.MaxValue : left.FieldIndex;
            var rightFieldIndex = right.FieldIndex < 0 ? int.MaxValue : right.FieldIndex;
            var compare = leftFieldIndex.CompareTo(rightFieldIndex);
            return compare != 0 ? compare : string.CompareOrdinal(left.PlotId, right.PlotId);
        });
        return result;
    }

    /// <summary>
    /// Collects the field index of every series in the state, visible or not, so drawings for a
    /// field that has a series stay suppressed even while that series is hidden. The set holds
    /// field indexes despite its name.
    /// </summary>
    private HashSet<int> BuildSuppressedSeriesSourceIndexes(RenderIrState state)
    {
        var result = new HashSet<int>();
        foreach (var series in state.SeriesByPlotId.Values)
        {
            var fieldIndex = ResolveSeriesFieldIndex(series);
            if (fieldIndex >= 0)
            {
                result.Add(fieldIndex);
            }
        }
        return result;
    }

    /// <summary>
    /// A non-negative SourceIndex wins; otherwise PlotId is parsed as an invariant-culture integer.
    /// Example: PlotId "12" gives 12, and a non-numeric PlotId gives -1.
    /// </summary>
    private static int ResolveSeriesSourceIndex(RenderIrSeriesState series)
    {
        if (series.SourceIndex >= 0)
        {
            return series.SourceIndex;
        }
        return int.TryParse(
            series.PlotId,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var sourceIndex)
            ? sourceIndex
            : -1;
    }

    private static int ResolveSeriesFieldIndex(RenderIrSeriesState series) => series.FieldIndex;

    /// <summary>
    /// Returns true only for polyline, curve or bar drawings, matched case-insensitively, whose id
    /// parses to a non-negative field index present in the set. Nothing is suppressed when the set
    /// is null or empty.
    /// </summary>
    private static bool IsSuppressedSeriesDrawing(
        string? type,
        JsonElement drawing,
        IReadOnlySet<int>? suppressedSeriesSourceIndexes)
    {
        if (suppressedSeriesSourceIndexes == null || suppressedSeriesSourceIndexes.Count == 0)
        {
            return false;
        }
        if (!string.Equals(type, "polyline", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(type, "curve", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(type, "bar", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var fieldIndex = ParseFieldIndexFromDrawingId(drawing);
        return fieldIndex >= 0 && suppressedSeriesSourceIndexes.Contains(fieldIndex);
    }

    /// <summary>
    /// Draws series items in one of two passes: the bar pass takes horizontal lines and both
    /// volume-stick types, and the curve pass takes curves. Other draw types are not drawn here.
    /// Each drawn item records its field index in RenderedSeriesSourceIndexes.
    /// </summary>
    private bool RenderSeries(
        DrawingContext dc,
        List<SeriesRenderItem> seriesItems,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea,
        bool drawBars,
        bool drawCurves)
    {
        var rendered = false;
        if (drawBars)
        {
            foreach (var item in seriesItems)
            {
                // The type pattern is evaluated before &&, so DrawSeriesWithHistory runs only for
                // matching items.
                if (item.DrawType is IndicatorDrawType.HLine
                    or IndicatorDrawType.VolStick
                    or IndicatorDrawType.VolStick2
                    && DrawSeriesWithHistory(dc, item, mapping, yAxis, plotArea))
                {
                    MarkSeriesRendered(item);
                    rendered = true;
                }
            }
        }
        if (drawCurves)
        {
            foreach (var item in seriesItems)
            {
                if (item.DrawType == IndicatorDrawType.Curve
                    && DrawSeriesWithHistory(dc, item, mapping, yAxis, plotArea))
                {
                    MarkSeriesRendered(item);
                    rendered = true;
                }
            }
        }
        return rendered;
    }

    /// <summary>
    /// Returns every rented value array to the shared pool. The items must not be read afterwards,
    /// because the pool can hand the arrays to other renters.
    /// </summary>
    private static void ReturnSeriesBuffers(List<SeriesRenderItem> seriesItems)
    {
        foreach (var item in seriesItems)
        {
            ArrayPool<double?>.Shared.Return(item.Values);
        }
    }

    private void MarkSeriesRendered(SeriesRenderItem item)
    {
        // Negative field indexes are not recorded.
        if (item.FieldIndex >= 0)
        {
            _renderedSeriesSourceIndexes.Add(item.FieldIndex);
        }
    }

    /// <summary>
    /// Strokes one series as a polyline and returns false when there is nothing to draw. A new
    /// figure starts after every null or invalid value, so gaps are not bridged.
    /// </summary>
    private bool DrawSeriesCurve(
        DrawingContext dc,
        SeriesRenderItem item,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea)
    {
        if (item.ValueCount == 0)
        {
            return false;
        }

        // 序列中间可能出现缺失数据，遇到缺失值时断开并重新起段。
        var geometry = new StreamGeometry();

        var segmentStarted = false;
        var hasPoint = false;
        using (var geometryContext = geometry.Open())
        {
            for (var offset = 0; offset < item.ValueCount; offset++)
            {
                // Values are read at ValueOffset plus offset, while the x position uses StartIndex
                // plus offset, which keeps each buffer slot aligned with its bar index.
                var value = item.Values[item.ValueOffset + offset];
                if (value == null || !IndicatorLine.IsValidValue(value.Value))
                {
                    segmentStarted = false;
                    continue;
                }

                var x = IndexToCenterX(item.StartIndex + offset, mapping, plotArea);
                var y = yAxis.PriceToY(value.Value) + plotArea.Top;
                if (!segmentStarted)
                {
                    // Figures are open and unfilled, and each further point is joined with a
                    // stroked line.
                    geometryContext.BeginFigure(new Point(x, y), false);
                    segmentStarted = true;
                }
                else
                {
                    geometryContext.LineTo(new Point(x, y), true);
                }
                hasPoint = true;
            }
        }

        // If every value was null or invalid, no figure was begun and nothing is drawn.
        if (!hasPoint)
        {
            return false;
        }

        // Dashed lines use 3-unit dashes and 3-unit gaps.
        var dashStyle = item.IsDashed
            ? new DashStyle([3, 3], 0)
            : null;
        // Negative field indexes are clamped to 0 for the brush lookup.
        var effectiveFieldIndex = Math.Max(0, item.FieldIndex);
        var brush = ResolveBrush(item.ColorKey, effectiveFieldIndex);
        // Uses flat caps and miter joins with a miter limit of 10.
        var pen = new Pen(
            brush,
            item.LineWidth,
            dashStyle,
            PenLineCap.Flat,
            PenLineJoin.Miter,
            10);

        // A lone value makes a figure with no line, so it is drawn as a dot of SinglePointRadius
        // instead. Since hasPoint is true here, that value is known to be non-null and valid.
        if (item.ValueCount == 1)
        {
            var value = item.Values[item.ValueOffset]!.Value;
            var x = IndexToCenterX(item.StartIndex, mapping, plotArea);
            var y = yAxis.PriceToY(value) + plotArea.Top;
            dc.DrawEllipse(brush, pen, new Point(x, y), SinglePointRadius, SinglePointRadius);
            return true;
        }

        dc.DrawGeometry(null, pen, geometry);
        return true;
    }
}
