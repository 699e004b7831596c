/*
 * Draws today's cumulative volume as a solid line and a previous trading day's cumulative volume
 * as a dashed line on one Y axis. The axis top is the largest value in either series. Today's
 * values come from TrendItems through EnsureTodayVolumeCalculated, which OnDataChanged and
 * GetTitleLines call. Yesterday's values come from RefreshAsync, which queries the quote service
 * off the UI thread and assigns results on it, or from FeedYesterdayData. Each update resets the
 * title cache and recomputes _maxCumVolume, which GetYAxisRange returns directly. Render only
 * reads the cached arrays.
 */
using Avalonia;
using GalvaRia.Interface.Chart;
using Avalonia.Media;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Trend
{
    /// <summary>
    /// 分时成交对比指标插件 — 渲染今日累计成交量和昨日累计成交量两条折线
    /// 渲染在 chartCanvas 底层，位于持仓量指标下层
    /// V3 架构: 调用 IViewContext 进行坐标转换 + IAsyncIndicatorDataFeeder 异步拉取昨日数据
    /// </summary>
    public class TrendYesterdayVolumePlugin : SpecialIndicatorPluginBase, IAsyncIndicatorDataFeeder
    {
        // 虚线样式
        private static readonly DashStyle YesterdayDashStyle = new(new double[] { 4, 3 }, 0);

        // ===================== 数据字段 =====================

        private double _maxCumVolume;
        /// <summary>
        /// Title lines for today and yesterday, rebuilt when either series length changes.
        /// </summary>
        private SpecialIndicatorTitleLine[]? _cachedTitleLines;

        /// <summary>
        /// Today's cumulative volume divided into units, one value per trend item.
        /// </summary>
        private double[] _todayCumVolume = Array.Empty<double>();
        /// <summary>
        /// Yesterday's cumulative volumes in units, filled by RefreshAsync or FeedYesterdayData.
        /// </summary>
        private double[] _yesterdayCumVolume = Array.Empty<double>();
        /// <summary>
        /// Timestamps paired with yesterday's values; they are empty when data is fed externally,
        /// so those points are placed by index.
        /// </summary>
        private DateTime[] _yesterdayTimes = Array.Empty<DateTime>();
        /// <summary>
        /// Series lengths at the last title build; -1 forces a rebuild.
        /// </summary>
        private int _cachedTodayTitleCount = -1;
        private int _cachedYesterdayTitleCount = -1;

        // ===================== 基本属性 =====================

        public override string IndicatorId => IndicatorIds.TrendYesterdayVolumeIndicatorId;
        public override string IndicatorName => "成交对比";
        public override bool IsMainIndicator => false;

        /// <summary>
        /// The range ignores the visible window and covers both whole series. Example: today peaks
        /// at 12000 and yesterday at 15000, giving 0..15000.
        /// </summary>
        public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
        {
            min = 0;
            max = _maxCumVolume > 0 ? _maxCumVolume : 1;
        }

        // ===================== 核心渲染 =====================

        /// <summary>
        /// 渲染主逻辑：
        ///   1) 今日累计成交量折线 — 灰色实线
        ///   2) 昨日累计成交量折线 — 绿色虚线
        /// </summary>
        public override void Render(DrawingContext dc, ChartRenderContext ctx)
        {
            // y分时指标区域
            if (ctx.IsMainChart || ctx.SubChartIndex != AssignedSubChartIndex) return;
            // Both lines need the view context for X and the Y converter for Y.
            if (ViewContext == null || ctx.YAxisConverter == null) return;

            var yAxis = ctx.YAxisConverter;

            var t = ctx.PlotArea.Top;

            // ------------------- 今日累计成交量（灰色实线）-------------------
            var todayPoints = BuildTodayPolylinePoints(_todayCumVolume, yAxis, t, ctx.PlotArea);
            // A line needs at least two points inside the plot.
            if (todayPoints.Count >= 2)
            {
                var pen = new Pen(Themes.Brushes["Brush.Gray9"], 1);
                DrawPolyline(dc, todayPoints, pen);
            }

            // ------------------- 昨日累计成交量（绿色虚线）-------------------
            var yesterdayPoints = BuildYesterdayPolylinePoints(_yesterdayCumVolume, _yesterdayTimes, yAxis, t, ctx.PlotArea);
            // The dashed pen marks yesterday's line.
            if (yesterdayPoints.Count >= 2)
            {
                var pen = new Pen(Themes.Brushes["Brush.Green8"], 1, YesterdayDashStyle);
                DrawPolyline(dc, yesterdayPoints, pen);
            }
        }

        // ===================== 标题行数值支持 =====================

        public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
        {
            // Refreshes today's values first so the length check below sees current data.
            EnsureTodayVolumeCalculated();
            // No title is shown only when both series are empty.
            if (_todayCumVolume.Length == 0 && _yesterdayCumVolume.Length == 0) return null;

            // Rebuilds when either series length differs from the lengths recorded at the last
            // build.
            if (_cachedTitleLines == null || _cachedTodayTitleCount != _todayCumVolume.Length || _cachedYesterdayTitleCount != _yesterdayCumVolume.Length)
            {
                // Copies keep the title values from changing when the cached arrays are replaced.
                double[] todayValue = CopyValues(_todayCumVolume);
                double[] yesterdayValue = CopyValues(_yesterdayCumVolume);

                _cachedTitleLines =
                [
                    new SpecialIndicatorTitleLine("今日", "Brush.Gray9", todayValue, IndicatorDrawType.Curve),
                    new SpecialIndicatorTitleLine("昨日", "Brush.Green8", yesterdayValue, IndicatorDrawType.Curve),
                ];

                _cachedTodayTitleCount = _todayCumVolume.Length;
                _cachedYesterdayTitleCount = _yesterdayCumVolume.Length;
            }

            return _cachedTitleLines;
        }

        // ===================== IAsyncIndicatorDataFeeder 实现 =====================

        /// <summary>
        /// 插件自主拉取昨日分时数据（Type=207）
        /// </summary>
        public async Task RefreshAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken)
        {
            // Nothing is requested without a usable security.
            var security = context.Security;
            if (security == null || Security.IsNullOrBad(security))
                return;

            // Clears the previous yesterday series on the UI thread and redraws, so an old line is
            // not shown while the request runs.
            await context.InvokeOnUIThreadAsync(() =>
            {
                _yesterdayCumVolume = Array.Empty<double>();
                _yesterdayTimes = Array.Empty<DateTime>();
                InvalidateTitleLines();
                UpdateMaxVolume();
                context.RequestRedraw();
            }, cancellationToken);

            // Without the quote service, yesterday stays cleared.
            var quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
            if (quoteCore == null) return;

            // Volumes are divided by this unit size; a 0 is replaced by 1 so the division stays
            // defined.
            uint shareCountPerUnit = MarketEx.Info(security.Market).ShareCountPerUnit;
            if (shareCountPerUnit == 0) shareCountPerUnit = 1;

            try
            {
                var fields = new[] { QuoteFields.date_time, QuoteFields.transaction_volume };

                // 先尝试昨日，向前回溯至多 10 天（跳过周末）直到有数据
                ITrendReplyData? reply = null;
                // Walks back up to ten calendar days, skipping weekends. Example: on a Monday,
                // offsets 1 and 2 are skipped and offset 3 requests Friday.
                for (int offset = 1; offset <= 10; offset++)
                {
                    var date = DateTime.Today.AddDays(-offset);
                    if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday) continue;

                    var r = await quoteCore.RequestTrendV2(207, security, date.ToString("yyyyMMdd"), fields);
                    if (r?.data != null && r.data.Count > 0)
                    {
                        reply = r;
                        break;
                    }
                }

                // When no day returned data, yesterday stays cleared.
                if (reply?.data == null || reply.data.Count == 0) return;

                double[] cumVolumes = new double[reply.data.Count];
                DateTime[] times = new DateTime[reply.data.Count];
                for (int i = 0; i < reply.data.Count; i++)
                {
                    var item = reply.data[i];
                    // A point without a volume field counts as 0.
                    double rawVol = item.field_values.TryGetValue(QuoteFields.transaction_volume, out var fv) ? fv.ValueAsDouble() : 0;
                    // Example: 250000 with a unit size of 100 stores 2500.
                    cumVolumes[i] = rawVol / shareCountPerUnit;
                    times[i] = item.date_time;
                }

                // The new arrays are assigned on the UI thread, where Render and GetTitleLines
                // read them.
                await context.InvokeOnUIThreadAsync(() =>
                {
                    _yesterdayCumVolume = cumVolumes;
                    _yesterdayTimes = times;
                    InvalidateTitleLines();
                    UpdateMaxVolume();
                    IsDirty = false;
                    context.RequestRedraw();
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so yesterday keeps the cleared state set
                // above.
                LogHelper.Quote.LogError($"[TrendYesterdayVolumePlugin] RefreshAsync failed: {ex.Message}");
            }
        }

        public override void OnDataChanged()
        {
            // Recalculates today's cache right away so the axis maximum reflects the new data.
            base.OnDataChanged();
            // 今日数据变更时尝试刷新今日累计量缓存
            EnsureTodayVolumeCalculated();
        }

        // ===================== 外部数据接口 =====================

        /// <summary>
        /// 外部设置昨日累计成交量数据
        /// </summary>
        public void FeedYesterdayData(IReadOnlyList<double> cumulativeVolumes)
        {
            // The input is copied into a new array, so later changes to the caller's list do not
            // affect the plugin.
            _yesterdayCumVolume = new double[cumulativeVolumes.Count];
            for (int i = 0; i < cumulativeVolumes.Count; i++)
            {
                _yesterdayCumVolume[i] = cumulativeVolumes[i];
            }
            // With no timestamps, Render places yesterday's points by index.
            _yesterdayTimes = Array.Empty<DateTime>();
            InvalidateTitleLines();
            UpdateMaxVolume();
            IsDirty = false;
        }

        /// <summary>
        /// 尝试从 IChartDataProvider 获取今日 TrendItems 的 CumulativeVolume 并缓存到 _todayCumVolume
        /// 仅当数据发生变化时重新计算缓存
        /// </summary>
        private void EnsureTodayVolumeCalculated()
        {
            // Without a trend provider, today's cache keeps its previous contents.
            if (DataProvider is not ITrendDataProvider trendData) return;

            // The cache is rebuilt only when IsDirty is set or the item count changed.
            var items = trendData.TrendItems;
            // 如果缓存有效且数量匹配，跳过重新计算
            if (!IsDirty && _todayCumVolume.Length == items.Count) return;

            // 逐 item 除以其原始 Security 对应的 shareCountPerUnit（兼容 compare 模式下不同市场）
            uint fallbackDivor = DataProvider?.CurrentSecurity is { } fs ? MarketEx.Info(fs.Market).ShareCountPerUnit : 100u;
            // The fallback unit size comes from the current security's market, or 100 when there
            // is none; a 0 becomes 1.
            if (fallbackDivor == 0) fallbackDivor = 1;

            _todayCumVolume = new double[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                // Each item's own unit size is used when non-zero, so items from different markets
                // are each scaled correctly.
                uint divor = items[i].ShareCountPerUnit != 0 ? items[i].ShareCountPerUnit : fallbackDivor;
                _todayCumVolume[i] = items[i].CumulativeVolume / divor;
            }

            // The new today series changes both the title values and the shared axis maximum.
            InvalidateTitleLines();
            UpdateMaxVolume();
            IsDirty = false;
        }

        // ===================== 私有方法 =====================

        private void InvalidateTitleLines()
        {
            // -1 counts never match a real length, so the next GetTitleLines call rebuilds.
            _cachedTitleLines = null;
            _cachedTodayTitleCount = -1;
            _cachedYesterdayTitleCount = -1;
        }

        private void UpdateMaxVolume()
        {
            // Empty series leave 0, which GetYAxisRange turns into a 0..1 axis.
            _maxCumVolume = 0;
            foreach (double vol in _todayCumVolume)
            {
                if (vol > _maxCumVolume) _maxCumVolume = vol;
            }
            foreach (double vol in _yesterdayCumVolume)
            {
                if (vol > _maxCumVolume) _maxCumVolume = vol;
            }
        }

        private static double[] CopyValues(double[] source)
        {
            // Copies the array so a title line never shares an array with the plugin's cached
            // series.
            double[] copy = new double[source.Length];
            Array.Copy(source, copy, source.Length);
            return copy;
        }

        /// <summary>
        /// 构建今日 polyline 点列表（从卡片左侧开始绘制）
        /// 绑定到底层图表区域，位于普通指标（持仓量等）下层
        /// 通过 IVC.IndexToX() 获取屏幕X坐标
        /// </summary>
        private List<Point> BuildTodayPolylinePoints(double[] data, IYAxisConverter yAxis, double plotTop, Rect plotArea)
        {
            // Today's points are placed by item index, matching TrendItems positions.
            var points = new List<Point>();
            if (ViewContext == null) return points;

            for (int i = 0; i < data.Length; i++)
            {
                double cx = plotArea.Left + ViewContext.IndexToX(i);
                // Points outside the plot horizontally are dropped rather than clipped.
                if (cx < plotArea.Left || cx > plotArea.Right) continue;

                double y = yAxis.PriceToY(data[i]) + plotTop;

                points.Add(new Point(cx, y));
            }

            return points;
        }

        /// <summary>
        /// 构建昨日 polyline 点列表（从卡片左侧开始绘制）
        /// </summary>
        private List<Point> BuildYesterdayPolylinePoints(double[] data, DateTime[] times, IYAxisConverter yAxis, double plotTop, Rect plotArea)
        {
            var points = new List<Point>();
            if (ViewContext == null) return points;

            // Time placement is used only when every value has a timestamp; otherwise index
            // placement is used.
            bool hasTime = times.Length == data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                double cx;
                if (hasTime)
                {
                    // 用时间维度计算 X
                    cx = plotArea.Left + ViewContext.TimeToX(times[i]);
                }
                else
                {
                    // 无时间戳 fallback：用 index 维度
                    cx = plotArea.Left + ViewContext.IndexToX(i);
                }
                // Uses the same horizontal culling as today's line.
                if (cx < plotArea.Left || cx > plotArea.Right) continue;

                double y = yAxis.PriceToY(data[i]) + plotTop;
                points.Add(new Point(cx, y));
            }

            return points;
        }
    }
}
