/*
 * Draws a sub-chart of per-minute bars that sum the trades whose volume passes a threshold rule,
 * aligned to the intraday trend items. RefreshAsync resolves the threshold, then on the UI thread
 * syncs the security session and rebuilds the bars. Once per security and threshold it requests
 * filtered trade history off the UI thread. When the reply arrives it fills the minute map and
 * starts a push subscription, whose updates are also applied on the UI thread. Trades are bucketed
 * into _bigVolumeByMinute, which EnsureRenderItems turns into _bigVolumeItems, the list that
 * Render, GetYAxisRange and GetTitleLines read. Resets, threshold changes and new requests all
 * bump _requestVersion, so a late history reply for an older session is dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.BigOrder;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.SpecialIndicators.Trend
{
    /// <summary>
    /// 分时大单成交量副图指标插件 (Trend + BigVolume)
    /// </summary>
    public class TrendBigVolumePlugin : SpecialIndicatorPluginBase, IAsyncIndicatorDataFeeder
    {
        public override string IndicatorId => IndicatorIds.TrendBigVolumeIndicatorId;
        public override string IndicatorName => "大单成交量";
        public override bool IsMainIndicator => false;

        public override IReadOnlyList<ChartEventType>? NeededEvents { get; } = [];

        /// <summary>
        /// 大单成交量明细结构
        /// </summary>
        public record BigVolumeItem(int Index, double Volume, double LastPrice, double PriceChange);

        /// <summary>
        /// Decides which single trades count as big; its threshold is set again whenever the
        /// session's threshold changes or a history reply is applied.
        /// </summary>
        private readonly BigOrderThresholdRule _rule = new();
        /// <summary>
        /// Keyed by minute start (see NormalizeTradeMinute); each value holds the summed big volume
        /// and the price of the last trade added for that minute.
        /// </summary>
        private readonly SortedDictionary<DateTime, BigVolumeMinuteAggregate> _bigVolumeByMinute = new();
        private readonly List<BigVolumeItem> _bigVolumeItems = new();
        private double _maxBigVolume;
        /// <summary>
        /// Trend item count the bars were last built for, which lets EnsureRenderItems skip an
        /// unchanged rebuild; 0 means no valid build.
        /// </summary>
        private int _calculatedItemCount;
        /// <summary>
        /// True after the host supplied bars through FeedBigVolumeData; while set and not dirty,
        /// EnsureRenderItems keeps those bars.
        /// </summary>
        private bool _hasFedBigVolumeData;
        private IPushJob<IHistoryTradeReplyData>? _tradePushJob;
        private Security? _activeSecurity;
        /// <summary>
        /// A reply is applied only if the version captured when its request started is still the
        /// current one.
        /// </summary>
        private int _requestVersion;
        /// <summary>
        /// Prevents a second history request while one is in flight.
        /// </summary>
        private bool _isRequestingHistory;
        /// <summary>
        /// Prevents re-requesting once history was loaded for the current security and threshold.
        /// </summary>
        private bool _hasRequestedCurrentSecurity;
        /// <summary>
        /// Set by SetThreshold; while null, RefreshAsync uses the service default or 5.0.
        /// </summary>
        private double? _customThreshold;

        private static readonly QuoteField[] TradeFields =
        [
            QuoteFields.date_time,
            QuoteFields.latest_transaction_volume,
            QuoteFields.latest
        ];

        /// <summary>
        /// Scans every bar and keeps the largest volume whose index lies in [visibleStart,
        /// visibleStart + visibleCount). Min is fixed at 0, and max falls back to 1 when no visible
        /// bar is positive, so the axis never has zero height.
        /// </summary>
        public override void GetYAxisRange(int visibleStart, int visibleCount, out double min, out double max)
        {
            min = 0;
            max = 0;
            foreach (var item in _bigVolumeItems)
            {
                if (item.Index >= visibleStart && item.Index < visibleStart + visibleCount)
                {
                    if (item.Volume > max) max = item.Volume;
                }
            }
            if (max <= 0) max = 1;
        }

        /// <summary>
        /// Draws one bar per entry in _bigVolumeItems, centred on its index's x and rising from the
        /// plot bottom to the volume's y; bars wholly outside the plot's horizontal range are
        /// skipped.
        /// </summary>
        public override void Render(DrawingContext dc, ChartRenderContext ctx)
        {
            if (ctx.IsMainChart) return;
            if (ctx.SubChartIndex != AssignedSubChartIndex) return;
            if (ViewContext == null || ctx.YAxisConverter == null) return;
            if (_bigVolumeItems.Count == 0) return;

            var converter = ctx.YAxisConverter;
            double plotTop = ctx.PlotArea.Top;
            double plotBottom = ctx.PlotArea.Bottom;
            double barWidth = Math.Max(1, ViewContext.CandleWidth);
            using var batch = CreateBarDrawBatch(dc);

            foreach (var item in _bigVolumeItems)
            {
                if (item.Index < 0) continue;
                double x = ctx.PlotArea.Left + ViewContext.IndexToX(item.Index);
                if (x + barWidth < ctx.PlotArea.Left || x > ctx.PlotArea.Right) continue;

                double y = converter.PriceToY(item.Volume) + plotTop;
                IBrush brush = FlatBrush;
                // Colour uses a 1e-06 dead zone: a change of +0.2 gives RiseBrush, -0.2 gives
                // FallBrush, and -0.0000005 or NaN stays FlatBrush.
                if (!double.IsNaN(item.PriceChange))
                {
                    if (item.PriceChange > 1e-06) brush = RiseBrush;
                    else if (item.PriceChange < -1e-06) brush = FallBrush;
                }

                DrawBar(batch, x - (barWidth / 2), barWidth, y, plotBottom, brush);
            }
        }

        /// <summary>
        /// 提供副图标题行数据 (按时间轴对齐)
        /// </summary>
        public override IReadOnlyList<SpecialIndicatorTitleLine>? GetTitleLines()
        {
            // Combined multi-day items are used when several trend days are shown, the same
            // selection OnTradeHistoryPushed rebuilds against.
            if (DataProvider is not ITrendDataProvider trendProvider) return null;
            var items = trendProvider.MultipleTrendDays.Count > 0
                ? trendProvider.GetCombinedMultiDayItems()
                : trendProvider.TrendItems;
            if (items.Count == 0) return null;

            EnsureRenderItems(items);
            // One value per trend item, NaN where the minute had no big trade, so the title shows
            // a value only where a bar exists; bars whose index falls outside the array are
            // ignored.
            var values = new double[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                values[i] = double.NaN;
            }
            foreach (var item in _bigVolumeItems)
            {
                if (item.Index >= 0 && item.Index < items.Count)
                {
                    values[item.Index] = item.Volume;
                }
            }
            return new[] { new SpecialIndicatorTitleLine("总量", "Brush.TextPrimary", values, IndicatorDrawType.Column) };
        }

        public override void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
        {
            base.ReceiveHostEvent(type, args);
            // A new security or a reset multi-day view discards the minute map, the push
            // subscription and any pending history reply.
            if (type is ChartEventType.SecurityChanged or ChartEventType.MultipleTrendReset)
            {
                ResetTradeSession();
            }
        }

        public override void OnDetached()
        {
            ResetTradeSession();
            base.OnDetached();
        }

        /// <summary>
        /// 设置大单成交量阈值
        /// </summary>
        public void SetThreshold(double threshold)
        {
            // Sets the rule at once and stores the value for later refreshes. Clearing the
            // requested flag makes the next RefreshAsync request history filtered by the new
            // threshold, and IsDirty forces the bars to be rebuilt.
            _rule.SetThreshold(threshold);
            _customThreshold = threshold;
            _hasFedBigVolumeData = false;
            _hasRequestedCurrentSecurity = false;
            IsDirty = true;
        }

        public async Task RefreshAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken)
        {
            var trendItems = context.TrendItems;
            // With no trend items the call returns before touching any state.
            if (trendItems == null || trendItems.Count == 0)
            {
                return;
            }

            var security = context.Security;
            double threshold = 5.0;
            if (_customThreshold.HasValue)
            {
                threshold = _customThreshold.Value;
            }
            else if (security != null && !Security.IsNullOrBad(security))
            {
                threshold = await BigOrderThresholdService.Instance.ResolveDefaultThresholdAsync(security, cancellationToken);
            }

            bool shouldRequestHistory = false;
            int requestVersion = 0;
            // State is changed only on the UI thread; the flags set here are read after the await
            // to decide whether this call issues the history request.
            await context.InvokeOnUIThreadAsync(() =>
            {
                EnsureSecuritySession(security, threshold);
                EnsureRenderItems(trendItems);
                // Only one call per security and threshold takes this branch; bumping the version
                // makes replies to any earlier request stale.
                if (!_hasRequestedCurrentSecurity && !_isRequestingHistory)
                {
                    _isRequestingHistory = true;
                    requestVersion = ++_requestVersion;
                    shouldRequestHistory = true;
                }

                context.RequestRedraw();
            }, cancellationToken);

            if (!shouldRequestHistory || security == null || Security.IsNullOrBad(security))
            {
                return;
            }

            IHistoryTradeReplyData? historyReply = null;
            try
            {
                var quoteCore = ServiceLocator.TryGetService<IQuoteDataCore>();
                // Without a quote service, the in-flight flag is cleared (if this request is still
                // current) but the requested flag stays false, so the next refresh tries again.
                if (quoteCore == null)
                {
                    await context.InvokeOnUIThreadAsync(() =>
                    {
                        if (requestVersion == _requestVersion)
                        {
                            _isRequestingHistory = false;
                        }
                    }, CancellationToken.None);
                    return;
                }

                // The threshold is written with invariant culture, so 7.5 always appears with a
                // dot in the filter.
                var query = "49ge" + threshold.ToString(CultureInfo.InvariantCulture);
                historyReply = await quoteCore.RequestTradeHistoryV2(
                    security,
                    endtime: 0,
                    count: 0,
                    TradeFields,
                    date: null,
                    is_detail: true,
                    filter: query);
            }
            catch (Exception ex)
            {
                // A failure is only logged: historyReply stays null and the completion below still
                // runs.
                LogHelper.Quote.LogError($"[TrendBigVolumePlugin] Request trade history failed: {ex}");
            }

            await context.InvokeOnUIThreadAsync(() =>
            {
                // The reply is dropped if a reset, a threshold change or a newer request bumped
                // the version, or if the security changed during the await.
                if (requestVersion != _requestVersion || _activeSecurity != security)
                {
                    return;
                }

                _rule.SetThreshold(threshold);
                // Clearing first makes the history reply the only source for the map; anything
                // added before this point is discarded.
                _bigVolumeByMinute.Clear();
                if (historyReply != null)
                {
                    AppendTradeReply(historyReply, false);
                }

                // Even with a null reply the security now counts as requested, and the push
                // subscription is started so later trades keep extending the map.
                _hasRequestedCurrentSecurity = true;
                _isRequestingHistory = false;
                _hasFedBigVolumeData = false;
                EnsureTradeSubscription();
                EnsureRenderItems(trendItems, force: true);
                context.RequestRedraw();
            }, CancellationToken.None);
        }

        /// <summary>
        /// Rebuilds _bigVolumeItems by walking the trend items in order and keeping those whose
        /// minute has an aggregate. Host-fed bars are kept while not dirty. Otherwise the rebuild
        /// is skipped only when it is not forced, not dirty and the trend count is unchanged.
        /// </summary>
        private void EnsureRenderItems(IReadOnlyList<TrendItem> trendItems, bool force = false)
        {
            if (_hasFedBigVolumeData && !IsDirty)
            {
                return;
            }

            if (!force && !IsDirty && _calculatedItemCount == trendItems.Count)
            {
                return;
            }

            ClearCalculatedItems();
            // previousPrice starts at the first trend price and advances only at minutes that
            // produce a bar, so each change is measured from the previous bar's trend price.
            // Example: with 10.0 at index 0, bars at index 3 (10.2) and index 7 (10.1) get +0.2
            // and -0.1.
            double previousPrice = trendItems.Count > 0 ? trendItems[0].Price : double.NaN;
            for (int i = 0; i < trendItems.Count; i++)
            {
                var minute = NormalizeTrendMinute(trendItems[i].Time);
                if (!_bigVolumeByMinute.TryGetValue(minute, out var aggregate))
                {
                    continue;
                }

                double currentPrice = trendItems[i].Price;
                double priceChange = double.IsNaN(previousPrice) || double.IsNaN(currentPrice)
                    ? double.NaN
                    : currentPrice - previousPrice;
                _bigVolumeItems.Add(new BigVolumeItem(i, aggregate.Volume, aggregate.LastPrice, priceChange));
                previousPrice = currentPrice;
                if (aggregate.Volume > _maxBigVolume)
                {
                    _maxBigVolume = aggregate.Volume;
                }
            }

            _calculatedItemCount = trendItems.Count;
            _hasFedBigVolumeData = false;
            IsDirty = false;
        }

        /// <summary>
        /// An invalid security drops the whole session but still records the threshold. A different
        /// security resets the session before it becomes active. Any threshold difference discards
        /// the map, the subscription and the bars and bumps the version, so the next refresh
        /// requests history again.
        /// </summary>
        private void EnsureSecuritySession(Security? security, double threshold)
        {
            if (security == null || Security.IsNullOrBad(security))
            {
                ResetTradeSession();
                _rule.SetThreshold(threshold);
                return;
            }

            if (_activeSecurity != security)
            {
                ResetTradeSession();
                _activeSecurity = security;
            }

            if (Math.Abs(_rule.Threshold - threshold) > double.Epsilon)
            {
                _requestVersion++;
                _rule.SetThreshold(threshold);
                _bigVolumeByMinute.Clear();
                StopTradeSubscription();
                _isRequestingHistory = false;
                _hasRequestedCurrentSecurity = false;
                ClearCalculatedItems();
            }
        }

        private void EnsureTradeSubscription()
        {
            // At most one push job exists; it is created only for a valid active security when a
            // quote service is available.
            if (_tradePushJob != null || Security.IsNullOrBad(_activeSecurity)) return;
            var quoteCore = ServiceLocator.TryGetService<IQuoteDataCore>();
            if (quoteCore == null) return;

            _tradePushJob = quoteCore.SubscribeTradeHistoryV2(_activeSecurity!, TradeFields);
            _tradePushJob.Pushed += OnTradeHistoryPushed;
        }

        private void StopTradeSubscription()
        {
            if (_tradePushJob == null) return;
            _tradePushJob.Pushed -= OnTradeHistoryPushed;
            _tradePushJob.Stop();
            _tradePushJob = null;
        }

        /// <summary>
        /// The work is posted to the UI thread. The security is checked before posting and again
        /// inside, since a reset may run in between. After appending, the bars are force-rebuilt
        /// and the host is asked to replot everything.
        /// </summary>
        private void OnTradeHistoryPushed(IPushJob<IHistoryTradeReplyData> pushJob, IHistoryTradeReplyData reply)
        {
            if (Security.IsNullOrBad(reply.Code) || reply.Code != _activeSecurity) return;

            Dispatcher.UIThread.Post(() =>
            {
                if (Security.IsNullOrBad(reply.Code) || reply.Code != _activeSecurity) return;

                AppendTradeReply(reply, false);
                if (DataProvider is ITrendDataProvider trendProvider)
                {
                    var items = trendProvider.MultipleTrendDays.Count > 0
                        ? trendProvider.GetCombinedMultiDayItems()
                        : trendProvider.TrendItems;
                    EnsureRenderItems(items, force: true);
                    RaiseNotifyHost(ChartEventType.ReplotAll, new ChartEventArgs());
                }
            });
        }

        private void AppendTradeReply(IHistoryTradeReplyData reply, bool clearBeforeAppend)
        {
            if (clearBeforeAppend)
            {
                _bigVolumeByMinute.Clear();
            }

            // Replies for any security other than the active one are ignored.
            if (Security.IsNullOrBad(reply.Code) || reply.Code != _activeSecurity) return;
            foreach (var item in reply.data)
            {
                AppendTradeItem(item);
            }
        }

        /// <summary>
        /// Trades without a volume field or judged not big by the rule are dropped. Big trades in
        /// one minute add up: 300 and then 500 at 10:05 give Volume 800 and the second trade's
        /// price as LastPrice.
        /// </summary>
        private void AppendTradeItem(TradeHistroyDataItem item)
        {
            if (item.values == null || !item.values.TryGetValue(QuoteFields.latest_transaction_volume, out var volumeValue))
            {
                return;
            }

            var volume = volumeValue.ValueAsDouble();
            if (!_rule.IsBig(volume))
            {
                return;
            }

            item.values.TryGetValue(QuoteFields.latest, out var priceValue);
            var minute = NormalizeTradeMinute(_activeSecurity!, item.date_time);
            if (!_bigVolumeByMinute.TryGetValue(minute, out var aggregate))
            {
                _bigVolumeByMinute[minute] = new BigVolumeMinuteAggregate(volume, priceValue.ValueAsDouble());
                return;
            }

            // The aggregate is a class, so changing the instance returned by TryGetValue updates
            // the stored entry without reassigning it.
            aggregate.Volume += volume;
            aggregate.LastPrice = priceValue.ValueAsDouble();
        }

        /// <summary>
        /// For China futures and options the time moves one minute forward before truncation, so
        /// 10:05:42 lands in the 10:06:00 bucket; other markets map it to 10:05:00.
        /// </summary>
        private static DateTime NormalizeTradeMinute(Security security, DateTime time)
        {
            var normalized = time;
            if (security.Market.IsChinaFutures() || security.Market.IsOption())
            {
                normalized = normalized.AddMinutes(1);
            }

            return NormalizeTrendMinute(normalized);
        }

        private static DateTime NormalizeTrendMinute(DateTime time)
        {
            // Removes the ticks past the whole minute, e.g. 10:05:42.5 becomes 10:05:00.
            return time.AddTicks(-(time.Ticks % TimeSpan.TicksPerMinute));
        }

        /// <summary>
        /// 外部接口：宿主回传计算并由插件缓存的数据
        /// </summary>
        public void FeedBigVolumeData(IReadOnlyList<BigVolumeItem> items)
        {
            // Replaces the bars with the host's list. _hasFedBigVolumeData stops EnsureRenderItems
            // from overwriting them until the plugin is marked dirty, and the zero count
            // guarantees a full rebuild at that point.
            _bigVolumeItems.Clear();
            _maxBigVolume = 0.0;

            foreach (var item in items)
            {
                _bigVolumeItems.Add(item);
                if (item.Volume > _maxBigVolume)
                {
                    _maxBigVolume = item.Volume;
                }
            }

            _hasFedBigVolumeData = true;
            _calculatedItemCount = 0;
            IsDirty = false;
        }

        private void ClearCalculatedItems()
        {
            _bigVolumeItems.Clear();
            _maxBigVolume = 0;
            _calculatedItemCount = 0;
            _hasFedBigVolumeData = false;
        }

        private void ResetTradeSession()
        {
            // Bumping the version ignores any pending history reply; BadSecurity as the active
            // security makes pushed replies fail the code check until a new security is set.
            _requestVersion++;
            _activeSecurity = Security.BadSecurity;
            _isRequestingHistory = false;
            _hasRequestedCurrentSecurity = false;
            _bigVolumeByMinute.Clear();
            StopTradeSubscription();
            ClearCalculatedItems();
        }

        /// <summary>
        /// Mutable per-minute total of big-trade volume plus the price of the last trade added.
        /// </summary>
        private sealed class BigVolumeMinuteAggregate
        {
            public BigVolumeMinuteAggregate(double volume, double lastPrice)
            {
                Volume = volume;
                LastPrice = lastPrice;
            }

            public double Volume { get; set; }
            public double LastPrice { get; set; }
        }
    }
}
