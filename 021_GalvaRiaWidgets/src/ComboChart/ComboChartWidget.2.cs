/*
 * Hosts a trend chart, a candle chart and a tick view in one grid and shows exactly one of them,
 * chosen by a period tab bar, under a header that shows the security's name, latest price and
 * change. Setting the security updates the header controller and every child created so far,
 * rebuilds the period list for that market, and restarts the header feed. Selecting a period
 * creates its child on first use, hides and stops the others, and queues a feed start on the UI
 * thread. The nested header controller requests and subscribes to realtime quote fields and posts
 * immutable snapshots that refresh both the inline header and the host's title overlay.
 * Per-instance state lives in a preference scope id and a drawing-toolbar toggle, saved to JSON.
 * AI requests for the period are handled here; drawing and indicator requests go to the visible
 * chart child.
 */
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
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.FutureSecurityList;
using Widget = GalvaRia.Business.Layout.Widget;

namespace GalvaRia.Widgets.ComboChart
{
    /// <summary>
    /// Lazily creates at most one trend child, one candle child and one tick view, and keeps the
    /// selected period, drawing-toolbar state and indicator drawer state consistent across switches
    /// between them.
    /// </summary>
    public sealed class ComboChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IDiyPanelMenuContributor, IDiyPanelTitleProvider, IDiyPanelTitleOverlayProvider, IWidgetPersistentConfigurable, IChartPreferenceRefreshable
    {
        /// <summary>
        /// Event bus subscription for rise-type changes; it is created in WireHeaderEvents and
        /// disposed in Dispose.
        /// </summary>
        private IDisposable _riseTypeSubscription;
        /// <summary>
        /// Page names and action groups passed to ReportChartAction; the page name is picked from
        /// the selected period's kind by ResolveChartCbasPageName.
        /// </summary>
        private const string TrendChartCbasPageName = "分时图";
        private const string TickChartCbasPageName = "Tick图";
        private const string CandleChartCbasPageName = "K线图";
        private const string ChartToolbarCbasActionGroup = "标题栏工具";
        private const string ChartPeriodCbasActionGroup = "周期切换";
        /// <summary>
        /// Key under which CaptureUiStateSnapshot stores whether the drawing toolbar is shown, and
        /// from which RestoreUiStateSnapshot reads it back.
        /// </summary>
        private const string DrawLinePanelToggleStateKey = "drawLinePanel";
        private const string ShowIndicatorPanelToggleStateKey = "showIndicatorPanel";
        /// <summary>
        /// Retry budget for starting a candle chart that is not yet UI-ready: 60 attempts with 50
        /// ms waits between them, so about three seconds of delays plus dispatcher time before the
        /// loop gives up without starting the feed.
        /// </summary>
        private const int CandleChartReadyStartMaxAttempts = 60;
        private const int CandleChartReadyStartRetryDelayMs = 50;
        /// <summary>
        /// Fixed height of the inline header row; HeaderSpacing is also restored by
        /// RefreshHeaderIdentityPresentation when the name block is shown again.
        /// </summary>
        private const double HeaderHeight = 28d;
        private const double HeaderSpacing = 12d;
        private const double HeaderQuoteSpacing = 10d;
        private const double HeaderChangeSpacing = 8d;
        private const double HeaderArrowSpacing = 6d;
        private const double PanelTitleSpacing = 14d;
        private const double PanelTitleQuoteSpacing = 10d;
        private const double PanelTitleChangeSpacing = 8d;
        private const double PanelTitleArrowSpacing = 6d;
        /// <summary>
        /// Extra pixels added to a theme font size to get the line height; a 12 px font gets an 18
        /// px line height.
        /// </summary>
        private const double HeaderTextLineHeightPadding = 6d;

        /// <summary>
        /// Optional services come from TryGetService and may be null; their events are subscribed
        /// and unsubscribed only when non-null.
        /// </summary>
        private readonly IQuoteDataCore _quoteCore;
        private readonly ISecuritySelectionDispatcher? _securitySelectionDispatcher;
        private readonly IQuoteMarkService? _quoteMarkService;
        private readonly IWatchListService? _watchListService;
        /// <summary>
        /// Stores preferences under _preferenceScopeId, including the selected combo period and
        /// indicator layouts.
        /// </summary>
        private readonly ChartPreferenceService _chartPreferenceService;
        /// <summary>
        /// Shared period settings: which periods are visible, their order, and custom periods. Its
        /// SettingsChanged event drives RefreshPeriodsFromSharedSettings.
        /// </summary>
        private readonly ChartPeriodSettingsService _periodSettingsService;
        /// <summary>
        /// Every definition allowed for the current security, in settings order, including hidden
        /// ones; passed to the period settings window.
        /// </summary>
        private IReadOnlyList<ComboChartPeriodDefinition> _allPeriodDefinitions = Array.Empty<ComboChartPeriodDefinition>();
        /// <summary>
        /// Only the definitions whose keys are in the visible set; these become tabs, and
        /// ReloadPeriodDefinitions ensures the list is not empty.
        /// </summary>
        private IReadOnlyList<ComboChartPeriodDefinition> _periodDefinitions = Array.Empty<ComboChartPeriodDefinition>();
        /// <summary>
        /// Case-insensitive aliases (key, label, period name, formatted period, TIME, TIMELINE)
        /// that map to visible definitions; rebuilt on every ReloadPeriodDefinitions.
        /// </summary>
        private Dictionary<string, ComboChartPeriodDefinition> _periodLookup = new(StringComparer.OrdinalIgnoreCase);
        private ChartPeriodSettings _periodSettings = new();
        /// <summary>
        /// Set first in Dispose so that posted callbacks and indicator events arriving later do
        /// nothing.
        /// </summary>
        private bool _isDisposed;
        private readonly ComboChartPeriodTabBar _periodTabBar = new();
        /// <summary>
        /// Chart toolbar; the DIY panel host takes it as the top-right overlay through
        /// GetPanelTopRightOverlay.
        /// </summary>
        private readonly ChartToolbarWidget _toolbar = new();
        /// <summary>
        /// Grid holding the lazily created chart children stacked in one cell; visibility decides
        /// which one is seen.
        /// </summary>
        private readonly Grid _chartHost = new();
        private readonly ComboChartHeaderController _headerController;

        /// <summary>
        /// Inline header row; visible only when the host does not show the runtime title itself.
        /// </summary>
        private readonly Border _headerBorder = new FxBorder
        {
            Height = HeaderHeight,
            MinHeight = HeaderHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };

        private readonly StackPanel _headerContent = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = HeaderSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        private readonly StackPanel _headerQuoteGroup = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = HeaderQuoteSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        /// <summary>
        /// Zero spacing because the gaps between amount, percentage and arrow come from right
        /// margins set in BuildHeaderLayout.
        /// </summary>
        private readonly StackPanel _headerChangeGroup = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0d,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        private readonly TextBlock _headerNameBlock = CreateHeaderTextBlock();
        private readonly TextBlock _headerLatestBlock = CreateHeaderNumericTextBlock();
        private readonly TextBlock _headerRiseAmountBlock = CreateHeaderNumericTextBlock();
        private readonly TextBlock _headerRisePercentageBlock = CreateHeaderNumericTextBlock();

        /// <summary>
        /// Arrow beside the change percentage; hidden until ApplyRiseDirectionIcon finds a rise or
        /// fall brush and a real value.
        /// </summary>
        private readonly GalvaRiaIcon _headerRiseDirectionIcon = new GalvaRiaIcon(FigmaIconKeys.FillArrowUp24, "Brush.TextSecondary", "Brush.TextSecondary")
        {
            SizePattern = IconSizePattern.Middle,
            IsHitTestVisible = false,
            IsVisible = false
        };

        /// <summary>
        /// Title overlay handed to the host by GetPanelTitleOverlay; it and its children are not
        /// hit-testable, so pointer input passes through to the host.
        /// </summary>
        private readonly StackPanel _panelTitleContent = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = PanelTitleSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false
        };

        private readonly TextBlock _panelTitleNameBlock = CreatePanelTitleNameTextBlock();

