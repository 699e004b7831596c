/*
 * A title tab bar is docked on top of a content host, and picking a tab shows that category's
 * page. Paths pass through it in both directions. NavigationPath reports the selected title
 * followed by the shown page's own path. Navigate selects the first element only after that
 * category's page accepts the rest. Show and Navigate share one page cache, so both reach the same
 * instance for a title.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 类别标签页：顶部为类别标签栏，其下显示当前类别的内容。
/// 内容由工厂按类别标题延迟创建并缓存；支持按导航路径切换类别及其子页。
/// </summary>
internal sealed class MarketCategoryTabs : FxDockPanel, IMarketNavigationPage
{
    private readonly FxOverflowTabBar _tabs;
    private readonly Func<string, Control> _factory;
    private readonly FxContentControl _host;
    /// <summary>
    /// Built pages keyed by exact title; nothing here removes an entry, so a page keeps its state
    /// across tab switches.
    /// </summary>
    private readonly Dictionary<string, Control> _pages = new(StringComparer.Ordinal);
    private readonly IReadOnlyList<string> _titles;

    /// <param name="titles">类别标题，按顺序排列。</param>
    /// <param name="factory">按类别标题创建该类别内容的工厂。</param>
    public MarketCategoryTabs(IReadOnlyList<string> titles, Func<string, Control> factory, Action<FxOverflowTabBar>? configure)
    {
        _factory = factory;
        _titles = titles;
        _tabs = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.ModuleTertiaryNavigation,
            ItemsSource = titles,
            SelectedItem = titles[0],
        };
        // The caller adjusts the bar before the selection handler is attached, so changes made
        // here never run Show.
        configure?.Invoke(_tabs);
        DockPanel.SetDock(_tabs, Dock.Top);
        Children.Add(_tabs);
        _host = new FxContentControl { Padding = new Thickness(0) };
        Children.Add(_host);
        // A null or non-string selection falls back to the first title; titles must hold at least
        // one entry because titles[0] is read unguarded.
        _tabs.SelectionChanged += (_, _) => Show(_tabs.SelectedItem as string ?? titles[0]);
        Show(titles[0]);
    }

    private Control Show(string title)
    {
        if (!_pages.TryGetValue(title, out Control? page))
            _pages[title] = page = _factory(title);
        _host.Content = page;
        return page;
    }

    public IReadOnlyList<string> NavigationPath
    {
        get
        {
            var titles = new[] { (string)_tabs.SelectedItem! };
            // A MarketPage adds at most one element, its current tab path's Item2, and only when
            // that is non-null; e.g. selection "A" on a MarketPage at tab "X" yields ["A","X"].
            IEnumerable<string> children = _host.Content is IMarketNavigationPage page
                ? page.NavigationPath
                : _host.Content is MarketPage currentMarketPage
                    ? new[] { currentMarketPage.GetCurrentTabPath().Item2 }.Where(x => x is not null)!
                    : [];
            return titles.Concat(children).ToArray();
        }
    }

    public bool Navigate(IReadOnlyList<string> path)
    {
        if (path.Count == 0)
            return true;
        if (!_titles.Contains(path[0]))
            return false;

        // The page is built without being shown, so the child can be navigated before it becomes
        // visible; a refused path leaves the selection unchanged.
        var page = _pages.TryGetValue(path[0], out var existing) ? existing : _pages[path[0]] = _factory(path[0]);
        if (path.Count > 1)
        {
            var remaining = path.Skip(1).ToArray();
            var handled = page is IMarketNavigationPage child ? child.Navigate(remaining)
                : page is MarketPage marketPage && remaining.Length == 1 && marketPage.TryNavigateToTab(path[0], remaining[0]);
            if (!handled)
                return false;
        }
        _tabs.SelectedItem = path[0];
        // Show is also called directly, so the page appears even when setting an already-selected
        // title raises no selection event.
        Show(path[0]);
        return true;
    }
}
