/*
 * Wires the main workspace's floating component toolbox and custom workspace pages to whichever
 * editable DiyPage is in the foreground. The active navigation key picks that page, and most
 * toolbox actions go through it. It also drives the toolbox popup's position, its market filters
 * and component count, and a drag pipeline (start, delta, complete or cancel) that shares the drag
 * key and drop flag between calls. Custom pages are found across one or more storage hosts: live
 * pages are searched first, then saved layout files on disk, and a host is created only when its
 * saved catalog names the requested page. Reset-layout confirmation text and footer buttons are
 * built here too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Product.Paths;
using GalvaRia.Product.Pages;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Shell;

public partial class MainWorkspaceView : UserControl, IMainPageSecuritySelectionHost
{
    /// <summary>
    /// Builds a two-action footer for the reset confirmation: a secondary Cancel action and a
    /// Danger-styled Confirm action, shown in a filled bar with inset padding.
    /// </summary>
    private static GalvaRiaModalDialogFooterConfig CreateResetLayoutConfirmFooterConfig()
    {
        return new GalvaRiaModalDialogFooterConfig(
            [
                // The minimum widths reserve each button's width.
                new GalvaRiaModalDialogActionConfig("取消", GalvaRiaButtonVariant.Secondary, GalvaRiaModalDialogActionBehavior.Cancel, minWidth: 76),
                new GalvaRiaModalDialogActionConfig("确认重置", GalvaRiaButtonVariant.Danger, GalvaRiaModalDialogActionBehavior.Confirm, minWidth: 96),
            ],
            GalvaRiaModalDialogFooterStyle.FilledBar,
            useInsetPadding: true);
    }

    private ResetLayoutConfirmText ResolveResetLayoutConfirmText()
    {
        // The target phrase comes from the active navigation key and fills both the title and the
        // body. Any key not listed falls back to generic current-page wording.
        string target = _activeNavKey switch
        {
            AccountNavKey => "账户页",
            FavoriteNavKey => "自选页右侧图表区",
            MarketNavKey => "市场页",
            CustomNavKey => "当前自定义页面",
            _ => "当前页面",
        };
        return new ResetLayoutConfirmText($"重置{target}布局？", $"重置后会清空{target}的组件布局，并恢复到默认状态。");
    }

    private void PositionToolboxOverlay()
    {
        if (_toolboxOverlay == null)
        {
            return;
        }

        // Before the toolbox host has been laid out its width is 0, so the main content slot's
        // width is used instead.
        double hostWidth = _toolboxHost.Bounds.Width > 0 ? _toolboxHost.Bounds.Width : _mainContentSlot.Bounds.Width;
        // Docks the popup 20 px in from the host's right edge, and never closer than 8 px to the
        // left. For example, a 1200 px host with a 320 px overlay gives an offset of 860. The
        // value is passed on as the left offset.
        double right = Math.Max(8, hostWidth - _toolboxOverlay.Width - 20);
        const double top = 60;
        SetToolboxPopupPosition(right, top);
    }

    private void OnToolboxMoveRequested(Vector delta)
    {
        if (_toolboxOverlay == null)
        {
            return;
        }

        // Each drag delta is added to the stored offset and then clamped, so the popup stays at
        // least 8 px inside every edge of the host.
        double hostWidth = _toolboxHost.Bounds.Width > 0 ? _toolboxHost.Bounds.Width : _mainContentSlot.Bounds.Width;
        double hostHeight = _toolboxHost.Bounds.Height > 0 ? _toolboxHost.Bounds.Height : _mainContentSlot.Bounds.Height;
        // The Math.Max floors keep maxLeft and maxTop at 8 or more, so Math.Clamp never gets a max
        // below its min. For example, a 1000×700 host and a 300×400 overlay give maxLeft 692 and
        // maxTop 292, and a left of 680 moved by +30 clamps to 692.
        double maxLeft = Math.Max(8, hostWidth - _toolboxOverlay.Width - 8);
        double maxTop = Math.Max(8, hostHeight - _toolboxOverlay.Height - 8);
        double left = Math.Clamp(_toolboxPopupLeft + delta.X, 8, maxLeft);
        double top = Math.Clamp(_toolboxPopupTop + delta.Y, 8, maxTop);
        SetToolboxPopupPosition(left, top);
    }

    private void SetToolboxPopupPosition(double left, double top)
    {
        // The fields are updated even when the popup does not exist yet, because later moves are
        // calculated from these stored values.
        _toolboxPopupLeft = left;
        _toolboxPopupTop = top;
        if (_toolboxPopup != null)
        {
            _toolboxPopup.HorizontalOffset = left;
            _toolboxPopup.VerticalOffset = top;
        }
    }

    /// <summary>
    /// In embedded portal single-page mode, custom pages live under the discovery key, not the
    /// custom key.
    /// </summary>
    private DiyPage? ResolveCustomPageHost() => ResolveEditableDiyPage(_embeddedPortalSinglePage ? DiscoveryNavKey : CustomNavKey);

    /// <summary>
    /// Yields each storage host that can own custom pages. Its page is null when that host has not
    /// been created yet. Outside embedded mode there is only the default custom page. In embedded
    /// mode there is the portal dashboard, then one entry for each module in the portal catalog.
    /// </summary>
    private IEnumerable<(DiyPage? Page, Guid? ModuleId, string StorageKey)> GetCustomPageHosts()
    {
        if (!_embeddedPortalSinglePage)
        {
            yield return (_customPage, null, DiyPageOptions.CreateCustomPage("default").StorageKey);
            yield break;
        }

        yield return (_portalPage, null, PortalDashboardStorageKey);
        foreach (PortalModuleCatalog.Module module in GetPortalModuleCatalog().Modules)
        {
            _modulePages.TryGetValue(module.Id, out DiyPage? page);
            yield return (page, module.Id, PortalModuleCatalog.StorageKey(module.Id));
        }
    }

    /// <summary>
    /// Reads the saved custom-page tabs of a storage key from the layout file, without materializing the page.
    /// </summary>
    private static IEnumerable<SavedWorkspaceTab> ReadSavedCustomPageTabs(string? account, string storageKey)
    {
        // Gives an empty sequence when there is no account, the file cannot be read, or the file
        // holds no tabs.
        IEnumerable<SavedWorkspaceTab> tabs = account != null
                                              && JsonHelper.TryReadJsonFileData(AiProductPaths.GetDiyLayoutPath(account, storageKey), out SavedWorkspaceLayout? saved)
                                              && saved?.Tabs is { } savedTabs
            ? savedTabs.OfType<SavedWorkspaceTab>()
            : [];

        // Keeps only free workspace tabs. Tabs that carry a fixed key are never counted as custom
        // pages.
        IEnumerable<SavedWorkspaceTab> workspaceTabs = tabs.Where(tab => tab.IsWorkspace && string.IsNullOrWhiteSpace(tab.FixedTabKey));
        if (storageKey == PortalDashboardStorageKey)
        {
            // When the dashboard layout has no saved "portal-workbench" fixed tab, the first free
            // workspace tab is left out of the dashboard's custom pages.
            if (!tabs.Any(tab => tab.FixedTabKey == "portal-workbench"))
            {
                workspaceTabs = workspaceTabs.Skip(1);
            }
        }

        // Tabs with an empty page id or a blank name are dropped, so callers can match on the id.
        return workspaceTabs.Where(tab => tab.WorkspacePageId != Guid.Empty && !string.IsNullOrWhiteSpace(tab.Name));
    }

    /// <summary>
    /// Walks a saved dock tree depth-first and yields widget keys in layout order. A split node
    /// (First and Second both objects) is walked first side, then second side. A non-empty Tabs
    /// array yields each tab's key. Any other object is read as a single widget. For example,
    /// {First:{WidgetKey:"a"},Second:{Tabs:[{WidgetKey:"b"},{}]}} yields "a" and then "b".
    /// </summary>
    private static IEnumerable<string> ReadSavedWidgetKeys(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }

        if (node.TryGetProperty("First", out JsonElement first) &&
            first.ValueKind == JsonValueKind.Object &&
            node.TryGetProperty("Second", out JsonElement second) &&
            second.ValueKind == JsonValueKind.Object)
        {
            foreach (string key in ReadSavedWidgetKeys(first))
            {
                yield return key;
            }

            foreach (string key in ReadSavedWidgetKeys(second))
            {
                yield return key;
            }

            yield break;
        }

        // An empty Tabs array fails this check, so the node is then read as a leaf through its own
        // WidgetKey.
        if (node.TryGetProperty("Tabs", out JsonElement tabs) &&
            tabs.ValueKind == JsonValueKind.Array &&
            tabs.GetArrayLength() > 0)
        {
            foreach (JsonElement tab in tabs.EnumerateArray())
            {
                string? key = ReadSavedWidgetKey(tab);
                if (key != null)
                {
                    yield return key;
                }
            }

            yield break;
        }

        string? widgetKey = ReadSavedWidgetKey(node);
        if (widgetKey != null)
        {
            yield return widgetKey;
        }
    }

    private static string? ReadSavedWidgetKey(JsonElement element)
    {
        // Returns null for a non-object element, a missing or non-string WidgetKey, or an empty
        // string, so callers only ever receive non-empty keys.
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty("WidgetKey", out JsonElement value) &&
               value.ValueKind == JsonValueKind.String &&
               value.GetString() is { Length: > 0 } key
            ? key
            : null;
    }

    /// <summary>
    /// Takes a snapshot of the custom-page state: the resolved account, the ids of the portal
    /// modules cached for that same account, and each already-created host's layout snapshot with
    /// its page-id set, keyed by storage key.
    /// </summary>
    private (string Account, Guid[] ModuleIds, Dictionary<string, LiveCustomPages> Loaded) CaptureCustomPageCatalog()
    {
        // The account is null when the current user's storage identity cannot be resolved.
        string? account = CurrentUserStorageIdentity.TryResolve(out string resolvedAccount) ? resolvedAccount : null;
        Dictionary<string, LiveCustomPages> loaded = [];

        if (_embeddedPortalSinglePage)
        {
            Capture(PortalDashboardStorageKey, _portalPage);
            // Only module pages already held in _modulePages are captured; catalog modules never
            // opened are not listed here.
            foreach ((Guid id, DiyPage? page) in _modulePages)
            {
                Capture(PortalModuleCatalog.StorageKey(id), page);
            }
        }
        else
        {
            Capture(DiyPageOptions.CreateCustomPage("default").StorageKey, _customPage);
        }

        // Cached portal modules loaded for a different account are ignored, and the module id
        // array is then null.
        Guid[]? moduleIds = _portalModules is { } modules && modules.Account == account
            ? modules.Modules.Select(module => module.Id).ToArray()
            : null;
        return (account, moduleIds, loaded);

        // A page not created yet is left out, so its saved layout is read from disk instead.
        void Capture(string storageKey, DiyPage? page)
        {
            if (page != null)
                loaded[storageKey] = new LiveCustomPages(page.GetAiLayoutSnapshot(), page.GetWorkspacePages().Select(item => item.PageId).ToHashSet());
        }
    }

    private (DiyPage Host, Guid? ModuleId)? FindCustomPageHost(Guid pageId)
    {
        string? account = CurrentUserStorageIdentity.TryResolve(out string resolvedAccount) ? resolvedAccount : null;
        // OrderBy on "Page is null" puts live hosts first (false sorts before true) and keeps
        // catalog order otherwise. An id held in memory is therefore found before any layout file
        // is read.
        foreach ((DiyPage? livePage, Guid? moduleId, string storageKey) in GetCustomPageHosts().OrderBy(host => host.Page is null))
        {
            if (livePage is { } host)
            {
                if (host.GetWorkspacePages().Any(item => item.PageId == pageId))
                {
                    return (host, moduleId);
                }

                continue;
            }

            // The saved catalog is checked first, so only a host whose layout file names this page
            // is created.
            bool inCatalog = ReadSavedCustomPageTabs(account, storageKey).Any(tab => tab.WorkspacePageId == pageId);
            if (!inCatalog)
            {
                continue;
            }

            // Creates the host that matches this entry: a module page, the portal dashboard in
            // embedded mode, or the default custom page otherwise.
            DiyPage materialized = moduleId is { } id
                ? GetOrCreatePortalModulePage(id)
                : _embeddedPortalSinglePage ? GetOrCreatePortalDashboardPage() : GetOrCreateCustomPage();
            // The newly created host is checked again. If its loaded pages do not hold the id, the
            // search moves on to the next host.
            if (materialized.GetWorkspacePages().Any(item => item.PageId == pageId))
            {
                return (materialized, moduleId);
            }
        }

        return null;
    }

    internal (bool Ok, string Message, Guid? WorkspacePageId) TryCreateCustomPage(string? title)
    {
        DiyPage? page = ResolveCustomPageHost();
        if (page == null)
        {
            return (false, "当前没有可新建页面的自定义页", null);
        }

        bool ok = page.TryCreateBlankWorkspacePage(title, out Guid pageId, out string message);
        // The availability refresh is queued whether or not creation succeeded.
        QueueToolboxAvailabilityRefresh();
        // An empty Guid returned by the page is reported as null, not as a page id.
        return (ok, message, pageId == Guid.Empty ? null : pageId);
    }

    internal (bool Ok, string Message) TryRenameCustomPage(Guid pageId, string? title)
    {
        (DiyPage host, _) = FindCustomPageHost(pageId) ?? (null, null);
        if (host == null)
        {
            return (false, "自定义页不存在");
        }

        return (host.TryRenameWorkspacePage(pageId, title, out string message), message);
    }

    internal (bool Ok, string Message) TryActivateCustomPage(Guid pageId)
    {
        (DiyPage host, Guid? moduleId) = FindCustomPageHost(pageId) ?? (null, null);
        if (host == null)
        {
            return (false, "自定义页不存在");
        }

        // For a dashboard-owned page in embedded mode, the dashboard display page is requested
        // before the tab is activated; its return value is discarded.
        if (_embeddedPortalSinglePage && moduleId == null)
        {
            GetPortalDashboardPageForDisplay();
        }

        // The tab is activated inside its host first. The navigation steps below then only have to
        // bring that host to the foreground.
        if (!host.TryActivateWorkspacePage(pageId, out string message))
        {
            return (false, message);
        }

        if (_embeddedPortalSinglePage)
        {
            bool opened = moduleId is { } id
                ? TryActivatePortalModule(id)
                : TryActivatePortalHome();
            if (!opened)
            {
                return (false, "无法切换到自定义页所在模块");
            }
        }
        else if (_activeNavKey == CustomNavKey)
        {
            // Already on this page — ordinary tab switches do not re-enter TrySwitchToPage, so
            // nothing else will publish the workbench that the pane just made current.
            RaiseNavigationStateChanged();
        }
        else if (!TrySwitchToPage(CustomNavKey))
        {
            return (false, "无法切换到自定义页所在页面");
        }

        // Success means the activated page is really in the foreground: ActiveDiyPage must be this
        // host, and its current page must be the requested id.
        return ReferenceEquals(ActiveDiyPage, host) && host.CurrentWorkspacePageId == pageId
            ? (true, message)
            : (false, "未选中目标自定义页");
    }

    internal (bool Ok, string Message) TryCloseCustomPage(Guid pageId)
    {
        (DiyPage host, _) = FindCustomPageHost(pageId) ?? (null, null);
        if (host == null)
        {
            return (false, "自定义页不存在");
        }

        return (host.TryCloseWorkspacePage(pageId, out string message), message);
    }

    /// <summary>
    /// The editable workbench currently → associated toolbox docking operations.
    /// In embedded landing mode the right-side entry updates the portal module page; other main
    /// pages retain their existing custom-page or detail-page ownership.
    /// </summary>
    private DiyPage? ActiveDiyPage => ResolveEditableDiyPage(_activeNavKey);

    /// <summary>
    /// Component menus and drag/drop follow the actual foreground workbench. The market sub-router
    /// intentionally swaps between page instances at the same main-page index, so Avalonia focus
    /// alone cannot be trusted after a reverse detail → market navigation.
    /// </summary>
    internal DiyPage? ForegroundEditablePage => IsReferenceNavigationVisible() && ActiveDiyPage is { IsEffectivelyVisible: true } page
        ? page
        : null;

    /// <summary>
    /// The component toolbox works only over a visible editable workbench in the foreground.
    /// </summary>
    internal bool CanOpenComponentToolbox => IsEffectivelyVisible && ForegroundEditablePage != null;

    /// <summary>
    /// Maps a navigation key to its editable workbench. The market page counts only while a detail
    /// is selected, and the discovery key only in embedded mode. Any other key gives null.
    /// </summary>
    private DiyPage? ResolveEditableDiyPage(string? pageKey)
    {
        return pageKey switch
        {
            MarketNavKey => _marketPage is { IsDetailSelected: true } ? _marketPage.DetailWorkspace : null,
            CustomNavKey => GetOrCreateCustomPage(),
            AccountNavKey => GetOrCreateAccountPage() as DiyPage,
            FavoriteNavKey => CreateFavoriteRightChartsPage(),
            DiscoveryNavKey when _embeddedPortalSinglePage => GetActivePortalPage(),
            _ => null,
        };
    }

    /// <summary>
    /// Follows the active workbench and refreshes the toolbox's market filters, component count
    /// and widget availability.
    /// </summary>
    private void RefreshToolboxContext()
    {
        if (_toolboxOverlay == null)
        {
            return;
        }

        DiyPage? page = ActiveDiyPage;
        // When the active workbench changes, the handlers move to the new page. The old page is
        // unsubscribed first, so only one page drives refreshes.
        if (!ReferenceEquals(page, _toolboxObservedPage))
        {
            StopObservingToolboxPage();
            _toolboxObservedPage = page;
            if (page != null)
            {
                page.ResetCapabilityChanged += OnToolboxContextChanged;
                page.SecuritySelectionChanged += OnToolboxSecurityChanged;
            }
        }

        Security? security = ResolveCurrentWorkspaceSecurity();
        string market = ProductToolboxCatalog.ResolveMarket(security);
        // Filters are reconfigured only when the resolved market string changes (compared
        // ordinally), not on every refresh.
        if (!string.Equals(_toolboxCurrentMarket, market, StringComparison.Ordinal))
        {
            _toolboxCurrentMarket = market;
            ProductToolboxCatalog.ConfigureFilters(_toolboxOverlay, security, false);
        }

        // The component count is summed over every target page. For a market detail this can cover
        // several workspaces.
        int count = ActiveToolboxPages.Sum(target => target.CurrentComponentCount);
        _toolboxOverlay.SetComponentCount(count);
        _toolboxOverlay.SetWidgetAvailability(CanAddToolboxWidget);
    }

    /// <summary>
    /// A selected market detail exposes all of its toolbox workspaces. Otherwise the list is the
    /// single active page, or empty when there is none.
    /// </summary>
    private IEnumerable<DiyPage> ActiveToolboxPages =>
        _activeNavKey == MarketNavKey && _marketPage is { IsDetailSelected: true, DetailPage: { } detail }
            ? detail.ToolboxWorkspaces
            : ActiveDiyPage is { } page ? [page] : [];

    private bool CanAddToolboxWidget(string key)
    {
        // A widget is allowed only if some target page can accept it and the catalog supports it
        // for the market of the current security.
        return ActiveToolboxPages.Any(page => page.CanAddWidget(key))
               && ProductToolboxCatalog.SupportsMarket(key, ProductToolboxCatalog.ResolveMarket(ResolveCurrentWorkspaceSecurity()));
    }

    private void OnToolboxContextChanged(object? sender, EventArgs e) => RefreshToolboxContext();
    private void OnToolboxSecurityChanged(Security? security) => RefreshToolboxContext();

    private void StopObservingToolboxPage()
    {
        if (_toolboxObservedPage is not null)
        {
            _toolboxObservedPage.ResetCapabilityChanged -= OnToolboxContextChanged;
            _toolboxObservedPage.SecuritySelectionChanged -= OnToolboxSecurityChanged;
            _toolboxObservedPage = null;
        }
    }

    private bool CanResetActiveDiyPage() => ActiveDiyPage?.CanResetCurrentLayout == true;

    private void OnDiyPageResetCapabilityChanged(object? sender, EventArgs e)
    {
        // Events from pages that are not in the foreground are ignored: only the custom page while
        // custom is active, or the active portal page while discovery is active in embedded mode.
        if (!((_activeNavKey == CustomNavKey && ReferenceEquals(sender, _customPage)) ||
              (_embeddedPortalSinglePage &&
               _activeNavKey == DiscoveryNavKey &&
               ReferenceEquals(sender, GetActivePortalPage()))))
        {
            return;
        }

        _toolboxOverlay?.SetResetEnabled(CanResetActiveDiyPage());
        QueueToolboxAvailabilityRefresh();
    }

    private void OnToolboxWidgetClicked(object? sender, string key)
    {
        if (!CanOpenComponentToolbox || !CanAddToolboxWidget(key)) return;
        // The widget is spawned on the first target page that accepts it; later pages are not
        // tried.
        ActiveToolboxPages.FirstOrDefault(page => page.CanAddWidget(key))?.SpawnFloatingWidget(key);
    }

    /// <summary>
    /// 工具箱拖拽启动:重置所有目标 DiyPage 的工具箱拖拽接收器,
    /// 并打开 ghost 弹层显示悬浮组件预览。
    /// </summary>
    private void OnToolboxDragStarted(string widgetKey, PixelPoint screenPt)
    {
        // The key and drop flag set here are shared with the delta, complete and cancel handlers.
        // An empty key means no drag is in progress.
        _toolboxDragWidgetKey = widgetKey;
        _toolboxDragCanDrop = false;
        // Receptors on every target page are switched off at the start of the drag.
        foreach (DiyPage page in ActiveToolboxPages) page.SetToolboxDragReceptorsActive(false);
        OpenDragGhostPopup();
        UpdateToolboxDragVisual(screenPt);
    }

    private void OnToolboxDragDelta(PixelPoint screenPt)
    {
        // Deltas that arrive after completion or cancellation cleared the key are ignored.
        if (string.IsNullOrEmpty(_toolboxDragWidgetKey)) return;
        UpdateToolboxDragVisual(screenPt);
    }

    /// <summary>
    /// 更新工具箱拖拽时的 ghost 状态:工具箱上方取消停靠提示;其余位置可停靠时显示悬浮组件预览,
    /// 否则标为无效。
    /// </summary>
    private void UpdateToolboxDragVisual(PixelPoint screenPt)
    {
        DiyDragGhostState state = DiyDragGhostState.Available;
        // Over the toolbox, dropping is disabled and dock hints are cleared, but the ghost stays
        // Available.
        if (IsPointOverToolbox(screenPt))
        {
            _toolboxDragCanDrop = false;
            CancelToolboxDockHints();
        }
        else
        {
            // A non-null dock target means the point can receive the widget. The result both sets
            // the drop flag and picks the Available or Invalid ghost.
            _toolboxDragCanDrop = UpdateToolboxDockTarget(screenPt, _toolboxDragWidgetKey) != null;
            state = _toolboxDragCanDrop ? DiyDragGhostState.Available : DiyDragGhostState.Invalid;
        }

        UpdateDockPreviewOverlay();
        // A blocked centre remains undroppable, so it shows the forbidden cursor.
        bool blockedCenter = _toolboxDockPage?.CurrentFloatDockPreview?.BlockedCenter == true;
        _toolboxOverlay?.SetDragCursor(blockedCenter ? new Cursor(StandardCursorType.No) : null);
        // The ghost is shown at the cursor with the widget's catalog display name.
        _dragGhostLayer.ShowAt(_toolboxDragWidgetKey, DiyWidgetCatalog.GetDisplayName(_toolboxDragWidgetKey), screenPt, state);
    }

    /// <summary>
    /// 工具箱拖拽结束,把组件停靠到目标 pane。松在工具箱上方则取消。
    /// </summary>
    private void OnToolboxDragCompleted(PixelPoint screenPt)
    {
        // The key and flag are copied before the shared state is cleared, so every exit path below
        // leaves no drag in progress.
        string key = _toolboxDragWidgetKey;
        bool canDrop = _toolboxDragCanDrop;
        _toolboxDragWidgetKey = string.Empty;
        _toolboxDragCanDrop = false;
        CloseDragGhostPopup();
        foreach (DiyPage page in ActiveToolboxPages) page.SetToolboxDragReceptorsActive(false);

        // An empty key means the drag was already canceled or never started, so there are no hints
        // to clear.
        if (string.IsNullOrEmpty(key)) return;
        // Toolbox and widget availability are checked again at release, because they are computed
        // from the current foreground page and security.
        if (!CanOpenComponentToolbox || !CanAddToolboxWidget(key))
        {
            CancelToolboxDockHints();
            return;
        }

        if (IsPointOverToolbox(screenPt))
        {
            CancelToolboxDockHints();
            return;
        }

        // The dock target is recalculated at the release point, not taken from the last delta.
        DiyPage? dockTarget = UpdateToolboxDockTarget(screenPt, key);
        bool shouldAttemptDockDrop = dockTarget != null;
        // The drop goes ahead if either the last delta or the release point found a target. The
        // commit below still needs a non-null target.
        if (!canDrop && !shouldAttemptDockDrop)
        {
            CancelToolboxDockHints();
            return;
        }

        // After a successful commit, the toolbox context is refreshed so the component count and
        // availability include the new widget.
        if (dockTarget != null && dockTarget.TryCommitToolboxDrop(key, screenPt))
        {
            CancelToolboxDockHints();
            RefreshToolboxContext();
            return;
        }
        // A failed commit only clears the dock hints.
        CancelToolboxDockHints();
    }

    /// <summary>
    /// 判断屏幕点是否落在工具箱弹层矩形内;弹层未打开、不可见或尚未布局时一概 false。
    /// </summary>
    private bool IsPointOverToolbox(PixelPoint screenPt)
    {
        // Returns false before doing any coordinate conversion when the overlay is missing,
        // closed, hidden or not yet laid out.
        if (_toolboxOverlay == null || (_toolboxPopup?.IsOpen != true) || !_toolboxOverlay.IsVisible || _toolboxOverlay.Bounds.Width <= 0) return false;
        PixelPoint topLeft = _toolboxOverlay.PointToScreen(new Point(0, 0));
        PixelPoint bottomRight = _toolboxOverlay.PointToScreen(new Point(_toolboxOverlay.Bounds.Width, _toolboxOverlay.Bounds.Height));
        // Both corners are converted to screen pixels and the test includes the edges, so a point
        // exactly on the border counts as over the toolbox.
        return screenPt.X >= topLeft.X && screenPt.X <= bottomRight.X && screenPt.Y >= topLeft.Y && screenPt.Y <= bottomRight.Y;
    }

    private void OnToolboxDragCanceled()
    {
        // Does the same cleanup as completion, but never commits a drop.
        _toolboxDragWidgetKey = string.Empty;
        _toolboxDragCanDrop = false;
        CloseDragGhostPopup();
        foreach (DiyPage page in ActiveToolboxPages) page.SetToolboxDragReceptorsActive(false);
        CancelToolboxDockHints();
    }
}
