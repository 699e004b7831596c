/*
 * Turns position grid rows into stop-order snapshots and builds the reverse, quote and per-row
 * operation controls for the position list. It also keeps the grid's columns and product filter in
 * step with contract changes. ApplyProductFilter is the central step for filters: it records the
 * new filter, rebuilds columns only on a real change, refilters, and then optionally publishes to
 * TradeContext. The per-row operation panel measures its own width and hides the buttons that do
 * not fit. Hidden buttons are offered through a "more" menu, and _activeOperationMoreMenu ensures
 * that only one row's menu is open across rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.CompositeControl.Trade.Lists;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Interface.Selection;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Interface.Trade;
using System.Linq;
using System.Linq.Expressions;

namespace GalvaRia.Trade.Widgets.PositionWidget;

/// <summary>
/// 持仓列表 Widget（整合资金和持仓）
/// </summary>
public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, Interface.DiyPage.IDiyPanelMenuContributor
{
    #region 持仓列操作

    /// <summary>
    /// Returns null after showing an error toast when there is no account, no selected row, a
    /// summary row, or no lots. Callers must treat null as "nothing to do" rather than as a failure
    /// to report again.
    /// </summary>
    private StopOrderPositionSnapshot? FreezeSelectedPosition()
    {
        if (CurrentAccount is null ||
            _grid?.SelectedItem is not PositionGridRow gridRow ||
            IsSummaryRow(gridRow))
        {
            TradeOperationHelper.ShowErrorToast("止盈止损", "请先选择持仓");
            return null;
        }

        var position = gridRow.Data;
        // A row with zero or negative lots is rejected here, so the stop-order flow never receives
        // a snapshot whose total position is zero.
        if (position is null || position.Position <= 0)
        {
            TradeOperationHelper.ShowErrorToast("止盈止损", "该持仓没有可用手数");
            return null;
        }

        return ToSnapshot(position);
    }

    /// <summary>
    /// Unlike the single-row version, this shows no toast and returns an empty list when there is
    /// no account or no items. Rows with no lots, summary rows and rows whose hedge flag is not
    /// Speculation are skipped silently.
    /// </summary>
    private IReadOnlyList<StopOrderPositionSnapshot> FreezeAllPositions()
    {
        var result = new List<StopOrderPositionSnapshot>();
        if (CurrentAccount is null || _grid?.ItemsSource is null)
        {
            return result;
        }

        foreach (var item in _grid.ItemsSource!)
        {
            if (item is not PositionGridRow gridRow ||
                IsSummaryRow(gridRow))
            {
                continue;
            }

            var position = gridRow.Data;
            if (position is null ||
                position.Position <= 0 ||
                position.HedgeFlag != HedgeFlag.Speculation)
            {
                continue;
            }

            result.Add(ToSnapshot(position));
        }

        return result;
    }

    /// <summary>
    /// Available lots are Position minus Frozen, clamped at zero. For example, Position 5 with
    /// Frozen 2 gives 3, and Position 5 with Frozen 7 gives 0, not -2. The full Position is passed
    /// separately so both values reach the snapshot.
    /// </summary>
    private StopOrderPositionSnapshot ToSnapshot(PositionInfo position)
    {
        var code = new Code_F(position.Symbol, position.Exchange);
        return new StopOrderPositionSnapshot(
            CurrentAccount,
            code,
            position.Symbol,
            position.PosSide == PosSide.Long,
            Math.Max(0, position.Position - position.Frozen),
            position.HoldAvgPrice,
            ResolveStopOrderOffset(code),
            position.Position,
            position.DropIncomeFloat,
            position.OpenAvgPrice,
            position.Margin);
    }

    /// <summary>
    /// The close offset depends on three inputs: the contract's exchange, whether the current
    /// account is IsMoNi, and the close-today setting resolved for this contract from the optional
    /// trade settings service.
    /// </summary>
    private Offset ResolveStopOrderOffset(Code_F code)
    {
        var shouldCloseToday = TradeSettingsAccessorExtensions.ShouldCloseTodayForContract(
            ServiceLocator.TryGetService<ITradeSettingsAccessor>(),
            code);
        return StopOrderPositionRules.ResolveOffset(
            code.Exchange,
            CompanyCollection.IsMoNi(CurrentAccount),
            shouldCloseToday);
    }

    /// <summary>
    /// Both child entries share the parent's enabled state. The second entry forces
    /// OrderType.Market.
    /// </summary>
    private FxMenuItem CreateReversePositionSubmenuItem(bool hasSelection)
    {
        var root = new FxMenuItem
        {
            IsEnabled = hasSelection,
            Header = "反手",
            Variant = FxContextMenuVariant.Transparent
        };
        root.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
            "反手",
            async () => await ReverseSelectedPositionAsync(null),
            hasSelection,
            FxContextMenuVariant.Transparent));
        // This entry forces OrderType.Market; the plain entry passes null and leaves the
        // order type to ReversePositionAsync.
        root.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
            "涨跌停价反手",
            async () => await ReverseSelectedPositionAsync(OrderType.Market),
            hasSelection,
            FxContextMenuVariant.Transparent));
        return root;
    }

    private FxMenuItem CreateForQuoteSubmenuItem(PositionInfo? position, bool hasSelection)
    {
        // The quote record entry is also disabled when the position is null, even though it does
        // not use the position.
        var canOperate = hasSelection && position is not null;
        var root = new FxMenuItem
        {
            IsEnabled = canOperate,
            Header = "询价",
            Variant = FxContextMenuVariant.Transparent
        };
        root.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
            "询价",
            async () => await RequestForQuoteAsync(position),
            canOperate,
            FxContextMenuVariant.Transparent));
        root.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
            "询价记录",
            async () => await ShowForQuoteRecordsAsync(),
            canOperate,
            FxContextMenuVariant.Transparent));
        return root;
    }

    private async Task ReverseSelectedPositionAsync(OrderType? forceOrderType)
    {
        // Summary rows and empty selections are ignored without any message.
        if (_grid.SelectedItem is PositionGridRow gridRow && !IsSummaryRow(gridRow))
        {
            await ReversePositionAsync(gridRow.Data, forceOrderType);
        }
    }

    /// <summary>
    /// Columns are discarded and rebuilt from scratch, and then the default sort is reinitialised
    /// for the new column set.
    /// </summary>
    private void RebuildColumns(ProductClass productClass)
    {
        _grid.Columns.Clear();
        AddColumns(productClass);
        InitializeDefaultSort();
    }

    private static string GetColumnStateKey()
    {
        // A fixed key, so all product classes share one saved column-state entry.
        return "position-v2";
    }

    private void AddColumns(ProductClass productClass)
    {
        // When the product class is not visible for the current account, futures columns are used
        // regardless of the class. Unknown classes also fall back to futures columns.
        if (!TradeProductFeatures.IsVisible(productClass, CurrentAccount))
        {
            AddFuturesColumns();
            return;
        }

        // 根据品种类型动态添加列
        switch (productClass)
        {
            case ProductClass.Option:
                AddOptionColumns();
                break;
            case ProductClass.Futures:
                AddFuturesColumns();
                break;
            case ProductClass.Arbitrage:
                AddArbitrageColumns();
                break;
            default:
                AddFuturesColumns();
                break;
        }
    }
    // 合约切换 → 选中持仓
    protected override void OnContractChanged(Code_F code)
    {
        // Null or bad codes are ignored entirely, and the filter is not touched either.
        if (code is null || code.IsBad)
        {
            return;
        }

        // The filter is synced first, so a linked filter change can rebuild columns and refilter
        // before the matching row is searched for.
        SyncProductFilterFromContract(code);

        // If the selected row already matches (symbol compared case-insensitively, exchange
        // compared exactly), reselecting is skipped so no duplicate selection event is raised.
        if (_grid?.SelectedItem is PositionGridRow currentRow &&
            string.Equals(currentRow.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase) &&
            currentRow.Exchange == code.Exchange)
        {
            return;
        }

        SelectPositionByContract(code.InstrumentId, code.Exchange, suppressSelectionEvent: false);
    }

    protected override void OnProductFilterChanged(ProductClass productFilter)
    {
        CloseFilterMenu();
        // publishLinkage is false because this change came from the context, and publishing it
        // back would echo it.
        ApplyProductFilter(productFilter, publishLinkage: false, publishFirstContract: false);
    }

    private void SyncProductFilterFromContract(Code_F code)
    {
        // A filter of None means no product filter, so a contract change never switches it.
        if (_currentProductFilter == ProductClass.None)
        {
            return;
        }

        var contractProductClass = TradeProductFilterLinkage.ResolveProductClass(
            code,
            QuerySupport.ContractInfosFromQuotes);
        var linkedProductClass = TradeProductFilterLinkage.ResolveLinkedFilter(
            _currentProductFilter,
            contractProductClass,
            CurrentAccount);
        // When linkage resolves to the current filter, nothing is reapplied, which avoids a column
        // rebuild and refilter.
        if (linkedProductClass == _currentProductFilter)
        {
            return;
        }

        // The change is published so linked widgets follow. No first contract is published because
        // a contract has just been chosen.
        ApplyProductFilter(linkedProductClass, publishLinkage: true, publishFirstContract: false);
    }

    private void ApplyProductFilter(ProductClass productFilter, bool publishLinkage, bool publishFirstContract, bool forceNotification = false)
    {
        // The previous filter is captured before it is overwritten, so the rebuild and
        // first-contract steps run only on a real change, while ApplyFilter runs every time.
        var previousFilter = _currentProductFilter;
        _currentProductFilter = productFilter;
        UpdateFilterButtonText();

        if (previousFilter != productFilter)
        {
            RebuildColumns(productFilter);
            EnsureArbitragePositionRequested(productFilter);
        }

        ApplyFilter();
        if (publishLinkage)
        {
            // forceNotification is passed through so the context can notify even when the filter
            // value looks unchanged.
            TradeContext?.SetProductFilter(productFilter, this, forceNotification);
        }
        if (publishFirstContract && previousFilter != productFilter)
        {
            PublishFirstContractForCurrentFilter();
        }
    }

    private void EnsureArbitragePositionRequested(ProductClass productFilter)
    {
        if (productFilter != ProductClass.Arbitrage || CurrentAccount is null)
        {
            return;
        }

        // The request is fire-and-forget. Its exceptions are caught and logged inside
        // RequestArbitragePositionAsync, so none go unobserved.
        _ = RequestArbitragePositionAsync(CurrentAccount);
    }

    private async Task RequestArbitragePositionAsync(BrokerAccount account)
    {
        try
        {
            // The extra arguments are a request tag and a flag passed to the data center.
            await Trade.PositionDataCenter.Request(account, "position-filter-arbitrage", true);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, because the caller discards the task.
            LogHelper.Trade.LogError($"[PositionWidget] RequestArbitragePosition failed, account={account?.AccountID}, ex={ex}");
        }
    }

    private void PublishFirstContractForCurrentFilter()
    {
        if (TradeContext is null)
        {
            return;
        }

        var firstContract = ResolveFirstContractForCurrentFilter();
        // A bad or missing contract leaves CurrentContract unchanged.
        if (firstContract is not null && !firstContract.IsBad)
        {
            TradeContext.CurrentContract = firstContract;
        }
    }

    private Code_F? ResolveFirstContractForCurrentFilter()
    {
        // The first non-summary filtered row wins. Only when no such row exists is the first
        // contract for the filter resolved from quote contract infos.
        var firstPosition = _filteredPositions
            .FirstOrDefault(row => !IsSummaryRow(row));
        if (firstPosition is not null)
        {
            return new Code_F(firstPosition.Symbol, firstPosition.Exchange);
        }

        return TradeProductFilterLinkage.ResolveFirstContract(
            _currentProductFilter,
            QuerySupport.ContractInfosFromQuotes,
            CurrentAccount);
    }
    /// <summary>
    /// Width, MinWidth and MaxWidth are pinned so the control's size is fixed.
    /// GetOperationButtonsWidth sums Width, which would be NaN if it were left unset.
    /// </summary>
    private static void SetOperationItemWidth(Control control, double width)
    {
        control.Width = width;
        control.MinWidth = width;
        control.MaxWidth = width;
    }

    private static int GetVisibleOperationButtonCount(double availableWidth, IReadOnlyList<Control> buttons)
    {
        if (buttons is null || buttons.Count == 0)
        {
            return 0;
        }

        // Counts are tried from all buttons down to zero, and the first that fits wins. Any count
        // below the total must also fit the more button. With widths 30, 30, 42 and 42, all four
        // need 144 + 3 × 2 = 150, so an available width of 150 shows all four and no more button.
        for (var visibleCount = buttons.Count; visibleCount >= 0; visibleCount--)
        {
            var includeMoreButton = visibleCount < buttons.Count;
            var requiredWidth = GetOperationButtonsWidth(buttons, visibleCount, includeMoreButton);
            // The 0.1 tolerance absorbs layout rounding, so a width that measures 149.95 still
            // counts as 150.
            if (requiredWidth <= availableWidth + 0.1)
            {
                return visibleCount;
            }
        }

        // Reached only when even the more button alone does not fit. Every button is hidden, and
        // the caller shows the more button.
        return 0;
    }

    private static double GetOperationButtonsWidth(
        IReadOnlyList<Control> buttons,
        int visibleCount,
        bool includeMoreButton)
    {
        var width = 0d;
        var itemCount = 0;
        for (var index = 0; index < visibleCount && index < buttons.Count; index++)
        {
            width += buttons[index].Width;
            itemCount++;
        }

        if (includeMoreButton)
        {
            width += OperationMoreButtonWidth;
            itemCount++;
        }

        // Each adjacent pair adds a 2-pixel gap, matching the panel's Spacing of 2. For example,
        // three buttons (30 + 30 + 42) plus the more button make four items, adding 6.
        if (itemCount > 1)
        {
            width += 2 * (itemCount - 1);
        }

        return width;
    }

    private static void UpdateOperationButtonVisibility(
        double availableWidth,
        IReadOnlyList<Control> buttons,
        Control moreButton)
    {
        // Before layout the width is zero. Skipping here keeps the initial visibility instead of
        // hiding every button.
        if (availableWidth <= 0)
        {
            return;
        }

        var visibleCount = GetVisibleOperationButtonCount(availableWidth, buttons);
        var hasHiddenButtons = buttons.Count > visibleCount;
        for (var index = 0; index < buttons.Count; index++)
        {
            var shouldShow = index < visibleCount;
            // Visibility is assigned only when it differs, which avoids property changes and
            // relayouts that would retrigger the bounds handler.
            if (buttons[index].IsVisible != shouldShow)
            {
                buttons[index].IsVisible = shouldShow;
            }
        }

        if (moreButton.IsVisible != hasHiddenButtons)
        {
            moreButton.IsVisible = hasHiddenButtons;
        }
    }

    private Control BuildAdaptiveOperationPanel(PositionGridRow row)
    {
        // The buttons are built per row in a fixed order. The two dictionaries map each button to
        // its menu label and action, so that hidden buttons can be replayed from the more menu.
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            ClipToBounds = true
        };
        var operationButtons = new List<Control>();
        var buttonLabels = new Dictionary<Control, string>();
        var buttonActions = new Dictionary<Control, Action>();
        var rowActions = new PositionRowActions(this, row);

        var btnCloseAll = TradeListOperationControlFactory.CreateText(
            "全平",
            "Brush.Primary1",
            rowActions.OnCloseAll);
        SetOperationItemWidth(btnCloseAll, 30);

        // row.Data is dereferenced at click time, not when the button is built.
        var btnReverse = TradeListOperationControlFactory.CreateText(
            TradeListConditionalOrderTexts.ReversePosition,
            "Brush.Yellow1",
            () => _ = ReversePositionAsync(row.Data!, null));
        SetOperationItemWidth(btnReverse, 30);

        var btnClose30 = TradeListOperationControlFactory.CreateText(
            "平30%",
            "Brush.TextPrimary",
            rowActions.OnCloseThirtyPercent);
        SetOperationItemWidth(btnClose30, 42);

        var btnClose50 = TradeListOperationControlFactory.CreateText(
            "平50%",
            "Brush.TextPrimary",
            rowActions.OnCloseHalf);
        SetOperationItemWidth(btnClose50, 42);

        operationButtons.Add(btnCloseAll);
        operationButtons.Add(btnReverse);
        operationButtons.Add(btnClose30);
        operationButtons.Add(btnClose50);
        buttonLabels[btnCloseAll] = "全部平仓";
        buttonLabels[btnReverse] = TradeListConditionalOrderTexts.ReversePosition;
        buttonLabels[btnClose30] = "平仓30%";
        buttonLabels[btnClose50] = "平仓50%";
        buttonActions[btnCloseAll] = rowActions.OnCloseAll;
        buttonActions[btnReverse] = () => _ = ReversePositionAsync(row.Data!, null);
        buttonActions[btnClose30] = rowActions.OnCloseThirtyPercent;
        buttonActions[btnClose50] = rowActions.OnCloseHalf;

        // The exercise button is added only for option rows.
        if (row.Data?.ProductClass == ProductClass.Option)
        {
            var btnExercise = TradeListOperationControlFactory.CreateText(
                TradeListConditionalOrderTexts.Exercise,
                "Brush.Cobalt1",
                rowActions.OnExerciseOption);
            SetOperationItemWidth(btnExercise, 30);
            operationButtons.Add(btnExercise);
            buttonLabels[btnExercise] = TradeListConditionalOrderTexts.Exercise;
            buttonActions[btnExercise] = rowActions.OnExerciseOption;
        }

        // The stop-order button depends on CanUseStopOrder at build time. A later change in
        // availability does not add or remove it.
        if (CanUseStopOrder())
        {
            Action profitLossAction = rowActions.OnOpenStopOrderWindow;
            var btnProfitLoss = TradeListOperationControlFactory.CreateText(
                "损盈",
                "Brush.TextPrimary",
                profitLossAction);
            SetOperationItemWidth(btnProfitLoss, 30);
            operationButtons.Add(btnProfitLoss);
            buttonLabels[btnProfitLoss] = "损盈";
            buttonActions[btnProfitLoss] = profitLossAction;
        }

        // 菜单关闭时收起二级菜单并清理外部按钮点击监听。
        FxMenuItem? rootMenu = null;
        // Each row owns one menu, and its items are rebuilt every time it opens.
        var moreMenu = new FxContextMenu
        {
            Placement = PlacementMode.Bottom,
            PlacementAnchor = PopupAnchor.BottomLeft,
            HorizontalOffset = 0,
            VerticalOffset = 0
        };
        // Opening expands the first root item's submenu straight away.
        moreMenu.Opened += (_, _) =>
        {
            StopOperationSubmenuCloseTracking();
            rootMenu = moreMenu.Items.OfType<FxMenuItem>().FirstOrDefault();
            if (rootMenu is not null) rootMenu.IsSubMenuOpen = true;
        };
        moreMenu.Closed += (_, _) =>
        {
            // The shared field is cleared only if it still points at this menu, because another
            // row's menu may already have become active.
            if (ReferenceEquals(_activeOperationMoreMenu, moreMenu))
            {
                _activeOperationMoreMenu = null;
            }

            if (rootMenu is not null) rootMenu.IsSubMenuOpen = false;
            StopOperationSubmenuCloseTracking();
        };

        var btnMore = TradeListOperationControlFactory.CreateIcon(
            IconKeys.CommonEllipsis,
            () =>
            {
                // The button toggles the menu. Opening it first closes any other row's open menu,
                // so at most one is open.
                var opening = !moreMenu.IsOpen;
                if (opening && _activeOperationMoreMenu is not null && !ReferenceEquals(_activeOperationMoreMenu, moreMenu))
                {
                    _activeOperationMoreMenu.Close();
                }

                if (!opening)
                {
                    moreMenu.Close();
                    _activeOperationMoreMenu = null;
                    return;
                }

                // Items are cleared on every open because the set of hidden buttons changes with
                // the column width.
                while (moreMenu.Items.Count > 0)
                {
                    moreMenu.Items.RemoveAt(0);
                }
                moreMenu.PlacementTarget = null;
                // Hidden buttons are taken from IsVisible at the moment the menu opens, after the
                // width-driven visibility update.
                var hiddenActions = buttonActions
                    .Where(item => item.Key.IsVisible == false)
                    .ToList();
                // If either percentage-close button is hidden, the subscription type is
                // ProfitOrLoss. Otherwise it is Ordinary.
                var conditionalSubscriptionType = hiddenActions.Any(item => item.Key == (Control)btnClose30 || item.Key == (Control)btnClose50)
                    ? ConditionalOrderSubscriptionType.ProfitOrLoss
                    : ConditionalOrderSubscriptionType.Ordinary;
                var root = TradeWidgetUiFactory.CreateTradeMenuItem(
                    TradeListConditionalOrderTexts.ConditionalOrder,
                    delegate
                    {
                        if (_conditionalOrderCoordinator is null)
                        {
                            TradeOperationHelper.ShowErrorToast("条件单", "条件单服务不可用");
                            return;
                        }

                        // Both the account and the row data are assumed to be non-null when the
                        // item is clicked.
                        _ = _conditionalOrderCoordinator.OpenForPositionAsync(
                            CurrentAccount!,
                            row.Data!,
                            conditionalSubscriptionType,
                            this,
                            TopLevel.GetTopLevel(this) as Window);
                    },
                    true,
                    FxContextMenuVariant.Transparent,
                    IconKeys.CommonConditionalOrder);
                FxMenuItem operationsRoot = new()
                {
                    Header = TradeListConditionalOrderTexts.Operations,
                    Variant = FxContextMenuVariant.Transparent
                };

                // With nothing hidden, the operations entry stays visible but is disabled.
                if (hiddenActions.Count == 0)
                {
                    operationsRoot.IsEnabled = false;
                }
                else
                {
                    // Each hidden button becomes a menu item with its longer label and the same
                    // action as the button.
                    foreach (var action in hiddenActions)
                    {
                        operationsRoot.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(
                            buttonLabels[action.Key],
                            delegate { action.Value(); return Task.CompletedTask; },
                            true,
                            FxContextMenuVariant.Transparent));
                    }
                }

                root.Items.Add(operationsRoot);
                // Refresh is inserted first and the conditional-order root appended after it. The
                // menu is then opened against the panel.
                moreMenu.Items.Insert(0, TradeWidgetUiFactory.CreateRefreshMenuItem(delegate { _ = RefreshAsync(); }));
                moreMenu.Items.Add(root);
                moreMenu.Open(panel);
                // The menu is recorded after opening so that the next row's button can close it.
                _activeOperationMoreMenu = moreMenu;
            });
        SetOperationItemWidth(btnMore, OperationMoreButtonWidth);
        // The more button starts hidden until the first width measurement decides it.
        btnMore.IsVisible = false;

        foreach (var button in operationButtons)
        {
            panel.Children.Add(button);
        }

        panel.Children.Add(btnMore);

        // Changing button visibility inside a bounds change can raise further bounds changes. This
        // flag drops those nested calls.
        var updating = false;
        // A first pass runs on attach. If the bounds are still zero, that pass returns early and
        // the bounds handler does the work.
        panel.AttachedToVisualTree += (_, _) => UpdateOperationButtonVisibility(panel.Bounds.Width, operationButtons, btnMore);
        panel.PropertyChanged += (_, e) =>
        {
            // Only real Bounds changes trigger recalculation. Other property changes on the panel
            // are ignored.
            if (e.Property != Visual.BoundsProperty || e.NewValue is null)
            {
                return;
            }

            if (updating)
            {
                return;
            }

            updating = true;
            try
            {
                UpdateOperationButtonVisibility(panel.Bounds.Width, operationButtons, btnMore);
            }
            finally
            {
                updating = false;
            }
        };

        return panel;
    }
#endregion
}
