/*
 * Hosts an intraday trend chart and wires it to quotes, indicators, drawing tools, multi-day trend
 * controls and AI configuration. The constructor layers the drawing control, an interaction
 * overlay and two canvases in one grid, docks an indicator bar and drawing chrome above it, and
 * subscribes to chart, toolbar, event-bus and display-setting events. Setting the security
 * property saves the previous security's overlays, stops subscriptions and pending requests,
 * clears loaded and multi-day data, reapplies the indicator market profile, and queues a feed
 * restart once the UI is ready. Dispose stops the feed and detaches the handlers the constructor
 * attached before disposing the base and the feed scope.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl.Settings.Chart;
using System.Text.Json;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.WatchList;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Events.Quote;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 分时图 Widget（主壳）。
/// 负责直接承载走势图与叠加指标，合约/叠加/多日分时等相关逻辑见 partial 子文件。
/// </summary>
public partial class TrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver,
    IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
{
    private TrendAveragePushState _trendAveragePushState;
    private const string DrawingToolPluginTypeName =
        "GalvaRia.Widgets.Component.Chart.Drawing.Plugin.DrawingToolPlugin";
    /// <summary>
    /// Event-bus subscriptions created in the constructor; Dispose releases both through
    /// null-conditional calls.
    /// </summary>
    private IDisposable? _riseTypeSubscription;
    private IDisposable? _indicatorCloudSyncSubscription;
    private const int RealtimePushDebounceMs = 80;
    private const int MultipleTrendHistoryProbeDays = 60;
    private const int MultipleTrendRestoreProbeBatchSize = 10;

    // ---- Crosshair quick warn button ----
    private const int CrosshairQuickWarnActionCanvasZIndex = 2010;
    /// <summary>
    /// The constructor uses width and height as both the fixed and minimum size, so the button
    /// stays 20 by 19 and cannot be squeezed smaller by layout.
    /// </summary>
    private const double CrosshairQuickWarnButtonWidth = 20;
    private const double CrosshairQuickWarnButtonHeight = 19;
    private const double CrosshairQuickWarnButtonGap = 2;

    /// <summary>
    /// Injected through the second constructor; the parameterless constructor resolves both from
    /// ServiceLocator.
    /// </summary>
    private readonly IQuoteDataCore _quoteCore;
    private readonly IWatchListService _watchList;
    /// <summary>
    /// Central drawing control; its DataSource is shared with the overlay coordinator, so overlay
    /// data and the main trend live in the same data source.
    /// </summary>
    private readonly TrendDrawingControl _chartControl;
    private readonly InteractionOverlay _interactionOverlay;
    private readonly Canvas      _overlayCanvas;
    private readonly Canvas      _crosshairActionCanvas;
    private readonly FxButton    _crosshairQuickWarnButton;
    private FxContextMenu?   _crosshairQuickWarnMenu;
    private double? _crosshairQuickWarnPrice;
    private bool? _crosshairDiagnosticQuickWarnButtonVisible;
    private string? _crosshairDiagnosticQuickWarnButtonReason;
    private string? _crosshairDiagnosticPointerRoute;
    private int _crosshairDiagnosticPointerBucket = int.MinValue;
    private readonly ElementMaskOverlay _overlayManager;
    private readonly IndicatorScalablePanel _indicatorBar;
    private readonly IndicatorLibraryView _indicatorSelectorDrawer;
    private readonly FxStackPanel _drawingChromeHost;
    private IndicatorSettingWindow? _indicatorSettingWindow;
    private readonly ChartIndicatorRuntimeFactory _indicatorRuntimeFactory;
    private readonly ChartIndicatorRuntimeHost _indicatorRuntimeHost;
    private ISpecialIndicatorFactory? _specialIndicatorFactory;
    private readonly ChartBottomLeftToolbar _bottomLeftToolbar;
    private bool _indicatorProfileIsTreasuryFuture;
    private bool _isApplyingIndicatorProfile;
    private bool _isSyncingAverageIndicatorSetting;
    private bool _indicatorProfileHasConcreteSecurity;
    /// <summary>
    /// Declared non-nullable, yet it is null until first assigned; the public getter substitutes
    /// Security.BadSecurity and the other members test it with Security.IsNullOrBad before use.
    /// </summary>
    private Security _security;
    /// <summary>
    /// Reset to null on every security change, so nothing counts as loaded for the new security
    /// until its data arrives.
    /// </summary>
    private Security? _loadedSecurity;
    private CancellationTokenSource? _requestCts;
    /// <summary>多日分时（30日）请求的取消源，与当日请求独立，避免互相干扰。</summary>
    private CancellationTokenSource? _multipleTrendCts;
    /// <summary>主图叠加折线的配色轮询计数器（每次添加叠加 +1）。</summary>
    private int _overlayColorIndex;
    private bool _isLoadingMultipleTrend;

    private bool _isDataFeedActive;
    private Security? _activeFeedSecurity;
    private readonly object _feedStateSync = new();
    private const string MainTrendFeedKey = "trend:main";
    /// <summary>
    /// Created with this widget and passed to the overlay coordinator; Dispose disposes it last,
    /// after base.Dispose.
    /// </summary>
    private readonly WidgetFeedScope _feedScope;
    private readonly TrendPushMergeCoordinator _pendingTrendPushes = new();
    private IPushJob<ITrendPushData>? _trendPushJob;
    private HashSet<QuoteField>? _trendSubscriptionFields;
    private readonly TrendOverlayCoordinator _trendOverlayCoordinator;
    private readonly object _overlayTrendPushRefreshSync = new();
    private readonly HashSet<Security> _overlayTrendPushRefreshes = new();
    /// <summary>
    /// Shared with the indicator runtime host together with MutateFormulaState, so formula state
    /// changes from both sides use this one lock object.
    /// </summary>
    private readonly object _formulaCalculationSync = new();
    private long _formulaCalculationVersion;
    private int? _lastOverlapTitleDisplayIndex;
    private DateTime? _lastOverlapTitleDate;
    private Action<IChartPluginHost>? _trendPluginsSetupAction;
    private bool _historicalPluginsSetup;
    private long _trendRequestSequence;
    /// <summary>
    /// Cleared whenever the security changes, so trading dates of the previous security are not
    /// reused.
    /// </summary>
    private readonly List<DateTime> _availableTrendDates = [];

    private bool _isDrawingToolbarVisible = true;
    private readonly ChartIndicatorActivationCoordinator _indicatorActivation = new();
    private bool _isBottomLeftToolbarEnabled = true;
    private string _marketType = ChartIndicatorProfileResolver.DefaultMarketType;
    private HashSet<string> _availableIndicatorIds = new(StringComparer.Ordinal);
    private readonly List<string> _trendMainIndicatorOrderIds = [];
    private readonly List<string> _trendViceIndicatorOrderIds = [];
    /// <summary>
    /// Seeded from the global display setting when the widget is constructed.
    /// </summary>
    private bool _lastAverageLineSettingValue = ChartDisplaySettings.Instance.ShowAveragePriceLine;
    private bool _indicatorProfileSupportsAveragePrice = true;
    /// <summary>
    /// Default scope before any call to SetPreferenceScope; that method stores only the normalized
    /// form.
    /// </summary>
    private string _preferenceScopeId = "global";

    /// <summary>
    /// Cycles through the palette by remainder, e.g. with four keys index 5 picks key 1; the index
    /// must be non-negative because C# % keeps the sign of a negative dividend.
    /// </summary>
    private static string ResolveOverlayColorKey(int index)
        => OverlayColorKeys[index % OverlayColorKeys.Length];

    /// <summary>
    /// Normalizes first and compares ordinally, so ids that normalize to the current scope skip the
    /// forced indicator bar rebuild.
    /// </summary>
    public void SetPreferenceScope(string scopeId)
    {
        var normalized = ChartPreferenceService.NormalizeScopeId(scopeId);
        if (string.Equals(_preferenceScopeId, normalized, StringComparison.Ordinal))
            return;
        _preferenceScopeId = normalized;
        InitializeIndicatorBar(force: true);
    }

    /// <summary>
    /// Rebuilds the indicator bar, refreshes drawing preferences only when a drawing UI is
    /// available, then forces a full redraw so the new preferences show at once.
    /// </summary>
    public void RefreshChartPreferences()
    {
        InitializeIndicatorBar(force: true);
        ResolveDrawingFeatureUi()?.RefreshPreferences();
        _chartControl.RequestFullRefresh();
    }

    /// <summary>
    /// Parameterless form for callers that cannot inject services; it resolves both dependencies
    /// from ServiceLocator.
    /// </summary>
    public TrendChartWidget()
        : this(
            ServiceLocator.GetService<IQuoteDataCore>(),
            ServiceLocator.GetService<IWatchListService>())
    {
    }

    /// <summary>
    /// The chart control is created before the overlay coordinator, the interaction overlay and the
    /// mask overlay because each of them takes the control or its data source.
    /// </summary>
    public TrendChartWidget(IQuoteDataCore quoteCore, IWatchListService watchList)
    {
        _quoteCore = quoteCore;
        _watchList = watchList;
        _feedScope = new WidgetFeedScope(this);
        _chartControl = new TrendDrawingControl();
        _trendOverlayCoordinator = new TrendOverlayCoordinator(
            _chartControl.DataSource, _feedScope, _overlayPersistence, OnOverlayTrendPush);
        _chartControl.SetWatchListService(_watchList);
        _chartControl.CrosshairIndexChanged += OnCrosshairIndexChanged;
        _chartControl.CrosshairStateChanged += OnCrosshairStateChanged;

        // The same chart control is passed for both constructor arguments.
        _interactionOverlay = new InteractionOverlay(_chartControl, _chartControl);
        // Z-order from bottom up: chart control, overlay canvas at 1000, interaction overlay at
        // 2000, crosshair action canvas at 2010, so the quick-warn button sits above the
        // interaction overlay and can receive clicks.
        _interactionOverlay.ZIndex = 2000;
        _overlayCanvas = new Canvas();
        _overlayCanvas.ZIndex = 1000;
        _crosshairActionCanvas = new Canvas { ZIndex = CrosshairQuickWarnActionCanvasZIndex };
        // Starts hidden; its size constants are set on it here and it has no layout parent other
        // than the crosshair action canvas.
        _crosshairQuickWarnButton = new FxButton
        {
            Width = CrosshairQuickWarnButtonWidth,
            Height = CrosshairQuickWarnButtonHeight,
            MinWidth = CrosshairQuickWarnButtonWidth,
            MinHeight = CrosshairQuickWarnButtonHeight,
            Padding = new Thickness(4, 2),
            BorderThickness = new Thickness(0),
            IconSize = 12,
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = FigmaIconKeys.CommonAddCircle24,
            IconFillColorKey = "Brush.IconSecondary",
            IsVisible = false,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ContentControlExtension.SetBackgroundKey(_crosshairQuickWarnButton, "Brush.SurfaceTertiary");
        // The callback recomputes the corner radius from the RadiusXs theme metric whenever that
        // token is rebound, keeping the button in step with theme changes.
        ThemeMetricExtension.BindThemeTokens(
            _crosshairQuickWarnButton,
            () => _crosshairQuickWarnButton.CornerRadius = new CornerRadius(Themes.Doubles[ComponentMetricKeys.RadiusXs]),
            new[] { ComponentMetricKeys.RadiusXs });
        _crosshairQuickWarnButton.Click += OnCrosshairQuickWarnButtonClick;
        _crosshairActionCanvas.Children.Add(_crosshairQuickWarnButton);

        // Both subscriptions are kept in fields so Dispose can release them; the rise-type payload
        // is ignored and only triggers OnRiseTypeChanged.
        _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => OnRiseTypeChanged());
        _indicatorCloudSyncSubscription = GalvaRiaEventBus.Shared.Subscribe<IndicatorCloudSyncChangedEvent>(OnIndicatorCloudSyncChanged);

        // All four layers share one grid cell and overlap; children added later draw on top when
        // z-indices are equal.
        var chartHost = new Grid();
        chartHost.Children.Add(_chartControl);
        chartHost.Children.Add(_interactionOverlay);
        chartHost.Children.Add(_overlayCanvas);
        chartHost.Children.Add(_crosshairActionCanvas);
        // Tunnel routing lets the host see pointer events before the interaction overlay and the
        // chart control do.
        chartHost.AddHandler(InputElement.PointerPressedEvent, OnChartHostPointerPressed, RoutingStrategies.Tunnel);
        chartHost.AddHandler(InputElement.PointerMovedEvent, OnChartHostPointerMoved, RoutingStrategies.Tunnel);
        chartHost.AddHandler(InputElement.PointerReleasedEvent, OnChartHostPointerReleased, RoutingStrategies.Tunnel);
        chartHost.AddHandler(InputElement.PointerExitedEvent, OnChartHostPointerExited, RoutingStrategies.Tunnel);

        // Hidden at construction; its left margin matches the chart chrome inset so it lines up
        // with the plot.
        _indicatorBar = new IndicatorScalablePanel
        {
            Height = IndicatorScalablePanel.DesignBarHeight,
            IsHitTestVisible = true,
            Margin = new Thickness(ChartHelpers.ChromeOuterLeftInset, 0, 0, 0),
            IsVisible = false
        };
        _indicatorBar.IndicatorToggled += OnIndicatorToggled;

        // The bar and the library drawer raise IndicatorToggled into the same handler, so both
        // entry points go through one activation path.
        _indicatorSelectorDrawer = new IndicatorLibraryView(ChartIndicatorRuntimeHost.HasIndicatorSettings);
        _indicatorSelectorDrawer.IndicatorToggled += OnIndicatorToggled;
        _indicatorSelectorDrawer.IndicatorOrderChanged += OnIndicatorOrderChanged;
        _indicatorSelectorDrawer.IndicatorSettingsRequested += OpenIndicatorSettings;

        _drawingChromeHost = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(8, ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingSm), 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };

        // With LastChildFill the chart host, added last, takes the remaining space; the indicator
        // bar is added before the drawing chrome, so it docks above it.
        var root = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_drawingChromeHost, Dock.Top);
        DockPanel.SetDock(_indicatorBar, Dock.Top);
        root.Children.Add(_indicatorBar);
        root.Children.Add(_drawingChromeHost);
        root.Children.Add(chartHost);
        // handledEventsToo makes Escape reach OnChartHostKeyDown even when a child control has
        // already handled the key.
        root.AddHandler(InputElement.KeyDownEvent, OnChartHostKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        root.AddHandler(InputElement.PointerExitedEvent, OnWidgetHostPointerExited, RoutingStrategies.Tunnel);
        Content = root;

        // Layout is passed as a lambda so the overlay always reads the chart control's current
        // layout rather than the one at construction.
        _overlayManager = new ElementMaskOverlay(
            _chartControl,
            _overlayCanvas,
            () => _chartControl.Layout,
            _chartControl.SyncCrosshairFromHeaderPointer);
        // Initialized before being handed to the plugin host as its overlay container.
        _overlayManager.Initialize();
        _chartControl.PluginHost.SetOverlayContainer(_overlayManager);
        _chartControl.PluginHost.ChartEventReceived += OnChartEventReceived;
        // Every overlay layout pass repositions the quick-warn button so it follows the chart
        // area.
        _overlayManager.LayoutUpdated += UpdateCrosshairQuickWarnButtonPosition;

        // The security is passed as a lambda so the runtime host always sees the value assigned
        // later through the security property.
        _indicatorRuntimeHost = new ChartIndicatorRuntimeHost(
            _chartControl,
            _overlayManager,
            MutateFormulaState,
            _formulaCalculationSync,
            OpenIndicatorSettings,
            OnIndicatorToggled,
            () => _security);
        // The factory is read through a lambda, so a factory set later with
        // SetSpecialIndicatorFactory is used without recreating this object.
        _indicatorRuntimeFactory = new ChartIndicatorRuntimeFactory(() => _specialIndicatorFactory);

        ChartDisplaySettings.Changed += OnChartDisplaySettingsChanged;
        // Runs before the bottom-left toolbar field is assigned below.
        InitializeIndicatorBar(force: true);

        // Placed on the overlay canvas and hidden; its position is recomputed on each overlay
        // layout pass.
        _bottomLeftToolbar = new ChartBottomLeftToolbar
        {
            Mode = ChartBottomLeftToolbar.ToolbarMode.Trend,
            IsVisible = false
        };
        _overlayCanvas.Children.Add(_bottomLeftToolbar);
        _bottomLeftToolbar.AddMultipleTrendClicked += OnAddMultipleTrendClicked;
        _bottomLeftToolbar.RemoveMultipleTrendClicked += OnRemoveMultipleTrendClicked;
        _bottomLeftToolbar.ResetMultipleTrendClicked += OnResetMultipleTrendClicked;
        _bottomLeftToolbar.SettingsClicked += OnChartSettingsRequested;
        _bottomLeftToolbar.SizeChanged += OnBottomLeftToolbarSizeChanged;
        // Keyboard shortcuts reuse the toolbar handlers, so both inputs add or remove days in the
        // same way.
        _chartControl.KeyboardAddMultipleTrendRequested += OnAddMultipleTrendClicked;
        _chartControl.KeyboardRemoveMultipleTrendRequested += OnRemoveMultipleTrendClicked;
        _overlayManager.LayoutUpdated += UpdateBottomLeftToolbarPosition;

        // Syncs the reset button and automation text once, before any security has been set.
        UpdateResetMultipleTrendButtonState();
        UpdateChartAutomationMetadata();
    }

    public ElementMaskOverlay OverlayManager => _overlayManager;

    public IChartPluginHost PluginHost => _chartControl.PluginHost;

    public bool IsDrawingToolbarVisible => _isDrawingToolbarVisible;

    public IndicatorLibraryView IndicatorSelectorView => _indicatorSelectorDrawer;

    public void SetIndicatorBarVisible(bool visible)
    {
        _indicatorBar.IsVisible = false;
        UpdateDrawingChromeVisibility();
    }

    /// <summary>
    /// Only Escape is handled: it cancels the active drawing session, restores the arrow cursor and
    /// marks the event handled. Other keys, or no drawing UI, pass through untouched.
    /// </summary>
    private void OnChartHostKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        var drawingFeatureUi = ResolveDrawingFeatureUi();
        if (drawingFeatureUi == null)
            return;

        drawingFeatureUi.CancelActiveSession();
        _chartControl.Cursor = new Cursor(StandardCursorType.Arrow);
        e.Handled = true;
    }

    /// <summary>
    /// The flag is stored first; the toolbar chrome is ensured only when showing, before the
    /// drawing UI is told the new state.
    /// </summary>
    public void SetDrawingToolbarVisible(bool visible)
    {
        _isDrawingToolbarVisible = visible;
        if (visible)
            EnsureDrawingToolbarChrome();
        ResolveDrawingFeatureUi()?.SetToolbarVisible(visible);
        UpdateDrawingChromeVisibility();
    }

    /// <summary>
    /// Rebuilds the indicator bar at once so indicators from the new factory appear.
    /// </summary>
    public void SetSpecialIndicatorFactory(ISpecialIndicatorFactory factory)
    {
        _specialIndicatorFactory = factory;
        InitializeIndicatorBar(force: true);
    }

    /// <summary>
    /// Only stores the callback; this method does not run it.
    /// </summary>
    public void SetTrendPluginsSetupAction(Action<IChartPluginHost> setupAction)
    {
        _trendPluginsSetupAction = setupAction;
    }

    public void RegisterPlugin(IChartPlugin plugin)
    {
        _chartControl.RegisterPlugin(plugin);
    }

    public void RestoreSingleTrendMode() => OnResetMultipleTrendClicked();

    public void AddMultipleTrendDay() => OnAddMultipleTrendClicked();

    public void RemoveMultipleTrendDay() => OnRemoveMultipleTrendClicked();

    /// <summary>
    /// Disabling hides the toolbar at once; enabling does not show it, it only stores the flag.
    /// </summary>
    public void SetBottomLeftToolbarEnabled(bool enabled)
    {
        _isBottomLeftToolbarEnabled = enabled;
        if (!enabled)
            _bottomLeftToolbar.IsVisible = false;
    }

    /// <summary>
    /// Writes the limits straight onto the data source; no refresh is requested here.
    /// </summary>
    public void SetDataSourceLimits(double upperLimit, double lowerLimit)
    {
        _chartControl.DataSource.UpperLimit = upperLimit;
        _chartControl.DataSource.LowerLimit = lowerLimit;
    }

    public Security security
    {
        get => _security ?? Security.BadSecurity;
        // Same-instance assignment returns early; otherwise the old state is saved and torn down
        // before the new security is stored.
        set
        {
            if (_security == value)
                return;

            var previousSecurity = _security;
            var overlayMetas = _trendOverlayCoordinator.GetMetas();
            // Overlays are saved only for a previous security that is valid and still has overlay
            // entries.
            if (previousSecurity != null && !Security.IsNullOrBad(previousSecurity) && overlayMetas.Count > 0)
                _trendOverlayCoordinator.Save(previousSecurity);

            CloseDrawingPropertyEditorsForSecurityChange();
            StopTrendSubscription();
            CancelPendingRequest();
            _security = value;
            // Redraws are suppressed before the data source is cleared so the chart does not
            // repaint half-cleared state.
            _chartControl.SetRefreshSuppressed(true, true);
            _chartControl.DataSource.Security = _security;
            _chartControl.PluginHost.BroadcastEvent(
                ChartEventType.SecurityChanged,
                new SecurityChangedEventArgs { Security = _security });

            // The multi-day request is cancelled and disposed on its own, since it uses a separate
            // cancellation source from the same-day request.
            _multipleTrendCts?.Cancel();
            _multipleTrendCts?.Dispose();
            _multipleTrendCts = null;
            _chartControl.SubChartManager.ClearAllMultipleDayResults();
            UpdateResetMultipleTrendButtonState();

            // Clearing order: main data, overlay data without notifications, overlap title bars,
            // then cached trading dates.
            _chartControl.DataSource.ClearForSecurityChange();
            _trendOverlayCoordinator.ClearDataSilently();
            _overlayManager.ClearOverlapTitleBars();
            _availableTrendDates.Clear();
            UpdateChartAutomationMetadata();
            UpdateFeedSnapshot(_security);
            _loadedSecurity = null;
            InvalidateRealtimeState();
            ApplyIndicatorMarketBySecurity(_security);
            // The feed restart is queued only once the UI reports ready; before that only the
            // state above is reset.
            if (IsUIStatusReady())
                QueueSecurityChangedDataFeedRestart(_security);
        }
    }

    /// <summary>
    /// Builds the accessibility name from market and code, or a placeholder text when no valid
    /// security is set.
    /// </summary>
    private void UpdateChartAutomationMetadata()
    {
        var securityText = _security == null || Security.IsNullOrBad(_security)
            ? "未选择合约"
            : $"{_security.Market}:{_security.Code}";
        GalvaRiaAutomation.SetControl(
            this,
            "分时图 " + securityText,
            "展示分时走势、指标、十字线、多日分时和画线工具",
            AutomationControlType.Custom);
    }

    /// <summary>
    /// The active flag is set even when no valid security exists, and the data request runs only
    /// for a valid one.
    /// </summary>
    public override void StartDataFeed()
    {
        SetDataFeedActive(true);
        if (_security == null || Security.IsNullOrBad(_security))
            return;
        RequestTrendDataAsync();
    }

    /// <summary>
    /// Resizing never restarts the feed.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize) => false;

    /// <summary>
    /// Clears the active flag before dropping the subscription, realtime state and the pending
    /// request.
    /// </summary>
    public override void StopDataFeed()
    {
        SetDataFeedActive(false);
        StopTrendSubscription();
        InvalidateRealtimeState();
        CancelPendingRequest();
    }

    /// <summary>
    /// Ignores markets that don't match this widget, then reapplies the indicator market type and
    /// restarts the feed.
    /// </summary>
    public override void MarketInitial(string market)
    {
        if (!IsMatchedMarketInitial(market))
            return;
        ApplyIndicatorMarketType(ChartIndicatorProfileResolver.ResolveTrendMarketType(_security, market), false);
        RestartDataFeed();
    }

    /// <summary>
    /// StopDataFeed runs first so no feed work stays active while handlers are detached; the feed
    /// scope is disposed only after base.Dispose.
    /// </summary>
    public override void Dispose()
    {
        StopDataFeed();
        _indicatorSettingWindow?.Close();
        _indicatorSettingWindow = null;
        _chartControl.CrosshairIndexChanged -= OnCrosshairIndexChanged;
        _chartControl.CrosshairStateChanged -= OnCrosshairStateChanged;
        CloseDrawingPropertyEditorsForSecurityChange();
        _chartControl.PluginHost.ChartEventReceived -= OnChartEventReceived;
        _chartControl.PluginHost.UnregisterAll();
        _chartControl.KeyboardAddMultipleTrendRequested -= OnAddMultipleTrendClicked;
        _chartControl.KeyboardRemoveMultipleTrendRequested -= OnRemoveMultipleTrendClicked;
        _indicatorBar.IndicatorToggled -= OnIndicatorToggled;
        _indicatorSelectorDrawer.IndicatorToggled -= OnIndicatorToggled;
        _indicatorSelectorDrawer.IndicatorOrderChanged -= OnIndicatorOrderChanged;
        _indicatorSelectorDrawer.IndicatorSettingsRequested -= OpenIndicatorSettings;
        _bottomLeftToolbar.AddMultipleTrendClicked -= OnAddMultipleTrendClicked;
        _bottomLeftToolbar.RemoveMultipleTrendClicked -= OnRemoveMultipleTrendClicked;
        _bottomLeftToolbar.ResetMultipleTrendClicked -= OnResetMultipleTrendClicked;
        _bottomLeftToolbar.SettingsClicked -= OnChartSettingsRequested;
        _bottomLeftToolbar.SizeChanged -= OnBottomLeftToolbarSizeChanged;
        _overlayManager.LayoutUpdated -= UpdateBottomLeftToolbarPosition;
        _overlayManager.LayoutUpdated -= UpdateCrosshairQuickWarnButtonPosition;
        _crosshairQuickWarnButton.Click -= OnCrosshairQuickWarnButtonClick;
        _crosshairQuickWarnMenu?.Close();
        _crosshairQuickWarnMenu = null;
        ChartDisplaySettings.Changed -= OnChartDisplaySettingsChanged;
        _riseTypeSubscription?.Dispose();
        _indicatorCloudSyncSubscription?.Dispose();
        base.Dispose();
        _feedScope.Dispose();
    }

    public string WidgetTypeKey => "TrendChart";

    /// <summary>
    /// Registers the drawing plugin first so its adapter can contribute a fragment; code and market
    /// are null for a bad security and drawing is null with no adapter.
    /// </summary>
    public string GetAIStateJson()
    {
        EnsureDrawingPluginRegistered();
        var state = new
        {
            widgetType = WidgetTypeKey,
            code = Security.IsNullOrBad(_security) ? null : _security.Code.ToString(),
            market = Security.IsNullOrBad(_security) ? null : _security.Market.ToString(),
            chartKind = "TREND",
            supportedConfigKeys = new[]
            {
                "drawing.list", "drawing.add", "drawing.remove", "drawing.clear",
                "drawing.toggle-visibility", "indicator.add", "indicator.remove"
            },
            drawing = (object?)ResolveDrawingAIAdapter()?.BuildAIStateFragment(),
            activeIndicators = _chartControl.GetActiveMainIndicatorIds(),
            supportedIndicators = AIIndicatorConfigHelper.TrendAliases
        };
        return JsonHelper.SerializeObjectByModel(state, null);
    }

    /// <summary>
    /// Keys starting with drawing. (any case) go to the drawing adapter, with a full redraw only
    /// when a change was applied; indicator keys go to TryApplyIndicatorAIConfig and everything
    /// else is refused.
    /// </summary>
    public bool TryApplyAIConfig(string key, string value, out string message)
    {
        if (key.StartsWith("drawing.", StringComparison.OrdinalIgnoreCase))
        {
            EnsureDrawingPluginRegistered();
            var adapter = ResolveDrawingAIAdapter();
            if (adapter == null)
            {
                message = "画线插件尚未就绪，请稍后重试";
                return false;
            }

            var applied = adapter.TryApplyAIConfig(key, value, out message);
            if (applied)
                _chartControl.RequestFullRefresh();
            return applied;
        }

        if (AIIndicatorConfigHelper.IsIndicatorConfigKey(key))
            return TryApplyIndicatorAIConfig(key, value, out message);

        message = "TrendChart（分时图）合约跟随全局联动，除画线/指标外不支持 AI 单独配置";
        return false;
    }

    /// <summary>
    /// Adding an active indicator counts as success and adding is checked by querying the state
    /// afterwards, while removing an inactive one fails; unknown aliases and keys fail with an
    /// explanatory message.
    /// </summary>
    private bool TryApplyIndicatorAIConfig(string key, string alias, out string message)
    {
        var indicatorId = AIIndicatorConfigHelper.ResolveTrendIndicatorId(alias);
        if (indicatorId == null)
        {
            message = "不支持的指标 \"" + alias + "\"，TrendChart 支持：" + string.Join("/", AIIndicatorConfigHelper.TrendAliases);
            return false;
        }

        if (string.Equals(key, "indicator.add", StringComparison.OrdinalIgnoreCase))
        {
            if (IsIndicatorActive(indicatorId))
            {
                message = "指标 " + alias + " 已经在图上";
                return true;
            }

            ActivateIndicator(indicatorId);
            var added = IsIndicatorActive(indicatorId);
            message = added ? "已添加指标 " + alias : "添加指标 " + alias + " 失败";
            return added;
        }

        if (string.Equals(key, "indicator.remove", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsIndicatorActive(indicatorId))
            {
                message = "指标 " + alias + " 当前不在图上";
                return false;
            }

            DeactivateIndicator(indicatorId);
            message = "已移除指标 " + alias;
            return true;
        }

        message = "不支持的指标配置项 \"" + key + "\"";
        return false;
    }
}
