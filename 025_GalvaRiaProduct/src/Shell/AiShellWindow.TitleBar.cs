/*
 * Builds the window's title bar and runs its back and forward history across web pages, native
 * pages and article tabs. The title bar holds the brand mark, back and forward buttons, rail,
 * history and Copilot toggles, the search box and the component toolbox button. A native history
 * entry is replayed at once and committed as soon as its page shows. A web entry waits in
 * _pendingHistoryEntry until ApplyWebRoute receives the matching route, or until a ten-second
 * timeout marks its target unavailable. _historySuppressed and _replayingHistory keep
 * RecordNavHistory from adding entries mid-switch, and RefreshTitleBarButtons recomputes every
 * button after each change.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.Settings;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell
{
/// <summary>AI-native main window: background AI site, drawer cards, native workspace and floating assistant.</summary>
public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
{
    /// <summary>
    /// Applies a page, session and target the web side now shows. The guards run in order: a closed
    /// window ignores it, a deferred presentation of this same page is ended, an article in front
    /// drops the route, and nativeExpanded layout only takes the page it requested.
    /// </summary>
    public void ApplyWebRoute(string page, string sessionId, string targetId, AiNavEntry? historyOrigin = null)
    {
        if (_closed)
            return;
        // The deferral ends only for the page that is waiting. The article tab is hidden and any
        // placeholder page removed before the route is applied.
        if (_deferWebPagePresentation && _pendingWebPage == page)
        {
            _deferWebPagePresentation = false;
            HideArticleTab(false);
            _placeholderPage = null;
            RemovePlaceholderPage();
        }
        // While an article is in front, the route is dropped before the pending history entry or
        // the stored session and target are touched.
        if (_activeArticle is not null)
            return;
        // In nativeExpanded layout, a route for anything other than the requested pending page is
        // ignored. A route that arrives while nothing is pending is ignored too.
        if (_layoutMode == "nativeExpanded" && (_pendingWebPage is null || page != _pendingWebPage))
            return;
        // The origin is recorded before the pending entry is consumed, so it lands as its own
        // entry ahead of whatever this route commits.
        if (historyOrigin is not null)
            _navHistory.Record(historyOrigin);
        // Every route that passes the guards takes and clears the pending entry and disposes its
        // timeout, whether it matches or not. OnHistoryReplayTimedOut compares by reference, so it
        // then finds nothing to act on.
        AiNavEntry? pending = _pendingHistoryEntry;
        _pendingHistoryEntry = null;
        _historyReplayTimeout?.Dispose();
        _historyReplayTimeout = null;
        _webTargetId = targetId;
        _webSessionId = sessionId;
        // A target that has answered is no longer treated as failed by IsNavEntryAvailable.
        if (targetId is not null)
            _unavailableWebTargets.Remove(targetId);
        // In split layout, an unrequested home route only updates the stored session and target.
        // No page switch, history record or button refresh follows.
        if (_layoutMode == "split" && _pendingWebPage is null && page == "home")
            return;
        // When a replay waited for one target and the web side answered with another, the
        // waited-for target is marked unavailable. For example, pending Context "a" and route
        // targetId "b" add "a" to _unavailableWebTargets, so back and forward skip it later.
        string? failedTarget = pending?.Context;
        if (failedTarget is not null && pending?.Context != targetId)
            _unavailableWebTargets.Add(failedTarget);
        // A match needs page, target and session all equal. A partial match counts as a mismatch
        // and clears the pending web page.
        bool matchedPending = pending is not null && pending.Page == page && pending.Context == targetId && pending.SessionId == sessionId;
        if (pending is not null && !matchedPending)
            ClearPendingWebPage();
        // On a match, the entry becomes the history position first. The raised _historySuppressed
        // then keeps the switch itself from recording a duplicate.
        if (matchedPending)
        {
            _navHistory.Commit(pending);
            _historySuppressed++;
        }
        // The finally lowers the counter even if the page switch throws, so later navigation is
        // not left unrecorded.
        try { SetActiveShellPage(page); RecordNavigation(); }
        finally { if (matchedPending) _historySuppressed--; }
        SyncWorkspaceTabs();
        RefreshTitleBarButtons();
    }

    /// <summary>
    /// The host's handler for ToggleHistorySidebar, called with the wanted state. The window's own
    /// flag changes only through SetHistorySidebarCollapsed.
    /// </summary>
    public Action<bool>? SetHistorySidebarCollapsedAction { get; set; }
    /// <summary>
    /// A repeat of the current state returns early, so the buttons refresh only on a real change.
    /// </summary>
    public void SetHistorySidebarCollapsed(bool collapsed)
    {
        if (_closed || _historySidebarCollapsed == collapsed)
            return;
        _historySidebarCollapsed = collapsed;
        RefreshTitleBarButtons();
    }

    /// <summary>
    /// An open article always makes this false, whatever page sits behind it.
    /// </summary>
    private bool IsHomePage => _activeArticle is null && AiShellPages.IsHomePage(_activeShellPage);
    private bool IsCopilotFullscreen => AiShellPages.IsCopilotFullscreen(_layoutMode, _activeShellPage);
    private static double NormalTitleBarLeftInset => AiNavRailVisuals.TitleBarLeftInset(false);
    /// <summary>
    /// Follows the current window state, while NormalTitleBarLeftInset is always the non-fullscreen
    /// value.
    /// </summary>
    private double TitleBarLeftInset => AiNavRailVisuals.TitleBarLeftInset(WindowState == WindowState.FullScreen);
    /// <summary>
    /// The horizontal start of the title-bar buttons. It is the normal inset plus a fixed 66 plus
    /// BrandGap, and it ignores fullscreen.
    /// </summary>
    private static double TitleBarButtonsLeft => NormalTitleBarLeftInset + 66 + BrandGap;
    /// <summary>
    /// Builds a focus ring that other controls overlay. It is not hit-testable, so it never takes
    /// clicks meant for the control. Its brush is bound as a dynamic resource, so it follows theme
    /// changes.
    /// </summary>
    private static Border CreateFocusAdorner(Thickness margin, Thickness borderThickness, CornerRadius cornerRadius, string brushKey)
    {
        Border border = new()
        {
            Margin = margin,
            BorderThickness = borderThickness,
            CornerRadius = cornerRadius,
            IsHitTestVisible = false
        };
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(brushKey));
        return border;
    }

    /// <summary>
    /// Reapplies the fullscreen-dependent left padding and tab strip shift. It returns early until
    /// BuildTitleBar has created the host. A zero offset clears RenderTransform instead of setting
    /// an empty translation.
    /// </summary>
    private void UpdateTitleBarLeftInset()
    {
        if (_titleBarLeftHost is null)
            return;
        _titleBarLeftHost.Padding = new(TitleBarLeftInset, 0, 0, 0);
        double tripOffset = AiNavRailVisuals.TabStripFullscreenOffset(WindowState == WindowState.FullScreen);
        _tabStrip.RenderTransform = tripOffset == 0 ? null : new TranslateTransform(tripOffset, 0);
        RefreshWorkspaceTabs();
    }

    private void BuildTitleBar()
    {
        // The toolbox action checks CanOpenComponentToolbox again on click, because the button's
        // enabled state can lag behind the workspace.
        _componentToolboxButton = TitleBarButton("组件工具箱", IconKeys.CommonToolbox, () =>
        { if (CanOpenComponentToolbox) _workspace?.OpenCustomPageToolbox(this, true); });
        // Only availability changes raised by the current workspace refresh the button. Direct and
        // Bubble together catch the event whether it is raised on the window or bubbles up to it.
        this.AddHandler(MainWorkspaceView.ComponentToolboxAvailabilityChangedEvent, (_, e) =>
        {
            if (ReferenceEquals(e.Source, _workspace)) RefreshComponentToolboxButton();
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        _backButton = TitleBarButton("返回", IconKeys.CommonArrowLeft, () => GoHistory(true));
        _forwardButton = TitleBarButton("前进", IconKeys.CommonArrowRight, () => GoHistory(false));
        // railLayoutToggle gives this button the rail hover brush instead of the title-bar hover
        // brush.
        _railToggleButton = TitleBarToggleButton("收起主导航", IconKeys.CommonPanelLeft, ToggleIconRailExpanded, railLayoutToggle: true);
        _historyToggleButton = TitleBarToggleButton("收起历史栏", IconKeys.CommonPanelLeft, ToggleHistorySidebar);
        _copilotButton = TitleBarToggleButton("Copilot", IconKeys.CommonMessageSquare, ToggleCopilotEntry);
        _railToggleButton.ActiveIconKey = IconKeys.CommonPanelLeftClose;
        _historyToggleButton.ActiveIconKey = IconKeys.CommonPanelLeftClose;
        // The history toggle and the Copilot button share one 28×28 cell. RefreshTitleBarButtons
        // shows the history toggle only on home or Copilot fullscreen, and the Copilot button only
        // outside both, so at most one is visible.
        FxGrid historyAction = new() { Width = 28, Height = 28 };
        historyAction.Children.Add(_historyToggleButton);
        historyAction.Children.Add(_copilotButton);
        Control brandLogo = AiBrandLogo.Create();
        brandLogo.VerticalAlignment = VerticalAlignment.Center;
        brandLogo.Margin = new(0, 0, ActionMenuIconSize, 0);
        FxStackPanel tools = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        tools.Children.Add(brandLogo);
        tools.Children.Add(_backButton);
        tools.Children.Add(_forwardButton);
        tools.Children.Add(historyAction);
        FxGrid titleCommandContent = new();
        _titleBarLeftHost = new() { Child = tools, Padding = new(TitleBarLeftInset, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Sets the same fullscreen tab strip shift as UpdateTitleBarLeftInset, at construction
        // time.
        _tabStrip.RenderTransform = AiNavRailVisuals.TabStripFullscreenOffset(WindowState == WindowState.FullScreen) == 0 ? null : new TranslateTransform(AiNavRailVisuals.TabStripFullscreenOffset(WindowState == WindowState.FullScreen), 0);
        titleCommandContent.Children.Add(_titleBarLeftHost);
        FxStackPanel titleTrailing = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 12, 0)
        };
        titleTrailing.Children.Add(_search);
        titleTrailing.Children.Add(_componentToolboxButton);
        titleCommandContent.Children.Add(titleTrailing);
        FxBorder titleBar = new()
        {
            Child = titleCommandContent,
            Height = TitleBarHeight,
            BorderThickness = new(0),
            CornerRadius = new(0),
            ClipToBounds = true
        };
        BorderExtension.SetBackgroundKey(titleBar, "Brush.SurfacePrimary");
        // Turns presses on empty title-bar space into window moves. Presses on a Button or
        // TextBox, or anything inside one, are left to that control. Only the left button counts,
        // and a double click toggles maximize instead of dragging.
        titleBar.PointerPressed += (_, e) =>
        {
            Visual? visual = e.Source as Visual;
            if (visual is not null && (visual is Button or TextBox || visual.GetVisualAncestors().Any(parent => parent is Button or TextBox)))
                return;
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;
            if (e.ClickCount == 2)
                ToggleWindowMaximized();
            else
                BeginMoveDrag(e);
        };
        Grid.SetRow(titleBar, 0);
        Grid.SetColumnSpan(titleBar, 2);
        _layoutRoot.Children.Add(titleBar);
        // Tunnel routing lets the history shortcuts see keys before the focused child handles
        // them.
        AddHandler(KeyDownEvent, OnHistoryKeyDown, RoutingStrategies.Tunnel);
        // Disposing the replay timer on close stops a pending web replay from firing on a closed
        // window.
        Closed += (_, _) => _historyReplayTimeout?.Dispose();
        // Any layout change is offered to history. RecordNavHistory decides whether it is actually
        // recorded.
        LayoutChanged += _ => RecordNavHistory();
        RefreshTitleBarButtons();
    }
    /// <summary>
    /// The width reserved at the right: a 12 margin, the search box, 12 spacing, and 40 when the
    /// toolbox button is visible. With the expanded search width of 254 and the toolbox shown, that
    /// is 12 + 254 + 12 + 40 = 318.
    /// </summary>
    private double TitleBarRightInset => 12 + _search.Width + 12
        + ((_componentToolboxButton?.IsVisible ?? false) ? 40 : 0);
    /// <summary>
    /// Needs interactive history and the native host showing, with no home page, no Copilot
    /// fullscreen and no article. The workspace must also report a target it can drop components
    /// onto.
    /// </summary>
    private bool CanOpenComponentToolbox => HistoryInteractive && !IsHomePage && !IsCopilotFullscreen && _activeArticle is null && _nativeHost.IsVisible && (_workspace?.CanOpenComponentToolbox ?? false);

    /// <summary>
    /// After a search pick, the market page is shown in the native workspace, and aiExpanded layout
    /// moves to nativeExpanded. Focus moves to the native host in a post at Input priority, which
    /// is skipped if the window has closed by then.
    /// </summary>
    private void OnTitleSearchSelectionApplied()
    {
        _placeholderPage = null;
        RemovePlaceholderPage();
        ShowNativeWorkspace(null);
        if (_layoutMode == "aiExpanded")
            RequestLayoutMode("nativeExpanded");
        SetActiveShellPage("market");
        BlurTitleSearch();
        Dispatcher.UIThread.Post(() =>
        {
            if (!_closed)
                _nativeHost.Focus();
        }, DispatcherPriority.Input);
    }
    private void SetTitleSearchExpanded(bool expanded)
    {
        // The search width feeds TitleBarRightInset, so the tabs are refreshed after every change.
        _search.Width = expanded ? 254 : TitleSearchDefaultWidth;
        RefreshWorkspaceTabs();
    }

    /// <summary>
    /// Redirects printable text typed inside the native workspace into the title search. The first
    /// typed text becomes the search text, the caret goes after it, and the event is marked
    /// handled. It does nothing for handled input, whitespace, control characters, an open settings
    /// dialog, a missing workspace or a hidden native host.
    /// </summary>
    private void OnAmbientTitleSearchTextInput(object? sender, TextInputEventArgs e)
    {
        if (e.Handled || !HistoryInteractive || _workspace is null || _settingsDialog is not null
            || !_nativeHost.IsVisible || string.IsNullOrWhiteSpace(e.Text)
            || e.Text.Any(char.IsControl)
            || e.Source is not Visual source)
            return;
        // Walks from the source up through its ancestors. Any text-entry control on the path keeps
        // the keystroke where it is. The text is redirected only when _nativeHost is the source or
        // one of its ancestors.
        bool nativeOnlyFocus = ReferenceEquals(source, _nativeHost);
        foreach (Visual visual in source.GetVisualAncestors().Prepend(source))
        {
            if (ReferenceEquals(visual, _nativeHost))
                nativeOnlyFocus = true;
            if (visual is TextBox or ComboBox or MenuItem || visual is Control control && IsSearchTextInputOwner(control))
                return;
        }
        if (!nativeOnlyFocus)
            return;
        _search.Focus();
        _search.Text = e.Text;
        _search.CaretIndex = e.Text.Length;
        e.Handled = true;
    }

    /// <summary>
    /// Matches input controls by type-name fragments, ignoring case, so controls that don't derive
    /// from TextBox are still left alone. A type named NumericUpDown matches "Numeric". WebView
    /// hosts are kept as well.
    /// </summary>
    private static bool IsSearchTextInputOwner(Control control)
    {
        string type = control.GetType().Name;
        return type.Contains("TextBox", StringComparison.OrdinalIgnoreCase)
            || type.Contains("TextInput", StringComparison.OrdinalIgnoreCase)
            || type.Contains("ComboBox", StringComparison.OrdinalIgnoreCase)
            || type.Contains("AutoComplete", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Numeric", StringComparison.OrdinalIgnoreCase)
            || type.Contains("DatePicker", StringComparison.OrdinalIgnoreCase)
            || type.Contains("TimePicker", StringComparison.OrdinalIgnoreCase)
            || type.Contains("WebView", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Acts under the same condition that makes the history toggle visible. It asks the host for
    /// the opposite of the current state.
    /// </summary>
    private void ToggleHistorySidebar()
    { if (!_closed && (IsHomePage || IsCopilotFullscreen)) SetHistorySidebarCollapsedAction?.Invoke(!_historySidebarCollapsed); }
    /// <summary>
    /// Builds a plain title-bar button with transparent normal and border brushes. Pointer, focus
    /// and pressed changes all re-run UpdateTitleBarButtonVisual. The rail toggle class is what
    /// lets that static method pick the rail hover brush and keep the plain icon on hover.
    /// </summary>
    private static FxButton TitleBarButton(string title, string icon, Action click, bool railLayoutToggle = false, bool offsetFocus = false)
    {
        FxButton button = IconButton(title, icon, click, 28, TabIconSize);
        button.Width = 28;
        button.CornerRadius = new(6);
        button.Padding = new(6);
        button.BorderThickness = new(1);
        button.Opacity = 1;
        button.IsIconHighlightEnabled = false;
        button.IconFillColorKey = "Brush.AiShell.RailIcon";
        if (railLayoutToggle)
            button.Classes.Add(TitleBarRailToggleClass);
        button.NormalBackground = Brushes.Transparent;
        button.HoverBackground = AiShellThemeResources.GetBrush(railLayoutToggle
            ? "Brush.AiShell.RailToggleHover"
            : "Brush.AiShell.TitleBarHover");
        button.PressedBackground = AiShellThemeResources.GetBrush("Brush.AiShell.TitleBarPressed");
        button.NormalBorderBrush = Brushes.Transparent;
        button.HoverBorderBrush = Brushes.Transparent;
        button.PressedBorderBrush = Brushes.Transparent;
        // The offset focus ring is used when asked for and always for rail toggles; otherwise the
        // default ring is used.
        button.FocusAdorner = offsetFocus || railLayoutToggle ? V7OffsetFocusAdorner : V7DefaultFocusAdorner;
        button.PointerEntered += (_, _) => UpdateTitleBarButtonVisual(button);
        button.PointerExited += (_, _) => UpdateTitleBarButtonVisual(button);
        button.GotFocus += (_, _) => UpdateTitleBarButtonVisual(button);
        button.LostFocus += (_, _) => UpdateTitleBarButtonVisual(button);
        button.PropertyChanged += (_, e) => { if (e.Property == Button.IsPressedProperty) UpdateTitleBarButtonVisual(button); };
        return button;
    }
    /// <summary>
    /// Builds a toggle-style title-bar button. Its hover and active brushes are set inside
    /// BindThemeTokens with the four keys listed, so they are read again when those theme tokens
    /// change.
    /// </summary>
    private FxToggleButton TitleBarToggleButton(string title, string icon, Action click, bool railLayoutToggle = false)
    {
        FxToggleButton button = new()
        {
            Variant = FxToggleButtonVariant.Toggle,
            IconKey = icon,
            Width = 28,
            Height = 28,
            MinWidth = 28,
            MinHeight = 28,
            Padding = new(6),
            CornerRadius = new(6),
            BorderThickness = new(0),
            IconFillColorKey = "Brush.AiShell.RailIcon",
            ActiveIconFillColorKey = "Brush.AiShell.RailSelectedIcon",
            NormalBackground = Brushes.Transparent,
            NormalBorderBrush = Brushes.Transparent,
            ActiveBorderBrush = Brushes.Transparent,
            FocusAdorner = V7OffsetFocusAdorner
        };
        SetTitleBarButtonLabel(button, title);
        ThemeMetricExtension.BindThemeTokens(button, () =>
        {
            button.HoverBackground = AiShellThemeResources.GetBrush(railLayoutToggle
                ? "Brush.AiShell.RailToggleHover"
                : "Brush.AiShell.TitleBarHover");
            button.ActiveBackground = AiShellThemeResources.GetBrush("Brush.AiShell.RailSelected");
            button.ActiveHoverBackground = AiShellThemeResources.GetBrush("Brush.AiShell.RailSelectedHover");
        }, new[] { "Brush.AiShell.RailToggleHover", "Brush.AiShell.TitleBarHover", "Brush.AiShell.RailSelected", "Brush.AiShell.RailSelectedHover" });
        // After the action runs, RefreshTitleBarButtons sets IsChecked, labels and visibility from
        // the real state the action left, not from the click alone.
        button.Click += (_, _) => { click(); RefreshTitleBarButtons(); };
        return button;
    }
    /// <summary>
    /// While the button is pressed, the pressed brush is placed in HoverBackground. A disabled
    /// button gets the disabled icon. A hovered button gets the hover icon, except rail toggles,
    /// which keep the rail icon.
    /// </summary>
    private static void UpdateTitleBarButtonVisual(FxButton button)
    {
        bool railLayoutToggle = button.Classes.Contains(TitleBarRailToggleClass);
        button.HoverBackground = button.IsPressed
            ? AiShellThemeResources.GetBrush("Brush.AiShell.TitleBarPressed")
            : AiShellThemeResources.GetBrush(railLayoutToggle
                ? "Brush.AiShell.RailToggleHover"
                : "Brush.AiShell.TitleBarHover");
        button.IconFillColorKey = !button.IsEnabled
            ? "Brush.AiShell.TitleBarDisabledIcon"
            : !railLayoutToggle && button.IsPointerOver ? "Brush.AiShell.TitleBarHoverIcon" : "Brush.AiShell.RailIcon";
    }

    /// <summary>
    /// The order is deliberate. Escape, Meta+K and Meta+comma work even while typing. After that,
    /// the history keys are ignored inside a TextBox, ComboBox or MenuItem so text editing keeps
    /// them. Modifiers are compared exactly, so Meta+Shift+K does not open search.
    /// </summary>
    private void OnHistoryKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || !HistoryInteractive)
            return;
        // Escape is consumed only when DismissHomeHistory reports it dismissed something.
        // Otherwise it falls through.
        if (e.Key == Key.Escape && DismissHomeHistory(false))
        {
            e.Handled = true;
            return;
        }
        if (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.K)
        {
            _search.Focus();
            e.Handled = true;
            return;
        }
        if (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.OemComma)
        {
            OpenModelSettings();
            e.Handled = true;
            return;
        }
        if (e.Source is Visual source
            && source.GetVisualAncestors().Prepend(source).Any(parent => parent is TextBox or ComboBox or MenuItem))
            return;
        // Alt+Left goes back and Alt+Right goes forward. Meta with open or close bracket does the
        // same below.
        if (e.KeyModifiers == KeyModifiers.Alt && e.Key is Key.Left or Key.Right)
        {
            e.Handled = true;
            GoHistory(e.Key == Key.Left);
            return;
        }
        if (e.KeyModifiers != KeyModifiers.Meta)
            return;
        if (e.Key == Key.OemOpenBrackets)
        {
            e.Handled = true;
            GoHistory(true);
        }
        else if (e.Key == Key.OemCloseBrackets)
        {
            e.Handled = true;
            GoHistory(false);
        }
    }

    /// <summary>
    /// False while an AI dialog is open, during startup or after close. This blocks back and
    /// forward, the shortcuts, search redirection and the toolbox.
    /// </summary>
    private bool HistoryInteractive => !_aiDialogOpen && !_startupPending && !_closed;

    /// <summary>
    /// Recomputes every title-bar button from shell state. It returns early until all five buttons
    /// exist, which also guards calls made during construction.
    /// </summary>
    private void RefreshTitleBarButtons()
    {
        if (_backButton is null || _forwardButton is null || _railToggleButton is null || _historyToggleButton is null || _copilotButton is null)
            return;
        // Back and forward are enabled only when an available entry exists in that direction.
        // Entries that fail IsNavEntryAvailable are stepped over.
        _backButton.IsEnabled = HistoryInteractive && _navHistory.CanGoBack(IsNavEntryAvailable);
        _forwardButton.IsEnabled = HistoryInteractive && _navHistory.CanGoForward(IsNavEntryAvailable);
        _railToggleButton.IsEnabled = _railState.CanToggle;
        _railToggleButton.IsChecked = _railState.IsExpanded;
        SetTitleBarButtonLabel(_railToggleButton, _railState.IsExpanded ? "收起主导航" : "展开主导航");
        bool homePage = IsHomePage;
        _historyToggleButton.IsVisible = homePage || IsCopilotFullscreen;
        _historyToggleButton.IsChecked = !_historySidebarCollapsed;
        SetTitleBarButtonLabel(_historyToggleButton, _historySidebarCollapsed ? "展开历史栏" : "收起历史栏");
        // The workspace is asked to recheck its toolbox availability, while the button is updated
        // now with the current answer.
        _workspace?.QueueToolboxAvailabilityRefresh();
        RefreshComponentToolboxButton();
        _copilotButton.IsVisible = !homePage && !IsCopilotFullscreen && (_activeArticle is not null || _activeShellPage != "feedback");
        // Copilot can be toggled only when it is not detached or floating and no AI dialog is
        // open. The layout must be split or nativeExpanded, or aiExpanded on a web workspace page.
        _copilotButton.IsEnabled = !_closed && !_aiDialogOpen && !_copilotDetached && !_assistantFloating
            && (_layoutMode is "split" or "nativeExpanded" || _layoutMode == "aiExpanded" && IsWebWorkspacePage);
        _copilotButton.IsChecked = ProjectedCopilotLayoutMode == "split" && !_copilotDetached || WebWorkspaceCopilotVisible;
        // While the startup Copilot is queued, the label offers cancelling that instead of open or
        // close.
        SetTitleBarButtonLabel(_copilotButton, _queuedStartupCopilot
            ? "取消打开聊天面板"
            : _copilotButton.IsChecked == true ? "关闭聊天面板" : "打开聊天面板");
        UpdateTitleBarButtonVisual(_backButton);
        UpdateTitleBarButtonVisual(_forwardButton);
        RefreshWorkspaceTabs();
    }

    /// <summary>
    /// Raised when history or a tab returns to a web page that showed a particular session or
    /// target, so the host can reopen that target rather than the page's default view.
    /// </summary>
    public event Action<string, string?, string?>? WebTargetRequested;

    /// <summary>
    /// The current navigation as a history entry: the open article, or the active shell page with
    /// the native page path (native pages) or the web session and target (web pages).
    /// </summary>
    public AiNavEntry? CaptureNavEntry()
    {
        if (_closed)
            return null;
        // An article keeps its own entry, with the current layout if there is one and its stored
        // layout otherwise.
        if (_activeArticle is not null)
            return _activeArticle with { LayoutMode = _layoutMode ?? _activeArticle.LayoutMode };
        if (_activeShellPage is not { } page)
            return null;
        // A missing layout is recorded as nativeExpanded.
        string layout = _layoutMode ?? "nativeExpanded";
        if (AiShellPages.IsWebPage(page))
            return new AiNavEntry(page, null, null, null, null, null, layout, _webTargetId, _webSessionId);
        // Native fields are filled only when a workspace exists and no placeholder page is shown.
        // A placeholder entry carries just the page and layout.
        bool native = _workspace is not null && _placeholderPage is null;
        var path = native ? _workspace!.CurrentPagePath : null;
        return new AiNavEntry(page,
            native ? FindMarketItemId(_workspace!.CurrentPageKey) : null,
            native ? _workspace!.CurrentPageKey : null,
            native ? _workspace!.CurrentPortalModuleId?.ToString() : null,
            path?.PrimaryTab,
            path?.SecondaryTab,
            layout,
            null);
    }

    /// <summary>
    /// Records the current navigation. Suppressed while a switch or a replay is in progress, so a
    /// navigation adds at most one entry once it has finished.
    /// </summary>
    private void RecordNavHistory()
    {
        // _replayingHistory covers whole replays, including article activation. _startupPending
        // keeps startup page changes out of the history.
        if (_closed || _historySuppressed > 0 || _replayingHistory || _startupPending)
            return;
        if (CaptureNavEntry() is { } entry)
            _navHistory.Record(entry);
        RefreshTitleBarButtons();
    }

    /// <summary>
    /// An entry can be replayed while its page still exists: a published article, a declared web
    /// page whose target has not failed, or a native page whose portal module is still open.
    /// </summary>
    private bool IsNavEntryAvailable(AiNavEntry entry)
    {
        // Article pages are looked up first and count only while published. A target that failed
        // earlier rules out any entry that carries it.
        if (_articleTabs.TryGetValue(entry.Page, out var article))
            return article.Published;
        if (entry.Context is not null && _unavailableWebTargets.Contains(entry.Context))
            return false;
        if (AiShellPages.IsWebPage(entry.Page))
            return AiShellPages.IsEnabled(entry.Page, _availableWebPages);
        // Native entries are limited to market, trade, native-custom and the placeholder pages.
        // Any other page name is unavailable.
        if (entry.Page is not ("market" or "trade" or "native-custom") && !AiShellPages.PlaceholderPages.Contains(entry.Page))
            return false;
        // A portal module is matched by comparing Guid strings. An entry whose module tab has
        // closed becomes unavailable, while one without a module only needs the workspace.
        return _workspace is not null && (entry.PortalModuleId is null
            || _workspace.GetPortalModuleTabs().Any(module => module.WorkspacePageId.ToString() == entry.PortalModuleId));
    }

    /// <summary>
    /// Back and forward only peek at the history. A native entry is committed once its page is
    /// shown; a web entry waits as the pending entry until the web side reports the route.
    /// </summary>
    private void GoHistory(bool back)
    {
        if (!HistoryInteractive)
            return;
        // Home history overlays and navigation menus are closed before any step, so the replayed
        // page is not covered.
        DismissHomeHistory(false);
        CloseNavMenus();
        // A web page the host opened over the history (the quota settings) is left by the host,
        // which returns the web side to where it was before the shell replays that entry.
        if (back && TryReturnFromHostWebPage?.Invoke() == true)
        {
            RefreshTitleBarButtons();
            return;
        }
        // restoreLayout is true here, so a history step also brings back a recorded split or
        // nativeExpanded layout.
        if (_navHistory.TryPeek(back, IsNavEntryAvailable, out var entry) && entry is not null)
            ReplayNavEntry(entry, true, true);
        RefreshTitleBarButtons();
    }

    /// <summary>
    /// Shows the page an entry describes. fromHistory makes the entry the history position once it
    /// is shown; restoreLayout brings back the entry's native layout instead of keeping the current
    /// Copilot visibility.
    /// </summary>
    private void ReplayNavEntry(AiNavEntry entry, bool fromHistory, bool restoreLayout)
    {
        if (_articleTabs.ContainsKey(entry.Page))
        {
            // Recording is suppressed only for history replays. The entry is committed only if the
            // article tab really activated.
            _replayingHistory = fromHistory;
            try
            {
                if (TryActivateArticleTab(entry.Page) && fromHistory)
                    _navHistory.Commit(entry);
            }
            finally { _replayingHistory = false; }
            return;
        }

        if (AiShellPages.IsWebPage(entry.Page))
        {
            // Any earlier timeout is dropped before the new request, so only the latest replay can
            // time out.
            _historyReplayTimeout?.Dispose();
            _historyReplayTimeout = null;
            _pendingHistoryEntry = fromHistory ? entry : null;
            NavigateShellPageCore(entry.Page);
            if (_pendingWebPage != entry.Page)
            {
                // Nothing was requested (startup, a failure or a disabled page), so nothing will answer.
                _pendingHistoryEntry = null;
                return;
            }
            // A target request is raised only when the entry recorded a session or target.
            // Otherwise the page opens at its default view.
            if (entry.SessionId is not null || entry.Context is not null)
                WebTargetRequested?.Invoke(entry.Page, entry.SessionId, entry.Context);
            // Only history replays get the ten-second timeout. A replay made for another reason
            // simply waits for the route.
            if (fromHistory)
                _historyReplayTimeout = DispatcherTimer.RunOnce(() => OnHistoryReplayTimedOut(entry), TimeSpan.FromSeconds(10));
            return;
        }

        if (_workspace is null)
            return;
        // Both guards hold for the whole native switch and are restored in the finally, even when
        // settings exit is refused and the method returns early without committing.
        _replayingHistory = true;
        _historySuppressed++;
        try
        {
            HideArticleTab();
            if (AiShellPages.PlaceholderPages.Contains(entry.Page))
            {
                NavigateShellPageCore(entry.Page);
            }
            else
            {
                // When leaving system settings is refused, nothing is switched and the entry is
                // not committed.
                if (!CompleteSystemSettingsExit())
                    return;
                InvalidatePluginPageSelection();
                ClearPendingWebPage();
                _placeholderPage = null;
                RemovePlaceholderPage();
                // Without a stored page key, the key falls back by page: one for trade, one for
                // native-custom, and one for everything else.
                string pageKey = entry.NativePageKey ?? entry.Page switch { "trade" => "账户", "native-custom" => "发现", _ => "市场" };
                // The portal module is activated only when its text parses as a Guid and differs
                // from the current one.
                if (entry.PortalModuleId is { } moduleText && Guid.TryParse(moduleText, out var moduleId)
                    && _workspace.CurrentPortalModuleId != moduleId)
                    _workspace.TryActivatePortalModule(moduleId);
                if (entry.MarketPrimaryTab is not null)
                    _workspace.TrySwitchToPagePath(pageKey, entry.MarketPrimaryTab, entry.MarketSecondaryTab);
                else
                    _workspace.TrySwitchToPage(pageKey);
                ShowNativeWorkspace(null);
                // Only split and nativeExpanded are restored. Every other case, including
                // restoreLayout false, falls back to the native navigation layout.
                if (restoreLayout && entry.LayoutMode is "split" or "nativeExpanded")
                    SetLayoutMode(entry.LayoutMode);
                else
                    SetNativeNavigationLayout();
                SetActiveShellPage(entry.Page);
            }
            if (fromHistory)
                _navHistory.Commit(entry);
        }
        finally
        {
            _historySuppressed--;
            _replayingHistory = false;
        }
        // Tabs are synced only for history replays, after the guards are released.
        if (fromHistory)
            SyncWorkspaceTabs();
    }

    /// <summary>
    /// Asked first when the user goes back; true means the host has taken over the return from a
    /// web page it opened, and the shell's own history step is skipped.
    /// </summary>
    public Func<bool>? TryReturnFromHostWebPage { get; set; }

    /// <summary>
    /// Shows origin, the entry just before the current one, after the web side has already
    /// acknowledged the return to it with sessionId and targetId. A web entry is applied as that
    /// answer without requesting the page again; a native entry is replayed. False when origin is
    /// no longer the previous, available history entry.
    /// </summary>
    public bool TryReplayAcknowledgedReturn(AiNavEntry origin, string? sessionId, string? targetId)
    {
        // Throws when called off the UI thread. It refuses unless origin is exactly the previous
        // history entry and still available.
        Dispatcher.UIThread.VerifyAccess();
        if (!HistoryInteractive || !_navHistory.IsPrevious(origin) || !IsNavEntryAvailable(origin))
            return false;
        if (!AiShellPages.IsWebPage(origin.Page))
        {
            // A native origin is replayed as usual. Success means the history position ended on
            // that same entry object.
            ReplayNavEntry(origin, true, true);
            RefreshTitleBarButtons();
            return ReferenceEquals(_navHistory.Current, origin);
        }
        InvalidatePluginPageSelection();
        HideArticleTab(false);
        _pendingHistoryEntry = null;
        _historyReplayTimeout?.Dispose();
        _historyReplayTimeout = null;
        // The pending web page is set directly instead of through NavigateShellPageCore, so the
        // web side is not asked again for a page it has already returned to.
        _pendingWebPage = origin.Page;
        _deferWebPagePresentation = false;
        _webTargetId = targetId;
        _webSessionId = sessionId;
        if (targetId is not null)
            _unavailableWebTargets.Remove(targetId);
        _historySuppressed++;
        try { SetActiveShellPage(origin.Page); }
        finally { _historySuppressed--; }
        // If the shell page did not switch, the pending page is cleared and nothing is committed.
        if (_activeShellPage != origin.Page)
        {
            ClearPendingWebPage();
            return false;
        }
        _navHistory.Commit(origin);
        // The web side may answer the return with a newer session or target than the entry kept.
        if (origin.Context != targetId || origin.SessionId != sessionId)
            _navHistory.ReplaceCurrent(origin with { Context = targetId, SessionId = sessionId });
        SyncWorkspaceTabs();
        RefreshTitleBarButtons();
        return true;
    }

    /// <summary>
    /// The web page in front now shows another session or target (the web side moved within the
    /// page); the current history entry and tab follow it without a new navigation.
    /// </summary>
    public void ReplaceCurrentWebTarget(string? sessionId, string? targetId)
    {
        // Throws when called off the UI thread. It ignores calls while an article is in front or a
        // native page is active.
        Dispatcher.UIThread.VerifyAccess();
        if (_closed || _activeArticle is not null || !AiShellPages.IsWebPage(_activeShellPage))
            return;
        _webSessionId = sessionId;
        _webTargetId = targetId;
        if (targetId is not null)
            _unavailableWebTargets.Remove(targetId);
        // History is rewritten only when the current entry belongs to the active page. Otherwise
        // just the stored session and target change.
        if (_navHistory.Current?.Page == _activeShellPage && CaptureNavEntry() is { } entry)
            _navHistory.ReplaceCurrent(entry);
        SyncWorkspaceTabs();
        RefreshTitleBarButtons();
    }

    /// <summary>
    /// A web replay that got no answer in time marks its target unavailable, so back and forward
    /// skip it from now on, and drops the pending page.
    /// </summary>
    private void OnHistoryReplayTimedOut(AiNavEntry entry)
    {
        // A newer replay or an answered route has already replaced or cleared the pending entry,
        // so a stale timer does nothing.
        if (_closed || !ReferenceEquals(_pendingHistoryEntry, entry))
            return;
        // The one-shot timer has already fired, so it is only forgotten, not disposed.
        _historyReplayTimeout = null;
        if (entry.Context is not null)
            _unavailableWebTargets.Add(entry.Context);
        CancelPendingWebNavigation(entry.Page);
        _pendingHistoryEntry = null;
        RefreshTitleBarButtons();
    }

    /// <summary>The accessible name and the tooltip of a title-bar button always say the same.</summary>
    private static void SetTitleBarButtonLabel(Control button, string label)
    {
        AutomationProperties.SetName(button, label);
        ToolTip.SetTip(button, label);
    }

    /// <summary>The brand mark at the left of the title bar: a badge beside the product name.</summary>
    private static class AiBrandLogo
    {
        /// <summary>
        /// Builds a 20×20 badge holding a glyph, with the shell title beside it. The stack is not
        /// hit-testable, so presses on it reach the title bar's drag and double-click handling. Its
        /// accessible name is the shell title.
        /// </summary>
        public static Control Create()
        {
            FxBorder badge = new()
            {
                Width = 20,
                Height = 20,
                CornerRadius = new(6),
                VerticalAlignment = VerticalAlignment.Center,
                Child = CreateMenuGlyph(["m12 4 2.5 6.5L21 13l-6.5 2.5L12 22l-2.5-6.5L3 13l6.5-2.5Z"], 14, 1.8,
                    AiShellThemeResources.LogoBadgeGlyphBrushKey)
            };
            badge.BindBackgroundBrush(AiShellThemeResources.LogoBadgeBrushKey);
            FxTextBlock name = new() { Text = ShellTitle, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
            name.SetFontSizeKey(FontKeys.Normal);
            name.BindForegroundBrush(AiShellThemeResources.LogoForegroundBrushKey);
            FxStackPanel logo = new() { Orientation = Orientation.Horizontal, Spacing = 6, IsHitTestVisible = false };
            logo.Children.Add(badge);
            logo.Children.Add(name);
            AutomationProperties.SetName(logo, ShellTitle);
            return logo;
        }
    }

    /// <summary>
    /// Keeps the toolbox button always visible, so TitleBarRightInset always reserves its 40. Its
    /// enabled state follows CanOpenComponentToolbox, the label changes while it is disabled, and
    /// the icon is updated because enabled state picks it.
    /// </summary>
    private void RefreshComponentToolboxButton()
    {
        FxButton? button = _componentToolboxButton;
        if (button is null)
            return;
        button.IsVisible = true;
        button.IsEnabled = CanOpenComponentToolbox;
        SetTitleBarButtonLabel(button, button.IsEnabled ? "组件工具箱" : "组件工具箱（当前无可投放工作区）");
        UpdateTitleBarButtonVisual(button);
    }
}
}
