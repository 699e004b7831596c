/*
 * Declares the combo chart widget: constants, state fields, constructors, the security property,
 * data feed control, persistence and disposal. The constructor builds both quote strips and the
 * layout, wires events, loads the period tabs and applies the initial period, so a new widget
 * already shows one chart child. Setting security resets the header, pushes the security to every
 * existing child, rebuilds the tabs for its market and restarts the header feed. Feeds start for
 * the header and the visible child only, with candle charts retried until ready; Dispose undoes
 * every subscription before disposing the children.
 */
using System.Runtime.CompilerServices;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.MarketData;
using ChartHelpers = GalvaRia.Widgets.Chart.ChartHelpers;
using ChartCandleWidget = GalvaRia.Widgets.Chart.CandleChartWidget;
using ChartIndicatorLibraryView = GalvaRia.Widgets.Chart.IndicatorLibraryView;
using ChartPreferenceKind = GalvaRia.Widgets.Chart.ChartPreferenceKind;
using ChartPeriodSettings = GalvaRia.Widgets.Chart.ChartPeriodSettings;
using ChartPeriodSettingsChangedEventArgs = GalvaRia.Widgets.Chart.ChartPeriodSettingsChangedEventArgs;
using ChartPeriodSettingsService = GalvaRia.Widgets.Chart.ChartPeriodSettingsService;
using ChartPreferenceService = GalvaRia.Widgets.Chart.ChartPreferenceService;
using ChartTrendWidget = GalvaRia.Widgets.Chart.TrendChartWidget;
using TickChartPeriodView = GalvaRia.Widgets.Chart.TickChartPeriodView;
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
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.FutureSecurityList;
using Widget = GalvaRia.Business.Layout.Widget;

namespace GalvaRia.Widgets.ComboChart;

