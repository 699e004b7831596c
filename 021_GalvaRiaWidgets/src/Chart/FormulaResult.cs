/*
 * Holds one formula indicator's computed output: its plain lines, the per-line style hints and
 * optional RenderIr data. It also works out the Y range to draw for a window of visible indexes.
 * GetValueRange merges the min and max of the visible plain lines with a RenderIr range. That
 * range comes from walking series values, filled areas and JSON drawing objects while holding the
 * state's SyncRoot lock, with connected segments clipped to the window by linear interpolation.
 * CreateSnapshot copies the result but shares DrawingIdentity, RenderIrState and the pending
 * commit object, so the commit delegate runs at most once across every copy that shares it.
 */
using System.Globalization;
using System.Text.Json;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Runs the commit delegate at most once, under a lock, and caches the outcome. Later callers with
/// another target get copyCommittedState plus true after a success, or an immediate false after a
/// failure, so a failed commit is never retried through the same instance.
/// </summary>
internal sealed class RenderIrPendingCommit(
    Func<FormulaResult, bool> commit,
    Action<FormulaResult> copyCommittedState)
{
    private readonly object _syncRoot = new();

    /// <summary>
    /// Null means no attempt has been made yet; true or false is the cached result of the first
    /// attempt.
    /// </summary>
    private bool? _commitSucceeded;

    public bool Commit(FormulaResult target)
    {
        lock (_syncRoot)
        {
            // For example, if snapshot A committed successfully, snapshot B calling Commit only
            // receives copyCommittedState(B) and true, and commit is not run again.
            if (_commitSucceeded == true)
            {
                copyCommittedState(target);
                return true;
            }
            if (_commitSucceeded == false)
            {
                return false;
            }
            bool result = commit(target);
            _commitSucceeded = result;
            return result;
        }
    }
}

public class FormulaResult
{
    /// <summary>
    /// Reference identity shared by all snapshots of one result; a fresh FormulaResult gets a new
    /// object, and the private init means only the object initializer in CreateSnapshot can carry
    /// it over.
    /// </summary>
    internal object DrawingIdentity { get; private init; } = new();

    internal RenderIrPendingCommit? PendingRenderIrCommit { get; set; }

    public RenderIrState? RenderIrState { get; set; }

    public string IndicatorId { get; set; } = string.Empty;

    public string IndicatorName { get; set; } = string.Empty;

    public List<IndicatorLine> Lines { get; set; } = [];

    /// <summary>
    /// The style arrays are copied with ToArray and every IndicatorLine is rebuilt, but each line's
    /// Values array stays shared unless cloneValueArrays is true. RenderIrState and the pending
    /// commit are shared by reference. The snapshot's Lines list starts empty from its initializer,
    /// and the loop below fills it.
    /// </summary>
    public FormulaResult CreateSnapshot(bool cloneValueArrays = false)
    {
        var snapshot = new FormulaResult
        {
            DrawingIdentity = DrawingIdentity,
            IndicatorId = IndicatorId,
            IndicatorName = IndicatorName,
            RenderIrJson = RenderIrJson,
            PendingRenderIrCommit = PendingRenderIrCommit,
            RenderIrState = RenderIrState,
            LineColorKeys = LineColorKeys.ToArray(),
            LineFieldOpacities = LineFieldOpacities.ToArray(),
            LineFieldIsVisibleFlags = LineFieldIsVisibleFlags.ToArray(),
            LineFieldDrawTypes = LineFieldDrawTypes.ToArray(),
            LineFieldWidths = LineFieldWidths.ToArray(),
            LineFieldIsDashed = LineFieldIsDashed.ToArray(),
            RenderIrYRange = RenderIrYRange,
            CoordinateStyle = CoordinateStyle,
            DataCount = DataCount,
            IsValid = IsValid,
            ErrorMessage = ErrorMessage,
            Revision = Revision,
            HistoricalRevision = HistoricalRevision,
            LastUpdatedStartIndex = LastUpdatedStartIndex
        };
        foreach (IndicatorLine line in Lines)
        {
            snapshot.Lines.Add(new IndicatorLine
            {
                Name = line.Name,
                FieldId = line.FieldId,
                SourceIndex = line.SourceIndex,
                DrawType = line.DrawType,
                ColorKey = line.ColorKey,
                Opacity = line.Opacity,
                LineWidth = line.LineWidth,
                ShowInTitle = line.ShowInTitle,
                Values = cloneValueArrays ? line.Values.ToArray() : line.Values,
                MinValue = line.MinValue,
                MaxValue = line.MaxValue
            });
        }
        return snapshot;
    }

