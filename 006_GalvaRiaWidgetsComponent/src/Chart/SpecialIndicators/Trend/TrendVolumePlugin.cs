/*
 * Draws one volume bar per trend item in an assigned sub-chart, coloured by whether the price rose
 * against the previous item or the pre-close. EnsureCalculated copies the volumes into _barVolumes
 * when IsDirty is set or the item count changes. GetYAxisRange scans the visible slice of that
 * array for the axis top, and Render draws from it. GetTitleLines copies it into a single title
 * line. _barVolumes holds whichever list was passed last, and GetTitleLines may pass the combined
 * multi-day list. The title cache is cleared both by OnDataChanged and by every recalculation.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Trend
{
    /// <summary>
    /// 分时成交量特色指标插件 - 渲染分时每分钟的成交量柱状图
    /// 每根柱子对应 TrendItem.Volume（每分钟成交量，不递增）
    /// V3 架构: 调用 IViewContext 和 IYAxisConverter，无 Avalonia.Controls 依赖
    /// </summary>
    public class TrendVolumePlugin : SpecialIndicatorPluginBase
    {
        // ===================== 缓存 =====================

        private double _maxVolume;
        /// <summary>
        /// Length of _barVolumes when the title line was built; -1 forces a rebuild.
        /// </summary>
        private int _cachedTitleLinesCount = -1;
        /// <summary>
        /// Volumes indexed like the item list last passed to EnsureCalculated.
        /// </summary>
        private double[] _barVolumes = Array.Empty<double>();

        // ===================== 基本属性 =====================

        public override string IndicatorId => IndicatorIds.TrendVolumeIndicatorId;
        public override string IndicatorName => "成交量";
        public override bool IsMainIndicator => false;

        /// <summary>
        /// 标题栏数值线：成交量
        /// </summary>
        private SpecialIndicatorTitleLine[]? _cachedTitleLines;

        /// <summary>
        /// The axis starts at 0 and tops out at the largest volume in the visible window. Without a
        /// trend provider or items it stays 0..0.
        /// </summary>
        public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
        {
            min = 0;
            max = 0;

            if (DataProvider is not ITrendDataProvider trendData)
                return;

            var items = trendData.TrendItems;
            if (items.Count == 0)
                return;

            EnsureCalculated(items);

            // Clamps the window to the cached array, so a window past the end scans nothing.
            var end = Math.Min(visibleStart + visibleCount, _barVolumes.Length);
            var start = Math.Max(0, visibleStart);

            for (int i = start; i < end; i++)
            {
                if (_barVolumes[i] > max) max = _barVolumes[i];
            }

            // Example: all visible volumes are 0, so max stays 0 and becomes 1.
            if (max <= 0) max = 1;
        }

        // ===================== 核心渲染 =====================

        public override void Render(DrawingContext dc, ChartRenderContext ctx)
        {
            // y分时指标区域
            if (ctx.IsMainChart || ctx.SubChartIndex != AssignedSubChartIndex) return;

            // Render needs a view context, a trend provider and a Y converter.
            if( ViewContext == null || DataProvider is not ITrendDataProvider trendData || ctx.YAxisConverter == null) return;

            var items = trendData.TrendItems;
            if (items.Count == 0)
                return;

            EnsureCalculated(items);

            var yAxis = ctx.YAxisConverter;

            var t = ctx.PlotArea.Top;
            var b = ctx.PlotArea.Bottom;

            double barW = Math.Max(1, ViewContext.CandleWidth);

            // Every item is visited, and off-screen bars are dropped by the X check below.
            int lo = 0;
            int hi = items.Count;

            using (var barBatch = CreateBarDrawBatch(dc))
            {
                for (int i = lo; i < hi; i++)
                {
                    // Stops drawing when the cached array is shorter than the item list.
                    if (i >= _barVolumes.Length) return;

                    double x1 = ViewContext.IndexToX(i);
                    double cx = ctx.PlotArea.Left + x1;
                    // Skips bars wholly outside the plot, with one bar width of slack on the left.
                    if (cx + barW < ctx.PlotArea.Left || cx > ctx.PlotArea.Right) continue;

                    double vol = _barVolumes[i];
                    if (vol <= 0) continue;

                    double volY = yAxis.PriceToY(vol) + t;
                    double x = cx - barW / 2;

                    // The first bar compares with PreClose. The fallback to the item's own price
                    // would make that bar count as up.
                    bool isUp = (i == 0) ? items[i].Price >= ((DataProvider as ITrendDataProvider)?.PreClose ?? items[i].Price)
                                         : items[i].Price >= items[i - 1].Price;
                    IBrush brush = isUp ? RiseBrush : FallBrush;
                    DrawBar(barBatch, x, barW, volY, b, brush);
                }
            }
        }

        /// <summary>
        /// 标题栏数值线：成交量（分时当前值），支持多日合并数据
        /// </summary>
        public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
        {
            if (DataProvider is not ITrendDataProvider trendData) return null;

            // Title values use the combined multi-day list when several days are loaded.
            var items = trendData.MultipleTrendDays.Count > 0
                ? trendData.GetCombinedMultiDayItems()
                : trendData.TrendItems;
            if (items.Count == 0) return null;

            EnsureCalculated(items);

            // The title line is rebuilt only when missing or when the array length changed.
            if (_cachedTitleLines == null || _cachedTitleLinesCount != _barVolumes.Length)
            {
                double[] values = new double[_barVolumes.Length];
                Array.Copy(_barVolumes, values, _barVolumes.Length);
                _cachedTitleLines =
                [
                    new SpecialIndicatorTitleLine("成交量", "Brush.TextSecondary", values, IndicatorDrawType.VolStick),
                ];
                _cachedTitleLinesCount = _barVolumes.Length;
            }

            return _cachedTitleLines;
        }

        /// <summary>
        /// Drops the title cache so the next GetTitleLines call rebuilds it from fresh volumes.
        /// </summary>
        public override void OnDataChanged()
        {
            base.OnDataChanged();
            _cachedTitleLines = null;
            _cachedTitleLinesCount = -1;
        }

        // ===================== 私有方法 =====================

        private void EnsureCalculated(IReadOnlyList<TrendItem> items)
        {
            // Rebuilds when the base marks the data dirty or the item count differs from the
            // cached array.
            if (!IsDirty && _barVolumes.Length == items.Count) return;

            _barVolumes = new double[items.Count];
            _maxVolume = 0;

            for (int i = 0; i < items.Count; i++)
            {
                double vol = items[i].Volume;
                _barVolumes[i] = vol;
                if (vol > _maxVolume) _maxVolume = vol;
            }

            // 数据变更时清除标题栏缓存
            _cachedTitleLines = null;
            _cachedTitleLinesCount = -1;

            IsDirty = false;
        }
    }
}