/// <summary>
/// 组合图控件，按所选周期懒创建分时、K 线与 Tick 子视图，并在顶部显示品种行情标题。
/// </summary>
public sealed partial class ComboChartWidget : Widget
   , IChartIndicatorSummaryProvider
    , IChartPeriodToolbarProvider
    , ISecuritySettable
    , ISecuritySelectionReceiver
    , ISecuritySelectionClearable
    , IAICapableWidget
    , IDiyPanelMenuContributor
    , IDiyPanelTitleProvider
    , IDiyPanelTitleOverlayProvider
    , IWidgetPersistentConfigurable
    , IChartPreferenceRefreshable
{
    /// <summary>
    /// Token from the event bus subscription in WireHeaderEvents, disposed in Dispose.
    /// </summary>
    private IDisposable? _riseTypeSubscription;




    /// <summary>
    /// Serialized form of the persisted settings. JsonPropertyName fixes the stored names, so
    /// renaming the C# properties does not change the JSON. The copy source scope is left out when
    /// it has its default value, and DefaultCandleIndicatorIds when it is null.
    /// </summary>
    private sealed class ComboChartWidgetConfig
     {
        /// <summary>
        /// When present on restore, this scope's preferences are copied into PreferenceScopeId
        /// where missing there, and one config save is requested.
        /// </summary>
        [JsonPropertyName("preferenceCopySourceScopeId")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string? PreferenceCopySourceScopeId { get; set; }
        [JsonPropertyName("preferenceScopeId")]
        public string PreferenceScopeId { get; set; } = string.Empty;
        /// <summary>
        /// Nullable so a config without this key keeps the value the constructor set.
        /// </summary>
        [JsonPropertyName("doubleClickNavigateToContractEnabled")]
        public bool? DoubleClickNavigateToContractEnabled { get; set; }
        [JsonPropertyName("initialPeriodKey")]
        public string InitialPeriodKey { get; set; } = string.Empty;
        [JsonPropertyName("defaultCandleIndicatorIds")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? DefaultCandleIndicatorIds { get; set; }
        [JsonPropertyName("uiState")]
        public WidgetUiStateSnapshot? UiState { get; set; }
     }
    /// <summary>
    /// Page names and action groups passed to Cbas.ReportAction for toolbar and period actions.
    /// </summary>
    private const string TrendChartCbasPageName = "分时图";
    private const string TickChartCbasPageName = "Tick图";
    private const string CandleChartCbasPageName = "K线图";
    private const string ChartToolbarCbasActionGroup = "标题栏工具";
    private const string ChartPeriodCbasActionGroup = "周期切换";
    /// <summary>
    /// Config keys reported to AI. Tick periods accept only period, other periods the full set
    /// below, and TryApplyAIConfig lists the same sets in its error message.
    /// </summary>
    private static readonly string[] PeriodOnlyAIConfigs = { "period" };
    private static readonly string[] FullChartAIConfigs =
    {
        "period",
        "adjust",
        "drawing.list",
        "drawing.add",
        "drawing.remove",
        "drawing.clear",
        "drawing.toggle-visibility",
        "indicator.add",
        "indicator.remove"
    };
    private const string DrawLinePanelToggleStateKey = "drawLinePanel";
    private const string ShowIndicatorPanelToggleStateKey = "showIndicatorPanel";
    /// <summary>
    /// The candle ready-wait loop checks up to 60 times, 50 ms apart, so it gives up after roughly
    /// 3 seconds plus dispatcher time.
    /// </summary>
    private const int CandleChartReadyStartMaxAttempts = 60;
    private const int CandleChartReadyStartRetryDelayMs = 50;
    /// <summary>
    /// Header metrics: strip height, column gap between name and quotes, spacing inside the quote
    /// and change groups, the right margins on the amount and percentage blocks, and the panel
    /// title gaps used by QuoteTitlePanel.
    /// </summary>
    private const double HeaderHeight = 28;
    private const double HeaderSpacing = 12;
    private const double HeaderQuoteSpacing = 10;
    private const double HeaderChangeSpacing = 8;
    private const double HeaderArrowSpacing = 6;
    private const double PanelTitleSpacing = 14;
    private const double PanelTitleQuoteSpacing = 10;
    private const double PanelTitleChangeSpacing = 8;
    private const double PanelTitleArrowSpacing = 6;
    /// <summary>
    /// Added to the font size to give the header text line height.
    /// </summary>
    private const double HeaderTextLineHeightPadding = 6;
    /// <summary>
    /// Built-in tabs in their default order. The 10-minute entry is built as a custom minute period
    /// with multiplier 10; the others come from Periods. BuildAllPeriodDefinitions places these
    /// after any keys named in the settings' order.
    /// </summary>
    private static readonly IReadOnlyList<ComboChartPeriodDefinition> SystemPeriodDefinitions =
    [
        new("分时", Periods.trend, isTrend: true),
        new("Tick", Periods.tick, isTick: true),
        new("5秒", Periods.five_sec),
        new("10秒", Periods.ten_sec),
        new("15秒", Periods.fifteen_sec),
        new("30秒", Periods.thirty_sec),
        new("1分", Periods.one_min),
        new("3分", Periods.three_min),
        new("5分", Periods.five_min),
        new("10分", PeriodCodec.CreateCustomPeriod(PeriodTypes.Minute, 10, "10分")),
        new("15分", Periods.fifteen_min),
        new("30分", Periods.thirty_min),
        new("60分", Periods.sixty_min),
        new("日K", Periods.day),
        new("周线", Periods.week),
        new("月线", Periods.month),
        new("季线", Periods.season),
        new("年线", Periods.year)
    ];

    private readonly IQuoteDataCore _quoteCore;
    private readonly ISecuritySelectionDispatcher? _securitySelectionDispatcher;
    private readonly IQuoteMarkService? _quoteMarkService;
    private readonly IWatchListService? _watchListService;
    private readonly ChartPreferenceService _chartPreferenceService;
    private readonly ChartPeriodSettingsService _periodSettingsService;
    /// <summary>
    /// _allPeriodDefinitions holds every period the security can use, _periodDefinitions only the
    /// visible ones, and _periodLookup indexes the visible ones by alias; ReloadPeriodDefinitions
    /// replaces all three together.
    /// </summary>
    private IReadOnlyList<ComboChartPeriodDefinition> _allPeriodDefinitions = Array.Empty<ComboChartPeriodDefinition>();
    private IReadOnlyList<ComboChartPeriodDefinition> _periodDefinitions = Array.Empty<ComboChartPeriodDefinition>();
    private Dictionary<string, ComboChartPeriodDefinition> _periodLookup = new(StringComparer.OrdinalIgnoreCase);
    private ChartPeriodSettings _periodSettings = new();
    /// <summary>
    /// Checked by posted callbacks and event handlers that can run after Dispose.
    /// </summary>
    private bool _isDisposed;
    private readonly ComboChartPeriodTabBar _periodTabBar;
    /// <summary>
    /// Nullable because TakePeriodToolbar empties and hides it when the tab bar is taken out.
    /// </summary>
    private Border? _periodBarContainer;
    private readonly ChartToolbarWidget _toolbar;
    private readonly Grid _chartHost;
    private readonly ComboChartHeaderController _headerController;
    private readonly Border _headerBorder;
    private readonly Grid _headerContent;
    private readonly StackPanel _headerQuoteGroup;
    private readonly StackPanel _headerChangeGroup;
    private readonly TextBlock _headerNameBlock;
    private readonly TextBlock _headerLatestBlock;
    private readonly TextBlock _headerRiseAmountBlock;
    private readonly TextBlock _headerRisePercentageBlock;
    private readonly GalvaRiaIcon _headerRiseDirectionIcon;
    private readonly QuoteTitlePanel _panelTitleContent;
    private readonly TextBlock _panelTitleNameBlock;
    private readonly StackPanel _panelTitleChangeGroup;
    private readonly TextBlock _panelTitleLatestBlock;
    private readonly TextBlock _panelTitleRiseAmountBlock;
    private readonly TextBlock _panelTitleRisePercentageBlock;
    private readonly GalvaRiaIcon _panelTitleRiseDirectionIcon;
    private Security _security;
    /// <summary>
    /// Chart children created on first use by EnsureTrendWidget, EnsureCandleWidget and
    /// EnsureTickView, hosted in _chartHost and kept until Dispose.
    /// </summary>
    private Widget? _trendWidget;
    private Widget? _candleWidget;
    private TickChartPeriodView? _tickView;
    private IndicatorLibraryHost? _trendIndicatorLibraryHost;
    private IndicatorLibraryHost? _candleIndicatorLibraryHost;
    /// <summary>
    /// Incremented to cancel pending candle ready-wait loops; each loop keeps its starting value
    /// and stops once that no longer matches.
    /// </summary>
    private int _candleChartReadyStartVersion;
    /// <summary>
    /// Starts empty so the first ApplySelectedPeriod counts as a change, which saves the key and
    /// queues the feed start.
    /// </summary>
    private string _selectedPeriodKey;
    /// <summary>
    /// Tick key remembered from a preference restore while no security allowed tick; the security
    /// setter consumes it.
    /// </summary>
    private string? _pendingRestoredPeriodKey;
    private bool _isIndicatorSelectorOpen;
    /// <summary>
    /// Hidden by default. This one flag drives both children's drawing toolbars and the draw button
    /// highlight.
    /// </summary>
    private bool _isDrawingToolbarHidden;
    /// <summary>
    /// Last snapshot accepted by OnHeaderSnapshotChanged; the presentation methods read only this
    /// field.
    /// </summary>
    private ComboChartHeaderSnapshot _headerSnapshot;
    private string _currentPanelTitle;
    /// <summary>
    /// Defaults to true, so the overlay is offered and the inline header stays hidden until the
    /// overlay clips its change group.
    /// </summary>
    private bool _isRuntimeTitleDisplayedByHost;
    private string _preferenceScopeId;
    private readonly string _initialPeriodKey;
    private CustomPeriodSettingsWindow? _periodSettingsWindow;
    private bool _doubleClickNavigateToContractEnabled;
    /// <summary>
    /// Set from QuoteTitlePanel's callback: true when the overlay hid its change group.
    /// </summary>
    private bool _isPanelTitleQuoteClipped;
    /// <summary>
    /// Null until set; applied to the candle child when it is created.
    /// </summary>
    private IReadOnlyList<string>? _defaultCandleIndicatorIds;
    private FxStackPanel? _selectedIndicatorLabels;
    private FxScrollViewer? _selectedIndicatorsView;
    /// <summary>
    /// Joined names last rendered in the indicator label strip.
    /// </summary>
    private string? _selectedIndicatorSignature;

    /// <summary>
    /// 组合图工具栏按钮被点击后向外转发。
    /// </summary>
    public event Action<ChartToolbarWidget.ToolButton>? ToolbarButtonClicked;
    /// <summary>
    /// 面板标题变化时触发。
    /// </summary>
    public event Action<string>? TitleChanged;
    /// <summary>
    /// 需要持久化的控件配置变化时触发。
    /// </summary>
    public event EventHandler? WidgetConfigChanged;
    /// <summary>
    /// 读取组合图展示的当前标题。
    /// </summary>
    /// <remarks>
    /// 标题来自 combo 图内部品种头，而不是控件 DataContext。
    /// </remarks>
    public string CurrentTitle => _currentPanelTitle;

    /// <summary>
    /// Gets or sets whether the DIY Page host is displaying the runtime title.
    /// </summary>
    public bool IsRuntimeTitleDisplayedByHost
    {
        get => _isRuntimeTitleDisplayedByHost;
        set
        {
            // A change swaps which strip carries the name and repaints both strips from the
            // current snapshot.
            if (_isRuntimeTitleDisplayedByHost == value)
            {
                return;
            }

            _isRuntimeTitleDisplayedByHost = value;
            RefreshHeaderIdentityPresentation();
            RefreshHeaderView();
        }
    }

    /// <summary>
    /// The convenience constructors resolve the quote core from ServiceLocator, and all of them
    /// chain to the internal constructor, which can also take its own preference and period
    /// settings services.
    /// </summary>
    public ComboChartWidget() : this(ServiceLocator.GetService<IQuoteDataCore>())
    {
    }

    public ComboChartWidget(bool doubleClickNavigateToContractEnabled) : this(
        ServiceLocator.GetService<IQuoteDataCore>(),
        doubleClickNavigateToContractEnabled)
    {
    }

    public ComboChartWidget(
        bool doubleClickNavigateToContractEnabled,
        string? initialPeriodKey)
        : this(
            ServiceLocator.GetService<IQuoteDataCore>(),
            doubleClickNavigateToContractEnabled,
            initialPeriodKey)
    {
    }

    public ComboChartWidget(
        IQuoteDataCore quoteCore,
        bool doubleClickNavigateToContractEnabled = true,
        string? initialPeriodKey = null)
        : this(
            quoteCore,
            doubleClickNavigateToContractEnabled,
            initialPeriodKey,
            null)
    {
    }

    /// <summary>
    /// Order matters here. Controls and default state are set before the Build methods, which read
    /// them. Events are wired once the tree exists. The tabs are loaded with applySelection false
    /// and the toolbar synced before ApplyInitialPeriod makes the first selection, which creates
    /// the first chart child.
    /// </summary>
    internal ComboChartWidget(
        IQuoteDataCore quoteCore,
        bool doubleClickNavigateToContractEnabled,
        string? initialPeriodKey,
        ChartPreferenceService? chartPreferenceService,
        ChartPeriodSettingsService? periodSettingsService = null)
    {
        _quoteCore = quoteCore;
        // Selection, mark and watch list services are optional, and the features that use them
        // check for null.
        _securitySelectionDispatcher = ServiceLocator.TryGetService<ISecuritySelectionDispatcher>();
        _quoteMarkService = ServiceLocator.TryGetService<IQuoteMarkService>();
        _watchListService = ServiceLocator.TryGetService<IWatchListService>();
        _chartPreferenceService = chartPreferenceService ?? ChartPreferenceService.Shared;
        _periodSettingsService = periodSettingsService ?? ChartPeriodSettingsService.Shared;
        _doubleClickNavigateToContractEnabled = doubleClickNavigateToContractEnabled;
        // A blank initial key means trend; a given key is trimmed and kept for ApplyInitialPeriod
        // and the saved config.
        _initialPeriodKey = string.IsNullOrWhiteSpace(initialPeriodKey)
            ? Periods.trend.Key
            : initialPeriodKey.Trim();
        _headerController = new ComboChartHeaderController(quoteCore);
        _periodTabBar = new ComboChartPeriodTabBar();
        _toolbar = new ChartToolbarWidget();
        _chartHost = new Grid();
        _headerBorder = new FxBorder
        {
            Height = HeaderHeight,
            MinHeight = HeaderHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        // 标题 Border 仅充当整体透明容器；必须触发测量/排列才能在 Host 中生效，
        // 但不持有背景色，这样仅子控件绘制的品种名/现价/涨跌才会叠加在 TabBar 上。
        _headerContent = new QuoteTitleGrid
        {
            ColumnSpacing = HeaderSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // 三组从左向右排列：品种名 -> 现价 -> (涨跌额 + 涨跌幅 + 方向箭头)。
        // _headerQuoteGroup 同时容纳现价与涨跌组，使报价内容作为一组排布与显隐。
        _headerQuoteGroup = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = HeaderQuoteSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // _headerChangeGroup 紧贴在现价右侧，承载涨跌额、涨跌幅与方向箭头。
        _headerChangeGroup = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = HeaderChangeSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _headerNameBlock = CreateHeaderTextBlock();
        _headerLatestBlock = CreateHeaderNumericTextBlock();
        _headerRiseAmountBlock = CreateHeaderNumericTextBlock();
        _headerRisePercentageBlock = CreateHeaderNumericTextBlock();
        _headerRiseDirectionIcon = new GalvaRiaIcon(
            IconKeys.FillArrowUp,
            "Brush.TextSecondary",
            "Brush.TextSecondary")
        {
            SizePattern = IconSizePattern.Middle,
            IsHitTestVisible = false,
            IsVisible = false
        };
        _panelTitleContent = new QuoteTitlePanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        _panelTitleNameBlock = CreatePanelTitleNameTextBlock();
        _panelTitleChangeGroup = new FxStackPanel
        {
            ClipToBounds = true,
            Orientation = Orientation.Horizontal,
            Spacing = HeaderChangeSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false
        };
        _panelTitleLatestBlock = CreateHeaderNumericTextBlock();
        _panelTitleRiseAmountBlock = CreateHeaderNumericTextBlock();
        _panelTitleRisePercentageBlock = CreateHeaderNumericTextBlock();
        _panelTitleRiseDirectionIcon = new GalvaRiaIcon(
            IconKeys.FillArrowUp,
            "Brush.TextSecondary",
            "Brush.TextSecondary")
        {
            SizePattern = IconSizePattern.Middle,
            IsHitTestVisible = false,
            IsVisible = false
        };
        // Security and snapshot start empty, so the first RefreshHeaderView shows the empty state.
        _security = Security.BadSecurity;
        _selectedPeriodKey = string.Empty;
        _isDrawingToolbarHidden = true;
        _headerSnapshot = ComboChartHeaderSnapshot.Empty;
        _currentPanelTitle = string.Empty;
        _isRuntimeTitleDisplayedByHost = true;
        // A new widget gets a random scope, which RestoreWidgetConfigJson replaces when a usable
        // saved one exists.
        _preferenceScopeId = CreatePreferenceScopeId();
        MinWidth = 0;
        MinHeight = 0;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        BuildHeaderLayout();
        BuildPanelTitleLayout();
        // The overlay reports during arrange, so the update is posted at Render priority to change
        // the inline header's visibility outside that pass, and it is skipped once disposed.
        _panelTitleContent.ChangeVisibilityChanged = visible =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_isDisposed)
                {
                    return;
                }

                _isPanelTitleQuoteClipped = !visible;
                RefreshHeaderIdentityPresentation();
            }, DispatcherPriority.Render);
        };
        BuildLayout();
        WireEvents();
        WireHeaderEvents();
        ApplyHeaderTypography();
        // Theme changes reapply the typography and repaint both strips.
        this.BindThemeTokens(() =>
        {
            ApplyHeaderTypography();
            RefreshHeaderView();
        });
        RefreshHeaderView();
        _toolbar.ToolButtonClicked += OnToolbarButtonClicked;
        ReloadPeriodDefinitions(_initialPeriodKey, applySelection: false);
        SyncToolbarButtonStates();
        ApplyInitialPeriod();
    }

    /// <summary>
    /// 读取或设置security输入。
    /// </summary>
    /// <remarks>
    /// 读取或设置组合图当前证券，并同步到标题与内部子控件。
    /// </remarks>
    public Security security
    {
        get => _security;
        set
        {
            // Equal values return early. The new security goes to the header controller with an
            // immediate placeholder, then to every existing child. The tabs are rebuilt for its
            // market, preferring a pending restored tick key over the current key. The settings
            // window and an open drawer are refreshed, and the header feed restarts last. Example:
            // with tick selected, moving to a market without tick makes the key fail to resolve,
            // so day, then trend, then the first tab is applied.
            if (value == _security)
            {
                return;
            }

            _security = value;
            _headerController.Security = value;
            // Calling the snapshot handler directly replaces the old security's snapshot before
            // the feed's first reply arrives.
            OnHeaderSnapshotChanged(Security.IsGood(value)
                ? ComboChartHeaderSnapshot.Placeholder(value)
                : ComboChartHeaderSnapshot.Empty);
            ApplySecurityToChildWidgets(value);
            string? preferredKey = _pendingRestoredPeriodKey ?? _selectedPeriodKey;
            _pendingRestoredPeriodKey = null;
            ReloadPeriodDefinitions(preferredKey, applySelection: true);
            _periodSettingsWindow?.RefreshAvailableDefinitions(
                _periodSettings,
                _allPeriodDefinitions,
                _selectedPeriodKey);
            if (_isIndicatorSelectorOpen)
            {
                RefreshIndicatorLibraryHosts();
            }

            RestartHeaderDataFeed();
        }
    }

    /// <summary>
    /// Clearing the selection is the same as assigning the bad security.
    /// </summary>
    void ISecuritySelectionClearable.ClearSecuritySelection()
    {
        security = Security.BadSecurity;
    }

    /// <summary>
    /// 启动组合图实时订阅，先启动标题行数据，再启动当前可见子图。
    /// </summary>
    public override void StartDataFeed()
    {
        // The header start is not awaited; its errors are logged inside StartHeaderDataFeedAsync.
        _ = StartHeaderDataFeedAsync();
        StartVisibleChartDataFeed();
    }

    private void RestartHeaderDataFeed()
    {
        // Before the widget's UI is ready nothing is started, and the header feed waits for a
        // later StartDataFeed.
        if (!IsUIStatusReady())
        {
            return;
        }

        _headerController.Stop();
        _ = StartHeaderDataFeedAsync();
    }

    private async Task StartHeaderDataFeedAsync()
    {
        try
        {
            await _headerController.StartAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(ComboChartWidget)}] {nameof(StartDataFeed)} failed: {ex}");
        }
    }

    private void StartVisibleChartDataFeed()
    {
        // The tick view starts only once it is loaded. A trend or candle child that is not ready
        // is not started now; only the candle child gets a retry loop.
        if (_tickView?.IsVisible == true)
        {
            if (_tickView.IsLoaded)
            {
                _tickView.StartDataFeed();
            }

            return;
        }

        Widget? activeChildWidget = GetActiveChartWidget();
        if (activeChildWidget == null)
        {
            return;
        }

        if (!activeChildWidget.IsUIStatusReady())
        {
            if (activeChildWidget is ChartCandleWidget)
            {
                ScheduleCandleChartDataFeedStartWhenReady(activeChildWidget);
            }

            return;
        }

        activeChildWidget.StartDataFeed();
    }

    private void ScheduleCandleChartDataFeedStartWhenReady(Widget candleWidget)
    {
        // A widget that is already ready gets no loop. Otherwise the incremented version
        // supersedes any earlier loop and a new one begins.
        if (candleWidget.IsUIStatusReady())
        {
            return;
        }

        int requestVersion = ++_candleChartReadyStartVersion;
        _ = StartCandleChartDataFeedWhenReadyAsync(candleWidget, requestVersion);
    }

    private async Task StartCandleChartDataFeedWhenReadyAsync(
        Widget candleWidget,
        int version)
    {
        try
        {
            // Each attempt runs its checks on the UI thread at Loaded priority. It stops when
            // superseded, when the candle field now holds another widget, or when the widget is
            // hidden. It starts the feed once the widget is ready. Otherwise it waits 50 ms and
            // tries again, up to 60 attempts, and after the last one it ends without starting the
            // feed.
            for (int attempt = 0; attempt < CandleChartReadyStartMaxAttempts; attempt++)
            {
                bool shouldStop = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (version != _candleChartReadyStartVersion
                        || !ReferenceEquals(_candleWidget, candleWidget)
                        || !candleWidget.IsVisible)
                    {
                        return true;
                    }

                    if (!candleWidget.IsUIStatusReady())
                    {
                        return false;
                    }

                    candleWidget.StartDataFeed();
                    return true;
                }, DispatcherPriority.Loaded);
                if (shouldStop)
                {
                    return;
                }

                await Task.Delay(CandleChartReadyStartRetryDelayMs);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(ComboChartWidget)}] Start candle chart after ready failed: {ex}");
        }
    }


    /// <summary>
    /// 停止标题行与所有子视图的行情订阅。
    /// </summary>
    public override void StopDataFeed()
    {
        // The version bump comes first so a pending candle retry loop cannot restart a feed that
        // is being stopped here.
        _candleChartReadyStartVersion++;
        _headerController.Stop();
        _trendWidget?.StopDataFeed();
        _candleWidget?.StopDataFeed();
        _tickView?.StopDataFeed();
    }

    /// <summary>
    /// 在 Widget 尺寸变化时，只把新尺寸继续下发给子控件。
    /// </summary>
    /// <remarks>
    /// 组合图的行情订阅是按品种 + 周期建立的；标题栏左右收缩并不会改变当前合约或可见周期。
    /// 如果这里重启子控件行情，会把 K 线先清空再等待首帧历史数据返回，最终表现为标题栏收缩后
    /// 图表瞬间空白并闪烁一次。因此这里保持子 Widget 的尺寸传播，但不触发行情订阅的重建。
    /// </remarks>
    public override void Widget_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        base.Widget_SizeChanged(sender, e);
        // Only the visible child is invalidated; its feed is left running.
        InvalidateChartChildLayout();
    }

    /// <summary>
    /// 叠加层/尺寸恢复复用的 SizeChanged 入口不能把 StartDataFeed 当成无参 start 接口复用。
    /// </summary>
    /// <remarks>
    /// 组合图的静默 restart 会在这一层向下传递给 trend/candle 子控件。
    /// 如果这里返回 true，RestartDataFeed 会再次调用本类的 StartDataFeed，
    /// 后者继续调用内部 trend/candle 的无参 StartDataFeed；当两个子图都不可见时，
    /// 内部 start 会直接结束，表现为实时订阅没有任何返回且不抛异常。
    ///
    /// 因此组合图不能恢复普通 Widget 的“数据恢复后无条件调用 StartDataFeed”语义。
    /// 尺寸变化只需要把新尺寸继续传播到内部可见子图；当前合约和周期没有改变时，
    /// 不应该把它视为一次真实的订阅请求。
    /// </remarks>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        return false;
    }

    /// <summary>
    /// 接收 MarketInitial 消息：命中当前合约市场时重启组合图订阅，并转发给已创建的分时/K 线子图。
    /// </summary>
    /// <param name="market">
    /// Manager 生成的 market 标识。
    /// </param>
    public override void MarketInitial(string market)
    {
        // A matched market restarts this widget's feeds through the base RestartDataFeed. Existing
        // trend and candle children receive the message either way; the tick view does not receive
        // it.
        if (IsMatchedMarketInitial(market))
        {
            RestartDataFeed();
        }

        _trendWidget?.MarketInitial(market);
        _candleWidget?.MarketInitial(market);
    }

    /// <summary>
    /// 组合图的 market 订阅按品种/合同生成，入口 Widget 不直接判断 market 命中。
    /// </summary>
    /// <param name="market">
    /// Manager 生成的 market 标识。
    /// </param>
    protected override bool ShouldHandleGlobalMarketInitial(string market)
    {
        return false;
    }


    /// <summary>
    /// 把组合图状态序列化为控件配置 JSON。
    /// </summary>
    public string CaptureWidgetConfigJson()
    {
        // The default indicator list is copied into a new list for serialization. The indicator
        // drawer's open state is not part of the saved UI state.
        ComboChartWidgetConfig config = new()
        {
            PreferenceScopeId = _preferenceScopeId,
            DoubleClickNavigateToContractEnabled = _doubleClickNavigateToContractEnabled,
            InitialPeriodKey = _initialPeriodKey,
            DefaultCandleIndicatorIds = _defaultCandleIndicatorIds?.ToList(),
            UiState = CaptureUiStateSnapshot()
        };
        return JsonHelper.SerializeObjectByModel(config);
    }

    /// <summary>
    /// 从控件配置 JSON 中恢复组合图状态。
    /// </summary>
    public void RestoreWidgetConfigJson(string? json)
    {
        // A null config leaves the double-click flag unchanged and restores the drawing toolbar as
        // hidden. A present flag overrides the constructor's value. A usable saved scope is
        // adopted without a save notice, unless preferences were first copied from
        // PreferenceCopySourceScopeId, which requests one save. A scope that normalizes to
        // "global" is replaced by a fresh random scope with a save notice. Non-empty default
        // candle indicators are applied last.
        ComboChartWidgetConfig? config = TryReadWidgetConfig(json);
        if (config?.DoubleClickNavigateToContractEnabled is { } doubleClickNavigateToContractEnabled)
        {
            _doubleClickNavigateToContractEnabled = doubleClickNavigateToContractEnabled;
        }

        RestoreUiStateSnapshot(config?.UiState);

        if (TryResolvePreferenceScopeId(config, out string scopeId))
        {
            bool copyLegacyState = !string.IsNullOrWhiteSpace(config?.PreferenceCopySourceScopeId);
            if (copyLegacyState)
            {
                _chartPreferenceService.CopyScopeIfMissing(config!.PreferenceCopySourceScopeId!, scopeId);
            }

            SetPreferenceScope(scopeId, notifyConfigChanged: false);
            // 旧版偏好快照迁移只在加载期间发生。主布局仍需保存一次，
            // 让 Combo Chart 直接持久化新的键；不能把该迁移变成每周期都保存的备份机制。
            if (copyLegacyState)
            {
                NotifyWidgetConfigChanged();
            }
        }
        else
        {
            SetPreferenceScope(CreatePreferenceScopeId(), notifyConfigChanged: true);
        }

        IReadOnlyList<string>? defaultCandleIndicatorIds = config?.DefaultCandleIndicatorIds;
        if (defaultCandleIndicatorIds != null && defaultCandleIndicatorIds.Count > 0)
        {
            SetDefaultCandleIndicators(defaultCandleIndicatorIds);
        }
    }

    /// <summary>
    /// 处理 RefreshChartPreferences 相关逻辑。
    /// </summary>
    /// <remarks>
    /// 供主题、显示设置和作用域变更后触发。
    /// </remarks>
    public void RefreshChartPreferences()
    {
        // Re-reads the period saved for the scope first, then lets the children reload their own
        // preferences, and reconfigures the drawer's host if the drawer is open.
        RestoreSelectedPeriodFromPreferenceScope();
        RefreshChartChildPreferences();
        if (_isIndicatorSelectorOpen)
        {
            RefreshIndicatorLibraryHosts();
        }
    }

    /// <summary>
    /// 释放当前类型占用的资源。
    /// </summary>
    /// <remarks>
    /// 用于避免组合图资源泄漏。
    /// </remarks>
    public override void Dispose()
    {
        // The flag is set first so posted callbacks and late events stop early. Subscriptions are
        // removed before hosts and children are disposed, the drawer closes without its cancel
        // action and the settings window is closed. The children are then disposed, skipping the
        // candle field when it holds the same object as the trend field, and the tick view is
        // unhooked and disposed last before the base.
        _isDisposed = true;
        (_trendWidget as ChartTrendWidget)?.PluginHost.ChartEventReceived -= OnSummaryChartEvent;
        (_candleWidget as ChartCandleWidget)?.PluginHost.ChartEventReceived -= OnSummaryChartEvent;
        _periodSettingsService.SettingsChanged -= OnSharedPeriodSettingsChanged;
        _periodTabBar.PeriodInvoked -= OnPeriodTabInvoked;
        _periodTabBar.RestoreRequested -= OnRestoreChartRequested;
        _periodTabBar.IncreaseRequested -= OnIncreaseChartRequested;
        _periodTabBar.DecreaseRequested -= OnDecreaseChartRequested;
        _periodTabBar.PeriodSettingsRequested -= OnPeriodSettingsRequested;
        _chartHost.RemoveHandler(InputElement.PointerPressedEvent, OnChartHostPointerPressed);
        _toolbar.ToolButtonClicked -= OnToolbarButtonClicked;
        _riseTypeSubscription?.Dispose();
        _headerController.SnapshotChanged -= OnHeaderSnapshotChanged;
        if (_quoteMarkService != null)
        {
            _quoteMarkService.QuoteMarkChanged -= OnQuoteMarkChanged;
            _quoteMarkService.QuoteMarksReloaded -= OnQuoteMarksReloaded;
        }

        if (_watchListService != null)
        {
            _watchListService.WatchListChanged -= OnWatchListChanged;
        }

        _headerController.Dispose();
        _trendIndicatorLibraryHost?.Dispose();
        _candleIndicatorLibraryHost?.Dispose();
        UnwireIndicatorSelectorRequests(_trendWidget as IIndicatorSelectorHost);
        if (!ReferenceEquals(_trendWidget, _candleWidget))
        {
            UnwireIndicatorSelectorRequests(_candleWidget as IIndicatorSelectorHost);
        }

        if (_isIndicatorSelectorOpen)
        {
            CloseIndicatorSelector(runCancelAction: false);
        }

        ClosePeriodSettingsWindow();
        _trendWidget?.Dispose();
        if (!ReferenceEquals(_trendWidget, _candleWidget))
        {
            _candleWidget?.Dispose();
        }

        if (_tickView != null)
        {
            _tickView.WatchListActionRequested -= OnTickWatchListActionRequested;
            _tickView.NoteRequested -= OnTickNoteRequested;
            _tickView.Dispose();
        }

        base.Dispose();
    }

    /// <summary>
    /// DIY Page 右键菜单不追加组合图自身的菜单项。
    /// </summary>
    /// <remarks>
    /// 作为 DIY 面板菜单贡献者时保持空列表，让宿主使用统一的基础菜单。
    /// </remarks>
    public IEnumerable<object>? GetPanelMenuItems(DiyPanelMenuContext context)
    {
        return null;
    }

    /// <summary>
    /// Returns the chart toolbar as the DIY panel top-right overlay,
    /// detaching it from its current parent panel first.
    /// </summary>
    public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
    {
        // A control can have only one parent, so the toolbar is detached first and the caller can
        // then place it elsewhere.
        if (_toolbar.Parent is Panel panel)
        {
            panel.Children.Remove(_toolbar);
        }

        return _toolbar;
    }

    /// <summary>
    /// Returns the quote title overlay used by the DIY Page panel.
    /// </summary>
    public Control? GetPanelTitleOverlay()
    {
        // When the host is not showing the runtime title, no overlay is returned and the inline
        // header carries the name instead.
        return _isRuntimeTitleDisplayedByHost ? _panelTitleContent : null;
    }

    public Control? TakePeriodToolbar()
    {
        // DIY Page owns plugin parent detachment. Do not mutate our visual tree
        // from a framework measure callback; only clear our container reference.
        if (_periodBarContainer != null)
        {
            // Clearing Child releases the tab bar so the caller can reparent it, and hiding the
            // container collapses its Auto grid row.
            _periodBarContainer.Child = null;
            _periodBarContainer.IsVisible = false;
        }

        // DIY 将条带挂到左侧/标题栏后须脱离本容器，避免仍有可见/命中异常。
        return _periodTabBar;
    }

    private void InvalidateChartChildLayout()
    {
        // Uses the same priority as GetActiveChartWidget but with the tick view first. Measure,
        // arrange and visual are all invalidated so the child redraws at the new size.
        if (_tickView?.IsVisible == true)
        {
            _tickView.InvalidateMeasure();
            _tickView.InvalidateArrange();
            _tickView.InvalidateVisual();
            return;
        }

        Widget? activeWidget = _trendWidget?.IsVisible == true
            ? _trendWidget
            : _candleWidget?.IsVisible == true
                ? _candleWidget
                : null;
        if (activeWidget == null)
        {
            return;
        }

        activeWidget.InvalidateMeasure();
        activeWidget.InvalidateArrange();
        activeWidget.InvalidateVisual();
    }

    private void ApplySecurityToChildWidgets(Security security)
    {
        // Every created child receives the security, visible or not, so switching to it later
        // shows the right instrument. A visible candle child also gets a ready-wait start, which
        // returns at once if it is already ready.
        if (_trendWidget is ISecuritySettable trendSettable)
        {
            trendSettable.security = security;
        }

        if (_candleWidget is ISecuritySettable candleSettable)
        {
            candleSettable.security = security;
            if (_candleWidget.IsVisible)
            {
                ScheduleCandleChartDataFeedStartWhenReady(_candleWidget);
            }
        }

        if (_tickView != null)
        {
            _tickView.Security = security;
        }
    }
}
