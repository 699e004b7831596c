/*
 * Hosts a list of settings tabs, with an overflow-capable tab bar above and a content area below.
 * Choosing a tab, either through SelectTab or by clicking the bar, builds fresh content with the
 * tab's CreateContent and places it in the content host, wrapped in a scroll viewer unless that is
 * turned off or the content scrolls itself. _selectedTabKey records the shown tab.
 * _isSyncingTabSelection stops the bar's SelectionChanged from calling SelectTab again while code
 * sets SelectedItem. The constructor snapshots the tabs, fixes the layout flags, builds the bar
 * and root, and then force-selects the first tab.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Shell
{
    /// <summary>
    /// 设置 tab 容器，使用 FxOverflowTabBar 页签栏。
    /// </summary>
    public sealed class SettingsTabbedSectionControl : UserControl
    {
        /// <summary>
        /// The grid uses three rows: the 34 px tab bar, a 5 px gap, and the star-sized body.
        /// </summary>
        private const double TabBarHeight = 34;
        private const double BodyTopGap = 5;
        private const double TabBarHorizontalPadding = 12;
        /// <summary>
        /// The scroll viewer sits 2 px from the right edge, and its 10 px right padding keeps
        /// content clear of the vertical scroll bar.
        /// </summary>
        private const double ScrollBarEdgeGap = 2.0;
        private const double ScrollBarClearance = 10.0;
        /// <summary>
        /// Applied only when the tab list contains ChartBase or QuoteBase. The width is used only
        /// when overflow is off, while the negative left margin applies in both cases.
        /// </summary>
        private const double CompactTopTabWidth = 200;
        private const double CompactTopTabMarginLeft = -16;

        private readonly IReadOnlyList<SettingsContentTab> _tabs;
        private readonly FxOverflowTabBar _tabBar;
        private readonly FxContentControl _contentHost;
        private readonly bool _wrapContentInScrollViewer;
        private readonly bool _hideTabBarWhenSingleTab;
        private readonly bool _useCompactTopTabLayout;
        /// <summary>
        /// True only while SelectTab assigns the bar's SelectedItem, so the selection handler
        /// ignores that programmatic change.
        /// </summary>
        private bool _isSyncingTabSelection;
        /// <summary>
        /// Null until the constructor's first SelectTab. Compared ordinally against
        /// SettingsContentTab.Key to detect a repeat selection.
        /// </summary>
        private string? _selectedTabKey;

        /// <summary>初始化 SettingsTabbedSectionControl 的新实例。</summary>
        public SettingsTabbedSectionControl(
            IEnumerable<SettingsContentTab> tabs,
            bool wrapContentInScrollViewer = true,
            bool showTabBarWhenSingleTab = false)
        {
            _contentHost = new FxContentControl
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
            };
            // A null tabs argument throws ArgumentNullException, and an empty sequence throws
            // ArgumentException.
            ArgumentNullException.ThrowIfNull(tabs);
            // ToArray enumerates the sequence once, so later changes to the caller's collection do
            // not reach the tab bar or the lookups.
            _tabs = tabs.ToArray();
            if (_tabs.Count == 0)
            {
                throw new ArgumentException("至少需要一个设置页签。", nameof(tabs));
            }

            _wrapContentInScrollViewer = wrapContentInScrollViewer;
            _useCompactTopTabLayout = _tabs.Any(tab => tab.Id is SettingsContentTabId.ChartBase or SettingsContentTabId.QuoteBase);
            // The bar is hidden only for exactly one tab when the caller did not ask to show it.
            // It is still created and subscribed, just never added to the layout.
            _hideTabBarWhenSingleTab = _tabs.Count == 1 && !showTabBarWhenSingleTab;
            _tabBar = CreateTabBar();
            _tabBar.SelectionChanged += OnTabBarSelectionChanged;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            Content = BuildRoot();
            // forceReload guarantees the first tab's content is built during construction.
            SelectTab(_tabs[0].Id, forceReload: true);
        }

        /// <summary>当前已选中的页签键。</summary>
        public string? SelectedTabKey => _selectedTabKey;

        /// <summary>
        /// 按页签键选中页签，并替换正文区域内容。
        /// </summary>
        /// <param name="tabKey">页签键。</param>
        /// <param name="forceReload">即使当前已选中也强制重新加载正文。</param>
        public bool SelectTab(string tabKey, bool forceReload = false)
        {
            // The name is matched case-insensitively, so "chartbase" selects ChartBase. An
            // unparsable string returns false and changes nothing.
            if (!Enum.TryParse<SettingsContentTabId>(tabKey, ignoreCase: true, out var tabId))
            {
                return false;
            }

            return SelectTab(tabId, forceReload);
        }

        /// <summary>
        /// 按页签标识选中页签，并替换正文区域内容。
        /// </summary>
        /// <param name="tabId">页签标识。</param>
        /// <param name="forceReload">即使当前已选中也强制重新加载正文。</param>
        public bool SelectTab(SettingsContentTabId tabId, bool forceReload = false)
        {
            // An identifier that is valid but not present in this control's tabs returns false
            // without touching the current selection.
            var tab = _tabs.FirstOrDefault(item => item.Id == tabId);
            if (tab is null)
            {
                return false;
            }

            // Reselecting the shown tab returns true without rebuilding, unless forceReload is
            // set.
            if (!forceReload && string.Equals(_selectedTabKey, tab.Key, StringComparison.Ordinal))
            {
                return true;
            }

            _selectedTabKey = tab.Key;
            // Set inside try/finally so the flag is always cleared, even if assigning SelectedItem
            // throws.
            _isSyncingTabSelection = true;
            try
            {
                _tabBar.SelectedItem = tab;
            }
            finally
            {
                _isSyncingTabSelection = false;
            }

            // Each selection creates new content and replaces the previous content entirely, so
            // per-tab UI state is not kept between switches.
            _contentHost.Content = CreateContentHost(tab.CreateContent());
            return true;
        }

        /// <summary>
        /// 构建根容器，背景使用 Brush.SurfaceTertiary，圆角使用 RadiusMd。
        /// </summary>
        private Control BuildRoot()
        {
            var root = new FxBorder
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true,
            };
            root.SetBackgroundKey("Brush.SurfaceTertiary");
            root.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);

            var grid = new FxGrid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            // In single-tab mode the grid has one star row holding only the content host, with no
            // tab bar and no gap.
            if (_hideTabBarWhenSingleTab)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
                Grid.SetRow(_contentHost, 0);
                grid.Children.Add(_contentHost);
                root.Child = grid;
                return root;
            }

            grid.RowDefinitions.Add(new RowDefinition(TabBarHeight, GridUnitType.Pixel));
            grid.RowDefinitions.Add(new RowDefinition(BodyTopGap, GridUnitType.Pixel));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));

            var tabBarContainer = BuildTabBar();
            Grid.SetRow(tabBarContainer, 0);
            grid.Children.Add(tabBarContainer);

            Grid.SetRow(_contentHost, 2);
            grid.Children.Add(_contentHost);

            root.Child = grid;
            return root;
        }

        /// <summary>
        /// 构建 34px 页签区，使用 FxOverflowTabBar 并在两侧保留间距。
        /// </summary>
        private Control BuildTabBar()
        {
            var container = new FxBorder
            {
                Height = TabBarHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Padding = new Thickness(TabBarHorizontalPadding, 0, TabBarHorizontalPadding, 0),
                Child = _tabBar,
            };
            return container;
        }

        /// <summary>
        /// 创建横向页签栏，关闭分割线。
        /// </summary>
        private FxOverflowTabBar CreateTabBar()
        {
            // With more than four tabs the bar turns on overflow and aligns left; with four or
            // fewer it is centred without overflow.
            var shouldEnableOverflow = _tabs.Count > 4;
            var tabBar = new FxOverflowTabBar
            {
                Variant = FxOverflowTabBarVariant.PageNavigation,
                ItemsSource = _tabs,
                DisplayMemberPath = nameof(SettingsContentTab.Title),
                HorizontalAlignment = shouldEnableOverflow ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsOverflowEnabled = shouldEnableOverflow,
                ShowSeparators = false
            };

            if (_useCompactTopTabLayout)
            {
                if (!shouldEnableOverflow)
                {
                    tabBar.Width = CompactTopTabWidth;
                    tabBar.MinWidth = CompactTopTabWidth;
                }

                tabBar.Margin = new Thickness(CompactTopTabMarginLeft, 0, 0, 0);
            }

            return tabBar;
        }

        private void OnTabBarSelectionChanged(object? sender, EventArgs e)
        {
            // Returns early during programmatic syncing and when the selected item is not a tab,
            // for example a null selection.
            if (_isSyncingTabSelection || _tabBar.SelectedItem is not SettingsContentTab tab)
            {
                return;
            }

            // The user path calls SelectTab without forceReload, so clicking the tab already shown
            // does not rebuild its content.
            SelectTab(tab.Id);
        }

        /// <summary>
        /// 将页签正文包装到 ScrollViewer。
        /// </summary>
        private Control CreateContentHost(Control content)
        {
            // Content is returned unwrapped when wrapping is disabled or when it implements
            // ISettingsOwnScrollableContent, which avoids nesting scroll viewers.
            if (!_wrapContentInScrollViewer || content is ISettingsOwnScrollableContent)
            {
                return content;
            }

            // Horizontal scrolling is disabled so content is laid out to the viewport width.
            // Vertical scrolling appears only when the content is taller.
            var scrollViewer = new FxScrollViewer
            {
                Content = content,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                ShowScrollBarsOnPointerOver = false,
                Margin = new Thickness(0, 0, ScrollBarEdgeGap, 0),
                Padding = new Thickness(0, 0, ScrollBarClearance, 0),
            };
            scrollViewer.SetBackgroundKey("Brush.Transparent");
            var host = new FxBorder
            {
                Child = scrollViewer,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ClipToBounds = true
            };
            host.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            host.SetBackgroundKey("Brush.Transparent");
            return host;
        }
    }
}
