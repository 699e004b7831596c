/*
 * Draws a spot-price step line over the main candle chart. RefreshAsync gets an
 * ICandleCommodityIndicatorDataProvider through the data provider and maps the chart period to a
 * period type. It then loads spot prices, discards non-positive or non-finite values, and passes
 * the result with a display unit to FeedCommodityData on the UI thread. When no feature provider
 * exists or the period type is not positive, it feeds an empty set with periodSupported false. In
 * that case GetYAxisRange and Render do nothing and GetTitleLines shows a single notice line.
 * Prices are matched to candles by each candle's calendar date.
 */
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;

/// <summary>
/// K 线现货价格指标（主图指标）。
/// </summary>
public class CandleCommodityPlugin : SpecialIndicatorPluginBase, IAsyncIndicatorDataFeeder
{
    private const double LineThickness = 2.0;

    private readonly Dictionary<DateTime, double> _priceByDate = new();
    /// <summary>
    /// Min and max over the whole fed set. They are NaN when the last feed was empty.
    /// </summary>
    private double _minPrice = double.NaN;
    private double _maxPrice = double.NaN;
    private string _displayUnit = string.Empty;
    /// <summary>
    /// These two flags gate GetYAxisRange and Render. The period flag starts true and is then taken
    /// from the last feed.
    /// </summary>
    private bool _hasAnyData;
    private bool _currentPeriodSupported = true;
    private SpecialIndicatorTitleLine[]? _cachedTitleLines;
    private int _cachedTitleLinesCount = -1;

    /// <inheritdoc />
    public override string IndicatorId => IndicatorIds.CandleCommodityIndicatorId;

    /// <inheritdoc />
    public override string IndicatorName => "现货价格";

    /// <inheritdoc />
    public override bool IsMainIndicator => true;

    /// <inheritdoc />
    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        // NaN bounds are returned on every early exit and whenever no price is visible.
        min = double.NaN;
        max = double.NaN;

        if (!_currentPeriodSupported || !_hasAnyData)
        {
            return;
        }

        if (DataProvider is not ICandleDataProvider cdp)
        {
            return;
        }

        IReadOnlyList<CandleItem> candles = cdp.Candles;
        if (candles.Count == 0)
        {
            return;
        }

        // The window is [start, end) with end exclusive. With visibleStart=10, visibleCount=50 and
        // 40 candles, i runs from 10 to 39.
        int start = Math.Max(0, visibleStart);
        int end = Math.Min(candles.Count, visibleStart + visibleCount);
        double localMin = double.PositiveInfinity;
        double localMax = double.NegativeInfinity;
        bool foundAny = false;

        for (int i = start; i < end; i++)
        {
            if (_priceByDate.TryGetValue(candles[i].Time.Date, out double val))
            {
                if (val < localMin) localMin = val;
                if (val > localMax) localMax = val;
                foundAny = true;
            }
        }

        if (!foundAny)
        {
            return;
        }

