/*
 * Shows the current account's positions in a data grid, with a product-type filter button,
 * header-click sorting done by hand, a summary row kept at the bottom, and a right-click menu for
 * closing, reversing, stop orders, option exercise and account clearing. BuildContent binds the
 * grid to _filteredPositions, adds the columns for the current filter, restores any saved sort and
 * wires the selection, double-tap, context-menu and header-tap handlers. Sorting rebuilds
 * _filteredPositions in place while _isRefreshingList is set, so the selection handler ignores
 * that churn. Choosing a different position row pushes its contract and a fill quantity into
 * TradeContext.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Trade;
using GalvaRia.Trade.Widgets.Account;
using GalvaRia.Trade.Widgets.Common;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.UI;
using GalvaRia.Interface.Selection;
using GalvaRia.CompositeControl.Trade.Lists;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Shell;
using Code_F = GalvaRia.ServiceBase.Instruments.Code_F;

/// 2026-03-12 PositionWidget 显示当前账户在所选品种的持仓。
namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor{

    /// <summary>
    /// Minimum grid width handed to the scroll host in BuildContent, so a narrower widget scrolls
    /// horizontally instead of squeezing columns.
    /// </summary>
    private const double PositionWidgetMinWidth = 1208d;
    /// <summary>
    /// Symbol stored in the summary row's data, which keeps that row apart from real contracts.
    /// </summary>
    private const string SummaryRowSymbol = "__GALVARIA_POSITION_SUMMARY__";
    private const double OperationColumnDefaultWidth = 120d;
    private const double OperationColumnMinWidth = 94d;
    private const double OptionRelativePriceColumnWidth = 90;
    private const double OptionGreekColumnWidth = 75;
    private const double OptionDollarGreekColumnWidth = 80;
    private const double OptionDollarGammaColumnWidth = 100;
    private const double OperationButtonSpacing = 2;
    private const double OperationMoreButtonWidth = 24;

    private int _closeAccountVersion;
    private bool _closeDisposed;
    private BrokerAccount? _operationPanelAccount;

    /// <summary>
    /// Looked up from ServiceLocator on every read; nothing is cached in the widget.
    /// </summary>
    private static IConfigAccessor ConfigAccessor =>
        ServiceLocator.GetService<IConfigAccessor>();
    private ICondiOrderOpService? _condiOpService;
    private bool _operationPanelStopOrderEnabled;
    private FxDataGrid? _grid;
    private int _profitFlushPending;
    /// <summary>
    /// When true, OnGridSelectionChanged returns at once, so selection changes made in code do not
    /// reach TradeContext.
    /// </summary>
    private bool _suppressSelectionSync;
    /// <summary>
    /// Key of the last row pushed to TradeContext; clearing it makes the next selection sync again,
    /// even on the same row.
    /// </summary>
    private string? _lastSyncedSelectionKey;
    /// <summary>
    /// Set while _filteredPositions is being cleared and refilled, so the Clear/Add churn does not
    /// count as user selection.
    /// </summary>
    private bool _isRefreshingList;
    private List<PositionInfo>? _pendingRefreshList;
    private BrokerAccount? _pendingRefreshAccount;
    private int _pendingRefreshPosted;
    private ForQuoteRecordsWindow? _forQuoteRecordsWindow;
    /// <summary>
    /// Column and direction of the hand-made sort; a header tap reads them to decide whether to
    /// flip the direction.
    /// </summary>
    private DataGridColumn? _currentSortColumn;
    private ListSortDirection _currentSortDirection;
    private FxButton? _filterBtn;
    private FxContextMenu? _filterMenu;
    private FxContextMenu? _contextMenu;
    private FxContextMenu? _operationMenu;

    /// <summary>
    /// Symbol, side, hedge flag and exchange together form the row identity, so long and short
    /// positions in one contract stay separate rows.
    /// </summary>
    private static PositionRowKey GetRowKey(PositionInfo position) =>
        new(position.Symbol, position.PosSide, position.HedgeFlag, position.Exchange);

    /// <summary>
    /// The getter always returns null. The setter only moves the grid selection to a matching
    /// position and raises no selection event.
    /// </summary>
    public Security? security
    {
        get => null;
        set
        {
            if (Security.IsNullOrBad(value))
            {
                return;
            }

            // The property pattern turns away a null Code as well as an empty one, so only a
            // usable code string reaches the lookup.
            if (value.Code?.ToString() is not { Length: > 0 } code)
            {
                return;
            }

            // The exchange is derived from the code and the security's market, because positions
            // are matched on contract plus exchange.
            SelectPositionByContract(
                code,
                QuerySupport.GetExchange_F(code, value.Market),
                suppressSelectionEvent: true);
        }
    }

    /// <summary>2026-03-18 全部持仓数据（含期货和期权）。</summary>
    private readonly ObservableCollection<PositionGridRow> _allPositions = [];
    /// <summary>
    /// Index from row key to row. A dictionary holds at most one row per key.
    /// </summary>
    private readonly Dictionary<PositionRowKey, PositionGridRow> _rowsByKey = [];
    /// <summary>
    /// Used as a thread-safe set of in-flight close requests keyed by request id and row key; the
    /// byte value carries nothing.
    /// </summary>
    private readonly ConcurrentDictionary<(string AutoRequestId, PositionRowKey RowKey), byte> _activePositionCloses = new();

    /// <summary>2026-03-18 筛选后的数据绑定到界面。</summary>
    private readonly ObservableCollection<PositionGridRow> _filteredPositions = [];
    /// <summary>
    /// Built once with the sentinel symbol and Futures class, then reused as the one summary row.
    /// </summary>
    private readonly PositionGridRow _summaryRow = new(new PositionInfo{Symbol = SummaryRowSymbol, ProductClass = ProductClass.Futures});

    /// <summary>2026-03-18 当前品种过滤条件。</summary>
    private ProductClass _currentProductFilter = ProductClass.Futures;

    private readonly object _pendingProfitLock = new();
    /// <summary>
    /// Holds at most one pending PositionInfo per row key and is meant to be read under
    /// _pendingProfitLock.
    /// </summary>
    private readonly Dictionary<PositionRowKey, PositionInfo> _pendingProfitMap = new();
    private readonly object _pendingRefreshLock = new();

    public PositionWidget(ITrade trade) : base(trade)
    {
    }

    protected override bool ShowTradeContextGroupBar => false;

    protected override Control BuildContent()
    {
        // The grid is bound to _filteredPositions, so filtering and sorting change that collection
        // instead of rebinding the grid.
        _grid = CreateTradeDataGrid(_filteredPositions, GetColumnStateKey());
        _grid.Margin = new Thickness(0);
        TradeWidgetUiFactory.KeepLeadingColumnsVisible(_grid, 1);

        // 2026-03-21 移除 DataGrid 自带的 ContextMenu（如果有），统一用外层 FxContextMenu
        _grid.ContextMenu = null;

        // 2026-03-17 禁用 Avalonia 原生排序，改为手工排序
        _grid.CanUserSortColumns = false;

        // Columns must exist before InitializeDefaultSort, because that method searches
        // _grid.Columns by header and sort path.
        AddColumns(_currentProductFilter);
        InitializeDefaultSort();

        _grid.SelectionChanged += OnGridSelectionChanged;
        _grid.DoubleTapped += OnGridDoubleTapped;
        BuildContextMenu();

        // 2026-03-17 手工排序处理
        _grid.AddHandler(InputElement.TappedEvent, OnGridHeaderTapped, RoutingStrategies.Bubble);
        // The scroll host is returned instead of the bare grid, so the minimum width takes effect.
        return TradeWidgetUiFactory.CreateLeftAnchoredHorizontalScrollHost(_grid, PositionWidgetMinWidth);
    }

    /// <summary>2026-03-17 手工排序：拦截表头点击事件，自行排序。2026-03-18 改为在筛选列表内排序。</summary>
    private void OnGridHeaderTapped(object? sender, TappedEventArgs e)
    {
        if (_grid is null || e.Source is not Visual visual)
        {
            return;
        }

        // Taps on data cells have no header ancestor and leave here unhandled.
        var header = visual.GetSelfAndVisualAncestors().OfType<DataGridColumnHeader>().FirstOrDefault();
        if (header is null)
        {
            return;
        }

        var column = TradeWidgetBase.GetOwningColumn(header);
        // Columns that cannot sort, or that lack a SortMemberPath, leave the tap unhandled.
        if (column is null || !column.CanUserSort || string.IsNullOrEmpty(column.SortMemberPath))
        {
            return;
        }

        // Only a second tap on the column already sorted ascending gives descending. Example: tap
        // A gives ascending, tap A again gives descending, a third tap gives ascending, and
        // tapping B then gives ascending on B.
        var direction = ReferenceEquals(_currentSortColumn, column) && _currentSortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        _currentSortColumn = column;
        _currentSortDirection = direction;
        // Passing the state key stores this choice; InitializeDefaultSort passes null because it
        // only applies a sort.
        ColumnStateManager.SetCurrentSortAndVisual(GetColumnStateKey(), _grid, column, direction);

        // 2026-03-18 在筛选列表内排序
        ResortFilteredPositionsKeepingSummaryLast(column, direction == ListSortDirection.Ascending);
        ColumnStateManager.RequestRefreshSortVisuals(_grid);
        // The selection is dropped and the sync key cleared, so picking any row after the reorder
        // fills TradeContext again.
        _grid.SelectedItem = null;
        _lastSyncedSelectionKey = null;

        e.Handled = true;
    }

    private void InitializeDefaultSort()
    {
        if (_grid is null)
        {
            return;
        }

        // Saved column state is restored first, so GetCurrentSort reads the persisted sort instead
        // of the grid defaults.
        ColumnStateManager.Restore(GetColumnStateKey(), _grid);

        var (sortHeader, sortDirection) = ColumnStateManager.GetCurrentSort(_grid);
        // A saved sort is matched by exact header text. If no column matches, or it has no sort
        // path, the code falls back to the default below.
        if (!string.IsNullOrEmpty(sortHeader) && sortDirection.HasValue)
        {
            var savedColumn = _grid.Columns.FirstOrDefault(column =>
                string.Equals(column.Header?.ToString(), sortHeader, StringComparison.Ordinal));
            if (savedColumn is not null && !string.IsNullOrEmpty(savedColumn.SortMemberPath))
            {
                _currentSortColumn = savedColumn;
                _currentSortDirection = sortDirection.Value;
                ColumnStateManager.SetCurrentSortAndVisual(null, _grid, savedColumn, sortDirection.Value);
                return;
            }
        }

        // Fallback order: the column headed "合约号" that has a sort path, then any column sorting by
        // Symbol. If neither exists, no sort state is set.
        var defaultColumn = _grid.Columns.FirstOrDefault(column =>
                                string.Equals(column.Header?.ToString(), "合约号", StringComparison.Ordinal) &&
                                !string.IsNullOrEmpty(column.SortMemberPath))
                            ?? _grid.Columns.FirstOrDefault(column => string.Equals(column.SortMemberPath, nameof(PositionGridRow.Symbol), StringComparison.Ordinal));
        if (defaultColumn is null)
        {
            return;
        }

        _currentSortColumn = defaultColumn;
        _currentSortDirection = ListSortDirection.Ascending;
        ColumnStateManager.SetCurrentSortAndVisual(null, _grid, defaultColumn, ListSortDirection.Ascending);
    }

    /// <summary>2026-03-17 手工排序：对 _filteredPositions 进行排序，无需刷新界面。</summary>
    /// <summary>2026-03-18 支持在筛选列表内排序，汇总项置底。</summary>
    private void ResortFilteredPositionsKeepingSummaryLast(DataGridColumn sortColumn, bool ascending)
    {
        if (_grid is null || sortColumn is null)
        {
            return;
        }

        // Summary rows are split off so they can be appended after the sorted rows whatever the
        // direction.
        var regularRows = _filteredPositions.Where(p => !IsSummaryRow(p)).ToList();
        var summaryRows = _filteredPositions.Where(IsSummaryRow).ToList();

        // The ordering is lazy, but it reads the copied regularRows list, so clearing
        // _filteredPositions below does not empty what it enumerates.
        IEnumerable<PositionGridRow> sortedRows = ascending
            ? regularRows.OrderBy(p => GetTradeSortKey(p, sortColumn), TradeSortComparer)
            : regularRows.OrderByDescending(p => GetTradeSortKey(p, sortColumn), TradeSortComparer);

        // Clearing and re-adding fires selection changes; this flag makes OnGridSelectionChanged
        // skip them.
        _isRefreshingList = true;
        try
        {
            _filteredPositions.Clear();
            foreach (var row in sortedRows)
            {
                _filteredPositions.Add(row);
            }

            foreach (var summary in summaryRows)
            {
                _filteredPositions.Add(summary);
            }
        }
        finally
        {
            // The reset sits in finally, so one failed add cannot leave selection sync switched
            // off for good.
            _isRefreshingList = false;
        }
    }

    private void OnGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Nothing syncs while selection is suppressed, while the list is rebuilt, or when the
        // selected item is not a position row.
        if (_suppressSelectionSync || _isRefreshingList || _grid?.SelectedItem is not PositionGridRow row)
        {
            return;
        }

        if (IsSummaryRow(row))
        {
            // The summary row cannot stay selected; clearing it raises another SelectionChanged,
            // which returns at the null check.
            _grid.SelectedItem = null;
            return;
        }

        var selectionKey = GetPositionKey(row);

        // 只有切换到不同持仓行时才填入下单数量
        if (string.Equals(_lastSyncedSelectionKey, selectionKey, StringComparison.Ordinal))
        {
            return;
        }

        _lastSyncedSelectionKey = selectionKey;

        // The contract is set before the quantity, so the fill quantity lands on the newly chosen
        // contract.
        if (TradeContext is not null)
        {
            var code_F = new Code_F(row.Symbol, row.Exchange);
            TradeContext.CurrentContract = code_F;
        }

        var fillQty = ComputePositionFillQty(row.Data);
        // A zero or negative computed quantity leaves the current order quantity as it is.
        if (fillQty > 0 && TradeContext is not null)
        {
            TradeContext.FillQuantity = fillQty;
        }
    }

    /// <summary>2026-03-18 创建筛选按钮。</summary>
    private void BuildFilterButton()
    {
        // The placeholder text is replaced right away by UpdateFilterButtonText in
        // BuildHeaderFilterControl.
        _filterBtn = TradeListFilterControlFactory.CreateButton("全部 (0)");
        _filterBtn.Click += delegate { ShowFilterMenu(); };
        // Hover enter and exit re-apply the open look from whether a filter menu is currently
        // open.
        _filterBtn.PointerEntered += delegate { SetFilterButtonOpenState(_filterMenu is not null); };
        _filterBtn.PointerExited += delegate { SetFilterButtonOpenState(_filterMenu is not null); };
    }

    /// <summary>2026-03-18 为头部构建筛选按钮。</summary>
    protected override Control? BuildHeaderFilterControl()
    {
        BuildFilterButton();
        UpdateFilterButtonText();
        return _filterBtn;
    }

    /// <summary>
    /// Items are yielded lazily. The account item does nothing when there is no current account at
    /// click time.
    /// </summary>
    public IEnumerable<object> GetPanelMenuItems(DiyPanelMenuContext context)
    {
        var settingsItem = new FxMenuItem
        {
            Header = "交易设置"
        };
        settingsItem.Click += (_, _) => SystemSettingsWindow.ShowFor(this, SettingsContentTabId.TradeGeneral, WindowStartupLocation.CenterScreen);
        yield return settingsItem;

        var accountItem = new FxMenuItem
        {
            Header = "账单查询及密码管理"
        };
        accountItem.Click += (_, _) =>
        {
            if (CurrentAccount == null)
            {
                return;
            }

            var accountCommand = new AccountManagementWindow(CurrentAccount);
            OpenOwnedWindow(accountCommand);
        };
        yield return accountItem;
    }

    private void ShowFilterMenu()
    {
        // A second click while the menu is open closes it instead of opening another one.
        if (_filterMenu is not null)
        {
            CloseFilterMenu();
            return;
        }

        TradeCbas.ReportFilterOpened("持仓列表");

        // The "全部" count only counts rows visible for this account and included in the All filter,
        // while the per-class counts below count every row of that class.
        var totalCount = _allPositions.Count(p => TradeProductFeatures.IsVisible(p.ProductClass, CurrentAccount) && IsIncludedInAllFilter(p.ProductClass));
        var menu = new FxContextMenu
        {
            Variant = FxContextMenuVariant.Transparent,
            Placement = PlacementMode.BottomEdgeAlignedRight
        };

        AddFilterMenuItem(menu, "全部", ProductClass.All, totalCount);
        if (TradeProductFeatures.FuturesVisible)
        {
            AddFilterMenuItem(menu, "期货", ProductClass.Futures, _allPositions.Count(p => p.ProductClass == ProductClass.Futures));
        }

        if (TradeProductFeatures.OptionsVisible)
        {
            AddFilterMenuItem(menu, "期权", ProductClass.Option, _allPositions.Count(p => p.ProductClass == ProductClass.Option));
        }

        if (TradeProductFeatures.IsArbitrageVisibleFor(CurrentAccount))
        {
            AddFilterMenuItem(menu, "套利", ProductClass.Arbitrage, _allPositions.Count(p => p.ProductClass == ProductClass.Arbitrage));
        }

        _filterMenu = menu;
        SetFilterButtonOpenState(true);
        // Closed fires for both click-away and CloseFilterMenu, so this one handler clears
        // _filterMenu and the button's open look.
        menu.Closed += (_, _) =>
        {
            SetFilterButtonOpenState(false);
            _filterMenu = null;
        };
        menu.Open(_filterBtn);
    }

    private void CloseFilterMenu() =>
        _filterMenu?.Close();

    private void SetFilterButtonOpenState(bool isOpen) =>
        TradeListFilterControlFactory.UpdateOpenState(_filterBtn, isOpen);

    private void AddFilterMenuItem(FxContextMenu menu, string label, ProductClass pc, int count)
    {
        var isSelected = _currentProductFilter == pc;
        // Choosing an entry applies the filter with linkage, first-contract publishing and forced
        // notification, then closes the menu.
        var menuItem = TradeWidgetUiFactory.CreateTradeSelectableMenuItem($"{label} ({count})", isSelected, () =>
        {
            TradeCbas.ReportFilterChanged("持仓列表", "合约类型", label);
            ApplyProductFilter(pc, publishLinkage: true, publishFirstContract: true, forceNotification: true);
            CloseFilterMenu();
        }, FxContextMenuVariant.Transparent);
        menu.Items.Add(menuItem);
    }

    private void UpdateFilterButtonText()
    {
        if (_filterBtn is null)
        {
            return;
        }
        // Any class other than these three, ProductClass.All included, is labelled "全部".
        var label = _currentProductFilter switch {
            ProductClass.Futures => "期货",
            ProductClass.Option => "期权",
            ProductClass.Arbitrage => "套利",
            _ => "全部",
        };
        // The count leaves out the summary row and reflects the filtered list, not _allPositions.
        _filterBtn.Content = $"{label} ({_filteredPositions.Count(p => !IsSummaryRow(p))})";
    }

    private void BuildContextMenu()
    {
        // 2026-03-21 清除 DataGrid 自带的 ContextMenu，避免和手动创建的菜单冲突
        _grid!.ContextMenu = null;

        _grid.ContextRequested += OnPositionContextRequested;
    }

    private void OnPositionContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_grid is null) return;

        // Marked handled so no other menu appears, and any menu still open from an earlier
        // right-click is closed first.
        e.Handled = true;
        _contextMenu?.Close(); // 强制关闭可能残留的菜单

        var selected = _grid.SelectedItem as PositionGridRow;
        // The summary row counts as no selection, so every row action stays disabled while it is
        // selected.
        var hasSelection = selected is not null && !IsSummaryRow(selected);

        // 2026-04-25 判断是否为期权行（全局筛选期权 or 选中行为期权），用于条件，这些依然是筛选到期权但是没有选中合约时的，点击切换到条件单
        var optionPosition = selected?.ProductClass == ProductClass.Option 
            ? selected.Data 
            : null;

        // With the option filter active, the exercise item appears even with no option row
        // selected, but it is disabled because optionPosition is null.
        var isOptionContext = optionPosition is not null || _currentProductFilter == ProductClass.Option;

        // 2026-03-21 用 FxContextMenu 替换系统 ContextMenu，解决多次打开时菜单不显示的问题
        var menu = new FxContextMenu{ Variant = FxContextMenuVariant.Transparent };
        menu.Items.Add(CreateClosePositionSubmenuItem(hasSelection));
        menu.Items.Add(CreateReversePositionSubmenuItem(hasSelection));
        menu.Items.Add(CreateStopOrderMenuItem(hasSelection));
        if (isOptionContext)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("行权", async () => {
                if (optionPosition is not null) await ExerciseOptionAsync(optionPosition);
            }, optionPosition is not null, FxContextMenuVariant.Transparent));
        }
        menu.Items.Add(new Separator());
        // Pending close orders are cancelled before the account is cleared. The confirmation
        // dialog is only shown when the widget's top level is a Window; otherwise both steps run
        // without it.
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("撤平仓单+账户清仓", async () => {
            // 2026-07-25 危险操作确认：二次确认保护
            var dialogHost = TopLevel.GetTopLevel(this) as Window;
            if (dialogHost is not null && !await GalvaRia.Trade.Widgets.ThreeKeyOrderWidget.OrderConfirmDialog.ShowAccountClearAsync(dialogHost))
                return;
            await CancelCloseOrdersAsync();
            await ClearAccountAsync();
        }, true, FxContextMenuVariant.Transparent));
        menu.Items.Add(new Separator());
        // The refresh is reported first, and the returned task is handed to the menu item.
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("刷新", () => {
            TradeCbas.ReportPositionOperation("刷新");
            return RefreshAsync();
        }, true, FxContextMenuVariant.Transparent));

        // The open menu is kept so the next right-click can close it; its Closed handler clears
        // the field.
        _contextMenu = TradeWidgetUiFactory.OpenTradeContextMenu(_grid, menu);
        _contextMenu.Closed += (_, _) => _contextMenu = null;
    }

    private FxMenuItem CreateClosePositionSubmenuItem(bool hasSelection)
    {
        // The parent is disabled without a selection, and each child also gets hasSelection, so no
        // close action runs on a missing row.
        var menu = new FxMenuItem
        {
            IsEnabled = hasSelection,
            Header = "平仓",
            Variant = FxContextMenuVariant.Transparent
        };

        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("对价平仓", () => CloseAtPriceAsync(OrderType.CounterParty), hasSelection, FxContextMenuVariant.Transparent));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("中间价平仓", () => CloseAtPriceAsync(OrderType.Middle), hasSelection, FxContextMenuVariant.Transparent));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("涨跌停价平仓", () => CloseAtPriceAsync(OrderType.Market), hasSelection, FxContextMenuVariant.Transparent));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("指定价平仓", () => CloseAtPriceAsync(OrderType.Limit), hasSelection, FxContextMenuVariant.Transparent));

        // 2026-07-25 上期所(SHFE) 老仓平仓功能
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("平上海老仓", () => CloseShanghaiYesterdayPositionAsync(), hasSelection, FxContextMenuVariant.Transparent));

        return menu;
    }

    /// <summary>创建止盈止损菜单项（按条件切换显示）。</summary>
    private FxMenuItem CreateStopOrderMenuItem(bool hasSelection)
    {
        // Visibility is worked out each time the context menu is built, so a change of account
        // shows on the next right-click.
        var item = TradeWidgetUiFactory.CreateTradeMenuItem("止盈止损", () => OpenStopOrderWindowAsync(), hasSelection, FxContextMenuVariant.Transparent);
        // 2026-06-01 显示/隐藏由 CanUseStopOrder() 控制 — 当前账户是否支持止盈止损
        item.IsVisible = CanUseStopOrder();
        return item;
    }

    private bool CanUseStopOrder()
    {
        var switchService = ServiceLocator.TryGetService<IConditionSwitchService>();
        // False when the switch service is not registered or no account is selected; only then
        // does the service decide for the account.
        return switchService is not null && CurrentAccount != null && switchService.CanUseStopOrder(CurrentAccount);
    }
}
