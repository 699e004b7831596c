/*
 * Turns a DIY portal page's tab control into a fixed-height, horizontally scrollable header strip
 * with one shared content host, and manages which page's content is visible. Apply finds the
 * page's FxTabControl, adds a bottom divider and styles the add-tab host. On its first run it
 * swaps in a scrollable template that carries the add-tab host inside the strip, and attaches a
 * PortalContentCoordinator. Tab items get a header-only template and sizing rules, both now and
 * when they are added later. The coordinator puts the selected item's DataContext control into the
 * host and raises it above the previous page once any tracked browser reports readiness. On
 * timeout or error it shows a fallback instead, and two ConditionalWeakTables keep per-control
 * state without holding the controls alive.
 */
using GalvaRia.UI;
using GalvaRia.Workspace.DiyPage;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.CompositeControl;

namespace GalvaRia.Product
{
    /// <summary>
    /// 门户 DIY 页面 tab 条定位校准
    /// </summary>
    static class PortalPageTabStrip
    {
        /// <summary>
        /// 页签条目高度。
        /// </summary>
        private const double PageTabHeight = 31;
        /// <summary>
        /// Horizontal padding applied to each Border header in ApplyToHeader; there is no vertical
        /// padding because the header height is fixed at PageTabHeight.
        /// </summary>
        private const double PageTabPaddingX = 12;
        /// <summary>
        /// Apply looks for this name among the parent panel's children, so repeated Apply calls add
        /// the divider only once.
        /// </summary>
        private const string BottomBorderName = "PortalPageTabStripBottomBorder";
        /// <summary>
        /// Serves as an "already styled" marker, so ApplyAddTabButtonBorder sets sizes and brushes
        /// at most once per host.
        /// </summary>
        private const string StyledAddTabHostClass = "ai-portal-page-add-tab-host";
        /// <summary>
        /// Also serves as a once-only flag: the template replacement and the coordinator attachment
        /// only happen while the tab control lacks this class.
        /// </summary>
        private const string ScrollableTabControlClass = "ai-portal-scrollable-tabs";
        /// <summary>
        /// Name of the content Grid in the scrollable template; the coordinator finds it through
        /// the template name scope or by searching visual descendants.
        /// </summary>
        private const string StableContentHostName = "PART_PortalPageContentHost";
        /// <summary>
        /// Filled by TrackEmptyPageBrowser and read by the coordinator to get a browser's readiness
        /// task and its fallback factory; keys are held weakly.
        /// </summary>
        private static readonly ConditionalWeakTable<GalvaRiaBrowserView, BrowserLoadState> BrowserLoadStates = new();
        /// <summary>
        /// Gives each tab control exactly one coordinator, kept for as long as the tab control
        /// lives.
        /// </summary>
        private static readonly ConditionalWeakTable<FxTabControl, PortalContentCoordinator> ContentCoordinators = new();

        internal static void TrackEmptyPageBrowser(GalvaRiaBrowserView browser, Func<Control> createFallback)
        {
            // ConditionalWeakTable.Add throws if the browser is already a key, so a given browser
            // can be registered only once.
            BrowserLoadStates.Add(browser, new BrowserLoadState(browser, createFallback));
        }