    /// <summary>
    /// Returns true when nothing is pending. The pending object is cleared only on success, so
    /// after a failure it stays attached and every later call returns its cached false.
    /// </summary>
    public bool CommitRenderIrState()
    {
        RenderIrPendingCommit? pending = PendingRenderIrCommit;
        if (pending == null)
        {
            return true;
        }

        bool committed = pending.Commit(this);
        if (committed)
        {
            PendingRenderIrCommit = null;
        }
        return committed;
    }

    /// <summary>
    /// 最新一次增量计算更新了哪些历史下标（跳过“最后一根K线”这种稳定下标）。
    /// 图表层据此只失效视口内脏块，避免连续输出时全屏重绘。
    /// </summary>
    public int LastUpdatedStartIndex { get; set; }
    public int DataCount { get; set; }
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public long Revision { get; set; }
    public long HistoricalRevision { get; set; }

    /// <summary>
    /// Each visible line recomputes MinValue and MaxValue over the window through ComputeRange, and
    /// the results are merged with the RenderIr range. For example, lines giving (2, 5) and
    /// RenderIr giving (1, 4) produce (1, 5); with no contribution at all the result is (NaN, NaN).
    /// </summary>
    public (double min, double max) GetValueRange(int startIndex, int count)
    {
        // These sentinels leave min greater than max until some value is seen, and the checks
        // below use that to detect "no data".
        double min = double.MaxValue;
        double max = double.MinValue;

        foreach (IndicatorLine line in Lines)
        {
            if (!IndicatorRenderVisibility.IsLineVisible(line.DrawType))
            {
                continue;
            }
            line.ComputeRange(startIndex, count);
            if (line.MinValue < min)
            {
                min = line.MinValue;
            }

            if (line.MaxValue > max)
            {
                max = line.MaxValue;
            }
        }

        (double min, double max)? renderIrRange = GetVisibleRenderIrYRange(startIndex, count);
        if (renderIrRange != null)
        {
            // When no plain line contributed, the RenderIr range is returned on its own rather
            // than merged with the sentinels.
            if (min > max)
            {
                return (renderIrRange.Value.min, renderIrRange.Value.max);
            }
            min = Math.Min(min, renderIrRange.Value.min);
            max = Math.Max(max, renderIrRange.Value.max);
        }

        // NaN makes IsValidValueRange reject the result, so callers can tell an empty window apart
        // from a real range.
        if (min > max)
        {
            min = double.NaN;
            max = double.NaN;
        }

        return (min, max);
    }

