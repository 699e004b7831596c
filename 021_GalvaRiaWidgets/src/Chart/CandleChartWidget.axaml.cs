/*
 * Drives an interactive candlestick chart. It loads a page of historical candles for the current
 * security and period, runs formula indicators over them on a worker thread, applies the results
 * on the UI thread, and then keeps the newest candles fresh from a realtime push subscription.
 * Changing the security, period or price adjustment stops subscriptions, cancels requests and
 * bumps a formula version counter, so results that arrive late are discarded before data is
 * fetched again. Scrolling near the left edge pages in older history, overlay securities are
 * loaded and refreshed alongside the main series, and indicator activation, order and settings are
 * stored in a preference scope and reapplied per market type. Pointer and keyboard input is routed
 * through tunnel handlers to drawing and other plugins, and an AI configuration surface exposes
 * period, drawing and indicator changes.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.AI;
using GalvaRia.Business.CloudWarn;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.Layout;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.Interface;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Util;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.Chart.Controls.Menus;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PeriodParser = GalvaRia.Model.PeriodParser;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// Builds its whole layout in the constructor and owns all feed, indicator, overlay and
    /// drawing-chrome state. The security and Period setters reset that state and fetch new data
    /// only when IsUIStatusReady reports a ready UI.
    /// </summary>
    public class CandleChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
    {
        /// <summary>
        /// Full type name resolved by reflection in ResolveDrawingToolPluginType. The drawing
        /// plugin is created on demand rather than referenced directly, so renaming that type
        /// disables drawing features without a compile error; the failure only shows in the log.
        /// </summary>
        private const string DrawingToolPluginTypeName = "GalvaRia.Widgets.Component.Chart.Drawing.Plugin.DrawingToolPlugin";

        /// <summary>
        /// Lower bound for GetRequiredIndicatorHistoryCount. Every history page asks for at least
        /// this many candles, even when no formula indicator needs more.
        /// </summary>
        private static readonly int HistoryRequestPageSize = ChartHelpers.KDefaultAdditionCount;
        /// <summary>
        /// Theme brush keys handed out in turn to newly added overlay securities, so that each
        /// compared series gets a distinct line colour.
        /// </summary>
        private static readonly string[] OverlayColorKeys =
        {
            "Brush.DataTrendLine",
            "Brush.NewTrend3",
            "Brush.DataAveLine",
            "Brush.NewTrend1",
            "Brush.NewTrend2"
        };
        /// <summary>
        /// Wraps the ever-growing _overlayColorIndex with a modulo. With five keys, index 5 reuses
        /// the first key and index 7 the third. The index must stay non-negative, because a
        /// negative remainder would be an invalid array index.
        /// </summary>
        private static string ResolveOverlayColorKey(int index) => OverlayColorKeys[index % OverlayColorKeys.Length];

        /// <summary>
        /// Static, so every chart instance saves and reads overlay sets through the same
        /// persistence object.
        /// </summary>
        private static readonly OverlayConfigPersistenceService _overlayPersistence = new OverlayConfigPersistenceService();
        /// <summary>
        /// Shared preference store. Every read and write in this class is keyed by
        /// _preferenceScopeId and ChartPreferenceKind.Candle, so two charts with the same scope
        /// share their indicator layout and zoom memory.
        /// </summary>
        private static readonly ChartPreferenceService _preferenceService = ChartPreferenceService.Shared;
        /// <summary>
        /// Starts as "global" and changes only through SetPreferenceScope, which normalizes the
        /// value first.
        /// </summary>
        private string _preferenceScopeId = "global";

        /// <summary>
        /// Switching scope forces a full indicator profile apply, because active indicators, their
        /// order and their overrides all come from the new scope's preference. An identical
        /// normalized scope returns early, so repeated calls do not rebuild runtimes.
        /// </summary>
        public void SetPreferenceScope(string scopeId)
        {
            var normalizedScopeId = ChartPreferenceService.NormalizeScopeId(scopeId);
            if (string.Equals(_preferenceScopeId, normalizedScopeId, StringComparison.Ordinal))
            {
                return;
            }

            _preferenceScopeId = normalizedScopeId;
            InitializeIndicatorBar(force: true);
        }

        /// <summary>
        /// Re-reads the indicator layout of the current scope with a forced profile apply. The
        /// drawing feature UI, when its plugin is registered, then reloads its own preferences.
        /// </summary>
        public void RefreshChartPreferences()
        {
            InitializeIndicatorBar(force: true);
            ResolveDrawingFeatureUi()?.RefreshPreferences();
        }

        #region 构造、初始化

        /// <summary>
        /// Parameterless constructor that resolves the quote core and watch list from the service
        /// locator. The methods below check both fields for null before use, so a missing service
        /// disables data or watch-list actions instead of throwing.
        /// </summary>
        public CandleChartWidget()
            : this(
                ServiceLocator.GetService<IQuoteDataCore>(),
                ServiceLocator.GetService<IWatchListService>())
        {
        }

        #endregion
        #region 字段和属性

        /// <summary>
        /// Minimum distance from the left edge, in candles, inside which OnChartViewPortChanged
        /// starts paging older history. It is only the floor of the threshold; a third of the
        /// visible count or the required indicator history can raise it.
        /// </summary>
        private const int HistoryRequestThresholdCount = 12;
        private const int RealtimeCandleRequestCount = 2;
        /// <summary>
        /// Debounce window for realtime ticks. Pushes that arrive within it are folded into a
        /// single two-candle request by LatestCandleRefreshCoordinator.
        /// </summary>
        private const int RealtimeRefreshDebounceMs = 80;
        /// <summary>
        /// Size and spacing of the quick-warn button placed beside the price axis on the crosshair
        /// row. UpdateCrosshairQuickWarnButtonPosition uses the width and gap to offset it from the
        /// axis, and half the height to centre it on the row.
        /// </summary>
        private const double CrosshairQuickWarnButtonWidth = 20d;
        private const double CrosshairQuickWarnButtonHeight = 19d;
        private const double CrosshairQuickWarnButtonGap = 2d;
        private int _overlayColorIndex;
        /// <summary>
        /// True while LoadAndDisplay and RestoreSavedViewState run. OnChartViewPortChanged returns
        /// early then, so the viewport events raised by restoring a saved zoom are neither saved
        /// back nor allowed to trigger history paging.
        /// </summary>
        private bool _isApplyingSavedViewState;
        private readonly IQuoteDataCore _quoteCore;
        private readonly IWatchListService _watchList;
        private readonly CandleDrawingControl _drawingControl;
        private readonly InteractionOverlay _interactionOverlay;
        private readonly CrosshairOverlay _crosshairOverlay;
        private readonly Canvas _overlayCanvas;
        private readonly Canvas _crosshairActionCanvas;
        private readonly ElementMaskOverlay _overlayUIElement;
        private readonly IndicatorScalablePanel _indicatorBar;
        private readonly IndicatorLibraryView _indicatorSelectorDrawer;
        private readonly FxStackPanel _drawingChromeHost;
        private readonly ChartBottomLeftToolbar _bottomLeftToolbar;
        /// <summary>
        /// At most one settings window exists per chart. OpenIndicatorSettings reuses it, and
        /// OnIndicatorSettingWindowClosed unhooks it and clears this field.
        /// </summary>
        private IndicatorSettingWindow? _indicatorSettingWindow;
        private readonly ChartIndicatorRuntimeFactory _indicatorRuntimeFactory;
        private readonly ChartIndicatorRuntimeHost _indicatorRuntimeHost;
        /// <summary>
        /// Read lazily by the runtime factory through a closure, so a factory set later affects
        /// runtimes created afterwards. Existing runtimes are switched over by
        /// PromoteIndicatorRuntimeToSpecialIfNeeded during the next rebuild.
        /// </summary>
        private ISpecialIndicatorFactory? _specialIndicatorFactory;
        /// <summary>
        /// While true, SaveIndicatorPreference and both order-change entry points do nothing. This
        /// keeps the bulk activate and deactivate steps of a profile apply or id migration from
        /// persisting intermediate layouts.
        /// </summary>
        private bool _isApplyingIndicatorProfile;
        private int _indicatorProfileVersion;
        private Security? _security;
        /// <summary>
        /// Token source of the in-flight main history request. CancelPendingRequest cancels it, and
        /// the request's own finally block clears the field only if no newer request has replaced
        /// it.
        /// </summary>
        private CancellationTokenSource? _requestCts;
        /// <summary>
        /// Tracks the one-shot reference-price request. _referencePushFields is non-null only while
        /// that request runs: realtime pushes record their reference values there, and the request
        /// lays them over its reply so that older snapshot values cannot overwrite newer pushes.
        /// </summary>
        private CancellationTokenSource? _referenceRequestCts;
        private Dictionary<QuoteField, FieldValue>? _referencePushFields;
        /// <summary>
        /// Security whose candles are actually displayed. It is set only after a full load reaches
        /// the UI thread, and it is nulled whenever the security, period or adjustment changes, so
        /// realtime pushes, overlay subscriptions and trade actions wait for fresh data.
        /// </summary>
        private Security? _loadedSecurity;

        private bool _isBottomLeftToolbarEnabled = true;
        private bool _isDrawingToolbarVisible = true;
        /// <summary>
        /// Holds the active runtimes keyed by indicator id, their display order, and unsaved
        /// setting overrides that take precedence over persisted models.
        /// </summary>
        private readonly ChartIndicatorActivationCoordinator _indicatorActivation = new();
        /// <summary>
        /// Preferred display order of main-chart and sub-chart indicators, including inactive ones.
        /// ConfigureCandleIndicatorOrder fills the lists from preference, and
        /// ApplyCandleIndicatorOrder pushes them into runtimes, drawing and headers; empty lists
        /// mean no explicit order.
        /// </summary>
        private readonly List<string> _candleMainIndicatorOrderIds = new();
        private readonly List<string> _candleViceIndicatorOrderIds = new();
        /// <summary>
        /// Last applied normalized market type. ApplyIndicatorMarketType skips the full profile
        /// rebuild when the new value equals this one and the call is not forced.
        /// </summary>
        private string _marketType = ChartIndicatorProfileResolver.DefaultMarketType;
        // Defaults handed in by a host (the combo chart); used once, by the next profile apply,
        // and only when no indicator layout is saved.
        private IReadOnlyCollection<string>? _pendingDefaultActiveIndicatorIds;
        /// <summary>
        /// Indicators permitted by the current profile. Order normalization, the settings window
        /// and the unavailable-indicator sweep in ApplyIndicatorMarketType all compare against this
        /// set.
        /// </summary>
        private HashSet<string> _availableIndicatorIds = new(StringComparer.Ordinal);

        // K线在加载历史数据之前只请求历史字段，避免连接未稳定时被实时推送字段牵连。
        private readonly IReadOnlyList<QuoteField> _baseRequestFields = new[]
        {
            QuoteFields.date_time,
            QuoteFields.open,
            QuoteFields.high,
            QuoteFields.low,
            QuoteFields.close,
            QuoteFields.pre_settlement,
            QuoteFields.prev_close,
            QuoteFields.transaction_volume,
            QuoteFields.position,
            QuoteFields.transaction_amount,
        };

        /// <summary>
        /// Fields subscribed for realtime pushes. Only latest triggers a candle refresh in
        /// OnRealtimePush; the other fields feed reference prices and limit lines.
        /// </summary>
        private readonly IReadOnlyList<QuoteField> _realtimePushFields = new[]
        {
            QuoteFields.latest,
            QuoteFields.prev_close,
            QuoteFields.pre_settlement,
            QuoteFields.open,
            QuoteFields.upperlim,
            QuoteFields.lowerlim,
        };
        private readonly FxButton _crosshairQuickWarnButton;
        /// <summary>
        /// A new menu is built on every click. The previous one is closed first, and Dispose closes
        /// the last one.
        /// </summary>
        private FxContextMenu? _crosshairQuickWarnMenu;
        /// <summary>
        /// Price under the crosshair when the button was last positioned; it is null while the
        /// button is hidden. A click reads it, so the warning uses the price where the button was
        /// shown.
        /// </summary>
        private double? _crosshairQuickWarnPrice;

        private Period _period = Periods.day;
        /// <summary>
        /// Price-adjustment settings copied into every candle request. The constructor replaces
        /// this default with the stored state, and OnRightChanged swaps it and persists the new
        /// value.
        /// </summary>
        private RightArgs _rightArgs = new RightArgs { Status = RightStatus.Exclude };
        /// <summary>
        /// Event-bus subscriptions held so that Dispose can release them.
        /// </summary>
        private IDisposable? _riseTypeSubscription;
        private IDisposable? _indicatorCloudSyncSubscription;

        #endregion
        #region 公共属性
        /// <summary>
        /// The setter's order matters. Editors close and the realtime feed stops before _period
        /// changes, so no late push or request is attributed to the new period. The feed snapshot
        /// is then updated, and the formula version is bumped so in-flight calculations are
        /// discarded. Assigning the current period does nothing.
        /// </summary>
        public Period Period
        {
            get => _period;
            set
            {
                if (_period == value)
                {
                    return;
                }
                CloseDrawingPropertyEditorsForChartContextChange();
                StopRealtimeSubscription();
                ResetRealtimeRefreshState();
                CancelPendingRequest();
                // Unsaved setting previews are tied to the old period's parameters, so they are
                // discarded before the switch.
                _indicatorActivation.ClearOverrides();
                _period = value;
                _indicatorSettingWindow?.UpdatePeriodDisplayName(_period.name);
                // Cleared so that the next load or realtime merge records the last raw candle time
                // from the new period's reply.
                _drawingControl!.DataSource.LastRawCandleTime = DateTime.MinValue;
                UpdateFeedSnapshot(_security, _period);
                UpdateChartAutomationMetadata();
                // Nulled so that realtime handlers and history paging ignore the old candles until
                // RequestCandleDataAsync marks the new data as loaded.
                _loadedSecurity = null;
                ResetLoadedHistoryRequestFields();
                _hasReachedHistoryStart = false;
                InvalidateFormulaCalculations();
                // Forces a full profile apply for the current security, since the available and
                // active indicators are resolved per market type.
                ApplyIndicatorMarketBySecurity(_security);
                _drawingControl!.PluginHost.BroadcastEvent(ChartEventType.PeriodChanged,
                    new PeriodChangedEventArgs() { Period = _period });
                _drawingControl.RefreshLocateHighlight();
                // 周期改变只重取数据，不销毁画布。
                if (IsUIStatusReady())
                {
                    RequestCandleDataAsync();
                }
            }
        }

        /// <summary>
        /// The getter never returns null: an unset security reads as Security.BadSecurity. The
        /// setter saves the outgoing security's overlays before clearing them, so that switching
        /// back lets RestoreSavedOverlaysAsync bring them back.
        /// </summary>
        public Security security
        {
            get => _security ?? Security.BadSecurity;
            set
            {
                if (_security == value)
                    return;

                var previousSecurity = _security;
                var previousOverlays = _candleOverlayCoordinator.GetMetas();
                // Saves only for a real previous security that has at least one overlay. An empty
                // overlay list leaves any earlier saved set for that security untouched.
                if (previousSecurity is not null && !Security.IsNullOrBad(previousSecurity) && previousOverlays.Count > 0)
                {
                    _candleOverlayCoordinator.Save(previousSecurity);
                }
                CloseDrawingPropertyEditorsForChartContextChange();
                StopRealtimeSubscription();
                ResetRealtimeRefreshState();
                CancelPendingRequest();
                _security = value;
                _drawingControl!.DataSource.LastRawCandleTime = DateTime.MinValue;
                UpdateChartAutomationMetadata();
                // The adjustment control is shown only for Shanghai/Shenzhen A shares and B
                // shares; see IsStockRightAdjustmentSecurity.
                _drawingControl.SetRightAdjustmentVisible(IsStockRightAdjustmentSecurity(_security));

                // Overlay candles and title bars belong to the previous security, so they are
                // dropped at once instead of waiting for the reload.
                _candleOverlayCoordinator.ClearData();
                _overlayUIElement.ClearOverlapTitleBars();
                _drawingControl.InvalidateVisual();

                ApplyIndicatorMarketBySecurity(_security);

                UpdateFeedSnapshot(_security, _period);
                _loadedSecurity = null;
                ResetLoadedHistoryRequestFields();
                _hasReachedHistoryStart = false;
                InvalidateFormulaCalculations();
                _drawingControl.PluginHost.BroadcastEvent(ChartEventType.SecurityChanged,
                    new SecurityChangedEventArgs() { Security = _security });
                // 合约切换后，在界面就绪时排队重启数据源。
                if (IsUIStatusReady())
                {
                    // Unlike the Period setter, this posts the restart and re-checks it on the
                    // dispatcher, so a rapid series of switches restarts the feed only for the
                    // last security.
                    QueueSecurityChangedDataFeedRestart(_security, _period);
                }
            }
        }

        /// <summary>
        /// Null or bad securities return false. Only those two stock market groups get the
        /// rights-adjustment control.
        /// </summary>
        private static bool IsStockRightAdjustmentSecurity(Security security)
        {
            if (security == null || Security.IsNullOrBad(security))
                return false;

            return security.Market.IsOneOfShanghaiShenzhenStockA()
                || security.Market.IsOneOfStockB();
        }

        /// <summary>
        /// Publishes an automation name and description built from market:code and the formatted
        /// period. A placeholder text is used while no valid security is set.
        /// </summary>
        private void UpdateChartAutomationMetadata()
        {
            var securityText = _security == null || Security.IsNullOrBad(_security)
                ? "未选择合约"
                : $"{_security.Market}:{_security.Code}";
            GalvaRiaAutomation.SetControl(
                this,
                "K线图 " + securityText,
                "周期 " + PeriodParser.Format(_period) + "，展示 K 线走势、指标、十字线和画线工具",
                AutomationControlType.Custom);
        }
        #endregion
        #region 重写方法
        /// <summary>
        /// Marks the feed active and snapshots the security and period before requesting, because
        /// every realtime and async callback tests IsDataFeedActiveFor against that snapshot. With
        /// no valid security only the flag and snapshot are set.
        /// </summary>
        public override void StartDataFeed()
        {
            SetDataFeedActive(true);
            if (_security == null || Security.IsNullOrBad(_security))
                return;
            RequestCandleDataAsync();
        }

        /// <summary>
        /// K 线的合约/周期切换通过 <c>security</c>/<c>Period</c> 属性 setter 刷新数据，
        /// 尺寸变化时不销毁重建数据源。
        /// </summary>
        protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize) => false;

        /// <summary>
        /// Deactivates the feed first, so any callback already running sees an inactive feed. It
        /// then tears down subscriptions, invalidates pending formula batches and cancels requests.
        /// </summary>
        public override void StopDataFeed()
        {
            SetDataFeedActive(false);
            StopRealtimeSubscription();
            ResetRealtimeRefreshState();
            InvalidateFormulaCalculations();
            CancelPendingRequest();
        }

        /// <summary>
        /// Ignores market-initial notices this widget does not match. Otherwise it resolves the
        /// market type for the current security against the given market and restarts the feed.
        /// </summary>
        public override void MarketInitial(string market)
        {
            if (!IsMatchedMarketInitial(market))
            {
                return;
            }
            ApplyIndicatorMarketType(ChartIndicatorProfileResolver.ResolveCandleMarketType(_security, market));
            RestartDataFeed();
        }

        /// <summary>
        /// Invoked from the shared event bus, possibly off the UI thread, so the overlay redraw is
        /// posted at background priority.
        /// </summary>
        private void OnRiseTypeChanged()
        {
            Dispatcher.UIThread.Post(() => _interactionOverlay?.InvalidateVisual(), DispatcherPriority.Background);
        }
        /// <summary>
        /// Guards RequestMoreHistoryAsync against overlapping page requests; it is reset in that
        /// method's finally block.
        /// </summary>
        private bool _isLoadingHistory;
        /// <summary>
        /// Set when a reply holds fewer rows than requested or nothing older than the first candle.
        /// Paging stays off until a context change or full reload clears it.
        /// </summary>
        private bool _hasReachedHistoryStart;
        /// <summary>
        /// A 0/1 flag toggled with Interlocked.Exchange, so that only one bulk overlay refresh runs
        /// at a time and a second caller returns at once.
        /// </summary>
        private int _overlayCandleRefreshInProgress;

        /// <summary>
        /// Feed state read by push callbacks on pool threads. _isDataFeedActive,
        /// _activeFeedSecurity and _activeFeedPeriod are read and written only under
        /// _feedStateSync.
        /// </summary>
        private bool _isDataFeedActive;
        private Security? _activeFeedSecurity;
        private readonly object _feedStateSync = new();
        private Period _activeFeedPeriod = Periods.day;
        /// <summary>
        /// Key under which the main push job is registered with, and stopped through, _feedScope.
        /// </summary>
        private const string MainCandleFeedKey = "candle:main";
        private readonly WidgetFeedScope _feedScope;
        private readonly object _overlayCandlePushRefreshSync = new();
        /// <summary>
        /// Overlay securities with a push-triggered reload in progress. A push for a security
        /// already in the set is dropped, not queued.
        /// </summary>
        private readonly HashSet<Security> _overlayCandlePushRefreshes = new();
        /// <summary>
        /// The current main push job. TryCaptureRealtimePushContext compares incoming jobs against
        /// it by identity, so pushes from a replaced job are ignored.
        /// </summary>
        private IPushJob<IRealTimePushData>? _realtimePushJob;
        private readonly CandleOverlayCoordinator _candleOverlayCoordinator;
        #endregion
        #region 事件处理
        private readonly LatestCandleRefreshCoordinator _latestCandleRefresh = new();
        /// <summary>
        /// Monotonic counter. Each calculation takes a new version, and ApplyFormulaResults rejects
        /// any batch whose version is no longer the latest. Example: a full load takes version 5,
        /// then an indicator rebuild bumps the counter to 6, so batch 5 is refused and a retry
        /// follows.
        /// </summary>
        private long _formulaCalculationVersion;
        /// <summary>
        /// Serializes engine capture, calculation and result application with the runtime mutations
        /// made through MutateFormulaState, so that engines are not changed mid-calculation.
        /// </summary>
        private readonly object _formulaCalculationSync = new();
        /// <summary>
        /// Plugin setup passed to HistoryTrendWindow when it opens.
        /// </summary>
        private Action<IChartPluginHost>? _trendPluginsSetupAction;
        /// <summary>
        /// Fields the displayed candles were requested with.
        /// EnsureHistoryRequirementsForActiveIndicators reloads when newly active indicators need
        /// fields outside this set.
        /// </summary>
        private HashSet<QuoteField> _loadedHistoryRequestFields = new();
        /// <summary>
        /// Indicator history count in effect at the last full load, compared with the current
        /// requirement to decide whether a reload is needed.
        /// </summary>
        private int _loadedIndicatorHistoryCount;
        /// <summary>
        /// Reserved id under which the editor preview runtime is attached; the preview's title bar
        /// is hidden after attach.
        /// </summary>
        private const string IndicatorEditorPreviewIndicatorId = "__indicator-editor-preview__";
        #endregion
        #region 私有方法
        /// <summary>
        /// The preview runtime is kept outside _indicatorActivation, so it is never saved or listed
        /// as active, but GetRequiredIndicatorHistoryCount still counts its history needs.
        /// </summary>
        private IChartIndicatorRuntime? _indicatorEditorPreviewRuntime;

        /// <summary>
        /// Builds the visual tree in layers inside one Grid: the drawing control at the bottom,
        /// then the interaction overlay, overlay canvas, crosshair overlay and crosshair action
        /// canvas, all placed under a dock of indicator bar and drawing chrome. Each handler
        /// attached here is detached in Dispose.
        /// </summary>
        public CandleChartWidget(IQuoteDataCore quoteCore, IWatchListService watchList)
        {
            _quoteCore = quoteCore;
            _watchList = watchList;
            _feedScope = new WidgetFeedScope(this);
            // The adjustment state is loaded before the drawing control exists, so the control's
            // adjustment type is set from it right after creation.
            _rightArgs = LoadRightAdjustmentState();

            // 初始化 DrawingControl
            _drawingControl = new CandleDrawingControl();
            // The coordinator shares the data source and feed scope, persists through the shared
            // overlay store, and routes overlay push jobs to OnOverlayRealtimePush.
            _candleOverlayCoordinator = new CandleOverlayCoordinator(
                _drawingControl.DataSource,
                _feedScope,
                _overlayPersistence,
                OnOverlayRealtimePush);
            _drawingControl.SetWatchListService(_watchList);
            _drawingControl.SetRightAdjustmentType(ToAdjustmentType(_rightArgs.Status));

            // 订阅图表事件
            _drawingControl.ViewPortChanged += OnChartViewPortChanged;
            _drawingControl.CrosshairIndexChanged += OnCrosshairIndexChanged;
            _drawingControl.CrosshairStateChanged += OnCrosshairStateChanged;

            // 订阅统一事件总线
            _drawingControl.PluginHost.ChartEventReceived += OnChartEventReceived;

            // 初始化交互覆盖层（线条拖拽、绘图等跨插件交互）
            _interactionOverlay = new InteractionOverlay(_drawingControl, _drawingControl);
            _crosshairOverlay = new CrosshairOverlay(_drawingControl);

            // 分层渲染：overlayControl 在下层，InteractionOverlay 在上层
            _interactionOverlay.ZIndex = 2000;
            _crosshairOverlay.ZIndex = 1900;
            _overlayCanvas = new Canvas { ZIndex = 1000 };
            _crosshairActionCanvas = new Canvas
            {
                ZIndex = 1910,
                // 这里只承载右侧气泡，不能盖住同坐标的 K 线图区域，否则浮动指标标题栏会收不到 hover。
            };
            _crosshairQuickWarnButton = new FxButton
            {
                Width = CrosshairQuickWarnButtonWidth,
                Height = CrosshairQuickWarnButtonHeight,
                MinWidth = CrosshairQuickWarnButtonWidth,
                MinHeight = CrosshairQuickWarnButtonHeight,
                Padding = new Thickness(4, 2),
                BorderThickness = new Thickness(0),
                IconSize = 12,
                Variant = GalvaRiaButtonVariant.TextPrimary,
                IconKey = FigmaIconKeys.CommonAddCircle24,
                IconFillColorKey = "Brush.IconSecondary",
                IsVisible = false,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            _crosshairQuickWarnButton.SetBackgroundKey("Brush.SurfaceTertiary");
            // The corner radius is taken from the theme's extra-small radius metric through a
            // callback bound to that metric key.
            _crosshairQuickWarnButton.BindThemeTokens(() =>
            {
                _crosshairQuickWarnButton.CornerRadius = new CornerRadius(
                    Themes.Doubles[ComponentMetricKeys.RadiusXs]);
            }, ComponentMetricKeys.RadiusXs);
            _crosshairQuickWarnButton.Click += OnCrosshairQuickWarnButtonClick;
            _crosshairActionCanvas.Children.Add(_crosshairQuickWarnButton);

            // Both bus subscriptions are kept in fields so that Dispose can release them.
            _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ =>
            {
                OnRiseTypeChanged();
            });
            _indicatorCloudSyncSubscription = GalvaRiaEventBus.Shared.Subscribe<IndicatorCloudSyncChangedEvent>(OnIndicatorCloudSyncChanged);

            // 布局：DrawingControl + InteractionOverlay 叠加
            var chartHost = new Grid();
            chartHost.Children.Add(_drawingControl);
            chartHost.Children.Add(_interactionOverlay);
            
            chartHost.Children.Add(_overlayCanvas);
            chartHost.Children.Add(_crosshairOverlay);
            chartHost.Children.Add(_crosshairActionCanvas);
            // Tunnel routing lets the host see pointer events before child controls. An open
            // drawing settings dialog can therefore swallow them, and plugins can claim presses
            // before the drawing control reacts.
            chartHost.AddHandler(
                InputElement.PointerPressedEvent,
                OnChartHostPointerPressed,
                RoutingStrategies.Tunnel);
            chartHost.AddHandler(
                InputElement.PointerMovedEvent,
                OnChartHostPointerMoved,
                RoutingStrategies.Tunnel);
            chartHost.AddHandler(
                InputElement.PointerReleasedEvent,
                OnChartHostPointerReleased,
                RoutingStrategies.Tunnel);
            chartHost.AddHandler(
                InputElement.PointerExitedEvent,
                OnChartHostPointerExited,
                RoutingStrategies.Tunnel);

            // Created hidden; its chips are populated by the profile apply in
            // InitializeIndicatorBar.
            _indicatorBar = new IndicatorScalablePanel
            {
                Height = IndicatorScalablePanel.DesignBarHeight,
                IsHitTestVisible = true,
                Margin = new Thickness(ChartHelpers.ChromeOuterLeftInset, 0, 0, 0),
                IsVisible = false
            };
            _indicatorBar.IndicatorToggled += OnIndicatorToggled;
            // Entering or moving over the bar hides the crosshair, because the bar sits above the
            // plot and would otherwise leave a stale crosshair.
            _indicatorBar.AddHandler(
                InputElement.PointerEnteredEvent,
                OnIndicatorBarPointerMoved,
                RoutingStrategies.Tunnel);
            _indicatorBar.AddHandler(
                InputElement.PointerMovedEvent,
                OnIndicatorBarPointerMoved,
                RoutingStrategies.Tunnel);

            _indicatorSelectorDrawer = new IndicatorLibraryView(ChartIndicatorRuntimeHost.HasIndicatorSettings);
            _indicatorSelectorDrawer.IndicatorToggled += OnIndicatorToggled;
            _indicatorSelectorDrawer.IndicatorOrderChanged += OnIndicatorOrderChanged;
            _indicatorSelectorDrawer.IndicatorSettingsRequested += OpenIndicatorSettings;
            // Hidden until a drawing plugin registers its UI; see UpdateDrawingChromeVisibility.
            _drawingChromeHost = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(8, ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingSm), 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8,
                IsVisible = false
            };

            var chartLayout = new DockPanel { LastChildFill = true };
            chartLayout.SetBackgroundKey("Brush.SurfaceSecondary");
            // Both bars dock to the top in the order added, and chartHost, added last, fills the
            // remaining space because LastChildFill is true.
            DockPanel.SetDock(_drawingChromeHost, Dock.Top);
            DockPanel.SetDock(_indicatorBar, Dock.Top);
            chartLayout.Children.Add(_indicatorBar);
            chartLayout.Children.Add(_drawingChromeHost);
            chartLayout.Children.Add(chartHost);
            // Registered with handledEventsToo, so Escape still cancels a drawing session even
            // when a child has already marked the key as handled.
            chartLayout.AddHandler(
                InputElement.KeyDownEvent,
                OnChartHostKeyDown,
                RoutingStrategies.Tunnel,
                true);
            chartLayout.AddHandler(
                InputElement.PointerExitedEvent,
                OnWidgetHostPointerExited,
                RoutingStrategies.Tunnel);
            Content = chartLayout;

            // 初始化覆盖层
            _overlayUIElement = new ElementMaskOverlay(
                _drawingControl,
                _overlayCanvas,
                () => _drawingControl.PlotArea,
                screenPosition => _drawingControl.SyncCrosshairFromHeaderPointer(screenPosition));
            _overlayUIElement.Initialize();
            _drawingControl.PluginHost.SetOverlayContainer(_overlayUIElement);
            // Runtimes get the chart, the overlays and the formula lock. MutateFormulaState lets
            // them change engines while bumping the formula version, and the security is read
            // lazily so runtimes always see the current one.
            _indicatorRuntimeHost = new ChartIndicatorRuntimeHost(
                _drawingControl,
                _overlayUIElement,
                MutateFormulaState,
                _formulaCalculationSync,
                OpenIndicatorSettings,
                OnIndicatorToggled,
                () => _security);
            // The special factory is read at each creation, so SetSpecialIndicatorFactory takes
            // effect without recreating this factory.
            _indicatorRuntimeFactory = new ChartIndicatorRuntimeFactory(() => _specialIndicatorFactory);

            // 初始化左下角工具栏覆盖层
            _bottomLeftToolbar = new ChartBottomLeftToolbar();
            _bottomLeftToolbar.IsVisible = false;
            _overlayCanvas.Children.Add(_bottomLeftToolbar);
            _bottomLeftToolbar.SizeChanged += OnBottomLeftToolbarSizeChanged;
            // Every layout pass of the overlay repositions the toolbar and the quick-warn button,
            // since both follow the plot area.
            _overlayUIElement.LayoutUpdated += UpdateBottomLeftToolbarPosition;
            _overlayUIElement.LayoutUpdated += UpdateCrosshairQuickWarnButtonPosition;
            _bottomLeftToolbar.ResetZoomClicked += OnResetZoomClicked;
            _bottomLeftToolbar.ZoomInClicked += OnZoomInClicked;
            _bottomLeftToolbar.ZoomOutClicked += OnZoomOutClicked;
            _bottomLeftToolbar.SettingsClicked += OnChartSettingsRequested;
            UpdateResetZoomButtonState();

            // A forced first profile apply activates the host default, saved or profile indicators
            // before any data loads, so the first RequestCandleDataAsync already includes their
            // fields and history.
            InitializeIndicatorBar(force: true);
            UpdateChartAutomationMetadata();
        }

        #endregion
        #region 公共方法
        /// <summary>
        /// 注册一个图表插件（画线、策略信号等）
        /// </summary>
        public void RegisterPlugin(IChartPlugin plugin)
        {
            _drawingControl!.RegisterPlugin(plugin);
        }

        /// <summary>
        /// 获取插件宿主（用于外部查询/管理插件）
        /// </summary>
        public IChartPluginHost PluginHost => _drawingControl!.PluginHost;

        /// <summary>
        /// 指标选择抽屉视图。
        /// </summary>
        public IndicatorLibraryView IndicatorSelectorView => _indicatorSelectorDrawer;

        public bool IsDrawingToolbarVisible => _isDrawingToolbarVisible;

        public void SetIndicatorBarVisible(bool visible)
        {
            _indicatorBar.IsVisible = false;
            UpdateDrawingChromeVisibility();
        }

        /// <summary>
        /// Handles only Escape, and only when a drawing feature UI exists: it cancels the active
        /// drawing session, restores the arrow cursor and marks the key handled.
        /// </summary>
        private void OnChartHostKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            var drawingFeatureUi = ResolveDrawingFeatureUi();
            if (drawingFeatureUi is null)
            {
                return;
            }

            drawingFeatureUi.CancelActiveSession();
            _drawingControl!.Cursor = new Cursor(StandardCursorType.Arrow);
            e.Handled = true;
        }

        /// <summary>
        /// Showing the toolbar first loads and registers the drawing plugin, so the chrome has a UI
        /// to host. Hiding it only hides the UI; the plugin stays registered.
        /// </summary>
        public void SetDrawingToolbarVisible(bool visible)
        {
            _isDrawingToolbarVisible = visible;
            if (visible)
            {
                EnsureDrawingToolbarChrome();
            }

            ResolveDrawingFeatureUi()?.SetToolbarVisible(visible);
            UpdateDrawingChromeVisibility();
        }

        /// <summary>
        /// The forced profile apply that follows rebuilds the active indicators, which lets ones
        /// the new factory claims be promoted to special runtimes.
        /// </summary>
        public void SetSpecialIndicatorFactory(ISpecialIndicatorFactory factory)
        {
            _specialIndicatorFactory = factory;
            InitializeIndicatorBar(force: true);
        }

        /// <summary>
        /// Stored only; passed to HistoryTrendWindow when a history trend window opens.
        /// </summary>
        public void SetTrendPluginsSetupAction(Action<IChartPluginHost> setupAction)
        {
            _trendPluginsSetupAction = setupAction;
        }

        public void ResetZoom() => OnResetZoomClicked();

        public void ZoomIn() => OnZoomInClicked();

        public void ZoomOut() => OnZoomOutClicked();

        /// <summary>
        /// 设置是否显示左下角工具栏
        /// </summary>
        public void SetBottomLeftToolbarEnabled(bool enabled)
        {
            // Disabling hides the toolbar at once. Enabling does not show it;
            // UpdateHoverChromeVisibility does that the next time the pointer is over the main
            // header or plot.
            _isBottomLeftToolbarEnabled = enabled;
            if (!enabled)
            {
                _bottomLeftToolbar.IsVisible = false;
            }
        }

        /// <summary>
        /// Clears the preview and stops the feed before removing handlers, so no data callback runs
        /// against a half-torn-down chart. Plugins are unregistered, bus subscriptions released and
        /// menus closed; the feed scope is disposed after the base class.
        /// </summary>
        public override void Dispose()
        {
            ClearIndicatorEditorPreview();
            StopDataFeed();
            _indicatorSettingWindow?.Close();
            _indicatorSettingWindow = null;

            // 解除事件订阅，防止悬挂引用
            _drawingControl!.ViewPortChanged -= OnChartViewPortChanged;
            _drawingControl.CrosshairIndexChanged -= OnCrosshairIndexChanged;
            _drawingControl.CrosshairStateChanged -= OnCrosshairStateChanged;
            CloseDrawingPropertyEditorsForChartContextChange();
            _drawingControl.PluginHost.ChartEventReceived -= OnChartEventReceived;
            _drawingControl.PluginHost.UnregisterAll();
            _riseTypeSubscription?.Dispose();
            _indicatorCloudSyncSubscription?.Dispose();

            _indicatorBar.IndicatorToggled -= OnIndicatorToggled;
            _indicatorSelectorDrawer.IndicatorToggled -= OnIndicatorToggled;
            _indicatorSelectorDrawer.IndicatorOrderChanged -= OnIndicatorOrderChanged;
            _indicatorSelectorDrawer.IndicatorSettingsRequested -= OpenIndicatorSettings;
            _bottomLeftToolbar.SizeChanged -= OnBottomLeftToolbarSizeChanged;
            _overlayUIElement.LayoutUpdated -= UpdateBottomLeftToolbarPosition;
            _overlayUIElement.LayoutUpdated -= UpdateCrosshairQuickWarnButtonPosition;
            _bottomLeftToolbar.ResetZoomClicked -= OnResetZoomClicked;
            _bottomLeftToolbar.ZoomInClicked -= OnZoomInClicked;
            _bottomLeftToolbar.ZoomOutClicked -= OnZoomOutClicked;
            _bottomLeftToolbar.SettingsClicked -= OnChartSettingsRequested;
            _crosshairQuickWarnButton.Click -= OnCrosshairQuickWarnButtonClick;
            _crosshairQuickWarnMenu?.Close();
            _crosshairQuickWarnMenu = null;

            base.Dispose();
            _feedScope.Dispose();
        }
        #endregion
        #region 处理方法

        #region 使用AI进行配置
        public string WidgetTypeKey => "CandleChart";

        /// <summary>
        /// Registers the drawing plugin if needed, so that the state can include its drawing
        /// fragment. The supported keys and periods are fixed literals that must be kept in step
        /// with TryApplyAIConfig and PeriodParser by hand.
        /// </summary>
        public string GetAIStateJson()
        {
            EnsureDrawingPluginRegistered();

            var state = new
            {
                widgetType = WidgetTypeKey,
                currentPeriod = PeriodParser.Format(_period),
                securityCode = _security?.Code.ToString(),
                securityMarket = _security?.Market.ToString(),
                supportedConfigKeys = new[] { "period", "drawing.list", "drawing.add", "drawing.remove", "drawing.clear", "drawing.toggle-visibility", "indicator.add", "indicator.remove" },
                supportedPeriods = new[] { "1m", "3m", "5m", "15m", "30m", "60m", "1d", "1w", "1mo" },
                drawing = (object?)ResolveDrawingAIAdapter()?.BuildAIStateFragment(),
                indicators = _drawingControl.GetActiveMainIndicatorIds(),
                supportedIndicators = AIIndicatorConfigHelper.CandleAliases,
            };
            return GalvaRia.Util.JsonHelper.SerializeObjectByModel(state);
        }

        /// <summary>
        /// Keys are matched case-insensitively in this order: period, then the drawing. prefix,
        /// then indicator keys. A period value is assigned through the Period setter, so the usual
        /// reset and reload follow. Unknown keys return false with a message listing the supported
        /// groups.
        /// </summary>
        public bool TryApplyAIConfig(string key, string value, out string message)
        {
            if (string.Equals(key, "period", StringComparison.OrdinalIgnoreCase))
            {
                var period = PeriodParser.Parse(value);
                Period = period;
                message = $"K线图周期已切换为 {PeriodParser.Format(period)}";
                return true;
            }

            if (key.StartsWith("drawing.", StringComparison.OrdinalIgnoreCase))
            {
                EnsureDrawingPluginRegistered();

                var adapter = ResolveDrawingAIAdapter();
                if (adapter is null)
                {
                    message = "画线插件尚未就绪，请稍后重试";
                    return false;
                }

                // A full refresh runs only when the drawing adapter reports success.
                var success = adapter.TryApplyAIConfig(key, value, out message);
                if (success)
                {
                    _drawingControl.RequestFullRefresh();
                }
                return success;
            }

            if (AIIndicatorConfigHelper.IsIndicatorConfigKey(key))
            {
                return TryApplyIndicatorAIConfig(key, value, out message);
            }

            message = $"不支持的配置项 \"{key}\"，CandleChart 当前支持：period、drawing.*、indicator.*";
            return false;
        }

        /// <summary>
        /// Adding an indicator that is already active counts as success; removing one that is
        /// inactive counts as failure. After ActivateIndicator the active state is checked again,
        /// because activation can fail without throwing.
        /// </summary>
        private bool TryApplyIndicatorAIConfig(string key, string alias, out string message)
        {
            var indicatorId = AIIndicatorConfigHelper.ResolveCandleIndicatorId(alias);
            if (indicatorId is null)
            {
                message = $"不支持的指标 \"{alias}\"，CandleChart 支持：{string.Join("/", AIIndicatorConfigHelper.CandleAliases)}";
                return false;
            }

            if (string.Equals(key, "indicator.add", StringComparison.OrdinalIgnoreCase))
            {
                if (IsIndicatorActive(indicatorId))
                {
                    message = $"指标 {alias} 已经在图上";
                    return true;
                }

                ActivateIndicator(indicatorId);
                var isActive = IsIndicatorActive(indicatorId);
                message = isActive ? $"已添加指标 {alias}" : $"添加指标 {alias} 失败";
                return isActive;
            }

            if (string.Equals(key, "indicator.remove", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsIndicatorActive(indicatorId))
                {
                    message = $"指标 {alias} 当前不在图上";
                    return false;
                }

                DeactivateIndicator(indicatorId);
                message = $"已移除指标 {alias}";
                return true;
            }

            message = $"不支持的指标配置项 \"{key}\"";
            return false;
        }

        /// <summary>
        /// Returns the registered drawing plugin when it also implements the AI adapter interface,
        /// else null.
        /// </summary>
        private IAIDrawingConfigAdapter? ResolveDrawingAIAdapter()
        {
            return _drawingControl.PluginHost.GetPlugin(ChartPluginType.DrawLine) as IAIDrawingConfigAdapter;
        }
        #endregion

        /// <summary>
        /// Captures the target security and period and drops the restart if either has changed, or
        /// the UI is no longer ready, by the time the background callback runs. Example: switching
        /// to A then B quickly posts two callbacks; A's sees _security == B and returns, so only B
        /// restarts.
        /// </summary>
        private void QueueSecurityChangedDataFeedRestart(Security targetSecurity, Period targetPeriod)
        {
            if (targetSecurity == null || Security.IsNullOrBad(targetSecurity))
                return;

            Dispatcher.UIThread.Post(() =>
            {
                if (_security != targetSecurity || _period != targetPeriod || !IsUIStatusReady())
                    return;

                RestartDataFeed();
            }, DispatcherPriority.Background);
        }

        #region 实时数据推送
        /// <summary>
        /// Subscribes only when the feed is active for this security and period, its candles are
        /// loaded, and no main job exists yet, so calling this after each load is harmless. The job
        /// is kept only if the feed scope accepts it under the main feed key.
        /// </summary>
        private void EnsureRealtimeSubscription(Security security)
        {
            if (!IsDataFeedActiveFor(security, _period) || Security.IsNullOrBad(security))
                return;

            if (_loadedSecurity != security || _realtimePushJob != null)
                return;

            try
            {
                if (_quoteCore == null)
                    return;

                var pushJob = _quoteCore.SubscribeRealtimeV2(security, _realtimePushFields);
                if (_feedScope.TryRegisterPushJob(MainCandleFeedKey, security, pushJob, OnRealtimePush))
                {
                    _realtimePushJob = pushJob;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Chart EnsureRealtimeSubscription failed: {ex}");
            }
        }

        /// <summary>
        /// Overlay subscriptions are stopped on every call, even when no main job exists.
        /// _realtimePushJob is cleared in finally, so a failed stop still allows a fresh
        /// subscription later.
        /// </summary>
        private void StopRealtimeSubscription()
        {
            StopAllOverlayRealtimeSubscriptions();
            if (_realtimePushJob == null)
                return;

            try
            {
                _feedScope.Stop(MainCandleFeedKey);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Chart StopRealtimeSubscription failed: {ex}");
            }
            finally
            {
                _realtimePushJob = null;
            }
        }

        /// <summary>
        /// Requires the main security to be loaded with an active feed and the overlay to be
        /// present, and skips overlays already subscribed. If subscribing throws after the job was
        /// created, the handler is detached and the job stopped, with cleanup errors swallowed so
        /// that the original error is the one logged.
        /// </summary>
        private void EnsureOverlayRealtimeSubscription(Security overlaySecurity)
        {
            var ownerSecurity = _loadedSecurity;
            var ownerPeriod = _period;
            if (ownerSecurity == null || Security.IsNullOrBad(ownerSecurity) || !IsDataFeedActiveFor(ownerSecurity, ownerPeriod))
                return;

            if (!IsCandleOverlayActive(overlaySecurity))
                return;

            if (_candleOverlayCoordinator.HasSubscription(overlaySecurity))
                return;

            IPushJob<IRealTimePushData>? pushJob = null;
            try
            {
                if (_quoteCore == null)
                    return;

                pushJob = _quoteCore.SubscribeRealtimeV2(overlaySecurity, _realtimePushFields);
                _candleOverlayCoordinator.TryRegisterSubscription(overlaySecurity, pushJob);
            }
            catch (Exception ex)
            {
                try
                {
                    if (pushJob != null)
                    {
                        pushJob.Pushed -= OnOverlayRealtimePush;
                        pushJob.Stop();
                    }
                }
                catch
                {
                }

                LogHelper.Quote.LogError($"Chart EnsureOverlayRealtimeSubscription failed: {ex}");
            }
        }

        private void StopOverlayRealtimeSubscription(Security overlaySecurity)
        {
            try
            {
                _candleOverlayCoordinator.StopSubscription(overlaySecurity);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Chart StopOverlayRealtimeSubscription failed: {ex}");
            }
        }

        private void StopAllOverlayRealtimeSubscriptions()
        {
            try
            {
                _candleOverlayCoordinator.StopAllSubscriptions();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Chart StopAllOverlayRealtimeSubscriptions failed: {ex}");
            }
        }

        /// <summary>
        /// Records the flag together with the current security and period, so a later
        /// IsDataFeedActiveFor matches only that pair.
        /// </summary>
        private void SetDataFeedActive(bool isActive)
        {
            lock (_feedStateSync)
            {
                _isDataFeedActive = isActive;
                _activeFeedSecurity = _security;
                _activeFeedPeriod = _period;
            }
        }

        /// <summary>
        /// Leaves the active flag as is and replaces only the snapshot, so in-flight work for the
        /// old pair fails its next IsDataFeedActiveFor check.
        /// </summary>
        private void UpdateFeedSnapshot(Security? security, Period period)
        {
            lock (_feedStateSync)
            {
                _activeFeedSecurity = security;
                _activeFeedPeriod = period;
            }
        }

        /// <summary>
        /// True only while the feed is active and the snapshot matches both the security and the
        /// period. Async continuations call it after their awaits to drop work that has gone stale.
        /// </summary>
        private bool IsDataFeedActiveFor(Security security, Period period)
        {
            lock (_feedStateSync)
            {
                return _isDataFeedActive && _activeFeedSecurity == security && _activeFeedPeriod == period;
            }
        }

        /// <summary>
        /// Reads the snapshot atomically. It rejects pushes from any job but the current main one,
        /// as well as pushes arriving while the feed is inactive or the snapshot security is bad;
        /// on rejection the security out-value is BadSecurity.
        /// </summary>
        private bool TryCaptureRealtimePushContext(
            IPushJob<IRealTimePushData> pushJob,
            out Security security,
            out Period period)
        {
            lock (_feedStateSync)
            {
                if (!_isDataFeedActive || _realtimePushJob != pushJob
                    || _activeFeedSecurity == null || Security.IsNullOrBad(_activeFeedSecurity))
                {
                    security = Security.BadSecurity;
                    period = _activeFeedPeriod;
                    return false;
                }

                security = _activeFeedSecurity;
                period = _activeFeedPeriod;
                return true;
            }
        }

        private void ResetRealtimeRefreshState()
        {
            _latestCandleRefresh.Reset();
        }

        /// <summary>
        /// Reference-price fields, requested once after a load and merged from pushes. They update
        /// the pre-close, display reference and limit prices, not the candles.
        /// </summary>
        private static readonly QuoteField[] CandleReferenceFields =
        [
            QuoteFields.prev_close,
            QuoteFields.pre_settlement,
            QuoteFields.open,
            QuoteFields.upperlim,
            QuoteFields.lowerlim,
        ];

        /// <summary>
        /// Runs on the push thread. Reference fields are converted here and applied on the UI
        /// thread after checking that the job and feed are still current. Only a latest price
        /// schedules a candle refresh, so a push carrying only limit prices redraws the reference
        /// lines without refetching candles.
        /// </summary>
        private void OnRealtimePush(IPushJob<IRealTimePushData> pushJob, IRealTimePushData pushData)
        {
            if (!TryCaptureRealtimePushContext(pushJob, out var security, out var period))
                return;
            if (_loadedSecurity != security)
                return;

            var fieldValues = pushData.FindDataBySecurity(security);
            if (fieldValues is null)
            {
                return;
            }

            if (fieldValues.ContainsKey(QuoteFields.upperlim) || fieldValues.ContainsKey(QuoteFields.lowerlim)
                || fieldValues.ContainsKey(QuoteFields.prev_close) || fieldValues.ContainsKey(QuoteFields.pre_settlement)
                || fieldValues.ContainsKey(QuoteFields.open))
            {
                var referenceFields = fieldValues.ConvertToFieldValueDic();
                Dispatcher.UIThread.Post(() =>
                {
                    if (_realtimePushJob != pushJob || !IsDataFeedActiveFor(security, period))
                        return;

                    // Records each valid pushed value while a reference request is in flight, so
                    // that the request's slower reply cannot overwrite it.
                    if (_referencePushFields is not null)
                    {
                        foreach (var field in CandleReferenceFields)
                        {
                            if (referenceFields.TryGetValue(field, out var value)
                                && !value.IsBad && double.IsFinite(value.ValueAsDouble()))
                            {
                                _referencePushFields[field] = value;
                            }
                        }
                    }

                    // Redraws fully only when one of the four reference values actually changed.
                    if (ApplyCandleReferenceFields(_drawingControl.DataSource, security, referenceFields))
                    {
                        _drawingControl.RequestFullRefresh();
                    }
                });
            }

            // 行情价才是图表实时刷新；涨跌停、昨收和开盘价保持独立，避免参考价更新触发无谓 K 线刷新。
            if (fieldValues.ContainsKey(QuoteFields.latest))
            {
                ScheduleLatestCandleRefresh(security, period);
            }
        }

        /// <summary>
        /// Ignores jobs the coordinator does not map to an overlay, and pushes without a latest
        /// price. On the UI thread it checks that the main feed and the overlay are still active,
        /// then starts a reload of that overlay's candles without awaiting it.
        /// </summary>
        private void OnOverlayRealtimePush(IPushJob<IRealTimePushData> pushJob, IRealTimePushData pushData)
        {
            if (!TryResolveOverlayRealtimePushSecurity(pushJob, out var overlaySecurity))
                return;

            if (!IsLatestPricePush(pushData, overlaySecurity))
                return;

            Dispatcher.UIThread.Post(() =>
            {
                var ownerSecurity = _loadedSecurity;
                var ownerPeriod = _period;
                if (ownerSecurity == null || Security.IsNullOrBad(ownerSecurity)
                    || !IsDataFeedActiveFor(ownerSecurity, ownerPeriod))
                {
                    return;
                }

                if (!IsCandleOverlayActive(overlaySecurity))
                    return;

                _ = RefreshOverlayCandleFromPushAsync(ownerSecurity, ownerPeriod, overlaySecurity);
            });
        }

        private bool TryResolveOverlayRealtimePushSecurity(
            IPushJob<IRealTimePushData> pushJob,
            out Security overlaySecurity)
        {
            return _candleOverlayCoordinator.TryResolveSubscription(pushJob, out overlaySecurity);
        }

        /// <summary>
        /// At most one push-driven reload per overlay security runs at a time; pushes arriving
        /// meanwhile are dropped. The overlay's current colour key is reused, and
        /// requireExistingOverlay keeps the reload from re-adding an overlay removed in the
        /// meantime.
        /// </summary>
        private async Task RefreshOverlayCandleFromPushAsync(Security ownerSecurity, Period ownerPeriod, Security overlaySecurity)
        {
            if (!TryBeginOverlayCandlePushRefresh(overlaySecurity))
                return;

            try
            {
                var overlayEntry = _candleOverlayCoordinator.GetMetas()
                    .FirstOrDefault(x => x.Security == overlaySecurity);
                // Nothing is reloaded when the overlay is no longer listed or the main feed has
                // moved on.
                if (overlayEntry.Security is null || !IsDataFeedActiveFor(ownerSecurity, ownerPeriod))
                    return;

                await LoadOverlayCandleDataAsync(overlaySecurity, ownerPeriod, overlayEntry.ColorKey, requireExistingOverlay: true);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Chart RefreshOverlayCandleFromPush failed: {ex}");
            }
            finally
            {
                EndOverlayCandlePushRefresh(overlaySecurity);
            }
        }

        /// <summary>
        /// HashSet.Add returns false when the security is already present, which is what rejects a
        /// concurrent reload.
        /// </summary>
        private bool TryBeginOverlayCandlePushRefresh(Security overlaySecurity)
        {
            lock (_overlayCandlePushRefreshSync)
            {
                return _overlayCandlePushRefreshes.Add(overlaySecurity);
            }
        }

        private void EndOverlayCandlePushRefresh(Security overlaySecurity)
        {
            lock (_overlayCandlePushRefreshSync)
            {
                _overlayCandlePushRefreshes.Remove(overlaySecurity);
            }
        }

        /// <summary>
        /// Starts the loop only if none is running. Otherwise the pending flag set inside
        /// TryStartLoop makes the running loop do one more pass.
        /// </summary>
        private void ScheduleLatestCandleRefresh(Security security, Period period)
        {
            if (_latestCandleRefresh.TryStartLoop())
                _ = ProcessLatestCandleRefreshLoopAsync(security, period);
        }

        /// <summary>
        /// Each pass waits for the debounce, clears the pending flag, then fetches. A push during
        /// the fetch sets the flag again, so the loop repeats; it ends when no push arrived or the
        /// feed no longer matches. Example: ten ticks within 80 ms cause one request, and one more
        /// tick during that request causes exactly one more.
        /// </summary>
        private async Task ProcessLatestCandleRefreshLoopAsync(Security security, Period period)
        {
            do
            {
                // 短延迟合并同一根未收盘 K 线的高频实时价，避免每个 tick 都全量重算历史数据。
                await Task.Delay(RealtimeRefreshDebounceMs);
                _latestCandleRefresh.BeginIteration();
                await RequestLatestCandlesAsync(security, period);
            }
            while (_latestCandleRefresh.CompleteIteration(IsDataFeedActiveFor(security, period)));
        }

        /// <summary>
        /// Merges the newest candles, recomputes indicators incrementally from the first changed
        /// index, applies results to the two most recent candles on the UI thread, then refreshes
        /// supplemental data. Errors are logged and swallowed, so the debounce loop keeps running.
        /// </summary>
        private async Task RequestLatestCandlesAsync(Security security, Period period)
        {
            try
            {
                var workload = await BuildLatestCandleRefreshWorkloadAsync(security, period);
                if (workload is null)
                {
                    return;
                }

                var formulaBatch = await CalculateFormulaResultsAsync(
                    workload.Snapshot, workload.ChangedStartIndex, workload.Token, useIncremental: true);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (workload.Token.IsCancellationRequested || !IsDataFeedActiveFor(security, period))
                    {
                        return;
                    }

                    ApplyFormulaResults(formulaBatch, isRealtime: true, recentCandleCount: 2);
                    RefreshAllTitleBarLines();
                });

                // 指标重算完成后纳入后续主图/指标绘制。
                await RefreshSupplementalIndicatorDataAsync(security, workload.Snapshot, workload.Token);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Chart RequestLatestCandles failed: {ex}");
            }
        }

        /// <summary>
        /// Requests two candles with end time "0", the same history fields and a copy of the
        /// adjustment, merges them into the data source on the UI thread, and returns a full
        /// snapshot with the first changed index. It returns null when the feed moved on, the reply
        /// is empty, or the merge changed nothing, so an unchanged tick costs no formula work.
        /// </summary>
        private async Task<LatestCandleRefreshWorkload?> BuildLatestCandleRefreshWorkloadAsync(
            Security security, Period period)
        {
            if (_quoteCore == null)
                return null;

            var token = CancellationToken.None;
            await ChartTimeAxisPreparationService.EnsureTimeAxisReadyAsync(_quoteCore, security, token);
            if (!IsDataFeedActiveFor(security, period))
                return null;

            var rightArgs = CloneCurrentRightArgs();
            var requestFields = BuildHistoryRequestFields();

            var reply = await _quoteCore.RequestCandleV2(
                security, period, 2, "0", requestFields, rightArgs);

            if (token.IsCancellationRequested || !IsDataFeedActiveFor(security, period))
                return null;

            var candles = ConvertReplyToCandles(reply, security, period, out var rawLastCandleTime);
            if (candles.Count == 0)
                return null;

            // Starts as the reply candles but is replaced in the UI callback: emptied when nothing
            // changed, or set to the whole data source so that engines see the full history.
            var snapshot = candles;
            var changedStartIndex = 0;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (token.IsCancellationRequested || !IsDataFeedActiveFor(security, period))
                    return;

                // Security, period and raw last time are set before OnRealtimeUpdate, so the merge
                // runs against the current context.
                _drawingControl.DataSource.Security = security;
                _drawingControl.DataSource.Period = period;
                _drawingControl.DataSource.LastRawCandleTime = rawLastCandleTime;

                var changedRange = _drawingControl.OnRealtimeUpdate(candles);
                if (!changedRange.HasChanges)
                {
                    snapshot = [];
                    return;
                }

                changedStartIndex = changedRange.ChangedStartIndex;
                snapshot = _drawingControl.DataSource.Candles.ToList();
            });

            return snapshot.Count == 0
                ? null
                : new LatestCandleRefreshWorkload(token, snapshot, changedStartIndex);
        }

        /// <summary>
        /// Copies finite, non-bad pre-close and limit prices into the source, and a display
        /// reference price only when it is finite and positive; missing or bad fields keep the old
        /// values. Returns true when any of the four changed. Example: a push with only an upper
        /// limit of 11.0, where the source held 10.9, updates that one value and returns true.
        /// </summary>
        internal static bool ApplyCandleReferenceFields(
            CandleDataSource source, Security security, Dictionary<QuoteField, FieldValue> fields)
        {
            var oldPreClose = source.PreClose;
            var oldDisplayReferencePrice = source.DisplayReferencePrice;
            var oldUpperLimit = source.UpperLimit;
            var oldLowerLimit = source.LowerLimit;

            if (fields.TryGetValue(QuoteFields.prev_close, out var preClose)
                && !preClose.IsBad && double.IsFinite(preClose.ValueAsDouble()))
            {
                source.PreClose = preClose.ValueAsDouble();
            }

            // The resolver chooses the display reference from the given fields for this security,
            // so that reference can differ by market.
            var displayReferencePrice = RiseFallReferenceResolver.GetDisplayReferencePrice(security, fields);
            if (double.IsFinite(displayReferencePrice) && displayReferencePrice > 0)
            {
                source.DisplayReferencePrice = displayReferencePrice;
            }

            if (fields.TryGetValue(QuoteFields.upperlim, out var upperLimit)
                && !upperLimit.IsBad && double.IsFinite(upperLimit.ValueAsDouble()))
            {
                source.UpperLimit = upperLimit.ValueAsDouble();
            }

            if (fields.TryGetValue(QuoteFields.lowerlim, out var lowerLimit)
                && !lowerLimit.IsBad && double.IsFinite(lowerLimit.ValueAsDouble()))
            {
                source.LowerLimit = lowerLimit.ValueAsDouble();
            }

            // Equals is used rather than ==, so a value that stays NaN counts as unchanged instead
            // of forcing a redraw.
            return !oldPreClose.Equals(source.PreClose)
                || !oldDisplayReferencePrice.Equals(source.DisplayReferencePrice)
                || !oldUpperLimit.Equals(source.UpperLimit)
                || !oldLowerLimit.Equals(source.LowerLimit);
        }

        /// <summary>
        /// Detects a latest price in a push for the given security; a push without data for that
        /// security returns false.
        /// </summary>
        private static bool IsLatestPricePush(IRealTimePushData pushData, Security security)
        {
            var fieldValues = pushData.FindDataBySecurity(security);
            if (fieldValues == null)
            {
                return false;
            }

            return fieldValues.ContainsKey(QuoteFields.latest);
        }
        #endregion

        #region 数据转换
        /// <summary>
        /// Skips rows with no valid time or no close. Missing open, high and low fall back to the
        /// close, and volume-like fields fall back to zero. Each time is normalized against the
        /// previous row's normalized time (the first row sees DateTime.MaxValue), and the list is
        /// sorted ascending at the end. rawLastCandleTime is the largest unnormalized time, or
        /// MinValue when no row converted.
        /// </summary>
        internal static List<CandleItem> ConvertReplyToCandles(ICandleReplyData? reply, Security security, Period period, out DateTime rawLastCandleTime)
        {
            var candles = new List<CandleItem>();
            rawLastCandleTime = DateTime.MinValue;

            if (reply?.data == null || reply.data.Count == 0)
                return candles;

            var preTime = DateTime.MaxValue;
            var dataCount = reply.data.Count;
            for (var i = 0; i < dataCount; i++)
            {
                var item = reply.data[i];
                
                if (!TryGetFieldValue(item, QuoteFields.date_time, out var fv))
                    continue;

                var time = ParseCandleTime(fv);
                if (time == DateTime.MinValue)
                    continue;

                // Whether this row counts as the last one depends on its raw index, so a skipped
                // final row still shifts which candle gets normalized; see NormalizeCandleTime.
                var normalizedTime = NormalizeCandleTime(security, period, time, preTime, i == dataCount - 1, dataCount);
                preTime = normalizedTime;

                var close = GetDouble(item, QuoteFields.close);
                if (double.IsNaN(close))
                    continue;

                var open = GetDoubleOrFallback(item, QuoteFields.open, close);
                var high = GetDoubleOrFallback(item, QuoteFields.high, close);
                var low = GetDoubleOrFallback(item, QuoteFields.low, close);
                var volume = GetDoubleOrFallback(item, QuoteFields.transaction_volume, 0);
                var openInterest = GetDoubleOrFallback(item, QuoteFields.position, 0);
                var amount = GetDoubleOrFallback(item, QuoteFields.transaction_amount, 0);
                var qzxcjl = GetDoubleOrFallback(item, QuoteFields.QZXCJL, 0);
                var extraValues = BuildCandleExtraValues(item);

                candles.Add(new CandleItem(normalizedTime, open, high, low, close, volume, openInterest, amount, qzxcjl, extraValues));

                // 记录原始最后一根K线时间
                if (time > rawLastCandleTime)
                    rawLastCandleTime = time;
            }

            // 按时间升序，防止原始数据未排序导致绘图错乱
            candles.Sort((a, b) => a.Time.CompareTo(b.Time));

            return candles;
        }

        /// <summary>
        /// Collects the finite values of the listed fields keyed by field id. The dictionary is
        /// created only when at least one of those fields is present, so a row carrying none of
        /// them yields null.
        /// </summary>
        internal static Dictionary<uint, double> BuildCandleExtraValues(Dictionary<QuoteField, FieldValue> item)
        {
            Dictionary<uint, double>? values = null;
            AddExtraValue(item, QuoteFields.BIGBUYMONEY1, ref values);
            AddExtraValue(item, QuoteFields.BIGSELLMONEY1, ref values);
            AddExtraValue(item, QuoteFields.BIGBUYMONEY2, ref values);
            AddExtraValue(item, QuoteFields.BIGSELLMONEY2, ref values);
            AddExtraValue(item, QuoteFields.P_BIGBUYMONEY1, ref values);
            AddExtraValue(item, QuoteFields.P_BIGSELLMONEY1, ref values);
            AddExtraValue(item, QuoteFields.P_BIGBUYMONEY2, ref values);
            AddExtraValue(item, QuoteFields.P_BIGSELLMONEY2, ref values);
            AddExtraValue(item, QuoteFields.pre_settlement, ref values);
            AddExtraValue(item, QuoteFields.prev_close, ref values);
            return values!;
        }

        /// <summary>
        /// NaN and infinite values are skipped, and the dictionary is allocated lazily on the first
        /// accepted value.
        /// </summary>
        private static void AddExtraValue(
            IReadOnlyDictionary<QuoteField, FieldValue> item,
            QuoteField field,
            ref Dictionary<uint, double>? values)
        {
            if (!item.TryGetValue(field, out var fieldValue))
                return;

            var value = fieldValue.ValueAsDouble();
            if (double.IsNaN(value) || double.IsInfinity(value))
                return;

            values ??= new Dictionary<uint, double>();
            values[field.FieldID] = value;
        }

        private static bool TryGetRealtimeFieldValues(
            IRealTimeReplyData? reply, Security security, out Dictionary<QuoteField, object>? fieldValues)
        {
            fieldValues = null;
            return reply?.data != null
                && reply.data.TryGetValue(security, out fieldValues)
                && fieldValues is not null;
        }

        /// <summary>
        /// Non-minute periods and bad securities keep the server time. For futures, options,
        /// foreign, precious-metal and arbitrage markets, only the last row of a reply with more
        /// than one row moves, to the next round minute after the previous row. Other markets
        /// recompute the base time for the last row, or for every row when the reply has at most
        /// two rows, as the two-candle realtime request does. Failures are logged and the raw time
        /// kept.
        /// </summary>
        internal static DateTime NormalizeCandleTime(
            Security security,
            Period period,
            DateTime time,
            DateTime preTime,
            bool isLastItem,
            int dataCount)
        {
            if (Security.IsNullOrBad(security) || !period.IsMinute)
                return time;

            var isFutureLike = security.Market.IsFutureOrSpot()
                || security.Market.IsOption()
                || security.Market.IsOneOfForeign()
                || security.Market.Equals(Markets.PreciousMetal)
                || security.Market.IsDiyArbitrageMarket();

            try
            {
                if (isFutureLike)
                {
                    if (isLastItem && dataCount > 1)
                    {
                        return PeriodTimeCalculator.GetNextRoundMinuteTime(
                            security,
                            time,
                            preTime,
                            PeriodTimeCalculator.GetMinutes(period),
                            false,
                            0);
                    }

                    return time;
                }

                if (dataCount <= 2 || isLastItem)
                {
                    var convertArg = TradeTimeConvertArgFactory.GetTimeConvertArg(security, false, security);
                    return PeriodTimeCalculator.CalculateBaseTime(security, period, time, convertArg);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CandleTime] normalize failed, security={security}, period={period}, error={ex}");
            }

            return time;
        }

        /// <summary>
        /// A bad value counts as absent and yields default.
        /// </summary>
        private static bool TryGetFieldValue(Dictionary<QuoteField, FieldValue> item, QuoteField field, out FieldValue value)
        {
            if (item.TryGetValue(field, out value) && !value.IsBad)
                return true;

            value = default;
            return false;
        }

        /// <summary>
        /// Missing and bad fields both read as NaN; callers rely on that to decide on fallbacks or
        /// skipping.
        /// </summary>
        private static double GetDouble(Dictionary<QuoteField, FieldValue> item, QuoteField field)
        {
            if (item.TryGetValue(field, out var fv) && !fv.IsBad)
                return fv.ValueAsDouble();
            return double.NaN;
        }

        /// <summary>
        /// A stored NaN also takes the fallback, not only a missing field.
        /// </summary>
        private static double GetDoubleOrFallback(Dictionary<QuoteField, FieldValue> item, QuoteField field, double fallback)
        {
            var value = GetDouble(item, field);
            return double.IsNaN(value) ? fallback : value;
        }

        /// <summary>
        /// 解析K线时间：优先用换算后的 DateTime，其次解析字符串形式
        /// </summary>
        private static DateTime ParseCandleTime(FieldValue fv)
        {
            // 优先用换算后的 DateTime（保持原始精度）
            if (fv.value is DateTime dt)
                return dt;

            // Strings containing a dash go to the flexible parser. Positive integers with 8, 12 or
            // 14 digits are tried as compact date forms; any other positive integer, or a compact
            // form that fails, is read as Unix seconds in local time. Example: an eight-digit
            // value takes the compact path, a ten-digit one the Unix path. Anything else yields
            // MinValue, which the caller skips.
            var raw = fv.ValueAsString();
            if (string.IsNullOrWhiteSpace(raw))
                return DateTime.MinValue;

            // 处理可能的 "03-08 16:35" 等格式（date+time 拼接场景）
            raw = raw.Trim();

            // 尝试直接解析 ISO 格式
            if (raw.IndexOf('-') >= 0 && TimeHelper.TryParseFlexibleDateTime(raw, out var parsedTime))
                return parsedTime;

            // 尝试解析为数字（Unix 秒或 yyyyMMdd 格式）
            if (long.TryParse(raw, out var num) && num > 0)
            {
                // yyyyMMdd / yyyyMMddHHmm / yyyyMMddHHmmss 格式的整数
                var digits = num.ToString(CultureInfo.InvariantCulture);
                if ((digits.Length is 8 or 12 or 14) && TimeHelper.TryParseFlexibleDateTime(digits, out var parsedDigits))
                    return parsedDigits;

                // Unix 秒
                return DateTimeOffset.FromUnixTimeSeconds(num).LocalDateTime;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// 格式化K线时间为请求用的 end time 字符串
        /// </summary>
        internal static string FormatCandleRequestEndTime(DateTime time, Security security, Period period)
        {
            return FormatCandleRequestEndTime(time, security, security, period);
        }

        /// <summary>
        /// For minute periods, shifts the time from the source security's zone to the target's,
        /// then encodes it with GarvitiaTimeCodec; second periods send local Unix seconds; every
        /// other period sends yyyyMMdd. The two-argument overload uses the same security as source
        /// and target.
        /// </summary>
        internal static string FormatCandleRequestEndTime(
            DateTime time,
            Security sourceSecurity,
            Security targetSecurity,
            Period period)
        {
            if (period.IsMinute)
            {
                if (!Security.IsNullOrBad(sourceSecurity))
                {
                    var convertArg = TradeTimeConvertArgFactory.GetTimeConvertArg(sourceSecurity, false, targetSecurity);
                    // Offsets are in hours. TimeZone is stored in seconds with the opposite sign,
                    // and daylight saving adds one hour. Example: TimeZone -28800 without daylight
                    // gives +8, and a target of +9 moves the time by 8 - 9 = -1 hour.
                    var sourceOffsetHours = -convertArg.TimeZone / 3600 + (convertArg.IsDayLight ? 1 : 0);
                    var targetOffsetHours = -convertArg.TimeZoneConvert / 3600 + (convertArg.IsDayLightConvert ? 1 : 0);
                    time = time.AddHours(sourceOffsetHours - targetOffsetHours);
                }

                // Minute periods are sent in Garvitia time encoding.
                return GarvitiaTimeCodec.ToGarvitiaTime(time).ToString();
            }

            if (period.IsSecond)
                return TimeHelper.ToLocalUnixSeconds(time).ToString();

            return time.ToString("yyyyMMdd");
        }
        #endregion

        #region 权息事件处理
        /// <summary>
        /// A null payload is ignored. The new adjustment is persisted, then loaded state and paging
        /// are reset and the data reloaded, because adjusted prices change every candle and the
        /// loaded fields no longer apply.
        /// </summary>
        private void OnRightChanged(RightChangedEventArgs? args)
        {
            if (args is null)
            {
                return;
            }

            _rightArgs = new RightArgs
            {
                Status = args.Status,
                IsVolumeExclude = args.IsVolumeExclude,
            };
            PersistRightAdjustmentState(_rightArgs);
            _drawingControl!.SetRightAdjustmentType(ToAdjustmentType(_rightArgs.Status));
            _loadedSecurity = null;
            _hasReachedHistoryStart = false;
            ResetLoadedHistoryRequestFields();
            InvalidateFormulaCalculations();
            RequestCandleDataAsync();
        }

        /// <summary>
        /// Reads the stored state under the "fuquan_state" key; any failure is logged and falls
        /// back to Exclude.
        /// </summary>
        private static RightArgs LoadRightAdjustmentState()
        {
            try
            {
                return RightManager.instance.GetRight(
                    RightManager.instance.get_key_value("fuquan_state"));
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CandleChartWidget] LoadRightAdjustmentState failed: {ex}");
                return new RightArgs { Status = RightStatus.Exclude };
            }
        }

        /// <summary>
        /// Errors are only logged, so the adjustment still applies for this session even when
        /// persisting fails.
        /// </summary>
        private static void PersistRightAdjustmentState(RightArgs rightArgs)
        {
            try
            {
                var fuquanState = RightManager.instance.SetRight(rightArgs);
                RightManager.instance.write_key_value("fuquan_state", fuquanState);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CandleChartWidget] PersistRightAdjustmentState failed: {ex}");
            }
        }

        /// <summary>
        /// Each request gets its own copy of the adjustment settings rather than the shared field.
        /// </summary>
        private RightArgs CloneCurrentRightArgs()
        {
            return new RightArgs
            {
                Status = _rightArgs.Status,
                IsVolumeExclude = _rightArgs.IsVolumeExclude,
            };
        }

        /// <summary>
        /// Anything other than Forward or Backward, including Exclude, maps to None.
        /// </summary>
        private static AdjustmentType ToAdjustmentType(RightStatus status)
        {
            return status switch
            {
                RightStatus.Forward => AdjustmentType.Forward,
                RightStatus.Backward => AdjustmentType.Backward,
                _ => AdjustmentType.None,
            };
        }

        /// <summary>
        /// Fetches overlay candles aligned with the main series. It asks for at least as many
        /// candles as the main chart holds, ending at the main chart's last loaded time converted
        /// between the two securities' zones, or "0" when nothing is loaded. Ownership is checked
        /// after each await; null comes back when the main security or period changed, a required
        /// overlay was removed, or the reply is empty.
        /// </summary>
        private async Task<CandleDataSource.OverlayCandleData?> PrepareOverlayCandleDataAsync(
            IQuoteDataCore quoteCore,
            Security security,
            Period period,
            string colorKey,
            Security ownerSecurity,
            Period ownerPeriod,
            bool requireExistingOverlay)
        {
            await ChartTimeAxisPreparationService.EnsureTimeAxisReadyAsync(quoteCore, security, CancellationToken.None);
            if (_security != ownerSecurity || _period != ownerPeriod
                || (requireExistingOverlay && !IsCandleOverlayActive(security)))
            {
                return null;
            }

            var rightArgs = CloneCurrentRightArgs();
            var requestCount = _drawingControl.GetRecommendedInitialRequestCount(GetRequiredIndicatorHistoryCount());
            var endTime = "0";
            var loadedRange = _drawingControl.GetLoadedCandleRange();
            if (loadedRange.HasValue)
            {
                requestCount = Math.Max(requestCount, loadedRange.Value.count);
                endTime = FormatCandleRequestEndTime(loadedRange.Value.end, security, ownerSecurity, period);
            }

            var requestFields = BuildHistoryRequestFields();
            var reply = await quoteCore.RequestCandleV2(
                security,
                period,
                requestCount,
                endTime,
                requestFields,
                rightArgs);

            if (_security != ownerSecurity || _period != ownerPeriod
                || (requireExistingOverlay && !IsCandleOverlayActive(security)))
            {
                return null;
            }

            if (reply?.data == null || reply.data.Count == 0)
                return null;

            var candles = ConvertReplyToCandles(reply, security, period, out _);
            if (candles.Count == 0)
            {
                return null;
            }

            return new CandleDataSource.OverlayCandleData(security, candles, colorKey);
        }

        /// <summary>
        /// The close callback removes the overlay through the coordinator and redraws. Values are
        /// filled in at once for the hovered candle, or the last one when nothing is hovered.
        /// </summary>
        private void AddOverlayTitleBar(Security security, string colorKey)
        {
            _overlayUIElement.AddOverlapTitleBar(
                security,
                colorKey,
                () =>
                {
                    _candleOverlayCoordinator.Remove(security, _security);
                    _drawingControl.InvalidateVisual();
                });
            UpdateOverlapTitleBarValues(GetTitleBarDisplayIndex(_drawingControl.HoveredCandleIndex));
        }

        /// <summary>
        /// Reloads the listed overlays one by one, so they cover the range extended by history
        /// paging. A second caller returns at once while a refresh runs, and the loop stops early
        /// if the main security or period changes.
        /// </summary>
        private async Task RefreshLoadedOverlayCandleDataAsync()
        {
            if (Interlocked.Exchange(ref _overlayCandleRefreshInProgress, 1) == 1)
                return;

            try
            {
                var overlays = _candleOverlayCoordinator.GetMetas().ToList();
                if (overlays.Count == 0)
                    return;

                var ownerSecurity = _security;
                var ownerPeriod = _period;
                if (ownerSecurity == null || Security.IsNullOrBad(ownerSecurity))
                    return;

                foreach (var overlay in overlays)
                {
                    if (_security != ownerSecurity || _period != ownerPeriod)
                        return;
                    await LoadOverlayCandleDataAsync(overlay.Security, ownerPeriod, overlay.ColorKey, requireExistingOverlay: true);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _overlayCandleRefreshInProgress, 0);
            }
        }

        /// <summary>
        /// Overlay presence is answered by the coordinator.
        /// </summary>
        private bool IsCandleOverlayActive(Security security)
        {
            return _candleOverlayCoordinator.IsActive(security);
        }

        /// <summary>
        /// Loads each saved overlay for the security without requiring it to be present yet, then
        /// adds all successful ones together on the UI thread with title bars and subscriptions. It
        /// aborts if the main security or period changes mid-way; an overlay that fails to load is
        /// skipped.
        /// </summary>
        private async Task RestoreSavedOverlaysAsync(Security currentSecurity)
        {
            try
            {
                var savedOverlays = _candleOverlayCoordinator.GetSavedOverlays(currentSecurity);
                if (savedOverlays is null || savedOverlays.Count == 0)
                    return;

                if (_quoteCore == null)
                    return;

                var ownerPeriod = _period;
                var restoredOverlays = new List<CandleDataSource.OverlayCandleData>(savedOverlays.Count);
                foreach (var overlay in savedOverlays)
                {
                    if (_security != currentSecurity || _period != ownerPeriod)
                        return;

                    var restoredOverlay = await PrepareOverlayCandleDataAsync(
                        _quoteCore,
                        overlay.Security,
                        ownerPeriod,
                        overlay.ColorKey,
                        currentSecurity,
                        ownerPeriod,
                        requireExistingOverlay: false);
                    if (restoredOverlay.HasValue)
                    {
                        restoredOverlays.Add(restoredOverlay.Value);
                    }
                }

                if (restoredOverlays.Count == 0)
                    return;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_security != currentSecurity || _period != ownerPeriod)
                        return;

                    _candleOverlayCoordinator.AddOverlays(restoredOverlays);
                    foreach (var overlay in restoredOverlays)
                    {
                        AddOverlayTitleBar(overlay.Security, overlay.ColorKey);
                        EnsureOverlayRealtimeSubscription(overlay.Security);
                    }

                    _drawingControl.InvalidateVisual();
                });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"RestoreSavedCandleOverlays failed: {ex}");
            }
        }

        /// <summary>
        /// Cancels both request sources and drops the pushed-reference buffer, so a reference reply
        /// that arrives late finds it no longer owns _referenceRequestCts.
        /// </summary>
        private void CancelPendingRequest()
        {
            _requestCts?.Cancel();
            _requestCts = null;
            _referenceRequestCts?.Cancel();
            _referenceRequestCts = null;
            _referencePushFields = null;
        }

        /// <summary>
        /// 通过 IQuoteDataCore 请求K线数据
        /// </summary>
        private async Task RequestCandleDataAsync()
        {
            // Declared up front because the UI-thread callback and the later retry and
            // supplemental steps share them.
            List<CandleItem>? candles;
            DateTime rawLastCandleTime;
            HashSet<QuoteField> requestFields;
            int requiredHistoryCount;

            // Full reload: cancel older work and realtime, wait for a usable plot width so the
            // request count can be sized, prepare the time axis, fetch a page sized for the width
            // and indicator history, compute formulas off the UI thread, then load candles,
            // restore the view, apply results and subscribe on the UI thread. Every await is
            // followed by cancellation and security/period checks.
            CancelPendingRequest();
            StopRealtimeSubscription();
            ResetRealtimeRefreshState();

            var currentSecurity = _security;
            var currentPeriod = _period;
            if (currentSecurity == null || Security.IsNullOrBad(currentSecurity))
                return;

            var cts = new CancellationTokenSource();
            _requestCts = cts;
            var requestToken = cts.Token;
            _hasReachedHistoryStart = false;

            try
            {
                // Gives up after six short waits, so a chart without usable width still loads with
                // the count it can compute.
                await WaitForPlotWidthReadyAsync(requestToken, maxAttempts: 6);
                if (requestToken.IsCancellationRequested)
                    return;

                if (_quoteCore == null)
                    return;

                await ChartTimeAxisPreparationService.EnsureTimeAxisReadyAsync(_quoteCore, currentSecurity, requestToken);
                if (requestToken.IsCancellationRequested)
                    return;

                if (_security != currentSecurity || _period != currentPeriod)
                    return;

                var rightArgs = CloneCurrentRightArgs();

                requiredHistoryCount = GetRequiredIndicatorHistoryCount();
                // The control recommends a count from the visible width, never below what the
                // indicators need for history.
                var requestCount = _drawingControl.GetRecommendedInitialRequestCount(requiredHistoryCount);
                requestFields = BuildHistoryRequestFields();

                var reply = await _quoteCore.RequestCandleV2(
                    currentSecurity, currentPeriod, requestCount, "0", requestFields, rightArgs);

                if (requestToken.IsCancellationRequested)
                    return;

                if (_security != currentSecurity || _period != currentPeriod)
                    return;

                candles = ConvertReplyToCandles(reply, currentSecurity, currentPeriod, out rawLastCandleTime);
                // A reply shorter than the request means the server has no older data, so paging
                // is turned off.
                if (reply?.data == null || reply.data.Count < requestCount)
                    _hasReachedHistoryStart = true;

                if (candles.Count == 0)
                {
                    // 无数据 — 可访问但无历史记录
                    return;
                }

                // Formulas run before the UI step, so results are ready when the candles appear.
                // If a newer version supersedes this batch, ApplyFormulaResults refuses it and the
                // retry below recalculates.
                var formulaBatch = await CalculateFormulaResultsAsync(candles, 0, requestToken, false);
                if (formulaBatch.IsCanceled || requestToken.IsCancellationRequested)
                    return;
                // Waits again without a limit until the width is usable or the request is
                // cancelled.
                await WaitForPlotWidthReadyAsync(requestToken);
                if (requestToken.IsCancellationRequested)
                    return;
                var formulaApplied = false;

                // 在UI线程加载数据到绘图控件
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (requestToken.IsCancellationRequested)
                        return;

                    if (_security != currentSecurity || _period != currentPeriod)
                        return;

                    _drawingControl.DataSource.Security = currentSecurity;
                    _drawingControl.DataSource.Period = currentPeriod;
                    _isApplyingSavedViewState = true;
                    try
                    {
                        _drawingControl!.LoadAndDisplay(candles, rawLastCandleTime);
                        MarkHistoryRequestFieldsLoaded(requestFields);
                        _loadedIndicatorHistoryCount = requiredHistoryCount;

                        RestoreSavedViewState();
                    }
                    finally
                    {
                        _isApplyingSavedViewState = false;
                        UpdateResetZoomButtonState();
                    }

                    // 刷新所有指标（主图 + 副图）

                    formulaApplied = ApplyFormulaResults(formulaBatch, isRealtime: false);

                    _drawingControl.SubChartManager.NotifySpecialPluginsDataChanged();

                    RefreshAllTitleBarLines();

                    // 订阅实时推送
                    _loadedSecurity = currentSecurity;
                    // EnsureRealtimeSubscription requires _loadedSecurity to equal the security,
                    // so it is set just before. The reference request and overlay restore then run
                    // without being awaited.
                    EnsureRealtimeSubscription(currentSecurity);
                    _ = RefreshCandleReferenceFieldsAsync(currentSecurity, currentPeriod);
                    _ = RestoreSavedOverlaysAsync(currentSecurity);
                });
                // Repeats the calculation on the same candles when the first batch was rejected as
                // stale.
                if (!formulaApplied)
                {
                    await RetryFormulaCalculationAsync(currentSecurity, currentPeriod, candles, requestToken);
                }

                await RefreshSupplementalIndicatorDataAsync(
                    currentSecurity,
                    candles,
                    requestToken);
            }
            catch (OperationCanceledException)
            {
                // 取消时不做任何事
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Chart RequestCandleData failed: {ex}");
            }
            finally
            {
                // Clears _requestCts only if no newer request has replaced it; this source is
                // disposed either way.
                if (ReferenceEquals(_requestCts, cts))
                    _requestCts = null;
                cts.Dispose();
            }
        }

        /// <summary>
        /// An async void event handler, so every exception is caught here. It saves the zoom and
        /// first visible inverse index when zoom memory is on, and pages older history when the
        /// view starts within the threshold. Example: 90 visible candles and a required history of
        /// 60 give max(60, max(12, 30)) = 60, so paging starts once the first visible index is 60
        /// or lower.
        /// </summary>
        private async void OnChartViewPortChanged(object? sender, ViewPortChangedEventArgs e)
        {
            try
            {
                UpdateResetZoomButtonState();
                if (_isApplyingSavedViewState)
                {
                    return;
                }

                if (ChartDisplaySettings.Instance.EnableCandleZoomMemory)
                {
                    _preferenceService.SaveCandleViewState(
                        _preferenceScopeId,
                        _drawingControl!.GetZoomLevel(),
                        _drawingControl.GetVisibleStartInverseIndex());
                }

                if (!IsVisible || _loadedSecurity == null || _isLoadingHistory || _hasReachedHistoryStart)
                    return;

                var triggerThreshold = Math.Max(GetRequiredIndicatorHistoryCount(), Math.Max(HistoryRequestThresholdCount, e.VisibleCount / 3));
                if (e.VisibleStartIndex > triggerThreshold)
                    return;

                await RequestMoreHistoryAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"CandleChartWidget.OnChartViewPortChanged failed: {ex}");
            }
        }

        /// <summary>
        /// With zoom memory on, applies the saved zoom and first visible inverse index from this
        /// scope; otherwise resets the zoom.
        /// </summary>
        private void RestoreSavedViewState()
        {
            if (ChartDisplaySettings.Instance.EnableCandleZoomMemory)
            {
                var preference = _preferenceService.GetPreference(_preferenceScopeId, ChartPreferenceKind.Candle);
                _drawingControl!.ApplySavedViewState(
                    preference.CandleZoomIndex,
                    preference.CandleFirstVisibleInverseIndex);
            }
            else
            {
                _drawingControl?.ResetZoom();
            }
        }
        /// <summary>
        /// Requests a page ending at the first loaded candle's time and keeps only strictly older
        /// candles, since the page may include that candle. It computes formulas over old plus new
        /// candles, prepends on the UI thread, then refreshes overlays. It runs without a
        /// cancellation token and instead checks security and period after each await; an empty or
        /// short page ends paging.
        /// </summary>
        private async Task RequestMoreHistoryAsync()
        {
            List<CandleItem>? historicalCandles;
            bool formulaApplied;

            if (_isLoadingHistory || _hasReachedHistoryStart || _security == null || Security.IsNullOrBad(_security))
                return;
            var requestToken = CancellationToken.None;

            var currentSecurity = _security;
            var currentPeriod = _period;
            var firstCandle = _drawingControl.GetFirstCandle();
            if (firstCandle == null)
                return;

            _isLoadingHistory = true;
            try
            {
                if (_quoteCore == null)
                    return;

                await ChartTimeAxisPreparationService.EnsureTimeAxisReadyAsync(_quoteCore, currentSecurity, requestToken);
                if (_security != currentSecurity || _period != currentPeriod)
                    return;

                var rightArgs = CloneCurrentRightArgs();

                var currentEndTime = FormatCandleRequestEndTime(firstCandle.Time, currentSecurity, currentPeriod);
                var requestFields = BuildHistoryRequestFields();

                // Page size equals the required indicator history, which is never below
                // HistoryRequestPageSize.
                var requestCount = GetRequiredIndicatorHistoryCount();
                var reply = await _quoteCore.RequestCandleV2(
                    currentSecurity,
                    currentPeriod,
                    requestCount,
                    currentEndTime,
                    requestFields,
                    rightArgs);

                if (requestToken.IsCancellationRequested)
                    return;

                if (_security != currentSecurity || _period != currentPeriod)
                    return;

                var replyCandles = ConvertReplyToCandles(reply, currentSecurity, currentPeriod, out _);

                historicalCandles = new List<CandleItem>(replyCandles.Count);
                foreach (var candle in replyCandles)
                {
                    if (candle.Time < firstCandle.Time)
                        historicalCandles.Add(candle);
                }

                if (historicalCandles.Count == 0 || reply?.data == null || reply.data.Count < requestCount)
                    _hasReachedHistoryStart = true;

                if (historicalCandles.Count == 0)
                    return;

                // Built on the UI thread, where the data source is changed. An empty list signals
                // that the context changed.
                var snapshot = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_security != currentSecurity || _period != currentPeriod)
                        return new List<CandleItem>();

                    var combinedCandles = new List<CandleItem>(historicalCandles.Count + _drawingControl.DataSource.Candles.Count);
                    combinedCandles.AddRange(historicalCandles);
                    combinedCandles.AddRange(_drawingControl.DataSource.Candles);
                    return combinedCandles;
                });
                if (snapshot.Count == 0)
                    return;

                var formulaBatch = await CalculateFormulaResultsAsync(snapshot, 0, requestToken, false);
                if (formulaBatch.IsCanceled || requestToken.IsCancellationRequested)
                    return;
                formulaApplied = false;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_security != currentSecurity || _period != currentPeriod)
                        return;

                    // Prepends only the new older candles; the formula results already cover the
                    // combined series.
                    _drawingControl!.PrependHistoricalCandles(historicalCandles, false);
                    formulaApplied = ApplyFormulaResults(formulaBatch, false);

                    _drawingControl.SubChartManager.NotifySpecialPluginsDataChanged();
                    RefreshAllTitleBarLines();
                });
                if (!formulaApplied)
                {
                    await RetryFormulaCalculationAsync(currentSecurity, currentPeriod, snapshot, requestToken);
                }

                await RefreshSupplementalIndicatorDataAsync(
                    currentSecurity,
                    snapshot,
                    requestToken);
                await RefreshLoadedOverlayCandleDataAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Chart RequestMoreHistory failed: {ex}");
            }
            finally
            {
                _isLoadingHistory = false;
            }
        }

        /// <summary>
        /// A one-shot reference request after a load. While it runs, pushes collect in pushedFields
        /// and are laid over the reply before it is applied, so a push newer than the reply wins.
        /// The reply is dropped if a newer request replaced this one or the loaded security or
        /// period changed.
        /// </summary>
        private async Task RefreshCandleReferenceFieldsAsync(Security security, Period period)
        {
            if (_quoteCore == null || !IsDataFeedActiveFor(security, period))
                return;

            var cts = new CancellationTokenSource();
            _referenceRequestCts = cts;
            var pushedFields = new Dictionary<QuoteField, FieldValue>();
            _referencePushFields = pushedFields;
            var token = cts.Token;

            try
            {
                var reply = await _quoteCore.RequestRealtimeV2(security, CandleReferenceFields).WaitAsync(token);
                token.ThrowIfCancellationRequested();
                if (reply?.data == null || !reply.data.TryGetValue(security, out var fields) || fields == null)
                    return;

                // 价格、涨跌停等字段需要转成带错误状态的类型值，供图表参考价和涨跌图标使用。
                var referenceFields = fields.ConvertToFieldValueDic();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (token.IsCancellationRequested || !ReferenceEquals(_referenceRequestCts, cts)
                        || !IsDataFeedActiveFor(security, period)
                        || _loadedSecurity != security || _drawingControl.DataSource.Security != security
                        || _drawingControl.DataSource.Period != period)
                    {
                        return;
                    }

                    foreach (var pair in pushedFields)
                        referenceFields[pair.Key] = pair.Value;

                    if (ApplyCandleReferenceFields(_drawingControl.DataSource, security, referenceFields))
                    {
                        _drawingControl.RequestFullRefresh();
                    }
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[Candle] request reference fields failed: {ex}");
            }
            finally
            {
                if (ReferenceEquals(_referenceRequestCts, cts))
                {
                    _referenceRequestCts = null;
                    _referencePushFields = null;
                }
                cts.Dispose();
            }
        }

        /// <summary>
        /// Each attempt yields to the dispatcher at Loaded priority so layout can run, then waits
        /// about one frame of 16 ms. With no limit it loops until the width is usable or the token
        /// is cancelled; with a limit it returns after that many attempts anyway.
        /// </summary>
        private async Task WaitForPlotWidthReadyAsync(CancellationToken token, int? maxAttempts = null)
        {
            var attempts = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (_drawingControl.HasUsablePlotWidth)
                    return;

                if (maxAttempts.HasValue && attempts >= maxAttempts.Value)
                    return;

                attempts++;
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                await Task.Delay(16, token);
            }
        }

        /// <summary>
        /// Base history fields plus any extra fields needed by the resolved models of the active
        /// indicators.
        /// </summary>
        private HashSet<QuoteField> BuildHistoryRequestFields()
        {
            var fields = _baseRequestFields.ToHashSet();
            var activeIndicators = _indicatorActivation
                .GetRuntimeIds()
                .Select(GetResolvedIndicatorModel)
                .OfType<IndicatorModel>()
                .ToList();

            fields.UnionWith(CandleIndicatorRequestFieldResolver.GetAdditionalRequestFields(activeIndicators));

            return fields;
        }

        /// <summary>
        /// Takes the largest of the page size and the required history of every formula runtime,
        /// including the editor preview. Example: engines needing 250 and 30 candles give max(page
        /// size, 250).
        /// </summary>
        internal int GetRequiredIndicatorHistoryCount()
        {
            var requiredHistoryCount = HistoryRequestPageSize;

            foreach (var runtime in _indicatorActivation.SnapshotRuntimes())
            {
                if (runtime is FormulaIndicatorRuntime formulaRuntime)
                {
                    requiredHistoryCount = Math.Max(
                        requiredHistoryCount,
                        formulaRuntime.Engine.RequiredHistoryCount);
                }
            }

            if (_indicatorEditorPreviewRuntime is FormulaIndicatorRuntime previewFormulaRuntime)
            {
                requiredHistoryCount = Math.Max(
                    requiredHistoryCount,
                    previewFormulaRuntime.Engine.RequiredHistoryCount);
            }

            return requiredHistoryCount;
        }

        /// <summary>
        /// Reloads only when candles are shown and either the loaded fields do not cover what the
        /// indicators now need, or the loaded history is short of the requirement and the start has
        /// not been reached. Example: activating an indicator that needs an extra field makes the
        /// expected set larger than the loaded one and forces a reload.
        /// </summary>
        private void EnsureHistoryRequirementsForActiveIndicators()
        {
            if (_security == null || Security.IsNullOrBad(_security) || _drawingControl!.DataSource.Count == 0)
                return;

            var expectedFields = BuildHistoryRequestFields();
            if (_loadedHistoryRequestFields.Count > 0 &&
                _loadedHistoryRequestFields.IsSupersetOf(expectedFields))
            {
                if (_hasReachedHistoryStart || _loadedIndicatorHistoryCount >= GetRequiredIndicatorHistoryCount())
                {
                    return;
                }
            }

            _loadedSecurity = null;
            _hasReachedHistoryStart = false;
            RequestCandleDataAsync();
        }

        /// <summary>
        /// Replaces, rather than extends, the recorded set with the fields of the load that just
        /// succeeded.
        /// </summary>
        private void MarkHistoryRequestFieldsLoaded(IEnumerable<QuoteField> requestFields)
        {
            _loadedHistoryRequestFields = requestFields.ToHashSet();
        }

        private void ResetLoadedHistoryRequestFields()
        {
            _loadedHistoryRequestFields.Clear();
            _loadedIndicatorHistoryCount = 0;
        }

        /// <summary>
        /// 为叠加比较合约加载K线
        /// </summary>
        private async Task LoadOverlayCandleDataAsync(
            Security security,
            Period period,
            string? forceColorKey = null,
            bool requireExistingOverlay = false)
        {
            // Shared by user selection and both refresh paths. New overlays take the next palette
            // colour and refreshes pass their existing one; on success the overlay is added, saved
            // for the main security, given a title bar and subscribed.
            if (_quoteCore == null)
                return;

            var ownerSecurity = _security;
            var ownerPeriod = _period;
            if (ownerSecurity == null || Security.IsNullOrBad(ownerSecurity))
                return;

            try
            {
                // The colour index advances only when no colour was forced, so refreshes do not
                // use up palette slots.
                var colorKey = forceColorKey ?? ResolveOverlayColorKey(_overlayColorIndex);
                if (forceColorKey is null)
                {
                    _overlayColorIndex++;
                }

                var overlay = await PrepareOverlayCandleDataAsync(
                    _quoteCore,
                    security,
                    period,
                    colorKey,
                    ownerSecurity,
                    ownerPeriod,
                    requireExistingOverlay);
                if (!overlay.HasValue)
                    return;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_security != ownerSecurity || _period != ownerPeriod
                        || (requireExistingOverlay && !IsCandleOverlayActive(security)))
                    {
                        return;
                    }

                    // Saved at once, so switching away and back restores this overlay.
                    _candleOverlayCoordinator.AddOverlays(new[] { overlay.Value });
                    _candleOverlayCoordinator.Save(ownerSecurity);
                    AddOverlayTitleBar(overlay.Value.Security, overlay.Value.ColorKey);
                    EnsureOverlayRealtimeSubscription(overlay.Value.Security);

                    _drawingControl.InvalidateVisual();
                });
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"LoadOverlayCandleData failed: {ex}");
            }
        }
        #endregion

        /// <summary>
        /// The chrome shows only when the toolbar is wanted and a drawing plugin provides a UI.
        /// </summary>
        private void UpdateDrawingChromeVisibility()
        {
            _drawingChromeHost.IsVisible = _isDrawingToolbarVisible && ResolveDrawingFeatureUi() is not null;
        }

        /// <summary>
        /// Attaches the drawing UI to the chrome host and plugin host; it does nothing without the
        /// plugin. EnsureDrawingPluginRegistered calls it on every invocation, so AttachHost can
        /// run repeatedly.
        /// </summary>
        public void InitializeDrawingFeatureUi()
        {
            var drawingFeatureUi = ResolveDrawingFeatureUi();
            if (drawingFeatureUi is null)
            {
                return;
            }

            drawingFeatureUi.AttachHost(_drawingChromeHost, _drawingControl.PluginHost, _preferenceService);
            drawingFeatureUi.SetToolbarVisible(_isDrawingToolbarVisible);
            UpdateDrawingChromeVisibility();
        }

        private void EnsureDrawingToolbarChrome()
        {
            EnsureDrawingPluginRegistered();
            InitializeDrawingFeatureUi();
        }

        private IDrawingFeatureUi? ResolveDrawingFeatureUi()
        {
            return _drawingControl.PluginHost.GetPlugin(ChartPluginType.DrawLine) as IDrawingFeatureUi;
        }

        private void UpdateDrawingPropertyPanelPosition()
        {
            ResolveDrawingFeatureUi()?.UpdateOverlayLayout();
        }

        private void OnCrosshairStateChanged(object? sender, EventArgs e)
        {
            UpdateCrosshairQuickWarnButtonPosition();
        }

        /// <summary>
        /// Shows the button only when the crosshair is inside a non-empty main plot and maps to a
        /// positive, finite price. With a right or double-sided axis it sits just left of the right
        /// axis; with a left axis it sits at that axis's right edge. Example: a right axis starting
        /// at x = 700 puts the button at 700 - 20 - 2 = 678, with its top 9.5 px above the
        /// crosshair row.
        /// </summary>
        private void UpdateCrosshairQuickWarnButtonPosition()
        {
            var mainPlotArea = _drawingControl.PlotArea.MainPlotArea;
            var crosshair = _drawingControl.CrosshairPosition;
            var rightAxisArea = _drawingControl.PlotArea.RightAxisArea;
            var leftAxisArea = _drawingControl.PlotArea.LeftAxisArea;
            var axisPosition = _drawingControl.YPriceAxis.Position;

            if (!_drawingControl.IsCrosshairVisible
                || mainPlotArea.Width <= 0
                || mainPlotArea.Height <= 0
                || !mainPlotArea.Contains(crosshair))
            {
                HideCrosshairQuickWarnButton();
                return;
            }

            var placeOnLeft = axisPosition is AxisPosition.Left or AxisPosition.DoubleSide;
            var placeOnRight = axisPosition is AxisPosition.Right or AxisPosition.DoubleSide;
            if (!placeOnLeft && !placeOnRight)
            {
                HideCrosshairQuickWarnButton();
                return;
            }

            var axisArea = placeOnRight ? rightAxisArea : leftAxisArea;
            if (axisArea.Width <= 0 || axisArea.Height <= 0)
            {
                HideCrosshairQuickWarnButton();
                return;
            }

            // The price axis works in plot coordinates, so the plot's top is subtracted first.
            var yPrice = _drawingControl.YPriceAxis.YToPrice(crosshair.Y - mainPlotArea.Top);
            if (!double.IsFinite(yPrice) || yPrice <= 0)
            {
                HideCrosshairQuickWarnButton();
                return;
            }
            _crosshairQuickWarnPrice = yPrice;

            var buttonLeft = placeOnRight
                ? axisArea.Left - CrosshairQuickWarnButtonWidth - CrosshairQuickWarnButtonGap
                : axisArea.Right;
            Canvas.SetLeft(_crosshairQuickWarnButton, buttonLeft);
            Canvas.SetTop(_crosshairQuickWarnButton, crosshair.Y - (CrosshairQuickWarnButtonHeight / 2));
            _crosshairQuickWarnButton.IsVisible = true;
        }

        private void HideCrosshairQuickWarnButton()
        {
            _crosshairQuickWarnPrice = null;
            _crosshairQuickWarnButton.IsVisible = false;
        }

        /// <summary>
        /// Captures the price shown when the button was placed and opens a one-item menu. Choosing
        /// the item registers the drawing plugin if needed and broadcasts a cloud-warn-at-price
        /// event carrying that price.
        /// </summary>
        private void OnCrosshairQuickWarnButtonClick(object? sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (_crosshairQuickWarnPrice is not { } targetPriceValue
                || !double.IsFinite(targetPriceValue)
                || targetPriceValue <= 0)
            {
                return;
            }
            var targetPrice = targetPriceValue;

            var priceText = CodeDecimalHelper.FormatDisplayPrice(_drawingControl.DataSource.Security, targetPrice);
            var direction = ResolveCrosshairQuickWarnDirection(targetPrice);
            var menu = new FxContextMenuBuilder(FxContextMenuVariant.Default);
            menu.AddIconItem(
                $"{direction} {priceText} 发出预警",
                FigmaIconKeys.CommonBell24,
                () =>
                {
                    EnsureDrawingPluginRegistered();
                    _drawingControl.PluginHost.BroadcastEvent(
                        ChartEventType.DrawingCloudWarnAtPriceRequested,
                        new DrawingCloudWarnAtPriceEventArgs { Price = targetPrice });
                },
                isEnabled: true);
            _crosshairQuickWarnMenu?.Close();
            _crosshairQuickWarnMenu = menu.Build();
            _crosshairQuickWarnMenu.Placement = PlacementMode.BottomEdgeAlignedLeft;
            _crosshairQuickWarnMenu.Open(_crosshairQuickWarnButton);
        }

        /// <summary>
        /// Compares the display-rounded target with the latest close. A higher target reads as a
        /// rise; otherwise, including when no latest price exists, it reads as a fall.
        /// </summary>
        private string ResolveCrosshairQuickWarnDirection(double targetPrice)
        {
            var latestPrice = TryGetLatestCandlePrice();
            var security = _drawingControl.DataSource.Security;
            var normalizedTarget = CloudWarnPriceHelper.NormalizeToDisplayPrice(security, targetPrice);
            var normalizedLatest = latestPrice.HasValue && latestPrice.Value > 0
                ? CloudWarnPriceHelper.NormalizeToDisplayPrice(security, latestPrice.Value)
                : double.NaN;
            return double.IsFinite(normalizedLatest) && normalizedTarget > normalizedLatest
                ? "价格上涨到"
                : "价格下跌到";
        }

        /// <summary>
        /// Scans back from the newest candle past non-finite or non-positive closes; null when none
        /// qualifies.
        /// </summary>
        private double? TryGetLatestCandlePrice()
        {
            var candles = _drawingControl.DataSource.Candles;
            for (var i = candles.Count - 1; i >= 0; i--)
            {
                var closeValue = candles[i].Close;
                if (double.IsFinite(closeValue) && closeValue > 0)
                {
                    return closeValue;
                }
            }
            return null;
        }

        /// <summary>
        /// When the plugin is missing it is created by reflection and registered. Failures are
        /// logged and the UI initialization still runs, which does nothing while no plugin exists.
        /// </summary>
        private void EnsureDrawingPluginRegistered()
        {
            if (_drawingControl.PluginHost.GetPlugin(ChartPluginType.DrawLine) != null)
            {
                InitializeDrawingFeatureUi();
                return;
            }

            try
            {
                var drawingToolType = ResolveDrawingToolPluginType();
                if (drawingToolType is null)
                {
                    LogHelper.Quote.LogError($"[{nameof(CandleChartWidget)}] Drawing tool plugin type not found: {DrawingToolPluginTypeName}");
                    return;
                }

                if (Activator.CreateInstance(drawingToolType) is IChartPlugin plugin)
                {
                    _drawingControl.RegisterPlugin(plugin);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError(ex.ToString());
            }

            InitializeDrawingFeatureUi();
        }

        /// <summary>
        /// Tries the component assembly first, then every loaded assembly, and takes the first
        /// match.
        /// </summary>
        private static Type? ResolveDrawingToolPluginType()
        {
            var type = ModuleHost.ComponentAssembly?.GetType(DrawingToolPluginTypeName);
            if (type is not null)
            {
                return type;
            }

            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(DrawingToolPluginTypeName))
                .FirstOrDefault(candidate => candidate is not null);
        }

        private void CloseDrawingPropertyEditorsForChartContextChange()
        {
            ResolveDrawingFeatureUi()?.PrepareForContextChange();
        }

        private bool IsDrawingSettingsDialogOpen()
        {
            return ResolveDrawingFeatureUi()?.IsSettingsEditorOpen == true;
        }

        /// <summary>
        /// While the drawing settings dialog is open, every press is swallowed. Presses on the
        /// drawing chrome hide the crosshair; other presses are offered to the plugins.
        /// </summary>
        private void OnChartHostPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (IsDrawingSettingsDialogOpen())
            {
                e.Handled = true;
                return;
            }

            if (IsDrawingFeaturePointer(e))
            {
                _drawingControl.HideCrosshairFromHostExit();
            }

            if (TryHandlePluginPointerPressed(e))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Above the main header area the crosshair is hidden and the plugin cursor restored, and
        /// the move is not offered to the plugins.
        /// </summary>
        private void OnChartHostPointerMoved(object? sender, PointerEventArgs e)
        {
            if (IsDrawingSettingsDialogOpen())
            {
                e.Handled = true;
                return;
            }

            var mousePosition = e.GetPosition(_drawingControl);
            UpdateHoverChromeVisibility(mousePosition, hasPointer: true);
            if (mousePosition.Y < _drawingControl.PlotArea.MainHeaderArea.Top)
            {
                _drawingControl.RestoreDrawingPluginMovedCursor();
                _drawingControl.HideCrosshairFromHostExit();
                return;
            }

            _drawingControl.SyncCrosshairFromHeaderPointer(mousePosition);
            if (TryHandlePluginPointerMoved(e))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Leaving the chart host hides the hover chrome and restores the cursor but keeps the
        /// crosshair; leaving the whole widget also hides the crosshair.
        /// </summary>
        private void OnChartHostPointerExited(object? sender, PointerEventArgs e)
        {
            if (IsDrawingSettingsDialogOpen())
            {
                e.Handled = true;
                return;
            }

            UpdateHoverChromeVisibility(default, hasPointer: false);
            _drawingControl.RestoreDrawingPluginMovedCursor();
        }

        private void OnIndicatorBarPointerMoved(object? sender, PointerEventArgs e)
        {
            if (IsDrawingSettingsDialogOpen())
            {
                e.Handled = true;
                return;
            }

            _drawingControl.HideCrosshairFromHostExit();
        }

        private void OnWidgetHostPointerExited(object? sender, PointerEventArgs e)
        {
            if (IsDrawingSettingsDialogOpen())
            {
                e.Handled = true;
                return;
            }

            UpdateHoverChromeVisibility(default, hasPointer: false);
            _drawingControl.HideCrosshairFromHostExit();
            _drawingControl.RestoreDrawingPluginMovedCursor();
        }

        private void OnChartHostPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (IsDrawingSettingsDialogOpen())
            {
                e.Handled = true;
                return;
            }

            if (TryHandlePluginPointerReleased(e))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Events already routed through the drawing control, or owned by drawing chrome, are left
        /// alone. Otherwise interceptors are tried in registration order; each one's requested
        /// cursor is applied, and the first that handles the press ends the loop.
        /// </summary>
        private bool TryHandlePluginPointerPressed(PointerPressedEventArgs e)
        {
            if (_drawingControl.IsPointerEventRoutedThroughControl(e) || IsDrawingFeaturePointer(e))
            {
                return false;
            }

            foreach (var plugin in _drawingControl.PluginHost.Plugins)
            {
                if (plugin is not IPointerInputInterceptor interceptor)
                {
                    continue;
                }

                var handled = interceptor.TryHandlePressed(e);
                _drawingControl.ApplyPluginRequestedCursor(interceptor);
                if (handled)
                {
                    _drawingControl.ApplyDrawingPluginPressedCursor(interceptor, e);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The cursor is restored before the pass, then each interceptor's cursor request is
        /// applied in turn. A hand request sets the moved cursor even when the move is not handled,
        /// and the loop stops only on handling.
        /// </summary>
        private bool TryHandlePluginPointerMoved(PointerEventArgs e)
        {
            if (_drawingControl.IsPointerEventRoutedThroughControl(e)
                || IsDrawingFeaturePointer(e)
                || IsCrosshairQuickWarnPointer(e))
            {
                _drawingControl.RestoreDrawingPluginMovedCursor();
                return false;
            }

            _drawingControl.RestoreDrawingPluginMovedCursor();

            foreach (var plugin in _drawingControl.PluginHost.Plugins)
            {
                if (plugin is not IPointerInputInterceptor interceptor)
                {
                    continue;
                }

                var handled = interceptor.TryHandleMoved(e);
                _drawingControl.ApplyPluginRequestedCursor(interceptor);
                if (handled || interceptor.RequestedCursorType == StandardCursorType.Hand)
                {
                    _drawingControl.ApplyDrawingPluginMovedCursor(interceptor, e);
                }

                if (handled)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Releases over the quick-warn button are excluded too, so the button's click is not taken
        /// over by a plugin.
        /// </summary>
        private bool TryHandlePluginPointerReleased(PointerReleasedEventArgs e)
        {
            if (_drawingControl.IsPointerEventRoutedThroughControl(e) || IsDrawingFeaturePointer(e) || IsCrosshairQuickWarnPointer(e))
            {
                return false;
            }

            foreach (var plugin in _drawingControl.PluginHost.Plugins)
            {
                if (plugin is not IPointerInputInterceptor interceptor)
                {
                    continue;
                }

                var handled = interceptor.TryHandleReleased(e);
                _drawingControl.ApplyPluginRequestedCursor(interceptor);
                if (handled)
                {
                    _drawingControl.RestoreDrawingPluginReleasedCursor();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the visual parents from the event source and reports whether the quick-warn button
        /// is among them.
        /// </summary>
        private bool IsCrosshairQuickWarnPointer(PointerEventArgs e)
        {
            if (e.Source is not Visual visual)
                return false;
            for (Visual? current = visual; current is not null; current = current.GetVisualParent())
            {
                if (ReferenceEquals(current, _crosshairQuickWarnButton))
                    return true;
            }
            return false;
        }

        private bool IsDrawingFeaturePointer(PointerEventArgs e)
        {
            return ResolveDrawingFeatureUi()?.ContainsOwnedPointer(e) == true;
        }

        /// <summary>
        /// The toolbar shows only when enabled, with a pointer present over the main header or main
        /// plot.
        /// </summary>
        private void UpdateHoverChromeVisibility(Point pointerPosition, bool hasPointer)
        {
            _overlayUIElement.UpdateHoverChromeVisibility(pointerPosition, hasPointer);
            _bottomLeftToolbar.IsVisible = _isBottomLeftToolbarEnabled
                && hasPointer
                && (_drawingControl.PlotArea.MainHeaderArea.Contains(pointerPosition)
                    || _drawingControl.PlotArea.MainPlotArea.Contains(pointerPosition));
        }

        /// <summary>
        /// Turns the chart into a bare preview surface. Every runtime is deactivated under the
        /// profile flag, so the emptied layout is not saved, and the bars and toolbars are hidden.
        /// </summary>
        internal void ConfigureIndicatorEditorPreview()
        {
            _isApplyingIndicatorProfile = true;
            try
            {
                foreach (var indicatorId in _indicatorActivation.GetRuntimeIds().ToArray())
                    DeactivateIndicator(indicatorId);

                SetIndicatorBarVisible(false);
                SetDrawingToolbarVisible(false);
                SetBottomLeftToolbarEnabled(false);
            }
            finally
            {
                _isApplyingIndicatorProfile = false;
            }
        }

        /// <summary>
        /// Replaces any earlier preview with a runtime under the reserved id and hides its title
        /// bar. If attaching throws, the runtime is detached and an error message returned. On
        /// success a reload follows when the preview needs more history or fields.
        /// </summary>
        internal bool TryApplyIndicatorEditorPreview(IndicatorModel model, out string errorMessage)
        {
            ArgumentNullException.ThrowIfNull(model);
            errorMessage = string.Empty;
            _drawingControl.ClearIndicatorImageFailures();
            ClearIndicatorEditorPreview();

            var runtimeModel = PrepareRuntimeModel(model);
            if (!_indicatorRuntimeFactory.TryCreate(
                    _indicatorRuntimeHost,
                    IndicatorEditorPreviewIndicatorId,
                    runtimeModel,
                    out var runtime,
                    out var failure))
            {
                LogHelper.Quote.LogWarn("[CandleChartWidget] 创建指标编辑器预览运行时失败: indicator=" + model.IndicatorId + ", error=" + failure?.DiagnosticMessage);
                errorMessage = "指标运行时创建失败，请检查源码。";
                return false;
            }

            try
            {
                runtime!.Attach();
                if (runtimeModel.IsMain)
                    _overlayUIElement.FindMainIndicatorTitleBar(IndicatorEditorPreviewIndicatorId)?.IsVisible = false;
                else
                    _overlayUIElement.FindTitleBar(IndicatorEditorPreviewIndicatorId)?.IsVisible = false;

                _indicatorEditorPreviewRuntime = runtime;
                EnsureHistoryRequirementsForActiveIndicators();
                return true;
            }
            catch (Exception ex)
            {
                try { runtime?.Detach(); }
                catch (Exception cleanupEx) { LogHelper.Quote.LogWarn("[CandleChartWidget] 清理指标编辑器预览运行时失败: " + cleanupEx.Message); }
                LogHelper.Quote.LogWarn("[CandleChartWidget] 挂载指标编辑器预览运行时失败: indicator=" + model.IndicatorId + ", error=" + ex.Message);
                errorMessage = "指标运行时挂载失败，请稍后重试。";
                return false;
            }
        }

        /// <summary>
        /// Reads the preview's result from the main chart or from the sub-chart slot holding the
        /// preview id.
        /// </summary>
        internal FormulaResult? GetIndicatorEditorPreviewResult()
        {
            if (_indicatorEditorPreviewRuntime is null)
                return null;

            return _indicatorEditorPreviewRuntime.IsMain
                ? _drawingControl.GetMainIndicatorResult(IndicatorEditorPreviewIndicatorId)
                : _drawingControl.SubChartManager.GetFormulaResultForSubIndex(
                    _drawingControl.SubChartManager.GetSubIndexForIndicator(IndicatorEditorPreviewIndicatorId));
        }

        internal IndicatorImageLoadStatus GetIndicatorEditorPreviewImageLoadStatus()
        {
            return _drawingControl.GetIndicatorImageLoadStatus(GetIndicatorEditorPreviewResult());
        }

        /// <summary>
        /// The field is cleared before Detach, so a throwing Detach cannot leave a stale preview
        /// behind.
        /// </summary>
        internal void ClearIndicatorEditorPreview()
        {
            var runtime = _indicatorEditorPreviewRuntime;
            _indicatorEditorPreviewRuntime = null;
            if (runtime is null)
                return;

            try { runtime.Detach(); }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn("[CandleChartWidget] 清理指标编辑器预览运行时失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Forces a profile apply for the security and updates backtest button visibility from the
        /// resulting runtimes.
        /// </summary>
        private void ApplyIndicatorMarketBySecurity(Security? security)
        {
            _indicatorProfileVersion++;
            ApplyIndicatorMarketType(
                ChartIndicatorProfileResolver.ResolveCandleMarketType(
                    security,
                    _marketType),
                force: true);
            _indicatorRuntimeHost.UpdateBacktestButtonVisibility(_indicatorActivation.SnapshotRuntimes());
        }

        private void RebuildActiveIndicatorsIfNecessary()
        {
            foreach (var indicatorId in _indicatorActivation.GetRuntimeIds())
            {
                RebuildActiveIndicator(indicatorId);
            }
        }

        private HashSet<string> GetCurrentActiveIndicatorIds()
        {
            return _indicatorActivation.GetRuntimeIdSet();
        }

        /// <summary>
        /// Names of the active indicators in display order: main-chart ones first, then sub-chart
        /// ones. An indicator without a resolvable model shows its id.
        /// </summary>
        internal IReadOnlyList<string> GetSelectedIndicatorNames()
        {
            var active = GetCurrentActiveIndicatorIds();
            return _candleMainIndicatorOrderIds.Concat(_candleViceIndicatorOrderIds)
                .Where(active.Contains)
                .Select(id => GetResolvedIndicatorModel(id)?.Name ?? id)
                .ToList();
        }

        /// <summary>Moves keyboard focus to the chart surface so its shortcuts work at once.</summary>
        internal void FocusDrawingControl()
        {
            _drawingControl.Focus();
        }

        private ChartDisplayPreference GetCandleDisplayPreference()
        {
            return _preferenceService.GetPreference(_preferenceScopeId, ChartPreferenceKind.Candle);
        }

        /// <summary>
        /// Uses the in-memory order lists as the active input when they hold anything, and seeds
        /// from the saved active ids otherwise. The saved order is then normalized against the
        /// available main and sub-chart ids.
        /// </summary>
        private void ConfigureCandleIndicatorOrder(
            IReadOnlyList<string> availableIndicatorIds,
            ChartDisplayPreference preference)
        {
            var previousMainActiveIndicatorIds = _candleMainIndicatorOrderIds.ToList();
            var previousViceActiveIndicatorIds = _candleViceIndicatorOrderIds.ToList();
            IEnumerable<string> mainActiveIndicatorIds = previousMainActiveIndicatorIds.Count > 0
                ? previousMainActiveIndicatorIds
                : preference.ActiveMainIndicatorIds;
            IEnumerable<string> viceActiveIndicatorIds = previousViceActiveIndicatorIds.Count > 0
                ? previousViceActiveIndicatorIds
                : preference.ActiveViceIndicatorIds;

            _candleMainIndicatorOrderIds.Clear();
            _candleMainIndicatorOrderIds.AddRange(IndicatorOrderingPolicy.NormalizeIndicatorOrder(
                preference.MainIndicatorOrderIds,
                mainActiveIndicatorIds,
                availableIndicatorIds.Where(IndicatorConfig.IsMainIndicator)));

            _candleViceIndicatorOrderIds.Clear();
            _candleViceIndicatorOrderIds.AddRange(IndicatorOrderingPolicy.NormalizeIndicatorOrder(
                preference.ViceIndicatorOrderIds,
                viceActiveIndicatorIds,
                availableIndicatorIds.Where(id => !IndicatorConfig.IsMainIndicator(id))));
        }

        /// <summary>
        /// True when a layout was saved explicitly or any active id is stored.
        /// </summary>
        private bool HasSavedIndicatorPreference()
        {
            var preference = _preferenceService.GetPreference(_preferenceScopeId, ChartPreferenceKind.Candle);

            return preference.HasSavedIndicatorLayout
                || preference.ActiveMainIndicatorIds.Count > 0
                || preference.ActiveViceIndicatorIds.Count > 0;
        }

        /// <summary>
        /// Yields the active ids in preferred order first, then the rest in set order. Example:
        /// active {B, C, D} with preferred [C, A, B] yields C, B, then D; an id repeated in the
        /// input appears once.
        /// </summary>
        private static IEnumerable<string> OrderActiveIndicators(
            IEnumerable<string> activeIndicatorIds,
            IReadOnlyList<string> preferredOrder)
        {
            var activeIds = activeIndicatorIds.ToHashSet(StringComparer.Ordinal);

            foreach (var indicatorId in preferredOrder)
            {
                if (activeIds.Remove(indicatorId))
                {
                    yield return indicatorId;
                }
            }

            foreach (var indicatorId in activeIds)
            {
                yield return indicatorId;
            }
        }

        private bool IsIndicatorActive(string indicatorId)
        {
            return _indicatorActivation.ContainsRuntime(indicatorId);
        }

        #endregion
        /// <summary>
        /// Checks the active state after activation rather than the returned failure, because an
        /// already active id returns null; a missing failure becomes a generic prompt.
        /// </summary>
        private void OnIndicatorToggled(string indicatorId, bool isChecked)
        {
            if (isChecked)
            {
                var failure = ActivateIndicator(indicatorId);
                if (!IsIndicatorActive(indicatorId))
                {
                    ShowIndicatorActivationFailurePrompt(indicatorId, failure);
                }
            }
            else
            {
                DeactivateIndicator(indicatorId);
            }
        }

        /// <summary>
        /// Returns the resulting active state so the library view can correct its checkbox.
        /// </summary>
        internal bool ApplyIndicatorLibraryToggle(string indicatorId, bool isChecked)
        {
            OnIndicatorToggled(indicatorId, isChecked);
            return IsIndicatorActive(indicatorId);
        }

        /// <summary>
        /// Ignored during a profile apply. Otherwise the incoming order is normalized, applied and
        /// saved; ApplyIndicatorLibraryOrder does the same for direct callers.
        /// </summary>
        private void OnIndicatorOrderChanged(
            IReadOnlyList<string> mainOrderIds,
            IReadOnlyList<string> viceOrderIds)
        {
            if (_isApplyingIndicatorProfile)
            {
                return;
            }

            UpdateCandleIndicatorOrder(mainOrderIds, viceOrderIds);
            ApplyCandleIndicatorOrder();
            SaveIndicatorOrderPreference();
        }

        internal void ApplyIndicatorLibraryOrder(
            IReadOnlyList<string> mainOrderIds,
            IReadOnlyList<string> viceOrderIds)
        {
            if (_isApplyingIndicatorProfile)
            {
                return;
            }

            UpdateCandleIndicatorOrder(mainOrderIds, viceOrderIds);
            ApplyCandleIndicatorOrder();
            SaveIndicatorOrderPreference();
        }

        /// <summary>
        /// Normalizes both incoming lists against the current order and the available ids, then
        /// replaces the stored lists.
        /// </summary>
        private void UpdateCandleIndicatorOrder(
            IReadOnlyList<string> mainOrderIds,
            IReadOnlyList<string> viceOrderIds)
        {
            var availableIndicatorIds = _availableIndicatorIds.ToList();
            var normalizedMainOrder = IndicatorOrderingPolicy.NormalizeIndicatorOrder(
                mainOrderIds,
                _candleMainIndicatorOrderIds,
                availableIndicatorIds.Where(IndicatorConfig.IsMainIndicator)).ToList();
            var normalizedViceOrder = IndicatorOrderingPolicy.NormalizeIndicatorOrder(
                viceOrderIds,
                _candleViceIndicatorOrderIds,
                availableIndicatorIds.Where(id => !IndicatorConfig.IsMainIndicator(id))).ToList();
            _candleMainIndicatorOrderIds.Clear();
            _candleMainIndicatorOrderIds.AddRange(normalizedMainOrder);
            _candleViceIndicatorOrderIds.Clear();
            _candleViceIndicatorOrderIds.AddRange(normalizedViceOrder);
        }

        /// <summary>
        /// A null failure becomes a generic Unavailable one; the prompt anchors to the owning
        /// window when there is one.
        /// </summary>
        private void ShowIndicatorActivationFailurePrompt(
            string indicatorId,
            IndicatorActivationFailure? failure)
        {
            var indicatorName = GetResolvedIndicatorModel(indicatorId)?.Name ?? indicatorId;
            failure ??= new IndicatorActivationFailure(IndicatorActivationFailureKind.Unavailable, string.Empty);

            var owner = TopLevel.GetTopLevel(this) as Window;
            GalvaRiaGlobalPromptService.ShowWarning(
                failure.Title,
                failure.GetUserMessage(indicatorName),
                anchorWindow: owner);
        }

        /// <summary>
        /// Returns null on success or when the id is already active, and a failure otherwise.
        /// Steps: create, attach, record, tick both lists, refresh titles, reload history if
        /// needed, refresh supplemental data, broadcast, reorder and save. On creation failure the
        /// drawer is unticked so the UI matches.
        /// </summary>
        private IndicatorActivationFailure? ActivateIndicator(string indicatorId)
        {
            if (IsIndicatorActive(indicatorId))
            {
                return null;
            }

            var model = GetResolvedIndicatorModel(indicatorId);
            if (model is null)
            {
                return new IndicatorActivationFailure(
                    IndicatorActivationFailureKind.Unavailable,
                    "未找到指标模型: " + indicatorId);
            }

            var runtimeModel = PrepareRuntimeModel(model);
            if (!_indicatorRuntimeFactory.TryCreate(
                _indicatorRuntimeHost,
                indicatorId,
                runtimeModel,
                out var runtime,
                out var failure))
            {
                LogHelper.Quote.LogError($"[{nameof(CandleChartWidget)}] {failure?.DiagnosticMessage}");
                _indicatorSelectorDrawer?.SetIndicatorChecked(indicatorId, false);
                return failure;
            }

            runtime!.Attach();
            _indicatorActivation.SetRuntime(indicatorId, runtime);
            _indicatorBar.SetIndicatorChecked(indicatorId, true);
            _indicatorSelectorDrawer?.SetIndicatorChecked(indicatorId, true);
            if (_drawingControl!.DataSource.Count > 0)
            {
                RefreshAllTitleBarLines();
            }

            EnsureHistoryRequirementsForActiveIndicators();
            _ = RefreshSupplementalIndicatorDataAsync(
                _security,
                _drawingControl.DataSource.Candles.ToList(),
                CancellationToken.None);
            _drawingControl.PluginHost.BroadcastEvent(ChartEventType.IndicatorActivated, indicatorId);
            ApplyCandleIndicatorOrder();
            SaveIndicatorPreference();
            return null;
        }

        /// <summary>
        /// Blank ids are ignored. The change is applied directly on the UI thread and posted
        /// otherwise, since it may be published from a background continuation.
        /// </summary>
        private void OnIndicatorCloudSyncChanged(IndicatorCloudSyncChangedEvent change)
        {
            if (string.IsNullOrWhiteSpace(change.IndicatorId))
            {
                return;
            }

            if (Dispatcher.UIThread.CheckAccess())
            {
                ApplyCloudIndicatorSyncChange(change);
                return;
            }

            Dispatcher.UIThread.Post(() => ApplyCloudIndicatorSyncChange(change), DispatcherPriority.Background);
        }

        /// <summary>
        /// Uninstalls and system unavailability drop the override and deactivate. Installs, updates
        /// and parameter changes drop overrides for both ids and either migrate to a new id or
        /// force a rebuild. Any kind the refresh policy flags reloads the profile, and an open
        /// settings window refreshes the indicator.
        /// </summary>
        private void ApplyCloudIndicatorSyncChange(IndicatorCloudSyncChangedEvent change)
        {
            try
            {
                switch (change.ChangeKind)
                {
                    case IndicatorCloudSyncChangeKind.CustomUninstalled:
                    case IndicatorCloudSyncChangeKind.SquareUninstalled:
                        _indicatorActivation.RemoveOverride(change.IndicatorId);
                        DeactivateIndicator(change.IndicatorId);
                        break;
                    case IndicatorCloudSyncChangeKind.SquareInstalled:
                    case IndicatorCloudSyncChangeKind.CustomUpdated:
                    case IndicatorCloudSyncChangeKind.ParametersChanged:
                        _indicatorActivation.RemoveOverride(change.IndicatorId);
                        if (!string.IsNullOrWhiteSpace(change.PreviousIndicatorId))
                        {
                            _indicatorActivation.RemoveOverride(change.PreviousIndicatorId);
                        }

                        if (!TryMigrateActiveIndicatorId(change))
                        {
                            RebuildActiveIndicator(change.IndicatorId, force: true);
                        }
                        break;
                    case IndicatorCloudSyncChangeKind.SystemUnavailable:
                        _indicatorActivation.RemoveOverride(change.IndicatorId);
                        DeactivateIndicator(change.IndicatorId);
                        break;
                }

                if (IndicatorRuntimeRefreshPolicy.RequiresProfileRefresh(change))
                {
                    InitializeIndicatorBar(force: true);
                }

                if (change.ChangeKind is IndicatorCloudSyncChangeKind.CustomUpdated
                    or IndicatorCloudSyncChangeKind.ParametersChanged
                    or IndicatorCloudSyncChangeKind.SquareInstalled)
                {
                    _indicatorSettingWindow?.RefreshIndicator(change.IndicatorId);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"[CandleChartWidget] 应用指标云端同步变更失败: indicator={change.IndicatorId}, error={ex.Message}");
            }
        }

        /// <summary>
        /// Handles an indicator re-identified under a new id. The order lists are rewritten in
        /// place; if the old id was inactive, only the order is saved. Otherwise the runtime is
        /// swapped under the profile flag, restoring the caller's flag value, and the layout saved
        /// once. It returns false only when there is no distinct previous id.
        /// </summary>
        private bool TryMigrateActiveIndicatorId(IndicatorCloudSyncChangedEvent change)
        {
            var previousIndicatorId = change.PreviousIndicatorId;
            if (string.IsNullOrWhiteSpace(previousIndicatorId)
                || string.Equals(previousIndicatorId, change.IndicatorId, StringComparison.Ordinal))
            {
                return false;
            }

            var orderChanged = IndicatorRuntimeRefreshPolicy.TryMigrateOrderedIds(
                _candleMainIndicatorOrderIds,
                previousIndicatorId,
                change.IndicatorId);
            orderChanged |= IndicatorRuntimeRefreshPolicy.TryMigrateOrderedIds(
                _candleViceIndicatorOrderIds,
                previousIndicatorId,
                change.IndicatorId);

            if (!IsIndicatorActive(previousIndicatorId))
            {
                if (orderChanged)
                {
                    SaveIndicatorOrderPreference();
                }
                return true;
            }

            var wasApplyingIndicatorProfile = _isApplyingIndicatorProfile;
            _isApplyingIndicatorProfile = true;
            try
            {
                DeactivateIndicator(previousIndicatorId);
                ActivateIndicator(change.IndicatorId);
            }
            finally
            {
                _isApplyingIndicatorProfile = wasApplyingIndicatorProfile;
            }

            ApplyCandleIndicatorOrder();
            SaveIndicatorPreference();
            return true;
        }

        /// <summary>
        /// Only active runtimes with a resolvable model are rebuilt, and special indicators are
        /// promoted first. Otherwise a rebuild runs when forced or when
        /// HasIndicatorRuntimeModelChanged finds a difference; title lines are refreshed only for
        /// forced rebuilds.
        /// </summary>
        private void RebuildActiveIndicator(string indicatorId, bool force = false)
        {
            if (!_indicatorActivation.TryGetRuntime(indicatorId, out var runtime))
            {
                return;
            }

            var model = GetResolvedIndicatorModel(indicatorId);
            if (model is null)
            {
                return;
            }

            var runtimeModel = PrepareRuntimeModel(model);
            if (PromoteIndicatorRuntimeToSpecialIfNeeded(indicatorId, runtimeModel, runtime))
            {
                return;
            }

            if (force || HasIndicatorRuntimeModelChanged(runtime.Model, runtimeModel))
            {
                if (runtime.TryRebuild(runtimeModel, out var error))
                {
                    EnsureHistoryRequirementsForActiveIndicators();
                    if (force)
                    {
                        RefreshAllTitleBarLines();
                    }
                }
                else
                {
                    LogHelper.Quote.LogError($"[{nameof(CandleChartWidget)}] Failed to rebuild indicator {indicatorId}: {error}");
                }
            }
        }

        /// <summary>
        /// Line styles are compared after normalization, so formatting differences alone do not
        /// trigger a rebuild.
        /// </summary>
        private static bool HasIndicatorRuntimeModelChanged(
            IndicatorModel runtimeModel,
            IndicatorModel expectedModel)
        {
            return !string.Equals(runtimeModel.SourceCode, expectedModel.SourceCode, StringComparison.Ordinal)
                   || !string.Equals(runtimeModel.Name, expectedModel.Name, StringComparison.Ordinal)
                   || runtimeModel.Digit != expectedModel.Digit
                   || !string.Equals(runtimeModel.ExtraYLines, expectedModel.ExtraYLines, StringComparison.Ordinal)
                   || !string.Equals(runtimeModel.Params, expectedModel.Params, StringComparison.Ordinal)
                   || runtimeModel.IsMain != expectedModel.IsMain
                   || runtimeModel.EffectiveAttachedType != expectedModel.EffectiveAttachedType
                   || !string.Equals(
                       IndicatorLineStyle.NormalizeJsonForCloud(runtimeModel.LineStyles, runtimeModel.SourceCodeLang),
                       IndicatorLineStyle.NormalizeJsonForCloud(expectedModel.LineStyles, expectedModel.SourceCodeLang),
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true when it handled the rebuild: for an id the special factory claims but whose
        /// runtime is not yet special, the old runtime is detached and replaced in the same order
        /// slot. If creation fails, the id is removed and the bar unticked, and true is still
        /// returned so no normal rebuild follows.
        /// </summary>
        private bool PromoteIndicatorRuntimeToSpecialIfNeeded(
            string indicatorId,
            IndicatorModel expectedModel,
            IChartIndicatorRuntime runtime)
        {
            if (_specialIndicatorFactory?.IsSpecialIndicator(indicatorId) != true || runtime.IsSpecialRuntime)
            {
                return false;
            }

            runtime.Detach();
            _indicatorActivation.RemoveRuntimePreservingOrder(indicatorId);
            if (!_indicatorRuntimeFactory.TryCreate(
                _indicatorRuntimeHost,
                indicatorId,
                expectedModel,
                out var specialRuntime,
                out var failure))
            {
                LogHelper.Quote.LogError($"[{nameof(CandleChartWidget)}] {failure?.DiagnosticMessage}");
                _indicatorBar.SetIndicatorChecked(indicatorId, false);
                _indicatorActivation.RemoveRuntime(indicatorId);
                return true;
            }

            specialRuntime!.Attach();
            _indicatorActivation.ReplaceRuntimePreservingOrder(indicatorId, specialRuntime);
            _indicatorBar.SetIndicatorChecked(indicatorId, true);
            if (_drawingControl!.DataSource.Count > 0)
            {
                RefreshAllTitleBarLines();
                _drawingControl.RefreshIndicators();
                _ = RefreshSupplementalIndicatorDataAsync(
                    _security,
                    _drawingControl.DataSource.Candles.ToList(),
                    CancellationToken.None);
            }

            return true;
        }
        /// <summary>
        /// Inactive ids return early. Otherwise it detaches, unticks both lists, refreshes titles,
        /// broadcasts and saves; the save is skipped during a profile apply.
        /// </summary>
        private void DeactivateIndicator(string indicatorId)
        {
            if (!_indicatorActivation.TryGetRuntime(indicatorId, out var runtime))
            {
                return;
            }

            runtime.Detach();
            _indicatorActivation.RemoveRuntime(indicatorId);
            _indicatorBar.SetIndicatorChecked(indicatorId, false);
            _indicatorSelectorDrawer?.SetIndicatorChecked(indicatorId, false);
            if (_drawingControl!.DataSource.Count > 0)
            {
                RefreshAllTitleBarLines();
            }

            _drawingControl.PluginHost.BroadcastEvent(ChartEventType.IndicatorDeactivated, indicatorId);
            SaveIndicatorPreference();
        }

        /// <summary>
        /// With explicit order lists, saves layout and order together; otherwise only the layout.
        /// Skipped while a profile is being applied.
        /// </summary>
        private void SaveIndicatorPreference()
        {
            if (_isApplyingIndicatorProfile)
            {
                return;
            }

            var orderedIndicatorIds = _indicatorActivation.GetOrderedRuntimeIds();
            if (_candleMainIndicatorOrderIds.Count > 0 || _candleViceIndicatorOrderIds.Count > 0)
            {
                _preferenceService.SaveIndicatorLayoutAndOrder(
                    _preferenceScopeId,
                    ChartPreferenceKind.Candle,
                    orderedIndicatorIds.Where(IndicatorConfig.IsMainIndicator),
                    orderedIndicatorIds.Where(id => !IndicatorConfig.IsMainIndicator(id)),
                    _candleMainIndicatorOrderIds,
                    _candleViceIndicatorOrderIds);
            }
            else
            {
                _preferenceService.SaveIndicatorLayout(
                    _preferenceScopeId,
                    ChartPreferenceKind.Candle,
                    orderedIndicatorIds.Where(IndicatorConfig.IsMainIndicator),
                    orderedIndicatorIds.Where(id => !IndicatorConfig.IsMainIndicator(id)));
            }
        }

        /// <summary>
        /// Nothing happens when both lists are empty. Otherwise activation, drawing order,
        /// sub-charts and headers are all reordered from the same lists before a full redraw.
        /// </summary>
        private void ApplyCandleIndicatorOrder()
        {
            if (_candleMainIndicatorOrderIds.Count == 0 && _candleViceIndicatorOrderIds.Count == 0)
            {
                return;
            }

            _indicatorActivation.ReorderCategory(true, _candleMainIndicatorOrderIds);
            _indicatorActivation.ReorderCategory(false, _candleViceIndicatorOrderIds);
            _drawingControl.ReorderMainIndicators(_candleMainIndicatorOrderIds);
            _drawingControl.SubChartManager.ReorderSubCharts(_candleViceIndicatorOrderIds);
            _overlayUIElement.ReorderMainIndicatorHeaders(_candleMainIndicatorOrderIds);
            _overlayUIElement.ReorderSubChartHeaders(_candleViceIndicatorOrderIds);
            _drawingControl.RequestFullRefresh();
        }

        /// <summary>
        /// Unlike SaveIndicatorPreference this runs during no-flag calls only, and saves the layout
        /// as well only when one is already stored.
        /// </summary>
        private void SaveIndicatorOrderPreference()
        {
            var orderedIndicatorIds = _indicatorActivation.GetOrderedRuntimeIds();
            if (HasSavedIndicatorPreference())
            {
                _preferenceService.SaveIndicatorLayoutAndOrder(
                    _preferenceScopeId,
                    ChartPreferenceKind.Candle,
                    orderedIndicatorIds.Where(IndicatorConfig.IsMainIndicator),
                    orderedIndicatorIds.Where(id => !IndicatorConfig.IsMainIndicator(id)),
                    _candleMainIndicatorOrderIds,
                    _candleViceIndicatorOrderIds);
            }
            else
            {
                _preferenceService.SaveIndicatorOrder(
                    _preferenceScopeId,
                    ChartPreferenceKind.Candle,
                    _candleMainIndicatorOrderIds,
                    _candleViceIndicatorOrderIds);
            }
        }

        /// <summary>
        /// The commodity indicator opens its own dialog, which refreshes supplemental data when the
        /// spot index changes. Other indicators share one modeless window: an open window is
        /// restored and focused on the indicator instead of opening another.
        /// </summary>
        private void OpenIndicatorSettings(string indicatorId)
        {
            var model = GetResolvedIndicatorModel(indicatorId);
            if (model == null)
            {
                return;
            }

            var parent = TopLevel.GetTopLevel(this) as Window;
            if (indicatorId == IndicatorIds.CandleCommodityIndicatorId)
            {
                if (_security == null || Security.IsNullOrBad(_security))
                    return;
                var settings = new CandleCommoditySettingsWindow(_security);
                settings.SpotIndexChanged += spotIndexId =>
                {
                    _ = RefreshSupplementalIndicatorDataAsync(
                        _security,
                        _drawingControl!.DataSource.Candles.ToList(),
                        CancellationToken.None);
                };
                if (parent is not null)
                    settings.ShowDialog(parent);
                else
                    settings.Show();
                return;
            }

            if (_indicatorSettingWindow is not null)
            {
                _indicatorSettingWindow.WindowState = WindowState.Normal;
                _indicatorSettingWindow.UpdatePeriodDisplayName(_period.name);
                _indicatorSettingWindow.SelectIndicator(indicatorId);
                _indicatorSettingWindow.Activate();
                return;
            }

            var window = new IndicatorSettingWindow(
                indicatorId,
                GetResolvedIndicatorModel,
                _availableIndicatorIds,
                periodDisplayName: _period.name);
            window.IndicatorPreviewChanged += ApplyIndicatorSettingChange;
            window.IndicatorSettingsChanged += PersistIndicatorSettingChange;
            window.IndicatorSourceEditRequested += OpenIndicatorSourceEditor;
            window.Closed += OnIndicatorSettingWindowClosed;
            _indicatorSettingWindow = window;
            window.ShowDetachedModeless(this);
        }

        private void OnIndicatorSettingWindowClosed(object? sender, EventArgs e)
        {
            if (sender is IndicatorSettingWindow window)
            {
                window.IndicatorPreviewChanged -= ApplyIndicatorSettingChange;
                window.IndicatorSettingsChanged -= PersistIndicatorSettingChange;
                window.IndicatorSourceEditRequested -= OpenIndicatorSourceEditor;
                window.Closed -= OnIndicatorSettingWindowClosed;
            }

            _indicatorSettingWindow = null;
        }

        /// <summary>
        /// The security is passed only when valid, and the period as its id string.
        /// </summary>
        private void OpenIndicatorSourceEditor(string indicatorId)
        {
            var service = ServiceLocator.TryGetService<IIndicatorWorkspaceService>();
            if (service is null)
            {
                LogHelper.Quote.LogWarn("[CandleChartWidget] 指标源码编辑器服务未注册。");
                return;
            }

            service.OpenEditor(new IndicatorWorkspaceOpenRequest(
                TopLevel.GetTopLevel(this) as Window,
                indicatorId,
                Source: IndicatorSettingWindow.SourceEditEntryPoint,
                Security: _security is { } security && Security.IsGood(security) ? security : null,
                PeriodKey: _period.Id().ToString()));
        }

        internal void OpenIndicatorLibrarySettings(string indicatorId)
        {
            OpenIndicatorSettings(indicatorId);
        }

        /// <summary>
        /// An override wins over the persisted model. For a formula runtime the engine then fills
        /// in the calculated line styles.
        /// </summary>
        private IndicatorModel? GetResolvedIndicatorModel(string indicatorId)
        {
            var hasOverride = _indicatorActivation.TryGetOverride(indicatorId, out var model);
            if (!hasOverride)
            {
                model = GetPersistedIndicatorModel(indicatorId);
            }
            if (model != null &&
                _indicatorActivation.TryGetRuntime(indicatorId, out var runtime) &&
                runtime is FormulaIndicatorRuntime formulaRuntime)
            {
                return formulaRuntime.Engine.ResolveCalculatedLineStyles(model);
            }
            return model;
        }

        /// <summary>
        /// Starts from a shallow copy of the catalog model. Local custom indicators take
        /// period-specific parameters from their own JSON; others use saved override parameters if
        /// present. Saved line styles and extra Y lines are laid over, and cloud parameters for the
        /// period are applied last.
        /// </summary>
        private IndicatorModel? GetPersistedIndicatorModel(string indicatorId)
        {
            var persistedOverride = _preferenceService.GetEffectiveIndicatorOverride(
                _preferenceScopeId,
                ChartPreferenceKind.Candle,
                _period.Key,
                indicatorId);
            var baseModel = IndicatorConfig.GetIndicatorById(indicatorId);
            if (baseModel is null)
            {
                return null;
            }

            var resolvedModel = baseModel.ShallowCopy();
            var periodKey = _period.Id().ToString();
            if (IndicatorCatalogService.IsLocalCustomIndicatorModel(baseModel))
            {
                resolvedModel.Params = IndicatorParamModel.ResolvePeriodJson(resolvedModel.Params, periodKey);
            }
            else if (persistedOverride is not null && !string.IsNullOrEmpty(persistedOverride.ParamsJson))
            {
                resolvedModel.Params = persistedOverride.ParamsJson;
            }

            if (persistedOverride is not null && !string.IsNullOrEmpty(persistedOverride.LineStylesJson))
            {
                resolvedModel.LineStyles = persistedOverride.LineStylesJson;
            }

            if (persistedOverride?.ExtraYLines is not null)
                resolvedModel.ExtraYLines = persistedOverride.ExtraYLines;

            return IndicatorCloudParameterSyncService.Shared.ApplyToModel(resolvedModel, periodKey);
        }

        /// <summary>
        /// Preview path: a no-op change returns early. Otherwise the override is updated, the
        /// runtime rebuilt, history needs checked, titles refreshed and listeners notified.
        /// </summary>
        private void ApplyIndicatorSettingChange(IndicatorSettingChange change)
        {
            // 设置窗只发布完整设置快照，这里统一判断为预览/保存并刷新当前运行时。
            if (!ApplyIndicatorOverride(change))
            {
                return;
            }

            var model = GetResolvedIndicatorModel(change.IndicatorId);
            if (model is null)
            {
                return;
            }

            RebuildIndicator(change.IndicatorId, PrepareRuntimeModel(model));
            EnsureHistoryRequirementsForActiveIndicators();
            RefreshAllTitleBarLines();

            _drawingControl!.PluginHost.DispatchEvent(
                ChartEventType.IndicatorParamsChanged,
                new IndicatorEventArgs { IndicatorId = change.IndicatorId });
        }

        /// <summary>
        /// An async void handler, so all exceptions are caught. Local custom indicators store only
        /// line styles here and their parameters through the catalog service. Others save locally
        /// and, when IsCloudSync is 1, to the cloud. ConfigureAwait(false) lets the publish run off
        /// the UI thread, which OnIndicatorCloudSyncChanged handles.
        /// </summary>
        private async void PersistIndicatorSettingChange(IndicatorSettingChange change)
        {
            try
            {
                var periodKey = _period.Id().ToString();
                LogHelper.Quote.LogInfo($"[CandleChartWidget] 指标设置变更进入持久化: indicator={change.IndicatorId}, period={periodKey}, applyToAll={change.ApplyToAllPeriods}, params={change.ParamsJson}, lineStyles={change.LineStylesJson}");

                var presetModel = IndicatorConfig.GetIndicatorById(change.IndicatorId);
                if (IndicatorCatalogService.IsLocalCustomIndicatorModel(presetModel))
                {
                    _preferenceService.SaveIndicatorSetting(
                        _preferenceScopeId,
                        ChartPreferenceKind.Candle,
                        _period.Key,
                        change.IndicatorId,
                        string.Empty,
                        change.LineStylesJson,
                        change.ApplyToAllPeriods,
                        null);
                    var catalogService = ServiceLocator.TryGetService<IIndicatorCatalogService>();
                    var completed = catalogService is not null
                        && await catalogService.SaveLocalIndicatorParametersAsync(
                            change.IndicatorId,
                            periodKey,
                            change.ParamsJson,
                            change.ApplyToAllPeriods).ConfigureAwait(false);
                    LogHelper.Quote.LogInfo($"[CandleChartWidget] 本地指标参数模型回写完成: indicator={change.IndicatorId}, period={periodKey}, succeeded={completed}");
                    return;
                }

                var localSettingsSaved = _preferenceService.SaveIndicatorSetting(
                    _preferenceScopeId,
                    ChartPreferenceKind.Candle,
                    _period.Key,
                    change.IndicatorId,
                    change.ParamsJson,
                    change.LineStylesJson,
                    change.ApplyToAllPeriods,
                    null);

                var needsCloudSave = presetModel?.IsCloudSync == 1;
                LogHelper.Quote.LogInfo($"[CandleChartWidget] 指标云端保存分支: indicator={change.IndicatorId}, modelFound={presetModel != null}, isCloudSync={(presetModel == null ? "<null>" : presetModel.IsCloudSync.ToString())}, willSave={needsCloudSave}");

                if (localSettingsSaved && !needsCloudSave)
                {
                    // Non-cloud indicators announce the change as soon as the local save succeeds.
                    PublishIndicatorParameterSettingsChanged(change.IndicatorId);
                }

                if (needsCloudSave)
                {
                    LogHelper.Quote.LogInfo($"[CandleChartWidget] 发起指标云端保存: indicator={change.IndicatorId}, period={periodKey}, applyToAll={change.ApplyToAllPeriods}");
                    var completed = await IndicatorCloudParameterSyncService.Shared.SaveAsync(
                        change.IndicatorId,
                        periodKey,
                        change.ParamsJson,
                        change.LineStylesJson,
                        change.ApplyToAllPeriods).ConfigureAwait(false);
                    LogHelper.Quote.LogInfo($"[CandleChartWidget] 指标云端参数保存完成: indicator={change.IndicatorId}, succeeded={completed}");
                    if (completed)
                    {
                        // 仅在远端保存成功后广播。
                        PublishIndicatorParameterSettingsChanged(change.IndicatorId);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[CandleChartWidget] 指标设置持久化失败: indicator={change.IndicatorId}, error={ex}");
            }
        }

        /// <summary>
        /// Publishes a ParametersChanged event, which other charts, and this one through its own
        /// subscription, use to rebuild the indicator.
        /// </summary>
        private static void PublishIndicatorParameterSettingsChanged(string indicatorId)
        {
            GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
            {
                IndicatorId = indicatorId,
                ChangeKind = IndicatorCloudSyncChangeKind.ParametersChanged
            });
        }

        /// <summary>
        /// Logs when the runtime refuses the rebuild; inactive ids are ignored.
        /// </summary>
        private void RebuildIndicator(string indicatorId, IndicatorModel changedModel)
        {
            if (!_indicatorActivation.TryGetRuntime(indicatorId, out var runtime))
            {
                return;
            }

            if (!runtime.TryRebuild(changedModel, out var error))
            {
                LogHelper.Quote.LogError($"[{nameof(CandleChartWidget)}] {error}");
            }
        }

        /// <summary>
        /// Returns false for an unknown id or a change equal to the current model. A change equal
        /// to the persisted model drops the override; any other change stores an override copied
        /// from the preset model with the new parameters and normalized line styles.
        /// </summary>
        private bool ApplyIndicatorOverride(IndicatorSettingChange change)
        {
            var presetModel = IndicatorConfig.GetIndicatorById(change.IndicatorId);
            if (presetModel == null)
            {
                return false;
            }

            var changedLineStyles = IndicatorLineStyle.NormalizeJsonForCloud(
                change.LineStylesJson,
                presetModel.SourceCodeLang);
            var current = GetResolvedIndicatorModel(change.IndicatorId);
            if (current is not null
                && current.Params == change.ParamsJson
                && IndicatorLineStyle.NormalizeJsonForCloud(current.LineStyles, current.SourceCodeLang) == changedLineStyles)
            {
                return false;
            }

            var persisted = GetPersistedIndicatorModel(change.IndicatorId);
            if (persisted is not null
                && persisted.Params == change.ParamsJson
                && IndicatorLineStyle.NormalizeJsonForCloud(persisted.LineStyles, persisted.SourceCodeLang) == changedLineStyles)
            {
                _indicatorActivation.RemoveOverride(change.IndicatorId);
                return true;
            }

            var overrideModel = presetModel.ShallowCopy();
            overrideModel.Params = change.ParamsJson;
            overrideModel.LineStyles = changedLineStyles;
            _indicatorActivation.SetOverride(change.IndicatorId, overrideModel);
            return true;
        }

        /// <summary>
        /// Makes every pending batch stale without starting a new calculation.
        /// </summary>
        private void InvalidateFormulaCalculations()
        {
            Interlocked.Increment(ref _formulaCalculationVersion);
        }

        /// <summary>
        /// Takes a new version first, so earlier batches become stale. Engines are captured under
        /// the lock, security info is read on the caller, and the candles are copied. The
        /// calculation runs on the thread pool under the same lock, and each result is snapshotted;
        /// cancellation before or after produces a batch marked cancelled.
        /// </summary>
        private async Task<FormulaCalculationBatch> CalculateFormulaResultsAsync(
            IReadOnlyList<CandleItem> candles,
            int changedStartIndex,
            CancellationToken token,
            bool useIncremental = false)
        {
            var version = Interlocked.Increment(ref _formulaCalculationVersion);
            List<(string IndicatorId, FormulaEngine Engine)> mainTargets;
            List<(string IndicatorId, FormulaEngine Engine)> subTargets;

            FormulaCalculationBatch CancelledBatch() => new FormulaCalculationBatch(version, [], [], 0, true);

            lock (_formulaCalculationSync)
            {
                mainTargets = _drawingControl.CaptureMainIndicatorEngines();
                subTargets = _drawingControl.SubChartManager.CaptureFormulaEngines();
            }

            if (mainTargets.Count == 0 && subTargets.Count == 0)
                return new FormulaCalculationBatch(version, [], [], 0, false);

            var secCode = _security?.Code.ToString() ?? string.Empty;
            var secMarket = _security?.Market.ToString() ?? string.Empty;
            var periodRealId = _period?.GetRealId() ?? 16384;
            if (token.IsCancellationRequested)
                return CancelledBatch();
            var snapshot = candles.ToList();
            return await Task.Run(() =>
            {
                if (token.IsCancellationRequested)
                    return CancelledBatch();

                var mainResults = new List<(string IndicatorId, FormulaEngine Engine, FormulaResult Result)>();
                var subResults = new List<(string IndicatorId, FormulaEngine Engine, FormulaResult Result)>();
                var stopwatch = Stopwatch.GetTimestamp();
                long formulaElapsedMs;
                lock (_formulaCalculationSync)
                {
                    foreach (var target in mainTargets)
                    {
                        var indicatorId = target.IndicatorId;
                        var engine = target.Engine;
                        engine.SetSecurityInfo(secCode, secMarket, periodRealId, priceDecimal: 1);
                        var result = useIncremental
                            ? engine.RecalculateIncremental(snapshot, changedStartIndex)
                            : engine.Recalculate(snapshot, changedStartIndex);
                        mainResults.Add((indicatorId, engine, result.CreateSnapshot()));
                    }

                    foreach (var target in subTargets)
                    {
                        var indicatorId = target.IndicatorId;
                        var engine = target.Engine;
                        engine.SetSecurityInfo(secCode, secMarket, periodRealId, priceDecimal: 1);
                        var result = useIncremental
                            ? engine.RecalculateIncremental(snapshot, changedStartIndex)
                            : engine.Recalculate(snapshot, changedStartIndex);
                        subResults.Add((indicatorId, engine, result.CreateSnapshot()));
                    }
                }
                formulaElapsedMs = (long)Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds;
                if (token.IsCancellationRequested)
                    return CancelledBatch();

                return new FormulaCalculationBatch(version, mainResults, subResults, formulaElapsedMs);
            });
        }

        /// <summary>
        /// Recomputes the full series once and applies it if the context still matches; it is not
        /// retried again if this batch also goes stale.
        /// </summary>
        private async Task RetryFormulaCalculationAsync(
            Security security,
            Period period,
            List<CandleItem> candles,
            CancellationToken token)
        {
            if (token.IsCancellationRequested || candles.Count == 0)
            {
                return;
            }

            var retryBatch = await CalculateFormulaResultsAsync(candles, 0, token);
            if (retryBatch.IsCanceled || token.IsCancellationRequested)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (token.IsCancellationRequested || _security != security || _period != period)
                {
                    return;
                }

                ApplyFormulaResults(retryBatch, isRealtime: false);
                RefreshAllTitleBarLines();
            });
        }

        /// <summary>
        /// Bumps the version and runs the mutation under the formula lock, so no calculation sees a
        /// half-changed engine.
        /// </summary>
        private void MutateFormulaState(Action action)
        {
            lock (_formulaCalculationSync)
            {
                InvalidateFormulaCalculations();
                action();
            }
        }

        /// <summary>
        /// Encrypted source is resolved for execution, and if that fails the original model is
        /// returned. Then a whole-word, case-insensitive SHARECOUNTPERUNIT is replaced with the
        /// market's share count per unit, using 1 when the market reports 0. Example: with 100 per
        /// unit, VOL/SHARECOUNTPERUNIT becomes VOL/100. The input model is never changed; a copy
        /// carries the new text.
        /// </summary>
        private IndicatorModel PrepareRuntimeModel(IndicatorModel model)
        {
            var runtimeModel = model;
            if (model.SourceCodeEncrypt
                && !IndicatorSourceCodeResolver.TryResolveForExecution(
                    model,
                    out runtimeModel,
                    out _))
            {
                return model;
            }

            if (model.SourceCodeEncrypt)
            {
                model = runtimeModel;
            }

            if (string.IsNullOrWhiteSpace(model.SourceCode) || _security == null || Security.IsNullOrBad(_security))
            {
                return model;
            }

            if (model.SourceCode.IndexOf("SHARECOUNTPERUNIT", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return model;
            }

            var marketInfo = MarketEx.Info(_security.Market);
            var shareCountPerUnit = marketInfo.ShareCountPerUnit;
            if (shareCountPerUnit == 0)
            {
                shareCountPerUnit = 1;
            }

            var updatedSourceCode = Regex.Replace(
                model.SourceCode,
                @"\bSHARECOUNTPERUNIT\b",
                shareCountPerUnit.ToString(CultureInfo.InvariantCulture),
                RegexOptions.IgnoreCase);
            if (string.Equals(updatedSourceCode, model.SourceCode, StringComparison.Ordinal))
            {
                return model;
            }

            var updatedModel = model.ShallowCopy();
            updatedModel.SourceCode = updatedSourceCode;
            return updatedModel;
        }

        /// <summary>
        /// Lets every active runtime fetch external data in parallel, with one runtime's failure
        /// logged and ignored. A redraw follows only if some runtime asked for one and the security
        /// is still the same.
        /// </summary>
        private async Task RefreshSupplementalIndicatorDataAsync(
            Security security,
            IReadOnlyList<CandleItem> candles,
            CancellationToken cancellationToken)
        {
            if (security == null || Security.IsNullOrBad(security) || candles.Count == 0 || _indicatorActivation.RuntimeCount == 0)
            {
                return;
            }

            var context = IndicatorDataFeedContext.FromCandles(security, _period, candles);
            await Task.WhenAll(_indicatorActivation
                .SnapshotRuntimes()
                .Select(runtime => RefreshRuntimeExternalDataSafeAsync(runtime, context, cancellationToken)));
            if (!context.IsRedrawRequested)
            {
                return;
            }

            await context.InvokeOnUIThreadAsync(() =>
            {
                if (_security != security)
                {
                    return;
                }

                _drawingControl.RefreshIndicators();
                RefreshAllTitleBarLines();
            }, cancellationToken);
        }

        /// <summary>
        /// Cancellation is rethrown; other exceptions are logged with the indicator id.
        /// </summary>
        private static async Task RefreshRuntimeExternalDataSafeAsync(
            IChartIndicatorRuntime runtime,
            IIndicatorDataFeedContext context,
            CancellationToken cancellationToken)
        {
            try
            {
                await runtime.RefreshExternalDataAsync(context, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[{nameof(CandleChartWidget)}] indicator '{runtime.IndicatorId}' RefreshExternalDataAsync failed: {ex}");
            }
        }

        /// <summary>
        /// Applies the profile for the current security's market type; force skips the
        /// unchanged-market shortcut.
        /// </summary>
        private void InitializeIndicatorBar(bool force = false)
        {
            ApplyIndicatorMarketType(
                ChartIndicatorProfileResolver.ResolveCandleMarketType(_security, _marketType),
                force);
        }

        /// <summary>
        /// With the same market type and no force flag, it only rebuilds changed runtimes and
        /// reapplies the order. Otherwise it recomputes the available and active sets from the
        /// profile and saved preference, and swaps indicators under the profile flag so no
        /// intermediate layout is saved.
        /// </summary>
        /// <summary>
        /// Sets the indicators shown while no indicator layout is saved; applied now when a
        /// security is shown, otherwise with the next profile apply.
        /// </summary>
        public void SetDefaultActiveIndicators(IReadOnlyList<string> indicatorIds)
        {
            // The ids are copied, and with no valid security they wait for the next full profile
            // apply.
            _pendingDefaultActiveIndicatorIds = indicatorIds.ToList();
            if (!Security.IsNullOrBad(_security))
            {
                ApplyIndicatorMarketType(_marketType, force: true);
            }
        }

        /// <summary>
        /// Full path: picks the active input (host defaults when nothing is saved, else the profile
        /// input), resolves the profile and order, then under the profile flag deactivates
        /// indicators that became unavailable or, with a saved layout, are no longer active. It
        /// then sets up the bar and drawer and activates or rebuilds the active ones in preferred
        /// order; pending defaults are consumed here.
        /// </summary>
        private void ApplyIndicatorMarketType(string? marketType, bool force = false)
        {
            var normalizedMarketType = ChartIndicatorProfileResolver.NormalizeMarketType(marketType);
            if (!force && string.Equals(_marketType, normalizedMarketType, StringComparison.Ordinal))
            {
                RebuildActiveIndicatorsIfNecessary();
                ApplyCandleIndicatorOrder();
                return;
            }

            var previousActiveIndicatorIds = GetCurrentActiveIndicatorIds();
            var currentPreference = GetCandleDisplayPreference();
            var preferredActiveIndicatorIds = currentPreference.ActiveMainIndicatorIds
                .Concat(currentPreference.ActiveViceIndicatorIds)
                .ToList();
            var hasSavedIndicatorPreference = HasSavedIndicatorPreference();
            var profileActiveIndicatorIds = !hasSavedIndicatorPreference && _pendingDefaultActiveIndicatorIds is { Count: > 0 } defaultIds
                ? defaultIds
                : ChartIndicatorProfileResolver.SelectActiveIndicatorProfileInput(
                hasSavedIndicatorPreference,
                preferredActiveIndicatorIds,
                previousActiveIndicatorIds);
            _pendingDefaultActiveIndicatorIds = null;
            var indicatorProfile = ChartIndicatorProfileResolver.ResolveCandleProfile(
                _security,
                normalizedMarketType,
                profileActiveIndicatorIds);
            var availableIndicatorIds = indicatorProfile.AvailableIndicatorIds;
            var activeIndicatorIds = indicatorProfile.ActiveIndicatorIds;

            _marketType = indicatorProfile.MarketType;
            _availableIndicatorIds = availableIndicatorIds.ToHashSet(StringComparer.Ordinal);
            ConfigureCandleIndicatorOrder(availableIndicatorIds, currentPreference);

            _isApplyingIndicatorProfile = true;
            try
            {
                foreach (var indicatorId in previousActiveIndicatorIds
                    .Where(id => !_availableIndicatorIds.Contains(id) || (hasSavedIndicatorPreference && !activeIndicatorIds.Contains(id)))
                    .ToList())
                {
                    DeactivateIndicator(indicatorId);
                    previousActiveIndicatorIds.Remove(indicatorId);
                }

                _indicatorBar.SetupIndicators(IndicatorShortcutListResolver.Resolve(availableIndicatorIds), activeIndicatorIds);
                _indicatorSelectorDrawer.ConfigureIndicators(
                    ChartIndicatorProfileKind.Candle,
                    availableIndicatorIds,
                    activeIndicatorIds,
                    _candleMainIndicatorOrderIds,
                    _candleViceIndicatorOrderIds,
                    _security);

                foreach (var indicatorId in OrderActiveIndicators(activeIndicatorIds, preferredActiveIndicatorIds))
                {
                    if (!IsIndicatorActive(indicatorId))
                    {
                        ActivateIndicator(indicatorId);
                    }
                    else
                    {
                        RebuildActiveIndicator(indicatorId);
                    }
                }
            }
            finally
            {
                _isApplyingIndicatorProfile = false;
            }

            ApplyCandleIndicatorOrder();

            if (_drawingControl!.DataSource.Count > 0)
            {
                RefreshAllTitleBarLines();
            }
        }

        /// <summary>
        /// Cancelled or stale batches are refused and return false, prompting a retry. Realtime
        /// batches update only the most recent candles; full batches replace results and mark
        /// geometry dirty.
        /// </summary>
        private bool ApplyFormulaResults(FormulaCalculationBatch batch, bool isRealtime, int recentCandleCount = 0)
        {
            if (batch.IsCanceled)
            {
                return false;
            }

            if (batch.Version != Interlocked.Read(ref _formulaCalculationVersion))
            {
                return false;
            }

            lock (_formulaCalculationSync)
            {
                if (isRealtime)
                {
                    _drawingControl!.ApplyRealtimeFormulaResults(
                        batch.MainResults,
                        batch.SubResults,
                        recentCandleCount);
                }
                else
                {
                    _drawingControl!.ApplyCalculatedFormulaResults(
                        batch.MainResults,
                        batch.SubResults,
                        markGeometryDirty: true);
                }
            }

            return true;
        }

        /// <summary>
        /// Carries the version taken at the start of the calculation, so ApplyFormulaResults can
        /// compare it against the current counter.
        /// </summary>
        private sealed record FormulaCalculationBatch(
            long Version,
            List<(string IndicatorId, FormulaEngine Engine, FormulaResult Result)> MainResults,
            List<(string IndicatorId, FormulaEngine Engine, FormulaResult Result)> SubResults,
            long FormulaElapsedMs = 0,
            bool IsCanceled = false);
        /// <summary>
        /// Token, full candle snapshot and first changed index for one incremental refresh.
        /// </summary>
        private sealed record LatestCandleRefreshWorkload(
            CancellationToken Token,
            List<CandleItem> Snapshot,
            int ChangedStartIndex);

        /// <summary>
        /// Lock-guarded flags that let a single refresh loop absorb any number of ticks: pending
        /// records that a tick arrived, running records that a loop is active.
        /// </summary>
        private sealed class LatestCandleRefreshCoordinator
        {
            private readonly object _sync = new();
            private bool _hasPendingRefresh;
            private bool _isLoopRunning;

            /// <summary>
            /// Always marks a refresh as pending; returns true only for the caller that must start
            /// the loop.
            /// </summary>
            public bool TryStartLoop()
            {
                lock (_sync)
                {
                    _hasPendingRefresh = true;
                    if (_isLoopRunning)
                    {
                        return false;
                    }
                    _isLoopRunning = true;
                    return true;
                }
            }

            /// <summary>
            /// Clears pending before the fetch, so a tick during the fetch schedules another pass.
            /// </summary>
            public void BeginIteration()
            {
                lock (_sync)
                {
                    _hasPendingRefresh = false;
                }
            }

            /// <summary>
            /// Continues only if the feed still matches and a tick arrived; otherwise marks the
            /// loop stopped so the next tick starts a new one.
            /// </summary>
            public bool CompleteIteration(bool canContinue)
            {
                lock (_sync)
                {
                    if (canContinue && _hasPendingRefresh)
                    {
                        return true;
                    }

                    _isLoopRunning = false;
                    return false;
                }
            }

            /// <summary>
            /// Clears both flags on a context change, so the next tick starts a fresh loop.
            /// </summary>
            public void Reset()
            {
                lock (_sync)
                {
                    _hasPendingRefresh = false;
                    _isLoopRunning = false;
                }
            }
        }

        /// <summary>
        /// 按主图区域放置左下角工具栏
        /// </summary>
        private void UpdateBottomLeftToolbarPosition()
        {
            var mainPlotArea = _drawingControl.PlotArea.MainPlotArea;
            if (mainPlotArea.Width <= 0)
            {
                return;
            }

            // Pinned 4 px inside the plot's left edge with its bottom on the plot's bottom, using
            // the toolbar's current height, which is why size changes also trigger this.
            Canvas.SetLeft(_bottomLeftToolbar, mainPlotArea.Left + 4);
            Canvas.SetTop(_bottomLeftToolbar, mainPlotArea.Bottom - _bottomLeftToolbar.Bounds.Height);
        }

        /// <summary>
        /// A null hovered index falls back to the last candle, so the title bars show the latest
        /// values when not hovering.
        /// </summary>
        private void OnCrosshairIndexChanged(int? hoveredIndex)
        {
            var displayIndex = GetTitleBarDisplayIndex(hoveredIndex);
            _overlayUIElement.UpdateAllMainIndicatorValues(_drawingControl.GetMainIndicatorResult, displayIndex);
            _overlayUIElement.UpdateAllSubChartValues(_drawingControl.SubChartManager, displayIndex);
            UpdateOverlapTitleBarValues(displayIndex);
        }

        /// <summary>
        /// With no valid index, every overlay shows zeros. Otherwise each overlay's candle is
        /// matched by the hovered candle's time within the visible interval, and the change is
        /// measured against that overlay's previous candle, zero for its first. Example: close 10.5
        /// after 10.0 gives 5%.
        /// </summary>
        private void UpdateOverlapTitleBarValues(int? displayIndex)
        {
            var overlays = _drawingControl.DataSource.Overlays;
            if (overlays.Count == 0)
            {
                return;
            }

            var mainCandles = _drawingControl.DataSource.Candles;
            if (mainCandles.Count == 0 || !displayIndex.HasValue || displayIndex.Value < 0 || displayIndex.Value >= mainCandles.Count)
            {
                var empty = new List<(double Close, double ChangePercent)>(overlays.Count);
                for (var i = 0; i < overlays.Count; i++)
                {
                    empty.Add((0, 0));
                }

                _overlayUIElement.UpdateOverlapValues(empty);
                return;
            }

            var hoveredTime = mainCandles[displayIndex.Value].Time;
            var visibleInterval = _drawingControl.GetVisibleCandleInterval();
            var values = new List<(double Close, double ChangePercent)>(overlays.Count);

            foreach (var overlay in overlays)
            {
                var candleIndex = CandleDrawingControl.FindOverlayCandleIndexByTime(overlay.Candles, hoveredTime, visibleInterval);
                if (candleIndex < 0)
                {
                    values.Add((0, 0));
                    continue;
                }

                var close = overlay.Candles[candleIndex].Close;
                var preClose = candleIndex > 0
                    ? overlay.Candles[candleIndex - 1].Close
                    : 0;
                var changePercent = preClose > 0 ? (close - preClose) / preClose * 100 : 0;
                values.Add((close, changePercent));
            }

            _overlayUIElement.UpdateOverlapValues(values);
        }

        private void OnBottomLeftToolbarSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            UpdateBottomLeftToolbarPosition();
        }

        /// <summary>
        /// When a reset is not possible only the button state is refreshed.
        /// </summary>
        private void OnResetZoomClicked()
        {
            if (!_drawingControl!.CanResetZoom())
            {
                UpdateResetZoomButtonState();
                return;
            }

            _drawingControl.ResetZoom();
            UpdateResetZoomButtonState();
        }

        private void UpdateResetZoomButtonState()
        {
            _bottomLeftToolbar.IsResetEnabled = _drawingControl.CanResetZoom();
        }

        /// <summary>
        /// Dispatches plugin-host events to the matching handlers; types not listed are ignored. A
        /// drawing tool change hides the crosshair only when the payload names a tool.
        /// </summary>
        private void OnChartEventReceived(ChartEventType type, ChartEventArgs? args)
        {
            switch (type)
            {
                case ChartEventType.ReplotAll:
                    _drawingControl.InvalidateVisual();
                    _drawingControl.RefreshDrawingPluginCursor();
                    _interactionOverlay?.InvalidateVisual();
                    break;
                case ChartEventType.ReplotChartVisual:
                    _drawingControl.InvalidateVisual();
                    break;
                case ChartEventType.DrawingToolChanged:
                    if (args is DrawingEventArgs { StringPayload.Length: > 0 })
                    {
                        _drawingControl.HideCrosshairFromHostExit();
                    }
                    break;
                case ChartEventType.RightChanged:
                    OnRightChanged(args as RightChangedEventArgs);
                    break;
                case ChartEventType.ChartSettingsRequested:
                    OnChartSettingsRequested();
                    break;
                case ChartEventType.LocateCandleRequested:
                    OnLocateCandleRequested();
                    break;
                case ChartEventType.AddToWatchListRequested:
                    if (args is WatchListChangedEventArgs watchListArgs && watchListArgs.Security is not null)
                    {
                        OnAddToWatchList(watchListArgs.Security);
                    }
                    break;
                case ChartEventType.RemoveFromWatchListRequested:
                    if (args is WatchListChangedEventArgs removeWatchListArgs && removeWatchListArgs.Security is not null)
                    {
                        OnRemoveFromWatchList(removeWatchListArgs.Security);
                    }
                    break;
                case ChartEventType.OpenHistoryTrend:
                    OnOpenHistoryTrendRequested(args as HistoryTrendEventArgs);
                    break;
                case ChartEventType.LayerDisplayChanged:
                    if (args is LayerDisplayChangedEventArgs layerArgs)
                    {
                        OnLayerDisplayChanged(layerArgs.SubChartIndex);
                    }
                    break;
                case ChartEventType.OverlapRequested:
                    OnOverlapRequested();
                    break;
                case ChartEventType.NoteRequested:
                    OnNoteRequested();
                    break;
                case ChartEventType.TradingRequested:
                    OnFutureOrderRequested();
                    break;
                case ChartEventType.CloudWarnRequested:
                    OnCloudWarnRequested();
                    break;
            }
        }

        /// <summary>
        /// Uses the loaded security and does nothing when it is invalid or its order entry is
        /// forbidden; otherwise it asks the helper to show the order panel for the trade security.
        /// </summary>
        private void OnFutureOrderRequested()
        {
            var security = _loadedSecurity;
            if (security is null || Security.IsNullOrBad(security))
            {
                return;
            }

            if (SecurityHelper.IsForbidFutOrder(security, out var tradeSecurity))
            {
                return;
            }

            var cmdArg = new FutureHelperCommandArg
            {
                CommandType = FutureCommandType.SendMessage,
                MessageType = CommandMessageType.ShowFutureOrder,
                MessageArg = new object[] { tradeSecurity!.Market.ToString(), tradeSecurity.Code.ToString() }
            };

            ConsoleEvents.InvokeFutureHelper(cmdArg);
        }

        /// <summary>
        /// Sends the loaded security's market, code and name to the cloud-warn window.
        /// </summary>
        private void OnCloudWarnRequested()
        {
            var security = _loadedSecurity;
            if (security is null || Security.IsNullOrBad(security))
            {
                return;
            }

            var codeString = security.Code.ToString();
            var name = CodeDBManager.GetSecurityName(codeString, security.Market);
            var cmdArg = new FutureHelperCommandArg
            {
                CommandType = FutureCommandType.SendMessage,
                MessageType = CommandMessageType.ShowCloudWarnWindow,
                MessageArg = new object[] { security.Market.ToString(), codeString, name, false }
            };

            ConsoleEvents.InvokeFutureHelper(cmdArg);
        }

        /// <summary>
        /// Futures go to the futures watch list and everything else to the stock list; the add runs
        /// without being awaited.
        /// </summary>
        private void OnAddToWatchList(Security security)
        {
            if (_watchList == null)
                return;

            var type = security.Market.IsFuturesSelf()
                ? GalvaRia.Interface.WatchList.WatchListType.FuturesWatchList
                : GalvaRia.Interface.WatchList.WatchListType.StockWatchList;
            _ = _watchList.AddAsync(security, type);
        }

        private void OnRemoveFromWatchList(Security security)
        {
            if (_watchList == null)
                return;

            _ = _watchList.RemoveAsync(security);
        }

        /// <summary>
        /// Index -1 toggles the main chart; any other index toggles that sub-chart.
        /// </summary>
        private void OnLayerDisplayChanged(int subChartIndex)
        {
            var subChartManager = _drawingControl.SubChartManager;
            if (subChartIndex == -1)
            {
                subChartManager.SetMainChartVisible(!subChartManager.IsMainChartVisible);
                return;
            }

            subChartManager.SetSubChartVisible(subChartIndex, !subChartManager.IsSubChartVisible(subChartIndex));
        }

        private void OnChartSettingsRequested()
        {
            var parentWindow = TopLevel.GetTopLevel(this) as Window;
            if (parentWindow != null)
            {
                var settingsWindow = new SystemSettingsWindow(SettingsContentTabId.ChartBase);
                settingsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                settingsWindow.Show(parentWindow);
            }
        }

        /// <summary>
        /// An async void handler, so exceptions are logged here. The chosen range is applied only
        /// if the chart can show it, then broadcast to plugins and highlighted.
        /// </summary>
        private async void OnLocateCandleRequested()
        {
            try
            {
                var parentWindow = TopLevel.GetTopLevel(this) as Window;
                if (parentWindow == null)
                    return;

                DateTime? selectedStartTime = null;
                DateTime? selectedEndTime = null;
                var dialog = new LocateCandleDialog();
                dialog.CandleTimeSelected += (startTime, endTime) =>
                {
                    selectedStartTime = startTime;
                    selectedEndTime = endTime;
                };
                await dialog.ShowDialog(parentWindow);

                if (selectedStartTime.HasValue && selectedEndTime.HasValue
                    && _drawingControl?.PluginHost is not null
                    && _drawingControl.TryShowDateRange(selectedStartTime.Value, selectedEndTime.Value))
                {
                    _drawingControl.PluginHost.DispatchEvent(
                        ChartEventType.LocateCandleRequested,
                        new LocateCandleRequestedEventArgs
                        {
                            TargetTime = selectedStartTime.Value,
                            EndTime = selectedEndTime.Value,
                            HighlightFrames = 0
                        });
                    _drawingControl.RefreshLocateHighlight();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("[CandleChartWidget] Locate candle failed: " + ex);
            }
        }

        private void OnNoteRequested()
        {
            if (_security == null || Security.IsNullOrBad(_security))
                return;

            var parentWindow = TopLevel.GetTopLevel(this) as Window;
            if (parentWindow == null)
                return;

            var noteWindow = new Chart.Controls.NoteWindow(_security);
            noteWindow.ShowDialog(parentWindow);
        }

        /// <summary>
        /// Date of the last loaded candle, or null when none is loaded.
        /// </summary>
        private DateTime? GetLatestCandleDate()
        {
            var lastIndex = _drawingControl.DataSource.Count - 1;
            if (lastIndex < 0)
            {
                return null;
            }

            var candle = _drawingControl.DataSource[lastIndex];
            return candle?.Time.Date;
        }

        private bool IsLatestCandleDate(DateTime date)
        {
            return GetLatestCandleDate() == date.Date;
        }

        /// <summary>
        /// Opens the overlay dialog seeded with the current overlay securities; selecting loads an
        /// overlay and removing drops it and its title bar.
        /// </summary>
        private void OnOverlapRequested()
        {
            var dialog = new SecurityOverlayDialog();
            dialog.SecuritySelected += OnOverlaySecuritySelected;
            dialog.SecurityRemoved += OnOverlaySecurityRemoved;
            dialog.Cancelled += () => dialog.Close();

            var overlaidSecurities = _candleOverlayCoordinator.GetSecurities().ToList();
            dialog.SetOverlaidSecurities(overlaidSecurities);

            var parentWindow = TopLevel.GetTopLevel(this) as Window;
            if (parentWindow != null)
            {
                dialog.ShowDialog(parentWindow);
            }
            else
            {
                dialog.Show();
            }
        }

        private void OnOverlaySecurityRemoved(Security security)
        {
            _candleOverlayCoordinator.Remove(security, _security);
            _overlayUIElement.RemoveOverlapTitleBar(security);
            _drawingControl.InvalidateVisual();
        }

        private void OnOverlaySecuritySelected(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                LogHelper.Quote.LogError("[Overlay] Selected invalid overlay security");
                return;
            }

            // Uses a day period when none is set.
            _ = LoadOverlayCandleDataAsync(security, _period ?? Periods.day);
        }
        /// <summary>
        /// 刷新所有标题栏中的指标线
        /// </summary>
        private void RefreshAllTitleBarLines()
        {
            // Reinitializes every main and sub-chart title bar from the current results, then
            // fills in the values for the hovered candle, or the last one.
            _indicatorSettingWindow?.RefreshCalculatedLineStyles();
            // 更新主图指标标题栏
            foreach (var indicatorId in _drawingControl.GetActiveMainIndicatorIds())
            {
                var titleBar = _overlayUIElement.FindMainIndicatorTitleBar(indicatorId);
                if (titleBar != null)
                {
                    var result = _drawingControl.GetMainIndicatorResult(indicatorId);
                    titleBar.InitializeLines(result);
                }
            }

            // 更新副图标题栏
            var subChartManager = _drawingControl.SubChartManager;
            for (var scIndex = 0; scIndex < subChartManager.Count; scIndex++)
            {
                var result = subChartManager.GetFormulaResultForSubIndex(scIndex);
                _overlayUIElement.InitializeTitleBarLines(scIndex, result);
            }

            var displayIndex = GetTitleBarDisplayIndex(_drawingControl.HoveredCandleIndex);
            _overlayUIElement.UpdateAllMainIndicatorValues(_drawingControl.GetMainIndicatorResult, displayIndex);
            _overlayUIElement.UpdateAllSubChartValues(subChartManager, displayIndex);
            UpdateOverlapTitleBarValues(displayIndex);
        }

        /// <summary>
        /// Returns the hovered index when set, else the last index, or null for empty data.
        /// </summary>
        private int? GetTitleBarDisplayIndex(int? hoveredIndex)
        {
            if (hoveredIndex.HasValue)
            {
                return hoveredIndex;
            }

            return _drawingControl.DataSource.Count > 0
                ? _drawingControl.DataSource.Count - 1
                : null;
        }

        private void OnZoomInClicked()
        {
            _drawingControl!.ZoomIn();
        }

        private void OnZoomOutClicked()
        {
            _drawingControl!.ZoomOut();
        }

        /// <summary>
        /// The initial date comes from the event when given, else from the hovered candle, else
        /// today. The window is told it shows the latest candle when the event says so, or when a
        /// double-click lands on the last candle's date; rights-off defaults to the Exclude state.
        /// </summary>
        private void OnOpenHistoryTrendRequested(HistoryTrendEventArgs? eventArgs = null)
        {
            if (_security == null || Security.IsNullOrBad(_security))
            {
                return;
            }

            var parentWindow = TopLevel.GetTopLevel(this) as Window;
            if (parentWindow != null)
            {
                var initialDate = eventArgs is not null && eventArgs.HistoryDate != default
                    ? eventArgs.HistoryDate
                    : _drawingControl.HoveredCandleIndex is { } hoveredIndex
                      && hoveredIndex >= 0
                      && hoveredIndex < _drawingControl.DataSource.Count
                        ? _drawingControl.DataSource[hoveredIndex]?.Time.Date ?? DateTime.Today
                        : DateTime.Today;
                var isLatestCandle = eventArgs?.IsLatestCandle == true
                                     || (eventArgs?.IsFromDoubleClick == true && IsLatestCandleDate(initialDate));
                var historyWindow = new HistoryTrendWindow(
                    _security,
                    initialDate,
                    _trendPluginsSetupAction,
                    isLatestCandle,
                    GetLatestCandleDate(),
                    eventArgs?.IsRightsOff ?? (_rightArgs.Status == RightStatus.Exclude));
                historyWindow.SetSpecialIndicatorFactory(_specialIndicatorFactory);
                historyWindow.ShowDialog(parentWindow);
            }
        }

    }

}
