/*
 * Builds and maintains the window's left icon rail and the shell-page navigation state that goes
 * with it. RebuildIconRailItems recreates every rail button, collecting the top items in a buffer
 * that AddTopRailItem fills while _topRailBuild is non-null. It then swaps the buffer into the
 * visual tree, or syncs it in place when an open nav menu's anchor can be kept. UpdateRailCapacity
 * hides the foldable buttons that do not fit the rail height. The Configure, Bind and Update
 * rail-button helpers keep each button's background, icon fill and label colours in step with its
 * checked, hover and keyboard-focus state. The web-navigation methods track a single pending web
 * page and decide when a reported page becomes the active one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.Product.Shell.Navigation;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Interface.Settings;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
{
    /// <summary>
    /// Menus and history are dismissed first so nothing stays anchored to buttons that are about to
    /// be discarded. The open nav menu survives only if it was anchored under the same rail state.
    /// In that case the existing More buttons are reused and the new children are synced into the
    /// tree rather than replaced, so the anchor instance stays in place.
    /// </summary>
    private void RebuildIconRailItems()
    {
        DismissHomeHistory(false);
        CloseBottomToolsMenu();
        CloseNavMenus();
        bool anchorSurvives = _navMenu is not null && _anchorRailState == _railState; _topRailBuild = [];
        // 只有同一态重建才复用锚点按钮
        if (anchorSurvives) { _keptMarketMoreButton = _marketMoreButton; _keptMoreButton = _moreButton; }
        // Setting _railCapacity to -1, which the clamp never produces, makes the
        // UpdateRailCapacity call at the end reapply visibility even if the capacity is unchanged.
        _bottomRailItems.Children.Clear(); _shellPageButtons.Clear(); _foldableRailButtons.Clear(); _topRailHover.Opacity = 0; _bottomRailHover.Opacity = 0; _railCapacity = -1;
        _marketSubButtons.Clear(); _moreButton = null; _marketButton = null; _marketMoreButton = null; _homeBadge = null; _homeBadgeText = null;
        AddShellPageButton("home", "首页", IconKeys.NavigationHome, false);
        AddMarketButton(AiNavCatalog.MarketItemEntry);
        // Each pinned More entry goes through TopItemIcon, which throws for ids it does not list,
        // so any id that can be pinned must be present in that table.
        foreach (AiNavItem entry in AiNavCatalog.MoreItems.Where(entry => _navPrefs.PinnedMore.Contains(entry.Id)))
            AddShellPageButton(entry.Id, entry.Title, TopItemIcon(entry.Id), true);
        foreach (AiShellRailPlugin plugin in _railPlugins)
            if (_navPrefs.IsPluginPinned(plugin.Id, plugin.DefaultPinned))
                AddShellPageButton(plugin.Id, plugin.Label, IconKeys.CommonViewGrid, true);
        AddShellPageButton("trade", "交易", IconKeys.CommonTrade, false);
        FxToggleButton moreButton = _keptMoreButton ?? CreateRailButton("更多", IconKeys.NavigationMore, iconSize: 32);
        _moreButton = moreButton;
        // Click and hover handlers are attached only to a newly created More button; a reused one
        // already carries them, and attaching them again would make one click fire twice.
        if (_keptMoreButton is null)
        {
            moreButton.Click += (_, _) => { if (!_aiDialogOpen) OnNavMenuClicked(moreButton, false); RefreshShellNavigationState(); };
            WireNavAnchorHover(moreButton, false);
        }
        _shellPageButtons.Add(("more", moreButton));
        AddTopRailItem(moreButton);
        // Pinned navigation entries use a generic star icon. A right-click opens a pinned nav menu
        // for that entry instead of navigating, and e.Handled keeps the default context menu from
        // opening as well.
        foreach ((string pageId, string title) in _pinnedNavigationEntries)
        {
            FxToggleButton button = CreateRailButton(title, IconKeys.CommonStar, iconSize: 20);
            ToolTip.SetTip(button, title);
            button.Click += (_, _) =>
            {
                SetRailButtonSelection(button, false);
                // The warning appears only when the callback exists and reports false; if no
                // callback is set, the null result shows nothing.
                if (!_aiDialogOpen && _openPinnedNavigationEntry?.Invoke(pageId) == false) ToastService.ShowWarning("打开失败", 3000);
            };
            button.ContextRequested += (_, e) =>
            {
                e.Handled = true;
                OpenNavMenu(button, true, true, true, pageId);
            };
            AddTopRailItem(button);
        }
        FxToggleButton feedbackButton = CreateRailButton("反馈", IconKeys.NavigationFeedback, iconSize: 32);
        feedbackButton.Click += (_, _) => { NavigateShellPage("feedback", false); RefreshShellNavigationState(); };
        _shellPageButtons.Add(("feedback", feedbackButton));
        _bottomRailItems.Children.Add(feedbackButton);
        FxToggleButton accountButton = CreateRailButton("我的", IconKeys.NavigationMine, iconSize: 32);
        accountButton.Click += (_, _) => { if (!_aiDialogOpen) OnAccountMenuRequested(accountButton); RefreshShellNavigationState(); };
        _accountButton = accountButton;
        _bottomRailItems.Children.Add(accountButton);
        RefreshAccountButton();
        RefreshShellNavigationState();
        RefreshUnreadBadge();
        // Up to this point the top items exist only in _topRailBuild. Only after they are placed
        // in the tree and the buffer is cleared does UpdateRailCapacity stop returning early.
        if (anchorSurvives)
            AiRailItemSync.Sync(_topRailItems.Children, _topRailBuild);
        else
        {
            _topRailItems.Children.Clear();
            _topRailItems.Children.AddRange(_topRailBuild);
        }
        _topRailBuild = null; _keptMarketMoreButton = _keptMoreButton = null;
        _anchorRailState = _railState;
        UpdateRailCapacity();
    }

    /// <summary>
    /// In expanded mode a non-null gap becomes the item's bottom margin, and passing null leaves
    /// the margin untouched. During a rebuild the item is buffered rather than added to the visible
    /// panel.
    /// </summary>
    private void AddTopRailItem(Control item, double? expandedGapAfter = 8)
    {
        if (_railState.IsExpanded && expandedGapAfter is not null)
            item.Margin = new Thickness(0, 0, 0, expandedGapAfter.Value);
        if (_topRailBuild is not null)
        {
            _topRailBuild.Add(item);
            return;
        }
        _topRailItems.Children.Add(item);
    }

    /// <summary>
    /// The capacity is the number of whole rail slots left after the bottom group and its margins,
    /// minus three held back, clamped between zero and the count of foldable buttons. For example,
    /// free height for 7 slots gives 4, so foldable buttons 0 to 3 stay visible and the rest are
    /// hidden.
    /// </summary>
    private void UpdateRailCapacity()
    {
        // 关窗收尾中的 Detach 会触发 SizeChanged，_closed 守卫让它不动已经清掉的导航状态
        if (_closed || _topRailBuild is not null || _iconRailLayout.Bounds.Height <= 0) return;
        int capacity = Math.Clamp((int)Math.Floor(
            (_iconRailLayout.Bounds.Height - _bottomRailItems.Bounds.Height - _bottomRailItems.Margin.Top - _bottomRailItems.Margin.Bottom) / RailItemSize) - 3,
            0, _foldableRailButtons.Count);
        if (_railCapacity == capacity) return;
        _railCapacity = capacity;
        _topRailHover.Opacity = 0;
        for (int i = 0; i < _foldableRailButtons.Count; i++)
        {
            FxToggleButton button = _foldableRailButtons[i].Item2;
            // Focus moves to the More button before a focused button is hidden, so keyboard focus
            // is not left on an invisible control.
            if (i >= capacity && button.IsFocused) _moreButton?.Focus(NavigationMethod.Tab);
            button.IsVisible = i < capacity;
        }
        // 锚点被顶出可见行（或锚在更多按钮上）时浮层无法随之消失，直接收起
        if (_navMenu is not null && !_navMenuPinning
            && (_navMenuAnchor?.IsVisible == false || ReferenceEquals(_navMenuAnchor, _moreButton)))
            CloseNavMenus();
        RefreshShellNavigationState();
    }

    /// <summary>
    /// Gives the icon for ids that can appear as top rail items. An unknown id throws
    /// ArgumentOutOfRangeException rather than falling back to a default, unlike MoreItemIcon
    /// below.
    /// </summary>
    private static string TopItemIcon(string id) => id switch
    {
        "trade" => IconKeys.CommonTrade,
        "native-custom" => IconKeys.CommonLineChart,
        "market" => IconKeys.NavigationMarket,
        "workbench" => IconKeys.NavigationWorkbench,
        "market-watch" => IconKeys.NavigationWatch,
        "automation" => IconKeys.NavigationTasks,
        "store" => IconKeys.NavigationMall,
        "files" => IconKeys.NavigationFiles,
        "projects" => IconKeys.NavigationProjects,
        "strategy" => IconKeys.NavigationStrategy,
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "未知的导航条目。")
    };
    private static string MoreItemIcon(string id) => id switch
    {
        "files" => IconKeys.CommonFile,
        "projects" => IconKeys.CommonToolbox,
        "more.backtest" => IconKeys.CommonLineChart,
        _ => IconKeys.CommonViewGrid
    };
    /// <summary>
    /// Replaces the whole set of available pages rather than merging into it. Every rail plugin id
    /// is added back on each call, so plugin pages count as available whatever the caller passes.
    /// </summary>
    public void SetWebPageAvailability(IReadOnlyCollection<string> pages)
    {
        _availableWebPages.Clear(); foreach (string page in pages) _availableWebPages.Add(page);
        foreach (AiShellRailPlugin plugin in _railPlugins) _availableWebPages.Add(plugin.Id);
        RefreshShellNavigationState();
    }
    public event Action? WebNavigationCancelled;
    /// <summary>
    /// Does nothing when no web page is pending. Otherwise it also clears the deferred-presentation
    /// flag, and it hides the web view only in nativeExpanded layout when the copilot is attached
    /// and no AI dialog is open.
    /// </summary>
    private void ClearPendingWebPage()
    {
        if (_pendingWebPage is null) return;
        _pendingWebPage = null;
        _deferWebPagePresentation = false;
        // 取消事件先于布局切换触发
        WebNavigationCancelled?.Invoke();
        if (_layoutMode == "nativeExpanded" && !_copilotDetached && !_aiDialogOpen) _webView.IsVisible = false;
    }
    public void ReportWebNavigationFailure(string page)
    {
        if (CancelPendingWebNavigation(page)) ToastService.ShowWarning("打开失败", 3000);
    }
    // 仅当挂起的切换目标正是 page 时才作废它
    public bool CancelPendingWebNavigation(string page)
    {
        // A closed window, or a page other than the pending one, including any page when nothing
        // is pending, returns false and changes nothing, so a late failure report for an old
        // target cannot cancel a newer navigation.
        if (_closed || _pendingWebPage != page) return false;
        ClearPendingWebPage();
        // 挂起的历史条目随之作废
        _pendingHistoryEntry = null;
        _historyReplayTimeout?.Dispose();
        _historyReplayTimeout = null;
        RefreshShellNavigationState();
        RefreshTitleBarButtons();
        return true;
    }
    /// <summary>
    /// Falls back from split to nativeExpanded only when the split layout is the plain attached
    /// one; a detached or floating assistant or an open AI dialog leaves the layout as it is.
    /// </summary>
    public void ReportCopilotNavigationFailure()
    {
        if (_closed || _layoutMode != "split" || _copilotDetached || _assistantFloating || _aiDialogOpen) return;
        SetLayoutMode("nativeExpanded");
        ToastService.ShowWarning("打开失败", 3000);
    }
    public void SetActiveShellPage(string? page)
    {
        // In nativeExpanded, null or web pages are ignored unless the page is the pending web
        // target. For example, with "store" pending, a report of "store" passes this check and a
        // report of another web page returns here.
        if (_layoutMode == "nativeExpanded" && (page is null || AiShellPages.IsWebPage(page))
            && (_pendingWebPage is null || page != _pendingWebPage)) return;
        // In split layout with nothing pending, null and "home" reports are ignored, so they do
        // not overwrite the page shown beside the copilot.
        if (_layoutMode == "split" && _pendingWebPage is null && (page is null || page == "home")) return;
        if (page is not (null or "market" or "trade" or "native-custom") && !AiShellPages.PlaceholderPages.Contains(page) && !AiShellPages.IsWebPage(page)) return;
        // For native pages, the workspace's own current page key takes precedence over the
        // argument when a workspace exists.
        _activeShellPage = _workspace is not null && page is ("market" or "trade" or "native-custom")
            ? AiShellPages.NativePageForKey(_workspace.CurrentPageKey)
            : page;
        // Reaching the pending page commits it by switching to aiExpanded and clearing the pending
        // value directly, which means WebNavigationCancelled is not raised as it would be through
        // ClearPendingWebPage.
        if (_pendingWebPage is not null && page == _pendingWebPage) { SetLayoutMode("aiExpanded"); _pendingWebPage = null; }
        RefreshShellNavigationState();
        RecordNavigation();
    }
    /// <summary>
    /// The expanded layout puts the icon first in a horizontal row with the label beside it. The
    /// collapsed layout wraps the icon in a 32x32 FxBorder above a single-line caption trimmed to
    /// MinTabWidth. UpdateRailButtonVisual relies on that border being the first child to paint the
    /// selection background and follow the hover.
    /// </summary>
    private Control RailItemContent(Control icon, string title)
    {
        SetRailIconFill(icon, false, false);
        if (_railState.IsExpanded) {
            var label = new FxTextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, LineHeight = 20, FontWeight = FontWeight.Normal };
            label.SetFontSizeKey(FontKeys.Normal);
            label.BindForegroundBrush("Brush.AiShell.RailForeground");
            var stack = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            icon.VerticalAlignment = VerticalAlignment.Center; icon.Opacity = 1;
            stack.Children.Add(icon); stack.Children.Add(label); return stack;
        }
        var text = new FxTextBlock { Text = title, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, FontSize = 12, MaxWidth = MinTabWidth, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeight.Normal };
        text.BindForegroundBrush("Brush.AiShell.RailForeground"); icon.Opacity = 1;
        var panel = new FxStackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new FxBorder { Width = 32, Height = 32, CornerRadius = new CornerRadius(8), Child = icon });
        panel.Children.Add(text); return panel;
    }
    private FxToggleButton CreateRailButton(string title, string icon, Geometry? glyph = null, double iconSize = 32)
    {
        bool expanded = _railState.IsExpanded;
        // A supplied glyph takes precedence over the icon key. The expanded and collapsed layouts
        // use different widths, heights, padding and content alignment.
        var button = new FxToggleButton { Variant = FxToggleButtonVariant.Toggle, Content = RailItemContent(glyph is null ? new GalvaRiaIcon { IconKey = icon, Width = iconSize, Height = iconSize } : CreateRailPluginGlyph(glyph, iconSize), title), Padding = expanded ? new Thickness(14, 0) : new Thickness(0, 8, 0, 0), Width = expanded ? 156 : MinTabWidth, Height = expanded ? 40 : RailItemSize, HorizontalContentAlignment = expanded ? HorizontalAlignment.Left : HorizontalAlignment.Center, VerticalContentAlignment = expanded ? VerticalAlignment.Center : VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
        ConfigureRailButton(button, 8);
        AutomationProperties.SetName(button, title);
        if (AiNavRailLayout.ShowsRailToolTip(expanded)) ToolTip.SetTip(button, title);
        return button;
    }
    /// <summary>
    /// The brush bindings are reapplied on every call. The RailVisualStateClass marker makes sure
    /// the pointer, focus and property handlers are attached to a button only once, even if it is
    /// configured again.
    /// </summary>
    private static void ConfigureRailButton(FxToggleButton button, double cornerRadius, bool marketSubItem = false)
    {
        if (marketSubItem && !button.Classes.Contains(RailSubItemClass)) button.Classes.Add(RailSubItemClass);
        button.CornerRadius = new CornerRadius(cornerRadius);
        button.SurfaceInset = new Thickness(6); button.BorderThickness = new Thickness(0);
        BindRailButtonBackgrounds(button);
        button.Bind(FxToggleButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.AiShell.RailForeground"));
        button.Bind(FxToggleButton.ActiveForegroundProperty, new DynamicResourceExtension("Brush.AiShell.RailSelectedForeground"));
        button.Bind(FxToggleButton.NormalBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
        button.Bind(FxToggleButton.ActiveBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
        button.FocusAdorner = V7DefaultFocusAdorner;
        if (button.Classes.Contains(RailVisualStateClass)) return;
        button.Classes.Add(RailVisualStateClass);
        button.PointerEntered += (_, _) => UpdateRailButtonVisual(button);
        button.PointerExited += (_, _) => UpdateRailButtonVisual(button);
        button.GotFocus += (_, e) =>
        {
            // The focus-visible class is set only for Tab or directional navigation, so a pointer
            // click that focuses the button shows no focus background. changed asks for the
            // backgrounds to be rebound only when the class actually flips.
            bool focusVisible = button.IsFocused && e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional;
            bool changed = button.Classes.Contains(RailFocusVisibleClass) != focusVisible;
            button.Classes.Set(RailFocusVisibleClass, focusVisible);
            UpdateRailButtonVisual(button, changed);
        };
        button.LostFocus += (_, _) =>
        {
            bool changed = button.Classes.Remove(RailFocusVisibleClass);
            UpdateRailButtonVisual(button, changed);
        };
        button.PropertyChanged += (_, e) =>
        {
            // The background bindings made by BindRailButtonBackgrounds also raise these property
            // changes. They call UpdateRailButtonVisual without a rebind, so the rebinding does
            // not loop.
            if (e.Property == ToggleButton.IsCheckedProperty || e.Property == Button.IsPressedProperty ||
                e.Property == InputElement.IsEnabledProperty ||
                e.Property == FxToggleButton.NormalBackgroundProperty || e.Property == FxToggleButton.HoverBackgroundProperty ||
                e.Property == FxToggleButton.ActiveBackgroundProperty || e.Property == FxToggleButton.ActiveHoverBackgroundProperty)
                UpdateRailButtonVisual(button);
        };
    }
    private static void SetRailButtonSelection(FxToggleButton button, bool selected)
    {
        button.IsChecked = selected;
        UpdateRailButtonVisual(button);
    }
    /// <summary>
    /// Chooses a resource key for each of the four background states. With keyboard focus visible,
    /// the normal and active states take the hover brushes. A plain button uses RailControl,
    /// RailHover, RailSelected and RailSelected.Hover. A sub-item stays transparent until active,
    /// and the market-more chip uses only the StandardChip brushes.
    /// </summary>
    private static void BindRailButtonBackgrounds(FxToggleButton button)
    {
        bool focusVisible = button.Classes.Contains(RailFocusVisibleClass);
        bool subItem = button.Classes.Contains(RailSubItemClass);
        bool marketMore = button.Classes.Contains(RailMarketMoreClass);
        string Bg(bool active, bool hover) => marketMore
            ? hover || focusVisible ? "Brush.StandardChip.Hover" : "Brush.StandardChip"
            : hover || focusVisible
                ? (active ? "Brush.AiShell.RailSelected.Hover" : "Brush.AiShell.RailHover")
                : (active || subItem ? (active ? "Brush.AiShell.RailSelected" : "Brush.Transparent") : "Brush.AiShell.RailControl");
        button.Bind(FxToggleButton.NormalBackgroundProperty, new DynamicResourceExtension(Bg(false, false)));
        button.Bind(FxToggleButton.HoverBackgroundProperty, new DynamicResourceExtension(Bg(false, true)));
        button.Bind(FxToggleButton.ActiveBackgroundProperty, new DynamicResourceExtension(Bg(true, false)));
        button.Bind(FxToggleButton.ActiveHoverBackgroundProperty, new DynamicResourceExtension(Bg(true, true)));
    }
    private static void UpdateRailButtonVisual(FxToggleButton button, bool updateFocusBackground = false)
    {
        bool selected = button.IsChecked == true;
        if (updateFocusBackground) BindRailButtonBackgrounds(button);
        // Content that is not a stack panel, or an empty one, gets no icon or label update.
        if (button.Content is not FxStackPanel visual || visual.Children.Count == 0) return;
        Control firstChild = visual.Children[0];
        // Here pointer-over also counts as highlighted, so the icon and label brighten on hover as
        // well as on keyboard focus.
        bool focusVisible = button.IsPointerOver || button.Classes.Contains(RailFocusVisibleClass);
        if (firstChild is FxBorder border)
        {
            border.SetBackgroundKey(selected ? "Brush.AiShell.RailSelected" : "Brush.Transparent");
            // 隐藏或停用的按钮不点亮悬停跟随
            if (focusVisible && button.IsEnabled && button.IsVisible) FollowRailHover(button, border, selected);
        }
        SetRailIconFill(firstChild, selected, focusVisible);
        foreach (FxTextBlock label in visual.Children.OfType<FxTextBlock>())
            label.BindForegroundBrush(selected || focusVisible ? "Brush.AiShell.RailSelectedForeground" : "Brush.AiShell.RailForeground");
    }
    /// <summary>
    /// Starts fully transparent and cannot be hit-tested, so it never takes pointer input from the
    /// rail buttons beneath it.
    /// </summary>
    private static FxBorder CreateRailHover()
    {
        var hover = new FxBorder { Width = 32, Height = 32, CornerRadius = new CornerRadius(8), IsHitTestVisible = false, Opacity = 0 };
        hover.SetBackgroundKey("Brush.AiShell.RailHover");
        return hover;
    }
    private static FxGrid WithRailHover(Control items, FxBorder hover)
    {
        // The hover layer is added before the items so it is drawn beneath them. It and the grid
        // clip to bounds so the indicator cannot paint outside the rail.
        var layer = new Canvas { IsHitTestVisible = false, ClipToBounds = true }; layer.Children.Add(hover);
        var grid = new FxGrid { ClipToBounds = true }; grid.Children.Add(layer); grid.Children.Add(items); return grid;
    }
}
