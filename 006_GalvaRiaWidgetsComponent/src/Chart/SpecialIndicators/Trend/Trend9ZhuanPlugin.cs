/*
 * Draws turn-count labels on the main price chart for intraday trend data, above the price for
 * rising counts and below it for falling counts. Render picks one of two paths: the single-day
 * path uses the provider's TrendItems and positions by index, while the multi-day path uses the
 * combined multi-day items and positions by time. Both paths compute their counts through
 * CalculateSequence, but each keeps its own cache. The shared IsDirty flag, an item-count check
 * and OnDataChanged decide when those caches are rebuilt.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.SpecialIndicators.Algorithms;
using GalvaRia.UI;
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Trend;

public class Trend9ZhuanPlugin : SpecialIndicatorPluginBase
{
    /// <summary>
    /// Pixel gaps between a label and its price point: rising labels sit 32 px above the price, and
    /// falling labels sit 12 px below it.
    /// </summary>
    private const double RiseOffsetY = 32.0;
    private const double FallOffsetY = 12.0;
    private int[] _riseData = Array.Empty<int>();
    private int[] _fallData = Array.Empty<int>();
    private DaySequenceCache? _multiDayCache;

    public override string IndicatorId => IndicatorIds.Trend9ZhuanIndicatorId;
    public override string IndicatorName => "分时九转";
    public override bool IsMainIndicator => true;

    /// <summary>
    /// Reports 0 for both bounds; the labels take their vertical position from ViewContext.PriceToY
    /// rather than from a range of their own.
    /// </summary>
    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        min = 0;
        max = 0;
    }

    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        // Draws only on the main chart, and only when a view context and a trend data provider are
        // present.
        if (!ctx.IsMainChart || ViewContext is null || DataProvider is not ITrendDataProvider trendProvider)
            return;

        // When any multi-day data exists, it takes priority and the single-day items are not
        // drawn.
        if (trendProvider.MultipleTrendDays.Count > 0)
        {
            RenderMultiDay(dc, ctx, trendProvider);
            return;
        }

        var items = trendProvider.TrendItems;
        if (items.Count == 0)
            return;

        // Recomputes the single-day counts only when needed, so the index i below also indexes
        // _riseData and _fallData.
        EnsureCalculated(items);

        int startIdx = 0;
        int endIdx = items.Count;

        double offsetX = ctx.PlotArea.Left;
        double offsetY = ctx.PlotArea.Top;

        for (int i = startIdx; i < endIdx; i++)
        {
            // The plot-relative x is shifted into control coordinates, and points outside the
            // plot's horizontal span are skipped rather than clamped.
            double centerX = ViewContext.IndexToX(i) + offsetX;
            if (centerX < ctx.PlotArea.Left || centerX > ctx.PlotArea.Right)
                continue;

            // A zero count means no label; a point can carry both a rise label and a fall label.
            if (_riseData[i] > 0)
            {
                var text = CreateText(_riseData[i].ToString(), GetFontSize(_riseData[i]), GetTextBrush(_riseData[i], isRise: true));
                double preferredY = ViewContext.PriceToY(items[i].Price) + offsetY - RiseOffsetY;
                dc.DrawText(text, GetLabelOrigin(centerX, preferredY, text, ctx.PlotArea));
            }

            if (_fallData[i] > 0)
            {
                var text = CreateText(_fallData[i].ToString(), GetFontSize(_fallData[i]), GetTextBrush(_fallData[i], isRise: false));
                double preferredY = ViewContext.PriceToY(items[i].Price) + offsetY + FallOffsetY;
                dc.DrawText(text, GetLabelOrigin(centerX, preferredY, text, ctx.PlotArea));
            }
        }
    }

    private void RenderMultiDay(DrawingContext dc, ChartRenderContext ctx, ITrendDataProvider provider)
    {
        if (ViewContext is null)
            return;

        double offsetX = ctx.PlotArea.Left;
        double offsetY = ctx.PlotArea.Top;

        IReadOnlyList<TrendItem> items = provider.GetCombinedMultiDayItems();

        if (items.Count == 0)
            return;

        var cache = GetOrCreateMultiDayCache(items);

        for (int i = 0; i < items.Count; i++)
        {
            TrendItem item = items[i];
            // Multi-day points are placed by time instead of index, because the combined list
            // spans several sessions.
            double centerX = ViewContext.TimeToX(item.Time) + offsetX;
            if (centerX < ctx.PlotArea.Left || centerX > ctx.PlotArea.Right)
                continue;

            if (cache.RiseData[i] > 0)
            {
                var text = CreateText(cache.RiseData[i].ToString(), GetFontSize(cache.RiseData[i]), GetTextBrush(cache.RiseData[i], isRise: true));
                double preferredY = ViewContext.PriceToY(item.Price) + offsetY - RiseOffsetY;
                dc.DrawText(text, GetLabelOrigin(centerX, preferredY, text, ctx.PlotArea));
            }

            if (cache.FallData[i] > 0)
            {
                var text = CreateText(cache.FallData[i].ToString(), GetFontSize(cache.FallData[i]), GetTextBrush(cache.FallData[i], isRise: false));
                double preferredY = ViewContext.PriceToY(item.Price) + offsetY + FallOffsetY;
                dc.DrawText(text, GetLabelOrigin(centerX, preferredY, text, ctx.PlotArea));
            }
        }

        // Clearing IsDirty after drawing lets later frames reuse the multi-day cache until the
        // data changes or the item count moves.
        IsDirty = false;
    }

    public override void OnDataChanged()
    {
        base.OnDataChanged();
        // Only the multi-day cache is dropped here; the single-day arrays are rebuilt by
        // EnsureCalculated once IsDirty is set or the item count differs.
        _multiDayCache = null;
    }

    private void EnsureCalculated(IReadOnlyList<TrendItem> items)
    {
        // A growing session also forces a rebuild: with 240 cached counts and 241 items, the
        // lengths differ and both sequences are recomputed.
        if (!IsDirty && _riseData.Length == items.Count)
            return;

        var (riseData, fallData) = CalculateSequence(items);
        _riseData = riseData;
        _fallData = fallData;
        IsDirty = false;
    }

    private DaySequenceCache GetOrCreateMultiDayCache(IReadOnlyList<TrendItem> items)
    {
        // The stored ItemCount lets appended multi-day items trigger a recalculation even when
        // IsDirty is clear.
        if (!IsDirty && _multiDayCache is not null && _multiDayCache.ItemCount == items.Count)
            return _multiDayCache;

        var (riseData, fallData) = CalculateSequence(items);
        _multiDayCache = new DaySequenceCache
        {
            ItemCount = items.Count,
            RiseData = riseData,
            FallData = fallData
        };

        return _multiDayCache;
    }

    private static (int[] RiseData, int[] FallData) CalculateSequence(IReadOnlyList<TrendItem> items)
    {
        // Only prices feed the algorithm, and its outputs line up index-for-index with items.
        var prices = new double[items.Count];
        for (int i = 0; i < items.Count; i++)
            prices[i] = items[i].Price;

        var riseData = NineReversalAlgorithm.CalcRiseData(prices, true);
        var fallData = NineReversalAlgorithm.CalcFallData(prices, true);
        return (riseData, fallData);
    }

    /// <summary>
    /// Centres the label on centerX and then keeps it inside the plot. For example, with Left 0,
    /// Right 100, text width 20 and centerX 95, x is 85, which clamps to maxX 80. The Math.Max
    /// calls keep maxX and maxY at or above Left and Top when the text is larger than the plot, so
    /// Clamp never gets min above max.
    /// </summary>
    private static Point GetLabelOrigin(double centerX, double preferredY, FormattedText text, Rect plotArea)
    {
        var maxX = Math.Max(plotArea.Left, plotArea.Right - text.Width);
        var maxY = Math.Max(plotArea.Top, plotArea.Bottom - text.Height);
        var clampedX = Math.Clamp(centerX - text.Width / 2, plotArea.Left, maxX);
        var clampedY = Math.Clamp(preferredY, plotArea.Top, maxY);
        return new Point(clampedX, clampedY);
    }

    private static double GetFontSize(int value)
    {
        double baseSize = Themes.Fonts[FontKeys.Smallest] - 1;
        // A count of 9 is drawn two points larger than the other counts.
        return value == 9 ? baseSize + 2 : baseSize;
    }

    private static IBrush GetTextBrush(int value, bool isRise)
    {
        // Counts other than 9 share one neutral brush, and only 9 uses the rise or fall candle
        // colour.
        if (value != 9)
            return Themes.Brushes["Brush.NewTrend1"];

        return isRise
            ? Themes.Brushes["Brush.CandleRise"]
            : Themes.Brushes["Brush.CandleFall"];
    }

    /// <summary>
    /// Holds the multi-day counts together with the item count they were computed for.
    /// </summary>
    private sealed class DaySequenceCache
    {
        public int ItemCount { get; init; }
        public int[] RiseData { get; init; } = Array.Empty<int>();
        public int[] FallData { get; init; } = Array.Empty<int>();
    }
}
