/*
 * Builds a searchable catalog of DSH pages and addable widgets, and opens an item the user picks
 * from it. Catalog() rebuilds the entry list on every call from four sources: the static market
 * navigation items, the host's current page keys, the user's custom page names, and the widget
 * toolbox. Search filters that list by type and keywords and returns only the visible
 * DshInformationItem. OpenAsync rebuilds the catalog and matches the item with == to recover the
 * hidden widget key or page path. It then routes to the widget port, the custom-page navigator or
 * the navigation port, each resolved lazily, and maps the outcome onto DshInformationOpenResult.
 */
using GalvaRia.Business.AI;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Product;
using GalvaRia.Product.Shell.Navigation;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// 把现有导航目录的产品节点映射为 DSH 的信息元素：市场类叶页、其余已注册的主页面、用户自建页面，
/// 以及 <see cref="GalvaRia.Business.AI.WidgetCapabilityCatalog.ToolboxItems"/> 中 <c>IsAiAddable</c> 的组件。
/// 命中候选只供 DSH 自己的下拉列表显示。
/// <para>
/// 点击打开时先按元素重新解析目录；组件经 <c>IWorkspaceWidgetPort.AddWidgetAsync</c> 添加，
/// 自建页面经 <c>IDshCustomPageNavigator.ActivateAsync</c> 激活，其余页面经
/// <c>IWorkspaceNavigationPort.SwitchToPagePathAsync</c> 切换。
/// </para>
/// </summary>
internal sealed class DshInformationSource(
    Func<IAIWorkspaceHost> resolveHost,
    Func<IWorkspaceNavigationPort?> resolveNavigation,
    Func<IWorkspaceWidgetPort?> resolveWidgets,
    IDshCustomPageNavigator? customPages = null) : IDshInformationSource
{
    /// <summary>
    /// These labels become ParentCategory of top-level items; CustomPageCategory is also compared
    /// in OpenAsync to route to the custom-page navigator, so renaming it affects both.
    /// </summary>
    private const string MarketCategory = "行情";
    private const string PageCategory = "页面";
    private const string CustomPageCategory = "自定义页面";
    // ---- 目录（每次调用现算，可用性随主机而变）----
    private static readonly string[] HushenjingChildren = ["A股板块", "全部A股"];

    /// <summary>
    /// The nav item whose Title equals this gets HushenjingChildren as its child tabs instead of
    /// the list from MarketWorkspaceModel.
    /// </summary>
    private const string HushenjingTab = "沪深京";

    /// <summary>
    /// Market items with either of these Ids are skipped when building the catalog.
    /// </summary>
    private const string StockTabId = "market.stock";
    private const string CustomTabId = "market.custom";

    /// <summary>
    /// Pairs the visible item with its routing data: WidgetKey is set only for components,
    /// PageKey/Primary/Secondary form the path for SwitchToPagePathAsync, and custom pages leave
    /// all of these null. Aliases are searched but never returned.
    /// </summary>
    private sealed record Entry(DshInformationItem Item, string? WidgetKey, string? PageKey, string? Primary, string? Secondary, string[] Aliases);

    public bool IsAvailable
    {
        get
        {
            // Any exception from resolving the host or reading its keys reports unavailable
            // instead of propagating; true requires at least one page key.
            try
            {
                var host = resolveHost();
                return host is not null && host.GetAvailablePageKeys().Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    // 市场侧的个股标签与自定义标签不进入目录。
    private IReadOnlyList<Entry> Catalog()
    {
        // Entries are appended in the order market, host pages, custom pages, widgets, so when
        // Search truncates to its limit, earlier groups win.
        var entries = new List<Entry>();
        foreach (var nav in AiNavCatalog.MarketItems.Where(item =>
                     item.Id != StockTabId && item.Id != CustomTabId && item.NativePageKey == "市场"))
        {
            // 市场类页面本身作为元素，其下可导航的二级标签逐一作为子元素；沪深京的子标签固定。
            entries.Add(new Entry(new DshInformationItem("page", MarketCategory, nav.Title), null, nav.NativePageKey, nav.PrimaryTab, nav.SecondaryTab, []));
            // Child entries use nav.Title as their category, so a keyword such as "沪深京 全部A股"
            // matches through MatchesCategoryAndName.
            IReadOnlyList<string> level2 = nav.Title == HushenjingTab
                ? (IReadOnlyList<string>)HushenjingChildren
                : MarketWorkspaceModel.GetNavigableSecondaryTabs(nav.Title);
            foreach (var level in level2)
            {
                entries.Add(new Entry(new DshInformationItem("page", nav.Title, level), null, nav.NativePageKey, nav.Title, level, []));
            }
        }

        // 其余非市场主页面：主机当前可用的页面键。
        foreach (var key in (resolveHost()?.GetAvailablePageKeys() ?? [])
                     .Where(key => key != "市场"))
        {
            // Host pages carry no tabs; key "市场" is excluded above because market pages come from
            // the nav catalog.
            entries.Add(new Entry(new DshInformationItem("page", PageCategory, key), null, key, null, null, []));
        }

        // 用户自建页面：元素名即页名，打开时经 IDshCustomPageNavigator 激活。
        foreach (var name in customPages?.PageNames() ?? [])
        {
            // No page key; OpenAsync recognises these by their category.
            entries.Add(new Entry(new DshInformationItem("page", CustomPageCategory, name), null, null, null, null, []));
        }

        foreach (var entry in WidgetCapabilityCatalog.ToolboxItems.Where(item => item.IsAiAddable))
        {
            entries.Add(new Entry(new DshInformationItem("component", entry.GroupName, entry.DisplayName), entry.WidgetKey, null, null, null, entry.Aliases.ToArray()));
        }

        return entries;
    }

    /// <summary>
    /// Type "all" keeps everything, "pages" keeps pages, and any other value keeps components. An
    /// entry matches when any keyword is a case-insensitive substring of its name, category or an
    /// alias, or contains both category and name. An empty keyword list therefore returns nothing,
    /// as does a limit of zero or less.
    /// </summary>
    public IReadOnlyList<DshInformationItem> Search(IReadOnlyList<string> keywords, string type, int limit) =>
        [.. Catalog()
            .Where(entry => type == "all" || (type == "pages" ? entry.Item.Type == "page" : entry.Item.Type == "component"))
            .Where(entry => keywords.Any(word =>
                entry.Item.Name.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                entry.Item.ParentCategory.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                entry.Aliases.Any(alias => alias.Contains(word, StringComparison.OrdinalIgnoreCase)) ||
                MatchesCategoryAndName(entry.Item, word)))
            .Take(limit)
            .Select(entry => entry.Item)];

    private static bool MatchesCategoryAndName(DshInformationItem item, string word)
    {
        // Whitespace is removed so "Category Name" and "CategoryName" both match; the order of the
        // two parts does not matter.
        var normalized = new string([.. word.Where(ch => !char.IsWhiteSpace(ch))]);
        return normalized.Contains(item.ParentCategory, StringComparison.OrdinalIgnoreCase) && normalized.Contains(item.Name, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<DshInformationOpenResult> OpenAsync(DshInformationItem item, Func<bool> isCurrent, CancellationToken token)
    {
        // If the item has left the catalog (for example, the host dropped the page), this gives
        // NotFound; two equal entries give Ambiguous.
        var matches = Catalog().Where(entry => entry.Item == item).ToArray();
        // 候选项在打开时重新解析：找不到或有歧义时直接返回对应结果。
        if (matches.Length == 0)
        {
            return DshInformationOpenResult.NotFound;
        }
        if (matches.Length > 1)
        {
            return DshInformationOpenResult.Ambiguous;
        }
        var (_, widgetKey, pageKey, primary, secondary, _) = matches[0];
        // Checked after resolution but before any side effect, so a stale request changes nothing.
        if (!isCurrent())
        {
            return DshInformationOpenResult.Unavailable;
        }
        if (widgetKey is not null)
        {
            // A missing port means Unavailable; a port that reports no success means Failed.
            var widgets = resolveWidgets();
            return widgets is null
                ? DshInformationOpenResult.Unavailable
                : (await widgets.AddWidgetAsync(widgetKey, null, token).ConfigureAwait(false)).Success ? DshInformationOpenResult.Opened : DshInformationOpenResult.Failed;
        }

        // 自建页面没有公开的页面键，只能经自己的导航器打开。
        if (item.ParentCategory == CustomPageCategory && customPages is not null)
        {
            // isCurrent is forwarded so the navigator can recheck it; known error codes map to
            // matching results, and any other code maps to Failed.
            var outcome = await customPages.ActivateAsync(item.Name, isCurrent, token).ConfigureAwait(false);
            return outcome.Error switch
            {
                null => DshInformationOpenResult.Opened,
                "host_page_not_found" => DshInformationOpenResult.NotFound,
                "host_page_ambiguous" => DshInformationOpenResult.Ambiguous,
                "host_page_unavailable" => DshInformationOpenResult.Unavailable,
                _ => DshInformationOpenResult.Failed,
            };
        }

        var navigation = resolveNavigation();
        if (navigation is null)
        {
            return DshInformationOpenResult.Unavailable;
        }
        // pageKey is non-null here: widget entries returned earlier, and custom-page entries exist
        // only when customPages is set, so they took the branch above.
        return await navigation.SwitchToPagePathAsync(pageKey!, primary, secondary, token).ConfigureAwait(false)
            ? DshInformationOpenResult.Opened
            : DshInformationOpenResult.Failed;
    }
}
