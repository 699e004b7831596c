/*
 * Hosts a DiyPage with one container of pinned tabs, one tab per favorites source: the futures
 * watch list, the stock watch list and, when arbitrage quoting is enabled, the DIY arbitrage list.
 * When the page resolves a tab, the class creates a security grid for it and re-raises that grid's
 * selections as its own SecuritySelectionChanged event. Lists arrive in two ways:
 * ReloadSourceAsync queries for them, and the watch-list and arbitrage change events push them.
 * Both paths end in ApplyGridSecurities on the grids tracked for that source, and per-source
 * version counters keep a late query result from overwriting a newer list. Whenever the tab set
 * changes, the page is saved, disposed and rebuilt, and ResetSourcePanelRuntime drops every grid
 * and handler tied to the old page.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Arbitrage;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Workspace.DiyPage;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Text.Json;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 自选大类容器。
/// <para>
/// 复用合约窗口的 DiyPage 壳，以固定标签切换期货通自选 / 同花顺自选 / 自定义套利。
/// </para>
/// </summary>
internal sealed class FavoriteContent : UserControl, IDisposable, ISecuritySelectionObservable
{
    /// <summary>
    /// Each tab key is used as the tab title, as the SourceKey in the tab descriptor, as the grid
    /// display name and as the key into _activeGridsBySource.
    /// </summary>
    private const string FuturesFavoriteTabKey = "期货通自选";
    private const string StockFavoriteTabKey = "同花顺自选";
    private const string DiyArbitrageTabKey = "自定义套利";
    /// <summary>
    /// Every source tab must carry SourcePanelWidgetKey as its widget key; it is always compared
    /// case-insensitively.
    /// </summary>
    private const string SourcePanelsStorageKey = "favorite_source_panels_layout";
    private const string SourcePanelWidgetKey = "__favorite_source_panel";

    private readonly Border _statusHost = new FxBorder();
    private readonly FxTextBlock _statusText = new();
    /// <summary>
    /// Grid widgets created for the current page, kept so ResetSourcePanelRuntime can clean them
    /// up.
    /// </summary>
    private readonly List<Widget> _gridWidgets = new();
    /// <summary>
    /// ApplyGridSecurities only reaches grids registered here, so a list pushed for a source whose
    /// grid was never created, or failed to create, is dropped.
    /// </summary>
    private readonly Dictionary<string, List<ISecurityGrid>> _activeGridsBySource = new();
    /// <summary>
    /// Each entry removes one selection handler that BindGridSelection attached; the list is run
    /// and emptied on reset.
    /// </summary>
    private readonly List<Action> _selectionUnsubscribers = new();
    private readonly IWatchListService _watchListService = ServiceLocator.GetService<IWatchListService>();

    private bool _disposed;
    /// <summary>
    /// Starts from entry visibility; InitializeAsync later replaces it with the result of the
    /// quote-enable check.
    /// </summary>
    private bool _isArbitrageEnabled = ArbitrageFeatureHelper.DiyArbitrageEntryVisible;
    /// <summary>
    /// Falls back to the futures key whenever the current tab set no longer contains it.
    /// </summary>
    private string _activeSourceKey = FuturesFavoriteTabKey;
    /// <summary>
    /// Starts empty so the constructor's first UpdateSourceTabs call always sees a changed tab
    /// list.
    /// </summary>
    private string[] _sourceTabKeys = Array.Empty<string>();
    private Security _selectedSecurity = Security.BadSecurity;
    private GalvaRia.Workspace.DiyPage.DiyPage? _sourceDiyPage;
    /// <summary>
    /// Per-source reload counters: a reload keeps the value it incremented to and applies its
    /// result only if the counter still holds that value; pushed lists also increment it.
    /// </summary>
    private int _futuresReloadVersion;
    private int _stockReloadVersion;
    private int _arbitrageReloadVersion;

    public Security SelectedSecurity => _selectedSecurity;

    public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;

    /// <summary>
    /// UpdateSourceTabs must run before BuildLayout, because the default layout and the layout
    /// validator both read _sourceTabKeys.
    /// </summary>
    public FavoriteContent()
    {
        ThemeMetricAutoBinder.EnableFor(this);
        UpdateSourceTabs();
        BuildLayout();
        _watchListService.WatchListChanged += OnWatchListChanged;
        if (ArbitrageFeatureHelper.DiyArbitrageEntryVisible)
        {
            DiyArbitrageContractManager.DiyArbitrageListChanged += OnDiyArbitrageListChanged;
        }

        // Runs on every attach without awaiting; a repeated run only rebuilds the page if
        // UpdateSourceTabs reports a change.
        AttachedToVisualTree += (_, _) => _ = InitializeAsync();
    }

    public void Dispose()
    {
        // Repeated Dispose calls return here, so events are detached and the page is disposed only
        // once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _watchListService.WatchListChanged -= OnWatchListChanged;
        if (ArbitrageFeatureHelper.DiyArbitrageEntryVisible)
        {
            DiyArbitrageContractManager.DiyArbitrageListChanged -= OnDiyArbitrageListChanged;
        }

        // The layout is saved before the page is disposed; the grids created by the page's
        // resolver are then cleaned up and the field is cleared.
        _sourceDiyPage?.SaveLayout();
        (_sourceDiyPage as IDisposable)?.Dispose();
        ResetSourcePanelRuntime();
        _sourceDiyPage = null;
    }

    /// <summary>
    /// The page is added first and the status overlay second, so the overlay draws above the page;
    /// RebuildSourceDiyPage relies on the page sitting at child index 0.
    /// </summary>
    private void BuildLayout()
    {
        var root = new Grid();
        _sourceDiyPage = CreateSourceDiyPage();
        ConfigureStatusOverlay();

        root.Children.Add(_sourceDiyPage);
        root.Children.Add(_statusHost);
        Content = root;
    }

    /// <summary>
    /// When the entry is hidden, arbitrage is switched off without any query. Otherwise the
    /// quote-enable result is applied on the UI thread at background priority. Example: with a
    /// result of true the tab list grows from two keys to three, UpdateSourceTabs returns true, and
    /// the page is rebuilt with the arbitrage tab. A failure is only logged and the current tabs
    /// stay.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (!ArbitrageFeatureHelper.DiyArbitrageEntryVisible)
        {
            _isArbitrageEnabled = false;
            if (UpdateSourceTabs())
            {
                RebuildSourceDiyPage();
            }

            return;
        }

        try
        {
            var isArbitrageEnabled = await DiyArbitrageHelper.IsArbitrageQuoteEnable();
            // Disposal can happen while the query is pending; applying the result afterwards would
            // rebuild a page on a disposed control.
            if (_disposed)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _isArbitrageEnabled = isArbitrageEnabled;
                if (UpdateSourceTabs())
                {
                    RebuildSourceDiyPage();
                }
            }, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[FavoriteContent] 初始化自定义套利开关失败: {ex}");
        }
    }

    /// <summary>
    /// Returns true when either the tab list or the active key changed. Example: the active key is
    /// DiyArbitrageTabKey and arbitrage turns off; the list shrinks to two keys, the key falls back
    /// to futures, and the method returns true.
    /// </summary>
    private bool UpdateSourceTabs()
    {
        var oldKey = _activeSourceKey;
        var oldTabs = _sourceTabKeys;
        _sourceTabKeys = _isArbitrageEnabled
            ? new[] { FuturesFavoriteTabKey, StockFavoriteTabKey, DiyArbitrageTabKey }
            : new[] { FuturesFavoriteTabKey, StockFavoriteTabKey };

        if (Array.IndexOf(_sourceTabKeys, _activeSourceKey) < 0)
        {
            _activeSourceKey = FuturesFavoriteTabKey;
        }

        // A new array is built on every call, so contents are compared element by element rather
        // than by reference.
        return !oldTabs.AsSpan().SequenceEqual(_sourceTabKeys)
               || !string.Equals(oldKey, _activeSourceKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses the same teardown as Dispose, then builds a page from the current tab keys and swaps it
    /// into child slot 0; it does nothing before BuildLayout has created a page.
    /// </summary>
    private void RebuildSourceDiyPage()
    {
        if (_sourceDiyPage == null)
        {
            return;
        }

        _sourceDiyPage.SaveLayout();
        (_sourceDiyPage as IDisposable)?.Dispose();
        ResetSourcePanelRuntime();
        _sourceDiyPage = CreateSourceDiyPage();

        if (Content is Panel root && root.Children.Count > 0)
        {
            root.Children[0] = _sourceDiyPage;
        }
    }

    /// <summary>
    /// Any key outside the current tab set maps to futures, including null and the arbitrage key
    /// while arbitrage is disabled.
    /// </summary>
    private string NormalizeSourceKey(string? selectedKey)
    {
        if (selectedKey == StockFavoriteTabKey)
        {
            return StockFavoriteTabKey;
        }

        if (_isArbitrageEnabled && selectedKey == DiyArbitrageTabKey)
        {
            return DiyArbitrageTabKey;
        }

        return FuturesFavoriteTabKey;
    }

    /// <summary>
    /// Contract-page options under this class's storage key, with three hooks: the widget resolver,
    /// a persistence filter that skips widget config for source-panel tabs, and the layout
    /// validator; BuildSourcePanelLayout supplies the default layout.
    /// </summary>
    private GalvaRia.Workspace.DiyPage.DiyPage CreateSourceDiyPage()
    {
        var options = DiyPageOptions.CreateContractPage(SourcePanelsStorageKey);
        options.ResolveWidgetControl = ResolveSourcePanelWidget;
        options.ShouldPersistWidgetConfig = tab => !string.Equals(
            tab.WidgetKey,
            SourcePanelWidgetKey,
            StringComparison.OrdinalIgnoreCase);
        options.ValidateLoadedLayout = IsSourcePanelLayoutValid;
        return new GalvaRia.Workspace.DiyPage.DiyPage(options, ProductWorkspace.CreateConfiguration(), BuildSourcePanelLayout());
    }

    /// <summary>
    /// One container holding one tab per current source key, in _sourceTabKeys order, with the
    /// first tab active.
    /// </summary>
    private DiyLayoutNode BuildSourcePanelLayout()
    {
        var root = DiyLayoutNode.CreateContainer();
        foreach (var sourceKey in _sourceTabKeys)
        {
            root.Tabs.Add(CreateSourcePanelTab(sourceKey));
        }

        root.ActiveTabIndex = 0;
        return root;
    }

    /// <summary>
    /// The source key is stored twice: as the title, and serialized into WidgetConfigJson. The
    /// resolver and validator read it back from the JSON, and IsSourcePanelTabCurrent checks that
    /// the title still matches it.
    /// </summary>
    private static DiyPanelTabEntry CreateSourcePanelTab(string sourceKey)
    {
        return new DiyPanelTabEntry(SourcePanelWidgetKey, sourceKey)
        {
            GroupName = "1",
            GroupType = WidgetGroupType.Group,
            IsLinkSecurity = true,
            IsLinkTime = false,
            CanClose = false,
            CanMove = false,
            HeaderPresentation = DiyPanelTabHeaderPresentation.ModuleSecondaryNavigation,
            WidgetConfigJson = JsonHelper.SerializeObjectByModel(new SourcePanelDescriptor
            {
                SourceKey = sourceKey
            })
        };
    }

    /// <summary>
    /// Accepts a loaded layout only if every tab in every container is a source-panel tab with a
    /// readable key. Each key must be expected and appear once, and titles must be current. No
    /// container may be empty, and the loaded keys must equal the expected keys. Example: a saved
    /// three-tab layout fails once arbitrage is off, because its arbitrage key is not expected; a
    /// saved two-tab layout fails once it is on, because SetEquals is false.
    /// </summary>
    private bool IsSourcePanelLayoutValid(DiyLayoutNode? root)
    {
        if (root == null)
        {
            return false;
        }

        var expectedKeys = new HashSet<string>(_sourceTabKeys, StringComparer.Ordinal);
        var loadedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tab in root.EnumerateContainers().SelectMany(container => container.Tabs))
        {
            if (!string.Equals(tab.WidgetKey, SourcePanelWidgetKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // This rewrites the loaded tab before the checks run, so the flag checks in
            // IsSourcePanelTabCurrent always pass and only the title check can reject the tab.
            ApplySourcePanelPinnedState(tab);

            if (!TryResolveSourceKey(tab, out var sourceKey))
            {
                return false;
            }

            // HashSet.Add returns false for a repeated key, so a layout with two tabs for the same
            // source is rejected.
            if (!expectedKeys.Contains(sourceKey) || !loadedKeys.Add(sourceKey))
            {
                return false;
            }

            if (!IsSourcePanelTabCurrent(tab, sourceKey))
            {
                return false;
            }
        }

        // An empty container is rejected even when all the keys match.
        var hasEmptyContainer = root.EnumerateContainers().Any(container => container.Tabs.Count == 0);
        return !hasEmptyContainer && expectedKeys.SetEquals(loadedKeys);
    }

    private static bool IsSourcePanelTabCurrent(DiyPanelTabEntry tab, string sourceKey)
    {
        return string.Equals(tab.Title, sourceKey, StringComparison.Ordinal)
               && tab.CanClose == false
               && tab.CanMove == false
               && tab.HeaderPresentation == DiyPanelTabHeaderPresentation.ModuleSecondaryNavigation;
    }

    private static void ApplySourcePanelPinnedState(DiyPanelTabEntry tab)
    {
        // 自选页只允许既有业务 tab，必须禁止关闭、移动与普通头部。
        tab.CanClose = false;
        tab.CanMove = false;
        tab.HeaderPresentation = DiyPanelTabHeaderPresentation.ModuleSecondaryNavigation;
    }

    /// <summary>
    /// Returns null for foreign widget keys, for a node without tabs and for an unreadable
    /// descriptor. Otherwise it makes the tab's source active, builds its content and starts a
    /// reload; the content is built first, so the new grid is already tracked by the time
    /// ApplyGridSecurities runs for the result.
    /// </summary>
    private Control? ResolveSourcePanelWidget(string widgetKey, DiyLayoutNode node)
    {
        if (!string.Equals(widgetKey, SourcePanelWidgetKey, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The clamp keeps a stale index in range. Example: ActiveTabIndex 5 with 3 tabs picks
        // index 2, and -1 picks 0.
        var tab = node.Tabs.Count > 0
            ? node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)]
            : null;
        if (tab is null)
        {
            return null;
        }

        // 面板来源只从 WidgetConfigJson 解析；widgetKey 固定为来源面板标记。
        if (!TryResolveSourceKey(tab, out var sourceKey))
        {
            return null;
        }

        _activeSourceKey = NormalizeSourceKey(sourceKey);
        var content = CreateSourceContent(_activeSourceKey);
        ReloadActiveSource();
        return content;
    }

    /// <summary>
    /// Blank JSON, a deserialization exception, a null descriptor or a blank SourceKey all return
    /// false, with sourceKey left empty.
    /// </summary>
    private static bool TryResolveSourceKey(DiyPanelTabEntry tab, out string sourceKey)
    {
        sourceKey = string.Empty;
        if (!string.IsNullOrWhiteSpace(tab.WidgetConfigJson))
        {
            try
            {
                var descriptor = JsonHelper.DeserializeObjectByString<SourcePanelDescriptor>(tab.WidgetConfigJson);
                if (!string.IsNullOrWhiteSpace(descriptor?.SourceKey))
                {
                    sourceKey = descriptor.SourceKey;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Any key other than the stock or arbitrage key gets the futures grid.
    /// </summary>
    private Control CreateSourceContent(string sourceKey)
    {
        var content = sourceKey switch
        {
            StockFavoriteTabKey => CreateFavoriteGridContent(
                StockFavoriteTabKey,
                board_type.selfstock_type,
                WatchListType.StockWatchList),
            DiyArbitrageTabKey => CreateDiyArbitrageGridContent(),
            _ => CreateFavoriteGridContent(
                FuturesFavoriteTabKey,
                board_type.futureswatchlist,
                WatchListType.FuturesWatchList)
        };

        return content;
    }

    /// <summary>
    /// A created Widget is recorded for cleanup, tracked under displayName (the source key, so
    /// pushed lists find it) and has its selection bound. If creation fails, an untracked fallback
    /// control is returned instead, so lists for that source have no grid to reach.
    /// </summary>
    private Control CreateFavoriteGridContent(
        string displayName,
        board_type boardType,
        WatchListType watchListType)
    {
        if (SecurityGridHelper.CreateSecurityGridByType(new SecurityGridConfigModel
            {
                ReqBlock = Blocks.local_securities,
                IsSupportOrderMenuItem = true,
                BoardType = boardType,
                SortField = QuoteFields.zero,
                SortOrder = SortOrder.Descending,
                GridDisplayName = displayName,
                IsSupportColumnSet = true,
                IsSupportMarkSortMenuItem = true,
                CurrentWatchListType = watchListType
            }) is Widget gridWidget)
        {
            _gridWidgets.Add(gridWidget);
            TrackActiveGrid(displayName, gridWidget);
            BindGridSelection(gridWidget);
            return gridWidget;
        }

        return FavoritePage.CreateFallback($"{displayName}列表初始化失败");
    }

    /// <summary>
    /// Same registration as the favorites grids, but sorted by original_code ascending, with four
    /// frozen columns and the add-arbitrage menu; user column sorting is turned off when the grid
    /// exposes the view interface.
    /// </summary>
    private Control CreateDiyArbitrageGridContent()
    {
        if (SecurityGridHelper.CreateSecurityGridByType(new SecurityGridConfigModel
            {
                ReqBlock = Blocks.local_securities,
                IsSupportOrderMenuItem = true,
                BoardType = board_type.diy_arbitrage_type,
                SortField = QuoteFields.original_code,
                SortOrder = SortOrder.Ascending,
                GridDisplayName = DiyArbitrageTabKey,
                DefaultFrozenColumnCount = 4,
                IsSupportColumnSet = true,
                IsSupportMarkSortMenuItem = true,
                IsSupportAddArbitrageMenuItem = true,
                IsFromArbitrageRightMeun = true
            }) is Widget gridWidget)
        {
            _gridWidgets.Add(gridWidget);
            TrackActiveGrid(DiyArbitrageTabKey, gridWidget);
            BindGridSelection(gridWidget);
            if (gridWidget is ISecurityGridViewInterface viewInterface)
            {
                viewInterface.ColumnSortable = false;
            }
            return gridWidget;
        }

        return FavoritePage.CreateFallback("自定义套利列表初始化失败");
    }

    /// <summary>
    /// Hidden until ShowStatus receives a non-blank message; centered over the page and at most 260
    /// units wide.
    /// </summary>
    private void ConfigureStatusOverlay()
    {
        _statusText.TextWrapping = TextWrapping.Wrap;
        _statusText.TextAlignment = TextAlignment.Center;
        _statusText.SetForegroundKey("Brush.TextSecondary");

        _statusHost.IsVisible = false;
        _statusHost.Padding = new Thickness(14, 10);
        _statusHost.CornerRadius = new CornerRadius(6);
        _statusHost.MaxWidth = 260;
        _statusHost.HorizontalAlignment = HorizontalAlignment.Center;
        _statusHost.VerticalAlignment = VerticalAlignment.Center;
        _statusHost.SetBackgroundKey("Brush.SurfaceSecondary");
        _statusHost.SetBorderBrushKey("Brush.Border12");
        _statusHost.BorderThickness = new Thickness(1);
        _statusHost.Child = _statusText;
    }

    /// <summary>
    /// A control that implements both interfaces gets both handlers. Each unsubscribe closure
    /// captures the same delegate instance it added, so removal matches the subscription.
    /// </summary>
    private void BindGridSelection(Control control)
    {
        if (control is ISecurityGridSelectionInterface gridSelection)
        {
            EventHandler handler = (_, _) =>
            {
                // An empty selection yields null, which PublishSecuritySelection ignores.
                var security = gridSelection.SelectedSecurities.FirstOrDefault();
                PublishSecuritySelection(security);
            };
            gridSelection.SecuritySelectionChanged += handler;
            _selectionUnsubscribers.Add(() => gridSelection.SecuritySelectionChanged -= handler);
        }

        if (control is ISecuritySelectionObservable observable)
        {
            EventHandler<SecuritySelectionChangedEventArgs> handler = (_, e) =>
            {
                PublishSecuritySelection(e.Security);
            };
            observable.SecuritySelectionChanged += handler;
            _selectionUnsubscribers.Add(() => observable.SecuritySelectionChanged -= handler);
        }
    }

    /// <summary>
    /// Widgets that are not ISecurityGrid are not tracked; a source's list is created on first use,
    /// and the same grid is never added twice.
    /// </summary>
    private void TrackActiveGrid(string sourceKey, Widget gridWidget)
    {
        if (gridWidget is not ISecurityGrid grid)
        {
            return;
        }

        if (!_activeGridsBySource.TryGetValue(sourceKey, out var grids))
        {
            grids = new List<ISecurityGrid>();
            _activeGridsBySource[sourceKey] = grids;
        }

        if (!grids.Contains(grid))
        {
            grids.Add(grid);
        }
    }

    /// <summary>
    /// Handlers are detached before the grids are cleaned up. Both collections are then cleared so
    /// that no later list reaches a grid from the old page.
    /// </summary>
    private void ResetSourcePanelRuntime()
    {
        UnsubscribeGridSelectionHandlers();
        foreach (var gridWidget in _gridWidgets)
        {
            SecurityGridHelper.CleanupGrid(gridWidget);
        }

        _gridWidgets.Clear();
        _activeGridsBySource.Clear();
    }

    private void UnsubscribeGridSelectionHandlers()
    {
        // Iterates over a copy of the list, and the list is cleared only after every unsubscribe
        // has run.
        foreach (var unsubscribe in _selectionUnsubscribers.ToArray())
        {
            unsubscribe();
        }

        _selectionUnsubscribers.Clear();
    }

    /// <summary>
    /// Null or bad securities are ignored, so SelectedSecurity keeps the last valid choice. No
    /// duplicate check is made, so selecting the same security again raises the event again.
    /// </summary>
    private void PublishSecuritySelection(Security? security)
    {
        if (security == null || Security.IsNullOrBad(security))
        {
            return;
        }

        _selectedSecurity = security;
        SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(security));
    }
    /// <summary>
    /// Watch-list types other than futures and stock are ignored. The update is posted to the UI
    /// thread at background priority, and _disposed is checked again inside because disposal can
    /// happen between the post and its run.
    /// </summary>
    private void OnWatchListChanged(WatchListType watchListType, WatchListMutationResult result)
    {
        if (_disposed)
        {
            return;
        }

        var sourceKey = watchListType switch
        {
            WatchListType.FuturesWatchList => FuturesFavoriteTabKey,
            WatchListType.StockWatchList => StockFavoriteTabKey,
            _ => null
        };

        if (sourceKey == null)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }

            // 编辑操作已经拿到新列表，增加版本号可阻止稍后返回的旧网络结果覆盖当前视图。
            InvalidateSourceVersion(sourceKey);
            // Only grids tracked for this source are updated; the overlay is hidden only when this
            // source is the one shown.
            ApplyGridSecurities(sourceKey, result.Securities);
            if (_activeSourceKey == sourceKey)
            {
                HideStatus();
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Same flow as OnWatchListChanged, but there is no type mapping because the list always
    /// belongs to the arbitrage tab.
    /// </summary>
    private void OnDiyArbitrageListChanged(List<Security> securities)
    {
        if (_disposed)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }

            // 推送的新列表直接生效，增加版本号可阻止进行中的旧请求结果覆盖当前视图。
            Interlocked.Increment(ref _arbitrageReloadVersion);
            ApplyGridSecurities(DiyArbitrageTabKey, securities);
            if (_activeSourceKey == DiyArbitrageTabKey)
            {
                HideStatus();
            }
        }, DispatcherPriority.Background);
    }

    private void ReloadActiveSource()
    {
        if (_disposed)
        {
            return;
        }

        // Fire-and-forget; each ReloadSourceAsync catches its own staleness through the version
        // check.
        _ = ReloadSourceAsync(_activeSourceKey);
    }

    /// <summary>
    /// The version is taken before the await, so any reload or push that starts later makes this
    /// result stale. Example: a futures reload takes version 4, a push raises the counter to 5, and
    /// the reload's result is then discarded because 4 is not 5.
    /// </summary>
    private async Task ReloadSourceAsync(string sourceKey)
    {
        var requestVersion = sourceKey switch
        {
            StockFavoriteTabKey => Interlocked.Increment(ref _stockReloadVersion),
            DiyArbitrageTabKey => Interlocked.Increment(ref _arbitrageReloadVersion),
            _ => Interlocked.Increment(ref _futuresReloadVersion)
        };
        // Futures queries with true and stock with false; arbitrage goes through the contract
        // manager.
        var result = sourceKey switch
        {
            StockFavoriteTabKey => await _watchListService.QueryAsync(false),
            DiyArbitrageTabKey => await LoadDiyArbitrageAsync(),
            _ => await _watchListService.QueryAsync(true)
        };

        if (_disposed || !IsCurrentReload(sourceKey, requestVersion))
        {
            return;
        }

        // A failure shows the message for this source and logs the status; the grids keep whatever
        // list they already had.
        if (!result.IsSuccess)
        {
            ShowStatus(GetLoadStatusMessage(sourceKey, result));
            LogHelper.Quote.LogWarn($"[FavoriteContent] {sourceKey} 加载失败: {result.Status}, {result.ErrorMessage}");
            return;
        }

        ApplyGridSecurities(sourceKey, result.Securities);
        if (_activeSourceKey == sourceKey)
        {
            HideStatus();
        }
    }

    /// <summary>
    /// Turns the arbitrage request into the watch-list result shape, so any exception becomes a
    /// TransportError failure instead of propagating.
    /// </summary>
    private static async Task<WatchListQueryResult> LoadDiyArbitrageAsync()
    {
        try
        {
            var securities = await DiyArbitrageContractManager.RequestDiyArbitrageList();
            return WatchListQueryResult.Success(securities);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[FavoriteContent] 自定义套利加载异常: {ex}");
            return WatchListQueryResult.Failure(WatchListQueryStatus.TransportError, "自定义套利加载失败");
        }
    }

    /// <summary>
    /// Volatile.Read pairs with the Interlocked increments, so the comparison sees the latest
    /// counter value.
    /// </summary>
    private bool IsCurrentReload(string sourceKey, int requestVersion)
    {
        return sourceKey switch
        {
            StockFavoriteTabKey => requestVersion == Volatile.Read(ref _stockReloadVersion),
            DiyArbitrageTabKey => requestVersion == Volatile.Read(ref _arbitrageReloadVersion),
            _ => requestVersion == Volatile.Read(ref _futuresReloadVersion)
        };
    }

    /// <summary>
    /// Unknown keys bump the futures counter, matching the default branches of ReloadSourceAsync
    /// and IsCurrentReload.
    /// </summary>
    private void InvalidateSourceVersion(string sourceKey)
    {
        switch (sourceKey)
        {
            case StockFavoriteTabKey:
                Interlocked.Increment(ref _stockReloadVersion);
                break;
            case DiyArbitrageTabKey:
                Interlocked.Increment(ref _arbitrageReloadVersion);
                break;
            default:
                Interlocked.Increment(ref _futuresReloadVersion);
                break;
        }
    }
    /// <summary>
    /// The prefill data is built once and shared by all grids of the source. For each grid, a pure
    /// reorder only updates the order, an empty grid takes the full list, and anything else gets
    /// the full list plus computed differences. Example: current [A,B] and next [B,C] give added
    /// [C] and removed [A].
    /// </summary>
    private void ApplyGridSecurities(
        string sourceKey,
        IReadOnlyList<Model.Security> securities)
    {
        if (!_activeGridsBySource.TryGetValue(sourceKey, out var grids))
        {
            return;
        }

        var extraData = BuildPrefillExtraData(securities);
        // Iterates over a copy of the tracked grid list.
        foreach (var grid in grids.ToArray())
        {
            // 始终下发结果：无数据场景会把旧的附加行情数据显式清掉，避免残留
            grid.ExtraRealtimeData = extraData.Count > 0
                ? new ArbitrageExtraRealtimeData(extraData)
                : null;

            // 自选列表是用户拖动排序后缓存的顺序，重连/刷新回来的结果
            // membership 不变（只是顺序可能不同），必须保持用户拖动后的顺序，
            // 而不是交给表格侧按引用差异重新解析（reorder 会反推出错误顺序）。
            var nextSecurities = new List<Security>(securities);
            var currentSecurities = grid.LocalSecurities;
            if (IsPureReorder(currentSecurities, nextSecurities))
            {
                grid.OutUpdateLocalSecurityOrder(nextSecurities);
                continue;
            }

            if (currentSecurities == null || currentSecurities.Count == 0)
            {
                grid.OutSetLocalSecurities(nextSecurities);
                continue;
            }

            var currentSet = new HashSet<Security>(currentSecurities);
            var nextSet = new HashSet<Security>(nextSecurities);

            var added = new List<Security>();
            foreach (var security in nextSecurities)
            {
                if (!currentSet.Contains(security))
                {
                    added.Add(security);
                }
            }

            var removed = new List<Security>();
            foreach (var security in currentSecurities)
            {
                if (!nextSet.Contains(security))
                {
                    removed.Add(security);
                }
            }

            grid.OutApplyLocalSecurities(nextSecurities, added, removed);
        }
    }

    /// <summary>
    /// True when both lists have the same length and the same members. Example: current [A,B,C] and
    /// next [C,A,B] gives true. The set-size check rejects a current list with repeats: [A,A,B]
    /// builds a set of 2 against a next count of 3.
    /// </summary>
    private static bool IsPureReorder(
        IReadOnlyList<Security>? current,
        IReadOnlyList<Security> next)
    {
        if (current == null || current.Count != next.Count)
        {
            return false;
        }

        var set = new HashSet<Security>(current);
        return set.Count == next.Count && set.SetEquals(next);
    }

    /// <summary>
    /// Each valid security gets a name looked up by code and market plus its full code, and
    /// arbitrage markets also get original_code. Null or bad entries are skipped, and a repeated
    /// security keeps the fields from its last occurrence.
    /// </summary>
    internal static Dictionary<Model.Security, Dictionary<QuoteField, object>> BuildPrefillExtraData(
        IReadOnlyList<Model.Security> securities)
    {
        var extraData = new Dictionary<Model.Security, Dictionary<QuoteField, object>>();
        foreach (var security in securities)
        {
            if (Model.Security.IsNullOrBad(security))
            {
                continue;
            }

            var code = security.Code.ToString();
            var securityName = CodeDBManager.GetSecurityName(code, security.Market);
            var fields = new Dictionary<QuoteField, object>
            {
                [QuoteFields.security_name] = securityName,
                [QuoteFields.full_code] = code
            };
            if (security.Market.IsArbitrageMarket())
            {
                fields[QuoteFields.original_code] = code;
            }

            extraData[security] = fields;
        }

        return extraData;
    }

    private string GetLoadStatusMessage(
        string sourceKey,
        WatchListQueryResult result)
    {
        // Arbitrage always gets one fixed message; stock and any other key get the status-specific
        // favorites text, with the futures label used for the fallback.
        return sourceKey == StockFavoriteTabKey
            ? GetFavoriteStatusText(StockFavoriteTabKey, result)
            : sourceKey == DiyArbitrageTabKey
                ? "自定义套利加载失败，请稍后重试。"
                : GetFavoriteStatusText(FuturesFavoriteTabKey, result);
    }

    private static string GetFavoriteStatusText(
        string label,
        WatchListQueryResult result)
    {
        // Statuses not listed here get the same generic text as TransportError.
        return result.Status switch
        {
            WatchListQueryStatus.MissingCredential => $"当前账号不可用，无法加载{label}。",
            WatchListQueryStatus.TransportError => $"{label}加载失败，请稍后重试。",
            WatchListQueryStatus.InvalidResponse => $"{label}数据异常，请稍后重试。",
            _ => $"{label}加载失败，请稍后重试。"
        };
    }

    /// <summary>
    /// A blank message clears the text and hides the overlay.
    /// </summary>
    private void ShowStatus(string message)
    {
        _statusText.Text = message;
        _statusHost.IsVisible = !string.IsNullOrWhiteSpace(message);
    }

    private void HideStatus()
    {
        _statusText.Text = string.Empty;
        _statusHost.IsVisible = false;
    }

    /// <summary>
    /// Serialized into each tab's WidgetConfigJson; an empty SourceKey makes TryResolveSourceKey
    /// fail.
    /// </summary>
    private sealed class SourcePanelDescriptor
    {
        public string SourceKey { get; set; } = string.Empty;
    }
}
