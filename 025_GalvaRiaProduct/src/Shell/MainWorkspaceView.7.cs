/*
 * Hosts the main workspace: a left navigation rail that swaps one of six pages into a content
 * slot, a footer row, and a canvas layer for the floating widget toolbox and its drag overlays.
 * Every page change goes through SwitchPage, which records history, stores the last page key and
 * builds most pages lazily on first use. The contract page is created eagerly and receives every
 * main-page security selection, whether it comes from title search, external requests or the
 * dispatcher. AI layout commands and toolbox drags first resolve an editable DiyPage from the
 * active or requested page key and then delegate to it. Trade reference data is loaded in the
 * background, and its static flags and task are shared by every instance, so stages that failed
 * are retried on later visits to the account page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.AI;
using GalvaRia.Business;
using GalvaRia.Business.AI;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Paths;
using GalvaRia.Business.WatchList;
using GalvaRia.CompositeControl.Adjust;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Upgrade;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Order;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Product.DiyPage;
using GalvaRia.Product.Pages;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Infrastructure.Objects;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell;

/// <summary>主工作区内容：左侧固定导航栏 + 中间菜单页面。</summary>
public class MainWorkspaceView : UserControl, IMainPageSecuritySelectionHost
{
    // 左侧导航标识
    private const string FavoriteNavKey  = "自选";
    /// <summary>
    /// Navigation keys double as visible labels, history entries and the stored last-page value, so
    /// renaming one changes what IsSupportedPageKey accepts on the next start.
    /// </summary>
    private const string ContractNavKey  = "合约";
    private const string MarketNavKey    = "市场";
    private const string CustomNavKey    = "自定义";
    private const string AccountNavKey   = "账户";
    private const string DiscoveryNavKey = "发现";
    /// <summary>
    /// Embedded in every message built by BuildUnsupportedAiLayoutMessage, which AI layout methods
    /// return when ResolveEditableDiyPage finds no DiyPage for the requested key.
    /// </summary>
    private const string AiLayoutSupportedPageDescription = "合约/自定义/市场/账户/自选右侧图表区";
    private const string MainNavigationCbasPageName = "一级导航";
    /// <summary>
    /// Fixed id handed to the search controller factory; the controller it yields lives as long as
    /// this view and is disposed when the view leaves the visual tree.
    /// </summary>
    private static readonly Guid TitleSearchPanelId = new("5A102CF1-6B40-4E4F-9B7A-8CE1144D7C01");
    /// <summary>
    /// Static page options are built once and shared by every instance; the contract and account
    /// options also carry the validators that decide whether a stored layout is kept or replaced by
    /// the default.
    /// </summary>
    private static readonly DiyPageOptions ContractPageOptions = CreateContractPageOptions();
    private static readonly DiyPageOptions AccountPageOptions = CreateAccountPageOptions();
    /// <summary>
    /// The custom page gets no default layout argument, unlike the contract and account pages, when
    /// it is constructed in GetOrCreateCustomPage.
    /// </summary>
    private static readonly DiyPageOptions CustomPageOptions = DiyPageOptions.CreateCustomPage("default");
    /// <summary>
    /// Fixed size of the reset-layout confirmation dialog built in ShowResetLayoutConfirmAsync.
    /// </summary>
    private const double ResetConfirmDialogWidth = 360;
    private const double ResetConfirmDialogHeight = 158;
    /// <summary>
    /// Storage key under which the favorite page's right-hand chart column keeps its own layout,
    /// separate from the contract page.
    /// </summary>
    private const string FavoriteRightChartsStorageKey = "favorite_right_charts_layout";
    /// <summary>
    /// Preference scope ids written into the two favorite chart tabs;
    /// IsFavoriteRightChartsLayoutValid requires one tab with each scope and the matching initial
    /// period, so changing either value invalidates saved layouts.
    /// </summary>
    private const string QuoteRightTrendChartScopeId = "quote-right:trend";
    private const string QuoteRightCandleChartScopeId = "quote-right:candle";
    /// <summary>
    /// Star weight of the watch list column; the chart column uses 0.26, so the two weights sum to
    /// 1 around the fixed-width splitter.
    /// </summary>
    private const double FavoriteLeftColumnRatio = 0.74;
    private const double FavoriteContentSplitterSize = 4;
    /// <summary>
    /// Share of the contract page width given to the left watch list in
    /// BuildContractDefaultLayout's outermost split.
    /// </summary>
    private const double ContractPageLeftColumnRatio = 0.155d;
    /// <summary>
    /// Guards _tradeDataInitTask so that concurrent calls to QueueTradeDataInitialization from
    /// several instances start at most one running task.
    /// </summary>
    private static readonly object TradeDataInitTaskLock = new();
    private static Task? _tradeDataInitTask;
    private const string AccountPageStorageKey = "trade_main";
    private const double AccountPageLeftColumnRatio = 0.22d;
    private const double AccountPageVerticalSplitterThickness = 4d;
    /// <summary>
    /// Design heights of the three stacked panels in the account page's left column;
    /// BuildAccountDefaultLayout turns them into split ratios rather than fixed sizes.
    /// </summary>
    private const double AccountOverviewDesignHeight = 175d;
    private const double OrderPanelDesignHeight = 271d;
    private const double AccountCandleChartDesignHeight = 310d;
    /// <summary>
    /// Height of the second grid row in BuildLayout that holds the footer; the navigation rail
    /// spans both rows.
    /// </summary>
    private const double MainFooterHeight = 32d;
    private const double MainFooterStatusLeftMargin = 12d;
    private const double MainFooterStatusRightMargin = 0d;
    private const double LeftNavigationTopMargin = 4d;
    private const double WorkspaceContentOuterMargin = 4d;

    /// <summary>
    /// JSON shape of a combo chart tab's widget config, used both to write default configs and to
    /// read them back when validating stored layouts; property names are camelCase on the wire.
    /// </summary>
    private sealed class ComboChartWidgetConfig
    {
        [System.Text.Json.Serialization.JsonPropertyName("doubleClickNavigateToContractEnabled")]
        public bool? DoubleClickNavigateToContractEnabled { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("uiState")]
        public WidgetUiStateSnapshot? UiState { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("preferenceScopeId")]
        public string PreferenceScopeId { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("initialPeriodKey")]
        public string InitialPeriodKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// RecordHistory pushes the target onto the back/forward history before switching;
    /// HistoryReplay switches without recording, used by back and forward so replaying a step does
    /// not rewrite the history.
    /// </summary>
    private enum NavigationSwitchMode
    {
        RecordHistory = 0,
        HistoryReplay = 1
    }

    /// <summary>
    /// The single slot whose Child is swapped on each page switch; its margin comes from
    /// WorkspaceContentOuterMargin.
    /// </summary>
    private readonly Border _mainContentSlot = new FxBorder();
    /// <summary>
    /// Pairs each navigation key with its toggle button so UpdateNavStyles can check exactly the
    /// button for the active key.
    /// </summary>
    private readonly List<(string key, FxToggleButton btn)> _navItems = [];
    /// <summary>
    /// Seeded with the initial page key in the constructor; its State is what
    /// NavigationStateChanged and NavigationState report.
    /// </summary>
    private readonly MainPageNavigationHistory _navigationHistory;
    /// <summary>
    /// Set in the constructor and replaced only in ResetContractPageLayout, so it is non-null after
    /// construction; any replacement must move the SecuritySelectionChanged handler and the search
    /// favorite context to the new instance.
    /// </summary>
    private DiyPage.DiyPage? _contractPage;   // 合约页面（用户层权威）
    private DiyPage.DiyPage? _customPage;     // 自定义页面（懒加载）
    private Control? _watchListPage;          // 自选列表页面（懒加载）
    /// <summary>
    /// Inner watch list of the favorite page; its selection events feed the right chart column
    /// through ApplySecurityToFavoriteRightCharts.
    /// </summary>
    private FavoritePage? _favoritePageContent;
    /// <summary>
    /// Lazily created right chart column of the favorite page; it is also what
    /// ResolveEditableDiyPage returns for the favorite key, so AI and toolbox actions there edit
    /// only this column.
    /// </summary>
    private DiyPage.DiyPage? _favoriteRightChartsPage;
    private Control? _tradeMainPage;          // 交易主页面（懒加载）
    private Control? _marketPage;             // 市场页面（懒加载）
    private Control? _discoveryPage;          // 发现页面（懒加载）
    /// <summary>
    /// At most one settings window is kept; it is cleared when the window closes or fails to open.
    /// </summary>
    private Window? _systemSettingsWindow;
    /// <summary>
    /// Created on the first OpenCustomPageToolbox call and reused afterwards; its events are wired
    /// once at creation.
    /// </summary>
    private ToolboxOverlay? _toolboxOverlay;
    /// <summary>
    /// Canvas in the content column that anchors the toolbox and drag ghost popups; its bounds also
    /// give the area used to position and clamp the toolbox.
    /// </summary>
    private readonly Canvas _toolboxHost;
    private FxPopup? _toolboxPopup;
    /// <summary>
    /// Last toolbox offsets relative to _toolboxHost, kept so each move request can add a delta to
    /// the current position.
    /// </summary>
    private double _toolboxPopupLeft;
    private double _toolboxPopupTop;
    /// <summary>
    /// The window whose WindowState is watched; only one is tracked at a time.
    /// </summary>
    private Window? _toolboxOwnerWindow;
    /// <summary>
    /// Set when the owner window is minimized while the toolbox is open, so restoring the window
    /// reopens it once.
    /// </summary>
    private bool _toolboxReopenAfterRestore;
    private readonly DiyDragGhostLayer _dragGhostLayer;
    private Popup? _dragGhostPopup;
    private readonly DockPreviewOverlay _dockPreviewOverlay;
    /// <summary>
    /// Widget key of the toolbox drag in progress; empty means no drag, and OnToolboxDragDelta
    /// ignores moves while it is empty.
    /// </summary>
    private string _toolboxDragWidgetKey = string.Empty;
    /// <summary>
    /// Result of the last drop hint during a toolbox drag, read on release to decide whether to
    /// commit the drop.
    /// </summary>
    private bool _toolboxDragCanDrop;
    private readonly ISecuritySearchController _titleSearchController;
    private readonly ISecuritySelectionDispatcher _securitySelectionDispatcher;

    /// <summary>
    /// Initialized from the stored last page, falling back to the favorite page when the stored key
    /// is missing or unsupported.
    /// </summary>
    private string _activeNavKey = ResolveInitialNavKey();
    /// <summary>
    /// Stays BadSecurity until a selection is applied, so CurrentSecurityCode returns null before
    /// the first valid selection.
    /// </summary>
    private Security _currentSecurity = Security.BadSecurity;
    /// <summary>
    /// Static flags shared by all instances; each trade data stage is skipped once its flag is true
    /// and retried on the next queued run while it is false.
    /// </summary>
    private static bool _tradeVarietiesLoaded;
    private static bool _tradeCompaniesLoaded;
    private static bool _tradeContractsLoaded;
    /// <summary>
    /// Set while TryApplyMainPageSecuritySelection runs; a nested call during that time is rejected
    /// instead of applying a second selection.
    /// </summary>
    private bool _isApplyingMainPageSelection;

    /// <summary>
    /// Raised after every applied page switch with the history state, including back and forward
    /// replays.
    /// </summary>
    internal event Action<MainPageNavigationState>? NavigationStateChanged;

    public Action? OpenUserFeedbackAction { get; set; }

    /// <summary>
    /// Raised only from the contract page's selection event, after _currentSecurity has been
    /// updated.
    /// </summary>
    internal event Action<Security>? SecuritySelectionChanged;

    public MainWorkspaceView()
    {
        // The host canvas, ghost layer and preview overlay are created before BuildLayout, which
        // adds the canvas to the grid, and before any drag can open the ghost popup.
        _toolboxHost = new Canvas { ZIndex = 90 };
        _dragGhostLayer = new DiyDragGhostLayer();
        _dockPreviewOverlay = new DockPreviewOverlay { IsVisible = false };
        ThemeMetricAutoBinder.EnableFor(this);
        // History starts with the page chosen by ResolveInitialNavKey, so the first navigation has
        // a previous entry to return to.
        _navigationHistory = new MainPageNavigationHistory(_activeNavKey);
        // The contract page is built eagerly, ahead of the search controller, because the
        // controller's favorite context and the selection dispatcher both use it.
        _contractPage = CreateContractPage();
        _contractPage.SecuritySelectionChanged += OnContractPageSecuritySelectionChanged;
        _securitySelectionDispatcher = ServiceLocator.GetService<ISecuritySelectionDispatcher>();
        _titleSearchController = ServiceLocator.GetService<ISecuritySearchControllerFactory>()
            .Create(TitleSearchPanelId);
        _titleSearchController.SetFavoriteContext(_contractPage);
        // Search selections are routed through HandleTitleSearchSelection, which moves to the
        // contract page before dispatching.
        _titleSearchController.SetSelectionHandler(HandleTitleSearchSelection);
        // Registered on the tunnel phase so F10 reaches this handler before any child control can
        // handle it.
        AddHandler(InputElement.KeyDownEvent, HandleWorkspaceKeyDown, RoutingStrategies.Tunnel);
        BuildLayout();
        // Runs on every detach: disposes the search controller, the favorite page parts and the
        // lazily created pages, closes the settings window and the toolbox, and stops watching the
        // owner window.
        DetachedFromVisualTree += (_, _) =>
        {
            _titleSearchController.Dispose();
            DisposeFavoritePage();
            if (_customPage != null)
            {
                _customPage.ResetCapabilityChanged -= OnDiyPageResetCapabilityChanged;
                _customPage.BlankTemplateApplied -= OnCustomPageBlankTemplateApplied;
            }
            DisposePageIfNeeded(_customPage);
            DisposePageIfNeeded(_tradeMainPage);
            DisposePageIfNeeded(_marketPage);
            DisposePageIfNeeded(_discoveryPage);
            _systemSettingsWindow?.Close();
            _systemSettingsWindow = null;
            CloseToolboxPopup();
            UnhookOwnerWindowState();
        };
        // Starts background loading of trade data right away; switching to the account page queues
        // it again if earlier stages failed.
        QueueTradeDataInitialization();
    }

    /// <summary>
    /// Opens the F10 tab on the contract page when F10 is pressed there; the key is marked handled
    /// only if a tab with that widget key was activated, so otherwise it continues to children.
    /// </summary>
    private void HandleWorkspaceKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.F10 || _activeNavKey != ContractNavKey)
            return;

        if (_contractPage?.TryActivateCurrentPanelTabByWidgetKey(WidgetKeys.FuturesF10, requestFocus: true) == true)
            e.Handled = true;
    }

    public void HandleTitleSearchFocused(Control placementTarget, string searchText)
        => _titleSearchController.HandleFocused(placementTarget, searchText);

    /// <summary>
    /// Lost focus only needs to close the controller's popup, so the target and text are not passed
    /// on.
    /// </summary>
    public void HandleTitleSearchLostFocus(Control placementTarget, string searchText)
        => _titleSearchController.HandleLostFocus();

    public void HandleTitleSearchTextChanged(Control placementTarget, string searchText)
        => _titleSearchController.HandleTextChanged(placementTarget, searchText);

    /// <summary>
    /// Marks the key handled only when the search controller consumed it, leaving other keys to the
    /// text box.
    /// </summary>
    public void HandleTitleSearchKeyDown(Control placementTarget, string searchText, KeyEventArgs e)
    {
        if (_titleSearchController.HandleKeyDown(placementTarget, searchText, e))
            e.Handled = true;
    }

    public void HideTitleSearchPopup()
        => _titleSearchController.Hide();

    /// <summary>
    /// Rejects invalid securities, shows the contract page if another page is active, then
    /// dispatches with the SearchFavorite source so the selection is tagged as coming from search.
    /// </summary>
    private bool HandleTitleSearchSelection(SecuritySearchSelection selection)
    {
        if (Security.IsNullOrBad(selection.Security))
            return false;

        if (_activeNavKey != ContractNavKey)
            SwitchPage(ContractNavKey);

        return TryDispatchSelectionToMainPage(
            selection.Security,
            SecuritySelectionSource.SearchFavorite);
    }

    /// <summary>
    /// Applies an external selection request to the contract page: it validates, guards against
    /// reentry, switches to the contract page, applies a preferred widget tab and period, then
    /// either hands over a source block or list or selects the single security. The guard flag is
    /// reset in finally so an exception cannot leave later requests blocked.
    /// </summary>
    public bool TryApplyMainPageSecuritySelection(SecuritySelectionRequest request)
    {
        if (request == null)
        {
            LogSelectionDebug("Ignore null main-page security selection request");
            return false;
        }

        var security = request.Security;
        if (Security.IsNullOrBad(security))
        {
            LogSelectionDebug("Ignore invalid main-page security selection");
            return false;
        }

        if (_isApplyingMainPageSelection)
        {
            LogSelectionDebug($"Reentry guard triggered, skipping main-page security selection, security={DescribeSecurity(security)}");
            return false;
        }

        _isApplyingMainPageSelection = true;
        try
        {
            if (_activeNavKey != ContractNavKey)
            {
                SwitchPage(ContractNavKey);
                LogSelectionDebug($"Switched main page to contract tab for security={DescribeSecurity(security)}");
            }

            // The preferred tab is activated before the period is applied, since the period is
            // looked up on that widget in the current panel.
            ApplyPreferredContractPageWidget(request.PreferredContractPageWidgetKey);
            ApplyPreferredContractPagePeriod(request.PreferredContractPageWidgetKey, request.PreferredContractPagePeriodKey);

            // A source block or list, when accepted, carries the chosen security with it, so the
            // single-security path is skipped and the security is not added to the recent list on
            // this path.
            if (ApplyContractPageSourceListIfPresent(request))
            {
                _currentSecurity = security;
                return true;
            }

            var applied = ApplyContractPageSelection(security);
            if (applied)
            {
                _currentSecurity = security;
                // Only a single-security selection that the contract page accepted is recorded in
                // the recent securities list.
                RecentSecuritiesManager.AddSecurity(security);
            }

            return applied;
        }
        finally
        {
            _isApplyingMainPageSelection = false;
        }
    }

    /// <summary>
    /// Wraps a bare security in a main-page request with this view as source and no source list, so
    /// only the single-security path can apply.
    /// </summary>
    public bool TryApplyMainPageSecuritySelection(Security security)
        => TryApplyMainPageSecuritySelection(new SecuritySelectionRequest
        {
            SourceControl = this,
            Security = security,
            PreferredScope = SecuritySelectionScopeKind.MainPage
        });

    /// <summary>
    /// A valid SourceBlock wins over SourceSecurities even when both are set; a blank title falls
    /// back to a default label and others are trimmed. Returns false when the contract page
    /// declines or when neither a block nor a non-empty list is given.
    /// </summary>
    private bool ApplyContractPageSourceListIfPresent(SecuritySelectionRequest request)
    {
        var sourceTitle = string.IsNullOrWhiteSpace(request.SourceTitle) ? "当前列表" : request.SourceTitle.Trim();
        if (Block.IsGood(request.SourceBlock))
        {
            var appliedBlock = _contractPage?.TryApplyExternalSecuritySource(
                request.SourceBlock,
                sourceTitle,
                request.Security) == true;
            if (!appliedBlock)
            {
                LogSelectionDebug(
                    $"Contract page has no external block receiver, sourceTitle={sourceTitle}, block={request.SourceBlock.id}, security={DescribeSecurity(request.Security)}");
            }

            return appliedBlock;
        }

        // An empty or null list means the request carries only one security, so the caller falls
        // back to ApplyContractPageSelection.
        if (request.SourceSecurities == null || request.SourceSecurities.Count == 0)
            return false;

        var applied = _contractPage?.TryApplyExternalSecurityList(
            request.SourceSecurities,
            sourceTitle,
            request.Security) == true;
        if (!applied)
        {
            LogSelectionDebug(
                $"Contract page has no external list receiver, sourceTitle={sourceTitle}, security={DescribeSecurity(request.Security)}");
        }

        return applied;
    }

    /// <summary>
    /// Unlike TryApplyMainPageSecuritySelection, this goes through the selection dispatcher with
    /// the UserInput source and leaves _currentSecurity unchanged.
    /// </summary>
    public bool TryDispatchMainPageSecuritySelection(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            LogSelectionDebug("Ignore invalid dispatched main-page security selection");
            return false;
        }

        if (_activeNavKey != ContractNavKey)
        {
            SwitchPage(ContractNavKey);
            LogSelectionDebug($"Switched main page to contract tab before dispatch, security={DescribeSecurity(security)}");
        }

        return TryDispatchSelectionToMainPage(security);
    }

    /// <summary>
    /// Sends the selection to whatever page is active: on the contract page it uses the dispatcher,
    /// elsewhere it applies directly to the page's DiyPage. Pages without one, such as discovery,
    /// return false. Reading ActiveDiyPage can create the page's DiyPage if it does not exist yet.
    /// </summary>
    public bool TryDispatchCurrentPageSecuritySelection(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            LogSelectionDebug("Ignore invalid current-page security selection");
            return false;
        }

        if (_activeNavKey == ContractNavKey)
        {
            var appliedMainPage = TryDispatchMainPageSecuritySelection(security);
            if (appliedMainPage)
                _currentSecurity = security;
            return appliedMainPage;
        }

        var activePage = ActiveDiyPage;
        if (activePage == null)
        {
            LogSelectionDebug($"Current page has no DiyPage host, page={_activeNavKey}, security={DescribeSecurity(security)}");
            return false;
        }

        var applied = activePage.ApplySecuritySelection(security);
        if (applied)
            _currentSecurity = security;
        LogSelectionDebug($"Current-page security selection handled={applied}, page={_activeNavKey}, security={DescribeSecurity(security)}");
        return applied;
    }

    /// <summary>
    /// Relies on the contract page being non-null after construction; the dispatcher returns
    /// whether any receiver in the main-page scope took the security.
    /// </summary>
    private bool TryDispatchSelectionToMainPage(
        Security security,
        SecuritySelectionSource selectionSource = SecuritySelectionSource.UserInput)
    {
        if (_securitySelectionDispatcher.Dispatch(
            _contractPage!,
            security,
            SecuritySelectionScopeKind.MainPage,
            selectionSource))
        {
            LogSelectionDebug($"Main-page dispatcher handled security={DescribeSecurity(security)}");
            return true;
        }

        LogSelectionDebug($"Main-page dispatcher missed, security={DescribeSecurity(security)}");
        return false;
    }

    /// <summary>
    /// Blank keys are ignored; the tab is activated without taking focus so keyboard focus stays
    /// where the request came from.
    /// </summary>
    private void ApplyPreferredContractPageWidget(string? widgetKey)
    {
        if (string.IsNullOrWhiteSpace(widgetKey))
            return;

        _contractPage?.TryActivateCurrentPanelTabByWidgetKey(widgetKey.Trim(), requestFocus: false);
    }

    /// <summary>
    /// Needs both keys, trimmed; a period the page cannot apply is only logged and does not fail
    /// the overall selection.
    /// </summary>
    private void ApplyPreferredContractPagePeriod(string? widgetKey, string? periodKey)
    {
        if (string.IsNullOrWhiteSpace(widgetKey) || string.IsNullOrWhiteSpace(periodKey))
            return;

        if (_contractPage?.TryApplyCurrentPanelTabPeriodByWidgetKey(widgetKey.Trim(), periodKey.Trim()) != true)
        {
            LogSelectionDebug($"Contract page did not apply preferred period, widget={widgetKey}, period={periodKey}");
        }
    }

    /// <summary>
    /// Sets _currentSecurity itself as well as in the caller, so callers that use it directly also
    /// keep the current security in step.
    /// </summary>
    private bool ApplyContractPageSelection(Security security)
    {
        if (_contractPage?.ApplySecuritySelection(security) == true)
        {
            _currentSecurity = security;
            LogSelectionDebug($"Contract page handled security={DescribeSecurity(security)}");
            return true;
        }

        LogSelectionDebug($"Contract page did not handle security={DescribeSecurity(security)}");
        return false;
    }

    /// <summary>
    /// Reuses an order panel already shown in any visible window by giving it the security and
    /// raising its window; only when none is visible does it spawn a floating order widget on the
    /// active editable page, or on the contract page when the active page has none.
    /// </summary>
    public void ShowFutureOrder(Security security)
    {
        if (Security.IsNullOrBad(security))
            return;

        if (TryFindVisibleOrderPanel(out var visiblePanel, out var host))
        {
            visiblePanel.security = security;
            WindowActivationHelper.BringToFront(host);
            return;
        }

        var target = ResolveAiLayoutPage(_activeNavKey) ?? _contractPage;
        if (target?.SpawnFloatingWidget(WidgetKeys.FuturesMainInvest) is ISecuritySettable panel)
        {
            panel.security = security;
        }
    }

    /// <summary>
    /// Scans every visible desktop window's visual tree and returns the first effectively visible
    /// IFuturesOrderPanel, which the out type shows also implements ISecuritySettable. Outside a
    /// classic desktop lifetime, or with no match, it returns false with null outs.
    /// </summary>
    private static bool TryFindVisibleOrderPanel(out ISecuritySettable panel, out Window host)
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            foreach (var window in desktop.Windows)
            {
                if (!window.IsVisible)
                    continue;

                foreach (var visual in window.GetVisualDescendants())
                {
                    if (visual is IFuturesOrderPanel order && visual.IsEffectivelyVisible)
                    {
                        panel = order;
                        host = window;
                        return true;
                    }
                }
            }
        }

        panel = null!;
        host = null!;
        return false;
    }

    public string? CurrentPageKey => _activeNavKey;

    /// <summary>
    /// Null unless a valid security has been applied; the code is converted to its string form.
    /// </summary>
    public string? CurrentSecurityCode => !Security.IsNullOrBad(_currentSecurity) ? _currentSecurity.Code.ToString() : null;

    public string? CurrentSecurityName => CurrentSecurityCode;

    /// <summary>
    /// Fixed order of the six supported pages; TrySwitchToPage matches against this list.
    /// </summary>
    public IReadOnlyList<string> GetAvailablePageKeys()
        => [FavoriteNavKey, ContractNavKey, MarketNavKey, CustomNavKey, AccountNavKey, DiscoveryNavKey];

    /// <summary>
    /// Uses replay mode so moving back does not push a new history entry.
    /// </summary>
    internal bool TryNavigateBack()
    {
        if (!_navigationHistory.TryNavigateBack(out var targetPageKey))
            return false;

        SwitchPage(targetPageKey, NavigationSwitchMode.HistoryReplay);
        return true;
    }

    internal bool TryNavigateForward()
    {
        if (!_navigationHistory.TryNavigateForward(out var targetPageKey))
            return false;

        SwitchPage(targetPageKey, NavigationSwitchMode.HistoryReplay);
        return true;
    }

    /// <summary>
    /// Matches the key case-insensitively but switches with the canonical key from the list, since
    /// SwitchPage and IsSupportedPageKey compare exactly; for example "AI" input differing only in
    /// case still reaches the right page. Unknown or blank keys return false.
    /// </summary>
    public bool TrySwitchToPage(string pageKey)
    {
        if (string.IsNullOrWhiteSpace(pageKey))
            return false;

        foreach (var availablePageKey in GetAvailablePageKeys())
        {
            if (!string.Equals(availablePageKey, pageKey, StringComparison.OrdinalIgnoreCase))
                continue;

            return SwitchPage(availablePageKey);
        }

        return false;
    }

    /// <summary>
    /// Creates the overlay and its popup on first call and wires all toolbox events once. If the
    /// popup is already open it either closes it or, with toggleIfOpen false, brings it forward;
    /// otherwise it starts watching the owner window, places the overlay at the top right and
    /// enables reset only when the active page can reset.
    /// </summary>
    public void OpenCustomPageToolbox(Window? ownerWindow = null, bool toggleIfOpen = true)
    {
        if (_toolboxOverlay == null)
        {
            _toolboxOverlay = new ToolboxOverlay();
            _toolboxOverlay.WidgetClicked += OnToolboxWidgetClicked;
            _toolboxOverlay.WidgetDragStarted += OnToolboxDragStarted;
            _toolboxOverlay.WidgetDragDelta += OnToolboxDragDelta;
            _toolboxOverlay.WidgetDragCompleted += OnToolboxDragCompleted;
            _toolboxOverlay.WidgetDragCanceled += OnToolboxDragCanceled;
            _toolboxOverlay.MoveRequested += OnToolboxMoveRequested;
            _toolboxOverlay.CloseRequested += CloseToolboxPopup;
            _toolboxOverlay.ResetLayoutRequested += OnToolboxResetLayout;
            EnsureToolboxPopup();
        }

        EnsureToolboxPopup();

        if (_toolboxPopup?.IsOpen == true)
        {
            if (toggleIfOpen)
            {
                CloseToolboxPopup();
                return;
            }

            BringToolboxPopupToFront();
            return;
        }

        HookOwnerWindowState();
        PositionToolboxOverlay();
        _toolboxOverlay.SetResetEnabled(CanResetActiveDiyPage());
        _toolboxOverlay.IsVisible = true;
        if (_toolboxPopup != null) _toolboxPopup.IsOpen = true;
    }

    /// <summary>
    /// Refreshes position and the reset state, then sets IsOpen false and true again so the already
    /// open popup is shown anew in front.
    /// </summary>
    private void BringToolboxPopupToFront()
    {
        HookOwnerWindowState();
        PositionToolboxOverlay();
        _toolboxOverlay?.SetResetEnabled(CanResetActiveDiyPage());
        if (_toolboxOverlay != null)
            _toolboxOverlay.IsVisible = true;

        if (_toolboxPopup != null)
        {
            _toolboxPopup.IsOpen = false;
            _toolboxPopup.IsOpen = true;
        }
    }

    /// <summary>
    /// Does nothing until the overlay exists or once the popup exists; the popup is anchored at the
    /// top-left of _toolboxHost, stays topmost and is not dismissed by clicks outside it.
    /// </summary>
    private void EnsureToolboxPopup()
    {
        if (_toolboxPopup != null || _toolboxOverlay == null)
            return;

        _toolboxPopup = new FxPopup
        {
            PlacementTarget = _toolboxHost,
            Placement = PlacementMode.AnchorAndGravity,
            PlacementAnchor = PopupAnchor.TopLeft,
            PlacementGravity = PopupGravity.BottomRight,
            IsLightDismissEnabled = false,
            Topmost = true,
            Child = _toolboxOverlay
        };
    }

    /// <summary>
    /// Subscribes to the top-level window's property changes, moving the subscription when the
    /// view's window differs from the one tracked; non-window top levels are ignored.
    /// </summary>
    private void HookOwnerWindowState()
    {
        if (TopLevel.GetTopLevel(this) is not Window window || ReferenceEquals(_toolboxOwnerWindow, window))
            return;

        if (_toolboxOwnerWindow != null)
            _toolboxOwnerWindow.PropertyChanged -= OnOwnerWindowPropertyChanged;

        _toolboxOwnerWindow = window;
        window.PropertyChanged += OnOwnerWindowPropertyChanged;
    }

    /// <summary>
    /// Also clears the reopen flag so a later restore of some other window cannot reopen the
    /// toolbox.
    /// </summary>
    private void UnhookOwnerWindowState()
    {
        if (_toolboxOwnerWindow == null)
            return;

        _toolboxOwnerWindow.PropertyChanged -= OnOwnerWindowPropertyChanged;
        _toolboxOwnerWindow = null;
        _toolboxReopenAfterRestore = false;
    }

    /// <summary>
    /// On minimize, remembers whether the toolbox was open and closes it together with any drag
    /// ghost; on any other state change, reopens it once if it had been open, then clears the flag.
    /// </summary>
    private void OnOwnerWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Window.WindowStateProperty || e.NewValue is not WindowState state)
            return;

        if (state == WindowState.Minimized)
        {
            _toolboxReopenAfterRestore = _toolboxPopup?.IsOpen == true;
            CloseToolboxPopup();
            CloseDragGhostPopup();
            return;
        }

        if (_toolboxReopenAfterRestore && _toolboxOverlay != null && _toolboxPopup != null)
        {
            _toolboxReopenAfterRestore = false;
            _toolboxOverlay.IsVisible = true;
            _toolboxPopup.IsOpen = true;
        }
    }

    /// <summary>
    /// Hiding the overlay and closing the popup are both needed; OpenCustomPageToolbox and
    /// RestoreToolboxPopupAfterModal set both back.
    /// </summary>
    private void CloseToolboxPopup()
    {
        if (_toolboxOverlay != null) _toolboxOverlay.IsVisible = false;
        if (_toolboxPopup != null) _toolboxPopup.IsOpen = false;
    }

    /// <summary>
    /// Built once: the dock preview overlay and the ghost layer share one grid, with the ghost
    /// added last so it draws above the preview. The popup gets _toolboxHost as logical parent so
    /// it sits in the workspace's logical tree.
    /// </summary>
    private void EnsureDragGhostPopup()
    {
        if (_dragGhostPopup != null) return;
        var overlayHost = new Grid();
        overlayHost.Children.Add(_dockPreviewOverlay);
        overlayHost.Children.Add(_dragGhostLayer);
        _dragGhostPopup = new Popup
        {
            PlacementTarget = _toolboxHost,
            Placement = PlacementMode.AnchorAndGravity,
            PlacementAnchor = PopupAnchor.TopLeft,
            PlacementGravity = PopupGravity.BottomRight,
            IsLightDismissEnabled = false,
            Topmost = true,
            Child = overlayHost,
        };
        ((ISetLogicalParent)_dragGhostPopup).SetParent(_toolboxHost);
    }

    /// <summary>
    /// Sizes the ghost layer to the host canvas only when the canvas has been measured with
    /// positive width and height, then opens the popup.
    /// </summary>
    private void OpenDragGhostPopup()
    {
        EnsureDragGhostPopup();
        var width = _toolboxHost.Bounds.Width;
        var height = _toolboxHost.Bounds.Height;
        if (width > 0 && height > 0)
        {
            _dragGhostLayer.Width = width;
            _dragGhostLayer.Height = height;
        }
        if (_dragGhostPopup != null) _dragGhostPopup.IsOpen = true;
    }

    private void CloseDragGhostPopup()
    {
        _dragGhostLayer.Hide();
        _dockPreviewOverlay.IsVisible = false;
        _dockPreviewOverlay.Clear();
        if (_dragGhostPopup != null) _dragGhostPopup.IsOpen = false;
    }

    /// <summary>
    /// Shows the active page's float-dock preview while the ghost popup is open. Screen bounds are
    /// truncated to whole pixels and mapped into overlay coordinates; e.g. screen corners (100.7,
    /// 200.2) and (400.9, 500) become pixel points (100, 200) and (400, 500) before PointToClient.
    /// A missing preview or an empty mapped rectangle clears and hides the overlay.
    /// </summary>
    private void UpdateDockPreviewOverlay()
    {
        var info = ActiveDiyPage?.CurrentFloatDockPreview;
        if (info == null || _dragGhostPopup?.IsOpen != true)
        {
            _dockPreviewOverlay.IsVisible = false;
            _dockPreviewOverlay.Clear();
            return;
        }

        var worldRect = info.Value.ScreenBounds;
        var localRectStartPoint = _dockPreviewOverlay.PointToClient(new PixelPoint((int)worldRect.X, (int)worldRect.Y));
        var localRectEndPoint = _dockPreviewOverlay.PointToClient(new PixelPoint((int)worldRect.Right, (int)worldRect.Bottom));
        var previewRect = new Rect(localRectStartPoint, localRectEndPoint);

        if (previewRect.Width <= 0 || previewRect.Height <= 0)
        {
            _dockPreviewOverlay.IsVisible = false;
            _dockPreviewOverlay.Clear();
            return;
        }

        _dockPreviewOverlay.IsVisible = true;

        // Splitter targets draw a marker at the given screen point; other targets draw the dock
        // position with shape, blocked-center and empty-target flags.
        if (info.Value.IsSplitter)
        {
            var markerPoint = new Avalonia.Point(info.Value.MarkerScreenPoint.X, info.Value.MarkerScreenPoint.Y);
            var localMarkerPoint = _dockPreviewOverlay.PointToClient(new PixelPoint((int)markerPoint.X, (int)markerPoint.Y));
            _dockPreviewOverlay.UpdateSplitterPreview(previewRect, localMarkerPoint);
        }
        else
        {
            _dockPreviewOverlay.UpdatePreview(
                info.Value.Position,
                previewRect,
                info.Value.PreviewShape,
                info.Value.BlockedCenter,
                info.Value.EmptyTarget);
        }
    }

    /// <summary>
    /// Event handlers cannot be awaited, so the whole body is wrapped in a catch that logs, keeping
    /// an exception from escaping the async void method. Pages that cannot reset return without a
    /// dialog.
    /// </summary>
    private async void OnToolboxResetLayout()
    {
        try
        {
            var page = ActiveDiyPage;
            if (page?.CanResetCurrentLayout != true)
                return;

            await ShowResetLayoutConfirmAsync(page, ResolveResetLayoutConfirmText());
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[MainWorkspaceView] Show reset layout confirm failed: " + ex);
        }
    }

    /// <summary>
    /// Hides the toolbox while the modal dialog is up and restores it afterwards only if it had
    /// been open. With an owner window the restore runs in finally after the dialog closes; without
    /// one the dialog is shown modeless and the restore is attached to its Closed event.
    /// </summary>
    private async Task ShowResetLayoutConfirmAsync(DiyPage.DiyPage page, ResetLayoutConfirmText confirmText)
    {
        var restoreToolboxPopup = CloseToolboxPopupForModal();
        var dialog = new GalvaRiaModalDialogWindow(
            confirmText.Title,
            null,
            ResetConfirmDialogWidth,
            ResetConfirmDialogHeight,
            showHeader: false,
            closeMode: GalvaRiaWindowCloseMode.CustomHandler)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        dialog.ConfigureStandardDialogContent(
            new ResetLayoutConfirmContent(page, confirmText.Description),
            CreateResetLayoutConfirmFooterConfig());
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            try
            {
                await GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
            }
            finally
            {
                if (restoreToolboxPopup)
                    RestoreToolboxPopupAfterModal();
            }
        }
        else
        {
            if (restoreToolboxPopup)
                dialog.Closed += (_, _) => RestoreToolboxPopupAfterModal();
            dialog.Show();
        }
    }

    /// <summary>
    /// Restore is only needed when both the popup is open and the overlay visible; the drag ghost
    /// is closed as well so nothing stays above the dialog.
    /// </summary>
    private bool CloseToolboxPopupForModal()
    {
        var restore = _toolboxPopup?.IsOpen == true && _toolboxOverlay?.IsVisible == true;
        if (!restore)
            return false;
        CloseToolboxPopup();
        CloseDragGhostPopup();
        return true;
    }

    private void RestoreToolboxPopupAfterModal()
    {
        if (_toolboxOverlay == null || _toolboxPopup == null)
            return;

        _toolboxOverlay.SetResetEnabled(CanResetActiveDiyPage());
        _toolboxOverlay.IsVisible = true;
        _toolboxPopup.IsOpen = true;
    }

    /// <summary>
    /// Two buttons: cancel just closes, confirm runs the content's ConfirmAsync before closing.
    /// </summary>
    private static GalvaRiaModalDialogFooterConfig CreateResetLayoutConfirmFooterConfig()
        => new(
            new[]
            {
                new GalvaRiaModalDialogActionConfig(
                    "取消",
                    GalvaRiaButtonVariant.Secondary,
                    GalvaRiaModalDialogActionBehavior.CloseDialog,
                    minWidth: 76),
                new GalvaRiaModalDialogActionConfig(
                    "确认重置",
                    GalvaRiaButtonVariant.Primary,
                    GalvaRiaModalDialogActionBehavior.ConfirmThenClose,
                    minWidth: 96)
            },
            size: GalvaRiaControlSize.Sm,
            height: 28,
            showTopLevelResizeGrip: true);

    /// <summary>
    /// Maps the active page to the wording used in the title and description; discovery and any
    /// other key fall back to a generic label.
    /// </summary>
    private ResetLayoutConfirmText ResolveResetLayoutConfirmText()
    {
        var scope = _activeNavKey switch
        {
            ContractNavKey => "合约页",
            AccountNavKey => "账户页",
            FavoriteNavKey => "自选页右侧图表区",
            MarketNavKey => "市场页",
            CustomNavKey => "当前自定义页面",
            _ => "当前页面"
        };

        return new ResetLayoutConfirmText(
            $"重置{scope}布局？",
            $"重置后会清空{scope}的组件布局，并恢复到默认状态。");
    }

    private readonly record struct ResetLayoutConfirmText(string Title, string Description);

    /// <summary>
    /// Dialog body that holds the page to reset and performs the reset when confirmed.
    /// </summary>
    private sealed class ResetLayoutConfirmContent : GalvaRiaModalDialogContentBase
    {
        private readonly DiyPage.DiyPage _page;

        public ResetLayoutConfirmContent(DiyPage.DiyPage page, string descriptionText)
        {
            _page = page;
            Content = new FxTextBlock
            {
                Text = descriptionText,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            }.WithFontSizeKey(FontKeys.Smaller)
             .WithForegroundKey(GalvaRiaBrushKeys.TextSecondary);
        }

        /// <summary>
        /// Returns true even when the reset throws, so the dialog always closes after confirm; the
        /// error is only logged.
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            try
            {
                _page.ResetToDefaultLayout();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("[MainWorkspaceView] Reset current layout failed: " + ex);
            }

            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Places the toolbox 20 to the left of the host's right edge and 60 from the top, using the
    /// content slot width when the canvas is not measured yet. For a 1200-wide host and a 300-wide
    /// overlay, left = max(8, 1200 - 300 - 20) = 880; with no width at all it stays at 8.
    /// </summary>
    private void PositionToolboxOverlay()
    {
        if (_toolboxOverlay == null) return;
        var hostWidth  = _toolboxHost.Bounds.Width  > 0 ? _toolboxHost.Bounds.Width  : _mainContentSlot.Bounds.Width;

        const double topGap   = 60;  // 距顶部
        const double rightGap = 20;  // 距右边

        var left = Math.Max(8, hostWidth - _toolboxOverlay.Width - rightGap);
        SetToolboxPopupPosition(left, topGap);
    }

    /// <summary>
    /// Adds the drag delta to the stored offsets and clamps both axes to an 8-pixel margin inside
    /// the host. Example: host 1000x700, overlay 300x400 gives maxLeft 692 and maxTop 292; left 680
    /// moved by 50 becomes 730 and is clamped to 692. Using Math.Max for the upper bound keeps it
    /// at least 8, so Clamp never gets a max below its min.
    /// </summary>
    private void OnToolboxMoveRequested(Vector delta)
    {
        if (_toolboxOverlay == null)
            return;

        var hostWidth = _toolboxHost.Bounds.Width > 0 ? _toolboxHost.Bounds.Width : _mainContentSlot.Bounds.Width;
        var hostHeight = _toolboxHost.Bounds.Height > 0 ? _toolboxHost.Bounds.Height : _mainContentSlot.Bounds.Height;
        var maxLeft = Math.Max(8, hostWidth - _toolboxOverlay.Width - 8);
        var maxTop = Math.Max(8, hostHeight - _toolboxOverlay.Height - 8);

        var left = Math.Clamp(_toolboxPopupLeft + delta.X, 8, maxLeft);
        var top = Math.Clamp(_toolboxPopupTop + delta.Y, 8, maxTop);
        SetToolboxPopupPosition(left, top);
    }

    /// <summary>
    /// Offsets are stored even when no popup exists yet so a later move starts from the same point.
    /// </summary>
    private void SetToolboxPopupPosition(double left, double top)
    {
        _toolboxPopupLeft = left;
        _toolboxPopupTop = top;
        if (_toolboxPopup != null)
        {
            _toolboxPopup.HorizontalOffset = left;
            _toolboxPopup.VerticalOffset = top;
        }
    }

    /// <summary>
    /// Evaluating this property can create the page it returns, because ResolveEditableDiyPage uses
    /// the GetOrCreate methods.
    /// </summary>
    private DiyPage.DiyPage? ActiveDiyPage => ResolveEditableDiyPage(_activeNavKey);

    /// <summary>
    /// Returns the DiyPage that layout edits apply to for a key: the contract page, the lazily
    /// built custom and account pages, the favorite page's right chart column, or the market page's
    /// current DiyPage. Discovery and unknown keys yield null, as does an account page that is not
    /// a DiyPage.
    /// </summary>
    private DiyPage.DiyPage? ResolveEditableDiyPage(string pageKey)
    {
        return pageKey switch
        {
            ContractNavKey => _contractPage,
            CustomNavKey => GetOrCreateCustomPage(),
            AccountNavKey => GetOrCreateAccountPage() as DiyPage.DiyPage,
            FavoriteNavKey => CreateFavoriteRightChartsPage(),
            MarketNavKey => (GetOrCreateMarketPage() as MarketPage)?.CurrentDiyPage,
            _ => null
        };
    }

    private bool CanResetActiveDiyPage()
        => ActiveDiyPage?.CanResetCurrentLayout == true;

    /// <summary>
    /// Only changes from the custom page matter, and only while it is active, since the toolbox
    /// reset state always reflects the active page.
    /// </summary>
    private void OnDiyPageResetCapabilityChanged(object? sender, EventArgs e)
    {
        if (_activeNavKey != CustomNavKey || sender != _customPage)
            return;

        _toolboxOverlay?.SetResetEnabled(CanResetActiveDiyPage());
    }

    /// <summary>
    /// Falls back to the custom page when the active page has none, without switching to it.
    /// </summary>
    private void OnToolboxWidgetClicked(object? sender, string key)
        => (ActiveDiyPage ?? GetOrCreateCustomPage()).SpawnFloatingWidget(key);

    // ---- 拖放工具箱控件到任意 DiyPage 槽位 ----

    private void OnToolboxDragStarted(string widgetKey, PixelPoint screenPt)
    {
        // Starting a drag resets the drop flag, opens the ghost popup and draws the first frame at
        // the start point.
        _toolboxDragWidgetKey = widgetKey;
        _toolboxDragCanDrop = false;
        ActiveDiyPage?.SetToolboxDragReceptorsActive(false);
        OpenDragGhostPopup();
        UpdateToolboxDragVisual(screenPt);
    }

    private void OnToolboxDragDelta(PixelPoint screenPt)
    {
        if (string.IsNullOrEmpty(_toolboxDragWidgetKey)) return;
        UpdateToolboxDragVisual(screenPt);
    }

    /// <summary>
    /// Over the toolbox itself the drop is cancelled but the ghost keeps its available look;
    /// elsewhere the page's dock hint decides between available and no-drop. The preview overlay is
    /// refreshed, and the cursor shows a blocked sign only when the preview's center is blocked.
    /// </summary>
    private void UpdateToolboxDragVisual(PixelPoint screenPt)
    {
        var ghostState = DiyDragGhostState.Available;

        if (IsPointOverToolbox(screenPt))
        {
            _toolboxDragCanDrop = false;
            ActiveDiyPage?.CancelFloatDock();
        }
        else
        {
            _toolboxDragCanDrop = ActiveDiyPage?.UpdateFloatDockHint(screenPt) == true;
            ghostState = _toolboxDragCanDrop ? DiyDragGhostState.Available : DiyDragGhostState.NoDrop;
        }

        UpdateDockPreviewOverlay();

        var blocked = ActiveDiyPage?.CurrentFloatDockPreview?.BlockedCenter == true;
        _toolboxOverlay?.SetDragCursor(blocked ? new Cursor(StandardCursorType.No) : null);

        _dragGhostLayer.ShowAt(
            _toolboxDragWidgetKey,
            DiyWidgetCatalog.GetDisplayName(_toolboxDragWidgetKey),
            screenPt,
            ghostState);
    }

    /// <summary>
    /// Copies and clears the drag state before any early return so the next drag starts clean.
    /// Releasing over the toolbox cancels; otherwise the drop is committed when either the last
    /// hint allowed it or a fresh hint at the release point succeeds.
    /// </summary>
    private void OnToolboxDragCompleted(PixelPoint screenPt)
    {
        var wk = _toolboxDragWidgetKey;
        var canDrop = _toolboxDragCanDrop;
        _toolboxDragWidgetKey = string.Empty;
        _toolboxDragCanDrop = false;
        CloseDragGhostPopup();
        ActiveDiyPage?.SetToolboxDragReceptorsActive(false);
        if (string.IsNullOrEmpty(wk)) return;

        if (IsPointOverToolbox(screenPt))
        {
            ActiveDiyPage?.CancelFloatDock();
            return;
        }

        var page = ActiveDiyPage;
        var hasFloatDockHint = page?.UpdateFloatDockHint(screenPt) == true;
        if (!canDrop && !hasFloatDockHint)
        {
            ActiveDiyPage?.CancelFloatDock();
            return;
        }
        if (page != null)
        {
            page.TryCommitToolboxDrop(wk, screenPt);
            return;
        }
    }

    /// <summary>
    /// Compares the screen point with the overlay's screen corners, edges included; a closed,
    /// hidden or unmeasured toolbox never counts as under the pointer.
    /// </summary>
    private bool IsPointOverToolbox(PixelPoint screenPt)
    {
        if (_toolboxOverlay == null || _toolboxPopup?.IsOpen != true ||
            !_toolboxOverlay.IsVisible || _toolboxOverlay.Bounds.Width <= 0)
            return false;
        var localTopLeft = new Point(0, 0);
        var localBottomRight = new Point(_toolboxOverlay.Bounds.Width, _toolboxOverlay.Bounds.Height);
        var toolboxTopLeft = _toolboxOverlay.PointToScreen(localTopLeft);
        var toolboxBottomRight = _toolboxOverlay.PointToScreen(localBottomRight);
        return screenPt.X >= toolboxTopLeft.X && screenPt.X <= toolboxBottomRight.X &&
               screenPt.Y >= toolboxTopLeft.Y && screenPt.Y <= toolboxBottomRight.Y;
    }

    /// <summary>
    /// Clears the drag state and overlays and cancels any pending dock on the active page.
    /// </summary>
    private void OnToolboxDragCanceled()
    {
        _toolboxDragWidgetKey = string.Empty;
        _toolboxDragCanDrop = false;
        CloseDragGhostPopup();
        ActiveDiyPage?.SetToolboxDragReceptorsActive(false);
        ActiveDiyPage?.CancelFloatDock();
    }

    /// <summary>
    /// Validates the key against the AI widget catalog, switches to the requested or current page,
    /// docks the widget into the target's current tab and saves the layout only when docking
    /// succeeded. Each failure returns false with a message; the switch is recorded in navigation
    /// history.
    /// </summary>
    public bool TryAddWidget(string widgetKey, string? pageKey, out string message)
    {
        message = string.Empty;
        if (string.IsNullOrWhiteSpace(widgetKey) || !AIWidgetCatalog.All.ContainsKey(widgetKey))
        {
            message = string.IsNullOrWhiteSpace(widgetKey)
                ? "组件键名不能为空"
                : $"不支持的 AI 组件: {widgetKey}";
            return false;
        }

        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? _activeNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            return false;
        }

        var target = ResolveEditableDiyPage(targetPageKey);
        if (target == null)
        {
            message = BuildUnsupportedAiLayoutMessage("添加组件");
            return false;
        }

        var added = target.TryDockWidgetToCurrentTab(widgetKey);
        if (!added)
        {
            message = $"添加组件失败: {widgetKey}";
            return false;
        }

        target.SaveLayout();
        message = $"已添加组件 {widgetKey} 到 {targetPageKey}";
        return true;
    }

    /// <summary>
    /// Read-only AI queries use the active page when no key is given and never switch pages; an
    /// unsupported page yields an error JSON instead of null.
    /// </summary>
    public string GetLayoutSnapshot(string? pageKey)
        => ResolveAiLayoutPage(pageKey)?.GetAiLayoutSnapshot()
           ?? BuildUnsupportedAiLayoutJson("读取布局");

    public string GetDisplayedWidgetsSnapshot(string? pageKey)
        => ResolveAiLayoutPage(pageKey)?.GetAiDisplayedWidgetsSnapshot()
           ?? BuildUnsupportedAiLayoutJson("读取展示组件");

    public string CaptureLayoutScreenshot(string? pageKey)
        => ResolveAiLayoutPage(pageKey)?.CaptureAiLayoutScreenshot()
           ?? BuildUnsupportedAiScreenshotJson("截图布局");

    /// <summary>
    /// The template text is forwarded with a null-forgiving operator, so null handling is left to
    /// the page's validator.
    /// </summary>
    public string ValidateLayoutTemplate(string? templateJson, string? pageKey)
        => ResolveAiLayoutPage(pageKey)?.ValidateAiLayoutTemplate(templateJson!)
           ?? BuildUnsupportedAiValidationJson("校验布局模板");

    public string PreviewLayoutTemplate(string? templateJson, string? pageKey, bool replace)
        => ResolveAiLayoutPage(pageKey)?.PreviewAiLayoutTemplate(templateJson!, replace)
           ?? BuildUnsupportedAiValidationJson("预览布局模板");

    /// <summary>
    /// Mutating AI layout commands default to the custom page rather than the active one and switch
    /// to the target first, so the change is visible and recorded in history. Failures before
    /// reaching the page return a fixed JSON with success false.
    /// </summary>
    public bool TryApplyLayoutTemplate(
        string? templateJson,
        string? pageKey,
        bool replace,
        out string message,
        out string resultJson)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null)
        {
            message = BuildUnsupportedAiLayoutMessage("应用布局");
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TryApplyAiLayoutTemplate(templateJson!, replace, out message, out resultJson);
    }

    public bool TryApplyNamedLayoutTemplate(
        string? templateName,
        string? pageKey,
        bool replace,
        out string message,
        out string resultJson)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null)
        {
            message = BuildUnsupportedAiLayoutMessage("应用命名模板");
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TryApplyNamedAiLayoutTemplate(templateName!, replace, out message, out resultJson);
    }

    /// <summary>
    /// Forwards all edit parameters unchanged; the meaning of operation, positions, ratio and
    /// indexes is decided by the page's TryEditAiLayout.
    /// </summary>
    public bool TryEditLayout(
        string? operation,
        string? pageKey,
        string? sourcePanelId,
        int? sourceIndex,
        string? targetPanelId,
        int? targetIndex,
        string? widgetKey,
        string? position,
        double? ratio,
        int? tabIndex,
        out string message,
        out string resultJson,
        string? groupName = null)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null)
        {
            message = BuildUnsupportedAiLayoutMessage("编辑布局");
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TryEditAiLayout(
            operation,
            sourcePanelId,
            sourceIndex,
            targetPanelId,
            targetIndex,
            widgetKey,
            position,
            ratio,
            tabIndex,
            out message,
            out resultJson,
            groupName);
    }

    /// <summary>
    /// Unlike the template commands, chart insertion defaults to the active page.
    /// </summary>
    public bool TryInsertChart(string? pageKey, string? position, string? period, Security? security, out string message)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? _activeNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null)
        {
            message = BuildUnsupportedAiLayoutMessage("插入图表");
            return false;
        }

        return target.TryInsertAiChart(position, period, security, out message);
    }

    /// <summary>
    /// Template listing, saving, renaming, duplicating and deleting are static on DiyPage and do
    /// not depend on which page is shown.
    /// </summary>
    public string ListLayoutTemplates() => DiyPage.DiyPage.ListAiLayoutTemplates();

    public bool TrySaveLayoutTemplate(string? templateName, string? templateJson, out string message, out string resultJson)
        => DiyPage.DiyPage.TrySaveAiLayoutTemplate(templateName!, templateJson!, out message, out resultJson);

    /// <summary>
    /// Saving the current layout as a template is limited to the custom page; other pages return
    /// false after the switch has already happened.
    /// </summary>
    public bool TrySaveLayoutTemplateAs(string? templateName, string? pageKey, out string message, out string resultJson)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null || !target.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面另存为模板";
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TrySaveCurrentAiLayoutTemplateAs(templateName!, out message, out resultJson);
    }

    public bool TrySaveCurrentLayoutTemplate(string? pageKey, out string message, out string resultJson)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null || !target.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面保存当前模板";
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TrySaveCurrentBoundAiTemplate(out message, out resultJson);
    }

    public bool TryRenameLayoutTemplate(string? templateName, string? newTemplateName, out string message, out string resultJson)
        => DiyPage.DiyPage.TryRenameAiLayoutTemplate(templateName!, newTemplateName!, out message, out resultJson);

    public bool TryDuplicateLayoutTemplate(string? templateName, string? newTemplateName, out string message, out string resultJson)
        => DiyPage.DiyPage.TryDuplicateAiLayoutTemplate(templateName!, newTemplateName!, out message, out resultJson);

    public bool TryDeleteLayoutTemplate(string? templateName, out string message, out string resultJson)
        => DiyPage.DiyPage.TryDeleteAiLayoutTemplate(templateName!, out message, out resultJson);

    /// <summary>
    /// Page tab operations are available only on the custom page, checked through IsCustomPage
    /// after switching.
    /// </summary>
    public bool TryRenameLayoutPage(string? pageName, string? pageKey, out string message, out string resultJson)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null || !target.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面重命名页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TryRenameCurrentAiPage(pageName!, out message, out resultJson);
    }

    public bool TryDuplicateLayoutPage(string? pageKey, out string message, out string resultJson)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null || !target.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面复制页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TryDuplicateCurrentAiPage(out message, out resultJson);
    }

    public bool TryCloseLayoutPage(string? pageKey, out string message, out string resultJson)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null || !target.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面关闭页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TryCloseCurrentAiPage(out message, out resultJson);
    }

    public bool TryCloseAllLayoutPages(string? pageKey, out string message, out string resultJson)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey!;
        if (!TrySwitchToPage(targetPageKey))
        {
            message = $"不支持页面 {targetPageKey}";
            resultJson = "{\"success\":false}";
            return false;
        }

        var target = ResolveAiLayoutPage(targetPageKey);
        if (target == null || !target.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面关闭全部页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TryCloseAllAiPages(out message, out resultJson);
    }

    /// <summary>
    /// Undo does not switch pages; it acts on the requested page or, when none is given, the active
    /// one.
    /// </summary>
    public bool TryUndoLayout(string? pageKey, out string message, out string resultJson)
    {
        var target = ResolveAiLayoutPage(pageKey);
        if (target == null)
        {
            message = BuildUnsupportedAiLayoutMessage("撤销布局");
            resultJson = "{\"success\":false}";
            return false;
        }

        return target.TryUndoAiLayout(out message, out resultJson);
    }

    /// <summary>
    /// An unsupported page returns an empty JSON array rather than an error object.
    /// </summary>
    public string GetActiveWidgetsStateJson(string? pageKey)
        => ResolveAiLayoutPage(pageKey)?.GetActiveWidgetsStateJson() ?? "[]";

    public bool TryRouteWidgetConfig(string widgetTypeKey, string configKey, string configValue, string? pageKey, out string message, string? instanceHint = null)
    {
        var target = ResolveAiLayoutPage(pageKey);
        if (target == null)
        {
            message = BuildUnsupportedAiLayoutMessage("配置组件");
            return false;
        }
        return target.TryRouteWidgetConfig(widgetTypeKey, configKey, configValue, out message, instanceHint);
    }

    /// <summary>
    /// Blank keys resolve to the active page; the key is not checked against the supported list
    /// here, so an unknown key simply yields null.
    /// </summary>
    private DiyPage.DiyPage? ResolveAiLayoutPage(string? pageKey)
    {
        var targetPageKey = string.IsNullOrWhiteSpace(pageKey) ? _activeNavKey : pageKey!;
        return ResolveEditableDiyPage(targetPageKey);
    }

    private static string BuildUnsupportedAiLayoutMessage(string action)
        => $"当前只支持在 {AiLayoutSupportedPageDescription} {action}";

    /// <summary>
    /// Three error shapes match what the calling methods otherwise return: an error field for
    /// snapshots, valid false with an errors array for validation and preview, and success false
    /// with an error for screenshots.
    /// </summary>
    private static string BuildUnsupportedAiLayoutJson(string action)
        => JsonHelper.SerializeObjectByModel(new { error = BuildUnsupportedAiLayoutMessage(action) });

    private static string BuildUnsupportedAiValidationJson(string action)
        => JsonHelper.SerializeObjectByModel(new { valid = false, errors = new[] { BuildUnsupportedAiLayoutMessage(action) } });

    private static string BuildUnsupportedAiScreenshotJson(string action)
        => JsonHelper.SerializeObjectByModel(new { success = false, error = BuildUnsupportedAiLayoutMessage(action) });

    /// <summary>
    /// Only pages that implement IDisposable are disposed; others are left as they are.
    /// </summary>
    private static void DisposePageIfNeeded(Control? page)
    {
        (page as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Unsubscribes the watch list before disposing it and saves the right chart layout before
    /// disposing that page, then drops the references so GetOrCreateFavoritePage builds everything
    /// again.
    /// </summary>
    private void DisposeFavoritePage()
    {
        if (_favoritePageContent != null)
        {
            _favoritePageContent.SecuritySelectionChanged -= OnFavoritePageSecuritySelectionChanged;
            _favoritePageContent.Dispose();
            _favoritePageContent = null;
        }

        if (_favoriteRightChartsPage != null)
        {
            _favoriteRightChartsPage.SaveLayout();
            DisposePageIfNeeded(_favoriteRightChartsPage);
            _favoriteRightChartsPage = null;
        }

        DisposePageIfNeeded(_watchListPage);
        _watchListPage = null;
    }

    /// <summary>
    /// The debug flag is checked before each call; callers still build their message strings.
    /// </summary>
    private static void LogSelectionDebug(string message)
    {
        if (!LogHelper.Quote.EnableDebugLog)
            return;

        LogHelper.Quote.LogDebug($"[MainWorkspaceViewSelection] {message}");
    }

    /// <summary>
    /// Invalid securities are shown as a fixed placeholder so log lines never dereference a bad
    /// security.
    /// </summary>
    private static string DescribeSecurity(Security? security)
        => !Security.IsNullOrBad(security) ? security!.Code.ToString() : "<invalid>";

    /// <summary>
    /// Builds a two-column grid: a 57-wide column for the navigation rail, which spans both rows,
    /// and a star column holding the page slot above a footer row of MainFooterHeight. The toolbox
    /// canvas shares the content cell and is added last; its ZIndex of 90 also keeps it above the
    /// page.
    /// </summary>
    private void BuildLayout()
    {
        _mainContentSlot.Child = ResolvePage(_activeNavKey);
        _mainContentSlot.Margin = new Thickness(WorkspaceContentOuterMargin);

        var rightArea = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("57,*"),
            RowDefinitions = new RowDefinitions($"*,{MainFooterHeight}")
        };
        rightArea.SetBackgroundKey(GalvaRiaBrushKeys.SurfacePrimary);

        var leftNavBar = BuildLeftNavBar();
        Grid.SetRowSpan(leftNavBar, 2);
        Grid.SetColumn(leftNavBar, 0);
        rightArea.Children.Add(leftNavBar);

        Grid.SetColumn(_mainContentSlot, 1);
        rightArea.Children.Add(_mainContentSlot);

        var footer = BuildWorkspaceFooter();
        Grid.SetRow(footer, 1);
        Grid.SetColumn(footer, 1);
        rightArea.Children.Add(footer);

        Grid.SetColumn(_toolboxHost, 1);
        rightArea.Children.Add(_toolboxHost);

        Content = rightArea;
    }

    /// <summary>
    /// Footer with the index widget filling the left and the status widget sized to content on the
    /// right, all backgrounds and borders transparent.
    /// </summary>
    private static Control BuildWorkspaceFooter()
    {
        var indexControl = ModuleHost.CreateWidget(WidgetKeys.BottomIndex);
        var statusControl = ModuleHost.CreateWidget(WidgetKeys.FooterStatus);

        indexControl.SetBackgroundKey(GalvaRiaBrushKeys.Transparent);
        indexControl.SetBorderBrushKey(GalvaRiaBrushKeys.Transparent);

        statusControl.SetBackgroundKey(GalvaRiaBrushKeys.Transparent);
        statusControl.SetBorderBrushKey(GalvaRiaBrushKeys.Transparent);
        statusControl.Margin = new Thickness(
            MainFooterStatusLeftMargin,
            0,
            MainFooterStatusRightMargin,
            0);

        var innerFooter = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        innerFooter.Children.Add(indexControl);
        Grid.SetColumn(statusControl, 1);
        innerFooter.Children.Add(statusControl);

        var border = new FxBorder
        {
            BorderThickness = new Thickness(0),
            Child = innerFooter
        }.WithBackgroundKey(GalvaRiaBrushKeys.Transparent);
        border.WithBorderBrushKey(GalvaRiaBrushKeys.Transparent);
        return border;
    }

    /// <summary>
    /// Replaces the contract page with a newly constructed one and moves the selection handler and
    /// search favorite context to it. When the contract page is showing, the slot child is cleared
    /// before the new page is set so the old one is detached first.
    /// </summary>
    public void ResetContractPageLayout()
    {
        _contractPage!.SecuritySelectionChanged -= OnContractPageSecuritySelectionChanged;
        var newPage = CreateContractPage();
        _contractPage = newPage;
        _contractPage.SecuritySelectionChanged += OnContractPageSecuritySelectionChanged;
        _titleSearchController.SetFavoriteContext(newPage);
        if (_activeNavKey == ContractNavKey)
        {
            _mainContentSlot.Child = null;
            _mainContentSlot.Child = newPage;
        }
    }

    /// <summary>
    /// Unsupported keys fail. In record mode, when history declines the entry, nothing is switched
    /// and the result only tells whether that page is already active; otherwise the page is applied
    /// and listeners are notified.
    /// </summary>
    private bool SwitchPage(
        string key,
        NavigationSwitchMode switchMode = NavigationSwitchMode.RecordHistory)
    {
        if (!IsSupportedPageKey(key))
            return false;

        if (switchMode == NavigationSwitchMode.RecordHistory &&
            !_navigationHistory.TryRecordNavigation(key))
        {
            return string.Equals(_activeNavKey, key, StringComparison.Ordinal);
        }

        ApplyPageSwitch(key);
        RaiseNavigationStateChanged();
        return true;
    }

    /// <summary>
    /// Keeps exactly the button for the active key checked, including after back and forward
    /// replays.
    /// </summary>
    private void UpdateNavStyles()
    {
        foreach (var (key, btn) in _navItems)
            btn.IsChecked = key == _activeNavKey;
    }

    /// <summary>
    /// Builds lazy pages on first request; the placeholder is only for keys outside the supported
    /// set.
    /// </summary>
    private Control ResolvePage(string key) =>
        key switch
        {
            ContractNavKey  => _contractPage!,
            FavoriteNavKey  => GetOrCreateFavoritePage(),
            CustomNavKey    => GetOrCreateCustomPage(),
            MarketNavKey    => GetOrCreateMarketPage(),
            AccountNavKey   => GetOrCreateAccountPage(),
            DiscoveryNavKey => GetOrCreateDiscoveryPage(),
            _               => new PlaceholderWidget(key)
        };

    /// <summary>
    /// Stores the key as the last page for the next start, updates buttons and toolbox reset state,
    /// then swaps the slot content. Clearing the child first detaches the old page before the new
    /// one is attached. Afterwards each page gets its refresh: search context for the contract
    /// page, chart preferences for market and favorite, and a trade data run for the account page.
    /// </summary>
    private void ApplyPageSwitch(string key)
    {
        _activeNavKey = key;
        WorkspaceStateManager.LastNavPageKey = key;
        UpdateNavStyles();
        _toolboxOverlay?.SetResetEnabled(CanResetActiveDiyPage());
        _mainContentSlot.Child = null;
        var page = ResolvePage(key);
        _mainContentSlot.Child = page;

        if (key == ContractNavKey)
        {
            _titleSearchController.SetFavoriteContext(_contractPage);
            return;
        }

        if (page is MarketPage marketPage)
        {
            marketPage.RefreshQuoteRightChartPreferences();
            return;
        }

        if (key == FavoriteNavKey)
        {
            RefreshVisibleWidgetPreferences(page);
            return;
        }

        if (key == AccountNavKey)
            QueueTradeDataInitialization();
    }

    /// <summary>
    /// Walks the page's visual descendants so every visible chart implementing
    /// IChartPreferenceRefreshable reloads its preferences.
    /// </summary>
    private static void RefreshVisibleWidgetPreferences(Control page)
    {
        foreach (var widget in page.GetVisualDescendants().OfType<IChartPreferenceRefreshable>())
            widget.RefreshChartPreferences();
    }

    /// <summary>
    /// Static because it runs in a field initializer before the constructor body.
    /// </summary>
    private static string ResolveInitialNavKey()
    {
        var storedNavKey = WorkspaceStateManager.LastNavPageKey;
        if (string.IsNullOrEmpty(storedNavKey) || !IsSupportedPageKey(storedNavKey))
            return FavoriteNavKey;
        return storedNavKey;
    }

    /// <summary>
    /// Exact, case-sensitive comparison; TrySwitchToPage is the case-insensitive entry point.
    /// </summary>
    private static bool IsSupportedPageKey(string key) =>
        key == FavoriteNavKey ||
        key == ContractNavKey ||
        key == MarketNavKey ||
        key == CustomNavKey ||
        key == AccountNavKey ||
        key == DiscoveryNavKey;

    private void RaiseNavigationStateChanged()
        => NavigationStateChanged?.Invoke(_navigationHistory.State);

    internal MainPageNavigationState NavigationState => _navigationHistory.State;

    /// <summary>
    /// Options carry the contract layout validator; the default layout comes from the workspace
    /// file when valid, else from code.
    /// </summary>
    private static DiyPage.DiyPage CreateContractPage()
    {
        return new DiyPage.DiyPage(ContractPageOptions, CreateContractDefaultLayout());
    }

    /// <summary>
    /// Records the new current security and forwards it to subscribers; a subscriber exception is
    /// logged so it does not propagate back into the contract page.
    /// </summary>
    private void OnContractPageSecuritySelectionChanged(Security? security)
    {
        if (Security.IsNullOrBad(security))
            return;

        _currentSecurity = security!;
        try
        {
            SecuritySelectionChanged?.Invoke(security!);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MainWorkspaceView] Security selection subscriber failed: security={security}, error={ex}");
        }
    }

    /// <summary>
    /// Three columns: the watch list at 0.74 star, a 4-wide splitter in an Auto column and the
    /// right charts at 0.26 star. For 1000 pixels of width, the splitter takes 4 and the remaining
    /// 996 split into about 737 and 259.
    /// </summary>
    private Control CreateFavoritePageLayout(FavoritePage favoritePage)
    {
        var layout = new FxGrid();
        layout.ColumnDefinitions.Add(new ColumnDefinition(FavoriteLeftColumnRatio, GridUnitType.Star));
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.ColumnDefinitions.Add(new ColumnDefinition(0.26d, GridUnitType.Star));

        Grid.SetColumn(favoritePage, 0);
        layout.Children.Add(favoritePage);

        var splitter = new FxGridSplitter
        {
            Width = FavoriteContentSplitterSize,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Columns
        };
        splitter.SetBackgroundKey(GalvaRiaBrushKeys.Transparent);
        Grid.SetColumn(splitter, 1);
        layout.Children.Add(splitter);

        var rightCharts = CreateFavoriteRightChartsPage();
        Grid.SetColumn(rightCharts, 2);
        layout.Children.Add(rightCharts);
        return layout;
    }

    /// <summary>
    /// Created once and reused; the layout validator lets it discard stored layouts that lack the
    /// two expected charts.
    /// </summary>
    private DiyPage.DiyPage CreateFavoriteRightChartsPage()
    {
        if (_favoriteRightChartsPage != null)
            return _favoriteRightChartsPage;

        var options = DiyPageOptions.CreateContractPage(FavoriteRightChartsStorageKey);
        options.ValidateLoadedLayout = IsFavoriteRightChartsLayoutValid;
        _favoriteRightChartsPage = new DiyPage.DiyPage(options, BuildFavoriteRightChartsDefaultLayout());
        return _favoriteRightChartsPage;
    }

    /// <summary>
    /// Two combo chart tabs stacked half and half: the trend chart on top and the daily candle
    /// chart below, each with its own preference scope.
    /// </summary>
    private static DiyLayoutNode BuildFavoriteRightChartsDefaultLayout()
    {
        var topPanel = DiyLayoutNode.CreateContainer(WidgetKeys.ComboChart, "图表");
        ApplyFavoriteRightChartConfig(topPanel.Tabs[0], QuoteRightTrendChartScopeId, Periods.trend.Key);

        var bottomPanel = DiyLayoutNode.CreateContainer(WidgetKeys.ComboChart, "图表");
        ApplyFavoriteRightChartConfig(bottomPanel.Tabs[0], QuoteRightCandleChartScopeId, Periods.day.Key);

        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            topPanel,
            bottomPanel,
            0.5);
    }

    /// <summary>
    /// Runs as the load validator and rewrites legacy quote-right chart tabs in place before
    /// checking them. The layout is accepted only when it holds both a trend tab and a daily tab
    /// with the expected scopes and periods and no container is left without tabs.
    /// </summary>
    private static bool IsFavoriteRightChartsLayoutValid(DiyLayoutNode? root)
    {
        if (root == null)
            return false;

        var containers = root.EnumerateContainers().ToList();
        var hasTrendChart = false;
        var hasCandleChart = false;

        foreach (var tab in containers.SelectMany(container => container.Tabs))
        {
            NormalizeLegacyQuoteRightChartTab(tab);
            if (IsFavoriteRightChartTabCurrent(tab, QuoteRightTrendChartScopeId, Periods.trend.Key))
            {
                hasTrendChart = true;
                continue;
            }

            if (IsFavoriteRightChartTabCurrent(tab, QuoteRightCandleChartScopeId, Periods.day.Key))
            {
                hasCandleChart = true;
            }
        }

        var hasEmptyContainer = containers.Any(container => container.Tabs.Count == 0);
        return hasTrendChart && hasCandleChart && !hasEmptyContainer;
    }

    /// <summary>
    /// The widget key and period compare case-insensitively, while the title and scope id must
    /// match exactly; a tab whose config cannot be read fails.
    /// </summary>
    private static bool IsFavoriteRightChartTabCurrent(
        DiyPanelTabEntry tab,
        string expectedScopeId,
        string expectedInitialPeriodKey)
    {
        if (!string.Equals(tab.WidgetKey, WidgetKeys.ComboChart, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(tab.Title, "图表", StringComparison.Ordinal) ||
            !TryReadComboChartConfig(tab.WidgetConfigJson, out var config))
        {
            return false;
        }

        return string.Equals(config?.PreferenceScopeId, expectedScopeId, StringComparison.Ordinal) &&
               string.Equals(config?.InitialPeriodKey, expectedInitialPeriodKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank input, invalid JSON or a null result all return false, with config left null in the
    /// first and last cases.
    /// </summary>
    private static bool TryReadComboChartConfig(string? widgetConfigJson, out ComboChartWidgetConfig? config)
    {
        config = null;
        if (string.IsNullOrWhiteSpace(widgetConfigJson))
            return false;

        try
        {
            config = JsonHelper.DeserializeObjectByString<ComboChartWidgetConfig>(widgetConfigJson);
            return config != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Replaces the tab's whole config with a new one, so other fields such as UiState are dropped;
    /// the title is left unchanged.
    /// </summary>
    private static void ApplyFavoriteRightChartConfig(
        DiyPanelTabEntry tab,
        string scopeId,
        string initialPeriodKey)
    {
        tab.WidgetKey = WidgetKeys.ComboChart;
        tab.WidgetConfigJson = JsonHelper.SerializeObjectByModel(new ComboChartWidgetConfig
        {
            PreferenceScopeId = scopeId,
            DoubleClickNavigateToContractEnabled = true,
            InitialPeriodKey = initialPeriodKey
        });
    }

    /// <summary>
    /// Legacy tabs keep their title, so after rewriting they still count as current only if that
    /// title already matches the one IsFavoriteRightChartTabCurrent checks.
    /// </summary>
    private static void NormalizeLegacyQuoteRightChartTab(DiyPanelTabEntry tab)
    {
        if (string.Equals(tab.WidgetKey, WidgetKeys.QuoteRightTrendChart, StringComparison.OrdinalIgnoreCase))
        {
            ApplyFavoriteRightChartConfig(tab, QuoteRightTrendChartScopeId, Periods.trend.Key);
            return;
        }

        if (string.Equals(tab.WidgetKey, WidgetKeys.QuoteRightCandleChart, StringComparison.OrdinalIgnoreCase))
        {
            ApplyFavoriteRightChartConfig(tab, QuoteRightCandleChartScopeId, Periods.day.Key);
        }
    }

    private void OnFavoritePageSecuritySelectionChanged(
        object? sender,
        SecuritySelectionChangedEventArgs e)
        => ApplySecurityToFavoriteRightCharts(e.Security);

    /// <summary>
    /// Creates the right chart page if needed, so selections made before it is shown still reach
    /// it.
    /// </summary>
    private void ApplySecurityToFavoriteRightCharts(Security? security)
    {
        if (Security.IsNullOrBad(security))
            return;

        CreateFavoriteRightChartsPage().ApplySecuritySelection(security!);
    }

    private static DiyPageOptions CreateContractPageOptions()
    {
        var options = DiyPageOptions.CreateContractPage("futures_contract");
        options.ValidateLoadedLayout = IsContractLayoutValid;
        return options;
    }

    /// <summary>
    /// The security search button is shown only on panels whose widget is the contract control.
    /// </summary>
    private static DiyPageOptions CreateAccountPageOptions()
    {
        var options = DiyPageOptions.CreateContractPage(AccountPageStorageKey);
        options.ValidateLoadedLayout = NormalizeAndValidateAccountLayout;
        options.ShowSecuritySearchButton = true;
        options.ShouldShowSecuritySearchButton = node =>
            string.Equals(node?.WidgetKey, TradeWidgetKeys.ContractControl, StringComparison.OrdinalIgnoreCase);
        return options;
    }

    /// <summary>
    /// Rewrites old candle chart tabs in place into combo charts with the daily period and a fixed
    /// title, then requires an account overview, an order panel and a combo chart with that title.
    /// A null root or a missing required tab makes the stored layout invalid.
    /// </summary>
    private static bool NormalizeAndValidateAccountLayout(DiyLayoutNode? root)
    {
        if (root == null)
            return false;

        var tabs = root.EnumerateContainers()
            .SelectMany(container => container.Tabs)
            .ToList();

        var hasOldChart = false;
        foreach (var tab in tabs)
        {
            if (!string.Equals(tab.WidgetKey, WidgetKeys.CandleChart, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(tab.WidgetKey, WidgetKeys.QuoteRightCandleChart, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            tab.WidgetKey = WidgetKeys.ComboChart;
            tab.Title = "图表";
            tab.RuntimeTitle = "图表";
            tab.WidgetConfigJson = JsonHelper.SerializeObjectByModel(new ComboChartWidgetConfig
            {
                DoubleClickNavigateToContractEnabled = true,
                InitialPeriodKey = Periods.day.Key
            });
            hasOldChart = true;
        }

        var hasOverview = tabs.Any(tab => string.Equals(tab.WidgetKey, TradeWidgetKeys.AccountOverview, StringComparison.OrdinalIgnoreCase));
        var hasOrder = tabs.Any(tab => string.Equals(tab.WidgetKey, WidgetKeys.FuturesMainInvest, StringComparison.OrdinalIgnoreCase));
        var hasCombo = tabs.Any(tab =>
            string.Equals(tab.WidgetKey, WidgetKeys.ComboChart, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(tab.Title, "图表", StringComparison.Ordinal));
        if (!hasOverview || !hasOrder || !hasCombo)
            return false;

        var oldChartsRemain = tabs.Any(tab =>
            string.Equals(tab.WidgetKey, WidgetKeys.CandleChart, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(tab.WidgetKey, WidgetKeys.QuoteRightCandleChart, StringComparison.OrdinalIgnoreCase));
        return !oldChartsRemain || hasOldChart;
    }

    /// <summary>
    /// Accepts a stored contract layout only when it has no legacy quote-right charts, a combo
    /// chart container whose tabs include chart, option chain and F10 in that order, and a news
    /// container with its five tabs in order. Option chain tabs get their config rewritten in
    /// place, and those tabs may not appear outside their own container.
    /// </summary>
    private static bool IsContractLayoutValid(DiyLayoutNode? root)
    {
        if (root == null)
            return false;

        var containers = root.EnumerateContainers().ToList();
        var tabs = containers.SelectMany(node => node.Tabs).ToList();
        if (tabs.Any(tab =>
                tab.WidgetKey == WidgetKeys.QuoteRightTrendChart ||
                tab.WidgetKey == WidgetKeys.QuoteRightCandleChart))
        {
            return false;
        }

        // The first container holding each anchor widget is taken; later duplicates are caught by
        // the other-container checks below.
        var chartContainer = containers.FirstOrDefault(node => node.Tabs.Any(tab =>
            tab.WidgetKey == WidgetKeys.ComboChart));
        var bottomContainer = containers.FirstOrDefault(node => node.Tabs.Any(tab =>
            tab.WidgetKey == WidgetKeys.News));
        if (chartContainer == null || bottomContainer == null)
            return false;

        var chartOrderValid = HasTabsInOrder(
            chartContainer,
            WidgetKeys.ComboChart,
            WidgetKeys.OptionTQuote,
            WidgetKeys.FuturesF10);
        var bottomOrderValid = HasTabsInOrder(
            bottomContainer,
            WidgetKeys.News,
            WidgetKeys.PositionAnalysis,
            WidgetKeys.RelatedContractGrid,
            WidgetKeys.OverseasContractGrid,
            WidgetKeys.FuturesProductChains,
            WidgetKeys.Community);
        if (!chartOrderValid || !bottomOrderValid)
            return false;

        foreach (var tab in tabs.Where(tab =>
                     tab.WidgetKey == WidgetKeys.OptionTQuote))
        {
            tab.WidgetConfigJson = CreateContractOptionTWidgetConfigJson();
        }

        var chartTabsInOtherContainers = containers.Any(node =>
            !ReferenceEquals(node, chartContainer) &&
            node.Tabs.Any(tab =>
                tab.WidgetKey == WidgetKeys.OptionTQuote ||
                tab.WidgetKey == WidgetKeys.FuturesF10));
        var bottomTabsInOtherContainers = containers.Any(node =>
            !ReferenceEquals(node, bottomContainer) &&
            node.Tabs.Any(tab =>
                tab.WidgetKey == WidgetKeys.PositionAnalysis ||
                tab.WidgetKey == WidgetKeys.RelatedContractGrid ||
                tab.WidgetKey == WidgetKeys.OverseasContractGrid ||
                tab.WidgetKey == WidgetKeys.FuturesProductChains ||
                tab.WidgetKey == WidgetKeys.Community));
        return !chartTabsInOtherContainers && !bottomTabsInOtherContainers;
    }

    /// <summary>
    /// Searches each key after the previous match, so extra tabs in between are allowed but order
    /// is not. For tabs [ComboChart, OptionTQuote, News, FuturesF10] and keys ComboChart,
    /// OptionTQuote, FuturesF10, matches are found at 0, 1 and 3 and the result is true; reversing
    /// two keys returns false.
    /// </summary>
    private static bool HasTabsInOrder(DiyLayoutNode container, params string[] widgetKeys)
    {
        var lastIndex = 0;
        foreach (var widgetKey in widgetKeys)
        {
            var index = container.Tabs.FindIndex(lastIndex, tab =>
                string.Equals(tab.WidgetKey, widgetKey, StringComparison.Ordinal));
            if (index < 0)
                return false;

            lastIndex = index + 1;
        }

        return true;
    }

    private static DiyLayoutNode CreateContractDefaultLayout()
        => TryLoadWorkspaceContractDefaultLayout() ?? BuildContractDefaultLayout();

    /// <summary>
    /// Uses only the first decoded tab's root; a missing file returns null quietly, while an
    /// invalid layout or any read or decode exception is logged as a warning before falling back.
    /// </summary>
    private static DiyLayoutNode? TryLoadWorkspaceContractDefaultLayout()
    {
        try
        {
            var defaultLayoutPath = AppPaths.GetFuturesContractDefaultLayoutPath();
            if (!File.Exists(defaultLayoutPath))
                return null;

            var tabs = DiyLayoutPersistenceCodec.DecodeTabs(File.ReadAllText(defaultLayoutPath));
            var root = tabs.Count > 0 ? tabs[0].Root : null;
            if (root == null || !IsContractLayoutValid(root))
            {
                LogHelper.Quote.LogWarn("[MainWorkspaceView] 内置合约页默认布局无效，已回退代码默认布局。");
                return null;
            }

            return root;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("[MainWorkspaceView] 读取 workspace 合约页默认布局失败，已回退代码默认布局: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Its reset and blank-template events are unsubscribed in the detach handler before the page
    /// is disposed.
    /// </summary>
    private DiyPage.DiyPage GetOrCreateCustomPage()
    {
        if (_customPage == null)
        {
            _customPage = new DiyPage.DiyPage(CustomPageOptions);
            _customPage.ResetCapabilityChanged += OnDiyPageResetCapabilityChanged;
            _customPage.BlankTemplateApplied += OnCustomPageBlankTemplateApplied;
        }
        return _customPage;
    }

    /// <summary>
    /// Posted at background priority so the toolbox opens after the current work has finished;
    /// toggleIfOpen false keeps an already open toolbox from being closed.
    /// </summary>
    private void OnCustomPageBlankTemplateApplied(object? sender, EventArgs e)
    {
        if (sender != _customPage)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            OpenCustomPageToolbox(TopLevel.GetTopLevel(this) as Window, toggleIfOpen: false);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// The wrapper layout, not the inner FavoritePage, decides whether the page exists; both are
    /// created together.
    /// </summary>
    private Control GetOrCreateFavoritePage()
    {
        if (_watchListPage == null)
        {
            _favoritePageContent = new FavoritePage();
            _favoritePageContent.SecuritySelectionChanged += OnFavoritePageSecuritySelectionChanged;
            _watchListPage = CreateFavoritePageLayout(_favoritePageContent);
        }
        return _watchListPage;
    }

    private Control GetOrCreateAccountPage()
    {
        if (_tradeMainPage == null)
        {
            _tradeMainPage = new DiyPage.DiyPage(AccountPageOptions, BuildAccountDefaultLayout());
        }
        return _tradeMainPage;
    }

    private Control GetOrCreateMarketPage()
    {
        if (_marketPage == null)
            _marketPage = new MarketPage();
        return _marketPage;
    }

    private Control GetOrCreateDiscoveryPage()
    {
        if (_discoveryPage == null)
            _discoveryPage = new DiscoveryPage();
        return _discoveryPage;
    }

    // ------------------------------------------------------------------ 默认布局

    private static DiyLayoutNode BuildContractDefaultLayout()
    {
        // 左侧：自选列表
        var leftPanel = DiyLayoutNode.CreateContainer(WidgetKeys.FutureQuotationPageLeftItem, "自选列表");
        // Minimum content width of the watch list panel.
        leftPanel.MinPanelContentWidth = 152d;

        // 中部面板第一个：合约图表
        var chartPanel = DiyLayoutNode.CreateContainer(WidgetKeys.ComboChart, "图表");
        chartPanel.Tabs.Add(new DiyPanelTabEntry(WidgetKeys.OptionTQuote, "期权链")
        {
            WidgetConfigJson = CreateContractOptionTWidgetConfigJson()
        });
        chartPanel.Tabs.Add(new DiyPanelTabEntry(WidgetKeys.FuturesF10, "F10"));
        // 中部面板第二个：集成资讯（含多 Tab）
        var newsPanel = DiyLayoutNode.CreateContainer(WidgetKeys.News, "资讯");
        newsPanel.Tabs.Add(new DiyPanelTabEntry(WidgetKeys.PositionAnalysis, "持仓分析"));
        newsPanel.Tabs.Add(new DiyPanelTabEntry(WidgetKeys.RelatedContractGrid, "相关合约"));
        newsPanel.Tabs.Add(new DiyPanelTabEntry(WidgetKeys.OverseasContractGrid, "外盘合约"));
        newsPanel.Tabs.Add(new DiyPanelTabEntry(WidgetKeys.FuturesProductChains, "关联品种"));
        newsPanel.Tabs.Add(new DiyPanelTabEntry(WidgetKeys.Community, "社区"));

        // Chart and news panels share the center column, the chart taking the 0.68 share.
        var topSplit = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            chartPanel,
            newsPanel,
            0.68);

        // 右侧：盘口
        var bidAskBoardPanel = DiyLayoutNode.CreateContainer(WidgetKeys.SecurityHeader, "盘口");
        var orderBookPanel = DiyLayoutNode.CreateContainer(WidgetKeys.FuturesBidAskBoard, "买卖盘");
        var tradeHistoryPanel = DiyLayoutNode.CreateContainer(WidgetKeys.TradingHistory, "成交明细");
        var orderPanel = DiyLayoutNode.CreateContainer(WidgetKeys.FuturesMainInvest, "交易下单");

        var quoteToolsSplit = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            orderBookPanel,
            tradeHistoryPanel,
            0.5);

        var rightUpperSplit = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            quoteToolsSplit,
            orderPanel,
            0.73);

        // The right column stacks the header over the order book, trade history and order entry,
        // nested as splits with shares of 0.12, 0.73 and 0.5.
        var rightSplit = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            bidAskBoardPanel,
            rightUpperSplit,
            0.12);

        // 中/右区横向两栏分组
        var mainSplit = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            topSplit,
            rightSplit,
            0.616);

        // 外层：左侧自选栏 + 中/右内容
        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            leftPanel,
            mainSplit,
            ContractPageLeftColumnRatio);
    }

    /// <summary>
    /// Option chain tabs act as secondary sync targets: a row double-click emits a selection,
    /// nothing is selected on load, and a fixed text is shown when the linked security has no
    /// options.
    /// </summary>
    private static string CreateContractOptionTWidgetConfigJson()
        => GalvaRia.Util.JsonHelper.SerializeObjectByModel(new GalvaRia.Interface.Selection.OptionTQuoteWidgetConfig
        {
            SelectionRole = GalvaRia.Interface.Selection.SecuritySelectionRole.SecondarySync,
            RowDoubleClickBehavior = GalvaRia.Interface.Selection.GridRowActivateBehavior.EmitSelection,
            AutoSelectOnLoad = false,
            LinkedSecurityNoOptionText = "该品种暂无对应期权"
        });

    /// <summary>
    /// Builds a left column of account overview, order entry and chart, and a right column of
    /// positions over two tabbed panels. The left column ratios come from the design heights: total
    /// 175 + 271 + 310 + 4 = 760, so the overview gets 175 / 760 ≈ 0.230, and the order panel gets
    /// 271 / (271 + 310) ≈ 0.466 of the remaining split.
    /// </summary>
    private static DiyLayoutNode BuildAccountDefaultLayout()
    {
        var accountOverviewPanel = DiyLayoutNode.CreateContainer(TradeWidgetKeys.AccountOverview, "账户总览");
        var orderPanel = DiyLayoutNode.CreateContainer(WidgetKeys.FuturesMainInvest, "交易下单");
        var chartPanel = DiyLayoutNode.CreateContainer(WidgetKeys.ComboChart, "图表");
        chartPanel.Tabs[0].WidgetConfigJson = JsonHelper.SerializeObjectByModel(new ComboChartWidgetConfig
        {
            DoubleClickNavigateToContractEnabled = true,
            InitialPeriodKey = Periods.day.Key
        });

        var leftColumnDesignHeight = AccountOverviewDesignHeight + OrderPanelDesignHeight +
                                     AccountCandleChartDesignHeight + AccountPageVerticalSplitterThickness;
        var accountTopRatio = AccountOverviewDesignHeight / leftColumnDesignHeight;
        var leftLowerDesignHeight = OrderPanelDesignHeight + AccountCandleChartDesignHeight;
        var orderRatio = OrderPanelDesignHeight / leftLowerDesignHeight;

        var leftLowerSplit = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            orderPanel,
            chartPanel,
            orderRatio);

        var leftSplit = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            accountOverviewPanel,
            leftLowerSplit,
            accountTopRatio);

        var rightTopPanel = DiyLayoutNode.CreateContainer(TradeWidgetKeys.QryPositionInfo, "持仓");

        var rightBottomPanel = CreateTabs(
            (TradeWidgetKeys.QryOrderInfo, "委托"),
            (TradeWidgetKeys.QryExecOrder, "行权"),
            (TradeWidgetKeys.QryTradeInfo, "成交"));

        var rightMiddlePanel = CreateTabs(
            (TradeWidgetKeys.AssetControl, "资金"),
            (TradeWidgetKeys.ContractControl, "合约"));

        var rightLowerSplit = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            rightBottomPanel,
            rightMiddlePanel,
            0.48d);

        var rightSplit = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            rightTopPanel,
            rightLowerSplit,
            0.36d);

        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            leftSplit,
            rightSplit,
            AccountPageLeftColumnRatio);
    }

    /// <summary>
    /// Builds one container with a generic title and appends a tab for each pair in the given
    /// order.
    /// </summary>
    private static DiyLayoutNode CreateTabs(params (string widgetKey, string title)[] tabs)
    {
        var container = DiyLayoutNode.CreateContainer(null, "面板");
        foreach (var (widgetKey, title) in tabs)
            container.Tabs.Add(new DiyPanelTabEntry(widgetKey, title));

        return container;
    }

    /// <summary>
    /// Starts a new run only when none exists or the previous one has completed, so calls from the
    /// constructor and from account page switches never overlap.
    /// </summary>
    private static void QueueTradeDataInitialization()
    {
        lock (TradeDataInitTaskLock)
        {
            var initTask = _tradeDataInitTask;
            if (initTask is { IsCompleted: false })
                return;

            _tradeDataInitTask = Task.Run(EnsureTradeDataInitializedAsync);
        }
    }

    /// <summary>
    /// Loads varieties, companies and trade contracts in turn, skipping stages whose flag is
    /// already set. Every exception is swallowed, leaving that flag false so the next queued run
    /// retries it; the varieties flag also stays false when the init call returns false.
    /// </summary>
    private static async Task EnsureTradeDataInitializedAsync()
    {
        if (!_tradeVarietiesLoaded)
        {
            try
            {
                _tradeVarietiesLoaded = await VarietyManager.InitVariety().ConfigureAwait(false);
            }
            catch
            {
                // ignored
            }
        }

        if (!_tradeCompaniesLoaded)
        {
            try
            {
                await QuerySupport.InitCompany().ConfigureAwait(false);
                _tradeCompaniesLoaded = true;
            }
            catch
            {
                // ignored
            }
        }

        // The code file is downloaded before contract infos are built from quotes, and the flag is
        // set only when both calls succeed.
        if (!_tradeContractsLoaded)
        {
            try
            {
                await CodeDBManager.DownloadCodeFile().ConfigureAwait(false);
                await QuerySupport.InitTradeContractInfosByQuotesAsync(true, true, true).ConfigureAwait(false);
                _tradeContractsLoaded = true;
            }
            catch
            {
                // ignored
            }
        }
    }

    // ------------------------------------------------------------------ 左侧图标导航栏

    private Control BuildLeftNavBar()
    {
        var border = new FxBorder { Width = 56 };
        border.SetBackgroundKey(GalvaRiaBrushKeys.SurfacePrimary);
        var rootGrid = new FxGrid();
        rootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
        rootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var sp = new FxStackPanel
        {
            Orientation            = Orientation.Vertical,
            VerticalAlignment      = VerticalAlignment.Top,
        };
        ApplyLeftNavBarMetrics(sp);

        sp.Children.Add(BuildNavItem(FigmaIconKeys.CommonStar24,     FavoriteNavKey,  FavoriteNavKey));
        sp.Children.Add(BuildNavItem(FigmaIconKeys.CommonFile24,     ContractNavKey,  ContractNavKey));
        sp.Children.Add(BuildNavItem(FigmaIconKeys.CommonLineChart24, MarketNavKey,   MarketNavKey));
        sp.Children.Add(BuildNavItem(FigmaIconKeys.CommonViewGrid24, CustomNavKey,   CustomNavKey));
        sp.Children.Add(BuildNavItem(FigmaIconKeys.CommonUser24,     "交易",        AccountNavKey));
        sp.Children.Add(BuildNavItem(FigmaIconKeys.CommonCompass24,  DiscoveryNavKey, DiscoveryNavKey));

        var sp2 = BuildLeftNavBottomActions();

        rootGrid.Children.Add(sp);
        rootGrid.Children.Add(sp2);
        Grid.SetRow(sp2, 1);
        border.Child = rootGrid;
        return border;
    }

    private static void ApplyLeftNavBarMetrics(StackPanel stackPanel)
    {
        stackPanel.Margin = new Thickness(
            4,
            LeftNavigationTopMargin,
            4,
            0);
        stackPanel.SetSpacingMetric(ComponentMetricKeys.MarginLg);
    }

    private StackPanel BuildLeftNavBottomActions()
    {
        var sp2 = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        ApplyLeftNavBottomActionMetrics(sp2);

        sp2.Children.Add(BuildLeftNavBottomIconButton(FigmaIconKeys.CommonFeedback24, () => OpenUserFeedbackAction?.Invoke(), "意见反馈"));
        sp2.Children.Add(BuildLeftNavBottomIconButton(FigmaIconKeys.CommonSetting24, OpenSystemSettingsWindow, "设置"));
        return sp2;
    }

    /// <summary>
    /// Re-evaluates the bottom margin whenever the PaddingMd theme token changes, since a plain
    /// assignment would keep the first value.
    /// </summary>
    private static void ApplyLeftNavBottomActionMetrics(StackPanel stackPanel)
    {
        stackPanel.BindThemeTokens(() =>
        {
            var verticalMargin = ThemeMetricExtension.EvaluateMetricExpression(
                ComponentMetricKeys.PaddingMd);
            stackPanel.Margin = new Thickness(
                4,
                0,
                4,
                verticalMargin);
        }, ComponentMetricKeys.PaddingMd);
        stackPanel.SetSpacingMetric(ComponentMetricKeys.MarginSm);
    }

    /// <summary>
    /// The click handler is attached only when an action is given; a tooltip also becomes the
    /// button's automation name.
    /// </summary>
    private static Control BuildLeftNavBottomIconButton(string iconKey, Action? onClick = null, string? toolTip = null)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            IconKey = iconKey,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        if (onClick != null)
            button.Click += (_, _) => onClick();

        if (!string.IsNullOrWhiteSpace(toolTip))
        {
            ToolTip.SetTip(button, toolTip);
            button.SetControl(toolTip, toolTip, AutomationControlType.Button);
        }

        return button;
    }

    /// <summary>
    /// Keeps a single settings window: a visible one is activated instead of opening another. The
    /// reset callback is detached and the field cleared when it closes, and a failure to open is
    /// logged with the field cleared.
    /// </summary>
    private void OpenSystemSettingsWindow()
    {
        if (_systemSettingsWindow is { IsVisible: true })
        {
            _systemSettingsWindow.Activate();
            return;
        }

        try
        {
            _systemSettingsWindow = new SystemSettingsWindow();
            _systemSettingsWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ((SystemSettingsWindow)_systemSettingsWindow).ContractPageLayoutResetRequested = ResetContractPageLayout;
            _systemSettingsWindow.Closed += (_, _) =>
            {
                ((SystemSettingsWindow)_systemSettingsWindow!).ContractPageLayoutResetRequested = null;
                _systemSettingsWindow = null;
            };

            ((GalvaRiaWindow)_systemSettingsWindow).ShowDetachedModeless(this);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MainWorkspaceView] Open system settings failed: {ex}");
            _systemSettingsWindow = null;
        }
    }

    /// <summary>
    /// Registers each button with its key for UpdateNavStyles. Clicking the active page's button
    /// checks it again, since a toggle click would otherwise uncheck it; any other click reports
    /// the action and switches page with history.
    /// </summary>
    private Control BuildNavItem(string iconKey, string label, string key)
    {
        var button = new FxToggleButton
        {
            Variant         = FxToggleButtonVariant.SideNavMenu,
            Content         = label,
            IconKey         = iconKey,
            ActiveIconKey   = iconKey,
            IsChecked       = key == _activeNavKey,
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor          = new Cursor(StandardCursorType.Hand)
        };
        _navItems.Add((key, button));

        button.Click += (_, _) =>
        {
            if (string.Equals(_activeNavKey, key, StringComparison.Ordinal))
            {
                button.IsChecked = true;
                return;
            }

            Cbas.ReportAction(MainNavigationCbasPageName, "切换页面", key);
            SwitchPage(key);
        };

        return button;
    }

    /// <summary>
    /// Fallback content showing the given title centered on a secondary surface.
    /// </summary>
    private sealed class PlaceholderWidget : Border
    {
        public PlaceholderWidget(string title)
        {
            this.BindBackgroundBrush(GalvaRiaBrushKeys.SurfaceSecondary);

            var textBlock = new FxTextBlock
            {
                Text              = $"{title}页面待实现",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            textBlock.BindForegroundBrush(GalvaRiaBrushKeys.TextSecondary);
            Child = textBlock;
        }
    }
}
