/*
 * Gathers workspace context for AI callers, drives page navigation, manages the embedded portal
 * module catalog and runs the floating component toolbox. Navigation requests resolve a page key
 * plus optional primary and secondary tab names, either to a fixed market workspace tab or to a
 * plain page switch, before reaching SwitchPage. Portal module operations only work in embedded
 * single-page mode. They change the per-account PortalModuleCatalog, then call ShowPortalSurface
 * and raise PortalModuleTabsChanged so the shell can redraw its tabs. The toolbox popup, drag
 * ghost popup and dock preview overlay share the _toolbox* fields, so they can be closed and
 * reopened together around minimize, modal dialogs and availability changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Product.Pages;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product.Shell;

public partial class MainWorkspaceView
{
    /// <summary>
    /// Returns null for a null or bad security. The name comes from CodeDBManager first. The active
    /// DIY page's display name is used only when that lookup is blank. A name that is still blank
    /// or whitespace becomes null; any other name is trimmed.
    /// </summary>
    private AIWorkspaceSecuritySnapshot? DescribeWorkspaceSecurity(Security? security)
    {
        if (Security.IsNullOrBad(security))
        {
            return null;
        }

        var code = security!.Code.ToString();
        var market = security.Market.ToString();
        var name = CodeDBManager.GetSecurityName(code, security.Market);
        if (string.IsNullOrWhiteSpace(name) &&
            ActiveDiyPage is { } diyPage &&
            diyPage.TryGetCurrentSecurityDisplayName(security, out var displayName))
        {
            name = displayName;
        }
        var normalizedName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        return new AIWorkspaceSecuritySnapshot(
            displayName: security.ToString(),
            code: code,
            market: market,
            name: normalizedName,
            assetClass: MainWorkspaceView.ResolveWorkspaceAssetClass(security),
            exchangeCode: MainWorkspaceView.ResolveWorkspaceExchangeCode(security));
    }

    /// <summary>
    /// The checks run in a fixed order, so a market that passes both an option test and the China
    /// stock test is reported as "option". A market that matches none of the three groups gives
    /// null, and the snapshot then has no asset class.
    /// </summary>
    private static string? ResolveWorkspaceAssetClass(Security security)
    {
        if (security.Market.IsOption() || security.Market.IsStockOption())
        {
            return "option";
        }

        if (security.Market.IsChinaStock())
        {
            return "stock";
        }

        if (security.Market.IsFutureOrSpot() || security.Market.IsFuturesIndex())
        {
            return "futures";
        }

        return null;
    }

    /// <summary>
    /// Arbitrage markets use the arbitrage display code and options use the option trade code.
    /// Every other market uses the code model's TradeCode, falling back to its DisplayCode, and
    /// gets null when no model is found. The result is trimmed, and blank text becomes null.
    /// </summary>
    private static string? ResolveWorkspaceExchangeCode(Security security)
    {
        string? exchangeCode;
        if (security.Market.IsArbitrageMarket())
        {
            exchangeCode = CodeDBManager.GetArbitrageDisplayCode(security);
        }
        else if (security.Market.IsOption())
        {
            exchangeCode = CodeDBManager.GetOptionTradeCode(security);
        }
        else
        {
            var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
            exchangeCode = codeModel?.TradeCode ?? codeModel?.DisplayCode;
        }

        return string.IsNullOrWhiteSpace(exchangeCode) ? null : exchangeCode.Trim();
    }

    public AIWorkspaceWorkbenchLayout? CurrentWorkbenchLayout
    {
        get
        {
            // A layout is reported only when the active DIY page has a workspace page id. It also
            // needs a non-null layout hash, otherwise the result is null.
            if (ActiveDiyPage is not { CurrentWorkspacePageId: { } workspacePageId } diyPage)
            {
                return null;
            }

            var layoutHash = diyPage.CurrentWorkspaceLayoutHash;
            return layoutHash == null
                ? null
                : new AIWorkspaceWorkbenchLayout(
                    workspacePageId.ToString("D"),
                    layoutHash);
        }
    }

    /// <summary>
    /// On the market page with no detail view selected, only the active chart workspace is asked.
    /// If it has no security, BadSecurity is returned instead of _currentSecurity. Everywhere else
    /// the active DIY page wins, and _currentSecurity is the fallback.
    /// </summary>
    private Security ResolveCurrentWorkspaceSecurity()
    {
        if (_activeNavKey == MarketNavKey &&
            _marketPage is { IsDetailSelected: false })
        {
            return _marketPage.ActiveChartWorkspace?.TryGetCurrentSecurity(out var activeSecurity) == true
                ? activeSecurity
                : Security.BadSecurity;
        }

        return ActiveDiyPage is { } diyPage && diyPage.TryGetCurrentSecurity(out var currentSecurity)
            ? currentSecurity
            : _currentSecurity;
    }

    /// <summary>
    /// Maps fixed page and tab combinations to market workspace tab ids. The favorite page maps to
    /// the watchlist tab whatever tabs are passed. Any combination not listed returns null, which
    /// callers treat as "not a fixed market tab".
    /// </summary>
    private static string? ResolveMarketWorkspaceTabId(string pageKey, string? primaryTab, string? secondaryTab)
    {
        return (pageKey, primaryTab, secondaryTab) switch
        {
            (FavoriteNavKey, _, _) => "market.watchlist",
            (MarketNavKey, "股票", "沪深A股") => "market.hs",
            (MarketNavKey, "环球", "环球") => "market.global",
            _ => null
        };
    }

    /// <summary>
    /// Tries three routes in order: a fixed market tab id, then a market tab the workspace model
    /// can resolve, then a plain page switch. Only market tabs can be honoured after that switch.
    /// </summary>
    public bool TrySwitchToPagePath(string pageKey, string? primaryTab, string? secondaryTab)
    {
        var targetTabId = MainWorkspaceView.ResolveMarketWorkspaceTabId(pageKey, primaryTab, secondaryTab);
        if (targetTabId != null)
        {
            // The market page is obtained before switching, but the tab is selected only after the
            // switch succeeds. A failed switch returns false and leaves the tab unchanged.
            var marketPage = GetOrCreateMarketPage(targetTabId);
            if (!TrySwitchToPage(MarketNavKey))
            {
                return false;
            }

            marketPage.SelectWorkspaceTab(targetTabId);
            return true;
        }

        if (string.Equals(pageKey, MarketNavKey, StringComparison.Ordinal))
        {
            // When the model cannot resolve the tabs, control falls through to the plain page
            // switch below.
            var tabId = MarketWorkspaceModel.ResolveNavigationTabId(primaryTab, secondaryTab);
            if (tabId != null)
            {
                var marketPage = GetOrCreateMarketPage(tabId);
                if (!TrySwitchToPage(MarketNavKey))
                {
                    return false;
                }

                return marketPage.TryNavigateToTab(primaryTab, secondaryTab);
            }
        }

        if (!TrySwitchToPage(pageKey))
        {
            return false;
        }

        // With no tab names, a successful page switch counts as success.
        if (string.IsNullOrWhiteSpace(primaryTab) &&
            string.IsNullOrWhiteSpace(secondaryTab))
        {
            return true;
        }

        // Tab names on any page other than the market page make this return false, even though the
        // page switch above has already happened.
        return string.Equals(pageKey, MarketNavKey, StringComparison.Ordinal) &&
               GetOrCreateMarketPage(null).TryNavigateToTab(primaryTab, secondaryTab);
    }

    internal bool TryRenameLayoutPage(
        string? pageName,
        string? pageKey,
        string targetPageName,
        out string message,
        out string resultJson)
    {
        // A blank page key defaults to the custom page. The method switches to the target page
        // before it resolves the DIY page, and renaming is allowed only on a custom page. Each
        // failure sets a message and the fixed JSON {"success":false}.
        var resolvedPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(resolvedPageKey))
        {
            message = "不支持页面 " + resolvedPageKey;
            resultJson = "{\"success\":false}";
            return false;
        }

        var diyPage = ResolveAiLayoutPage(resolvedPageKey);
        if (diyPage == null || !diyPage.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面重命名页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return diyPage.TryRenameAiPage(pageName, targetPageName, out message, out resultJson);
    }

    internal bool TryDuplicateLayoutPage(
        string? pageKey,
        string targetPageName,
        out string message,
        out string resultJson)
    {
        // Uses the same default key, page switch and custom-page check as TryRenameLayoutPage,
        // then hands duplication to the DIY page.
        var resolvedPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(resolvedPageKey))
        {
            message = "不支持页面 " + resolvedPageKey;
            resultJson = "{\"success\":false}";
            return false;
        }

        var diyPage = ResolveAiLayoutPage(resolvedPageKey);
        if (diyPage == null || !diyPage.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面复制页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return diyPage.TryDuplicateAiPage(targetPageName, out message, out resultJson);
    }

    internal bool TryCloseLayoutPage(
        string? pageKey,
        string targetPageName,
        out string message,
        out string resultJson)
    {
        // Uses the same default key, page switch and custom-page check as TryRenameLayoutPage,
        // then hands closing to the DIY page.
        var resolvedPageKey = string.IsNullOrWhiteSpace(pageKey) ? CustomNavKey : pageKey;
        if (!TrySwitchAiTargetPage(resolvedPageKey))
        {
            message = "不支持页面 " + resolvedPageKey;
            resultJson = "{\"success\":false}";
            return false;
        }

        var diyPage = ResolveAiLayoutPage(resolvedPageKey);
        if (diyPage == null || !diyPage.IsCustomPage)
        {
            message = "当前只支持在 自定义 页面关闭页签";
            resultJson = "{\"success\":false}";
            return false;
        }

        return diyPage.TryCloseAiPage(targetPageName, out message, out resultJson);
    }

    public string? CurrentSecurityCode => CurrentSecurity?.Code;

    public string? CurrentSecurityName => CurrentSecurity?.Name;

    /// <summary>
    /// This is the ordered set of six keys that TrySwitchToPage matches against without regard to
    /// case.
    /// </summary>
    public IReadOnlyList<string> GetAvailablePageKeys()
    {
        return
        [
            FavoriteNavKey,
            MarketNavKey,
            CustomNavKey,
            AccountNavKey,
            DiscoveryNavKey,
            SystemSettingsNavKey
        ];
    }

    internal bool TryNavigateBack()
    {
        // Returns false when there is no earlier entry. Otherwise the key from history is replayed
        // through SwitchPage in HistoryReplay mode.
        if (!_navigationHistory.TryNavigateBack(out var navKey))
        {
            return false;
        }

        SwitchPage(navKey, NavigationSwitchMode.HistoryReplay);
        return true;
    }

    internal bool TryNavigateForward()
    {
        // Mirrors TryNavigateBack for the forward direction.
        if (!_navigationHistory.TryNavigateForward(out var navKey))
        {
            return false;
        }

        SwitchPage(navKey, NavigationSwitchMode.HistoryReplay);
        return true;
    }

    public bool TrySwitchToPage(string pageKey)
    {
        // The settings key is checked before the blank check. Settings always opens, but success
        // is reported only if OpenSystemSettingsTabAction is set.
        if (pageKey == SystemSettingsNavKey)
        {
            OpenSystemSettingsPage();
            return OpenSystemSettingsTabAction is not null;
        }

        if (string.IsNullOrWhiteSpace(pageKey))
        {
            return false;
        }

        // A key that maps to a fixed market tab, such as the favorite key, is sent through
        // TrySwitchToPagePath with the tab's title. That path calls back here with MarketNavKey
        // and no tabs, which maps to null, so the calls do not loop.
        var marketTabId = ResolveMarketWorkspaceTabId(pageKey, null, null);
        if (marketTabId != null)
        {
            var navigationTab = MarketWorkspaceModel.FindTab(marketTabId);
            return TrySwitchToPagePath(MarketNavKey, navigationTab.Title, null);
        }

        // The feedback key is matched without regard to case, and success depends on a handler
        // being set.
        if (string.Equals(pageKey, FeedbackNavKey, StringComparison.OrdinalIgnoreCase))
        {
            OpenUserFeedbackAction?.Invoke();
            return OpenUserFeedbackAction is not null;
        }

        foreach (var key in GetAvailablePageKeys())
        {
            if (string.Equals(key, pageKey, StringComparison.OrdinalIgnoreCase))
            {
                return SwitchPage(key);
            }
        }

        return false;
    }

    public void RequestNewWorkbenchPage()
    {
        // In embedded portal mode new pages go to the discovery page; otherwise they go to the
        // custom page.
        var targetPageKey = _embeddedPortalSinglePage
            ? DiscoveryNavKey
            : CustomNavKey;
        var targetPage = ResolveEditableDiyPage(targetPageKey);
        // If no editable page exists, the ready message is shown for 3000 ms and no switch
        // happens.
        if (targetPage == null)
        {
            ToastService.ShowWarning(PortalModuleCatalog.ReadyMessage, 3000);
            return;
        }

        // The result of the switch is ignored; the tab request still runs on the resolved page.
        TrySwitchToPage(targetPageKey);
        if (!targetPage.TryRequestNewPageTab(out var message))
        {
            ToastService.ShowWarning(message, 3000);
        }
    }

    public IReadOnlyList<PortalModuleSnapshot> GetPortalModuleTabs()
    {
        // Outside embedded portal mode there are no module tabs.
        if (!_embeddedPortalSinglePage)
        {
            return Array.Empty<PortalModuleSnapshot>();
        }

        // Each module is marked active only when its id equals CurrentPortalModuleId. When no
        // module is active, for example on the portal home, every entry is false.
        return GetPortalModuleCatalog().Modules
            .Select(module => new PortalModuleSnapshot(
                module.Id,
                module.Name,
                CurrentPortalModuleId is { } activeId && activeId == module.Id))
            .ToArray();
    }

    /// <summary>
    /// This is null until the catalog has been loaded.
    /// </summary>
    public Guid? CurrentPortalModuleId => _portalModules?.ActiveModuleId;

    public bool TryCreatePortalModule(out Guid pageId)
    {
        // On every failure path pageId is reset to Guid.Empty, so callers never receive the id of
        // a module that was rolled back.
        pageId = Guid.Empty;
        if (!_embeddedPortalSinglePage)
        {
            return false;
        }

        var catalog = GetPortalModuleCatalog();
        // The previously active module is remembered so that a rollback can reactivate it.
        var previousModuleId = catalog.ActiveModuleId;
        if (!catalog.TryAdd(out pageId, out var message))
        {
            ToastService.ShowWarning(message, 3000);
            return false;
        }

        var initialTabId = Guid.Empty;
        try
        {
            var page = GetOrCreatePortalModulePage(pageId);
            // A module is only kept if its first blank workspace page is created. Both a false
            // return and an exception undo the catalog entry through RollbackCreatedPortalModule.
            if (!page.TryCreateBlankWorkspacePage("新建页面", out initialTabId, out message))
            {
                RollbackCreatedPortalModule(pageId, previousModuleId);
                pageId = Guid.Empty;
                ToastService.ShowWarning(message, 3000);
                return false;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[MainWorkspaceView] 初始化模块页面失败：" + ex);
            RollbackCreatedPortalModule(pageId, previousModuleId);
            pageId = Guid.Empty;
            ToastService.ShowWarning(PortalModuleCatalog.ReadyMessage, 3000);
            return false;
        }

        ShowPortalSurface();
        PortalModuleTabsChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Closing goes through TryClosePortalModule, which also drops the page instance and deletes
    /// the layout. A failed close is only logged. The previous module, which may be null for the
    /// portal home, is then reactivated. The surface is refreshed only if that activation succeeds.
    /// </summary>
    private void RollbackCreatedPortalModule(Guid pageId, Guid? previousModuleId)
    {
        if (!TryClosePortalModule(pageId))
        {
            LogHelper.Quote.LogWarn("[MainWorkspaceView] 回滚模块目录失败：" + pageId);
        }

        if (GetPortalModuleCatalog().TryActivate(previousModuleId, out _))
        {
            ShowPortalSurface();
            PortalModuleTabsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Shows a warning and returns false when the catalog refuses activation. On success the portal
    /// surface is redrawn and the tabs are refreshed.
    /// </summary>
    public bool TryActivatePortalModule(Guid pageId)
    {
        if (!_embeddedPortalSinglePage)
        {
            return false;
        }

        if (!GetPortalModuleCatalog().TryActivate(pageId, out var message))
        {
            ToastService.ShowWarning(message, 3000);
            return false;
        }

        ShowPortalSurface();
        PortalModuleTabsChanged?.Invoke();
        return true;
    }

    public bool TryActivatePortalHome()
    {
        if (!_embeddedPortalSinglePage)
        {
            return false;
        }

        // Passing null to TryActivate selects the portal home rather than a module.
        if (!GetPortalModuleCatalog().TryActivate(null, out var message))
        {
            ToastService.ShowWarning(message, 3000);
            return false;
        }

        ShowPortalSurface();
        PortalModuleTabsChanged?.Invoke();
        return true;
    }

    public bool TryRenamePortalModule(Guid pageId, string? name, out string message)
    {
        if (!_embeddedPortalSinglePage)
        {
            message = "工作页尚未就绪";
            return false;
        }

        // A rename only refreshes the tabs and does not switch the displayed surface.
        var ok = GetPortalModuleCatalog().TryRename(pageId, name, out message);
        if (ok)
        {
            PortalModuleTabsChanged?.Invoke();
        }

        return ok;
    }

    public bool TryClosePortalModule(Guid pageId)
    {
        if (!_embeddedPortalSinglePage)
        {
            return false;
        }

        // This is captured before the catalog removal so the later check reflects the module that
        // was shown before closing.
        var wasCurrent = CurrentPortalModuleId is { } currentPortalModuleId &&
            currentPortalModuleId == pageId;
        if (!GetPortalModuleCatalog().TryRemove(pageId, out var message))
        {
            ToastService.ShowWarning(message, 3000);
            return false;
        }

        // The module's cached page is detached from the content slot if shown. Its handlers are
        // unsubscribed and it is disposed before it is dropped.
        if (_modulePages.Remove(pageId, out var page))
        {
            if (ReferenceEquals(_mainContentSlot.Child, page))
            {
                _mainContentSlot.Child = null;
            }

            page.ResetCapabilityChanged -= OnDiyPageResetCapabilityChanged;
            page.BlankTemplateApplied -= OnCustomPageBlankTemplateApplied;
            DisposePageIfNeeded(page);
        }

        _moduleComponentDisplayProps.Remove(pageId);
        GetPortalModuleCatalog().DeleteLayout(pageId);// 关闭=彻底移除:布局集一并删除,无死配置。

        if (wasCurrent)
        {
            ShowPortalSurface();
        }

        PortalModuleTabsChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// The catalog is per account. The account id is resolved on every call and is an empty string
    /// when it cannot be resolved. A cached catalog for another account is dropped and a new one is
    /// loaded lazily.
    /// </summary>
    private PortalModuleCatalog GetPortalModuleCatalog()
    {
        var account = Business.Authentication.CurrentUserStorageIdentity.TryResolve(out var resolvedAccount)
            ? resolvedAccount
            : string.Empty;
        if (_portalModules != null &&
            !string.Equals(_portalModules.Account, account, StringComparison.Ordinal))
        {
            // 账户隔离：切换账户时清空模块状态，禁止串账户写入。
            _portalModules = null;
        }

        return _portalModules ??= PortalModuleCatalog.Load();
    }

    private void ShowPortalSurface()
    {
        // When discovery is already active, the page content is applied again in place and the
        // state change is raised, rather than calling SwitchPage with the key that is already
        // active.
        if (_activeNavKey == DiscoveryNavKey)
        {
            ApplyPageSwitch(DiscoveryNavKey);
            RaiseNavigationStateChanged();
            return;
        }

        SwitchPage(DiscoveryNavKey);
    }

    public void OpenCustomPageToolbox(Window? ownerWindow = null, bool toggleIfOpen = true)
    {
        // Opens only when the toolbox is allowed and the host sits in a visible Window that is not
        // minimized.
        if (!CanOpenComponentToolbox ||
            TopLevel.GetTopLevel(_toolboxHost) is not { } ownerTopLevel ||
            ownerTopLevel is not Window owner ||
            !ownerTopLevel.IsVisible ||
            owner.WindowState == WindowState.Minimized)
        {
            return;
        }

        // A caller-supplied window must be the one that owns the host, otherwise nothing happens.
        if (ownerWindow != null && !ReferenceEquals(owner, ownerWindow))
        {
            return;
        }

        // The overlay is created once, so its eight event handlers are wired only once.
        if (_toolboxOverlay == null)
        {
            _toolboxOverlay = new ToolboxOverlay(
                ProductToolboxCatalog.Groups);
            _toolboxOverlay.WidgetClicked += OnToolboxWidgetClicked;
            _toolboxOverlay.WidgetDragStarted += OnToolboxDragStarted;
            _toolboxOverlay.WidgetDragDelta += OnToolboxDragDelta;
            _toolboxOverlay.WidgetDragCompleted += OnToolboxDragCompleted;
            _toolboxOverlay.WidgetDragCanceled += OnToolboxDragCanceled;
            _toolboxOverlay.MoveRequested += OnToolboxMoveRequested;
            _toolboxOverlay.CloseRequested += CloseToolboxPopup;
            _toolboxOverlay.ResetLayoutRequested += OnToolboxResetLayout;
        }

        var popup = _toolboxPopup ??= new WorkbenchToolboxWindow(owner, _toolboxHost, _toolboxOverlay);
        // An open popup is closed when toggling is allowed. Otherwise only its context is
        // refreshed and it stays open.
        if (popup.IsOpen)
        {
            if (toggleIfOpen)
            {
                CloseToolboxPopup();
                return;
            }
            RefreshToolboxContext();
            popup.IsOpen = true;
            return;
        }

        // On a fresh open the owner's state is watched and the overlay is positioned. The reset
        // button state is updated and the filters are reset to the current workspace security
        // before showing.
        HookOwnerWindowState(owner);
        PositionToolboxOverlay();
        _toolboxOverlay.SetResetEnabled(CanResetActiveDiyPage());
        ProductToolboxCatalog.ConfigureFilters(
            _toolboxOverlay,
            ResolveCurrentWorkspaceSecurity(),
            reset: true);
        RefreshToolboxContext();
        _toolboxOverlay.IsVisible = true;
        popup.IsOpen = true;
    }

    internal void QueueToolboxAvailabilityRefresh()
    {
        // Calls are merged: while a callback is pending, further calls do nothing.
        if (_toolboxAvailabilityRefreshQueued)
        {
            return;
        }

        _toolboxAvailabilityRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared first so a call made during or after this callback can queue a
            // new refresh.
            _toolboxAvailabilityRefreshQueued = false;
            if (!this.IsAttachedToVisualTree())
            {
                return;
            }

            var available = CanOpenComponentToolbox;
            // When the toolbox becomes unavailable, any pending reopen is cancelled and the popup
            // is closed. A drag in progress, marked by a non-empty widget key, is cancelled.
            if (!available)
            {
                _toolboxReopenAfterRestore = false;
                if (_toolboxPopup?.IsOpen == true)
                {
                    CloseToolboxPopup();
                }

                if (_toolboxDragWidgetKey.Length > 0)
                {
                    OnToolboxDragCanceled();
                }
            }

            // The routed event is raised only when availability actually changes.
            if (_toolboxAvailable == available)
            {
                return;
            }

            _toolboxAvailable = available;
            RaiseEvent(new RoutedEventArgs(ComponentToolboxAvailabilityChangedEvent, this));
        });
    }

    private void HookOwnerWindowState(Window window)
    {
        // Only one owner window is watched at a time; moving to a new owner unsubscribes the old
        // one.
        if (ReferenceEquals(_toolboxOwnerWindow, window))
        {
            return;
        }

        if (_toolboxOwnerWindow != null)
        {
            _toolboxOwnerWindow.PropertyChanged -= OnOwnerWindowPropertyChanged;
        }

        _toolboxOwnerWindow = window;
        window.PropertyChanged += OnOwnerWindowPropertyChanged;
    }

    private void UnhookOwnerWindowState()
    {
        if (_toolboxOwnerWindow == null)
        {
            return;
        }

        _toolboxOwnerWindow.PropertyChanged -= OnOwnerWindowPropertyChanged;
        _toolboxOwnerWindow = null;
        _toolboxReopenAfterRestore = false;
    }

    private void OnOwnerWindowPropertyChanged(
        object? sender,
        AvaloniaPropertyChangedEventArgs e)
    {
        // Only WindowState changes matter here.
        if (e.Property != Window.WindowStateProperty ||
            e.NewValue is not WindowState state)
        {
            return;
        }

        if (state == WindowState.Minimized)
        {
            // On minimize the method remembers whether the toolbox was open, then closes both it
            // and the drag ghost.
            _toolboxReopenAfterRestore = _toolboxPopup?.IsOpen == true;
            CloseToolboxPopup();
            CloseDragGhostPopup();
            return;
        }

        if (!_toolboxReopenAfterRestore ||
            _toolboxOverlay == null ||
            _toolboxPopup == null)
        {
            return;
        }

        // The reopen flag is cleared before the availability check, so a restore that is refused
        // is not retried on a later state change.
        _toolboxReopenAfterRestore = false;
        if (!CanOpenComponentToolbox)
        {
            return;
        }

        _toolboxOverlay.IsVisible = true;
        _toolboxPopup.IsOpen = true;
    }

    private void CloseToolboxPopup()
    {
        if (_toolboxOverlay != null)
        {
            _toolboxOverlay.IsVisible = false;
        }

        if (_toolboxPopup != null)
        {
            _toolboxPopup.IsOpen = false;
        }
    }

    private void EnsureDragGhostPopup()
    {
        // The ghost popup is built lazily, once. Its grid is not hit-testable, and it holds the
        // dock preview under the drag ghost.
        if (_dragGhostPopup != null)
        {
            return;
        }

        var ghostLayer = new Grid
        {
            IsHitTestVisible = false,
        };
        ghostLayer.Children.Add(_dockPreviewOverlay);
        ghostLayer.Children.Add(_dragGhostLayer);

        _dragGhostPopup = new Avalonia.Controls.Primitives.Popup
        {
            PlacementTarget = _toolboxHost,
            Placement = PlacementMode.AnchorAndGravity,
            PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.TopLeft,
            PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomRight,
            IsLightDismissEnabled = false,
            TakesFocusFromNativeControl = false,
            Topmost = true,
            Child = ghostLayer,
        };
        ((ISetLogicalParent)_dragGhostPopup).SetParent(_toolboxHost);
    }

    private void OpenDragGhostPopup()
    {
        EnsureDragGhostPopup();

        var bounds = _toolboxHost.Bounds;
        // The ghost layer is sized to the host. Zero-sized bounds leave its previous size in
        // place.
        if (bounds.Width > 0 && bounds.Height > 0)
        {
            _dragGhostLayer.Width = bounds.Width;
            _dragGhostLayer.Height = bounds.Height;
        }

        if (_dragGhostPopup != null)
        {
            _dragGhostPopup.IsOpen = true;
        }
    }

    private void CloseDragGhostPopup()
    {
        // Hides the ghost, hides and clears the dock preview, then closes the popup if it exists.
        _dragGhostLayer.Hide();
        _dockPreviewOverlay.IsVisible = false;
        _dockPreviewOverlay.Clear();
        if (_dragGhostPopup != null)
        {
            _dragGhostPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// 窗口区组件拖拽期间，根据当前页面返回的对位信息把预览框对位到屏幕。
    /// 对位信息给出的是屏幕坐标，这里把它映射到预览层的本地坐标。
    /// </summary>
    private void UpdateDockPreviewOverlay()
    {
        // The page that received the toolbox drag is preferred over the active page. No preview
        // info, or a closed ghost popup, hides and clears the overlay.
        var page = _toolboxDockPage ?? ActiveDiyPage;
        var info = page?.CurrentFloatDockPreview;
        if (info is null || _dragGhostPopup?.IsOpen != true)
        {
            _dockPreviewOverlay.IsVisible = false;
            _dockPreviewOverlay.Clear();
            return;
        }

        var rect = info.Value.ScreenBounds;
        // Screen corners are truncated to whole pixels before conversion. For example, an X of
        // 120.8 becomes 120.
        var topLeft = _dockPreviewOverlay.PointToClient(new PixelPoint((int)rect.X, (int)rect.Y));
        var bottomRight = _dockPreviewOverlay.PointToClient(new PixelPoint(
            (int)rect.Right, (int)rect.Bottom));
        var localRect = new Rect(topLeft, bottomRight);
        // A converted rectangle with no width or no height is treated like having no preview.
        if (localRect.Width <= 0 || localRect.Height <= 0)
        {
            _dockPreviewOverlay.IsVisible = false;
            _dockPreviewOverlay.Clear();
            return;
        }

        _dockPreviewOverlay.IsVisible = true;
        // Splitter targets show a line preview with a marker point. Other targets show a dock
        // position preview with shape, blocked-center and empty-target flags.
        if (info.Value.IsSplitter)
        {
            var marker = _dockPreviewOverlay.PointToClient(new PixelPoint(
                (int)info.Value.MarkerScreenPoint.X,
                (int)info.Value.MarkerScreenPoint.Y));
            _dockPreviewOverlay.UpdateSplitterPreview(localRect, marker);
        }
        else
        {
            _dockPreviewOverlay.UpdatePreview(
                info.Value.Position,
                localRect,
                info.Value.PreviewShape,
                info.Value.BlockedCenter,
                info.Value.EmptyTarget);
        }
    }

    /// <summary>
    /// 工具栏"还原"：弹出确认后把当前活动页面恢复为默认布局，避免误触造成变更丢失。
    /// </summary>
    private async void OnToolboxResetLayout()
    {
        // Because this handler is async void, exceptions are caught and logged here instead of
        // escaping. Nothing is shown when the active page cannot reset.
        try
        {
            if (ActiveDiyPage is { } page && page.CanResetCurrentLayout)
            {
                await ShowResetLayoutConfirmAsync(page, ResolveResetLayoutConfirmText());
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[MainWorkspaceView] Show reset layout confirm failed: " + ex);
        }
    }

    private async Task ShowResetLayoutConfirmAsync(
        DiyPage page,
        ResetLayoutConfirmText confirmText)
    {
        // The toolbox is hidden while the dialog is up and restored afterwards only if it was
        // visible before.
        var restoreToolboxPopup = CloseToolboxPopupForModal();
        var dialog = new GalvaRiaModalDialogWindow(
            confirmText.Title,
            null,
            ResetConfirmDialogWidth,
            ResetConfirmDialogHeight,
            false,
            default(GalvaRiaWindowCloseMode),
            null,
            true)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // When the market detail page's active workspace is this page, the detail page's
        // ResetLayout is used. Otherwise the page resets itself to its default layout.
        dialog.ConfigureStandardDialogContent(
            new ResetLayoutConfirmContent(
                _activeNavKey == MarketNavKey &&
                _marketPage?.DetailPage is { } detailPage &&
                ReferenceEquals(detailPage.ActiveWorkspace, page)
                    ? detailPage.ResetLayout
                    : page.ResetToDefaultLayout,
                confirmText.Description),
            CreateResetLayoutConfirmFooterConfig());
        // With a Window owner, the dialog is awaited as an owned dialog, and the finally block
        // restores the toolbox even if showing fails.
        if (TopLevel.GetTopLevel(this) is Window ownerWindow)
        {
            try
            {
                await GalvaRiaWindow.ShowOwnedDialogAsync(dialog, ownerWindow);
            }
            finally
            {
                if (restoreToolboxPopup)
                {
                    RestoreToolboxPopupAfterModal();
                }
            }
            return;
        }

        // Without a Window owner, the dialog is shown without waiting and the toolbox is restored
        // when it closes.
        if (restoreToolboxPopup)
        {
            dialog.Closed += (_, _) => RestoreToolboxPopupAfterModal();
        }
        dialog.Show();
    }

    private bool CloseToolboxPopupForModal()
    {
        // Returns true only when both the popup is open and the overlay is visible. Both the
        // toolbox and the drag ghost are then closed.
        if (_toolboxPopup?.IsOpen != true || _toolboxOverlay?.IsVisible != true)
        {
            return false;
        }

        CloseToolboxPopup();
        CloseDragGhostPopup();
        return true;
    }

    private void RestoreToolboxPopupAfterModal()
    {
        // The toolbox is reopened only if still allowed. The reset button state is recomputed
        // because the dialog may have changed the page.
        if (!CanOpenComponentToolbox ||
            _toolboxOverlay == null ||
            _toolboxPopup == null)
        {
            return;
        }

        _toolboxOverlay.SetResetEnabled(CanResetActiveDiyPage());
        _toolboxOverlay.IsVisible = true;
        _toolboxPopup.IsOpen = true;
    }
}
