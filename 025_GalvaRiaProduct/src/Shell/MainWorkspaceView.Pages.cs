/*
 * Builds and caches the pages hosted by the main workspace: the favorites list with a resizable
 * chart column, the account and market workspaces, the custom page, and the portal dashboard and
 * module pages. Each getter creates its page on the first request and stores it in a field, so
 * event handlers are wired only once and later calls return the same instance. Saved layouts for
 * the favorites chart column and the account page go through validators set on
 * ValidateLoadedLayout; these rewrite older chart tabs in place before checking for required
 * widgets. A security picked in the favorites list is forwarded to the right-hand chart page.
 * Empty custom and portal pages show a browser view when a document and the browser service are
 * available, and a local fallback control otherwise.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.Business;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Product.Pages;
using GalvaRia.UI;
using GalvaRia.Workspace;
using GalvaRia.Workspace.DiyPage;
using System.Text.Json;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell;
/// <summary>
/// 产品主工作区宿主。
/// </summary>
public partial class MainWorkspaceView : UserControl, IMainPageSecuritySelectionHost
{

    /// <summary>
    /// 创建收藏页布局：左侧收藏列表，右侧图表区。
    /// </summary>
    private Control CreateFavoritePageLayout(FavoritePage favoritePage)
    {
        // Star columns share the width in proportion, so a ratio of 0.4 gives the list 0.4* and
        // the charts 0.6*, with the splitter's auto column between them.
        var layout = new FxGrid();
        layout.ColumnDefinitions.Add(new ColumnDefinition(FavoriteLeftColumnRatio, GridUnitType.Star));
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.ColumnDefinitions.Add(new ColumnDefinition(1 - FavoriteLeftColumnRatio, GridUnitType.Star));

        Grid.SetColumn(favoritePage, 0);
        layout.Children.Add(favoritePage);

        // A 4-pixel transparent splitter in the middle column lets the user drag the boundary
        // between the list and the charts.
        var splitter = new FxGridSplitter
        {
            Width = 4,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Columns
        };
        splitter.SetBackgroundKey("Brush.Transparent");
        Grid.SetColumn(splitter, 1);
        layout.Children.Add(splitter);

        var chartsPage = CreateFavoriteRightChartsPage();
        Grid.SetColumn(chartsPage, 2);
        layout.Children.Add(chartsPage);

        return layout;
    }

    private DiyPage CreateFavoriteRightChartsPage()
    {
        // The page is cached because ApplySecurityToFavoriteRightCharts also calls this method,
        // and both callers must reach the same instance.
        if (_favoriteRightChartsPage != null)
            return _favoriteRightChartsPage;

        // The storage key persists the user's layout, and IsFavoriteRightChartsLayoutValid judges
        // whatever layout is loaded from it.
        var options = DiyPageOptions.CreateContractPage(FavoriteRightChartsStorageKey);
        options.ShowPanelMenuButton = true;
        options.ValidateLoadedLayout = IsFavoriteRightChartsLayoutValid;
        _favoriteRightChartsPage = ProductWorkspace.Create(
            options,
            BuildFavoriteRightChartsDefaultLayout());
        return _favoriteRightChartsPage;
    }

    private static DiyLayoutNode BuildFavoriteRightChartsDefaultLayout()
    {
        // Two single-tab combo chart containers are built, each with its own preference scope. The
        // top one opens on the trend period and the bottom one on the day period, split vertically
        // at 0.5.
        var trendTab = DiyLayoutNode.CreateContainer(WidgetKeys.ComboChart, "图表");
        ApplyFavoriteRightChartConfig(
            trendTab.Tabs[0],
            QuoteRightTrendChartScopeId,
            Periods.trend.Key);
        var candleTab = DiyLayoutNode.CreateContainer(WidgetKeys.ComboChart, "图表");
        ApplyFavoriteRightChartConfig(
            candleTab.Tabs[0],
            QuoteRightCandleChartScopeId,
            Periods.day.Key);

        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            trendTab,
            candleTab,
            0.5);
    }

    /// <summary>
    /// Accepts a loaded layout only if it contains a current trend tab, a current day-candle tab
    /// and no empty container. Tabs are normalized in place while they are checked, so this mutates
    /// the loaded layout.
    /// </summary>
    private static bool IsFavoriteRightChartsLayoutValid(DiyLayoutNode root)
    {
        if (root == null)
            return false;

        // The containers are materialized once because they are walked twice, once for their tabs
        // and once for the empty-container check.
        var containers = root.EnumerateContainers().ToList();
        var hasTrendTab = false;
        var hasCandleTab = false;

        foreach (var tab in containers.SelectMany(container => container.Tabs))
        {
            // Normalization runs before the check, so a legacy trend or candle chart tab is
            // rewritten as a combo chart with the matching scope and then counts. Its title is
            // left unchanged and still has to be "图表".
            NormalizeLegacyQuoteRightChartTab(tab);
            if (IsFavoriteRightChartTabCurrent(
                tab,
                QuoteRightTrendChartScopeId,
                Periods.trend.Key))
            {
                hasTrendTab = true;
                // A tab that matched as the trend chart is not also tested as the candle chart.
                continue;
            }

            if (IsFavoriteRightChartTabCurrent(
                tab,
                QuoteRightCandleChartScopeId,
                Periods.day.Key))
            {
                hasCandleTab = true;
            }
        }

        var hasEmptyContainer = containers.Any(container => container.Tabs.Count == 0);
        return hasTrendTab && hasCandleTab && !hasEmptyContainer;
    }

    private static bool IsFavoriteRightChartTabCurrent(
        DiyPanelTabEntry tab,
        string expectedScopeId,
        string expectedInitialPeriodKey)
    {
        // A tab is current only if all of these hold: the widget key is ComboChart
        // (case-insensitive), the title is exactly "图表", the config JSON parses, and its scope id
        // matches exactly. The period key is then compared ignoring case.
        if (!string.Equals(
                tab.WidgetKey,
                WidgetKeys.ComboChart,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(tab.Title, "图表", StringComparison.Ordinal) ||
            !TryReadComboChartConfig(tab.WidgetConfigJson, out var config) ||
            !string.Equals(
                config?.PreferenceScopeId,
                expectedScopeId,
                StringComparison.Ordinal))
        {
            return false;
        }

        return string.Equals(
            config?.InitialPeriodKey,
            expectedInitialPeriodKey,
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryReadComboChartConfig(
        string? widgetConfigJson,
        out ComboChartWidgetConfig? config)
    {
        config = null;
        // Null or whitespace JSON, a deserialization exception and a null result all return false,
        // leaving config null only in the first two cases.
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

    private static void ApplyFavoriteRightChartConfig(
        DiyPanelTabEntry tab,
        string scopeId,
        string initialPeriodKey)
    {
        // Overwrites the widget key and the whole config JSON, with double-click navigation to the
        // contract enabled. The title is not touched.
        tab.WidgetKey = WidgetKeys.ComboChart;
        tab.WidgetConfigJson = JsonHelper.SerializeObjectByModel(
            new ComboChartWidgetConfig
            {
                PreferenceScopeId = scopeId,
                DoubleClickNavigateToContractEnabled = true,
                InitialPeriodKey = initialPeriodKey,
            });
    }

    private static void NormalizeLegacyQuoteRightChartTab(DiyPanelTabEntry tab)
    {
        // Only the two legacy right-chart keys are mapped, each to its own scope and period; every
        // other tab is left as it is.
        if (string.Equals(
            tab.WidgetKey,
            WidgetKeys.QuoteRightTrendChart,
            StringComparison.OrdinalIgnoreCase))
        {
            ApplyFavoriteRightChartConfig(
                tab,
                QuoteRightTrendChartScopeId,
                Periods.trend.Key);
            return;
        }

        if (string.Equals(
            tab.WidgetKey,
            WidgetKeys.QuoteRightCandleChart,
            StringComparison.OrdinalIgnoreCase))
        {
            ApplyFavoriteRightChartConfig(
                tab,
                QuoteRightCandleChartScopeId,
                Periods.day.Key);
        }
    }

    /// <summary>
    /// 处理收藏页证券选择变化。
    /// </summary>
    private void OnFavoritePageSecuritySelectionChanged(object? sender, SecuritySelectionChangedEventArgs e)
    {
        ApplySecurityToFavoriteRightCharts(e.Security);
    }

    private void ApplySecurityToFavoriteRightCharts(Security? security)
    {
        // Null or bad securities are dropped here, so the chart page only ever receives a usable
        // security.
        if (Security.IsNullOrBad(security))
            return;

        CreateFavoriteRightChartsPage().ApplySecuritySelection(security!);
    }
    private static DiyPageOptions CreateAccountPageOptions()
    {
        var options = DiyPageOptions.CreateContractPage(AccountPageStorageKey);
        // No default security is substituted on the account page. The security search button
        // appears only on nodes whose widget key is the contract control.
        options.AllowDefaultSecurityFallback = false;
        options.ValidateLoadedLayout = NormalizeAndValidateAccountLayout;
        options.ShowSecuritySearchButton = true;
        options.ShouldShowSecuritySearchButton = node =>
            string.Equals(
                node?.WidgetKey,
                TradeWidgetKeys.ContractControl,
                StringComparison.OrdinalIgnoreCase);
        return options;
    }

    private static bool NormalizeAndValidateAccountLayout(DiyLayoutNode? root)
    {
        if (root == null)
            return false;

        // Tabs are collected into a list so the same entries are rewritten in the loop and then
        // inspected by the Any checks below.
        var tabs = root.EnumerateContainers()
            .ToList()
            .SelectMany(node => node.Tabs)
            .ToList();

        var upgradedQuoteChart = false;
        foreach (var tab in tabs)
        {
            if (!string.Equals(tab.WidgetKey, WidgetKeys.CandleChart, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(tab.WidgetKey, WidgetKeys.QuoteRightCandleChart, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Plain candle chart and legacy right candle chart tabs become combo charts titled
            // "图表" on the day period. Unlike the favorites charts, no preference scope id is set.
            tab.WidgetKey = WidgetKeys.ComboChart;
            tab.Title = "图表";
            tab.RuntimeTitle = "图表";
            tab.WidgetConfigJson = JsonHelper.SerializeObjectByModel(
                new ComboChartWidgetConfig
                {
                    DoubleClickNavigateToContractEnabled = true,
                    InitialPeriodKey = Periods.day.Key
                });
            upgradedQuoteChart = true;
        }

        var hasAccountOverview = tabs.Any(tab =>
            string.Equals(tab.WidgetKey, TradeWidgetKeys.AccountOverview, StringComparison.OrdinalIgnoreCase));
        var hasFuturesMainInvest = tabs.Any(tab =>
            string.Equals(tab.WidgetKey, WidgetKeys.FuturesMainInvest, StringComparison.OrdinalIgnoreCase));
        var hasQuoteChart = tabs.Any(tab =>
            (string.Equals(tab.WidgetKey, WidgetKeys.ComboChart, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(tab.Title, "图表", StringComparison.Ordinal)));

        // The layout is kept only if it has an account overview tab, a futures main-invest tab and
        // a combo chart titled "图表".
        return hasAccountOverview &&
               hasFuturesMainInvest &&
               hasQuoteChart &&
               (!tabs.Any(tab =>
                   string.Equals(tab.WidgetKey, WidgetKeys.CandleChart, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(tab.WidgetKey, WidgetKeys.QuoteRightCandleChart, StringComparison.OrdinalIgnoreCase)) ||
               upgradedQuoteChart);
    }

    #region 懒加载页面
    /// <summary>
    /// 获取缓存的自定义页；首次创建时订阅重置能力与空白模板事件。
    /// </summary>
    private DiyPage GetOrCreateCustomPage()
    {
        if (_customPage is null)
        {
            // The custom page uses the "default" storage key with no initial layout. Its empty
            // state is the non-portal empty page content.
            var options = DiyPageOptions.CreateCustomPage("default");
            options.CreateEmptyPageContent = _ => BuildEmptyPageContent(isPortal: false);
            _customPage = ProductWorkspace.Create(options, null);
            _customPage.ResetCapabilityChanged += OnDiyPageResetCapabilityChanged;
            _customPage.BlankTemplateApplied += OnCustomPageBlankTemplateApplied;
        }
        return _customPage;
    }

    private void OnCustomPageBlankTemplateApplied(object? sender, EventArgs e)
    {
        // The custom page, the portal dashboard and every module page share this handler. It only
        // acts for the active page, and only when that page has a workspace page id.
        if (sender is not DiyPage page ||
            page != ActiveDiyPage ||
            page.CurrentWorkspacePageId is not { } workspacePageId)
            return;

        // 空白页模板切换发生在项目加载提交完成之后。
        // 让它等当前 UI 处理队列收敛，再复用画布右键菜单的工具箱入口。
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The checks are repeated inside the background callback because the active page or
            // its workspace page may change before it runs. The captured id keeps the toolbox from
            // opening over a different page.
            if (page == ActiveDiyPage &&
                page.CurrentWorkspacePageId == workspacePageId)
            {
                OpenCustomPageToolbox();
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// 懒加载收藏页容器。
    /// </summary>
    private Control GetOrCreateFavoritePage()
    {
        // _watchListPage caches the whole split layout, while _favoritePageContent keeps the list
        // itself. The selection handler is therefore attached only once.
        if (_watchListPage != null)
            return _watchListPage;

        _favoritePageContent = new FavoritePage();
        _favoritePageContent.SecuritySelectionChanged += OnFavoritePageSecuritySelectionChanged;
        _watchListPage = CreateFavoritePageLayout(_favoritePageContent);
        return _watchListPage;
    }

    /// <summary>
    /// 懒加载账户工作区容器
    /// </summary>
    private Control GetOrCreateAccountPage()
    {
        if (_tradeMainPage is null)
        {
            _tradeMainPage = ProductWorkspace.Create(
                AccountPageOptions,
                BuildAccountDefaultLayout());
        }

        return _tradeMainPage;
    }
    /// <summary>
    /// 懒加载行情工作区容器
    /// </summary>
    private MarketWorkspacePage GetOrCreateMarketPage(string? initialTabId = null, bool deferInitialContent = false)
    {
        // Once the page exists, initialTabId and deferInitialContent are ignored; they only affect
        // the first creation.
        if (_marketPage != null)
            return _marketPage;

        // With no explicit tab id, the page reopens on the market tab stored last in
        // WorkspaceStateManager.
        var marketPage = new MarketWorkspacePage(
            initialTabId ?? WorkspaceStateManager.LastMarketTabId,
            deferInitialContent);
        _marketPage = marketPage;
        marketPage.SelectedTabChanged += OnMarketWorkspaceTabChanged;
        marketPage.DetailWorkspaceChanged += OnMarketDetailWorkspaceChanged;
        ObserveDetailWorkspaceSecuritySelection(marketPage.DetailWorkspace);
        return marketPage;
    }

    private void OnMarketDetailWorkspaceChanged(object? sender, EventArgs e)
    {
        // When the detail workspace is replaced, selection observation moves to the new one. The
        // title search favorite context is updated only if a workspace exists, and the toolbox
        // context and availability are then refreshed.
        ObserveDetailWorkspaceSecuritySelection(_marketPage?.DetailWorkspace);
        if (_marketPage?.DetailWorkspace is { } detailWorkspace)
            _titleSearchController.SetFavoriteContext(detailWorkspace);

        RefreshToolboxContext();
        QueueToolboxAvailabilityRefresh();
    }

    private void OnMarketWorkspaceTabChanged(object? sender, MarketWorkspaceTab tab)
    {
        // Events from any sender other than the cached market page are ignored, so only its tab
        // changes are persisted.
        if (!ReferenceEquals(sender, _marketPage))
            return;

        WorkspaceStateManager.LastMarketTabId = tab.Id;
        RaiseNavigationStateChanged();
    }

    #endregion

    #region 品牌产品门户
    private DiyPage GetOrCreatePortalDashboardPage()
    {
        GetPortalModuleCatalog();
        if (_portalPage is null)
        {
            var options = ProductWorkspace.ConfigureWorkbenchOptions(
                DiyPageOptions.CreateCustomPage(PortalDashboardStorageKey));
            options.CreateEmptyPageContent = _ => BuildEmptyPageContent(isPortal: true);
            options.BuildPageTabMenu = PortalPageTabStrip.BuildPageTabMenu;
            options.DecorateFixedTabMenu = DecoratePortalFixedTabMenu;
            // Display props are looked up by the tab's web component key, and a null key is looked
            // up as the empty string.
            options.ResolveTabDisplayProps = tab =>
                _portalComponentDisplayProps.GetValueOrDefault(tab.WebComponentKey ?? string.Empty);
            _portalPage = ProductWorkspace.CreateWorkbenchPage(
                options,
                initialLayout: null);
            PortalPageTabStrip.Apply(_portalPage);
            _portalPage.ResetCapabilityChanged += OnDiyPageResetCapabilityChanged;
            _portalPage.BlankTemplateApplied += OnCustomPageBlankTemplateApplied;
            return _portalPage;
        }

        return _portalPage;
    }

    private DiyPage GetActivePortalPage()
    {
        // An active module id selects that module's page; otherwise the dashboard is used. The
        // display variant below also runs the one-time workbench initialization.
        return GetPortalModuleCatalog().ActiveModuleId is { } moduleId
            ? GetOrCreatePortalModulePage(moduleId)
            : GetOrCreatePortalDashboardPage();
    }

    private DiyPage GetActivePortalPageForDisplay()
    {
        return GetPortalModuleCatalog().ActiveModuleId is { } moduleId
            ? GetOrCreatePortalModulePage(moduleId)
            : GetPortalDashboardPageForDisplay();
    }

    private DiyPage GetOrCreatePortalModulePage(Guid id)
    {
        if (_modulePages.TryGetValue(id, out var page))
            return page;

        var options = ProductWorkspace.ConfigureWorkbenchOptions(
            DiyPageOptions.CreateCustomPage(PortalModuleCatalog.StorageKey(id)));
        options.CreateEmptyPageContent = _ => BuildEmptyPageContent(isPortal: true);
        options.BuildPageTabMenu = PortalPageTabStrip.BuildPageTabMenu;
        // Each module gets its own display-prop dictionary, registered under its id. The resolver
        // closes over this dictionary, so entries added to it later are seen by the page.
        var displayProps = new Dictionary<string, string>(StringComparer.Ordinal);
        _moduleComponentDisplayProps[id] = displayProps;
        options.ResolveTabDisplayProps = tab =>
            displayProps.GetValueOrDefault(tab.WebComponentKey ?? string.Empty);
        page = ProductWorkspace.Create(options, null);
        PortalPageTabStrip.Apply(page);
        page.ResetCapabilityChanged += OnDiyPageResetCapabilityChanged;
        page.BlankTemplateApplied += OnCustomPageBlankTemplateApplied;
        // Adding only after the cache miss above means the same module id is never created twice.
        _modulePages.Add(id, page);
        return page;
    }

    private DiyPage? FindPortalPage(Guid workspacePageId)
    {
        // The dashboard's fixed tabs are searched first, then each module in catalog order. Module
        // pages are created along the way if needed, and null is returned when no fixed tab has
        // the id.
        var dashboard = GetOrCreatePortalDashboardPage();
        if (dashboard.GetFixedTabs().Any(tab => tab.WorkspacePageId == workspacePageId))
            return dashboard;

        foreach (var module in GetPortalModuleCatalog().Modules)
        {
            var page = GetOrCreatePortalModulePage(module.Id);
            if (page.GetFixedTabs().Any(tab => tab.WorkspacePageId == workspacePageId))
                return page;
        }

        return null;
    }

    /// <summary>
    /// 显示前确保默认工作台页面只初始化一次。
    /// </summary>
    private DiyPage GetPortalDashboardPageForDisplay()
    {
        var page = GetOrCreatePortalDashboardPage();
        if (_portalDisplayStateInitialized)
            return page;

        // On success the flag is set so later displays skip this step. On failure the error is
        // logged and the page is still returned, and the flag stays false so the next display
        // tries again.
        if (ProductWorkspace.TryEnsureWorkbenchPage(
                page,
                "default",
                out _,
                out var error,
                out _))
        {
            _portalDisplayStateInitialized = true;
            return page;
        }

        LogHelper.Quote.LogWarn("[MainWorkspaceView] 默认工作台初始化失败：" + error);

        return page;
    }

    private Control BuildEmptyPageContent(bool isPortal)
    {
        var documentUri = ResolveEmptyPageDocument();
        // A browser view is used only when a document URI resolves and the browser service is
        // available. If there is a provider but no view yet, DeferredEmptyPageContent gets the
        // fallback, the resolver and a browser factory.
        if (documentUri is not null && CompositeControl.GalvaRiaBrowserService.IsAvailable)
            return CreateEmptyPageBrowser(documentUri, isPortal);

        var fallback = BuildEmptyPageFallback(isPortal);
        return EmptyPageDocumentProvider is null
            ? fallback
            : new DeferredEmptyPageContent(fallback, ResolveEmptyPageDocument, uri => CreateEmptyPageBrowser(uri, isPortal));
    }

    private static Uri? ResolveEmptyPageDocument()
    {
        try
        {
            // An exception from the provider is treated as no document, so the caller uses the
            // fallback path.
            return EmptyPageDocumentProvider?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    private CompositeControl.GalvaRiaBrowserView CreateEmptyPageBrowser(Uri documentUri, bool isPortal)
    {
        var browser = CompositeControl.GalvaRiaBrowserService.CreateView(
            new CompositeControl.GalvaRiaBrowserOptions(
                Url: documentUri.AbsoluteUri,
                Title: "新建页面",
                Source: nameof(MainWorkspaceView),
                Scenario: "AiNewPage",
                SurfaceStyle: CompositeControl.GalvaRiaBrowserSurfaceStyle.Default,
                DiscoverySkinMode: CompositeControl.GalvaRiaDiscoverySkinMode.FollowClientTheme));

        browser.HorizontalAlignment = HorizontalAlignment.Stretch;
        browser.VerticalAlignment = VerticalAlignment.Stretch;
        // On portal pages the browser is registered with the tab strip together with a factory for
        // the portal fallback content.
        if (isPortal)
            PortalPageTabStrip.TrackEmptyPageBrowser(
                browser,
                () => BuildEmptyPageFallback(isPortal: true));
        return browser;
    }
    #endregion
}
