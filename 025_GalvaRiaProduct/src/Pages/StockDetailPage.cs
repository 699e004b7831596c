/*
 * Hosts a stock detail view that keeps one DIY workspace for each detail profile, picks the
 * profile from the selected security, and swaps workspaces as the selection moves between security
 * types. Select resolves or creates the workspace and records the selection through
 * UpdateActiveSelection. It then reapplies any external security list, drives tab and period
 * choices, updates the fixed sidebar and presents the workspace. Workspaces call back into the
 * page through TryHandleSecuritySelection, so a selection can start outside or inside a page.
 * Sidebar and watch-list widths share one dictionary, which is loaded in the background from a
 * per-user file and saved after each drag. A ticket lets an asynchronous list refresh land only if
 * the selection has not moved since the refresh began.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Pages;

// 个股详情：按股票类型复用 DIY 工作区与固定侧栏布局。
sealed class StockDetailPage : UserControl, IDisposable
{
    /// <summary>
    /// Key for the leading watch-list pane width. It lives in the same dictionary as the sidebar
    /// widths, which are keyed by profile StorageKey.
    /// </summary>
    const string WatchListWidthKey = "watch-list";
    /// <summary>
    /// DomesticIndex gets no entry here while it keeps sharing the Securities workspace (see
    /// ResolveWorkspace).
    /// </summary>
    readonly Dictionary<StockDetailProfile, DetailWorkspace> _workspaces = [];
    readonly Dictionary<StockDetailProfile, StockDetailSidebar> _sidebars = [];
    readonly Dictionary<string, double> _sidebarWidths = [];
    /// <summary>
    /// First proportional width handed out when no saved width exists; it is reused on later layout
    /// passes and cleared by ResetLayout.
    /// </summary>
    double? _initialWatchListWidth;
    /// <summary>
    /// Single shared load task; stays null until UpdateSidebar first resolves a per-user path.
    /// </summary>
    Task<Dictionary<string, double>>? _sidebarWidthLoad;
    bool _sidebarWidthsLoaded;
    string? _sidebarWidthPath;
    FixedDetailLayout? _fixedLayout;
    /// <summary>
    /// Last selected security; source-update tickets are checked against it.
    /// </summary>
    Security _security = Security.BadSecurity;
    /// <summary>
    /// Pointer that started a left-button press on the splitter, kept so its capture can be
    /// released when the profile changes.
    /// </summary>
    IPointer? _sidebarResizePointer;
    DetailWorkspace? _activeWorkspace;
    StockDetailProfile? _activeProfile;
    /// <summary>
    /// Cached result of the saved-layout check for the index profile, consulted only while no index
    /// workspace exists.
    /// </summary>
    bool? _hasIndependentIndexLayout;
    /// <summary>
    /// Last request that carried a block or a non-empty list; it is reapplied on workspace switches
    /// and on layout reset.
    /// </summary>
    SecuritySelectionRequest? _source;
    Guid? _pendingSourceTicket;
    /// <summary>
    /// _applying guards against reentry: while Select runs, page callbacks into
    /// TryHandleSecuritySelection return false instead of recursing into Select.
    /// </summary>
    bool _applying, _disposed;

    // 当前股票类型的数据与布局工作区。
    public DiyPage? ActiveWorkspace => _activeWorkspace?.Page;
    internal StockDetailProfile? ActiveProfile => _activeProfile;
    internal IEnumerable<DiyPage> ToolboxWorkspaces
    {
        get
        {
            // Yields the active workspace first, then the sidebar details workspace of the active
            // profile, but only while that workspace is effectively visible.
            if (ActiveWorkspace is { } active)
                yield return active;
            if (_activeProfile is { } profile && _sidebars.TryGetValue(profile, out var sidebar)
                && sidebar.DetailsWorkspace is { IsEffectivelyVisible: true } details)
                yield return details;
        }
    }
    public event EventHandler? ActiveWorkspaceChanged;

    /// <summary>
    /// Outside callers get preferChart, so the combo chart tab is activated when the request names
    /// no widget.
    /// </summary>
    public bool Select(SecuritySelectionRequest request)
        => Select(request, null, true);

    bool Select(SecuritySelectionRequest request, DetailWorkspace? workspace,
        bool preferChart = false)
    {
        // Returns false for a disposed page, a reentrant call or a null or bad security; otherwise
        // it returns true once the selection is applied.
        if (_disposed || _applying || Security.IsNullOrBad(request.Security)) return false;
        _applying = true;
        try
        {
            var profile = StockDetailProfile.For(request.Security);
            // A request counts as carrying a source only with a block or a non-empty security
            // list.
            var explicitSource = request.SourceBlock is not null || request.SourceSecurities is { Count: > 0 };
            if (explicitSource) _source = request;
            workspace ??= ResolveWorkspace(profile);
            var page = workspace.Page;
            var previous = _activeWorkspace;
            var switching = !ReferenceEquals(workspace, previous);
            if (switching) _activeWorkspace = workspace;
            var profileChanged = UpdateActiveSelection(profile, request.Security);
            // On a switch without its own source, the previous page is asked for its current list
            // context so the list follows the user into the new workspace.
            var preserved = switching && !explicitSource
                ? previous?.Page.CaptureExternalSecurityListContext(request.Security,
                    request.SelectionSource)
                : null;
            if (preserved?.SourceBlock is not null || preserved?.SourceSecurities is { Count: > 0 })
                _source = preserved;
            // The source is reapplied only on a switch or when the request carries one; scroll
            // offset and control are passed only on a switch. Selecting another stock in the same
            // workspace without a source leaves the list untouched.
            var sourceApplied = (switching || explicitSource)
                && _source is not null
                && ApplySource(page, _source, request.Security,
                    switching ? (preserved ?? request).SourceVerticalOffset : null,
                    switching ? (preserved ?? request).SourceControl : null);
            if (!workspace.SourceInitialized)
            {
                workspace.SourceInitialized = true;
                // On the first selection in a workspace, if nothing was applied, derivatives
                // analysis is off and no watch-list tab has a saved config, the list falls back to
                // the sh_sz_a block.
                if (!sourceApplied && !workspace.Profile.IncludesDerivativesAnalysis
                        && !page.MatchesCurrentLayout(root => root.EnumerateContainers().SelectMany(
                            node => node.Tabs).Any(tab => tab.WidgetKey == WidgetKeys.FutureQuotationPageLeftItem
                            && !string.IsNullOrWhiteSpace(tab.WidgetConfigJson))))
                    page.TryApplyExternalSecuritySource(
                        Blocks.sh_sz_a, "沪深A股", Security.BadSecurity);
            }
            var contractWidget = request.PreferredContractPageWidgetKey;
            if (preferChart && string.IsNullOrWhiteSpace(contractWidget))
                contractWidget = WidgetKeys.ComboChart;
            if (!string.IsNullOrWhiteSpace(contractWidget))
                page.TryActivateCurrentPanelTabByWidgetKey(contractWidget, false);
            // The period goes to the preferred widget, or to the combo chart when none is named,
            // even when preferChart is false.
            if (!string.IsNullOrWhiteSpace(request.PreferredContractPagePeriodKey))
                page.TryApplyCurrentPanelTabPeriodByWidgetKey(
                    request.PreferredContractPageWidgetKey ?? WidgetKeys.ComboChart,
                    request.PreferredContractPagePeriodKey);
            if (request.SelectionSource == SecuritySelectionSource.TradeContextSync)
                page.ApplyReferenceNavigationSecuritySelection(request.Security);
            else
                page.ApplySecuritySelection(request.Security);
            // UpdateSidebar must run before PresentWorkspace because it lazily creates
            // _fixedLayout; without it a fixed-sidebar profile would be shown as plain Content.
            UpdateSidebar(profile, request.Security);
            if (switching) PresentWorkspace(workspace, previous);
            // The event also fires when only the profile changed, for example an index selected
            // inside the shared Securities workspace.
            if (switching || profileChanged)
                ActiveWorkspaceChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        finally { _applying = false; }
    }

    void PresentWorkspace(DetailWorkspace workspace, DetailWorkspace? previous)
    {
        // Invalidating the split layout makes the page ask ResolveWatchListWidth again for its
        // leading pane.
        workspace.Page.InvalidateSplitLayout();
        if (workspace.Profile.UsesFixedSidebar && _fixedLayout is { } fixedLayout)
        {
            // The page takes child slot 0 of the fixed grid. It replaces the previous page when
            // that one also used the fixed grid; otherwise it is inserted ahead of the splitter
            // and host.
            if (previous?.Profile.UsesFixedSidebar == true)
                fixedLayout.Root.Children[0] = workspace.Page;
            else fixedLayout.Root.Children.Insert(0, workspace.Page);
            if (!ReferenceEquals(Content, fixedLayout.Root))
                Content = fixedLayout.Root;
            return;
        }

        Content = workspace.Page;
        // 布局有可能在不同股票类型间复用，释放旧树前先摘掉它持有的侧栏。
        if (previous?.Profile.UsesFixedSidebar == true && _fixedLayout is { } oldLayout)
        {
            // The old page is removed from the grid and the sidebar from its host so that both can
            // be parented again later.
            oldLayout.Root.Children.Remove(previous.Page);
            oldLayout.SidebarHost.Child = null;
        }
    }

    void RestoreListFocus(DetailWorkspace workspace)
    {
        // Runs posted after a workspace switch. It skips if the workspace is no longer active or
        // visible.
        if (!ReferenceEquals(_activeWorkspace, workspace) || !workspace.Page.IsEffectivelyVisible)
            return;
        var top = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
        // It also skips when an attached element other than this page or one of its ancestors
        // holds focus, so only lost focus is taken back.
        if (top is not null && top.IsAttachedToVisualTree()
            && !ReferenceEquals(top, this) && !top.IsVisualAncestorOf(this))
            return;
        workspace.Page.TryFocusExternalSecurityList();
    }

    DetailWorkspace ResolveWorkspace(StockDetailProfile profile)
    {
        if (profile == _activeProfile && _activeWorkspace is { } active) return active;
        // A domestic index reuses the Securities workspace when no independent index layout exists
        // and the Securities page's current layout is one the index profile supports. This check
        // creates the Securities workspace as a side effect.
        if (profile == StockDetailProfile.DomesticIndex
            && !HasIndependentIndexLayout(profile)
            && GetOrCreateWorkspace(StockDetailProfile.Securities) is { } shared
            && shared.Page.MatchesCurrentLayout(profile.SupportsLayout)) return shared;
        return GetOrCreateWorkspace(profile);
    }

    bool HasIndependentIndexLayout(StockDetailProfile profile)
    {
        // With an index workspace present, the layout is independent once its current panels
        // differ from its default layout.
        if (_workspaces.TryGetValue(profile, out var workspace))
            return !workspace.Page.MatchesCurrentLayout(root
                => HasSamePanelLayout(root, workspace.DefaultLayout));
        // Without one, the saved configuration is read once and the answer is cached.
        if (_hasIndependentIndexLayout is { } cached) return cached;
        var defaultLayout = profile.CreateLayout();
        var saved = DiyPage.MatchesSavedFixedLayout(ProductWorkspace.CreateConfiguration(),
            profile.StorageKey, root
                => profile.SupportsLayout(root) && !HasSamePanelLayout(root, defaultLayout));
        return (_hasIndependentIndexLayout = saved).Value;
    }

    DetailWorkspace GetOrCreateWorkspace(StockDetailProfile profile)
    {
        if (!_workspaces.TryGetValue(profile, out var workspace))
        {
            workspace = CreateWorkspace(profile);
            _workspaces.Add(profile, workspace);
        }
        return workspace;
    }

    /// <summary>
    /// Compares layout trees by structure. Two nulls match, and null against non-null does not.
    /// Splits compare direction, exact ratio and both children. Containers compare active tab, tab
    /// count and each tab's kind, widget key and title, not its widget config. Splits at ratios 0.5
    /// and 0.6 do not match.
    /// </summary>
    static bool HasSamePanelLayout(DiyLayoutNode? current, DiyLayoutNode? expected) =>
        current is null || expected is null ? ReferenceEquals(current, expected)
        : current.Type != expected.Type ? false
        : current.Type == DiyLayoutNode.NodeType.Split
            ? current.Direction == expected.Direction
                && current.SplitRatio == expected.SplitRatio
                && HasSamePanelLayout(current.FirstChild, expected.FirstChild)
                && HasSamePanelLayout(current.SecondChild, expected.SecondChild)
        : current.ActiveTabIndex == expected.ActiveTabIndex
            && current.Tabs.Count == expected.Tabs.Count
            && current.Tabs.Zip(expected.Tabs).All(pair =>
                pair.First.ContentKind == pair.Second.ContentKind
                && pair.First.WidgetKey == pair.Second.WidgetKey
                && pair.First.Title == pair.Second.Title);

    DetailWorkspace CreateWorkspace(StockDetailProfile profile)
    {
        var options = DiyPageOptions.CreateContractPage(profile.StorageKey);
        options.EnableDoubleClickNavigateToContract = false;
        options.ShowPanelMenuButton = true;
        options.RestoreSecurityAfterLeavingOptionTab = profile.IncludesDerivativesAnalysis;
        options.ResolveRootLeadingPaneWidth = ResolveWatchListWidth;
        options.RootLeadingPaneWidthChanged = OnWatchListWidthChanged;
        // owner is captured by the callbacks below before it is assigned on the last lines, so
        // they compare against the page that this method finally creates.
        DiyPage? owner = null;
        options.TryHandleSecuritySelection = request =>
        {
            // Returns true when disposed, when the owner is not active, when the page is detached,
            // for cross-profile reference navigation, and after a successful switch. Returns false
            // for requests from another window, during Select, or when the selection stays in the
            // active workspace.
            if (_disposed) return true;
            if (request.SourceControl is { } source
                && TopLevel.GetTopLevel(source) is Window window
                && window != TopLevel.GetTopLevel(this)) return false;
            if (!ReferenceEquals(owner, ActiveWorkspace)
                || (!_applying && !this.IsAttachedToVisualTree()))
                return true;
            if (_applying) return false;
            var target = StockDetailProfile.For(request.Security);
            // Reference navigation that would change the profile is swallowed, leaving the current
            // profile and workspace as they are.
            if (request.SelectionSource == SecuritySelectionSource.ReferenceNavigation
                && _activeProfile is { } current && target != current) return true;
            var workspace = ResolveWorkspace(target);
            if (ReferenceEquals(workspace, _activeWorkspace))
            {
                var profileChanged = UpdateActiveSelection(target, request.Security);
                UpdateSidebar(target, request.Security);
                if (profileChanged)
                    ActiveWorkspaceChanged?.Invoke(this, EventArgs.Empty);
                return false;
            }
            // A source control that can describe its list supplies a request carrying that list
            // context; otherwise the raw request is used.
            var context = request.SourceControl as ISecuritySelectionContextSource;
            var carried = context?.CaptureSelectionContext(request.Security, request.SelectionSource)
                ?? request;
            // Focus is restored only for a panel activation that came from a keyboard-focused list
            // which can carry context.
            var restoreListFocus = request.SelectionSource == SecuritySelectionSource.PanelActivation
                && request.SourceControl is { IsKeyboardFocusWithin: true } panel
                && panel is ISecuritySelectionContextSource;
            if (!Select(carried, workspace)) return false;
            if (restoreListFocus)
                Dispatcher.UIThread.Post(() => RestoreListFocus(workspace),
                    DispatcherPriority.Loaded);
            return true;
        };
        options.ValidateLoadedLayout = profile.SupportsLayout;
        options.PrepareLoadedLayout = layout => ProductWorkspace.PrepareLoadedSecurityDetailLayout(
            layout, profile);
        if (profile == StockDetailProfile.Securities)
        {
            options.UseRuntimeTitleForTab = tab
                => tab.WidgetKey == WidgetKeys.StockIndustryNews;
            options.ConfigurePanelHeader = (node, header) =>
            {
                // Only headers of panels holding a research tab are changed: they get 40 px height
                // and the smaller font.
                if (!node.Tabs.Any(tab => tab.WidgetKey == WidgetKeys.StockResearch)) return;
                header.Height = 40;
                header.BindThemeTokens(() => header.Resources[FontKeys.Normal]
                    = Themes.Fonts[FontKeys.Smaller], FontKeys.Smaller);
                if (header.Child is Grid grid && grid.RowDefinitions.Count == 1)
                    grid.RowDefinitions[0].Height = new(40);
            };
        }
        // While this page is active, the active profile decides. That profile can differ from the
        // one the page was created for when an index shares the Securities workspace.
        options.CanAddWidget = key =>
            (ReferenceEquals(owner, ActiveWorkspace) ? _activeProfile : null) is { } active
                ? active.SupportsWidget(key)
                : profile.SupportsWidget(key);
        // A null result lets the page build the widget itself. The quote header is built here only
        // for profiles without a fixed sidebar.
        options.ResolveWidgetControl = (key, node) => key switch
        {
            _ when key == WidgetKeys.SecurityHeader && !profile.UsesFixedSidebar =>
                CreateQuoteHeader(node),
            "__stock_related_stocks" => new StockRelatedPanel(),
            _ => null
        };
        // The default combo chart is set to the day period with a storage-key-based site value.
        // First throws if the profile's default layout has no combo chart tab.
        var defaultLayout = profile.CreateLayout();
        defaultLayout.EnumerateContainers()
            .SelectMany(node => node.Tabs)
            .First(tab => tab.WidgetKey == WidgetKeys.ComboChart)
            .WidgetConfigJson = JsonHelper.SerializeObjectByModel(
                new { Period = Periods.day.Key, Millisecond = false, WebSite = $"{profile.StorageKey}-chart" });
        owner = ProductWorkspace.Create(options, defaultLayout);
        return new(profile, owner, defaultLayout);
    }

    FixedDetailLayout CreateFixedDetailLayout()
    {
        // Three columns: the main page, a 4 px splitter and a sidebar that starts at 280.
        var root = new FxGrid { ColumnDefinitions = new("*,4,280") };
        var host = new FxBorder();
        var splitter = new FxGridSplitter
        {
            Width = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Columns,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        };
        var layout = new FixedDetailLayout(root, host, splitter);
        splitter.SetBackgroundKey("Brush.Transparent");
        // The handler is registered as Tunnel so it sees the press before the splitter handles it.
        splitter.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(splitter).Properties.IsLeftButtonPressed)
                _sidebarResizePointer = e.Pointer;
        }, RoutingStrategies.Tunnel);
        splitter.PointerCaptureLost += (_, _) => _sidebarResizePointer = null;
        // When a drag completes, the actual sidebar width is stored under the active profile's key
        // and written to disk.
        splitter.DragCompleted += (_, _) =>
        {
            if (_activeProfile is not { UsesFixedSidebar: true } profile) return;
            _sidebarWidths[profile.StorageKey] = layout.SidebarColumn.ActualWidth;
            if (_sidebarWidthPath is { } path) _ = SaveSidebarWidthsAsync(path);
        };
        Grid.SetColumn(splitter, 1);
        root.Children.Add(splitter);
        Grid.SetColumn(host, 2);
        root.Children.Add(host);
        layout.SidebarColumn.MinWidth = 160;
        layout.SidebarColumn.MaxWidth = 720;
        root.SizeChanged += (_, _) => UpdateColumnLimits(layout);
        return layout;
    }

    /// <summary>
    /// Leaves the sidebar at least 160 plus the 4 px splitter. Width 1000: main min is 480 and
    /// sidebar max is min(720, 516) = 516. Width 500: main min is 336 and sidebar max is 160.
    /// </summary>
    static void UpdateColumnLimits(FixedDetailLayout layout)
    {
        var mainMinimum = Math.Min(480, Math.Max(0, layout.Root.Bounds.Width - 164));
        layout.Root.ColumnDefinitions[0].MinWidth = mainMinimum;
        layout.SidebarColumn.MaxWidth = Math.Max(160,
            Math.Min(720, layout.Root.Bounds.Width - mainMinimum - 4));
    }

    bool UpdateActiveSelection(StockDetailProfile profile, Security security)
    {
        // 证券、邻居、列表和叠加图已经切到同一只股票，不能再落入旧异步的补偿链。
        _pendingSourceTicket = null;
        // When the profile changes, a splitter drag in progress loses its capture and any open
        // shell drawer is closed. The method returns whether the profile changed.
        var profileChanged = profile != _activeProfile;
        if (profileChanged)
        {
            if (_fixedLayout is { } layout && ReferenceEquals(
                    _sidebarResizePointer?.Captured, layout.Splitter))
                _sidebarResizePointer!.Capture(null);
            (TopLevel.GetTopLevel(this) as CalreVioShellDrawerHost)?.CloseShellDrawer(true);
        }
        _activeProfile = profile;
        _security = security;
        return profileChanged;
    }

    void UpdateSidebar(StockDetailProfile profile, Security security)
    {
        // The width file path is resolved once, as soon as a user identity is available, and a
        // restore is started in the background.
        if (_sidebarWidthPath is null
            && CurrentUserStorageIdentity.TryResolve(out var identity))
        {
            _sidebarWidthPath = Path.Combine(AppPaths.GetUserRootDir(identity),
                "stock-detail", "sidebar-widths.json");
            _ = RestoreSidebarWidthsAsync(_sidebarWidthPath);
        }

        if (!profile.UsesFixedSidebar) return;
        var layout = _fixedLayout ??= CreateFixedDetailLayout();
        // One sidebar is kept per profile. Its stored width is applied only when the host switches
        // to a different sidebar, so a drag made on the current one is kept.
        if (!_sidebars.TryGetValue(profile, out var sidebar))
        {
            sidebar = new(profile);
            _sidebars.Add(profile, sidebar);
        }
        sidebar.security = security;
        if (!ReferenceEquals(layout.SidebarHost.Child, sidebar))
        {
            layout.SidebarHost.Child = sidebar;
            ApplySidebarWidth(layout, profile.StorageKey);
        }
    }

    static Control CreateQuoteHeader(DiyLayoutNode node)
    {
        // The clamp keeps an out-of-range ActiveTabIndex on a real tab: index 5 with 3 tabs uses
        // the last tab.
        var active = node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)];
        var header = ModuleHost.CreateWidget(WidgetKeys.SecurityHeader, active.WidgetConfigJson);
        ServiceLocator.GetService<IQuoteHeaderPreferences>().Attach(header);
        return header;
    }

    void ApplySidebarWidth(FixedDetailLayout layout, string key)
    {
        var column = layout.SidebarColumn;
        // Default widths are 408 for Securities and 280 for other profiles. Non-finite values fall
        // back to 280, and the result is clamped to the column limits, so a saved 900 becomes 720.
        var width = _sidebarWidths.GetValueOrDefault(key,
            key == StockDetailProfile.Securities.StorageKey ? 408 : 280);
        if (!double.IsFinite(width)) width = 280;
        column.Width = new(Math.Clamp(width, column.MinWidth, column.MaxWidth));
    }

    /// <summary>
    /// True only when the first child is a container holding exactly one tab, the watch list.
    /// </summary>
    static bool HasLeadingWatchList(DiyLayoutNode split)
        => split.FirstChild is
        {
            Type: DiyLayoutNode.NodeType.Container,
            Tabs: [var tab]
        } && tab.WidgetKey == WidgetKeys.FutureQuotationPageLeftItem;


    /// <summary>
    /// Returns null, meaning no override, when there is no leading watch list or while the load is
    /// pending. A saved width wins; otherwise the first proportional width is kept and reused.
    /// </summary>
    double? ResolveWatchListWidth(DiyLayoutNode split, double proportionalWidth)
    {
        if (!HasLeadingWatchList(split)) return null;
        if (GetSavedWatchListWidth() is { } saved) return saved;
        // 用户宽度异步加载完成前不盖上默认比例，避免重进后短暂回弹。
        if (!_sidebarWidthsLoaded && _sidebarWidthLoad is not null) return null;
        return _initialWatchListWidth ??= proportionalWidth;
    }

    double? GetSavedWatchListWidth()
    {
        // Only finite positive widths count, so the 0 written by ResetLayout falls back to a
        // proportional width.
        return _sidebarWidths.TryGetValue(WatchListWidthKey, out var width)
            && double.IsFinite(width) && width > 0 ? width : null;
    }

    void OnWatchListWidthChanged(DiyLayoutNode split, double width)
    {
        if (!HasLeadingWatchList(split)) return;
        _sidebarWidths[WatchListWidthKey] = width;
        if (_sidebarWidthPath is { } path) _ = SaveSidebarWidthsAsync(path);
    }

    // 单次读取并合并多路等待者先写入的新值。
    async Task LoadSidebarWidthsAsync(string path)
    {
        // The task is created once; later calls, even with another path, await the same read. A
        // failed or empty read yields an empty dictionary.
        _sidebarWidthLoad ??= Task.Run(() =>
            JsonHelper.TryReadJsonFileData<Dictionary<string, double>>(path, out var saved)
            && saved is not null
                ? saved
                : new Dictionary<string, double>());
        try
        {
            // TryAdd keeps widths set in memory before the load finished, such as a drag during
            // startup, over the values from the file.
            foreach (var (key, width) in await _sidebarWidthLoad)
                _sidebarWidths.TryAdd(key, width);
        }
        finally { _sidebarWidthsLoaded = true; }
    }

    // 加载完成前先使用默认宽度；加载后再回填已保存的拖拽值。
    // 注册保护发生在第一个 await 之前，避免同一进程重复启动读取文件。
    async Task RestoreSidebarWidthsAsync(string path)
    {
        try
        {
            // After loading, the stored width is reapplied for a fixed-sidebar profile. The split
            // layout is invalidated so ResolveWatchListWidth runs again now that the load has
            // finished.
            await LoadSidebarWidthsAsync(path);
            if (_disposed) return;
            if (_activeProfile is { UsesFixedSidebar: true } profile
                && _fixedLayout is { } layout)
                ApplySidebarWidth(layout, profile.StorageKey);
            ActiveWorkspace?.InvalidateSplitLayout();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[StockDetailPage] 读取详情分栏宽度失败: {ex}");
        }
    }

    async Task SaveSidebarWidthsAsync(string path)
    {
        try
        {
            // Waiting for the load first merges the file's values before the file is overwritten;
            // a copy of the dictionary is saved.
            await LoadSidebarWidthsAsync(path);
            await JsonHelper.SaveJsonFileAsync(new Dictionary<string, double>(_sidebarWidths), path);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[StockDetailPage] 保存详情分栏宽度失败: {ex}");
        }
    }

    static bool ApplySource(DiyPage page, SecuritySelectionRequest source, Security selected,
        double? verticalOffset = null, Control? sourceControl = null)
    {
        // A block takes precedence over a list. Without a title, the block name or a default list
        // title is used; with neither source, the result is false.
        if (source.SourceBlock is { } block)
            return page.TryApplyExternalSecuritySource(block,
                source.SourceTitle ?? block.name, selected, source.SourceSort,
                verticalOffset);
        return source.SourceSecurities is { Count: > 0 } securities
            && page.TryApplyExternalSecurityList(securities, source.SourceTitle ?? "行情列表",
                selected, verticalOffset, sourceControl);
    }

    internal Guid? BeginSourceUpdate(Security security)
    {
        // A ticket is issued only for the current security on a live page, and each new ticket
        // replaces the previous one.
        if (_disposed || _security != security || ActiveWorkspace is null) return null;
        return _pendingSourceTicket = Guid.NewGuid();
    }

    internal void CancelSourceUpdate() => _pendingSourceTicket = null;

    internal bool TryCompleteSourceUpdate(Guid ticket, Security security,
        IReadOnlyList<Security> securities)
    {
        // The refresh lands only if the ticket is still pending and both the stored security and
        // the page's current security equal the one it was built for.
        if (_disposed || _pendingSourceTicket != ticket || _security != security
            || ActiveWorkspace is not { } page || !page.TryGetCurrentSecurity(out var current)
            || current != security) return false;
        _pendingSourceTicket = null;
        var source = new SecuritySelectionRequest
        {
            Security = security,
            SourceSecurities = securities,
            SourceTitle = "行情列表"
        };
        // On success the refreshed list becomes the remembered source for later switches and
        // resets.
        if (!ApplySource(page, source, security)) return false;
        _source = source;
        return true;
    }

    public void ResetLayout()
    {
        _pendingSourceTicket = null;
        if (ActiveWorkspace is not { } page) return;
        if (page.TryGetCurrentSecurity(out var security)) _security = security;
        _initialWatchListWidth = null;
        // Writing 0 to the watch-list width discards the saved width, so the proportional default
        // is recomputed.
        _sidebarWidths[WatchListWidthKey] = 0;
        if (_sidebarWidthPath is { } widthPath) _ = SaveSidebarWidthsAsync(widthPath);
        page.ResetToDefaultLayout();
        if (_fixedLayout?.SidebarHost.Child is StockDetailSidebar sidebar)
        {
            sidebar.security = _security;
            sidebar.ResetTabs();
        }
        // After the layout reset, the remembered list source and the current security are applied
        // again.
        if (_source is not null)
            ApplySource(page, _source, _security);
        if (Security.IsGood(_security))
            page.ApplySecuritySelection(_security);
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The sidebar and grid children are detached before the pages
        // and sidebars are disposed, and event subscribers are dropped.
        if (_disposed) return;
        _disposed = true;
        Content = null;
        if (_fixedLayout is { } layout)
        {
            layout.SidebarHost.Child = null;
            layout.Root.Children.Clear();
            _fixedLayout = null;
        }
        foreach (var workspace in _workspaces.Values) workspace.Page.Dispose();
        foreach (var sidebar in _sidebars.Values) sidebar.Dispose();
        _workspaces.Clear();
        _sidebars.Clear();
        _activeWorkspace = null;
        ActiveWorkspaceChanged = null;
        _source = null;
    }

    sealed record FixedDetailLayout(FxGrid Root, FxBorder SidebarHost,
        FxGridSplitter Splitter)
    {
        /// <summary>
        /// The sidebar is the third grid column, after the main page and the splitter.
        /// </summary>
        public ColumnDefinition SidebarColumn => Root.ColumnDefinitions[2];
    }

    sealed record DetailWorkspace(StockDetailProfile Profile, DiyPage Page,
        DiyLayoutNode DefaultLayout)
    {
        /// <summary>
        /// Set on the first Select into this workspace so that the default list fallback runs only
        /// once.
        /// </summary>
        public bool SourceInitialized { get; set; }
    }
}
