/*
 * Draws every Line and Area series of a PlotData, clipped to the chart area. Render narrows the
 * data to the indices visible in the current X range and, when downsampling is on and that window
 * exceeds the pixel budget, swaps in a downsampled copy. RenderSeries then maps values to pixels
 * through the context's coordinate systems and draws any area before the polyline.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalvaRia.CompositeControl.Plotting;

/// <summary>
/// 折线/面积图系列渲染器 — 通用，无行情特有颜色依赖
/// </summary>
public sealed class LinePlotSeriesRenderer
{
    public bool EnableDownsampling { get; set; } = true;
    public DownsamplingMethod DownsamplingMethod { get; set; } = DownsamplingMethod.Lttb;
    private const double DefaultDownsamplingDensity = 1.5;
    private const int MinDownsamplingPoints = 200;

    /// <summary>
    /// Point lists are kept per series name and reused across frames; each list is cleared and
    /// fully used within one RenderSeries call.
    /// </summary>
    private readonly Dictionary<string, List<Point>> _pointsCache = new();

    /// <summary>
    /// 渲染所有 Line/Area 系列
    /// </summary>
    public void Render(
        DrawingContext dc,
        PlotData data,
        PlotOptions options,
        PlotRenderContext context,
        Func<string, IBrush> brushProvider)
    {
        if (context.XCoordinateSystem == null || context.YCoordinateSystem == null) return;
        if (data.Series.Count == 0) return;

        // The window keeps one extra point beyond each side of the X range where the data allows,
        // so segments crossing the chart edges are still drawn and then clipped.
        GetVisibleIndices(data, options, context, out int startIndex, out int endIndex);
        int visibleCount = endIndex - startIndex + 1;
        if (visibleCount <= 0) return;
        var renderData = GetRenderData(data, options, context, startIndex, endIndex, visibleCount);
        // GetRenderData returns the same instance when it does not downsample, and only then are
        // the original start and end indices valid; a copy holds just the window, starting at
        // index 0.
        int renderStart = ReferenceEquals(renderData, data) ? startIndex : 0;
        int renderEnd = ReferenceEquals(renderData, data)
            ? endIndex
            : renderData.XValues.Count - 1;

        using (dc.PushClip(context.ChartArea))
        {
            for (int i = 0; i < renderData.Series.Count; i++)
            {
                var series = renderData.Series[i];
                if (series.Type == PlotSeriesType.Line || series.Type == PlotSeriesType.Area)
                    RenderSeries(dc, series, renderData, renderStart, renderEnd, options, context, brushProvider);
            }
        }
    }

    private void RenderSeries(
        DrawingContext dc,
        PlotSeries series,
        PlotData renderData,
        int renderStart,
        int renderEnd,
        PlotOptions options,
        PlotRenderContext context,
        Func<string, IBrush> brushProvider)
    {
        // 从缓存获取 List，避免每帧新建分配
        if (!_pointsCache.TryGetValue(series.Name, out var points))
        {
            points = new List<Point>(256);
            _pointsCache[series.Name] = points;
        }
        points.Clear();

        var yCoords = context.YCoordinateSystem!;
        // Both the X count and the series length bound the loop, so a series shorter than XValues
        // stops early.
        for (int i = renderStart; i <= Math.Min(renderEnd, renderData.XValues.Count - 1); i++)
        {
            if (i >= series.Values.Count) break;
            double val = series.Values[i];
            // A NaN value adds no point, so the line and the area join the neighbouring valid
            // points across it.
            if (double.IsNaN(val)) continue;

            int originalIndex = renderData.ResolveOriginalIndex(i);
            double x = PlotCoordinateHelper.ResolveXPixel(renderData, options, context, i, originalIndex);
            double y = yCoords.ValueToPixel(val);
            points.Add(new Point(x, y));
        }

        if (points.Count == 0) return;

        var brush = brushProvider(series.Color);
        double baseY = context.ChartArea.Bottom;

        // 参考线为 null 时面积图退化为以图表区域底边为 baseY 的普通面积图
        bool isSymmetric = options.YAxis.ReferenceLine != null;

        // 解析中线 Y 坐标
        if (isSymmetric)
        {
            var refLine = options.YAxis.ReferenceLine!;
            // A NaN reference value puts the baseline at the vertical middle of the chart area;
            // otherwise the baseline is that value's pixel, such as the pixel for 0 in the profit
            // preset.
            baseY = double.IsNaN(refLine.Value)
                ? context.ChartArea.Top + context.ChartArea.Height / 2
                : yCoords.ValueToPixel(refLine.Value);
        }

        // 按正负着色的面积图：分两段绘制（上涨色、下跌色），未启用或无参考线时退化为单色面积
        if (series.Type == PlotSeriesType.Area && points.Count > 1 && series.ColorBySign && isSymmetric)
        {
            IBrush fillUpBrush = brushProvider("Brush.DataRise");
            IBrush fillDownBrush = brushProvider("Brush.DataFall");

            // 上半段（中线以上 = 盈利区域 = Y 值 > refY）
            double upperHeight = Math.Max(0, baseY - context.ChartArea.Top);
            // The whole area is drawn twice with the same baseline, each time clipped to one side
            // of baseY, so the part above it takes the rise brush and the part below takes the
            // fall brush; Math.Max keeps a clip height at 0 when baseY lies outside the chart.
            using (dc.PushClip(new Rect(
                context.ChartArea.Left, context.ChartArea.Top,
                context.ChartArea.Width, upperHeight)))
            {
                PlotRenderPrimitives.DrawArea(dc, points, fillUpBrush, series.FillOpacity, baseY);
            }

            // 下半段（中线以下 = 亏损区域 = Y 值 < refY）
            double lowerHeight = Math.Max(0, context.ChartArea.Bottom - baseY);
            using (dc.PushClip(new Rect(
                context.ChartArea.Left, baseY,
                context.ChartArea.Width, lowerHeight)))
            {
                PlotRenderPrimitives.DrawArea(dc, points, fillDownBrush, series.FillOpacity, baseY);
            }
        }
        else if (series.Type == PlotSeriesType.Area && points.Count > 1)
        {
            PlotRenderPrimitives.DrawArea(dc, points, brush, series.FillOpacity, baseY);
        }

        // 折线
        if (points.Count > 1)
        {
            PlotRenderPrimitives.DrawPolyline(dc, points, brush, series.LineThickness);
        }
        else if (points.Count == 1)
        {
            // 单点画一个小圆
            double r = Math.Max(series.LineThickness, 2) / 2;
            // The radius is never below 1: thickness 1 gives r = 1, and thickness 4 gives r = 2.
            dc.DrawEllipse(brush, null, points[0], r, r);
        }
    }

    // --- 可见索引计算 ---

    private static void GetVisibleIndices(PlotData data,
        PlotOptions options, PlotRenderContext ctx,
        out int startIndex, out int endIndex)
    {
        startIndex = 0;
        endIndex = Math.Max(0, data.XValues.Count - 1);

        if (ctx.XRange == null) return;

        // On discrete and category axes the range is in index units: Min 10.3 and Max 20.7 give
        // indices 9 through 22, clamped to the data.
        if (options.XAxis.Type == AxisType.Discrete || options.XAxis.Type == AxisType.Category)
        {
            startIndex = Math.Max(0, (int)Math.Floor(ctx.XRange.Min) - 1);
            endIndex = Math.Min(data.XValues.Count - 1, (int)Math.Ceiling(ctx.XRange.Max) + 1);
        }
        else
        {
            // BinarySearch needs XValues sorted ascending; a miss returns the bitwise complement
            // of the insertion point, and ~ turns it back into the index of the first larger
            // value.
            int first = data.XValues.BinarySearch(ctx.XRange.Min);
            if (first < 0) first = ~first;
            int last = data.XValues.BinarySearch(ctx.XRange.Max);
            if (last < 0) last = ~last;
            // Stepping one index outward takes in the last point before the range and the first
            // point after it.
            startIndex = Math.Max(0, first - 1);
            endIndex = Math.Min(data.XValues.Count - 1, last + 1);
        }
    }

    private PlotData GetRenderData(
        PlotData data,
        PlotOptions options,
        PlotRenderContext ctx,
        int startIndex,
        int endIndex,
        int visibleCount)
    {
        if (!EnableDownsampling) return data;

        double visiblePixels = 0;
        if (ctx.XCoordinateSystem != null)
        {
            double start = PlotCoordinateHelper.ResolveXPixel(
                data,
                options,
                ctx,
                startIndex,
                data.ResolveOriginalIndex(startIndex));
            double end = PlotCoordinateHelper.ResolveXPixel(
                data,
                options,
                ctx,
                endIndex,
                data.ResolveOriginalIndex(endIndex));
            visiblePixels = Math.Abs(end - start);
        }

        // The budget is 1.5 points per visible pixel with a floor of 200: a window 800 pixels wide
        // allows 1200 points, so 5000 visible points are downsampled and 1000 are drawn as they
        // are.
        int targetPoints = Math.Max(
            MinDownsamplingPoints,
            (int)(visiblePixels * DefaultDownsamplingDensity));
        if (visibleCount <= targetPoints) return data;
        return PlotDataDownsampler.Downsample(
            BuildVisibleSubset(data, startIndex, visibleCount),
            targetPoints,
            DownsamplingMethod);
    }

    /// <summary>
    /// Copies only the visible window into a new PlotData, keeping each point's original index and
    /// label so discrete X pixels still resolve to source positions; values past a series' length
    /// are padded with NaN.
    /// </summary>
    private static PlotData BuildVisibleSubset(PlotData source, int start, int count)
    {
        int end = Math.Min(start + count, source.XValues.Count);
        int copied = Math.Max(0, end - start);
        var subset = new PlotData
        {
            CategoryLabels = source.CategoryLabels.Length == 0 ? Array.Empty<string>() : new string[copied],
            FixedYMin = source.FixedYMin,
            FixedYMax = source.FixedYMax,
            OriginalIndices = new List<int>(copied)
        };
        for (int index = start; index < end; index++)
        {
            subset.AppendMappedPoint(
                source.XValues[index],
                source.ResolveOriginalIndex(index),
                source.TryGetCategoryLabel(index, out var label) ? label : null);
        }

        foreach (var sourceSeries in source.Series)
        {
            var targetSeries = new PlotSeries
            {
                Name = sourceSeries.Name,
                Type = sourceSeries.Type,
                Color = sourceSeries.Color,
                ColorBySign = sourceSeries.ColorBySign,
                ShowDropLine = sourceSeries.ShowDropLine,
                ShowPoints = sourceSeries.ShowPoints,
                LineThickness = sourceSeries.LineThickness,
                FillOpacity = sourceSeries.FillOpacity,
                PointRadius = sourceSeries.PointRadius
            };
            for (int index = start; index < end; index++)
            {
                targetSeries.Values.Add(
                    index < sourceSeries.Values.Count
                        ? sourceSeries.Values[index]
                        : double.NaN);
            }
            subset.Series.Add(targetSeries);
        }
        return subset;
    }
}
