/*
 * Builds and caches the controls of a market workspace: one page per tab id, created lazily
 * through CreateSlot and kept in _categoryPages, plus one shared stock detail page. Every grid,
 * chart, widget and page it creates goes into an ownership list, and every selection subscription
 * into _unsubscribe, so Dispose can tear everything down. Release callbacks handed to child pages
 * take single items out of these lists earlier. A picked security flows through SetSecurity to the
 * detail page and to every registered receiver, while the watchlist adds a selection-state path
 * that may finish asynchronously on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.Model;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Interface.Chart;
using GalvaRia.Util;
using GalvaRia.Logging;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Workspace.DiyPage;
using Avalonia.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using GalvaRia.Business;

namespace GalvaRia.Product.Pages;

internal sealed class MarketWorkspaceContent : IDisposable
{
    /// <summary>
    /// Passed unchanged to every themed child page and board view this class builds.
    /// </summary>
    private readonly MarketWorkspaceThemeResources _themeResources;
    /// <summary>
    /// Last request that carried a source block or at least one source security; it only feeds the
    /// first selection made by CreateDetailWorkspace.
    /// </summary>
    private SecuritySelectionRequest? _sourceRequest;
    /// <summary>
    /// Set when the extension tab bar is built; until the extended page exists, SelectExtension has
    /// nothing to act on.
    /// </summary>
    private FxOverflowTabBar? _extensionTabs;
    /// <summary>
    /// When this factory is set and returns non-null, board pages use its control instead of
    /// CreateGrid; only the internal constructor sets it.
    /// </summary>
    private readonly Func<BoardDefinition, Control>? _boardGridFactory;
    /// <summary>
    /// Same substitution for board analysis charts, keyed by period instead of storage key.
    /// </summary>
    private readonly Func<string, Control>? _boardAnalysisChartFactory;
    /// <summary>
    /// Widgets owned here; each gets StopDataFeed and Dispose, either in ReleaseGrid or in Dispose.
    /// </summary>
    private readonly List<Widget> _widgets = new();
    /// <summary>
    /// Disposables owned here, including board views, analysis charts and hosts, disposed in
    /// Dispose or removed by the release callbacks.
    /// </summary>
    private readonly List<IDisposable> _pages = new();
    /// <summary>
    /// Page cache keyed by tab id with ordinal comparison, so each id builds its page once.
    /// </summary>
    private readonly Dictionary<string, Control> _categoryPages = new(StringComparer.Ordinal);
    /// <summary>
    /// Traditional market pages, torn down through WidgetLifecycleDisposer.DisposeTree rather than
    /// a plain Dispose.
    /// </summary>
    private readonly List<Control> _marketPages = new();
    private StockDetailPage? _detailPage;
    /// <summary>
    /// Every unsubscribe action, run all at once in Dispose.
    /// </summary>
    private readonly List<Action> _unsubscribe = new();
    /// <summary>
    /// Maps a bound control to its unsubscribe action, so one control can be unbound early; the
    /// same action is also held in _unsubscribe.
    /// </summary>
    private readonly Dictionary<Control, Action> _selectionUnbind = new();
    /// <summary>
    /// Charts and widgets that must follow the workspace security; SetSecurity writes to each one.
    /// </summary>
    private readonly List<ISecuritySettable> _receivers = new();
    /// <summary>
    /// Starts as BadSecurity, so the detail page falls back to a default code until a good security
    /// arrives.
    /// </summary>
    private Security _security = Security.BadSecurity;
    private readonly FavoriteAnalysisSelection _favoriteAnalysisSelection = new();
    /// <summary>
    /// True when SetSecurity ran while the detail page was not in the visual tree;
    /// ActivateDetailSelection replays it.
    /// </summary>
    private bool _pendingDetailSelection;
    private bool _disposed;

    internal StockDetailPage? DetailPage => _detailPage;
    public DiyPage? DetailWorkspace => _detailPage?.ActiveWorkspace;
    public event EventHandler? DetailWorkspaceChanged;

    public MarketWorkspaceContent()
        : this((MarketWorkspaceThemeResources?)null)
    {
    }

    public MarketWorkspaceContent(MarketWorkspaceThemeResources? themeResources)
    {
        _themeResources = themeResources;
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the theme resources stay null on this path.
    /// </summary>
    internal MarketWorkspaceContent(
        Func<BoardDefinition, Control>? boardGridFactory,
        Func<string, Control>? boardAnalysisChartFactory)
        : this()
    {
        _boardGridFactory = boardGridFactory;
        _boardAnalysisChartFactory = boardAnalysisChartFactory;
    }
    /// <summary>
    /// Any slot other than the two handled ones yields null.
    /// </summary>
    public Control? CreateSlot(MarketWorkspaceSlot slot, MarketWorkspaceTab tab)
    {
        return slot switch
        {
            MarketWorkspaceSlot.DetailWorkspace => CreateDetailWorkspace(),
            MarketWorkspaceSlot.TabContent => CreatePage(tab.Id),
            _ => null
        };
    }

    /// <summary>
    /// A security-receiving widget is registered and given the current security at once, so it does
    /// not start empty.
    /// </summary>
    private Widget CreateWidget(string key, bool receivesSecurity = true, string? config = null)
    {
        var widget = ModuleHost.CreateWidget(key, config);
        _widgets.Add(widget);
        if (receivesSecurity && widget is ISecuritySettable settable)
        {
            _receivers.Add(settable);
            settable.security = _security;
        }
        return widget;
    }

    /// <summary>
    /// Returns the cached detail page on later calls; only the first call issues a selection,
    /// combining the current or default security with the saved source context.
    /// </summary>
    private Control CreateDetailWorkspace()
    {
        if (_detailPage != null)
        {
            return _detailPage;
        }

        var page = CreateDetailPage();
        page.Select(new SecuritySelectionRequest
        {
            Security = Security.IsGood(_security) ? _security : new Security("USHI", "1A0001"),
            SourceBlock = _sourceRequest?.SourceBlock,
            SourceSort = _sourceRequest?.SourceSort,
            SourceSecurities = _sourceRequest?.SourceSecurities,
            SourceTitle = _sourceRequest?.SourceTitle
        });
        return page;
    }

    /// <summary>
    /// The subscription re-raises workspace changes as DetailWorkspaceChanged; Dispose removes it
    /// before disposing the page.
    /// </summary>
    private StockDetailPage CreateDetailPage()
    {
        _detailPage = new StockDetailPage();
        _detailPage.ActiveWorkspaceChanged += OnDetailWorkspaceChanged;
        return _detailPage;
    }

    private void OnDetailWorkspaceChanged(object? sender, EventArgs e)
    {
        DetailWorkspaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stores the security directly without notifying receivers, and builds the detail page if it
    /// does not exist yet.
    /// </summary>
    public bool SelectDetail(SecuritySelectionRequest request)
    {
        _pendingDetailSelection = false;
        _security = request.Security;
        return (_detailPage ?? CreateDetailPage()).Select(request);
    }

    /// <summary>
    /// Replays a selection made while the detail page was detached. For example, SetSecurity with
    /// the page off screen sets the flag, and a later call here selects that security.
    /// </summary>
    public void ActivateDetailSelection()
    {
        if (_pendingDetailSelection && Security.IsGood(_security))
        {
            SelectDetail(new SecuritySelectionRequest { Security = _security });
        }
    }

    public void ShowDetailF10()
    {
        DetailWorkspace?.TryActivateCurrentPanelTabByWidgetKey(WidgetKeys.FuturesF10);
    }
    public void ResetDetailLayout()
    {
        _detailPage?.ResetLayout();
    }

    /// <summary>
    /// Caches every id, unknown ones included, so a second request returns the same control
    /// instance.
    /// </summary>
    private Control CreatePage(string id) =>
        _categoryPages.TryGetValue(id, out var page) ? page : _categoryPages[id] = CreatePageCore(id);

    /// <summary>
    /// Builds the page if needed. A navigation page reports its own path; a MarketPage with a
    /// secondary tab key returns just that key; anything else returns an empty path.
    /// </summary>
    internal IReadOnlyList<string> GetNavigationPath(string id)
    {
        var page = CreatePage(id);
        return page is IMarketNavigationPage navigation
            ? navigation.NavigationPath
            : page is MarketPage marketPage && marketPage.GetCurrentTabPath().SecondaryKey is { } secondaryKey
                ? [secondaryKey]
                : Array.Empty<string>();
    }

    /// <summary>
    /// An empty path succeeds without building the page. A MarketPage accepts only a one-element
    /// path, which is resolved against its current primary key.
    /// </summary>
    internal bool Navigate(string id, IReadOnlyList<string> path)
    {
        if (path.Count == 0)
        {
            return true;
        }

        var page = CreatePage(id);
        if (page is IMarketNavigationPage navigation)
        {
            return navigation.Navigate(path);
        }

        return page is MarketPage marketPage
            && path.Count == 1
            && marketPage.TryNavigateToTab(marketPage.GetCurrentTabPath().PrimaryKey, path[0]);
    }

    /// <summary>
    /// Hushenjing, discovery and board pages are owned through _pages; traditional pages go to
    /// _marketPages; the watchlist registers itself; the fallback empty panel is not tracked.
    /// </summary>
    private Control CreatePageCore(string id) => id switch
    {
        "market.watchlist" => CreateWatchlist(),
        "market.hs" => Own(CreateHushenjingPage()),
        "market.futures" => CreateTraditionalMarketPage("期货", "market-futures"),
        "market.hk" => CreateBoardPage(
            new[]
            {
                Board("全部港股", Blocks.all_hk_stock, board_type.hk_stock_type),
                Board("港股主板", Blocks.hk_main, board_type.hk_stock_type),
                Board("创业板", Blocks.hk_cyb, board_type.hk_stock_type),
                Board("恒指成分股", Blocks.hk_hzcfg, board_type.hk_stock_type),
                Board("国企H股", Blocks.hk_gqhg, board_type.hk_stock_type),
                Board("红筹股", Blocks.hk_hcg, board_type.hk_stock_type),
                Board("港股指数", Blocks.hk_index, board_type.index_type)
            },
            sortField: QuoteFields.rise_percentage,
            sortOrder: SortOrder.Descending),
        "market.us" => CreateBoardPage(
            new[]
            {
                Board("全部美股", Blocks.all_us_stock, board_type.union_usa),
                Board("标普成分股", Blocks.UsaBPCFG, board_type.union_usa),
                Board("道指成分股", Blocks.UsaDZCFG, board_type.union_usa),
                Board("纳指成分股", Blocks.UsaNZCFG, board_type.union_usa)
            },
            sortField: QuoteFields.rise_percentage,
            sortOrder: SortOrder.Descending),
        "market.uk" => CreateBoardPage(
            new[]
            {
                Board("全部英股", Blocks.all_uk_stock, board_type.union_uk),
                Board("伦交所GDR", Blocks.england_GDR, board_type.union_uk)
            },
            sortField: QuoteFields.rise_percentage,
            sortOrder: SortOrder.Descending),
        "market.global" => CreateTraditionalMarketPage("环球", "market-global"),
        "market.extended" => CreateExtended(),
        "market.discover" => Own(new DiscoveryNewsPage()),
        _ => new GalvaRiaEmptyStatePanel("暂无行情")
    };
    /// <summary>
    /// The hooks give the list page its grid factory, panorama, trend and day charts, sector chart,
    /// quote core lookup and the two release callbacks, so everything it creates stays owned here.
    /// </summary>
    private HushenjingListsPage CreateHushenjingPage()
    {
        return new HushenjingListsPage(
            new HushenjingListsPage.Hooks(
                (spec, title) =>
                {
                    var board = new BoardDefinition(title, spec.Block, spec.BoardType);
                    // Column settings are offered only for grids that use live data and are not
                    // industry blocks.
                    var supportColumnSettings = !spec.UseLocalQuoteSnapshot
                        && spec.BoardType is not board_type.Industry_block_type;
                    // These grids are not bound to workspace selection, so clicking rows here does
                    // not change the workspace security.
                    var grid = CreateGrid(
                        board,
                        spec.SortField,
                        spec.SortOrder,
                        explainEmpty: false,
                        bindWorkspaceSelection: false,
                        showLoading: true,
                        supportColumnSettings: supportColumnSettings,
                        useLocalQuoteSnapshot: spec.UseLocalQuoteSnapshot);
                    // With explainEmpty false, CreateGrid returns a MarketBoardView; it returns
                    // another control only when grid creation fails, and that control is wrapped
                    // so the hook always gets a view.
                    return grid as MarketBoardView ?? new MarketBoardView(grid, _themeResources);
                },
                () => Own(new AStockPanoramaPanel()),
                () => CreateMarketAnalysisChart("market-hs-analysis", Periods.trend.Key),
                () => CreateMarketAnalysisChart("market-hs-analysis", Periods.day.Key,
                    [IndicatorIds.CandleMaIndicatorId, IndicatorIds.CandleKdjIndicatorId]),
                CreateSectorDayChart,
                () => ServiceLocator.TryGetService<IQuoteDataCore>(),
                ReleaseGrid,
                ReleasePanorama),
            _themeResources);
    }

    private Control CreateSectorDayChart()
    {
        // Configured for the day cycle with linkage off, MA and KDJ indicators; it is not a
        // receiver, so it ignores the workspace security.
        var chart = ModuleHost.CreateWidget(
            WidgetKeys.ComboChart,
            JsonHelper.SerializeObjectByModel(new { cycle = Periods.day.Key, linkage = false, indicators = new[] { IndicatorIds.CandleMaIndicatorId, IndicatorIds.CandleKdjIndicatorId } }, null));
        _widgets.Add(chart);
        return chart;
    }

    /// <summary>
    /// Disposes only when the panel was still owned, so a repeated release does nothing.
    /// </summary>
    private void ReleasePanorama(Control panel)
    {
        UnbindSelection(panel);
        if (panel is IDisposable disposable && _pages.Remove(disposable))
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// Removes the action from both collections before running it, so Dispose will not run it a
    /// second time.
    /// </summary>
    private void UnbindSelection(Control control)
    {
        if (_selectionUnbind.Remove(control, out var unbind))
        {
            _unsubscribe.Remove(unbind);
            unbind();
        }
    }

    /// <summary>
    /// The view is always disposed; the inner widget is stopped and disposed only if it was still
    /// owned.
    /// </summary>
    private void ReleaseGrid(MarketBoardView view)
    {
        UnbindSelection(view.GridControl);
        if (view.GridControl is Widget widget && _widgets.Remove(widget))
        {
            widget.StopDataFeed();
            widget.Dispose();
        }
        _pages.Remove(view);
        view.Dispose();
    }

    /// <summary>
    /// Records ownership and returns the same instance, so creation and registration fit in one
    /// expression.
    /// </summary>
    private T Own<T>(T page) where T : Control, IDisposable
    {
        _pages.Add(page);
        return page;
    }

    /// <summary>
    /// The favorite page sits in the table host, and two charts that follow the workspace security
    /// sit beside it; the host itself is owned through _pages.
    /// </summary>
    private Control CreateWatchlist()
    {
        var favorite = Own(new FavoritePage());
        BindWatchlistSelection(favorite);
        var watchlist = new HushenjingBodyHost();
        watchlist.TableHost.Content = favorite;
        watchlist.SetAnalysisVisible(true);
        watchlist.AnalysisHost.Child = new MarketAnalysisCharts(
            CreateMarketAnalysisChart("market-watchlist-analysis", Periods.trend.Key, receivesSecurity: true),
            CreateMarketAnalysisChart("market-watchlist-analysis", Periods.day.Key, receivesSecurity: true));
        _pages.Add(watchlist);
        return watchlist;
    }

    private Control CreateTraditionalMarketPage(string primaryKey, string storageScope)
    {
        var page = new MarketPage(primaryKey, storageScope, _themeResources);
        _marketPages.Add(page);
        return page;
    }

    /// <summary>
    /// Boards default to the hsag board type when none is given.
    /// </summary>
    private static BoardDefinition Board(string title, Block block, board_type type = board_type.hsag_type) => new(title, block, type);

    /// <summary>
    /// Grids are looked up by title with First, so titles must be unique and must match the names
    /// passed to the list page. Both charts share a storage key built from the first board's block
    /// id.
    /// </summary>
    private Control CreateBoardPage(
        IReadOnlyList<BoardDefinition> boards,
        QuoteField? sortField = null,
        SortOrder sortOrder = SortOrder.None,
        bool showNavigationBottomDivider = true)
    {
        // The release callback handles MarketBoardView only; other controls returned by the
        // factories are left alone.
        return Own(new MarketListsPage(
            boards.Select(board => board.Title).ToArray(),
            title => _boardGridFactory?.Invoke(boards.First(board => board.Title == title))
                     ?? CreateGrid(boards.First(board => board.Title == title), sortField, sortOrder, explainEmpty: false),
            () => _boardAnalysisChartFactory?.Invoke(Periods.trend.Key)
                  ?? CreateMarketAnalysisChart($"market-board-{boards[0].Block.id}-analysis", Periods.trend.Key),
            () => _boardAnalysisChartFactory?.Invoke(Periods.day.Key)
                  ?? CreateMarketAnalysisChart($"market-board-{boards[0].Block.id}-analysis", Periods.day.Key,
                      [IndicatorIds.CandleMaIndicatorId, IndicatorIds.CandleKdjIndicatorId]),
            control => { if (control is MarketBoardView view) ReleaseGrid(view); },
            _themeResources,
            showNavigationBottomDivider));
    }

    /// <summary>
    /// Every chart is owned; only when receivesSecurity is set does it also follow the workspace
    /// security, starting from the current one.
    /// </summary>
    private Control CreateMarketAnalysisChart(
        string storageKey,
        string period,
        IReadOnlyList<string>? indicators = null,
        bool receivesSecurity = false)
    {
        var chart = new MarketAnalysisChartSlot(storageKey, period, indicators);
        _pages.Add(chart);
        if (receivesSecurity)
        {
            _receivers.Add(chart);
            chart.security = _security;
        }
        return chart;
    }

    /// <summary>
    /// Without a sort field the grid sorts by full code, and it freezes two columns.
    /// </summary>
    internal Control CreateGrid(
        BoardDefinition board,
        QuoteField? sortField = null,
        SortOrder sortOrder = SortOrder.None,
        bool explainEmpty = true,
        bool bindWorkspaceSelection = true,
        bool showLoading = false,
        bool supportColumnSettings = true,
        bool useLocalQuoteSnapshot = false)
    {
        var gridWidget = SecurityGridHelper.CreateSecurityGridByType(new SecurityGridConfigModel
        {
            ReqBlock = board.Block,
            BoardType = board.Type,
            SortField = sortField ?? QuoteFields.full_code,
            SortOrder = sortOrder,
            GridDisplayName = board.Title,
            IsSupportColumnSet = supportColumnSettings,
            UseLocalQuoteSnapshot = useLocalQuoteSnapshot,
            DefaultFrozenColumnCount = 2,
            IsSupportOrderMenuItem = false
        });
        // A failed grid yields an untracked empty state panel, with no widget registered and no
        // selection bound.
        if (gridWidget is null)
        {
            return new GalvaRiaEmptyStatePanel("行情列表初始化失败");
        }
        _widgets.Add(gridWidget);
        if (bindWorkspaceSelection)
        {
            BindSelection(gridWidget);
        }

        // explainEmpty decides the wrapper: a plain board view with an optional loading state, or
        // a state view that can explain an empty board using its block and title.
        if (!explainEmpty)
        {
            return Own(new MarketBoardView(gridWidget, _themeResources, showLoading));
        }

        return Own(new MarketBoardStateView(gridWidget, board.Block, board.Title));
    }

    /// <summary>
    /// The first interface that matches wins; a control implementing neither gets no binding.
    /// Rebinding the same control replaces its map entry, but the earlier action stays in
    /// _unsubscribe.
    /// </summary>
    private void BindSelection(Control control)
    {
        if (control is ISecuritySelectionObservable observable)
        {
            EventHandler<SecuritySelectionChangedEventArgs> handler = (_, e) => SetSecurity(e.Security);
            observable.SecuritySelectionChanged += handler;
            Action unbind = () => observable.SecuritySelectionChanged -= handler;
            _unsubscribe.Add(unbind);
            _selectionUnbind[control] = unbind;
            return;
        }
        if (control is ISecurityGridSelectionInterface selection)
        {
            // 板块行情列表只跟随用户主动点击；宿主首次绑定时自选已经持有（1A0001）。
            // 详情面板仍监听 SecuritySelectionRequest，仅不同步平级列表的初始自动选中。
            selection.AutoSelectedFirstSecurity = false;
            // Only user-driven selections reach SetSecurity. An empty selection becomes
            // BadSecurity, which SetSecurity rejects.
            EventHandler handler = (_, e) =>
            {
                if (e is SelectedSecuritiesArgs args && args.SelectionSource == SecuritySelectionSource.UserInteraction)
                {
                    SetSecurity(selection.SelectedSecurities?.FirstOrDefault() ?? Security.BadSecurity);
                }
            };
            selection.SecuritySelectionChanged += handler;
            Action unbind = () => selection.SecuritySelectionChanged -= handler;
            _unsubscribe.Add(unbind);
            _selectionUnbind[control] = unbind;
        }
    }

    /// <summary>
    /// BindSelection subscribes first, so on a user pick SetSecurity runs before the pick is
    /// recorded against the current group and group version.
    /// </summary>
    private void BindWatchlistSelection(FavoritePage favorite)
    {
        BindSelection(favorite);
        // SelectedSecuritiesArgs 只识别结果；来源必须绑定到各自的 SecuritySelectionChanged 入口。
        EventHandler<SecuritySelectionChangedEventArgs> userSelectionHandler = (_, e) =>
        {
            var state = favorite.CurrentAnalysisSelectionState;
            _favoriteAnalysisSelection.MarkUserSelection(state.Group, state.GroupVersion, e.Security);
        };
        favorite.SecuritySelectionChanged += userSelectionHandler;
        _unsubscribe.Add(() => favorite.SecuritySelectionChanged -= userSelectionHandler);

        // State changes are applied only while the favorite page is on screen; the initial state
        // below is applied right away either way.
        Action<FavoriteAnalysisSelectionState> stateHandler = state =>
        {
            if (favorite.IsAttachedToVisualTree())
            {
                ApplyFavoriteAnalysisState(state, favorite);
            }
        };
        favorite.AnalysisSelectionStateChanged += stateHandler;
        _unsubscribe.Add(() => favorite.AnalysisSelectionStateChanged -= stateHandler);
        ApplyFavoriteAnalysisState(favorite.CurrentAnalysisSelectionState, favorite);
    }

    /// <summary>
    /// The update can carry a security to apply and sync back into the page, a main contract
    /// fallback request, both, or neither.
    /// </summary>
    private void ApplyFavoriteAnalysisState(FavoriteAnalysisSelectionState state, FavoritePage favorite)
    {
        if (_disposed)
        {
            return;
        }

        var update = _favoriteAnalysisSelection.ApplyState(state, new Security("USHI", "1A0001"), _security);
        if (update.Security is { } security)
        {
            SetSecurity(security);
            favorite.SyncAnalysisSelection(security);
        }
        if (update.MainContractFallbackRequest is { } request && favorite.IsAttachedToVisualTree())
        {
            // Runs unawaited; the load reports its own failures and returns to the UI thread.
            _ = LoadMainContractFallbackAsync(request, favorite);
        }
    }

    /// <summary>
    /// Because of ConfigureAwait(false), the continuation may run off the UI thread, so applying
    /// the result is posted back to the dispatcher. A failed load is logged and nothing is applied.
    /// </summary>
    private async Task LoadMainContractFallbackAsync(FavoriteMainContractFallbackRequest request, FavoritePage favorite)
    {
        List<Security> securities;
        try
        {
            securities = await MainContractClass.Getinstance().GetCacheMainContractSecutiry()
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[MarketWorkspaceContent] 自选分析图主力合约回退加载失败: {ex.Message}");
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            // The workspace may have been disposed, or the page detached, while the load was
            // running.
            if (_disposed || !favorite.IsAttachedToVisualTree())
            {
                return;
            }

            // The selection object decides whether the loaded list still yields a security for
            // this request; null means nothing to apply.
            var fallback = _favoriteAnalysisSelection.TryApplyMainContractFallback(
                request, securities);
            if (fallback is not null)
            {
                SetSecurity(fallback);
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Unknown titles get an empty state panel. The tab bar starts hidden, and its metrics are
    /// written as resources scoped to the module primary tab bar.
    /// </summary>
    private Control CreateExtended()
    {
        return CreateTabs(
            MarketWorkspaceModel.ExtensionItems,
            title => title switch
            {
                "债券" => CreateBoardPage(
                    new[]
                    {
                        Board("小公募", Blocks.xiaogongmu_bonds, board_type.bonds_type),
                        Board("可转债", Blocks.convertible_bonds, board_type.bonds_type)
                    },
                    showNavigationBottomDivider: false),
                "外汇" => CreateTraditionalMarketPage("外汇", "market-extension-forex"),
                "黄金" => CreateTraditionalMarketPage("黄金", "market-extension-gold"),
                "期权" => CreateTraditionalMarketPage("期权", "market-extension-options"),
                "外盘" => CreateTraditionalMarketPage("外盘", "market-extension-overseas"),
                _ => new GalvaRiaEmptyStatePanel("暂无行情")
            },
            tabs =>
            {
                _extensionTabs = tabs;
                tabs.IsVisible = false;
                SetPrimaryScopedMetric(tabs, nameof(FxOverflowTabBar.FontWeight), FontWeightKeys.Normal);
                SetPrimaryScopedMetric(tabs, nameof(FxOverflowTabBar.ActiveFontWeight), FontWeightKeys.Medium);
                // The horizontal padding is an expression that adds the small and extra-small
                // padding keys.
                SetPrimaryScopedMetric(
                    tabs,
                    nameof(FxOverflowTabBar.Padding) + ".X",
                    ComponentMetricKeys.PaddingSm + "+" + ComponentMetricKeys.PaddingXs);
                SetPrimaryScopedMetric(tabs, nameof(FxOverflowTabBar.Padding) + ".Y", ComponentMetricKeys.PaddingXs);
                SetPrimaryScopedMetric(tabs, nameof(FxOverflowTabBar.ItemGap), ComponentMetricKeys.GapXs);
                SetPrimaryScopedMetric(
                    tabs,
                    nameof(FxOverflowTabBar.ContentMargin) + ".Left",
                    ComponentMetricKeys.PaddingMd);
                SetPrimaryScopedMetric(
                    tabs,
                    nameof(FxOverflowTabBar.ContentMargin) + ".Right",
                    ComponentMetricKeys.PaddingMd);
                SetPrimaryScopedMetric(
                    tabs,
                    nameof(FxOverflowTabBar.ContentMargin) + ".Top",
                    ComponentMetricKeys.PaddingSm);
                SetPrimaryScopedMetric(
                    tabs,
                    nameof(FxOverflowTabBar.ContentMargin) + ".Bottom",
                    ComponentMetricKeys.PaddingSm);
                tabs.ForegroundBrushKey = "Brush.TextSecondary";
                tabs.ActiveForegroundBrushKey = "Brush.TextPrimary";
                tabs.ActiveBackgroundBrushKey = "Brush.Transparent";
                tabs.ShowSeparators = false;
                MarketNavigationTabs.ConfigurePrimary(
                    tabs,
                    FontKeys.Normal,
                    LineHeightKeys.Height16);
            });
    }

    /// <summary>
    /// Titles outside ExtensionItems are ignored, as are calls made before the extended page
    /// exists.
    /// </summary>
    public void SelectExtension(string title)
    {
        if (_extensionTabs is not null && MarketWorkspaceModel.ExtensionItems.Contains(title))
        {
            _extensionTabs.SelectedItem = title;
        }
    }
    private static Control CreateTabs(IReadOnlyList<string> titles, Func<string, Control> factory, Action<FxOverflowTabBar>? onCreated = null)
    {
        return new MarketCategoryTabs(titles, factory, onCreated);
    }

    /// <summary>
    /// Returns false only when disposed or when the security is null or bad. The detail page is
    /// reselected even for an unchanged security, while receivers are updated only on a change;
    /// picking the same security twice reselects the detail page but leaves the receivers alone.
    /// </summary>
    public bool SetSecurity(Security? security)
    {
        if (_disposed || Security.IsNullOrBad(security))
        {
            return false;
        }

        _pendingDetailSelection = true;
        if (_detailPage?.IsAttachedToVisualTree() == true)
        {
            _pendingDetailSelection = false;
            _detailPage.Select(new SecuritySelectionRequest { Security = security });
        }

        // Equality is checked after the detail page step, so a repeated pick still reaches the
        // detail page.
        if (_security == security)
        {
            return true;
        }

        _security = security;
        foreach (var receiver in _receivers)
        {
            receiver.security = security;
        }
        return true;
    }

    /// <summary>
    /// Ignored unless the request has a source block or at least one source security, so an empty
    /// request never clears saved context.
    /// </summary>
    public void SetSource(SecuritySelectionRequest request)
    {
        if (request.SourceBlock is null && request.SourceSecurities is not { Count: > 0 })
        {
            return;
        }

        _sourceRequest = request;
    }

    /// <summary>
    /// Handlers are removed before pages are disposed, so no selection event reaches a disposed
    /// workspace; a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_detailPage is not null)
        {
            _detailPage.ActiveWorkspaceChanged -= OnDetailWorkspaceChanged;
            _detailPage.Dispose();
            _detailPage = null;
        }
        DetailWorkspaceChanged = null;
        foreach (var unsubscribe in _unsubscribe)
        {
            unsubscribe();
        }
        // Iterates a copy, so removals from _pages during a page's Dispose do not break the loop.
        foreach (var page in _pages.ToArray())
        {
            page.Dispose();
        }
        foreach (var page in _marketPages)
        {
            WidgetLifecycleDisposer.DisposeTree(page);
        }
        foreach (var widget in _widgets)
        {
            widget.StopDataFeed();
            widget.Dispose();
        }

        _unsubscribe.Clear();
        _selectionUnbind.Clear();
        _receivers.Clear();
        _categoryPages.Clear();
        _pages.Clear();
        _marketPages.Clear();
        _widgets.Clear();
        _extensionTabs = null;
        _sourceRequest = null;
    }

    /// <summary>
    /// Board title, block and type; board pages look up grids by Title.
    /// </summary>
    internal sealed record BoardDefinition(
        string Title,
        Block Block,
        board_type Type);

    /// <summary>
    /// Stores an expression string in the tab bar's own resources, under a metric key made from the
    /// module primary tab bar scope and the property name.
    /// </summary>
    private static void SetPrimaryScopedMetric(FxOverflowTabBar tabs, string propertyName, string expression) =>
        tabs.Resources[FxComponentThemeTokens.MetricKey("avalonia.navigation.modulePrimaryTabBar", propertyName)] = expression;
}
