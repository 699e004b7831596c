/*
 * Hosts the main workspace: a left navigation rail and a right slot whose page is swapped by
 * navigation key. Securities chosen from title search, external navigation, reference navigation
 * or the futures order entry are routed either into the market page or into the DiyPage of the
 * active page. Capability-system workbench and composition requests go to one host DiyPage, chosen
 * by the embedded-portal flag. The shared state is the active navigation key, the current security
 * and a re-entrancy flag. The constructor wires the search controller and builds the layout, and
 * detaching from the visual tree unhooks and disposes every page it created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.WatchList;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.Product.Pages;
using GalvaRia.Trade;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Shell;

/// <summary>
/// 主工作区导航壳。
/// 负责左侧主导航、右侧页面切换、证券搜索接线，以及最近证券记录刷新。
/// </summary>
public partial class MainWorkspaceView : UserControl, IMainPageSecuritySelectionHost
{
    public const string CustomPagesLayoutSnapshotKey = "custom-pages";

    // --- 首页导航常量 ---
    private const string FavoriteNavKey = "自选"; // 自选导航键
    /// <summary>
    /// These keys double as page identifiers: _activeNavKey is compared against them with plain
    /// string equality, so changing a value changes which page a stored or requested key resolves
    /// to.
    /// </summary>
    private const string MarketNavKey   = "市场"; // 股票 / 行情导航键
    private const string CustomNavKey   = "自定义"; // 自定义导航键
    private const string AccountNavKey  = "账户"; // 账户导航键
    private const string DiscoveryNavKey = "发现"; // 发现导航键
    /// <summary>
    /// Public so callers outside the shell can request or recognise these two pages by the same key
    /// string.
    /// </summary>
    public const string FeedbackNavKey = "反馈"; // 反馈支持导航键
    public const string SystemSettingsNavKey = "系统设置"; // 系统设置导航键
    private const string AiLayoutSupportedPageDescription = "行情个股/自定义/账户/自选右侧图表区";
    private const string MainNavigationCbasPageName = "一级导航";
    private const double ResetConfirmDialogWidth = 360d;
    private const double ResetConfirmDialogHeight = 158d;
    private const string FavoriteRightChartsStorageKey = "favorite_right_charts_layout";
    // 自选页右侧图表区历史上复用过这两个局部 KEY。
    private const string QuoteRightTrendChartScopeId = "quote-right:trend";
    private const string QuoteRightCandleChartScopeId = "quote-right:candle";
    private const double FavoriteLeftColumnRatio = 0.74;
    private const double FavoriteContentSplitterSize = 4d;
    /// <summary>
    /// Static, so a single initialization task is shared by every instance of this view in the
    /// process rather than one per instance.
    /// </summary>
    private static Task? _tradeDataInitTask; // 首页挂载后显式拉起的交易静态数据初始化任务。
    private const string AccountPageStorageKey = "trade_main";
    private const double AccountPageLeftColumnRatio = 0.22;
    private const double AccountPageVerticalSplitterThickness = 4d;
    private const double AccountOverviewDesignHeight = 175d;
    private const double OrderPanelDesignHeight = 271d;
    private const double AccountCandleChartDesignHeight = 310d;

    // 左侧导航区域的顶部留白。
    private const double LeftNavigationTopMargin = 4d;

    // --- 首页主体组件引用 ---
    private readonly Border _mainContentSlot; // 右侧页面挂载槽
    /// <summary>
    /// Pairs each navigation key with its toggle button, so a key can be mapped back to the button
    /// that represents it.
    /// </summary>
    private readonly List<(string Key, FxToggleButton Button)> _navItems; // 左侧导航按钮表
    private readonly MainPageNavigationHistory _navigationHistory; // 首页页签级后退 / 前进历史
    private DiyPage? _customPage; // 自定义自由布局页
    private const string PortalDashboardStorageKey = "anybuddy-portal-dashboard";
    /// <summary>
    /// Set once in the constructor. When true, composition and workbench requests target the portal
    /// page under the discovery key, and portal workbench validation is allowed. When false, they
    /// target the custom page under the custom key, and portal workbench validation always fails.
    /// </summary>
    private readonly bool _embeddedPortalSinglePage;
    private DiyPage? _portalPage;
    private PortalModuleCatalog? _portalModules;
    /// <summary>
    /// Module pages keyed by workspace page id. The same ids key _moduleComponentDisplayProps,
    /// which UpdatePortalWorkbenchContent indexes directly, so a module page is expected to have a
    /// matching display-props entry.
    /// </summary>
    private readonly Dictionary<Guid, DiyPage> _modulePages;
    public event Action? TitleSearchSelectionApplied;
    private bool _portalDisplayStateInitialized;

    // --- 各导航页内容 ---
    private Control? _watchListPage;
    private FavoritePage? _favoritePageContent;
    private DiyPage? _favoriteRightChartsPage;
    private Control? _tradeMainPage;
    private MarketWorkspacePage? _marketPage;
    private Control? _discoveryPage;
    private Control? _feedbackPage;

    // --- 工具箱状态 ---
    private ToolboxOverlay? _toolboxOverlay;
    private DiyPage? _toolboxObservedPage;
    private string? _toolboxCurrentMarket;
    private bool _toolboxAvailable;
    private bool _toolboxAvailabilityRefreshQueued;
    private readonly Canvas _toolboxHost;
    private WorkbenchToolboxWindow? _toolboxPopup;
    private double _toolboxPopupLeft;
    private double _toolboxPopupTop;
    private Window? _toolboxOwnerWindow;
    private bool _toolboxReopenAfterRestore;
    private readonly DiyDragGhostLayer _dragGhostLayer;
    private Popup? _dragGhostPopup;
    private readonly DockPreviewOverlay _dockPreviewOverlay;
    /// <summary>
    /// Starts as an empty string in the constructor rather than null.
    /// </summary>
    private string _toolboxDragWidgetKey;
    private bool _toolboxDragCanDrop;
    private DiyPage? _toolboxDockPage;

    // --- 证券搜索与选择状态 ---
    private readonly ISecuritySearchController _titleSearchController;
    /// <summary>
    /// Seeded by ResolveInitialNavKey and compared ordinally against the navigation key constants
    /// to decide how selections are routed.
    /// </summary>
    private string _activeNavKey;
    /// <summary>
    /// Starts as the BadSecurity sentinel and changes only when a selection is actually handled, so
    /// it keeps the last accepted security after a rejected one.
    /// </summary>
    private Security _currentSecurity;
    /// <summary>
    /// Static load flags shared by all instances, like the trade initialization task.
    /// </summary>
    private static bool _tradeVarietiesLoaded;
    private static bool _tradeCompaniesLoaded;
    private static bool _tradeContractsLoaded;
    /// <summary>
    /// Re-entrancy guard. A selection triggered while another one is switching pages is rejected
    /// instead of recursing.
    /// </summary>
    private bool _isApplyingMainPageSelection;
    /// <summary>
    /// Cached component documents for the portal page, keyed with an ordinal comparer so keys
    /// differing only in case stay distinct.
    /// </summary>
    private readonly Dictionary<string, string> _portalComponentDisplayProps;
    private readonly Dictionary<Guid, Dictionary<string, string>> _moduleComponentDisplayProps;
    private DiyPage? _observedDetailWorkspace;
    private WebWidgetDrag? _webWidgetDrag;

    /// <summary>应用能力系统生成的工作台。</summary>
    public WorkspaceLayoutMutationResult ApplyWorkbench(
        Guid? pageId,
        string pageName,
        string templateJson,
        string expectedBaseHash)
    {
        // The same host choice as ResolveCompositionHostPage. The custom page is created on demand
        // when the portal flag is off.
        return (_embeddedPortalSinglePage ? GetActivePortalPage() : GetOrCreateCustomPage())
            .ApplyWorkbench(pageId, pageName, templateJson, expectedBaseHash);
    }

    /// <summary>
    /// Must stay paired with ResolveCompositionHostNavKey, so that the page a composition lands on
    /// is the page the shell switches to.
    /// </summary>
    private DiyPage ResolveCompositionHostPage()
    {
        return _embeddedPortalSinglePage
            ? GetActivePortalPage()
            : GetOrCreateCustomPage();
    }

    private string ResolveCompositionHostNavKey()
    {
        return _embeddedPortalSinglePage ? DiscoveryNavKey : CustomNavKey;
    }

    /// <summary>生成能力系统运行时 WebUI 页面合成预检。</summary>
    public WorkspaceCompositionResult PreflightComposition(WorkspaceCompositionDocument document) =>
        ResolveCompositionHostPage().PreflightComposition(document);

    /// <summary>生成能力系统运行时 WebUI 页面合成预览。</summary>
    public WorkspaceCompositionResult CreateComposition(WorkspaceCompositionDocument document)
    {
        var page = ResolveCompositionHostPage();
        // Navigation happens only on success, so a failed composition leaves the current page
        // untouched.
        var result = page.CreateComposition(document);
        if (result.Success)
        {
            TrySwitchToPage(ResolveCompositionHostNavKey());
            // In portal mode the result JSON can name the workspace page that was created. That
            // tab is then selected using the hyphenated "D" GUID format, and the outcome of the
            // selection is ignored.
            if (_embeddedPortalSinglePage &&
                TryReadCompositionWorkspacePageId(result.ResultJson) is { } workspacePageId)
            {
                page.TrySelectFixedTab(workspacePageId.ToString("D"), out _);
            }
        }
        return result;
    }

    /// <summary>解析并缓存能力系统提供的 WebUI HTML。</summary>
    public WorkspaceCompositionResult ImportCompositionHtml(string hash, string html) =>
        ProductWorkspace.Composition.ImportHtml(hash, html);

    /// <summary>在当前页面预览或创建 WebUI 静态组件展示卡片。</summary>
    public WorkspaceCompositionResult RenderComponent(
        WorkspaceComponentRequest request,
        bool previewOnly)
    {
        var result = ResolveCompositionHostPage().RenderComponent(request, previewOnly);
        // A preview never changes pages. Only a committed render switches to the host page.
        if (result.Success && !previewOnly)
        {
            TrySwitchToPage(ResolveCompositionHostNavKey());
        }
        return result;
    }

    /// <summary>
    /// Returns null for a blank string, a non-object root, a missing or non-string workspacePageId,
    /// an unparseable or empty GUID, or a JsonException. For example, {"workspacePageId":42} yields
    /// null because the value kind is Number, not String.
    /// </summary>
    private static Guid? TryReadCompositionWorkspacePageId(string resultJson)
    {
        if (string.IsNullOrWhiteSpace(resultJson)) return null;
        try
        {
            using var document = JsonHelper.ParseDocument(resultJson);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("workspacePageId", out var value) ||
                value.ValueKind != System.Text.Json.JsonValueKind.String)
                return null;
            return Guid.TryParse(value.GetString(), out var result) && result != Guid.Empty
                ? result
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>空白页模板需要主机提供下载指定无痕页的文件 URI。</summary>
    public static Func<Uri?>? EmptyPageDocumentProvider { get; set; }

    /// <summary>首页一级导航状态变化时抛出全局一级导航配置所需的数据。</summary>
    internal event Action<MainPageNavigationState>? NavigationStateChanged;

    /// <summary>当前选中的首页页签变化时抛出。</summary>
    public event Action<string>? CurrentPageChanged;

    /// <summary>
    /// 当前门户工作页固定页签变化。
    /// </summary>
    public event Action? PortalModuleTabsChanged;

    /// <summary>WebUI 工作台快捷按钮请求主机执行的动作。</summary>
    public event Action<PortalWorkbenchRequest>? PortalWorkbenchRequested;

    /// <summary>按工作台页面 ID 更新当前网页内固定页签的组件文档。</summary>
    public int UpdatePortalWorkbenchContent(
        Guid pageId,
        IReadOnlyDictionary<string, string> components)
    {
        // All components are validated before anything is written, so one bad entry rejects the
        // whole batch and leaves the caches and the page unchanged.
        if (!TryValidatePortalWorkbenchComponents(components, out var failure))
        {
            throw new ArgumentException(failure);
        }

        var page = FindPortalPage(pageId)
            ?? throw new ArgumentException("工作台页面不存在", nameof(pageId));
        // The portal page uses its own cache. A module page is found by a reference scan of
        // _modulePages to get its id, and First throws if the page is not in that dictionary.
        var displayProps = ReferenceEquals(page, _portalPage)
            ? _portalComponentDisplayProps
            : _moduleComponentDisplayProps[_modulePages.First(pair => ReferenceEquals(pair.Value, page)).Key];
        // Incoming keys overwrite cached ones and keys not in the request are kept, so the cache
        // accumulates the latest document per component.
        foreach (var (key, value) in components)
        {
            displayProps[key] = value;
        }
        // The count reported back is whatever the page's fixed-tab update returns.
        return page.UpdateFixedTabComponentContent(pageId, components);
    }

    /// <summary>在原子写入前复用产品工厂校验 WebUI 工作台组件。</summary>
    public bool TryValidatePortalWorkbenchComponents(
        IReadOnlyDictionary<string, string> components,
        out string failure)
    {
        // Failure stays empty on success. On rejection it carries the first reason found.
        failure = string.Empty;
        if (!_embeddedPortalSinglePage)
        {
            failure = "当前客户端未启用门户工作页";
            return false;
        }
        // At most five components per request: five passes and six is rejected. An empty
        // dictionary passes, because the loop has nothing to build.
        if (components.Count > 5)
        {
            failure = "工作台组件数量无效。";
            return false;
        }

        // Each component is built through the web component factory only to check it. The first
        // failing build stops the loop and its failure message is returned.
        foreach (var (key, properties) in components)
        {
            if (!ProductWorkspace.WebComponents.TryBuild(key, properties, out _, out failure))
                return false;
        }
        return true;
    }

    /// <summary>按请求中的页面与布局版本恢复空白工作台。</summary>
    public bool TryRestoreEmptyPortalWorkbench(PortalWorkbenchRequest request, out string message)
    {
        // The request's page id is used twice: to find the owning page and to name the fixed tab
        // whose layout is replaced, checked against the request's layout hash.
        var page = FindPortalPage(request.WorkspacePageId);
        if (page == null)
        {
            message = "工作台页面不存在";
            return false;
        }
        return page.TryReplaceWorkbenchLayout(request.WorkspacePageId, request.LayoutHash, out message);
    }

    /// <summary>
    /// 首页右侧“系统设置”图标按钮触发动作。
    /// </summary>
    public Action? OpenSystemSettingsAction { get; set; }
    public Action<string?>? OpenSystemSettingsTabAction { get; set; }

    /// <summary>
    /// 首页右侧“用户反馈”图标按钮触发动作。
    /// </summary>
    public Action? OpenUserFeedbackAction { get; set; }

    internal event Action<Security>? SecuritySelectionChanged;

    /// <summary>
    /// Field order matters: _activeNavKey is resolved before _navigationHistory, which is seeded
    /// with it as its starting entry.
    /// </summary>
    public MainWorkspaceView(bool embeddedPortalSinglePage = false)
    {
        _mainContentSlot = new FxBorder();
        _navItems = new List<(string, FxToggleButton)>();
        _modulePages = new Dictionary<Guid, DiyPage>();

        // 工具箱面板挂在右侧工作区上方，Canvas 充当透明定位容器
        _toolboxHost = new Canvas { ZIndex = 90 };

        // 拖拽缩略图浮层
        _dragGhostLayer = new DiyDragGhostLayer();

        // 停靠拖拽预览蒙层
        _dockPreviewOverlay = new DockPreviewOverlay { IsVisible = false };

        _toolboxDragWidgetKey = string.Empty;

        _activeNavKey        = ResolveInitialNavKey();

        // The sentinel makes the current security count as bad until the first selection is
        // handled.
        _currentSecurity     = Security.BadSecurity;
        _portalComponentDisplayProps = new Dictionary<string, string>(StringComparer.Ordinal);
        _moduleComponentDisplayProps = new Dictionary<Guid, Dictionary<string, string>>();
        _embeddedPortalSinglePage = embeddedPortalSinglePage;
        this.SetBackgroundKey("Brush.Transparent");
        ThemeMetricAutoBinder.EnableFor(this);
        _navigationHistory = new MainPageNavigationHistory(_activeNavKey);

        // 全局证券搜索：弹窗使用独立窗口承载。
        _titleSearchController = ServiceLocator.GetService<ISecuritySearchControllerFactory>()
            .Create(
                TitleSearchPanelId,
                new SecuritySearchPopupPresentation
                {
                    UseOwnedWindow = true
                },
                KeyboardElfSearchRollout.ResolveTitleBarMode());
        // The favorite context starts as this view and is later replaced by the market detail
        // workspace, or the market page, once a main-page selection succeeds.
        _titleSearchController.SetFavoriteContext(this);
        _titleSearchController.SetSelectionHandler(HandleTitleSearchSelection);
        // Each market catalog item is exposed as a search action by id. When invoked, the id is
        // matched to the first item with that id and its page path is opened. An unknown id or a
        // failed switch returns false and does not raise TitleSearchSelectionApplied.
        _titleSearchController.SetActions(AiNavCatalog.MarketItems
            .Select(item => new SecuritySearchAction(item.Id, item.Title))
            .ToArray(),
            id =>
            {
                var item = AiNavCatalog.MarketItems.FirstOrDefault(candidate => candidate.Id == id);
                var applied = item != null && TrySwitchToPagePath(
                    item.NativePageKey,
                    item.PrimaryTab,
                    item.SecondaryTab);
                if (applied)
                {
                    TitleSearchSelectionApplied?.Invoke();
                }
                return applied;
            });

        BuildLayout();

        // 工具箱宿主挂到可视树时刷新一次可用状态。
        AttachedToVisualTree += (_, _) => QueueToolboxAvailabilityRefresh();

        // 监听 TabControl 选中切换（含已处理的事件），作为刷新工具箱可用状态的第二触发源。
        AddHandler<SelectionChangedEventArgs>(FxTabControl.SelectionChangedEvent, (_, e) =>
        {
            if (e.Source is FxTabControl) QueueToolboxAvailabilityRefresh();
        }, RoutingStrategies.Bubble, true);

        // Teardown order: cancel any web widget drag, then unsubscribe each page's events before
        // disposing it. Observation of the detail workspace stops before the market page is
        // disposed, and the toolbox popup is closed before its window is disposed.
        DetachedFromVisualTree += (_, _) =>
        {
            CancelWebWidgetDrag();
            _titleSearchController.Dispose();
            DisposeFavoritePage();
            if (_customPage != null)
            {
                _customPage.ResetCapabilityChanged -= OnDiyPageResetCapabilityChanged;
                _customPage.BlankTemplateApplied -= OnCustomPageBlankTemplateApplied;
            }
            if (_portalPage != null)
            {
                _portalPage.ResetCapabilityChanged -= OnDiyPageResetCapabilityChanged;
                _portalPage.BlankTemplateApplied -= OnCustomPageBlankTemplateApplied;
            }
            DisposePageIfNeeded(_portalPage);
            foreach (var page in _modulePages.Values)
            {
                page.ResetCapabilityChanged -= OnDiyPageResetCapabilityChanged;
                page.BlankTemplateApplied -= OnCustomPageBlankTemplateApplied;
                DisposePageIfNeeded(page);
            }
            _modulePages.Clear();
            DisposePageIfNeeded(_customPage);
            DisposePageIfNeeded(_tradeMainPage);
            if (_marketPage != null)
            {
                _marketPage.SelectedTabChanged -= OnMarketWorkspaceTabChanged;
                _marketPage.DetailWorkspaceChanged -= OnMarketDetailWorkspaceChanged;
            }
            ObserveDetailWorkspaceSecuritySelection(null);
            DisposePageIfNeeded(_marketPage);
            DisposePageIfNeeded(_discoveryPage);
            CloseToolboxPopup();
            StopObservingToolboxPage();
            _toolboxPopup?.DisposeWindow();
            _toolboxPopup = null;
            UnhookOwnerWindowState();
        };

        // Started from the constructor, so trade static data begins loading before the view is
        // attached.
        QueueTradeDataInitialization();
    }

    /// <summary>
    /// 顶栏证券搜索框获得焦点。
    /// </summary>
    public void HandleTitleSearchFocused(Control placementTarget, string searchText)
    {
        _titleSearchController.HandleFocused(placementTarget, searchText);
    }

    /// <summary>
    /// 顶栏搜索输入框失焦。
    /// </summary>
    public void HandleTitleSearchLostFocus(Control placementTarget, string searchText)
    {
        _titleSearchController.HandleLostFocus();
    }

    /// <summary>顶栏搜索输入框文本变化。</summary>
    public void HandleTitleSearchTextChanged(Control placementTarget, string searchText)
    {
        _titleSearchController.HandleTextChanged(placementTarget, searchText);
    }

    /// <summary>顶栏搜索输入框按键。</summary>
    public void HandleTitleSearchKeyDown(Control placementTarget, string searchText, KeyEventArgs e)
    {
        // The key event is marked handled only when the controller consumed it, so other keys keep
        // their normal behaviour in the text box.
        if (_titleSearchController.HandleKeyDown(placementTarget, searchText, e))
        {
            e.Handled = true;
        }
    }

    public void HideTitleSearchPopup()
    {
        _titleSearchController.Hide();
    }

    /// <summary>返回当前首页导航历史状态。</summary>
    internal MainPageNavigationState NavigationState => _navigationHistory.State;

    /// <summary>
    /// 全局证券搜索选中证券的链路分发。
    /// </summary>
    private bool HandleTitleSearchSelection(SecuritySearchSelection selection)
    {
        // Tagged as a search selection. The applied event fires only when the market page accepted
        // the security.
        var applied = TryApplyMainPageSecuritySelection(new SecuritySelectionRequest
        {
            Security = selection.Security,
            SelectionSource = SecuritySelectionSource.SearchSelection
        });
        if (applied)
        {
            TitleSearchSelectionApplied?.Invoke();
        }

        return applied;
    }

    /// <summary>
    /// 产品主页证券选择必须落在一个明确目标上。
    /// 行情个股 / 期货只打开 K 线图组件，当前行情 WebUI 现场无需新增窗口。
    /// 期权 / 港股通 / 债券 / 外汇分别进入已登记的 WebUI 现场，不过渡打开旧模块。
    /// 选择只输入已登记图表；其他现场按能力登记选择输入；任一现场缺少目标时交由统一响应链只发布禁用反馈。
    /// </summary>
    public bool TryApplyMainPageSecuritySelection(SecuritySelectionRequest request)
    {
        // Null requests, bad securities and nested calls are all rejected with false before any
        // state changes.
        if (request == null || Security.IsNullOrBad(request.Security) || _isApplyingMainPageSelection)
        {
            return false;
        }

        _isApplyingMainPageSelection = true;
        try
        {
            // Always targets the market page, created on the stock tab if needed. If that page
            // refuses the request, no navigation, state or recent-list change happens.
            var market = GetOrCreateMarketPage(MarketWorkspaceModel.StockTabId, true);
            if (!market.TryApplyMainPageSecuritySelection(request))
            {
                return false;
            }

            // Navigation is recorded in history before the security is stored. This is the path
            // that sets the search favorite context to the detail workspace, when one exists.
            SwitchPage(MarketNavKey, NavigationSwitchMode.RecordHistory);
            _currentSecurity = request.Security;
            _titleSearchController.SetFavoriteContext(market.DetailWorkspace is { } detailWorkspace ? detailWorkspace : market);
            RecentSecuritiesManager.AddSecurity(request.Security);
            return true;
        }
        finally
        {
            _isApplyingMainPageSelection = false;
        }
    }

    /// <summary>
    /// 旧入口保留给仍传 <see cref="Security"/> 的调用方；内部统一转换为 <see cref="SecuritySelectionRequest"/>。
    /// </summary>
    public bool TryApplyMainPageSecuritySelection(Security security)
    {
        // Wraps a bare security as a request from this view with an automatic scope and no
        // explicit selection source.
        return TryApplyMainPageSecuritySelection(new SecuritySelectionRequest
        {
            SourceControl = this,
            Security = security,
            PreferredScope = SecuritySelectionScopeKind.Auto
        });
    }

    /// <summary>
    /// Web 文档请求导航到投顾证券，固定使用主页全局目标。
    /// </summary>
    public bool TryDispatchMainPageSecuritySelection(Security security)
    {
        return TryApplyMainPageSecuritySelection(security);
    }

    /// <summary>
    /// 把证券应用到当前主页现场。
    /// 行情页走主页证券选择；其他页交由当前 DiyPage 处理，无 DiyPage 时拒绝。
    /// </summary>
    public bool TryDispatchCurrentPageSecuritySelection(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            LogSelectionDebug("Ignore invalid current-page security selection");
            return false;
        }

        // On the market page the selection goes through the main-page path. Every other page needs
        // an active DiyPage, and without one the selection is refused and logged.
        if (_activeNavKey == MarketNavKey)
        {
            return TryApplyMainPageSecuritySelection(security);
        }

        if (ActiveDiyPage is not { } diyPage)
        {
            LogSelectionDebug($"Current page has no DiyPage host, page={_activeNavKey}, security={DescribeSecurity(security)}");
            return false;
        }

        var handled = diyPage.ApplySecuritySelection(security);
        if (handled)
        {
            // Only a handled selection updates the current security.
            _currentSecurity = security;
        }
        LogSelectionDebug($"Current-page security selection handled={handled}, page={_activeNavKey}, security={DescribeSecurity(security)}");
        return handled;
    }

    public (bool Handled, Security? Security, bool Visible) TryNavigateReferenceSecuritySelection(
        Security security,
        string assetType)
    {
        var handled = TryApplyReferenceSecuritySelection(security, assetType);
        // The security is returned only when handled. Visible additionally requires the hosting
        // window to be shown and not minimized.
        return (
            handled,
            handled ? _currentSecurity : null,
            handled && IsReferenceNavigationVisible());
    }

    public (bool Handled, Security? Security, bool Visible) TryNavigateSecurityPage(
        Security security,
        string? period,
        IReadOnlyList<Security>? sourceSecurities)
    {
        var handled = TryApplyMainPageSecuritySelection(new SecuritySelectionRequest
        {
            Security = security,
            SelectionSource = SecuritySelectionSource.ExternalNavigation,
            PreferredContractPageWidgetKey = WidgetKeys.ComboChart,
            SourceSecurities = sourceSecurities,
            SourceTitle = "行情列表"
        });
        // A non-null period is routed to the combo chart after the selection. If the chart rejects
        // it, the overall result becomes false even though the page has already switched.
        if (handled && period is not null)
        {
            handled = _marketPage?.DetailWorkspace?.TryRouteWidgetConfig(
                    WidgetKeys.ComboChart, "period", period, out _) == true;
        }

        return (
            handled,
            handled ? _currentSecurity : null,
            handled && IsReferenceNavigationVisible());
    }

    internal Guid? BeginSecurityPageSourceUpdate(Security security)
    {
        // Returns null when there is no market page or no detail page yet, meaning no source
        // update was started.
        return _marketPage?.DetailPage?.BeginSourceUpdate(security);
    }

    internal bool TryUpdateSecurityPageSource(
        Guid ticket,
        Security security,
        IReadOnlyList<Security> securities)
    {
        // The update completes only when the market page is active, its detail tab is selected,
        // the window is visible and the ticket matches. A true standardOpen implies _marketPage is
        // non-null, which the null-forgiving operator below relies on.
        var standardOpen = _marketPage?.IsDetailSelected == true && IsReferenceNavigationVisible();
        return _activeNavKey == MarketNavKey &&
               standardOpen &&
               _marketPage!.DetailPage?.TryCompleteSourceUpdate(ticket, security, securities) == true;
    }

    public bool IsReferenceNavigationVisible()
    {
        // A control hosted in a TopLevel that is not a Window, in a hidden window, in a minimized
        // window, or with zero width or height counts as not visible.
        return IsEffectivelyVisible &&
               Bounds.Width > 0 &&
               Bounds.Height > 0 &&
               TopLevel.GetTopLevel(this) is Window { IsVisible: true } window &&
               window.WindowState != WindowState.Minimized;
    }

    private bool TryApplyReferenceSecuritySelection(Security security, string assetType)
    {
        if (Security.IsNullOrBad(security) || string.IsNullOrWhiteSpace(assetType))
        {
            return false;
        }

        // Custom and account pages first try their own DiyPage. If that declines, or any other
        // page is active, the selection falls back to the main-page path, which switches to the
        // market page.
        if ((_activeNavKey == CustomNavKey || _activeNavKey == AccountNavKey) &&
            ActiveDiyPage?.ApplyReferenceNavigationSecuritySelection(security) == true)
        {
            _currentSecurity = security;
            return true;
        }

        return TryApplyMainPageSecuritySelection(new SecuritySelectionRequest
        {
            Security = security,
            SelectionSource = SecuritySelectionSource.ReferenceNavigation,
            PreferredContractPageWidgetKey = WidgetKeys.ComboChart
        });
    }

    /// <summary>
    /// 仅打开主窗口期货交易面板，既不跳转主页，也不复用普通 K 线组件。
    /// </summary>
    public void ShowFutureOrder(Security security)
    {
        // Securities whose detail profile excludes trading are ignored silently.
        if (Security.IsNullOrBad(security) ||
            !StockDetailProfile.For(security).IncludesTrading)
        {
            return;
        }

        // An order panel that is already visible in any window is reused: it receives the security
        // and its window is brought to the front, so no second panel is spawned.
        if (TryFindVisibleOrderPanel(out var currentPanel, out var panelHost))
        {
            currentPanel.security = security;
            GalvaRia.UI.WindowActivationHelper.BringToFront(panelHost);
            return;
        }

        // Without a layout page for the current navigation key, the security is first applied to
        // the market page and its detail workspace becomes the host. If that also yields nothing,
        // the request is dropped.
        var page = ResolveAiLayoutPage(_activeNavKey);
        if (page is null)
        {
            TryApplyMainPageSecuritySelection(security);
            page = _marketPage?.DetailWorkspace;
        }
        if (page is null)
        {
            return;
        }

        // The spawned floating widget gets the security only if it implements ISecuritySettable.
        if (page.SpawnFloatingWidget(WidgetKeys.FuturesMainInvest) is ISecuritySettable panel)
        {
            panel.security = security;
        }
    }

    private static bool TryFindVisibleOrderPanel(
        out ISecuritySettable panel,
        out Window host)
    {
        // Only a classic desktop lifetime is searched. Windows are scanned in order and the first
        // effectively visible control that is both a futures order panel and security-settable
        // wins.
        if (global::Avalonia.Application.Current?.ApplicationLifetime
                is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            foreach (var window in desktop.Windows)
            {
                if (!window.IsVisible)
                {
                    continue;
                }
                foreach (var visual in window.GetVisualDescendants())
                {
                    if (visual is IFuturesOrderPanel and ISecuritySettable candidate &&
                        visual.IsEffectivelyVisible)
                    {
                        panel = candidate;
                        host = window;
                        return true;
                    }
                }
            }
        }

        // On false the out values are null despite their non-nullable types, so callers must check
        // the return value first.
        panel = null!;
        host = null!;
        return false;
    }

    public string CurrentPageKey => _activeNavKey;

    public void OpenSystemSettingsPage(string? tabKey = null)
    {
        OpenSystemSettingsTabAction?.Invoke(tabKey);
    }

    public AIWorkspacePagePathSnapshot CurrentPagePath
    {
        get
        {
            var page = _marketPage;
            // Only the market page reports primary and secondary tab ids. Every other page, or a
            // market key with no page yet, yields a path with just the navigation key.
            if (!string.Equals(_activeNavKey, MarketNavKey, StringComparison.Ordinal)
                || page == null)
            {
                return new AIWorkspacePagePathSnapshot(_activeNavKey);
            }
            var tabPath = page.GetCurrentTabPath();
            return new AIWorkspacePagePathSnapshot(_activeNavKey, tabPath.Primary, tabPath.Secondary);
        }
    }

    public AIWorkspaceSecuritySnapshot CurrentSecurity
    {
        get { return DescribeWorkspaceSecurity(ResolveCurrentWorkspaceSecurity()); }
    }

    internal AIWorkspaceSecuritySnapshot? ReadVisibleSecurity()
    {
        // Null when there is no active chart workspace or it has no current security.
        return ResolveActiveChartWorkspace()?.TryGetCurrentSecurity(out var security) == true
            ? DescribeWorkspaceSecurity(security)
            : null;
    }

}
