/*
 * Draws chart shapes from render-IR data: indicator bar series (with rise/fall color sticks),
 * filled bands between upper and lower values, polylines and anchored images, plus helpers that
 * filter and order JSON drawings. Each drawer turns a data index into pixel X through IndexToLeftX
 * or IndexToCenterX and a value into pixel Y through yAxis.PriceToY plus plotArea.Top. It gathers
 * figures into a StreamGeometry so that each brush is drawn in one call. The band and polyline
 * drawers reuse list fields across calls and clear them first, so calls on one instance must not
 * overlap. Each drawer returns whether it drew anything.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalvaRia.Interface.Chart;
using SkiaSharp;

namespace GalvaRia.Widgets.Chart;

internal sealed partial class RenderIrRenderer
{
    /// <summary>
    /// Draws one bar-type series as bars that run from each value to the zero line, all in one
    /// geometry. It returns false when no value in the series is valid.
    /// </summary>
    private bool DrawSeriesBars(
        DrawingContext dc,
        SeriesRenderItem item,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea)
    {
        // An empty series has nothing to draw, so the caller learns that no output was produced.
        if (item.ValueCount == 0)
        {
            return false;
        }

        double baseBarWidth = ResolveBarWidth(mapping);
        // LittleColumn bars are half the slot width, and every bar is at least 1 pixel wide. For
        // example, a base width of 8 gives 4 for LittleColumn and 8 otherwise.
        double barWidth = Math.Max(1d, item.DrawType == IndicatorDrawType.LittleColumn ? baseBarWidth * 0.5d : baseBarWidth);
        // Pixel Y of value 0, used as the fixed end of every bar so that positive and negative
        // values grow away from a common baseline.
        double zeroY = yAxis.PriceToY(0d) + plotArea.Top;
        // Color sticks are split into rise and fall geometries with their own brushes, so they
        // take a separate path and skip the single-brush logic below.
        if (item.DrawType == IndicatorDrawType.ColorStick)
        {
            return DrawSeriesColorStickBars(dc, item, mapping, yAxis, plotArea, baseBarWidth, zeroY);
        }

        // Wide bars are built as filled rectangles and narrow ones as stroked lines. The same flag
        // later picks a fill or a pen for the whole geometry.
        bool useRectangle = ShouldUseBarRectangle(barWidth);
        StreamGeometry barGeometry = new();
        bool rendered = false;
        using (var context = barGeometry.Open())
        {
            for (int i = 0; i < item.ValueCount; i++)
            {
                // Values are read from a shared buffer starting at ValueOffset, and
                // item.StartIndex + i is the matching chart index. Null or invalid entries leave a
                // gap instead of a zero-height bar.
                double? value = item.Values[item.ValueOffset + i];
                if (!value.HasValue || !IndicatorLine.IsValidValue(value.Value))
                {
                    continue;
                }

                // Adding half the width difference centers a narrowed bar in its slot. With base 8
                // and bar 4 the bar starts 2 pixels to the right.
                double left = IndexToLeftX(item.StartIndex + i, mapping, plotArea, baseBarWidth) + ((baseBarWidth - barWidth) / 2d);
                double top = yAxis.PriceToY(value.Value) + plotArea.Top;
                // Ordering the two Y values lets the same code handle bars above and below zero.
                double ruleTop = Math.Min(top, zeroY);
                double ruleBottom = Math.Max(top, zeroY);
                // A value equal or very close to zero would give no visible height, so the bar is
                // forced to at least 1 pixel.
                if (ruleBottom - ruleTop < 1d)
                {
                    ruleBottom = ruleTop + 1d;
                }

                AppendBarFigure(context, left, ruleTop, barWidth, ruleBottom, useRectangle);
                rendered = true;
            }
        }

        // The geometry is drawn only if at least one bar was added, which saves a draw call for an
        // all-gap series.
        if (!rendered)
        {
            return false;
        }

        // A negative FieldIndex is clamped to 0 before the brush is looked up.
        IBrush brush = ResolveBrush(item.ColorKey, Math.Max(0, item.FieldIndex));
        if (useRectangle)
        {
            dc.DrawGeometry(brush, null, barGeometry);
        }
        else
        {
            dc.DrawGeometry(
                null,
                new Pen(brush, item.LineWidth),
                barGeometry);
        }

        return true;
    }

    /// <summary>
    /// Draws a color-stick series as 1-pixel sticks between each value and zeroY. Values of zero or
    /// more go into a rise geometry and negative values into a fall geometry, and each is drawn
    /// with its own brush.
    /// </summary>
    private bool DrawSeriesColorStickBars(
        DrawingContext dc,
        SeriesRenderItem item,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea,
        double baseBarWidth,
        double zeroY)
    {
        const double colorStickWidth = 1d;
        // With this fixed to false, every stick is stroked with a pen of item.LineWidth instead of
        // being filled.
        const bool useRectangle = false;
        bool hasRise = false;
        bool hasFall = false;
        StreamGeometry riseGeometry = new();
        StreamGeometry fallGeometry = new();
        // Both geometry contexts stay open together so that a single pass over the values can feed
        // either one.
        using (var riseContext = riseGeometry.Open())
        using (var fallContext = fallGeometry.Open())
        {
            for (int i = 0; i < item.ValueCount; i++)
            {
                double? value = item.Values[item.ValueOffset + i];
                if (!value.HasValue || !IndicatorLine.IsValidValue(value.Value))
                {
                    continue;
                }

                // The stick is centered in the full slot width, so a base width of 8 puts the
                // 1-pixel stick 3.5 pixels from the slot's left edge.
                double left = IndexToLeftX(item.StartIndex + i, mapping, plotArea, baseBarWidth) + ((baseBarWidth - colorStickWidth) / 2d);
                double top = yAxis.PriceToY(value.Value) + plotArea.Top;
                double ruleTop = Math.Min(top, zeroY);
                double ruleBottom = Math.Max(top, zeroY);
                if (ruleBottom - ruleTop < 1d)
                {
                    ruleBottom = ruleTop + 1d;
                }

                // Zero counts as a rise, so a value of exactly 0 draws a 1-pixel rise stick at the
                // baseline.
                if (value.Value >= 0d)
                {
                    AppendBarFigure(riseContext, left, ruleTop, colorStickWidth, ruleBottom, useRectangle);
                    hasRise = true;
                }
                else
                {
                    AppendBarFigure(fallContext, left, ruleTop, colorStickWidth, ruleBottom, useRectangle);
                    hasFall = true;
                }
            }
        }

        if (hasRise)
        {
            if (useRectangle)
            {
                dc.DrawGeometry(_colorStickRiseBrush, null, riseGeometry);
            }
            else
            {
                dc.DrawGeometry(
                    null,
                    new Pen(_colorStickRiseBrush, item.LineWidth),
                    riseGeometry);
            }
        }

        if (hasFall)
        {
            if (useRectangle)
            {
                dc.DrawGeometry(_colorStickFallBrush, null, fallGeometry);
            }
            else
            {
                dc.DrawGeometry(
                    null,
                    new Pen(_colorStickFallBrush, item.LineWidth),
                    fallGeometry);
            }
        }

        // True when at least one stick of either color was drawn.
        return hasRise || hasFall;
    }

    /// <summary>
    /// Draws the precomputed area states whose ZIndex lies in the half-open range [minZInclusive,
    /// maxZExclusive). This lets callers draw areas in layers around other content. The default
    /// bounds admit every area.
    /// </summary>
    private bool RenderAreas(
        DrawingContext dc,
        IReadOnlyList<RenderIrAreaState> areas,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea,
        int minZInclusive = int.MinValue,
        int maxZExclusive = int.MaxValue)
    {
        bool rendered = false;
        foreach (RenderIrAreaState area in areas)
        {
            if (area.ZIndex < minZInclusive || area.ZIndex >= maxZExclusive)
            {
                continue;
            }

            // The non-short-circuit |= makes sure every matching area is drawn even after one has
            // already reported output.
            rendered |= DrawArea(dc, area, visibleStart, visibleEnd, mapping, yAxis, plotArea);
        }

        return rendered;
    }

    /// <summary>
    /// Fills the band between UpperValues and LowerValues for the part of an area state that falls
    /// in the visible index range. It splits the band into polygons wherever indexes jump or the
    /// fill color changes.
    /// </summary>
    private bool DrawArea(
        DrawingContext dc,
        RenderIrAreaState area,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea)
    {
        // Indexes must be sorted ascending. With Indexes [3,4,5,8], visibleStart 4 and visibleEnd
        // 8, start is 1 and end is 3, so only indexes 4 and 5 are used.
        int start = LowerBound(area.Indexes, visibleStart);
        int end = LowerBound(area.Indexes, visibleEnd);
        // A filled band needs at least two columns. Fewer visible points cannot form a polygon.
        if (end - start < 2)
        {
            return false;
        }

        IBrush fillBrush = ResolveAreaBrush(area.FillColor);
        IBrush? upperBrush = string.IsNullOrWhiteSpace(area.UpperColor) ? null : ResolveAreaBrush(area.UpperColor!);
        IBrush? lowerBrush = string.IsNullOrWhiteSpace(area.LowerColor) ? null : ResolveAreaBrush(area.LowerColor!);
        // Up/down coloring applies only when both colors are set and no explicit fill color was
        // given. Otherwise the whole band uses fillBrush.
        bool conditionalFill = upperBrush != null && lowerBrush != null && !area.HasExplicitFillColor;
        bool rendered = false;

        // The shared list fields are cleared here so that points left from an earlier call are
        // never drawn.
        List<Point> upperPoints = _areaFillUpperPoints;
        List<Point> lowerPoints = _areaFillLowerPoints;
        upperPoints.Clear();
        lowerPoints.Clear();
        IBrush currentBrush = fillBrush;

        // Emits the collected points as one closed polygon: forward along the upper edge, then
        // back along the lower edge. It fills and outlines the polygon with the current brush.
        // Runs with fewer than two points are dropped. Both lists are always left empty.
        void FlushSegment()
        {
            if (upperPoints.Count < 2 || lowerPoints.Count < 2)
            {
                upperPoints.Clear();
                lowerPoints.Clear();
                return;
            }

            StreamGeometry segmentGeometry = new();
            using (var context = segmentGeometry.Open())
            {
                context.BeginFigure(upperPoints[0], true);
                for (int p = 1; p < upperPoints.Count; p++)
                {
                    context.LineTo(upperPoints[p], true);
                }

                for (int p = lowerPoints.Count - 1; p >= 0; p--)
                {
                    context.LineTo(lowerPoints[p], true);
                }

                context.EndFigure(true);
            }

            dc.DrawGeometry(currentBrush, new Pen(currentBrush, 1d), segmentGeometry);
            upperPoints.Clear();
            lowerPoints.Clear();
            rendered = true;
        }

        // -1 marks that no point has been taken yet, so IsContinuousRenderIndex treats the first
        // point as continuous.
        int lastRenderIndex = -1;
        for (int i = start; i < end; i++)
        {
            double upperValue = area.UpperValues[i];
            double lowerValue = area.LowerValues[i];
            // When upper equals lower, the lower brush is chosen.
            IBrush valueBrush = conditionalFill ? (upperValue > lowerValue ? upperBrush! : lowerBrush!) : fillBrush;
            int renderIndex = area.Indexes[i];
            // A jump in render index, such as 5 followed by 7, closes the current polygon so that
            // the fill does not bridge the gap.
            if (!IsContinuousRenderIndex(lastRenderIndex, renderIndex))
            {
                FlushSegment();
            }

            // Brushes are compared by reference, so a change of color closes the polygon. The last
            // upper and lower points are then re-added, and the next color starts where the
            // previous one ended with no gap.
            if (!ReferenceEquals(currentBrush, valueBrush))
            {
                if (upperPoints.Count > 0)
                {
                    Point prevUpper = upperPoints[^1];
                    Point prevLower = lowerPoints[^1];
                    FlushSegment();
                    upperPoints.Add(prevUpper);
                    lowerPoints.Add(prevLower);
                }
            }

            currentBrush = valueBrush;
            double x = IndexToCenterX(renderIndex, mapping, plotArea);
            upperPoints.Add(new Point(x, yAxis.PriceToY(upperValue) + plotArea.Top));
            lowerPoints.Add(new Point(x, yAxis.PriceToY(lowerValue) + plotArea.Top));
            lastRenderIndex = renderIndex;
        }

        // Flushes the final run, which the loop itself never closes.
        FlushSegment();
        return rendered;
    }

    /// <summary>
    /// Two indexes are continuous when there is no previous index (a negative value) or when the
    /// current one follows directly. For example, 4 then 5 is continuous, and 4 then 6 is not.
    /// </summary>
    internal static bool IsContinuousRenderIndex(int previousIndex, int currentIndex)
    {
        return previousIndex < 0 || currentIndex == previousIndex + 1;
    }

    /// <summary>
    /// Binary search for the first position whose value is at least target, over an ascending
    /// array. It returns values.Length when every value is smaller, and 0 for an empty array.
    /// </summary>
    private static int LowerBound(int[] values, int target)
    {
        int left = 0;
        int right = values.Length;
        while (left < right)
        {
            int middle = left + ((right - left) / 2);
            if (values[middle] < target)
            {
                left = middle + 1;
            }
            else
            {
                right = middle;
            }
        }

        return left;
    }

    /// <summary>
    /// Copies the state's time-key-to-index map into a new dictionary with ordinal, case-sensitive
    /// key comparison.
    /// </summary>
    private static Dictionary<string, int> BuildTimeIndexMap(RenderIrState state)
    {
        return new Dictionary<string, int>(state.TimeIndexByKey, StringComparer.Ordinal);
    }

    /// <summary>
    /// A drawing fills the whole pane when it is a pane image, or when its type is "background"
    /// (case-insensitive) and it has no x or a null x.
    /// </summary>
    private static bool IsFullBackgroundDrawing(JsonElement drawing)
    {
        return IndicatorMediaResource.IsPaneImage(drawing)
            || (string.Equals(ReadString(drawing, "type"), "background", StringComparison.OrdinalIgnoreCase)
                && (!drawing.TryGetProperty("x", out JsonElement x) || x.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null));
    }

    /// <summary>
    /// Draws a cached bitmap at its natural size, clipped to the plot area. Pane images sit at the
    /// plot's top-left corner. Other images put their top-left corner at the anchor index's center
    /// X and the Y of their "y" value.
    /// </summary>
    private bool DrawImage(
        DrawingContext dc,
        JsonElement drawing,
        Dictionary<string, int> timeIndexMap,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea)
    {
        // A missing image cache and an unknown resource are both treated as nothing to draw.
        Bitmap? bitmap = _imageCache?.Get(ReadString(drawing, "resource"));
        if (bitmap == null)
        {
            return false;
        }

        Point location = plotArea.TopLeft;
        if (!IndicatorMediaResource.IsPaneImage(drawing))
        {
            // A non-pane image needs a resolvable index and a finite numeric y. Otherwise it is
            // skipped and no fallback position is used.
            if (!TryResolveDrawingIndex(drawing, timeIndexMap, out int index)
                || !drawing.TryGetProperty("y", out JsonElement yElement)
                || yElement.ValueKind != JsonValueKind.Number
                || !yElement.TryGetDouble(out double value)
                || !double.IsFinite(value))
            {
                return false;
            }

            location = new Point(IndexToCenterX(index, mapping, plotArea), yAxis.PriceToY(value) + plotArea.Top);
        }

        // The clip is pushed for the rest of the method and popped when pushedState is disposed on
        // return.
        using var pushedState = dc.PushClip(plotArea);
        dc.DrawImage(bitmap, new Rect(location, bitmap.Size));
        return true;
    }

    /// <summary>
    /// Lists the object elements of a drawings array with their array position and zIndex (default
    /// 0), sorted by zIndex and then by position. A non-array input gives an empty list.
    /// </summary>
    internal static List<RenderIrDrawingOrder> ResolveDrawingOrder(JsonElement drawings)
    {
        List<RenderIrDrawingOrder> order = [];
        if (drawings.ValueKind != JsonValueKind.Array)
        {
            return order;
        }

        int sourceIndex = 0;
        foreach (JsonElement drawing in drawings.EnumerateArray())
        {
            if (drawing.ValueKind == JsonValueKind.Object)
            {
                order.Add(new RenderIrDrawingOrder(sourceIndex, ReadInt32(drawing, "zIndex", 0)));
            }

            // The counter also advances past non-object elements, so SourceIndex always matches
            // the position in the original array.
            sourceIndex++;
        }

        order.Sort(CompareDrawingOrder);
        return order;
    }

    /// <summary>
    /// Array-level entry point. A value that is not a JSON array yields no drawings instead of
    /// failing during enumeration.
    /// </summary>
    private static List<OrderedDrawing> BuildOrderedDrawings(
        JsonElement drawings,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd)
    {
        if (drawings.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return BuildOrderedDrawings(drawings.EnumerateArray(), timeIndexMap, visibleStart, visibleEnd);
    }

    /// <summary>
    /// Keeps the object drawings that pass the visibility test and pairs each with its source
    /// position and zIndex. It then sorts them into draw order, where lower zIndex comes first and
    /// ties keep source order.
    /// </summary>
    private static List<OrderedDrawing> BuildOrderedDrawings(
        IEnumerable<JsonElement> drawings,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        int? shiftedLabelVisibleEnd = null)
    {
        List<OrderedDrawing> ordered = [];
        int sourceIndex = 0;
        foreach (JsonElement drawing in drawings)
        {
            if (drawing.ValueKind == JsonValueKind.Object)
            {
                if (!ShouldIncludeSinglePointDrawing(drawing, timeIndexMap, visibleStart, visibleEnd, shiftedLabelVisibleEnd))
                {
                    // A skipped drawing still takes up a source position, so the order of the
                    // remaining drawings matches the full list.
                    sourceIndex++;
                    continue;
                }

                ordered.Add(new OrderedDrawing(drawing, new RenderIrDrawingOrder(sourceIndex, ReadInt32(drawing, "zIndex", 0))));
            }

            sourceIndex++;
        }

        // List.Sort is not stable, so the SourceIndex tie-break in CompareDrawingOrder keeps
        // equal-zIndex drawings in their source order.
        ordered.Sort((left, right) => CompareDrawingOrder(left.Order, right.Order));
        return ordered;
    }

    /// <summary>
    /// Decides whether a drawing with at most one anchor point should be drawn for the visible
    /// range [visibleStart, visibleEnd).
    /// </summary>
    internal static bool ShouldIncludeSinglePointDrawing(
        JsonElement drawing,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        int? shiftedLabelVisibleEnd = null)
    {
        if (IsFullBackgroundDrawing(drawing))
        {
            return true;
        }

        // A drawing with neither anchorIndex nor x has no position to test, so it is always kept.
        if (!drawing.TryGetProperty("anchorIndex", out _) && !drawing.TryGetProperty("x", out _))
        {
            return true;
        }

        double offset = RenderIrLabelPosition.ReadOffset(drawing);
        // Only drawings with a non-zero offset may use the wider shiftedLabelVisibleEnd. With
        // index 98, offset 3, visibleEnd 100 and shiftedLabelVisibleEnd 105, position 101 passes
        // the check, but it would fail against 100.
        int observationVisibleEnd = offset == 0d ? visibleEnd : shiftedLabelVisibleEnd ?? visibleEnd;
        // A drawing whose anchor cannot be resolved is dropped. Otherwise its shifted position
        // must fall inside the half-open visible range.
        return TryResolveDrawingIndex(drawing, timeIndexMap, out int index)
            && index + offset >= visibleStart
            && index + offset < observationVisibleEnd;
    }

    /// <summary>
    /// Orders first by ZIndex and then by SourceIndex. Equal pairs compare as 0.
    /// </summary>
    private static int CompareDrawingOrder(RenderIrDrawingOrder left, RenderIrDrawingOrder right)
    {
        int zComparison = left.ZIndex.CompareTo(right.ZIndex);
        if (zComparison != 0)
        {
            return zComparison;
        }

        return left.SourceIndex.CompareTo(right.SourceIndex);
    }

    /// <summary>
    /// Strokes a polyline from the drawing's "points" array. Segments are drawn only between
    /// consecutive chart indexes and are clipped to the visible range. A lone point is drawn as a
    /// dot instead.
    /// </summary>
    private bool DrawPolyline(
        DrawingContext dc,
        JsonElement drawing,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea,
        Dictionary<string, JsonElement> stylesMap)
    {
        if (!drawing.TryGetProperty("points", out JsonElement points) || points.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // Drawings that IsLegacyCoveredVolStickDrawing reports are not drawn here and return
        // false.
        if (IsLegacyCoveredVolStickDrawing(drawing))
        {
            return false;
        }

        string styleColor = ReadStyleStringFromId(drawing, "color", stylesMap);
        // If ApplyFieldStyle rejects the drawing, nothing is drawn. On success it supplies the
        // field index and color key used for the brush and the per-field defaults.
        if (!ApplyFieldStyle(drawing, styleColor, out int fieldIndex, out string colorKey))
        {
            return false;
        }

        IBrush brush = ResolveBrush(colorKey, Math.Max(0, fieldIndex));
        // The default width comes from the active line widths when fieldIndex is in range, with a
        // floor of 1. Otherwise it is 1.
        int defaultWidth = fieldIndex >= 0 && fieldIndex < _activeLineWidths.Count
            ? Math.Max(1, _activeLineWidths[fieldIndex])
            : 1;
        double lineWidth = ReadLineWidthFromId(drawing, defaultWidth, stylesMap);
        bool dashed = fieldIndex >= 0 && fieldIndex < _activeLineIsDashed.Count && _activeLineIsDashed[fieldIndex];
        // A line style read from the drawing's style overrides the field's dash setting in either
        // direction.
        if (TryResolveLineStyleFromDrawingStyle(drawing, stylesMap: stylesMap, out var drawingLineStyle))
        {
            dashed = drawingLineStyle;
        }
        // Dashed lines use a 3-on, 3-off pattern starting at offset 0.
        Pen pen = new(brush, lineWidth, dashed ? new DashStyle([3, 3], 0) : null);
        StreamGeometry geometry = new();
        // 复用列表，避免每帧新分配
        List<RenderIrPoint> visiblePoints = _polylinePoints;
        visiblePoints.Clear();
        // Growing the reused list to the array length up front means that adding points does not
        // reallocate.
        if (visiblePoints.Capacity < points.GetArrayLength())
        {
            visiblePoints.Capacity = points.GetArrayLength();
        }

        foreach (JsonElement pointElement in points.EnumerateArray())
        {
            // No visible range is passed here, unlike TryMapPoint in the area drawer. Points
            // outside the view are kept so that segments crossing its edge can reach the clipping
            // step.
            if (TryMapPointWithoutVisibility(pointElement, timeIndexMap, out int index, out double value))
            {
                visiblePoints.Add(new RenderIrPoint(index, value));
            }
        }

        bool rendered = false;
        using (var context = geometry.Open())
        {
            for (int i = 1; i < visiblePoints.Count; i++)
            {
                RenderIrPoint previous = visiblePoints[i - 1];
                RenderIrPoint current = visiblePoints[i];
                // Points that are not on adjacent indexes are not joined, which leaves a gap in
                // the line.
                if (!IsContinuousRenderIndex(previous.Index, current.Index))
                {
                    continue;
                }

                // A segment that TryClipPolylineSegment rejects for the visible range is skipped.
                // The clipped render indexes and values it returns are used below.
                if (!TryClipPolylineSegment(previous, current, visibleStart, visibleEnd, out double startRenderIndex, out double endRenderIndex, out double startValue, out double endValue))
                {
                    continue;
                }

                double previousX = IndexToCenterX(previous.Index, mapping, plotArea);
                double currentX = IndexToCenterX(current.Index, mapping, plotArea);
                // The clipped render indexes become fractions between the two endpoints. Lerp then
                // places the clipped X positions between the endpoints' center X values.
                double startFactor = GetInterpolationFactor(previous.Index, current.Index, startRenderIndex);
                double endFactor = GetInterpolationFactor(previous.Index, current.Index, endRenderIndex);
                double startX = Lerp(previousX, currentX, startFactor);
                double endX = Lerp(previousX, currentX, endFactor);
                double startY = yAxis.PriceToY(startValue) + plotArea.Top;
                double endY = yAxis.PriceToY(endValue) + plotArea.Top;
                // Each segment is its own open figure, so gaps between segments stay unconnected.
                context.BeginFigure(new Point(startX, startY), false);
                context.LineTo(new Point(endX, endY));
                rendered = true;
            }
        }

        // A single mapped point has no segment, so when it is visible it is drawn as a dot of
        // radius max(1, lineWidth / 2). A width of 4 gives radius 2.
        if (visiblePoints.Count == 1)
        {
            RenderIrPoint point = visiblePoints[0];
            if (point.Index >= visibleStart && point.Index < visibleEnd)
            {
                dc.DrawEllipse(
                    brush,
                    pen,
                    new Point(IndexToCenterX(point.Index, mapping, plotArea), yAxis.PriceToY(point.YValue) + plotArea.Top),
                    Math.Max(1d, lineWidth / 2d),
                    Math.Max(1d, lineWidth / 2d));
                // The shared list is cleared on every exit so that it does not keep this drawing's
                // points.
                visiblePoints.Clear();
                return true;
            }
        }

        if (!rendered)
        {
            visiblePoints.Clear();
            return false;
        }

        dc.DrawGeometry(null, pen, geometry);
        visiblePoints.Clear();
        return true;
    }

    /// <summary>
    /// Fills the band between a JSON drawing's "upper" and "lower" point arrays. It applies the
    /// same segment and color-switch rules as the area-state version, but maps each point through
    /// the time index map first.
    /// </summary>
    private bool DrawArea(
        DrawingContext dc,
        JsonElement drawing,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        RenderMapping mapping,
        YAxis yAxis,
        Rect plotArea,
        Dictionary<string, JsonElement> stylesMap)
    {
        if (!drawing.TryGetProperty("upper", out JsonElement upper)
            || !drawing.TryGetProperty("lower", out JsonElement lower)
            || upper.ValueKind != JsonValueKind.Array
            || lower.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // Extra points in the longer array are ignored, because points are paired by position.
        int count = Math.Min(upper.GetArrayLength(), lower.GetArrayLength());
        if (count == 0)
        {
            return false;
        }

        // fillColor and then color both count as an explicit fill, which turns off up/down
        // coloring.
        string fillColor = ReadStyleStringFromId(drawing, "fillColor", stylesMap);
        bool explicitFill = !string.IsNullOrWhiteSpace(fillColor);
        if (!explicitFill)
        {
            fillColor = ReadStyleStringFromId(drawing, "color", stylesMap);
            explicitFill = !string.IsNullOrWhiteSpace(fillColor);
        }

        // upColor and downColor are fallbacks for upperColor and lowerColor.
        string upperColor = ReadStyleStringFromId(drawing, "upperColor", stylesMap);
        if (string.IsNullOrWhiteSpace(upperColor))
        {
            upperColor = ReadStyleStringFromId(drawing, "upColor", stylesMap);
        }

        string lowerColor = ReadStyleStringFromId(drawing, "lowerColor", stylesMap);
        if (string.IsNullOrWhiteSpace(lowerColor))
        {
            lowerColor = ReadStyleStringFromId(drawing, "downColor", stylesMap);
        }

        // Without an explicit fill, the base brush falls back to the upper color and then the
        // lower color. explicitFill stays false, so conditional coloring can still apply.
        if (string.IsNullOrWhiteSpace(fillColor))
        {
            fillColor = !string.IsNullOrWhiteSpace(upperColor)
                ? upperColor
                : lowerColor;
        }

        // A drawing with no usable color at all is not drawn.
        if (string.IsNullOrWhiteSpace(fillColor))
        {
            return false;
        }

        IBrush fillBrush = ResolveAreaBrush(fillColor);
        IBrush? upperBrush = string.IsNullOrWhiteSpace(upperColor) ? null : ResolveAreaBrush(upperColor!);
        IBrush? lowerBrush = string.IsNullOrWhiteSpace(lowerColor) ? null : ResolveAreaBrush(lowerColor!);
        bool conditionalFill = upperBrush != null && lowerBrush != null && !explicitFill;
        bool rendered = false;

        List<Point> upperPoints = _areaFillUpperPoints;
        List<Point> lowerPoints = _areaFillLowerPoints;
        upperPoints.Clear();
        lowerPoints.Clear();
        IBrush currentBrush = fillBrush;

        // Same polygon emission as in the area-state version: upper edge forward, lower edge back,
        // filled and outlined with the current brush. Runs shorter than two points are dropped and
        // the lists are emptied.
        void FlushSegment()
        {
            if (upperPoints.Count < 2 || lowerPoints.Count < 2)
            {
                upperPoints.Clear();
                lowerPoints.Clear();
                return;
            }

            StreamGeometry segmentGeometry = new();
            using (var context = segmentGeometry.Open())
            {
                context.BeginFigure(upperPoints[0], true);
                for (int p = 1; p < upperPoints.Count; p++)
                {
                    context.LineTo(upperPoints[p]);
                }
                for (int p = lowerPoints.Count - 1; p >= 0; p--)
                {
                    context.LineTo(lowerPoints[p]);
                }

                context.EndFigure(true);
            }

            dc.DrawGeometry(currentBrush, new Pen(currentBrush, 1d), segmentGeometry);
            upperPoints.Clear();
            lowerPoints.Clear();
            rendered = true;
        }

        int lastRenderIndex = -1;
        for (int i = 0; i < count; i++)
        {
            // Each pair must map inside the visible range and land on the same index. Any failure
            // ends the current polygon, and lastRenderIndex is reset so that the next good pair
            // starts a new run.
            if (!TryMapPoint(upper[i], timeIndexMap, visibleStart, visibleEnd, out int upperIndex, out double upperValue)
                || !TryMapPoint(lower[i], timeIndexMap, visibleStart, visibleEnd, out int lowerIndex, out double lowerValue)
                || upperIndex != lowerIndex)
            {
                FlushSegment();
                lastRenderIndex = -1;
                continue;
            }

            if (!IsContinuousRenderIndex(lastRenderIndex, upperIndex))
            {
                FlushSegment();
            }

            IBrush valueBrush = conditionalFill ? (upperValue > lowerValue ? upperBrush! : lowerBrush!) : fillBrush;
            // On a color change the last point pair is carried into the new polygon, so adjacent
            // colors meet without a gap.
            if (!ReferenceEquals(currentBrush, valueBrush))
            {
                if (upperPoints.Count > 0)
                {
                    Point prevUpper = upperPoints[^1];
                    Point prevLower = lowerPoints[^1];
                    FlushSegment();
                    upperPoints.Add(prevUpper);
                    lowerPoints.Add(prevLower);
                }
            }

            currentBrush = valueBrush;
            double x = IndexToCenterX(upperIndex, mapping, plotArea);
            upperPoints.Add(new Point(x, yAxis.PriceToY(upperValue) + plotArea.Top));
            lowerPoints.Add(new Point(x, yAxis.PriceToY(lowerValue) + plotArea.Top));
            lastRenderIndex = upperIndex;
        }

        FlushSegment();
        return rendered;
    }

    /// <summary>
    /// Reads a bar drawing anchored inside [visibleStart, visibleEnd). Its span runs from y0 to y1,
    /// with each defaulting to 0 when missing, and both must be valid values.
    /// </summary>
    private static bool TryReadBar(
        JsonElement drawing,
        Dictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        Dictionary<string, JsonElement> stylesMap,
        out BarItem bar)
    {
        bar = default;
        if (!TryResolveDrawingIndex(drawing, timeIndexMap, out int index)
            || index < visibleStart
            || index >= visibleEnd)
        {
            return false;
        }

        double bottom = ReadDouble(drawing, "y0", 0d);
        double top = ReadDouble(drawing, "y1", 0d);
        if (!IndicatorLine.IsValidValue(bottom) || !IndicatorLine.IsValidValue(top))
        {
            return false;
        }

        bar = new BarItem(index, bottom, top, ReadBarStyle(drawing, stylesMap));
        return true;
    }

    /// <summary>
    /// Builds a bar's style. The color is fillColor, falling back to color. The bar is a color
    /// stick when isColorStick is non-zero or either color string is COLORSTICK (case-insensitive).
    /// The width is used only when one is read, with a default of 1. The fourth constructor
    /// argument is false only when "filled" is exactly 0.
    /// </summary>
    internal static RenderIrBarStyle ReadBarStyle(JsonElement drawing, Dictionary<string, JsonElement> stylesMap)
    {
        string fillColor = ReadStyleStringFromId(drawing, "fillColor", stylesMap);
        string borderColor = ReadStyleStringFromId(drawing, "color", stylesMap);
        string colorString = string.IsNullOrWhiteSpace(fillColor) ? borderColor : fillColor;
        bool isColorStick = ReadStyleDoubleFromId(drawing, "isColorStick", 0d, stylesMap) != 0d
            || string.Equals(colorString, "COLORSTICK", StringComparison.OrdinalIgnoreCase)
            || string.Equals(borderColor, "COLORSTICK", StringComparison.OrdinalIgnoreCase);
        if (isColorStick)
        {
            // Color sticks get their colors elsewhere, so the COLORSTICK marker is not kept as a
            // color string.
            colorString = string.Empty;
        }

        bool hasWidth = TryReadPositiveStyleDoubleFromId(drawing, "width", stylesMap, out double width);
        double hollowMode = ReadStyleDoubleFromId(drawing, "filled", 1d, stylesMap);
        string barStyle = ReadStyleStringFromId(drawing, "barStyle", stylesMap);
        return new RenderIrBarStyle(
            colorString,
            hasWidth ? width : 1d,
            hasWidth,
            !(hollowMode == 0d),
            barStyle,
            isColorStick);
    }

    /// <summary>
    /// Color sticks are always 1 pixel wide. An explicit positive, finite width is used as given.
    /// Otherwise candles take the base width, with a floor of 1, and other bars take 1. For
    /// example, a base width of 0.6 gives 1.
    /// </summary>
    internal static double ResolveRenderIrBarWidth(RenderIrBarStyle style, double baseBarWidth, bool isCandle = true)
    {
        if (style.IsColorStick)
        {
            return 1d;
        }

        if (style.HasExplicitWidth && IsPositiveFinite(style.Width))
        {
            return style.Width;
        }

        return isCandle ? Math.Max(1d, baseBarWidth) : 1d;
    }

    /// <summary>
    /// Rejects zero, negatives, NaN and both infinities.
    /// </summary>
    private static bool IsPositiveFinite(double value)
    {
        return value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Only widths strictly greater than BarRectThreshold are drawn as filled rectangles. Widths at
    /// or below it are stroked as lines.
    /// </summary>
    internal static bool ShouldUseBarRectangle(double width)
    {
        return width > BarRectThreshold;
    }
}
