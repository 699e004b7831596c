/*
 * Builds and refreshes the workspace tab strip in the window's title row, and the popup menu for
 * tabs that do not fit. RefreshWorkspaceTabs lays out the strip. It can place a conversation tab
 * or label first, then asks _workspaceTabs.Layout which tabs fit and places them. Tab views are
 * cached per key in _workspaceTabViews, so repeated refreshes reuse controls. Closing a tab
 * through CloseTabAndRestoreFocus sets _restoreWorkspaceTabFocus, and the next refresh uses that
 * flag to move keyboard focus. OpenTabMenu shows overflow and recently closed tabs in a separate
 * borderless window that closes when it loses activation or the main window moves.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.UI;
using GalvaRia.Product.Shell.Navigation;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow
{
    /// <summary>
    /// Returns the frame for one workspace tab, reusing the cached view for tab.Key when there is
    /// one. A reused view is resized on every call, but its title and automation text are rewritten
    /// only when the tab differs, and its colours only when the active state flips. When
    /// allowActive is false, no tab is drawn as selected.
    /// </summary>
    private Control CreateTabItem(AiWorkspaceTab tab, double width,bool allowActive = true)
    {
        var title = DisplayTitle(tab);
        var active = allowActive && _workspaceTabs.ActiveKey == tab.Key;
        // The home tab has no close button, so its whole width goes to the body.
        var canClose = tab.Key != "home";
        var closeWidth = canClose ? TabCloseWidth : 0d;
        if (_workspaceTabViews.TryGetValue(tab.Key, out var reusable))
        {
            reusable.Frame.Width = width;
            ArrangeWorkspaceTabContent(reusable.Content, reusable.Text, width - closeWidth);
            // A fresh frame shows the close button only after PointerEntered. A reused frame sets
            // it from the current pointer state, so a tab rebuilt under the cursor keeps its close
            // button.
            reusable.Close.IsVisible = canClose && reusable.Frame.IsPointerOver;
            if (reusable.Tab != tab)
            {
                reusable.Text.Text = title;
                AutomationProperties.SetName(reusable.Body, title);
                ToolTip.SetTip(reusable.Body, title);
                AutomationProperties.SetName(reusable.Close, $"关闭 {title}");
            }
            if (reusable.Active != active)
            {
                // Index 1 is the selection border that TabFrame inserts between the hover layer
                // (0) and the content (2).
                if (reusable.Frame.Child is Panel framePanel && framePanel.Children[1] is Border selection)
                    selection.IsVisible = active;
                reusable.Text.BindForegroundBrush(active ? "Brush.TextPrimary" : "Brush.TextSecondary");
                reusable.Close.IconFillColorKey = active ? "Brush.IconPrimary" : "Brush.IconSecondary";
                // Plugin and backtest tabs store a null Icon. Their glyph strokes follow the text
                // foreground, so rebinding the text colour above already recolours them.
                if (reusable.Icon is not null)
                    reusable.Icon.FillColorKey = active ? "Brush.IconPrimary" : "Brush.IconSecondary";
            }
            // Updates the cache only when something changed, so the next comparison uses the
            // latest tab and active state.
            if (reusable.Tab != tab || reusable.Active != active)
                _workspaceTabViews[tab.Key] = reusable with { Tab = tab, Active = active };
            return reusable.Frame;
        }
        var content = TabContent(TabIcon(tab.Key), title, out var text, out var icon, active);
        // Tabs for rail plugins and for the backtest page swap the standard icon for a stroked
        // glyph, taken from the plugin's own glyph or the more-menu path data.
        if (tab.Key == "more.backtest" || _railPluginGlyphs.ContainsKey(tab.Key))
        {
            if (content is Grid grid && icon is not null)
            {
                // The standard icon is dropped and icon set to null, so later active-state changes
                // do not try to recolour a control that is no longer in the tree.
                grid.Children.Remove(icon); icon = null;
                var pluginIcon = _railPluginGlyphs.TryGetValue(tab.Key, out var glyph)
                    ? CreateRailPluginGlyph(glyph, TabIconSize)
                    : CreateNavMenuStrokeGlyph(MoreMenuIconPaths(tab.Key));
                pluginIcon.Width = pluginIcon.Height = TabIconSize;
                pluginIcon.VerticalAlignment = VerticalAlignment.Center;
                pluginIcon.IsHitTestVisible = false;
                var brush = text;
                // Each Path stroke is bound to the title's Foreground, so the glyph takes the same
                // primary or secondary text brush as the title.
                foreach (var shape in pluginIcon.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>())
                    shape.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, brush.GetObservable(Avalonia.Controls.TextBlock.ForegroundProperty));
                // Inserted first so it lands in the grid's Auto column 0, where the removed icon
                // was.
                grid.Children.Insert(0, pluginIcon);
            }
        }
        // Star column for the body, plus a pixel column exactly as wide as the close button (0 for
        // home), so the button can never overlap the title.
        var panel = new FxGrid { ColumnDefinitions = new ColumnDefinitions { new ColumnDefinition(1, GridUnitType.Star), new ColumnDefinition(closeWidth, GridUnitType.Pixel) } };
        var button = new FxButton { Variant = GalvaRiaButtonVariant.Ghost, Content = content,Padding=new(8,0),Height=28,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Left };
        AutomationProperties.SetName(button, title);
        ToolTip.SetTip(button, title);
        button.Click += (_, _) =>
        {
            // The tab is looked up again by key at click time, because the captured tab may be
            // outdated or already closed; a missing tab makes the click do nothing.
            var activeTab = _workspaceTabs.Tabs.FirstOrDefault(item => item.Key == tab.Key);
            if (activeTab is not null) ActivateWorkspaceTab(activeTab);
        };
        panel.Children.Add(button);
        var close = new FxButton { Variant=GalvaRiaButtonVariant.TextPrimary,IconKey=IconKeys.CommonClose,IconSize=12,Width=TabCloseWidth,Height=TabCloseWidth,IsVisible=false,Padding=new(0),IsIconHighlightEnabled = false,IconFillColorKey=active?"Brush.IconPrimary":"Brush.IconSecondary",HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center };
        AutomationProperties.SetName(close, $"关闭 {title}");
        ToolTip.SetTip(close, "关闭");
        close.Click += (_, _) =>
        {
            var activeTab = _workspaceTabs.Tabs.FirstOrDefault(item => item.Key == tab.Key);
            if (activeTab is not null) CloseTabAndRestoreFocus(activeTab);
        };
        Grid.SetColumn(close, 1); panel.Children.Add(close);
        ConfigureTabButton(button); ConfigureTabButton(close);
        var frame = TabFrame(panel, width, active); var view = new WorkspaceTabView(tab, active, frame, content, button, close, text, icon);
        ArrangeWorkspaceTabContent(content, text, width - closeWidth);
        // Hovering shows the close button only for closable tabs; leaving always hides it.
        frame.PointerEntered += (_, _) => close.IsVisible = canClose;
        frame.PointerExited += (_, _) => close.IsVisible = false;
        // The close button is left out of the Tab order, and keyboard users close a tab with
        // Delete on its body instead.
        close.IsTabStop = false;
        button.KeyDown += (_, e) =>
        {
            // Delete is ignored on the home tab and while history is not interactive; the event
            // stays unhandled in those cases.
            if (e.Key != Key.Delete || tab.Key == "home" || !HistoryInteractive) return;
            var activeTab = _workspaceTabs.Tabs.FirstOrDefault(item => item.Key == tab.Key);
            if (activeTab is null) return;
            CloseTabAndRestoreFocus(activeTab);
            e.Handled = true;
        };
        _workspaceTabViews[tab.Key] = view;
        return frame;
    }

    /// <summary>
    /// Sizes the content to the body width minus the icon, and hides the title when the remaining
    /// width is less than the close width plus one normal font size. The strip then shows only the
    /// icon instead of a sliver of ellipsis.
    /// </summary>
    private static void ArrangeWorkspaceTabContent(Control content, FxTextBlock text, double bodyWidth)
    {
        var textWidth = bodyWidth - TabIconSize;
        content.Width = textWidth;
        text.IsVisible = textWidth >= TabCloseWidth + Themes.Fonts[FontKeys.Normal];
    }

    /// <summary>
    /// Sets the focus-restore flag before closing, so the RefreshWorkspaceTabs call below moves
    /// focus to the new active tab or the menu button.
    /// </summary>
    private void CloseTabAndRestoreFocus(AiWorkspaceTab tab)
    {
        if (!HistoryInteractive) return;
        _restoreWorkspaceTabFocus = true;
        CloseWorkspaceTab(tab);
        RefreshWorkspaceTabs();
    }

    /// <summary>
    /// The conversation tab is cached as a (title, frame, content) tuple and reused only while the
    /// title is unchanged; a new title builds a new view. It is always framed as selected.
    /// </summary>
    private Control CreateConversationTab(string title, double width)
    {
        if (_conversationTabView is { } stored && stored.Item1 == title)
        {
            stored.Item2.Width = width;
            // Clamped at zero, because the width handed in can be smaller than the icon.
            stored.Item3.Width = Math.Max(0, width - TabIconSize);
            return stored.Item2;
        }
        var content = TabContent(IconKeys.CommonMessageSquare, title,true);
        content.Width = Math.Max(0, width - TabIconSize);
        var button = new FxButton { Variant = GalvaRiaButtonVariant.Ghost, Content = content,Padding=new(8,0),Height=28,HorizontalAlignment=HorizontalAlignment.Stretch,HorizontalContentAlignment=HorizontalAlignment.Left };
        AutomationProperties.SetName(button, title);
        ToolTip.SetTip(button, title);
        ConfigureTabButton(button);
        var frame = TabFrame(button, width, true);
        _conversationTabView = (title, frame, content);
        return frame;
    }

    /// <summary>
    /// The home conversation label is capped at 360 wide even when more room is available;
    /// RefreshWorkspaceTabs advances by this MaxWidth.
    /// </summary>
    private Control CreateConversationLabel(string title, double maxWidth)
    {
        if (_homeConversationView is { } stored && stored.Item1 == title)
        {
            stored.Item2.MaxWidth = Math.Min(360, maxWidth);
            return stored.Item2;
        }
        var content = TabContent(IconKeys.CommonMessageSquare, title);
        var view = new FxBorder { Height = 28, MaxWidth = Math.Min(360, maxWidth), Child = content, Padding = new(0, 0, 8, 0), ClipToBounds = true };
        content.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(view, title);
        _homeConversationView = (title, view);
        return view;
    }

    /// <summary>
    /// Tab buttons draw no background or border of their own; hover and selection come from the
    /// layers in TabFrame.
    /// </summary>
    private static void ConfigureTabButton(FxButton button)
    {
        button.NormalBackground = Brushes.Transparent;
        button.HoverBackground = Brushes.Transparent;
        button.PressedBackground = Brushes.Transparent;
        button.BorderThickness = new(0);
        button.MinWidth = 0;
        button.MinHeight = 0;
    }

    /// <summary>
    /// Builds a 28-high rounded frame whose inner grid stacks a hover layer, a selection layer and
    /// the child in that order. CreateTabItem depends on the selection sitting at index 1.
    /// </summary>
    private static FxBorder TabFrame(Control child, double width, bool active)
    {
        var hover = new FxBorder { IsHitTestVisible = false, IsVisible = false, CornerRadius = new(6) };
        hover.BindBackgroundBrush("Brush.SurfaceHover");
        var framePanel = new FxGrid();
        framePanel.Children.Add(hover);
        framePanel.Children.Add(child);
        var view = new FxBorder { Width = width, Height = 28, CornerRadius = new(6), ClipToBounds = true, Child = framePanel };
        view.BindBackgroundBrush("Brush.SurfaceQuaternaryTrans");
        var selection = new FxBorder { IsHitTestVisible = false, IsVisible = active, CornerRadius = new(6) };
        selection.BindBackgroundBrush("Brush.SurfaceActive");
        // Inserted after the child has been added, so it ends up between the hover layer and the
        // content.
        framePanel.Children.Insert(1, selection);
        view.PointerEntered += (_, _) => hover.IsVisible = true;
        view.PointerExited += (_, _) => hover.IsVisible = false;
        return view;
    }

    /// <summary>
    /// Convenience overload for callers that do not need the created text block or icon.
    /// </summary>
    private static Control TabContent(string? iconKey, string title, bool active = false) => TabContent(iconKey,title,out _,out _,active);

    private static Control TabContent(string? iconKey, string title, out FxTextBlock text, out GalvaRiaIcon? icon, bool active)
    {
        text = new FxTextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        icon = null;
        text.SetFontSizeKey(FontKeys.Normal);
        text.BindForegroundBrush(active ? "Brush.TextPrimary" : "Brush.TextSecondary");
        // Without an icon key the bare text block is the content, with no grid or margin.
        if (iconKey is null) return text;
        // Icon in the Auto column, title in the star column with an 8-pixel gap. Trimming with an
        // ellipsis lets the title shrink to any width.
        var panel = new FxGrid { ColumnDefinitions = new("Auto,*") };
        text.Margin = new(8, 0, 0, 0);
        Grid.SetColumn(text, 1);
        icon = new() { IconKey = iconKey, Width = TabIconSize, Height = TabIconSize, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, FillColorKey = active ? "Brush.IconPrimary" : "Brush.IconSecondary" };
        panel.Children.Add(icon);
        panel.Children.Add(text);
        return panel;
    }

    private void BindNativeToolActions(MainWorkspaceView workspace)
    {
        // The lambdas read the window's actions when they are invoked, so actions assigned after
        // binding are still used.
        workspace.OpenSystemSettingsAction = () => OpenSystemSettingsAction?.Invoke();
        workspace.OpenSystemSettingsTabAction = ShowSystemSettings;
        workspace.OpenUserFeedbackAction = () => OpenUserFeedbackAction?.Invoke();
    }
    private Control CreateTabMenuButton()
    {
        // Only one menu button is ever created; later calls return the same instance.
        if (_tabMenuButton is not null) return _tabMenuButton;
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextPrimary,
            IconKey = IconKeys.CommonEllipsis,
            IconSize = TabIconSize,
            Width = 28,
            Height = 28
        };
        button.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(button, "剩余标签页");
        ToolTip.SetTip(button, "剩余标签页");
        // While the search box holds keyboard focus, a left press opens the menu at once on the
        // tunnelling pass and marks the event handled, so the button does not process that press.
        // Otherwise the ordinary Click handler below opens the menu.
        button.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!_search.IsKeyboardFocusWithin
                || !e.GetCurrentPoint(button).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            OpenTabMenu(button);
        }, RoutingStrategies.Tunnel);
        button.Click += (_, _) => OpenTabMenu(button);
        _tabMenuButton = button;
        return button;
    }

    private void OpenTabMenu(Control anchor)
    {
        // No menu while the window is closed or an AI dialog is open; any message centre popup or
        // older menu is closed first so only one popup shows.
        if (_closed || _aiDialogOpen) return;
        CloseMessageCenterPopup();
        CloseTabMenu();
        var menu = new FxContextMenu { Variant = FxContextMenuVariant.Default, Width = 220, MinWidth = 220, Padding = new(0, 4), IsVisible = true };
        // Laid out again with the width the strip had for workspace tabs at the last refresh, so
        // the collapsed list matches the tabs hidden from the strip. The menu button width passed
        // here is 28.
        var layout = _workspaceTabs.Layout(_workspaceTabsAvailableWidth, 28, MinTabWidth);
        var focusables = new List<Control>();
        if (layout.Collapsed.Count > 0)
        {
            AddTabMenuHeader(menu, "打开的标签页");
            foreach (var tab in layout.Collapsed) AddOverflowTabRow(menu, tab, focusables);
        }
        if (_workspaceTabs.RecentlyClosed.Count > 0)
        {
            AddTabMenuHeader(menu, "最近关闭");
            for (var index = 0; index < _workspaceTabs.RecentlyClosed.Count; index++)
            {
                var tab = _workspaceTabs.RecentlyClosed[index];
                // Each row reopens through ReopenTab, which finds the tab again by key when the
                // row is chosen.
                focusables.Add(AddTabMenuRow(menu, DisplayTitle(tab), () => ReopenTab(tab)));
            }
        }
        // The margin around the menu leaves transparent space inside the host window. Subtracting
        // TabCloseWidth from the anchor offsets below cancels that margin, so the visible menu
        // lines up with the anchor's right edge, 4 below it.
        menu.Margin = new(TabCloseWidth);
        var position = anchor.PointToScreen(new(anchor.Bounds.Width - menu.Width - TabCloseWidth, anchor.Bounds.Height + 4 - TabCloseWidth));
        var host = new Window
        {
            Title = "工作区标签页",
            Width = menu.Width + NativeHeaderHeight,
            SizeToContent = SizeToContent.Height,
            Position = position,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowDecorations = WindowDecorations.None,
            CanResize = false,
            ShowInTaskbar = false,
            Content = menu,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Background = Brushes.Transparent
        };
        // The host's MaxHeight is the screen's working-area height converted from pixels to
        // device-independent units, so a long menu does not grow past the screen.
        var screen = Screens.ScreenFromPoint(position);
        if (screen is not null)
        {
            host.MaxHeight = screen.WorkingArea.Height / RenderScaling;
            // The width is converted back to pixels to keep the window within the right edge of
            // the working area. For example, (240 + 1) × 1.5 = 361.5 is truncated by the int cast.
            host.SizeChanged += (_, _) => host.Position = new(Math.Min(host.Position.X, (int)(screen.WorkingArea.Right - (host.Bounds.Width + 1) * RenderScaling)), host.Position.Y);
        }
        // Moving the main window closes the menu; the handler is detached again when the host
        // closes.
        EventHandler<PixelPointEventArgs> moved = (_, _) => CloseTabMenu();
        PositionChanged += moved;
        host.Closed += (_, _) =>
        {
            PositionChanged -= moved;
            // Clears _tabMenu only when it still refers to this host, so closing an older menu
            // does not forget a newer one.
            if (ReferenceEquals(_tabMenu, host)) _tabMenu = null;
        };
        host.Deactivated += (_, _) =>
        {
            if (ReferenceEquals(_tabMenu, host))
                _tabMenu = null;
            host.Close();
        };
        // Down moves focus into the first row. The handler also runs for events already marked
        // handled, and it does nothing when the menu has no rows.
        host.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Down || focusables.Count == 0) return;
            focusables[0].Focus();
            e.Handled = true;
        }, RoutingStrategies.Tunnel, true);
        _tabMenu = host;
        // The menu is registered before showing it. If Show throws, it is unregistered and closed,
        // and the exception is rethrown.
        try { host.Show(this); } catch { CloseTabMenu(); throw; }
    }

    /// <summary>
    /// The workspace tab strip sits in the title row, right of the history buttons and left of the
    /// search box. Its tabs are laid out again whenever the window or the title bar changes width.
    /// </summary>
    private void BuildWorkspaceTabs()
    {
        _tabStrip.Height = TabHeight;
        _tabStrip.HorizontalAlignment = HorizontalAlignment.Left;
        _tabStrip.VerticalAlignment = VerticalAlignment.Center;
        _tabStrip.Margin = new Thickness(TabStripLeft, 0, 0, 0);
        Grid.SetRow(_tabStrip, 0);
        Grid.SetColumnSpan(_tabStrip, 2);
        _layoutRoot.Children.Add(_tabStrip);
        // The strip is laid out again whenever the client size changes.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == ClientSizeProperty)
                RefreshWorkspaceTabs();
        };
        RefreshWorkspaceTabs();
    }

    /// <summary>
    /// Lays the strip out for the current width. Full-screen Copilot shows its conversation tab
    /// first and no active workspace tab; home shows the conversation title when there is one.
    /// Tabs that do not fit are reached through the menu button, which also lists recently closed
    /// tabs. Cached tab views are reused, and views of closed tabs are dropped.
    /// </summary>
    private void RefreshWorkspaceTabs()
    {
        if (_closed)
            return;
        bool fullscreen = WindowState == WindowState.FullScreen;
        // The strip width is the rail window width less the left offset, the right inset and a
        // fullscreen-only offset, and it is never negative.
        double available = Math.Max(0, IconRailWindowWidth - TabStripLeft - TitleBarRightInset
            - AiNavRailVisuals.TabStripFullscreenOffset(fullscreen));
        _tabStrip.Width = available;
        var build = new List<Control>();
        double left = 0;
        // Places an item at the running x offset on the canvas, then advances the offset by its
        // width plus the shared tab spacing.
        void Place(Control item, double width)
        {
            Canvas.SetLeft(item, left);
            Canvas.SetTop(item, 0);
            left += width + AiWorkspaceTabs.TabSpacing;
            build.Add(item);
        }

        // A conversation tab shows only when Copilot is fullscreen and no article is open; the
        // workspace tabs are then drawn as not selected.
        bool copilotFullscreen = IsCopilotFullscreen && _activeArticle is null;
        if (copilotFullscreen)
        {
            double width = Math.Min(FullscreenCopilotTabWidth, available);
            Place(CreateConversationTab(_workspaceTabs.CopilotConversationTitle, width), width);
        }
        else if (IsHomePage && _workspaceTabs.HomeConversationTitle is { } homeTitle)
        {
            var label = CreateConversationLabel(homeTitle, available);
            Place(label, label.MaxWidth);
        }
        // Workspace tabs share whatever width the conversation tab or label left. That width is
        // stored so OpenTabMenu can compute the same overflow split.
        double remaining = Math.Max(0, available - left);
        _workspaceTabsAvailableWidth = remaining;
        var layout = _workspaceTabs.Layout(remaining, TabMenuButtonWidth, MinTabWidth);
        double tabWidth = AiWorkspaceTabs.VisibleTabWidth(remaining, layout, TabMenuButtonWidth);
        foreach (var tab in layout.Visible)
            Place(CreateTabItem(tab, tabWidth, !copilotFullscreen), tabWidth);
        if (layout.ShowMenuButton)
            Place(CreateTabMenuButton(), TabMenuButtonWidth);

        // Brings the strip's children in line with the list just built. Then cached views whose
        // tab no longer exists are removed, so reopening a closed key builds a fresh view.
        AiRailItemSync.Sync(_tabStrip.Children, build);
        foreach (var key in _workspaceTabViews.Keys.Where(IsWorkspaceTabMissing).ToArray())
            _workspaceTabViews.Remove(key);
        _workspaceTabsLastWidth = available;

        if (_restoreWorkspaceTabFocus)
        {
            _restoreWorkspaceTabFocus = false;
            // Focus goes to the active tab's body when that tab was placed on the strip, else to
            // the menu button when it is shown. If neither applies, focus stays where it is.
            Control? target = _workspaceTabs.ActiveKey is { } activeKey
                && _workspaceTabViews.TryGetValue(activeKey, out var view) && build.Contains(view.Frame)
                ? view.Body
                : layout.ShowMenuButton ? _tabMenuButton : null;
            target?.Focus(NavigationMethod.Tab);
        }
    }

    /// <summary>A plugin tab follows the plugin's current label; other tabs keep their own title.</summary>
    private string DisplayTitle(AiWorkspaceTab tab)
        => _railPlugins.FirstOrDefault(plugin => plugin.Id == tab.Key)?.Label
            ?? (string.IsNullOrWhiteSpace(tab.Title) ? TabTitle(tab.Entry) : tab.Title);

    /// <summary>The tab icon: the rail icon for rail pages, a file for articles and generic pages.</summary>
    private string? TabIcon(string key) => key switch
    {
        "home" => IconKeys.NavigationHome,
        "feedback" => IconKeys.NavigationFeedback,
        "settings" or "settings/general" => IconKeys.CommonSetting,
        "market" or "trade" or "native-custom" => TopItemIcon(key),
        _ when AiNavCatalog.MoreItems.Any(item => item.Id == key) => TopItemIcon(key),
        _ when _articleTabs.ContainsKey(key) || key is "news" or "file-preview" => IconKeys.CommonFile,
        _ => MoreItemIcon(key)
    };

    /// <summary>The recently closed list may have changed since the menu was built, so the tab is looked up again by key.</summary>
    private void ReopenTab(AiWorkspaceTab tab)
    {
        // Matched by key, because the recently closed list can change between building the menu
        // and choosing a row. If the key is gone, nothing is reopened.
        for (var index = 0; index < _workspaceTabs.RecentlyClosed.Count; index++)
        {
            if (_workspaceTabs.RecentlyClosed[index].Key == tab.Key)
            {
                ReopenClosedWorkspaceTab(index);
                return;
            }
        }
    }

    /// <summary>
    /// Adds a small, tertiary-coloured section title as a disabled menu item, so it can be neither
    /// chosen nor clicked.
    /// </summary>
    private static void AddTabMenuHeader(FxContextMenu menu, string text)
    {
        var title = new FxTextBlock { Text = text, Margin = new(12, 6, 12, 2) };
        title.SetFontSizeKey(FontKeys.Small);
        title.BindForegroundBrush("Brush.TextTertiary");
        var header = FxMenuItem.CreatePanelHost(title);
        header.Variant = FxContextMenuVariant.Default;
        header.IsEnabled = false;
        menu.Items.Add(header);
    }
}
