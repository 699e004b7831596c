/*
 * Builds the three built-in workspace page templates. Each template is a tree of layout nodes: the
 * leaves are panel containers that hold tabs, and each inner node joins two children with a split
 * direction and, where one is passed, a ratio. The first template fills its panels with
 * web-component tabs that show a loading placeholder. The other two use widget tabs that all join
 * link group "1", so they follow the same security but not the same time. Because `Create` is
 * expression-bodied, every call builds new trees, and callers never share node instances.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Business;
using GalvaRia.Interface.DiyPage;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using GalvaRia.Workspace.DiyPage;

namespace GalvaRia.Product;

/// <summary>
/// 产品级默认工作区模板。
/// </summary>
internal static class ProductWorkspaceTemplates
{

    /// <summary>
    /// Order here is the order of the returned list. Only the first template passes `isClosable`
    /// and `hideNewButtonWhenPresent`; the other two keep the constructor defaults.
    /// </summary>
    public static IReadOnlyList<DiyPageTemplateDefinition> Create() =>
    [
        new DiyPageTemplateDefinition("全景大盘", DiyPageTemplateSource.System, BuildPanoramaDashboardLayout(), isClosable: true, hideNewButtonWhenPresent: true),
        new DiyPageTemplateDefinition("普通交易", DiyPageTemplateSource.System, BuildNormalTradingLayout()),
        new DiyPageTemplateDefinition("期权看盘", DiyPageTemplateSource.System, BuildOptionWatchLayout())
    ];

    /// <summary>
    /// The outer vertical split puts three portal panels in its first child and two in its second.
    /// Only the inner three-panel split passes an explicit ratio (0.34); the others use the default
    /// of `CreateSplitFromChildren`.
    /// </summary>
    private static DiyLayoutNode BuildPanoramaDashboardLayout()
    {
        var portfolio = CreatePortalTemplateContainer("anybuddy/portal-cross-business-assets", "跨业务资产");
        var brief = CreatePortalTemplateContainer("anybuddy/portal-ai-brief", "今日 AI 简报");
        var agents = CreatePortalTemplateContainer("anybuddy/portal-agent-board", "Agent 看板");
        var alerts = CreatePortalTemplateContainer("anybuddy/portal-sentinel-alerts", "哨兵预警");
        var jobs = CreatePortalTemplateContainer("anybuddy/portal-automation-board", "自动任务");
        var topLeft = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Horizontal, portfolio, DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Horizontal, brief, agents), 0.34d);
        var bottom = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Horizontal, alerts, jobs);
        return DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, topLeft, bottom);
    }

    /// <summary>
    /// Makes a one-tab container for a web component. It passes an empty widget key and identifies
    /// the content by `WebComponentKey`. No group settings are applied, so these tabs are not put
    /// in link group "1".
    /// </summary>
    private static DiyLayoutNode CreatePortalTemplateContainer(string componentKey, string title)
    {
        var container = DiyLayoutNode.CreateContainer(null, "面板");
        // The props JSON carries a `loading` HTML fragment with the title embedded. For example,
        // title "哨兵预警" yields a centred section reading "正在加载哨兵预警".
        container.Tabs.Add(new DiyPanelTabEntry(System.String.Empty, title)
        {
            ContentKind = DiyPanelContentKind.WebComponent,
            WebComponentKey = componentKey,
            WebComponentPropsJson = JsonHelper.SerializeObjectByModel(new { loading = "<section style=\"display:grid;min-height:160px;place-items:center;color:#777\">正在加载" + title + "</section>" })
        }); container.ActiveTabIndex = 0;
        return container;
    }

    /// <summary>
    /// The top row holds two combo charts: the first has no config, and the second starts on period
    /// "1d". The lower half nests splits as (header | bid-ask/statistics tabs) over (account |
    /// order entry), and that pair sits beside (positions | orders). The long fractional ratios are
    /// passed exactly as given.
    /// </summary>
    private static DiyLayoutNode BuildNormalTradingLayout()
    {
        var chart = CreateSystemTemplateContainer(WidgetKeys.ComboChart, "图表");
        var fourPanelTop = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            chart,
            CreateSystemTemplateContainer(WidgetKeys.ComboChart, "图表", CreateComboChartWidgetConfigJson("1d")));
        // Both widgets share one container as tabs rather than taking separate panels. The first
        // pair listed becomes the active tab.
        var lowerLeftTabs = CreateSystemTemplateTabbedContainer(
            (WidgetKeys.FuturesBidAskBoard, "买卖盘"),
            (WidgetKeys.PriceVolumeStatistics, "价量统计"));
        var orderArea = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            CreateSystemTemplateContainer(WidgetKeys.SecurityHeader, "盘口"),
            lowerLeftTabs,
            0.49086305425948384);
        var orderBar = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            CreateSystemTemplateContainer(TradeWidgetKeys.AccountOverview, "账户总览"),
            CreateSystemTemplateContainer(WidgetKeys.FuturesMainInvest, "交易下单"),
            0.49086305425948384);
        var middle = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, orderArea, orderBar, 0.4951632406287787);
        var bottomPanels = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            CreateSystemTemplateContainer(WidgetKeys.FuturePosition, "持仓"),
            CreateSystemTemplateContainer(WidgetKeys.FuturesOrderList, "委托"),
            0.47261693376442);
        var rightWithPanels = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Horizontal, middle, bottomPanels, 0.5110007546807133);
        return DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, fourPanelTop, rightWithPanels, 0.4366101694915254);
    }

    /// <summary>
    /// 期权看盘布局：期权链、图表、买入收益图、盘口与买卖盘；所有面板同组联动证券。
    /// </summary>
    private static DiyLayoutNode BuildOptionWatchLayout()
    {
        // The option chain's single tab gets its config after creation, which replaces the null
        // that `CreateSystemTemplateContainer` set.
        var optionChain = CreateSystemTemplateContainer(WidgetKeys.OptionTQuote, "期权");
        optionChain.Tabs[0].WidgetConfigJson =
            "{\"SelectionRole\":3," +
            "\"RowDoubleClickBehavior\":0," +
            "\"LinkedSecurityNoOptionText\":null}";
        var topRight = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            CreateSystemTemplateContainer(WidgetKeys.ComboChart, "图表"),
            CreateSystemTemplateContainer(WidgetKeys.OptionBuyProfitChart, "买入收益图"),
            0.5633928571428571);
        // This expects `SecondChild` to be the buy-profit container passed second above. Its buy
        // and sell detail sections start collapsed.
        topRight.SecondChild.Tabs[0].WidgetConfigJson = "{\"BuyDetailsExpanded\":false,\"SellDetailsExpanded\":false}";
        var bottomRight = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Horizontal,
            CreateSystemTemplateContainer(WidgetKeys.SecurityHeader, "盘口"),
            CreateSystemTemplateContainer(WidgetKeys.FuturesBidAskBoard, "买卖盘"));
        // The second chart here starts on period "1d", while the chart in `topRight` keeps its
        // default period.
        var right = DiyLayoutNode.CreateSplitFromChildren(
            DiyLayoutNode.SplitDirection.Vertical,
            CreateSystemTemplateContainer(WidgetKeys.ComboChart, "图表", CreateComboChartWidgetConfigJson("1d")),
            bottomRight,
            0.5633928571428571);
        var body = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Horizontal, topRight, right);
        return DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, optionChain, body, 0.4277966101694915);
    }

    /// <summary>
    /// The tab already carries group "1" with security linking on and time linking off.
    /// `ApplyGroupSettingsToAllTabs` then applies the same four values through the container, so
    /// the tab and the container agree.
    /// </summary>
    private static DiyLayoutNode CreateSystemTemplateContainer(string widgetKey, string title, string? widgetConfigJson = null)
    {
        var container = DiyLayoutNode.CreateContainer(null, "面板");
        container.Tabs.Add(CreateSystemTemplateTab(widgetKey, title, widgetConfigJson));
        container.ActiveTabIndex = 0;
        container.ApplyGroupSettingsToAllTabs("1", WidgetGroupType.Group, true, false);
        return container;
    }

    /// <summary>
    /// Tabs are added in argument order, and index 0 is made active afterwards. The same group
    /// settings as in `CreateSystemTemplateContainer` are applied to every tab.
    /// </summary>
    private static DiyLayoutNode CreateSystemTemplateTabbedContainer(params (string WidgetKey, string Title)[] tabs)
    {
        var container = DiyLayoutNode.CreateContainer(null, "面板");
        foreach (var (widgetKey, title) in tabs)
            container.Tabs.Add(CreateSystemTemplateTab(widgetKey, title));

        container.ActiveTabIndex = 0;
        container.ApplyGroupSettingsToAllTabs("1", WidgetGroupType.Group, true, false);
        return container;
    }

    /// <summary>
    /// Every system tab is created in link group "1", linked by security only. `widgetConfigJson`
    /// defaults to null when no config is passed.
    /// </summary>
    private static DiyPanelTabEntry CreateSystemTemplateTab(string widgetKey, string title, string? widgetConfigJson = null) =>
        new DiyPanelTabEntry(widgetKey, title)
        {
            GroupName = "1",
            GroupType = WidgetGroupType.Group,
            IsLinkSecurity = true,
            IsLinkTime = false,
            WidgetConfigJson = widgetConfigJson
        };

    /// <summary>
    /// Builds a one-entry dictionary keyed `initialPeriodKey` and serializes it. Using a dictionary
    /// keeps the key's spelling and case exactly as written here.
    /// </summary>
    private static string CreateComboChartWidgetConfigJson(string initialPeriodKey) =>
        JsonHelper.SerializeObjectByModel(new Dictionary<string, object?>
        {
            ["initialPeriodKey"] = initialPeriodKey
        });
}
