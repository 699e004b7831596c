/*
 * Hosts two tabs, favorites and recently viewed, switched through a compact tab bar in the header.
 * Tab bar changes go through ApplySelection, which builds each tab's content on first use and
 * caches it. The recent grid is refreshed on entering its tab and on RecentSecuritiesChanged while
 * that tab is active. Selection events from the favorites content and the recent grid all pass
 * through PublishSecuritySelection, which drops null or bad securities and raises this page's
 * SecuritySelectionChanged. Dispose must run to detach the static RecentSecuritiesManager event
 * and clean up the grid widgets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.WatchList;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 个人中心内嵌模块内容页面。
/// 页面本地主切换使用与自选/最近浏览二级菜单一致的紧凑模块切换组件。
/// </summary>
internal sealed class FavoritePage : UserControl, IDisposable, ISecuritySelectionObservable
{
    /// <summary>
    /// These strings serve as the tab bar items, the cache keys and the value of _activeTabKey.
    /// </summary>
    private const string FavoriteTabKey = "自选";
    private const string RecentTabKey = "最近浏览";
    private const double HeaderHorizontalPadding = 12d;

    private readonly ContentControl _contentHost = new();
    /// <summary>
    /// Holds at most two entries, one per tab key; the recent entry is either the grid widget or
    /// the fallback control.
    /// </summary>
    private readonly Dictionary<string, Control> _tabContentCache = [];
    private readonly FxOverflowTabBar _modulePrimaryTabBar;
    private readonly List<Widget> _gridWidgets = [];
    /// <summary>
    /// Each entry removes a handler added in BindGridSelection, so Dispose can detach them without
    /// holding the handlers separately.
    /// </summary>
    private readonly List<Action> _selectionUnsubscribers = [];
    private readonly FavoriteContent _favoriteContent = new();

    /// <summary>
    /// Stays null until the recent tab is first shown, and also when grid creation fails or the
    /// widget does not implement ISecurityGrid.
    /// </summary>
    private ISecurityGrid? _recentGrid;
    private bool _isSyncingPrimaryTabs;
    private bool _disposed;
    private string _activeTabKey = FavoriteTabKey;
    /// <summary>
    /// Last security published from any source; SelectedSecurity reads it only while the recent tab
    /// is active.
    /// </summary>
    private Security _selectedSecurity = Security.BadSecurity;

    /// <summary>
    /// 当前选中的证券。
    /// 根据当前激活的页签返回对应页面的选中证券，与 <see cref="SecuritySelectionChanged"/> 事件发布的值一致。
    /// 未交互时返回 <see cref="Security.BadSecurity"/>。
    /// </summary>
    public Security SelectedSecurity =>
        _activeTabKey == FavoriteTabKey ? _favoriteContent.SelectedSecurity : _selectedSecurity;

    /// <summary>
    /// 证券选择发生变化时触发。
    /// </summary>
    public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;

    public FavoritePage()
    {
        ThemeMetricAutoBinder.EnableFor(this);

        // The tab bar must exist before BuildLayout places it in the header and before
        // ApplySelection sets its SelectedItem.
        _modulePrimaryTabBar = CreateModulePrimaryTabBar();
        _favoriteContent.SecuritySelectionChanged += OnFavoriteContentSecuritySelectionChanged;

        BuildLayout();
        // Shows the favorites content; no refresh runs because _recentGrid is still null.
        ApplySelection(FavoriteTabKey);

        RecentSecuritiesManager.RecentSecuritiesChanged += OnRecentSecuritiesChanged;
    }

    public void Dispose()
    {
        // Makes repeated Dispose calls harmless.
        if (_disposed) return;
        _disposed = true;

        RecentSecuritiesManager.RecentSecuritiesChanged -= OnRecentSecuritiesChanged;
        _favoriteContent.SecuritySelectionChanged -= OnFavoriteContentSecuritySelectionChanged;

        // 先解绑证券选择事件
        UnsubscribeGridSelectionHandlers();
        _favoriteContent.Dispose();

        foreach (var widget in _gridWidgets)
            SecurityGridHelper.CleanupGrid(widget);

        _gridWidgets.Clear();
        _tabContentCache.Clear();
    }

    private FxOverflowTabBar CreateModulePrimaryTabBar()
    {
        var tabBar = new FxOverflowTabBar
        {
            Variant = FxOverflowTabBarVariant.CompactView,
            SeparatorBrushKey = "Brush.Border12",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[]
            {
                FavoriteTabKey,
                RecentTabKey
            },
            SelectedItem = FavoriteTabKey
        };

        // This also fires when code sets SelectedItem, which is why ApplySelection raises
        // _isSyncingPrimaryTabs first.
        tabBar.SelectionChanged += (_, _) =>
        {
            if (_isSyncingPrimaryTabs)
                return;

            if (tabBar.SelectedItem is string tabKey)
                ApplySelection(tabKey);
        };

        return tabBar;
    }

    private void BuildLayout()
    {
        var root = new FxDockPanel();

        var headerBorder = new FxBorder
        {
            Padding = new Thickness(HeaderHorizontalPadding, 0),
            Child = _modulePrimaryTabBar
        };
        headerBorder.SetBackgroundKey("Brush.SurfaceSecondary");
        _contentHost.SetBackgroundKey("Brush.SurfaceSecondary");
        DockPanel.SetDock(headerBorder, Dock.Top);

        root.Children.Add(headerBorder);
        root.Children.Add(_contentHost);
        Content = root;
    }

    private void ApplySelection(string? selectedKey)
    {
        // Anything other than the recent key, including null or an unknown string such as "abc",
        // falls back to the favorites tab.
        selectedKey = selectedKey == RecentTabKey ? RecentTabKey : FavoriteTabKey;
        _activeTabKey = selectedKey;

        // 主切换器只在内部同步选中态，避免反向触发页面切换。
        _isSyncingPrimaryTabs = true;
        _modulePrimaryTabBar.SelectedItem = selectedKey;
        _isSyncingPrimaryTabs = false;

        _contentHost.Content = GetOrCreateTabContent(selectedKey);

        // 切换到最近浏览页签时强制刷新，补齐切换前被丢弃的追加请求。
        if (selectedKey == RecentTabKey && _recentGrid is not null)
        {
            RefreshRecentGrid(_recentGrid);
        }
    }

    private Control GetOrCreateTabContent(string tabKey)
    {
        if (_tabContentCache.TryGetValue(tabKey, out var cached))
            return cached;

        // The favorites tab reuses the single _favoriteContent instance rather than building new
        // content.
        Control content = tabKey == RecentTabKey
            ? CreateRecentGridContent()
            : _favoriteContent;

        _tabContentCache[tabKey] = content;
        return content;
    }

    private Control CreateRecentGridContent()
    {
        var config = new SecurityGridConfigModel
        {
            ReqBlock = Blocks.my_recent,
            IsSupportOrderMenuItem = true,
            BoardType = SecurityGrid.Definitions.board_type.SHEnq,
            SortField = QuoteFields.zero,
            SortOrder = SortOrder.None,
            GridDisplayName = Blocks.my_recent.name,
            IsSupportColumnSet = true,
            IsSupportMarkSortMenuItem = true
        };

        // When the factory returns no Widget, the fallback text is cached under the recent key, so
        // creation is not attempted again.
        if (SecurityGridHelper.CreateSecurityGridByType(config) is Widget widget)
        {
            _gridWidgets.Add(widget);
            _recentGrid = widget as ISecurityGrid;
            BindGridSelection(widget);
            return widget;
        }

        return CreateFallback("最近浏览列表初始化失败");
    }

    private void OnRecentSecuritiesChanged()
    {
        // Changes while the favorites tab is shown are skipped; ApplySelection refreshes the grid
        // when the recent tab is entered again.
        if (_disposed || _activeTabKey != RecentTabKey)
            return;

        if (_recentGrid is not null)
            RefreshRecentGrid(_recentGrid);
    }

    /// <summary>
    /// 更新最近浏览 Grid 的 ExtraRealtimeData 并重新设置证券数据。
    /// 切换页签时和数据变化事件中均调用此方法，确保追加列始终显示正确。
    /// </summary>
    private static void RefreshRecentGrid(ISecurityGrid recentGrid)
    {
        var recents = RecentSecuritiesManager.GetSecurities();
        var prefillExtraData = FavoriteContent.BuildPrefillExtraData(recents);
        // Extra data is cleared to null when no prefill entries exist, so old extra columns do not
        // remain.
        recentGrid.ExtraRealtimeData = prefillExtraData.Count > 0
            ? new ArbitrageExtraRealtimeData(prefillExtraData)
            : null;

        // Extra data is set first, then the local list is pushed and the block request sent.
        recentGrid.OutSetLocalSecurities(recents);
        recentGrid.RequestBlockSecurities(Blocks.my_recent);
    }

    private void BindGridSelection(Control control)
    {
        if (control is ISecurityGridSelectionInterface gridSelection)
        {
            // Local functions give fixed delegate instances, so the removal lambdas below can
            // detach exactly the handlers added here.
            void OnGridSecurityChanged(object? sender, EventArgs e)
            {
                // Only the first selected security is published; an empty selection yields null,
                // which PublishSecuritySelection ignores.
                var selected = gridSelection.SelectedSecurities.FirstOrDefault();
                PublishSecuritySelection(selected);
            }

            gridSelection.SecuritySelectionChanged += OnGridSecurityChanged;
            _selectionUnsubscribers.Add(() => gridSelection.SecuritySelectionChanged -= OnGridSecurityChanged);
        }

        // A control that implements both interfaces gets both handlers attached.
        if (control is ISecuritySelectionObservable observable)
        {
            void OnSecurityChanged(object? _, SecuritySelectionChangedEventArgs e)
            {
                PublishSecuritySelection(e.Security);
            }

            observable.SecuritySelectionChanged += OnSecurityChanged;
            _selectionUnsubscribers.Add(() => observable.SecuritySelectionChanged -= OnSecurityChanged);
        }
    }

    private void UnsubscribeGridSelectionHandlers()
    {
        // Iterates over a copy so the list is not enumerated while it changes; it is then cleared
        // so no handler runs twice.
        foreach (var unsubscribe in _selectionUnsubscribers.ToArray())
            unsubscribe();

        _selectionUnsubscribers.Clear();
    }

    private void OnFavoriteContentSecuritySelectionChanged(object? sender, SecuritySelectionChangedEventArgs e)
    {
        PublishSecuritySelection(e.Security);
    }

    private void PublishSecuritySelection(Security? security)
    {
        // Nothing is stored or raised for invalid input, so subscribers only ever receive a usable
        // security.
        if (security is null || Security.IsNullOrBad(security))
            return;

        _selectedSecurity = security;
        SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(security));
    }

    /// <summary>
    /// Fills its area with a centered message on the page surface color; internal static so other
    /// pages can use it without an instance.
    /// </summary>
    internal static Control CreateFallback(string text)
    {
        var border = new FxBorder
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        border.SetBackgroundKey("Brush.SurfaceSecondary");

        border.Child = new FxTextBlock
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        return border;
    }
}