        private readonly StackPanel _panelTitleQuoteGroup = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = PanelTitleQuoteSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false
        };

        private readonly StackPanel _panelTitleChangeGroup = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0d,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false
        };

        private readonly TextBlock _panelTitleLatestBlock = CreateHeaderNumericTextBlock();
        private readonly TextBlock _panelTitleRiseAmountBlock = CreateHeaderNumericTextBlock();
        private readonly TextBlock _panelTitleRisePercentageBlock = CreateHeaderNumericTextBlock();

        private readonly GalvaRiaIcon _panelTitleRiseDirectionIcon = new GalvaRiaIcon(FigmaIconKeys.FillArrowUp24, "Brush.TextSecondary", "Brush.TextSecondary")
        {
            SizePattern = IconSizePattern.Middle,
            IsHitTestVisible = false,
            IsVisible = false
        };

        /// <summary>
        /// BadSecurity until a real security is set; many paths check Security.IsNullOrBad on this
        /// field before acting.
        /// </summary>
        private Security _security = Security.BadSecurity;
        /// <summary>
        /// Chart children created on first use by EnsureTrendWidget, EnsureCandleWidget and
        /// EnsureTickView; null until then.
        /// </summary>
        private Widget? _trendWidget;
        private Widget? _candleWidget;
        private TickChartPeriodView? _tickView;
        /// <summary>
        /// One indicator library host per profile kind, created on demand by
        /// EnsureIndicatorLibraryHost and kept for reuse.
        /// </summary>
        private IndicatorLibraryHost? _trendIndicatorLibraryHost;
        private IndicatorLibraryHost? _candleIndicatorLibraryHost;
        /// <summary>
        /// Generation counter for the candle start retry loop; incrementing it makes any loop
        /// already running stop at its next attempt.
        /// </summary>
        private int _candleChartReadyStartVersion;
        private string _selectedPeriodKey = string.Empty;
        /// <summary>
        /// Tick period key read from the preference scope while no valid security exists; the
        /// security setter uses it once and then clears it.
        /// </summary>
        private string? _pendingRestoredPeriodKey;
        private bool _isIndicatorSelectorOpen;
        /// <summary>
        /// Starts true, so a new widget shows no drawing toolbar until the user toggles it or
        /// restored UI state says otherwise.
        /// </summary>
        private bool _isDrawingToolbarHidden = true;
        /// <summary>
        /// Last snapshot applied to the views; compared with incoming snapshots to skip redundant
        /// redraws.
        /// </summary>
        private ComboChartHeaderSnapshot _headerSnapshot = ComboChartHeaderSnapshot.Empty;
        private string _currentPanelTitle = string.Empty;
        private bool _isRuntimeTitleDisplayedByHost = true;
        /// <summary>
        /// Starts as a fresh GUID so every instance has its own preference scope until
        /// RestoreWidgetConfigJson adopts a saved one.
        /// </summary>
        private string _preferenceScopeId = CreatePreferenceScopeId();
        private readonly string _initialPeriodKey;
        private CustomPeriodSettingsWindow? _periodSettingsWindow;
        private bool _doubleClickNavigateToContractEnabled;

        /// <summary>
        /// AI config keys offered to callers; while the tick view is selected only the period key
        /// is supported.
        /// </summary>
        private static readonly string[] PeriodOnlyAIConfigs = ["period"];
        private static readonly string[] FullChartAIConfigs =
        [
            "period",
            "drawing.list",
            "drawing.add",
            "drawing.remove",
            "drawing.clear",
            "drawing.toggle-visibility",
            "indicator.add",
            "indicator.remove"
        ];

        /// <summary>
        /// Built-in periods in default order; each definition's key is its Period.Key, and the
        /// ten-minute entry is made with the custom period codec.
        /// </summary>
        private static readonly IReadOnlyList<ComboChartPeriodDefinition> SystemPeriodDefinitions =
        [
            new ComboChartPeriodDefinition("分时", Periods.trend, isTrend: true),
            new ComboChartPeriodDefinition("Tick", Periods.tick, isTick: true),
            new ComboChartPeriodDefinition("5秒", Periods.five_sec),
            new ComboChartPeriodDefinition("10秒", Periods.ten_sec),
            new ComboChartPeriodDefinition("15秒", Periods.fifteen_sec),
            new ComboChartPeriodDefinition("30秒", Periods.thirty_sec),
            new ComboChartPeriodDefinition("1分", Periods.one_min),
            new ComboChartPeriodDefinition("3分", Periods.three_min),
            new ComboChartPeriodDefinition("5分", Periods.five_min),
            new ComboChartPeriodDefinition("10分", PeriodCodec.CreateCustomPeriod(PeriodTypes.Minute, 10, "10分")),
            new ComboChartPeriodDefinition("15分", Periods.fifteen_min),
            new ComboChartPeriodDefinition("30分", Periods.thirty_min),
            new ComboChartPeriodDefinition("60分", Periods.sixty_min),
            new ComboChartPeriodDefinition("日K", Periods.day),
            new ComboChartPeriodDefinition("周线", Periods.week),
            new ComboChartPeriodDefinition("月线", Periods.month),
            new ComboChartPeriodDefinition("季线", Periods.season),
            new ComboChartPeriodDefinition("年线", Periods.year)
        ];

        /// <summary>
        /// JSON shape saved by CaptureWidgetConfigJson and read by RestoreWidgetConfigJson.
        /// </summary>
        private sealed class ComboChartWidgetConfig
        {
            [JsonPropertyName("preferenceScopeId")]
            public string PreferenceScopeId { get; set; } = string.Empty;

            /// <summary>
            /// Read during restore to copy missing preferences into the new scope;
            /// CaptureWidgetConfigJson never sets it, and it is omitted from JSON when null.
            /// </summary>
            [JsonPropertyName("preferenceCopySourceScopeId")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
            public string? PreferenceCopySourceScopeId { get; set; }

            [JsonPropertyName("initialPeriodKey")]
            public string InitialPeriodKey { get; set; } = string.Empty;

            /// <summary>
            /// Nullable so that a config without this property keeps the value passed to the
            /// constructor.
            /// </summary>
            [JsonPropertyName("doubleClickNavigateToContractEnabled")]
            public bool? DoubleClickNavigateToContractEnabled { get; set; }

            [JsonPropertyName("uiState")]
            public WidgetUiStateSnapshot? UiState { get; set; }
        }

        public event Action<ChartToolbarWidget.ToolButton>? ToolbarButtonClicked;
        public event Action<string>? TitleChanged;
        public event EventHandler? WidgetConfigChanged;

        /// <summary>
        /// Trimmed security name last published through TitleChanged; empty when no security is
        /// shown.
        /// </summary>
        public string? CurrentTitle => _currentPanelTitle;

        /// <summary>
        /// When true the host shows _panelTitleContent as its title overlay and the inline header
        /// row is hidden; changing it re-applies visibility and redraws.
        /// </summary>
        public bool IsRuntimeTitleDisplayedByHost
        {
            get => _isRuntimeTitleDisplayedByHost;
            set
            {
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
        /// Convenience constructors resolve IQuoteDataCore from ServiceLocator and chain to the
        /// internal constructor.
        /// </summary>
        public ComboChartWidget() : this(ServiceLocator.GetService<IQuoteDataCore>())
        {
        }

        public ComboChartWidget(bool doubleClickNavigateToContractEnabled) : this(ServiceLocator.GetService<IQuoteDataCore>(), doubleClickNavigateToContractEnabled)
        {
        }

        public ComboChartWidget(bool doubleClickNavigateToContractEnabled, string? initialPeriodKey)
            : this(ServiceLocator.GetService<IQuoteDataCore>(), doubleClickNavigateToContractEnabled, initialPeriodKey)
        {
        }

        public ComboChartWidget(IQuoteDataCore quoteCore, bool doubleClickNavigateToContractEnabled = true, string? initialPeriodKey = null)
            : this(quoteCore, doubleClickNavigateToContractEnabled, initialPeriodKey, null, null)
        {
        }

        /// <summary>
        /// Lets callers inject preference and period services; a null argument falls back to the
        /// shared instance.
        /// </summary>
        internal ComboChartWidget(IQuoteDataCore quoteCore, bool doubleClickNavigateToContractEnabled, string? initialPeriodKey, ChartPreferenceService? chartPreferenceService, ChartPeriodSettingsService? periodSettingsService = null)
        {
            _quoteCore = quoteCore;
            _securitySelectionDispatcher = ServiceLocator.TryGetService<ISecuritySelectionDispatcher>();
            _quoteMarkService = ServiceLocator.TryGetService<IQuoteMarkService>();
            _watchListService = ServiceLocator.TryGetService<IWatchListService>();
            _chartPreferenceService = chartPreferenceService ?? ChartPreferenceService.Shared;
            _periodSettingsService = periodSettingsService ?? ChartPeriodSettingsService.Shared;
            _doubleClickNavigateToContractEnabled = doubleClickNavigateToContractEnabled;
            // A blank initial period key falls back to the trend key; otherwise it is stored
            // trimmed.
            _initialPeriodKey = string.IsNullOrWhiteSpace(initialPeriodKey) ? Periods.trend.Key : initialPeriodKey.Trim();
            _headerController = new ComboChartHeaderController(quoteCore);

            MinWidth = 0d;
            MinHeight = 0d;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            // Build the visual trees before typography and events are applied, because those steps
            // write to the blocks and panels built here.
            BuildHeaderLayout();
            BuildPanelTitleLayout();
            BuildLayout();
            WireEvents();
            WireHeaderEvents();
            ApplyHeaderTypography();
            // Re-applies font sizes and brushes each time theme tokens change, since both come
            // from theme lookups.
            this.BindThemeTokens(() =>
            {
                ApplyHeaderTypography();
                RefreshHeaderView();
            });
            RefreshHeaderView();

            _toolbar.ToolButtonClicked += OnToolbarButtonClicked;

            // Sets up tabs without selecting anything yet. The security is still BadSecurity here,
            // so second and tick periods pass the filter only when Security.IsGood accepts it.
            ReloadPeriodDefinitions(_initialPeriodKey, applySelection: false);
            SyncToolbarButtonStates();
            // Falls back to the day, trend or first visible tab when the initial key is not among
            // the current visible periods.
            ApplyInitialPeriod();
        }

        /// <summary>
        /// Setting a different security updates the header controller and existing children,
        /// rebuilds the periods, and restarts the header feed.
        /// </summary>
        public GalvaRia.Model.Security security
        {
            get => _security;
            set
            {
                if (value == _security)
                    return;

                _security = value;
                _headerController.Security = value;
                ApplySecurityToChildWidgets(value);
                // A tick key saved while no security was set takes priority over the current
                // selection, so restoring tick works once a futures security arrives.
                var restoredPeriodKey = _pendingRestoredPeriodKey ?? _selectedPeriodKey;
                _pendingRestoredPeriodKey = null;
                // Rebuilds periods because the allowed set depends on the market; the preferred
                // key is selected if it is still visible, otherwise a fallback is used.
                ReloadPeriodDefinitions(restoredPeriodKey, applySelection: true);
                // Keeps an open period settings window in sync with the new definition list and
                // the selected key.
                _periodSettingsWindow?.RefreshAvailableDefinitions(_periodSettings, _allPeriodDefinitions, _selectedPeriodKey);
                if (_isIndicatorSelectorOpen)
                {
                    RefreshIndicatorLibraryHosts();
                }

                RestartHeaderDataFeed();
            }
        }

        /// <summary>
        /// The header feed runs in the background with errors logged; only the chart child that is
        /// currently visible is started.
        /// </summary>
        public override void StartDataFeed()
        {
            _ = StartHeaderDataFeedAsync();
            StartVisibleChartDataFeed();
        }

        /// <summary>
        /// Skipped when the UI is not ready; the header is then started later through
        /// StartDataFeed.
        /// </summary>
        private void RestartHeaderDataFeed()
        {
            if (!IsUIStatusReady())
            {
                return;
            }

            _headerController.Stop();
            _ = StartHeaderDataFeedAsync();
        }

        /// <summary>
        /// Exceptions are logged here because callers discard the returned task.
        /// </summary>
        private async Task StartHeaderDataFeedAsync()
        {
            try
            {
                await _headerController.StartAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ComboChartWidget] StartDataFeed failed: {ex}");
            }
        }

        /// <summary>
        /// The tick view takes priority and starts only once loaded. A candle chart that is not
        /// ready is retried; a trend chart that is not ready is left alone.
        /// </summary>
        private void StartVisibleChartDataFeed()
        {
            if (_tickView?.IsVisible == true)
            {
                if (_tickView.IsLoaded)
                {
                    _tickView.StartDataFeed();
                }

                return;
            }

            var activeWidget = GetActiveChartWidget();
            if (activeWidget == null)
            {
                return;
            }

            if (!activeWidget.IsUIStatusReady())
            {
                if (activeWidget is CandleChartWidget)
                {
                    ScheduleCandleChartDataFeedStartWhenReady(activeWidget);
                }

                return;
            }

            activeWidget.StartDataFeed();
        }

        /// <summary>
        /// Increments the generation before starting a new loop, so any earlier loop for a replaced
        /// or hidden widget stops.
        /// </summary>
        private void ScheduleCandleChartDataFeedStartWhenReady(Widget candleWidget)
        {
            if (candleWidget.IsUIStatusReady())
            {
                return;
            }

            var version = ++_candleChartReadyStartVersion;
            _ = StartCandleChartDataFeedWhenReadyAsync(candleWidget, version);
        }

        /// <summary>
        /// Each attempt runs on the UI thread at Loaded priority. It returns true to stop when the
        /// loop is stale, the widget is replaced or hidden, or the feed started; it returns false
        /// when the widget is not ready yet. If the widget becomes ready on the third attempt, the
        /// loop has waited about 100 ms.
        /// </summary>
        private async Task StartCandleChartDataFeedWhenReadyAsync(Widget candleWidget, int version)
        {
            try
            {
                for (var attempt = 0; attempt < CandleChartReadyStartMaxAttempts; attempt++)
                {
                    var completed = await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // A newer generation, a different candle child or a hidden widget means
                        // this loop is stale; returning true stops it without starting anything.
                        if (version != _candleChartReadyStartVersion ||
                            !ReferenceEquals(_candleWidget, candleWidget) ||
                            !candleWidget.IsVisible)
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
                    if (completed)
                    {
                        return;
                    }

                    await Task.Delay(CandleChartReadyStartRetryDelayMs);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ComboChartWidget] Start candle chart after ready failed: {ex}");
            }
        }

        /// <summary>
        /// Increments the generation first so a pending candle retry cannot restart a feed after it
        /// has been stopped.
        /// </summary>
        public override void StopDataFeed()
        {
            _candleChartReadyStartVersion++;
            _headerController.Stop();
            _trendWidget?.StopDataFeed();
            _candleWidget?.StopDataFeed();
            _tickView?.StopDataFeed();
        }

        /// <summary>
        /// Only the visible child is invalidated; the feed is not restarted, because
        /// ShouldRestartDataFeedOnSizeChanged returns false.
        /// </summary>
        public override void Widget_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            base.Widget_SizeChanged(sender, e);
            InvalidateChartChildLayout();
        }

        protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
        {
            return false;
        }

        /// <summary>
        /// Restarts this widget's own feed only for a matching market, but passes the market to the
        /// trend and candle children unconditionally.
        /// </summary>
        public override void MarketInitial(string market)
        {
            if (IsMatchedMarketInitial(market))
            {
                RestartDataFeed();
            }

            _trendWidget?.MarketInitial(market);
            _candleWidget?.MarketInitial(market);
        }

        /// <summary>
        /// Returning false opts out of the base class's global market-initial handling, so only
        /// MarketInitial above reacts.
        /// </summary>
        protected override bool ShouldHandleGlobalMarketInitial(string market)
        {
            return false;
        }

        /// <summary>
        /// Saves scope id, double-click flag, initial period key and drawing toggle; the
        /// copy-source scope is left null, so it is omitted from the JSON.
        /// </summary>
        public string CaptureWidgetConfigJson()
        {
            return JsonHelper.SerializeObjectByModel(new ComboChartWidgetConfig
            {
                PreferenceScopeId = _preferenceScopeId,
                DoubleClickNavigateToContractEnabled = _doubleClickNavigateToContractEnabled,
                InitialPeriodKey = _initialPeriodKey,
                UiState = CaptureUiStateSnapshot()
            });
        }

        /// <summary>
        /// Unreadable or empty JSON gives a null config; the UI state then resets to the defaults
        /// and a fresh scope is created.
        /// </summary>
        public void RestoreWidgetConfigJson(string json)
        {
            var config = TryReadWidgetConfig(json);
            if (config?.DoubleClickNavigateToContractEnabled is { } doubleClickNavigateToContractEnabled)
            {
                _doubleClickNavigateToContractEnabled = doubleClickNavigateToContractEnabled;
            }
            RestoreUiStateSnapshot(config?.UiState);

            // A saved scope is adopted unless it normalizes to "global"; in that case the widget
            // gets a new GUID scope and raises WidgetConfigChanged so the host saves it.
            if (TryResolvePreferenceScopeId(config, out var scopeId))
            {
                var copySourceScopeId = config?.PreferenceCopySourceScopeId;
                var shouldCopyMissingPreferences = !string.IsNullOrWhiteSpace(copySourceScopeId);
                if (shouldCopyMissingPreferences)
                {
                    // The copy runs before the scope is adopted, so
                    // RestoreSelectedPeriodFromPreferenceScope already sees the copied period key.
                    _chartPreferenceService.CopyScopeIfMissing(copySourceScopeId!, scopeId!);
                }

                SetPreferenceScope(scopeId!, notifyConfigChanged: false);
                if (shouldCopyMissingPreferences)
                {
                    // Notifies so the host can persist a config that, as written by
                    // CaptureWidgetConfigJson, no longer carries the copy source.
                    NotifyWidgetConfigChanged();
                }

                return;
            }

            SetPreferenceScope(CreatePreferenceScopeId(), notifyConfigChanged: true);
        }

        /// <summary>
        /// Re-reads the selected period and child preferences from the current scope, and refreshes
        /// the indicator drawer if it is open.
        /// </summary>
        public void RefreshChartPreferences()
        {
            RestoreSelectedPeriodFromPreferenceScope();
            RefreshChartChildPreferences();
            if (_isIndicatorSelectorOpen)
            {
                RefreshIndicatorLibraryHosts();
            }
        }

        /// <summary>
        /// Unsubscribes every handler wired in WireEvents and WireHeaderEvents before disposing the
        /// owned objects, so late events cannot reach a half-disposed widget.
        /// </summary>
        public override void Dispose()
        {
            _isDisposed = true;
            _periodSettingsService.SettingsChanged -= OnSharedPeriodSettingsChanged;
            _periodTabBar.SelectedKeyChanged -= OnPeriodTabSelected;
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
            // The reference check keeps one instance from being unwired or disposed twice if both
            // fields point to the same widget.
            if (!ReferenceEquals(_trendWidget, _candleWidget))
            {
                UnwireIndicatorSelectorRequests(_candleWidget as IIndicatorSelectorHost);
            }

            // Closes an open drawer without its cancel action; HandleIndicatorSelectorClosed is
            // called directly by CloseIndicatorSelector.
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
        /// Contributes no extra items to the DIY panel menu.
        /// </summary>
        public IEnumerable<object>? GetPanelMenuItems(DiyPanelMenuContext context)
        {
            return null;
        }

        /// <summary>
        /// Detaches the toolbar from any previous parent panel before returning it, because an
        /// Avalonia control can belong to only one parent at a time.
        /// </summary>
        public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
        {
            if (_toolbar.Parent is Panel parent)
            {
                parent.Children.Remove(_toolbar);
            }

            return _toolbar;
        }

        /// <summary>
        /// Returns the overlay only while the host displays the runtime title; otherwise the inline
        /// header row is used.
        /// </summary>
        public Control? GetPanelTitleOverlay()
        {
            return _isRuntimeTitleDisplayedByHost ? _panelTitleContent : null;
        }

        /// <summary>
        /// Three rows: header (auto height), period tab bar (auto height) and chart host (fills the
        /// rest).
        /// </summary>
        private void BuildLayout()
        {
            var root = new Grid
            {
                MinWidth = 0,
                MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                ColumnDefinitions = new ColumnDefinitions("*")
            };

            Grid.SetRow(_headerBorder, 0);
            root.Children.Add(_headerBorder);

            var barHeight = ComboChartPeriodTabBar.DesignBarHeight;
            var tabsBar = new Border
            {
                Height = barHeight,
                MinHeight = barHeight,
                Padding = new Thickness(ChartHelpers.ChromeOuterLeftInset, 0d),
                BorderThickness = new Thickness(0d),
                Child = _periodTabBar
            };
            tabsBar.SetBackgroundKey("Brush.SurfaceSecondary");
            Grid.SetRow(tabsBar, 1);
            root.Children.Add(tabsBar);

            Grid.SetRow(_chartHost, 2);
            _chartHost.MinWidth = 0;
            _chartHost.MinHeight = 0;
            _chartHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            _chartHost.VerticalAlignment = VerticalAlignment.Stretch;
            root.Children.Add(_chartHost);

            Content = root;
        }

        /// <summary>
        /// Nests name, then a quote group of latest price and a change group of amount, percentage
        /// and arrow.
        /// </summary>
        private void BuildHeaderLayout()
        {
            _headerBorder.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingNone);
            _headerBorder.SetBackgroundKey("Brush.Transparent");
            _headerNameBlock.SetMarginMetrics(
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone);
            _headerRiseAmountBlock.Margin = new Thickness(0d, 0d, 8d, 0d);
            _headerRisePercentageBlock.Margin = new Thickness(0d, 0d, 6d, 0d);
            _headerChangeGroup.Children.Add(_headerRiseAmountBlock);
            _headerChangeGroup.Children.Add(_headerRisePercentageBlock);
            _headerChangeGroup.Children.Add(_headerRiseDirectionIcon);
            _headerQuoteGroup.Children.Add(_headerLatestBlock);
            _headerQuoteGroup.Children.Add(_headerChangeGroup);
            _headerContent.Children.Add(_headerNameBlock);
            _headerContent.Children.Add(_headerQuoteGroup);
            // Applies the initial header visibility before the header is attached to the border.
            RefreshHeaderIdentityPresentation();
            _headerBorder.Child = _headerContent;
        }

        /// <summary>
        /// Same nesting as the inline header, kept as a separate tree because the host takes this
        /// one as an overlay.
        /// </summary>
        private void BuildPanelTitleLayout()
        {
            _panelTitleNameBlock.SetMarginMetrics(
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone);
            _panelTitleRiseAmountBlock.Margin = new Thickness(0d, 0d, 8d, 0d);
            _panelTitleRisePercentageBlock.Margin = new Thickness(0d, 0d, 6d, 0d);
            _panelTitleChangeGroup.Children.Add(_panelTitleRiseAmountBlock);
            _panelTitleChangeGroup.Children.Add(_panelTitleRisePercentageBlock);
            _panelTitleChangeGroup.Children.Add(_panelTitleRiseDirectionIcon);
            _panelTitleQuoteGroup.Children.Add(_panelTitleLatestBlock);
            _panelTitleQuoteGroup.Children.Add(_panelTitleChangeGroup);
            _panelTitleContent.Children.Add(_panelTitleNameBlock);
            _panelTitleContent.Children.Add(_panelTitleQuoteGroup);
        }

        private void WireEvents()
        {
            _periodSettingsService.SettingsChanged += OnSharedPeriodSettingsChanged;
            _periodTabBar.SelectedKeyChanged += OnPeriodTabSelected;
            _periodTabBar.RestoreRequested += OnRestoreChartRequested;
            _periodTabBar.IncreaseRequested += OnIncreaseChartRequested;
            _periodTabBar.DecreaseRequested += OnDecreaseChartRequested;
            _periodTabBar.PeriodSettingsRequested += OnPeriodSettingsRequested;
            // Tunnel routing reaches this handler before the chart children see the press;
            // handledEventsToo is false, so presses already handled earlier are ignored.
            _chartHost.AddHandler(
                InputElement.PointerPressedEvent,
                OnChartHostPointerPressed,
                RoutingStrategies.Tunnel,
                handledEventsToo: false);
        }

        /// <summary>
        /// The settings service may raise this event off the UI thread, so the refresh is
        /// marshalled onto the UI thread when needed.
        /// </summary>
        private void OnSharedPeriodSettingsChanged(object? sender, ChartPeriodSettingsChangedEventArgs e)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                RefreshPeriodsFromSharedSettings(e);
                return;
            }

            Dispatcher.UIThread.Post(() => RefreshPeriodsFromSharedSettings(e));
        }

        /// <summary>
        /// If the selected key was replaced, for example key A replaced by key B, B becomes the
        /// preferred key. The tab bar is rebuilt, and a selection is applied only when the old key
        /// was replaced or is no longer visible.
        /// </summary>
        private void RefreshPeriodsFromSharedSettings(ChartPeriodSettingsChangedEventArgs eventArgs)
        {
            if (_isDisposed)
            {
                return;
            }

            var previousSelectedKey = _selectedPeriodKey;
            var selectedWasReplaced = string.Equals(eventArgs.ReplacedPeriodKey, previousSelectedKey, StringComparison.OrdinalIgnoreCase);
            var preferredKey = selectedWasReplaced ? eventArgs.ReplacementPeriodKey : previousSelectedKey;
            ReloadPeriodDefinitions(preferredKey, applySelection: false);
            if (selectedWasReplaced || !_periodLookup.ContainsKey(previousSelectedKey))
            {
                ApplySelectedPeriod(ResolveVisibleDefinitionOrFallback(preferredKey), broadcast: false);
            }
        }

        /// <summary>
        /// Acts only on a left-button double click with navigation enabled, a valid security and a
        /// selection dispatcher present.
        /// </summary>
        private void OnChartHostPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!_doubleClickNavigateToContractEnabled ||
                e.ClickCount != 2 ||
                !e.GetCurrentPoint(_chartHost).Properties.IsLeftButtonPressed ||
                Security.IsNullOrBad(_security) ||
                _securitySelectionDispatcher == null)
            {
                return;
            }

            // Asks for the main page with this widget type and the current period, so the opened
            // contract page can show the same period.
            var request = new SecuritySelectionRequest
            {
                SourceControl = this,
                Security = _security,
                PreferredScope = SecuritySelectionScopeKind.MainPage,
                SelectionSource = SecuritySelectionSource.DoubleClick,
                PreferredContractPageWidgetKey = WidgetKeys.ComboChart,
                PreferredContractPagePeriodKey = _selectedPeriodKey
            };

            // The event is marked handled only when the dispatcher accepts the request, so a
            // rejected request leaves it for other handlers.
            if (_securitySelectionDispatcher.Dispatch(request))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The tick view resets zoom, the trend chart returns to single-day mode, and the candle
        /// chart resets zoom; the tick view is checked first.
        /// </summary>
        private void OnRestoreChartRequested()
        {
            if (_tickView?.IsVisible == true)
            {
                ReportChartAction(TickChartCbasPageName, ChartToolbarCbasActionGroup, "恢复默认缩放");
                _tickView.ResetZoom();
                return;
            }

            var activeWidget = GetActiveChartWidget();
            if (activeWidget is TrendChartWidget trendChart)
            {
                ReportChartAction(TrendChartCbasPageName, ChartToolbarCbasActionGroup, "恢复单日");
                trendChart.RestoreSingleTrendMode();
            }
            else if (activeWidget is CandleChartWidget candleChart)
            {
                ReportChartAction(CandleChartCbasPageName, ChartToolbarCbasActionGroup, "恢复默认缩放");
                candleChart.ResetZoom();
            }
        }

        /// <summary>
        /// The tick view and candle chart zoom in; the trend chart adds a day instead.
        /// </summary>
        private void OnIncreaseChartRequested()
        {
            if (_tickView?.IsVisible == true)
            {
                ReportChartAction(TickChartCbasPageName, ChartToolbarCbasActionGroup, "放大");
                _tickView.ZoomIn();
                return;
            }

            var activeWidget = GetActiveChartWidget();
            if (activeWidget is TrendChartWidget trendChart)
            {
                ReportChartAction(TrendChartCbasPageName, ChartToolbarCbasActionGroup, "增加天数");
                trendChart.AddMultipleTrendDay();
            }
            else if (activeWidget is CandleChartWidget candleChart)
            {
                ReportChartAction(CandleChartCbasPageName, ChartToolbarCbasActionGroup, "放大");
                candleChart.ZoomIn();
            }
        }

        /// <summary>
        /// The tick view and candle chart zoom out; the trend chart removes a day instead.
        /// </summary>
        private void OnDecreaseChartRequested()
        {
            if (_tickView?.IsVisible == true)
            {
                ReportChartAction(TickChartCbasPageName, ChartToolbarCbasActionGroup, "缩小");
                _tickView.ZoomOut();
                return;
            }

            var activeWidget = GetActiveChartWidget();
            if (activeWidget is TrendChartWidget trendChart)
            {
                ReportChartAction(TrendChartCbasPageName, ChartToolbarCbasActionGroup, "减少天数");
                trendChart.RemoveMultipleTrendDay();
            }
            else if (activeWidget is CandleChartWidget candleChart)
            {
                ReportChartAction(CandleChartCbasPageName, ChartToolbarCbasActionGroup, "缩小");
                candleChart.ZoomOut();
            }
        }

        /// <summary>
        /// Wires the header sources: rise-type changes, controller snapshots, quote-mark changes
        /// and watch-list changes, the last two only when their services exist.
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

        /// <summary>
        /// Rebuilds the snapshot from the cached field map without a new request, so the rise
        /// display updates at once.
        /// </summary>
        private void OnHeaderRiseTypeChanged()
        {
            _headerController.RefreshFromCache();
        }

        /// <summary>
        /// Record equality compares every member, so an identical snapshot causes no redraw.
        /// </summary>
        private void OnHeaderSnapshotChanged(ComboChartHeaderSnapshot snapshot)
        {
            if (_headerSnapshot == snapshot)
            {
                return;
            }

            _headerSnapshot = snapshot;
            RefreshHeaderView();
        }

        /// <summary>
        /// Recolors the name only when the changed mark belongs to the security shown in the
        /// header.
        /// </summary>
        private void OnQuoteMarkChanged(Security security)
        {
            if (!Security.Equals(security, _headerSnapshot.Security))
            {
                return;
            }

            Dispatcher.UIThread.Post(RefreshSecurityNameBrushes);
        }

        private void OnQuoteMarksReloaded()
        {
            Dispatcher.UIThread.Post(RefreshSecurityNameBrushes);
        }

        private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
        {
            Dispatcher.UIThread.Post(RefreshSecurityNameBrushes);
        }

        /// <summary>
        /// The name brush depends on quote marks and watch-list membership, so both name blocks are
        /// recolored together.
        /// </summary>
        private void RefreshSecurityNameBrushes()
        {
            if (Security.IsNullOrBad(_headerSnapshot.Security))
            {
                return;
            }

            var brushKey = ResolveHeaderSecurityNameBrushKey();
            var brush = Themes.Brushes[brushKey];
            _headerNameBlock.Foreground = brush;
            _panelTitleNameBlock.Foreground = brush;
        }

        private string ResolveHeaderSecurityNameBrushKey()
        {
            return FieldColorKeyConverter.ResolveSecurityNameBrushKey(_headerSnapshot.Security, false);
        }

        /// <summary>
        /// Both name blocks share the same typography path, except that the panel title name uses
        /// the larger Normal size.
        /// </summary>
        private void ApplyHeaderTypography()
        {
            ApplyHeaderTextTypography(_headerNameBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: false);
            ApplyHeaderTextTypography(_headerLatestBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
            ApplyHeaderTextTypography(_headerRiseAmountBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
            ApplyHeaderTextTypography(_headerRisePercentageBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
            ApplyHeaderTextTypography(_panelTitleLatestBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
            ApplyHeaderTextTypography(_panelTitleRiseAmountBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
            ApplyHeaderTextTypography(_panelTitleRisePercentageBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
            ApplyPanelTitleNameTypography();
        }

        /// <summary>
        /// Writes the theme font size with SetCurrentValue, sets the line height to size plus
        /// padding, and adds the numeric text class to numeric blocks.
        /// </summary>
        private static void ApplyHeaderTextTypography(TextBlock textBlock, string fontSizeKey, FontWeight fontWeight, bool useNumericFont)
        {
            FxComponentThemeBinder.SetPreserveFontSizeBinding(textBlock, true);
            textBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[fontSizeKey]);
            textBlock.FontWeight = fontWeight;
            textBlock.LineHeight = Themes.Fonts[fontSizeKey] + HeaderTextLineHeightPadding;
            if (useNumericFont)
            {
                textBlock.Classes.Set("fx-number-text", true);
            }
        }

        /// <summary>
        /// An invalid snapshot security switches to the empty state; otherwise both views are
        /// filled and the panel title is updated from the name.
        /// </summary>
        private void RefreshHeaderView()
        {
            if (Security.IsNullOrBad(_headerSnapshot.Security))
            {
                ApplyHeaderEmptyState();
                return;
            }

            ApplyInlineHeaderSnapshot();
            ApplyPanelTitleSnapshot();
            UpdatePanelTitle(_headerSnapshot.Name);
        }

        /// <summary>
        /// Resets every block to placeholder text and neutral brushes and publishes an empty panel
        /// title.
        /// </summary>
        private void ApplyHeaderEmptyState()
        {
            _headerNameBlock.Text = "请选择合约";
            _headerNameBlock.Foreground = Themes.Brushes["Brush.TextPrimary"];
            _headerLatestBlock.Text = "--";
            _headerLatestBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _headerRiseAmountBlock.Text = "--";
            _headerRiseAmountBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _headerRisePercentageBlock.Text = "--";
            _headerRisePercentageBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _headerRiseDirectionIcon.IsVisible = false;
            _panelTitleNameBlock.Text = string.Empty;
            _panelTitleLatestBlock.Text = "--";
            _panelTitleLatestBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _panelTitleRiseAmountBlock.Text = "--";
            _panelTitleRiseAmountBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _panelTitleRisePercentageBlock.Text = "--";
            _panelTitleRisePercentageBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
            _panelTitleRiseDirectionIcon.IsVisible = false;
            UpdatePanelTitle(string.Empty);
        }

        /// <summary>
        /// The inline header and its name block are shown only when the host is not showing the
        /// title; spacing is zero when the name is hidden, so no gap opens before the quote group.
        /// </summary>
        private void RefreshHeaderIdentityPresentation()
        {
            var shouldShowHostHeader = !_isRuntimeTitleDisplayedByHost;
            _headerBorder.IsVisible = shouldShowHostHeader;
            _headerNameBlock.IsVisible = shouldShowHostHeader;
            _headerContent.Spacing = shouldShowHostHeader ? HeaderSpacing : 0d;
        }

        /// <summary>
        /// The name text is set before RefreshSecurityNameBrushes, which recolors both name blocks
        /// together.
        /// </summary>
        private void ApplyInlineHeaderSnapshot()
        {
            _headerNameBlock.Text = _headerSnapshot.Name;
            RefreshSecurityNameBrushes();
            _headerLatestBlock.Text = _headerSnapshot.LatestText;
            _headerLatestBlock.Foreground = Themes.Brushes[_headerSnapshot.LatestBrushKey];
            _headerRiseAmountBlock.Text = _headerSnapshot.RiseAmountText;
            _headerRiseAmountBlock.Foreground = Themes.Brushes[_headerSnapshot.RiseAmountBrushKey];
            _headerRisePercentageBlock.Text = _headerSnapshot.RisePercentageText;
            _headerRisePercentageBlock.Foreground = Themes.Brushes[_headerSnapshot.RisePercentageBrushKey];
            ApplyRiseDirectionIcon(_headerRiseDirectionIcon, _headerSnapshot.RisePercentageBrushKey, _headerSnapshot.RisePercentageText);
        }

        private void ApplyPanelTitleSnapshot()
        {
            _panelTitleNameBlock.Text = _headerSnapshot.Name;
            RefreshSecurityNameBrushes();
            _panelTitleLatestBlock.Text = _headerSnapshot.LatestText;
            _panelTitleLatestBlock.Foreground = Themes.Brushes[_headerSnapshot.LatestBrushKey];
            _panelTitleRiseAmountBlock.Text = _headerSnapshot.RiseAmountText;
            _panelTitleRiseAmountBlock.Foreground = Themes.Brushes[_headerSnapshot.RiseAmountBrushKey];
            _panelTitleRisePercentageBlock.Text = _headerSnapshot.RisePercentageText;
            _panelTitleRisePercentageBlock.Foreground = Themes.Brushes[_headerSnapshot.RisePercentageBrushKey];
            ApplyRiseDirectionIcon(_panelTitleRiseDirectionIcon, _headerSnapshot.RisePercentageBrushKey, _headerSnapshot.RisePercentageText);
        }

        private void ApplyPanelTitleNameTypography()
        {
            FxComponentThemeBinder.SetPreserveFontSizeBinding(_panelTitleNameBlock, true);
            _panelTitleNameBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[FontKeys.Normal]);
            _panelTitleNameBlock.FontWeight = FontWeight.Medium;
            _panelTitleNameBlock.LineHeight = Themes.Fonts[FontKeys.Normal] + HeaderTextLineHeightPadding;
        }

        /// <summary>
        /// For example, brush key Brush.DataRise with text "+1.23%" shows the up arrow in the rise
        /// color; Brush.TextSecondary, blank text or "--" hides the icon.
        /// </summary>
        private static void ApplyRiseDirectionIcon(GalvaRiaIcon icon, string brushKey, string risePercentageText)
        {
            var iconKey = brushKey switch
            {
                "Brush.DataRise" => FigmaIconKeys.FillArrowUp24,
                "Brush.DataFall" => FigmaIconKeys.FillArrowDown24,
                _ => null
            };

            if (iconKey == null || string.IsNullOrWhiteSpace(risePercentageText) || risePercentageText == "--")
            {
                icon.IsVisible = false;
                return;
            }

            icon.IconKey = iconKey;
            // Only the rise and fall keys can reach this point, so the arrow takes exactly the
            // brush of the text beside it.
            var arrowBrushKey = string.Equals(brushKey, "Brush.DataFall", StringComparison.Ordinal)
                ? "Brush.DataFall"
                : "Brush.DataRise";
            icon.FillColorKey = arrowBrushKey;
            icon.HoverFillResourceKey = arrowBrushKey;
            icon.IsVisible = true;
        }

        /// <summary>
        /// Single-line block trimmed with an ellipsis, so long names cannot push the quote group
        /// out of the header.
        /// </summary>
        private static TextBlock CreateHeaderTextBlock()
        {
            return new FxTextBlock
            {
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Numeric blocks use the theme's PrivoVex font on top of the plain header block.
        /// </summary>
        private static TextBlock CreateHeaderNumericTextBlock()
        {
            var textBlock = CreateHeaderTextBlock();
            textBlock.FontFamily = Themes.Fonts.PrivoVex;
            return textBlock;
        }

        private static TextBlock CreatePanelTitleNameTextBlock()
        {
            return new FxTextBlock
            {
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Publishes only when the trimmed title differs from the current one, so identical or
        /// whitespace-only changes raise no event.
        /// </summary>
        private void UpdatePanelTitle(string? title)
        {
            var normalizedTitle = title?.Trim() ?? string.Empty;
            if (_currentPanelTitle == normalizedTitle)
            {
                return;
            }

            _currentPanelTitle = normalizedTitle;
            TitleChanged?.Invoke(_currentPanelTitle);
        }

        /// <summary>
        /// Uses the selected definition's kind when it resolves; otherwise the visible child
        /// decides, and the candle name is used when the trend chart is not visible.
        /// </summary>
        private string ResolveCurrentChartCbasPageName()
        {
            if (TryResolveDefinition(_selectedPeriodKey, out var definition))
            {
                return ResolveChartCbasPageName(definition.IsTrend, definition.IsTick);
            }

            return GetActiveChartWidget() is TrendChartWidget
                ? TrendChartCbasPageName
                : CandleChartCbasPageName;
        }

        private static string ResolveChartCbasPageName(bool isTrend, bool isTick)
        {
            if (isTrend)
            {
                return TrendChartCbasPageName;
            }

            return isTick ? TickChartCbasPageName : CandleChartCbasPageName;
        }

        private static void ReportChartAction(string pageName, params string[] actionPath)
        {
            Cbas.ReportAction(pageName, actionPath);
        }

        /// <summary>
        /// Keys that no longer resolve are ignored; a valid tab is reported and applied.
        /// </summary>
        private void OnPeriodTabSelected(string key)
        {
            if (TryResolveDefinition(key, out var definition))
            {
                ReportChartAction(ResolveChartCbasPageName(definition.IsTrend, definition.IsTick), ChartPeriodCbasActionGroup, definition.Text);
                ApplySelectedPeriod(definition, broadcast: true);
            }
        }

        /// <summary>
        /// Only one settings window is kept; a second request brings the existing one to the front.
        /// </summary>
        private void OnPeriodSettingsRequested()
        {
            ReportChartAction(ResolveCurrentChartCbasPageName(), ChartPeriodCbasActionGroup, "周期设置");
            if (_periodSettingsWindow != null)
            {
                WindowActivationHelper.BringToFront(_periodSettingsWindow);
                return;
            }

            var window = new CustomPeriodSettingsWindow(_periodSettingsService, _periodSettings, _allPeriodDefinitions, _selectedPeriodKey);
            _periodSettingsWindow = window;
            window.Closed += OnPeriodSettingsWindowClosed;

            // The window is shown as owned when this widget sits in a Window, otherwise it is
            // shown without an owner.
            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                window.Show(owner);
                return;
            }

            window.Show();
        }

        /// <summary>
        /// Clears the field only if it still refers to the window that closed, so a newer window is
        /// not forgotten.
        /// </summary>
        private void OnPeriodSettingsWindowClosed(object? sender, EventArgs e)
        {
            if (sender is CustomPeriodSettingsWindow window)
            {
                window.Closed -= OnPeriodSettingsWindowClosed;
                if (ReferenceEquals(_periodSettingsWindow, window))
                {
                    _periodSettingsWindow = null;
                }
            }
        }

        /// <summary>
        /// Unsubscribes before Close so the closed handler does not run during teardown.
        /// </summary>
        private void ClosePeriodSettingsWindow()
        {
            var window = _periodSettingsWindow;
            if (window == null)
            {
                return;
            }

            window.Closed -= OnPeriodSettingsWindowClosed;
            _periodSettingsWindow = null;
            window.Close();
        }

        /// <summary>
        /// Handles draw-line, indicator and settings buttons here, then raises ToolbarButtonClicked
        /// for every button, including those not handled here.
        /// </summary>
        private void OnToolbarButtonClicked(ChartToolbarWidget.ToolButton button)
        {
            if (button == ChartToolbarWidget.ToolButton.DrawLinePanelBtn)
            {
                ReportChartAction(ResolveCurrentChartCbasPageName(), ChartToolbarCbasActionGroup, "画线");
                ToggleDrawingToolbar();
            }
            else if (button == ChartToolbarWidget.ToolButton.ShowIndicatorPanelBtn)
            {
                ReportChartAction(ResolveCurrentChartCbasPageName(), ChartToolbarCbasActionGroup, "指标");
                ToggleIndicatorSelector();
            }
            else if (button == ChartToolbarWidget.ToolButton.Settings)
            {
                ReportChartAction(ResolveCurrentChartCbasPageName(), ChartToolbarCbasActionGroup, "图表设置");
                OpenChartBaseSettings();
            }

            ToolbarButtonClicked?.Invoke(button);
        }

        private void OpenChartBaseSettings()
        {
            new CompositeControl.Settings.SystemSettingsWindow(CompositeControl.Settings.Shell.SettingsContentTabId.Chart)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDetachedModeless(this);
        }

        /// <summary>
        /// Reads the current state from the visible chart and inverts it. The new state is applied
        /// to both chart children so switching periods keeps it, then it is persisted. Nothing
        /// happens while the tick view is shown.
        /// </summary>
        private void ToggleDrawingToolbar()
        {
            var activeWidget = GetActiveChartWidget();
            var isVisible = activeWidget switch
            {
                CandleChartWidget candleChart => (bool?)candleChart.IsDrawingToolbarVisible,
                TrendChartWidget trendChart => trendChart.IsDrawingToolbarVisible,
                _ => null
            };
            if (!isVisible.HasValue)
            {
                return;
            }

            var shouldShow = !isVisible.Value;
            _isDrawingToolbarHidden = !shouldShow;
            ApplyDrawingToolbarVisibility(shouldShow);
            SyncToolbarButtonStates();
            NotifyWidgetConfigChanged();
        }

        /// <summary>
        /// Requires the shell drawer host as the top level; without it, or while the tick view is
        /// selected, the click does nothing.
        /// </summary>
        private void ToggleIndicatorSelector()
        {
            if (TopLevel.GetTopLevel(this) is not CalreVioShellDrawerHost)
            {
                return;
            }

            var activeHost = GetActiveIndicatorSelectorHost();
            if (activeHost == null)
            {
                return;
            }

            if (!_isIndicatorSelectorOpen)
            {
                OpenIndicatorSelector(activeHost);
            }
            else
            {
                CloseIndicatorSelector(runCancelAction: false);
            }

            SyncToolbarButtonStates();
            NotifyWidgetConfigChanged();
        }

        private void WireIndicatorLibraryHost(IndicatorLibraryHost host)
        {
            host.IndicatorToggled += OnIndicatorLibraryIndicatorToggled;
            host.IndicatorOrderChanged += OnIndicatorLibraryOrderChanged;
            host.IndicatorSettingsRequested += OnIndicatorLibrarySettingsRequested;
            host.CloseRequested += OnIndicatorSelectorCloseRequested;
            host.ChartProfileRequested += OnIndicatorLibraryProfileRequested;
        }

        /// <summary>
        /// Returns the cached host for the profile kind, or creates, wires and caches a new one.
        /// </summary>
        private IndicatorLibraryHost EnsureIndicatorLibraryHost(ChartIndicatorProfileKind profileKind)
        {
            var existingHost = profileKind == ChartIndicatorProfileKind.Trend
                ? _trendIndicatorLibraryHost
                : _candleIndicatorLibraryHost;
            if (existingHost != null)
            {
                return existingHost;
            }

            var host = new IndicatorLibraryHost(profileKind);
            WireIndicatorLibraryHost(host);
            if (profileKind == ChartIndicatorProfileKind.Trend)
            {
                _trendIndicatorLibraryHost = host;
            }
            else
            {
                _candleIndicatorLibraryHost = host;
            }

            return host;
        }

        /// <summary>
        /// The child may refuse a toggle, so the state it actually applied is written back to the
        /// view's checkbox.
        /// </summary>
        private void OnIndicatorLibraryIndicatorToggled(IndicatorLibraryHost host, string indicatorId, bool isChecked)
        {
            if (_isDisposed)
            {
                return;
            }

            var child = host.ProfileKind == ChartIndicatorProfileKind.Trend
                ? EnsureTrendWidget()
                : EnsureCandleWidget();
            var appliedChecked = isChecked;
            switch (child)
            {
                case TrendChartWidget trendChartWidget:
                    appliedChecked = trendChartWidget.ApplyIndicatorLibraryToggle(indicatorId, isChecked);
                    break;
                case CandleChartWidget candleChartWidget:
                    appliedChecked = candleChartWidget.ApplyIndicatorLibraryToggle(indicatorId, isChecked);
                    break;
            }

            host.IndicatorSelectorView.SetIndicatorChecked(indicatorId, appliedChecked);
        }

        /// <summary>
        /// Applies the order to an existing child of the matching kind; if no such child exists
        /// yet, the order is saved straight into the preference scope.
        /// </summary>
        private void OnIndicatorLibraryOrderChanged(IndicatorLibraryHost host, IReadOnlyList<string> mainOrderIds, IReadOnlyList<string> viceOrderIds)
        {
            if (_isDisposed)
            {
                return;
            }

            if (host.ProfileKind == ChartIndicatorProfileKind.Trend &&
                _trendWidget is TrendChartWidget trendChartWidget)
            {
                trendChartWidget.ApplyIndicatorLibraryOrder(mainOrderIds, viceOrderIds);
                return;
            }

            if (host.ProfileKind == ChartIndicatorProfileKind.Candle &&
                _candleWidget is CandleChartWidget candleChartWidget)
            {
                candleChartWidget.ApplyIndicatorLibraryOrder(mainOrderIds, viceOrderIds);
                return;
            }

            _chartPreferenceService.SaveIndicatorOrder(
                _preferenceScopeId,
                host.ProfileKind == ChartIndicatorProfileKind.Trend ? ChartPreferenceKind.Trend : ChartPreferenceKind.Candle,
                mainOrderIds,
                viceOrderIds);
        }

        private void OnIndicatorLibrarySettingsRequested(IndicatorLibraryHost host, string indicatorId)
        {
            if (_isDisposed)
            {
                return;
            }

            // Creating the child if needed lets its settings dialog open even before that period
            // has been shown.
            var child = host.ProfileKind == ChartIndicatorProfileKind.Trend
                ? EnsureTrendWidget()
                : EnsureCandleWidget();
            switch (child)
            {
                case TrendChartWidget trendChartWidget:
                    trendChartWidget.OpenIndicatorLibrarySettings(indicatorId);
                    break;
                case CandleChartWidget candleChartWidget:
                    candleChartWidget.OpenIndicatorLibrarySettings(indicatorId);
                    break;
            }
        }

        /// <summary>
        /// Refreshes the library host's indicator lists before opening. preserveOpenState is passed
        /// when the drawer is already open and only its content changes.
        /// </summary>
        private void OpenIndicatorSelector(IIndicatorSelectorHost activeHost, bool preserveOpenState = false)
        {
            if (TopLevel.GetTopLevel(this) is not CalreVioShellDrawerHost drawerHost)
            {
                LogHelper.Quote.LogError("[ComboChartWidget] OpenIndicatorSelector failed: shell drawer host not found.");
                return;
            }

            if (activeHost is IndicatorLibraryHost indicatorLibraryHost)
            {
                ConfigureIndicatorLibraryHost(indicatorLibraryHost, indicatorLibraryHost.ProfileKind);
            }

            var selectorView = activeHost.IndicatorSelectorView;
            drawerHost.OpenShellDrawer(new GalvaRiaShellDrawerRequest(selectorView)
            {
                DrawerWidth = selectorView.PreferredHostWidth,
                CancelAction = HandleIndicatorSelectorClosed,
                ChromeMode = GalvaRiaShellDrawerChromeMode.TransparentTemporary,
                PreserveOpenState = preserveOpenState
            });
            selectorView.ResetSearchState();
            _isIndicatorSelectorOpen = true;
        }

        /// <summary>
        /// With runCancelAction false, cleanup is done here directly; with true, it is left to the
        /// cancel action registered in OpenIndicatorSelector.
        /// </summary>
        private void CloseIndicatorSelector(bool runCancelAction)
        {
            if (TopLevel.GetTopLevel(this) is CalreVioShellDrawerHost drawerHost)
            {
                drawerHost.CloseShellDrawer(runCancelAction);
            }

            if (!runCancelAction)
            {
                HandleIndicatorSelectorClosed();
            }
        }

        /// <summary>
        /// Applied to every existing chart child, not just the visible one, so the state survives
        /// period switches.
        /// </summary>
        private void ApplyDrawingToolbarVisibility(bool visible)
        {
            if (_candleWidget is CandleChartWidget candleChart)
            {
                candleChart.SetDrawingToolbarVisible(visible);
            }

            if (_trendWidget is TrendChartWidget trendChart)
            {
                trendChart.SetDrawingToolbarVisible(visible);
            }
        }

        /// <summary>
        /// Calling GetActiveIndicatorSelectorHost can create a library host. The indicator button
        /// is disabled for tick, and the draw-line button is shown active only while a chart child
        /// is visible.
        /// </summary>
        private void SyncToolbarButtonStates()
        {
            var hasIndicatorHost = GetActiveIndicatorSelectorHost() != null;
            var hasActiveChartWidget = GetActiveChartWidget() != null;
            _toolbar.SetButtonEnabled(ChartToolbarWidget.ToolButton.ShowIndicatorPanelBtn, hasIndicatorHost);
            _toolbar.SetButtonActive(
                ChartToolbarWidget.ToolButton.ShowIndicatorPanelBtn,
                hasIndicatorHost && _isIndicatorSelectorOpen);
            _toolbar.SetButtonActive(
                ChartToolbarWidget.ToolButton.DrawLinePanelBtn,
                hasActiveChartWidget && !_isDrawingToolbarHidden);
        }

        /// <summary>
        /// The trend chart wins if both are visible; the tick view is never returned.
        /// </summary>
        private Widget? GetActiveChartWidget()
        {
            if (_trendWidget?.IsVisible == true)
            {
                return _trendWidget;
            }

            if (_candleWidget?.IsVisible == true)
            {
                return _candleWidget;
            }

            return null;
        }

        /// <summary>
        /// Uses the selected definition when it resolves; tick gets no host. Otherwise the kind is
        /// taken from whichever chart child is visible.
        /// </summary>
        private IIndicatorSelectorHost? GetActiveIndicatorSelectorHost()
        {
            if (TryResolveDefinition(_selectedPeriodKey, out var definition))
            {
                if (definition.IsTick)
                {
                    return null;
                }

                var kind = definition.IsTrend
                    ? ChartIndicatorProfileKind.Trend
                    : ChartIndicatorProfileKind.Candle;
                return EnsureIndicatorLibraryHost(kind);
            }

            if (_trendWidget?.IsVisible == true)
            {
                return EnsureIndicatorLibraryHost(ChartIndicatorProfileKind.Trend);
            }

            if (_candleWidget?.IsVisible == true)
            {
                return EnsureIndicatorLibraryHost(ChartIndicatorProfileKind.Candle);
            }

            return null;
        }

        private void RefreshIndicatorLibraryHosts()
        {
            if (GetActiveIndicatorSelectorHost() is IndicatorLibraryHost host)
            {
                ConfigureIndicatorLibraryHost(host, host.ProfileKind);
            }
        }

        /// <summary>
        /// Combines the scope's active main and vice indicators. A saved layout or any active id
        /// counts as a workspace snapshot, which then overrides the resolver's defaults; the trend
        /// resolver also gets a flag that is true when no snapshot exists.
        /// </summary>
        private void ConfigureIndicatorLibraryHost(IndicatorLibraryHost host, ChartIndicatorProfileKind profileKind)
        {
            var preference = _chartPreferenceService.GetPreference(
                _preferenceScopeId,
                profileKind == ChartIndicatorProfileKind.Trend ? ChartPreferenceKind.Trend : ChartPreferenceKind.Candle);
            var workspaceIndicatorIds = preference.ActiveMainIndicatorIds.Concat(preference.ActiveViceIndicatorIds).ToList();
            var hasWorkspaceSnapshot = preference.HasSavedIndicatorLayout || workspaceIndicatorIds.Count > 0;
            var profile = profileKind == ChartIndicatorProfileKind.Trend
                ? ChartIndicatorProfileResolver.ResolveTrendProfile(
                    _security,
                    null,
                    hasWorkspaceSnapshot ? workspaceIndicatorIds : null,
                    !hasWorkspaceSnapshot)
                : ChartIndicatorProfileResolver.ResolveCandleProfile(
                    _security,
                    null,
                    hasWorkspaceSnapshot ? workspaceIndicatorIds : null);
            host.IndicatorSelectorView.ConfigureIndicators(
                profileKind,
                profile.AvailableIndicatorIds,
                profile.ActiveIndicatorIds,
                preference.MainIndicatorOrderIds,
                preference.ViceIndicatorOrderIds,
                _security,
                workspaceIndicatorIds);
        }

        /// <summary>
        /// Null-tolerant so Dispose can pass a child that is missing or does not expose a selector
        /// view.
        /// </summary>
        private void UnwireIndicatorSelectorRequests(IIndicatorSelectorHost? host)
        {
            if (host == null)
            {
                return;
            }

            host.IndicatorSelectorView.CloseRequested -= OnIndicatorSelectorCloseRequested;
            host.IndicatorSelectorView.ChartProfileRequested -= OnIndicatorLibraryProfileRequested;
        }

        private void OnIndicatorSelectorCloseRequested()
        {
            CloseIndicatorSelector(runCancelAction: true);
        }

        /// <summary>
        /// Switches the open drawer to the requested profile's library, keeping it open.
        /// </summary>
        private void OnIndicatorLibraryProfileRequested(ChartIndicatorProfileKind profileKind)
        {
            if (_isDisposed)
            {
                return;
            }

            if (TopLevel.GetTopLevel(this) is not CalreVioShellDrawerHost)
            {
                return;
            }

            var host = EnsureIndicatorLibraryHost(profileKind);
            OpenIndicatorSelector(host, preserveOpenState: true);
        }

        /// <summary>
        /// Test hooks exposing the profile switch and whether a child has been created.
        /// </summary>
        internal void RequestIndicatorLibraryProfileForTest(ChartIndicatorProfileKind profileKind)
        {
            OnIndicatorLibraryProfileRequested(profileKind);
        }

        internal bool IsChartWidgetCreatedForTest(ChartIndicatorProfileKind profileKind)
        {
            return profileKind == ChartIndicatorProfileKind.Trend
                ? _trendWidget != null
                : _candleWidget != null;
        }

        /// <summary>
        /// Shared cleanup for every way the drawer closes: clears the flag, updates toolbar buttons
        /// and notifies the host.
        /// </summary>
        private void HandleIndicatorSelectorClosed()
        {
            _isIndicatorSelectorOpen = false;
            SyncToolbarButtonStates();
            NotifyWidgetConfigChanged();
        }

        /// <summary>
        /// Re-selecting the current key still re-applies visibility and the candle start schedule,
        /// but saving, toolbar sync, drawer refresh and the queued feed start happen only when the
        /// key changed.
        /// </summary>
        private void ApplySelectedPeriod(ComboChartPeriodDefinition definition, bool broadcast)
        {
            var previousSelectedKey = _selectedPeriodKey;
            var selectionChanged = !string.Equals(previousSelectedKey, definition.Key, StringComparison.OrdinalIgnoreCase);
            _selectedPeriodKey = definition.Key;
            _periodTabBar.SelectTab(definition.Key);
            if (selectionChanged)
            {
                _chartPreferenceService.SaveComboSelectedPeriodKey(_preferenceScopeId, definition.Key);
            }
            if (selectionChanged)
            {
                ApplyDrawingToolbarVisibility(!_isDrawingToolbarHidden);
                SyncToolbarButtonStates();
            }

            // Shows the target child and stops and hides the others; the candle generation is
            // bumped so its pending retry cannot restart it.
            if (definition.IsTrend)
            {
                EnsureTrendWidget().IsVisible = true;
                if (_tickView != null)
                {
                    _tickView.StopDataFeed();
                    _tickView.IsVisible = false;
                }
                if (_candleWidget != null)
                {
                    _candleChartReadyStartVersion++;
                    _candleWidget.StopDataFeed();
                    _candleWidget.IsVisible = false;
                }
            }
            else if (definition.IsTick)
            {
                EnsureTickView().IsVisible = true;
                if (_trendWidget != null)
                {
                    _trendWidget.StopDataFeed();
                    _trendWidget.IsVisible = false;
                }
                if (_candleWidget != null)
                {
                    _candleChartReadyStartVersion++;
                    _candleWidget.StopDataFeed();
                    _candleWidget.IsVisible = false;
                }
            }
            else
            {
                var candleWidget = EnsureCandleWidget();
                if (candleWidget is CandleChartWidget candleChart)
                {
                    // Sets the candle period before showing the widget, so the retry loop starts
                    // it with the new period.
                    candleChart.Period = definition.Period;
                }

                candleWidget.IsVisible = true;
                ScheduleCandleChartDataFeedStartWhenReady(candleWidget);
                if (_trendWidget != null)
                {
                    _trendWidget.StopDataFeed();
                    _trendWidget.IsVisible = false;
                }
                if (_tickView != null)
                {
                    _tickView.StopDataFeed();
                    _tickView.IsVisible = false;
                }
            }

            // An open drawer follows the new period to the matching profile, or closes when the
            // new period has no host, such as tick.
            if (selectionChanged && _isIndicatorSelectorOpen)
            {
                if (GetActiveIndicatorSelectorHost() is IIndicatorSelectorHost activeHost)
                {
                    OpenIndicatorSelector(activeHost, preserveOpenState: true);
                }
                else
                {
                    CloseIndicatorSelector(runCancelAction: false);
                }
            }

            if (selectionChanged)
            {
                QueueVisibleChartDataFeedStart(definition.Key);
            }
        }

        /// <summary>
        /// Posted at Loaded priority so the newly shown child can load first; skipped if the
        /// selection has changed again or this widget is not ready.
        /// </summary>
        private void QueueVisibleChartDataFeedStart(string periodKey)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (!string.Equals(_selectedPeriodKey, periodKey, StringComparison.OrdinalIgnoreCase) ||
                    !IsUIStatusReady())
                {
                    return;
                }

                if (_tickView?.IsVisible == true)
                {
                    if (_tickView.IsLoaded)
                    {
                        _tickView.StartDataFeed();
                    }

                    return;
                }

                var activeWidget = GetActiveChartWidget();
                if (activeWidget?.IsVisible != true || !activeWidget.IsLoaded)
                {
                    return;
                }

                activeWidget.StartDataFeed();
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Creates the trend child through ModuleHost, scoped to this widget's preferences, with
        /// its own indicator bar and bottom-left toolbar off because this widget provides them. It
        /// starts hidden and gets the current security after joining the host.
        /// </summary>
        private Widget EnsureTrendWidget()
        {
            if (_trendWidget != null)
            {
                return _trendWidget;
            }

            var widget = ModuleHost.CreateWidget(WidgetKeys.TrendChart);
            ApplyChartPreferenceScope(widget);
            ApplyChartChildLayoutDefaults(widget);
            if (widget is TrendChartWidget trendChart)
            {
                trendChart.SetBottomLeftToolbarEnabled(false);
                trendChart.SetIndicatorBarVisible(false);
                trendChart.SetDrawingToolbarVisible(!_isDrawingToolbarHidden);
                trendChart.IndicatorSelectorView.CloseRequested += OnIndicatorSelectorCloseRequested;
                trendChart.IndicatorSelectorView.ChartProfileRequested += OnIndicatorLibraryProfileRequested;
            }
            widget.IsVisible = false;
            _chartHost.Children.Add(widget);
            _trendWidget = widget;

            if (!Security.IsNullOrBad(_security) && widget is ISecuritySettable settable)
            {
                settable.security = _security;
            }

            return widget;
        }

        /// <summary>
        /// Same setup as the trend child, but the field is assigned only after the security has
        /// been set.
        /// </summary>
        private Widget EnsureCandleWidget()
        {
            if (_candleWidget != null)
            {
                return _candleWidget;
            }

            var widget = ModuleHost.CreateWidget(WidgetKeys.CandleChart);
            ApplyChartPreferenceScope(widget);
            ApplyChartChildLayoutDefaults(widget);
            if (widget is CandleChartWidget candleChart)
            {
                candleChart.SetBottomLeftToolbarEnabled(false);
                candleChart.SetIndicatorBarVisible(false);
                candleChart.SetDrawingToolbarVisible(!_isDrawingToolbarHidden);
                candleChart.IndicatorSelectorView.CloseRequested += OnIndicatorSelectorCloseRequested;
                candleChart.IndicatorSelectorView.ChartProfileRequested += OnIndicatorLibraryProfileRequested;
            }
            widget.IsVisible = false;
            _chartHost.Children.Add(widget);

            if (!Security.IsNullOrBad(_security) && widget is ISecuritySettable settable)
            {
                settable.security = _security;
            }

            _candleWidget = widget;
            return widget;
        }

        /// <summary>
        /// Builds the tick view with the shared quote core, connects watch-list and note requests,
        /// and gives it the security when one is valid.
        /// </summary>
        private TickChartPeriodView EnsureTickView()
        {
            if (_tickView != null)
            {
                return _tickView;
            }

            var view = new TickChartPeriodView(_quoteCore)
            {
                IsVisible = false,
                MinWidth = 0,
                MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            view.SetWatchListService(_watchListService);
            view.WatchListActionRequested += OnTickWatchListActionRequested;
            view.NoteRequested += OnTickNoteRequested;
            _chartHost.Children.Add(view);
            _tickView = view;

            if (!Security.IsNullOrBad(_security))
            {
                view.Security = _security;
            }

            return view;
        }

        /// <summary>
        /// Adding needs an effective watch-list type for the security and is dropped without one;
        /// both calls run in the background.
        /// </summary>
        private void OnTickWatchListActionRequested(Security? security, bool isAdd)
        {
            if (_watchListService == null)
            {
                return;
            }

            if (isAdd)
            {
                if (!WatchListActionHelper.TryGetEffectiveWatchListType(security, out var targetType))
                {
                    return;
                }

                _ = _watchListService.AddAsync(security!, targetType, true);
            }
            else
            {
                _ = _watchListService.RemoveAsync(security!);
            }
        }

        /// <summary>
        /// Opens a modal note window for the current security, only when a valid security exists
        /// and the top level is a Window.
        /// </summary>
        private void OnTickNoteRequested()
        {
            if (Security.IsNullOrBad(_security))
            {
                return;
            }

            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                new NoteWindow(_security).ShowDialog(owner);
            }
        }

        private static void ApplyChartChildLayoutDefaults(Widget widget)
        {
            widget.MinWidth = 0;
            widget.MinHeight = 0;
            widget.HorizontalAlignment = HorizontalAlignment.Stretch;
            widget.VerticalAlignment = VerticalAlignment.Stretch;
        }

        /// <summary>
        /// A GUID in "D" format: 36 characters, lowercase hex with hyphens.
        /// </summary>
        private static string CreatePreferenceScopeId()
        {
            return Guid.NewGuid().ToString("D");
        }

        /// <summary>
        /// Only the drawing toolbar toggle is persisted; the indicator drawer is not.
        /// </summary>
        private WidgetUiStateSnapshot CaptureUiStateSnapshot()
        {
            var snapshot = new WidgetUiStateSnapshot();
            snapshot.SetToggleState(DrawLinePanelToggleStateKey, !_isDrawingToolbarHidden);
            return snapshot;
        }

        /// <summary>
        /// A restore always leaves the indicator drawer marked closed, and a missing toggle means
        /// the drawing toolbar stays hidden.
        /// </summary>
        private void RestoreUiStateSnapshot(WidgetUiStateSnapshot? uiState)
        {
            var shouldShowIndicatorPanel = false;
            var shouldShowDrawingToolbar = uiState?.GetToggleStateOrDefault(DrawLinePanelToggleStateKey, false) == true;
            _isIndicatorSelectorOpen = shouldShowIndicatorPanel;
            _isDrawingToolbarHidden = !shouldShowDrawingToolbar;
            ApplyDrawingToolbarVisibility(shouldShowDrawingToolbar);
            SyncToolbarButtonStates();
        }

        /// <summary>
        /// Blank input gives null without logging; a parse failure is logged and also gives null.
        /// </summary>
        private static ComboChartWidgetConfig? TryReadWidgetConfig(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonHelper.DeserializeObjectByString<ComboChartWidgetConfig>(json);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[ComboChartWidget] RestoreWidgetConfigJson failed: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns false only when the id normalizes to the shared "global" scope, which this
        /// widget does not adopt as its own.
        /// </summary>
        private static bool TryResolvePreferenceScopeId(ComboChartWidgetConfig? config, out string? scopeId)
        {
            scopeId = null;
            var normalizedScopeId = ChartPreferenceService.NormalizeScopeId(config?.PreferenceScopeId ?? string.Empty);
            if (string.Equals(normalizedScopeId, "global", StringComparison.Ordinal))
            {
                return false;
            }

            scopeId = normalizedScopeId;
            return true;
        }

        /// <summary>
        /// Does nothing when the normalized id matches the current one; otherwise moves the
        /// children to the new scope and reselects its saved period.
        /// </summary>
        private void SetPreferenceScope(string scopeId, bool notifyConfigChanged)
        {
            var normalizedScopeId = ChartPreferenceService.NormalizeScopeId(scopeId);
            if (string.Equals(_preferenceScopeId, normalizedScopeId, StringComparison.Ordinal))
            {
                return;
            }

            _preferenceScopeId = normalizedScopeId;
            ApplyPreferenceScopeToChartChildren();
            RestoreSelectedPeriodFromPreferenceScope();
            if (notifyConfigChanged)
            {
                NotifyWidgetConfigChanged();
            }
        }

        /// <summary>
        /// Applies the saved period when it resolves. For example, a saved tick key with no valid
        /// security yet is filtered out, so it is kept pending and applied by the security setter
        /// once a futures security arrives.
        /// </summary>
        private void RestoreSelectedPeriodFromPreferenceScope()
        {
            _pendingRestoredPeriodKey = null;
            var periodKey = _chartPreferenceService.GetComboSelectedPeriodKey(_preferenceScopeId);
            if (!string.IsNullOrWhiteSpace(periodKey) &&
                TryResolveDefinition(periodKey, out var definition))
            {
                ApplySelectedPeriod(definition, broadcast: false);
                return;
            }

            if (Security.IsNullOrBad(_security))
            {
                if (!string.IsNullOrWhiteSpace(periodKey) &&
                    string.Equals(periodKey, Periods.tick.Key, StringComparison.OrdinalIgnoreCase))
                {
                    _pendingRestoredPeriodKey = periodKey;
                }
            }
        }

        private void NotifyWidgetConfigChanged()
        {
            WidgetConfigChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyPreferenceScopeToChartChildren()
        {
            if (_trendWidget != null)
            {
                ApplyChartPreferenceScope(_trendWidget);
            }

            if (_candleWidget != null)
            {
                ApplyChartPreferenceScope(_candleWidget);
            }
        }

        private void ApplyChartPreferenceScope(Widget widget)
        {
            switch (widget)
            {
                case TrendChartWidget trendChartWidget:
                    trendChartWidget.SetPreferenceScope(_preferenceScopeId);
                    break;
                case CandleChartWidget candleChartWidget:
                    candleChartWidget.SetPreferenceScope(_preferenceScopeId);
                    break;
            }
        }

        /// <summary>
        /// The reference check avoids refreshing one instance twice.
        /// </summary>
        private void RefreshChartChildPreferences()
        {
            if (_trendWidget is IChartPreferenceRefreshable trendRefreshable)
            {
                trendRefreshable.RefreshChartPreferences();
            }

            if (_candleWidget is IChartPreferenceRefreshable candleRefreshable &&
                !ReferenceEquals(_trendWidget, _candleWidget))
            {
                candleRefreshable.RefreshChartPreferences();
            }
        }

        /// <summary>
        /// Invalidates measure, arrange and visual of only the visible child: the tick view first,
        /// then trend, then candle.
        /// </summary>
        private void InvalidateChartChildLayout()
        {
            if (_tickView?.IsVisible == true)
            {
                _tickView.InvalidateMeasure();
                _tickView.InvalidateArrange();
                _tickView.InvalidateVisual();
                return;
            }

            var activeWidget = _trendWidget?.IsVisible == true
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

        /// <summary>
        /// Every existing child gets the security, visible or not; a visible candle chart also gets
        /// a new start attempt, since it may not be ready.
        /// </summary>
        private void ApplySecurityToChildWidgets(Security security)
        {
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

        /// <summary>
        /// Re-reads settings, builds and filters all definitions, and keeps the visible ones. If
        /// none are visible, the day period or a trend entry from the full list is used, so the
        /// tabs are never empty.
        /// </summary>
        private void ReloadPeriodDefinitions(string? preferredSelectedKey, bool applySelection)
        {
            _periodSettings = _periodSettingsService.GetSettings();
            _allPeriodDefinitions = FilterDefinitionsForSecurity(BuildAllPeriodDefinitions(_periodSettings));
            var visibleKeys = new HashSet<string>(_periodSettings.VisibleKeys, StringComparer.OrdinalIgnoreCase);
            _periodDefinitions = _allPeriodDefinitions
                .Where(item => visibleKeys.Contains(item.Key))
                .ToList();
            if (_periodDefinitions.Count == 0)
            {
                var fallback = _allPeriodDefinitions.FirstOrDefault(item => string.Equals(item.Key, Periods.day.Key, StringComparison.OrdinalIgnoreCase))
                    ?? _allPeriodDefinitions.First(item => item.IsTrend);
                _periodDefinitions = new[] { fallback };
            }

            _periodLookup = CreatePeriodLookup(_periodDefinitions);
            var selected = ResolveVisibleDefinitionOrFallback(preferredSelectedKey);
            _periodTabBar.SetupTabs(_periodDefinitions.Select(item => item.ToTabItem()), selected.Key);
            if (applySelection)
            {
                ApplySelectedPeriod(selected, broadcast: false);
            }
        }

        /// <summary>
        /// Order: keys from OrderedKeys first, skipping duplicates and unknown keys, then the
        /// remaining system periods in built-in order, then the remaining custom periods.
        /// OrderedKeys A, B, A, X with custom X gives A, B, X, then the other system keys, then
        /// other customs.
        /// </summary>
        private static IReadOnlyList<ComboChartPeriodDefinition> BuildAllPeriodDefinitions(ChartPeriodSettings settings)
        {
            var systemDefinitionsByKey = SystemPeriodDefinitions
                .ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);
            var customPeriodsByKey = settings.CustomPeriods
                .ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);
            var definitions = new List<ComboChartPeriodDefinition>();
            var addedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in settings.OrderedKeys)
            {
                if (!addedKeys.Add(key))
                {
                    continue;
                }

                if (systemDefinitionsByKey.TryGetValue(key, out var systemDefinition))
                {
                    definitions.Add(systemDefinition);
                }
                else if (customPeriodsByKey.TryGetValue(key, out var customPeriod))
                {
                    definitions.Add(new ComboChartPeriodDefinition(
                        customPeriod.Name,
                        ChartPeriodSettingsService.ToPeriod(customPeriod),
                        isCustom: true));
                }
            }

            foreach (var systemDefinition in SystemPeriodDefinitions)
            {
                if (addedKeys.Add(systemDefinition.Key))
                {
                    definitions.Add(systemDefinition);
                }
            }

            foreach (var customPeriod in settings.CustomPeriods)
            {
                if (addedKeys.Add(customPeriod.Key))
                {
                    definitions.Add(new ComboChartPeriodDefinition(
                        customPeriod.Name,
                        ChartPeriodSettingsService.ToPeriod(customPeriod),
                        isCustom: true));
                }
            }

            return definitions;
        }

        /// <summary>
        /// Second periods need a market that supports them, and tick needs a China futures market;
        /// both require a good security, and the list passes through unfiltered when both are
        /// allowed.
        /// </summary>
        private IReadOnlyList<ComboChartPeriodDefinition> FilterDefinitionsForSecurity(IReadOnlyList<ComboChartPeriodDefinition> definitions)
        {
            var canShowSecondPeriods = CanShowSecondPeriods(_security);
            var canShowTickPeriod = CanShowTickPeriod(_security);
            if (canShowSecondPeriods && canShowTickPeriod)
            {
                return definitions;
            }

            return definitions
                .Where(definition => (canShowSecondPeriods || !IsSecondPeriodDefinition(definition)) &&
                                     (canShowTickPeriod || !definition.IsTick))
                .ToList();
        }

        private static bool IsSecondPeriodDefinition(ComboChartPeriodDefinition definition)
        {
            return definition.Period.IsSecond;
        }

        private static bool CanShowSecondPeriods(Security security)
        {
            return Security.IsGood(security) && MarketTypeExtension.IsSupportSecondPeriod(security.Market);
        }

        private static bool CanShowTickPeriod(Security security)
        {
            return Security.IsGood(security) && MarketTypeExtension.IsChinaFutures(security.Market);
        }

        /// <summary>
        /// Registers several aliases per definition; on collisions the later definition wins. TIME
        /// and TIMELINE also map to the trend entry when it is visible.
        /// </summary>
        private static Dictionary<string, ComboChartPeriodDefinition> CreatePeriodLookup(IEnumerable<ComboChartPeriodDefinition> definitions)
        {
            var lookup = new Dictionary<string, ComboChartPeriodDefinition>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in definitions)
            {
                lookup[item.Key] = item;
                lookup[item.Text] = item;
                if (!string.IsNullOrWhiteSpace(item.Period.Key))
                {
                    lookup[item.Period.Key] = item;
                }

                if (!string.IsNullOrWhiteSpace(item.Period.name))
                {
                    lookup[item.Period.name] = item;
                }

                var aiKey = PeriodParser.Format(item.Period);
                if (!string.IsNullOrWhiteSpace(aiKey))
                {
                    lookup[aiKey] = item;
                }
            }

            if (lookup.TryGetValue(Periods.trend.Key, out var trendDefinition))
            {
                lookup["TIME"] = trendDefinition;
                lookup["TIMELINE"] = trendDefinition;
            }

            return lookup;
        }

        /// <summary>
        /// Unknown or blank keys are ignored and the current selection stays.
        /// </summary>
        public void SetInitialPeriod(string? periodKey)
        {
            if (!string.IsNullOrWhiteSpace(periodKey) &&
                TryResolveDefinition(periodKey, out var definition))
            {
                ApplySelectedPeriod(definition, broadcast: false);
            }
        }

        /// <summary>
        /// Exact alias lookup first, then parsing the text as a period and matching a visible
        /// definition by Period equality; hidden periods never resolve.
        /// </summary>
        private bool TryResolveDefinition(string? key, out ComboChartPeriodDefinition definition)
        {
            var normalized = (key ?? string.Empty).Trim();
            if (_periodLookup.TryGetValue(normalized, out definition!))
            {
                return true;
            }

            if (PeriodParser.TryParse(normalized, out var parsedPeriod))
            {
                definition = _periodDefinitions.FirstOrDefault(item => item.Period.Equals(parsedPeriod));
                if (definition != null)
                {
                    return true;
                }
            }

            definition = null!;
            return false;
        }

        /// <summary>
        /// Removes up to two layers of JSON string quoting: "\"X\"" becomes X, a doubly encoded
        /// value becomes X after two passes, and a third layer stays quoted.
        /// </summary>
        private static string NormalizeAIConfigPeriod(string? value)
        {
            var normalized = (value ?? string.Empty).Trim();
            for (var attempt = 0; attempt < 2; attempt++)
            {
                if (normalized.Length < 2 || normalized[0] != '"' || normalized[^1] != '"')
                {
                    break;
                }

                var decoded = JsonHelper.DeserializeObjectByString<string>(normalized);
                if (decoded == null)
                {
                    break;
                }

                normalized = decoded.Trim();
            }

            return normalized;
        }

        /// <summary>
        /// Applied with broadcast false; an unknown initial key falls back like any other missing
        /// key.
        /// </summary>
        private void ApplyInitialPeriod()
        {
            if (!TryResolveDefinition(_initialPeriodKey, out var initialDefinition))
            {
                initialDefinition = ResolveVisibleDefinitionOrFallback(Periods.trend.Key);
            }

            ApplySelectedPeriod(initialDefinition, broadcast: false);
        }

        /// <summary>
        /// Falls back to day, then trend, then the first visible tab; First is safe because
        /// ReloadPeriodDefinitions keeps the list non-empty.
        /// </summary>
        private ComboChartPeriodDefinition ResolveVisibleDefinitionOrFallback(string? preferredKey)
        {
            if (!string.IsNullOrWhiteSpace(preferredKey) &&
                _periodLookup.TryGetValue(preferredKey.Trim(), out var matchedDefinition))
            {
                return matchedDefinition;
            }

            return _periodDefinitions.FirstOrDefault(item => string.Equals(item.Key, Periods.day.Key, StringComparison.OrdinalIgnoreCase))
                   ?? _periodDefinitions.FirstOrDefault(item => item.IsTrend)
                   ?? _periodDefinitions.First();
        }

        /// <summary>
        /// Trend is reported by its own key, other periods by the parser's formatted form, so AI
        /// callers can send them back.
        /// </summary>
        private static string ToAISupportedPeriodKey(ComboChartPeriodDefinition definition)
        {
            if (definition.IsTrend)
            {
                return Periods.trend.Key;
            }

            return PeriodParser.Format(definition.Period);
        }

        public string WidgetTypeKey => "ComboChart";

        public string? InstanceHint => ResolveAISelectedPeriodKey(out _);

        /// <summary>
        /// Reports security, selected period, supported configs and periods, plus drawing and
        /// indicator state taken from the visible chart child's own AI state.
        /// </summary>
        public string? GetAIStateJson()
        {
            var selectedPeriodKey = ResolveAISelectedPeriodKey(out var selectedDefinition);
            return JsonHelper.SerializeObjectByModel(new
            {
                widgetType = WidgetTypeKey,
                hasSecurity = !Security.IsNullOrBad(_security),
                code = Security.IsNullOrBad(_security) ? null : _security.Code.ToString(),
                market = Security.IsNullOrBad(_security) ? null : _security.Market.ToString(),
                selectedPeriod = selectedPeriodKey,
                supportedConfigs = selectedDefinition?.IsTick == true ? PeriodOnlyAIConfigs : FullChartAIConfigs,
                supportedPeriods = _periodDefinitions.Select(ToAISupportedPeriodKey).ToArray(),
                drawings = ResolveActiveChildStateFragment("drawings"),
                activeIndicators = ResolveActiveChildStateFragment("activeIndicators"),
                supportedIndicators = ResolveActiveChildStateFragment("supportedIndicators")
            });
        }

        /// <summary>
        /// Returns the raw selected key when it no longer resolves, so state stays readable after
        /// settings change.
        /// </summary>
        private string? ResolveAISelectedPeriodKey(out ComboChartPeriodDefinition? definition)
        {
            if (!TryResolveDefinition(_selectedPeriodKey, out definition))
            {
                return _selectedPeriodKey;
            }

            return ToAISupportedPeriodKey(definition);
        }

        /// <summary>
        /// Parses the child's AI JSON and extracts one property as a plain object for embedding;
        /// returns null when there is no child, empty state or no such property.
        /// </summary>
        private object? ResolveActiveChildStateFragment(string propertyName)
        {
            var childState = ActiveChildAICapableWidget?.GetAIStateJson();
            if (string.IsNullOrWhiteSpace(childState))
            {
                return null;
            }

            using var document = JsonHelper.ParseDocument(childState);
            return document.RootElement.TryGetProperty(propertyName, out var property)
                ? JsonHelper.DeserializeObjectByString<object>(property.GetRawText())
                : null;
        }

        /// <summary>
        /// period is handled here and broadcast. drawing.* and indicator keys are passed to the
        /// visible chart child, with a tick-specific message when none applies; any other key is
        /// refused with the supported list.
        /// </summary>
        public bool TryApplyAIConfig(string key, string value, out string message)
        {
            if (string.Equals(key, "period", StringComparison.OrdinalIgnoreCase))
            {
                var normalizedValue = NormalizeAIConfigPeriod(value);
                if (!TryResolveDefinition(normalizedValue, out var definition))
                {
                    message = $"不支持的周期 \"{normalizedValue}\"，ComboChart 支持：{string.Join("/", _periodDefinitions.Select(ToAISupportedPeriodKey))}";
                    return false;
                }

                ApplySelectedPeriod(definition, broadcast: true);
                message = $"组合图已切换到 {definition.Text}";
                return true;
            }

            if (key.StartsWith("drawing.", StringComparison.OrdinalIgnoreCase) ||
                AIIndicatorConfigHelper.IsIndicatorConfigKey(key))
            {
                if (ActiveChildAICapableWidget is not { } activeChild)
                {
                    message = IsTickPeriodSelected()
                        ? "Tick 图当前只支持 period 配置，不支持画线和指标配置"
                        : "当前没有可用的图表子控件";
                    return false;
                }

                return activeChild.TryApplyAIConfig(key, value, out message);
            }

            message = $"不支持的配置项 \"{key}\"，ComboChart 当前支持：{string.Join("、", IsTickPeriodSelected() ? PeriodOnlyAIConfigs : FullChartAIConfigs)}";
            return false;
        }

        private bool IsTickPeriodSelected()
        {
            return TryResolveDefinition(_selectedPeriodKey, out var definition) && definition.IsTick;
        }

        /// <summary>
        /// Null for tick or an unresolved selection; otherwise the trend or candle child matching
        /// the selected kind, if it exists and supports AI.
        /// </summary>
        private IAICapableWidget? ActiveChildAICapableWidget
        {
            get
            {
                if (!TryResolveDefinition(_selectedPeriodKey, out var definition) || definition.IsTick)
                {
                    return null;
                }

                return (definition.IsTrend ? _trendWidget : _candleWidget) as IAICapableWidget;
            }
        }

        /// <summary>
        /// Binds a tab label to a Period; Key always comes from Period.Key, which keeps tabs, saved
        /// keys and lookups in agreement.
        /// </summary>
        internal sealed class ComboChartPeriodDefinition
        {
            public ComboChartPeriodDefinition(string text, Period period, bool isTrend = false, bool isTick = false, bool isCustom = false)
            {
                Text = text;
                Period = period;
                Key = period.Key;
                IsTrend = isTrend;
                IsTick = isTick;
                IsCustom = isCustom;
            }

            public string Key { get; }

            public string Text { get; }

            public Period Period { get; }

            public bool IsTrend { get; }

            public bool IsTick { get; }

            public bool IsCustom { get; }

            public ComboChartPeriodTabItem ToTabItem()
            {
                return new ComboChartPeriodTabItem(Key, Text, false);
            }
        }

        /// <summary>
        /// Wraps a standalone indicator library view for one profile kind and re-raises its events
        /// with itself as sender, so shared handlers can tell which profile fired.
        /// </summary>
        private sealed class IndicatorLibraryHost : IIndicatorSelectorHost
        {
            public IndicatorLibraryHost(ChartIndicatorProfileKind profileKind)
            {
                ProfileKind = profileKind;
                IndicatorSelectorView = new IndicatorLibraryView(ChartIndicatorRuntimeHost.HasIndicatorSettings);
                IndicatorSelectorView.IndicatorToggled += OnIndicatorToggled;
                IndicatorSelectorView.IndicatorOrderChanged += OnIndicatorOrderChanged;
                IndicatorSelectorView.IndicatorSettingsRequested += OnIndicatorSettingsRequested;
                IndicatorSelectorView.CloseRequested += OnCloseRequested;
                IndicatorSelectorView.ChartProfileRequested += OnChartProfileRequested;
            }

            public ChartIndicatorProfileKind ProfileKind { get; }

            public IndicatorLibraryView IndicatorSelectorView { get; }

            public event Action<IndicatorLibraryHost, string, bool>? IndicatorToggled;
            public event Action<IndicatorLibraryHost, IReadOnlyList<string>, IReadOnlyList<string>>? IndicatorOrderChanged;
            public event Action<IndicatorLibraryHost, string>? IndicatorSettingsRequested;
            public event Action? CloseRequested;
            public event Action<ChartIndicatorProfileKind>? ChartProfileRequested;

            /// <summary>
            /// Detaches from the view and clears all outside subscribers so the host holds no
            /// references after disposal.
            /// </summary>
            public void Dispose()
            {
                IndicatorSelectorView.IndicatorToggled -= OnIndicatorToggled;
                IndicatorSelectorView.IndicatorOrderChanged -= OnIndicatorOrderChanged;
                IndicatorSelectorView.IndicatorSettingsRequested -= OnIndicatorSettingsRequested;
                IndicatorSelectorView.CloseRequested -= OnCloseRequested;
                IndicatorSelectorView.ChartProfileRequested -= OnChartProfileRequested;
                IndicatorToggled = null;
                IndicatorOrderChanged = null;
                IndicatorSettingsRequested = null;
                CloseRequested = null;
                ChartProfileRequested = null;
            }

            private void OnIndicatorToggled(string indicatorId, bool isChecked)
            {
                IndicatorToggled?.Invoke(this, indicatorId, isChecked);
            }

            private void OnIndicatorOrderChanged(IReadOnlyList<string> mainOrderIds, IReadOnlyList<string> viceOrderIds)
            {
                IndicatorOrderChanged?.Invoke(this, mainOrderIds, viceOrderIds);
            }

            private void OnIndicatorSettingsRequested(string indicatorId)
            {
                IndicatorSettingsRequested?.Invoke(this, indicatorId);
            }

            private void OnCloseRequested()
            {
                CloseRequested?.Invoke();
            }

            private void OnChartProfileRequested(ChartIndicatorProfileKind profileKind)
            {
                ChartProfileRequested?.Invoke(profileKind);
            }
        }

        /// <summary>
        /// Immutable header state with value equality, so OnHeaderSnapshotChanged can skip
        /// identical snapshots.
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
            public static readonly ComboChartHeaderSnapshot Empty = new(
                Security: Security.BadSecurity,
                Name: string.Empty,
                LatestText: "--",
                LatestBrushKey: "Brush.TextSecondary",
                RiseAmountText: "--",
                RiseAmountBrushKey: "Brush.TextSecondary",
                RisePercentageText: "--",
                RisePercentageBrushKey: "Brush.TextSecondary");

            /// <summary>
            /// Used before any fields arrive; shows the security code as the name, or the
            /// select-contract text when the security is invalid.
            /// </summary>
            public static ComboChartHeaderSnapshot Placeholder(Security security)
            {
                var displayName = Security.IsNullOrBad(security) ? "请选择合约" : security.Code.ToString();
                return new ComboChartHeaderSnapshot(
                    Security: security,
                    Name: displayName,
                    LatestText: "--",
                    LatestBrushKey: "Brush.TextSecondary",
                    RiseAmountText: "--",
                    RiseAmountBrushKey: "Brush.TextSecondary",
                    RisePercentageText: "--",
                    RisePercentageBrushKey: "Brush.TextSecondary");
            }
        }

        /// <summary>
        /// Requests header fields once, then subscribes to pushes, caches merged fields and
        /// publishes snapshots on the UI thread; the start guard discards results from starts
        /// superseded by a security change or Stop.
        /// </summary>
        private sealed class ComboChartHeaderController : IDisposable
        {
            private const string HeaderRealtimeFeedKey = "combo-chart:header:realtime";

            private readonly IQuoteDataCore _quoteDataCore;
            private readonly WidgetFeedScope _feedScope;
            private readonly List<QuoteField> _requestFields;
            private Security _security;
            /// <summary>
            /// Latest merged field values for the current security; cleared when the security
            /// changes, and reused by RefreshFromCache.
            /// </summary>
            private Dictionary<QuoteField, object>? _lastFieldMap;
            private readonly SecurityFeedStartGuard _startGuard;

            public event Action<ComboChartHeaderSnapshot>? SnapshotChanged;

            public ComboChartHeaderController(IQuoteDataCore quoteDataCore)
            {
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
                _quoteDataCore = quoteDataCore;
                _feedScope = new WidgetFeedScope(this);
                _startGuard = new SecurityFeedStartGuard();
            }

            /// <summary>
            /// A new security drops the cached fields so values from the old security cannot reach
            /// the new snapshot.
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
            /// An invalid security stops the feed and publishes the empty snapshot. Otherwise the
            /// guard admits one start, older subscriptions are stopped, and staleness is checked
            /// again after the request and after subscribing.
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

                var targetSecurity = _security;
                // Filled by TryBeginStart and checked after each await to detect a newer start or
                // a changed security.
                var requestVersion = 0;
                if (!_startGuard.TryBeginStart(targetSecurity, ref requestVersion))
                {
                    return;
                }

                _feedScope.StopAll();

                try
                {
                    var initialReply = await _quoteDataCore.RequestRealtimeV2(targetSecurity, _requestFields);
                    if (!_startGuard.IsRequestStillCurrent(requestVersion, targetSecurity, _security))
                    {
                        return;
                    }

                    initialReply.data.TryGetValue(targetSecurity, out var initialFields);
                    // The reply's map is copied so later merges do not change the reply's data.
                    _lastFieldMap = initialFields == null ? null : new Dictionary<QuoteField, object>(initialFields);
                    Publish(BuildSnapshot(_lastFieldMap));

                    var pushJob = _quoteDataCore.SubscribeRealtimeV2(targetSecurity, _requestFields);
                    if (!_startGuard.IsRequestStillCurrent(requestVersion, targetSecurity, _security))
                    {
                        // A newer start or a security change happened while subscribing, so this
                        // push job is stopped and not registered.
                        pushJob.Stop();
                        return;
                    }

                    _feedScope.TryRegisterPushJob(HeaderRealtimeFeedKey, targetSecurity, pushJob, OnRealtimePushed);
                    _startGuard.MarkStartSucceeded(requestVersion, targetSecurity, _security);
                }
                catch (Exception ex)
                {
                    // Failures from a superseded start are ignored; a current one is logged and
                    // clears the header.
                    if (!_startGuard.IsRequestStillCurrent(requestVersion, targetSecurity, _security))
                    {
                        return;
                    }

                    LogHelper.Quote.LogError($"[ComboChartWidget] 图表标题初始化失败 {ex}");
                    Publish(ComboChartHeaderSnapshot.Empty);
                }
                finally
                {
                    _startGuard.EndStart(requestVersion);
                }
            }

            /// <summary>
            /// Resets the guard so in-flight starts become stale, then stops all registered
            /// subscriptions.
            /// </summary>
            public void Stop()
            {
                _startGuard.Reset();
                _feedScope.StopAll();
            }

            public void RefreshFromCache()
            {
                Publish(BuildSnapshot(_lastFieldMap));
            }

            /// <summary>
            /// Ignores empty pushes and merges non-empty ones into the cache before publishing;
            /// errors are logged and not rethrown.
            /// </summary>
            private void OnRealtimePushed(IPushJob<IRealTimePushData> pushJob, IRealTimePushData pushData)
            {
                if (Security.IsNullOrBad(_security))
                {
                    return;
                }

                try
                {
                    var fields = pushData.FindDataBySecurity(_security);
                    if (fields == null || fields.Count == 0)
                    {
                        return;
                    }

                    MergeLastFieldMap(fields);
                    Publish(BuildSnapshot(_lastFieldMap));
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[ComboChartWidget] 图表标题推送处理失败: {ex}");
                }
            }

            /// <summary>
            /// Always posts to the UI thread at Render priority, so subscribers update controls
            /// safely from push threads.
            /// </summary>
            private void Publish(ComboChartHeaderSnapshot snapshot)
            {
                Dispatcher.UIThread.Post(() => SnapshotChanged?.Invoke(snapshot), DispatcherPriority.Render);
            }

            /// <summary>
            /// Copies the first push whole; later pushes overwrite only the fields they carry,
            /// keeping the rest.
            /// </summary>
            private void MergeLastFieldMap(Dictionary<QuoteField, object> pushFields)
            {
                if (_lastFieldMap == null)
                {
                    _lastFieldMap = new Dictionary<QuoteField, object>(pushFields);
                    return;
                }

                foreach (var (field, value) in pushFields)
                {
                    _lastFieldMap[field] = value;
                }
            }

            private ComboChartHeaderSnapshot BuildSnapshot(Dictionary<QuoteField, object>? fields)
            {
                return ComboChartHeaderSnapshotBuilder.Build(_security, fields);
            }

            public void Dispose()
            {
                Stop();
                _feedScope.Dispose();
            }
        }

        /// <summary>
        /// Converts a security and raw field map into display text and brush keys: Empty for an
        /// invalid security, Placeholder when there are no fields yet.
        /// </summary>
        private static class ComboChartHeaderSnapshotBuilder
        {
            public static ComboChartHeaderSnapshot Build(Security security, Dictionary<QuoteField, object>? fields)
            {
                if (Security.IsNullOrBad(security))
                {
                    return ComboChartHeaderSnapshot.Empty;
                }

                if (fields == null)
                {
                    return ComboChartHeaderSnapshot.Placeholder(security);
                }

                var name = ResolveName(security, fields);
                var latestText = FieldTextConverter.Convert(security, QuoteFields.latest, fields, FieldValueFormat.PriceByDecimalDigits);
                var latestBrushKey = ResolveBrushKey(security, QuoteFields.latest, fields, FieldValueColor.MarketDirectionText, "Brush.TextSecondary", latestText);
                var (riseAmountText, risePercentageText, riseAmountBrushKey, risePercentageBrushKey) = ResolveRiseTexts(security, fields);
                return new ComboChartHeaderSnapshot(
                    Security: security,
                    Name: name,
                    LatestText: latestText,
                    LatestBrushKey: latestBrushKey,
                    RiseAmountText: riseAmountText,
                    RiseAmountBrushKey: riseAmountBrushKey,
                    RisePercentageText: risePercentageText,
                    RisePercentageBrushKey: risePercentageBrushKey);
            }

            /// <summary>
            /// Arbitrage markets use the contract manager's name. Otherwise the pushed name is used
            /// unless blank or "--", then the code database name, then the raw code.
            /// </summary>
            private static string ResolveName(Security security, Dictionary<QuoteField, object> fields)
            {
                if (MarketTypeExtension.IsDiyArbitrageMarket(security.Market))
                {
                    var arbitrageItem = DiyArbitrageContractManager.TryGetDiyArbitrageContract(security);
                    return arbitrageItem?.Name ?? security.Code.ToString();
                }

                if (fields.TryGetValue(QuoteFields.security_name, out var nameValue) &&
                    nameValue != null)
                {
                    var name = nameValue.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(name) && name != "--")
                    {
                        return name;
                    }
                }

                var cachedName = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
                if (!string.IsNullOrWhiteSpace(cachedName))
                {
                    return cachedName;
                }

                return security.Code.ToString();
            }

            private static (string RiseAmountText, string RisePercentageText, string RiseAmountBrushKey, string RisePercentageBrushKey) ResolveRiseTexts(Security security, Dictionary<QuoteField, object> fields)
            {
                var riseAmountText = FieldTextConverter.Convert(security, QuoteFields.rise_amount, fields, FieldValueFormat.Change);
                var risePercentageText = FieldTextConverter.Convert(security, QuoteFields.rise_percentage, fields, FieldValueFormat.PercentageSigned2Decimal);

                return (
                    RiseAmountText: riseAmountText,
                    RisePercentageText: risePercentageText,
                    RiseAmountBrushKey: ResolveBrushKey(security, QuoteFields.rise_amount, fields, FieldValueColor.RiseFallText, "Brush.TextSecondary", riseAmountText),
                    RisePercentageBrushKey: ResolveBrushKey(security, QuoteFields.rise_percentage, fields, FieldValueColor.RiseFallText, "Brush.TextSecondary", risePercentageText));
            }

            /// <summary>
            /// Any exception from the color converter gives the fallback brush key, so a bad field
            /// value cannot break header rendering.
            /// </summary>
            private static string ResolveBrushKey(
                Security security,
                QuoteField field,
                Dictionary<QuoteField, object> fields,
                FieldValueColor mode,
                string fallback,
                string? displayText = null)
            {
                try
                {
                    return FieldColorKeyConverter.Convert(security, field, fields, mode, displayText, false);
                }
                catch
                {
                    return fallback;
                }
            }
        }
    }
}
