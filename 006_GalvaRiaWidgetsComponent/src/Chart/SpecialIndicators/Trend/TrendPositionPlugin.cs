/*
 * Draws an open-interest polyline against the left Y axis and per-point volume bars against the
 * right Y axis in an assigned sub-chart. It handles one day's TrendItems or several days keyed by
 * date, and the multi-day data wins when present. The range methods fill the shared _posMin,
 * _posMax and _volMax cache through EnsureCalculated or EnsureCalculatedMultiDay. Render maps
 * values through the converters in the render context and does not read that cache. GetTitleLines
 * keeps two value arrays, open interest and volume, and rewrites them in place while the item
 * count stays the same.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Trend
{
    /// <summary>
    /// 分时持仓量特色指标插件 — 渲染折线图和其柱状图
    /// 持仓量折线位于左 Y 轴，成交量柱状图位于右 Y 轴
    /// V3 架构: 调用 IViewContext 和 IYAxisConverter，无 Avalonia.Controls 依赖
    /// </summary>
    public class TrendPositionPlugin : SpecialIndicatorPluginBase, IDualYAxisProvider
    {
        // ===================== 缓存 =====================

        private double _posMin;
        /// <summary>
        /// Left-axis open-interest extremes and the right-axis volume peak; only positive open
        /// interest counts toward the extremes.
        /// </summary>
        private double _posMax;
        private double _volMax;
        /// <summary>
        /// Item count the cached title arrays were built for; -1 means nothing is cached yet.
        /// </summary>
        private int _cachedTitleLinesCount = -1;
        /// <summary>
        /// Window used by the last single-day calculation; starting at -1 makes the first real
        /// window count as a change.
        /// </summary>
        private int _calcVisibleStart = -1;
        private int _calcVisibleCount = -1;
        private SpecialIndicatorTitleLine[]? _cachedTitleLines;

        // ===================== 基本属性 =====================

        public override string IndicatorId => IndicatorIds.TrendPositionIndicatorId;
        public override string IndicatorName => "持仓量";
        public override bool IsMainIndicator => false;

        /// <summary>
        /// Left-axis range is the open-interest min/max; falls back to 0..1 when there is no trend
        /// data, no items, or an empty range, and to 0..twice the value for a flat range.
        /// </summary>
        public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
        {
            min = 0;
            max = 1;

            // Without a trend provider the 0..1 defaults are returned unchanged.
            if (DataProvider is not ITrendDataProvider trendData)
                return;

            // With several days loaded, the extremes cover every item of every day and the visible
            // window is ignored.
            if (trendData.MultipleTrendDays.Count > 0)
            {
                EnsureCalculatedMultiDay(trendData.MultipleTrendDays);
            }
            else
            {
                var items = trendData.TrendItems;
                if (items.Count == 0)
                    return;

                // Single-day extremes cover only the clamped visible window.
                EnsureCalculated(items, visibleStart, visibleCount);
            }

            min = _posMin;
            max = _posMax;
            // Guards against a single distinct value, where min equals max, which would give the
            // axis zero height; the range then spans 0..twice the value.
            if (min >= max) { min = 0; max = max > 0 ? max * 2 : 1; }
        }

        /// <summary>
        /// Left range follows the same rules as GetYAxisRange; the right range is 0 up to the
        /// largest volume in the same data.
        /// </summary>
        public void GetDualYAxisRanges(int visibleStart, int visibleCount, out double leftMin, out double leftMax, out double rightMin, out double rightMax)
        {
            leftMin = 0;
            leftMax = 1;
            rightMin = 0;
            rightMax = 1;

            if (DataProvider is not ITrendDataProvider trendData)
                return;

            if (trendData.MultipleTrendDays.Count > 0)
            {
                EnsureCalculatedMultiDay(trendData.MultipleTrendDays);
            }
            else
            {
                var items = trendData.TrendItems;
                if (items.Count == 0)
                    return;

                EnsureCalculated(items, visibleStart, visibleCount);
            }

            leftMin = _posMin;
            leftMax = _posMax;
            rightMin = 0;
            rightMax = _volMax;

            // Example: all visible open interest equals 5000, so min = max = 5000 and the left
            // axis becomes 0..10000.
            if (leftMin >= leftMax) { leftMin = 0; leftMax = leftMax > 0 ? leftMax * 2 : 1; }
            // With no positive volume in range the right axis becomes 0..1, so it still has a
            // height.
            if (rightMax <= 0) rightMax = 1;
        }

        // ===================== 核心渲染 =====================

        /// <summary>
        /// 渲染主逻辑：
        ///   1) 柱状图：逐点成交量
        ///   2) 线型图：持仓量 
        ///   3) 支持单日模式和多日模式
        /// </summary>
        public override void Render(DrawingContext dc, ChartRenderContext ctx)
        {
            // y分时指标区域
            if (ctx.IsMainChart || ctx.SubChartIndex != AssignedSubChartIndex) return;

            // Both converters must exist, because bars use the right axis and the line uses the
            // left axis.
            if (ViewContext == null || DataProvider is not ITrendDataProvider trendData) return;

            var yAxis = ctx.YAxisConverter;
            var rightAxis = ctx.SecondaryYAxisConverter;

            if (yAxis == null || rightAxis == null) return;

            // Converter Y values are relative to the plot top and ViewContext X values to the plot
            // left, so t and l are added back.
            var t = ctx.PlotArea.Top;
            var l = ctx.PlotArea.Left;
            var b = ctx.PlotArea.Bottom;

            // Bars are at least one pixel wide even when candles are narrower.
            double barW = Math.Max(1, ViewContext.CandleWidth);

            var posPen = new Pen(Themes.Brushes["Brush.PositionLine"], 1);

            // ------------------- 多日模式 -------------------
            if (trendData.MultipleTrendDays.Count > 0)
            {
                // Days are drawn oldest first by date key.
                var days = trendData.MultipleTrendDays.OrderBy(kvp => kvp.Key).ToList();

                // All bars are drawn before any line, so the open-interest line is painted over
                // the bars.
                using (var barBatch = CreateBarDrawBatch(dc))
                {
                    foreach (var dayEntry in days)
                    {
                        var items = dayEntry.Value;

                        for (int i = 0; i < items.Count; i++)
                        {
                            // In multi-day mode X comes from the item time, because each day's
                            // list restarts at index 0.
                            double cx = l + ViewContext.TimeToX(items[i].Time);
                            // Skips bars that lie wholly outside the plot horizontally, allowing
                            // one bar width of slack on the left.
                            if (cx + barW < ctx.PlotArea.Left || cx > ctx.PlotArea.Right) continue;

                            double vol = items[i].Volume;
                            // Zero or negative volume draws no bar.
                            if (vol <= 0) continue;

                            double volY = t + rightAxis.PriceToY(vol);
                            double x = cx - barW / 2;

                            // A day's first bar compares with that day's pre-close; with no entry
                            // for the day, GetValueOrDefault gives 0.
                            bool isUp = IsUp(items, i, trendData.MultipleTrendPreCloses.GetValueOrDefault(dayEntry.Key));
                            IBrush brush = isUp ? RiseBrush : FallBrush;
                            DrawBar(barBatch, x, barW, volY, b, brush);
                        }
                    }
                }
                // 绘制持仓折线（左Y轴）
                foreach (var dayEntry in days)
                {
                    var items = dayEntry.Value;
                    // Each day gets its own segment list, so the line never joins the end of one
                    // day to the next.
                    var daySegment = new List<Point>();

                    for (int i = 0; i < items.Count; i++)
                    {
                        double cx = l + ViewContext.TimeToX(items[i].Time);
                        // Line points must lie within the plot, with no slack, unlike the bars.
                        if (cx < ctx.PlotArea.Left || cx > ctx.PlotArea.Right) continue;

                        double pos = items[i].Position;
                        // Non-positive open interest breaks the line. Example: 10, 12, 0, 11, 13
                        // draws 10–12 and 11–13 as two pieces.
                        if (pos <= 0)
                        {
                            FlushSegment(dc, daySegment, posPen);
                            continue;
                        }

                        double posY = t + yAxis.PriceToY(pos);
                        daySegment.Add(new Point(cx, posY));
                    }

                    // Draws whatever run is left at the end of the day.
                    FlushSegment(dc, daySegment, posPen);
                }
                return;
            }

            // ------------------- 单日模式 -------------------
            var singleItems = trendData.TrendItems;
            if (singleItems.Count == 0) return;

            // 绘制成交量柱状图（右 Y 轴）

            using (var barBatch = CreateBarDrawBatch(dc))
            {
                for (int i = 0; i < singleItems.Count; i++)
                {
                    // In single-day mode X comes from the item index.
                    double cx = l + ViewContext.IndexToX(i);
                    if (cx + barW < ctx.PlotArea.Left || cx > ctx.PlotArea.Right) continue;

                    double vol = singleItems[i].Volume;
                    if (vol <= 0) continue;

                    double volY = t + rightAxis.PriceToY(vol);
                    double x = cx - barW / 2;

                    // The first bar compares with the day's PreClose and later bars with the
                    // previous item.
                    bool isUp = IsUp(singleItems, i, trendData.PreClose);
                    IBrush brush = isUp ? RiseBrush : FallBrush;

                    DrawBar(barBatch, x, barW, volY, b, brush);
                }
            }

            // 绘制持仓折线（左 Y 轴）
            var segment = new List<Point>();
            // Uses the same segment-breaking rule as multi-day mode.
            for (int i = 0; i < singleItems.Count; i++)
            {
                double cx = l + ViewContext.IndexToX(i);
                if (cx < ctx.PlotArea.Left || cx > ctx.PlotArea.Right) continue;

                double pos = singleItems[i].Position;
                if (pos <= 0)
                {
                    FlushSegment(dc, segment, posPen);
                    continue;
                }

                double posY = t + yAxis.PriceToY(pos);
                segment.Add(new Point(cx, posY));
            }

            FlushSegment(dc, segment, posPen);
        }

        /// <summary>
        /// 判断给定索引处是否上涨
        /// </summary>
        private static bool IsUp(IReadOnlyList<TrendItem> items, int index, double preClose)
        {
            // An equal price counts as up. Example: pre-close 10.0 and a first price of 10.0 gives
            // a rise brush.
            return index == 0 ? (items[index].Price >= preClose) : (items[index].Price >= items[index - 1].Price);
        }

        private static void FlushSegment(DrawingContext dc, List<Point> segment, Pen pen)
        {
            // A run of one point is not drawn; the list is cleared in every case so the caller can
            // keep filling it.
            if (segment.Count >= 2)
                DrawPolyline(dc, segment, pen);
            segment.Clear();
        }

        /// <summary>
        /// 标题栏数值线：持仓量（Position 数据）+ 成交量（Volume 数据）
        /// 支持单日和多日合并数据
        /// </summary>
        public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
        {
            // Returning null means no title values are shown.
            if (DataProvider is not ITrendDataProvider trendData) return null;

            // Multi-day mode uses the combined item list, so each title value matches one item
            // across all days.
            var items = trendData.MultipleTrendDays.Count > 0
                ? trendData.GetCombinedMultiDayItems()
                : trendData.TrendItems;

            int count = items.Count;
            if (count == 0) return null;

            // The arrays are rebuilt only when the count changes; otherwise the cached arrays are
            // overwritten in place below.
            bool needRebuild = _cachedTitleLines == null || _cachedTitleLinesCount != count
                || _cachedTitleLines[0].Values.Length != count;
            double[] positionValues = needRebuild ? new double[count] : _cachedTitleLines![0].Values;
            double[] volumeValues = needRebuild ? new double[count] : _cachedTitleLines![1].Values;

            for (int i = 0; i < count; i++)
            {
                double pos = items[i].Position;
                // NaN marks non-positive open interest, matching the gaps in the drawn line.
                positionValues[i] = pos > 0 ? pos : double.NaN;
                volumeValues[i] = items[i].Volume;
            }

            if (needRebuild)
            {
                // The position line is index 0 and the volume line is index 1, which the reuse
                // above relies on.
                _cachedTitleLines =
                [
                    new SpecialIndicatorTitleLine("持仓量", "Brush.PositionLine", positionValues, IndicatorDrawType.Curve),
                    new SpecialIndicatorTitleLine("成交量", "Brush.TextSecondary", volumeValues, IndicatorDrawType.VolStick),
                ];
                _cachedTitleLinesCount = count;
            }

            return _cachedTitleLines;
        }

        // ===================== 私有方法 =====================

        private void EnsureCalculated(IReadOnlyList<TrendItem> items, int visibleStart, int visibleCount)
        {
            // The min/max are recomputed when the base marks the data dirty or the visible
            // window changes.
            if (!IsDirty && visibleStart == _calcVisibleStart && visibleCount == _calcVisibleCount) return;

            // Sentinel values let the first positive open interest set both min and max.
            _posMin = double.MaxValue;
            _posMax = double.MinValue;
            _volMax = 0;

            // Clamps the window to the item list. Example: start 230, count 50 with 241 items
            // scans 230..240.
            var end = Math.Min(items.Count, visibleStart + visibleCount);
            var start = Math.Max(0, visibleStart);

            for (int i = start; i < end; i++)
            {
                double pos = items[i].Position;
                if (pos > 0)
                {
                    if (pos < _posMin) _posMin = pos;
                    if (pos > _posMax) _posMax = pos;
                }

                if (items[i].Volume > _volMax) _volMax = items[i].Volume;
            }

            // With no positive open interest in the window the range falls back to 0..1.
            if (_posMin > _posMax) { _posMin = 0; _posMax = 1; }

            _calcVisibleStart = visibleStart;
            _calcVisibleCount = visibleCount;
            // Clears the base dirty flag, which EnsureCalculatedMultiDay also reads and clears.
            IsDirty = false;
        }

        private void EnsureCalculatedMultiDay(IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>> days)
        {
            // Multi-day values are recomputed only when IsDirty is set; window changes alone do
            // not trigger them.
            if (!IsDirty) return;

            _posMin = double.MaxValue;
            _posMax = double.MinValue;
            _volMax = 0;

            foreach (var items in days.Values)
            {
                foreach (var item in items)
                {
                    double pos = item.Position;
                    if (pos > 0)
                    {
                        if (pos < _posMin) _posMin = pos;
                        if (pos > _posMax) _posMax = pos;
                    }
                    if (item.Volume > _volMax) _volMax = item.Volume;
                }
            }

            if (_posMin > _posMax) { _posMin = 0; _posMax = 1; }

            IsDirty = false;
        }
    }
}