    /// <summary>
    /// 返回当前视口内 RenderIr 实际输出对象的整体范围。
    /// 这样公式 Y 轴会和左侧原有指标参与同一个画布高度协调。
    /// </summary>
    private (double min, double max)? GetVisibleRenderIrYRange(int startIndex, int count)
    {
        // Without a live state, the precomputed RenderIrYRange is returned as is, whatever the
        // window.
        RenderIrState? state = RenderIrState;
        if (state == null)
        {
            return RenderIrYRange;
        }

        // Negative values are clamped to zero, and the sum is taken in long so it cannot overflow.
        // For example, a start of int.MaxValue - 1 with a count of 10 gives an end of
        // int.MaxValue.
        int visibleStart = Math.Max(0, startIndex);
        long visibleEndExclusive = (long)visibleStart + Math.Max(0, count);
        int visibleEnd = (int)Math.Min(int.MaxValue, visibleEndExclusive);
        if (visibleStart >= visibleEnd)
        {
            return null;
        }

        double min = double.MaxValue;
        double max = double.MinValue;
        // The lock is held for the whole walk, because the series values and all three
        // dictionaries belong to the shared state.
        lock (state.SyncRoot)
        {
            foreach (RenderIrSeriesState series in state.SeriesByPlotId.Values)
            {
                if (!ShouldIncludeRenderIrSeries(series))
                {
                    continue;
                }

                // A series shorter than the window is read only up to its own count; null and
                // non-finite entries are skipped.
                int valueEnd = Math.Min(visibleEnd, series.Values.Count);
                for (int i = visibleStart; i < valueEnd; i++)
                {
                    double? value = series.Values[i];
                    if (value.HasValue && IsFiniteRenderValue(value.Value))
                    {
                        UpdateRange(ref min, ref max, value.Value);
                    }
                }
            }

            foreach (RenderIrAreaState area in state.AreasById.Values)
            {
                ExtractVisibleRenderIrAreaRange(
                    area, visibleStart, visibleEnd, ref min, ref max);
            }

            foreach (JsonElement drawing in state.ObjectsById.Values)
            {
                ExtractVisibleRenderIrObjectRange(
                    drawing, state.TimeIndexByKey, visibleStart, visibleEnd,
                    ref min, ref max);
            }
        }

        // Null tells GetValueRange that RenderIr added nothing inside the window.
        return min <= max ? (min, max) : null;
    }

    /// <summary>
    /// Visibility is settled by TryGetSeriesDrawType against the per-line draw types and visibility
    /// flags; the resolved draw type itself is discarded.
    /// </summary>
    private bool ShouldIncludeRenderIrSeries(RenderIrSeriesState series)
    {
        return IndicatorRenderVisibility.TryGetSeriesDrawType(
            series, LineFieldDrawTypes, LineFieldIsVisibleFlags, out _);
    }

