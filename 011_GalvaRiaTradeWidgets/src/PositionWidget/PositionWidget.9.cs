/*
 * Builds the toolbar row shown with the position grid and opens the stop-loss/take-profit editor
 * for the selected position. CreateGridPanel lays out a three-column panel: the account summary
 * with a reverse button on the left, a row of position operation buttons in the middle, and a
 * fixed-width column with table size, "more" and refresh on the right. Operation buttons that are
 * not visible after the width-based update are offered again through a pointer-placed context
 * menu. The set of buttons depends on ShowOption, so menu labels and actions are keyed by each
 * button's insertion position. OpenStopOrderWindowAsync takes the selected position, runs an
 * optional condition-signing check, then opens the editor on the host window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Messaging;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.Logging;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, GalvaRia.Interface.DiyPage.IDiyPanelMenuContributor
{
    /// <summary>
    /// 为持仓表格创建工具栏窗格：账户信息、持仓操作按钮与刷新入口，操作按钮溢出时折叠进"更多"菜单。
    /// </summary>
    protected override Control CreateGridPanel()
    {
        // The refresh bar spans every column, and the tag, operations and right column go in row
        // 0, columns 0, 1 and 2.
        var panel = new GalvaRia.UI.FxStackPanel(2)
        {
            RowDefinitions = new Avalonia.Controls.RowDefinitions("Auto,*,Auto"),
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*,Auto"),
            MinWidth = 480,
            Height = 56,
            VerticalSpacing = 0,
            HorizontalSpacing = 8
        };
        // Uses panel.Columns so the bar covers the full width whatever the column count.
        Grid.SetColumnSpan(_refreshBar, panel.Columns);
        panel.Add(_refreshBar);

        // 标签左侧：账户行 + 反转按钮（直接贴左边框，由 panel 水平 padding 控制边距）
        var tag = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 1,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        _accountSummaryText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // This reverse button passes an empty string to OnReverseClick and is separate from the
        // option-mode reverse button in the operation row.
        var btnReverse = BuildOperationButton(FrameworkIconLoader.OpenCloseIcon, "反转", () => OnReverseClick(""));
        btnReverse.Margin = new Avalonia.Thickness(1, 0);
        tag.Children.Add(_accountSummaryText);
        tag.Children.Add(btnReverse);

        GalvaRia.UI.FxStackPanel.SetRow(tag, 0);
        GalvaRia.UI.FxStackPanel.SetColumn(tag, 0);
        panel.Add(tag);

        // 操作按钮占据中间列，操作列（固定宽度）贴右边
        var operations = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        // Holds the same controls as operations.Children; both the visibility update and the
        // more-menu work from this list.
        var operationButtons = new List<Control>();
        if (ShowOption)
        {
            operations.Children.Add(BuildOperationButton(FrameworkIconLoader.ExercisingIcon, "行权", OnExercisePositionAsync));
        }
        else
        {
            operations.Children.Add(BuildOperationButton(FrameworkIconLoader.FlatIcon, "全部平仓", OnClosePositionClick));
        }

        operations.Children.Add(BuildOperationButton(FrameworkIconLoader.FlatHalfIcon, "50%平仓", OnClose50PositionClick));
        if (ShowOption)
        {
            operations.Children.Add(BuildOperationButton(FrameworkIconLoader.OpenCloseIcon, "反转", OnReversePositionAsync));
        }

        operations.Children.Add(BuildOperationButton(FrameworkIconLoader.FlatPartIcon, "部分平仓", OnClose30PositionClick));
        operations.Children.Add(BuildOperationButton(FrameworkIconLoader.SetLossProfitIcon, "止盈止损", OpenStopOrderWindowAsync));
        if (ShowOption)
        {
            operations.Children.Add(BuildOperationButton(FrameworkIconLoader.GreeksIcon, "Greeks", OnOptionRiskClick));
        }

        foreach (var operationButton in operations.Children.OfType<Control>())
        {
            operationButtons.Add(operationButton);
        }

        // Lookups go by child index, so each index must match the add order above. With ShowOption
        // the six buttons are exercise, 50%, reverse, partial, stop order and Greeks; without it
        // the four are close all, 50%, partial and stop order. Adding or reordering a button
        // without updating both dictionaries gives menu items the wrong label or action.
        var buttonLabels = new Dictionary<Control, string>
        {
            [operations.Children[0]] = ShowOption ? "行权" : "全部平仓",
            [operations.Children[1]] = "50%平仓",
        };
        // Each action discards the task from RunLocalOperationAsync, so the menu item returns at
        // once while the operation continues.
        var buttonActions = new Dictionary<Control, Action>
        {
            [operations.Children[0]] = () => _ = RunLocalOperationAsync(ShowOption ? OnExercisePositionAsync : OnClosePositionClick),
            [operations.Children[1]] = () => _ = RunLocalOperationAsync(OnClose50PositionClick),
        };
        if (ShowOption)
        {
            buttonLabels[operations.Children[2]] = "反转";
            buttonLabels[operations.Children[3]] = "部分平仓";
            buttonLabels[operations.Children[4]] = "止盈止损";
            buttonLabels[operations.Children[5]] = "Greeks";
            buttonActions[operations.Children[2]] = () => _ = RunLocalOperationAsync(OnReversePositionAsync);
            buttonActions[operations.Children[3]] = () => _ = RunLocalOperationAsync(OnClose30PositionClick);
            buttonActions[operations.Children[4]] = () => _ = RunLocalOperationAsync(OpenStopOrderWindowAsync);
            buttonActions[operations.Children[5]] = () => _ = OpenOptionRiskWindowAsync();
        }
        else
        {
            buttonLabels[operations.Children[2]] = "部分平仓";
            buttonLabels[operations.Children[3]] = "止盈止损";
            buttonActions[operations.Children[2]] = () => _ = RunLocalOperationAsync(OnClose30PositionClick);
            buttonActions[operations.Children[3]] = () => _ = RunLocalOperationAsync(OpenStopOrderWindowAsync);
        }

        var gridLeft = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, ClipToBounds = true };
        _tableSizeText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var btnMore = BuildOperationButton(FrameworkIconLoader.NavPersonalCenterIcon, "更多", ShowHiddenOperationsMenu);
        var btnRefresh = BuildOperationButton(FrameworkIconLoader.RefreshIcon, "刷新", async () => await RefreshDataAsync());
        gridLeft.Children.Add(_tableSizeText);
        gridLeft.Children.Add(btnMore);
        gridLeft.Children.Add(btnRefresh);

        // This local function captures operationButtons, buttonLabels and buttonActions, so the
        // menu reflects exactly the buttons built in this call.
        void ShowHiddenOperationsMenu()
        {
            var hiddenButtons = operationButtons.Where(button => !button.IsVisible).ToArray();
            // When every button is visible, clicking More does nothing.
            if (hiddenButtons.Length == 0)
            {
                return;
            }

            // Closes any menu still open from an earlier click, so only one operations menu is
            // shown at a time.
            _operationMenu?.Close();
            var menu = new GalvaRia.UI.FxContextMenu { Variant = FxContextMenuVariant.Menu };
            menu.Placement = PlacementMode.Pointer;
            foreach (var hiddenButton in hiddenButtons)
            {
                menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(buttonLabels[hiddenButton], () => buttonActions[hiddenButton]?.Invoke(), true, FxContextMenuVariant.Menu));
            }

            _operationMenu = TradeWidgetUiFactory.OpenTradeContextMenu(_grid, menu);
            var openedMenu = _operationMenu;
            // The field is cleared only while it still refers to this menu. If a newer menu has
            // been opened since, the older menu's Closed event leaves the newer one tracked.
            openedMenu.Closed += (_, _) =>
            {
                if (ReferenceEquals(_operationMenu, openedMenu))
                {
                    _operationMenu = null;
                }
            };
        }

        // Re-entrancy guard: changing button visibility can change panel.Bounds, which raises
        // PropertyChanged and would call back in while the first update is still running.
        bool updating = false;
        void UpdateOperationsAndMoreButton()
        {
            if (updating) return;
            updating = true;
            try { UpdateOperationButtonVisibility(panel.Bounds.Width, operationButtons, btnMore); }
            finally { updating = false; }
        }
        // Posting at Background priority defers the first update until pending layout work is
        // done, so panel.Bounds.Width holds a measured width.
        panel.AttachedToVisualTree += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateOperationsAndMoreButton, Avalonia.Threading.DispatcherPriority.Background);
        // Every later change to Bounds, such as a resize, reruns the update.
        panel.PropertyChanged += (_, e) => { if (e.Property == Avalonia.Visual.BoundsProperty) UpdateOperationsAndMoreButton(); };

        GalvaRia.UI.FxStackPanel.SetRow(operations, 0);
        GalvaRia.UI.FxStackPanel.SetColumn(operations, 1);
        panel.Add(operations);

        // The right column keeps a width of 96 no matter how many operation buttons are visible.
        var opCol = new GalvaRia.UI.FxStackPanel(2)
        {
            FixedWidth = 96,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        opCol.Children.Add(gridLeft);

        GalvaRia.UI.FxStackPanel.SetRow(opCol, 0);
        GalvaRia.UI.FxStackPanel.SetColumn(opCol, 2);
        panel.Add(opCol);

        panel.Height = 56;
        return panel;
    }

    /// <summary>
    /// 打开止盈止损设置弹窗。
    /// </summary>
    protected async Task OpenStopOrderWindowAsync()
    {
        try
        {
            // When FreezeSelectedPosition returns null, the method returns without any message.
            var snapshot = FreezeSelectedPosition();
            if (snapshot == null) return;

            // 打开弹窗前先做条件单签名校验，失败或用户取消则不再打开
            var signService = ServiceLocator.TryGetService<GalvaRia.Interface.Trade.IConditionSignService>();
            // The service is optional. When it is not registered, the signing check is skipped and
            // the editor opens directly.
            if (signService != null)
            {
                // ConfigureAwait(true) resumes on the captured context, where the TopLevel lookup
                // and window creation below run.
                var signResult = await signService
                    .EnsureSignedAsync(GalvaRia.Interface.Trade.ConditionSignScene.StopOrderRelatedBuyInListedOption, CurrentAccount)
                    .ConfigureAwait(true);
                // A null result does not match the property pattern, so it counts as success.
                // ErrorNo -10 returns without a toast; any other error shows ErrorMsg before
                // returning.
                if (signResult is { IsError: true })
                {
                    if (signResult.ErrorNo != -10)
                    {
                        Common.TradeOperationHelper.ShowErrorToast("止盈止损", signResult.ErrorMsg);
                    }
                    return;
                }
            }

            // If the widget is not hosted in a Window, the editor has no parent, so the attempt is
            // logged and abandoned.
            var parentWin = TopLevel.GetTopLevel(this) as Window;
            if (parentWin == null)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError("[PositionWidget] 未取到宿主窗口，无法打开止盈止损弹窗");
                return;
            }

            // The editor receives the selected-position snapshot together with the result of
            // FreezeAllPositions taken when it opens.
            var window = new StopOrderEditWindow(snapshot, allPositions: FreezeAllPositions());
            window.SubmittedAsync += () =>
            {
                // On submit the handler only reports the operation, then completes synchronously.
                Common.TradeCbas.ReportPositionOperation("止盈止损");
                return Task.CompletedTask;
            };
            window.ShowDetachedModeless(parentWin);
        }
        catch (Exception ex)
        {
            // Any exception above, including one from the signing call, is logged in full, and the
            // user sees a generic try-again toast.
            GalvaRia.Logging.LogHelper.Trade.LogError($"[PositionWidget] 打开止盈止损弹窗失败：{ex}");
            Common.TradeOperationHelper.ShowErrorToast("止盈止损", "打开失败，请稍后重试");
        }
    }
}
