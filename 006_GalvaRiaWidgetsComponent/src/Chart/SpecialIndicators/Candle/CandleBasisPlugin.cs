/*
 * Draws a sub-panel of daily basis values for the candle chart. RefreshAsync fetches a basis
 * snapshot for the security from BasisTrendDataManager, keeps only the dates that match a candle
 * date, and passes that list to FeedBasisData on the UI thread. FeedBasisData rebuilds a lookup
 * keyed by calendar date, records the overall min and max basis, and drops the cached title lines.
 * Render and GetTitleLines match each candle's Time.Date against that lookup, so all intraday
 * candles of one day share one basis value. GetYAxisRange returns the stored range over every fed
 * point, not only the visible candles.
 */
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;

/// <summary>
/// K线基差指标（面板指标）。
/// <para>
/// 以数据提供方推送（<see cref="FeedBasisData"/>）到插件的基差数据渲染指标，
/// 作为独立子图：正基差用上涨色、负基差用下跌色，中间显示基差折线与 0 轴参考线。
/// </para>
/// </summary>
public class CandleBasisPlugin : SpecialIndicatorPluginBase, ICandleBasisIndicatorPlugin, IAsyncIndicatorDataFeeder
{
    /// <summary>按日期索引的基差查询表。</summary>
    private readonly Dictionary<DateTime, CandleBasisPoint> _basisByDate = new();

    /// <summary>
    /// Range over every point from the last FeedBasisData call. Before any feed both are 0, which
    /// GetYAxisRange turns into -1..1.
    /// </summary>
    private double _minBasis;
    private double _maxBasis;
    /// <summary>
    /// Four title lines whose Values arrays are refilled in place while the candle count is
    /// unchanged. A count of -1 means there is no usable cache.
    /// </summary>
    private SpecialIndicatorTitleLine[]? _cachedTitleLines;
    private int _cachedTitleLinesCount = -1;

    /// <inheritdoc />
    public override string IndicatorId => IndicatorIds.CandleBasisIndicatorId;

    /// <inheritdoc />
    public override string IndicatorName => "基差";

    /// <inheritdoc />
    public override bool IsMainIndicator => false;

    /// <inheritdoc />
    public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
    {
        min = _minBasis;
        max = _maxBasis;
        // A flat range, such as one where every point is 5.0 and so min = max = 5, or the initial
        // 0/0, is replaced by -1..1 to keep the axis span non-zero.
        if (min >= max)
        {
            min = -1;
            max = 1;
        }
    }

    /// <inheritdoc />
    public override void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        // 仅在分配到的通用副图索引处绘制，避免多副图同时面板化时互相覆盖
        if (ctx.IsMainChart || ctx.SubChartIndex != AssignedSubChartIndex)
        {
            // Draw only on the sub chart assigned to this plugin.
            return;
        }

        if (ViewContext is null || ctx.YAxisConverter is null)
        {
            return;
        }

        if (_basisByDate.Count == 0)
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

        IYAxisConverter converter = ctx.YAxisConverter;
        // PlotArea 的 Top 需叠加到 YAxisConverter 的输出上，才能得到绘制所需的绝对 Y 值。
        double plotTop = ctx.PlotArea.Top;
        double barWidth = Math.Max(1.0, ViewContext.CandleWidth);
        // Absolute Y of basis 0. It is the base of every bar and the position of the dashed
        // reference line.
        double zeroY = converter.PriceToY(0.0) + plotTop;

        // 0轴参考线
        if (zeroY >= ctx.PlotArea.Top && zeroY <= ctx.PlotArea.Bottom)
        {
            // The reference line is skipped when 0 lies outside the plot area. For example, with
            // all basis values positive the axis runs from min to max above 0, so zeroY falls
            // below the plot.
            var zeroPen = new Pen(
                Themes.Brushes["Brush.TextTertiary"],
                0.5,
                new DashStyle(new double[] { 4, 3 }, 0),
                lineCap: PenLineCap.Flat,
                lineJoin: PenLineJoin.Miter,
                miterLimit: 10);
            dc.DrawLine(zeroPen, new Avalonia.Point(ctx.PlotArea.Left, zeroY), new Avalonia.Point(ctx.PlotArea.Right, zeroY));
        }