    private void ExtractVisibleRenderIrObjectRange(
        JsonElement drawing,
        IReadOnlyDictionary<string, int> timeIndexMap,
        int visibleStart,
        int visibleEnd,
        ref double min,
        ref double max)
    {
        // Non-object elements and hidden drawings are ignored. A type string that matches no case
        // below falls out of the switch without touching the range.
        if (drawing.ValueKind != JsonValueKind.Object ||
            !ShouldIncludeRenderIrDrawing(drawing))
        {
            return;
        }

        string type = ReadString(drawing, "type");
        switch (type)
        {
            case "polyline":
            case "curve":
            {
                // Points whose index cannot be resolved or whose y is not finite are dropped
                // before the range pass. Adjacency is then judged on the parsed list, so a dropped
                // point breaks the connected run.
                if (!drawing.TryGetProperty("points", out JsonElement points) ||
                    points.ValueKind != JsonValueKind.Array)
                {
                    break;
                }
                var parsedPoints = new List<(int index, double value)>(
                    points.GetArrayLength());
                foreach (JsonElement point in points.EnumerateArray())
                {
                    if (TryReadRenderIrPoint(
                        point, timeIndexMap, out int index, out double value))
                    {
                        parsedPoints.Add((index, value));
                    }
                }
                ExtractVisiblePolylineRange(
                    parsedPoints, visibleStart, visibleEnd, ref min, ref max);
                break;
            }
            // The y value counts when either end index is missing, which is treated as an
            // unbounded line, or when the span from x1 to x2 overlaps the window.
            case "hline":
            {
                double y = ReadDouble(drawing, "y");
                if (!IsFiniteRenderValue(y))
                {
                    break;
                }
                bool hasX1 = TryReadIndexProperty(
                    drawing, "x1", timeIndexMap, out int x1);
                bool hasX2 = TryReadIndexProperty(
                    drawing, "x2", timeIndexMap, out int x2);
                if (!hasX1 || !hasX2 ||
                    RangesIntersect(x1, x2, visibleStart, visibleEnd))
                {
                    UpdateRange(ref min, ref max, y);
                }
                break;
            }
            case "segment":
            {
                // Both endpoint names come from TryGetSegmentPointNames, and both points must
                // parse with a finite y, or the segment adds nothing.
                if (!RenderIrRenderer.TryGetSegmentPointNames(drawing, out string firstName,
                    out string secondName) ||
                    !TryReadNestedRenderIrPoint(
                        drawing, firstName, timeIndexMap, out int firstIndex, out double firstValue) ||
                    !TryReadNestedRenderIrPoint(
                        drawing, secondName, timeIndexMap, out int secondIndex, out double secondValue))
                {
                    break;
                }
                ExtractVisibleSegmentRange(
                    firstIndex, firstValue, secondIndex, secondValue,
                    visibleStart, visibleEnd, ref min, ref max);
                break;
            }
            case "bar":
            {
                if (!TryResolveRenderIrDrawingIndex(
                        drawing, timeIndexMap, out int barIndex) ||
                    barIndex < visibleStart ||
                    barIndex >= visibleEnd)
                {
                    break;
                }

                double y0 = ReadDouble(drawing, "y0");
                double y1 = ReadDouble(drawing, "y1");
                // A bar whose y0 and y1 are both zero is treated as empty and does not pull the
                // range to zero.
                if (!IsFiniteRenderValue(y0) || !IsFiniteRenderValue(y1) ||
                    (y0 == 0 && y1 == 0))
                {
                    break;
                }
                UpdateRange(ref min, ref max, y0);
                UpdateRange(ref min, ref max, y1);
                break;
            }
            case "image":
            {
                if (!TryResolveRenderIrDrawingIndex(
                        drawing, timeIndexMap, out int imageIndex) ||
                    imageIndex < visibleStart ||
                    imageIndex >= visibleEnd)
                {
                    break;
                }

                double imageValue = ReadDouble(drawing, "y");
                if (!IsFiniteRenderValue(imageValue))
                {
                    break;
                }
                UpdateRange(ref min, ref max, imageValue);
                break;
            }
            case "label":
            case "trade":
            case "icon":
            {
                if (!TryResolveRenderIrDrawingIndex(
                        drawing, timeIndexMap, out int labelIndex) ||
                    labelIndex < visibleStart ||
                    labelIndex >= visibleEnd)
                {
                    break;
                }

                double anchorValue = ReadDouble(drawing, "y");
                // A zero anchor is skipped and the absolute value is used, so a y of -3 widens the
                // range to include 3.
                if (!IsFiniteRenderValue(anchorValue) || anchorValue == 0)
                {
                    break;
                }
                UpdateRange(ref min, ref max, Math.Abs(anchorValue));
                break;
            }
            case "candle":
            {
                // High and low are checked separately, so one unreadable value does not discard
                // the other.
                if (TryResolveRenderIrDrawingIndex(
                        drawing, timeIndexMap, out int candleIndex) &&
                    candleIndex >= visibleStart &&
                    candleIndex < visibleEnd)
                {
                    double high = ReadDouble(drawing, "high");
                    double low = ReadDouble(drawing, "low");
                    if (IsFiniteRenderValue(high))
                    {
                        UpdateRange(ref min, ref max, high);
                    }
                    if (IsFiniteRenderValue(low))
                    {
                        UpdateRange(ref min, ref max, low);
                    }
                }
                break;
            }
        }
    }

    private bool ShouldIncludeRenderIrDrawing(JsonElement drawing)
    {
        return IndicatorRenderVisibility.IsDrawingVisible(
            drawing, LineFieldDrawTypes, LineFieldIsVisibleFlags);
    }

