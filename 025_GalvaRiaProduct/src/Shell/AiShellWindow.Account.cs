/*
 * Builds the account menu's action items and manages two transient surfaces of the shell window: a
 * message-center popup anchored to a control, and a chart drawer shown over the native panel.
 * AddAccountActionItem asks GetAccountAction for each entry's action and disables entries that get
 * none. The message-center action toggles a popup; window-level tunnel handlers close it on
 * Escape, on a press outside its content, or when the native panel's visibility changes while the
 * AI dialog is open. OpenChartDrawer and CloseChartDrawer swap the drawer's content, remember and
 * restore prior focus, and run the request's cancel action when it is dismissed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using GalvaRia.Product.TitleBarMenu;
using GalvaRia.UI;
using System;

namespace GalvaRia.Product.Shell;

public sealed partial class AiShellWindow
{
    private void AddAccountActionItem(AiAccountMenuItem menuId, Control anchor)
    {
        // A null action means this client has no handler for the entry; the item is still added,
        // but disabled and given an explanatory tooltip.
        Action? action = GetAccountAction(menuId, anchor);
        string title = AiAccountMenuModel.GetTitle(menuId);
        FxMenuItem item = new()
        {
            Header = title,
            Icon = CreateMenuGlyph(
                AiAccountMenuModel.GetIconPaths(menuId),
                ActionMenuIconSize,
                1.5,
                "Brush.TextSecondary")
        };
        if (action is null)
        {
            item.IsEnabled = false;
            ToolTip.SetTip(item, "当前 macOS 客户端暂不支持");
        }

        item.Classes.Add("ai-account-menu-action");
        AutomationProperties.SetName(item, title);
        item.Click += (_, _) =>
        {
            // Guards the click even though the item is disabled, so a null action is never
            // invoked.
            if (action is null)
            {
                return;
            }

            if (menuId == AiAccountMenuItem.SwitchAccount)
            {
                // TryBeginSwitchAccount gates the switch, so a repeat click while a switch is
                // under way returns here without closing the menu or running the action again.
                if (!_accountMenuModel.TryBeginSwitchAccount())
                {
                    return;
                }

                item.IsEnabled = false;
            }

            // The menu closes before the action runs, so an action that opens its own popup does
            // so with the account menu already gone.
            CloseAccountMenu();
            action();
        };
        if (menuId == AiAccountMenuItem.SwitchAccount)
        {
            // The switch item is kept in a field so code elsewhere in the window can reach it
            // after it has been disabled here.
            _switchAccountMenuItem = item;
        }
        _accountMenu.Items.Add(item);
    }

    /// <summary>
    /// MessageCenter maps to null when no message-center service exists, which disables that entry;
    /// any id not listed also maps to null.
    /// </summary>
    private Action? GetAccountAction(AiAccountMenuItem menuId, Control anchor) => menuId switch
    {
        AiAccountMenuItem.CircleForum => OpenCircleForumAction,
        AiAccountMenuItem.MessageCenter =>
            MessageCenterService is null ? null : () => OpenMessageCenterPopup(anchor),
        AiAccountMenuItem.SystemSettings => OpenModelSettings,
        AiAccountMenuItem.NativeSettings => OpenSystemSettingsAction,
        AiAccountMenuItem.CheckForUpdates => OpenUpdatesAction,
        AiAccountMenuItem.About => OpenAboutAction,
        AiAccountMenuItem.SwitchAccount => SwitchAccountAction,
        AiAccountMenuItem.Exit => ExitApplicationAction,
        _ => null,
    };
    private void OpenMessageCenterPopup(Control anchor)
    {
        // Works as a toggle: a call while a popup is open closes it instead of opening another
        // one.
        if (_messageCenterPopup is not null)
        {
            CloseMessageCenterPopup();
            return;
        }
        // Opening is refused once the window has closed or while the AI dialog is open.
        if (_closed || _aiDialogOpen || MessageCenterService is not { } messageCenter)
        {
            return;
        }

        MainPageMessageCenterPopup content = new(messageCenter, OpenMessageCenterMessageAction);
        FxPopup popup = new()
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            Child = content
        };
        popup.Opened += (_, _) => messageCenter.MarkAllAsRead();
        // Closed also fires on light dismiss. The reference check skips teardown when this popup
        // is no longer the current one, including when CloseMessageCenterPopup has already cleared
        // the field before setting IsOpen to false.
        popup.Closed += (_, _) =>
        {
            if (ReferenceEquals(_messageCenterPopup, popup))
            {
                CloseMessageCenterPopup();
            }
        };
        _messageCenterPopup = popup;
        _messageCenterContent = content;
        _layoutRoot.Children.Add(popup);
        // The window-level handlers are attached only once and stay attached; each returns early
        // when no popup is open. Tunnel routing lets them see Escape and presses before the child
        // controls do.
        if (!_messageCenterHandlersAttached)
        {
            AddHandler(InputElement.KeyDownEvent, OnMessageCenterKeyDown,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            AddHandler(InputElement.PointerPressedEvent, OnMessageCenterPointerPressed,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            _nativePanel.PropertyChanged += OnMessageCenterHostPropertyChanged;
            _messageCenterHandlersAttached = true;
        }
        popup.Open();
    }

    private void CloseMessageCenterPopup()
    {
        FxPopup? popup = _messageCenterPopup;
        MainPageMessageCenterPopup? content = _messageCenterContent;
        if (popup is null)
        {
            return;
        }

        // Fields are cleared before IsOpen is set to false so the Closed handler sees a mismatch
        // and does not re-enter. The popup then leaves the layout root, its child is detached, and
        // the content is disposed.
        _messageCenterPopup = null;
        _messageCenterContent = null;
        popup.IsOpen = false;
        _layoutRoot.Children.Remove(popup);
        popup.Child = null;
        content?.Dispose();
    }

    private void OnMessageCenterKeyDown(object? sender, KeyEventArgs e)
    {
        if (_messageCenterPopup is null || e.Key != Key.Escape)
        {
            return;
        }

        CloseMessageCenterPopup();
        e.Handled = true;
    }

    private void OnMessageCenterPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_messageCenterPopup is null)
        {
            return;
        }

        // A press inside the popup's content keeps it open; a press anywhere else in the window
        // closes it.
        if (e.Source is Visual source
            && _messageCenterContent is not null
            && _messageCenterContent.IsVisualAncestorOf(source))
        {
            return;
        }

        CloseMessageCenterPopup();
    }

    private void OnMessageCenterHostPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only IsVisible changes on the native panel close the popup, and only while the AI dialog
        // is open.
        if (_aiDialogOpen && e.Property == Visual.IsVisibleProperty)
        {
            CloseMessageCenterPopup();
        }
    }

    private Control BuildChartDrawerOverlay()
    {
        // The dim layer is transparent but still receives presses, so a click beside the drawer
        // closes it and runs the cancel action.
        FxBorder dim = new();
        dim.SetBackgroundKey("Brush.Transparent");
        dim.PointerPressed += (_, e) =>
        {
            CloseChartDrawer(runCancelAction: true);
            e.Handled = true;
        };
        _chartDrawerOverlay.Children.Add(dim);
        Grid.SetColumn(_chartDrawerContent, 1);
        _chartDrawerOverlay.Children.Add(_chartDrawerContent);
        _chartDrawerOverlay.SizeChanged += (_, _) => UpdateChartDrawerWidth();
        // Once mode makes Tab enter the drawer content as a single stop.
        KeyboardNavigation.SetTabNavigation(_chartDrawerContent, KeyboardNavigationMode.Once);
        AddHandler(InputElement.KeyDownEvent, OnChartDrawerKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        return _chartDrawerOverlay;
    }

    private void OpenChartDrawer(GalvaRiaShellDrawerRequest request)
    {
        // Any open shell drawer is closed first, with its cancel action, so only one drawer is
        // shown.
        CloseShellDrawer(runCancelAction: true);
        // Focus is captured before the content changes so CloseChartDrawer can return focus to it.
        _chartDrawerPriorFocus = FocusManager?.GetFocusedElement();
        _chartDrawerCancel = request.CancelAction;
        _chartDrawerRequestedWidth = request.DrawerWidth;
        _chartDrawerContent.Content = request.Content;
        // Width is computed before the overlay becomes visible, so it never shows at a stale
        // width.
        UpdateChartDrawerWidth();
        _chartDrawerOverlay.IsVisible = true;
        _chartDrawerContent.Focus(NavigationMethod.Unspecified);
    }

    private void UpdateChartDrawerWidth()
    {
        // The requested width is capped at the native panel's width, e.g. a request of 520 on a
        // 400-wide panel gives 400. Before the panel has been measured (width 0), the request is
        // used as given.
        double availableWidth = _nativePanel.Bounds.Width;
        _chartDrawerContent.Width = availableWidth > 0
            ? Math.Min(_chartDrawerRequestedWidth, availableWidth)
            : _chartDrawerRequestedWidth;
    }

    private void CloseChartDrawer(bool runCancelAction)
    {
        // Returns when already hidden, so a second close never runs the cancel action twice.
        if (!_chartDrawerOverlay.IsVisible)
        {
            return;
        }

        _chartDrawerOverlay.IsVisible = false;
        _chartDrawerContent.Content = null;
        // The cancel action is taken and cleared before anything is invoked, so it runs at most
        // once even if it reopens the drawer; with runCancelAction false it is dropped.
        Action? cancel = _chartDrawerCancel;
        _chartDrawerCancel = null;
        IInputElement? priorFocus = _chartDrawerPriorFocus;
        _chartDrawerPriorFocus = null;
        // Focus goes back only to a control that is still visible and still in this window.
        if (priorFocus is Control restorableFocus
            && restorableFocus.IsEffectivelyVisible
            && TopLevel.GetTopLevel(restorableFocus) == this)
        {
            restorableFocus.Focus(NavigationMethod.Unspecified);
        }

        if (runCancelAction)
        {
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
}
