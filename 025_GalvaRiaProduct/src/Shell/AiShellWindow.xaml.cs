/*
 * Hosts a native business workspace beside an icon rail, with a title-bar search box, an owned
 * drawer window for business content and a hover preview of home history. AttachWorkspace moves
 * every workspace event and action onto the new view, and page changes then flow through
 * OnNativePageChanged into rail selection, shell navigation state and history recording. Deferred
 * work (the posted split restore, the drawer's Closed callback, the preview timer) re-checks
 * _closed and the captured workspace, window or revision before acting, so stale callbacks do
 * nothing. Client-directory listeners are hooked to the workspace only while
 * ClientDirectoriesChanged has subscribers. OnClosed tears everything down once, in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.Interface.Settings;
using GalvaRia.Logging;
using GalvaRia.Product.Paths;
using GalvaRia.Product.Shell.Copilot;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell;

/// <summary>
/// AI 工作台壳窗口：自绘图标轨道导航，标题栏承载搜索。
/// </summary>
public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
{
    /// <summary>将原生工作台装入左侧容器。</summary>
    public void AttachWorkspace(MainWorkspaceView workspace)
    {
        // Throws before any state changes, so a null argument leaves the current workspace
        // attached and wired.
        System.ArgumentNullException.ThrowIfNull(workspace);
        // 工作台替换前先关闭独立的系统设置窗，避免旧宿主的 OpenTab/返回处理器
        // 继续访问正在切换的会话与导航状态。
        _settingsDialog?.Close();
        // Clearing the three actions and unhooking all four events stops the outgoing view from
        // calling back into this window; removing it from _nativeContent detaches it from the
        // visual tree without disposing it.
        if (_workspace is not null)
        {
            _workspace.OpenSystemSettingsAction = null;
            _workspace.OpenSystemSettingsTabAction = null;
            _workspace.OpenUserFeedbackAction = null;
            _workspace.CurrentPageChanged -= OnNativePageChanged;
            _workspace.TitleSearchSelectionApplied -= OnTitleSearchSelectionApplied;
            _workspace.PortalWorkbenchRequested -= OnPortalWorkbenchRequested;
            _workspace.PortalModuleTabsChanged -= OnPortalModulesChangedForHistory;
            _nativeContent.Children.Remove(_workspace);
        }
        // The host is emptied before the old bar is disposed, so a disposed control never stays in
        // the tree; each attached workspace gets a fresh bottom bar.
        _bottomBarHost.Child = null;
        _bottomBar?.Dispose();
        _bottomBar = new ShellBottomIndexBar();
        _bottomBarHost.Child = _bottomBar;
        // The client-directory observer may still point at the previous workspace here;
        // EnsureClientDirectoryObserver rebinds on its next call because the reference no longer
        // matches.
        _workspace = workspace;
        BindNativeToolActions(workspace);
        workspace.IsVisible = true;
        _nativeContent.Children.Add(workspace);
        // Handlers are attached after the view is added, and the selection refresh uses the view's
        // current key so the rail matches whatever page it opened on.
        workspace.CurrentPageChanged += OnNativePageChanged;
        workspace.TitleSearchSelectionApplied += OnTitleSearchSelectionApplied;
        workspace.PortalWorkbenchRequested += OnPortalWorkbenchRequested;
        workspace.PortalModuleTabsChanged += OnPortalModulesChangedForHistory;
        RefreshNativePageSelection(workspace.CurrentPageKey);

        // 如果 web 内容已就绪，更新启动状态以反映原生工作台也已就绪
        if (_webContentReady)
        {
            // Runs only once the web side has reported ready; otherwise the startup state is left
            // for the web-ready path to update.
            SetStartupState(true, null, false);
        }
    }

    /// <summary>
    /// A null pageKey keeps the current page and only re-applies selection and the pending split
    /// restore.
    /// </summary>
    public void ShowNativeWorkspace(string pageKey = null)
    {
        if (_closed) return;
        // These two keys are routed to the settings window and the feedback action and never
        // switch the workspace page.
        if (pageKey == "系统设置")
        {
            ShowSystemSettings(null);
            return;
        }
        if (pageKey == "反馈")
        {
            OpenUserFeedbackAction?.Invoke();
            return;
        }

        // The restore is scheduled before the switch, but its posted callback runs later and
        // compares against CurrentPageKey then. Example: in "aiExpanded" with pageKey "A", the
        // post captures "A", TrySwitchToPage("A") runs, and the callback sees "A" and leaves AI
        // mode; if the switch failed the keys differ and the layout stays.
        var previousWorkbenchPage = pageKey ?? _workspace?.CurrentPageKey;
        ScheduleNativePageSplitRestore(previousWorkbenchPage);
        if (pageKey is not null)
        {
            _workspace?.TrySwitchToPage(pageKey);
        }
        // Falls back from the page actually shown, to the requested key, to an empty string when
        // no workspace is attached.
        var page = _workspace?.CurrentPageKey ?? pageKey ?? string.Empty;
        RefreshNativePageSelection(page);
    }

    /// <summary>失去激活状态反馈；焦点状态交由 Avalonia 管理。</summary>
    public void BlurTitleSearch()
    {
        // Focus moves to the native host only when the search box has it; otherwise focus is left
        // where it is.
        if (_search.IsFocused)
            _nativeHost.Focus(NavigationMethod.Unspecified);
    }

    /// <summary>窗口级渲染诊断：不启动监听，不影响生产访问。</summary>
    public void ToggleRenderDiagnostics()
    {
        try
        {
            // Any overlay combination other than None counts as on, so a call either switches
            // everything off or shows only the FPS overlay.
            RendererDiagnostics.DebugOverlays = RendererDiagnostics.DebugOverlays == RendererDebugOverlays.None
                ? RendererDebugOverlays.Fps
                : RendererDebugOverlays.None;
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            LogHelper.Quote.LogError("[AiShell] Renderer diagnostics unavailable: " + ex.GetType().Name);
        }
    }

    public void OpenShellDrawer(GalvaRiaShellDrawerRequest request)
    {
        // Content-only requests go to the chart drawer, so the chrome argument passed to
        // GalvaRiaWindow below is always true on this path.
        if (request.ChromeMode == GalvaRiaShellDrawerChromeMode.ContentOnly)
        {
            OpenChartDrawer(request);
            return;
        }

        // Any previous drawer is closed without its cancel action, so at most one drawer window
        // exists and its cancel action is the one stored next.
        CloseShellDrawer(runCancelAction: false);
        _drawerCancel = request.CancelAction;
        var window = new GalvaRiaWindow(
            request.Title,
            request.Content,
            request.DrawerWidth,
            Math.Max(400, ClientSize.Height - HeaderHeight),
            true,
            GalvaRiaWindowCloseMode.Hide,
            false,
            request.ChromeMode != GalvaRiaShellDrawerChromeMode.ContentOnly,
            null);
        _drawerWindow = window;
        window.Closed += (_, _) =>
        {
            // GalvaRiaWindow.Dispose intentionally preserves Content to avoid
            // double-detaching window chrome. When a business window itself
            // closes without going through OnDrawerHostClose, detach Content
            // here so its LifetimeScope/HostContext subtree is not retained
            // through a completed channel rental.
            window.Content = null;
            // A drawer replaced by a newer one must not clear the newer window's fields or run its
            // cancel action.
            if (!ReferenceEquals(_drawerWindow, window)) return;
            _drawerWindow = null;
            var action = _drawerCancel;
            _drawerCancel = null;
            action?.Invoke();
        };
        // Not awaited; failures to show are caught and logged inside ShowOwnedDrawerAsync.
        _ = ShowOwnedDrawerAsync(window);
    }

    public void CloseShellDrawer(bool runCancelAction)
    {
        // The chart drawer is closed first, with the same cancel choice.
        CloseChartDrawer(runCancelAction);
        var window = _drawerWindow;
        var action = _drawerCancel;
        // Fields are cleared before Close, so the Closed handler's reference check fails and the
        // cancel action runs at most once, here, and only when requested.
        _drawerWindow = null;
        _drawerCancel = null;
        window?.Close();
        if (runCancelAction)
            action?.Invoke();
    }

    private async Task ShowOwnedDrawerAsync(GalvaRiaWindow window)
    {
        try
        {
            // The awaited task completes when the window closes, so normal closing reaches no
            // further code.
            await window.ShowDialog(this);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[AiShell] Open owned business window failed: " + ex.GetType().Name);
            // Cleanup runs only if this window is still the current drawer, and then it also runs
            // the cancel action.
            if (ReferenceEquals(_drawerWindow, window))
                CloseShellDrawer(runCancelAction: true);
        }
    }

    // ─── 工具函数 ────────────────────────────────

    private Control BuildNativeHeader() => new FxBorder { Height = 0, IsHitTestVisible = false };
    public void ToggleWindowMaximized()
    {
        if (_closed) return;
        // Any state other than Maximized, including Minimized, switches to Maximized.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Buttons as tall as the title bar get a 44-wide hit area; every other height gets 30.
    /// </summary>
    private static FxButton IconButton(string title, string icon, Action click, double height = 30, double iconSize = 20)
    {
        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Icon,
            IconKey = icon,
            IconSize = iconSize,
            IsIconHighlightEnabled = true,
            Width = height == TitleBarHeight ? 44 : 30,
            Height = height,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Bound as a dynamic resource so the hover background follows theme resource changes.
        button.Bind(FxButton.HoverBackgroundProperty,
            new DynamicResourceExtension("Brush.Transparent"));
        // The same title serves as the automation name and the tooltip.
        AutomationProperties.SetName(button, title);
        ToolTip.SetTip(button, title);
        button.Click += (_, _) => click();
        return button;
    }

    private void OnNativePageChanged(string page)
    {
        if (_closed) return;
        InvalidatePluginPageSelection();
        ClearPendingWebPage();
        // During startup a user page change drops any queued web page or Copilot request and
        // records that a native page was chosen.
        if (_startupPending)
        {
            _queuedStartupWebPage = null;
            _queuedStartupCopilot = false;
            _startupNativePageSelected = true;
        }
        // Only applies outside startup while AI is expanded; the page passed is the one now
        // active, so the posted check matches it.
        if (!_startupPending && _layoutMode == "aiExpanded")
        {
            // 原生菜单切换页面必须落到用户当前激活的业务页，而不是上一个主题页。
            ScheduleNativePageSplitRestore(page);
        }
        RefreshNativePageSelection(page);
        RefreshShellNavigationState();
        // Navigation is recorded last, after selection and shell state reflect the new page.
        RecordNavigation();
    }

    private void ScheduleNativePageSplitRestore(string page)
    {
        var workspace = _workspace;
        // Nothing is posted during startup, outside "aiExpanded", without a workspace, or for a
        // null page.
        if (_closed || _startupPending || _layoutMode != "aiExpanded"
            || workspace is null || page is null)
        {
            return;
        }
        // The captured revision and workspace let the posted callback bail out if any layout
        // intent was made after this call, the workspace was swapped, or the shown page no longer
        // equals page (ordinal comparison).
        var intentRevision = _layoutIntentRevision;
        Dispatcher.UIThread.Post(() =>
        {
            if (_closed || _startupPending || intentRevision != _layoutIntentRevision
                || _layoutMode != "aiExpanded"
                || _workspace is null
                || !ReferenceEquals(_workspace, workspace)
                || !string.Equals(_workspace.CurrentPageKey, page, StringComparison.Ordinal))
            {
                return;
            }
            // StartupChatHidden picks a full native layout over the split with chat.
            SetLayoutMode(StartupChatHidden ? "nativeExpanded" : "split");
        });
    }

    private void RefreshNativePageSelection(string page)
    {
        // The active shell page is left unchanged while a placeholder page is shown or while AI is
        // expanded.
        if (_placeholderPage is null && _layoutMode is "nativeExpanded" or "split")
            _activeShellPage = AiShellPages.NativePageForKey(page);
    }

    private void WireSearch()
    {
        GalvaRiaAutomation.SetControl(_search, "标题栏行情搜索",
            "输入代码、名称或简称搜索所有市场", AutomationControlType.Edit);
        _search.GotFocus += (_, _) =>
        {
            SetTitleSearchExpanded(true);
            TitleSearchFocused?.Invoke(_search, TitleSearchText);
        };
        _search.LostFocus += (_, _) =>
        {
            SetTitleSearchExpanded(false);
            TitleSearchLostFocus?.Invoke(_search, TitleSearchText);
        };
        _search.TextChanged += (_, _) =>
        {
            // Lets programmatic text updates skip the interceptor and change listeners.
            if (_suppressSearchChanges) return;
            // A true result consumes the change; false or no interceptor passes it to
            // TitleSearchTextChanged.
            if (TitleSearchTextInterceptor?.Invoke(_search, TitleSearchText) == true)
                return;
            TitleSearchTextChanged?.Invoke(_search, TitleSearchText);
        };
        _search.KeyDown += (_, e) =>
        {
            // Subscribers see the key, Escape included, while focus is still in the box; blurring
            // follows.
            TitleSearchKeyDown?.Invoke(_search, TitleSearchText, e);
            if (e.Key == Key.Escape) BlurTitleSearch();
        };
        // A tunnelling handler on the window receives text input before the target control does.
        AddHandler(InputElement.TextInputEvent, OnAmbientTitleSearchTextInput, RoutingStrategies.Tunnel);
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Set first so every _closed guard elsewhere returns early while teardown runs.
        _closed = true;
        PrefillCopilotDraftAction = null;
        // Copying the keys keeps enumeration valid if closing a tab removes its dictionary entry.
        foreach (var id in _articleTabs.Keys.ToArray()) CloseArticleTab(id);
        CloseMessageCenterPopup();
        CloseAccountMenu();
        OnIconRailClosed();
        _bottomBarHost.Child = null;
        _bottomBar?.Dispose();
        _bottomBar = null;
        _shellThemeResources.Dispose();
        DismissHomeHistory(revealChat: false);
        CloseTabMenu();
        CloseCopilotLayout();
        // Runtime and its rented channels are dependencies of services saved by
        // the API navigation handler. Clearing the API only after shutdown made
        // its registrations release already-reset channels.
        ProductWorkspace.ShutdownCompositionResources();
        // The same unhooking as in AttachWorkspace, so the view stops calling back into the closed
        // window.
        if (_workspace is not null)
        {
            _workspace.OpenSystemSettingsAction = null;
            _workspace.OpenSystemSettingsTabAction = null;
            _workspace.OpenUserFeedbackAction = null;
            _workspace.CurrentPageChanged -= OnNativePageChanged;
            _workspace.TitleSearchSelectionApplied -= OnTitleSearchSelectionApplied;
            _workspace.PortalWorkbenchRequested -= OnPortalWorkbenchRequested;
            _workspace.PortalModuleTabsChanged -= OnPortalModulesChangedForHistory;
        }
        _workspace = null;
        // 原生视图不 Dispose，只做面板父子清理；主题资源随本实例释放。
        _nativeContent.Children.Clear();
        _nativeHost.Child = null;
        CloseShellDrawer(runCancelAction: false);
        // Unsubscribing itself makes this cleanup run once.
        Closed -= OnClosed; // 一次性清理
    }

    public void SetPinnedNavigationEntries(
        IReadOnlyList<(string Title, string Url)> entries,
        Func<string, bool> open, Action<string> remove)
    {
        // Throws when called off the UI thread.
        Dispatcher.UIThread.VerifyAccess();
        _openPinnedNavigationEntry = open;
        _removePinnedNavigationEntry = remove;
        // The callbacks are replaced even when closed or unchanged; the rail is rebuilt only when
        // the entry tuples differ element by element.
        if (_closed || _pinnedNavigationEntries.SequenceEqual(entries)) return;
        // Stored as a new array, so later changes to the caller's list do not reach the rail.
        _pinnedNavigationEntries = entries.ToArray();
        RebuildIconRailItems();
    }
    /// <summary>
    /// 账面中心目录变化事件。只在有订阅时监听真实的业务页与插件页树变化；
    /// 窗口布局以及用户的滚动、选中等行为态不会进入此事件。
    /// </summary>
    public event Action ClientDirectoriesChanged
    {
        // Each added handler makes sure the workspace is observed; removing the last one detaches
        // the observer.
        add
        {
            _clientDirectoriesChanged += value;
            EnsureClientDirectoryObserver();
        }
        remove
        {
            _clientDirectoriesChanged -= value;
            if (_clientDirectoriesChanged is null)
                DetachClientDirectoryObserver();
        }
    }

    private void OnClientPageChanged(string _) => OnClientDirectoriesChanged();

    private void OnClientDirectoriesChanged()
    {
        _clientDirectoriesChanged?.Invoke();
    }

    public bool EnsureClientDirectoryObserver()
    {
        // With no subscribers or no workspace, any old hook is released and false is returned.
        if (_clientDirectoriesChanged is null || _workspace is null)
        {
            DetachClientDirectoryObserver();
            return false;
        }
        // Already observing this exact workspace instance, so nothing is rehooked.
        if (ReferenceEquals(_clientDirectoryObservedWorkspace, _workspace)) return true;

        // A swapped workspace is unhooked before the current one is hooked, so events from only
        // one view reach the subscribers.
        DetachClientDirectoryObserver();
        _clientDirectoryObservedWorkspace = _workspace;
        _clientDirectoryObservedWorkspace.CurrentPageChanged += OnClientPageChanged;
        _clientDirectoryObservedWorkspace.PortalModuleTabsChanged += OnClientDirectoriesChanged;
        return true;
    }

    private void DetachClientDirectoryObserver()
    {
        if (_clientDirectoryObservedWorkspace is null) return;
        _clientDirectoryObservedWorkspace.CurrentPageChanged -= OnClientPageChanged;
        _clientDirectoryObservedWorkspace.PortalModuleTabsChanged -= OnClientDirectoriesChanged;
        _clientDirectoryObservedWorkspace = null;
    }

    public bool IsClientWorkspaceReady => !_closed && _workspace is not null;

    public IReadOnlyList<MainWorkspaceView.ClientDirectory> GetClientDirectorySnapshot()
    {
        EnsureClientDirectoryObserver();
        // An empty array stands in when no workspace is attached.
        return _workspace?.GetClientDirectories() ?? Array.Empty<MainWorkspaceView.ClientDirectory>();
    }

    public string GetClientCurrentPageName()
    {
        EnsureClientDirectoryObserver();
        return _workspace?.GetClientCurrentPageName() ?? string.Empty;
    }

    // 帮助弹窗必须在一次 Dispatcher 事务内完成“读取目录 → 切页”，避免
    // AccessibleName 在两次调用之间因会话/布局变化而复用旧唯一 ID。
    public bool TryNavigateClientDirectory(string id)
    {
        EnsureClientDirectoryObserver();
        // Refused while closed, while an AI dialog is open, or with no workspace.
        if (_closed || _aiDialogOpen || _workspace is null) return false;

        // Market ids are checked first, so an id that is both a market item and a directory entry
        // opens the market item.
        var marketIndex = AiNavCatalog.MarketItems.FirstOrDefault(item => item.Id == id);
        if (marketIndex is not null)
        {
            // 指数已内联到一级导航；账面通过与搜索选择完全一致的路径直接打开对应已收藏的指数详情。
            NavigateMarketItem(id);
            return true;
        }

        if (!_workspace.TryNavigateClientDirectory(id)) return false;
        // Called with no key, so it only re-applies the split restore and selection for the page
        // the directory navigation just opened.
        ShowNativeWorkspace();
        SetNativeNavigationLayout();
        SetActiveShellPage(AiShellPages.NativePageForKey(_workspace.CurrentPageKey));
        return true;
    }

    // ============================================================
    // 首页历史悬停预览（Arc 风格）
    // ============================================================

    /// <summary>预览浮层当前是否显示；浮层贴 body 左缘，ShellHome 据此让出首行。</summary>
    public bool HomeHistoryPeekVisible { get; private set; }

    /// <summary>预览显隐状态变化事件。</summary>
    public event Action HomeHistoryPeekChanged;

    /// <summary>什么时候允许悬停预览历史。不可预览时任何已显示的预览立即收起。</summary>
    private bool CanPeekHomeHistory =>
        _railCatalogReady && HistoryInteractive
        && !_startupFailed && !_copilotDetached && !_assistantFloating
        && !IsSystemSettingsPageActive
        && _navMenu is null
        && _pendingWebPage is null
        && (_layoutMode == "nativeExpanded"
            || CanChangeWebWorkspaceCopilot && !WebWorkspaceCopilotVisible);

    private void WireHomeHistoryPeek(Control anchor)
    {
        _homeHistoryAnchor = anchor;
        anchor.PointerEntered += (_, e) => BeginHomeHistoryPeek(anchor, e);
        // Leaving before the preview appears stops the timer and cancels the pending open; once
        // visible, closing is left to the outside-time check.
        anchor.PointerExited += (_, _) => { if (!HomeHistoryPeekVisible) _homeHistoryTimer.Stop(); };
        anchor.PointerEntered += OnHomeHistoryPointer;
        anchor.PointerMoved += OnHomeHistoryPointer;
        // Any press on the anchor closes the preview without showing Copilot.
        anchor.PointerPressed += (_, _) => DismissHomeHistory(revealChat: false);
        anchor.PointerExited += OnHomeHistoryPointer;
    }

    // ① 悬停入口（含停留后离开重触发）② 浮层外指针离开即判定开始计时；
    //    鼠标经边线直插浮层时地址栏暂离属正常旅行，计时会被浮层内停留清除。
    private void OnHomeHistoryPointer(object sender, PointerEventArgs e)
    {
        // Tracked only for a mouse while the preview is visible and both anchor and body can be
        // mapped into window coordinates.
        if (!HomeHistoryPeekVisible || e.Pointer.Type != PointerType.Mouse
            || _homeHistoryAnchor is not { } anchor
            || anchor.TranslatePoint(default, this) is not { } anchorPoint
            || _body.TranslatePoint(default, this) is not { } bodyPoint) return;

        var point = e.GetPosition(this);
        // The preview sits at the body's right edge when Copilot is docked and this is not the
        // native overlay, else at its left edge. Example: body at x 60 and width 1000 gives 1060
        // minus HistoryPeekWidth on the right.
        var peekX = !IsNativeHistoryOverlay && _copilotDockSide != CopilotDockSide.None
            ? bodyPoint.X + _body.Bounds.Width - HistoryPeekWidth
            : bodyPoint.X;
        var panel = new Rect(peekX, bodyPoint.Y, 278, _body.Bounds.Height);
        if (new Rect(anchorPoint, anchor.Bounds.Size).Contains(point) || panel.Contains(point))
        {
            // Zero means the pointer is inside; the first outside event stamps the time and later
            // ones keep it, so the close delay counts from the first exit.
            _homeHistoryOutside = 0;
        }
        else if (_homeHistoryOutside == 0)
        {
            _homeHistoryOutside = Environment.TickCount64;
        }
    }

    private void OnHomeHistoryTick(object sender, EventArgs e)
    {
        // Closes the preview once peeking is no longer allowed or the anchor has left the visual
        // tree.
        if (!(CanPeekHomeHistory && _homeHistoryAnchor is { } tickAnchor
              && Avalonia.VisualTree.VisualExtensions.IsAttachedToVisualTree(tickAnchor)))
        {
            DismissHomeHistory(revealChat: false);
            return;
        }

        var now = Environment.TickCount64;
        // Opens after 600 ms of hover. Example: entry at 1000 with 60 ms ticks; the tick at 1600
        // or later opens it, so it can appear up to one interval late.
        if (!HomeHistoryPeekVisible && now - _homeHistoryEntered >= 600)
        {
            SetHomeHistoryPeek(true);
        }

        // Closes once the pointer has stayed outside anchor and panel for 180 ms.
        if (_homeHistoryOutside != 0 && now - _homeHistoryOutside >= 180)
        {
            DismissHomeHistory(revealChat: false);
        }
    }

    /// <summary>收起历史预览；revealChat 时随后显示 Copilot。</summary>
    public bool DismissHomeHistory(bool revealChat)
    {
        // Timer and anchor are reset even when nothing is shown, which also cancels a pending
        // open; false means no preview was visible.
        _homeHistoryTimer.Stop();
        _homeHistoryAnchor = null;
        if (!HomeHistoryPeekVisible) return false;
        SetHomeHistoryPeek(false);
        if (revealChat)
        {
            // Revealing prefers the web workspace Copilot; otherwise the split layout is used
            // while peeking is still allowed.
            if (CanChangeWebWorkspaceCopilot)
                SetWebWorkspaceCopilotVisible(true);
            else if (CanPeekHomeHistory)
                SetLayoutMode("split");
        }
        return true;
    }

    private void SetHomeHistoryPeek(bool visible)
    {
        HomeHistoryPeekVisible = visible;
        // The flag is updated even after closing, but layout and the change event run only on an
        // open window.
        if (!_closed)
        {
            ApplyEmbeddedLayoutMode();
            HomeHistoryPeekChanged?.Invoke();
        }
    }

    /// <summary>The timer drives both the delayed opening and the delayed closing of the preview.</summary>
    private void InitializeHomeHistoryPeek()
    {
        // The 60 ms tick sets how precisely both the 600 ms open delay and the 180 ms close delay
        // are met.
        _homeHistoryTimer.Interval = TimeSpan.FromMilliseconds(60);
        _homeHistoryTimer.Tick += OnHomeHistoryTick;
        Closed += (_, _) => _homeHistoryTimer.Stop();
    }

    /// <summary>
    /// A mouse entering the home anchor starts the hover delay; OnHomeHistoryTick opens the preview
    /// once it has passed and the pointer has not left the anchor in the meantime.
    /// </summary>
    private void BeginHomeHistoryPeek(Control anchor, PointerEventArgs e)
    {
        // Ignored when already visible, for touch or pen, or when peeking is not allowed.
        if (HomeHistoryPeekVisible || e.Pointer.Type != PointerType.Mouse || !CanPeekHomeHistory)
            return;
        _homeHistoryAnchor = anchor;
        _homeHistoryEntered = Environment.TickCount64;
        // A fresh hover clears any outside stamp left from an earlier pass.
        _homeHistoryOutside = 0;
        _homeHistoryTimer.Start();
    }

    /// <summary>
    /// Switching the portal module is a navigation of its own and is recorded; any other change
    /// of the module list (rename, close) can only change which history entries are available.
    /// </summary>
    private void OnPortalModulesChangedForHistory()
    {
        if (_closed)
            return;
        var moduleId = _workspace?.CurrentPortalModuleId;
        // A changed module id counts as navigation and is recorded; otherwise only the title-bar
        // buttons are refreshed.
        if (moduleId != _historyPortalModuleId)
        {
            _historyPortalModuleId = moduleId;
            RecordNavigation();
            return;
        }
        RefreshTitleBarButtons();
    }

    private bool IsNativeHistoryOverlay => HomeHistoryPeekVisible && _layoutMode == "nativeExpanded";

    public event Action<string> WebPageRequested;
    public string ActiveShellPage => _activeShellPage;

    private void OnAccountMenuRequested(Control anchor)
    {
        OpenShellActionMenu(anchor, false, null);
    }

    private void OnMarketMenuRequested(Control anchor, bool viaKeyboard)
    {
        // Market and More share one menu builder, told apart by the flag.
        OpenNavMenu(anchor, true, viaKeyboard);
    }

    private void OnMoreMenuRequested(Control anchor, bool viaKeyboard)
    {
        OpenNavMenu(anchor, false, viaKeyboard);
    }

    // ─── 图标轨道菜单 ────────────────────────────
    private void BuildIconRail()
    {
        // Without a resolvable user identity, preferences are loaded with a null path.
        var path = CurrentUserStorageIdentity.TryResolve(out var identity)
            ? AiProductPaths.GetShellNavigationPath(identity) : null;
        _navPrefs = AiNavPreferences.Load(path);
        _navPrefs.Changed += OnNavPreferencesChanged;
        _iconRail.SetBackgroundKey("Brush.AiShell.RailBackground");
        _iconRail.Child = _iconRailLayout;

        var topScroll = new FxScrollViewer
        {
            Content = _topRailItems,
            Background = Brushes.Transparent, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        FxComponentThemeBinder.SetPreserveBackgroundBinding(topScroll, true);
        // Top items scroll inside the first row with hover highlighting; bottom items take row 1
        // below them.
        _iconRailLayout.Children.Add(WithRailHover(topScroll, _topRailHover));
        var bottom = WithRailHover(_bottomRailItems, _bottomRailHover);
        _iconRailLayout.Children.Add(bottom);
        Grid.SetRow(bottom, 1);

        // Rail capacity is recomputed whenever the scroll area resizes.
        topScroll.SizeChanged += (_, _) => UpdateRailCapacity();
        // Scrolling hides the top hover highlight, which would otherwise stay over an item that
        // has moved.
        topScroll.ScrollChanged += (_, _) => _topRailHover.Opacity = 0;
        _topRailItems.PointerExited += (_, _) => _topRailHover.Opacity = 0;
        _bottomRailItems.PointerExited += (_, _) => _bottomRailHover.Opacity = 0;

        Grid.SetColumn(_iconRail, 0);
        Grid.SetRow(_iconRail, 1);
        _layoutRoot.Children.Add(_iconRail);
        // 绑定初始宽度与列定义，确保首帧即与偏好一致。
        ApplyIconRailState(force: true);
        // Later layout and window property changes keep the rail in step with the window.
        LayoutChanged += OnIconRailLayoutChanged;
        PropertyChanged += OnIconRailWindowPropertyChanged;
    }
    /// <summary>
    /// Falls back to Width and then to 1280. Example: before first layout, with ClientSize 0 and
    /// Width NaN, the rail resolves against 1280.
    /// </summary>
    private double IconRailWindowWidth =>
        ClientSize.Width > 0 ? ClientSize.Width : double.IsNaN(Width) ? 1280 : Width;

    private void OnIconRailWindowPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ClientSizeProperty)
        {
            // A resize closes the bottom tools menu and re-resolves the rail without forcing a
            // rebuild.
            CloseBottomToolsMenu();
            ApplyIconRailState(force: false);
        }
        else if (e.Property == WindowStateProperty)
            UpdateTitleBarLeftInset();
    }
    /// <summary>
    /// Preference changes force a rebuild even when the resolved state is unchanged.
    /// </summary>
    private void OnNavPreferencesChanged() => ApplyIconRailState(force: true);

    internal void ToggleIconRailExpanded()
    {
        // Only the preference is written here; ApplyIconRailState runs from
        // OnNavPreferencesChanged when the preferences raise Changed.
        if (!_railState.CanToggle) return;
        _navPrefs.SetRailExpanded(!_railState.IsExpanded);
    }

    /// <summary>按当前客户端宽度和用户偏好应用导航宽度；只有影响呈现或交互的变化才重建。</summary>
    private void ApplyIconRailState(bool force)
    {
        if (_closed) return;
        // The state comes from the window width and the saved expansion preference; without force,
        // a result equal to the current state skips the rebuild.
        var state = AiNavRailLayout.Resolve(IconRailWindowWidth, _navPrefs.RailExpanded);
        if (!force && state == _railState) return;

        _railState = state;
        _iconRail.Width = state.Width;
        _topRailItems.Spacing = state.IsExpanded ? 0 : 0;
        _bottomRailItems.Spacing = 0;
        _bottomRailItems.Margin = new Thickness(0, 12, 0, 8);
        // Column 0 gets the same width as the rail so the content column starts right after it.
        _layoutRoot.ColumnDefinitions[0].Width = new GridLength(state.Width);

        RebuildIconRailItems();
    }
}