    private static void ExtractVisibleRenderIrAreaRange(
        RenderIrAreaState area,
        int visibleStart,
        int visibleEnd,
        ref double min,
        ref double max)
    {
        // Only positions present in all three arrays are walked, so the shortest array sets the
        // count.
        int count = Math.Min(
            area.Indexes.Length,
            Math.Min(area.UpperValues.Length, area.LowerValues.Length));
        for (int i = 0; i < count; i++)
        {
            double upper = area.UpperValues[i];
            double lower = area.LowerValues[i];
            // An upper and lower pair that is both zero is treated as an empty slot and is
            // skipped.
            if (!IsFiniteRenderValue(upper) || !IsFiniteRenderValue(lower) ||
                (upper == 0 && lower == 0))
            {
                continue;
            }

            int currentIndex = area.Indexes[i];
            if (currentIndex >= visibleStart && currentIndex < visibleEnd)
            {
                UpdateRange(ref min, ref max, upper);
                UpdateRange(ref min, ref max, lower);
            }

            // Only consecutive indexes (previous + 1) are joined. The joined segment adds the
            // interpolated values at its ends after clipping to the window.
            if (i == 0 ||
                area.Indexes[i - 1] + 1 != currentIndex)
            {
                continue;
            }

            double previousUpper = area.UpperValues[i - 1];
            double previousLower = area.LowerValues[i - 1];
            if (!IsFiniteRenderValue(previousUpper) ||
                !IsFiniteRenderValue(previousLower) ||
                (previousUpper == 0 && previousLower == 0))
            {
                continue;
            }

            ExtractVisibleSegmentRange(
                area.Indexes[i - 1], previousUpper, currentIndex, upper,
                visibleStart, visibleEnd, ref min, ref max);
            ExtractVisibleSegmentRange(
                area.Indexes[i - 1], previousLower, currentIndex, lower,
                visibleStart, visibleEnd, ref min, ref max);
        }
    }

    private static void ExtractVisiblePolylineRange(
        List<(int index, double value)> points,
        int visibleStart,
        int visibleEnd,
        ref double min,
        ref double max)
    {
        for (int i = 0; i < points.Count; i++)
        {
            (int index, double value) = points[i];
            if (index >= visibleStart && index < visibleEnd)
            {
                UpdateRange(ref min, ref max, value);
            }

            if (i != 0 &&
                points[i - 1].index + 1 == index)
            {
                ExtractVisibleSegmentRange(
                    points[i - 1].index, points[i - 1].value, index, value,
                    visibleStart, visibleEnd, ref min, ref max);
            }
        }
    }

    /// <summary>
    /// The index span is clipped to the inclusive window [visibleStart, visibleEnd - 1], and the
    /// values at the clipped ends are added. For example, (0, 10) to (10, 30) with window [4, 8)
    /// clips to 4..7 and adds 18 and 24.
    /// </summary>
    private static void ExtractVisibleSegmentRange(
        int firstIndex,
        double firstValue,
        int secondIndex,
        double secondValue,
        int visibleStart,
        int visibleEnd,
        ref double min,
        ref double max)
    {
        int segmentMin = Math.Min(firstIndex, secondIndex);
        int segmentMax = Math.Max(firstIndex, secondIndex);
        int clippedStart = Math.Max(segmentMin, visibleStart);
        int clippedEnd = Math.Min(segmentMax, visibleEnd - 1);
        if (clippedStart > clippedEnd)
        {
            return;
        }

        double startValue = InterpolateRenderIrValue(
            firstIndex, firstValue, secondIndex, secondValue, clippedStart);
        double endValue = InterpolateRenderIrValue(
            firstIndex, firstValue, secondIndex, secondValue, clippedEnd);
        UpdateRange(ref min, ref max, startValue);
        UpdateRange(ref min, ref max, endValue);
    }

