/*
 * Shows a live tick (trade-by-trade) chart for one security, with panning, zooming and a
 * crosshair. Setting Security stops the old feed and clears every point list. StartDataFeedAsync
 * then subscribes to live pushes, requests recent history, prepares it on the thread pool and
 * applies it on the UI thread. Pushes can arrive on another thread: they are queued under
 * _pendingSync and flushed on the UI thread only after history has been applied, and the overlap
 * counts drop trades that history already holds. Every async result is checked against
 * _sessionVersion and the current security, so stale replies are discarded. The zoom level and the
 * viewport end feed RebuildViewport, which drives the drawing surface, the volume title and the
 * plugins, while pointer and keyboard handlers set the crosshair hit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart.Controls.Menus;
using GalvaRia.Widgets.FutureSecurityList;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 分时图专用视图。
/// </summary>
internal sealed class TickChartPeriodView : Grid, IDisposable, IInteractionOverLayerHost, ISinglePanelCrosshairOverlayHost, ITickChartDataProvider, IChartDataProvider, IChartFeatureProviderAccessor, IChartPriceSummaryProvider, IChartViewContext {
    /// <summary>
    /// Distance in device-independent pixels. Horizontal movement of at least this much while the
    /// left button is held starts a drag. A release within this distance on both axes counts as a
    /// click, which toggles the crosshair.
    /// </summary>
    private const double DragThreshold = 4d;
    /// <summary>
    /// Upper limit on points kept from the first history reply, so the initial load stays bounded
    /// while the full session can still be fetched later.
    /// </summary>
    private const int InitialHistoryPointCount = 6000;
    /// <summary>
    /// Asks for one row more than is kept, so that receiving more than InitialHistoryPointCount
    /// rows shows that older trades may exist. For example, 6001 rows keep the newest 6000 and set
    /// _hasPotentialOlderHistory.
    /// </summary>
    private const int InitialHistoryProbeRequestCount = InitialHistoryPointCount + 1;
    /// <summary>
    /// Minimum gap, measured with Environment.TickCount64, between two wheel-zoom diagnostic log
    /// lines.
    /// </summary>
    private const long WheelZoomDiagnosticIntervalMilliseconds = 250;
    private static readonly IReadOnlyList<Rect> EmptyPlotAreas = Array.Empty<Rect>();
    /// <summary>
    /// The same field list is used for the recent-history request, the full-session request and the
    /// live subscription, so every source yields rows of the same shape.
    /// </summary>
    private readonly IReadOnlyList<QuoteField> _tradeFields = new[] {
        QuoteFields.date_time,
        QuoteFields.latest,
        QuoteFields.volclass,
        QuoteFields.latest_transaction_volume,
        QuoteFields.position_increase
    };

    // 源码标题栏、高导航、右下角辅助面板在这个独立分时视图中均不存在。
    // 坐标区域固定为 main + 可选 volume，避免误把共享输入层的 0px 子图当作真实面板。
    private IReadOnlyList<Rect> _subPlotAreas = EmptyPlotAreas;
    /// <summary>
    /// Right-axis counterpart of _subPlotAreas. UpdateVolumeTitleLayout sets both together, and
    /// they are empty whenever the layout has no volume header.
    /// </summary>
    private IReadOnlyList<Rect> _subRightAxisAreas = EmptyPlotAreas;
    /// <summary>
    /// Null when the constructor receives a null quote core. Every data path checks for null and
    /// then does nothing, so the view still renders empty.
    /// </summary>
    private readonly TradeHistoryDataController? _dataController;
    private readonly TickContextMenu _contextMenuBuilder = new();
    private readonly TickChartDrawingSurface _drawingSurface = new();
    /// <summary>
    /// long.MinValue means nothing has been logged yet, so the first wheel event always writes a
    /// diagnostic line.
    /// </summary>
    private long _lastWheelZoomDiagnosticTimestamp = long.MinValue;
    /// <summary>
    /// Once set, fractional zoom levels stop bypassing the diagnostic throttle, so only the first
    /// fractional level is logged immediately.
    /// </summary>
    private bool _hasLoggedFractionalWheelZoom;
    private readonly ChartPluginHost _pluginHost = new();
    private readonly ChartThemeAdapter _theme = new();
    private readonly Canvas _pluginOverlayCanvas;
    private readonly InteractionOverlay _interactionOverlay;
    private readonly CrosshairOverlay _crosshairOverlay;
    private readonly Canvas _indicatorOverlayCanvas;
    private readonly IndicatorTitleBar _volumeTitleBar;
    private readonly FxTextBlock _emptyText;
    /// <summary>
    /// Stored trades in time order, each with a timestamp unique within the list. They are the
    /// source for rebuilding _chartPoints.
    /// </summary>
    private readonly List<TickRawPoint> _rawPoints = new();
    /// <summary>
    /// Mirrors the times in _rawPoints so that AddUniqueRawPoint can detect a collision with one
    /// hash lookup. It must be cleared and refilled wherever _rawPoints is replaced.
    /// </summary>
    private readonly HashSet<DateTime> _rawPointTimes = new();
    /// <summary>
    /// Display points built from _rawPoints. The snapshot wraps this list, and live pushes append
    /// to it incrementally.
    /// </summary>
    private readonly List<TickChartSourcePoint> _chartPoints = new();
    /// <summary>
    /// Lock for _pendingBatches and _isPushFlushScheduled. FlushPendingPushes also hands off
    /// _initialHistoryOverlapCounts under it, because pushes are enqueued from whatever thread the
    /// data controller calls back on.
    /// </summary>
    private readonly object _pendingSync = new();
    private readonly List<PendingTickBatch> _pendingBatches = new();
    /// <summary>
    /// Multiset of trade identities in the last applied history. The first flush after history
    /// consumes matching pushed trades from it once each, so a trade that appears both in history
    /// and in an early push is shown once. It is set to null after that flush.
    /// </summary>
    private Dictionary<TickRawPointIdentity, int>? _initialHistoryOverlapCounts;
    private Security _security = Security.BadSecurity;
    private TickChartSnapshot _snapshot = TickChartSnapshot.Empty;
    private TickChartViewport _viewport = TickChartViewport.Empty;
    /// <summary>
    /// Default zoom level, which ResetZoom and ResetViewportState also restore. Wheel input can
    /// leave it fractional.
    /// </summary>
    private double _zoomLevel = 6d;
    /// <summary>
    /// Starts from a plot width of 0 because there is no layout yet. SetSnapshot and size changes
    /// recompute it from the real width.
    /// </summary>
    private int _visiblePointCount = TickChartDisplayPolicy.ResolveVisiblePointCount(0d, 6d);
    /// <summary>
    /// Absolute index one past the last visible point. It is ignored while _isFollowingLatest is
    /// true, because RebuildViewport then uses the point count instead.
    /// </summary>
    private int _viewportEndExclusive;
    /// <summary>
    /// Running state for NormalizePositionIncrease across live pushes. NaN means no prior value,
    /// and each history apply or full rebuild replaces it.
    /// </summary>
    private double _lastPositionIncrease = double.NaN;
    /// <summary>
    /// NaN until RefreshTitleReferencePriceAsync succeeds for the current session. It is reset to
    /// NaN when the security changes.
    /// </summary>
    private double _titleReferencePrice = double.NaN;
    /// <summary>
    /// Session version whose history is currently applied; 0 means none. The push thread reads it
    /// with Volatile.Read to decide whether a batch may duplicate trades from history.
    /// </summary>
    private int _historyAppliedVersion;
    /// <summary>
    /// False while a history request is outstanding. Pushes then accumulate in _pendingBatches
    /// instead of being merged into data that is about to be replaced.
    /// </summary>
    private bool _canFlushPushes;
    private bool _isFollowingLatest = true;
    /// <summary>
    /// Incremented by StopDataFeed and StartDataFeedAsync. Async completions and queued batches
    /// carrying an older value are ignored.
    /// </summary>
    private int _sessionVersion;
    private bool _isRequesting;
    private bool _isFullHistoryRequesting;
    /// <summary>
    /// Set when the first reply held more rows than were kept. It gates the full-session request
    /// that dragging or keyboard movement past the left edge can trigger.
    /// </summary>
    private bool _hasPotentialOlderHistory;
    /// <summary>
    /// Keeps the empty-state text hidden until a history reply has actually been applied, so it
    /// does not flash during loading.
    /// </summary>
    private bool _hasConfirmedInitialResponse;
    /// <summary>
    /// Ensures that only one flush is posted to the dispatcher per burst of pushes.
    /// </summary>
    private bool _isPushFlushScheduled;
    private bool _isDisposed;
    private Point? _pressedPointerPosition;
    private int _dragStartViewportEndExclusive;
    private bool _isDragging;
    private CrosshairDisplayMode _crosshairMode = CrosshairDisplayMode.Hidden;
    /// <summary>
    /// Null until the first apply, so the first comparison in ApplyPluginDisplaySettings always
    /// reports a change.
    /// </summary>
    private LatestPriceRenderSettings? _appliedLatestPriceSettings;
    private TickChartHit? _currentHit;
    private Point? _lastPointerPosition;
    /// <summary>
    /// Absolute point index chosen with the arrow keys. After data or viewport changes it takes
    /// precedence over the pointer position, and any pointer movement clears it.
    /// </summary>
    private int? _keyboardCrosshairAbsoluteIndex;
    /// <summary>
    /// Absolute index of the last crosshair point. The toolbar zoom buttons anchor on it while it
    /// is still visible; dragging clears it.
    /// </summary>
    private int? _toolbarZoomAnchorAbsoluteIndex;
    /// <summary>
    /// Created once and then updated in place; _volumeTitleRevision is bumped on each refresh of
    /// the visible volumes.
    /// </summary>
    private FormulaResult? _volumeTitleResult;
    private long _volumeTitleRevision;
    private GalvaRia.Interface.WatchList.IWatchListService? _watchListService;
    private FxContextMenu? _contextMenu;

    /// <summary>
    /// Builds the layer stack and wires all handlers. Z-order from back to front is the drawing
    /// surface, the plugin overlay (1000, not hit-testable), the indicator overlay with the volume
    /// title (1100), the crosshair (1900) and the interaction overlay (2000). The final SetSnapshot
    /// initialises the viewport and hides the empty text.
    /// </summary>
    public TickChartPeriodView(GalvaRia.Interface.Quote.IQuoteDataCore quoteCore) {
        _dataController = quoteCore == null ? null : new TradeHistoryDataController(quoteCore);
        _interactionOverlay = new InteractionOverlay(this, this) { ZIndex = 2000 };
        _crosshairOverlay = new CrosshairOverlay(this) { ZIndex = 1900 };
        _contextMenuBuilder.AddRemoveOptionalRequested += OnAddRemoveWatchListRequested;
        _contextMenuBuilder.NoteRequested += OnNoteRequested;
        _contextMenuBuilder.MenuClosed += OnContextMenuClosed;
        _pluginOverlayCanvas = new Canvas {
            IsHitTestVisible = false,
            ZIndex = 1000
        };
        _indicatorOverlayCanvas = new Canvas {
            IsHitTestVisible = true,
            ZIndex = 1100
        };
        // Hidden until UpdateVolumeTitleLayout finds a volume header in the current layout.
        _volumeTitleBar = new IndicatorTitleBar(IndicatorIds.TickVolumeIndicatorId, "成交量", null, false, false, false, false, false, false) { IsVisible = false };
        _indicatorOverlayCanvas.Children.Add(_volumeTitleBar);

        // The view acts as both providers, so plugins read data and coordinates directly from it.
        // Plugin overlay controls go onto _pluginOverlayCanvas.
        _pluginHost.SetProviders(this, this);
        _pluginHost.SetOverlayContainer(new TickOverlayContainer(_pluginOverlayCanvas));
        SetupTickPlugins(_pluginHost);
        // The surface calls back into RenderRegularPlugins at each render layer, so plugins draw
        // between the chart's own layers.
        _drawingSurface.RenderLayer = RenderRegularPlugins;

        MinWidth = 0d;
        MinHeight = 0d;
        Focusable = true;
        ClipToBounds = true;
        _emptyText = new FxTextBlock {
            Text = "暂无 Tick 数据",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            IsVisible = false
        };
        _emptyText.SetFontSizeKey(FontKeys.Small);
        _emptyText.SetForegroundKey("Brush.TextTertiary");
        Children.Add(_drawingSurface);
        Children.Add(_pluginOverlayCanvas);
        Children.Add(_indicatorOverlayCanvas);
        Children.Add(_emptyText);
        Children.Add(_crosshairOverlay);
        Children.Add(_interactionOverlay);

        // Tunnel routing lets this view see pointer events before its child overlays, so dragging
        // and clicks are handled even when an overlay lies on top.
        AddHandler(PointerPressedEvent, OnPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnPointerMoved, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, OnPointerReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerWheelChangedEvent, OnPointerWheelChanged, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(PointerCaptureLostEvent, OnPointerCaptureLost, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        PointerExited += OnPointerExited;
        SizeChanged += OnTickChartSizeChanged;
        // A static event holds a delegate to this instance, so Dispose must unsubscribe it.
        ChartDisplaySettings.Changed += OnChartDisplaySettingsChanged;
        // On a theme change, cached brushes are dropped and every layer that paints with theme
        // colors is asked to redraw.
        this.BindThemeTokens(() => {
            _theme.InvalidateCache();
            _drawingSurface.InvalidateVisual();
            _pluginHost.DispatchEvent(ChartEventType.ThemeChanged, new ChartEventArgs());
            CrosshairStateChanged?.Invoke(this, EventArgs.Empty);
            InteractionLayerChanged?.Invoke(this, EventArgs.Empty);
        });
        SetSnapshot(TickChartSnapshot.Empty);
    }

    /// <summary>
    /// Display settings apply only when a user storage identity resolves; otherwise the plugins
    /// keep their current line settings.
    /// </summary>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        if (TryGetDisplaySettings(out ChartDisplaySettings? settings)) {
            ApplyPluginDisplaySettings(settings);
        }
    }

    public Security Security {
        get => _security;
        // Order matters. StopDataFeed first bumps the session so in-flight replies become stale.
        // Then every data store is cleared and the viewport reset. The feed restarts only when the
        // view is loaded and visible.
        set {
            if (_security == value) {
                return;
            }

            StopDataFeed();
            _security = value;
            _drawingSurface.Security = value;
            _rawPoints.Clear();
            _rawPointTimes.Clear();
            _chartPoints.Clear();
            _lastPositionIncrease = double.NaN;
            _titleReferencePrice = double.NaN;
            _initialHistoryOverlapCounts = null;
            _canFlushPushes = false;
            // Written with Volatile because OnTradeHistoryPushed reads it on the push thread.
            Volatile.Write(ref _historyAppliedVersion, 0);
            _hasConfirmedInitialResponse = false;
            ResetViewportState();
            ClearPendingBatches();
            SetSnapshot(TickChartSnapshot.Empty, true);
            if (IsLoaded && IsVisible) {
                StartDataFeed();
            }
        }
    }

    internal void SetWatchListService(GalvaRia.Interface.WatchList.IWatchListService watchListService) {
        _watchListService = watchListService;
    }

    internal event System.Action<Security, bool>? WatchListActionRequested;
    internal event System.Action? NoteRequested;

    /// <summary>
    /// Fire-and-forget: StartDataFeedAsync catches and logs its own request failures.
    /// </summary>
    public void StartDataFeed() {
        _ = StartDataFeedAsync();
    }

    /// <summary>
    /// Bumping the session version makes outstanding replies and already-queued batches stale. Push
    /// handlers keep the old version they captured, so FlushPendingPushes drops their batches.
    /// </summary>
    public void StopDataFeed() {
        _sessionVersion++;
        _isRequesting = false;
        _isFullHistoryRequesting = false;
        _hasPotentialOlderHistory = false;
        _canFlushPushes = false;
        _initialHistoryOverlapCounts = null;
        Volatile.Write(ref _historyAppliedVersion, 0);
        _dataController?.StopLiveUpdates(true);
        ClearPendingBatches();
    }

    /// <summary>
    /// Idempotent. It removes every handler registered in the constructor, closes any open menu,
    /// stops the feed and then releases the plugins and the data controller.
    /// </summary>
    public void Dispose() {
        if (_isDisposed) {
            return;
        }

        _isDisposed = true;
        RemoveHandler(PointerPressedEvent, OnPointerPressed);
        RemoveHandler(PointerMovedEvent, OnPointerMoved);
        RemoveHandler(PointerReleasedEvent, OnPointerReleased);
        RemoveHandler(PointerWheelChangedEvent, OnPointerWheelChanged);
        RemoveHandler(PointerCaptureLostEvent, OnPointerCaptureLost);
        PointerExited -= OnPointerExited;
        SizeChanged -= OnTickChartSizeChanged;
        ChartDisplaySettings.Changed -= OnChartDisplaySettingsChanged;
        _contextMenuBuilder.AddRemoveOptionalRequested -= OnAddRemoveWatchListRequested;
        _contextMenuBuilder.NoteRequested -= OnNoteRequested;
        _contextMenuBuilder.MenuClosed -= OnContextMenuClosed;
        _contextMenu?.Close();
        _contextMenu = null;
        StopDataFeed();
        _pluginHost.UnregisterAll();
        _dataController?.Dispose();
    }

    /// <summary>
    /// Returns at once if a request is already running; the Security setter's StopDataFeed clears
    /// _isRequesting first, so a changed security can always start.
    /// </summary>
    private async Task StartDataFeedAsync() {
        if (
            _isDisposed ||
            !IsVisible ||
            Security.IsNullOrBad(_security) ||
            _dataController == null ||
            _isRequesting
        ) {
            return;
        }

        Security requestSecurity = _security;
        // The new version tags the subscription, the reference-price request and this history
        // request.
        int requestVersion = ++_sessionVersion;
        _isRequesting = true;
        _hasConfirmedInitialResponse = false;
        _canFlushPushes = false;
        _initialHistoryOverlapCounts = null;
        Volatile.Write(ref _historyAppliedVersion, 0);
        // _hasConfirmedInitialResponse was just cleared, so this hides the empty text while
        // loading.
        UpdateEmptyStateVisibility();
        _dataController.StopLiveUpdates(true);
        ClearPendingBatches();
        // Subscribing before the history request means trades arriving during the request are
        // queued (flushing is disabled) rather than lost. The overlap counts later remove those
        // that history already contains.
        TryStartLiveSubscription(requestVersion, requestSecurity);
        // Runs alongside the history request and updates the title reference price on its own.
        _ = RefreshTitleReferencePriceAsync(_dataController, requestVersion, requestSecurity);

        try {
            Stopwatch requestStopwatch = Stopwatch.StartNew();
            IHistoryTradeReplyData reply = await _dataController.RequestRecentTradeHistoryAsync(
                requestSecurity,
                InitialHistoryProbeRequestCount,
                _tradeFields
            );
            requestStopwatch.Stop();
            // Replies are dropped if the security changed, the view was hidden or disposed, or a
            // newer session started.
            if (!IsSessionCurrent(requestVersion, requestSecurity)) {
                return;
            }

            Stopwatch prepareStopwatch = Stopwatch.StartNew();
            bool allowUnavailableVolume = requestSecurity.Market == Markets.CommodityIndex;
            // Parsing and sorting up to 6001 rows runs on the thread pool. PrepareHistory is
            // static and touches no view state.
            PreparedTickHistory preparedHistory = await Task.Run(() =>
                PrepareHistory(reply.data, allowUnavailableVolume, InitialHistoryPointCount));
            prepareStopwatch.Stop();

            // Session currency is checked again on the UI thread because it can change while
            // preparation runs.
            await Dispatcher.UIThread.InvokeAsync(() => {
                if (!IsSessionCurrent(requestVersion, requestSecurity)) {
                    return;
                }

                // On a mismatched reply the current points are kept, but flushing is still enabled
                // so queued live trades appear.
                if (!ApplyPreparedHistory(reply.Code, preparedHistory)) {
                    LogHelper.Quote.LogError($"[ComboChartTick] Tick 历史回包合约不匹配 request={requestSecurity}, reply={reply.Code}");
                    _canFlushPushes = true;
                    FlushPendingPushes();
                    return;
                }

                // ReceivedRowCount counts every row, including rejected ones. For example, 6001
                // rows received against the 6000 limit sets this flag.
                _hasPotentialOlderHistory = preparedHistory.ReceivedRowCount > InitialHistoryPointCount;
                // From now on, pushes for this version are no longer treated as possibly
                // overlapping history.
                Volatile.Write(ref _historyAppliedVersion, requestVersion);
                _canFlushPushes = true;
                FlushPendingPushes();
                LogPreparedHistory(
                    "Initial",
                    requestSecurity,
                    requestStopwatch,
                    prepareStopwatch,
                    preparedHistory
                );
            }, DispatcherPriority.Normal);
        } catch (Exception ex) {
            // After a failure, live pushes are still allowed to flow so the chart is not stuck
            // empty.
            if (IsSessionCurrent(requestVersion, requestSecurity)) {
                LogHelper.Quote.LogError($"[ComboChartTick] Tick 历史数据初始化失败 {ex}");
                _canFlushPushes = true;
                FlushPendingPushes();
            }
        } finally {
            // Only the session that set the flag clears it. A newer session has already reset and
            // re-set it.
            if (requestVersion == _sessionVersion) {
                _isRequesting = false;
            }
        }
    }

    /// <summary>
    /// Called when panning or keyboard movement reaches the oldest loaded point.
    /// </summary>
    internal void RequestFullHistoryIfNeeded() {
        _ = RequestFullHistoryAsync();
    }

    /// <summary>
    /// Runs only when the first reply signalled older trades, and never alongside the initial
    /// request or another full request.
    /// </summary>
    private async Task RequestFullHistoryAsync() {
        if (
            _isDisposed ||
            !IsVisible ||
            Security.IsNullOrBad(_security) ||
            _dataController == null ||
            _isRequesting ||
            _isFullHistoryRequesting ||
            !_hasPotentialOlderHistory
        ) {
            return;
        }

        Security requestSecurity = _security;
        // Reuses the current version instead of incrementing it, so the live subscription stays
        // valid. Resetting _historyAppliedVersion to 0 marks new pushes as possibly overlapping
        // the coming full history.
        int requestVersion = _sessionVersion;
        _isFullHistoryRequesting = true;
        // Pauses merging of pushes until the full history replaces the point lists.
        _canFlushPushes = false;
        _initialHistoryOverlapCounts = null;
        Volatile.Write(ref _historyAppliedVersion, 0);
        try {
            Stopwatch requestStopwatch = Stopwatch.StartNew();
            IHistoryTradeReplyData reply = await _dataController.RequestCurrentSessionTradeHistoryAsync(
                requestSecurity,
                _tradeFields
            );
            requestStopwatch.Stop();
            if (!IsSessionCurrent(requestVersion, requestSecurity)) {
                return;
            }

            Stopwatch prepareStopwatch = Stopwatch.StartNew();
            bool allowUnavailableVolume = requestSecurity.Market == Markets.CommodityIndex;
            // No maximum count here: the whole session is kept.
            PreparedTickHistory preparedHistory = await Task.Run(() =>
                PrepareHistory(reply.data, allowUnavailableVolume));
            prepareStopwatch.Stop();

            await Dispatcher.UIThread.InvokeAsync(() => {
                if (!IsSessionCurrent(requestVersion, requestSecurity)) {
                    return;
                }

                if (!ApplyPreparedFullHistory(reply.Code, preparedHistory)) {
                    LogHelper.Quote.LogError($"[ComboChartTick] Tick 全量历史回包合约不匹配 request={requestSecurity}, reply={reply.Code}");
                    return;
                }

                // After a full-session apply there is nothing older to fetch, so dragging at the
                // left edge no longer triggers requests.
                _hasPotentialOlderHistory = false;
                Volatile.Write(ref _historyAppliedVersion, requestVersion);
                LogPreparedHistory(
                    "FullSession",
                    requestSecurity,
                    requestStopwatch,
                    prepareStopwatch,
                    preparedHistory
                );
            }, DispatcherPriority.Normal);
        } catch (Exception ex) {
            if (IsSessionCurrent(requestVersion, requestSecurity)) {
                LogHelper.Quote.LogError($"[ComboChartTick] Tick 全量历史数据请求失败 {ex}");
            }
        } finally {
            // Whether the request succeeded, failed or mismatched, the current session re-enables
            // flushing and clears the request flag. A stale session leaves them to whichever
            // session replaced it.
            if (IsSessionCurrent(requestVersion, requestSecurity)) {
                Volatile.Write(ref _historyAppliedVersion, requestVersion);
                _canFlushPushes = true;
                FlushPendingPushes();
                _isFullHistoryRequesting = false;
            }
        }
    }

    /// <summary>
    /// Fetches the price used as the title's change baseline. Plugins are notified through
    /// IndicatorValuesUpdated so they redraw with it.
    /// </summary>
    private async Task RefreshTitleReferencePriceAsync(
        TradeHistoryDataController dataController,
        int requestVersion,
        Security requestSecurity
    ) {
        try {
            double referencePrice = await dataController.RequestDisplayReferencePriceAsync(
                requestSecurity
            );
            await Dispatcher.UIThread.InvokeAsync(() => {
                if (!IsSessionCurrent(requestVersion, requestSecurity)) {
                    return;
                }

                _titleReferencePrice = referencePrice;
                _pluginHost.DispatchEvent(
                    ChartEventType.IndicatorValuesUpdated,
                    new ChartEventArgs()
                );
            }, DispatcherPriority.Normal);
        } catch (Exception ex) {
            if (IsSessionCurrent(requestVersion, requestSecurity)) {
                LogHelper.Quote.LogError(
                    $"[ComboChartTick] Tick 标题涨跌基准请求失败 security={requestSecurity} {ex}"
                );
            }
        }
    }

    /// <summary>
    /// The handler captures the session version and security, so every pushed batch is tagged with
    /// the session it was started for. A failure is only logged, and history still loads.
    /// </summary>
    private void TryStartLiveSubscription(int requestVersion, Security requestSecurity) {
        try {
            PushedEventHandler<IHistoryTradeReplyData> pushedHandler = (
                IPushJob<IHistoryTradeReplyData> pushJob,
                IHistoryTradeReplyData reply
            ) => OnTradeHistoryPushed(requestVersion, requestSecurity, pushJob, reply);
            _dataController?.EnsureTradeHistorySubscription(
                requestSecurity,
                _tradeFields,
                pushedHandler
            );
        } catch (Exception ex) {
            LogHelper.Quote.LogError(
                $"[ComboChartTick] Tick 实时订阅失败 security={requestSecurity} {ex}"
            );
        }
    }

    /// <summary>
    /// Point counts and first/last times come from _snapshot after the apply and the push flush, so
    /// they include merged live trades.
    /// </summary>
    private void LogPreparedHistory(
        string stage,
        Security requestSecurity,
        Stopwatch requestStopwatch,
        Stopwatch prepareStopwatch,
        PreparedTickHistory preparedHistory
    ) {
        LogHelper.Quote.LogInfo(
            $"[ComboChartTick][{stage}] security={requestSecurity}, rows={preparedHistory.ReceivedRowCount}, points={_snapshot.Points.Count}, accepted={preparedHistory.ParseDiagnostics.AcceptedCount}, rejected={preparedHistory.ParseDiagnostics.RejectedCount}, rejectMissingValues={preparedHistory.ParseDiagnostics.MissingValuesCount}, rejectMissingLatest={preparedHistory.ParseDiagnostics.MissingLatestCount}, rejectInvalidLatest={preparedHistory.ParseDiagnostics.InvalidLatestCount}, rejectMissingVolume={preparedHistory.ParseDiagnostics.MissingVolumeCount}, rejectInvalidVolume={preparedHistory.ParseDiagnostics.InvalidVolumeCount}, rejectNegativeVolume={preparedHistory.ParseDiagnostics.NegativeVolumeCount}, rejectZeroVolume={preparedHistory.ParseDiagnostics.ZeroVolumeCount}, unavailableVolumePoints={preparedHistory.UnavailableVolumePointCount}, zeroVolumePoints={preparedHistory.ZeroVolumePointCount}, requestMs={requestStopwatch.Elapsed.TotalMilliseconds:F1}, prepareMs={prepareStopwatch.Elapsed.TotalMilliseconds:F1}, first={FormatPointTime(_snapshot.Points, 0)}, last={FormatPointTime(_snapshot.Points, _snapshot.Points.Count - 1)}"
        );
    }

    /// <summary>
    /// Visibility is part of the check, so hiding the view abandons replies in flight.
    /// </summary>
    private bool IsSessionCurrent(int version, Security security) {
        return !_isDisposed && version == _sessionVersion && security == _security && IsVisible;
    }

    /// <summary>
    /// Rejects only a reply whose code is a good security different from the current one; a bad or
    /// unset reply code is accepted. All stores are replaced together, the overlap counts are
    /// copied so flushes consume a private dictionary, and the viewport jumps to the latest point.
    /// </summary>
    private bool ApplyPreparedHistory(Security replySecurity, PreparedTickHistory preparedHistory) {
        if (
            Security.IsGood(replySecurity) &&
            replySecurity != _security
        ) {
            return false;
        }

        _rawPoints.Clear();
        _rawPoints.AddRange(preparedHistory.RawPoints);
        _rawPointTimes.Clear();
        _rawPointTimes.UnionWith(preparedHistory.RawPointTimes);
        _chartPoints.Clear();
        _chartPoints.AddRange(preparedHistory.Snapshot.Points);
        _lastPositionIncrease = preparedHistory.LastPositionIncrease;
        _initialHistoryOverlapCounts = new Dictionary<TickRawPointIdentity, int>(
            preparedHistory.OverlapCounts
        );
        _hasConfirmedInitialResponse = true;
        SetSnapshot(
            _chartPoints.Count == 0
                ? TickChartSnapshot.Empty
                : new TickChartSnapshot(_chartPoints),
            true
        );
        return true;
    }

    /// <summary>
    /// Replaces the data with the full session while keeping the user looking at the same trades.
    /// It records how many points were hidden to the right, then restores that offset against the
    /// larger point list. For example, with 6000 points and an end of 5000, 1000 are hidden; with
    /// 9000 new points and no following, the end becomes 8000.
    /// </summary>
    private bool ApplyPreparedFullHistory(
        Security replySecurity,
        PreparedTickHistory preparedHistory
    ) {
        if (
            Security.IsGood(replySecurity) &&
            replySecurity != _security
        ) {
            return false;
        }

        int previousHiddenPointCountOnRight = Math.Max(
            0,
            _snapshot.Points.Count - _viewport.EndExclusive
        );
        int previousViewportEndExclusive = _viewport.EndExclusive;
        bool wasFollowingLatest = _isFollowingLatest;
        _rawPoints.Clear();
        _rawPoints.AddRange(preparedHistory.RawPoints);
        _rawPointTimes.Clear();
        _rawPointTimes.UnionWith(preparedHistory.RawPointTimes);
        _chartPoints.Clear();
        _chartPoints.AddRange(preparedHistory.Snapshot.Points);
        _lastPositionIncrease = preparedHistory.LastPositionIncrease;
        _initialHistoryOverlapCounts = new Dictionary<TickRawPointIdentity, int>(
            preparedHistory.OverlapCounts
        );
        _hasConfirmedInitialResponse = true;

        TickChartSnapshot replacementSnapshot = _chartPoints.Count == 0
            ? TickChartSnapshot.Empty
            : new TickChartSnapshot(_chartPoints);
        // Restored before SetSnapshot so that its non-reset path either follows the latest point
        // or keeps the computed end.
        _isFollowingLatest = wasFollowingLatest;
        _viewportEndExclusive = ResolveReplacementViewportEndExclusive(
            replacementSnapshot.Points.Count,
            _visiblePointCount,
            previousHiddenPointCountOnRight,
            wasFollowingLatest
        );
        SetSnapshot(replacementSnapshot);
        // A drag in progress keeps its start end aligned with the shifted viewport; otherwise the
        // next pointer move would jump.
        if (_isDragging) {
            _dragStartViewportEndExclusive = ResolveRebasedDragStartEndExclusive(
                _dragStartViewportEndExclusive,
                previousViewportEndExclusive,
                _viewport.EndExclusive
            );
        }

        return true;
    }

    /// <summary>
    /// Returns the point count when the list is empty or following the latest point. Otherwise it
    /// keeps the same number of hidden points on the right, clamped to [min(visible, count),
    /// count]. For example, count 9000, visible 300 and hidden 1000 give 8000; hidden 8900 gives
    /// 100, which is raised to 300.
    /// </summary>
    internal static int ResolveReplacementViewportEndExclusive(
        int replacementPointCount,
        int visiblePointCount,
        int hiddenPointCountOnRight,
        bool isFollowingLatest
    ) {
        if (replacementPointCount <= 0 || isFollowingLatest) {
            return Math.Max(0, replacementPointCount);
        }

        int visibleCount = Math.Min(Math.Max(0, visiblePointCount), replacementPointCount);
        return Math.Clamp(
            replacementPointCount - Math.Max(0, hiddenPointCountOnRight),
            visibleCount,
            replacementPointCount
        );
    }

    /// <summary>
    /// Shifts the drag start by the amount the viewport end moved. The arithmetic runs in long so
    /// large values cannot overflow int before clamping to [0, int.MaxValue]. For example, start
    /// 5200, previous end 5000 and new end 8000 give 8200.
    /// </summary>
    internal static int ResolveRebasedDragStartEndExclusive(
        int dragStartEndExclusive,
        int previousViewportEndExclusive,
        int replacementViewportEndExclusive
    ) {
        long rebasedValue = (long)dragStartEndExclusive +
                            (long)replacementViewportEndExclusive -
                            previousViewportEndExclusive;
        return (int)Math.Clamp(rebasedValue, 0L, int.MaxValue);
    }

    /// <summary>
    /// Parses every row and records why rejected rows were dropped. It sorts accepted points by
    /// time, keeps the newest maximumPointCount, counts unavailable and zero volumes, builds the
    /// overlap multiset, makes timestamps unique and builds the snapshot. A maximum of zero or less
    /// throws.
    /// </summary>
    private static PreparedTickHistory PrepareHistory(
        IEnumerable<TradeHistroyDataItem> rows,
        bool allowUnavailableVolume,
        int maximumPointCount = int.MaxValue
    ) {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumPointCount);
        List<TickRawPoint> receivedRows = new();
        TickHistoryParseDiagnostics diagnostics = default;
        int receivedRowCount = 0;
        foreach (TradeHistroyDataItem item in rows) {
            receivedRowCount++;
            if (!TickChartDataBuilder.TryCreateRawPoint(
                    item,
                    allowUnavailableVolume,
                    out TickRawPoint point,
                    out TickRawPointRejectionReason rejectionReason
                )) {
                diagnostics.Record(rejectionReason);
                continue;
            }

            diagnostics.Record(TickRawPointRejectionReason.None);
            receivedRows.Add(point);
        }
        List<TickRawPoint> rawPoints = new(receivedRows.Count);
        HashSet<DateTime> rawPointTimes = new();
        Dictionary<TickRawPointIdentity, int> overlapCounts = new();
        int unavailableVolumeCount = 0;
        int zeroVolumeCount = 0;
        // List.Sort is not stable, so rows with equal times may change relative order before the
        // unique-timestamp step assigns their millisecond offsets.
        receivedRows.Sort((left, right) => left.Time.CompareTo(right.Time));
        // For example, 6001 sorted points with a maximum of 6000 start at index 1, dropping the
        // oldest.
        int firstPointIndex = Math.Max(0, receivedRows.Count - maximumPointCount);
        for (int i = firstPointIndex; i < receivedRows.Count; i++) {
            TickRawPoint point = receivedRows[i];
            // Non-finite volumes are only counted for the log; the point itself is still kept.
            if (!double.IsFinite(point.Volume)) {
                unavailableVolumeCount++;
            } else if (point.Volume == 0d) {
                zeroVolumeCount++;
            }

            // The identity uses the time before any millisecond shift, matching how pushed trades
            // are identified in TryConsumeInitialHistoryOverlap.
            TickRawPointIdentity identity = TickRawPointIdentity.Create(point);
            overlapCounts[identity] = overlapCounts.TryGetValue(identity, out int count)
                ? count + 1
                : 1;
            AddUniqueRawPoint(rawPoints, rawPointTimes, point);
        }

        TickChartSnapshot snapshot = TickChartDataBuilder.Build(
            rawPoints,
            out double lastPositionIncrease
        );
        return new PreparedTickHistory(
            rawPoints,
            rawPointTimes,
            snapshot,
            overlapCounts,
            lastPositionIncrease,
            receivedRowCount,
            unavailableVolumeCount,
            zeroVolumeCount,
            diagnostics
        );
    }

    private static string FormatPointTime(IReadOnlyList<TickChartSourcePoint> points, int index) {
        if (index < 0 || index >= points.Count) {
            return "none";
        }

        return points[index].Time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// May run off the UI thread, which is why it uses Volatile reads, the lock and a dispatcher
    /// post. Unparseable rows are dropped without diagnostics. A batch is marked as possibly
    /// overlapping when this session's history had not been applied when the push arrived.
    /// </summary>
    private void OnTradeHistoryPushed(
        int requestVersion,
        Security expectedSecurity,
        IPushJob<IHistoryTradeReplyData> pushJob,
        IHistoryTradeReplyData reply
    ) {
        if (Volatile.Read(ref _isDisposed)) {
            return;
        }

        List<TickRawPoint> points = new();
        foreach (TradeHistroyDataItem item in reply.data) {
            if (TickChartDataBuilder.TryCreateRawPoint(
                    item,
                    expectedSecurity.Market == Markets.CommodityIndex,
                    out TickRawPoint point,
                    out _
                )) {
                points.Add(point);
            }
        }

        if (points.Count == 0) {
            return;
        }

        bool mayOverlapInitialHistory =
            Volatile.Read(ref _historyAppliedVersion) != requestVersion;
        lock (_pendingSync) {
            _pendingBatches.Add(new PendingTickBatch(
                requestVersion,
                expectedSecurity,
                reply.Code,
                mayOverlapInitialHistory,
                points
            ));
            // Only the first batch since the last flush posts a flush; later batches ride along
            // with it.
            if (_isPushFlushScheduled) {
                return;
            }

            _isPushFlushScheduled = true;
        }

        // Render priority merges queued pushes before the next frame.
        Dispatcher.UIThread.Post(FlushPendingPushes, DispatcherPriority.Render);
    }

    /// <summary>
    /// Takes the queued batches and the overlap counts under the lock in one step. If flushing is
    /// still disabled it returns and leaves the batches queued. The scheduled flag is cleared, so
    /// the next push or the history completion triggers another flush. The overlap counts are
    /// consumed by this single flush only.
    /// </summary>
    private void FlushPendingPushes() {
        PendingTickBatch[] batches;
        Dictionary<TickRawPointIdentity, int>? overlapCounts;
        lock (_pendingSync) {
            _isPushFlushScheduled = false;
            if (!_canFlushPushes) {
                return;
            }

            batches = _pendingBatches.ToArray();
            _pendingBatches.Clear();
            overlapCounts = _initialHistoryOverlapCounts;
            _initialHistoryOverlapCounts = null;
        }

        // Batches already taken are discarded when the view is disposed or hidden.
        if (_isDisposed || !IsVisible) {
            return;
        }

        List<TickRawPoint> orderedPoints = new();
        foreach (PendingTickBatch batch in batches) {
            // Skips batches from an older session or another security, and batches whose reply
            // names a different good security.
            if (batch.SessionVersion != _sessionVersion ||
                batch.ExpectedSecurity != _security ||
                (Security.IsGood(batch.ReplySecurity) && batch.ReplySecurity != _security)) {
                continue;
            }

            foreach (TickRawPoint point in batch.Points) {
                if (!batch.MayOverlapInitialHistory ||
                    !TryConsumeInitialHistoryOverlap(overlapCounts, point)) {
                    orderedPoints.Add(point);
                }
            }
        }
        orderedPoints.Sort((left, right) => left.Time.CompareTo(right.Time));

        if (orderedPoints.Count == 0) {
            return;
        }

        // If any pushed trade is older than the newest stored trade, appending would break time
        // order. The points are then stored and the whole snapshot is rebuilt. Otherwise the
        // trades are normalised and appended incrementally.
        if (_rawPoints.Count != 0 &&
            orderedPoints.Any(point => point.Time < _rawPoints[^1].Time)) {
            foreach (TickRawPoint point in orderedPoints) {
                AddRawPoint(point);
            }

            RefreshSnapshot();
            return;
        }

        List<TickRawPoint> normalizedPoints = new(orderedPoints.Count);
        foreach (TickRawPoint point in orderedPoints) {
            // The stored point may carry a millisecond-shifted time, so the shifted copy is the
            // one normalised and appended to keep both lists aligned.
            TickRawPoint storedPoint = AddRawPoint(point);
            TickRawPoint normalizedPoint = TickChartDataBuilder.NormalizePositionIncrease(
                storedPoint,
                ref _lastPositionIncrease
            );
            normalizedPoints.Add(normalizedPoint);
        }

        TickChartDataBuilder.AppendChronological(_chartPoints, normalizedPoints);
        SetSnapshot(new TickChartSnapshot(_chartPoints));
    }

    /// <summary>
    /// Decrements the count for the point's identity and reports a match. For example, with a count
    /// of 2 the first two identical pushes are consumed (the entry is then removed), and a third is
    /// kept as a new trade.
    /// </summary>
    private static bool TryConsumeInitialHistoryOverlap(
        Dictionary<TickRawPointIdentity, int>? overlapCounts,
        TickRawPoint point
    ) {
        if (overlapCounts == null) {
            return false;
        }

        TickRawPointIdentity identity = TickRawPointIdentity.Create(point);
        if (!overlapCounts.TryGetValue(identity, out int remaining) || remaining <= 0) {
            return false;
        }

        if (remaining == 1) {
            overlapCounts.Remove(identity);
        } else {
            overlapCounts[identity] = remaining - 1;
        }

        return true;
    }

    private TickRawPoint AddRawPoint(TickRawPoint point) {
        return AddUniqueRawPoint(_rawPoints, _rawPointTimes, point);
    }

    /// <summary>
    /// Adds the point with a timestamp unique within the set, bumping by one millisecond per
    /// collision. For example, three trades at 09:30:00.000 are stored at .000, .001 and .002. A
    /// shifted time can collide with a later real trade, which is then shifted in turn. The stored
    /// copy is returned so callers use the final time.
    /// </summary>
    private static TickRawPoint AddUniqueRawPoint(
        List<TickRawPoint> rawPoints,
        HashSet<DateTime> rawPointTimes,
        TickRawPoint point
    ) {
        DateTime timestamp = point.Time;
        while (!rawPointTimes.Add(timestamp)) {
            // TradingTime 精度达到毫秒，源码逐毫秒 offset 后会保留一个新数组位置。
            timestamp = timestamp.AddMilliseconds(1d);
        }

        TickRawPoint storedPoint = point with { Time = timestamp };
        rawPoints.Add(storedPoint);
        return storedPoint;
    }

    /// <summary>
    /// Full rebuild used after out-of-order pushes. LINQ OrderBy is stable, so equal times keep
    /// their insertion order. Times are already unique, so the set only mirrors them.
    /// _lastPositionIncrease is recomputed from the whole list.
    /// </summary>
    private void RefreshSnapshot(bool resetViewport = false) {
        TickRawPoint[] orderedRawPoints = _rawPoints.OrderBy(point => point.Time).ToArray();
        _rawPoints.Clear();
        _rawPoints.AddRange(orderedRawPoints);
        _rawPointTimes.Clear();
        _rawPointTimes.UnionWith(orderedRawPoints.Select(point => point.Time));
        TickChartSnapshot snapshot = TickChartDataBuilder.Build(orderedRawPoints, out _lastPositionIncrease);
        _chartPoints.Clear();
        _chartPoints.AddRange(snapshot.Points);
        SetSnapshot(_chartPoints.Count == 0 ? TickChartSnapshot.Empty : new TickChartSnapshot(_chartPoints), resetViewport);
    }

    /// <summary>
    /// Publishes the snapshot and recomputes capacity from the current width. A reset or an empty
    /// snapshot moves the end to the latest point and follows it. The crosshair is then restored in
    /// this order: the keyboard index, clearing when disabled, the hit under the last pointer
    /// position, and otherwise clearing.
    /// </summary>
    private void SetSnapshot(TickChartSnapshot snapshot, bool resetViewport = false) {
        _snapshot = snapshot;
        _visiblePointCount = ResolveVisiblePointCount();
        if (resetViewport || snapshot.Points.Count == 0) {
            _viewportEndExclusive = snapshot.Points.Count;
            _isFollowingLatest = true;
        } else if (_isFollowingLatest) {
            _viewportEndExclusive = snapshot.Points.Count;
        }

        RebuildViewport();
        UpdateEmptyStateVisibility();
        if (TryRestoreKeyboardInteraction()) {
            return;
        }

        if (_crosshairMode == CrosshairDisplayMode.Disabled) {
            ClearInteraction();
            return;
        }

        if (_lastPointerPosition is { } position && _drawingSurface.TryHitTest(position, out TickChartHit hit)) {
            SetInteractionHit(hit);
            return;
        }

        ClearInteraction();
    }

    private void UpdateEmptyStateVisibility() {
        // Shown only when a history reply was applied and produced no points; during loading it
        // stays hidden.
        _emptyText.IsVisible = _hasConfirmedInitialResponse && _snapshot.Points.Count == 0;
    }

    internal bool IsEmptyStateVisible => _emptyText.IsVisible;

    /// <summary>
    /// Restores the default zoom, jumps to the latest point and drops the toolbar anchor, so the
    /// next toolbar zoom anchors at the right edge.
    /// </summary>
    public void ResetZoom() {
        _zoomLevel = 6d;
        _visiblePointCount = ResolveVisiblePointCount();
        _viewportEndExclusive = _snapshot.Points.Count;
        _isFollowingLatest = true;
        _toolbarZoomAnchorAbsoluteIndex = null;
        RebuildViewport();
        RefreshInteractionAtLastPointer();
        LogZoomState("reset");
    }

    public void ZoomIn() {
        // Wheel input can leave a fractional level. Zooming in rounds it up and zooming out rounds
        // it down before asking the policy for the next step. For example, from 5.4 zoom-in starts
        // at 6 and zoom-out starts at 5.
        int targetZoomLevel = TickChartDisplayPolicy.ZoomIn((int)Math.Ceiling(_zoomLevel));
        ApplyZoom(targetZoomLevel, ResolveToolbarZoomAnchorX());
    }

    public void ZoomOut() {
        int targetZoomLevel = TickChartDisplayPolicy.ZoomOut((int)Math.Floor(_zoomLevel));
        ApplyZoom(targetZoomLevel, ResolveToolbarZoomAnchorX());
    }

    internal int VisiblePointCount => _visiblePointCount;

    internal TickChartViewport Viewport => _viewport;

    /// <summary>
    /// Resets all viewport, drag and crosshair index state for a new security, without rebuilding;
    /// the caller's SetSnapshot does the rebuild.
    /// </summary>
    private void ResetViewportState() {
        _zoomLevel = 6d;
        _visiblePointCount = ResolveVisiblePointCount();
        _viewportEndExclusive = 0;
        _viewport = TickChartViewport.Empty;
        _isFollowingLatest = true;
        _pressedPointerPosition = null;
        _isDragging = false;
        _keyboardCrosshairAbsoluteIndex = null;
        _toolbarZoomAnchorAbsoluteIndex = null;
    }

    /// <summary>
    /// Before the first render the surface's area may have zero width, so the layout is computed
    /// from this view's bounds instead.
    /// </summary>
    private Rect ResolveMainPlotArea() {
        Rect mainPlotArea = _drawingSurface.MainPlotArea;
        return mainPlotArea.Width > 0d
            ? mainPlotArea
            : TickChartDrawingSurface.CreateLayout(Bounds.Size).MainPlot;
    }

    /// <summary>
    /// The toolbar zoom anchors on the last crosshair point while it is still in view; otherwise it
    /// anchors at the plot's right edge, which keeps the newest point fixed.
    /// </summary>
    private double ResolveToolbarZoomAnchorX() {
        Rect mainPlotArea = ResolveMainPlotArea();
        if (_toolbarZoomAnchorAbsoluteIndex is {} anchorAbsoluteIndex
            && anchorAbsoluteIndex >= _viewport.StartIndex
            && anchorAbsoluteIndex < _viewport.EndExclusive) {
            return _drawingSurface.IndexToX(anchorAbsoluteIndex - _viewport.StartIndex);
        }
        return mainPlotArea.Right;
    }

    /// <summary>
    /// Clamps the level to [0, MaxZoomIndex]. It returns early if the level is unchanged or there
    /// are no visible points. The anchor x is clamped into the plot and converted to an absolute
    /// index, so the point under it stays put. If capacity is unchanged, only the rendering anchor
    /// and point width change; otherwise the viewport end is recomputed.
    /// </summary>
    private void ApplyZoom(double targetZoomLevel, double anchorX, bool logState = true) {
        double clampedZoomLevel = Math.Clamp(
            targetZoomLevel,
            0d,
            TickChartDisplayPolicy.MaxZoomIndex
        );
        // Comparing with double.Epsilon amounts to exact equality, so any real change proceeds.
        if (Math.Abs(clampedZoomLevel - _zoomLevel) <= double.Epsilon || _viewport.Points.Count == 0) {
            return;
        }

        Rect mainPlotArea = ResolveMainPlotArea();
        double clampedAnchorX = Math.Clamp(
            anchorX,
            mainPlotArea.Left,
            mainPlotArea.Right
        );
        double anchorAbsoluteIndex = _drawingSurface.XToAbsoluteIndex(clampedAnchorX);
        int targetVisiblePointCount = TickChartDisplayPolicy.ResolveVisiblePointCount(
            mainPlotArea.Width,
            clampedZoomLevel
        );

        // The level is stored before the branch so that both paths render with the new point
        // width.
        _zoomLevel = clampedZoomLevel;
        if (targetVisiblePointCount == _visiblePointCount) {
            (double Anchor, double RenderAnchorX) rendererAnchor =
                TickChartViewportBuilder.ResolveRenderAnchor(
                    _viewport,
                    targetVisiblePointCount,
                    anchorAbsoluteIndex,
                    clampedAnchorX,
                    mainPlotArea.Left,
                    mainPlotArea.Right
                );
            double anchor = rendererAnchor.Anchor;
            double renderAnchorX = rendererAnchor.RenderAnchorX;
            double sameCapacityPointUnitWidth = TickChartDisplayPolicy.GetPointUnitWidth(_zoomLevel);
            (anchor, renderAnchorX) = TickChartViewportBuilder.ConstrainRenderAnchor(
                _viewport,
                sameCapacityPointUnitWidth,
                anchor,
                renderAnchorX,
                mainPlotArea.Left,
                mainPlotArea.Right
            );
            _drawingSurface.SetViewport(_viewport, sameCapacityPointUnitWidth, anchor, renderAnchorX);
            _pluginHost.DispatchEvent(ChartEventType.ViewPortChanged, new ChartEventArgs());
            RefreshInteractionAtLastPointer();
            return;
        }
        // Fraction of the plot width left of the anchor. For example, left 40, width 800 and
        // anchor 640 give 0.75. A zero width falls back to 1, the right edge.
        double widthRatio = mainPlotArea.Width <= 0d
            ? 1d
            : Math.Clamp((clampedAnchorX - mainPlotArea.Left) / mainPlotArea.Width, 0d, 1d);
        bool wasFollowingLatest = _isFollowingLatest;
        int targetEndExclusive = TickChartViewportBuilder.ResolveZoomEndExclusive(
            _viewport,
            targetVisiblePointCount,
            widthRatio
        );
        _visiblePointCount = targetVisiblePointCount;
        // Following survives only when zooming at the right edge (ratio at least 0.999). Zooming
        // anywhere else pins the end so new trades do not shift the anchored point.
        _isFollowingLatest = wasFollowingLatest && widthRatio >= 0.999;
        _viewportEndExclusive = _isFollowingLatest ? _snapshot.Points.Count : targetEndExclusive;
        RebuildViewport(
            anchorAbsoluteIndex,
            clampedAnchorX,
            targetEndExclusive
        );
        RefreshInteractionAtLastPointer();
        if (logState) {
            LogZoomState("apply");
        }
    }

    private void LogZoomState(string action) {
        double pointUnitWidth = TickChartDisplayPolicy.GetPointUnitWidth(_zoomLevel);
        double actualPointUnitWidth = ResolveTickUnitWidth();
        LogHelper.Quote.LogInfo(
            $"[ComboChartTick][Zoom] action={action}, security={_security}, zoomLevel={_zoomLevel:F3}, pointUnitWidthDip={pointUnitWidth:F3}, actualPointUnitWidthDip={actualPointUnitWidth:F3}, visiblePoints={_viewport.Points.Count}, requestedVisiblePoints={_visiblePointCount}, totalPoints={_snapshot.Points.Count}"
        );
    }

    /// <summary>
    /// Throttles wheel diagnostics: a line is skipped if it comes within 250 ms of the last one,
    /// unless the zoom level is fractional and no fractional level has been logged yet.
    /// </summary>
    private void LogWheelZoomDiagnostic(
        long timestamp,
        double rawDelta,
        double appliedDelta,
        double previousZoomLevel
    ) {
        bool hasFractionalZoom = Math.Abs(_zoomLevel - Math.Round(_zoomLevel)) > 0.000001d;
        if (
            _lastWheelZoomDiagnosticTimestamp != long.MinValue &&
            timestamp - _lastWheelZoomDiagnosticTimestamp < WheelZoomDiagnosticIntervalMilliseconds &&
            (!hasFractionalZoom || _hasLoggedFractionalWheelZoom)
        ) {
            return;
        }

        _lastWheelZoomDiagnosticTimestamp = timestamp;
        _hasLoggedFractionalWheelZoom |= hasFractionalZoom;
        double pointUnitWidth = TickChartDisplayPolicy.GetPointUnitWidth(_zoomLevel);
        LogHelper.Quote.LogInfo(
            $"[ComboChartTick][ZoomInput] security={_security}, rawDelta={rawDelta:F4}, appliedDelta={appliedDelta:F4}, zoomBefore={previousZoomLevel:F4}, zoomAfter={_zoomLevel:F4}, interpolationApplied={hasFractionalZoom}, pointUnitWidthDip={pointUnitWidth:F4}, actualPointUnitWidthDip={ResolveTickUnitWidth():F4}, visiblePoints={_viewport.Points.Count}, requestedVisiblePoints={_visiblePointCount}"
        );
    }

    /// <summary>
    /// Clamps the requested end to [min(visible, count), count]. Asking for an end left of the
    /// earliest full window requests the full session when older trades may exist. For example,
    /// with 300 visible, a request for 250 starts the fetch and is clamped to 300. Following turns
    /// on only when the request reaches the point count.
    /// </summary>
    private void SetViewportEndExclusive(
        int requestedEndExclusive,
        bool requestFullHistoryAtStart = false
    ) {
        int visibleCount = Math.Min(_visiblePointCount, _snapshot.Points.Count);
        if (requestFullHistoryAtStart &&
            requestedEndExclusive < visibleCount &&
            _hasPotentialOlderHistory) {
            RequestFullHistoryIfNeeded();
        }

        int clampedEndExclusive = Math.Clamp(
            requestedEndExclusive,
            visibleCount,
            _snapshot.Points.Count
        );
        // No rebuild is needed when the clamped end is unchanged, but reaching the newest point
        // still switches following on.
        if (clampedEndExclusive == _viewport.EndExclusive) {
            if (requestedEndExclusive >= _snapshot.Points.Count) {
                _isFollowingLatest = true;
            }

            return;
        }

        _viewportEndExclusive = clampedEndExclusive;
        _isFollowingLatest = requestedEndExclusive >= _snapshot.Points.Count;
        RebuildViewport();
    }

    /// <summary>
    /// Builds the viewport from the snapshot, capacity and end (the point count while following),
    /// then stores the clamped end back. It resolves where the anchor point renders, using the
    /// zoom-specific anchor only for a zoom that fills capacity, and constrains it to the plot. It
    /// then updates the surface, the volume title and the plugins.
    /// </summary>
    private void RebuildViewport(
        double? anchorAbsoluteIndex = null,
        double? anchorX = null,
        int? requestedZoomEndExclusive = null
    ) {
        int endExclusive = _isFollowingLatest ? _snapshot.Points.Count : _viewportEndExclusive;
        _viewport = TickChartViewportBuilder.Build(
            _snapshot,
            _visiblePointCount,
            endExclusive
        );
        _viewportEndExclusive = _viewport.EndExclusive;

        // The layout comes from this view's bounds rather than the surface's last render, so it is
        // valid before the first render and right after a resize.
        TickChartLayout layout = TickChartDrawingSurface.CreateLayout(Bounds.Size);
        (double Anchor, double RenderAnchorX) rendererAnchor =
            TickChartViewportBuilder.ResolveRenderAnchor(
                _viewport,
                _visiblePointCount,
                anchorAbsoluteIndex,
                anchorX,
                layout.MainPlot.Left,
                layout.MainPlot.Right
            );
        double rendererAnchorAbsoluteIndex = rendererAnchor.Anchor;
        double rendererAnchorX = rendererAnchor.RenderAnchorX;
        bool hasUnusedCapacity = TickChartViewportBuilder.HasUnusedCapacity(
            _viewport,
            _visiblePointCount
        );
        if (requestedZoomEndExclusive is int zoomEndExclusive && !hasUnusedCapacity) {
            (double Anchor, double RenderAnchorX) zoomAnchor =
                TickChartViewportBuilder.ResolveZoomRenderAnchor(
                    _viewport,
                    zoomEndExclusive,
                    rendererAnchorAbsoluteIndex,
                    rendererAnchorX,
                    layout.MainPlot.Left,
                    layout.MainPlot.Right
                );
            rendererAnchorAbsoluteIndex = zoomAnchor.Anchor;
            rendererAnchorX = zoomAnchor.RenderAnchorX;
        }

        double pointUnitWidth = TickChartDisplayPolicy.GetPointUnitWidth(_zoomLevel);
        (rendererAnchorAbsoluteIndex, rendererAnchorX) =
            TickChartViewportBuilder.ConstrainRenderAnchor(
                _viewport,
                pointUnitWidth,
                rendererAnchorAbsoluteIndex,
                rendererAnchorX,
                layout.MainPlot.Left,
                layout.MainPlot.Right
            );
        _drawingSurface.SetViewport(
            _viewport,
            pointUnitWidth,
            rendererAnchorAbsoluteIndex,
            rendererAnchorX
        );
        RefreshVolumeTitle();
        _pluginHost.DispatchEvent(ChartEventType.ViewPortChanged, new ChartEventArgs());
    }

    /// <summary>
    /// Without an index, the volume array is rebuilt from the visible points and the newest value
    /// is shown. With an index, the existing values are kept and the hovered one is shown. An empty
    /// viewport yields -1, which is passed as null.
    /// </summary>
    private void RefreshVolumeTitle(int? visibleIndex = null) {
        if (visibleIndex is null) {
            double[] visibleVolumes = _viewport.Points.Select(point => point.Volume).ToArray();
            if (_volumeTitleResult == null) {
                _volumeTitleResult = new FormulaResult {
                    IndicatorId = IndicatorIds.TickVolumeIndicatorId,
                    IndicatorName = "成交量",
                    IsValid = true,
                    Lines = new List<IndicatorLine> {
                        new() {
                            Name = "成交量",
                            DrawType = IndicatorDrawType.Column,
                            ColorKey = "Brush.DataRise"
                        }
                    }
                };
                _volumeTitleBar.InitializeLines(_volumeTitleResult);
            }
            _volumeTitleResult.DataCount = visibleVolumes.Length;
            _volumeTitleResult.Revision = ++_volumeTitleRevision;
            _volumeTitleResult.Lines[0].Values = visibleVolumes;
            visibleIndex = visibleVolumes.Length - 1;
        }

        _volumeTitleBar.UpdateValues(_volumeTitleResult, visibleIndex >= 0 ? visibleIndex : null);
    }

    /// <summary>
    /// The volume panel exists only when the layout gives its header a height. The sub-plot and
    /// sub-axis areas used by the crosshair and plugins follow the same rule, so a zero-height
    /// panel is never reported.
    /// </summary>
    private void UpdateVolumeTitleLayout() {
        TickChartLayout layout = TickChartDrawingSurface.CreateLayout(Bounds.Size);
        bool showVolumeTitle = layout.VolumeHeader.Height > 0d;
        _volumeTitleBar.IsVisible = showVolumeTitle;
        _subPlotAreas = showVolumeTitle ? new[] { layout.VolumePlot } : EmptyPlotAreas;
        _subRightAxisAreas = showVolumeTitle ? new[] { layout.RightVolumeAxis } : EmptyPlotAreas;
        if (!showVolumeTitle) {
            return;
        }
        Canvas.SetLeft(_volumeTitleBar, ChartHelpers.ChromeOuterLeftInset);
        Canvas.SetTop(_volumeTitleBar, layout.VolumeHeader.Top);
        _volumeTitleBar.Width = Math.Max(0d, Bounds.Width - ChartHelpers.ChromeOuterLeftInset * 2d);
        _volumeTitleBar.Height = layout.VolumeHeader.Height;
    }

    /// <summary>
    /// The title layout is refreshed on every resize, but the viewport is rebuilt only when the new
    /// width changes capacity and there are points to show.
    /// </summary>
    private void OnTickChartSizeChanged(object? sender, SizeChangedEventArgs e) {
        if (_isDisposed) {
            return;
        }

        UpdateVolumeTitleLayout();

        int targetVisiblePointCount = TickChartDisplayPolicy.ResolveVisiblePointCount(
            TickChartDrawingSurface.ResolveMainPlotWidth(e.NewSize.Width),
            _zoomLevel
        );
        if (targetVisiblePointCount == _visiblePointCount) {
            return;
        }

        _visiblePointCount = targetVisiblePointCount;
        if (_snapshot.Points.Count == 0) {
            return;
        }

        RebuildViewport();
        RefreshInteractionAtLastPointer();
    }

    private double ResolveMainPlotWidth() {
        return TickChartDrawingSurface.ResolveMainPlotWidth(Bounds.Width);
    }

    private int ResolveVisiblePointCount() {
        return TickChartDisplayPolicy.ResolveVisiblePointCount(ResolveMainPlotWidth(), _zoomLevel);
    }

    /// <summary>
    /// Drops queued pushes and the scheduled flag under the lock. A flush that was already posted
    /// then finds nothing.
    /// </summary>
    private void ClearPendingBatches() {
        lock (_pendingSync) {
            _pendingBatches.Clear();
            _isPushFlushScheduled = false;
        }
    }

    /// <summary>
    /// An async void handler, so everything runs inside try/catch; an escaping exception would
    /// otherwise go to the dispatcher. A right press opens the menu. A left press inside the main
    /// plot records the drag origin and captures the pointer, so moves and the release outside the
    /// view still arrive.
    /// </summary>
    private async void OnPointerPressed(object? sender, PointerPressedEventArgs e) {
        try {
            if (_isDisposed) {
                return;
            }

            PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
            if (properties.IsRightButtonPressed) {
                e.Handled = true;
                await OpenContextMenuAsync();
                return;
            }

            if (!properties.IsLeftButtonPressed) {
                return;
            }

            PointerPoint point = e.GetCurrentPoint(this);
            Point position = point.Position;
            if (!_drawingSurface.MainPlotArea.Contains(position)) {
                return;
            }

            Focus();
            _pressedPointerPosition = position;
            _dragStartViewportEndExclusive = _viewport.EndExclusive;
            _isDragging = false;
            e.Pointer.Capture(this);
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[TickChartPeriodView] OnPointerPressed failed: {ex}");
        }
    }

    /// <summary>
    /// The security is captured before the watch-list check. If it changes during the await, the
    /// menu is not opened for the wrong contract. Any previous menu is closed first.
    /// </summary>
    private async Task OpenContextMenuAsync() {
        Security security = _security;
        if (_isDisposed || Security.IsNullOrBad(security)) {
            return;
        }

        try {
            bool isInWatchList = await CheckIsInWatchListAsync(security);
            if (_isDisposed || _security != security) {
                return;
            }

            _contextMenuBuilder.IsInWatchList = isInWatchList;
            FxContextMenu menu = _contextMenuBuilder.Build();
            _contextMenu?.Close();
            _contextMenu = menu;
            _contextMenu.Placement = PlacementMode.Pointer;
            _contextMenu.Open(this);
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[TickChartPeriodView] Open context menu failed: {ex}");
        }
    }

    /// <summary>
    /// Returns false when no service is set or the security has no effective watch-list type.
    /// </summary>
    private async Task<bool> CheckIsInWatchListAsync(Security security) {
        if (_watchListService == null ||
            !WatchListActionHelper.TryGetEffectiveWatchListType(security, out WatchListType watchListType)) {
            return false;
        }

        return await _watchListService.ContainsAsync(security, watchListType);
    }

    private void OnAddRemoveWatchListRequested(bool isAdd) {
        if (!Security.IsNullOrBad(_security)) {
            WatchListActionRequested?.Invoke(_security, isAdd);
        }
    }

    private void OnNoteRequested() {
        NoteRequested?.Invoke();
    }

    private void OnContextMenuClosed() {
        _contextMenu?.Close();
        _contextMenu = null;
    }

    /// <summary>
    /// Pointer movement hands crosshair control back from the keyboard. A drag starts only when
    /// points are hidden or older trades may exist and horizontal movement reaches the threshold. A
    /// zero unit width, which occurs with one rendered point, is treated as 1 so movement still
    /// pans. Otherwise the crosshair follows the pointer unless it is disabled.
    /// </summary>
    private void OnPointerMoved(object? sender, PointerEventArgs e) {
        if (_isDisposed) {
            return;
        }

        PointerPoint point = e.GetCurrentPoint(this);
        Point position = point.Position;
        _keyboardCrosshairAbsoluteIndex = null;
        _lastPointerPosition = position;
        if (
            _pressedPointerPosition is Point pressedPosition &&
            e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
        ) {
            double horizontalDelta = position.X - pressedPosition.X;
            bool canDragViewport = TickChartViewportBuilder.HasHiddenPoints(_viewport) ||
                _hasPotentialOlderHistory;
            if (!_isDragging &&
                canDragViewport &&
                Math.Abs(horizontalDelta) >= DragThreshold) {
                _isDragging = true;
                _toolbarZoomAnchorAbsoluteIndex = null;
                ClearInteraction();
            }

            if (_isDragging) {
                double pointUnitWidth = ResolveTickUnitWidth();
                if (pointUnitWidth <= double.Epsilon) {
                    pointUnitWidth = 1d;
                }
                SetViewportEndExclusive(
                    ResolveDraggedEndExclusive(
                        _dragStartViewportEndExclusive,
                        horizontalDelta,
                        pointUnitWidth
                    ),
                    requestFullHistoryAtStart: true
                );
                e.Handled = true;
                return;
            }
        }

        if (_crosshairMode == CrosshairDisplayMode.Disabled) {
            return;
        }

        if (!_drawingSurface.TryHitTest(position, out TickChartHit hit)) {
            ClearInteraction();
            return;
        }

        SetInteractionHit(hit);
    }

    /// <summary>
    /// Converts horizontal movement into whole points, rounding half away from zero. Moving right
    /// lowers the end and reveals older trades. For example, start 5000, movement 25 and width 10
    /// give 2.5, which rounds to 3, so the result is 4997. Non-finite input or a non-positive width
    /// returns the start unchanged.
    /// </summary>
    internal static int ResolveDraggedEndExclusive(
        int dragStartEndExclusive,
        double horizontalDelta,
        double pointUnitWidth
    ) {
        if (
            !double.IsFinite(horizontalDelta) ||
            !double.IsFinite(pointUnitWidth) ||
            pointUnitWidth <= 0d
        ) {
            return dragStartEndExclusive;
        }

        int pointDelta = (int)Math.Round(
            horizontalDelta / pointUnitWidth,
            MidpointRounding.AwayFromZero
        );
        return dragStartEndExclusive - pointDelta;
    }

    /// <summary>
    /// Always releases the capture. After a drag, the crosshair moves to the release position
    /// unless disabled. Without a drag, a release near the press point inside the plot counts as a
    /// click.
    /// </summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e) {
        if (_pressedPointerPosition == null) {
            return;
        }

        PointerPoint point = e.GetCurrentPoint(this);
        Point pressedPosition = _pressedPointerPosition.Value;
        Point position = point.Position;
        bool wasDragging = _isDragging;
        _pressedPointerPosition = null;
        _isDragging = false;
        e.Pointer.Capture(null);

        if (wasDragging) {
            if (_crosshairMode == CrosshairDisplayMode.Disabled) {
                ClearInteraction();
                e.Handled = true;
                return;
            }

            _lastPointerPosition = position;
            if (_drawingSurface.TryHitTest(position, out TickChartHit hit)) {
                SetInteractionHit(hit);
            } else {
                ClearInteraction();
            }
            e.Handled = true;
            return;
        }

        if (
            Math.Abs(position.X - pressedPosition.X) <= DragThreshold &&
            Math.Abs(position.Y - pressedPosition.Y) <= DragThreshold &&
            _drawingSurface.MainPlotArea.Contains(position)
        ) {
            ToggleCrosshair(position);
            e.Handled = true;
        }
    }

    /// <summary>
    /// When the setting hides the crosshair on click, a click on an active crosshair disables it.
    /// Otherwise the click re-enables tracking and places the crosshair at the clicked point.
    /// </summary>
    internal void ToggleCrosshair(Point position) {
        if (
            _crosshairMode != CrosshairDisplayMode.Disabled &&
            TryGetDisplaySettings(out ChartDisplaySettings? displaySettings) &&
            displaySettings.HideCrosshairOnChartClick
        ) {
            _crosshairMode = CrosshairDisplayMode.Disabled;
            _lastPointerPosition = null;
            ClearInteraction();
            return;
        }

        if (_crosshairMode == CrosshairDisplayMode.Disabled) {
            _crosshairMode = CrosshairDisplayMode.Hidden;
        }

        _lastPointerPosition = position;
        if (_drawingSurface.TryHitTest(position, out TickChartHit hit)) {
            SetInteractionHit(hit);
        } else {
            ClearInteraction();
        }
    }

    internal bool IsCrosshairTrackingEnabled => _crosshairMode != CrosshairDisplayMode.Disabled;

    /// <summary>
    /// Ignores events with no vertical delta or outside the plot. The normalised delta is
    /// subtracted from the zoom level with the pointer as the anchor. Every event goes through the
    /// throttled diagnostic, and the event is marked handled even when the level does not change.
    /// </summary>
    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e) {
        if (_isDisposed || Math.Abs(e.Delta.Y) <= double.Epsilon) {
            return;
        }

        Point anchorPosition = e.GetPosition(this);
        Rect mainPlotArea = ResolveMainPlotArea();
        if (!mainPlotArea.Contains(anchorPosition) || mainPlotArea.Width <= 0d) {
            return;
        }

        long diagnosticTimestamp = Environment.TickCount64;
        double rawWheelDelta = e.Delta.Y;
        double previousZoomLevel = _zoomLevel;
        double appliedWheelDelta = TickChartDisplayPolicy.NormalizeWheelDelta(rawWheelDelta);
        if (Math.Abs(appliedWheelDelta) > double.Epsilon) {
            double targetZoomLevel = _zoomLevel - appliedWheelDelta;
            ApplyZoom(targetZoomLevel, anchorPosition.X, logState: false);
        }
        LogWheelZoomDiagnostic(
            diagnosticTimestamp,
            rawWheelDelta,
            appliedWheelDelta,
            previousZoomLevel
        );

        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        int offset = e.Key switch {
            Key.Left => -1,
            Key.Right => 1,
            _ => 0
        };
        if (offset != 0 && MoveCrosshairBy(offset)) {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Starts from the keyboard index, otherwise the hovered point, otherwise the newest visible
    /// point, and moves one step clamped to the data. Leaving the viewport scrolls it by one point;
    /// scrolling left may fetch the full session. The visible index is computed after the scroll,
    /// and the pointer position is cleared so later refreshes restore the keyboard point.
    /// </summary>
    internal bool MoveCrosshairBy(int offset) {
        if (_viewport.Points.Count == 0 || offset is not (-1 or 1)) {
            return false;
        }

        int? currentAbsoluteIndex = _keyboardCrosshairAbsoluteIndex;
        if (currentAbsoluteIndex == null) {
            currentAbsoluteIndex = _currentHit is { } hit
                ? _viewport.StartIndex + hit.VisibleIndex
                : _viewport.EndExclusive - 1;
        }
        int targetAbsoluteIndex = Math.Clamp(
            currentAbsoluteIndex.Value + offset,
            0,
            _viewport.TotalPointCount - 1
        );
        if (targetAbsoluteIndex < _viewport.StartIndex) {
            SetViewportEndExclusive(_viewport.EndExclusive - 1, requestFullHistoryAtStart: true);
        } else if (targetAbsoluteIndex >= _viewport.EndExclusive) {
            SetViewportEndExclusive(_viewport.EndExclusive + 1);
        }

        int targetVisibleIndex = targetAbsoluteIndex - _viewport.StartIndex;
        if (!_drawingSurface.TryGetHitByVisibleIndex(targetVisibleIndex, out TickChartHit targetHit)) {
            return false;
        }

        _lastPointerPosition = null;
        _keyboardCrosshairAbsoluteIndex = targetAbsoluteIndex;
        SetInteractionHit(targetHit);
        return true;
    }

    /// <summary>
    /// Losing capture, for example to a popup, ends any drag so later moves do not pan.
    /// </summary>
    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) {
        _pressedPointerPosition = null;
        _isDragging = false;
    }

    /// <summary>
    /// Unlike SetSnapshot, the disabled check comes first, so a stale keyboard index cannot bring
    /// back a disabled crosshair.
    /// </summary>
    private void RefreshInteractionAtLastPointer() {
        if (_crosshairMode == CrosshairDisplayMode.Disabled) {
            ClearInteraction();
            return;
        }

        if (TryRestoreKeyboardInteraction()) {
            return;
        }

        if (_lastPointerPosition is { } position && _drawingSurface.TryHitTest(position, out TickChartHit hit)) {
            SetInteractionHit(hit);
            return;
        }

        ClearInteraction();
    }

    /// <summary>
    /// If the keyboard point has scrolled out of view, the index is dropped and the caller falls
    /// back to the pointer.
    /// </summary>
    private bool TryRestoreKeyboardInteraction() {
        if (_keyboardCrosshairAbsoluteIndex is not int absoluteIndex) {
            return false;
        }

        int visibleIndex = absoluteIndex - _viewport.StartIndex;
        if (!_drawingSurface.TryGetHitByVisibleIndex(visibleIndex, out TickChartHit hit)) {
            _keyboardCrosshairAbsoluteIndex = null;
            return false;
        }

        SetInteractionHit(hit);
        return true;
    }

    private void OnPointerExited(object? sender, PointerEventArgs e) {
        ClearPointerInteraction();
    }

    internal void ClearPointerInteraction() {
        _lastPointerPosition = null;
        ClearInteraction();
    }

    /// <summary>
    /// Raised when the hovered data changes, which redraws the interaction layer.
    /// </summary>
    public event EventHandler? InteractionLayerChanged;
    /// <summary>
    /// Raised when the crosshair needs a full redraw: on first appearance, position changes,
    /// clearing, theme or setting changes.
    /// </summary>
    public event EventHandler? CrosshairStateChanged;

    /// <summary>
    /// Draws only while a hit exists, using the plot rectangle from the hit's own layout.
    /// </summary>
    public void RenderInteractionLayer(DrawingContext drawingContext) {
        if (_currentHit is not { } hit) {
            return;
        }

        RenderInteractionPlugins(drawingContext, hit.Layout.MainPlot);
    }

    /// <summary>
    /// Called by the surface for each render layer. Each plugin is clipped to the rectangle it
    /// resolves for itself.
    /// </summary>
    private void RenderRegularPlugins(
        DrawingContext drawingContext,
        Rect mainPlot,
        ChartRenderLayer layer
    ) {
        if (!_pluginHost.HasRegularRenderPluginsIn(layer)) {
            return;
        }

        ChartRenderContext context = new() {
            PlotArea = mainPlot,
            IsMainChart = true,
            SubChartIndex = -1,
            DrawingIndicatorKey = string.Empty
        };
        foreach (IChartPlugin plugin in _pluginHost.GetMainRenderPlugins(layer)) {
            Rect clip = ChartPluginClipResolver.Resolve(plugin, context);
            using DrawingContext.PushedState clipState = drawingContext.PushClip(clip);
            plugin.Render(drawingContext, context);
        }
    }

    /// <summary>
    /// All interaction plugins share one clip to the main plot.
    /// </summary>
    private void RenderInteractionPlugins(DrawingContext drawingContext, Rect mainPlot) {
        if (!_pluginHost.HasInteractionRenderPlugins) {
            return;
        }

        ChartRenderContext context = new() {
            PlotArea = mainPlot,
            IsMainChart = true,
            SubChartIndex = -1,
            DrawingIndicatorKey = string.Empty
        };
        using DrawingContext.PushedState clipState =
            drawingContext.PushClip(mainPlot);
        foreach (IChartPlugin plugin in _pluginHost.GetMainInteractionPlugins()) {
            plugin.Render(drawingContext, context);
        }
    }

    /// <summary>
    /// Does nothing when neither the data nor the screen position changed. Otherwise it makes the
    /// crosshair visible, records the toolbar anchor and raises only the notifications the change
    /// needs; visibility is announced on the first hit.
    /// </summary>
    private void SetInteractionHit(TickChartHit hit) {
        TickChartHit? previousHit = _currentHit;
        (bool dataChanged, bool requiresFullRender) = ResolveInteractionChange(previousHit, hit);
        if (!dataChanged && !requiresFullRender) {
            return;
        }

        bool firstInteraction = previousHit == null;
        _crosshairMode = CrosshairDisplayMode.Visible;
        _currentHit = hit;
        _toolbarZoomAnchorAbsoluteIndex = _viewport.StartIndex + hit.VisibleIndex;
        if (dataChanged) {
            RefreshVolumeTitle(hit.VisibleIndex);
            _pluginHost.DispatchEvent(ChartEventType.CrosshairMoved, new CrosshairMovedEventArgs {
                Position = hit.ScreenPoint,
                HoveredCandleIndex = hit.VisibleIndex,
                CurrentDateTime = hit.Point.Time
            });
        }
        if (firstInteraction) {
            _pluginHost.DispatchEvent(ChartEventType.CrosshairVisibilityChanged, new ChartEventArgs());
        }
        if (requiresFullRender) {
            CrosshairStateChanged?.Invoke(this, EventArgs.Empty);
        }
        if (dataChanged) {
            InteractionLayerChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Data changes on the first hit or when the index or point differs. A full render is needed on
    /// the first hit or when the screen point moves 0.001 or more on either axis, for example the
    /// same point moved by a viewport rebuild.
    /// </summary>
    internal static (bool DataChanged, bool RequiresFullRender) ResolveInteractionChange(
        TickChartHit? previousHit,
        TickChartHit currentHit
    ) {
        bool dataChanged = previousHit is not {} previous ||
                           previous.VisibleIndex != currentHit.VisibleIndex ||
                           previous.Point != currentHit.Point;
        bool requiresFullRender = previousHit is not {} hitStateBeforeMove ||
                                  !ArePointsClose(hitStateBeforeMove.ScreenPoint, currentHit.ScreenPoint);
        return (dataChanged, requiresFullRender);
    }

    private static bool ArePointsClose(Point left, Point right) {
        return Math.Abs(left.X - right.X) < 0.001 &&
               Math.Abs(left.Y - right.Y) < 0.001;
    }

    /// <summary>
    /// A disabled crosshair stays disabled; only a visible one becomes hidden. Notifications and
    /// the volume-title reset happen only when a hit existed.
    /// </summary>
    private void ClearInteraction() {
        _keyboardCrosshairAbsoluteIndex = null;
        if (_crosshairMode == CrosshairDisplayMode.Visible) {
            _crosshairMode = CrosshairDisplayMode.Hidden;
        }

        if (_currentHit == null) {
            return;
        }

        _currentHit = null;
        RefreshVolumeTitle();
        _pluginHost.DispatchEvent(ChartEventType.CrosshairVisibilityChanged, new ChartEventArgs());
        CrosshairStateChanged?.Invoke(this, EventArgs.Empty);
        InteractionLayerChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Can be raised off the UI thread, so it reposts itself. The surface redraws only when the
    /// last-price line settings changed, but the crosshair layer is always notified.
    /// </summary>
    private void OnChartDisplaySettingsChanged() {
        if (_isDisposed) {
            return;
        }

        if (!Dispatcher.UIThread.CheckAccess()) {
            Dispatcher.UIThread.Post(OnChartDisplaySettingsChanged);
            return;
        }

        if (!TryGetDisplaySettings(out ChartDisplaySettings? settings)) {
            return;
        }

        _theme.InvalidateCache();
        if (ApplyPluginDisplaySettings(settings)) {
            _drawingSurface.InvalidateVisual();
        }

        CrosshairStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Settings are available only when the current user's storage identity resolves; the shared
    /// Instance is returned then.
    /// </summary>
    private static bool TryGetDisplaySettings([NotNullWhen(true)] out ChartDisplaySettings? settings) {
        if (!CurrentUserStorageIdentity.TryResolve(out string _)) {
            settings = null;
            return false;
        }

        settings = ChartDisplaySettings.Instance;
        return true;
    }

    /// <summary>
    /// Every plugin that accepts last-price line settings receives them on each call. The return
    /// value reports whether the settings differ from those last applied, using the record struct's
    /// value equality.
    /// </summary>
    private bool ApplyPluginDisplaySettings(ChartDisplaySettings settings) {
        LatestPriceRenderSettings latestPriceSettings = new(
            settings.ShowLastPriceLine,
            settings.LastPriceLineColorKey,
            settings.LastPriceLineOpacity,
            settings.LastPriceLineWidth,
            settings.LastPriceLineDashStyle
        );
        bool changed = _appliedLatestPriceSettings != latestPriceSettings;
        _appliedLatestPriceSettings = latestPriceSettings;
        LastPriceLineSettings lastPriceLineSettings = LastPriceLineSettings.FromDisplaySettings(settings);
        foreach (IChartPlugin plugin in _pluginHost.Plugins) {
            if (plugin is ILastPriceLineConfigurable configurable) {
                configurable.ApplyLastPriceLineSettings(lastPriceLineSettings);
            }
        }

        return changed;
    }

    #region ISinglePanelCrosshairOverlayHost

    bool ISinglePanelCrosshairOverlayHost.IsCrosshairVisible =>
        _crosshairMode == CrosshairDisplayMode.Visible && _currentHit != null;

    Point ISinglePanelCrosshairOverlayHost.CrosshairPosition =>
        _currentHit?.ScreenPoint ?? default;

    /// <summary>
    /// NaN when there is no hit; otherwise the price at the hit's screen Y.
    /// </summary>
    double ISinglePanelCrosshairOverlayHost.CrosshairPrice =>
        _currentHit is { } hit ? _drawingSurface.YToPrice(hit.ScreenPoint.Y) : double.NaN;

    string ISinglePanelCrosshairOverlayHost.CrosshairTimeText =>
        _currentHit?.Point.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;

    Security ISinglePanelCrosshairOverlayHost.CrosshairSecurity => _security;

    Rect ISinglePanelCrosshairOverlayHost.MainPlotArea => _drawingSurface.MainPlotArea;

    IReadOnlyList<Rect> ISinglePanelCrosshairOverlayHost.SubPlotAreas => _subPlotAreas;

    /// <summary>
    /// The left axis rectangle comes from the hit's layout, so it is default when there is no hit.
    /// </summary>
    Rect ISinglePanelCrosshairOverlayHost.LeftAxisArea => _currentHit?.Layout.LeftPriceAxis ?? default;

    Rect ISinglePanelCrosshairOverlayHost.RightAxisArea => _drawingSurface.RightPriceAxisArea;

    Rect ISinglePanelCrosshairOverlayHost.BottomAxisArea => _drawingSurface.TimeAxisArea;

    ChartThemeAdapter ISinglePanelCrosshairOverlayHost.Theme => _theme;

    #endregion

    #region IChartViewContext

    /// <summary>
    /// Plugins see only the rendered points, indexed from 0, so the visible range is always the
    /// whole rendered range.
    /// </summary>
    int IChartViewContext.VisibleStartIndex => 0;
    /// <summary>
    /// -1 when nothing is rendered.
    /// </summary>
    int IChartViewContext.VisibleEndIndex => Math.Max(-1, _drawingSurface.RenderPointCount - 1);
    int IChartViewContext.VisibleCount => _drawingSurface.RenderPointCount;
    double IChartViewContext.CandleWidth => ResolveTickUnitWidth();
    double IChartViewContext.CandleSpacing => 0d;
    double IChartViewContext.CandleUnitWidth => ResolveTickUnitWidth();
    int IChartViewContext.TotalCandleCount => _drawingSurface.RenderPointCount;
    /// <summary>
    /// Plugins work in coordinates relative to the main plot, so the plot's top is subtracted here
    /// and added back in YToPrice.
    /// </summary>
    double IChartViewContext.PriceToY(double price) => _drawingSurface.PriceToY(price) - _drawingSurface.MainPlotArea.Top;
    double IChartViewContext.YToPrice(double y) => _drawingSurface.YToPrice(y + _drawingSurface.MainPlotArea.Top);
    double IChartViewContext.IndexToX(int candleIndex) => _drawingSurface.IndexToX(candleIndex);
    int IChartViewContext.XToIndex(double x) => _drawingSurface.XToIndex(x);
    double IChartViewContext.TimeToX(DateTime time) => _drawingSurface.TimeToX(time);
    DateTime IChartViewContext.XToTime(double x) => _drawingSurface.XToTime(x);
    bool IChartViewContext.ContainsDisplayTime(DateTime time) => _drawingSurface.ContainsDisplayTime(time);
    Rect IChartViewContext.MainPlotArea => _drawingSurface.MainPlotArea;
    IReadOnlyList<Rect> IChartViewContext.SubPlotAreas => _subPlotAreas;
    Rect IChartViewContext.RightAxisArea => _drawingSurface.RightPriceAxisArea;
    IReadOnlyList<Rect> IChartViewContext.SubRightAxisAreas => _subRightAxisAreas;
    Rect IChartViewContext.BottomAxisArea => _drawingSurface.TimeAxisArea;
    double IChartViewContext.TotalChartHeight => Bounds.Height;
    bool IChartViewContext.IsCrosshairVisible =>
        _crosshairMode == CrosshairDisplayMode.Visible && _currentHit != null;
    Point? IChartViewContext.CrosshairPosition =>
        _crosshairMode == CrosshairDisplayMode.Visible
            ? _currentHit?.ScreenPoint
            : null;
    YAxisCoordinateType IChartViewContext.CoordinateType => YAxisCoordinateType.Ordinary;

    #endregion

    /// <summary>
    /// 0 when fewer than two points are rendered, because a width between points is then undefined.
    /// Drag handling replaces it with 1.
    /// </summary>
    private double ResolveTickUnitWidth() {
        return _drawingSurface.RenderPointCount > 1 ? _drawingSurface.PointUnitWidth : 0d;
    }

    /// <summary>
    /// Places plugin overlay controls at the left inset, centred vertically within the title bar
    /// height and never above the top. A control taller than the bar is pinned at 0. The controls
    /// are re-centred whenever their size changes.
    /// </summary>
    private sealed class TickOverlayContainer(Canvas canvas) : IOverlayUIContainer {
        public void AddControl(Control control, OverlayDock dock) {
            // The guard keeps a repeated add from adding the control twice or subscribing the size
            // handler twice.
            if (!canvas.Children.Contains(control)) {
                canvas.Children.Add(control);
                control.SizeChanged += OnOverlayControlSizeChanged;
            }

            PositionTopLeftControl(control);
        }

        public void RemoveControl(Control control) {
            control.SizeChanged -= OnOverlayControlSizeChanged;
            canvas.Children.Remove(control);
        }

        public Canvas GetCanvas() {
            return canvas;
        }

        public void UpdateLayout() {
            foreach (Control control in canvas.Children) {
                PositionTopLeftControl(control);
            }

            canvas.InvalidateArrange();
        }

        private static void OnOverlayControlSizeChanged(object? sender, SizeChangedEventArgs e) {
            if (sender is Control control) {
                PositionTopLeftControl(control, e.NewSize.Height);
            }
        }

        private static void PositionTopLeftControl(Control control) {
            // Measuring with unbounded size yields the control's natural height before it has been
            // arranged.
            control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            PositionTopLeftControl(control, control.DesiredSize.Height);
        }

        private static void PositionTopLeftControl(Control control, double controlHeight) {
            Canvas.SetLeft(control, ChartHelpers.ChromeOuterLeftInset);
            Canvas.SetTop(
                control,
                Math.Max(
                    0d,
                    (ChartHelpers.TitleBarHeight - controlHeight) / 2d
                )
            );
        }
    }

    /// <summary>
    /// Loads the tick plugins by reflection from the component assembly. A missing assembly, type
    /// or method registers nothing without error. Failures thrown by the invoked method arrive
    /// wrapped in a TargetInvocationException, are logged, and leave the view without those
    /// plugins.
    /// </summary>
    private static void SetupTickPlugins(IChartPluginHost pluginHost) {
        try {
            Type? factoryType = ModuleHost.ComponentAssembly?.GetType("GalvaRia.Widgets.Component.Chart.PluginFactory");
            var method = factoryType?.GetMethod("SetupTickPlugins", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            method?.Invoke(null, new object[] { pluginHost });
        } catch (Exception ex) {
            LogHelper.Quote.LogError($"[ComboChartTick] Tick 交互插件加载失败 {ex}");
        }
    }

    Security IChartDataProvider.CurrentSecurity => _security;
    Period IChartDataProvider.CurrentPeriod => Periods.tick;
    /// <summary>
    /// Counts rendered points, not all loaded points.
    /// </summary>
    int IChartDataProvider.ItemCount => _drawingSurface.RenderPointCount;
    int? IChartDataProvider.HoveredIndex => _currentHit?.VisibleIndex;
    /// <summary>
    /// Null when nothing is hovered; otherwise the hovered point's fields for the floating window.
    /// </summary>
    TickFloatWindowData? ITickChartDataProvider.HoveredTick =>
        _currentHit is { } hit
            ? new TickFloatWindowData(
                hit.Point.Time,
                hit.Point.Price,
                hit.Point.Change,
                hit.Point.Volume,
                hit.Point.PositionIncrease,
                hit.Point.OpenCloseText,
                hit.Point.DirectionBrushKey,
                hit.Point.VolumeBrushKey,
                hit.Point.OpenCloseBrushKey)
            : null;

    /// <summary>
    /// Always the newest loaded trade, whatever part of the history is in view.
    /// </summary>
    double? ITickChartDataProvider.LatestPrice =>
        _snapshot.Points.Count == 0
            ? null
            : _snapshot.Points[^1].Price;

    /// <summary>
    /// Uses the hovered point, otherwise the newest visible point, and null for an empty viewport.
    /// </summary>
    ChartPriceSummary? IChartPriceSummaryProvider.DisplayedSummary {
        get {
            TickChartPoint? point = _currentHit?.Point;
            if (point == null && _viewport.Points.Count > 0) {
                point = _viewport.Points[^1];
            }

            return point is { } displayedPoint
                ? new ChartPriceSummary(displayedPoint.Price, displayedPoint.AveragePrice)
                : null;
        }
    }

    double IChartPriceSummaryProvider.ReferencePrice => _titleReferencePrice;

    bool IChartPriceSummaryProvider.IsAverageVisible => true;

    string IChartPriceSummaryProvider.AverageLabel => "均价";

    /// <summary>
    /// Only the price summary feature is offered; every other type yields null.
    /// </summary>
    T? IChartFeatureProviderAccessor.GetFeatureProvider<T>() where T : class {
        if (typeof(T) != typeof(IChartPriceSummaryProvider)) {
            return default;
        }

        return this as T;
    }

    /// <summary>
    /// Everything PrepareHistory builds off the UI thread, applied in one step on the UI thread.
    /// </summary>
    private readonly record struct PreparedTickHistory(
        IReadOnlyList<TickRawPoint> RawPoints,
        IReadOnlySet<DateTime> RawPointTimes,
        TickChartSnapshot Snapshot,
        IReadOnlyDictionary<TickRawPointIdentity, int> OverlapCounts,
        double LastPositionIncrease,
        int ReceivedRowCount,
        int UnavailableVolumePointCount,
        int ZeroVolumePointCount,
        TickHistoryParseDiagnostics ParseDiagnostics
    );

    /// <summary>
    /// Mutable struct, so Record must be called on the variable itself; passing it into
    /// PreparedTickHistory copies the final counts.
    /// </summary>
    private struct TickHistoryParseDiagnostics {
        public int AcceptedCount { get; private set; }
        public int MissingValuesCount { get; private set; }
        public int MissingLatestCount { get; private set; }
        public int InvalidLatestCount { get; private set; }
        public int MissingVolumeCount { get; private set; }
        public int InvalidVolumeCount { get; private set; }
        public int NegativeVolumeCount { get; private set; }
        public int ZeroVolumeCount { get; private set; }

        public readonly int RejectedCount =>
            MissingValuesCount +
            MissingLatestCount +
            InvalidLatestCount +
            MissingVolumeCount +
            InvalidVolumeCount +
            NegativeVolumeCount +
            ZeroVolumeCount;

        /// <summary>
        /// An unknown reason throws. During PrepareHistory this fails the awaited task and ends in
        /// the history request's catch block.
        /// </summary>
        public void Record(TickRawPointRejectionReason rejectionReason) {
            switch (rejectionReason) {
                case TickRawPointRejectionReason.None:
                    AcceptedCount++;
                    break;
                case TickRawPointRejectionReason.MissingValues:
                    MissingValuesCount++;
                    break;
                case TickRawPointRejectionReason.MissingLatest:
                    MissingLatestCount++;
                    break;
                case TickRawPointRejectionReason.InvalidLatest:
                    InvalidLatestCount++;
                    break;
                case TickRawPointRejectionReason.MissingVolume:
                    MissingVolumeCount++;
                    break;
                case TickRawPointRejectionReason.InvalidVolume:
                    InvalidVolumeCount++;
                    break;
                case TickRawPointRejectionReason.NegativeVolume:
                    NegativeVolumeCount++;
                    break;
                case TickRawPointRejectionReason.ZeroVolume:
                    ZeroVolumeCount++;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(rejectionReason), rejectionReason, null);
            }
        }
    }

    /// <summary>
    /// Value-equality key for matching pushed trades to history trades. Equality goes through
    /// double.Equals, which treats NaN as equal to NaN, so trades with unavailable volume still
    /// match.
    /// </summary>
    private readonly record struct TickRawPointIdentity(
        DateTime Time,
        double Price,
        double Volume,
        double PositionIncrease,
        int VolumeClass
    ) {
        public static TickRawPointIdentity Create(TickRawPoint point) {
            return new TickRawPointIdentity(
                point.Time,
                point.Price,
                point.Volume,
                point.PositionIncrease,
                point.VolumeClass
            );
        }
    }

    /// <summary>
    /// A queued push tagged with the session and security it was received for, so
    /// FlushPendingPushes can drop stale batches.
    /// </summary>
    private readonly record struct PendingTickBatch(
        int SessionVersion,
        Security ExpectedSecurity,
        Security ReplySecurity,
        bool MayOverlapInitialHistory,
        IReadOnlyList<TickRawPoint> Points
    );

    /// <summary>
    /// Snapshot of the last-price line settings compared by value to decide whether the surface
    /// must redraw.
    /// </summary>
    private readonly record struct LatestPriceRenderSettings(
        bool IsVisible,
        string BrushKey,
        double Opacity,
        double Width,
        DrawingDashStyle DashStyle
    );
}
