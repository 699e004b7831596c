/*
 * Computes a per-point tick count for intraday trend data by differencing the cumulative
 * TransactionCount, then draws it as bars in its assigned sub-chart. EnsureCalculated fills
 * _values lazily, and GetYAxisRange, Render and GetTitleLines all go through it before reading the
 * array. Title lines are cached as a copy of _values and invalidated whenever the values are
 * recomputed, replaced by FeedBeatData or the data changes. Bar colour follows the price move from
 * the previous point.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Trend;

public class TrendBeatPlugin : SpecialIndicatorPluginBase
{
    private double[] _values = Array.Empty<double>();
    private SpecialIndicatorTitleLine[]? _cachedTitleLines;
    /// <summary>
    /// Holds the value count the cached title lines were built from, with -1 meaning no cache.
    /// </summary>
    private int _cachedTitleLinesCount = -1;

    public override string IndicatorId => IndicatorIds.TrendBeatIndicatorId;
    public override string IndicatorName => "跳动量";
    public override bool IsMainIndicator => false;

    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        min = 0;
        max = 0;

        if (DataProvider is not ITrendDataProvider trendProvider)
            return;

        var items = trendProvider.TrendItems;
        if (items.Count == 0)
            return;

        EnsureCalculated(items);

        // Clamps the visible window to the computed values, so with visibleStart 230, visibleCount
        // 20 and 241 values the scan stops at index 241.
        int endIndex = Math.Min(visibleStart + visibleCount, _values.Length);
        int startIndex = Math.Max(0, visibleStart);

        for (int i = startIndex; i < endIndex; i++)
        {
            if (_values[i] > max)
                max = _values[i];
        }

        // The lower bound stays 0. When nothing in view is positive, max becomes 1 so the axis
        // never collapses to zero height.
        if (max <= 0) max = 1;
    }

    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        // Draws only in the sub-chart whose index matches AssignedSubChartIndex.
        if (ctx.IsMainChart)
            return;
        if (ctx.SubChartIndex != AssignedSubChartIndex)
            return;

        if (ViewContext is null || DataProvider is not ITrendDataProvider trendProvider || ctx.YAxisConverter is null)
            return;

        var items = trendProvider.TrendItems;
        if (items.Count == 0)
            return;

        EnsureCalculated(items);

        var converter = ctx.YAxisConverter;
        double offsetY = ctx.PlotArea.Top;
        // Bars are at least 1 px wide even when candles are narrower.
        double candleWidth = Math.Max(1.0, ViewContext.CandleWidth);
        int startIdx = 0;
        // The end index is limited to both lengths, so neither _values nor items is indexed past
        // its end.
        int endIdx = Math.Min(items.Count, _values.Length);

        using var barDrawBatch = CreateBarDrawBatch(dc);

        for (int i = startIdx; i < endIdx; i++)
        {
            double val = _values[i];
            if (double.IsNaN(val) || val <= 0.0) continue;

            double centerX = ctx.PlotArea.Left + ViewContext.IndexToX(i);
            // Skips a bar only when it lies wholly left of the plot or its centre is past the
            // right edge.
            if (centerX + candleWidth < ctx.PlotArea.Left || centerX > ctx.PlotArea.Right)
                continue;

            // Each bar runs from the value's y on the sub-chart axis down to the plot's bottom
            // edge.
            double yTop = converter.PriceToY(val) + offsetY;
            double yBottom = ctx.PlotArea.Bottom;

            var brush = GetPriceDirectionBrush(items, i);
            double left = centerX - candleWidth / 2;
            DrawBar(barDrawBatch, left, candleWidth, yTop, yBottom, brush);
        }
    }

    public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
    {
        if (DataProvider is not ITrendDataProvider trendProvider)
            return null;

        var items = trendProvider.TrendItems;
        if (items.Count == 0)
            return null;

        EnsureCalculated(items);

        // Rebuilds the title line when there is no cache or the value count changed. The copy
        // gives the title line a snapshot that later writes to _values do not alter.
        if (_cachedTitleLines == null || _cachedTitleLinesCount != _values.Length)
        {
            var valuesCopy = new double[_values.Length];
            Array.Copy(_values, valuesCopy, _values.Length);

            _cachedTitleLines = new[]
            {
                new SpecialIndicatorTitleLine("跳动量", "Brush.TextSecondary", valuesCopy, GalvaRia.Interface.Chart.IndicatorDrawType.ColorStick)
            };
            _cachedTitleLinesCount = _values.Length;
        }

        return _cachedTitleLines;
    }

    public override void OnDataChanged()
    {
        base.OnDataChanged();
        _cachedTitleLines = null;
        _cachedTitleLinesCount = -1;
    }

    private void EnsureCalculated(IReadOnlyList<TrendItem> items)
    {
        if (!IsDirty && _values.Length == items.Count)
            return;

        _values = new double[items.Count];
        
        // TransactionCount is treated as cumulative, so each beat is the rise from the previous
        // point, and the first point is compared with 0.
        double previousCount = 0;
        for (int i = 0; i < items.Count; i++)
        {
            double currentCount = items[i].TransactionCount;
            double beat = currentCount - previousCount;
            previousCount = currentCount;

            // A drop or NaN falls back to the raw count. For example, counts 10, 15 and 12 give
            // beats 10, 5 and then 12 after the -3 drop. A NaN count gives 0 because NaN > 0 is
            // false.
            if (double.IsNaN(beat) || beat < 0)
            {
                beat = currentCount > 0 ? currentCount : 0;
            }
            _values[i] = beat;
        }

        // Recomputed values invalidate the title snapshot even when the length is unchanged.
        _cachedTitleLines = null;
        _cachedTitleLinesCount = -1;
        IsDirty = false;
    }

    private static IBrush GetPriceDirectionBrush(IReadOnlyList<TrendItem> items, int index)
    {
        // The first point has no predecessor, so NaN sends it to the secondary text brush.
        double previousPrice = index > 0 ? items[index - 1].Price : double.NaN;
        double currentPrice = items[index].Price;

        if (!double.IsFinite(currentPrice) || !double.IsFinite(previousPrice))
            return Themes.Brushes["Brush.TextSecondary"];

        // Price changes smaller than 0.000001 count as unchanged.
        if (Math.Abs(currentPrice - previousPrice) < 0.000001)
            return Themes.Brushes["Brush.DataUnchanged"];

        return currentPrice > previousPrice ? RiseBrush : FallBrush;
    }

    /// <summary>
    /// Replaces the computed values with the caller's array itself and marks them current.
    /// EnsureCalculated keeps this array only while its length equals the item count; otherwise it
    /// recomputes from the items.
    /// </summary>
    public void FeedBeatData(double[] values)
    {
        _values = values;
        _cachedTitleLines = null;
        _cachedTitleLinesCount = -1;
        IsDirty = false;
    }
}
