/*
 * Draws sub-chart bars of each trend item's QzxVolume, one bar per index in a fixed theme brush.
 * EnsureQzxVolumes refills _qzxVolumes from the provider's trend items on data changes and title
 * requests, and FeedQzxData replaces the array outright. _maxVolume, taken over the whole array,
 * sets the y-axis. GetTitleLines returns a cached title line holding its own copy of the values,
 * which EnsureQzxVolumes updates in place while the length is unchanged.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Trend
{
    public class TrendFutureQZXVolumePlugin : SpecialIndicatorPluginBase
    {
        public override string IndicatorId => IndicatorIds.TrendFutureQZXVolumeIndicatorId;
        public override string IndicatorName => "期转现";
        public override bool IsMainIndicator => false;

        private double[] _qzxVolumes = Array.Empty<double>();
        private double _maxVolume;

        /// <summary>
        /// The visible window is ignored: max is the largest volume over all items, or 1 when none
        /// is positive.
        /// </summary>
        public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
        {
            min = 0;
            max = _maxVolume > 0 ? _maxVolume : 1;
        }

        public override void Render(DrawingContext dc, ChartRenderContext ctx)
        {
            if (ctx.IsMainChart) return;
            if (ctx.SubChartIndex != AssignedSubChartIndex) return;
            if (ViewContext == null || ctx.YAxisConverter == null) return;

            var converter = ctx.YAxisConverter;
            double plotTop = ctx.PlotArea.Top;
            double plotBottom = ctx.PlotArea.Bottom;
            double barWidth = Math.Max(1, ViewContext.CandleWidth);

            int visibleStart = ViewContext.VisibleStartIndex;
            // visibleEnd is clamped to the array's last index, so an array shorter than the view
            // ends the loop early; zero or negative volumes draw nothing.
            int visibleEnd = Math.Min(ViewContext.VisibleEndIndex, _qzxVolumes.Length - 1);
            using var batch = CreateBarDrawBatch(dc);

            for (int i = visibleStart; i <= visibleEnd; i++)
            {
                double vol = _qzxVolumes[i];
                if (vol <= 0) continue;

                double x = ctx.PlotArea.Left + ViewContext.IndexToX(i);
                if (x + barWidth < ctx.PlotArea.Left || x > ctx.PlotArea.Right) continue;

                double y = converter.PriceToY(vol) + plotTop;
                DrawBar(batch, x - barWidth / 2, barWidth, y, plotBottom, Themes.Brushes["Brush.NewTrend2"]);
            }
        }

        /// <summary>
        /// 外部接口：宿主回传 期转现 计算缓存数据
        /// </summary>
        public void FeedQzxData(double[] volumes)
        {
            // The array is kept as passed, so writes by EnsureQzxVolumes at the same length go
            // into the caller's array. Setting the count to -1 forces GetTitleLines to rebuild.
            _qzxVolumes = volumes;
            _maxVolume = 0;
            for (int i = 0; i < _qzxVolumes.Length; i++)
            {
                if (_qzxVolumes[i] > _maxVolume) _maxVolume = _qzxVolumes[i];
            }

            _cachedTitleLines = null;
            _cachedTitleLinesCount = -1;
            IsDirty = false;
        }

        private SpecialIndicatorTitleLine[]? _cachedTitleLines;
        /// <summary>
        /// -1 marks the cache invalid; otherwise it is the values length the cached line was built
        /// for.
        /// </summary>
        private int _cachedTitleLinesCount = -1;

        public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
        {
            // Reads only the provider's current TrendItems, not combined multi-day items.
            if (DataProvider is not ITrendDataProvider trendProvider || trendProvider.TrendItems.Count == 0) return null;

            EnsureQzxVolumes(trendProvider.TrendItems);
            if (_cachedTitleLines == null || _cachedTitleLinesCount != _qzxVolumes.Length)
            {
                // The copy keeps the title's values separate from _qzxVolumes; EnsureQzxVolumes
                // keeps it in sync.
                var safeValues = new double[_qzxVolumes.Length];
                Array.Copy(_qzxVolumes, safeValues, _qzxVolumes.Length);
                _cachedTitleLines = new[]
                {
                    new SpecialIndicatorTitleLine("期转现", "Brush.NewTrend2", safeValues, IndicatorDrawType.VolStick)
                };
                _cachedTitleLinesCount = _qzxVolumes.Length;
            }

            return _cachedTitleLines;
        }

        public override void OnDataChanged()
        {
            base.OnDataChanged();
            if (DataProvider is not ITrendDataProvider trendProvider) return;
            EnsureQzxVolumes(trendProvider.TrendItems);
            IsDirty = false;
        }

        /// <summary>
        /// A new array is allocated only when the item count changes, which also drops the title
        /// cache. Otherwise values are overwritten in place and copied into the cached title array.
        /// </summary>
        private void EnsureQzxVolumes(IReadOnlyList<TrendItem> items)
        {
            if (_qzxVolumes.Length != items.Count)
            {
                _qzxVolumes = new double[items.Count];
                _cachedTitleLines = null;
                _cachedTitleLinesCount = -1;
            }

            _maxVolume = 0;
            for (int i = 0; i < items.Count; i++)
            {
                double vol = items[i].QzxVolume;
                _qzxVolumes[i] = vol;
                if (vol > _maxVolume) _maxVolume = vol;
            }

            if (_cachedTitleLines != null && _cachedTitleLinesCount == _qzxVolumes.Length)
            {
                Array.Copy(_qzxVolumes, _cachedTitleLines[0].Values, _qzxVolumes.Length);
            }
        }
    }
}
