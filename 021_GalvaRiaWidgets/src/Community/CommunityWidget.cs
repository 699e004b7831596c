/*
 * Hosts community web pages for the current security in embedded browser views, one view per tab,
 * stacked in a single grid so that only the active one is visible. Setting the security rebuilds
 * every tab's URL, switches between a two-tab layout and a single stock-forum layout, and
 * navigates or refreshes any browser already created. Browsers are created only when their tab is
 * first selected, and each hidden one holds a native focus suppression token. Theme changes are
 * pushed into loaded browsers. After the widget becomes visible again, a pending state and a
 * version counter drive a deferred re-navigation of the active tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.CompositeControl.Community;
using GalvaRia.Http;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Community;

public sealed class CommunityWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
    /// <summary>
    /// Tabs shown for securities that do not use the stock forum; index 0 is the default selection
    /// after every layout switch.
    /// </summary>
    private static readonly CommunityTabDefinition[] TabDefinitions =
    {
        new("全部", CommunityTabKind.All),
        new("画线", CommunityTabKind.DrawLine)
    };

    /// <summary>
    /// Kept as one shared instance so its tab state is created once, and so the single-element
    /// array below can be swapped into the tab bar and compared by reference in ApplyTabLayout.
    /// </summary>
    private static readonly CommunityTabDefinition StockForumDefinition =
        new("股吧", CommunityTabKind.StockForum);

    private static readonly CommunityTabDefinition[] StockForumTabDefinitions =
    {
        StockForumDefinition
    };

    /// <summary>
    /// Static fields are initialized before any instance exists, so TabDefinitions is already set
    /// when this initializer binds it as the ItemsSource.
    /// </summary>
    private readonly FxOverflowTabBar _tabBar = CreateCommunityTabBar();
    private readonly FxBorder _contentHost = new();
    private readonly Grid _browserHost = new();
    /// <summary>
    /// Keyed by definition instance; CommunityTabDefinition does not override Equals, so lookups
    /// use reference identity. BuildLayout fills it with one entry per tab kind, three in all.
    /// </summary>
    private readonly Dictionary<CommunityTabDefinition, CommunityTabState> _tabStates = [];
    private FxBorder? _headerHost;
    private Security _security = Security.BadSecurity;
    private CommunityTabState? _activeState;
    /// <summary>
    /// Tab whose URL should be re-navigated after a visibility restore; it is paired with the
    /// version below, where 0 means nothing is pending.
    /// </summary>
    private CommunityTabState? _pendingVisibleRestoreState;
    private int _visibleRestoreValidationVersion;
    /// <summary>
    /// The first transition to visible is the initial show, not a restore, so it triggers no
    /// validation.
    /// </summary>
    private bool _hasBeenVisibleOnce;
    private bool _disposed;

    private const string DefaultCommunityCode = "all";
    private const string AboutBlankUrl = "about:blank";

    public Security security
    {
        get => _security;
        set
        {
            // Skips URL rebuilding and navigation when the same security is assigned again.
            if (_security == value)
                return;

            _security = value;
            NavigateToSecurity(value);
        }
    }

    public CommunityWidget()
    {
        BuildLayout();
        ThemeManager.Current.ThemeChanged += OnThemeChanged;
        AvaloniaIsVisibleChanged += OnAvaloniaIsVisibleChanged;
        // BuildLayout sets the selected tab before subscribing to SelectionChanged, so the first
        // tab's browser is created here explicitly, using the placeholder URL built for
        // BadSecurity.
        EnsureSelectedTabLoaded();
    }

    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }

    public override void Dispose()
    {
        // Makes Dispose safe to call more than once.
        if (_disposed)
            return;

        _disposed = true;
        _tabBar.SelectionChanged -= OnTabBarSelectionChanged;
        ThemeManager.Current.ThemeChanged -= OnThemeChanged;
        AvaloniaIsVisibleChanged -= OnAvaloniaIsVisibleChanged;
        foreach (var (_, state) in _tabStates)
        {
            // Disposes any outstanding focus suppression token so none outlives the widget.
            state.ReleaseInactiveFocusSuppression();

            if (state.BrowserView is not null)
                state.BrowserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
        }

        // Detaches the browser views from the layout before the state table is dropped.
        _browserHost.Children.Clear();
        _contentHost.Child = null;

        _activeState = null;
        Content = null;
        _tabStates.Clear();
        base.Dispose();
    }

    private void BuildLayout()
    {
        _browserHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _browserHost.VerticalAlignment = VerticalAlignment.Stretch;

        _contentHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        _contentHost.VerticalAlignment = VerticalAlignment.Stretch;
        _contentHost.SetBackgroundKey("Brush.SurfaceSecondary");
        _contentHost.Child = _browserHost;

        var tabHeader = CreateCommunityTabHeader(_tabBar);
        _headerHost = tabHeader;

        var rootGrid = new DockPanel();
        DockPanel.SetDock(tabHeader, Dock.Top);
        rootGrid.Children.Add(tabHeader);
        rootGrid.Children.Add(_contentHost);

        // Appends the stock-forum definition so that all three kinds have state whichever layout
        // is active. For BadSecurity the All tab gets the default community URL, while DrawLine
        // and StockForum get about:blank.
        foreach (var tabDefinition in TabDefinitions.Append(StockForumDefinition))
        {
            _tabStates[tabDefinition] = new CommunityTabState(
                tabDefinition,
                BuildTabUrl(tabDefinition.Kind, Security.BadSecurity));
        }

        // Set before the handler is attached, so this selection raises no load; the constructor
        // performs that load itself.
        _tabBar.SelectedItem = TabDefinitions[0];
        _tabBar.SelectionChanged += OnTabBarSelectionChanged;

        Content = rootGrid;
    }

    private static FxOverflowTabBar CreateCommunityTabBar()
    {
        var tabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.PageNavigation,
            ItemsSource = TabDefinitions,
            DisplayMemberPath = nameof(CommunityTabDefinition.Title),
            IsOverflowEnabled = false,
            ShowSeparators = false
        };
        tabBar.HorizontalAlignment = HorizontalAlignment.Stretch;
        tabBar.VerticalAlignment = VerticalAlignment.Top;
        // A zero minimum width lets the header shrink with a narrow widget.
        tabBar.MinWidth = 0;
        return tabBar;
    }

    private static FxBorder CreateCommunityTabHeader(FxOverflowTabBar tabBar)
    {
        var header = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Child = tabBar
        };
        header.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone);
        header.SetBackgroundKey("Brush.SurfaceSecondary");
        return header;
    }

    private void OnTabBarSelectionChanged(object? sender, EventArgs e)
    {
        EnsureSelectedTabLoaded();
    }

    private void EnsureSelectedTabLoaded()
    {
        // Selection can be empty, for example while ItemsSource is being replaced.
        if (_tabBar.SelectedItem is not CommunityTabDefinition definition)
            return;

        if (!_tabStates.TryGetValue(definition, out var state))
            return;

        EnsureBrowserLoaded(state);
    }

    private void EnsureBrowserLoaded(CommunityTabState state)
    {
        // Lazy creation: each tab gets its browser only the first time it is selected, and the
        // browser is reused afterwards.
        if (state.BrowserView is null)
        {
            // The stock-forum tab takes its browser options from the stock-forum host, while the
            // other tabs share the Community scenario options.
            var options = state.Definition.Kind == CommunityTabKind.StockForum
                ? GalvaRiaStockForumHost.CreateBrowserOptions(state.CurrentUrl, state.Definition.Title, nameof(CommunityWidget))
                : new GalvaRiaBrowserOptions(state.CurrentUrl, state.Definition.Title, Source: nameof(CommunityWidget), Scenario: "Community");
            var browserView = GalvaRiaBrowserService.CreateView(options);
            browserView.HorizontalAlignment = HorizontalAlignment.Stretch;
            browserView.VerticalAlignment = VerticalAlignment.Stretch;
            // Hidden until ActivateBrowser decides which view is shown, so a new view never
            // briefly overlaps the active one.
            browserView.IsVisible = false;
            browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
            state.BrowserView = browserView;
            _browserHost.Children.Add(browserView);
        }

        ActivateBrowser(state);
    }

    private void ActivateBrowser(CommunityTabState state)
    {
        // Tabs without a browser are skipped. The active browser is shown and its focus
        // suppression released, and every other loaded browser is hidden and suppressed.
        foreach (var (_, currentState) in _tabStates)
        {
            if (currentState.BrowserView is null)
                continue;

            var isActiveBrowser = ReferenceEquals(currentState, state);
            currentState.BrowserView.IsVisible = isActiveBrowser;

            if (isActiveBrowser)
                currentState.ReleaseInactiveFocusSuppression();
            else
                currentState.EnsureInactiveFocusSuppression();
        }

        _activeState = state;
    }

    private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
    {
        // Second trigger for the pending restore validation. It covers the case where the queue
        // step returned early because the browser was not attached to the visual tree.
        if (sender is GalvaRiaBrowserView browserView)
            ValidatePendingVisibleRestoreUrl(browserView, "browser-reattached");
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        foreach (var (_, state) in _tabStates)
        {
            if (state.BrowserView is null)
                continue;

            // The stock-forum page gets its user agent rebuilt and is reloaded only when it holds
            // a real URL. The other tabs receive a theme callback instead of a reload.
            if (state.Definition.Kind == CommunityTabKind.StockForum)
            {
                state.BrowserView.SetUserAgent(GalvaRiaStockForumHost.BuildUserAgent());
                if (IsRefreshableUrl(state.CurrentUrl))
                    state.BrowserView.Reload();
                continue;
            }

            ApplyThemeChangedCallback(state.BrowserView);
        }
    }

    private void OnAvaloniaIsVisibleChanged(bool isVisible)
    {
        if (!isVisible)
            return;

        if (!_hasBeenVisibleOnce)
        {
            _hasBeenVisibleOnce = true;
            return;
        }

        // Only second and later transitions to visible reach this point.
        QueueActiveTabUrlValidationAfterVisibleRestore();
    }

    private enum CommunityTabKind
    {
        All,
        DrawLine,
        StockForum
    }

    /// <summary>
    /// Plain class without an Equals override: two definitions with the same title and kind are
    /// still different keys.
    /// </summary>
    private sealed class CommunityTabDefinition(string title, CommunityTabKind kind)
    {
        public string Title { get; } = title;

        public CommunityTabKind Kind { get; } = kind;
    }

    private sealed class CommunityTabState(CommunityTabDefinition definition, string currentUrl)
    {
        private const string InactiveFocusSuppressionReason = "community-inactive-tab";

        private IDisposable? _inactiveFocusSuppression;

        public CommunityTabDefinition Definition { get; } = definition;

        public string CurrentUrl { get; set; } = currentUrl;

        public GalvaRiaBrowserView? BrowserView { get; set; }

        /// <summary>
        /// Idempotent. A token is taken only once, and only when a browser exists.
        /// </summary>
        public void EnsureInactiveFocusSuppression()
        {
            if (_inactiveFocusSuppression is not null || BrowserView is null)
                return;

            _inactiveFocusSuppression = BrowserView.SuppressNativeFocus(InactiveFocusSuppressionReason);
        }

        public void ReleaseInactiveFocusSuppression()
        {
            // The field is cleared before Dispose, so a re-entrant or repeated call finds null and
            // does not dispose the token twice.
            var suppression = _inactiveFocusSuppression;
            if (suppression is null)
                return;

            _inactiveFocusSuppression = null;
            suppression.Dispose();
        }
    }

    private void NavigateToSecurity(Security value)
    {
        // The layout is applied first. For a stock-forum security this may create the stock-forum
        // browser with its old CurrentUrl, about:blank. The loop below then sees a changed URL,
        // finds the browser present and navigates it to the real forum URL.
        ApplyTabLayout(UsesStockForum(value));
        foreach (var (definition, state) in _tabStates)
        {
            var nextUrl = BuildTabUrl(state.Definition.Kind, value);
            // URLs are compared case-insensitively, so a change only in letter case does not
            // trigger navigation.
            var urlChanged = !string.Equals(state.CurrentUrl, nextUrl, StringComparison.OrdinalIgnoreCase);
            var isActiveState = ReferenceEquals(state, _activeState);
            state.CurrentUrl = nextUrl;

            if (state.BrowserView is not null)
            {
                if (!urlChanged)
                {
                    // If the URL is unchanged, only the active tab with a real URL gets a
                    // client-side refresh. Inactive tabs and about:blank pages are left alone.
                    if (isActiveState && IsRefreshableUrl(nextUrl))
                        _ = GalvaRiaCommunityManager.ExecuteClientRefreshCallbackAsync(state.BrowserView);
                }
                else
                    state.BrowserView.Navigate(nextUrl);
            }
        }
    }

    private void QueueActiveTabUrlValidationAfterVisibleRestore()
    {
        var browserView = _activeState?.BrowserView;
        // Nothing to validate without a created active browser, a valid security and a non-blank
        // URL.
        if (browserView is null || Security.IsNullOrBad(_security) || !IsRefreshableUrl(_activeState!.CurrentUrl))
            return;

        var state = _activeState;
        // A non-zero version marks the validation as pending. ValidatePendingVisibleRestoreUrl
        // resets it to 0 once it is consumed or found stale.
        var validationVersion = ++_visibleRestoreValidationVersion;
        _pendingVisibleRestoreState = state;

        // A detached browser is left pending; its ReattachedToVisualTree event runs the validation
        // later.
        if (!browserView.IsAttachedToVisualTree())
            return;

        // Posted at Background priority, so it runs after higher-priority work already queued on
        // the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ValidatePendingVisibleRestoreUrl(browserView, "visible-restored-ui-queued");
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void ValidatePendingVisibleRestoreUrl(GalvaRiaBrowserView browserView, string reason)
    {
        var validationVersion = _visibleRestoreValidationVersion;
        var state = _pendingVisibleRestoreState;
        // Returns when nothing is pending or when the calling browser is not the pending tab's
        // browser. In the second case the pending entry is kept for the right browser.
        if (validationVersion == 0 || !ReferenceEquals(state?.BrowserView, browserView))
            return;

        // The pending tab is stale if the widget was disposed or another tab became active, so it
        // is dropped without navigating.
        if (_disposed || !ReferenceEquals(state, _activeState))
        {
            ClearPendingVisibleRestoreUrlValidation();
            return;
        }

        if (!IsRefreshableUrl(state!.CurrentUrl))
        {
            ClearPendingVisibleRestoreUrlValidation();
            return;
        }

        // Cleared before navigating so the other trigger, posted callback or reattach, finds
        // version 0 and does not navigate a second time.
        ClearPendingVisibleRestoreUrlValidation();
        browserView.Navigate(state.CurrentUrl);
    }

    private void ClearPendingVisibleRestoreUrlValidation()
    {
        _visibleRestoreValidationVersion = 0;
        _pendingVisibleRestoreState = null;
    }

    /// <summary>
    /// A valid security uses the stock forum unless its market belongs to one of the excluded
    /// families listed below. A null or bad security never uses it.
    /// </summary>
    private static bool UsesStockForum(Security value)
    {
        if (Security.IsNullOrBad(value))
            return false;

        var market = value.Market;
        return !market.IsFutureOrSpot() &&
               !market.IsOptionOrArbitrageMarket() &&
               !market.IsDiyArbitrageMarket() &&
               !market.IsForeignExchange() &&
               !market.IsHongKongFutures() &&
               market != Markets.PreciousMetal;
    }

    private void ApplyTabLayout(bool stockForum)
    {
        var tabDefinitions = stockForum ? StockForumTabDefinitions : TabDefinitions;
        // A reference check against the current source avoids resetting the selection when the
        // layout is already right.
        if (ReferenceEquals(_tabBar.ItemsSource, tabDefinitions))
            return;

        _tabBar.ItemsSource = tabDefinitions;
        // The selection is reset to the first tab of the new layout.
        _tabBar.SelectedItem = tabDefinitions[0];

        if (_headerHost is not null)
            _headerHost.IsVisible = !stockForum;

        // The explicit load covers the case where setting SelectedItem raises no selection event.
        // Repeating it is harmless: creation is guarded by the null check, and activation gives
        // the same result each time.
        EnsureSelectedTabLoaded();
    }

    private string BuildCommunityUrl(Security value)
    {
        // Branch order matters: a bad security gets the default code, and stock-forum securities
        // get about:blank because the All tab is hidden for them.
        if (Security.IsNullOrBad(value))
            return ResolveCommunityUrl(DefaultCommunityCode, string.Empty, string.Empty);

        if (UsesStockForum(value))
            return AboutBlankUrl;

        // Home futures other than the commodity index pass the variety code, the variety name and
        // the market.
        if (value.Market.IsHomeFutures() && !value.Market.Equals(Markets.CommodityIndex))
        {
            var (homeCode, homeTag) = ResolveHomeFuturesCommunityArgs(value);
            return ResolveCommunityUrl(homeCode, homeTag, value.Market.ToString());
        }

        // Foreign exchange resolves with all arguments empty and then appends a foreign flag to
        // the result.
        if (value.Market.IsForeignExchange())
            return ResolveCommunityUrl(string.Empty, string.Empty, string.Empty) + "&foreign=1";

        if (IsFuturesOptionCommunityMarket(value.Market))
        {
            var (optionCode, optionTag) = ResolveFuturesOptionCommunityArgs(value);
            return ResolveCommunityUrl(optionCode, optionTag, value.Market.ToString());
        }

        return ResolveCommunityUrl(DefaultCommunityCode, string.Empty, string.Empty);
    }

    private static string ResolveCommunityUrl(string code, string tagName, string market)
    {
        // Each argument is percent-escaped before it is substituted into the endpoint template.
        return HttpEndpoints.Resolve(
            UrlType.CommunityUrl,
            Uri.EscapeDataString(code),
            Uri.EscapeDataString(tagName),
            Uri.EscapeDataString(market));
    }

    private static (string Code, string TagName) ResolveHomeFuturesCommunityArgs(Security security)
    {
        // The null-coalescing fallback gives an empty code string if the code's ToString returns
        // null.
        var contractCode = security.Code.ToString() ?? string.Empty;
        var codeF = new Code_F(contractCode, security.Market);
        var tagName = codeF.GetVarietyChineseName();
        var isAvg = MarketEx.IsAvgFutures(security.Market);
        // Non-average contracts look up the quote variety code; average futures take the variety
        // code from Code_F directly.
        var code = !isAvg
            ? MainContractClass.Getinstance().GetQuoteVarietyCode(contractCode, security.Market)
            : codeF.GetFutureVarietyCode();
        return (code, tagName);
    }

    private static (string Code, string TagName) ResolveFuturesOptionCommunityArgs(Security security)
    {
        var codeF = new Code_F(security.Code.ToString() ?? string.Empty, security.Market);
        var code = codeF.GetFutureVarietyCode();
        var tagName = codeF.TargetContract?.GetVarietyChineseName() ?? string.Empty;
        // If either the variety code or the target contract's name is missing, the tab falls back
        // to the default community code with no tag.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(tagName))
            return (DefaultCommunityCode, string.Empty);

        return (code, tagName);
    }

    private static bool IsFuturesOptionCommunityMarket(Market market)
    {
        return market.IsProOrderOption();
    }

    private string BuildDrawLineCommunityUrl(Security value)
    {
        // The draw-line tab has no page for bad securities or for stock-forum securities, so it
        // shows about:blank.
        if (Security.IsNullOrBad(value) || UsesStockForum(value))
            return AboutBlankUrl;

        var market = Uri.EscapeDataString(value.Market.ToString());
        var code = Uri.EscapeDataString(value.Code.ToString() ?? string.Empty);
        return HttpEndpoints.Resolve(UrlType.DrawLineCommunityUrl, market, code);
    }

    private string BuildTabUrl(CommunityTabKind kind, Security value)
    {
        // The All kind and any unlisted kind both fall through to the general community URL.
        return kind switch
        {
            CommunityTabKind.DrawLine => BuildDrawLineCommunityUrl(value),
            CommunityTabKind.StockForum => BuildStockForumUrl(value),
            _ => BuildCommunityUrl(value)
        };
    }

    private static string BuildStockForumUrl(Security value)
    {
        if (!UsesStockForum(value))
            return AboutBlankUrl;

        var code = Uri.EscapeDataString(value.Code.ToString() ?? string.Empty);
        // The market argument comes from GetOldIdOrNewMarket rather than the market's ToString,
        // unlike the draw-line URL.
        var market = Uri.EscapeDataString(MarketEx.GetOldIdOrNewMarket(value.Market));
        return HttpEndpoints.Resolve(UrlType.StockForumUrl, code, market);
    }

    private static bool IsRefreshableUrl(string url)
    {
        // Empty, whitespace-only and about:blank URLs (compared case-insensitively) count as
        // non-refreshable, so no reload, refresh or re-navigation is sent to them.
        return !string.IsNullOrWhiteSpace(url) &&
               !string.Equals(url, AboutBlankUrl, StringComparison.OrdinalIgnoreCase);
    }

    private static void ApplyThemeChangedCallback(GalvaRiaBrowserView browserView)
    {
        // A light theme maps to the "white" scheme and every other theme to "dark". The style
        // label is then derived from the scheme, so the two values always agree.
        var colorScheme = ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId)
            ? "white"
            : "dark";
        var style = string.Equals(colorScheme, "white", StringComparison.OrdinalIgnoreCase)
            ? "白色风格"
            : "核新风格";
        _ = GalvaRiaCommunityManager.ExecuteThemeChangedCallbackAsync(browserView, colorScheme, style);
    }

    /// <summary>
    /// Counts tabs that have a created browser and a real URL; tabs never selected are excluded
    /// even when their URL is set.
    /// </summary>
    private int CountLoadedRefreshableTabs()
    {
        var count = 0;
        foreach (var (_, state) in _tabStates)
        {
            if (state.BrowserView is not null && IsRefreshableUrl(state.CurrentUrl))
                count++;
        }

        return count;
    }
}
