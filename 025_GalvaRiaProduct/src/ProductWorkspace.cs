/*
 * Builds and configures the product's DIY workspace pages and repairs saved security-detail
 * layouts. Page factories apply product options, wrap the widget resolver for the key-data widget,
 * and attach a WorkspaceConfiguration. That configuration resolves the current account lazily and
 * takes layout paths, template paths and composition services from it. Composition services are
 * cached per account under a lock until ShutdownCompositionResources disposes them. Layout helpers
 * build a default tree for each StockDetailProfile and patch loaded trees in place. Workbench
 * initialization reports its outcome as a JSON string.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Layout;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Product.Pages;
using GalvaRia.Product.Paths;
using GalvaRia.Product.Shell;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace;
using GalvaRia.Workspace.DiyPage;
using System;
using System.Collections.Generic;
using System.Linq;
using TabEntry = GalvaRia.Workspace.DiyPage.DiyPanelTabEntry;
using WorkspacePage = GalvaRia.Workspace.DiyPage.DiyPage;

namespace GalvaRia.Product;

public static class ProductWorkspace
{
    /// <summary>
    /// Guards CompositionByAccount; GetComposition and ShutdownCompositionResources both lock it,
    /// so creation and disposal never interleave.
    /// </summary>
    private static readonly object CompositionGate = new();
    /// <summary>
    /// One composition service per account, keyed with ordinal comparison, so accounts differing
    /// only in case get separate entries; entries live until ShutdownCompositionResources.
    /// </summary>
    private static readonly Dictionary<string, WorkspaceCompositionServices> CompositionByAccount = new(StringComparer.Ordinal);
    /// <summary>
    /// ProductWebComponents.Create runs on the first read of WebComponents, and the default Lazy
    /// mode runs it only once even across threads.
    /// </summary>
    private static readonly Lazy<DiyWebComponentRegistry> WebComponentRegistry = new(ProductWebComponents.Create);
    /// <summary>
    /// Order matters: BuildSecurityDetailLayout appends these tabs in this order, and
    /// EnsureStockInformationTabs inserts missing ones in the same relative order.
    /// </summary>
    private static readonly (string Key, string Title)[] StockInformationTabs =
    {
        (WidgetKeys.StockResearch, "研报"),
        (WidgetKeys.StockIndustryNews, "行业资讯"),
        (WidgetKeys.StockRelatedQuotes, "关联报价"),
        ("__stock_related_stocks", "关联股票"),
        (WidgetKeys.StockHoldingFunds, "持股基金"),
    };
    /// <summary>
    /// Raised to at least this width on loaded layouts, but never lowered.
    /// </summary>
    private const double SecurityDetailWatchListMinimumWidth = 176;
    /// <summary>
    /// PrepareLoadedSecurityDetailLayout compares against this exact value to tell an untouched
    /// header split, so changing it alters which saved layouts get upgraded.
    /// </summary>
    private const double SecurityDetailDefaultHeaderRatio = 0.12;
    private const double DerivativesDetailHeaderRatio = 0.21;

    /// <summary>
    /// When null, the "问问 AI" menu item is left out; the value is read again at click time.
    /// </summary>
    public static Action<WorkspacePanelContext>? OpenComponentConversation { get; set; }

    /// <summary>
    /// An iterator, so the preference service is looked up only when the menu is enumerated. It
    /// yields the quote-header item when one is returned, then the AI item only if a callback is
    /// set and the widget implements IAICapableWidget.
    /// </summary>
    private static IEnumerable<object> BuildComponentMenu(WorkspacePanelContext target)
    {
        var menu = ServiceLocator.GetService<IQuoteHeaderPreferences>().CreateMenuItem(target.Widget);
        if (menu is not null)
        {
            yield return menu;
        }

        if (OpenComponentConversation is null || target.Widget is not IAICapableWidget)
        {
            yield break;
        }

        var menuItem = new FxMenuItem
        {
            Header = "问问 AI"
        };
        // The handler reads the property again on click, so clearing it after the menu is built
        // turns the click into a no-op; it also does nothing unless target.IsAlive() returns true.
        menuItem.Click += (_, _) =>
        {
            if (target.IsAlive())
            {
                OpenComponentConversation?.Invoke(target);
            }
        };
        yield return menuItem;
    }

    /// <summary>
    /// The account is resolved again on every read, so a different current user gets its own cached
    /// services.
    /// </summary>
    public static WorkspaceCompositionServices Composition =>
        GetComposition(CurrentUserStorageIdentity.Require("ProductWorkspace"));

    /// <summary>
    /// Get-or-create under the lock. The path delegates capture the account, so the created
    /// services always write into that account's storage.
    /// </summary>
    private static WorkspaceCompositionServices GetComposition(string account)
    {
        lock (CompositionGate)
        {
            if (!CompositionByAccount.TryGetValue(account, out var composition))
            {
                composition = new WorkspaceCompositionServices(hash => AiProductPaths.GetDiyCompositionHtmlPath(account, hash),
                    hash => AiProductPaths.GetPreviousCompositionHtmlPath(account, hash));
                CompositionByAccount.Add(account, composition);
            }

            return composition;
        }
    }

    /// <summary>
    /// Disposes every cached service and clears the map; a later Composition read creates a fresh
    /// instance.
    /// </summary>
    public static void ShutdownCompositionResources()
    {
        lock (CompositionGate)
        {
            foreach (var composition in CompositionByAccount.Values)
            {
                composition.Dispose();
            }

            CompositionByAccount.Clear();
        }
    }

    /// <summary>
    /// isDiyPage chooses custom-page options; false chooses contract-page options for the same
    /// storage key.
    /// </summary>
    public static WorkspacePage Create(string storageKey = "default", DiyLayoutNode? initialLayout = null, bool isDiyPage = true)
    {
        return Create(isDiyPage ? DiyPageOptions.CreateCustomPage(storageKey) : DiyPageOptions.CreateContractPage(storageKey), initialLayout);
    }

    /// <summary>
    /// Creates the selling product's default DIY workspace.
    /// </summary>
    public static WorkspacePage Create(
        DiyPageOptions options,
        DiyLayoutNode? initialLayout = null)
    {
        // These assignments replace any corner radius, gap or appearance callback the caller set;
        // use CreateWorkbenchPage to keep the caller's values.
        options.PanelContainerCornerRadius = 4;
        options.PanelLayoutGap = 4;
        options.UpdatePanelAppearance = UpdateMarketPanelAppearance;
        ConfigureKeyData(options);
        return new WorkspacePage(options, CreateConfiguration(), initialLayout);
    }

    /// <summary>
    /// Wraps the existing resolver. Keys other than StockKeyData get the previous result unchanged,
    /// even null. For StockKeyData a missing control is created from the active tab's config, and
    /// the quote-header preferences are attached either way.
    /// </summary>
    private static void ConfigureKeyData(DiyPageOptions options)
    {
        // Captured before the reassignment below; reading options.ResolveWidgetControl inside the
        // lambda would call itself.
        var resolveWidgetControl = options.ResolveWidgetControl;
        options.ResolveWidgetControl = (key, node) =>
        {
            var control = resolveWidgetControl?.Invoke(key, node);
            if (key != WidgetKeys.StockKeyData)
            {
                return control;
            }

            // The active index is clamped, so ActiveTabIndex 5 with 3 tabs reads tab 2; a node
            // with no tabs passes a null config.
            var config = node.Tabs.Count == 0
                ? null
                : node.Tabs[Math.Clamp(node.ActiveTabIndex, 0, node.Tabs.Count - 1)].WidgetConfigJson;
            control ??= ModuleHost.CreateWidget(key, config);
            ServiceLocator.GetService<IQuoteHeaderPreferences>().Attach(control);
            return control;
        };
    }

    /// <summary>
    /// Without a MarketWorkspaceFrame ancestor, or when the point can't be translated,
    /// BackgroundSizing is reset and the corner radius is left as it is.
    /// </summary>
    private static void UpdateMarketPanelAppearance(Border panel)
    {
        var workspace = panel.GetVisualAncestors().OfType<MarketWorkspaceFrame>().FirstOrDefault();
        var panelOrigin = workspace is null ? (Point?)null : panel.TranslatePoint(default, workspace);
        if (panelOrigin is not { } origin)
        {
            panel.ClearValue(Border.BackgroundSizingProperty);
            return;
        }

        // A panel within 2 pixels of the frame's ContentTop draws its background to the outer
        // border edge; others use the border center.
        panel.BackgroundSizing = Math.Abs(origin.Y - workspace!.ContentTop) <= 2
            ? BackgroundSizing.OuterBorderEdge
            : BackgroundSizing.CenterBorder;

        // Edge flags allow 2 pixels of tolerance against layout rounding.
        var left = origin.X <= 2;
        var top = origin.Y <= 2;
        var right = origin.X + panel.Bounds.Width >= workspace.Bounds.Width - 2;
        var bottom = origin.Y + panel.Bounds.Height >= workspace.Bounds.Height - 2;
        // A corner gets radius 4 when both of its edges touch the frame or neither does. For a
        // panel touching only left and top, that gives 4, 0, 4, 0 (top-left, top-right,
        // bottom-right, bottom-left).
        var cornerRadius = new CornerRadius(
            left == top ? 4 : 0,
            right == top ? 4 : 0,
            right == bottom ? 4 : 0,
            left == bottom ? 4 : 0);
        // Assigning only on change avoids a property change and re-render on every appearance
        // pass.
        if (panel.CornerRadius != cornerRadius)
        {
            panel.CornerRadius = cornerRadius;
        }
    }

    /// <summary>
    /// Unlike Create, this keeps the caller's corner radius, gap and appearance options and only
    /// adds the key-data wrapper.
    /// </summary>
    public static WorkspacePage CreateWorkbenchPage(
        DiyPageOptions options,
        DiyLayoutNode? initialLayout = null)
    {
        ConfigureKeyData(options);
        return new WorkspacePage(
            options,
            CreateWorkbenchConfiguration(),
            initialLayout);
    }

    /// <summary>
    /// The with-expression copies the base configuration; null resolvers keep the account-based
    /// paths, while WorkbenchPolicy is always replaced.
    /// </summary>
    public static WorkspaceConfiguration CreateWorkbenchConfiguration(
        Func<string, string>? resolveLayoutPath = null,
        Func<string>? resolveTemplatePath = null)
    {
        var configuration = CreateConfiguration();
        return configuration with
        {
            GetLayoutPath = resolveLayoutPath ?? configuration.GetLayoutPath,
            GetTemplatePath = resolveTemplatePath ?? configuration.GetTemplatePath,
            WorkbenchPolicy = ProductWorkbenchPolicy.Create()
        };
    }

    /// <summary>
    /// Mutates the given instance and returns it, so calls can be chained; null throws
    /// ArgumentNullException.
    /// </summary>
    public static DiyPageOptions ConfigureWorkbenchOptions(DiyPageOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        options.ValidateWorkbenchComponent = ProductWebComponents.ValidateWorkbenchComponent;
        options.OpenPageTabMenuOnPointerEnter = false;
        options.PageTabMenuHoverOpenDelay = TimeSpan.Zero;
        options.InlinePageTabRename = true;
        options.ReorderPageTabOnDrop = true;
        options.CreateBlankPageOnAdd = false;
        options.ContentSizedPageTabs = true;
        return options;
    }

    public static DiyWebComponentRegistry WebComponents => WebComponentRegistry.Value;

    public static WorkspaceConfiguration CreateConfiguration()
    {
        // Both values are resolved on first use by any delegate and then fixed, so one
        // configuration instance keeps the account it saw first.
        var account = new Lazy<string>(() => CurrentUserStorageIdentity.Require("ProductWorkspace"));
        var composition = new Lazy<WorkspaceCompositionServices>(() => GetComposition(account.Value));

        return new WorkspaceConfiguration
        {
            BuildPanelMenuItems = BuildComponentMenu,
            PersistWorkspacePageIds = true,
            GetCompositionServices = () => composition.Value,
            GetLayoutPath = key => AiProductPaths.GetDiyLayoutPath(account.Value, key),
            GetTemplatePath = () => AiProductPaths.GetDiyPageTemplatePath(account.Value),
            GetDefaultLinkageSecurity = () => new Security("USHI", "1A0001"),
            SystemTemplates = ProductWorkspaceTemplates.Create(),
            WebComponents = WebComponents,
            ConfigureSurface = ShellTransparentBorderResources.ApplyTo,
            UseTransparentBrush = ShellTransparentBorderResources.ShouldUseTransparentBrush,
            RenameAsync = (owner, name, duplicate) =>
                new DiyPageRenameDialog(name, duplicate).ShowDialog<string?>(owner),
            SaveTemplateAsync = (owner, name, duplicate) =>
                new DiyPageSaveTemplateDialog(name, duplicate).ShowDialog<string?>(owner),
            ConfirmDeleteTemplateAsync = owner =>
                new DiyPageDeleteTemplateDialog().ShowDialog<bool?>(owner)
        };
    }

    /// <summary>
    /// Ensures the standard contract research tabs exist once in the loaded panel.
    /// </summary>
    internal static void EnsureStockInformationTabs(DiyLayoutNode layout)
    {
        // Targets the first container holding a related-quotes tab, otherwise the first holding
        // News; with neither, the layout is left alone.
        var target = layout.EnumerateContainers().FirstOrDefault(node =>
            node.Tabs.Any(tab => tab.WidgetKey == WidgetKeys.StockRelatedQuotes))
            ?? layout.EnumerateContainers().FirstOrDefault(node =>
                node.Tabs.Any(tab => tab.WidgetKey == WidgetKeys.News));
        if (target is null)
        {
            return;
        }

        // Either predicate ensures the target has a tab, so the clamp is in range. The active tab
        // is kept by reference so its index can be restored after insertions.
        var activeTab = target.Tabs[Math.Clamp(target.ActiveTabIndex, 0, target.Tabs.Count - 1)];
        // Starts right after News; when there is no News tab, FindIndex returns -1 and insertion
        // starts at 0.
        var insertIndex = target.Tabs.FindIndex(tab => tab.WidgetKey == WidgetKeys.News) + 1;
        foreach (var (key, title) in StockInformationTabs)
        {
            // A key already in the target moves the insertion point past it, so later keys land
            // after it and keep the array's order.
            var existingIndex = target.Tabs.FindIndex(tab => tab.WidgetKey == key);
            if (existingIndex >= 0)
            {
                insertIndex = Math.Max(insertIndex, existingIndex + 1);
                continue;
            }

            // A key present in any other container is skipped, so no key is duplicated across
            // panels.
            if (layout.EnumerateContainers()
                .SelectMany(node => node.Tabs)
                .All(tab => tab.WidgetKey != key))
            {
                target.Tabs.Insert(insertIndex, new TabEntry(key, title));
                insertIndex++;
            }
        }

        target.ActiveTabIndex = target.Tabs.IndexOf(activeTab);
    }

    /// <summary>
    /// Builds a fresh tree whose tabs depend on the profile. With a fixed sidebar it is watch list
    /// and market at 0.2. Otherwise the watch list sits at 0.155 beside a row that pairs market
    /// with a detail column at 0.616.
    /// </summary>
    internal static DiyLayoutNode BuildSecurityDetailLayout(StockDetailProfile profile)
    {
        var watchList = DiyLayoutNode.CreateContainer(
            WidgetKeys.FutureQuotationPageLeftItem,
            "自选列表");
        watchList.MinPanelContentWidth = SecurityDetailWatchListMinimumWidth;
        var chart = DiyLayoutNode.CreateContainer(
            WidgetKeys.ComboChart,
            "图表");
        // The option chain tab comes first in the chart panel only when the profile supports it.
        var optionChainTab = profile.SupportsWidget(WidgetKeys.OptionTQuote)
                ? new TabEntry(
                    WidgetKeys.OptionTQuote,
                    "期权链")
                {
                    WidgetConfigJson = CreateContractOptionTWidgetConfigJson()
                }
                : null;
        if (optionChainTab is not null)
        {
            chart.Tabs.Add(optionChainTab);
        }

        chart.Tabs.Add(new TabEntry(WidgetKeys.FuturesF10, "F10"));
        chart.Tabs.Add(new TabEntry(WidgetKeys.Community, "社区"));
        var information = DiyLayoutNode.CreateContainer(
            WidgetKeys.News,
            "资讯");
        // Only the Securities profile gets the stock research tabs; derivatives profiles get the
        // four analysis tabs below.
        if (profile == StockDetailProfile.Securities)
        {
            foreach (var (key, title) in StockInformationTabs)
            {
                information.Tabs.Add(new TabEntry(key, title));
            }
        }

        if (profile.IncludesDerivativesAnalysis)
        {
            information.Tabs.Add(new TabEntry(WidgetKeys.PositionAnalysis, "持仓分析"));
            information.Tabs.Add(new TabEntry(WidgetKeys.RelatedContractGrid, "相关合约"));
            information.Tabs.Add(new TabEntry(WidgetKeys.OverseasContractGrid, "外盘合约"));
            information.Tabs.Add(new TabEntry(WidgetKeys.FuturesProductChains, "关联品种"));
        }

        var market = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            chart,
            information,
            0.68);
        if (profile.UsesFixedSidebar)
        {
            return DiyLayoutNode.CreateSplitFromChildren(
                DiyLayoutNode.SplitDirection.Vertical,
                watchList,
                market,
                0.2);
        }

        var header = DiyLayoutNode.CreateContainer(
            WidgetKeys.SecurityHeader,
            "盘口");
        var tradingHistory = DiyLayoutNode.CreateContainer(
            WidgetKeys.TradingHistory,
            "成交明细");
        // With an order book, the bid/ask board and trade history share 0.5; without one, trade
        // history fills that slot alone.
        var orderBook = profile.IncludesOrderBook
            ? DiyLayoutNode.CreateSplitFromChildren(
                DiyLayoutNode.SplitDirection.Horizontal,
                DiyLayoutNode.CreateContainer(
                    WidgetKeys.FuturesBidAskBoard,
                    "买卖盘"),
                tradingHistory,
                0.5)
            : tradingHistory;
        var detail = profile.IncludesTrading
            ? DiyLayoutNode.CreateSplitFromChildren(
                DiyLayoutNode.SplitDirection.Horizontal,
                orderBook,
                DiyLayoutNode.CreateContainer(
                    WidgetKeys.FuturesMainInvest,
                    "交易下单"),
                0.73)
            : orderBook;
        // Derivatives profiles use 0.21 for the header share and others 0.12, the same ratios
        // PrepareLoadedSecurityDetailLayout checks.
        var detailColumn = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            header,
            detail,
            profile.IncludesDerivativesAnalysis ? DerivativesDetailHeaderRatio : SecurityDetailDefaultHeaderRatio);
        var detailRow = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            market,
            detailColumn,
            0.616);
        return DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            watchList,
            detailRow,
            0.155);
    }

    /// <summary>
    /// Upgrades a saved layout in place. For derivatives profiles, a detail column still at exactly
    /// 0.12 whose first child holds only the SecurityHeader tab is moved to 0.21. Any other ratio
    /// fails the exact comparison and is kept.
    /// </summary>
    internal static void PrepareLoadedSecurityDetailLayout(
        DiyLayoutNode layout,
        StockDetailProfile profile)
    {
        if (profile.IncludesDerivativesAnalysis &&
            layout.Direction == DiyLayoutNode.SplitDirection.Vertical &&
            layout.SecondChild is { Direction: DiyLayoutNode.SplitDirection.Vertical, SecondChild:
            {
                Direction: DiyLayoutNode.SplitDirection.Horizontal,
                SplitRatio: SecurityDetailDefaultHeaderRatio,
                FirstChild.Tabs: [var headerTab]
            } detailColumn } &&
            headerTab.WidgetKey == WidgetKeys.SecurityHeader)
        {
            detailColumn.SplitRatio = DerivativesDetailHeaderRatio;
        }

        // Raises the minimum width of every watch-list container to the product minimum.
        foreach (var watchList in layout.EnumerateContainers().Where(node =>
            node.Tabs.Any(tab => tab.WidgetKey == WidgetKeys.FutureQuotationPageLeftItem)))
        {
            watchList.MinPanelContentWidth = Math.Max(
                watchList.MinPanelContentWidth,
                SecurityDetailWatchListMinimumWidth);
        }

        // The community tab is handled first; only Securities then drops the overview tabs and
        // adds the research tabs.
        EnsureCommunityTab(layout);
        if (profile == StockDetailProfile.Securities)
        {
            RemoveStockOverviewTabs(layout);
            EnsureStockInformationTabs(layout);
        }
    }

    /// <summary>
    /// Removes both overview keys from every panel. If the active tab survives, it stays active.
    /// Otherwise the old index is clamped: active index 3 of 4 with two tabs removed becomes min(3,
    /// 1) = 1.
    /// </summary>
    private static void RemoveStockOverviewTabs(DiyLayoutNode layout)
    {
        foreach (var panel in layout.EnumerateContainers())
        {
            if (panel.Tabs.Count == 0)
            {
                continue;
            }

            var activeIndex = Math.Clamp(panel.ActiveTabIndex, 0, panel.Tabs.Count - 1);
            var activeTab = panel.Tabs[activeIndex];
            var removed = panel.Tabs.RemoveAll(tab =>
                tab.WidgetKey == WidgetKeys.StockFinanceOverview ||
                tab.WidgetKey == WidgetKeys.StockCharacterOverview);
            if (removed == 0)
            {
                continue;
            }

            var nextActiveIndex = panel.Tabs.IndexOf(activeTab);
            panel.ActiveTabIndex = nextActiveIndex >= 0
                ? nextActiveIndex
                : Math.Min(activeIndex, Math.Max(0, panel.Tabs.Count - 1));
        }
    }

    /// <summary>
    /// Puts the community tab right after F10. No F10 tab means no change. Community already beside
    /// F10, or placed elsewhere in a non-legacy spot, is kept. A legacy placement is moved, and a
    /// missing tab is added.
    /// </summary>
    internal static void EnsureCommunityTab(DiyLayoutNode layout)
    {
        var panels = layout.EnumerateContainers().ToList();
        var f10Panel = panels.FirstOrDefault(node =>
            node.Tabs.Any(tab => tab.WidgetKey == WidgetKeys.FuturesF10));
        if (f10Panel is null)
        {
            return;
        }

        var communityPanel = panels.FirstOrDefault(node =>
            node.Tabs.Any(tab => tab.WidgetKey == WidgetKeys.Community));
        if (communityPanel is not null)
        {
            if (communityPanel == f10Panel || !IsLegacyCommunityPlacement(communityPanel))
            {
                return;
            }

            // Keeps the active tab so its index can be restored after removal; if community itself
            // was active, selection falls back to 0.
            var activeTab = communityPanel.Tabs[
                Math.Clamp(
                    communityPanel.ActiveTabIndex,
                    0,
                    communityPanel.Tabs.Count - 1)];
            if (activeTab.WidgetKey == WidgetKeys.Community)
            {
                activeTab = null;
            }

            communityPanel.Tabs.RemoveAll(tab => tab.WidgetKey == WidgetKeys.Community);
            communityPanel.ActiveTabIndex = activeTab is null
                ? 0
                : communityPanel.Tabs.IndexOf(activeTab);
        }

        // The F10 panel's active tab is kept before the insert, since inserting shifts later
        // indices.
        var f10Tab = f10Panel.Tabs[
            Math.Clamp(
                f10Panel.ActiveTabIndex,
                0,
                f10Panel.Tabs.Count - 1)];
        var f10Index = f10Panel.Tabs.FindIndex(tab => tab.WidgetKey == WidgetKeys.FuturesF10);
        f10Panel.Tabs.Insert(f10Index + 1, new TabEntry(WidgetKeys.Community, "社区"));
        f10Panel.ActiveTabIndex = f10Panel.Tabs.IndexOf(f10Tab);
    }

    /// <summary>
    /// True when community is not first, the panel also has News, and community directly follows
    /// FuturesProductChains.
    /// </summary>
    private static bool IsLegacyCommunityPlacement(DiyLayoutNode panel)
    {
        var communityIndex = panel.Tabs.FindIndex(tab => tab.WidgetKey == WidgetKeys.Community);
        return communityIndex > 0 &&
            panel.Tabs.Any(tab => tab.WidgetKey == WidgetKeys.News) &&
            panel.Tabs[communityIndex - 1].WidgetKey == WidgetKeys.FuturesProductChains;
    }

    /// <summary>
    /// Config for the option chain tab: it receives the linked security, a row double-click opens
    /// the quotation page, nothing is selected on load, and the given text shows when the security
    /// has no options.
    /// </summary>
    internal static string CreateContractOptionTWidgetConfigJson()
    {
        return JsonHelper.SerializeObjectByModel(new OptionTQuoteWidgetConfig
        {
            SelectionRole = SecuritySelectionRole.Receiver,
            RowDoubleClickBehavior = GridRowActivateBehavior.GoToQuotationPage,
            AutoSelectOnLoad = false,
            LinkedSecurityNoOptionText = "该品种暂无对应期权"
        });
    }

    /// <summary>
    /// Accepts null, "default" or "custom", with null treated as default; anything else fails
    /// before the page is touched. Every outcome fills message and resultJson with an ok flag.
    /// Success also carries the page id, name, mode and fixed tabs.
    /// </summary>
    public static bool TryEnsureWorkbenchPage(
        WorkspacePage page,
        string? initializationMode,
        out Guid workspacePageId,
        out string message,
        out string resultJson)
    {
        // Stays Guid.Empty on every failure path.
        workspacePageId = Guid.Empty;
        if (initializationMode is not (null or "default" or "custom"))
        {
            message = "工作台初始化模式不受支持";
            resultJson = JsonHelper.SerializeObjectByModel(new
            {
                ok = false,
                message
            });
            return false;
        }

        var mode = initializationMode == "custom"
            ? WorkbenchInitializationMode.Custom
            : WorkbenchInitializationMode.Default;

        if (!page.TryEnsureWorkbenchPage(
            mode,
            out var binding,
            out message))
        {
            resultJson = JsonHelper.SerializeObjectByModel(new { ok = false, message });
            return false;
        }

        workspacePageId = binding.WorkspacePageId;
        resultJson = JsonHelper.SerializeObjectByModel(new
        {
            ok = true,
            message,
            workspacePageId,
            pageName = binding.PageName,
            mode = mode == WorkbenchInitializationMode.Custom
                ? "custom"
                : "default",
            tabs = ProjectFixedTabs(binding.Tabs)
        });
        return true;
    }

    /// <summary>
    /// Projects each snapshot into an anonymous object whose lower-case property names set the JSON
    /// field names; the array is typed as object[] for serialization.
    /// </summary>
    internal static object[] ProjectFixedTabs(IReadOnlyList<FixedTabSnapshot> tabs) =>
        tabs.Select(tab => new
        {
            key = tab.Key,
            title = tab.Title,
            contentKind = tab.ContentKind,
            isFixed = tab.IsFixed,
            isActive = tab.IsActive,
            workspacePageId = tab.WorkspacePageId
        }).ToArray<object>();
}
