/*
 * Builds the shell's workbench and navigation pieces: the empty-page fallback and portal workbench
 * actions, the AI-facing calls that create, activate and list workbench pages and client
 * directories, the default trading-account layout, background loading of trade reference data, and
 * the left navigation bar. Portal behaviour depends on _embeddedPortalSinglePage; when it is off,
 * the portal calls return empty results or failures, and activation goes straight to the custom
 * page. Buttons either call InitializeEmptyPortalWorkbench, raise PortalWorkbenchRequested with
 * the active portal page's id and layout hash, or switch pages through SwitchPage. Trade data
 * loading runs as one shared static task, and its per-step flags persist between runs.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Business;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.DiyPage;
using GalvaRia.Product.Pages;
using GalvaRia.Product.Shell.Navigation;
using DiyPageModel = GalvaRia.Workspace.DiyPage.DiyPage;

namespace GalvaRia.Product.Shell;

public partial class MainWorkspaceView : UserControl, IMainPageSecuritySelectionHost
{
    /// <summary>
    /// Returns the placeholder shown for an empty page: a plain hint for ordinary pages, or, on the
    /// portal, a prompt with two buttons that both go through InitializeEmptyPortalWorkbench.
    /// </summary>
    private Control BuildEmptyPageFallback(bool isPortal)
    {
        if (!isPortal)
        {
            var emptyTextBlock = new FxTextBlock
            {
                Text = "页面为空，请从工具箱添加组件",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            emptyTextBlock.SetForegroundKey("Brush.TextTertiary");
            return emptyTextBlock;
        }
        // The portal variant stacks a title above a horizontal row holding the create button and
        // the default button, all centred.
        var action = new FxStackPanel { Spacing = 12 };
        action.HorizontalAlignment = HorizontalAlignment.Center; ;
        action.VerticalAlignment = VerticalAlignment.Center;
        var title = new FxTextBlock { Text = "创建你的工作台，或先使用默认内容", HorizontalAlignment = HorizontalAlignment.Center };
        title.SetForegroundKey("Brush.TextTertiary");
        action.Children.Add(title);
        var actions = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        var createButton = new FxButton { Content = "继续创建", Padding = new Thickness(16, 8) };
        createButton.Click += (_, _) => InitializeEmptyPortalWorkbench(useDefault: false);
        var defaultButton = new FxButton { Content = "使用默认工作台", Padding = new Thickness(16, 8) };
        defaultButton.Click += (_, _) => InitializeEmptyPortalWorkbench(useDefault: true);
        actions.Children.Add(createButton);
        actions.Children.Add(defaultButton);
        action.Children.Add(actions);
        return action;
    }

    /// <summary>
    /// Only works when the portal single page is enabled and an active portal page exists;
    /// otherwise a warning toast is shown and nothing else happens.
    /// </summary>
    private void InitializeEmptyPortalWorkbench(bool useDefault)
    {
        var pageId = _embeddedPortalSinglePage ? GetActivePortalPage() : null;
        if (pageId is null)
        {
            ToastService.ShowWarning("当前页面不支持创建工作台", 3000);
            return;
        }
        if (useDefault)
        {
            // The empty portal page is still fresh, so the default template replaces its current
            // (empty) tab instead of opening another one. On failure the returned message is shown
            // as it is.
            if (!pageId.TryApplyNamedAiLayoutTemplate("普通交易", replace: true,
                    out var message, out _))
            {
                ToastService.ShowWarning(message, 3000);
            }
            return;
        }
        // TopLevel.GetTopLevel returns null when the view is not attached, and the cast also
        // yields null if the top level is not a Window; either way that null is passed on to the
        // toolbox.
        var window = TopLevel.GetTopLevel(this) as Window;
        OpenCustomPageToolbox(window, false);
    }

    /// <summary>
    /// Anchors the fixed-tab context menu to its tab and appends a single restore item, which
    /// raises a "restore" workbench request when clicked.
    /// </summary>
    private void DecoratePortalFixedTabMenu(DiyPageModel portalPage,
        DiyLayoutNode root, FxContextMenu contextMenu)
    {
        PortalPageTabStrip.AnchorMenuToTab(contextMenu);
        contextMenu.MinWidth = 128;
        contextMenu.Items.Add(CreatePortalMenuAction("恢复默认工作台", "restore"));
    }

    private FxMenuItem CreatePortalMenuAction(string header, string action)
    {
        var item = new FxMenuItem { Header = header };
        item.Click += (_, _) => RequestPortalWorkbenchAction(action);
        return item;
    }

    /// <summary>
    /// The request needs both the current workspace page id and its layout hash; if either is
    /// missing, or portal mode is off, the click does nothing, without any message.
    /// </summary>
    private void RequestPortalWorkbenchAction(string action)
    {
        var portalPage = _embeddedPortalSinglePage ? GetActivePortalPage() : null;
        if (portalPage?.CurrentWorkspacePageId is not { } pageId
            || portalPage.CurrentWorkspaceLayoutHash is not { } layoutHash)
        {
            return;
        }
        // Subscribers receive the action string together with the page id and hash captured at
        // click time, so they can tell which layout the request was made against.
        PortalWorkbenchRequested?.Invoke(new PortalWorkbenchRequest(action, pageId, layoutHash));
    }

    /// <summary>AI 创建业务模块页或用户自定义页。</summary>
    public bool TryEnsureWorkbenchPage(string initializationMode, out Guid workspacePageId,
        out string message, out string resultJson)
    {
        // workspacePageId stays Guid.Empty on every failure path; only the successful
        // ProductWorkspace call assigns a real id.
        workspacePageId = Guid.Empty;
        if (!_embeddedPortalSinglePage)
        {
            message = "当前客户端未启用门户工作页";
            resultJson = "{\"success\":false,\"message\":\"当前客户端未启用门户工作页\"}";
            return false;
        }
        // A null mode is accepted together with "default" and "custom"; any other string, such as
        // "blank", fails here before the dashboard page is created.
        if (initializationMode is not (null or "default" or "custom"))
        {
            message = "工作台初始化模式不受支持";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message });
            return false;
        }
        if (!ProductWorkspace.TryEnsureWorkbenchPage(GetOrCreatePortalDashboardPage(), initializationMode,
            out workspacePageId, out message, out resultJson))
        {
            return false;
        }
        // The portal display state is marked initialized only after the page exists; the result of
        // TryActivatePortalHome is ignored, so the method still returns true if the home cannot be
        // activated.
        _portalDisplayStateInitialized = true;
        TryActivatePortalHome();
        return true;
    }

    /// <summary>切换到已存在工作页。</summary>
    public bool TryActivateWorkbenchPage(Guid workspacePageId, out string message,
        out string resultJson)
    {
        message = string.Empty;
        // Guid.Empty never names a real page, so it is rejected before any portal or custom page
        // is created.
        if (workspacePageId == Guid.Empty)
        {
            message = "工作台页面 ID 无效";
            resultJson = JsonHelper.SerializeObjectByModel(new { success = false, message });
            return false;
        }
        if (_embeddedPortalSinglePage)
        {
            // The search order is the dashboard first, represented by a null id, then every module
            // in catalog order; with modules A and B, the pages are tried as dashboard, A, B, and
            // the first one that owns the page wins.
            var portalPages = new Guid?[] { null }
                .Concat(GetPortalModuleCatalog().Modules.Select(module => (Guid?)module.Id));
            foreach (var moduleId in portalPages)
            {
                var targetPage = moduleId is null
                    ? GetOrCreatePortalDashboardPage()
                    : GetOrCreatePortalModulePage(moduleId.Value);
                if (targetPage.TryActivateWorkspacePage(workspacePageId, out message))
                {
                    // If the page was found but its navigation target cannot be shown, the loop
                    // stops and control falls through to the custom-page attempt instead of
                    // reporting success.
                    if (moduleId is null ? !TryActivatePortalHome() : !TryActivatePortalModule(moduleId.Value))
                    {
                        break;
                    }
                    // The reported navigation key is DiscoveryNavKey for every portal page, and
                    // fixedTabs shows the tabs of the page that actually held the workspace page.
                    resultJson = JsonHelper.SerializeObjectByModel(new
                    {
                        success = true,
                        message,
                        currentNavigationKey = DiscoveryNavKey,
                        currentPagePath = workspacePageId,
                        fixedTabs = ProductWorkspace.ProjectFixedTabs(targetPage.GetFixedTabs())
                    });
                    return true;
                }
            }
        }
        // Also reached in portal mode when no portal page owns the id, so custom pages are always
        // the last place searched.
        var customPage = GetOrCreateCustomPage();
        if (customPage.TryActivateWorkspacePage(workspacePageId, out message))
        {
            TrySwitchToPage(CustomNavKey);
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                success = true,
                message,
                currentNavigationKey = CustomNavKey,
                currentPagePath = workspacePageId
            });
            return true;
        }
        // The message set by the failed activation calls is overwritten here, so callers see one
        // fixed text plus the requested id.
        message = "工作台页面不存在或已关闭";
        resultJson = JsonHelper.SerializeObjectByModel(
            new { success = false, message, workspacePageId });
        return false;
    }

    /// <summary>返回固定标签协议快照。</summary>
    public IReadOnlyList<AIWorkbenchTabSnapshot> GetFixedTabs()
    {
        if (!_embeddedPortalSinglePage)
        {
            return Array.Empty<AIWorkbenchTabSnapshot>();
        }
        // Each tab of the active portal page is copied field by field into a protocol snapshot,
        // and ToArray makes the result independent of the page's later changes.
        return GetActivePortalPage().GetFixedTabs()
            .Select(tab => new AIWorkbenchTabSnapshot(tab.Key, tab.Title, tab.ContentKind,
                tab.IsFixed, tab.IsActive, tab.WorkspacePageId))
            .ToArray();
    }

    private Control GetOrCreateDiscoveryPage()
    {
        // Created on first use and reused afterwards, so the discovery page keeps its state across
        // navigations.
        _discoveryPage ??= new DiscoveryNewsPage();
        return _discoveryPage;
    }

    /// <summary>
    /// Builds the default trading-account layout as nested splits: the account overview sits above
    /// a split of the order panel and the chart, and this column is paired with a second split that
    /// holds positions above the order-tab and sub-account groups.
    /// </summary>
    private static DiyLayoutNode BuildAccountDefaultLayout()
    {
        var accountOverview = DiyLayoutNode.CreateContainer(TradeWidgetKeys.AccountOverview, "账户总览");
        var orderPanel = DiyLayoutNode.CreateContainer(WidgetKeys.FuturesMainInvest, "交易下单");
        var chartPanel = DiyLayoutNode.CreateContainer(WidgetKeys.ComboChart, "图表");
        // The chart opens on the daily period, and double-clicking it can navigate to a contract.
        chartPanel.Tabs[0].WidgetConfigJson = JsonHelper.SerializeObjectByModel(new ComboChartWidgetConfig
        {
            DoubleClickNavigateToContractEnabled = true,
            InitialPeriodKey = Periods.day.Key
        });

        const double designHeight = 760;
        const double designAccountOverviewRatio = AccountOverviewDesignHeight / designHeight;
        const double designContentHeight = 581;
        // The order-panel ratio is taken against the 581 content height rather than the full 760,
        // because this split lives inside the area below the account overview, not across the
        // whole design height.
        const double designOrderPanelRatio = OrderPanelDesignHeight / designContentHeight;
        var rightColumn = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical,
            orderPanel, chartPanel, designOrderPanelRatio);
        var mainColumn = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical,
            accountOverview, rightColumn, designAccountOverviewRatio);

        var positionInfo = DiyLayoutNode.CreateContainer(TradeWidgetKeys.QryPositionInfo, "持仓");
        var orderInfo = CreateTabs(
            (TradeWidgetKeys.QryOrderInfo, "委托"),
            (TradeWidgetKeys.QryExecOrder, "行权"),
            (TradeWidgetKeys.QryTradeInfo, "成交"));
        var subAccountInfo = CreateTabs(
            (TradeWidgetKeys.AssetControl, "资金"),
            (TradeWidgetKeys.ContractControl, "合约"));
        var tradeTabs = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical,
            orderInfo, subAccountInfo, 0.48);
        // Within the second child, positions take the 0.36 ratio, and the remaining area is split
        // again at 0.48 between the order-related tabs and the funds/contract tabs.
        var bottomRow = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical,
            positionInfo, tradeTabs, 0.36);
        return DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Horizontal,
            mainColumn, bottomRow, AccountPageLeftColumnRatio);
    }

    /// <summary>
    /// Makes one container titled with a generic panel name and appends one tab per (content key,
    /// title) pair, in the given order.
    /// </summary>
    private static DiyLayoutNode CreateTabs(params (string ContentKey, string Title)[] tabs)
    {
        var node = DiyLayoutNode.CreateContainer(null, "面板");
        foreach (var (contentKey, title) in tabs)
        {
            node.Tabs.Add(new DiyPanelTabEntry(contentKey, title));
        }
        return node;
    }

    private static void QueueTradeDataInitialization()
    {
        // The lock makes sure only one initialization task runs at a time: a running task is
        // reused, while a finished one, including one whose steps failed, is replaced by a new
        // run.
        lock (TradeDataInitTaskLock)
        {
            if (_tradeDataInitTask is { IsCompleted: false })
            {
                return;
            }
            _tradeDataInitTask = Task.Run(EnsureTradeDataInitializedAsync);
        }
    }

    private static async Task EnsureTradeDataInitializedAsync()
    {
        // 三项步骤相互独立,各自只跳过自己已初始化成功的部分;
        // 某一步失败不会导致后续步骤被跳过
        if (!_tradeVarietiesLoaded)
        {
            // The variety flag takes the returned bool, so a false result is retried on the next
            // queued run, just as an exception is.
            try { _tradeVarietiesLoaded = await VarietyManager.InitVariety().ConfigureAwait(false); }
            catch { /* 品种初始化失败不影响合约与机构数据的继续初始化 */ }
        }
        if (!_tradeCompaniesLoaded)
        {
            try
            {
                // The company flag is set only after InitCompany completes without throwing.
                await QuerySupport.InitCompany().ConfigureAwait(false);
                _tradeCompaniesLoaded = true;
            }
            catch { /* 机构初始化失败不影响合约与品种数据的继续初始化 */ }
        }
        if (!_tradeContractsLoaded)
        {
            try
            {
                // The code file is downloaded before contract infos are built from quotes, and the
                // flag is set only when both awaits complete.
                await CodeDBManager.DownloadCodeFile().ConfigureAwait(false);
                await QuerySupport.InitTradeContractInfosByQuotesAsync(true, true, true).ConfigureAwait(false);
                _tradeContractsLoaded = true;
            }
            catch { /* 合约初始化失败不影响品种与机构数据的继续初始化 */ }
        }
    }

    // ─── 左侧导航栏构建（56px 宽，图标+文字按钮栈） ───

    /// <summary>构建左侧导航栏（导航项 + 底部功能项）</summary>
    /// <returns>左侧导航栏控件</returns>
    private Control BuildLeftNavBar()
    {
        // The fixed 56px width holds both the navigation stack and the bottom actions.
        var wrapper = new FxBorder
        {
            Width = 56
        };

        wrapper.SetBackgroundKey("Brush.SurfacePrimary");

        var layout = new FxGrid();
        // The star row gives the navigation items all the spare height, which pushes the
        // auto-sized bottom actions to the foot of the bar.
        layout.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star))); // 导航区，填满面板高度
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // 功能区

        var navStack = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Top
        };
        ApplyLeftNavBarMetrics(navStack);

        // ---- 功能导航项 ----
        navStack.Children.Add(BuildNavItem(IconKeys.CommonStar, FavoriteNavKey, FavoriteNavKey));
        navStack.Children.Add(BuildNavItem(IconKeys.CommonLineChart, MarketNavKey, MarketNavKey));
        navStack.Children.Add(BuildNavItem(IconKeys.CommonViewGrid, CustomNavKey, CustomNavKey));
        // The account item shows its own label while keeping AccountNavKey as its key; the other
        // items use their key as the label.
        navStack.Children.Add(BuildNavItem(IconKeys.CommonUser, "交易", AccountNavKey));
        navStack.Children.Add(BuildNavItem(IconKeys.CommonCompass, DiscoveryNavKey, DiscoveryNavKey));

        var toolPanel = BuildLeftNavBottomActions();

        layout.Children.Add(navStack);
        layout.Children.Add(toolPanel);
        // Only the tool panel is moved to row 1; navStack stays in the default row 0.
        Grid.SetRow(toolPanel, 1);

        wrapper.Child = layout;
        return wrapper;
    }

    private static void ApplyLeftNavBarMetrics(StackPanel stackPanel)
    {
        stackPanel.Margin = new Thickness(4, 4, 4, 0);
        stackPanel.SetSpacingMetric(ComponentMetricKeys.MarginLg);
    }

    /// <summary>
    /// Holds the feedback and settings icon buttons; each invokes its action only if it is set at
    /// click time, because of the null-conditional call.
    /// </summary>
    private StackPanel BuildLeftNavBottomActions()
    {
        var bottomArea = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        ApplyLeftNavBottomActionMetrics(bottomArea);

        bottomArea.Children.Add(BuildLeftNavBottomIconButton(IconKeys.CommonFeedback,
            () => OpenUserFeedbackAction?.Invoke(), "意见反馈"));
        bottomArea.Children.Add(BuildLeftNavBottomIconButton(IconKeys.CommonSetting,
            () => OpenSystemSettingsAction?.Invoke(), "设置"));

        return bottomArea;
    }

    private static void ApplyLeftNavBottomActionMetrics(StackPanel stackPanel)
    {
        // The bottom margin is computed from the PaddingMd token inside a callback registered for
        // that token, rather than fixed once like the side margins.
        stackPanel.BindThemeTokens(() =>
        {
            var paddingBottom = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingMd);
            stackPanel.Margin = new Thickness(4, 0, 4, paddingBottom);
        }, ComponentMetricKeys.PaddingMd);
        stackPanel.SetSpacingMetric(ComponentMetricKeys.MarginSm);
    }

    private static Control BuildLeftNavBottomIconButton(string iconKey, Action? onClick = null,
        string? toolTip = null)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = iconKey,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // A null onClick leaves the button without a click handler.
        if (onClick is not null)
        {
            button.Click += (_, _) => onClick();
        }
        // A non-blank tooltip is also used as the automation name and help text, so blank text
        // skips both the tip and the automation setup.
        if (!string.IsNullOrWhiteSpace(toolTip))
        {
            ToolTip.SetTip(button, toolTip);
            GalvaRiaAutomation.SetControl(button, toolTip, toolTip, AutomationControlType.Button);
        }
        return button;
    }

    // 构建左侧导航按钮。
    // key 与左侧导航切换分支中的“自选/市场/自定义/账户/发现”保持一致。
    private Control BuildNavItem(string iconKey, string label, string key)
    {
        // The button starts checked only if its key matches _activeNavKey when the bar is built.
        var button = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.SidebarNav,
            IconKey = iconKey,
            ActiveIconKey = iconKey,
            Content = label,
            IsChecked = key == _activeNavKey,
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // Each button is stored with its key in _navItems.
        _navItems.Add((key, button));
        button.Click += (_, _) =>
        {
            // Clicking an already active item would toggle it off, so it is forced back to
            // checked, and the action is neither reported nor navigated again.
            if (string.Equals(_activeNavKey, key, StringComparison.Ordinal))
            {
                button.IsChecked = true;
                return;
            }
            Cbas.ReportAction(MainNavigationCbasPageName, "切换页面", key);
            // Only a change to a different key is reported and recorded in navigation history.
            SwitchPage(key, NavigationSwitchMode.RecordHistory);
        };
        return button;
    }

    /// <summary>返回可供导航的客户端目录。</summary>
    public IReadOnlyList<ClientDirectory> GetClientDirectories()
    {
        if (!_embeddedPortalSinglePage)
        {
            return Array.Empty<ClientDirectory>();
        }

        // Returns a flat list built from the market catalog, with no child directories; outside
        // portal mode the list is empty.
        return GalvaRia.Product.Shell.Navigation.AiNavCatalog.MarketItems
            .Select(item => new ClientDirectory(
                item.Id,
                item.Title,
                Array.Empty<ClientDirectory>()))
            .ToArray();
    }

    /// <summary>返回实际页面名，不返回内部导航 key。</summary>
    public string GetClientCurrentPageName()
    {
        // For the market page the name is its current primary tab, or an empty string when none is
        // set.
        if (CurrentPageKey == MarketNavKey)
        {
            // 市场页返回当前一级分区名称。
            return CurrentPagePath.PrimaryTab ?? string.Empty;
        }
        if (CurrentPageKey == DiscoveryNavKey)
        {
            return CustomNavKey;
        }

        return CurrentPageKey switch
        {
            MarketNavKey => "行情",
            AccountNavKey => "交易",
            SystemSettingsNavKey => SystemSettingsNavKey,
            _ => CurrentPageKey
        };
    }

    /// <summary>切换到稳定目录标识指向的真实页面。</summary>
    public bool TryNavigateClientDirectory(string? id)
    {
        // Ids are resolved in a fixed order: a market catalog entry first, then a GUID naming a
        // portal module, then the fixed navigation keys; anything else returns false.
        var assistant = GalvaRia.Product.Shell.Navigation.AiNavCatalog.MarketItems
            .FirstOrDefault(item => item.Id == id);
        if (assistant is not null)
        {
            return TrySwitchToPagePath(
                assistant.NativePageKey,
                assistant.PrimaryTab,
                assistant.SecondaryTab);
        }
        // Only the hyphenated "D" GUID format is accepted; a module is activated only after
        // switching to the discovery page succeeds, because of the short-circuit &&.
        if (Guid.TryParseExact(id, "D", out var shellPageId))
        {
            return TrySwitchToPage(DiscoveryNavKey)
                   && TryActivatePortalModule(shellPageId);
        }

        return id switch
        {
            MarketNavKey => TrySwitchToPage(MarketNavKey),
            AccountNavKey => TrySwitchToPage(AccountNavKey),
            SystemSettingsNavKey => TrySwitchToPage(SystemSettingsNavKey),
            _ => false
        };
    }
}
