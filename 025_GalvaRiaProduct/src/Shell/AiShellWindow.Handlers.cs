/*
 * Handles events and builds small pieces of the shell window. This covers the tab overflow menu
 * rows, the title-bar search box, the nav rail, the chart drawer and startup retry, plus the
 * mapping from rail button states to brush resources. Most handlers forward to other methods of
 * the window or raise its callbacks, such as TitleSearchFocused or RetryStartupAction. Shared
 * state includes _tabMenu, _workspaceTabs and _closed. Menu rows look a tab up again by key when
 * clicked, so a tab that has gone away by then is ignored.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.Business;
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Product.Shell.Copilot;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.ServiceBase;
using GalvaRia.Util;
using GalvaRia.UI;
using System.Text.Json;
using GalvaRia.Trade.Abstractions;
using GalvaRia.CompositeControl.KeyboardElf;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, GalvaRia.Interface.Settings.ISystemSettingsHost
{
    /// <summary>
    /// Builds one overflow row, menu.Width minus 16 wide, from a stretched ghost button showing the
    /// title and, for any tab but "home", a close button in the Auto column. Both buttons are added
    /// to focusables in row order. The row sits in a non-focusable panel host, so focus goes to the
    /// inner buttons rather than to the menu item.
    /// </summary>
    private void AddOverflowTabRow(FxContextMenu menu, AiWorkspaceTab tab,
        List<Control> focusables)
    {
        var title = DisplayTitle(tab);
        FxGrid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"), Width = menu.Width - 16,
            Height = 28
        };
        FxTextBlock content = new() { Text = title, TextTrimming = TextTrimming.CharacterEllipsis };
        FxButton body = new()
        {
            Content = content, Variant = GalvaRiaButtonVariant.Ghost,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new(8, 0),
        };
        // The accessible name and tooltip carry the full title, because the visible text may be
        // cut off with an ellipsis.
        AutomationProperties.SetName(body, title); ToolTip.SetTip(body, title);
        body.Click += (_, _) =>
        {
            CloseTabMenu();
            // Resolve the tab by key at click time instead of using the captured instance; if no
            // tab has that key any more, nothing is activated.
            var current = _workspaceTabs.Tabs.FirstOrDefault(item => item.Key == tab.Key);
            // The flag is set before ActivateWorkspaceTab so that call already sees it.
            if (current is not null) { _restoreWorkspaceTabFocus = true;
ActivateWorkspaceTab(current); }
        };
        focusables.Add(body); row.Children.Add(body);
        // The home tab gets no close button, so it cannot be closed from this menu.
        if (tab.Key != "home")
        {
            var close = TitleBarButton($"关闭 {title}", IconKeys.CommonClose, () =>
            {
                CloseTabMenu();
                var current = _workspaceTabs.Tabs.FirstOrDefault(item => item.Key == tab.Key);
                if (current is not null) { CloseTabAndRestoreFocus(current);
}
                }, false, false);
            Grid.SetColumn(close, 1); row.Children.Add(close); focusables.Add(close);
        }
        FxMenuItem host = FxMenuItem.CreatePanelHost(row);
        host.Focusable = false; host.Variant = FxContextMenuVariant.Default;
        menu.Items.Add(host);
    }

    /// <summary>
    /// Adds a plain item whose click closes the menu before running activate. The item is returned
    /// so the caller can adjust it further.
    /// </summary>
    private FxMenuItem AddTabMenuRow(FxContextMenu menu, string title, Action activate)
    {
        FxMenuItem item = new() { Header = title };
        AutomationProperties.SetName(item, title);
        item.Click += (_, _) => { CloseTabMenu(); activate(); }; menu.Items.Add(item);
        return item;
    }
    private void CloseTabMenu()
    {
        // Clearing _tabMenu before Close makes any second call, including one made during Close,
        // stop at the null check, so tabs are refreshed only once per menu.
        var menu = _tabMenu; _tabMenu = null; if (menu is null) return; menu.Close();
        RefreshWorkspaceTabs();
    }
    /// <summary>
    /// The event is marked handled so the press on the scrim does not also reach controls beneath
    /// it.
    /// </summary>
    private void OnChartDrawerScrimPointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e) { CloseChartDrawer(true);
e.Handled = true; }
    private void OnChartDrawerSizeChanged(object sender, SizeChangedEventArgs e) => UpdateChartDrawerWidth();

    private static readonly Thickness SubItemPadding = new(48, 0, 12, 0);
    /// <summary>
    /// FuncTemplate creates a new adorner control each time the template is applied, so one static
    /// template can serve every control. The offset variant passes a negative thickness and a
    /// larger corner radius than the default one.
    /// </summary>
    private static readonly ITemplate<Control> V7DefaultFocusAdorner = new FuncTemplate<Control>(() => CreateFocusAdorner(
        new Thickness(1), new Thickness(1.5), new CornerRadius(4.5),
        "Brush.AiShell.FocusDefault"));
    private static readonly ITemplate<Control> V7OffsetFocusAdorner = new FuncTemplate<Control>(() => CreateFocusAdorner(
        new Thickness(-4), new Thickness(2), new CornerRadius(10),
        "Brush.AiShell.FocusOffset"));
    /// <summary>
    /// The tab strip starts 96 units to the right of the title-bar buttons' left edge.
    /// </summary>
    private static readonly double TabStripLeft = TitleBarButtonsLeft + 96;

    private void ShowSplitterCursorIfHovered()
    {
        // The resize cursor is shown only while the window is open and the splitter hit area is
        // both visible and under the pointer.
        if (!_closed && _splitterHitArea.IsVisible && _splitterHitArea.IsPointerOver)MacSplitterCursor.ShowResize();
    }
    private void OnRetryStartupClick(object sender, RoutedEventArgs e)
    {
        // Forget any dismissed error so a new failure is shown again, reset the startup state, and
        // then invoke the retry callback if one is set.
        _startupErrorDismissed=false; _startupDismissedError=null; _startupNativePageSelected=false;
        SetStartupState(false, null, false);RetryStartupAction?.Invoke();
    }
    private void OnDismissStartupErrorClick(object sender, RoutedEventArgs e){ DismissStartupError(); }
    private void OnTitleSearchGotFocus(object sender, FocusChangedEventArgs e) { SetTitleSearchExpanded(true); TitleSearchFocused?.Invoke(_search, TitleSearchText); }
    private void OnTitleSearchLostFocus(object sender, FocusChangedEventArgs e) { SetTitleSearchExpanded(false); TitleSearchLostFocus?.Invoke(_search, TitleSearchText); }
    /// <summary>
    /// Changes are ignored while _suppressSearchChanges is set. Otherwise the interceptor runs
    /// first, and TitleSearchTextChanged is raised only when the interceptor is missing or returns
    /// anything but true.
    /// </summary>
    private void OnTitleSearchTextChanged(object sender, TextChangedEventArgs e) { if (_suppressSearchChanges)return; if (TitleSearchTextInterceptor?.Invoke(_search, TitleSearchText) != true)TitleSearchTextChanged?.Invoke(_search, TitleSearchText); }
    /// <summary>
    /// Subscribers see every key first; Escape then blurs the search box.
    /// </summary>
    private void OnTitleSearchKeyDown(object sender, KeyEventArgs e) { TitleSearchKeyDown?.Invoke(_search, TitleSearchText, e); if (e.Key == Avalonia.Input.Key.Escape)BlurTitleSearch(); }
    /// <summary>
    /// Captures the user ID when created. IsCurrent turns false once the signed-in user changes or
    /// Access.IsCurrent returns false. A missing Access or callback counts as current.
    /// </summary>
    private sealed class AccountMenuSession(AiAccountMenuAccess? access)
    {
        public AiAccountMenuAccess? Access { get; } = access;
        public string? UserId { get; } = CurrentUser.UserId;
        public FxTextBlock PointsValue { get; } = CreateAllowanceValue();
        public FxTextBlock QuotaValue { get; } = CreateAllowanceValue();
        public CancellationTokenSource? CurrentRead { get; set; }
        public bool IsCurrent => UserId == CurrentUser.UserId &&
                                 Access?.IsCurrent?.Invoke() != false;
    }
    private void OnHomeHistoryDismissRequested(object sender, EventArgs e) { DismissHomeHistory(false); }
    private void OnRailSizeChanged(object sender, SizeChangedEventArgs e) { UpdateRailCapacity(); }
    private void OnRailScrollChanged(object sender, ScrollChangedEventArgs e) { _topRailHover.Opacity = 0; }
    private void OnTopRailPointerExited(object sender, PointerEventArgs e) { _topRailHover.Opacity = 0; }
    private void OnBottomRailPointerExited(object sender, PointerEventArgs e) { _bottomRailHover.Opacity = 0; }

    private static void ApplyRailButtonBackground(StyledProperty<IBrush?> property, bool selected, bool hovered, ref RailButtonState state)
    {
        // A button whose content is a stack panel starting with a border always gets a transparent
        // background. Any other button is resolved from its selection, from hover or visible
        // focus, and from its sub-item and market-more flags.
        AiNavRailButtonBackground background = state.button.Content is FxStackPanel {
            Children: [FxBorder, ..] }
            ? AiNavRailButtonBackground.Transparent
            : AiNavRailLayout.ResolveRailButtonBackground(selected, hovered || state.focusVisible,
                state.subItem, state.marketMore);
        var backgroundKey = background switch
        {
            AiNavRailButtonBackground.Transparent => "Brush.Transparent",
            AiNavRailButtonBackground.Hover => "Brush.AiShell.RailHover",
            AiNavRailButtonBackground.Selected => "Brush.AiShell.RailSelected",
            AiNavRailButtonBackground.SelectedHover => "Brush.AiShell.RailSelectedHover",
            AiNavRailButtonBackground.SubItemSelected => "Brush.AiShell.RailSubItemSelected",
            _ => throw new ArgumentOutOfRangeException(nameof(background), background, "未知的左栏按钮背景语义。"),
        };
        // Binding through a dynamic resource lets the brush follow later resource changes, such as
        // a theme switch.
        state.button.Bind(property, new DynamicResourceExtension(backgroundKey));
    }

    private void OpenComponentToolbox() { if (CanOpenComponentToolbox)_workspace?.OpenCustomPageToolbox(this, true); }
    private void OnWorkspaceRoutedEvent(object sender, RoutedEventArgs e) { if (e.Source == _workspace)RefreshComponentToolboxButton(); }
    private void GoHistoryBack() { GoHistory(true); }
    private void GoHistoryForward() { GoHistory(false); }
    private void OnTitleBarPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Presses on a button or text box, or on anything inside one, are left to that control.
        if (e.Source is Visual source && (source is Button or TextBox || source.GetVisualAncestors()
            .Any(parent => parent is Button or TextBox)))return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)return;
        // A double left-click toggles maximize; a single left-press starts a window drag.
        if (e.ClickCount == 2) ToggleWindowMaximized();
        else BeginMoveDrag(e);
    }
    /// <summary>
    /// Cancelling disposes the pending replay timeout, if there is one.
    /// </summary>
    private void CancelHistoryReplayTimeout(object sender, EventArgs e) => _historyReplayTimeout?.Dispose();
    private void OnNavigationChanged((string page, double rail) navigation) { RecordNavHistory(); }

    /// <summary>
    /// Published is the only settable member of the record; the title, content and release action
    /// are fixed at creation.
    /// </summary>
    private sealed record ArticleSurface(string Title, Control Content, Action Release)
    {
        public bool Published { get; set; }
    }

    private void FocusNativeHost(){if(!_closed)_nativeHost.Focus();}
    private bool IsWorkspaceTabMissing(string key) => !_workspaceTabs.Tabs.Any(tab => tab.Key == key);
    private sealed record WorkspaceTabView(AiWorkspaceTab Tab, bool Active, FxBorder Frame,
        Control Content, FxButton Body, FxButton Close, FxTextBlock Text, GalvaRiaIcon Icon);
}