        min = localMin;
        max = localMax;
    }

    /// <inheritdoc />
    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        if (!ctx.IsMainChart)
        {
            return;
        }

        if (ViewContext is null || ctx.YAxisConverter is null)
        {
            return;
        }

        if (!_currentPeriodSupported || !_hasAnyData)
        {
            return;
        }

        if (DataProvider is not ICandleDataProvider cdp)
        {
            return;
        }

        IReadOnlyList<CandleItem> candles = cdp.Candles;
        if (candles.Count == 0)
        {
            return;
        }

        // Only the lower end needs clamping to 0. The upper end is clamped to the last candle.
        int visibleStart = Math.Max(0, ViewContext.VisibleStartIndex);
        int visibleEnd = Math.Min(ViewContext.VisibleEndIndex, candles.Count - 1);
        if (visibleEnd < visibleStart)
        {
            return;
        }

        IYAxisConverter converter = ctx.YAxisConverter;
        double plotTop = ctx.PlotArea.Top;
        double plotBottom = ctx.PlotArea.Bottom;
        var pen = new Pen(Themes.Brushes["Brush.DataTrendLine"], LineThickness);
        var buffer = new List<Avalonia.Point>(visibleEnd - visibleStart + 1);
        double? previousPrice = null;

        for (int i = visibleStart; i <= visibleEnd; i++)
        {
            DateTime dateKey = candles[i].Time.Date;
            double x = IndexToPlotX(ctx, ViewContext, i);
            if (_priceByDate.TryGetValue(dateKey, out double price))
            {
                double y = converter.PriceToY(price) + plotTop;
                // Prices outside the axis range are pinned to the top or bottom edge of the plot
                // area.
                if (y < plotTop) y = plotTop;
                else if (y > plotBottom) y = plotBottom;

                // 价格变化时先补上阶梯拐点。
                if (previousPrice.HasValue && price != previousPrice.Value)
                {
                    // Example: a price of 100 followed by 105 at x adds (x, y(100)) and then (x,
                    // y(105)), giving a vertical riser at the new candle after a horizontal run.
                    // An unchanged price adds only one point.
                    double prevY = converter.PriceToY(previousPrice.Value) + plotTop;
                    if (prevY < plotTop) prevY = plotTop;
                    else if (prevY > plotBottom) prevY = plotBottom;
                    buffer.Add(new Avalonia.Point(x, prevY));
                }

                buffer.Add(new Avalonia.Point(x, y));
                previousPrice = price;
            }
            else
            {
                // A candle date with no price ends the segment. Resetting previousPrice means the
                // next segment starts without a riser.
                if (buffer.Count >= 2)
                {
                    DrawPolyline(dc, buffer, pen);
                }
                buffer.Clear();
                previousPrice = null;
            }
        }

        if (buffer.Count >= 2)
        {
            DrawPolyline(dc, buffer, pen);
        }
    }

    /// <inheritdoc />
    public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
    {
        // An unsupported period shows only a notice line with no values, whatever data is held.
        if (!_currentPeriodSupported)
        {
            return new[]
            {
                new SpecialIndicatorTitleLine("仅适用于日线及以上周期", "Brush.TextSecondary", Array.Empty<double>(), IndicatorDrawType.Curve)
            };
        }

        if (DataProvider is not ICandleDataProvider cdp)
        {
            return null;
        }

        IReadOnlyList<CandleItem> candles = cdp.Candles;
        int count = candles.Count;
        if (count == 0)
        {
            // With no candles a placeholder line with empty values is returned, and it is not
            // cached.
            return new[]
            {
                new SpecialIndicatorTitleLine("现货价", "Brush.TextSecondary", Array.Empty<double>(), IndicatorDrawType.Curve)
            };
        }

        // On reuse the values are refilled in place but the line name is kept. FeedCommodityData
        // clears the cache, so a new unit reaches the title after the next feed.
        bool reuse = _cachedTitleLines != null && _cachedTitleLinesCount == count && _cachedTitleLines[0].Values.Length == count;
        double[] priceValues = reuse ? _cachedTitleLines![0].Values : new double[count];
        for (int i = 0; i < count; i++)
        {
            priceValues[i] = _priceByDate.TryGetValue(candles[i].Time.Date, out double val) ? val : double.NaN;
        }

        if (!reuse)
        {
            // The unit is appended in brackets only when it is non-empty.
            string lineName = string.IsNullOrEmpty(_displayUnit) ? "现货价" : $"现货价({_displayUnit})";
            _cachedTitleLines = new[]
            {
                new SpecialIndicatorTitleLine(lineName, "Brush.DataTrendLine", priceValues, IndicatorDrawType.Curve)
            };
            _cachedTitleLinesCount = count;
        }

        return _cachedTitleLines;
    }

    /// <summary>
    /// 接收数据提供方推送的现货价格数据，更新并刷新插件。
    /// </summary>
    /// <param name="pricesByDate">按日期索引的现货价格（保持与日K时间轴对齐）。</param>
    /// <param name="displayUnit">显示标题使用的单位描述（如"元/吨"）。</param>
    /// <param name="periodSupported">当前周期是否在支持范围内（日线及以上为 true）。</param>
    public void FeedCommodityData(IReadOnlyDictionary<DateTime, double> pricesByDate, string displayUnit, bool periodSupported)
    {
        _priceByDate.Clear();
        _minPrice = double.NaN;
        _maxPrice = double.NaN;
        // A null unit is stored as empty so the title falls back to the plain name.
        _displayUnit = displayUnit ?? string.Empty;
        _currentPeriodSupported = periodSupported;

        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;

        foreach (KeyValuePair<DateTime, double> kvp in pricesByDate)
        {
            // Keys are stored as given. Lookups use a candle's Time.Date, so only keys at midnight
            // can match.
            _priceByDate[kvp.Key] = kvp.Value;
            if (kvp.Value < min) min = kvp.Value;
            if (kvp.Value > max) max = kvp.Value;
        }

        // An empty feed clears _hasAnyData, which hides the line and its axis range.
        _hasAnyData = _priceByDate.Count > 0;
        if (_hasAnyData)
        {
            _minPrice = min;
            _maxPrice = max;
        }

        _cachedTitleLines = null;
        _cachedTitleLinesCount = -1;
        IsDirty = false;
    }

    /// <inheritdoc />
    public async Task RefreshAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken)
    {
        Security? security = context.Security;
        Period? period = context.Period;
        if (security is null || Security.IsNullOrBad(security) || period is null)
        {
            return;
        }

        // Null when DataProvider does not implement the accessor or has no such feature. Either
        // case is treated as an unsupported period below.
        ICandleCommodityIndicatorDataProvider? dataProvider =
            (DataProvider as IChartFeatureProviderAccessor)?.GetFeatureProvider<ICandleCommodityIndicatorDataProvider>();

        if (dataProvider is null)
        {
            await context.InvokeOnUIThreadAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                FeedCommodityData(new Dictionary<DateTime, double>(), string.Empty, periodSupported: false);
            }, cancellationToken).ConfigureAwait(false);
            context.RequestRedraw();
            return;
        }

        // A period type of 0 or less counts as an unsupported period.
        int periodType = dataProvider.GetPeriodType(period);
        if (periodType <= 0)
        {
            await context.InvokeOnUIThreadAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                FeedCommodityData(new Dictionary<DateTime, double>(), string.Empty, periodSupported: false);
            }, cancellationToken).ConfigureAwait(false);
            context.RequestRedraw();
            return;
        }

        // Data must be loaded before the price, spot id and unit reads below. Cancellation after
        // loading throws.
        await dataProvider.EnsureDataAsync(security, periodType, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        IReadOnlyDictionary<DateTime, double> rawMap = dataProvider.GetSpotPrices(security, periodType);
        string spotId = dataProvider.GetSelectedSpotId(security);
        string unitDisplay = dataProvider.GetDisplayUnit(security, spotId);

        var snapshot = new Dictionary<DateTime, double>(rawMap.Count);
        foreach (KeyValuePair<DateTime, double> kvp in rawMap)
        {
            double val = kvp.Value;
            // Values such as 0, -3.5, NaN or infinity are dropped, which leaves those dates as
            // gaps in the line.
            if (double.IsNaN(val) || double.IsInfinity(val) || val <= 0)
            {
                continue;
            }
            snapshot[kvp.Key] = val;
        }

        // Feeding on the UI thread keeps Render from seeing a half-rebuilt lookup. Cancellation is
        // checked again inside.
        await context.InvokeOnUIThreadAsync(() =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            FeedCommodityData(snapshot, unitDisplay, periodSupported: true);
        }, cancellationToken).ConfigureAwait(false);
        context.RequestRedraw();
    }
}
