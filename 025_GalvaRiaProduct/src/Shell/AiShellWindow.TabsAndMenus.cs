/*
 * Decides which rail entry looks selected, keeps the workspace tab strip in step with navigation,
 * hosts article surfaces as tabs, and builds the hover navigation menus. Page navigation reaches
 * RecordNavigation, which writes a tab through SyncWorkspaceTabs; clicking a tab comes back
 * through NavigateToTabEntry, which sets _tabNavigating around the replay so that any
 * SyncWorkspaceTabs call reached during the replay writes nothing. Articles are staged into a
 * hidden layer and then published as a workspace tab; ShowArticleTab and HideArticleTab swap them
 * with the native workspace layer and remember the layout mode from before the first article.
 * Navigation menus sit in a borderless child window, and _navMenu, _navMenuAnchor,
 * _navigationMenuWindow, the menu session and the close timer are shared state that CloseNavMenus
 * clears together, while _navMenuPinning holds the menu open while a pin toggle rebuilds the rail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.UI;
using GalvaRia.Product.Shell.Navigation;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, GalvaRia.Interface.Settings.ISystemSettingsHost
{
    // 当前页对应的侧栏按钮 ID；Copilot 三态优先，其余来自侧栏记录与原生页解析的汇合。
    private string ComputeRailHighlight(out string marketItem)
    {
        // The out value is assigned before any early return, so every path leaves it set; in the
        // "aiExpanded" layout it starts as null, and the native-page branch below may overwrite
        // it.
        marketItem = _layoutMode == "aiExpanded" ? null : FindMarketItemId(_workspace?.CurrentPageKey);
        // An attached Copilot panel page wins over every other source, but only while the layout
        // is split or the web workspace shows the Copilot.
        if (_assistantPanelPage != null && !_copilotDetached &&
            (ProjectedCopilotLayoutMode == "split" || WebWorkspaceCopilotVisible))
        {
            return _assistantPanelPage;
        }
        // During a pending startup, a queued web page is highlighted in place of the active shell
        // page, so the rail already points at the page that is about to open.
        var shellPage = _startupPending && _queuedStartupWebPage != null
            ? _queuedStartupWebPage
            : _activeShellPage;
        if (shellPage is null)
        {
            return null;
        }
        // Native workspace pages resolve their rail item from the workspace's current page key. A
        // resolved "native-custom" is shown as "market" with the custom market row. A null result
        // falls back to "market", with the market row found from the native page key.
        if (shellPage is "market" or "trade" or "native-custom")
        {
            var nativePage = _workspace?.CurrentPageKey;
            var nativeItem = AiShellPages.ResolveNativeWorkspaceRailItem(shellPage, nativePage);
            if (nativeItem == "native-custom")
            {
                marketItem = "market.custom";
                return "market";
            }
            if (nativeItem is not null)
            {
                return nativeItem;
            }
            marketItem = FindMarketItemId(nativePage);
            return "market";
        }
        return shellPage;
    }

    // 当前路径 Tab 到下拉菜单项编号的映射；不依赖上一次打开的选区。
    private string FindMarketItemId(string key)
        => key == "发现"
            ? "market.custom"
            : key == "市场" && _workspace is not null
                ? AiNavCatalog.ResolveMarketItemId(key, _workspace.CurrentPagePath.PrimaryTab)
            : null;

    // 底部工具菜单的开合。
    private void ToggleBottomToolsMenu(Control anchor)
    {
        // The menu is not toggled while the window is closed or the AI dialog is open.
        if (_closed || _aiDialogOpen)
        {
            return;
        }
        // A second press on the anchor closes the open menu instead of reopening it.
        if (_bottomToolsMenu is not null)
        {
            CloseBottomToolsMenu();
            return;
        }
        // Nav menus and the tab menu are closed first, so only one shell menu is open at a time.
        CloseNavMenus();
        CloseTabMenu();
        OpenShellActionMenu(anchor, true, null);
    }

    private void CloseBottomToolsMenu()
    {
        // The field is cleared before Close, so a repeated call finds null and returns.
        var menu = _bottomToolsMenu;
        _bottomToolsMenu = null;
        if (menu is null)
        {
            return;
        }
        menu.Close();
    }

    // 侧栏账户项的选中态同步。
    private void RefreshAccountButton()
    {
        if (_accountButton is null)
        {
            return;
        }
        // Only an explicit true counts as selected; a null check state is shown as unselected.
        SetRailButtonSelection(_accountButton, _accountButton.IsChecked == true);
    }

    // 侧栏关闭时的菜单与订阅清理。
    private void OnIconRailClosed()
    {
        // Every subscription made for the rail is dropped here. DisposeNavMenus also detaches the
        // menu close timer, and the two request events are nulled so their subscribers are no
        // longer held by the window.
        LayoutChanged -= OnIconRailLayoutChanged;
        PropertyChanged -= OnIconRailWindowPropertyChanged;
        _navPrefs.Changed -= OnNavPreferencesChanged;
        CloseBottomToolsMenu();
        DisposeNavMenus();
        WebPageRequested = null;
        WebNavigationCancelled = null;
        RemovePlaceholderPage();
    }

    // 文章标签的登记与显示：文章面分成「准备」与「发布」两步。
    // 准备把版面块挂入隐藏的文章层；发布才登记工作区标签并把视图切到文章。
    // 准备之后若发布失败，调用方须自行关闭该文章以释放资源。
    public bool TryStageArticleTab(string key, string title, Control content, Action release)
    {
        // 历史不可交互时拒绝托管。
        if (!HistoryInteractive)
        {
            // Staging is refused only while history is not interactive; in that case nothing is
            // added to the article layer.
            return false;
        }
        _articleTabs.Add(key, new ArticleSurface(title, content, release));
        // The staged content joins the article layer but stays see-through and ignores input until
        // TryPublishArticleTab makes it usable.
        content.Opacity = 0;
        content.IsHitTestVisible = false;
        _articleHost.Children.Add(content);
        return true;
    }

    public bool TryPublishArticleTab(string key)
    {
        // Publishing fails for an unknown key, for an article that is already published, or when
        // leaving system settings cannot complete. In each of these cases the surface stays
        // staged.
        if (!HistoryInteractive || !_articleTabs.TryGetValue(key, out var surface)
            || surface.Published || !CompleteSystemSettingsExit())
        {
            return false;
        }
        // The content is hidden before its opacity goes back to 1, so it does not show until
        // ShowArticleTab makes it the visible article.
        surface.Content.IsVisible = false;
        surface.Content.Opacity = 1;
        surface.Content.IsHitTestVisible = true;
        surface.Published = true;
        // The tab entry is the home entry with its page replaced by the article key, which is the
        // same key that _articleTabs and ShowArticleTab use.
        _workspaceTabs.Open(AiWorkspaceTabs.HomeEntry() with { Page = key }, surface.Title);
        ShowArticleTab(key);
        // History is recorded after the article is shown, so the new entry describes the article
        // view.
        RecordNavHistory();
        return true;
    }

    public bool TryActivateArticleTab(string key)
    {
        // Only published articles can be activated; a staged one has no workspace tab to switch
        // to.
        if (!HistoryInteractive || !_articleTabs.TryGetValue(key, out var surface)
            || !surface.Published || !CompleteSystemSettingsExit())
        {
            return false;
        }
        // A failed switch records no history.
        if (!ShowArticleTab(key))
        {
            return false;
        }
        RecordNavHistory();
        return true;
    }

    private bool ShowArticleTab(string key)
    {
        // An article that is already in front counts as shown, and the clearing steps below are
        // skipped.
        if (_activeArticle?.Page == key)
        {
            return true;
        }
        // The workspace tab must accept activation before any view state changes; on refusal the
        // current view is left untouched.
        if (!_articleTabs.TryGetValue(key, out var surface) || !_workspaceTabs.Activate(key))
        {
            return false;
        }
        // 所有历史入口都统一经过这里，避免 web 任务、旧菜单或右键关闭在文章仍可见时
        // 清掉历史入口引用却把文章视图留在前台，破坏文章 - 历史栈一一对应。
        InvalidatePluginPageSelection();
        _pendingHistoryEntry = null;
        ClearPendingWebPage();
        CloseMessageCenterPopup();
        // 当前若仍有其它文章可见，先隐藏；布局模式只在首篇文章覆盖时记录一次。
        if (_activeArticle is not null && _articleTabs.TryGetValue(_activeArticle.Page, out var current))
        {
            current.Content.IsVisible = false;
        }
        // ??= keeps the layout from before the first article, so going from one article to another
        // does not overwrite it with the article layout.
        _layoutBeforeArticle ??= _layoutMode;
        _activeArticle = AiWorkspaceTabs.HomeEntry() with { Page = key };
        // The native workspace layer is hidden while an article is in front; HideArticleTab makes
        // it visible again.
        _nativeWorkspaceLayer.IsVisible = false;
        SetNativeNavigationLayout();
        surface.Content.IsVisible = true;
        RefreshTitleBarButtons();
        return true;
    }

    private void HideArticleTab(bool restoreLayout = true)
    {
        // With no article in front this returns at once.
        var entry = _activeArticle;
        if (entry is null)
        {
            return;
        }
        if (_articleTabs.TryGetValue(entry.Page, out var surface))
        {
            surface.Content.IsVisible = false;
        }
        _nativeWorkspaceLayer.IsVisible = true;
        // Passing restoreLayout false leaves the current layout as it is, but the saved layout is
        // still cleared, so a later article records a fresh one.
        if (restoreLayout && _layoutBeforeArticle is { } previous)
        {
            SetLayoutMode(previous);
        }
        _layoutBeforeArticle = null;
        _activeArticle = null;
        RefreshTitleBarButtons();
    }

    // 文章关闭：释放版面块并从文章层移除；前台关闭时切到提拔出的标签，
    // 后台关闭仅刷新工作区标签区。
    public void CloseArticleTab(string key)
    {
        if (!_articleTabs.TryGetValue(key, out var surface))
        {
            return;
        }
        // Whether the article is in front is read before hiding, because HideArticleTab clears
        // _activeArticle.
        var active = _activeArticle?.Page == key;
        if (active)
        {
            HideArticleTab();
        }
        // The surface leaves the lookup and the article layer before any navigation, so
        // NavigateToTabEntry cannot find it again.
        _articleTabs.Remove(key);
        _articleHost.Children.Remove(surface.Content);
        try
        {
            if (!surface.Published)
            {
                // An unpublished article has no workspace tab; this return still runs the release
                // in finally.
                return;
            }
            // Close returns the entry that takes over from the closed tab; the view navigates to
            // it only when the closed article was in front and history accepts navigation.
            var promoted = _workspaceTabs.Close(key, false);
            if (active && HistoryInteractive)
            {
                NavigateToTabEntry(promoted);
            }
            else
            {
                RefreshWorkspaceTabs();
            }
        }
        finally
        {
            // 释放排在提拔导航之后。
            surface.Release();
        }
    }

    private void RecordNavigation()
    {
        // The popup is closed first, history is recorded next, and the tab strip is updated last
        // from the same navigation.
        CloseMessageCenterPopup();
        RecordNavHistory();
        SyncWorkspaceTabs();
    }

    // 把当前导航写入工作区标签；标签触发的导航与文章显示期间跳过。
    private void SyncWorkspaceTabs()
    {
        // Nothing is written while history is suppressed (a positive count), while a tab click is
        // replaying its own entry, or while an article is in front, so these navigations do not
        // add or change tabs.
        if (_closed || _historySuppressed > 0 || _tabNavigating || _activeArticle is not null)
        {
            return;
        }
        var entry = CaptureNavEntry();
        if (entry is null)
        {
            return;
        }
        // The entry is stored in its tab form, so system settings gets its own tab instead of
        // sharing the market tab.
        entry = ToTabEntry(entry);
        _workspaceTabs.Open(entry, TabTitle(entry));
        RefreshWorkspaceTabs();
    }

    /// <summary>
    /// Example: a market entry with native page key "系统设置" and market item X becomes a "settings"
    /// entry with no market item; FromTabEntry turns it back into a market entry for the replay,
    /// and the cleared market item stays null.
    /// </summary>
    private static AiNavEntry ToTabEntry(AiNavEntry entry)
        => entry.Page == "market" && entry.NativePageKey == "系统设置"
            ? entry with { Page = "settings", MarketItem = null }
            : entry;

    private static AiNavEntry FromTabEntry(AiNavEntry entry)
        => entry.Page == "settings"
            ? entry with { Page = "market" }
            : entry;

    /// <summary>
    /// A rail plugin whose id matches the page supplies the title first; built-in pages use the
    /// fixed titles below, and any other page shows its id as the title.
    /// </summary>
    private string TabTitle(AiNavEntry entry)
        => _railPlugins.FirstOrDefault(plugin => plugin.Id == entry.Page)?.Label
            ?? entry.Page switch
            {
                "home" => "首页",
                "market" => "行情",
                "trade" => "交易",
                "native-custom" => "自定义",
                "workbench" => "工作台",
                "store" => "发现",
                "automation" => "任务",
                "files" => "文件",
                "projects" => "项目",
                "strategy" => "AI 策略",
                "more.backtest" => "量化回测",
                "settings" => "系统设置",
                "settings/general" => "设置",
                "feedback" => "反馈",
                "news" => "资讯",
                "file-preview" => "文件预览",
                _ => entry.Page
            };

    // 启动失败时仍允许切换到原生页标签。
    private bool CanNavigateNativeTabWhileStartupFailed(string page)
        => !_closed && !_aiDialogOpen && _startupFailed
            && !AiShellPages.IsWebPage(page) && !_articleTabs.ContainsKey(page);

    private void NavigateToTabEntry(AiNavEntry entry)
    {
        // The entry is dropped when history is not interactive, unless startup has failed and the
        // page is a native, non-article page.
        if (!HistoryInteractive && !CanNavigateNativeTabWhileStartupFailed(entry.Page))
        {
            return;
        }
        // Article keys go through the article path, which has its own history and tab handling.
        if (_articleTabs.ContainsKey(entry.Page))
        {
            TryActivateArticleTab(entry.Page);
            return;
        }
        // Any article in front is hidden, with its layout restored, before the native or web page
        // replays.
        HideArticleTab();
        CloseMessageCenterPopup();
        // The flag is reset in finally, so a replay that throws does not leave SyncWorkspaceTabs
        // switched off.
        _tabNavigating = true;
        try
        {
            ReplayNavEntry(FromTabEntry(entry), false, false);
        }
        finally
        {
            _tabNavigating = false;
        }
        // Web page entries skip RecordNavigation here; native pages record history and sync the
        // tab once the replay is done.
        if (!AiShellPages.IsWebPage(entry.Page))
        {
            RecordNavigation();
        }
        RefreshShellNavigationState();
        RefreshWorkspaceTabs();
    }

    private void ActivateWorkspaceTab(AiWorkspaceTab tab)
    {
        if (_closed || _aiDialogOpen)
        {
            return;
        }
        // After a startup failure, a web tab shows the failure instead of navigating.
        if (_startupFailed && AiShellPages.IsWebPage(tab.Key))
        {
            RevealStartupFailure();
            return;
        }
        if (!HistoryInteractive && !CanNavigateNativeTabWhileStartupFailed(tab.Key))
        {
            return;
        }
        // The tab is activated before the replay, so the strip already marks it as active while
        // its entry replays.
        _workspaceTabs.Activate(tab.Key);
        NavigateToTabEntry(tab.Entry);
    }

    private void CloseWorkspaceTab(AiWorkspaceTab tab)
    {
        if (!HistoryInteractive)
        {
            return;
        }
        // Article tabs are closed through CloseArticleTab so that their content is released.
        if (_articleTabs.ContainsKey(tab.Key))
        {
            CloseArticleTab(tab.Key);
            return;
        }
        // Whether the tab is active is read before Close, since closing changes which tab is
        // active.
        var active = _workspaceTabs.ActiveKey == tab.Key;
        var promoted = _workspaceTabs.Close(tab.Key, true);
        // Closing the plugin page that was due to be restored cancels that restore.
        if (tab.Key == _pluginPageToRestore)
        {
            InvalidatePluginPageSelection();
        }
        if (active)
        {
            NavigateToTabEntry(promoted);
            return;
        }
        RefreshWorkspaceTabs();
    }

    private void ReopenClosedWorkspaceTab(int index)
    {
        if (!HistoryInteractive)
        {
            return;
        }
        // A null result, for example an index with no closed tab, navigates nowhere.
        var entry = _workspaceTabs.ReopenRecentlyClosed(index);
        if (entry is not null)
        {
            NavigateToTabEntry(entry);
        }
    }

    private void OnNavMenuClicked(Control anchor, bool market)
        => OpenNavMenu(anchor, market, viaKeyboard: false, byClick: true);

    // 常驻入口的悬停开合：进入时尝试打开，离开时延迟关闭。
    private void WireNavAnchorHover(Control anchor, bool market)
    {
        // Hover opening is still subject to the session's CanHoverOpen check inside OpenNavMenu.
        anchor.PointerEntered += (_, _) => OpenNavMenu(anchor, market, viaKeyboard: false);
        anchor.PointerMoved += (_, _) =>
        {
            // Moving over the anchor reopens a menu that has gone; over the anchor that owns the
            // open menu it cancels a pending close.
            if (_navMenu is null)
            {
                OpenNavMenu(anchor, market, viaKeyboard: false);
            }
            else if (_navMenuAnchor == anchor)
            {
                _navMenuCloseTimer.Stop();
            }
        };
        anchor.PointerExited += (_, _) =>
        {
            // Leaving an anchor starts the delayed close only when that anchor owns the menu.
            if (_navMenuAnchor == anchor)
            {
                _navMenuCloseTimer.Start();
            }
        };
    }

    private void OpenNavMenu(Control anchor, bool market, bool viaKeyboard, bool byClick = false, string pinnedEntryId = null)
    {
        // An anchor that is off the visual tree is refused before any menu state changes.
        if (_closed || _aiDialogOpen || !Avalonia.VisualTree.VisualExtensions.IsAttachedToVisualTree(anchor))
        {
            return;
        }
        var kind = market ? AiNavMenuKind.Market : AiNavMenuKind.More;
        // Session keys: the market menu uses "market.more", the more menu uses "more", and a
        // pinned entry "x" uses "pinned:x", so every pinned entry has its own session.
        var sessionKey = pinnedEntryId is null
            ? market ? "market.more" : "more"
            : "pinned:" + pinnedEntryId;
        // Keyboard and click openings bypass the hover gate; only pointer hover must pass
        // CanHoverOpen.
        if (!viaKeyboard && !byClick && !_navMenuSession.CanHoverOpen(sessionKey))
        {
            return;
        }
        _navMenuSession.OnAnchorEntered();
        // When the session already matches this kind and key, the open menu is kept and moved to
        // the new anchor instead of being rebuilt. Its rows already exist, so keyboard focus can
        // move at once.
        if (_navMenu is not null && _navMenuSession.ShouldReuse(kind, sessionKey))
        {
            _navMenuSession.Reanchor(sessionKey);
            _navMenuAnchor = anchor;
            if (_marketMoreButton is { } reusedMoreButton && anchor == reusedMoreButton)
            {
                reusedMoreButton.IsChecked = true;
            }
            _navMenuCloseTimer.Stop();
            if (viaKeyboard)
            {
                FocusNavMenuItem(0);
            }
            return;
        }
        // Any other open menu is closed first, so its Closed handler runs before the new menu
        // becomes _navMenu.
        CloseNavMenus();
        // The timer's Tick handler is attached only once; DisposeNavMenus detaches it and clears
        // the flag.
        if (!_navMenuTimerWired)
        {
            _navMenuCloseTimer.Tick += OnNavMenuCloseTimerTick;
            _navMenuTimerWired = true;
        }
        // The width comes from the space right of the rail; equal Width, MinWidth and MaxWidth fix
        // the menu at that width.
        var availableWidth = IconRailWindowWidth - _railState.Width;
        var width = market
            ? AiNavMoreMenuLayout.ResolveWidth(availableWidth)
            : AiNavMoreMenuLayout.ResolveMoreWidth(availableWidth);
        var menu = new FxContextMenu
        {
            Variant = FxContextMenuVariant.Default,
            Width = width,
            MinWidth = width,
            MaxWidth = width,
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            Placement = PlacementMode.RightEdgeAlignedTop,
            PlacementTarget = anchor,
            HorizontalOffset = market ? 4 : 10
        };
        // The focus order is rebuilt from scratch; the row builders below add to it in display
        // order.
        _navMenuFocusables.Clear();
        if (pinnedEntryId is not null)
        {
            var unpinItem = new FxMenuItem { Header = "取消固定" };
            unpinItem.Click += (_, _) =>
            {
                CloseNavMenus();
                _removePinnedNavigationEntry?.Invoke(pinnedEntryId);
            };
            menu.Items.Add(unpinItem);
        }
        else if (market)
        {
            ConfigureWorkbenchMenu(menu);
            BuildMarketMenuRows(menu);
        }
        else
        {
            BuildMoreMenuRows(menu);
        }
        // Tunnel routing lets the menu handle arrow keys before the focused row button sees them.
        menu.AddHandler(InputElement.KeyDownEvent, OnNavMenuKeyDown, RoutingStrategies.Tunnel);
        menu.Closed += (_, _) =>
        {
            // A menu that another menu has already replaced leaves the shared state alone.
            if (_navMenu != menu)
            {
                return;
            }
            if (_marketMoreButton is { } closedMoreButton && anchor == closedMoreButton)
            {
                closedMoreButton.IsChecked = false;
            }
            _navMenuCloseTimer.Stop();
            _navMenu = null;
            _navMenuAnchor = null;
            _navMenuSession.Close();
            _navMenuFocusables.Clear();
            RefreshShellNavigationState();
        };
        _navMenu = menu;
        _navMenuSession.Open(kind, sessionKey);
        _navMenuAnchor = anchor;
        if (_marketMoreButton is { } moreButton && anchor == moreButton)
        {
            moreButton.IsChecked = true;
        }
        ShowNavigationMenu(menu, anchor);
        RefreshShellNavigationState();
        if (viaKeyboard)
        {
            // Focus is posted at input priority because the rows are not yet shown at this point.
            Dispatcher.UIThread.Post(() => FocusNavMenuItem(0), DispatcherPriority.Input);
        }
    }

    // 导航菜单以无边框透明子窗口承载，贴在入口右侧并跟随主窗口移动。
    private void ShowNavigationMenu(FxContextMenu menu, Control source)
    {
        // The menu sits inside a 24-unit margin on every side, which makes room for its shadow in
        // the transparent host; the host is therefore 48 units wider than the menu.
        const double shadowMargin = 24;
        // A width that is not finite, such as NaN, is replaced by the market menu width.
        if (!double.IsFinite(menu.Width))
        {
            menu.Width = AiNavMoreMenuLayout.ResolveWidth(IconRailWindowWidth - _railState.Width);
        }
        menu.IsVisible = true;
        menu.Margin = new Thickness(shadowMargin);
        var hostWidth = menu.Width + shadowMargin * 2;
        // The point is taken in the anchor's coordinates and moved back by the margin. Example: an
        // anchor 40 wide gives x = 40 + 4 - 24 = 20, so the menu border, 24 further in, lands 4
        // units past the anchor's right edge, and its top lines up with the anchor's top.
        var position = source.PointToScreen(new Point(source.Bounds.Width + 4 - shadowMargin, -shadowMargin));
        // Builders that registered no focusable rows, such as the single unpin item, fall back to
        // the menu's items as the focus order.
        if (_navMenuFocusables.Count == 0)
        {
            _navMenuFocusables.AddRange(menu.Items.OfType<Control>());
        }
        // MaxHeight converts the screen's working-area height from device pixels to window units;
        // with no screen found, the main window's client height is used.
        var screen = Screens.ScreenFromPoint(position);
        var host = new Window
        {
            Title = "导航菜单",
            Width = hostWidth,
            SizeToContent = SizeToContent.Height,
            Position = position,
            MaxHeight = screen is null ? ClientSize.Height : screen.WorkingArea.Height / RenderScaling,
            WindowStartupLocation = WindowStartupLocation.Manual,
            WindowDecorations = WindowDecorations.None,
            CanResize = false,
            ShowInTaskbar = false,
            Content = menu,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Background = Brushes.Transparent
        };

        // Only the vertical position is clamped; X stays next to the anchor. Example: a working
        // area from Y 0 with height 1080, scaling 1.5 and a host 400 high gives 600 pixels, so the
        // top is capped at 480, and an anchor point at Y 700 moves up to 480.
        void KeepOnScreen(double height)
        {
            if (screen is null)
            {
                return;
            }
            var area = screen.WorkingArea;
            var bottom = area.Y + area.Height;
            var pixelHeight = (int)Math.Ceiling(height * RenderScaling);
            var top = Math.Max(area.Y, Math.Min(position.Y, bottom - pixelHeight));
            host.Position = new PixelPoint(position.X, top);
        }

        // Each size change, as the menu grows to fit its content, re-checks the screen bounds.
        host.SizeChanged += (_, e) => KeepOnScreen(e.NewSize.Height);
        _navigationMenuWindow = host;
        // Moving the main window recomputes the anchor point, which is kept in the captured
        // position, and moves the host with it.
        EventHandler<PixelPointEventArgs> moved = (_, _) =>
        {
            position = source.PointToScreen(new Point(source.Bounds.Width + 4 - shadowMargin, -shadowMargin));
            KeepOnScreen(host.ClientSize.Height);
        };
        // Pointer moves over the main window keep the menu while the pointer is over the anchor
        // and start the delayed close elsewhere.
        EventHandler<PointerEventArgs> pointerMoved = (_, _) =>
        {
            if (source.IsPointerOver)
            {
                _navMenuCloseTimer.Stop();
            }
            else
            {
                _navMenuCloseTimer.Start();
            }
        };
        PositionChanged += moved;
        AddHandler(InputElement.PointerMovedEvent, pointerMoved, RoutingStrategies.Tunnel);
        // Closing the host detaches both main-window handlers; the field is cleared only if it
        // still points to this host.
        host.Closed += (_, _) =>
        {
            PositionChanged -= moved;
            RemoveHandler(InputElement.PointerMovedEvent, pointerMoved);
            if (_navigationMenuWindow == host)
            {
                _navigationMenuWindow = null;
            }
        };
        // Clicking outside deactivates the host, which closes the menu.
        host.Deactivated += (_, _) => CloseNavMenus();
        host.PointerEntered += (_, _) => _navMenuCloseTimer.Stop();
        host.PointerExited += (_, _) => _navMenuCloseTimer.Start();
        // Escape closes the menu and returns focus to the anchor, so keyboard users keep their
        // place.
        host.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }
            CloseNavMenus();
            source.Focus();
            e.Handled = true;
        };
        host.Opened += (_, _) => KeepOnScreen(host.ClientSize.Height);
        try
        {
            // If Show throws, the handlers on the main window are detached and the host is closed
            // before the exception is rethrown.
            host.Show(this);
        }
        catch
        {
            PositionChanged -= moved;
            RemoveHandler(InputElement.PointerMovedEvent, pointerMoved);
            host.Close();
            throw;
        }
    }

    private void BuildMoreMenuRows(FxContextMenu menu)
    {
        var highlight = ComputeRailHighlight(out _);
        // When the market rail button is hidden, the market entry is placed first in the more menu
        // so it stays reachable.
        IEnumerable<AiNavItem> items = _marketButton?.IsVisible == false
            ? AiNavCatalog.MoreItems.Prepend(AiNavCatalog.MarketItemEntry)
            : AiNavCatalog.MoreItems;
        foreach (var item in items)
        {
            var id = item.Id;
            // When no rail button has this id, Find returns the default tuple, whose Item2 is
            // null.
            var button = _shellPageButtons.Find(entry => entry.Item1 == id).Item2;
            // A row with a rail button follows that button's enabled state; otherwise it is
            // enabled only with no AI dialog, no startup failure, and a page that AiShellPages
            // reports as enabled for the available web pages.
            var enabled = button is null
                ? !_aiDialogOpen && !_startupFailed && AiShellPages.IsEnabled(id, _availableWebPages)
                : button.IsEnabled;
            var glyph = CreateNavMenuResourceGlyph(TopItemIcon(id), TabIconSize, AiShellThemeResources.GetBrush("Brush.IconSecondary"));
            // The market row gets no pin toggle; all other rows can be pinned.
            AddNavMenuRow(menu, item.Title, glyph, enabled, true, string.Equals(highlight, id, StringComparison.Ordinal),
                () => _navPrefs.PinnedMore.Contains(id),
                () => NavigateShellPage(id, false),
                () => _navPrefs.TogglePinnedMore(id),
                id != "market");
        }
        foreach (var plugin in _railPlugins)
        {
            // A plugin without a registered geometry uses the generic grid icon at size 20 with
            // its own fill.
            var glyph = _railPluginGlyphs.TryGetValue(plugin.Id, out var geometry)
                ? CreateRailPluginGlyph(geometry, TabIconSize)
                : CreateNavMenuResourceGlyph(IconKeys.CommonViewGrid, 20, null);
            AddNavMenuRow(menu, plugin.Label, glyph, !_aiDialogOpen && !_startupFailed, true, highlight == plugin.Id,
                () => _navPrefs.IsPluginPinned(plugin.Id, plugin.DefaultPinned),
                () => NavigateShellPage(plugin.Id, false),
                () => _navPrefs.TogglePinnedPlugin(plugin.Id, plugin.DefaultPinned),
                true);
        }
    }

    /// <summary>
    /// The class marks a menu whose host styles are already applied, so AddNavMenuRow applies them
    /// only once per menu.
    /// </summary>
    private const string NavMoreMenuClass = "ai-nav-more-menu";

    /// <summary>
    /// Closes the hover menu and its host window. While a pin is being toggled from the menu the
    /// rail is rebuilt under it; the menu then stays open and is re-anchored to the rebuilt rail.
    /// </summary>
    private void CloseNavMenus()
    {
        // During a pin toggle the rail is rebuilt; the session is told about the rebuild and the
        // menu is kept.
        if (_navMenuPinning)
        {
            _navMenuSession.OnRailRebuilt();
            return;
        }
        _navMenuCloseTimer.Stop();
        var menu = _navMenu;
        var host = _navigationMenuWindow;
        if (menu is null && host is null)
            return;
        // The shared state is cleared first, so the menu's and the host's own close handlers find
        // nothing left to clear.
        if (_marketMoreButton is { } moreButton && ReferenceEquals(_navMenuAnchor, moreButton))
            moreButton.IsChecked = false;
        _navMenu = null;
        _navMenuAnchor = null;
        _navigationMenuWindow = null;
        _navMenuSession.Close();
        _navMenuFocusables.Clear();
        menu?.Close();
        host?.Close();
    }

    /// <summary>Closes any open menu and detaches the close timer for good, when the rail goes away.</summary>
    private void DisposeNavMenus()
    {
        // The pin flag is cleared first, so the final close cannot be skipped.
        _navMenuPinning = false;
        CloseNavMenus();
        if (_navMenuTimerWired)
        {
            _navMenuCloseTimer.Tick -= OnNavMenuCloseTimerTick;
            _navMenuTimerWired = false;
        }
    }

    /// <summary>
    /// The delayed hover close: the menu stays while the pointer is back over its anchor or its
    /// host window, or while a pin is being toggled.
    /// </summary>
    private void OnNavMenuCloseTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped at once, so each started countdown gives at most one check.
        _navMenuCloseTimer.Stop();
        if (_navMenu is null || _navMenuPinning
            || _navMenuAnchor?.IsPointerOver == true || _navigationMenuWindow?.IsPointerOver == true)
            return;
        CloseNavMenus();
    }

    private void FocusNavMenuItem(int index)
    {
        if (_navMenuFocusables.Count == 0)
            return;
        // The index is clamped, so 5 with three rows focuses row 2.
        _navMenuFocusables[Math.Clamp(index, 0, _navMenuFocusables.Count - 1)].Focus(NavigationMethod.Directional);
    }

    /// <summary>
    /// Up and Down move through the rows (wrapping), Home and End jump to the ends, and Escape or
    /// Left closes the menu and puts focus back on its anchor.
    /// </summary>
    private void OnNavMenuKeyDown(object? sender, KeyEventArgs e)
    {
        int count = _navMenuFocusables.Count;
        int current = _navMenuFocusables.FindIndex(control => control.IsKeyboardFocusWithin);
        switch (e.Key)
        {
            case Key.Down when count > 0:
                // Down with nothing focused (-1) goes to row 0; from the last row the modulo wraps
                // to row 0.
                FocusNavMenuItem(current < 0 ? 0 : (current + 1) % count);
                break;
            case Key.Up when count > 0:
                // Up with nothing focused or from row 0 goes to the last row.
                FocusNavMenuItem(current <= 0 ? count - 1 : current - 1);
                break;
            case Key.Home when count > 0:
                FocusNavMenuItem(0);
                break;
            case Key.End when count > 0:
                FocusNavMenuItem(count - 1);
                break;
            case Key.Escape or Key.Left:
                // The anchor is read before CloseNavMenus, which nulls it.
                var anchor = _navMenuAnchor;
                CloseNavMenus();
                anchor?.Focus(NavigationMethod.Directional);
                break;
            default:
                // Other keys are left unhandled, so they still reach the focused row.
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// One row of the "more" menu: the entry (glyph and title) and, when the entry can be pinned,
    /// a pin toggle at the end. Both buttons join the keyboard order of the menu.
    /// </summary>
    private void AddNavMenuRow(FxContextMenu menu, string title, Control glyph, bool enabled, bool closeOnNavigate,
        bool highlighted, Func<bool> isPinned, Action navigate, Action togglePin, bool canPin)
    {
        if (!menu.Classes.Contains(NavMoreMenuClass))
        {
            menu.Classes.Add(NavMoreMenuClass);
            ApplyMoreMenuHostStyles(menu);
        }
        FxGrid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Width = AiNavMoreMenuLayout.ResolveMoreRowWidth(menu.Width),
            Height = AiNavMoreMenuLayout.MoreRowHeight
        };
        // The glyph is resized to the row icon size whatever size its factory gave it, and it
        // ignores hits so a click on it goes to the row button.
        glyph.Width = glyph.Height = AiNavMoreMenuLayout.MoreItemIconSize;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.IsHitTestVisible = false;
        FxTextBlock label = new() { Text = title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        label.SetFontSizeKey(AiNavMoreMenuLayout.FontSizeKey);
        // The highlighted row changes both its text brush and its resting background.
        label.BindForegroundBrush(highlighted ? AiShellThemeResources.MenuHighlightForegroundBrushKey : AiShellThemeResources.MoreMenuForegroundBrushKey);
        FxStackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = AiNavMoreMenuLayout.MoreIconLabelGap, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(glyph);
        content.Children.Add(label);
        FxButton body = new()
        {
            Variant = GalvaRiaButtonVariant.Ghost,
            Content = content,
            IsEnabled = enabled,
            Height = AiNavMoreMenuLayout.MoreRowHeight,
            Padding = new Thickness(AiNavMoreMenuLayout.MoreItemHorizontalPadding, 0),
            CornerRadius = new CornerRadius(AiNavMoreMenuLayout.MoreRowCornerRadius),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            NormalBackground = highlighted ? AiShellThemeResources.GetBrush(AiShellThemeResources.MoreMenuSelectedBrushKey) : Brushes.Transparent,
            HoverBackground = AiShellThemeResources.GetBrush(AiShellThemeResources.MoreMenuHoverBrushKey),
            PressedBackground = AiShellThemeResources.GetBrush(AiShellThemeResources.MenuPressedBackgroundBrushKey)
        };
        AutomationProperties.SetName(body, title);
        body.Click += (_, _) =>
        {
            // Clicks are ignored while the AI dialog is open.
            if (_aiDialogOpen)
                return;
            if (closeOnNavigate)
                CloseNavMenus();
            // The menu closes before navigation when asked, and the shell navigation state is
            // refreshed after it.
            navigate();
            RefreshShellNavigationState();
        };
        row.Children.Add(body);
        _navMenuFocusables.Add(body);
        if (canPin)
        {
            FxButton pin = new()
            {
                Variant = GalvaRiaButtonVariant.Icon,
                IconSize = AiNavMoreMenuLayout.MorePinIconSize,
                Width = AiNavMoreMenuLayout.MorePinButtonSize,
                Height = AiNavMoreMenuLayout.MorePinButtonSize,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(AiNavMoreMenuLayout.MorePinCornerRadius),
                Margin = new Thickness(AiNavMoreMenuLayout.MoreRowPinGap, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                IsIconHighlightEnabled = false,
                HoverBackground = AiShellThemeResources.GetBrush(AiShellThemeResources.MenuPinHoverBackgroundBrushKey)
            };
            void ShowPinState()
            {
                // The pinned state is read through the callback each time, so it shows the
                // preference after a toggle and not the value from when the row was built.
                bool pinned = isPinned();
                pin.IconKey = pinned ? IconKeys.FillPin : IconKeys.CommonPin;
                pin.IconFillColorKey = pinned ? AiShellThemeResources.MenuPinnedForegroundBrushKey : AiShellThemeResources.MenuPinForegroundBrushKey;
                SetTitleBarButtonLabel(pin, (pinned ? "取消固定 " : "固定 ") + title);
            }
            ShowPinState();
            pin.Click += (_, _) =>
            {
                if (_aiDialogOpen)
                    return;
                // The preference change rebuilds the rail; the flag keeps this menu open through it.
                _navMenuPinning = true;
                // The flag is reset in finally, so an exception in the toggle cannot leave the
                // menu unable to close.
                try { togglePin(); }
                finally { _navMenuPinning = false; }
                ShowPinState();
            };
            Grid.SetColumn(pin, 1);
            row.Children.Add(pin);
            _navMenuFocusables.Add(pin);
        }
        // The panel host is not focusable; keyboard focus goes to the row's own buttons, which are
        // already in _navMenuFocusables.
        var host = FxMenuItem.CreatePanelHost(row);
        host.Variant = FxContextMenuVariant.Default;
        host.Focusable = false;
        menu.Items.Add(host);
    }

    /// <summary>
    /// A rail plugin's icon: its 24x24 path drawn as a rounded stroke and scaled to size. The
    /// stroke follows the rail icon brush until a caller recolours it.
    /// </summary>
    private static Control CreateRailPluginGlyph(Geometry glyph, double size)
    {
        var path = new Avalonia.Controls.Shapes.Path
        {
            Data = glyph,
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round
        };
        // The stroke is bound as a dynamic resource, so theme changes recolour the plugin icon.
        path.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(AiShellThemeResources.RailIconBrushKey));
        // A 24x24 canvas matches the path's coordinate space, and the Viewbox scales it to the
        // requested size.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);
        return new Viewbox { Width = size, Height = size, IsHitTestVisible = false, Child = canvas };
    }

    /// <summary>
    /// An icon resource for a menu row. With a brush the icon's drawing masks a surface painted in
    /// that brush, so the glyph takes the brush's colour; without one the icon keeps its own fill.
    /// </summary>
    private static Control CreateNavMenuResourceGlyph(string iconKey, double size, IBrush? foreground)
    {
        // Without a brush, the icon control draws with its own fill.
        if (foreground is null)
            return new GalvaRiaIcon { IconKey = iconKey, Width = size, Height = size, IsHitTestVisible = false };
        // Only the alpha of the icon drawing matters to the opacity mask, so the brush passed to
        // GetIconDrawing does not change the final colour.
        return new Border
        {
            Width = size,
            Height = size,
            IsHitTestVisible = false,
            Background = foreground,
            OpacityMask = new DrawingBrush(GalvaRiaIcon.GetIconDrawing(iconKey, BrushKeys.IconSecondary)) { Stretch = Stretch.Uniform }
        };
    }

    /// <summary>Stroke icons given as 24x24 path data, at tab icon size.</summary>
    private static Control CreateNavMenuStrokeGlyph(IEnumerable<string> pathData)
        => CreateMenuGlyph(pathData, TabIconSize, 2);

    /// <summary>
    /// Ids that are not listed return an empty array.
    /// </summary>
    private static string[] MoreMenuIconPaths(string id)
        => id switch
        {
            "files" => ["M16 6l4 14", "M12 6v14", "M8 8v12", "M4 4v16"],
            "projects" => ["m6 14 1.5-2.9A2 2 0 0 1 9.24 10H20a2 2 0 0 1 1.94 2.5l-1.54 6a2 2 0 0 1-1.95 1.5H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h3.9a2 2 0 0 1 1.69.9l.81 1.2a2 2 0 0 0 1.67.9H18a2 2 0 0 1 2 2v2"],
            "more.backtest" => ["M14 2v6a2 2 0 0 0 .245.96l5.51 10.08A2 2 0 0 1 18 22H6a2 2 0 0 1-1.755-2.96l5.51-10.08A2 2 0 0 0 10 8V2", "M6.453 15h11.094", "M8.5 2h7"],
            _ => Array.Empty<string>()
        };

    // 侧栏展开时前四项已在侧栏上，菜单只列其余市场项。
    private void BuildMarketMenuRows(FxContextMenu menu)
    {
        // With the rail collapsed, every market item is listed.
        IEnumerable<AiMarketNavItem> items = _railState.IsExpanded
            ? AiNavCatalog.MarketItems.Skip(4)
            : AiNavCatalog.MarketItems;
        foreach (var marketItem in items)
        {
            var id = marketItem.Id;
            // The row for the current market item uses the hover text brush for both its icon and
            // its label.
            var foregroundKey = FindMarketItemId(_workspace?.CurrentPageKey) == id ? "Brush.TextHover" : "Brush.TextSecondary";
            var menuItem = new FxMenuItem
            {
                Header = marketItem.Title,
                Icon = CreateNavMenuResourceGlyph(MarketMenuIcon(id), ActionMenuIconSize, AiShellThemeResources.GetBrush(foregroundKey))
            };
            menuItem.Classes.Add("ai-workbench-menu-action");
            ControlExtension.SetFontSizeKey(menuItem, FontKeys.Normal);
            ControlExtension.SetForegroundKey(menuItem, foregroundKey);
            AutomationProperties.SetName(menuItem, marketItem.Title);
            menuItem.Click += (_, _) =>
            {
                if (_aiDialogOpen)
                {
                    return;
                }
                // The menu closes before the market item is opened.
                CloseNavMenus();
                NavigateMarketItem(id);
                RefreshShellNavigationState();
            };
            menu.Items.Add(menuItem);
            _navMenuFocusables.Add(menuItem);
        }
    }
}
