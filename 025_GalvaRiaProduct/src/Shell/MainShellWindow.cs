using System;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Interface.MessageCenter;
using GalvaRia.Logging;
using GalvaRia.Model.MessageCenter;
using GalvaRia.Product.TitleBarMenu;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell;

/// <summary>
/// 期货终端主窗口：标题栏承载后退/前进、行情搜索与用户菜单，内容区放主工作区，底栏为指数状态栏。
/// 菜单动作、搜索与导航都由 <see cref="FuturesShellBootstrapper"/> 接线；未接线的菜单项不显示。
/// 壳级抽屉：图表指标库（ContentOnly）叠在主工作区右侧，带标题的抽屉为归属本窗的对话框。
/// </summary>
public sealed class MainShellWindow : GalvaRiaWindow, CalreVioShellDrawerHost
{
    /// <summary>
    /// The search box is 160 wide at rest and 254 while it has focus.
    /// </summary>
    private const double TitleSearchDefaultWidth = 160;
    private const double TitleSearchExpandedWidth = 254;
    private const double AccountAvatarSize = 20;
    private const double MenuIconSize = 16;
    private readonly FxButton _backButton = CreateTitleBarIconButton(IconKeys.CommonArrowLeft);
    private readonly FxButton _forwardButton = CreateTitleBarIconButton(IconKeys.CommonArrowRight);
    private readonly SecuritySearchInput _search = new();
    private readonly FxButton _accountButton = new() { Variant = GalvaRiaButtonVariant.Ghost, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Focusable so BlurTitleSearch has somewhere to move focus.
    /// </summary>
    private readonly FxContentControl _contentHost = new() { Focusable = true };
    /// <summary>
    /// Row 0 holds the work area with the chart drawer overlay stacked over it; row 1 holds the
    /// bottom bar.
    /// </summary>
    private readonly FxGrid _layoutRoot = new() { RowDefinitions = new RowDefinitions("*,Auto") };
    private readonly ShellBottomIndexBar _bottomBar = new();
    /// <summary>
    /// Column 0 is the transparent press catcher; column 1 is the drawer content, sized by
    /// UpdateChartDrawerWidth.
    /// </summary>
    private readonly FxGrid _chartDrawerOverlay = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), IsVisible = false };
    private readonly FxContentControl _chartDrawerContent = new();
    private Action? _chartDrawerCancel;
    private IInputElement? _chartDrawerPriorFocus;
    private double _chartDrawerRequestedWidth;
    private GalvaRiaWindow? _drawerWindow;
    private Action? _drawerCancel;
    private FxContextMenu? _accountMenu;
    private FxPopup? _messageCenterPopup;
    private MainPageMessageCenterPopup? _messageCenterContent;
    private bool _suppressSearchChanges;
    private IImage? _titleUserAvatar;
    private string _userName = string.Empty;

    public MainShellWindow()
        : base(canResize: true, showInTaskbar: true)
    {
        // Both buttons stay disabled until SetTitleNavigationState reports history.
        _backButton.IsEnabled = false;
        _forwardButton.IsEnabled = false;
        AutomationProperties.SetName(_backButton, "后退");
        ToolTip.SetTip(_backButton, "后退");
        AutomationProperties.SetName(_forwardButton, "前进");
        ToolTip.SetTip(_forwardButton, "前进");
        _backButton.Click += (_, _) => NavigateBackAction?.Invoke();
        _forwardButton.Click += (_, _) => NavigateForwardAction?.Invoke();
        _search.Width = TitleSearchDefaultWidth;
        _search.VerticalAlignment = VerticalAlignment.Center;
        WireSearch();
        AutomationProperties.SetName(_accountButton, "用户菜单");
        _accountButton.Click += (_, _) => OpenAccountMenu();
        RefreshAccountButton();
        AddTitleBarButton(_backButton);
        AddTitleBarButton(_forwardButton);
        AddTitleBarButton(_search);
        AddTitleBarButton(_accountButton);

        Grid.SetRow(_bottomBar, 1);
        _layoutRoot.Children.Add(_contentHost);
        // The overlay is added after the content host, so it draws above the work area in the same
        // cell.
        _layoutRoot.Children.Add(BuildChartDrawerOverlay());
        _layoutRoot.Children.Add(_bottomBar);
        WindowContent = _layoutRoot;
    }

    /// <summary>主工作区；替换时旧内容直接移出窗口。</summary>
    public Control? MainContent
    {
        get => _contentHost.Content as Control;
        set => _contentHost.Content = value;
    }

    /// <summary>搜索文本改变时先交给拦截器；返回 true 表示已处理，不再通知 TitleSearchTextChanged。</summary>
    public Func<Control, string, bool>? TitleSearchTextInterceptor { get; set; }

    public event Action<Control, string>? TitleSearchFocused;

    public event Action<Control, string>? TitleSearchLostFocus;

    public event Action<Control, string>? TitleSearchTextChanged;

    public event Action<Control, string, KeyEventArgs>? TitleSearchKeyDown;

    public Action? OpenSystemSettingsAction { get; set; }

    public Action? OpenComponentToolboxAction { get; set; }

    public Action? OpenUserFeedbackAction { get; set; }

    public Action<MessageCenterMessage>? OpenMessageCenterMessageAction { get; set; }

    public Action? OpenAboutAction { get; set; }

    public Action? OpenUserAgreementAction { get; set; }

    public Action? OpenCircleForumAction { get; set; }

    public Action? SwitchAccountAction { get; set; }

    public Action? NavigateBackAction { get; set; }

    public Action? NavigateForwardAction { get; set; }

    public IImage? TitleUserAvatar
    {
        get => _titleUserAvatar;
        set
        {
            _titleUserAvatar = value;
            RefreshAccountButton();
        }
    }

    public string TitleUserDisplayName
    {
        get => _userName;
        set
        {
            _userName = value;
            RefreshAccountButton();
        }
    }

    public string TitleSearchText
    {
        get => _search.Text ?? string.Empty;
        set
        {
            // A programmatic change is not reported as typing; the flag is cleared even if the
            // assignment throws.
            _suppressSearchChanges = true;
            try
            {
                _search.Text = value;
            }
            finally
            {
                _suppressSearchChanges = false;
            }
        }
    }

    /// <summary>按主工作区的导航历史启用后退/前进按钮。</summary>
    public void SetTitleNavigationState(bool canGoBack, bool canGoForward)
    {
        _backButton.IsEnabled = canGoBack;
        _forwardButton.IsEnabled = canGoForward;
    }

    /// <summary>让标题栏搜索失去焦点；未聚焦时不动焦点。</summary>
    public void BlurTitleSearch()
    {
        // Moving focus to the work area raises LostFocus, which shrinks the box back to its
        // resting width.
        if (_search.IsFocused)
            _contentHost.Focus(NavigationMethod.Unspecified);
    }

    /// <summary>窗口级渲染诊断：在 FPS 叠层与无叠层之间切换。</summary>
    public void ToggleRenderDiagnostics()
    {
        try
        {
            RendererDiagnostics.DebugOverlays = RendererDiagnostics.DebugOverlays == RendererDebugOverlays.None
                ? RendererDebugOverlays.Fps
                : RendererDebugOverlays.None;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[MainShell] Renderer diagnostics unavailable: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// ContentOnly requests become the in-window chart drawer; all others become an owned dialog
    /// window. Each path closes the other kind first, so at most one drawer is open at a time.
    /// </summary>
    public void OpenShellDrawer(GalvaRiaShellDrawerRequest request)
    {
        if (request.ChromeMode == GalvaRiaShellDrawerChromeMode.ContentOnly)
        {
            OpenChartDrawer(request);
            return;
        }

        // Replacing an open drawer discards the old drawer's cancel action instead of running it.
        CloseShellDrawer(runCancelAction: false);
        _drawerCancel = request.CancelAction;
        // The height is the client height minus the title bar, but never less than 400.
        var window = new GalvaRiaWindow(
            request.Title,
            request.Content,
            request.DrawerWidth,
            Math.Max(400, ClientSize.Height - GalvaRiaWindowMetrics.TitleBarHeight),
            true,
            GalvaRiaWindowCloseMode.Hide);
        _drawerWindow = window;
        window.Closed += (_, _) =>
        {
            // Content is detached so the business subtree is not kept by the closed window. A
            // superseded window returns here without running the newer drawer's cancel action.
            window.Content = null;
            if (!ReferenceEquals(_drawerWindow, window)) return;
            _drawerWindow = null;
            var action = _drawerCancel;
            _drawerCancel = null;
            action?.Invoke();
        };
        // The dialog is not awaited here. The Closed handler runs the cancel action, not this
        // call.
        _ = ShowOwnedDrawerAsync(window);
    }

    public void CloseShellDrawer(bool runCancelAction)
    {
        // Any open chart drawer closes too, and runs its cancel action only when runCancelAction
        // is true.
        CloseChartDrawer(runCancelAction);
        // The fields are cleared before Close(), so the Closed handler skips its own cancel and
        // the cancel action runs at most once, only when runCancelAction is true.
        var window = _drawerWindow;
        var action = _drawerCancel;
        _drawerWindow = null;
        _drawerCancel = null;
        window?.Close();
        if (runCancelAction)
            action?.Invoke();
    }

    protected override void OnDisposingWindow()
    {
        // Closing the shell does not run the drawer's cancel action.
        CloseShellDrawer(runCancelAction: false);
        _accountMenu?.Close();
        CloseMessageCenterPopup();
        _bottomBar.Dispose();
        base.OnDisposingWindow();
    }

    private async Task ShowOwnedDrawerAsync(GalvaRiaWindow window)
    {
        try
        {
            // Completes only when the dialog closes; only a failure to show reaches the catch.
            await window.ShowDialog(this);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[MainShell] Open owned business window failed: " + ex.GetType().Name);
            // A failed show counts as a cancel, if this window is still the current drawer.
            if (ReferenceEquals(_drawerWindow, window))
                CloseShellDrawer(runCancelAction: true);
        }
    }

    /// <summary>
    /// A transparent layer left of the drawer turns any press outside the content into a cancel;
    /// the content sits in column 1.
    /// </summary>
    private Control BuildChartDrawerOverlay()
    {
        FxBorder dim = new();
        dim.SetBackgroundKey("Brush.Transparent");
        // Marked handled so elements further up the route do not also act on this press.
        dim.PointerPressed += (_, e) =>
        {
            CloseChartDrawer(runCancelAction: true);
            e.Handled = true;
        };
        _chartDrawerOverlay.Children.Add(dim);
        Grid.SetColumn(_chartDrawerContent, 1);
        _chartDrawerOverlay.Children.Add(_chartDrawerContent);
        _chartDrawerOverlay.SizeChanged += (_, _) => UpdateChartDrawerWidth();
        // Tab navigation treats the drawer content as a single stop.
        KeyboardNavigation.SetTabNavigation(_chartDrawerContent, KeyboardNavigationMode.Once);
        // Tunnel routing lets this handler at the window see Escape before the focused control
        // inside the drawer does. Keys that are already handled are ignored.
        AddHandler(KeyDownEvent, OnChartDrawerKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        return _chartDrawerOverlay;
    }

    private void OpenChartDrawer(GalvaRiaShellDrawerRequest request)
    {
        // Any open drawer is closed with its cancel action run. OpenShellDrawer, by contrast,
        // replaces a drawer without running its cancel.
        CloseShellDrawer(runCancelAction: true);
        // Focus is captured before the drawer takes it, so closing can return focus there.
        _chartDrawerPriorFocus = FocusManager?.GetFocusedElement();
        _chartDrawerCancel = request.CancelAction;
        _chartDrawerRequestedWidth = request.DrawerWidth;
        _chartDrawerContent.Content = request.Content;
        UpdateChartDrawerWidth();
        _chartDrawerOverlay.IsVisible = true;
        // Focus moves into the drawer; closing returns it to the element captured above, when
        // possible.
        _chartDrawerContent.Focus(NavigationMethod.Unspecified);
    }

    /// <summary>
    /// The width is capped by the work area; before the first layout the request is used as is.
    /// </summary>
    private void UpdateChartDrawerWidth()
    {
        // Example: a request of 360 in a work area 300 wide gives 300. Before layout the width is
        // 0, so 360 is used.
        double availableWidth = _contentHost.Bounds.Width;
        _chartDrawerContent.Width = availableWidth > 0
            ? Math.Min(_chartDrawerRequestedWidth, availableWidth)
            : _chartDrawerRequestedWidth;
    }

    private void CloseChartDrawer(bool runCancelAction)
    {
        // A second close does nothing, so the cancel action runs at most once per open.
        if (!_chartDrawerOverlay.IsVisible)
        {
            return;
        }

        // State is cleared before focus moves and cancel runs, so a cancel callback that opens a
        // new drawer keeps that drawer's state.
        _chartDrawerOverlay.IsVisible = false;
        _chartDrawerContent.Content = null;
        Action? cancel = _chartDrawerCancel;
        _chartDrawerCancel = null;
        IInputElement? priorFocus = _chartDrawerPriorFocus;
        _chartDrawerPriorFocus = null;
        // Focus returns only to a control still visible and still inside this window.
        if (priorFocus is Control restorableFocus
            && restorableFocus.IsEffectivelyVisible
            && TopLevel.GetTopLevel(restorableFocus) == this)
        {
            restorableFocus.Focus(NavigationMethod.Unspecified);
        }

        if (runCancelAction)
        {
            // Cancel runs last, after the overlay is hidden and focus restored.
            cancel?.Invoke();
        }
    }

    private void OnChartDrawerKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_chartDrawerOverlay.IsVisible || e.Key != Key.Escape)
        {
            return;
        }

        CloseChartDrawer(runCancelAction: true);
        e.Handled = true;
    }

    private void WireSearch()
    {
        GalvaRiaAutomation.SetControl(_search, "标题栏行情搜索",
            "输入代码、名称或简称搜索所有市场", AutomationControlType.Edit);
        // The box widens before subscribers are told of the focus.
        _search.GotFocus += (_, _) =>
        {
            _search.Width = TitleSearchExpandedWidth;
            TitleSearchFocused?.Invoke(_search, TitleSearchText);
        };
        _search.LostFocus += (_, _) =>
        {
            _search.Width = TitleSearchDefaultWidth;
            TitleSearchLostFocus?.Invoke(_search, TitleSearchText);
        };
        _search.TextChanged += (_, _) =>
        {
            if (_suppressSearchChanges) return;
            // When the interceptor returns true, TitleSearchTextChanged is not raised for this
            // change.
            if (TitleSearchTextInterceptor?.Invoke(_search, TitleSearchText) == true)
                return;
            TitleSearchTextChanged?.Invoke(_search, TitleSearchText);
        };
        _search.KeyDown += (_, e) =>
        {
            // Subscribers see Escape before the search loses focus.
            TitleSearchKeyDown?.Invoke(_search, TitleSearchText, e);
            // Subscribers that set Handled do not stop the blur; Escape always leaves the search
            // box.
            if (e.Key == Key.Escape) BlurTitleSearch();
        };
    }

    private void RefreshAccountButton()
    {
        // A new avatar and label are built on every refresh, so a changed avatar or name shows at
        // once.
        Control avatar = TitleUserAvatar != null
            ? new Image { Source = TitleUserAvatar, Width = AccountAvatarSize, Height = AccountAvatarSize, Stretch = Stretch.UniformToFill }
            : new GalvaRiaIcon { IconKey = IconKeys.CommonAccount, Width = AccountAvatarSize, Height = AccountAvatarSize };
        var avatarHost = new FxBorder
        {
            Width = AccountAvatarSize,
            Height = AccountAvatarSize,
            CornerRadius = new(AccountAvatarSize / 2),
            ClipToBounds = true,
            Child = avatar
        };
        var name = new FxTextBlock
        {
            Text = AiAccountMenuModel.GetHeaderName(TitleUserDisplayName),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 120,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _accountButton.Content = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { avatarHost, name }
        };
    }

    /// <summary>
    /// The menu is rebuilt on each open, so it lists exactly the actions wired at that moment.
    /// </summary>
    private void OpenAccountMenu()
    {
        // A menu still open is closed before the fresh one replaces it.
        _accountMenu?.Close();
        var menu = new FxContextMenu { Placement = PlacementMode.BottomEdgeAlignedRight };
        AddMenuItem(menu, AiAccountMenuModel.GetTitle(AiAccountMenuItem.NativeSettings), AiAccountMenuItem.NativeSettings, OpenSystemSettingsAction);
        AddMenuItem(menu, "组件工具箱", null, OpenComponentToolboxAction);
        AddMenuItem(menu, AiAccountMenuModel.GetTitle(AiAccountMenuItem.MessageCenter), AiAccountMenuItem.MessageCenter,
            ServiceLocator.TryGetService<IMessageCenterService>() is null ? null : OpenMessageCenterPopup);
        AddMenuItem(menu, "用户反馈", null, OpenUserFeedbackAction);
        AddMenuItem(menu, AiAccountMenuModel.GetTitle(AiAccountMenuItem.CircleForum), AiAccountMenuItem.CircleForum, OpenCircleForumAction);
        AddMenuItem(menu, "用户协议", null, OpenUserAgreementAction);
        AddMenuItem(menu, AiAccountMenuModel.GetTitle(AiAccountMenuItem.About), AiAccountMenuItem.About, OpenAboutAction);
        AddMenuItem(menu, AiAccountMenuModel.GetTitle(AiAccountMenuItem.SwitchAccount), AiAccountMenuItem.SwitchAccount, SwitchAccountAction);
        // With no action wired nothing opens; the previous menu has already been closed.
        if (menu.Items.Count == 0) return;
        menu.Closed += (_, _) =>
        {
            // Only the current menu clears the field, so a replaced menu that closes late leaves
            // the newer one tracked.
            if (ReferenceEquals(_accountMenu, menu)) _accountMenu = null;
        };
        _accountMenu = menu;
        menu.Open(_accountButton);
    }

    private void AddMenuItem(FxContextMenu menu, string title, AiAccountMenuItem? glyph, Action? action)
    {
        if (action is null) return;
        var item = new FxMenuItem
        {
            Header = title,
            Icon = glyph is { } menuId
                ? AiShellWindow.CreateMenuGlyph(AiAccountMenuModel.GetIconPaths(menuId), MenuIconSize, 1.5)
                : null
        };
        AutomationProperties.SetName(item, title);
        item.Click += (_, _) =>
        {
            // The menu closes first, so whatever the action opens appears with the menu gone.
            menu.Close();
            action();
        };
        menu.Items.Add(item);
    }

    /// <summary>
    /// Acts as a toggle: a call while the popup is open only closes it.
    /// </summary>
    private void OpenMessageCenterPopup()
    {
        if (_messageCenterPopup is not null)
        {
            CloseMessageCenterPopup();
            return;
        }

        // If the service is no longer registered, nothing opens.
        if (ServiceLocator.TryGetService<IMessageCenterService>() is not { } messageCenter)
            return;
        var content = new MainPageMessageCenterPopup(messageCenter, OpenMessageCenterMessageAction);
        var popup = new FxPopup
        {
            PlacementTarget = _accountButton,
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            Child = content
        };
        // Opening the popup marks every message read.
        popup.Opened += (_, _) => messageCenter.MarkAllAsRead();
        popup.Closed += (_, _) =>
        {
            if (ReferenceEquals(_messageCenterPopup, popup))
                CloseMessageCenterPopup();
        };
        _messageCenterPopup = popup;
        _messageCenterContent = content;
        // The popup is added to the layout root so it has a parent inside this window; it is
        // removed again on close.
        _layoutRoot.Children.Add(popup);
        popup.Open();
    }

    private void CloseMessageCenterPopup()
    {
        var popup = _messageCenterPopup;
        var content = _messageCenterContent;
        if (popup is null) return;
        // Fields are cleared first, so the Closed handler does not re-enter.
        _messageCenterPopup = null;
        _messageCenterContent = null;
        popup.IsOpen = false;
        _layoutRoot.Children.Remove(popup);
        // The child is detached before it is disposed, so the removed popup keeps no reference to
        // disposed content.
        popup.Child = null;
        content?.Dispose();
    }
}