        // The start is clamped into [0, Count-1] and the end to the last candle. If the view
        // starts past the end, nothing is drawn.
        int visibleStart = Math.Max(0, Math.Min(ViewContext.VisibleStartIndex, candles.Count - 1));
        int visibleEnd = Math.Min(ViewContext.VisibleEndIndex, candles.Count - 1);
        if (visibleStart > visibleEnd)
        {
            return;
        }

        // Seeding from the candle just left of the view stops the first visible candle from
        // getting a bar when an off-screen candle on the same day already had one.
        DateTime? previousDate = visibleStart > 0 ? candles[visibleStart - 1].Time.Date : null;
        var points = new List<Avalonia.Point>();

        using BarDrawBatch barBatch = CreateBarDrawBatch(dc);
        // Points build up one polyline segment at a time. A candle date with no basis flushes the
        // current segment, so gaps break the line instead of bridging it.
        for (int i = visibleStart; i <= visibleEnd; i++)
        {
            DateTime dateKey = candles[i].Time.Date;
            if (!_basisByDate.TryGetValue(dateKey, out CandleBasisPoint point))
            {
                if (points.Count >= 2)
                {
                    DrawPolyline(dc, points, new Pen(Themes.Brushes["Brush.DataTrendLine"], 1.0));
                }
                points.Clear();
                previousDate = dateKey;
                continue;
            }

            // True only for the first candle of each date. With four hourly candles on one day,
            // all four add line points, but only the first draws a bar.
            bool crossed = previousDate is null || previousDate.Value != dateKey;
            double x = IndexToPlotX(ctx, ViewContext, i);
            double y = converter.PriceToY(point.BasisValue) + plotTop;
            points.Add(new Avalonia.Point(x, y));

            if (crossed)
            {
                IBrush brush = point.BasisValue >= 0 ? RiseBrush : FallBrush;
                // The bar spans from the basis Y to zeroY. Basis of 0 or more uses RiseBrush and
                // negative basis uses FallBrush.
                DrawBar(barBatch, x - barWidth / 2, barWidth, y, zeroY, brush);
            }

            previousDate = dateKey;
        }

