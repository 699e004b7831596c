/*
 * Shows the account's positions in a data grid and drives trading actions from it. BuildContent
 * creates the grid over _filteredPositions, adds columns for the current product filter, restores
 * or chooses a sort, and wires selection, double-tap, context-menu and header-tap handlers. Header
 * taps re-sort the rows and always keep summary rows at the end. A non-summary row selection
 * pushes its contract and fill quantity into TradeContext. The _isRefreshingList and
 * _lastSyncedSelectionKey fields keep re-ordering and repeated selections from re-syncing. Methods
 * that use _grid return early when BuildContent has not run, because _grid is still null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.CompositeControl.Trade.Lists;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// Expression-bodied, so every read asks the service locator again instead of caching the
    /// accessor.
    /// </summary>
    private static IConfigAccessor ConfigAccessor => ServiceLocator.GetService<IConfigAccessor>();

    // ── Fields ──

    private readonly ObservableCollection<PositionGridRow> _allPositions = new();
    /// <summary>
    /// This collection is the grid's item source. The filter menu counts come from _allPositions
    /// instead.
    /// </summary>
    private readonly ObservableCollection<PositionGridRow> _filteredPositions = new();
    private const double PositionWidgetMinWidth = 1208;
    /// <summary>
    /// Symbol given to _summaryRow so that it can be told apart from real positions.
    /// </summary>
    private const string SummaryRowSymbol = "__GALVARIA_POSITION_SUMMARY__";
    private const double OperationColumnDefaultWidth = 120;
    private const double OperationColumnMinWidth = 94;
    private const double OptionRelativePriceColumnWidth = 90;
    private const double OptionGreekColumnWidth = 75;
    private const double OptionDollarGreekColumnWidth = 80;
    private const double OptionDollarGammaColumnWidth = 100;
    private const double OperationButtonSpacing = 2;
    private const double OperationMoreButtonWidth = 24;
    private readonly PositionGridRow _summaryRow = new(new PositionInfo { Symbol = SummaryRowSymbol, ProductClass = ProductClass.Future });
    /// <summary>
    /// Future is the starting filter. BuildContent passes it to AddColumns to choose the first
    /// column set.
    /// </summary>
    private ProductClass _currentProductFilter = ProductClass.Future;
    private BrokerAccount? _operationPanelAccount;
    private ICondiOrderOpService? _condiOpService;
    private bool _operationPanelStopOrderEnabled;
    private readonly object _pendingProfitLock = new();
    /// <summary>
    /// Accessed together with _pendingProfitLock. Keys compare ordinally, so they are
    /// case-sensitive.
    /// </summary>
    private readonly Dictionary<string, PositionInfo> _pendingProfitMap = new(StringComparer.Ordinal);
    private FxDataGrid? _grid;
    private int _profitFlushPending;
    /// <summary>
    /// Both flags make OnGridSelectionChanged return early, so programmatic list or selection
    /// changes do not reach TradeContext.
    /// </summary>
    private bool _suppressSelectionSync;
    /// <summary>
    /// Key of the last row pushed to TradeContext. Selecting the same row again is ignored until
    /// this is reset to null.
    /// </summary>
    private string? _lastSyncedSelectionKey;
    private bool _isRefreshingList;
    private readonly object _pendingRefreshLock = new();
    private List<PositionInfo>? _pendingRefreshList;
    private int _pendingRefreshPosted;

    private ForQuoteRecordsWindow? _forQuoteRecordsWindow;
    /// <summary>
    /// Sort state is kept here because the grid's built-in sorting is turned off in BuildContent.
    /// </summary>
    private DataGridColumn? _currentSortColumn;
    private ListSortDirection _currentSortDirection;
    private FxButton? _filterBtn;
    private FxContextMenu? _filterMenu;
    private FxContextMenu? _contextMenu;
    private FxContextMenu? _operationMenu;

    public GalvaRia.Model.Security security
    {
        get => null;
        // Ignores bad securities and empty codes. Otherwise it selects the matching position, with
        // the exchange resolved from the code and market.
        set
        {
            if (GalvaRia.Model.Security.IsNullOrBad(value)) return;
            var code = value.Code?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(code)) return;
            SelectPositionByContract(code, QuerySupport.GetExchange_F(code, value.Market), true);
        }
    }

    public PositionWidget(GalvaRia.Interface.Trade.ITrade trade) : base(trade)
    {
    }

    protected override bool ShowTradeContextGroupBar => false;

    protected override Control BuildContent()
    {
        _grid = CreateTradeDataGrid(_filteredPositions, GetColumnStateKey());
        _grid.Margin = new Thickness(0);
        TradeWidgetUiFactory.KeepLeadingColumnsVisible(_grid);
        // No static menu is attached. OnPositionContextRequested builds a new menu on each
        // request.
        _grid.ContextMenu = null;
        // Built-in sorting is off so header taps go through OnGridHeaderTapped, which keeps the
        // summary row last.
        _grid.CanUserSortColumns = false;

        // Columns must exist before InitializeDefaultSort, because it looks columns up by header
        // text and sort path.
        AddColumns(_currentProductFilter);
        InitializeDefaultSort();

        _grid.SelectionChanged += OnGridSelectionChanged;
        _grid.DoubleTapped += OnGridDoubleTapped;

        BuildContextMenu();

        // Column header taps apply our own sort.
        _grid.AddHandler(InputElement.TappedEvent, OnGridHeaderTapped, RoutingStrategies.Bubble);

        // The grid is hosted with a 1208 minimum width, so a narrow panel scrolls horizontally
        // instead of squeezing columns.
        return TradeWidgetUiFactory.CreateLeftAnchoredHorizontalScrollHost(_grid, PositionWidgetMinWidth);
    }

    private void OnGridHeaderTapped(object? sender, TappedEventArgs e)
    {
        if (_grid is null || e.Source is not Visual source) return;
        // Walks up from the tapped visual to find a column header. Taps on cells find none and are
        // ignored.
        var header = source.GetSelfAndVisualAncestors().OfType<DataGridColumnHeader>().FirstOrDefault();
        if (header is null) return;
        var column = GetOwningColumn(header);
        // Only columns that allow sorting and have a SortMemberPath react.
        if (column is null || !column.CanUserSort || string.IsNullOrEmpty(column.SortMemberPath)) return;

        // A tap on the column already sorted ascending flips it to descending. Any other tap sorts
        // ascending, including a new column or the same column while descending. Example: tapping
        // Symbol three times gives ascending, descending, then ascending.
        var direction = _currentSortColumn is not null && ReferenceEquals(_currentSortColumn, column) && _currentSortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        _currentSortColumn = column;
        _currentSortDirection = direction;
        ColumnStateManager.SetCurrentSortAndVisual(GetColumnStateKey(), _grid, column, direction);
        ResortFilteredPositionsKeepingSummaryLast(column, direction == ListSortDirection.Ascending);
        ColumnStateManager.RequestRefreshSortVisuals(_grid);
        // Selection is cleared and the sync key reset, so choosing the same row after the re-sort
        // pushes it to TradeContext again.
        _grid.SelectedItem = null;
        _lastSyncedSelectionKey = null;
        e.Handled = true;
    }

    /// <summary>Restore the saved sort, falling back to the 合约号 column.</summary>
    private void InitializeDefaultSort()
    {
        if (_grid is null) return;
        // A saved sort is used only if a column's header text matches the saved header exactly and
        // that column has a SortMemberPath.
        ColumnStateManager.Restore(GetColumnStateKey(), _grid);
        var (sortHeader, sortDirection) = ColumnStateManager.GetCurrentSort(_grid);
        if (!string.IsNullOrEmpty(sortHeader) && sortDirection.HasValue)
        {
            var sored = _grid.Columns.FirstOrDefault(column =>
                string.Equals(column.Header?.ToString(), sortHeader, StringComparison.Ordinal));
            if (sored is not null && !string.IsNullOrEmpty(sored.SortMemberPath))
            {
                _currentSortColumn = sored;
                _currentSortDirection = sortDirection.Value;
                ColumnStateManager.SetCurrentSortAndVisual(null, _grid, sored, sortDirection.Value);
                return;
            }
        }

        // Default sort: 合约号
        var defaultSort = _grid.Columns.FirstOrDefault(column =>
                              string.Equals(column.Header?.ToString(), "合约号", StringComparison.Ordinal)
                              && !string.IsNullOrEmpty(column.SortMemberPath))
                          ?? _grid.Columns.FirstOrDefault(column =>
                              string.Equals(column.SortMemberPath, nameof(PositionGridRow.Symbol),
                                  StringComparison.Ordinal));
        if (defaultSort is not null)
        {
            _currentSortColumn = defaultSort;
            _currentSortDirection = ListSortDirection.Ascending;
            ColumnStateManager.SetCurrentSortAndVisual(null, _grid, defaultSort, ListSortDirection.Ascending);
        }
    }

    private void ResortFilteredPositionsKeepingSummaryLast(DataGridColumn sortColumn, bool ascending)
    {
        if (_grid is null || sortColumn is null) return;

        // The lists are built before the collection is cleared, so the sorted sequence is not
        // enumerating the collection it rewrites.
        var positionRows = _filteredPositions.Where(p => !IsSummaryRow(p)).ToList();
        var summaryRows = _filteredPositions.Where(IsSummaryRow).ToList();
        // Example ascending: rows with keys 3 and 1 plus the summary row end up ordered 1, 3,
        // summary.
        IEnumerable<PositionGridRow> sortedRows = ascending
            ? positionRows.OrderBy(p => TradeWidgetBase.GetTradeSortKey(p, sortColumn), TradeWidgetBase.TradeSortComparer)
            : positionRows.OrderByDescending(p => TradeWidgetBase.GetTradeSortKey(p, sortColumn), TradeWidgetBase.TradeSortComparer);

        // Clear and Add raise selection changes. The flag keeps them from reaching TradeContext,
        // and the finally block resets it even if rebuilding throws.
        _isRefreshingList = true;
        try
        {
            _filteredPositions.Clear();
            foreach (var item in sortedRows) _filteredPositions.Add(item);
            foreach (var item in summaryRows) _filteredPositions.Add(item);
        }
        finally
        {
            _isRefreshingList = false;
        }
    }

    // ── Selection & Context Menu ──

    private void OnGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionSync || _isRefreshingList) return;
        if (_grid?.SelectedItem is not PositionGridRow row) return;
        if (IsSummaryRow(row))
        {
            // Summary rows cannot stay selected. Clearing re-enters this handler, which then stops
            // because SelectedItem is no longer a PositionGridRow.
            _grid.SelectedItem = null;
            return;
        }
        var key = GetPositionKey(row);
        if (string.Equals(_lastSyncedSelectionKey, key, StringComparison.Ordinal)) return;
        _lastSyncedSelectionKey = key;

        if (TradeContext is not null)
            TradeContext.CurrentContract = new Code_F(row.Symbol, row.Exchange);

        // Fill quantity is only pushed when positive, so a zero result leaves the trade context's
        // previous quantity in place.
        var positionQty = ComputePositionFillQty(row.Data);
        if (positionQty > 0 && TradeContext is not null)
            TradeContext.FillQuantity = positionQty;
    }

    private void BuildFilterButton()
    {
        // The placeholder text is replaced straight away by UpdateFilterButtonText in
        // BuildHeaderFilterControl.
        _filterBtn = TradeListFilterControlFactory.CreateButton("全部 (0)");
        _filterBtn.Click += (_, _) => ShowFilterMenu();
        // Hovering re-applies the open look while the menu exists, so pointer styling does not
        // override it.
        _filterBtn.PointerEntered += (_, _) => SetFilterButtonOpenState(_filterMenu is not null);
        _filterBtn.PointerExited += (_, _) => SetFilterButtonOpenState(_filterMenu is not null);
    }

    protected override Control? BuildHeaderFilterControl()
    {
        BuildFilterButton();
        UpdateFilterButtonText();
        return _filterBtn;
    }

    /// <summary>
    /// Iterator method: menu items are created on each enumeration, and their click handlers read
    /// state when clicked.
    /// </summary>
    public IEnumerable<object?> GetPanelMenuItems(DiyPanelMenuContext context)
    {
        var transactionInfo = new FxMenuItem { Header = "交易设置" };
        transactionInfo.Click += (_, _) =>
        {
            // 打开系统设置窗口, 默认选择交易设置
            var window = new GalvaRia.CompositeControl.Settings.SystemSettingsWindow(GalvaRia.CompositeControl.Settings.Shell.SettingsContentTabId.Trade);
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ShowDetachedModeless(this);
        };
        yield return transactionInfo;

        var accountManage = new FxMenuItem { Header = "账单查询及密码管理" };
        accountManage.Click += (_, _) =>
        {
            // Without a current account, the item does nothing.
            if (CurrentAccount == null) return;

            var window = new Account.AccountManagementWindow(CurrentAccount);
            OpenOwnedWindow(window);
        };
        yield return accountManage;
    }

    /// <summary>
    /// Toggle filter dropdown menu.
    /// </summary>
    private void ShowFilterMenu()
    {
        // A second click while the menu is open closes it instead of opening another.
        if (_filterMenu is not null)
        {
            CloseFilterMenu();
            return;
        }

        TradeCbas.ReportFilterOpened("持仓列表");
        // The 全部 count includes only classes visible for the account and included in the all
        // filter. The per-class counts below count every position of that class.
        var totalCount = _allPositions.Count(p =>
            TradeProductFeatures.IsVisible(p.ProductClass, CurrentAccount) && IsIncludedInAllFilter(p.ProductClass));

        _filterMenu = new FxContextMenu { Variant = FxContextMenuVariant.Default };
        _filterMenu.Placement = PlacementMode.BottomEdgeAlignedRight;

        AddFilterMenuItem(_filterMenu, "全部", ProductClass.All, totalCount);
        if (TradeProductFeatures.FuturesVisible)
            AddFilterMenuItem(_filterMenu, "期货", ProductClass.Future, _allPositions.Count(p => p.ProductClass == ProductClass.Future));
        if (TradeProductFeatures.OptionsVisible)
            AddFilterMenuItem(_filterMenu, "期权", ProductClass.Option, _allPositions.Count(p => p.ProductClass == ProductClass.Option));
        if (TradeProductFeatures.IsArbitrageVisibleFor(CurrentAccount))
            AddFilterMenuItem(_filterMenu, "套利", ProductClass.Spread, _allPositions.Count(p => p.ProductClass == ProductClass.Spread));

        SetFilterButtonOpenState(true);
        // Clearing _filterMenu on close lets the next click build a fresh menu with current
        // counts.
        _filterMenu.Closed += (_, _) =>
        {
            SetFilterButtonOpenState(false);
            _filterMenu = null;
        };
        // _filterBtn is set here, since this method is only reached from the button's click
        // handler.
        _filterMenu.Open(_filterBtn!);
    }

    private void CloseFilterMenu()
    {
        _filterMenu?.Close();
    }

    private void SetFilterButtonOpenState(bool isOpen)
    {
        TradeListFilterControlFactory.UpdateOpenState(_filterBtn, isOpen);
    }

    /// <summary>
    /// Helper to add a filter menu item with proper check state.
    /// </summary>
    private void AddFilterMenuItem(FxContextMenu menu, string label, ProductClass pc, int count)
    {
        // The entry matching the active filter is shown checked.
        var isSelected = _currentProductFilter == pc;
        var selectableItem = TradeWidgetUiFactory.CreateTradeSelectableMenuItem(
            $"{label} ({count})",
            isSelected,
            () =>
            {
                TradeCbas.ReportFilterChanged("持仓列表", "合约类型", label);
                ApplyProductFilter(pc, true, true, true);
                CloseFilterMenu();
                return;
            },
            FxContextMenuVariant.Default);
        menu.Items.Add(selectableItem);
    }

    /// <summary>
    /// Update the filter button text to show the current filter.
    /// </summary>
    private void UpdateFilterButtonText()
    {
        if (_filterBtn is null) return;
        var filterLabel = _currentProductFilter switch
        {
            ProductClass.Future => "期货",
            ProductClass.Option => "期权",
            ProductClass.Spread => "套利",
            _ => "全部"
        };
        // The summary row is excluded, so the count matches the number of real positions shown.
        _filterBtn.Content = $"{filterLabel} ({_filteredPositions.Count(p => !IsSummaryRow(p))})";
    }

    private void BuildContextMenu()
    {
        if (_grid is null) return;
        _grid.ContextMenu = null;
        // Subscribed once per BuildContent call. The menu itself is created per request in the
        // handler.
        _grid.ContextRequested += OnPositionContextRequested;
    }

    private void OnPositionContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_grid is null) return;
        // A menu left open from an earlier request is closed before the new one opens.
        e.Handled = true;
        _contextMenu?.Close();

        var selectedRow = _grid.SelectedItem as PositionGridRow;
        var hasSelection = selectedRow is not null && !IsSummaryRow(selectedRow);
        // An option position is taken only from a selected non-summary row whose product class is
        // Option.
        var optionPosition = hasSelection && selectedRow!.Data?.ProductClass == ProductClass.Option
            ? selectedRow.Data
            : null;
        // The exercise group also appears under the Option filter without a selection, but the 行权
        // item is then disabled.
        var showOptionActions = optionPosition is not null || _currentProductFilter == ProductClass.Option;

        var menu = new FxContextMenu { Variant = FxContextMenuVariant.Default };
        menu.Items.Add(CreateClosePositionSubmenuItem(hasSelection));
        menu.Items.Add(CreateReversePositionSubmenuItem(hasSelection));
        menu.Items.Add(CreateStopOrderMenuItem(hasSelection));
        if (showOptionActions)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("行权", async () =>
            {
                if (optionPosition is not null) await ExerciseOptionAsync(optionPosition);
            }, optionPosition is not null));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("撤平仓单+账户清仓", async () =>
        {
            // The confirmation dialog appears only when the top level is a Window. Otherwise both
            // steps run without asking. Account clearing starts only after cancelling the close
            // orders finishes.
            if (TopLevel.GetTopLevel(this) is Window owner
                && !await OrderConfirmDialog.ShowAccountClearAsync(owner))
                return;
            await CancelCloseOrdersAsync();
            await ClearAccountAsync();
        }));
        menu.Items.Add(new Separator());
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("刷新", () =>
        {
            TradeCbas.ReportPositionOperation("刷新", null);
            return RefreshAsync();
        }));
        _contextMenu = TradeWidgetUiFactory.OpenTradeContextMenu(_grid, menu);
        _contextMenu.Closed += (_, _) => _contextMenu = null;
    }

    // 平仓菜单
    private FxMenuItem CreateClosePositionSubmenuItem(bool hasSelection)
    {
        var closeMenu = new FxMenuItem();
        // Both the submenu and each child are disabled without a real selection, so no close
        // action runs on the summary row or on nothing.
        closeMenu.IsEnabled = hasSelection;
        closeMenu.Header = "平仓";
        closeMenu.Variant = FxContextMenuVariant.Default;
        closeMenu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("对价平仓", async () =>
        {
            await CloseAtPriceAsync(OrderType.OppPrice);
        }, hasSelection));
        closeMenu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("中间价平仓", async () =>
        {
            await CloseAtPriceAsync(OrderType.MidPrice);
        }, hasSelection));
        closeMenu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("涨跌停价平仓", async () =>
        {
            await CloseAtPriceAsync(OrderType.HighLow);
        }, hasSelection));
        closeMenu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("指定价平仓", async () =>
        {
            await CloseAtPriceAsync(OrderType.Delegate);
        }, hasSelection));
        closeMenu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("平上海老仓", async () =>
        {
            await CloseShanghaiYesterdayPositionAsync();
        }, hasSelection));
        return closeMenu;
    }

    // 止盈止损
    private FxMenuItem CreateStopOrderMenuItem(bool hasSelection)
    {
        var item = TradeWidgetUiFactory.CreateTradeMenuItem("止盈止损", async () =>
        {
            await OpenStopOrderWindowAsync();
        }, hasSelection);
        // The item is hidden, rather than disabled, when stop orders are unavailable for the
        // current account.
        item.IsVisible = CanUseStopOrder();
        return item;
    }

    private bool CanUseStopOrder()
    {
        var service = ServiceLocator.TryGetService<IConditionSwitchService>();
        // All three must hold: the service is registered, an account is active, and the service
        // allows stop orders for that account.
        return service is not null && CurrentAccount is not null && service.CanUseStopOrder(CurrentAccount);
    }

    private StopOrderPositionSnapshot? FreezeSelectedPosition()
    {
        // Shows an error toast and returns null when there is no account, no row is selected, or
        // the summary row is selected. Callers must handle null.
        if (CurrentAccount is null || _grid?.SelectedItem is not PositionGridRow row || IsSummaryRow(row)) { TradeOperationHelper.ShowErrorToast("止盈止损", "请先选择持仓", null); return null; }
        var position = row.Data;
        // Rejects positions with zero or negative quantity, or with no data, before taking the
        // snapshot.
        if (position is null || position.Position <= 0) { TradeOperationHelper.ShowErrorToast("止盈止损", "该持仓没有可用手数", null); return null; }
        return ToSnapshot(position);
    }
}
