/*
 * Adds a gear button to the top row of the grid's main Grid and turns presses on it into either
 * the header-settings dialog or a small popup menu. The menu is rebuilt each time from the board
 * type and grid config: an add-item entry for two board types, a mark sort/cancel toggle when the
 * config allows it, then a separator and the header-settings entry. Mark sorting copies the
 * current list and replaces the grid's local securities with the mark service's order. It re-sorts
 * from that copy when marks change or reload. A data request or a cancel clears the copy, and the
 * gear hides while the host reports the column-restore control as visible.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.GridHeader;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component;

/// <summary>
/// 表头右侧齿轮设置功能
/// </summary>
internal sealed class ColumnHeaderSettingFunction : PaintGridFunctionBase
{
    /// <summary>
    /// Gear layout in layout units: 25 from the left edge of the header row, a 20 by 20 square,
    /// with its tooltip 6 to its right.
    /// </summary>
    private const double SettingButtonMarginLeft = 25;
    private const double SettingButtonSize = 20;
    private const double SettingToolTipHorizontalOffset = 6;
    private const string HeaderSettingText = "表头设置";
    private const string MarkSortText = "标签排序";
    private const string CancelMarkSortText = "取消标签排序";

    private Button? _settingButton;
    private FxPopup? _menuPopup;
    /// <summary>
    /// Resolved once in the constructor and may be null; RemoveComponent unsubscribes through it.
    /// </summary>
    private readonly IQuoteMarkService? _markService;
    /// <summary>
    /// Copy of the list as it stood before mark sorting; re-sorts and cancel start from it rather
    /// than from the already sorted list.
    /// </summary>
    private List<Security>? _markSortOriginalSecurities;
    /// <summary>
    /// True from a successful HandleMarkSort until a cancel or a new data request; it flips the
    /// menu text and gates the mark-change re-sorts.
    /// </summary>
    private bool _isMarkSortActive;
    /// <summary>
    /// Set by ShowColumnRestore events and cleared by ColumnSort; while it is true the gear is
    /// hidden.
    /// </summary>
    private bool _isColumnRestoreVisible;

    public ColumnHeaderSettingFunction()
        : base([PaintGridEventType.ShowColumnSetting, PaintGridEventType.RequestGridDataSecurities, PaintGridEventType.ColumnSort, PaintGridEventType.ShowColumnRestore])
    {
        // Label sorting follows mark changes; without the service the sort items stay hidden.
        _markService = ServiceLocator.TryGetService<IQuoteMarkService>();
        if (_markService is not null)
        {
            _markService.QuoteMarkChanged += OnQuoteMarkChanged;
            _markService.QuoteMarksReloaded += OnQuoteMarksReloaded;
        }
    }

    /// <summary>
    /// 当前注册的Function类型
    /// </summary>
    public override PaintGridComponentType ComponentType => PaintGridComponentType.ColumnHeaderSetting;

    /// <summary>
    /// 接收表格事件
    /// </summary>
    /// <param name="type">事件类型</param>
    /// <param name="e">事件参数</param>
    public override void OnNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e)
    {
        // Each case ends by refreshing visibility and tooltip, because the state read by both may
        // have changed.
        switch (type)
        {
            case PaintGridEventType.ShowColumnSetting:
                EnsureSettingButton();
                UpdateSettingButtonVisibility();
                break;
            case PaintGridEventType.RequestGridDataSecurities:
                // New data replaces the list, so the saved pre-sort copy would be stale.
                ClearMarkSortState();
                UpdateSettingButtonVisibility();
                break;
            case PaintGridEventType.ColumnSort:
                _isColumnRestoreVisible = false;
                UpdateSettingButtonVisibility();
                break;
            case PaintGridEventType.ShowColumnRestore:
                // Any other args type, or null args, counts as not visible.
                _isColumnRestoreVisible = (e as ColumnRestoreStateArgs)?.IsVisible == true;
                UpdateSettingButtonVisibility();
                break;
        }
    }

    /// <summary>
    /// 安全删除部件
    /// </summary>
    public override void RemoveComponent()
    {
        // Undoes the subscriptions the constructor made.
        if (_markService is not null)
        {
            _markService.QuoteMarkChanged -= OnQuoteMarkChanged;
            _markService.QuoteMarksReloaded -= OnQuoteMarksReloaded;
        }

        // The popup is closed before the reference is dropped, so no open menu outlives the
        // component.
        if (_menuPopup is not null)
        {
            _menuPopup.IsOpen = false;
            _menuPopup = null;
        }

        if (_settingButton is not null)
        {
            CloseSettingButtonToolTip();
            _settingButton.Click -= OnSettingButtonClick;
            _settingButton.RemoveHandler(InputElement.PointerPressedEvent, OnSettingButtonPointerPressed);
        }

        // Removed from whichever panel currently holds it, not only the main grid it was added to.
        if (_settingButton?.Parent is Panel parentPanel)
        {
            parentPanel.Children.Remove(_settingButton);
        }

        _settingButton = null;
    }

    private void EnsureSettingButton()
    {
        // Creates the button at most once; if no main Grid is available nothing is created and a
        // later ShowColumnSetting event tries again.
        if (_settingButton is not null || Containers?.GetMainGrid() is not Grid mainGrid)
            return;

        _settingButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.TextLeadingIcon,
            IconKey = FigmaIconKeys.CommonSetting24,
            IconSize = 16,
            Width = SettingButtonSize,
            MinWidth = SettingButtonSize,
            Height = SettingButtonSize,
            MinHeight = SettingButtonSize,
            Padding = new Thickness(0),
            Margin = new Thickness(SettingButtonMarginLeft, 0, 0, 0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        _settingButton.Click += OnSettingButtonClick;
        // Tunnel route with handledEventsToo set, so this handler sees the press before the button
        // itself and even when something else already handled it.
        _settingButton.AddHandler(
            InputElement.PointerPressedEvent,
            OnSettingButtonPointerPressed,
            RoutingStrategies.Tunnel,
            true);
        // Keeps the gear above other children that share row 0.
        _settingButton.ZIndex = 10;
        UpdateSettingButtonToolTip();

        Grid.SetRow(_settingButton, 0);
        Grid.SetRowSpan(_settingButton, 1);

        mainGrid.Children.Add(_settingButton);
    }

    private void UpdateSettingButtonVisibility()
    {
        if (_settingButton is null)
            return;

        _settingButton.IsVisible = !_isColumnRestoreVisible;
        UpdateSettingButtonToolTip();
    }

    private async void OnSettingButtonClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_settingButton is null)
                return;

            CloseMenuPopup();
            CloseSettingButtonToolTip();

            // Built fresh on every click, so the items match the current board, config and sort
            // state.
            var primaryActions = BuildPrimaryMenuActions();
            var headerSettingAction = new MenuAction(HeaderSettingText, OpenHeaderSettingsAsync);

            // With no other items a one-entry menu adds nothing, so header settings opens straight
            // away.
            if (primaryActions.Count == 0)
            {
                await ExecuteMenuActionAsync(headerSettingAction);
                return;
            }

            // Example: self-stock board, mark sort supported and not active, some security marked
            // gives "添加股票", "标签排序", a separator, then "表头设置".
            ShowMenuPopup(primaryActions, headerSettingAction);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ColumnHeaderSettingFunction] OnSettingButtonClick failed: {ex}");
        }
    }

    private void UpdateSettingButtonToolTip()
    {
        if (_settingButton is null)
            return;

        // The tooltip names the action only when the gear goes straight to header settings; when
        // it opens a menu the tip is set to null.
        ToolTip.SetTip(_settingButton, IsSingleHeaderSettingAction() ? HeaderSettingText : null);
        ToolTip.SetPlacement(_settingButton, PlacementMode.Right);
        ToolTip.SetHorizontalOffset(_settingButton, SettingToolTipHorizontalOffset);
    }

    private void OnSettingButtonPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Acts only on a left press and only when header settings is the sole action; in every
        // other case the Click handler shows the menu.
        if (_settingButton is null ||
            e.GetCurrentPoint(_settingButton).Properties.IsLeftButtonPressed is false ||
            IsSingleHeaderSettingAction() is false)
        {
            return;
        }

        // The press is marked handled and header settings open on the press itself, without
        // waiting for Click.
        e.Handled = true;
        CloseMenuPopup();
        CloseSettingButtonToolTip();
        // Not awaited; ExecuteMenuActionAsync catches and logs its own failures.
        _ = ExecuteMenuActionAsync(new MenuAction(HeaderSettingText, OpenHeaderSettingsAsync));
    }

    private bool IsSingleHeaderSettingAction()
    {
        // Rebuilds the whole action list just to count it, so it reads the same state as the menu,
        // including the scan for marks.
        return BuildPrimaryMenuActions().Count == 0;
    }

    private void CloseSettingButtonToolTip()
    {
        if (_settingButton is null)
            return;

        ToolTip.SetIsOpen(_settingButton, false);
    }

    private List<MenuAction> BuildPrimaryMenuActions()
    {
        var result = new List<MenuAction>();

        if (ShouldShowAddWatchListItemMenuItem() && SecurityGrid is IBoardTypeSettable settableGrid)
        {
            result.Add(new MenuAction(
                GetAddItemMenuText(settableGrid.GetBordType()),
                OpenAddWatchListItemWindowAsync));
        }

        if (IsSupportMarkSortMenuItem())
        {
            var markSortText = _isMarkSortActive ? CancelMarkSortText : MarkSortText;
            result.Add(new MenuAction(
                markSortText,
                () =>
                {
                    if (_isMarkSortActive)
                    {
                        CancelMarkSort();
                    }
                    else
                    {
                        HandleMarkSort();
                    }

                    return Task.CompletedTask;
                },
                _isMarkSortActive || HasAnyMarkInCurrentList()));
        }

        return result;
    }

    private void ShowMenuPopup(
        IReadOnlyList<MenuAction> primaryActions,
        MenuAction headerSettingAction)
    {
        if (_settingButton is null)
            return;

        var menuSurface = new FxContextMenuSurface(FxContextMenuVariant.Default);

        foreach (var action in primaryActions)
        {
            menuSurface.ItemsPanel.Children.Add(CreateMenuItem(action));
        }

        // The separator only ever sits between primary items and header settings.
        if (primaryActions.Count > 0)
        {
            menuSurface.ItemsPanel.Children.Add(new FxContextMenuSeparator());
        }

        menuSurface.ItemsPanel.Children.Add(CreateMenuItem(headerSettingAction));

        // Light dismiss closes it on an outside click; the reference is kept so the next click or
        // RemoveComponent can close it.
        _menuPopup = new FxPopup
        {
            Child = menuSurface,
            PlacementTarget = _settingButton,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled = true,
            HorizontalOffset = 0,
            IsOpen = true
        };
    }

    private void CloseMenuPopup()
    {
        if (_menuPopup is null)
            return;

        _menuPopup.IsOpen = false;
        _menuPopup = null;
    }

    private async Task ExecuteMenuActionAsync(MenuAction action)
    {
        // Disabled actions do nothing, even when reached without a menu item.
        if (!action.IsEnabled)
            return;

        try
        {
            await action.ExecuteAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ColumnHeaderSettingFunction] Menu item {action.Text} failed: {ex}");
        }
        finally
        {
            // The popup closes after every action, including ones that threw.
            CloseMenuPopup();
        }
    }

    private void HandleMarkSort()
    {
        var markService = ServiceLocator.GetService<IQuoteMarkService>();
        if (markService is null || SecurityGrid is null)
            return;

        // Prefers the grid's local list and falls back to the displayed list when local is null or
        // empty.
        var currentSortSource = SecurityGrid.LocalSecurities is { Count: > 0 }
            ? SecurityGrid.LocalSecurities
            : SecurityGrid.DisplayedSecurities;

        if (currentSortSource is null || currentSortSource.Count == 0)
            return;

        // Nothing is copied or reordered when no security carries a mark.
        if (!HasAnyMarkInCurrentList(currentSortSource))
            return;

        // The saved list is a copy, so later changes to the grid's own list do not alter it.
        _markSortOriginalSecurities = new List<Security>(currentSortSource);
        var sortedSecs = markService.SortByMark(_markSortOriginalSecurities);
        SecurityGrid.OutSetLocalSecurities(sortedSecs);
        _isMarkSortActive = true;

        // Tells the host the column-restore control is not visible after sorting.
        NotifyHost(
            PaintGridEventType.ShowColumnRestore,
            new ColumnRestoreStateArgs(false),
            null);
    }

    private void CancelMarkSort()
    {
        // Resets the grid's sort field and order to the provider defaults before the list comes
        // back.
        if (SecurityGrid is IBoardTypeSettable settableGrid)
        {
            settableGrid.SetDefaultFields(
                DataProvider.DefaultSortField,
                DataProvider.DefaultSortOrderType);
        }

        // A copy of the saved list is put back; when there is none the host is asked to request
        // the data again.
        if (_markSortOriginalSecurities is { Count: > 0 })
        {
            var restoredSecurities = new List<Security>(_markSortOriginalSecurities);
            SecurityGrid?.OutSetLocalSecurities(restoredSecurities);
        }
        else
        {
            NotifyHost(PaintGridEventType.DoRequestAgain);
        }

        // Cleared only after restoring, since the restore above reads the saved list.
        ClearMarkSortState();
        NotifyHost(
            PaintGridEventType.ShowColumnRestore,
            new ColumnRestoreStateArgs(false),
            null);
    }

    private void OnQuoteMarkChanged(Security? security)
    {
        // Null or bad securities, and any change while mark sorting is off, are ignored.
        if (Security.IsNullOrBad(security) || _isMarkSortActive is false)
            return;

        // Posted to the UI thread, where ReapplyMarkSort updates the grid.
        Avalonia.Threading.Dispatcher.UIThread.Post(ReapplyMarkSort);
    }

    private void OnQuoteMarksReloaded()
    {
        if (_isMarkSortActive is false)
            return;

        Avalonia.Threading.Dispatcher.UIThread.Post(ReapplyMarkSort);
    }

    private void ReapplyMarkSort()
    {
        // Checked again because the state may have been cleared between posting and running.
        if (_isMarkSortActive is false ||
            _markService is null ||
            SecurityGrid is null)
        {
            return;
        }

        // Source order: the pre-sort copy, then a copy of the local list, then a copy of the
        // displayed list.
        var sourceSecurities = _markSortOriginalSecurities is { Count: > 0 }
            ? _markSortOriginalSecurities
            : SecurityGrid.LocalSecurities is { Count: > 0 }
                ? new List<Security>(SecurityGrid.LocalSecurities)
                : new List<Security>(SecurityGrid.DisplayedSecurities);

        if (sourceSecurities.Count == 0)
            return;

        SecurityGrid.OutSetLocalSecurities(_markService.SortByMark(sourceSecurities));
    }

    private void ClearMarkSortState()
    {
        _isMarkSortActive = false;
        _markSortOriginalSecurities = null;
    }

    private bool IsSupportMarkSortMenuItem()
    {
        // False when the grid is not IPaintGridBusinessConfig or its current config is null.
        return SecurityGrid is IPaintGridBusinessConfig config &&
               config.CurrentSecurityGridConfig?.IsSupportMarkSortMenuItem == true;
    }

    private bool HasAnyMarkInCurrentList()
    {
        if (SecurityGrid is null)
            return false;

        var currentSecs = SecurityGrid.LocalSecurities is { Count: > 0 }
            ? SecurityGrid.LocalSecurities
            : SecurityGrid.DisplayedSecurities;

        return HasAnyMarkInCurrentList(currentSecs);
    }

    private bool HasAnyMarkInCurrentList(IReadOnlyList<Security>? securities)
    {
        // False without the mark service and for a null or empty list.
        if (_markService is null || securities is null || securities.Count == 0)
            return false;

        foreach (var security in securities)
        {
            // Stops at the first marked security; null or bad entries are skipped.
            if (!Security.IsNullOrBad(security) && _markService.HasAnyMark(security))
                return true;
        }

        return false;
    }

    private bool ShouldShowAddWatchListItemMenuItem()
    {
        if (!(SecurityGrid is IBoardTypeSettable settableGrid))
            return false;

        // Only calloption_hq_custom_type and selfstock_type boards get the add-item entry.
        return settableGrid.GetBordType() switch
        {
            board_type.calloption_hq_custom_type => true,
            board_type.selfstock_type => true,
            _ => false
        };
    }

    private static string GetAddItemMenuText(board_type boardType)
    {
        // calloption_hq_custom_type gets "添加合约"; any other board gets "添加股票".
        return boardType == board_type.calloption_hq_custom_type ? "添加合约" : "添加股票";
    }

    private async Task OpenAddWatchListItemWindowAsync()
    {
        try
        {
            if (!(SecurityGrid is IBoardTypeSettable settableGrid))
                return;

            // Modal over the owning window when the button sits in a Window; otherwise the dialog
            // opens modeless.
            var owner = TopLevel.GetTopLevel(_settingButton) as Window;
            var dialog = new Widgets.Component.WatchList.AddStockToWatchListWindow(
                settableGrid.GetBordType());

            if (owner is not null)
            {
                await dialog.ShowDialog(owner);
            }
            else
            {
                dialog.Show();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ColumnHeaderSettingFunction] OpenAddWatchListItemWindowAsync failed: {ex}");
        }
    }

    private FxContextMenuItem CreateMenuItem(MenuAction action)
    {
        var menuItem = new FxContextMenuItem(FxContextMenuVariant.Default)
        {
            Text = action.Text,
            IsEnabled = action.IsEnabled
        };

        // Runs through ExecuteMenuActionAsync, so the enabled check, error logging and popup
        // closing all apply.
        menuItem.Clicked += async (_, _) => await ExecuteMenuActionAsync(action);
        return menuItem;
    }

    private async Task OpenHeaderSettingsAsync()
    {
        try
        {
            // The grid must be both a Control and IBoardTypeSettable; the board type is passed to
            // the dialog as a string with the grid control.
            if (!(SecurityGrid is Control ocg) ||
                !(SecurityGrid is IBoardTypeSettable otf))
            {
                return;
            }

            var gridHeaderSettingsDialog = ServiceLocator.GetService<IGridHeaderSettingsDialogService>();
            if (gridHeaderSettingsDialog == null)
            {
                LogHelper.Quote.LogError("[ColumnHeaderSettingFunction] IGridHeaderSettingsDialogService 未注册，无法打开表头设置。");
                return;
            }

            await gridHeaderSettingsDialog.ShowSecurityGridHeaderSettingsAsync(
                otf.GetBordType().ToString(),
                ocg);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[ColumnHeaderSettingFunction] OpenHeaderSettingsAsync failed: {ex}");
        }
    }

    /// <summary>
    /// One menu entry: label, action, and an enabled flag that defaults to true.
    /// </summary>
    private sealed record MenuAction(
        string Text,
        Func<Task> ExecuteAsync,
        bool IsEnabled = true);
}