        // Flush the last segment. A segment with a single point is never drawn.
        if (points.Count >= 2)
        {
            DrawPolyline(dc, points, new Pen(Themes.Brushes["Brush.DataTrendLine"], 1.0));
        }
    }

    /// <inheritdoc />
    public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
    {
        if (DataProvider is not ICandleDataProvider cdp)
        {
            return null;
        }

        IReadOnlyList<CandleItem> candles = cdp.Candles;
        int count = candles.Count;
        if (count == 0)
        {
            return null;
        }

        // 对齐逻辑确保与当前日K时间线一一对应：无数据处填 NaN
        bool reuse = _cachedTitleLines != null && _cachedTitleLinesCount == count && _cachedTitleLines[0].Values.Length == count;
        // Reuse applies only when the candle count matches the cached count. The cached title
        // lines hold these same arrays, so overwriting them updates the titles.
        double[] closeVals = reuse ? _cachedTitleLines![0].Values : new double[count];
        double[] spotVals = reuse ? _cachedTitleLines![1].Values : new double[count];
        double[] basisVals = reuse ? _cachedTitleLines![2].Values : new double[count];
        double[] rateVals = reuse ? _cachedTitleLines![3].Values : new double[count];

        for (int i = 0; i < count; i++)
        {
            if (_basisByDate.TryGetValue(candles[i].Time.Date, out CandleBasisPoint p))
            {
                closeVals[i] = p.ClosePrice;
                spotVals[i] = p.FuturesConvertPrice;
                basisVals[i] = p.BasisValue;
                rateVals[i] = p.BasisRate;
            }
            else
            {
                // NaN keeps every array aligned index for index with the candles when a date has
                // no basis.
                closeVals[i] = double.NaN; spotVals[i] = double.NaN; basisVals[i] = double.NaN; rateVals[i] = double.NaN;
            }
        }

        if (!reuse)
        {
            _cachedTitleLines = new[]
            {
                new SpecialIndicatorTitleLine("收盘价", "Brush.DataAveLine", closeVals, IndicatorDrawType.Curve),
                new SpecialIndicatorTitleLine("现货折盘面价", "Brush.TextSecondary", spotVals, IndicatorDrawType.Curve),
                new SpecialIndicatorTitleLine("收盘基差价", "Brush.DataTrendLine", basisVals, IndicatorDrawType.Curve),
                new SpecialIndicatorTitleLine("收盘基差率", "Brush.NewTrend1", rateVals, IndicatorDrawType.Curve)
            };
            _cachedTitleLinesCount = count;
        }

        return _cachedTitleLines;
    }

    /// <summary>
    /// 接收数据提供方推送的基差数据，更新并刷新插件。
    /// </summary>
    /// <param name="points">基差数据点集合。</param>
    public void FeedBasisData(IReadOnlyList<CandleBasisPoint> points)
    {
        // Each feed replaces the whole dataset. If two points share a date, the later one wins.
        _basisByDate.Clear();
        // Seeding with the extremes lets the first point set both bounds. With no points they stay
        // inverted and are reset below.
        _minBasis = double.MaxValue;
        _maxBasis = double.MinValue;

        foreach (CandleBasisPoint point in points)
        {
            _basisByDate[point.Time.Date] = point;
            if (point.BasisValue < _minBasis)
            {
                _minBasis = point.BasisValue;
            }

            if (point.BasisValue > _maxBasis)
            {
                _maxBasis = point.BasisValue;
            }
        }

        if (_minBasis > _maxBasis)
        {
            _minBasis = -1;
            _maxBasis = 1;
        }

        // Invalidates the title cache so the next GetTitleLines call rebuilds it from the new
        // lookup.
        _cachedTitleLines = null;
        _cachedTitleLinesCount = -1;
        IsDirty = false;
    }

    /// <inheritdoc />
    public async Task RefreshAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken)
    {
        Security? security = context.Security;
        IReadOnlyList<CandleItem>? candles = context.Candles;
        // Without a usable security or candles the call returns and the previously fed data stays.
        if (security is null || Security.IsNullOrBad(security) || candles is null || candles.Count == 0)
        {
            return;
        }

        BasisTrendDataManager.BasisTrendSnapshot? snapshot =
            await BasisTrendDataManager.Instance.GetBasisTrendAsync(security, cancellationToken);
        // Cancellation after the fetch surfaces as OperationCanceledException.
        cancellationToken.ThrowIfCancellationRequested();

        // Maps each calendar date to a candle index. When several candles share a date, the last
        // index wins.
        var dateToIndex = new Dictionary<DateTime, int>();
        for (int i = 0; i < candles.Count; i++)
        {
            dateToIndex[candles[i].Time.Date] = i;
        }

        var points = new List<CandleBasisPoint>();
        if (snapshot is not null)
        {
            // Snapshot dates with no matching candle date are dropped, so the fed points cover
            // only the loaded candles.
            foreach ((DateTime rawDate, BasisTrendDataManager.BasisTrendPoint basisPoint) in snapshot.PointsByDate)
            {
                if (dateToIndex.TryGetValue(rawDate.Date, out int candleIndex))
                {
                    points.Add(new CandleBasisPoint(
                        candleIndex,
                        basisPoint.CloseBasisValue,
                        basisPoint.CloseBasisRate,
                        rawDate,
                        basisPoint.ClosePrice,
                        basisPoint.FuturesConvertPrice));
                }
            }
        }

        // FeedBasisData changes the state that Render reads, so it runs on the UI thread.
        // Cancellation is checked again there.
        await context.InvokeOnUIThreadAsync(() =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            FeedBasisData(points);
        }, cancellationToken);
        context.RequestRedraw();
    }
}
