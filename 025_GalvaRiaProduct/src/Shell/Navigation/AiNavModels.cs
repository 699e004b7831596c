/*
 * Defines the AI area's navigation items, a fixed catalog of bottom-bar, more-menu and market-menu
 * targets, and the entry record kept in navigation history. Market items built by the catalog
 * point at the market page and use their title as the primary tab, so ResolveMarketItemId can map
 * a page key and a tab name back to an item id. AiNavEntry.RouteKey joins the routing fields into
 * one string to detect repeated targets. It leaves out LayoutMode, and it gives null and empty
 * fields the same key.
 */
namespace GalvaRia.Product.Shell.Navigation;

/// <summary>AI 区导航条目。Headerless 分隔位仍属于底栏契约的一部分。</summary>
public sealed record AiNavItem(string Id, string Title, bool IsSeparator = false);

/// <summary>行情二级入口。Native 项稳定指向 Catalog 中的原生页面；平台项暂不绑定业务执行。</summary>
public sealed record AiMarketNavItem(
    string Id,
    string Title,
    string? NativePageKey,
    string? PrimaryTab,
    string? SecondaryTab)
{
    public bool IsAvailable => true;
}

/// <summary>AI 底栏、更多菜单与行情菜单的稳定目录。AI 与设置仍分别保留在主栏和右上角。</summary>
public static class AiNavCatalog
{
    public const string SeparatorId = "separator";
    public const string MarketPageKey = "市场";

    private static AiMarketNavItem MarketItem(string id, string title) => new(
        id, title, MarketPageKey, title, SecondaryTab: null);

    /// <summary>将运行时 ProductShell 的市场分类映射为 AI 菜单的一级页签</summary>
    public static string? ResolveMarketItemId(string? pageKey, string? primaryTab)
    {
        if (pageKey != MarketPageKey || string.IsNullOrWhiteSpace(primaryTab))
            return null;

        // The match is ordinal on Title after trimming; e.g. ("市场", " 港股 ") yields "market.hk",
        // while any other page key or a blank tab yields null.
        var normalized = primaryTab.Trim();
        foreach (var item in MarketItems)
        {
            if (string.Equals(item.Title, normalized, StringComparison.Ordinal))
                return item.Id;
        }

        return null;
    }
    /// <summary>“行情”是底栏上方的专属菜单，不进入通用更多菜单。</summary>
    public static AiNavItem MarketItemEntry { get; } = new("market", "行情");

    public static IReadOnlyList<AiNavItem> MoreItems { get; } =
    [
        new("workbench", "工作台"),
        new("market-watch", "AI 盯盘"),
        new("automation", "任务"),
        new("store", "发现"),
        new("files", "文件"),
        new("projects", "项目"),
        new("strategy", "策略")
    ];

    /// <summary>
    /// Each id here is one of the MoreItems ids; files and projects are not pinned by default.
    /// </summary>
    public static IReadOnlyList<string> DefaultPinnedMore { get; } =
        ["workbench", "market-watch", "automation", "store", "strategy"];

    /// <summary>
    /// Static initializers run in textual order, so this must stay above MarketItems, or that list
    /// would hold null in its last slot.
    /// </summary>
    internal static AiMarketNavItem CustomMarketItem { get; } =
        new("market.custom", "自定义", NativePageKey: "发现", PrimaryTab: null, SecondaryTab: null);

    /// <summary>左侧列表顺序固定。</summary>
    public static IReadOnlyList<AiMarketNavItem> MarketItems { get; } =
    [
        MarketItem("market.watchlist", "自选"),
        MarketItem("market.stock", "个股"),
        MarketItem("market.hs", "沪深京"),
        MarketItem("market.futures", "期货"),
        MarketItem("market.hk", "港股"),
        MarketItem("market.us", "美股"),
        MarketItem("market.uk", "英股"),
        MarketItem("market.global", "环球"),
        MarketItem("market.extended", "扩展"),
        MarketItem("market.discover", "发现"),
        CustomMarketItem
    ];

    public static IReadOnlyList<string> DefaultPinnedMarket { get; } =
        ["market.watchlist", "market.stock"];
}

/// <summary>AI 展开态可恢复的页面与表单目标。</summary>
public sealed record AiNavEntry(
    string Page,
    string? MarketItem,
    string? NativePageKey,
    string? PortalModuleId,
    string? MarketPrimaryTab,
    string? MarketSecondaryTab,
    string LayoutMode,
    string? Context,
    string? SessionId = null)
{
    /// <summary>条目指向的页面与会话路由，用于连续重复判定。</summary>
    public string RouteKey => string.Join("|", Page, NativePageKey ?? string.Empty,
        PortalModuleId ?? string.Empty, MarketItem ?? string.Empty, Context ?? string.Empty,
        SessionId ?? string.Empty, MarketPrimaryTab ?? string.Empty, MarketSecondaryTab ?? string.Empty);
}
