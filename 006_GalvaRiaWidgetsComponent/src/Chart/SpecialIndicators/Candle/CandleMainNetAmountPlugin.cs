/*
 * Computes a per-candle net amount by summing four big-buy money fields and subtracting four
 * big-sell money fields from each candle's extra values. It draws these as bars above or below a
 * zero line in its assigned sub chart and offers them as one title line. GetYAxisRange, Render and
 * GetTitleLines each call EnsureCalculated first, so values are rebuilt lazily when the plugin is
 * dirty or the candle count changes. When the authentication service reports no Level2 permission,
 * nothing is drawn, GetTitleLines returns null, and GetEmptyTitleText supplies the permission
 * prompt instead.
 */
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Chart;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia.Media;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;

public sealed class CandleMainNetAmountPlugin : SpecialIndicatorPluginBase
{
    public override string IndicatorId => IndicatorIds.CandleZLJEIndicatorId;
    public override string IndicatorName => "主力净额";
    public override bool IsMainIndicator => false;

    /// <summary>
    /// One value per candle at the same index; it is empty before the first calculation and when
    /// the provider has no candles.
    /// </summary>
    private double[] _values = [];
    private const string Level2PermissionTitleText = "请开通股票Level2权限";
    private GalvaRia.Interface.Chart.SpecialIndicatorTitleLine[]? _cachedTitleLines;
    /// <summary>
    /// -1 marks the cached title lines as invalid. Otherwise it holds the value count they were
    /// built from.
    /// </summary>
    private int _cachedTitleLinesCount = -1;

    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        EnsureCalculated();
        // The 0..1 default is kept when no visible value is finite and nonzero.
        min = 0;
        max = 1;
        int end = Math.Min(_values.Length, visibleStart + visibleCount);
        double maxAbs = 0;
        for (int i = Math.Max(0, visibleStart); i < end; i++)
        {
            var v = _values[i];
            if (double.IsNaN(v) || double.IsInfinity(v)) continue;
            maxAbs = Math.Max(maxAbs, Math.Abs(v));
        }

        // The range is made symmetric so zero sits mid-axis. Visible values -3 and 5 give -5..5.
        if (maxAbs > 0)
        {
            min = -maxAbs;
            max = maxAbs;
        }
    }

    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        if (IsStockLevel2Unavailable()) return;
        if (ctx.IsMainChart || ctx.SubChartIndex != AssignedSubChartIndex) return;
        if (ViewContext == null || ctx.YAxisConverter == null) return;

        EnsureCalculated();
        double top = ctx.PlotArea.Top;
        double zeroY = top + ctx.YAxisConverter.PriceToY(0);
        double barWidth = Math.Max(1, ViewContext.CandleWidth);
        int start = ViewContext.VisibleStartIndex;
        // The loop end is inclusive, so it is clamped to the last index of _values.
        int end = Math.Min(ViewContext.VisibleEndIndex, _values.Length - 1);

        using var barBatch = CreateBarDrawBatch(dc);
        for (int i = start; i <= end; i++)
        {
            var value = _values[i];
            // Zero values draw no bar, and neither do non-finite ones.
            if (double.IsNaN(value) || double.IsInfinity(value) || value == 0)
                continue;

            double x = IndexToPlotX(ctx, ViewContext, i);
            double y = top + ctx.YAxisConverter.PriceToY(value);
            // Each bar spans from the value's y to the zero line, rising brush for positive values
            // and falling brush for negative.
            DrawBar(barBatch, x - barWidth / 2, barWidth, y, zeroY, value > 0 ? RiseBrush : FallBrush);
        }
    }

    public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
    {
        EnsureCalculated();
        if (_values.Length == 0 || IsStockLevel2Unavailable()) return null;
        // The cache is reused while the value count is unchanged. OnDataChanged and
        // EnsureCalculated both clear it.
        if (_cachedTitleLines == null || _cachedTitleLinesCount != _values.Length)
        {
            var snapshot = new double[_values.Length];
            // The title line gets its own copy instead of sharing the _values array.
            Array.Copy(_values, snapshot, snapshot.Length);
            _cachedTitleLines = new[]
            {
                new SpecialIndicatorTitleLine("主力净额", "Brush.TextSecondary", snapshot, IndicatorDrawType.StickLine)
            };
            _cachedTitleLinesCount = _values.Length;
        }
        return _cachedTitleLines;
    }

    public override string? GetEmptyTitleText()
    {
        if (!IsStockLevel2Unavailable()) return null;
        return Level2PermissionTitleText;
    }

    public override void OnDataChanged()
    {
        base.OnDataChanged();
        _cachedTitleLines = null;
        _cachedTitleLinesCount = -1;
    }

    private void EnsureCalculated()
    {
        // A clean plugin whose value count matches the candle count keeps its values.
        if (!IsDirty && DataProvider is ICandleDataProvider provider && _values.Length == provider.Candles.Count)
            return;

        if (DataProvider is not ICandleDataProvider src)
        {
            _values = [];
            return;
        }

        var candles = src.Candles;
        _values = new double[candles.Count];
        for (int i = 0; i < candles.Count; i++)
        {
            var candle = candles[i];
            // For example, buys of 10+5+2+1 and sells of 7+3+0+0 give a net of 8, drawn as a
            // rising bar.
            _values[i] = candle.GetExtraValue(QuoteFields.BIGBUYMONEY1.FieldID)
                + candle.GetExtraValue(QuoteFields.BIGBUYMONEY2.FieldID)
                + candle.GetExtraValue(QuoteFields.P_BIGBUYMONEY1.FieldID)
                + candle.GetExtraValue(QuoteFields.P_BIGBUYMONEY2.FieldID)
                - candle.GetExtraValue(QuoteFields.BIGSELLMONEY1.FieldID)
                - candle.GetExtraValue(QuoteFields.BIGSELLMONEY2.FieldID)
                - candle.GetExtraValue(QuoteFields.P_BIGSELLMONEY1.FieldID)
                - candle.GetExtraValue(QuoteFields.P_BIGSELLMONEY2.FieldID);
        }

        _cachedTitleLines = null;
        _cachedTitleLinesCount = -1;
        IsDirty = false;
    }

    /// <summary>
    /// Only a registered service with IsLevel2 false counts as unavailable. If no service is found,
    /// data is shown.
    /// </summary>
    private static bool IsStockLevel2Unavailable()
    {
        var auth = ServiceLocator.TryGetService<IAuthenticationService>();
        return auth != null && !auth.UserPermission.IsLevel2;
    }
}
