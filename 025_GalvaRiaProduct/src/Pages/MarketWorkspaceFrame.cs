/*
 * Builds a market workspace view: a tab bar docked on top of a content host that shows one control
 * per tab. Choosing a tab, by code through SelectTab or by clicking the bar, resolves the tab
 * through MarketWorkspaceModel. It then builds that tab's content once, from SlotFactory or an
 * empty-state placeholder, caches it by tab id and puts it into the host. A tab with a dropdown
 * opens a popup of extension items whose chosen title is then drawn inside that tab. Theme
 * resources may be passed in or created here, and only self-created ones are disposed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.UI;
using GalvaRia.Product.Shell;
using GalvaRia.Product.Shell.Navigation;

namespace GalvaRia.Product.Pages
{
    internal sealed class MarketWorkspaceFrame : UserControl, IDisposable
    {
        private const double TabBarHeight = 33d;
        /// <summary>
        /// One control per tab id, compared ordinally; each is built on the first visit and reused
        /// afterwards, so a tab keeps its state across switches until Dispose clears the cache.
        /// </summary>
        private readonly Dictionary<string, Control> _contentCache = new(StringComparer.Ordinal);
        private readonly ContentControl _contentHost = new();
        private readonly MarketWorkspaceThemeResources _themeResources;
        /// <summary>
        /// True only when the constructor created the resources itself, so Dispose never disposes
        /// resources that a caller passed in.
        /// </summary>
        private readonly bool _ownsThemeResources;
        private FxOverflowTabBar? _navigation;
        /// <summary>
        /// Set from a tab that FindTab resolved, or from the "market.stock" fallback in the
        /// constructor.
        /// </summary>
        private string _selectedTabId;
        /// <summary>
        /// Text drawn inside the dropdown tab and marked as selected in its menu; a menu pick
        /// replaces it.
        /// </summary>
        private string _extensionTitle = "扩展";
        /// <summary>
        /// Only the most recently opened popup is kept; each dropdown click that opens a menu
        /// builds a new popup and overwrites this.
        /// </summary>
        private FxPopup? _extensionMenu;

        public event EventHandler<MarketWorkspaceTab>? SelectedTabChanged;
        public event EventHandler<string>? ExtensionSelected;
        public event EventHandler? ResetDetailLayoutRequested;

        public Func<MarketWorkspaceSlot, MarketWorkspaceTab, Control?>? SlotFactory { get; }
        public string SelectedTabId => _selectedTabId;
        /// <summary>
        /// Reads the host's laid-out bounds, so it is 0 until a layout pass has run.
        /// </summary>
        internal double ContentTop => _contentHost.Bounds.Top;

        public MarketWorkspaceFrame(
            string? initialTabId = null,
            Func<MarketWorkspaceSlot, MarketWorkspaceTab, Control?>? slotFactory = null,
            MarketWorkspaceThemeResources? themeResources = null,
            bool deferInitialContent = false)
        {
            _ownsThemeResources = themeResources is null;
            _themeResources = themeResources ?? new MarketWorkspaceThemeResources();
            SlotFactory = slotFactory;
            // A null or unknown initial id falls back to "market.stock".
            _selectedTabId = MarketWorkspaceModel.FindTab(initialTabId)?.Id ?? "market.stock";

            FxDockPanel root = new FxDockPanel
            {
                LastChildFill = true,
                Background = _themeResources.WorkspaceCanvasBrush
            };
            // CreateTabBar also sets _navigation, so it must run before SelectTab for the bar's
            // selection to follow the chosen tab.
            Control tabBar = CreateTabBar();
            _themeResources.Refreshed += OnThemeResourcesRefreshed;
            DockPanel.SetDock(tabBar, Dock.Top);
            root.Children.Add(tabBar);
            // Added last so that LastChildFill gives the content host all space below the tab bar.
            root.Children.Add(_contentHost);
            Content = root;
            // Closes any open popup when the frame leaves the visual tree, so the popup does not
            // stay open without the frame.
            DetachedFromVisualTree += delegate { CloseExtensionMenu(); };
            // With deferral, the host stays empty until the caller calls SelectTab; either way no
            // SelectedTabChanged is raised during construction.
            if (!deferInitialContent)
            {
                SelectTab(_selectedTabId, raise: false);
            }
        }

        public void Dispose()
        {
            CloseExtensionMenu();
            _extensionMenu = null;
            _contentHost.Content = null;
            // Cached tab controls are only dropped here, not disposed.
            _contentCache.Clear();
            _themeResources.Refreshed -= OnThemeResourcesRefreshed;
            if (_ownsThemeResources)
            {
                _themeResources.Dispose();
            }
        }

        /// <summary>
        /// An id that FindTab cannot resolve is ignored with no event. Selecting the current tab
        /// again still reassigns the content and, if raise is true, raises SelectedTabChanged
        /// again.
        /// </summary>
        public void SelectTab(string? tabId, bool raise = true)
        {
            MarketWorkspaceTab? tab = MarketWorkspaceModel.FindTab(tabId);
            if (tab is null)
            {
                return;
            }
            CloseExtensionMenu();

            _selectedTabId = tab.Id;
            if (_navigation is not null)
            {
                _navigation.SelectedItem = tab;
            }
            if (!_contentCache.TryGetValue(tab.Id, out Control? content))
            {
                // Three-column tabs get the DetailWorkspace slot; all others go through
                // BuildFullPage and its special cases.
                content = tab.UsesThreeColumnLayout
                    ? BuildThreeColumn(tab)
                    : BuildFullPage(tab);
                _contentCache.Add(tab.Id, content);
            }
            _contentHost.Content = content;
            if (raise)
            {
                SelectedTabChanged?.Invoke(this, tab);
            }
        }

        private Control CreateTabBar()
        {
            FxOverflowTabBar tabs = new FxOverflowTabBar
            {
                Variant = FxOverflowTabBarVariant.ModuleTertiaryNavigation,
                ItemsSource = MarketWorkspaceModel.Tabs,
                DisplayMemberPath = nameof(MarketWorkspaceTab.NavigationTitle),
                SelectedItem = MarketWorkspaceModel.FindTab(_selectedTabId),
                ShowSeparators = false,
                BorderBrushKey = "Brush.Transparent",
                UseActiveBackground = false,
                UseHoverBackground = false,
                ActiveIndicatorBrushKey = "Brush.BrandPrimary",
                ForegroundBrushKey = "Brush.TextSecondary",
                HoverForegroundBrushKey = "Brush.Gray10",
                ActiveForegroundBrushKey = "Brush.TextPrimary",
                ActiveHoverForegroundBrushKey = "Brush.Gray10"
            };
            // Writes one metric value into the bar's own resource dictionary, under a key built
            // from the component name and property name, so the values apply to this bar only.
            void setMetric(string property, string value) => tabs.Resources[FxComponentThemeTokens.MetricKey("avalonia.navigation.modulePrimaryTabBar", property)] = value;
            setMetric("FontWeight", FontWeightKeys.Normal);
            setMetric("ActiveFontWeight", FontWeightKeys.Normal);
            setMetric("Width", ComponentMetricKeys.PaddingNone);
            setMetric("Padding.X", ComponentMetricKeys.PaddingNone);
            setMetric("Padding.Y", "5.5");
            setMetric("Radius.Medium", ComponentMetricKeys.PaddingNone);
            setMetric("ItemGap", "32");
            setMetric("ContentMargin.Left", "12");
            setMetric("ContentMargin.Right", "16");
            setMetric("ContentMargin.Top", ComponentMetricKeys.PaddingNone);
            setMetric("ContentMargin.Bottom", ComponentMetricKeys.PaddingNone);
            tabs.TypographyComponentKey = "avalonia.navigation.modulePrimaryTabBar";
            MarketNavigationTabs.ConfigureTypography(
                tabs,
                "avalonia.navigation.modulePrimaryTabBar",
                FontKeys.Normal,
                LineHeightKeys.Height20,
                null,
                28d,
                true,
                0d);
            ConfigureExtensionContent(tabs);
            // For a plain tab a click just selects it. A dropdown tab toggles its menu: a second
            // click while the menu is open only closes it.
            tabs.ItemInvoked += delegate
            {
                if (tabs.SelectedItem is not MarketWorkspaceTab item)
                {
                    return;
                }
                if (!item.HasDropdown)
                {
                    SelectTab(item.Id);
                    return;
                }

                if (_extensionMenu is { IsOpen: true })
                {
                    CloseExtensionMenu();
                    return;
                }

                // SelectTab closes any earlier popup before the new one is built and stored.
                SelectTab(item.Id);
                // Falls back to the whole bar when the bar reports no anchor for the selected
                // item.
                Control anchor = tabs.SelectedItemAnchor ?? tabs;
                FxContextMenuSurface menuSurface = new FxContextMenuSurface(FxContextMenuVariant.Default);
                StackPanel items = menuSurface.ItemsPanel;
                FxPopup menu = new FxPopup
                {
                    Child = menuSurface,
                    PlacementTarget = anchor,
                    Placement = PlacementMode.BottomEdgeAlignedLeft,
                    IsLightDismissEnabled = true,
                    ShouldUseOverlayLayer = false,
                    OverlayInputPassThroughElement = anchor
                };
                _extensionMenu = menu;
                menu.Opened += (_, _) =>
                {
                    SetExtensionArrow(tabs, true);
                    // Focusing the first entry on open lets the arrow-key handler below start from
                    // a focused item.
                    items.Children.FirstOrDefault()?.Focus(NavigationMethod.Unspecified);
                };
                menu.Closed += (_, _) => SetExtensionArrow(tabs, false);

                void addItem(string title, bool isSelected, Action navigate)
                {
                    FxContextMenuItem entry = new FxContextMenuItem(FxContextMenuVariant.Default)
                    {
                        Text = title,
                        IsSelected = isSelected,
                        CheckPlacement = FxContextMenuCheckPlacement.Trailing
                    };
                    entry.Clicked += delegate
                    {
                        // The popup closes before the entry's action runs.
                        menu.IsOpen = false;
                        navigate();
                    };
                    items.Children.Add(entry);
                }

                foreach (string title in MarketWorkspaceModel.ExtensionItems)
                {
                    // The entry matching the current extension title is shown as selected.
                    addItem(title, title == _extensionTitle, () =>
                    {
                        _extensionTitle = title;
                        // The factory captured the old title, so it has to be replaced for the tab
                        // to show the new one.
                        ConfigureExtensionContent(tabs);
                        ExtensionSelected?.Invoke(this, title);
                    });
                }
                // The custom market entry is added only when the frame is hosted in an
                // AiShellWindow, and it navigates through that window.
                TopLevel? extensionTopLevel = TopLevel.GetTopLevel(this);
                AiShellWindow? shell = extensionTopLevel as AiShellWindow;
                if (shell is not null)
                {
                    AiMarketNavItem custom = AiNavCatalog.CustomMarketItem;
                    addItem(custom.Title, false, () => shell.NavigateMarketItem(custom.Id));
                }
                items.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        menu.IsOpen = false;
                        anchor.Focus();
                        e.Handled = true;
                        return;
                    }
                    if (e.Key is Key.Down or Key.Up)
                    {
                        // If no entry has focus, FindIndex gives -1.
                        int current = items.Children.ToList().FindIndex(child => child.IsKeyboardFocusWithin);
                        // Adding Count-1 steps back one place without going negative, and the
                        // modulo wraps. With 3 entries: Down from 2 gives (2+1)%3=0, Up from 0
                        // gives (0+2)%3=2. With no focus, Down gives 0 and Up gives (-1+2)%3=1.
                        int next = (current + (e.Key == Key.Down ? 1 : items.Children.Count - 1)) % items.Children.Count;
                        items.Children[next].Focus(NavigationMethod.Unspecified);
                        e.Handled = true;
                    }
                };
                // All handlers and entries are attached before opening, so Opened runs with the
                // list filled.
                menu.IsOpen = true;
            };

            // The bar's right-click menu has a single entry that only raises
            // ResetDetailLayoutRequested; the listener decides what to reset.
            FxContextMenu contextMenu = new FxContextMenu { Variant = FxContextMenuVariant.Default };
            FxMenuItem reset = new FxMenuItem { Header = "恢复默认布局" };
            reset.Click += delegate { ResetDetailLayoutRequested?.Invoke(this, EventArgs.Empty); };
            contextMenu.Items.Add(reset);
            tabs.ContextMenu = contextMenu;
            _navigation = tabs;
            // MinHeight keeps the bar at least TabBarHeight tall even when its content is shorter.
            FxBorder border = new FxBorder { MinHeight = TabBarHeight, Child = tabs };
            BorderExtension.SetBackgroundKey(border, "Brush.SurfaceSecondary");
            return border;
        }

        private void CloseExtensionMenu()
        {
            if (_extensionMenu is not null)
            {
                _extensionMenu.IsOpen = false;
            }
        }

        /// <summary>
        /// Copies the title into a local when called, so the factory shows that title until it is
        /// called again.
        /// </summary>
        private void ConfigureExtensionContent(FxOverflowTabBar tabs)
        {
            string title = _extensionTitle;
            tabs.ItemContentFactory = item =>
            {
                // Returns null for every tab without a dropdown, so only dropdown tabs get this
                // custom content.
                if (item is not MarketWorkspaceTab tab || !tab.HasDropdown)
                {
                    return null;
                }
                FxTextBlock text = new FxTextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
                TextBlockExtension.SetFontSizeKey(text, FontKeys.Normal);
                // Once attached, the text binds to the foreground of its nearest Border ancestor,
                // so it changes with the hover and active foreground the tab bar applies.
                text.AttachedToVisualTree += delegate
                {
                    Border? host = text.GetVisualAncestors().OfType<Border>().FirstOrDefault();
                    if (host is not null)
                    {
                        text.Bind(Avalonia.Controls.TextBlock.ForegroundProperty, Avalonia.AvaloniaObjectExtensions.GetObservable(host, Avalonia.Controls.Documents.TextElement.ForegroundProperty));
                    }
                };
                FxStackPanel content = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
                content.Children.Add(text);
                // SetExtensionArrow finds this icon by name.
                content.Children.Add(new GalvaRiaIcon
                {
                    Name = "MarketExtensionArrow",
                    IconKey = IconKeys.FillCaretDown,
                    FillColorKey = "Brush.IconSecondary",
                    Width = 12d,
                    Height = 12d,
                    VerticalAlignment = VerticalAlignment.Center
                });
                return content;
            };
        }

        /// <summary>
        /// Searches the bar's whole visual tree and flips every icon with this name between caret
        /// up (menu open) and caret down.
        /// </summary>
        private static void SetExtensionArrow(Control tabs, bool open)
        {
            foreach (GalvaRiaIcon icon in tabs.GetVisualDescendants().OfType<GalvaRiaIcon>().Where(i => i.Name == "MarketExtensionArrow"))
            {
                icon.IconKey = open ? IconKeys.FillCaretUp : IconKeys.FillCaretDown;
            }
        }

        /// <summary>
        /// Sets the bar's selected item again from _selectedTabId after the theme resources
        /// refresh.
        /// </summary>
        private void OnThemeResourcesRefreshed(object? sender, EventArgs e)
        {
            if (_navigation is not null)
            {
                _navigation.SelectedItem = MarketWorkspaceModel.FindTab(_selectedTabId);
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins: watchlist, embedded discovery, pages
        /// that are returned as they are, a two-child DockPanel led by a tab bar, and finally a
        /// generic one-tab category layout.
        /// </summary>
        private Control BuildFullPage(MarketWorkspaceTab tab)
        {
            Control content = SlotFactory?.Invoke(MarketWorkspaceSlot.TabContent, tab)
                ?? CreatePlaceholder(tab.Title);
            if (tab.Id == "market.watchlist")
            {
                return BuildWatchlist(content);
            }
            if (MarketWorkspaceModel.UsesEmbeddedDiscoveryPage(tab.Id)
                && content is DiscoveryNewsPage discovery)
            {
                // The discovery page builds its market layout; if that places a
                // MarketCategoryLayout as its content, the layout gets the category brush.
                Control marketDiscovery = discovery.UseMarketLayout();
                if (discovery.Content is MarketCategoryLayout marketContent)
                {
                    marketContent.SetBackgroundBrush(_themeResources.CategoryPlaceholderBrush);
                }
                return marketDiscovery;
            }
            if (content is HushenjingListsPage or MarketListsPage or MarketPage
                || tab.Id == "market.extended")
            {
                return content;
            }

            // Matches content of exactly two children whose first child is a tab bar, and moves
            // those two children into a category layout.
            if (content is DockPanel { Children.Count: 2 } dock
                && dock.Children.FirstOrDefault() is FxOverflowTabBar tabs)
            {
                Control original = dock.Children[1];
                // Clearing removes both children from the old panel so they can be placed in the
                // new layout.
                dock.Children.Clear();
                ConfigureSecondaryTabs(tabs);
                return new MarketCategoryLayout(
                    tab.Title,
                    tabs,
                    original,
                    null,
                    _themeResources.CategoryPlaceholderBrush,
                    null);
            }

            // Tabs without their own section bar get a one-item bar titled with the tab title.
            FxOverflowTabBar sectionTabs = new FxOverflowTabBar
            {
                ItemsSource = new[] { tab.Title },
                SelectedIndex = 0
            };
            ConfigureSecondaryTabs(sectionTabs);
            return new MarketCategoryLayout(
                tab.Title,
                sectionTabs,
                content,
                null,
                _themeResources.CategoryPlaceholderBrush,
                null);
        }

        /// <summary>
        /// Applies the same secondary tab styling used for the section tab bars in this class.
        /// </summary>
        internal static void ConfigureSecondaryTabs(FxOverflowTabBar tabs)
        {
            MarketNavigationTabs.ConfigureHushenjingSection(tabs, false);
        }

        private Control BuildWatchlist(Control content)
        {
            // Reshapes the page only when it is a Grid whose first child is a Border holding a
            // DockPanel that starts with a FavoritePage; any other shape is returned as it is.
            if (content is not Grid { Children.Count: > 0 } grid
                || grid.Children.FirstOrDefault() is not Border { Child: DockPanel { Children.Count: > 0 } dock }
                || dock.Children.FirstOrDefault() is not FavoritePage favorite)
            {
                return content;
            }
            // The group navigation is taken from the favorite page and docked above the grid.
            Control groupNavigation = favorite.TakeGroupNavigation();
            FxDockPanel root = new FxDockPanel();
            DockPanel.SetDock(groupNavigation, Dock.Top);
            root.Children.Add(groupNavigation);
            // The grid becomes the last child and fills the rest, with an 8/4/8/8 margin below the
            // group navigation.
            content.Margin = new Avalonia.Thickness(8d, 4d, 8d, 8d);
            root.Children.Add(content);
            return root;
        }

        /// <summary>
        /// Uses the DetailWorkspace slot, or a fixed placeholder when there is no factory or it
        /// returns null.
        /// </summary>
        private Control BuildThreeColumn(MarketWorkspaceTab tab)
        {
            return SlotFactory?.Invoke(MarketWorkspaceSlot.DetailWorkspace, tab)
                ?? CreatePlaceholder("个股详情");
        }

        /// <summary>
        /// Builds an empty-state panel whose text puts the given title inside fixed leading text.
        /// </summary>
        private static Control CreatePlaceholder(string title) => new GalvaRiaEmptyStatePanel("暂无" + title + "数据");
    }
}