        /// <summary>
        /// Generic fallback used by ShowFailure when the failed page has no tracked browser: the
        /// message is centred on the secondary surface colour.
        /// </summary>
        private static Control CreateContentFallback(string message)
        {
            var text = new FxTextBlock
            {
                Text = message,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            text.SetForegroundKey("Brush.TextTertiary");
            // A dynamic resource binding makes the background follow theme switches, unlike the
            // snapshot brushes read from Themes.Brushes elsewhere.
            return new Border
            {
                Child = text,
                [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.SurfaceSecondary")
            };
        }

        /// <summary>
        /// 页面区按库级标签条协议定位。
        /// </summary>
        /// <param name="page">DIY page。</param>
        public static void Apply(DiyPage page)
        {
            ArgumentNullException.ThrowIfNull(page);
            // Returns quietly when the page content is not a control or contains no FxTabControl;
            // the content itself is used when it is already the tab control.
            if (page.Content is not Control content) return;
            FxTabControl tabControl = content as FxTabControl ?? content.GetLogicalDescendants().OfType<FxTabControl>().FirstOrDefault();
            if (tabControl == null) return;

            EnsureStripBottomBorder(tabControl);
            // The add-tab host is the first Border with a Button child in the tab control's parent
            // panel. After the first Apply it has moved into the template strip, so later calls
            // get null here.
            Border? addTabHost = tabControl.Parent is Panel tabHost ? tabHost.Children.OfType<Border>().FirstOrDefault(border => border.Child is Button) : null;
            if (addTabHost != null) ApplyAddTabButtonBorder(addTabHost);

            if (!tabControl.Classes.Contains(ScrollableTabControlClass))
            {
                tabControl.Classes.Add(ScrollableTabControlClass);
                // A control can have only one parent, so the host is detached from the page panel
                // before the template adds it to the strip. Its alignment and margin are reset for
                // its place after the last tab.
                if (addTabHost != null)
                {
                    ((Panel)addTabHost.Parent!).Children.Remove(addTabHost);
                    addTabHost.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                    addTabHost.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                    addTabHost.Margin = new Thickness(0);
                }
                // The template captures this single Border instance, and every instantiation of
                // the template re-parents it into the new strip.
                tabControl.Template = CreateScrollableTabTemplate(addTabHost);
                // No page transition is set; visible content is switched by the coordinator's
                // Z-order swap instead.
                tabControl.PageTransition = null;
                ContentCoordinators.Add(tabControl, new PortalContentCoordinator(tabControl));
            }

            // The callback writes pageTabBar token brushes into the tab control's own Resources,
            // which take precedence over inherited values. It then reapplies the strip background,
            // because that brush is a snapshot rather than a dynamic binding.
            tabControl.BindThemeTokens(() =>
            {
                tabControl.Resources[FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "background")] = Themes.Brushes["Brush.SurfaceTertiary"];
                tabControl.Resources[FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "foreground")] = Themes.Brushes["Brush.TextTertiary"];
                tabControl.Resources[FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "hoverBackground")] = Themes.Brushes["Brush.SurfaceQuaternary2"];
                tabControl.Resources[FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "hoverForeground")] = Themes.Brushes["Brush.TextPrimary"];
                tabControl.Resources[FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "activeBackground")] = Themes.Brushes["Brush.SurfaceQuaternary2"];
                tabControl.Resources[FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "activeForeground")] = Themes.Brushes["Brush.TextPrimary"];
                tabControl.Resources[FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "border")] = Themes.Brushes["Brush.Border12"];
                tabControl.Resources[FxComponentThemeTokens.BrushKey("avalonia.navigation.tabs", "activeBackground")] = Themes.Brushes["Brush.Transparent"];
                ApplyStripBackground(tabControl);
            }, new[] { "Brush.SurfaceTertiary", "Brush.TextTertiary", "Brush.SurfaceQuaternary2", "Brush.TextPrimary", "Brush.Border12" });

            // Existing items are styled right away. Each handler is removed before it is added, so
            // calling Apply again never leaves a double subscription.
            foreach (object item in tabControl.Items) ApplyToTabItem(item);
            tabControl.Items.CollectionChanged -= OnItemsChanged;
            tabControl.Items.CollectionChanged += OnItemsChanged;
            tabControl.TemplateApplied -= OnTabControlTemplateApplied;
            tabControl.TemplateApplied += OnTabControlTemplateApplied;
            // Applied now in case the template is already live, and again from
            // OnTabControlTemplateApplied once a new visual tree exists.
            ApplyStripBackground(tabControl);

            tabControl.SelectionChanged -= OnTabSelectionChanged;
            tabControl.SelectionChanged += OnTabSelectionChanged;
        }

        /// <summary>
        /// 构建 DIY 页面标签的标准右键菜单项。
        /// </summary>
        /// <param name="context">页面标签菜单上下文。</param>
        internal static void BuildPageTabMenu(DiyPageTabMenuContext context)
        {
            // Rename is always present but disabled for the template selector; "save as template"
            // appears only for real pages; a divider and an error-coloured Close item follow.
            ArgumentNullException.ThrowIfNull(context);
            var menu = context.Menu;
            AnchorMenuToTab(menu);
            menu.MinWidth = 128;
            var rename = CreatePageTabMenuItem(
                "重命名",
                IconKeys.CommonEdit,
                "Brush.TextPrimary",
                "Brush.IconSecondary",
                context.Rename);
            rename.IsEnabled = !context.IsTemplateSelector;
            menu.Items.Add(rename);
            if (!context.IsTemplateSelector)
            {
                var saveTemplate = new FxMenuItem { Header = "另存为模板" };
                saveTemplate.Click += (_, _) => context.SaveAsTemplate();
                menu.Items.Add(saveTemplate);
            }
            var separator = new Separator();
            separator.SetBackgroundKey("Brush.Divider12");
            menu.Items.Add(separator);
            menu.Items.Add(CreatePageTabMenuItem(
                "关闭",
                IconKeys.CommonClose,
                "Brush.StatusError100",
                "Brush.StatusError100",
                context.Close));
        }

        /// <summary>
        /// 页面标签右键菜单只挂到当前标签条目，不能冒出到上一级标签/布局菜单。
        /// </summary>
        internal static void AnchorMenuToTab(FxContextMenu menu)
        {
            // The menu is re-anchored to the nearest Border among the target's logical ancestors,
            // falling back to the target itself; a menu whose target is not a Control is left
            // alone.
            if (menu.PlacementTarget is Control target)
            {
                menu.PlacementTarget = target.GetLogicalAncestors().OfType<Border>().FirstOrDefault() ?? target;
            }
        }

        private static FxMenuItem CreatePageTabMenuItem(
            string header,
            string iconKey,
            string foregroundKey,
            string iconForegroundKey,
            Action action)
        {
            // Shared shape for icon menu items: a 14×14 icon coloured by its own brush key, a text
            // colour key, and a click that runs the given action.
            var item = new FxMenuItem
            {
                Header = header,
                Icon = new GalvaRiaIcon { IconKey = iconKey, Width = 14, Height = 14, FillColorKey = iconForegroundKey }
            };
            item.SetForegroundKey(foregroundKey);
            item.Click += (_, _) => action();
            return item;
        }

        private static void OnTabSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Only TabItem selections are handled. The scroll is posted at Background priority so
            // it runs after the new selection has been laid out.
            if (sender is not FxTabControl tabControl || tabControl.SelectedItem is not TabItem selected) return;
            Dispatcher.UIThread.Post(() =>
            {
                // Skips the work when the selection has changed again before the posted callback
                // runs.
                if (!ReferenceEquals(tabControl.SelectedItem, selected)) return;
                // selectedIndex holds the last TabItem in Items, or null when the list is empty or
                // its last entry is not a TabItem.
                var selectedIndex = tabControl.Items.Count > 0 && tabControl.Items[tabControl.Items.Count - 1] is TabItem lastTab ? lastTab : null;
                // When the last tab is selected and the strip ends with the add-tab Border, the
                // strip scrolls fully right so the add button is visible as well.
                if (ReferenceEquals(selectedIndex, selected))
                {
                    var scroller = tabControl.GetVisualDescendants().OfType<FxScrollViewer>().FirstOrDefault();
                    if (scroller?.Content is StackPanel strip && strip.Children.LastOrDefault() is Border)
                    {
                        // UpdateLayout first, so that Extent reflects the current tabs. For
                        // example, an extent of 900 and a viewport of 600 give an offset of 300;
                        // an extent smaller than the viewport gives 0 through Math.Max.
                        tabControl.UpdateLayout();
                        scroller.Offset = new Vector(Math.Max(0, scroller.Extent.Width - scroller.Viewport.Width), 0);
                        return;
                    }
                }
                // Any other tab scrolls only as far as needed to make that tab visible.
                selected.BringIntoView();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Width becomes automatic with no minimum and a 180 cap. The checks write a property only
        /// when its value differs, to avoid needless invalidation.
        /// </summary>
        private static void ApplyAdaptiveTabWidths(TabItem tabItem)
        {
            if (!double.IsNaN(tabItem.Width)) tabItem.Width = double.NaN;
            if (tabItem.MinWidth > 0) tabItem.MinWidth = 0;
            if (tabItem.MaxWidth != 180) tabItem.MaxWidth = 180;
        }

        private static void ApplyAddTabButtonBorder(Border addHost)
        {
            if (addHost.Classes.Contains(StyledAddTabHostClass)) return;
            addHost.Classes.Add(StyledAddTabHostClass);
            // A 32-wide host at tab height, with the same border thickness and brush tokens as the
            // tab bar, so it reads as one more tab slot.
            addHost.Width = 32;
            addHost.Height = PageTabHeight;
            addHost.CornerRadius = new CornerRadius(0);
            addHost.SetBackgroundKey("Brush.SurfaceTertiary");
            addHost.SetBorderThicknessMetric(FxComponentThemeTokens.MetricKey("avalonia.navigation.pageTabBar", "BorderThickness"));
            addHost.SetBorderBrushKey(FxComponentThemeTokens.BrushKey("avalonia.navigation.pageTabBar", "border"));
        }

        /// <summary>
        /// Builds a DockPanel with the scrolling tab strip docked on top and the content Grid
        /// filling the rest. There is no content presenter, so page content reaches the Grid only
        /// through the coordinator.
        /// </summary>
        private static FuncControlTemplate<TabControl> CreateScrollableTabTemplate(Border? addHost) => new((_, scope) =>
        {
            // The same add-host Border is reused by every instantiation, so it is first removed
            // from the strip of any earlier instantiation.
            if (addHost?.Parent is Panel existingParent) existingParent.Children.Remove(addHost);
            var itemsPresenter = new ItemsPresenter
            {
                Name = "PART_ItemsPresenter",
                Height = PageTabHeight,
                [!ItemsPresenter.ItemsPanelProperty] = new Avalonia.Data.TemplateBinding(ItemsControl.ItemsPanelProperty)
            };
            // Registered under the standard part name so the TabControl can use it and
            // OnTabControlTemplateApplied can find it by name.
            scope.Register("PART_ItemsPresenter", itemsPresenter);
            var strip = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 0 };
            strip.Children.Add(itemsPresenter);
            if (addHost != null) strip.Children.Add(addHost);
            // The scrollbar stays hidden; scrolling happens through the wheel handler below and
            // through programmatic offsets.
            var scroller = new FxScrollViewer
            {
                Content = strip,
                Height = PageTabHeight,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
            scroller.PointerWheelChanged += (_, e) =>
            {
                // Does nothing when all tabs fit in the viewport.
                if (scroller.Extent.Width <= scroller.Viewport.Width) return;
                // A horizontal delta wins when present, otherwise the vertical wheel is used. Each
                // unit moves 40 px: from offset 100, Delta.Y = 1 gives 60, clamped to the range 0
                // to Extent − Viewport.
                double delta = Math.Abs(e.Delta.X) > 0 ? e.Delta.X : e.Delta.Y;
                scroller.Offset = new Vector(Math.Clamp(scroller.Offset.X - delta * 40, 0, scroller.Extent.Width - scroller.Viewport.Width), 0);
                // Marked handled so enclosing scroll viewers do not also scroll the page.
                e.Handled = true;
            };
            DockPanel.SetDock(scroller, Avalonia.Controls.Dock.Top);
            // Pages stack inside this Grid while one is being revealed, and ClipToBounds keeps
            // them from drawing outside the content area.
            var host = new Grid
            {
                Name = StableContentHostName,
                Margin = new Thickness(0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
                ClipToBounds = true,
                [!Panel.BackgroundProperty] = new DynamicResourceExtension("Brush.SurfaceSecondary")
            };
            // Registered so that the coordinator's OnTemplateApplied can pick up this Grid from
            // the name scope.
            scope.Register(StableContentHostName, host);
            var dock = new DockPanel { LastChildFill = true };
            dock.Children.Add(scroller);
            dock.Children.Add(host);
            return new Border
            {
                [!Border.BackgroundProperty] = new Avalonia.Data.TemplateBinding(TemplatedControl.BackgroundProperty),
                [!Border.BorderBrushProperty] = new Avalonia.Data.TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!Border.BorderThicknessProperty] = new Avalonia.Data.TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [!Border.CornerRadiusProperty] = new Avalonia.Data.TemplateBinding(TemplatedControl.CornerRadiusProperty),
                Child = dock
            };
        });

        /// <summary>
        /// Keeps one native header alive and shows exactly one selected content host.
        /// </summary>
        private sealed class PortalContentCoordinator
        {
            private readonly FxTabControl _tabs;
            /// <summary>
            /// Optional readiness override. When it is null, the tracked browser's Ready task is
            /// used, and Apply never passes one.
            /// </summary>
            private readonly Func<Control, Task>? _readiness;
            private readonly TimeSpan _timeout;
            private Grid? _host;
            /// <summary>
            /// The page currently on top in the host. A page still being revealed sits under it at
            /// ZIndex 0 until the swap.
            /// </summary>
            private Control? _displayed;
            /// <summary>
            /// Token of the in-flight reveal; a newer selection cancels it so that a stale reveal
            /// cannot raise an older page.
            /// </summary>
            private CancellationTokenSource? _pending;
            /// <summary>
            /// Coalesces bursts of selection, item and attach events into a single ShowSelectedPage
            /// run.
            /// </summary>
            private bool _selectionQueued;

            internal PortalContentCoordinator(
                FxTabControl tabs,
                Func<Control, Task>? readiness = null,
                TimeSpan? timeout = null)
            {
                _tabs = tabs;
                _readiness = readiness;
                _timeout = timeout ?? TimeSpan.FromSeconds(10);
                _tabs.TemplateApplied += OnTemplateApplied;
                _tabs.SelectionChanged += OnSelectionChanged;
                _tabs.Items.CollectionChanged += OnItemsChangedForContent;
                _tabs.DetachedFromVisualTree += OnDetached;
                _tabs.AttachedToVisualTree += OnAttached;
                // Queues an initial pass because a selection may already exist before any event
                // fires.
                QueueSelection();
            }

            private void OnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
            {
                CancelPending();
                // A new template brings a new host Grid. The old host's children are cleared so
                // the page controls can be re-parented, and _displayed is reset so the next pass
                // starts fresh.
                _host?.Children.Clear();
                _host = e.NameScope.Find<Grid>(StableContentHostName);
                _displayed = null;
                QueueSelection();
            }

            private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => QueueSelection();
            private void OnItemsChangedForContent(object? sender, NotifyCollectionChangedEventArgs e) => QueueSelection();
            private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e) => QueueSelection();

            private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
            {
                // On detach, any reveal is cancelled and the host is emptied; OnAttached queues a
                // rebuild when the control returns.
                CancelPending();
                _host?.Children.Clear();
                _displayed = null;
            }

            private void QueueSelection()
            {
                if (_selectionQueued) return;
                _selectionQueued = true;
                Dispatcher.UIThread.Post(() =>
                {
                    // The flag is cleared before showing, so events raised while showing can queue
                    // another pass.
                    _selectionQueued = false;
                    ShowSelectedPage();
                }, DispatcherPriority.Background);
            }

            private void ShowSelectedPage()
            {
                // If TemplateApplied has not supplied the host, it is found by name among the
                // visual descendants.
                _host ??= _tabs.GetVisualDescendants().OfType<Grid>().FirstOrDefault(static grid => grid.Name == StableContentHostName);
                if (_host == null || !_tabs.IsAttachedToVisualTree()) return;

                // The page is the selected TabItem's DataContext when that is a Control. Anything
                // else is treated as no selection and empties the host.
                var selected = (_tabs.SelectedItem as TabItem)?.DataContext as Control;
                CancelPending();
                if (selected == null)
                {
                    _host.Children.Clear();
                    _displayed = null;
                    return;
                }
                // The page is already on top, so the method only drops leftovers, such as a page
                // from a cancelled switch.
                if (ReferenceEquals(selected, _displayed))
                {
                    foreach (var child in _host.Children.ToArray())
                    {
                        if (!ReferenceEquals(child, selected)) _host.Children.Remove(child);
                    }
                    return;
                }

                // Only the current page and the target are kept. The target goes in at ZIndex 0
                // under the current page, which stays visible while the target loads and lays out.
                foreach (var child in _host.Children.ToArray())
                {
                    if (!ReferenceEquals(child, _displayed) && !ReferenceEquals(child, selected))
                        _host.Children.Remove(child);
                }
                if (!_host.Children.Contains(selected)) _host.Children.Add(selected);
                selected.ZIndex = 0;
                if (_displayed != null) _displayed.ZIndex = 1;

                // The reveal runs without being awaited; all of its exceptions are handled inside
                // RevealWhenReadyAsync.
                var cancellation = new CancellationTokenSource();
                _pending = cancellation;
                _ = RevealWhenReadyAsync(selected, cancellation);
            }

            private async Task RevealWhenReadyAsync(Control target, CancellationTokenSource cancellation)
            {
                try
                {
                    var host = _host;
                    if (host == null) return;
                    host.UpdateLayout();
                    // Only browsers registered through TrackEmptyPageBrowser count, and the first
                    // one found in the page's visual tree is used.
                    var browser = target.GetVisualDescendants().OfType<GalvaRiaBrowserView>().FirstOrDefault(candidate => BrowserLoadStates.TryGetValue(candidate, out _));
                    BrowserLoadState? state = browser != null && BrowserLoadStates.TryGetValue(browser, out BrowserLoadState? value) ? value : null;
                    // Priority is the override delegate first, then the browser's Ready task. With
                    // neither, the page is revealed straight after layout.
                    Task? readiness = _readiness?.Invoke(target) ?? state?.Ready;
                    // WaitAsync throws TimeoutException after _timeout, which defaults to 10
                    // seconds, and OperationCanceledException when a newer selection cancels.
                    if (readiness != null) await readiness.WaitAsync(_timeout, cancellation.Token);
                    cancellation.Token.ThrowIfCancellationRequested();

                    // Commit routing/layout while the old Z order is still active,
                    // then change Z order outside the update cycle.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        host.UpdateLayout();
                        browser?.SynchronizeNativeHostLayout();
                    }, DispatcherPriority.Render);
                    // With a browser present, the method yields once more at Background priority
                    // after the native host sync and before swapping Z order.
                    if (browser != null) await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                    cancellation.Token.ThrowIfCancellationRequested();
                    // Commits only if the template has not replaced the host in the meantime and
                    // the control is still attached.
                    if (ReferenceEquals(host, _host) && _tabs.IsAttachedToVisualTree())
                    {
                        target.ZIndex = 1;
                        // The previous page leaves the host only after the target has been raised,
                        // so there is no frame without content.
                        if (_displayed != null && !ReferenceEquals(_displayed, target)) host.Children.Remove(_displayed);
                        _displayed = target;
                        browser?.SynchronizeNativeHostLayout();
                    }
                }
                catch (OperationCanceledException) { }
                catch (TimeoutException) { ShowFailure(target, cancellation, "页面加载超时，请切换页面后重试"); }
                catch (Exception exception)
                {
                    // Other failures log only the exception message and then show the generic
                    // load-failed fallback.
                    GalvaRia.Logging.LogHelper.Quote.LogError($"PortalPageTabStrip: page reveal failed: {exception.Message}");
                    ShowFailure(target, cancellation, "页面加载失败，请切换页面后重试");
                }
                finally
                {
                    // A newer reveal may already own _pending, so the field is cleared only when
                    // it still points to this token; the token itself is always disposed here.
                    if (ReferenceEquals(_pending, cancellation)) _pending = null;
                    cancellation.Dispose();
                }
            }

            private void ShowFailure(Control target, CancellationTokenSource cancellation, string message)
            {
                // Does nothing for a stale or cancelled reveal, or when the target is no longer in
                // the host.
                if (!ReferenceEquals(_pending, cancellation) || cancellation.IsCancellationRequested || _host == null || !_host.Children.Contains(target)) return;
                var browser = target.GetVisualDescendants().OfType<GalvaRiaBrowserView>()
                                   .FirstOrDefault(candidate => BrowserLoadStates.TryGetValue(candidate, out _));
                // A tracked browser supplies its own fallback control; otherwise the generic
                // message control is built.
                Control fallback = browser != null && BrowserLoadStates.TryGetValue(browser, out var state)
                                   ? state.CreateFallback()
                                   : CreateContentFallback(message);
                _host.Children.Remove(target);
                _host.Children.Add(fallback);
                fallback.ZIndex = 1;
                if (_displayed != null) _host.Children.Remove(_displayed);
                // The fallback becomes the displayed page, so reselecting the tab later adds the
                // real page again and reveals it over the fallback.
                _displayed = fallback;
            }

            private void CancelPending()
            {
                // Only cancels; disposing belongs to the finally block of the reveal that owns the
                // token.
                _pending?.Cancel();
                _pending = null;
            }
        }

        /// <summary>
        /// Ready completes on the first DocumentReady raised while the browser is attached.
        /// Detaching swaps in a fresh, incomplete source, so the next reveal waits for a new
        /// DocumentReady.
        /// </summary>
        private sealed class BrowserLoadState
        {
            internal Func<Control> CreateFallback { get; }
            internal Task Ready => _ready.Task;
            private TaskCompletionSource<bool> _ready = NewCompletion();

            internal BrowserLoadState(GalvaRiaBrowserView browser, Func<Control> createFallback)
            {
                CreateFallback = createFallback;
                browser.DocumentReady += (_, _) =>
                {
                    if (browser.IsAttachedToVisualTree()) _ready.TrySetResult(true);
                };
                browser.DetachedFromVisualTree += (_, _) => _ready = NewCompletion();
            }

            /// <summary>
            /// Continuations run asynchronously, so a reveal awaiting Ready does not resume inline
            /// inside the DocumentReady handler.
            /// </summary>
            private static TaskCompletionSource<bool> NewCompletion() =>
                new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// The tab item template shows only the header. With no content presenter, the item's
        /// content appears only where the coordinator places it, and the selected pipe part exists
        /// but stays hidden.
        /// </summary>
        private static readonly FuncControlTemplate<TabItem> HeaderOnlyTabTemplate = new((_, scope) =>
        {
            var header = new ContentPresenter
            {
                Name = "PART_HeaderPresenter",
                [!ContentPresenter.ContentProperty] = new Avalonia.Data.TemplateBinding(HeaderedContentControl.HeaderProperty),
                [!ContentPresenter.ContentTemplateProperty] = new Avalonia.Data.TemplateBinding(HeaderedContentControl.HeaderTemplateProperty),
                [!Layoutable.HorizontalAlignmentProperty] = new Avalonia.Data.TemplateBinding(ContentControl.HorizontalContentAlignmentProperty),
                [!Layoutable.VerticalAlignmentProperty] = new Avalonia.Data.TemplateBinding(ContentControl.VerticalContentAlignmentProperty)
            };
            scope.Register("PART_HeaderPresenter", header);
            var selectedPipe = new Border { Name = "PART_SelectedPipe", IsVisible = false };
            scope.Register("PART_SelectedPipe", selectedPipe);
            var layout = new Panel();
            layout.Children.Add(header);
            layout.Children.Add(selectedPipe);
            var root = new Border
            {
                Child = layout,
                Name = "PART_LayoutRoot",
                [!Border.BackgroundProperty] = new Avalonia.Data.TemplateBinding(TemplatedControl.BackgroundProperty),
                [!Border.BorderBrushProperty] = new Avalonia.Data.TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!Border.BorderThicknessProperty] = new Avalonia.Data.TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [!Border.CornerRadiusProperty] = new Avalonia.Data.TemplateBinding(TemplatedControl.CornerRadiusProperty),
                [!Decorator.PaddingProperty] = new Avalonia.Data.TemplateBinding(TemplatedControl.PaddingProperty)
            };
            scope.Register("PART_LayoutRoot", root);
            return root;
        });

        private static void ApplyStripBackground(FxTabControl tabControl)
        {
            // Resets the margin of the first ItemsPresenter, then paints the panel that holds the
            // TabItems with the tertiary surface brush.
            var stripHost = tabControl.GetVisualDescendants().OfType<ItemsPresenter>().FirstOrDefault();
            ApplyStripHostGeometry(stripHost);
            var panel = tabControl.GetVisualDescendants().OfType<Panel>()
                                  .FirstOrDefault(panel => panel.Children.OfType<TabItem>().Any());
            if (panel != null) panel.Background = Themes.Brushes["Brush.SurfaceTertiary"];
        }

        private static void OnTabControlTemplateApplied(object? sender, TemplateAppliedEventArgs e)
        {
            if (sender is FxTabControl tabControl)
            {
                // Finds the presenter through the new name scope by its part name, then repeats
                // the descendant-based styling.
                ApplyStripHostGeometry(e.NameScope.Find<ItemsPresenter>("PART_ItemsPresenter"));
                ApplyStripBackground(tabControl);
            }
        }

        private static void ApplyStripHostGeometry(ItemsPresenter? stripHost)
        {
            if (stripHost != null) stripHost.Margin = new Thickness(0);
        }

        private static void EnsureStripBottomBorder(FxTabControl tabControl)
        {
            // Adds nothing unless the tab control sits in a Panel that has no divider yet.
            if (tabControl.Parent is not Panel host || host.Children.OfType<Border>().Any(border => border.Name == BottomBorderName)) return;
            // An overlay as tall as the strip with a 1 px bottom line. ZIndex 1 draws it above the
            // strip, and it ignores hit testing, so clicks pass through to the tabs.
            var bottomBorder = new FxBorder
            {
                Name = BottomBorderName,
                Height = PageTabHeight,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                BorderThickness = new Thickness(0, 0, 0, 1),
                IsHitTestVisible = false,
                ZIndex = 1
            };
            bottomBorder.SetBorderBrushKey("Brush.Divider08");
            host.Children.Add(bottomBorder);
        }

        private static void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only added items are styled; a Reset or Remove event carries no new items and does
            // nothing.
            foreach (object item in e.NewItems ?? Array.Empty<object>()) ApplyToTabItem(item);
        }

        private static void ApplyToTabItem(object? item)
        {
            // Non-TabItem entries are ignored. The property-changed handler is re-subscribed
            // idempotently so a replaced Header gets restyled.
            if (item is not TabItem tabItem) return;
            ApplyAdaptiveTabWidths(tabItem);
            tabItem.Template = HeaderOnlyTabTemplate;
            tabItem.BorderThickness = new Thickness(0);
            tabItem.CornerRadius = new CornerRadius(0);
            tabItem.PropertyChanged -= OnTabItemPropertyChanged;
            tabItem.PropertyChanged += OnTabItemPropertyChanged;
            ApplyToHeader(tabItem);
        }

        private static void OnTabItemPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (sender is TabItem tabItem && e.Property == HeaderedContentControl.HeaderProperty) ApplyToHeader(tabItem);
        }

        private static void ApplyToHeader(TabItem tabItem)
        {
            // Only Border headers are adjusted. Tooltips on their text blocks are cleared, and
            // FxButtons in a Grid child are forced to 16×16 with 2 px column spacing.
            if (tabItem.Header is not Border header) return;
            header.Height = PageTabHeight;
            header.Padding = new Thickness(PageTabPaddingX, 0);
            header.CornerRadius = new CornerRadius(0);
            foreach (var label in header.GetLogicalDescendants().OfType<TextBlock>()) ToolTip.SetTip(label, null);
            if (header.Child is Grid grid)
            {
                grid.ColumnSpacing = 2;
                foreach (var button in grid.Children.OfType<FxButton>())
                {
                    button.Width = 16;
                    button.Height = 16;
                    button.MinWidth = 16;
                    button.MinHeight = 16;
                }
            }
        }

    }
}