    private static double InterpolateRenderIrValue(
        int firstIndex,
        double firstValue,
        int secondIndex,
        double secondValue,
        int index)
    {
        // Equal indexes would divide by zero, so the first value is returned instead.
        if (firstIndex == secondIndex)
        {
            return firstValue;
        }
        double progress = (double)(index - firstIndex) / (secondIndex - firstIndex);
        return firstValue + (secondValue - firstValue) * progress;
    }

    private static bool RangesIntersect(
        int firstIndex,
        int secondIndex,
        int visibleStart,
        int visibleEnd)
    {
        int min = Math.Min(firstIndex, secondIndex);
        int max = Math.Max(firstIndex, secondIndex);
        // The inclusive overlap test uses visibleEnd - 1 because visibleEnd is exclusive.
        return Math.Max(min, visibleStart) <= Math.Min(max, visibleEnd - 1);
    }

    private static bool TryReadRenderIrPoint(
        JsonElement point,
        IReadOnlyDictionary<string, int> timeIndexMap,
        out int index,
        out double value)
    {
        index = 0;
        value = double.NaN;
        return point.ValueKind == JsonValueKind.Object &&
               TryResolveRenderIrPointIndex(point, timeIndexMap, out index) &&
               point.TryGetProperty("y", out JsonElement yElement) &&
               TryReadDouble(yElement, out value) &&
               IsFiniteRenderValue(value);
    }

    private static bool TryReadNestedRenderIrPoint(
        JsonElement drawing,
        string propertyName,
        IReadOnlyDictionary<string, int> timeIndexMap,
        out int index,
        out double value)
    {
        index = 0;
        value = double.NaN;
        return drawing.TryGetProperty(propertyName, out JsonElement point) &&
               TryReadRenderIrPoint(point, timeIndexMap, out index, out value);
    }

    private static bool TryResolveRenderIrDrawingIndex(
        JsonElement drawing,
        IReadOnlyDictionary<string, int> timeIndexMap,
        out int index)
    {
        if (TryResolveRenderIrPointIndex(drawing, timeIndexMap, out index))
        {
            return true;
        }
        index = 0;
        return false;
    }

    private static bool TryResolveRenderIrPointIndex(
        JsonElement point,
        IReadOnlyDictionary<string, int> timeIndexMap,
        out int index)
    {
        // The index is resolved in this order: anchorIndex, then index, then x looked up in the
        // time key map, then x read as an integer.
        if (TryReadRenderIrInt(point, "anchorIndex", out index) ||
            TryReadRenderIrInt(point, "index", out index))
        {
            return true;
        }
        if (!point.TryGetProperty("x", out JsonElement xElement))
        {
            index = 0;
            return false;
        }
        // Surrounding quotes are trimmed and anything from the first dot onward is cut off before
        // the lookup, so "abc.def" looks up "abc".
        string xKey = xElement.GetRawText().Trim('"');
        int dotIndex = xKey.IndexOf('.');
        if (dotIndex >= 0)
        {
            xKey = xKey[..dotIndex];
        }
        return timeIndexMap.TryGetValue(xKey, out index) ||
               TryReadRenderIrInt(xElement, out index);
    }

    private static bool TryReadIndexProperty(
        JsonElement drawing,
        string propertyName,
        IReadOnlyDictionary<string, int> timeIndexMap,
        out int index)
    {
        index = 0;
        // Unlike the x lookup, this key is not cut at a dot; a number that is not in the map falls
        // back to an integer read.
        return drawing.TryGetProperty(propertyName, out JsonElement element) &&
               (timeIndexMap.TryGetValue(element.GetRawText().Trim('"'), out index) ||
                TryReadRenderIrInt(element, out index));
    }

    private static bool TryReadRenderIrInt(
        JsonElement element, string propertyName, out int value)
    {
        value = 0;
        return element.TryGetProperty(propertyName, out JsonElement valueElement) &&
               TryReadRenderIrInt(valueElement, out value);
    }

