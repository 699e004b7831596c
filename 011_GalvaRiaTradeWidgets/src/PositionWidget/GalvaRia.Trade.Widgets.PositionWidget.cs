/*
 * Builds the position list widget's trading behaviour: position snapshots for stop orders,
 * product-filter linkage with the shared trade context, per-product column sets, and a row toolbar
 * whose buttons fold into a "more" menu. Grid rows flow into FreezeAllPositions and ToSnapshot.
 * Contract and filter changes arrive through the overrides. ApplyProductFilter then rebuilds
 * columns, refilters, and may publish the filter or a first contract back to TradeContext. The
 * toolbar panel measures itself after layout and hides buttons from the end of its list. Hidden
 * buttons reappear in the "more" context menu.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.CompositeControl.Trade.Lists;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.CompositeControl.Trade.Positions;
using GalvaRia.Logging;
using GalvaRia.Util;
using GalvaRia.UI;

using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;


using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.PositionWidget;

/// <summary>
/// 持仓明细 Widget - 显示交易持仓信息
/// 继承 TradeWidgetBase 基类，只处理持仓列表逻辑
/// </summary>
public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// Returns an empty list when there is no account or no items source. Otherwise it keeps only
    /// non-summary rows holding a positive speculation position.
    /// </summary>
    private IReadOnlyList<StopOrderPositionSnapshot> FreezeAllPositions()
    {
        var positions = new List<StopOrderPositionSnapshot>();
        if (CurrentAccount == null || _grid?.ItemsSource == null)
        {
            return positions;
        }

        foreach (var item in _grid.ItemsSource)
        {
            if (item is not PositionGridRow row || IsSummaryRow(row))
            {
                continue;
            }

            var position = row.Data;
            // Hedged and other non-speculation positions, and rows with zero or negative Position,
            // never reach a snapshot.
            if (position == null || position.Position <= 0 || position.HedgeFlag != HedgeFlag.Speculation)
            {
                continue;
            }

            positions.Add(ToSnapshot(position));
        }

        return positions;
    }


    private StopOrderPositionSnapshot ToSnapshot(PositionInfo position)
    {
        var code = new Code_F(position.Symbol, position.Exchange);
        var total = position.Position;
        // The value passed as the snapshot's yesterday quantity is Position minus Frozen, floored
        // at zero. For example, Position 10 with Frozen 3 gives 7, and Frozen 12 gives 0.
        var yesterday = Math.Max(0, position.Position - position.Frozen);
        var openAvgPrice = position.HoldAvgPrice;
        // The offset is resolved per contract, so each snapshot can carry a different offset
        // within one call to FreezeAllPositions.
        Offset offset = ResolveStopOrderOffset(code);

        return new StopOrderPositionSnapshot(
            CurrentAccount,
            code,
            position.Symbol,
            position.PosSide == PosSide.Long,
            yesterday,
            openAvgPrice,
            offset,
            total,
            position.DropIncomeFloat,
            position.OpenAvgPrice,
            position.Margin);
    }

    /// <summary>
    /// Close-today is requested only when the trade settings service is registered, the code is not
    /// bad, and the settings say so for the code's variety. The shared rules then combine that flag
    /// with the exchange and CompanyCollection.IsMoNi for the current account.
    /// </summary>
    private Offset ResolveStopOrderOffset(Code_F code)
    {
        var tradeSettings = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Trade.ITradeSettingsAccessor>();
        var shouldCloseToday = tradeSettings != null &&
                               code.IsBad == false &&
                               tradeSettings.ShouldCloseToday(code.GetVarietyCode());
        return GalvaRia.Interface.Trade.StopOrderPositionRules.ResolveOffset(
            code.Exchange,
            CompanyCollection.IsMoNi(CurrentAccount),
            shouldCloseToday);
    }







    /// <summary>
    /// Both child items target the grid's selected row. The first passes no forced order type, and
    /// the second forces OrderType.LimitOrder. The parent and both children are disabled without a
    /// selection.
    /// </summary>
    private FxMenuItem CreateReversePositionSubmenuItem(bool hasSelection)
    {
        FxMenuItem menuItem = new FxMenuItem();
        menuItem.IsEnabled = hasSelection;
        menuItem.Header = "反手";
        menuItem.Variant = FxContextMenuVariant.Submenu;
        menuItem.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("反手", async () =>
        {
            await ReverseSelectedPositionAsync(null);
        }, hasSelection, FxContextMenuVariant.Submenu));
        menuItem.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("涨跌停价反手", async () =>
        {
            await ReverseSelectedPositionAsync(OrderType.LimitOrder);
        }, hasSelection, FxContextMenuVariant.Submenu));
        return menuItem;
    }


    /// <summary>
    /// Enabled only when there is both a selection and a non-null position. The record item is
    /// gated the same way even though it does not take the position.
    /// </summary>
    private FxMenuItem CreateForQuoteSubmenuItem(PositionInfo position, bool hasSelection)
    {
        bool canUse = hasSelection && position != null;
        FxMenuItem menuItem = new FxMenuItem();
        menuItem.IsEnabled = canUse;
        menuItem.Header = "询价";
        menuItem.Variant = FxContextMenuVariant.Submenu;
        menuItem.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("询价", async () =>
        {
            await RequestForQuoteAsync(position);
        }, canUse, FxContextMenuVariant.Submenu));
        menuItem.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("询价记录", async () =>
        {
            await ShowForQuoteRecordsAsync();
        }, canUse, FxContextMenuVariant.Submenu));
        return menuItem;
    }
    /// <summary>
    /// Does nothing when no row is selected or the selection is the summary row.
    /// </summary>
    private async Task ReverseSelectedPositionAsync(OrderType? forceOrderType)
    {
        if (_grid.SelectedItem is PositionGridRow row && !IsSummaryRow(row))
        {
            await ReversePositionAsync(row.Data, forceOrderType);
        }
    }

    /// <summary>
    /// Columns are cleared first, then added, and the default sort is initialized last so it
    /// applies to the new column set.
    /// </summary>
    private void RebuildColumns(GalvaRia.Model.ProductClass productClass)
    {
        _grid.Columns.Clear();
        AddColumns(productClass);
        InitializeDefaultSort();
    }

    /// <summary>
    /// Fixed key under which column state is stored for this widget.
    /// </summary>
    private static string GetColumnStateKey()
    {
        return "position-v2";
    }

    private void AddColumns(GalvaRia.Model.ProductClass productClass)
    {
        // When product features are not visible for this product class and account, the futures
        // column set is used regardless of product class.
        if (!TradeProductFeatures.IsVisible(productClass, CurrentAccount))
        {
            AddFuturesColumns();
            return;
        }

        switch (productClass)
        {
            case GalvaRia.Model.ProductClass.Option:
                AddOptionColumns();
                return;
            case GalvaRia.Model.ProductClass.Arbitrage:
                AddArbitrageColumns();
                return;
            default:
                AddFuturesColumns();
                return;
        }
    }

    protected override void OnContractChanged(Code_F code)
    {
        // Null or bad codes are ignored entirely, including the filter sync.
        if (code == null || code.IsBad)
        {
            return;
        }

        // The filter is synced before the row check, so a contract from another product class can
        // switch the filter even when the row is already selected.
        SyncProductFilterFromContract(code);

        var selectedRow = _grid?.SelectedItem as PositionGridRow;
        // Symbol matching ignores case and the exchange must be equal. A match leaves the current
        // selection as it is.
        if (selectedRow != null &&
            string.Equals(selectedRow.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase) &&
            selectedRow.Exchange == code.Exchange)
        {
            return;
        }

        SelectPositionByContract(code.InstrumentId, code.Exchange, true);
    }

    private void SyncProductFilterFromContract(Code_F code)
    {
        // With the All filter every contract is already shown, so no linkage is needed.
        if (_currentProductFilter == GalvaRia.Model.ProductClass.All)
        {
            return;
        }

        ProductClass linkedProductClass = TradeProductFilterLinkage.ResolveProductClass(
            code,
            QuerySupport.ContractInfosFromQuotes);
        ProductClass linkedFilter = TradeProductFilterLinkage.ResolveLinkedFilter(
            _currentProductFilter,
            linkedProductClass,
            CurrentAccount);

        // Nothing is applied or published when the linked filter equals the current one.
        if (linkedFilter == _currentProductFilter)
        {
            return;
        }

        // publishLinkage is true so TradeContext receives the new filter. No first contract is
        // published because a contract has just been set.
        ApplyProductFilter(linkedFilter, publishLinkage: true, publishFirstContract: false);
    }

    protected override void OnProductFilterChanged(GalvaRia.Model.ProductClass productFilter)
    {
        CloseFilterMenu();
        // The incoming filter is applied without publishing it back to the trade context.
        ApplyProductFilter(productFilter, publishLinkage: false, publishFirstContract: false);
    }

    private void ApplyProductFilter(GalvaRia.Model.ProductClass productFilter, bool publishLinkage, bool publishFirstContract, bool forceNotification = false)
    {
        // The old value is captured so later steps can tell whether the filter really changed.
        var previousProductFilter = _currentProductFilter;
        _currentProductFilter = productFilter;
        UpdateFilterButtonText();
        // Columns are rebuilt, and an arbitrage position request is made, only on a real change.
        // Re-applying the same filter keeps the current columns.
        if (previousProductFilter != productFilter)
        {
            RebuildColumns(productFilter);
            EnsureArbitragePositionRequested(productFilter);
        }
        // Row filtering runs on every call, even when the filter did not change.
        ApplyFilter(null);
        if (publishLinkage)
        {
            TradeContext?.SetProductFilter(productFilter, this, forceNotification);
        }
        // A first contract is published only when both the flag is set and the filter changed.
        if (publishFirstContract && previousProductFilter != productFilter)
        {
            PublishFirstContractForCurrentFilter();
        }
    }

    private void EnsureArbitragePositionRequested(ProductClass productFilter)
    {
        if (productFilter != ProductClass.Arbitrage || CurrentAccount == null)
        {
            return;
        }

        // Fire-and-forget call. RequestArbitragePositionAsync catches and logs its own exceptions,
        // so the discarded task does not carry an error.
        _ = RequestArbitragePositionAsync(CurrentAccount);
    }

    private async Task RequestArbitragePositionAsync(GalvaRia.Model.BrokerAccount account)
    {
        try
        {
            await this.Trade.PositionDataCenter.Request(account, "position-filter-arbitrage", true);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[PositionWidget] RequestArbitragePosition failed, account={account?.AccountID}, ex={ex}");
        }
    }

    private void PublishFirstContractForCurrentFilter()
    {
        if (TradeContext == null)
        {
            return;
        }

        Code_F firstContract = ResolveFirstContractForCurrentFilter();
        if (firstContract != null && !firstContract.IsBad)
        {
            TradeContext.CurrentContract = firstContract;
        }
    }

    private Code_F ResolveFirstContractForCurrentFilter()
    {
        // The first non-summary row of the filtered list is preferred. Only when no such row
        // exists does the first contract come from the quote contract infos for the filter.
        var firstPosition = _filteredPositions.FirstOrDefault(row => !IsSummaryRow(row));
        if (firstPosition != null)
        {
            return new Code_F(firstPosition.Symbol, firstPosition.Exchange);
        }

        return TradeProductFilterLinkage.ResolveFirstContract(
            _currentProductFilter,
            QuerySupport.ContractInfosFromQuotes,
            CurrentAccount);
    }

    /// <summary>
    /// Pinning Width, MinWidth and MaxWidth to one value stops layout from resizing the control.
    /// This matters because GetOperationButtonsWidth reads Width directly.
    /// </summary>
    private static void SetOperationItemWidth(Control control, double width)
    {
        control.Width = width;
        control.MinWidth = width;
        control.MaxWidth = width;
    }

    /// <summary>
    /// Tries the largest count first and steps down, reserving the "more" button whenever some
    /// buttons stay hidden. The 0.1 tolerance absorbs rounding in layout widths. For example,
    /// buttons of 30, 30, 42 and 42 need 144 + 3 gaps × 2 = 150, so all four fit at 150. At 140
    /// they do not fit, and the next try is three buttons plus the more button.
    /// </summary>
    private static int GetVisibleOperationButtonCount(double availableWidth, IReadOnlyList<Control> buttons)
    {
        if (buttons == null || buttons.Count == 0)
        {
            return 0;
        }

        for (int visibleCount = buttons.Count; visibleCount >= 0; visibleCount--)
        {
            bool showMore = visibleCount < buttons.Count;
            var requiredWidth = GetOperationButtonsWidth(buttons, visibleCount, showMore);
            if (requiredWidth <= availableWidth + 0.1)
            {
                return visibleCount;
            }
        }

        // Reached when even the "more" button alone is wider than the available width.
        return 0;
    }

    private static double GetOperationButtonsWidth(IReadOnlyList<Control> buttons, int visibleCount, bool includeMoreButton)
    {
        double width = 0;
        int itemCount = 0;
        for (int i = 0; i < visibleCount && i < buttons.Count; i++)
        {
            width += buttons[i].Width;
            itemCount++;
        }

        if (includeMoreButton)
        {
            width += OperationMoreButtonWidth;
            itemCount++;
        }

        // Each gap between adjacent items adds 2, matching the panel's Spacing of 2.
        if (itemCount > 1)
        {
            width += (itemCount - 1) * 2;
        }

        return width;
    }

    private static void UpdateOperationButtonVisibility(double availableWidth, IReadOnlyList<Control> buttons, Control moreButton)
    {
        // A panel that has not been laid out reports zero width, so visibility is left unchanged
        // rather than hiding everything.
        if (availableWidth <= 0)
        {
            return;
        }

        int visibleCount = GetVisibleOperationButtonCount(availableWidth, buttons);
        // Buttons are hidden from the end of the list, so list order is display priority.
        bool showMore = buttons.Count > visibleCount;

        for (int i = 0; i < buttons.Count; i++)
        {
            bool visible = i < visibleCount;
            // IsVisible is written only when it differs, avoiding extra property change and layout
            // work.
            if (buttons[i].IsVisible != visible)
            {
                buttons[i].IsVisible = visible;
            }
        }

        if (moreButton.IsVisible != showMore)
        {
            moreButton.IsVisible = showMore;
        }
    }

    private Control BuildAdaptiveOperationPanel(PositionGridRow row)
    {
        // ClipToBounds keeps buttons from drawing past the cell while the visible count is
        // recalculated.
        FxStackPanel panel = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        panel.HorizontalAlignment = HorizontalAlignment.Left;
        panel.ClipToBounds = true;
        List<Control> operationButtons = new List<Control>();
        // Display labels here differ from the button text, for example "全部平仓" against "全平". These
        // labels name the menu items that replace hidden buttons.
        Dictionary<Control, string> buttonLabels = new Dictionary<Control, string>();
        Dictionary<Control, Action> buttonActions = new Dictionary<Control, Action>();

        var btnCloseAll = TradeListOperationControlFactory.CreateText("全平", "Brush.Primary1",
            () => _ = CloseSelectedPositionAsync(OrderType.LimitOrder));
        SetOperationItemWidth(btnCloseAll, 30);
        var btnReverse = TradeListOperationControlFactory.CreateText("反手", "Brush.Yellow1",
            () => _ = ReverseSelectedPositionAsync(null));
        SetOperationItemWidth(btnReverse, 30);
        var btnCloseHalf = TradeListOperationControlFactory.CreateText("平30%", "Brush.TextPrimary",
            () => _ = CloseSelectedPositionPartiallyAsync(30));
        SetOperationItemWidth(btnCloseHalf, 42);
        var btnCloseHalf50 = TradeListOperationControlFactory.CreateText("平50%", "Brush.TextPrimary",
            () => _ = CloseSelectedPositionPartiallyAsync(50));
        SetOperationItemWidth(btnCloseHalf50, 42);
        operationButtons.Add(btnCloseAll);
        operationButtons.Add(btnReverse);
        operationButtons.Add(btnCloseHalf);
        operationButtons.Add(btnCloseHalf50);
        buttonLabels[btnCloseAll] = "全部平仓";
        buttonLabels[btnReverse] = "反手";
        buttonLabels[btnCloseHalf] = "平仓30%";
        buttonLabels[btnCloseHalf50] = "平仓50%";
        buttonActions[btnCloseAll] = () => _ = CloseSelectedPositionAsync(OrderType.LimitOrder);
        buttonActions[btnReverse] = () => _ = ReverseSelectedPositionAsync(null);
        buttonActions[btnCloseHalf] = () => _ = CloseSelectedPositionPartiallyAsync(30);
        buttonActions[btnCloseHalf50] = () => _ = CloseSelectedPositionPartiallyAsync(50);

        // The exercise button is added only for option positions. Because it is appended after the
        // four base buttons, it is hidden before them.
        if (row.Data?.ProductClass == ProductClass.Option)
        {
            var exercise = TradeListOperationControlFactory.CreateText("行权", "Brush.Cobalt1",
                () => _ = ExerciseSelectedOptionAsync());
            SetOperationItemWidth(exercise, 30);

            operationButtons.Add(exercise);
            buttonLabels[exercise] = "行权";
            buttonActions[exercise] = () => _ = ExerciseSelectedOptionAsync();
        }

        if (CanUseStopOrder())
        {
            Action stop = () => _ = AddStopOrderForSelectedAsync();
            var stopIcon = TradeListOperationControlFactory.CreateText("损盈", "Brush.TextPrimary", stop);
            SetOperationItemWidth(stopIcon, 30);
            operationButtons.Add(stopIcon);
            buttonLabels[stopIcon] = "损盈";
            buttonActions[stopIcon] = stop;
        }

        // Declared before assignment so the click handler can capture the variable and read the
        // button's bounds when the menu opens.
        Control? btnMore = null;
        btnMore = TradeListOperationControlFactory.CreateIcon(FigmaIconKeys.CommonEllipsis24, () =>
        {
            FxContextMenu menu = new FxContextMenu();
            menu.Variant = FxContextMenuVariant.Submenu;
            bool hasSelection = row.Data != null;
            // Labels of hidden buttons are collected so the fixed "more" labels below skip any
            // entry already added for a hidden button.
            var hiddenLabels = operationButtons
                .Where(button => !button.IsVisible &&
                                 buttonLabels.TryGetValue(button, out _))
                .Select(button => buttonLabels[button])
                .ToHashSet();

            foreach (var button in operationButtons)
            {
                if (button.IsVisible ||
                    !buttonLabels.TryGetValue(button, out var hiddenLabel) ||
                    !buttonActions.TryGetValue(button, out var hiddenAction))
                {
                    continue;
                }

                // A hidden reverse button becomes the reverse submenu rather than a single action.
                if (hiddenLabel == "反手")
                {
                    menu.Items.Add(CreateReversePositionSubmenuItem(hasSelection));
                    continue;
                }

                menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(hiddenLabel, () =>
                {
                    hiddenAction();
                    return Task.CompletedTask;
                }, hasSelection, FxContextMenuVariant.Submenu));
            }

            // Fixed "more" entries are matched by label. Labels not matched by any branch below
            // add no menu item.
            foreach (var label in TradeListOperationSubmenuFactory.GetMoreMenuLabels())
            {
                if (hiddenLabels.Contains(label))
                {
                    continue;
                }

                if (label == "反手")
                {
                    menu.Items.Add(CreateReversePositionSubmenuItem(hasSelection));
                    continue;
                }

                if (label == "询价")
                {
                    menu.Items.Add(CreateForQuoteSubmenuItem(row.Data, hasSelection));
                    continue;
                }

                if (label == "睡眠单")
                {
                    menu.Items.Add(CreateSpasSubmenuItem("睡眠单"));
                    continue;
                }

                if (label == "条件单" || label == "指数止损")
                {
                    menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(label, async () =>
                    {
                        await ShowConditionalOrderDialogAsync(row.Data);
                    }, hasSelection, FxContextMenuVariant.Submenu));
                    continue;
                }

                if (label == "续保单")
                {
                    menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(label, async () =>
                    {
                        await ShowContinuationOrderDialogAsync(row.Data);
                    }, hasSelection, FxContextMenuVariant.Submenu));
                    continue;
                }

                if (TradeListOperationShortcutFactory.CanPlacePosition(label))
                {
                    menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(label, async () =>
                    {
                        await OnPositionContextOperationAsync(label);
                    }, hasSelection, FxContextMenuVariant.Submenu));
                    continue;
                }

                if (label == "自动反手" ||
                    label == "行情类型" ||
                    label == "操作模块整理" ||
                    label == "参数设置")
                {
                    menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(label, () =>
                    {
                        TradeWidgetUiFactory.ShowInfo(this, $"操作「{label}」已预留入口");
                        return Task.CompletedTask;
                    }, hasSelection, FxContextMenuVariant.Submenu));
                }
            }

            // When nothing was added, a disabled placeholder item is shown instead of an empty
            // menu.
            if (menu.Items.Count == 0)
            {
                menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("当前工具栏已完整展示", () => Task.CompletedTask, false, FxContextMenuVariant.Submenu));
            }

            float offsetX = 0;
            float offsetY = 0;
            if (btnMore != null)
            {
                // The button's bottom-right corner is translated into widget coordinates to place
                // the menu. If translation fails, the menu opens at offset 0,0.
                Avalonia.Point anchor = new(btnMore.Bounds.Width, btnMore.Bounds.Height);
                var point = btnMore.TranslatePoint(anchor, this);
                offsetX = (float)(point?.X ?? 0);
                offsetY = (float)(point?.Y ?? 0);
            }
            menu.HorizontalOffset = offsetX;
            menu.VerticalOffset = offsetY;
            menu.PlacementAnchor = PopupAnchor.TopLeft;
            menu.PlacementGravity = PopupGravity.BottomRight;
            menu.Placement = PlacementMode.AnchorAndGravity;
            menu.Open(this);
        });
        SetOperationItemWidth(btnMore, OperationMoreButtonWidth);
        // Starts hidden and is shown only when UpdateOperationButtonVisibility finds some buttons
        // do not fit.
        btnMore.IsVisible = false;

        foreach (var button in operationButtons)
        {
            panel.Children.Add(button);
        }
        panel.Children.Add(btnMore);

        // Guard flag shared by the handlers below. It stops a nested UpdateVisibility call while
        // visibility is being applied.
        bool updating = false;
        void UpdateVisibility()
        {
            if (updating)
            {
                return;
            }

            double availableWidth = panel.Bounds.Width;
            if (availableWidth <= 0)
            {
                return;
            }

            updating = true;
            try
            {
                UpdateOperationButtonVisibility(availableWidth, operationButtons, btnMore);
            }
            finally
            {
                updating = false;
            }
        }

        // Updates are posted to the UI dispatcher rather than run inline, so they read Bounds
        // after the current layout work.
        panel.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(UpdateVisibility);
        panel.PropertyChanged += (_, e) =>
        {
            // Bounds changes cover resizing the cell, and IsVisible changes cover the panel being
            // shown again.
            if (e.Property == FxStackPanel.BoundsProperty || e.Property == FxStackPanel.IsVisibleProperty)
            {
                Dispatcher.UIThread.Post(UpdateVisibility);
            }
        };

        return panel;
    }
}
