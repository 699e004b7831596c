/*
 * Builds a sidebar of details for one security, and the profile passed to the constructor decides
 * its body: tabbed stock or fund views, or a single layout workspace for sector, domestic index,
 * commodity index, index/forex or default details. Widgets and panels created while building are
 * kept in an owned list. Those that accept a security are also kept as receivers, so setting the
 * security property passes the value to them and to the details workspace. An ellipsis menu can
 * refresh, remove, detach into a modeless window, or reset tabs, and a tab's docked state comes
 * from its Removed flag and its window. Dispose closes detached windows before tearing down every
 * owned control.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.DiyPage;
using System.Runtime.CompilerServices;

namespace GalvaRia.Product.Pages;

internal sealed class StockDetailSidebar : FxBorder, ISecuritySettable, ISecuritySelectionReceiver, IDisposable, IControlLifecycleBoundary
{
    /// <summary>
    /// Fixed at construction; it picks the body layout, the workspace options and which selection
    /// call the security setter uses.
    /// </summary>
    private readonly StockDetailProfile _profile;
    /// <summary>
    /// Every widget, panel and workspace this sidebar created; Dispose passes each one to
    /// WidgetLifecycleDisposer and then clears the list.
    /// </summary>
    private readonly List<Control> _owned = [];
    /// <summary>
    /// The owned controls that implement ISecuritySettable; the security setter pushes each new
    /// value to all of them.
    /// </summary>
    private readonly List<ISecuritySettable> _receivers = [];
    /// <summary>
    /// One shared host whose Content is swapped to the selected docked tab's body; only the tabbed
    /// profiles place it in the tree.
    /// </summary>
    private readonly FxContentControl _tabContent = StockDetailAnalysisChrome.CreateAnalysisHost();
    private FxOverflowTabBar? _tabBar;
    /// <summary>
    /// Stays empty unless BuildStockTabs ran, so ResetTabs and Dispose simply loop over nothing for
    /// the other profiles.
    /// </summary>
    private SidebarTab[] _tabs = [];
    /// <summary>
    /// Starts as BadSecurity, so the first real assignment differs from it and propagates.
    /// </summary>
    private Security _security = Security.BadSecurity;
    private bool _disposed;

    /// <summary>
    /// Set by BuildDetailsWorkspace, which each profile calls at most once, and set to null by
    /// Dispose.
    /// </summary>
    internal GalvaRia.Workspace.DiyPage.DiyPage? DetailsWorkspace { get; private set; }

    public StockDetailSidebar(StockDetailProfile profile)
    {
        _profile = profile;
        BorderThickness = new Thickness(0);
        BorderExtension.SetBorderBrushKey(this, "Brush.Divider08");
        BorderExtension.SetBackgroundKey(this, "Brush.SurfaceSecondary");
        ClipToBounds = true;
        FxStackPanel header = new();
        // Built through Widget, so the header is owned and, if it accepts a security, joins the
        // receivers.
        header.Children.Add(Widget(WidgetKeys.SecurityHeader, new { Fields = "Summary", ShowHeaderColor = false, AutoSubscribe = false }));
        FxGrid grid = new() { RowDefinitions = new RowDefinitions("Auto,*") };
        grid.Children.Add(header);
        // Securities gets four tabs and Fund gets two; Index and Forex share the quote-and-history
        // body, and any other profile falls through to the plain details workspace.
        Control body = profile == StockDetailProfile.Securities ? BuildStockTabs() : profile == StockDetailProfile.Fund ? BuildStockTabs(fund: true) : profile == StockDetailProfile.Sector ? BuildSector() : profile == StockDetailProfile.DomesticIndex ? BuildDomesticIndex() : profile == StockDetailProfile.CommodityIndex ? BuildCommodityIndex() : profile == StockDetailProfile.Index || profile == StockDetailProfile.Forex ? BuildQuoteAndHistory() : BuildDetails();
        Grid.SetRow(body, 1); grid.Children.Add(body);
        Child = grid;
    }

    public Security security
    {
        get => _security;
        set
        {
            // Ignored after disposal; the equality check avoids pushing an unchanged security to
            // every receiver again.
            if (_disposed || _security == value) return;
            _security = value;
            foreach (ISecuritySettable receiver in _receivers) receiver.security = value;
            // The commodity index workspace is built without default security fallback and with
            // unlinked groups, so it gets the reference-navigation selection call instead.
            if (_profile == StockDetailProfile.CommodityIndex) DetailsWorkspace?.ApplyReferenceNavigationSecuritySelection(value);
            else DetailsWorkspace?.ApplySecuritySelection(value);
        }
    }

    private Control BuildStockTabs(bool fund = false)
    {
        // Every tab body is built here at once, so hidden tabs' widgets already exist and receive
        // security changes too.
        _tabs = fund
            ? [new SidebarTab("明细", BuildDetails()), new SidebarTab("持仓股", Constituents(true))]
            : [new SidebarTab("明细", BuildDetails()), new SidebarTab("资金", Widget(WidgetKeys.StockFunds)),
               new SidebarTab("财务", Widget(WidgetKeys.StockFinancial)), new SidebarTab("股性", Widget(WidgetKeys.StockCharacter))];
        // The bar holds only titles, and GetSelectedTab maps a title back to its SidebarTab, so
        // titles within one profile must be unique.
        _tabBar = StockDetailAnalysisChrome.CreateAnalysisTabs(_tabs.Select(tab => tab.Title).ToArray());
        _tabBar.IsOverflowEnabled = true;
        _tabBar.OverflowMenuUsesOverlayLayer = true;
        // Hooked up before the first ShowSelectedTab call; if the bar starts with no selection the
        // content stays null.
        _tabBar.SelectionChanged += (_, _) => ShowSelectedTab();
        ShowSelectedTab();
        FxGrid host = new() { RowDefinitions = new RowDefinitions("Auto,*") };
        FxGrid tabs = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        PanelExtension.SetBackgroundKey(tabs, "Brush.SurfaceSecondary");
        tabs.Children.Add(_tabBar);
        FxButton more = MenuIcon(IconKeys.CommonEllipsis, "当前栏目操作");
        more.Margin = new Thickness(0, 0, 8, 0);
        // The menu is rebuilt on each click so its items match the tab selected right now; with no
        // docked tab selected, only the reset entry is offered.
        more.Click += (_, _) =>
        {
            FxContextMenu menu = OverlayMenu();
            SidebarTab? selected = GetSelectedTab();
            if (selected is null)
                Add("恢复默认栏目", ResetTabs);
            else
            {
                Add("刷新", () => RefreshTab(selected));
                Add("拆出", () => DetachTab(selected));
                Add("移除", () => { selected.Removed = true; UpdateDockedTabs(); });
            }
            more.ContextMenu = menu;
            menu.Open(more);

            void Add(string title, Action action)
            {
                FxMenuItem item = new() { Header = title };
                item.Click += (_, _) => action();
                menu.Items.Add(item);
            }
        };
        Grid.SetColumn(more, 1); tabs.Children.Add(more);
        host.Children.Add(Divided(tabs));
        Grid.SetRow(_tabContent, 1); host.Children.Add(_tabContent);
        return host;
    }

    /// <summary>
    /// Only docked tabs match, so a detached or removed tab is never returned even if its title is
    /// still the bar's selected item.
    /// </summary>
    private SidebarTab? GetSelectedTab() => _tabs.FirstOrDefault(tab => tab.IsDocked && Equals(tab.Title, _tabBar?.SelectedItem));

    private void ShowSelectedTab() => _tabContent.Content = GetSelectedTab()?.Body;

    /// <summary>
    /// Rebuilds the bar from docked tabs, keeping the preferred title if it is still docked and
    /// otherwise clamping the old index. Example: docked 明细, 资金, 财务, 股性 with 财务 (index 2) removed
    /// gives three titles, so index min(2, 2) = 2 selects 股性.
    /// </summary>
    private void UpdateDockedTabs(string? preferredTitle = null)
    {
        if (_tabBar is null)
            return;
        // SelectedIndex is -1 when nothing is selected; clamping to 0 keeps the fallback index
        // valid.
        int selectedIndex = Math.Max(0, _tabBar.SelectedIndex);
        // Taken from the current selection before the items are replaced, so a caller without a
        // preference keeps the same tab when it is still docked.
        preferredTitle ??= _tabBar.SelectedItem as string;
        string[] titles = _tabs.Where(tab => tab.IsDocked).Select(tab => tab.Title).ToArray();
        _tabBar.ItemsSource = titles;
        _tabBar.SelectedItem = titles.Contains(preferredTitle)
            ? preferredTitle
            : titles.Length == 0 ? null : titles[Math.Min(selectedIndex, titles.Length - 1)];
        ShowSelectedTab();
    }

    /// <summary>
    /// Restores the workspace's default layout and reapplies a valid security to it. It then clears
    /// removals and closes detached windows, whose Closed handlers redock their tabs, and finally
    /// selects the first tab.
    /// </summary>
    internal void ResetTabs()
    {
        DetailsWorkspace?.ResetToDefaultLayout();
        if (Security.IsGood(_security)) DetailsWorkspace?.ApplySecuritySelection(_security);
        foreach (SidebarTab tab in _tabs)
        {
            tab.Removed = false;
            tab.Window?.Close();
        }

        UpdateDockedTabs(_tabs.FirstOrDefault()?.Title);
    }

    /// <summary>
    /// The first matching body type decides the refresh; a DiyPage restarts the data feed of every
    /// Widget in its visual tree.
    /// </summary>
    private void RefreshTab(SidebarTab tab)
    {
        if (tab.Body is GalvaRia.Workspace.DiyPage.DiyPage detailsPage)
        {
            foreach (Widget module in detailsPage.GetVisualDescendants().OfType<Widget>())
                module.RestartDataFeed();
            return;
        }
        if (tab.Body is IDiyPanelRefreshable refreshable)
        {
            refreshable.RefreshPanel();
            return;
        }
        if (tab.Body is StockRelatedPanel relatedPanel)
        {
            relatedPanel.Refresh();
            return;
        }
        if (tab.Body is StockConstituentsPanel constituents)
        {
            constituents.Refresh();
            return;
        }
        // Fallback for tabs whose body is a plain widget or contains owned widgets, such as the 资金
        // tab, whose body is itself a widget.
        foreach (Widget module in _owned.OfType<Widget>())
            if (tab.Body == module || tab.Body.IsVisualAncestorOf(module)) module.RestartDataFeed();
    }

    private void DetachTab(SidebarTab tab)
    {
        // Detaching needs a live sidebar, a docked tab and a Window as top level; otherwise it
        // does nothing.
        if (_disposed || !tab.IsDocked || TopLevel.GetTopLevel(this) is not Window owner)
            return;
        FxBorder host = new();
        // Width follows the sidebar, clamped to 280–520; a 600-wide sidebar gives 520 and a
        // 200-wide one gives 280.
        SidebarTabWindow window = new(tab.Title, host, Math.Clamp(Bounds.Width, 280, 520));
        // Set first so the tab stops counting as docked before the bar is rebuilt.
        tab.Window = window;
        window.Closed += (_, _) =>
        {
            // Unparents the body so it can go back into the shared tab host when the tab redocks.
            host.Child = null;
            // If tab.Window was already cleared or replaced, as in the failure path below, this
            // close must not touch the tab's state.
            if (!ReferenceEquals(tab.Window, window))
                return;
            tab.Window = null;
            // Prefers the tab's own title so the returning tab becomes selected again.
            if (!_disposed) UpdateDockedTabs(tab.Title);
        };
        try
        {
            // Rebuilding first moves the shared host off this body, since it is no longer docked;
            // only then is the body free to be parented by the window host.
            UpdateDockedTabs();
            host.Child = tab.Body;
            window.ShowDetachedModeless(owner);
        }
        catch (Exception ex)
        {
            // Clears tab.Window before closing so the Closed handler's reference check returns
            // early, then redocks the tab by hand.
            host.Child = null;
            tab.Window = null;
            window.Close();
            UpdateDockedTabs(tab.Title);
            LogHelper.Quote.LogError($"[StockDetailSidebar] 拆出栏目失败: {ex}");
        }
    }

    private Control Constituents(bool fund)
    {
        // The panel is owned and receives security changes.
        StockConstituentsPanel constituents = new(fund); _owned.Add(constituents); _receivers.Add(constituents); return constituents;
    }

    private Control BuildDetails()
    {
        // Derivatives-capable profiles use the futures bid/ask board instead of the stock one.
        string bookKey = _profile.IncludesDerivativesAnalysis ? WidgetKeys.FuturesBidAskBoard : WidgetKeys.StockBidAsk;
        DiyLayoutNode book = DiyLayoutNode.CreateContainer(bookKey, "盘口");
        DiyLayoutNode data = DiyLayoutNode.CreateContainer(WidgetKeys.StockKeyData, "关键数据");
        DiyLayoutNode trades = DiyLayoutNode.CreateContainer(WidgetKeys.TradingHistory, "成交明细");
        trades.Tabs[0].WidgetConfigJson = JsonHelper.SerializeObjectByModel(new { ShowHeader = true });
        DiyLayoutNode right = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, data, trades, 0.58);
        DiyLayoutNode layout = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, book, right, 0.36);
        // The order book and key data are always allowed for this layout even if the profile does
        // not list them; other keys defer to the profile.
        return BuildDetailsWorkspace(layout, key => key == bookKey || key == WidgetKeys.StockKeyData || _profile.SupportsWidget(key));
    }

    private Control BuildCommodityIndex()
    {
        DiyLayoutNode book = DiyLayoutNode.CreateContainer(WidgetKeys.FuturesBidAskBoard, "买卖盘");
        DiyLayoutNode trades = DiyLayoutNode.CreateContainer(WidgetKeys.TradingHistory, "成交明细");
        DiyLayoutNode orders = DiyLayoutNode.CreateContainer(WidgetKeys.FuturesMainInvest, "交易下单");
        DiyLayoutNode topAndTrades = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, book, trades, 0.73);
        DiyLayoutNode layout = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, topAndTrades, orders, 0.52);
        // Limited to exactly the three widgets placed in this layout.
        Control workspace = BuildDetailsWorkspace(layout, key => key == WidgetKeys.FuturesBidAskBoard || key == WidgetKeys.TradingHistory || key == WidgetKeys.FuturesMainInvest);
        Control fields = BuildIndexFields();
        ServiceLocator.GetService<IQuoteHeaderPreferences>().Attach(fields);
        FxGrid grid = new() { RowDefinitions = new RowDefinitions("Auto,*") };
        grid.Children.Add(fields);
        grid.Children.Add(DividedAtRow(workspace, 1));
        return grid;
    }

    private Control BuildDetailsWorkspace(DiyLayoutNode layout, Func<string, bool> canAddWidget)
    {
        // Named from the profile's StorageKey plus a suffix, so each profile's details page gets a
        // distinct name.
        DiyPageOptions options = DiyPageOptions.CreateContractPage($"{_profile.StorageKey}-sidebar-details");
        options.ShowPanelMenuButton = true;
        // Forces every panel header to 28 units, including the single row of a one-row header
        // grid.
        options.ConfigurePanelHeader = static (_, header) =>
        {
            header.Height = 28;
            if (header.Child is Grid headerGrid && headerGrid.RowDefinitions.Count == 1)
                headerGrid.RowDefinitions[0].Height = new GridLength(28);
        };
        options.EnableDoubleClickNavigateToContract = false;
        if (_profile == StockDetailProfile.CommodityIndex)
        {
            // Reference quote pages use private selection fields only; restored node metadata
            // must not subscribe these widgets back to the global current security.
            options.AllowDefaultSecurityFallback = false;
            options.FixedGroupName = string.Empty;
            // On load, every container's tabs are put in no group and unlinked from security and
            // time, whatever the saved metadata says.
            options.PrepareLoadedLayout = static root =>
            {
                foreach (DiyLayoutNode node in root.EnumerateContainers())
                    node.ApplyGroupSettingsToAllTabs(string.Empty, WidgetGroupType.Group, isLinkSecurity: false, isLinkTime: false);
            };
        }
        if (_profile == StockDetailProfile.DomesticIndex)
            options.ResolveWidgetControl = static (key, _) => key == WidgetKeys.StockKeyData ? new DomesticIndexKeyDataPanel() : null;
        options.CanAddWidget = canAddWidget;
        // Reject stale/manual layouts that can instantiate
        // widgets outside this profile's canonical detail set.
        options.ValidateLoadedLayout = root => root.EnumerateContainers()
            .SelectMany(node => node.Tabs)
            .All(tab => tab.WidgetKey is not null && options.CanAddWidget(tab.WidgetKey));
        DetailsWorkspace = ProductWorkspace.Create(options, layout);
        _owned.Add(DetailsWorkspace);
        return DetailsWorkspace;
    }

    private Control BuildQuoteAndHistory()
    {
        Control fields = BuildIndexFields();
        // Only Forex attaches quote header preferences; the plain Index profile does not.
        if (_profile == StockDetailProfile.Forex)
            ServiceLocator.GetService<IQuoteHeaderPreferences>().Attach(fields);
        DiyLayoutNode layout = DiyLayoutNode.CreateContainer(WidgetKeys.TradingHistory, "行情明细");
        Control workspace = BuildDetailsWorkspace(layout, key => key == WidgetKeys.TradingHistory);
        FxGrid grid = new() { RowDefinitions = new RowDefinitions("Auto,*") };
        grid.Children.Add(fields);
        grid.Children.Add(DividedAtRow(workspace, 1));
        return grid;
    }

    private Control BuildSector()
    {
        DiyLayoutNode summary = DiyLayoutNode.CreateContainer(WidgetKeys.FundsSummary, "资金分析");
        DiyLayoutNode constituents = DiyLayoutNode.CreateContainer(WidgetKeys.SectorConstituentGrid, "成分股");
        return BuildDetailsWorkspace(
            DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, summary, constituents, 0.18),
            _profile.SupportsWidget);
    }

    private Control BuildDomesticIndex()
    {
        DiyLayoutNode keyData = DiyLayoutNode.CreateContainer(WidgetKeys.StockKeyData, "关键数据");
        DiyLayoutNode calendar = DiyLayoutNode.CreateContainer(WidgetKeys.InvestmentCalendar, "投资日历");
        DiyLayoutNode events = DiyLayoutNode.CreateContainer(WidgetKeys.MarketEvents, "大盘异动");
        DiyLayoutNode bottom = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, calendar, events, 0.62);
        DiyLayoutNode layout = DiyLayoutNode.CreateSplitFromChildren(DiyLayoutNode.SplitDirection.Vertical, keyData, bottom, 0.28);
        return BuildDetailsWorkspace(layout, _profile.SupportsWidget);
    }

    private Control BuildIndexFields() => Widget(WidgetKeys.SecurityHeader, new { Fields = "Fields" });

    /// <summary>
    /// A config object is serialized to JSON for the widget; with none, the widget is created with
    /// just its key.
    /// </summary>
    private Control Widget(string key, object? config = null)
    {
        Control module = config is null ? ModuleHost.CreateWidget(key) : ModuleHost.CreateWidget(key, JsonHelper.SerializeObjectByModel(config)!);
        _owned.Add(module);
        if (module is ISecuritySettable receiver) _receivers.Add(receiver);
        return module;
    }

    private static FxButton MenuIcon(string icon, string title)
    {
        FxButton button = new()
        {
            Variant = GalvaRiaButtonVariant.Ghost, IconKey = icon, IconSize = 16,
            Width = 20, Height = 20, MinWidth = 20, MinHeight = 20,
            Padding = new Thickness(0), BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ThemeMetricExtension.SetCornerRadiusMetric(button, ComponentMetricKeys.RadiusXs);
        AutomationProperties.SetName(button, title);
        ToolTip.SetTip(button, title);
        return button;
    }

    private static FxContextMenu OverlayMenu()
    {
        // Aligned to the button's bottom right edge, so it opens leftward from the right-hand
        // button.
        FxContextMenu menu = new() { Variant = FxContextMenuVariant.Default, Placement = PlacementMode.BottomEdgeAlignedRight };
        menu.AttachedToLogicalTree += (_, _) =>
        {
            // 从面板内右侧按钮打开的菜单必须交给顶层叠加层，
            // 不能被右侧边界裁剪
            if (menu.Parent is Popup popup)
                popup.ShouldUseOverlayLayer = true;
        };
        return menu;
    }

    /// <summary>
    /// Adds a 1-unit divider line along the top edge only.
    /// </summary>
    private static Control Divided(Control content)
    {
        FxBorder border = new() { Child = content, BorderThickness = new Thickness(0, 1, 0, 0) };
        BorderExtension.SetBorderBrushKey(border, "Brush.Divider08");
        return border;
    }

    private static Control DividedAtRow(Control content, int row)
    {
        Control divided = Divided(content);
        Grid.SetRow(divided, row);
        return divided;
    }

    /// <summary>
    /// Releasing the control tree is the same as Dispose.
    /// </summary>
    public void ReleaseControlTree() => Dispose();

    public void Dispose()
    {
        // Idempotent; a second call returns at once.
        if (_disposed) return;
        _disposed = true;
        // Cleared so a later reset or selection can no longer reach the workspace.
        DetailsWorkspace = null;
        Child = null;
        _tabContent.Content = null;
        // 先关闭拆出窗口，再释放仍由侧栏拥有的控件。
        foreach (SidebarTab tab in _tabs) tab.Window?.Close();
        // Window Closed handlers run with _disposed already true, so they only unparent bodies and
        // skip rebuilding the tab bar.
        foreach (Control control in _owned) WidgetLifecycleDisposer.DisposeTree(control);
        _owned.Clear(); _receivers.Clear();
        _tabs = [];
    }

    /// <summary>
    /// Title and Body never change after construction, while Removed and Window track the docking
    /// state.
    /// </summary>
    private sealed record SidebarTab(string Title, Control Body)
    {
        public bool Removed { get; set; }
        public GalvaRiaWindow? Window { get; set; }
        /// <summary>
        /// Docked means neither removed by the user nor shown in a detached window.
        /// </summary>
        public bool IsDocked => !Removed && Window is null;
    }

    private sealed class SidebarTabWindow : GalvaRiaWindow
    {
        /// <summary>
        /// Height is fixed at 560, and closing the window disposes it.
        /// </summary>
        public SidebarTabWindow(string title, Control body, double width)
            : base(title, body, width, 560, closeMode: GalvaRiaWindowCloseMode.Dispose)
        {
        }

        // After the separated workspace has been closed once, remount a fresh
        // host. Reusing the previous singleton can retain a disconnected tree.
        protected override bool ReuseDetachedModelessWindow => false;
    }
}