    /// <summary>
    /// A number must fit in Int32, so 12.5 fails; strings are parsed with the invariant culture.
    /// </summary>
    private static bool TryReadRenderIrInt(JsonElement element, out int value)
    {
        if (element.ValueKind == JsonValueKind.Number &&
            element.TryGetInt32(out value))
        {
            return true;
        }
        if (element.ValueKind == JsonValueKind.String &&
            int.TryParse(
                element.GetString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value))
        {
            return true;
        }
        value = 0;
        return false;
    }

    private static bool TryReadDouble(JsonElement element, out double value)
    {
        if (element.ValueKind == JsonValueKind.Number &&
            element.TryGetDouble(out value))
        {
            return true;
        }
        if (element.ValueKind == JsonValueKind.String &&
            double.TryParse(
                element.GetString(), NumberStyles.Any,
                CultureInfo.InvariantCulture, out value))
        {
            return true;
        }
        value = double.NaN;
        return false;
    }

    /// <summary>
    /// A missing, non-numeric or unparsable property yields NaN, which callers then filter out with
    /// IsFiniteRenderValue.
    /// </summary>
    private static double ReadDouble(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value))
        {
            return double.NaN;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number))
        {
            return number;
        }
        string? text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return double.TryParse(
            text, NumberStyles.Any,
            CultureInfo.InvariantCulture, out double parsed) ? parsed : double.NaN;
    }

    private static string ReadString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out JsonElement value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Values of magnitude 1e18 or more count as non-finite here, so they never widen a range.
    /// </summary>
    private static bool IsFiniteRenderValue(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) &&
               Math.Abs(value) < 1e18;
    }

    private static void UpdateRange(ref double min, ref double max, double value)
    {
        if (value < min) min = value;
        if (value > max) max = value;
    }

    /// <summary>
    /// The test is strict, so a flat range where min equals max is rejected along with NaN.
    /// </summary>
    public static bool IsValidValueRange(double min, double max)
    {
        return !double.IsNaN(min) &&
               !double.IsNaN(max) &&
               min < max;
    }

    /// <summary>公式写入第 i 条线的颜色键；与值数组下标对齐。</summary>
    public IReadOnlyList<string> LineColorKeys { get; set; } =
        System.Array.Empty<string>();

    /// <summary>公式写入第 i 条线的字段透明度提示；null 表示字段默认。</summary>
    public IReadOnlyList<double?> LineFieldOpacities { get; set; } =
        System.Array.Empty<double?>();

    /// <summary>公式写入第 i 条线的字段显示层级提示；false 表示默认隐藏。</summary>
    public IReadOnlyList<bool> LineFieldIsVisibleFlags { get; set; } =
        System.Array.Empty<bool>();

    /// <summary>公式写入第 i 条线的字段绘图类型提示；None 表示不渲染。</summary>
    public IReadOnlyList<IndicatorDrawType> LineFieldDrawTypes { get; set; } =
        System.Array.Empty<IndicatorDrawType>();

    /// <summary>公式写入第 i 条线的线宽覆盖；0 表示沿用字段默认值。</summary>
    public IReadOnlyList<int> LineFieldWidths { get; set; } =
        System.Array.Empty<int>();

    /// <summary>公式写入第 i 条线的虚线覆盖；false 表示实线。</summary>
    public IReadOnlyList<bool> LineFieldIsDashed { get; set; } =
        System.Array.Empty<bool>();

    public string RenderIrJson { get; set; } = string.Empty;
    /// <summary>
    /// Used only when RenderIrState is null; otherwise the range is rebuilt from the live state for
    /// each window.
    /// </summary>
    public (double min, double max)? RenderIrYRange { get; set; }

    /// <summary>Renko 等指标输出的价格坐标：-1=自动 0=价格 1=指标 2=成交量。</summary>
    public int CoordinateStyle { get; set; } = -1;
}
