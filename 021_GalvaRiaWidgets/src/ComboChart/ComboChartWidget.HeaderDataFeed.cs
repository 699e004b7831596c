/*
 * Keeps the header quote live. ComboChartHeaderController requests a one-off realtime reply for
 * the current security, then subscribes to pushes for the same fields, merges each push into its
 * last field map and publishes a ComboChartHeaderSnapshot on the UI thread. The widget receives
 * these through WireHeaderEvents, accepts only snapshots for its current security, and recolours
 * the name when quote marks or watch lists change. A rise-type change event makes the controller
 * rebuild a snapshot from cached fields without a new request. A SecurityFeedStartGuard version
 * taken at each start lets replies for a security that has since changed be dropped.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.MarketData;
using ChartCandleWidget = GalvaRia.Widgets.Chart.CandleChartWidget;
using ChartIndicatorLibraryView = GalvaRia.Widgets.Chart.IndicatorLibraryView;
using ChartPreferenceKind = GalvaRia.Widgets.Chart.ChartPreferenceKind;
using ChartTrendWidget = GalvaRia.Widgets.Chart.TrendChartWidget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.AI;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.FutureSecurityList;
using Widget = GalvaRia.Business.Layout.Widget;

namespace GalvaRia.Widgets.ComboChart;

public sealed partial class ComboChartWidget
{
    /// <summary>
    /// Every subscription here is removed in Dispose, and the event bus token is kept in
    /// _riseTypeSubscription for that purpose. The quote mark and watch list services are optional
    /// lookups, so their handlers are attached only when the services exist.
    /// </summary>
    private void WireHeaderEvents()
    {
        _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => OnHeaderRiseTypeChanged());
        _headerController.SnapshotChanged += OnHeaderSnapshotChanged;
        if (_quoteMarkService != null)
        {
            _quoteMarkService.QuoteMarkChanged += OnQuoteMarkChanged;
            _quoteMarkService.QuoteMarksReloaded += OnQuoteMarksReloaded;
        }

        if (_watchListService != null)
        {
            _watchListService.WatchListChanged += OnWatchListChanged;
        }
    }

    private void OnHeaderRiseTypeChanged()
    {
        _headerController.RefreshFromCache();
    }

    /// <summary>
    /// Drops a snapshot that belongs to another security, or one equal field by field to the
    /// snapshot already shown (records compare by value). Publish posts asynchronously, so a
    /// snapshot built for an old security can arrive after the security setter has moved on. The
    /// security setter also calls this method directly with a placeholder so the header changes at
    /// once.
    /// </summary>
    private void OnHeaderSnapshotChanged(ComboChartHeaderSnapshot snapshot)
    {
        if (_headerSnapshot == snapshot || snapshot.Security != _security)
        {
            return;
        }

        _headerSnapshot = snapshot;
        RefreshHeaderView();
    }

    /// <summary>
    /// Only a mark change for the security in the header matters. The recolour is posted because
    /// the event may come from off the UI thread.
    /// </summary>
    private void OnQuoteMarkChanged(Security security)
    {
        if (!Equals(security, _headerSnapshot.Security))
        {
            return;
        }

        Dispatcher.UIThread.Post(RefreshSecurityNameBrushes);
    }

    private void OnQuoteMarksReloaded()
    {
        Dispatcher.UIThread.Post(RefreshSecurityNameBrushes);
    }

    /// <summary>
    /// Any watch list change can alter the name colour, so the list type and mutation result are
    /// not inspected.
    /// </summary>
    private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
    {
        Dispatcher.UIThread.Post(RefreshSecurityNameBrushes);
    }

    /// <summary>
    /// 负责组合图顶部品种头的实时订阅与快照输出。
    /// </summary>
    private sealed class ComboChartHeaderController : IDisposable
    {
        /// <summary>
        /// Key under which the single header push job is registered in the feed scope.
        /// </summary>
        private const string HeaderRealtimeFeedKey = "combo-chart:header:realtime";
        private readonly IQuoteDataCore _quoteDataCore;
        private readonly WidgetFeedScope _feedScope;
        /// <summary>
        /// The same field list is used for the initial request and for the push subscription, so
        /// both supply the fields that ComboChartHeaderSnapshotBuilder reads.
        /// </summary>
        private readonly List<QuoteField> _requestFields;
        private Security _security;
        /// <summary>
        /// Merged field state for _security. Null means no data yet, in which case BuildSnapshot
        /// yields a placeholder.
        /// </summary>
        private Dictionary<QuoteField, object>? _lastFieldMap;
        private readonly SecurityFeedStartGuard _startGuard = new();

        public ComboChartHeaderController(IQuoteDataCore quoteDataCore)
        {
            _quoteDataCore = quoteDataCore;
            _feedScope = new WidgetFeedScope(this);
            _requestFields =
            [
                QuoteFields.security_name,
                QuoteFields.latest,
                QuoteFields.prev_close,
                QuoteFields.pre_settlement,
                QuoteFields.open,
                QuoteFields.stop_brand,
                QuoteFields.rise_amount,
                QuoteFields.rise_percentage,
                QuoteFields.rise_amount_byPreClose,
                QuoteFields.rise_percentage_byPreClose,
                QuoteFields.rise_amount_byOpen,
                QuoteFields.rise_percentage_byOpen,
                QuoteFields.futures_rise_amount,
                QuoteFields.futures_rise_percentage
            ];
            _security = Security.BadSecurity;
        }

        public event Action<ComboChartHeaderSnapshot>? SnapshotChanged;

        /// <summary>
        /// Changing the security discards cached fields so RefreshFromCache cannot show the old
        /// security's values under the new one. It does not restart the feed; the widget does that
        /// through RestartHeaderDataFeed.
        /// </summary>
        public Security Security
        {
            get => _security;
            set
            {
                if (_security == value)
                {
                    return;
                }

                _security = value;
                _lastFieldMap = null;
            }
        }

        /// <summary>
        /// A bad security stops any feed and publishes Empty. Otherwise the method captures the
        /// security and a guard version, stops existing push jobs, awaits the realtime reply,
        /// publishes a snapshot from a copy of the reply fields, and then subscribes to pushes and
        /// registers the job. After the await and after subscribing it checks IsRequestStillCurrent
        /// and quits if the security or version has moved on. A failure publishes a placeholder
        /// only while still current, and EndStart runs in every case.
        /// </summary>
        public async Task StartAsync()
        {
            if (Security.IsNullOrBad(_security))
            {
                Stop();
                Publish(ComboChartHeaderSnapshot.Empty);
                return;
            }

            if (_quoteDataCore == null)
            {
                return;
            }

            Security requestedSecurity = _security;
            int requestVersion = 0;
            // When the guard refuses this start, the method returns without touching the feed or
            // publishing anything.
            if (!_startGuard.TryBeginStart(requestedSecurity, out requestVersion))
            {
                return;
            }

            _feedScope.StopAll();
            try
            {
                IRealTimeReplyData replyData = await _quoteDataCore.RequestRealtimeV2(
                    requestedSecurity,
                    _requestFields);
                if (!_startGuard.IsRequestStillCurrent(requestVersion, requestedSecurity, _security))
                {
                    return;
                }

                Dictionary<QuoteField, object>? initialFields = null;
                replyData.data.TryGetValue(requestedSecurity, out initialFields);
                // The reply map is copied so that later merges write into a dictionary owned by
                // the controller.
                _lastFieldMap = initialFields == null
                    ? null
                    : new Dictionary<QuoteField, object>(initialFields);
                Publish(BuildSnapshot(_lastFieldMap));

                IPushJob<IRealTimePushData> pushJob = _quoteDataCore.SubscribeRealtimeV2(
                    requestedSecurity,
                    _requestFields);
                if (!_startGuard.IsRequestStillCurrent(requestVersion, requestedSecurity, _security))
                {
                    // The subscription went stale while it was being created, so it is stopped
                    // here instead of being registered.
                    pushJob.Stop();
                    return;
                }

                _feedScope.TryRegisterPushJob<IRealTimePushData>(
                    HeaderRealtimeFeedKey,
                    requestedSecurity,
                    pushJob,
                    OnRealtimePushed);
                _startGuard.MarkStartSucceeded(requestVersion, requestedSecurity, _security);
            }
            catch (Exception ex)
            {
                if (!_startGuard.IsRequestStillCurrent(requestVersion, requestedSecurity, _security))
                {
                    return;
                }

                LogHelper.Quote.LogError($"[{nameof(ComboChartWidget)}] 图表标题初始化失败 {ex}");
                Publish(ComboChartHeaderSnapshot.Placeholder(requestedSecurity));
            }
            finally
            {
                _startGuard.EndStart(requestVersion);
            }
        }

        public void Stop()
        {
            _startGuard.Reset();
            _feedScope.StopAll();
        }

        /// <summary>
        /// Rebuilds a snapshot from the fields already held, with no request; the rise-type event
        /// handler uses this.
        /// </summary>
        public void RefreshFromCache()
        {
            Publish(BuildSnapshot(_lastFieldMap));
        }

        public void Dispose()
        {
            Stop();
            _feedScope.Dispose();
        }

        /// <summary>
        /// Looks up the push data for the current security, ignores missing or empty pushes, then
        /// merges and publishes. Exceptions are logged and not rethrown to the push job's caller.
        /// </summary>
        private void OnRealtimePushed(IPushJob<IRealTimePushData> pushJob, IRealTimePushData pushData)
        {
            if (Security.IsNullOrBad(_security))
            {
                return;
            }

            try
            {
                Dictionary<QuoteField, object>? pushFields = pushData.FindDataBySecurity(_security);
                if (pushFields == null || pushFields.Count == 0)
                {
                    return;
                }

                MergeLastFieldMap(pushFields);
                Publish(BuildSnapshot(_lastFieldMap));
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[{nameof(ComboChartWidget)}] 图表标题推送处理失败: {ex}");
            }
        }

        /// <summary>
        /// Every snapshot reaches listeners through a Render-priority dispatcher post, so
        /// SnapshotChanged handlers run on the UI thread even when StartAsync resumes elsewhere.
        /// </summary>
        private void Publish(ComboChartHeaderSnapshot snapshot)
        {
            Dispatcher.UIThread.Post(() =>
            {
                SnapshotChanged?.Invoke(snapshot);
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Each pushed field overwrites its cached value, and fields absent from the push keep
        /// their last value. With no cache yet, the push is copied as the whole state.
        /// </summary>
        private void MergeLastFieldMap(Dictionary<QuoteField, object> pushFields)
        {
            if (_lastFieldMap == null)
            {
                _lastFieldMap = new Dictionary<QuoteField, object>(pushFields);
                return;
            }

            foreach ((QuoteField field, object value) in pushFields)
            {
                _lastFieldMap[field] = value;
            }
        }

        private ComboChartHeaderSnapshot BuildSnapshot(Dictionary<QuoteField, object>? fields)
        {
            return ComboChartHeaderSnapshotBuilder.Build(_security, fields);
        }
    }

    /// <summary>
    /// 组合图顶部品种头的结构化快照。
    /// 分别保存涨跌额、涨跌幅与方向箭头的文案和配色语义，以便在 UI 线程上原样呈现。
    /// </summary>
    private sealed record ComboChartHeaderSnapshot(
        Security Security,
        string Name,
        string LatestText,
        string LatestBrushKey,
        string RiseAmountText,
        string RiseAmountBrushKey,
        string RisePercentageText,
        string RisePercentageBrushKey)
    {
        /// <summary>
        /// Snapshot for no security: blank name, and "--" with the secondary text brush in all
        /// three value slots. RefreshHeaderView answers it with ApplyHeaderEmptyState rather than
        /// painting these values.
        /// </summary>
        public static readonly ComboChartHeaderSnapshot Empty = new(
            Security.BadSecurity,
            string.Empty,
            "--",
            "Brush.TextSecondary",
            "--",
            "Brush.TextSecondary",
            "--",
            "Brush.TextSecondary");

        /// <summary>
        /// Keeps the security but shows no values yet. The name is the security code, or a prompt
        /// text when the security is bad.
        /// </summary>
        public static ComboChartHeaderSnapshot Placeholder(Security security)
        {
            string name = Security.IsNullOrBad(security) ? "请选择合约" : security.Code.ToString();
            return new ComboChartHeaderSnapshot(
                security,
                name,
                "--",
                "Brush.TextSecondary",
                "--",
                "Brush.TextSecondary",
                "--",
                "Brush.TextSecondary");
        }
    }
}
