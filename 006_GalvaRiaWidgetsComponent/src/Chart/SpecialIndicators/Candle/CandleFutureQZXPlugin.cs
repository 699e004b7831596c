/*
 * Draws a sub-panel of bars from each candle's QzxVolume. EnsureCalculated copies the volumes into
 * _qzxVolumes, storing non-positive values as 0, and rebuilds when IsDirty is set or the candle
 * count changes. GetYAxisRange, Render and GetTitleLines each call it first, so any of them can
 * trigger the rebuild. Each bar is coloured by its candle's IsUp flag. OnDataChanged drops the
 * cached title line.
 */
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;

/// <summary>
/// K线期转现指标（面板指标）。
/// 以期转现成交量绘制柱状图，颜色随对应K线涨跌。
/// </summary>
public class CandleFutureQZXPlugin : SpecialIndicatorPluginBase
{
    /// <inheritdoc />
    public override string IndicatorId => IndicatorIds.CandleFutureQZXIndicatorId;

    /// <inheritdoc />
    public override string IndicatorName => "期转现";

    /// <inheritdoc />
    public override bool IsMainIndicator => false;

    /// <inheritdoc />
    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        // The axis runs from 0 to the visible maximum. If that maximum stays 0, because all
        // volumes are zero or there is no data, it becomes 1.
        min = 0;
        max = 0;
        EnsureCalculated();
        int start = Math.Max(0, visibleStart);
        // The end is exclusive and also capped by the array length.
        int end = Math.Min(_qzxVolumes.Length, visibleStart + visibleCount);
        for (int i = start; i < end; i++)
        {
            if (_qzxVolumes[i] > max) max = _qzxVolumes[i];
        }
        if (max <= 0) max = 1;
    }

    /// <inheritdoc />
    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        if (ctx.IsMainChart || ctx.SubChartIndex != AssignedSubChartIndex)
        {
            return;
        }

        if (ViewContext is null || ctx.YAxisConverter is null || DataProvider is not ICandleDataProvider cdp)
        {
            return;
        }

        EnsureCalculated();
        if (_qzxVolumes.Length == 0) return;

        IYAxisConverter converter = ctx.YAxisConverter;
        double plotTop = ctx.PlotArea.Top;
        // The bar base comes from ResolvePositiveBarBaseY rather than PriceToY(0).
        double zeroY = SpecialIndicatorPluginBase.ResolvePositiveBarBaseY(converter, ctx.PlotArea);
        double barWidth = Math.Max(1.0, ViewContext.CandleWidth);

        // The start is clamped to zero; the loop runs only while idx is within the volume array's
        // end.
        int visibleStart = Math.Max(0, ViewContext.VisibleStartIndex);
        int visibleEnd = Math.Min(ViewContext.VisibleEndIndex, _qzxVolumes.Length - 1);

        using BarDrawBatch barBatch = SpecialIndicatorPluginBase.CreateBarDrawBatch(dc);
        for (int idx = visibleStart; idx <= visibleEnd; idx++)
        {
            double val = _qzxVolumes[idx];
            // Zero volume draws no bar.
            if (val <= 0) continue;

            double x = SpecialIndicatorPluginBase.IndexToPlotX(ctx, ViewContext, idx);
            double barTop = converter.PriceToY(val) + plotTop;
            // An index beyond the candle list falls back to FallBrush.
            bool isUp = idx < cdp.Candles.Count ? cdp.Candles[idx].IsUp : false;
            IBrush brush = isUp ? SpecialIndicatorPluginBase.RiseBrush : SpecialIndicatorPluginBase.FallBrush;
            SpecialIndicatorPluginBase.DrawBar(barBatch, x - barWidth / 2, barWidth, barTop, zeroY, brush);
        }
    }

    /// <inheritdoc />
    public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
    {
        EnsureCalculated();
        if (_qzxVolumes.Length == 0)
        {
            return null;
        }

        // The title line holds a copy of the volumes. It is rebuilt only when the length changes
        // or OnDataChanged has cleared the cache.
        if (_cachedTitleLines is null || _cachedTitleLinesCount != _qzxVolumes.Length)
        {
            _cachedTitleLines = new SpecialIndicatorTitleLine[1];
            double[] buf = new double[_qzxVolumes.Length];
            Array.Copy(_qzxVolumes, buf, _qzxVolumes.Length);
            _cachedTitleLines[0] = new SpecialIndicatorTitleLine(
                "期转现", "Brush.TextSecondary", buf, IndicatorDrawType.VolStick);
            _cachedTitleLinesCount = _qzxVolumes.Length;
        }

        return _cachedTitleLines;
    }

    private double[] _qzxVolumes = Array.Empty<double>();
    private SpecialIndicatorTitleLine[]? _cachedTitleLines;
    private int _cachedTitleLinesCount = -1;

    /// <inheritdoc />
    public override void OnDataChanged()
    {
        base.OnDataChanged();
        _cachedTitleLines = null;
        _cachedTitleLinesCount = -1;
    }

    private void EnsureCalculated()
    {
        // Fast path: the data is clean and the array length still equals the candle count.
        if (!IsDirty && DataProvider is ICandleDataProvider cdp && _qzxVolumes.Length == cdp.Candles.Count) return;
        if (DataProvider is not ICandleDataProvider prov)
        {
            // Without a candle provider the array is empty, so Render and GetTitleLines return
            // early.
            _qzxVolumes = Array.Empty<double>();
            IsDirty = false;
            return;
        }

        IReadOnlyList<CandleItem> candles = prov.Candles;
        _qzxVolumes = new double[candles.Count];
        for (int i = 0; i < candles.Count; i++)
        {
            // Non-positive volumes become 0, which keeps the range at 0 or above and skips those
            // bars.
            _qzxVolumes[i] = candles[i].QzxVolume > 0 ? candles[i].QzxVolume : 0;
        }
        IsDirty = false;
    }
}
