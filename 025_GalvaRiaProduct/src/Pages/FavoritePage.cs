/*
 * Shows favorite securities grouped behind a tab bar and swaps in one cached content control per
 * group. It reports two things to listeners: the security the user picks, and an
 * analysis-selection state that describes the active group's list. FavoriteAnalysisSelection
 * consumes those states and chooses a security in this order: the user's pick, then the first good
 * list entry, then the supplied Shanghai index, and finally a deferred main-contract fallback.
 * Group versions and request versions only ever grow, so late states from an earlier group or
 * request are dropped. The recent group is driven by RecentSecuritiesManager events into a grid,
 * while the list groups use FavoriteWatchListView.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.WatchList;
using GalvaRia.Interface;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

/// <summary>
/// Captures the group, group version and state revision at the moment of the request, so that
/// TryApplyMainContractFallback can reject it if anything has changed since.
/// </summary>
internal readonly record struct FavoriteMainContractFallbackRequest(
    FavoriteWatchGroup Group, long GroupVersion, long StateRevision);
/// <summary>
/// A non-null Security means select it. A non-null request means the caller should look up main
/// contracts. The default value, with both null, means there is nothing to do.
/// </summary>
internal readonly record struct FavoriteAnalysisSelectionUpdate(
    Security? Security, FavoriteMainContractFallbackRequest? MainContractFallbackRequest);

internal sealed class FavoriteAnalysisSelection
{
    private FavoriteWatchGroup? _group;
    /// <summary>
    /// Starts at -1 so that the first state, even one with version 0, is treated as a new group.
    /// </summary>
    private long _groupVersion = -1L;
    private long _requestVersion = -1L;
    /// <summary>
    /// Incremented on every accepted state and every user pick, which makes any outstanding
    /// fallback request stale.
    /// </summary>
    private long _stateRevision;
    private bool _hasUserSelection;
    private bool _listReady;
    private bool _mainContractFallbackPending;
    private Security _selectedSecurity = Security.BadSecurity;

    public FavoriteAnalysisSelectionUpdate ApplyState(
        FavoriteAnalysisSelectionState state,
        Security shanghaiIndex,
        Security? currentWorkspaceSecurity)
    {
        // Rejects stale list states, older group versions, and a same-version state that names a
        // different group. Returning default leaves everything unchanged.
        if (state.ListState.Kind == FavoriteWatchListStateKind.Stale ||
            state.GroupVersion < _groupVersion ||
            (state.GroupVersion == _groupVersion && _group is not null && state.Group != _group.Value))
            return default;
        // A new group version resets all per-group memory, including the user's pick, so that
        // group starts again from the automatic choice.
        if (_groupVersion != state.GroupVersion)
        {
            _group = state.Group; _groupVersion = state.GroupVersion;
            _requestVersion = -1L; _hasUserSelection = false; _listReady = false;
            _mainContractFallbackPending = false; _selectedSecurity = Security.BadSecurity;
        }
        // Within a group, states from older requests are ignored. An equal request version is
        // accepted again.
        if (state.ListState.RequestVersion < _requestVersion) return default;
        _requestVersion = state.ListState.RequestVersion;
        // Bumping the revision here invalidates any fallback request issued for an earlier state.
        _stateRevision++; _mainContractFallbackPending = false;
        if (_hasUserSelection)
        {
            // A user pick always wins, and it is re-emitted only when the workspace currently
            // shows something else.
            return _selectedSecurity != currentWorkspaceSecurity
                ? new FavoriteAnalysisSelectionUpdate(_selectedSecurity, null)
                : default;
        }
        // Uses the first good security in a ready list and records the list as ready, which blocks
        // later fallback results.
        if (state.ListState.Kind is FavoriteWatchListStateKind.Ready
            or FavoriteWatchListStateKind.Stale &&
            state.ListState.Securities.FirstOrDefault(Security.IsGood) is { } security)
        {
            _listReady = true;
            return Select(security);
        }
        _listReady = false;
        // No usable list entry: use the Shanghai index if it is good, otherwise ask the caller for
        // a main-contract lookup tagged with the current revision.
        if (Security.IsGood(shanghaiIndex)) return Select(shanghaiIndex);
        _mainContractFallbackPending = true;
        return new FavoriteAnalysisSelectionUpdate(
            null, new FavoriteMainContractFallbackRequest(
                state.Group, state.GroupVersion, _stateRevision));
    }

    /// <summary>
    /// Accepted only for the current group and version and a good security. It returns false
    /// otherwise, and on success it cancels any pending fallback by bumping the revision.
    /// </summary>
    public bool MarkUserSelection(FavoriteWatchGroup group, long groupVersion, Security security)
    {
        if (_group != group || _groupVersion != groupVersion || !Security.IsGood(security)) return false;
        _hasUserSelection = true; _mainContractFallbackPending = false;
        _stateRevision++; _selectedSecurity = security; return true;
    }

    public Security? TryApplyMainContractFallback(
        FavoriteMainContractFallbackRequest request,
        IReadOnlyList<Security>? securities)
    {
        // Applies only when nothing happened after the request: same group, version and revision,
        // no user pick, no ready list, and still pending.
        if (_group != request.Group || _groupVersion != request.GroupVersion ||
            _stateRevision != request.StateRevision || _hasUserSelection || _listReady ||
            !_mainContractFallbackPending)
            return null;
        // Pending is cleared before the list is inspected, so each request is consumed once even
        // when it yields no good security.
        _mainContractFallbackPending = false;
        if (securities is null ||
            securities.FirstOrDefault(Security.IsGood) is not { } security)
            return null;
        // Bypasses Select, so the security is returned even if it equals the current one.
        _selectedSecurity = security; return security;
    }

    private FavoriteAnalysisSelectionUpdate Select(Security security)
    {
        // Returns default when unchanged, so the same security is not emitted twice in a row.
        if (_selectedSecurity == security) return default;
        _selectedSecurity = security;
        return new FavoriteAnalysisSelectionUpdate(security, null);
    }
}
/// <summary>
/// Hosts the group tab bar and the active group's content, and republishes selection and list state
/// from whichever content is currently visible.
/// </summary>
internal sealed class FavoritePage : UserControl, IDisposable, ISecuritySelectionObservable
{
    private readonly ContentControl _contentHost = new();
    /// <summary>
    /// One control per group, reused on revisit so views keep their subscriptions. Watch-list views
    /// here are unsubscribed and disposed in Dispose.
    /// </summary>
    private readonly Dictionary<FavoriteWatchGroup, Control> _groupContentCache = [];
    private readonly List<Widget> _recentWidgets = [];
    /// <summary>
    /// Closures that detach the lambda handlers added in BindRecentGridSelection, since those
    /// lambdas cannot be removed any other way.
    /// </summary>
    private readonly List<Action> _recentSelectionUnsubscribers = [];
    private readonly FxOverflowTabBar _groupBar;
    private ISecurityGrid? _recentGrid;
    /// <summary>
    /// Set while code assigns the tab bar's SelectedItem, so the SelectionChanged handler does not
    /// re-enter ApplyGroup.
    /// </summary>
    private bool _isSyncingGroupBar;
    private bool _disposed;
    private FavoriteWatchGroup _activeGroup;
    /// <summary>
    /// Increases only when the active group actually changes.
    /// </summary>
    private long _activeGroupVersion;
    /// <summary>
    /// Pre-incremented on each recent refresh: after two refreshes it is 2.
    /// </summary>
    private long _recentRequestVersion;
    /// <summary>
    /// Placeholder state that is published before ApplyGroup runs in the constructor.
    /// </summary>
    private FavoriteAnalysisSelectionState _analysisSelectionState =
        new(FavoriteWatchGroup.All, 0, FavoriteWatchListDisplayState.Loading(0));
    private Security _selectedSecurity = Security.BadSecurity;
    private FxBorder? _groupHeader;

    public Security SelectedSecurity => _selectedSecurity;
    public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;
    internal FavoriteAnalysisSelectionState CurrentAnalysisSelectionState => _analysisSelectionState;
    internal event Action<FavoriteAnalysisSelectionState>? AnalysisSelectionStateChanged;

    public FavoritePage()
    {
        ThemeMetricAutoBinder.EnableFor(this);
        // The tab bar must exist before BuildLayout adds it to the header row, and ApplyGroup
        // needs both in place.
        _groupBar = CreateGroupBar();
        BuildLayout();
        ApplyGroup(FavoriteWatchGroup.All);
        // A static event holds a reference to this page until Dispose removes the handler.
        RecentSecuritiesManager.RecentSecuritiesChanged += OnRecentSecuritiesChanged;
    }

    public void Dispose()
    {
        // Makes Dispose idempotent, and the flag also silences handlers that might still fire
        // afterward.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        RecentSecuritiesManager.RecentSecuritiesChanged -= OnRecentSecuritiesChanged;
        UnsubscribeRecentSelectionHandlers();
        foreach (Widget widget in _recentWidgets)
        {
            SecurityGridHelper.CleanupGrid(widget);
        }
        _recentWidgets.Clear();
        _recentGrid = null;
        // Only watch-list views carry handlers here. Other cached content is simply dropped, and
        // the recent grid was already cleaned up above.
        foreach (Control content in _groupContentCache.Values)
        {
            if (content is FavoriteWatchListView watchListView)
            {
                watchListView.SecuritySelectionChanged -= OnGroupSecuritySelectionChanged;
                watchListView.StateChanged -= OnWatchListStateChanged;
                watchListView.Dispose();
            }
        }
        _groupContentCache.Clear();
    }

    private FxOverflowTabBar CreateGroupBar()
    {
        FxOverflowTabBar tabBar = new()
        {
            Variant = FxOverflowTabBarVariant.ModuleSecondaryNavigation,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = FavoriteWatchGroupModel.Groups.Select(FavoriteWatchGroupModel.Title).ToArray(),
            SelectedItem = FavoriteWatchGroupModel.Title(FavoriteWatchGroup.All),
        };
        MarketNavigationTabs.ConfigureHushenjingSection(tabBar, isFuturesBoard: false);
        tabBar.SelectionChanged += (_, _) =>
        {
            // Ignores programmatic changes made by ApplyGroup and titles that map to no group.
            if (_isSyncingGroupBar || tabBar.SelectedItem is not string title ||
                FavoriteWatchGroupModel.FindByTitle(title) is not { } group)
            {
                return;
            }
            ApplyGroup(group);
        };
        return tabBar;
    }

    /// <summary>
    /// Detaches the header from this page's dock panel so a host can place it elsewhere. It throws
    /// when the content is not a DockPanel or the header is missing.
    /// </summary>
    internal Control TakeGroupNavigation()
    {
        if (Content is DockPanel { } && _groupHeader is { } header)
        {
            ((DockPanel)Content).Children.Remove(header);
            return header;
        }
        throw new InvalidOperationException("自选分组导航尚未初始化");
    }

    private void BuildLayout()
    {
        FxDockPanel root = new();
        FxBorder headerBorder = new()
        {
            Child = CreateGroupHeaderRow(),
        };
        _groupHeader = headerBorder;

        BorderExtension.SetBackgroundKey(headerBorder, "Brush.SurfaceSecondary");
        ContentControlExtension.SetBackgroundKey(_contentHost, "Brush.SurfaceSecondary");
        DockPanel.SetDock(headerBorder, Dock.Top);
        root.Children.Add(headerBorder);
        root.Children.Add(_contentHost);
        Content = root;
    }

    private Control CreateGroupHeaderRow()
    {
        FxDockPanel row = new();
        row.Children.Add(_groupBar);
        return row;
    }

    private void ApplyGroup(FavoriteWatchGroup group)
    {
        // Reselecting the same group republishes state under the same version.
        if (_activeGroup != group) _activeGroupVersion++;
        _activeGroup = group;
        _isSyncingGroupBar = true;
        _groupBar.SelectedItem = FavoriteWatchGroupModel.Title(group);
        _isSyncingGroupBar = false;
        // Watch-list groups start as Loading(0). The recent and holdings groups are marked
        // Unavailable with the current recent request version.
        FavoriteWatchListDisplayState state = FavoriteWatchGroupModel.ReadsWatchList(group)
            ? FavoriteWatchListDisplayState.Loading(0) : FavoriteWatchListDisplayState.Unavailable(_recentRequestVersion);
        PublishAnalysisSelectionState(new FavoriteAnalysisSelectionState(group, _activeGroupVersion, state));
        // Content is created before the check below, so on the first visit to Recent the grid
        // already exists and is refreshed at once.
        _contentHost.Content = GetOrCreateGroupContent(group);
        if (group == FavoriteWatchGroup.Recent && _recentGrid is not null)
        {
            RefreshRecentGrid(_recentGrid);
        }
    }

    private Control GetOrCreateGroupContent(FavoriteWatchGroup group)
    {
        if (_groupContentCache.TryGetValue(group, out Control? cached)) return cached;
        Control content = CreateGroupContent(group);
        _groupContentCache[group] = content;
        return content;
    }

    private Control CreateGroupContent(FavoriteWatchGroup group)
    {
        switch (group)
        {
            // Holdings only gets a static empty-state panel, which has no selection or state
            // events.
            case FavoriteWatchGroup.Holdings:
                return new GalvaRiaEmptyStatePanel("当前行情服务未提供持仓自选数据");
            case FavoriteWatchGroup.Recent:
                return CreateRecentGridContent();
        }
        // Every other group gets a watch-list view subscribed to both events. These are removed in
        // Dispose.
        FavoriteWatchListView watchListView = new(FavoriteWatchGroupModel.SourceOf(group),
            FavoriteWatchGroupModel.Title(group));
        watchListView.SecuritySelectionChanged += OnGroupSecuritySelectionChanged;
        watchListView.StateChanged += OnWatchListStateChanged;
        return watchListView;
    }

    private Control CreateRecentGridContent()
    {
        Control? control = SecurityGridHelper.CreateSecurityGridByType(new SecurityGridConfigModel
        {
            ReqBlock = Blocks.my_recent,
            IsSupportOrderMenuItem = false,
            BoardType = Business.SecurityGrid.Definitions.board_type.recent_type,
            SortField = QuoteFields.zero,
            SortOrder = SortOrder.None,
            GridDisplayName = Blocks.my_recent.name,
            IsSupportColumnSet = true,
            IsSupportMarkSortMenuItem = true,
        });

        // If the factory does not return a Widget, a text panel is shown and _recentGrid stays
        // null, so recent refreshes are skipped.
        if (control is Widget widget)
        {
            _recentWidgets.Add(widget);
            // May be null if the widget does not implement ISecurityGrid.
            _recentGrid = widget as ISecurityGrid;
            BindRecentGridSelection(widget);
            return widget;
        }

        return CreateFallback("最近浏览列表初始化失败");
    }

    /// <summary>
    /// 将最近浏览合约推送给行情网格：先设置预填数据，再请求板块行情，并发布分析选择状态。
    /// </summary>
    private void RefreshRecentGrid(ISecurityGrid recentGrid)
    {
        System.Collections.Generic.List<Security> recentSecurities = RecentSecuritiesManager.GetSecurities();
        System.Collections.Generic.Dictionary<Security, System.Collections.Generic.Dictionary<QuoteField, object?>> prefillMap =
            FavoriteContent.BuildPrefillExtraData(recentSecurities);
        // ExtraRealtimeData is cleared when there is nothing to prefill, rather than holding an
        // empty map.
        recentGrid.ExtraRealtimeData = prefillMap.Count > 0 ? new ArbitrageExtraRealtimeData(prefillMap) : null;

        recentGrid.OutSetLocalSecurities(recentSecurities);
        recentGrid.RequestBlockSecurities(Blocks.my_recent);
        FavoriteWatchListStateKind kind = recentSecurities.Count == 0
            ? FavoriteWatchListStateKind.Empty : FavoriteWatchListStateKind.Ready;
        // The request version is pre-incremented so each refresh is newer than the last. The empty
        // message is set only for the Empty kind.
        FavoriteWatchListDisplayState state = new(++_recentRequestVersion, kind, recentSecurities,
            kind == FavoriteWatchListStateKind.Empty ? "最近浏览暂无合约。" : string.Empty);
        PublishAnalysisSelectionState(new FavoriteAnalysisSelectionState(
            FavoriteWatchGroup.Recent, _activeGroupVersion, state));
    }

    private void OnRecentSecuritiesChanged()
    {
        // Ignored while disposed, detached, or showing another group. ApplyGroup refreshes the
        // grid on returning to Recent.
        if (_disposed || !this.IsAttachedToVisualTree() || _activeGroup != FavoriteWatchGroup.Recent)
        {
            return;
        }
        if (_recentGrid is not null)
        {
            RefreshRecentGrid(_recentGrid);
        }
    }

    private void BindRecentGridSelection(Control control)
    {
        if (control is ISecurityGridSelectionInterface gridSelection)
        {
            // Auto-selection is turned off so the grid does not pick a row by itself, leaving user
            // clicks as the only source.
            gridSelection.AutoSelectedFirstSecurity = false;
            gridSelection.AutoSelectedOnlyOnce = false;
            EventHandler handler = (_, e) =>
            {
                // Publishes only while Recent is active and this very control is shown, and only
                // for user-initiated grid selections.
                if (_disposed || !this.IsAttachedToVisualTree() ||
                    _activeGroup != FavoriteWatchGroup.Recent ||
                    _contentHost.Content != control ||
                    e is not SelectedSecuritiesArgs args ||
                    !IsUserInitiatedGridSelection(e))
                {
                    return;
                }
                Security? security = args.SelectedSecurities?.FirstOrDefault();
                PublishSecuritySelection(security);
            };
            gridSelection.SecuritySelectionChanged += handler;
            // The unsubscriber keeps a reference to this exact lambda so the handler can be
            // removed later.
            _recentSelectionUnsubscribers.Add(() => gridSelection.SecuritySelectionChanged -= handler);
        }
        else if (control is ISecuritySelectionObservable observable)
        {
            EventHandler<SecuritySelectionChangedEventArgs> handler = (_, e) =>
            {
                if (!this.IsAttachedToVisualTree() || _activeGroup != FavoriteWatchGroup.Recent ||
                    _contentHost.Content != control)
                {
                    return;
                }
                PublishSecuritySelection(e.Security);
            };
            observable.SecuritySelectionChanged += handler;
            _recentSelectionUnsubscribers.Add(() => observable.SecuritySelectionChanged -= handler);
        }
    }

    /// <summary>
    /// Selections made with PanelLinkageSync in SyncAnalysisSelection fail this test, so they are
    /// not echoed back out.
    /// </summary>
    internal static bool IsUserInitiatedGridSelection(EventArgs e) =>
        e is SelectedSecuritiesArgs { SelectionSource: SecuritySelectionSource.UserInteraction };

    private void UnsubscribeRecentSelectionHandlers()
    {
        // Iterates over a copy of the list, then clears it.
        foreach (Action unsubscribe in _recentSelectionUnsubscribers.ToArray()) { unsubscribe(); }
        _recentSelectionUnsubscribers.Clear();
    }

    private void OnGroupSecuritySelectionChanged(object? sender, SecuritySelectionChangedEventArgs e)
    {
        if (_disposed ||
            !this.IsAttachedToVisualTree() ||
            !FavoriteWatchGroupModel.ReadsWatchList(_activeGroup) ||
            _contentHost.Content != sender)
        {
            return;
        }
        PublishSecuritySelection(e.Security);
    }

    private void OnWatchListStateChanged(FavoriteWatchListDisplayState state)
    {
        if (_disposed || !this.IsAttachedToVisualTree() ||
            !FavoriteWatchGroupModel.ReadsWatchList(_activeGroup) ||
            _contentHost.Content is not FavoriteWatchListView view ||
            !ReferenceEquals(view.CurrentState, state))
            return;
        PublishAnalysisSelectionState(new FavoriteAnalysisSelectionState(_activeGroup, _activeGroupVersion, state));
    }

    internal void SyncAnalysisSelection(Security security)
    {
        // Pushes an external selection into the visible view. For the recent grid, the security
        // must already be in its local list.
        if (_contentHost.Content is FavoriteWatchListView view)
        {
            view.SyncAnalysisSelection(security);
            return;
        }
        if (_activeGroup == FavoriteWatchGroup.Recent &&
            _recentGrid is ISecurityGridSelectionInterface gridSelection &&
            _recentGrid.LocalSecurities.Contains(security))
        {
            gridSelection.SetSelectedSecurity(security, -1, SecuritySelectionSource.PanelLinkageSync);
        }
    }

    private void PublishAnalysisSelectionState(FavoriteAnalysisSelectionState state)
    {
        // The state is stored before invoking, so handlers that read CurrentAnalysisSelectionState
        // see the new value.
        _analysisSelectionState = state;
        AnalysisSelectionStateChanged?.Invoke(state);
    }

    private void PublishSecuritySelection(Security? security)
    {
        // Null or bad securities are dropped, so SelectedSecurity keeps the last good pick.
        if (security == null || Security.IsNullOrBad(security))
        {
            return;
        }
        _selectedSecurity = security;
        SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(security));
    }

    /// <summary>
    /// Used wherever content cannot be built: a centered message on the secondary surface
    /// background.
    /// </summary>
    internal static Control CreateFallback(string text)
    {
        FxBorder border = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new FxTextBlock { Text = text, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        BorderExtension.SetBackgroundKey(border, "Brush.SurfaceSecondary");

        return border;
    }
}
