/*
 * Hosts a two-tab community panel in which each tab lazily gets its own embedded browser view,
 * stacked in one shared grid, with only the selected tab's view visible. Each tab keeps a
 * CommunityTabState holding its latest URL and browser view. Setting the security rebuilds every
 * tab's URL, navigates loaded views whose URL changed, and asks the active view to refresh when
 * its URL is unchanged. Inactive views hold a native focus suppression handle that is released
 * when the tab becomes active. When the widget is shown again after its first showing, a check of
 * the active tab's URL is queued; it re-navigates once the browser is attached, through either a
 * posted dispatcher call or the reattach event.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.CompositeControl.Community;
using GalvaRia.Http;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Community;

public sealed class CommunityWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
    /// <summary>
    /// Code argument used when there is no valid security, for markets with no specific branch, and
    /// as the fallback when a futures option lacks variety data.
    /// </summary>
    private const string DefaultCommunityCode = "all";

    /// <summary>
    /// URL of the draw-line tab when there is no valid security; IsRefreshableUrl rejects it, so
    /// such a tab is never refreshed or revalidated.
    /// </summary>
    private const string AboutBlankUrl = "about:blank";

    private readonly FxOverflowTabBar _tabBar = CreateCommunityTabBar();
    private readonly FxBorder _contentHost = new();
    private readonly Grid _browserHost = new();
    /// <summary>
    /// Keyed by definition reference, because CommunityTabDefinition does not override equality;
    /// BuildLayout fills it with one entry per TabDefinitions element.
    /// </summary>
    private readonly Dictionary<CommunityTabDefinition, CommunityTabState> _tabStates = new();
    /// <summary>
    /// The same instances serve as the tab bar's ItemsSource and as the keys of _tabStates, so a
    /// selected item maps straight back to its state.
    /// </summary>
    private static readonly CommunityTabDefinition[] TabDefinitions =
    {
        new("全部", CommunityTabKind.All),
        new("画线", CommunityTabKind.DrawLine),
    };

    /// <summary>
    /// Starts as BadSecurity to match the URLs built in BuildLayout, so the first real security
    /// assigned produces a change.
    /// </summary>
    private Security _security = Security.BadSecurity;
    private CommunityTabState? _activeState;
    /// <summary>
    /// Tab whose URL awaits validation after the widget becomes visible again; it is null when
    /// nothing is pending.
    /// </summary>
    private CommunityTabState? _pendingVisibleRestoreState;
    /// <summary>
    /// Zero means no validation is pending; QueueActiveTabUrlValidationAfterVisibleRestore
    /// increments it and ClearPendingVisibleRestoreUrlValidation resets it.
    /// </summary>
    private int _visibleRestoreValidationVersion;
    /// <summary>
    /// Used to ignore the first time the widget becomes visible, which is the initial display
    /// rather than a restore.
    /// </summary>
    private bool _hasBeenVisibleOnce;
    private bool _disposed;

    public CommunityWidget()
    {
        // BuildLayout selects the first tab before subscribing to SelectionChanged, so no browser
        // loads during construction until the explicit call below.
        BuildLayout();

        ThemeManager.Current.ThemeChanged += OnThemeChanged;
        AvaloniaIsVisibleChanged += OnAvaloniaIsVisibleChanged;
        EnsureSelectedTabLoaded();
    }

    public Security security
    {
        get => _security;
        set
        {
            // Assigning an equal security returns early, so it triggers neither navigation nor a
            // refresh callback.
            if (_security == value)
            {
                return;
            }

            _security = value;
            NavigateToSecurity(value);
        }
    }

    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }

    public override void Dispose()
    {
        // Guarded by _disposed so a repeated call does not unhook events or call base.Dispose
        // twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _tabBar.SelectionChanged -= OnTabBarSelectionChanged;
        ThemeManager.Current.ThemeChanged -= OnThemeChanged;
        AvaloniaIsVisibleChanged -= OnAvaloniaIsVisibleChanged;

        foreach (var (_, state) in _tabStates)
        {
            // Releases each tab's focus suppression handle and detaches the reattach handler
            // before the views are removed below.
            state.ReleaseInactiveFocusSuppression();
            if (state.BrowserView is not null)
            {
                state.BrowserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
            }
        }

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

        var layout = new DockPanel();
        DockPanel.SetDock(tabHeader, Dock.Top);
        layout.Children.Add(tabHeader);
        layout.Children.Add(_contentHost);

        // Initial URLs use BadSecurity, so the all tab starts on the default community URL and the
        // draw-line tab starts on about:blank.
        foreach (var definition in TabDefinitions)
        {
            _tabStates[definition] = new CommunityTabState(
                definition,
                BuildTabUrl(definition.Kind, Security.BadSecurity));
        }

        _tabBar.SelectedItem = TabDefinitions[0];
        _tabBar.SelectionChanged += OnTabBarSelectionChanged;

        Content = layout;
    }

    private static FxOverflowTabBar CreateCommunityTabBar()
    {
        var tabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.HeaderUnderline,
            ItemsSource = TabDefinitions,
            DisplayMemberPath = nameof(CommunityTabDefinition.Title),
            IsOverflowEnabled = false,
            ShowSeparators = false,
        };

        tabBar.HorizontalAlignment = HorizontalAlignment.Stretch;
        tabBar.VerticalAlignment = VerticalAlignment.Top;
        tabBar.MinWidth = 0;
        return tabBar;
    }

    private static FxBorder CreateCommunityTabHeader(FxOverflowTabBar tabBar)
    {
        var header = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Child = tabBar,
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
        // A null selection or an item that is not a known definition leaves the current browser
        // untouched.
        if (_tabBar.SelectedItem is not CommunityTabDefinition definition ||
            !_tabStates.TryGetValue(definition, out var state))
        {
            return;
        }

        EnsureBrowserLoaded(state);
    }

    private void EnsureBrowserLoaded(CommunityTabState state)
    {
        // A view is created only on the tab's first selection and uses its CurrentUrl at that
        // moment, so a tab never selected never loads a page.
        if (state.BrowserView is null)
        {
            var view = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                InitialUrl: state.CurrentUrl,
                Title: state.Definition.Title,
                SingletonRole: "CommunityWidget",
                Scene: "Community",
                Style: GalvaRiaBrowserSurfaceStyle.Embedded));
            view.HorizontalAlignment = HorizontalAlignment.Stretch;
            view.VerticalAlignment = VerticalAlignment.Stretch;
            // Created hidden; ActivateBrowser, called next, makes it the only visible view.
            view.IsVisible = false;
            // Lets a pending visible-restore validation finish once this view is back in the
            // visual tree.
            view.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
            state.BrowserView = view;
            _browserHost.Children.Add(view);
        }

        ActivateBrowser(state);
    }

    private void ActivateBrowser(CommunityTabState state)
    {
        // Afterwards only the target view is visible, and every other loaded view holds a focus
        // suppression handle; acquiring and releasing are both no-ops when repeated.
        foreach (var (_, currentState) in _tabStates)
        {
            if (currentState.BrowserView is null)
            {
                continue;
            }

            var isActive = currentState == state;
            currentState.BrowserView.IsVisible = isActive;
            if (isActive)
            {
                currentState.ReleaseInactiveFocusSuppression();
            }
            else
            {
                currentState.EnsureInactiveFocusSuppression();
            }
        }

        _activeState = state;
    }

    private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
    {
        if (sender is GalvaRiaBrowserView browserView)
        {
            // The reason string only labels the trigger; validation acts only if this view belongs
            // to the pending state.
            ValidatePendingVisibleRestoreUrl(browserView, "browser-reattached");
        }
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        foreach (var (_, state) in _tabStates)
        {
            if (state.BrowserView is not null)
            {
                ApplyThemeChangedCallback(state.BrowserView);
            }
        }
    }

    private void OnAvaloniaIsVisibleChanged(bool isVisible)
    {
        if (!isVisible)
        {
            return;
        }

        // The first true transition is only recorded; every later one queues a URL check of the
        // active tab, and false transitions are ignored.
        if (!_hasBeenVisibleOnce)
        {
            _hasBeenVisibleOnce = true;
            return;
        }

        QueueActiveTabUrlValidationAfterVisibleRestore();
    }

    private void NavigateToSecurity(Security value)
    {
        // CurrentUrl is updated even for unloaded tabs, so a browser created later opens the
        // newest URL. For example, moving from no security to a forex security changes the all tab
        // from the default URL to the foreign variant and the draw-line tab from about:blank to a
        // draw-line URL, so both loaded views navigate.
        foreach (var (_, state) in _tabStates)
        {
            var nextUrl = BuildTabUrl(state.Definition.Kind, value);
            var isSameUrl = string.Equals(state.CurrentUrl, nextUrl, StringComparison.OrdinalIgnoreCase);
            var isActiveState = state == _activeState;
            state.CurrentUrl = nextUrl;
            if (state.BrowserView is null)
            {
                continue;
            }

            if (isSameUrl)
            {
                // An unchanged URL, compared case-insensitively, does not navigate; only the
                // active tab with a real page gets a fire-and-forget refresh callback.
                if (isActiveState && IsRefreshableUrl(nextUrl))
                {
                    _ = GalvaRiaCommunityManager.ExecuteClientRefreshCallbackAsync(state.BrowserView);
                }
                continue;
            }

            state.BrowserView.Navigate(nextUrl);
        }
    }

    private void QueueActiveTabUrlValidationAfterVisibleRestore()
    {
        var browserView = _activeState?.BrowserView;
        // Nothing is queued without an active browser, a valid security and a URL other than blank
        // or about:blank.
        if (browserView is null || Security.IsNullOrBad(_security) || !IsRefreshableUrl(_activeState!.CurrentUrl))
        {
            return;
        }

        ++_visibleRestoreValidationVersion;
        // Pending state is recorded even when the view is detached, so the reattach handler can
        // finish the check later.
        _pendingVisibleRestoreState = _activeState;

        if (!browserView.IsAttachedToVisualTree())
        {
            return;
        }

        // Posted at Background priority for an attached view; if the reattach event ran first, the
        // version is already zero and this call does nothing.
        Dispatcher.UIThread.Post(() =>
        {
            ValidatePendingVisibleRestoreUrl(browserView, "visible-restored-ui-queued");
        }, DispatcherPriority.Background);
    }

    private void ValidatePendingVisibleRestoreUrl(GalvaRiaBrowserView browserView, string reason)
    {
        // Only the zero check uses the version, so whichever trigger runs first handles the
        // request and the other finds it cleared.
        var version = _visibleRestoreValidationVersion;
        var state = _pendingVisibleRestoreState;
        if (version == 0 || !ReferenceEquals(state?.BrowserView, browserView))
        {
            return;
        }

        // A tab switch or disposal since queuing drops the request instead of navigating a tab
        // that is no longer active.
        if (_disposed || !ReferenceEquals(state, _activeState))
        {
            ClearPendingVisibleRestoreUrlValidation();
            return;
        }

        if (!IsRefreshableUrl(state.CurrentUrl))
        {
            ClearPendingVisibleRestoreUrlValidation();
            return;
        }

        // Cleared before Navigate, so events raised during navigation cannot start this validation
        // again.
        ClearPendingVisibleRestoreUrlValidation();
        browserView.Navigate(state.CurrentUrl);
    }

    private void ClearPendingVisibleRestoreUrlValidation()
    {
        _visibleRestoreValidationVersion = 0;
        _pendingVisibleRestoreState = null;
    }

    private string BuildCommunityUrl(Security? value)
    {
        // Constants are passed unescaped here, unlike the ResolveCommunityUrl path.
        if (Security.IsNullOrBad(value))
        {
            return HttpEndpoints.Resolve(
                UrlType.更多直播_Community,
                DefaultCommunityCode,
                string.Empty,
                string.Empty);
        }

        // Home futures are checked before options, so a market that passes both tests takes this
        // branch; the commodity index falls through to later branches.
        if (value!.Market.IsHomeFutures() && !value.Market.Equals(Markets.CommodityIndex))
        {
            var (code, tagName) = ResolveHomeFuturesCommunityArgs(value);
            return ResolveCommunityUrl(code, tagName, value.Market.ToString());
        }

        if (value.Market.IsForeignExchange())
        {
            // Forex uses empty code, tag and market, with a foreign flag appended to the resolved
            // URL.
            return ResolveCommunityUrl(string.Empty, string.Empty, string.Empty) + "&foreign=1";
        }

        if (IsFuturesOptionCommunityMarket(value.Market))
        {
            var (code, tagName) = ResolveFuturesOptionCommunityArgs(value);
            return ResolveCommunityUrl(code, tagName, value.Market.ToString());
        }

        return ResolveCommunityUrl(DefaultCommunityCode, string.Empty, string.Empty);
    }

    private static string ResolveCommunityUrl(string code, string tagName, string market)
    {
        // Each argument is URI-escaped before it is substituted, so tag names containing non-ASCII
        // text or spaces stay valid in the URL.
        return HttpEndpoints.Resolve(
            UrlType.更多直播_Community,
            Uri.EscapeDataString(code),
            Uri.EscapeDataString(tagName),
            Uri.EscapeDataString(market));
    }

    private static (string Code, string TagName) ResolveHomeFuturesCommunityArgs(Security security)
    {
        var codeText = security.Code.ToString() ?? string.Empty;
        var code = new Code_F(codeText, security.Market);
        var tagName = code.GetVarietyChineseName();
        // Average futures take the variety code from Code_F, while other home futures ask
        // MainContractClass for the quote variety code of the raw contract code.
        var queryCode = security.Market.IsAvgFutures()
            ? code.GetFutureVarietyCode()
            : MainContractClass.Getinstance().GetQuoteVarietyCode(codeText, security.Market);
        return (queryCode, tagName);
    }

    private static (string Code, string TagName) ResolveFuturesOptionCommunityArgs(Security security)
    {
        var code = new Code_F(security.Code.ToString() ?? string.Empty, security.Market);
        var futureVarietyCode = code.GetFutureVarietyCode();
        var tagName = code.TargetContract?.GetVarietyChineseName() ?? string.Empty;
        // If either the variety code or the tag is blank, the pair falls back to the default code
        // with no tag, so a tag is never sent without its code.
        if (string.IsNullOrWhiteSpace(futureVarietyCode) || string.IsNullOrWhiteSpace(tagName))
        {
            return (DefaultCommunityCode, string.Empty);
        }

        return (futureVarietyCode, tagName);
    }

    private static bool IsFuturesOptionCommunityMarket(Market market)
    {
        return market.IsProOrderOption();
    }

    private string BuildDrawLineCommunityUrl(Security? value)
    {
        if (Security.IsNullOrBad(value))
        {
            return AboutBlankUrl;
        }

        // Market and code are escaped separately before being placed in the draw-line endpoint.
        var market = Uri.EscapeDataString(value!.Market.ToString());
        var code = Uri.EscapeDataString(value.Code.ToString() ?? string.Empty);
        return HttpEndpoints.Resolve(UrlType.CommunityDrawLine, market, code);
    }

    private string BuildTabUrl(CommunityTabKind kind, Security value)
    {
        // Any kind other than DrawLine builds the general community URL.
        return kind switch
        {
            CommunityTabKind.DrawLine => BuildDrawLineCommunityUrl(value),
            _ => BuildCommunityUrl(value),
        };
    }

    private static bool IsRefreshableUrl(string? url)
    {
        // Null, whitespace and about:blank (in any letter case) count as not refreshable.
        return !string.IsNullOrWhiteSpace(url) &&
               !string.Equals(url, AboutBlankUrl, StringComparison.OrdinalIgnoreCase);
    }

    private static void ApplyThemeChangedCallback(GalvaRiaBrowserView browserView)
    {
        // Light themes map to the white id and its display name; every other theme maps to dark,
        // and the callback runs fire-and-forget.
        var themeNameId = ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId)
            ? "white"
            : "dark";
        var themeDisplayName = string.Equals(themeNameId, "white", StringComparison.OrdinalIgnoreCase)
            ? "白色风格"
            : "核新风格";
        _ = GalvaRiaCommunityManager.ExecuteThemeChangedCallbackAsync(
            browserView,
            themeNameId,
            themeDisplayName);
    }

    private int CountLoadedRefreshableTabs()
    {
        var loadedCount = 0;
        foreach (var (_, state) in _tabStates)
        {
            if (state.BrowserView is not null && IsRefreshableUrl(state.CurrentUrl))
            {
                loadedCount++;
            }
        }

        return loadedCount;
    }

    private sealed class CommunityTabState
    {
        private const string InactiveFocusSuppressionReason = "community-inactive-tab";
        private IDisposable? _inactiveFocusSuppression;

        public CommunityTabState(CommunityTabDefinition definition, string currentUrl)
        {
            Definition = definition;
            CurrentUrl = currentUrl;
        }

        public CommunityTabDefinition Definition { get; }

        public string CurrentUrl { get; set; }

        public GalvaRiaBrowserView? BrowserView { get; set; }

        /// <summary>
        /// Does nothing if a handle is already held or no view exists yet, so repeated activation
        /// passes never stack handles.
        /// </summary>
        public void EnsureInactiveFocusSuppression()
        {
            if (_inactiveFocusSuppression != null || BrowserView is null)
            {
                return;
            }

            _inactiveFocusSuppression = BrowserView.SuppressNativeFocus(InactiveFocusSuppressionReason);
        }

        public void ReleaseInactiveFocusSuppression()
        {
            // The field is cleared before Dispose, so a repeated or nested call finds null and the
            // handle is disposed once.
            var suppression = _inactiveFocusSuppression;
            if (suppression is null)
            {
                return;
            }

            _inactiveFocusSuppression = null;
            suppression.Dispose();
        }
    }

    private sealed class CommunityTabDefinition
    {
        public CommunityTabDefinition(string title, CommunityTabKind kind)
        {
            Title = title;
            Kind = kind;
        }

        public string Title { get; }

        public CommunityTabKind Kind { get; }
    }

    private enum CommunityTabKind
    {
        All,
        DrawLine
    }
}
