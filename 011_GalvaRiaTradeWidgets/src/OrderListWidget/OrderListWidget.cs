/*
 * Shows the current account's orders in a grid and lets the user cancel, re-price, change quantity
 * or "follow" open orders, where following cancels an order and resubmits its remaining quantity
 * at a quote-derived price. Orders reach the widget through account switches, manual refreshes and
 * change events from the order data center. Each of those paths updates _allOrders and then calls
 * ApplyFilter, which rebuilds _filteredOrders (the grid's item source) from the product filter,
 * the status filter and the current sort. Grid selection and the trade context's current contract
 * are linked both ways, and a suppression flag plus a last-published key stop the two from echoing
 * each other. Follow operations capture a version counter and check a disposal flag between
 * awaits, so an account switch or disposal stops them before anything is resubmitted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.Model;
using GalvaRia.Logging;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.ServiceBase.Extensions;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;
using GalvaRia.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Trade.Widgets.OrderListWidget;

public class OrderListWidget : Common.TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// Shared by every instance and used as a set, so the byte values are ignored.
    /// RunContinuousFollowPriceAsync adds a company/counter/account/order key with TryAdd before it
    /// starts and removes it in a finally block. This means at most one continuous follow runs per
    /// order, even when several widgets are open.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> s_activeContinuousFollowOrders =
        new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
    /// <summary>
    /// Key under which ColumnStateManager stores this grid's column layout and sort state. The same
    /// value goes to CreateTradeDataGrid, Restore and SetCurrentSortAndVisual, so all three must
    /// keep using one key.
    /// </summary>
    private const string ColumnStateKey = "OrderList";
    /// <summary>
    /// Status filter keys, compared with ordinal string switches. Any unknown key falls back to the
    /// cancellable behaviour in both GetStatusFilterText and MatchStatusFilter.
    /// </summary>
    private const string CancellableStatusFilterKey = "cancellable";
    private const string CancelledStatusFilterKey = "cancelled";
    private const string FilledStatusFilterKey = "filled";
    private const string AllStatusFilterKey = "all";
    /// <summary>
    /// OnAccountSwitchedAsync increments this counter. FollowOrderAsync reads it once at the start
    /// and compares it again after each await, so any switch in between makes the follow stop.
    /// </summary>
    private int _followOperationVersion;
    /// <summary>
    /// Set by Dispose and read with Volatile.Read inside follow operations that may still be
    /// awaiting when the widget is torn down.
    /// </summary>
    private bool _followOperationDisposed;

    /// <summary>
    /// Resolved from the service locator on every access, not cached, so it reflects whichever
    /// accessor is registered at the time of the call.
    /// </summary>
    private static IConfigAccessor ConfigAccessor
        => ServiceLocator.GetService<IConfigAccessor>();

    // ── 紧凑布局常量 ──

    private const double OrderListWidgetMinWidth = 868;
    /// <summary>
    /// Sentinel OrderID that marks a summary row. IsSummaryRow compares against it ordinally, and
    /// every column template, selection handler and action checks it so the row never behaves like
    /// a real order.
    /// </summary>
    private const string SummaryRowOrderId = "__GALVARIA_ORDER_SUMMARY__";
    /// <summary>
    /// Synthetic SortMemberPath for the cancellable-quantity column. It is not an OrderInfo
    /// property; GetOrderSortKey intercepts it and computes GetCancellableQuantity instead.
    /// </summary>
    private const string CancellableQuantitySortMemberPath = "__GALVARIA_CANCELLABLE_QUANTITY__";
    /// <summary>
    /// Widths that GetOrderOpVisibleCount uses to decide how many operation buttons fit before the
    /// remaining ones move into the "more" menu.
    /// </summary>
    private const double InlineEditMinWidth = 90;
    private const double OperationColumnDefaultWidth = 120;
    private const double OperationColumnMinWidth = 94;
    private const double OperationButtonSpacing = 2;
    private const double OperationMoreButtonWidth = 24;
    private static readonly Thickness OperationColumnContentMargin = new(4, 0, 0, 0);
    /// <summary>
    /// 20:00. GetOrderTimeSortKey shifts any order time after this back by 24 hours, so
    /// night-session orders sort as earlier than the same day's day-session orders.
    /// </summary>
    private static readonly TimeSpan NightSessionThreshold = new(20, 0, 0);

    /// <summary>
    /// Returns "--" for a null order or an invalid price. Otherwise it formats the price with the
    /// precision that the resolved security's price formatting gives.
    /// </summary>
    private static string FormatOrderPrice(OrderInfo order)
    {
        if (order == null || !IsValidOrderPrice(order, order.Price))
            return "--";

        var sec = Common.Formatting.TradeSecurityResolver.Resolve(order.Symbol, order.Exchange);
        return Common.Formatting.TradeNumericFormat.Format(order.Price,
            Common.Formatting.TradeFieldKind.Price, sec);
    }

    /// <summary>
    /// A price must be finite and positive, except for arbitrage orders, where zero or negative
    /// spreads are accepted. For example, -3.0 passes for an arbitrage order and fails for a
    /// futures order; NaN fails for both.
    /// </summary>
    private static bool IsValidOrderPrice(OrderInfo order, double price)
    {
        return double.IsFinite(price)
               && (price > 0 || order.ProductClass == ProductClass.Arbitrage);
    }

    /// <summary>
    /// Only the setter does anything. It selects the first non-summary visible order whose Symbol
    /// matches the security code, ignoring case and ignoring the exchange, and it does so without
    /// republishing the contract.
    /// </summary>
    public Model.Security security
    {
        get => null;
        set
        {
            // Ignored until BuildContent has created the grid.
            if (Model.Security.IsNullOrBad(value) || _grid == null)
                return;

            var instrumentId = value.Code?.ToString() ?? string.Empty;

            if (string.IsNullOrEmpty(instrumentId))
                return;

            // Searches only _filteredOrders. An order hidden by the current filters is not
            // selected, and in that case the existing selection is left unchanged.
            var target = _filteredOrders.FirstOrDefault(o =>
                !IsSummaryRow(o) && string.Equals(o.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase));

            if (target != null)
                SelectOrderSilently(target);
        }
    }

    /// <summary>
    /// Dispose cancels this and swaps it to null. RunContinuousFollowPriceAsync then falls back to
    /// an already-cancelled token, so a follow started after disposal ends immediately.
    /// </summary>
    private CancellationTokenSource _continuousFollowCancellation = new();

    /// <summary>
    /// Null until BuildContent runs, which is why many handlers check for null first.
    /// </summary>
    private FxDataGrid _grid;
    /// <summary>
    /// Every displayable order for the current account. Refresh and OnOrderChanged maintain it, and
    /// it is the source that ApplyFilter and CancelAllOrdersAsync read.
    /// </summary>
    private readonly ObservableCollection<OrderInfo> _allOrders = [];
    /// <summary>
    /// The grid's item source. ApplyFilter and ResortFilteredOrders clear it and refill it
    /// completely instead of editing it in place.
    /// </summary>
    private readonly ObservableCollection<OrderInfo> _filteredOrders = [];
    private DataGridColumn _operationColumn;

    private FxButton _filterBtn;
    /// <summary>
    /// Non-null only while the filter popup is open; the popup's Closed handler resets it. The
    /// hover handlers use it as the open/closed state of the filter button.
    /// </summary>
    private FxPopup _filterMenuPopup;
    private FxContextMenu? _contextMenu;
    private FxContextMenu? _operationMenu;
    /// <summary>
    /// The only inline price or quantity editor currently open. Opening another editor closes this
    /// one without committing it.
    /// </summary>
    private OrderInlineEditControl? _activeInlineEditControl;

    private ProductClass _currentProductFilter = ProductClass.Futures;
    /// <summary>
    /// Starts from the static last-used status filter, so a new widget instance reopens with the
    /// status the user last chose. The product filter is not restored this way.
    /// </summary>
    private string _currentStatusFilter = s_runtimeStatusFilter;

    /// <summary>
    /// True only while SelectOrderSilently assigns the selection, so that OnGridSelectionChanged
    /// does not publish a contract that came from outside.
    /// </summary>
    private bool _suppressSelectionSync;

    /// <summary>
    /// The "Symbol|Exchange" key of the last contract this widget published. It is cleared on
    /// deselection, so selecting the same order again republishes it.
    /// </summary>
    private string? _lastSyncedSelectionKey;

    /// <summary>
    /// The sort is tracked here because the grid's built-in sorting is turned off. Header taps and
    /// ApplyFilter both sort from this state.
    /// </summary>
    private DataGridColumn? _currentSortColumn;
    private ListSortDirection _currentSortDirection;

    public OrderListWidget(ITrade trade)
        : base(trade)
    {
    }

    protected override bool ShowTradeContextGroupBar => false;

    /// <summary>
    /// The product filter is synced first, because switching it can rebuild _filteredOrders. Only
    /// then is the matching order searched for, so an order that was just filtered in can still be
    /// highlighted.
    /// </summary>
    protected override void OnContractChanged(ServiceBase.Instruments.Code_F code)
    {
        if (code == null || code.IsBad)
            return;

        SyncProductFilterFromContract(code);

        // Matches the symbol ignoring case and the exchange exactly, unlike the security setter,
        // which ignores the exchange.
        var target = _filteredOrders.FirstOrDefault(order =>
            !IsSummaryRow(order) &&
            string.Equals(order.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase) &&
            order.Exchange == code.Exchange);

        if (target != null)
            SelectOrderSilently(target);
    }

    // ── 内容构建 ──────────────────────────────────────────────────────────────

    protected override Avalonia.Controls.Control BuildContent()
    {
        // The grid binds directly to _filteredOrders, so every rebuild of that collection is
        // reflected in the grid.
        _grid = CreateTradeDataGrid(
            _filteredOrders,
            persistKey: ColumnStateKey);
        _grid.Margin = new Thickness(0);
        // The default context menu is removed; BuildContextMenu builds a fresh one on each
        // ContextRequested event instead.
        _grid.ContextMenu = null;
        // Built-in sorting is off. OnGridHeaderTapped reorders _filteredOrders itself, so the sort
        // survives ApplyFilter rebuilds.
        _grid.CanUserSortColumns = false;
        // Passes 1 for the first column. AddColumns, called next, adds the operation column first.
        Common.TradeWidgetUiFactory.KeepLeadingColumnsVisible(_grid, 1);
        // The columns must exist before InitializeDefaultSort runs, because it looks columns up by
        // header text or SortMemberPath.
        AddColumns();
        InitializeDefaultSort();

        _grid.SelectionChanged += OnGridSelectionChanged;
        _grid.DoubleTapped += OnGridDoubleTapped;
        // Registered with handledEventsToo, so header taps are seen even after a header control
        // has already marked the Tapped event handled.
        _grid.AddHandler(
            InputElement.TappedEvent,
            OnGridHeaderTapped,
            Avalonia.Interactivity.RoutingStrategies.Bubble,
            handledEventsToo: true);
        // Only hooks ContextRequested; the menu itself is built each time it opens.
        BuildContextMenu();

        return Common.TradeWidgetUiFactory.CreateLeftAnchoredHorizontalScrollHost(_grid, OrderListWidgetMinWidth);
    }

    /// <summary>
    /// Publishes the selected order's contract to the trade context. It is skipped during silent
    /// selection, for summary rows and for deselection, and when the contract key equals the last
    /// one published.
    /// </summary>
    private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionSync)
            return;

        // 合计行点击 → 立即清空选中，不传播给其他 Widget。
        if (_grid?.SelectedItem is OrderInfo summaryRow && IsSummaryRow(summaryRow))
        {
            _grid.SelectedItem = null;
            _lastSyncedSelectionKey = null;
            return;
        }

        // 取消选中时不传播；避免把其他 Widget 的合约回显到委托列表。
        var sel = _grid?.SelectedItem as OrderInfo;
        if (sel == null)
        {
            _lastSyncedSelectionKey = null;
            return;
        }

        // 选中相同合约+交易所时勿重复发 CurrentContract 变更（例如列排序后重绘导致的重复回调）。
        var selectionKey = GetOrderSelectionKey(sel);
        // Repeated selection callbacks for the same contract and exchange, such as after a sort
        // redraw, do not publish again.
        if (string.Equals(_lastSyncedSelectionKey, selectionKey, StringComparison.Ordinal))
            return;

        _lastSyncedSelectionKey = selectionKey;
        if (TradeContext != null)
        {
            // Setting CurrentContract notifies other widgets. If that comes back to
            // OnContractChanged, the match is applied through SelectOrderSilently, so it does not
            // loop.
            TradeContext.CurrentContract = new Code_F(sel.Symbol, sel.Exchange);
        }
    }

    /// <summary>
    /// 外部合约联动时，只更新本列表高亮，不再反向发布 CurrentContract。
    /// </summary>
    private void SelectOrderSilently(OrderInfo target)
    {
        if (_grid == null)
            return;

        // The try/finally resets the suppression flag even if the assignment throws, so later user
        // selections still publish.
        try
        {
            _suppressSelectionSync = true;
            _grid.SelectedItem = target;
        }
        finally
        {
            _suppressSelectionSync = false;
        }
    }

    /// <summary>
    /// Two orders for the same contract share a key, so moving the selection between them does not
    /// republish the contract.
    /// </summary>
    private static string GetOrderSelectionKey(OrderInfo order)
    {
        return order != null ? $"{order.Symbol}|{order.Exchange}" : string.Empty;
    }

    /// <summary>
    /// Manual header sorting: tapping the current ascending column switches it to descending, and
    /// any other tap sorts ascending. For example, Price, Price, Price gives ascending, descending,
    /// ascending, and switching to a new column always starts ascending.
    /// </summary>
    private void OnGridHeaderTapped(object? sender, TappedEventArgs e)
    {
        if (_grid == null) return;
        if (e.Source is not Visual sourceVisual) return;

        // Walk up to find the tapped DataGridColumnHeader
        var hiddenHeader = sourceVisual
            .GetSelfAndVisualAncestors()
            .OfType<DataGridColumnHeader>()
            .FirstOrDefault();
        // The tap target is usually a child of the header, so the visual ancestors are walked to
        // find the header that owns it.
        if (hiddenHeader == null) return;

        var column = TradeWidgetBase.GetOwningColumn(hiddenHeader);
        // Columns that are not sortable, or that have no SortMemberPath, are ignored, and the tap
        // is left unhandled.
        if (column == null || !column.CanUserSort || string.IsNullOrEmpty(column.SortMemberPath)) return;

        var nextDirection = _currentSortColumn == column && _currentSortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;

        _currentSortColumn = column;
        _currentSortDirection = nextDirection;
        // Persists the new sort under ColumnStateKey and updates the header arrow before the rows
        // are reordered.
        ColumnStateManager.SetCurrentSortAndVisual(ColumnStateKey, _grid, column, nextDirection);
        // Only _filteredOrders is reordered here. Later ApplyFilter calls sort with the same
        // _currentSortColumn and direction through SortOrders, so the order survives refreshes.
        ResortFilteredOrders(column, nextDirection == ListSortDirection.Ascending);

        ColumnStateManager.RequestRefreshSortVisuals(_grid);

        // 排序刷新会通过 SelectedIndex=-1 触发一次空选中回调，再恢复旧索引会把同一订单再回显一次。
        // 这里显式清空表头排序选中，避免同笔委托的联动消息连续发出。
        _grid.SelectedItem = null;

        // Marks the tap handled so no other handler reacts to the same header tap.
        e.Handled = true;
    }

    /// <summary>
    /// Restores the persisted column layout and sort. If nothing was saved, it sorts by order time,
    /// descending.
    /// </summary>
    private void InitializeDefaultSort()
    {
        ColumnStateManager.Restore(ColumnStateKey, _grid);

        var (sortHeader, sortDir) = ColumnStateManager.GetCurrentSort(_grid);
        if (!string.IsNullOrEmpty(sortHeader) && sortDir.HasValue)
        {
            // The saved sort is matched by header text, ordinally. If no header matches,
            // _currentSortColumn stays null and SortOrders falls back to its time-descending
            // default.
            _currentSortColumn = _grid.Columns
                .FirstOrDefault(column => string.Equals(column.Header?.ToString(), sortHeader, StringComparison.Ordinal));
            _currentSortDirection = sortDir.Value;
        }
        else
        {
            // No sort state persisted: default to order time, descending
            var sortCol = _grid.Columns
                .FirstOrDefault(column => string.Equals(column.SortMemberPath, "OrderTime", StringComparison.Ordinal));
            // Applies only when a column with the OrderTime sort path exists; the time column
            // added in AddColumns has that path.
            if (sortCol != null)
            {
                ColumnStateManager.SetCurrentSortAndVisual(ColumnStateKey, _grid, sortCol,
                    ListSortDirection.Descending);
                _currentSortColumn = sortCol;
                _currentSortDirection = ListSortDirection.Descending;
            }
        }
    }

    /// <summary>
    /// The button shows a placeholder until UpdateOrderFilterButtonText writes the product, status
    /// and count.
    /// </summary>
    protected override Control BuildHeaderFilterControl()
    {
        _filterBtn = GalvaRia.CompositeControl.Trade.Lists.TradeListFilterControlFactory.CreateButton("全部");
        _filterBtn.Click += (_, _) => ShowFilterPopup();
        // Hover enter and exit reapply the open or closed visual based on whether the popup
        // exists, so hover styling does not hide that the popup is open.
        _filterBtn.PointerEntered += (_, _) => SetFilterButtonOpenState(_filterMenuPopup != null);
        _filterBtn.PointerExited += (_, _) => SetFilterButtonOpenState(_filterMenuPopup != null);
        return _filterBtn;
    }

    private void SetFilterButtonOpenState(bool isOpen)
    {
        GalvaRia.CompositeControl.Trade.Lists.TradeListFilterControlFactory.UpdateOpenState(_filterBtn, isOpen);
    }

    /// <summary>
    /// Written as an iterator, so the items and their click handlers are created anew each time the
    /// caller enumerates it.
    /// </summary>
    public IEnumerable<object> GetPanelMenuItems(DiyPanelMenuContext context)
    {
        var settingsItem = new FxMenuItem
        {
            Header = "交易设置"
        };
        settingsItem.Click += (_, _) =>
        {
            SystemSettingsWindow.ShowFor(this, SettingsContentTabId.TradeGeneral, WindowStartupLocation.CenterScreen);
        };
        yield return settingsItem;

        var accountItem = new FxMenuItem
        {
            Header = "账单查询及密码管理"
        };
        accountItem.Click += (_, _) =>
        {
            // The account dialog is opened only when an account is logged in; otherwise the click
            // does nothing.
            if (CurrentAccount == null)
                return;

            var dlg = new Account.AccountManagementWindow(CurrentAccount);
            OpenOwnedWindow(dlg);
        };
        yield return accountItem;
    }

    /// <summary>
    /// Writes "product，status（count）" into the filter button. The count covers visible real orders
    /// only, not summary rows.
    /// </summary>
    private void UpdateOrderFilterButtonText()
    {
        if (_filterBtn == null) return;
        var statusText = GetStatusFilterText(_currentStatusFilter);
        var prodText = _currentProductFilter switch
        {
            ProductClass.Futures => "期货",
            ProductClass.Option => "期权",
            ProductClass.Arbitrage => "套利",
            _ => "全部"
        };
        // Counted after filtering, so the number matches the rows the user can see.
        var orderCount = GetRealOrderCount();
        _filterBtn.Content = $"{prodText}，{statusText}（{orderCount}）";
    }

    private static string GetStatusFilterText(string filter) => filter switch
    {
        AllStatusFilterKey => "全部",
        CancellableStatusFilterKey => "可撤",
        CancelledStatusFilterKey => "已撤",
        FilledStatusFilterKey => "成交",
        _ => "可撤"
    };

    /// <summary>
    /// Cancelled matches PartCanceled or Canceled, filled matches Filled or PartialFilled, and the
    /// cancellable default matches IsOpen. "all" accepts every order.
    /// </summary>
    private static bool MatchStatusFilter(OrderInfo order, string filter) => filter switch
    {
        AllStatusFilterKey => true,
        CancelledStatusFilterKey => order.Status == OrderStatus.PartCanceled || order.Status == OrderStatus.Canceled,
        FilledStatusFilterKey => order.Status == OrderStatus.Filled || order.Status == OrderStatus.PartialFilled,
        _ => order.IsOpen()
    };

    /// <summary>
    /// 保存筛选状态到模块级静态变量，下次创建新实例时自动恢复。
    /// </summary>
    private void SaveRuntimeFilterState()
    {
        // Only the status filter is saved to the static field; the product filter is not carried
        // over to new instances.
        s_runtimeStatusFilter = _currentStatusFilter;
    }

    private static bool IsSummaryRow(OrderInfo? order)
        => string.Equals(order?.OrderID, SummaryRowOrderId, StringComparison.Ordinal);

    /// <summary>
    /// Remaining cancellable quantity, clamped at zero, and zero for any order that is not open.
    /// For example, Quantity 5 with Filled 2 gives 3.
    /// </summary>
    private static int GetCancellableQuantity(OrderInfo order)
    {
        if (order == null || !order.IsOpen())
            return 0;

        return Math.Max(0, order.Quantity - order.Filled);
    }

    /// <summary>
    /// Builds a stable identity for an order row. It is used as the sort tie-breaker and to find
    /// the latest copy of an order in _allOrders after it has been replaced.
    /// </summary>
    private static string GetOrderRowKey(OrderInfo? order)
    {
        if (order == null)
            return string.Empty;

        if (IsSummaryRow(order))
            return SummaryRowOrderId;

        // The "order:" and "confirm:" prefixes keep an OrderID and a ConfirmID with the same text
        // from producing the same key.
        if (!string.IsNullOrWhiteSpace(order.OrderID))
            return "order:" + order.OrderID;

        if (!string.IsNullOrWhiteSpace(order.ConfirmID))
            return "confirm:" + order.ConfirmID;

        // When neither id exists, the key is built from order fields formatted with the invariant
        // culture, and the price uses G17. The same order therefore yields the same string on
        // every machine locale.
        return string.Join("|",
            "fallback",
            order.OrderTime.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
            order.Symbol ?? string.Empty,
            order.Exchange.ToString(),
            order.OrderSide.ToString(),
            order.Offset.ToString(),
            order.Price.ToString("G17", System.Globalization.CultureInfo.InvariantCulture),
            order.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
            order.Filled.ToString(System.Globalization.CultureInfo.InvariantCulture),
            order.Status.ToString(),
            order.HedgeFlag.ToString());
    }

    /// <summary>
    /// Excludes summary rows, so the count reflects real orders only.
    /// </summary>
    private int GetRealOrderCount()
        => _filteredOrders.Count(o => !IsSummaryRow(o));

    /// <summary>
    /// Builds a sentinel row whose OrderID is SummaryRowOrderId; IsSummaryRow recognises it
    /// everywhere.
    /// </summary>
    private void AppendSummaryRow(int count)
    {
        _filteredOrders.Add(new OrderInfo
        {
            OrderID = SummaryRowOrderId,
            Symbol = string.Empty,
            Note = $"合计({count})"
        });
    }

    private static FxTextBlock CreateSummaryText(string text)
    {
        var block = new FxTextBlock
        {
            Text = text,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        block.SetForegroundKey("Brush.TextSecondary");
        return block;
    }

    /// <summary>
    /// Uses the primary text brush key unless a specific foreground is given, in which case that
    /// brush is set directly.
    /// </summary>
    private static FxTextBlock CreateNumericCellText(string text, IBrush foreground = null)
    {
        var block = new FxTextBlock
        {
            Text = text,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        if (foreground == null)
        {
            block.SetForegroundKey("Brush.TextPrimary");
        }
        else
        {
            block.Foreground = foreground;
        }

        return block;
    }
    /// <summary>
    /// Futures and options chips depend on feature flags. Arbitrage and "all" are always added
    /// here, so the list holds two to four entries.
    /// </summary>
    private static List<(string Label, ProductClass Pc)> BuildVisibleProductButtons()
    {
        var buttons = new List<(string Label, ProductClass Pc)>(4);
        if (TradeProductFeatures.FuturesVisible)
            buttons.Add(("期货", ProductClass.Futures));
        if (TradeProductFeatures.OptionsVisible)
            buttons.Add(("期权", ProductClass.Option));
        buttons.Add(("套利", ProductClass.Arbitrage));
        buttons.Add(("全部", ProductClass.All));
        return buttons;
    }

    // ── 筛选弹出菜单 ──────────────────────────────────────────────────────────

    private void ShowFilterPopup()
    {
        // Acts as a toggle: clicking while the popup is open closes it instead of opening a second
        // one.
        if (_filterMenuPopup is { IsOpen: true })
        {
            _filterMenuPopup.Close();
            return;
        }

        TradeCbas.ReportFilterOpened("委托列表");
        var popup = new FxPopup
        {
            IsLightDismissEnabled = true,
            PlacementTarget = _filterBtn,
            Placement = PlacementMode.BottomEdgeAlignedRight,
            ShouldUseOverlayLayer = true,
            VerticalOffset = 4
        };

        // Local copies that the chip closures capture. Each chip click applies right away through
        // ApplyPopupSelection; there is no OK button.
        var selectedProduct = _currentProductFilter;
        var selectedStatus = _currentStatusFilter;

        // Commits the popup's choice, persists the status, refilters and refreshes the button
        // text. Product clicks also publish the filter, and a first contract is published only
        // when the product really changed.
        void ApplyPopupSelection(bool productSelectionChanged)
        {
            var previousProduct = _currentProductFilter;
            _currentProductFilter = selectedProduct;
            _currentStatusFilter = selectedStatus;
            SaveRuntimeFilterState();
            ApplyFilter();
            UpdateOrderFilterButtonText();

            // Only product-chip clicks publish the product filter to the trade context; status
            // clicks stay local to this widget.
            if (productSelectionChanged)
                TradeContext?.SetProductFilter(_currentProductFilter, this, true);

            // Compares against the previous product, so clicking the chip that is already active
            // publishes no contract.
            if (productSelectionChanged && previousProduct != _currentProductFilter)
                PublishFirstContractForCurrentFilter();
        }

        // ── 区块1：合约类型 ──
        var productButtons = BuildVisibleProductButtons();
        // Each section is a star-column grid, so the chips share the row width evenly.
        var productRow = BuildChipRow(productButtons.Count);
        var productChips = new List<(FxToggleButton Chip, ProductClass Pc)>();
        for (var productIndex = 0; productIndex < productButtons.Count; productIndex++)
        {
            var (label, pc) = productButtons[productIndex];
            // label and pc are declared inside the loop body, so each closure captures its own
            // chip's values.
            var chip = CreateFilterChip(label, selectedProduct == pc, () =>
            {
                selectedProduct = pc;
                foreach (var (c, chipPc) in productChips)
                    UpdateFilterChipState(c, selectedProduct == chipPc);

                TradeCbas.ReportFilterChanged("委托列表", "合约类型", label);
                ApplyPopupSelection(true);
            });
            productChips.Add((chip, pc));
            PlaceChipInRow(productRow, chip, productIndex, productButtons.Count);
        }

        // ── 区块2：委托状态 ──
        var statusButtons = new[]
        {
            ("可撤", CancellableStatusFilterKey),
            ("已撤", CancelledStatusFilterKey),
            ("成交", FilledStatusFilterKey),
            ("全部", AllStatusFilterKey)
        };
        // Status chips use the same pattern as the product chips but call
        // ApplyPopupSelection(false), which leaves the trade context untouched.
        var statusRow = BuildChipRow(statusButtons.Length);
        var statusChips = new List<(FxToggleButton Chip, string Key)>();
        for (var statusIndex = 0; statusIndex < statusButtons.Length; statusIndex++)
        {
            var (label, key) = statusButtons[statusIndex];
            var chip = CreateFilterChip(label, selectedStatus == key, () =>
            {
                selectedStatus = key;
                foreach (var (c, chipKey) in statusChips)
                    UpdateFilterChipState(c, selectedStatus == chipKey);

                TradeCbas.ReportFilterChanged("委托列表", "委托状态", label);
                ApplyPopupSelection(false);
            });
            statusChips.Add((chip, key));
            PlaceChipInRow(statusRow, chip, statusIndex, statusButtons.Length);
        }

        // ── 组装布局 ──
        var panel = new StackPanel { Spacing = 0 };
        panel.Children.Add(BuildFilterSection("合约类型", productRow));
        panel.Children.Add(BuildFilterSectionDivider());
        panel.Children.Add(BuildFilterSection("委托状态", statusRow));

        // The width comes from the longer row. Four chips give 4*69 + 3*8 + 2*8 = 316.
        var popupBorder = new FxContextMenuSurface(FxContextMenuVariant.Transparent)
        {
            Padding = new Thickness(0, 4),
            Width = ResolveFilterPanelWidth(Math.Max(productButtons.Count, statusButtons.Length))
        };
        popupBorder.ItemsPanel.Children.Add(panel);

        popup.Child = popupBorder;
        // Stored before opening so the hover handlers and the next button click see the popup as
        // open.
        _filterMenuPopup = popup;
        SetFilterButtonOpenState(true);
        // Clearing the field on close lets the next button click open a new popup instead of
        // trying to close one that is already gone.
        popup.Closed += (_, _) =>
        {
            SetFilterButtonOpenState(false);
            _filterMenuPopup = null;
        };
        popup.IsOpen = true;
    }

    // ── 弹窗布局辅助 ──

    private static Control BuildFilterSection(string title, Control chipRow)
    {
        // A small tertiary-coloured title sits above its chip row, padded by the section padding
        // constants.
        var stack = new StackPanel { Spacing = 8 };
        var titleBlock = new FxTextBlock
        {
            Text = title,
            Foreground = GalvaRia.UI.Themes.Brushes["Brush.TextTertiary"]
        };
        titleBlock.SetFontSizeKey(FontKeys.Smallest);
        stack.Children.Add(titleBlock);
        stack.Children.Add(chipRow);

        return new Border
        {
            Padding = new Thickness(FilterSectionHPad, FilterSectionVPad),
            Child = stack
        };
    }

    private static Control BuildFilterSectionDivider()
    {
        // The divider height is FilterPanelBorderThk, 0.5, so it draws a hairline between the two
        // sections.
        return new Border
        {
            Height = FilterPanelBorderThk + 0.0, // hairline
            Background = GalvaRia.UI.Themes.Brushes["Brush.Border12"],
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// Width needed for the given number of chips in one row, plus spacing and horizontal padding.
    /// The count is clamped to at least one, so zero or negative input gives the one-chip width of
    /// 69 + 16 = 85.
    /// </summary>
    private static double ResolveFilterPanelWidth(int maxChipCountPerRow)
    {
        var safeChipCount = Math.Max(1, maxChipCountPerRow);
        return safeChipCount * FilterChipMinWidth +
               (safeChipCount - 1) * FilterRowSpacing +
               FilterSectionHPad * 2;
    }

    private static Grid BuildChipRow(int columnCount)
    {
        var grid = new Grid();
        // At least one star column is created even when columnCount is zero.
        for (var columnIndex = 0; columnIndex < Math.Max(1, columnCount); columnIndex++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        return grid;
    }

    private static void PlaceChipInRow(Grid row, Control chip, int index, int total)
    {
        // Only chips after the first get a left margin, which reproduces the spacing that
        // ResolveFilterPanelWidth assumes.
        if (index > 0)
            chip.Margin = new Thickness(FilterRowSpacing, 0, 0, 0);
        Grid.SetColumn(chip, index);
        row.Children.Add(chip);
    }

    private const double FilterChipMinWidth = 69;
    private const double FilterChipHeight = 24;
    private const double FilterChipCornerRad = 4;
    private const double FilterChipHPadding = 0;
    private const double FilterRowSpacing = 8;
    private const double FilterSectionVGap = 8;
    private const double FilterPanelVPadding = 4;
    private const double FilterSectionHPad = 8;
    private const double FilterSectionVPad = 10;
    private const double FilterPanelCornerRad = 6;
    private const double FilterPanelBorderThk = 0.5;

    /// <summary>
    /// Fixed-size toggle chip. The click invokes the supplied action, and that action updates the
    /// IsChecked state of every chip in the group.
    /// </summary>
    private static FxToggleButton CreateFilterChip(string label, bool active, Action onClick)
    {
        var btn = new FxToggleButton
        {
            Variant = FxToggleButtonVariant.Toggle,
            Content = label,
            IsChecked = active,
            Padding = new Thickness(FilterChipHPadding),
            Width = FilterChipMinWidth,
            Height = FilterChipHeight,
            MinWidth = FilterChipMinWidth,
            MinHeight = FilterChipHeight,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            FontWeight = FontWeight.Normal
        };
        btn.SetFontSizeKey(FontKeys.Smaller);
        btn.Click += (_, _) => onClick?.Invoke();
        return btn;
    }

    /// <summary>
    /// Active chips are drawn with medium weight, inactive ones with normal weight.
    /// </summary>
    private static void UpdateFilterChipState(FxToggleButton chip, bool active)
    {
        chip.IsChecked = active;
        chip.FontWeight = active ? FontWeight.Medium : FontWeight.Normal;
    }

    /// <summary>
    /// Clickable text in the given colour on a transparent, hit-testable background.
    /// </summary>
    private static Border CreateInlineActionText(string text, Avalonia.Media.Color color)
    {
        var border = new FxBorder
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        border.Child = new FxTextBlock
        {
            Text = text,
            Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
        };

        return border;
    }

    private void BuildContextMenu()
    {
        _grid.ContextMenu = null;
        // The menu is built fresh in the handler, so each time it opens it reflects the selection
        // at that moment.
        _grid.ContextRequested += OnOrderContextRequested;
    }

    /// <summary>
    /// Builds the row context menu. Items that do not apply are disabled rather than hidden, and
    /// any previously open context menu is closed first.
    /// </summary>
    private void OnOrderContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_grid == null)
            return;
        // Marked handled right away so no other context menu opens for the same request.
        e.Handled = true;
        _contextMenu?.Close();

        var selectedOrder = _grid.SelectedItem as OrderInfo;
        // Cancel and the follow actions need a real, open order. Mixed-offset arbitrage orders can
        // be cancelled, but they cannot be re-priced or followed.
        var hasOrder = selectedOrder != null && !IsSummaryRow(selectedOrder) && selectedOrder.IsOpen();
        var canFollowSelectedOrder = hasOrder && _grid.SelectedItem is OrderInfo sel
                                               && !OrderInfoArbitrageExtension.IsMixedOffsetArbitrage(sel);

        var menu = new FxContextMenu { Variant = FxContextMenuVariant.Transparent };
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("撤单", async () => await CancelSelectedOrderAsync(), hasOrder));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("改价", async () =>
        {
            if (_grid.SelectedItem is OrderInfo order && !IsSummaryRow(order))
                await ShowModifyPriceDialog(order);
        }, canFollowSelectedOrder));
        menu.Items.Add(new Separator());
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("对价跟进", async () => await FollowOrderAsync("cpt"),
            canFollowSelectedOrder));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("排队跟进", async () => await FollowOrderAsync("line"),
            canFollowSelectedOrder));
        // selectedOrder! is evaluated only when canFollowSelectedOrder is true, which already
        // requires a non-null selected order. This action is also unavailable for arbitrage
        // orders.
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("涨跌停价跟进",
            async () => await FollowOrderAsync("market"),
            canFollowSelectedOrder && selectedOrder!.ProductClass != ProductClass.Arbitrage));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("连续跟进", async () => await RunContinuousFollowPriceAsync(),
            canFollowSelectedOrder));
        menu.Items.Add(new Separator());
        // Cancel-all stays enabled without a selection; CancelAllOrdersAsync chooses its own
        // target orders.
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("撤销所有挂单", async () => await CancelAllOrdersAsync()));
        menu.Items.Add(new Separator());
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("刷新", () =>
        {
            TradeCbas.ReportOrderListOperation("刷新");
            return RefreshAsync();
        }));
        _contextMenu = TradeWidgetUiFactory.OpenTradeContextMenu(_grid, menu);
        // Clearing the field on close lets the next request know there is no menu left to close.
        _contextMenu.Closed += (_, _) => _contextMenu = null;
    }

    private void AddColumns()
    {
        // The operation column comes first and shows buttons only for open orders. Summary rows
        // show a count there, and closed orders get an empty text block.
        _operationColumn = CreateTradeTemplateColumn<OrderInfo>(
            "操作",
            OperationColumnDefaultWidth,
            OperationColumnMinWidth,
            o =>
            {
                if (IsSummaryRow(o))
                    return CreateSummaryText($"合计({GetRealOrderCount()})");
                return (o == null || !o.IsOpen())
                    ? (Control)new FxTextBlock()
                    : BuildAdaptiveOrderOperationPanel(o);
            },
            null, false, null, Avalonia.Media.TextAlignment.Left,
            OperationColumnContentMargin, Avalonia.Media.TextAlignment.Left);
        _grid.Columns.Add(_operationColumn);
        // At build time _filteredOrders is empty, so the column starts hidden until ApplyFilter
        // finds an open order.
        UpdateOperationColumnVisibility();

        // Shows only the time of day, without the date. The OrderTime sort path is routed through
        // GetOrderTimeSortKey, so night-session orders sort before day-session ones.
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "时间", 82,
            52,
            o => TradeColumnFactory.PrimaryText(IsSummaryRow(o) || o == null ? "" : o.OrderTime.ToString("HH:mm:ss")),
            "OrderTime", true, null, Avalonia.Media.TextAlignment.Left, null, Avalonia.Media.TextAlignment.Left));
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "品种", 82,
            48,
            o => IsSummaryRow(o) ? new FxTextBlock() : TradeColumnFactory.PrimaryText(TradeOperationHelper.GetVarietyName(o)),
            "Symbol", true, null, Avalonia.Media.TextAlignment.Left, null, Avalonia.Media.TextAlignment.Left));
        // The contract and variety columns both sort by Symbol. InitializeDefaultSort tells them
        // apart by header text.
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "合约", 100,
            44,
            o => CreateContractLinkCell(IsSummaryRow(o) ? string.Empty : o?.Symbol ?? string.Empty, o?.Exchange ?? Exchange_F.NONE),
            "Symbol", true, null, Avalonia.Media.TextAlignment.Left, null, Avalonia.Media.TextAlignment.Left));
        // Status text comes from the enum description. Filled states use the fall brush, cancelled
        // and rejected use the rise brush, part-cancelled is grey, and everything else uses
        // primary text.
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "状态", 66,
            40,
            o =>
            {
                if (o == null) return new FxTextBlock();
                if (IsSummaryRow(o)) return new FxTextBlock();
                var text = o.Status.GetEnumDescription();

                IBrush fg;
                switch (o.Status)
                {
                    case OrderStatus.Filled:
                    case OrderStatus.PartialFilled:
                        fg = GalvaRia.UI.Themes.Brushes["Brush.DataFall"];
                        break;
                    case OrderStatus.Canceled:
                    case OrderStatus.Rejected:
                        fg = GalvaRia.UI.Themes.Brushes["Brush.DataRise"];
                        break;
                    case OrderStatus.PartCanceled:
                        fg = GalvaRia.UI.Themes.Brushes["Brush.TextSecondary"]; // 灰色
                        break;
                    default:
                        fg = GalvaRia.UI.Themes.Brushes["Brush.TextPrimary"];
                        break;
                }

                return new FxTextBlock { Text = text, Foreground = fg };
            },
            "Status", true, null, null, null, Avalonia.Media.TextAlignment.Center));
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "买卖", 50,
            24,
            o =>
            {
                if (o == null) return new FxTextBlock();
                if (IsSummaryRow(o)) return new FxTextBlock();
                var isBuy = o.OrderSide == OrderSide.Buy;
                return new FxTextBlock
                {
                    Text = isBuy ? "买" : "卖",
                    Foreground = isBuy ? GalvaRia.UI.Themes.Brushes["Brush.DataRise"] : GalvaRia.UI.Themes.Brushes["Brush.DataFall"]
                };
            },
            "OrderSide", true, null, null, null, Avalonia.Media.TextAlignment.Center));
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "开平", 66,
            32,
            o => TradeColumnFactory.PrimaryText(IsSummaryRow(o) || o == null ? string.Empty : o.GetOffsetDisplay()),
            "Offset", true, null, null, null, Avalonia.Media.TextAlignment.Center));
        // The price and quantity cells are inline editors for open orders and plain text for all
        // others; see CreateEditableOrderCell.
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "委托价", 114,
            114,
            o => CreateEditableOrderCell(o, true),
            "Price", true, null, null,
            new Thickness(0), Avalonia.Media.TextAlignment.Center));
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "委托量", InlineEditMinWidth,
            InlineEditMinWidth,
            o => CreateEditableOrderCell(o, false),
            "Quantity", true, null, null,
            new Thickness(8, 0), Avalonia.Media.TextAlignment.Center));
        // Sorted through the synthetic CancellableQuantitySortMemberPath, which GetOrderSortKey
        // turns into GetCancellableQuantity.
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "可撤", 66,
            36,
            o => IsSummaryRow(o) ? new FxTextBlock() : CreateNumericCellText(GetCancellableQuantity(o).ToString()),
            CancellableQuantitySortMemberPath, true, null, Avalonia.Media.TextAlignment.Right,
            null, Avalonia.Media.TextAlignment.Right));
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "已成交", 66,
            36,
            o => CreateNumericCellText(IsSummaryRow(o) || o == null ? string.Empty : o.Filled.ToString()),
            "Filled", true, null, Avalonia.Media.TextAlignment.Right,
            null, Avalonia.Media.TextAlignment.Right));
        // Cancelled quantity is taken as Quantity minus Filled for Canceled or PartCanceled orders
        // and is zero otherwise. For example, a part-cancelled order of 10 with 4 filled shows 6.
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "已撤单", 66,
            36,
            o =>
            {
                if (IsSummaryRow(o)) return new FxTextBlock();
                var canceled = o != null &&
                               (o.Status == OrderStatus.PartCanceled || o.Status == OrderStatus.Canceled)
                    ? Math.Max(0, o.Quantity - o.Filled)
                    : 0;
                return CreateNumericCellText(canceled.ToString());
            },
            "Status", true, null, Avalonia.Media.TextAlignment.Right, null, Avalonia.Media.TextAlignment.Right));
        // Displays ConfirmID, or an empty string when it is null.
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "主场号", InlineEditMinWidth,
            52,
            o => CreateNumericCellText(IsSummaryRow(o) ? string.Empty : o?.ConfirmID ?? ""),
            "ConfirmID", true, null, Avalonia.Media.TextAlignment.Right, null, Avalonia.Media.TextAlignment.Right));
        _grid.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
            "投保", 58,
            32,
            o => TradeColumnFactory.PrimaryText(IsSummaryRow(o) || o == null ? string.Empty : o.GetHedgeFlagDisplay()),
            "HedgeFlag", true, null, null, null, Avalonia.Media.TextAlignment.Center));

    }

    /// <summary>
    /// 操作列仅在存在可撤委托时显示。
    /// </summary>
    private void UpdateOperationColumnVisibility()
    {
        if (_operationColumn == null) return;
        // The operation column is visible only while at least one visible real order is open;
        // ApplyFilter calls this after every rebuild.
        _operationColumn.IsVisible = _filteredOrders.Any(o => !IsSummaryRow(o) && (o?.IsOpen() ?? false));
    }

    /// <summary>
    /// Returns an inline editor for open orders and static text otherwise. The editor's callbacks
    /// read the order when they run, so they show the values current at that moment rather than at
    /// creation.
    /// </summary>
    private Control CreateEditableOrderCell(OrderInfo order, bool editPrice)
    {
        if (IsSummaryRow(order))
            return new FxTextBlock();

        // Closed or null orders show the formatted price, or the quantity with 0 for a null order.
        if (order == null || !order.IsOpen())
            return CreateNumericCellText(editPrice ? FormatOrderPrice(order) : (order?.Quantity ?? 0).ToString());

        // The quantity step is 1. The price step comes from the contract, and an unknown or zero
        // price tick falls back to 0.01 here.
        var minTick = editPrice ? GetOrderMinTick(order) : 1m;
        if (minTick <= 0) minTick = editPrice ? 0.01m : 1m;

        var sec = Common.Formatting.TradeSecurityResolver.Resolve(order.Symbol, order.Exchange);
        var allowNegativePrice = order.ProductClass == ProductClass.Arbitrage;

        // The value getter turns NaN, infinite and, for non-arbitrage orders, non-positive prices
        // into 0. Only the price editor gets a limit validator, and the commit callback goes to
        // ApplyOrderCellEditAsync.
        var control = new OrderInlineEditControl(
            _grid,
            editPrice ? OrderInlineEditMode.Price : OrderInlineEditMode.Quantity,
            minTick,
            InlineEditMinWidth,
            () => editPrice
                ? (double.IsNaN(order.Price) || double.IsInfinity(order.Price)
                    ? 0m
                    : order.Price <= 0 && !allowNegativePrice ? 0m : (decimal)order.Price)
                : order.Quantity,
            () => editPrice ? FormatOrderPrice(order) : order.Quantity.ToString(),
            value => FormatInlineCellValue(value, editPrice, sec),
            text => ApplyOrderCellEditAsync(order, editPrice, text),
            () => _grid?.SelectedItem == order,
            editPrice ? value => GetOrderPriceLimitValidationMessage(order, value) : null,
            allowNegativePrice);

        // Starting a new editor closes any other open editor without committing it, so at most one
        // is open at a time.
        control.EditStarted += (_, _) =>
        {
            if (_activeInlineEditControl is not null && _activeInlineEditControl != control)
                _activeInlineEditControl.CloseEditor(false);
            _activeInlineEditControl = control;
        };

        control.EditClosed += (_, _) =>
        {
            if (_activeInlineEditControl == control)
                _activeInlineEditControl = null;
        };

        // Detachment also clears the field, because rows are rebuilt and detached when
        // _filteredOrders is refilled.
        control.DetachedFromVisualTree += (_, _) =>
        {
            if (_activeInlineEditControl == control)
                _activeInlineEditControl = null;
        };

        return control;
    }

    /// <summary>
    /// Quantities are truncated and floored at 1, so 2.7 shows as 2 and 0.4 shows as 1. Prices use
    /// the security's price formatting.
    /// </summary>
    private static string FormatInlineCellValue(decimal v, bool editPrice, Model.Security? sec)
    {
        if (!editPrice)
            return ((int)Math.Max(1m, Math.Truncate(v))).ToString(System.Globalization.CultureInfo.InvariantCulture);

        return Common.Formatting.TradeNumericFormat.Format((double)v,
            Common.Formatting.TradeFieldKind.Price, sec);
    }

    /// <summary>
    /// Gives 0 for a null order. Callers treat a non-positive step as unknown.
    /// </summary>
    private static decimal GetOrderMinTick(OrderInfo order)
        => order == null
            ? 0m
            : TradePriceStepRules.ResolveKnownPriceStep(order.Symbol, order.Exchange);

    /// <summary>
    /// Reads the current upper and lower limit prices from the quote service. Each limit is null
    /// when the quote is missing or the value is not a positive finite number, and a null limit
    /// skips that side of the check.
    /// </summary>
    private static (decimal? UpperLimit, decimal? LowerLimit) ResolveOrderPriceLimits(OrderInfo order)
    {
        if (order == null)
            return (null, null);

        try
        {
            // The service lookup sits inside the try as well, so an exception from it is swallowed
            // the same way as a failing quote read.
            var tradeQuoteService = ServiceLocator.GetService<ITradeQuoteService>();
            if (tradeQuoteService != null &&
                tradeQuoteService.GetQuoteInfo(order.Symbol, order.Exchange, out var quote))
            {
                decimal? upper = IsValidLimitPrice(quote.UpperLimitPx) ? (decimal)quote.UpperLimitPx : null;
                decimal? lower = IsValidLimitPrice(quote.LowerLimitPx) ? (decimal)quote.LowerLimitPx : null;

                return (upper, lower);
            }
        }
        catch
        {
            // 行情服务不可用时不做涨跌停校验。
        }

        return (null, null);
    }

    private static bool IsValidLimitPrice(double price)
        => price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);

    /// <summary>
    /// Looks up the limits at the time of each validation call, so the inline editor always checks
    /// against the latest quote.
    /// </summary>
    private static string GetOrderPriceLimitValidationMessage(OrderInfo order, decimal price)
    {
        var (upper, lower) = ResolveOrderPriceLimits(order);
        return GetPriceLimitValidationMessage(price, upper, lower);
    }

    /// <summary>
    /// Returns null when the price is acceptable. Both bounds are inclusive: with an upper limit of
    /// 5000, 5000 passes and 5001 returns the upper-limit message.
    /// </summary>
    private static string GetPriceLimitValidationMessage(decimal price, decimal? upperLimit, decimal? lowerLimit)
    {
        if (upperLimit != null && price > upperLimit.Value)
            return "价格不能超出涨停价";

        if (lowerLimit != null && price < lowerLimit.Value)
            return "价格不能小于跌停价格";

        return null;
    }

    /// <summary>
    /// Builds the row's operation buttons at fixed widths. Whatever does not fit the panel width is
    /// hidden and offered in a "more" menu instead.
    /// </summary>
    private Control BuildAdaptiveOrderOperationPanel(OrderInfo order)
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = OperationButtonSpacing,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ClipToBounds = true
        };

        // The order here sets display priority: the first entries stay visible when the panel is
        // narrow. Cancel, follow and continuous follow read _grid.SelectedItem rather than this
        // row's order.
        var actions = new List<(string Text, double Width, string Foreground, Func<Task> Run)>
        {
            ("撤单", 30, "Brush.Primary1", CancelSelectedOrderAsync),
            ("改价", 30, "Brush.Yellow1", () => ShowModifyPriceDialog(order)),
            ("排队跟", 42, "Brush.TextPrimary", () => FollowOrderAsync("line")),
            ("对价跟", 42, "Brush.TextPrimary", () => FollowOrderAsync("cpt"))
        };
        // The limit-price follow action is left out for arbitrage orders, matching the context
        // menu.
        if (order.ProductClass != ProductClass.Arbitrage)
        {
            actions.Add(("涨跌停价跟", 66, "Brush.TextPrimary", () => FollowOrderAsync("market")));
        }
        actions.Add(("连续跟进", 54, "Brush.TextPrimary", RunContinuousFollowPriceAsync));

        async Task RunOrderOperationFromOperationColumn(Func<Task> run)
        {
            try
            {
                // The row's order is selected before the action runs, because the shared cancel
                // and follow methods act on the grid's selected item.
                _grid.SelectedItem = order;
                await run();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[OrderList] 委托操作失败：" + ex);
            }
        }

        var operationButtons = new List<Control>(actions.Count);
        foreach (var action in actions)
        {
            var button = GalvaRia.CompositeControl.Trade.Lists.TradeListOperationControlFactory.CreateText(action.Text, GalvaRia.UI.Themes.Brushes[action.Foreground],
                () => RunOrderOperationFromOperationColumn(action.Run));
            SetOrderOpItemWidth(button, action.Width);
            operationButtons.Add(button);
        }

        Border? btnMore = null;
        // The more menu is built each time it is clicked from the buttons hidden at that moment.
        // actions and operationButtons share indexes, so index i names the same action in both.
        btnMore = GalvaRia.CompositeControl.Trade.Lists.TradeListOperationControlFactory.CreateIcon(GalvaRia.UI.IconKeys.CommonEllipsis, () =>
        {
            _operationMenu?.Close();
            var popMenu = new FxContextMenu
            {
                Variant = FxContextMenuVariant.Transparent,
                Placement = PlacementMode.BottomEdgeAlignedLeft
            };

            // An action appears in the menu exactly when its button is currently hidden.
            foreach (var action in actions.Where((_, index) => !operationButtons[index].IsVisible))
            {
                popMenu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(action.Text,
                    () => RunOrderOperationFromOperationColumn(action.Run)));
            }

            _operationMenu = popMenu;
            popMenu.Closed += (_, _) =>
            {
                if (_operationMenu == popMenu)
                    _operationMenu = null;
            };
            popMenu.Open(btnMore);
        });
        SetOrderOpItemWidth(btnMore, OperationMoreButtonWidth);
        // Hidden until UpdateOrderOpVisibility decides that some buttons do not fit.
        btnMore.IsVisible = false;

        foreach (var button in operationButtons)
            panel.Children.Add(button);
        panel.Children.Add(btnMore);

        // Guards against re-entry: changing button visibility can trigger layout and another
        // Bounds change while an update is still running.
        var updating = false;
        void AdjustAdaptiveVisibility()
        {
            if (updating) return;
            updating = true;
            try
            {
                UpdateOrderOpVisibility(panel.Bounds.Width, operationButtons, btnMore);
            }
            finally
            {
                updating = false;
            }
        }

        // Posted at background priority so layout has finished and panel.Bounds has a real width
        // before the first calculation.
        panel.AttachedToVisualTree += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(AdjustAdaptiveVisibility,
                Avalonia.Threading.DispatcherPriority.Background);
        // Recalculates on every bounds change, so resizing the column shows or hides buttons live.
        panel.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty)
                AdjustAdaptiveVisibility();
        };
        return panel;
    }

    private static void UpdateOrderOpVisibility(double width, IReadOnlyList<Control> btns, Control more)
    {
        // Shows the first visibleCount buttons and hides the rest. Visibility is written only when
        // it changes, to avoid extra layout passes.
        var visibleCount = GetOrderOpVisibleCount(width, btns);
        for (var i = 0; i < btns.Count; i++)
        {
            var visible = i < visibleCount;
            if (btns[i].IsVisible != visible) btns[i].IsVisible = visible;
        }

        var needsMore = visibleCount < btns.Count;
        if (more.IsVisible != needsMore) more.IsVisible = needsMore;
    }

    /// <summary>
    /// Finds the largest prefix of buttons that fits, reserving room for the more button whenever
    /// some are hidden. For a non-arbitrage row at width 200: six buttons need 274 and five need
    /// 244, but four need 144 + 6 + 26 = 176, so four are shown.
    /// </summary>
    private static int GetOrderOpVisibleCount(double width, IReadOnlyList<Control> buttons)
    {
        // A zero or negative width, for example before layout, shows no buttons.
        if (width <= 0)
            return 0;
        for (var count = buttons.Count; count > 0; count--)
        {
            var contentWidth = buttons.Take(count).Sum(button => button.Width) + (count - 1) * OperationButtonSpacing;
            // The more button's spacing and width are counted only when at least one button will
            // be hidden.
            if (count < buttons.Count)
                contentWidth += OperationButtonSpacing + OperationMoreButtonWidth;
            if (contentWidth <= width)
                return count;
        }
        return 0;
    }

    /// <summary>
    /// Pins min, max and width to the same value so the Width that GetOrderOpVisibleCount adds up
    /// matches the rendered size.
    /// </summary>
    private static void SetOrderOpItemWidth(Control control, double width)
    {
        control.MinWidth = width;
        control.Width = width;
        control.MaxWidth = width;
    }

    /// <summary>
    /// Modal re-price dialog. Price limits are resolved once when it opens, Confirm stays enabled
    /// only while the price is within them, and the remaining quantity is resubmitted through
    /// OrderFollowLocal.
    /// </summary>
    private async Task ShowModifyPriceDialog(OrderInfo order)
    {
        if (order == null || !order.IsOpen()) return;

        const double priceFontSize = 15.0;
        const double px = 16.0, pyTop = 14.0, pyBottom = 12.0;

        var minTick = GetOrderMinTick(order);
        var allowNegativePrice = order.ProductClass == ProductClass.Arbitrage;
        // Same sanitising as the inline editor: NaN, infinite and non-positive non-arbitrage
        // prices start at 0.
        var currentPrice = double.IsNaN(order.Price) || double.IsInfinity(order.Price)
            ? 0m
            : order.Price <= 0 && !allowNegativePrice ? 0m : (decimal)order.Price;
        // Taken once, so the dialog does not follow limit changes that happen while it is open.
        var priceLimits = ResolveOrderPriceLimits(order);

        var priceField = new PriceInputField(string.Empty, 36, priceFontSize, 20)
        {
            Value = currentPrice,
            MinTick = minTick,
            RoundToTickOnLostFocus = false,
            EnableTypePopup = false,
            AllowNegative = allowNegativePrice,
            PriceValidator = value => GetPriceLimitValidationMessage(value, priceLimits.UpperLimit, priceLimits.LowerLimit)
        };
        priceField.Height = 36;
        priceField.MinWidth = 140;

        var orderSideDesc = order.OrderSide.GetEnumDescription();
        var offsetDesc = order.Offset.GetEnumDescription();
        var orderSideColor = order.OrderSide == OrderSide.Buy ? GalvaRia.UI.Themes.Brushes["Brush.DataRise"] : GalvaRia.UI.Themes.Brushes["Brush.DataFall"];

        // 信息面板
        var infoPanel = new FxStackPanel { Spacing = 6 };
        void AddInfoRow(string label, string val, IBrush fg = null)
        {
            var row = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new FxTextBlock
            {
                Text = label, Foreground = GalvaRia.UI.Themes.Brushes["Brush.TextSecondary"],
                Width = 56, VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(new FxTextBlock
            {
                Text = val, Foreground = fg ?? GalvaRia.UI.Themes.Brushes["Brush.TextPrimary"], VerticalAlignment = VerticalAlignment.Center
            });
            infoPanel.Children.Add(row);
        }

        AddInfoRow("合约：", order.Symbol);
        AddInfoRow("方向：", orderSideDesc + " " + offsetDesc, orderSideColor);
        AddInfoRow("委托量：", $"{order.Quantity} 手");
        // Non-arbitrage orders without a usable price show "--".
        AddInfoRow("当前价：", currentPrice <= 0 && !allowNegativePrice ? "--" : currentPrice.ToString("G"));

        // 价格输入行
        var priceRow = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        priceRow.Children.Add(new FxTextBlock
        {
            Text = "新价格：", Foreground = GalvaRia.UI.Themes.Brushes["Brush.TextSecondary"],
            Width = 56, VerticalAlignment = VerticalAlignment.Center
        });
        priceRow.Children.Add(priceField);

        var priceSection = new FxStackPanel { Spacing = 0 };
        priceSection.Children.Add(priceRow);

        // 底栏（靠右对齐，按钮与上区域之间分隔）
        var btnConfirm = new FxButton { Content = "确认改价", Variant = GalvaRiaButtonVariant.Primary, Size = GalvaRiaControlSize.Medium, Cursor = new Cursor(StandardCursorType.Hand) };
        var btnCancel = new FxButton { Content = "取消", Variant = GalvaRiaButtonVariant.Secondary, Size = GalvaRiaControlSize.Medium, Cursor = new Cursor(StandardCursorType.Hand) };
        var btnRow = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        btnRow.Children.Add(btnConfirm);
        btnRow.Children.Add(btnCancel);

        var box = new FxStackPanel { Spacing = 0 };
        box.Margin = new Thickness(px, pyTop, px, pyBottom);
        box.MinWidth = 260;
        box.Children.Add(infoPanel);
        box.Children.Add(priceSection);
        box.Children.Add(btnRow);

        var win = new GalvaRiaWindow($"改价 — {order.Symbol}", box, width: 292, height: 238, showInTaskbar: false,
            closeMode: GalvaRiaWindowCloseMode.Hide)
        {
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            TitleAlignment = GalvaRiaWindowTitleAlignment.Center,
            TitleBarBottomBorderThickness = 0,
            ShowMinimizeButton = false,
            ShowMaximizeButton = false,
            ShowCloseButton = true,
            ShowInTaskbar = false,
            CanResize = false
        };
        win.SetWindowBackgroundKey("Brush.SurfaceTertiary");
        // The tracker is tied to the window and disposed when the window closes.
        var actionTracker = TradeControlActionTracker.Attach(win, "委托列表");
        win.Closed += (_, _) => actionTracker.Dispose();

        btnCancel.Click += (_, _) => win.Close();

        // Set just before submission, so a second trigger, such as Enter followed by a click,
        // returns early.
        var confirmed = false;
        var acctTag2 = CurrentAccount?.AccountID;

        // Validates, closes the window and submits. It is started fire-and-forget from the button
        // and from Enter, and its own catch reports every failure.
        async Task DoConfirm()
        {
            try
            {
                // 防止重复提交：按钮状态之外再检查一次。
                if (confirmed) return;
                // Re-checks the price limits in case the button was triggered through the keyboard
                // while it was disabled.
                if (!UpdateConfirmState()) return;

                // Without a known tick size the price cannot be aligned, so the change is refused
                // with a toast instead of being sent.
                if (!TradePriceStepRules.CanCheckTickAlignment(minTick))
                {
                    LogHelper.Trade.LogWarn($"[OrderListWidget] 最小变动价位未知，拒绝改价：{order.Symbol} {order.Exchange}");
                    TradeOperationHelper.ShowErrorToast("改价失败", "合约最小变动价位未就绪，暂不能提交，请稍后重试", acctTag2);
                    return;
                }

                // If the price is not on a tick boundary the dialog stays open so the user can
                // correct it.
                if (!priceField.ValidateTickAlignment())
                    return;

                confirmed = true;
                var newPrice = priceField.Value;
                // The window closes before the await, so the dialog does not stay open while the
                // submission is in flight.
                win.Close();

                // A non-positive price on a non-arbitrage order ends here without submitting
                // anything.
                if (newPrice > 0 || allowNegativePrice)
                {
                    TradeCbas.ReportOrderModifySubmitted(true);
                    // Looks up the latest copy by row key, because fills may have come in while
                    // the dialog was open; the original order is used if it is no longer listed.
                    var currentOrder = _allOrders.FirstOrDefault(current => GetOrderRowKey(current) == GetOrderRowKey(order)) ?? order;
                    // Only the unfilled remainder is resubmitted. An order with 10 lots and 7
                    // filled is re-priced for 3.
                    var remainingQty = GetCancellableQuantity(currentOrder);
                    if (remainingQty <= 0)
                    {
                        TradeOperationHelper.ShowErrorToast("改价失败", "委托已无未成交数量", acctTag2);
                        return;
                    }

                    var modifyResult = await Trade.OrderService.OrderFollowLocal(order, OrderType.Limit, "改单", (double)newPrice, volumn: remainingQty);
                    if (modifyResult.IsError)
                        TradeOperationHelper.ShowErrorToast("改价失败", modifyResult.ErrorMsg, acctTag2);
                    else
                        TradeOperationHelper.ShowSuccessToast("改单已提交", $"{order.Symbol},价{newPrice:G},量{remainingQty}", acctTag2);
                }
            }
            catch (Exception ex)
            {
                TradeOperationHelper.HandleTradeError("改价", ex, acctTag2);
            }
        }

        // The discard keeps the event handler synchronous; DoConfirm catches its own exceptions.
        btnConfirm.Click += (_, _) => _ = DoConfirm();

        priceField.ValueChanged += _ => UpdateConfirmState();
        // Sets the initial Confirm state before the dialog is shown.
        UpdateConfirmState();

        // Enter confirms and Escape closes, but only while focus is inside the price field.
        priceField.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                _ = DoConfirm();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                win.Close();
                e.Handled = true;
            }
        };

        // Declared after its first use, which C# allows for local functions. It enables Confirm
        // only when the limit check returns no message.
        bool UpdateConfirmState()
        {
            var error = GetPriceLimitValidationMessage(priceField.Value, priceLimits.UpperLimit, priceLimits.LowerLimit);
            var enabled = error == null;
            btnConfirm.IsEnabled = enabled;
            btnConfirm.Cursor = new Cursor(enabled ? StandardCursorType.Hand : StandardCursorType.Arrow);
            return enabled;
        }

        // Shown modally when the widget has an owner window, otherwise as a modeless window.
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            await win.ShowDialog(owner);
        }
        else
        {
            win.Show();
        }
    }

    /// <summary>
    /// Commits an inline edit. A price edit resends the cancellable remainder at the new price, and
    /// a quantity edit resends the new quantity at the current price; both go through
    /// OrderFollowLocal.
    /// </summary>
    private async Task ApplyOrderCellEditAsync(OrderInfo order, bool editPrice, string text)
    {
        if (CurrentAccount == null || order == null || !order.IsOpen())
            return;

        // Starts from the current values, so each edit path changes only one of price and
        // quantity.
        var nextPrice = order.Price;
        var nextQty = GetCancellableQuantity(order);
        if (editPrice)
        {
            var allowNegativePrice = order.ProductClass == ProductClass.Arbitrage;
            // The text is parsed with double.TryParse under the current culture. Non-positive
            // prices are rejected for non-arbitrage orders.
            if (!double.TryParse(text, out nextPrice) || nextPrice <= 0 && !allowNegativePrice)
                return;

            // A change smaller than 1e-6 counts as unchanged and sends nothing.
            if (Math.Abs(nextPrice - order.Price) < 1e-6)
                return;
        }
        else
        {
            // The new quantity is compared with the order's total Quantity, not with its remaining
            // quantity.
            if (!int.TryParse(text, out nextQty) || nextQty <= 0)
                return;

            if (nextQty == order.Quantity)
                return;
        }

        // Catches the price path, where the remaining quantity may already be 0 because everything
        // was filled.
        if (nextQty <= 0)
            return;

        var acctTag = CurrentAccount?.AccountID;

        // Only price edits are checked against the tick size and the limits; quantity edits skip
        // both checks.
        if (editPrice)
        {
            if (!TradePriceStepRules.CanCheckTickAlignment(GetOrderMinTick(order)))
            {
                LogHelper.Trade.LogWarn($"[OrderListWidget] 最小变动价位未知，拒绝行内改价：{order.Symbol} {order.Exchange}");
                TradeOperationHelper.ShowErrorToast("改单失败", "合约最小变动价位未就绪，暂不能提交，请稍后重试", acctTag);
                return;
            }

            var priceLimitError = GetOrderPriceLimitValidationMessage(order, (decimal)nextPrice);
            if (priceLimitError != null)
            {
                TradeOperationHelper.ShowErrorToast("改单失败", priceLimitError, acctTag);
                return;
            }
        }

        // Reported before the optional confirmation, so a submission is recorded even if the user
        // then declines.
        TradeCbas.ReportOrderModifySubmitted(editPrice);

        // When quick-modify confirmation is on, the user must confirm first. Without an owner
        // window to host the dialog, the edit is dropped.
        if (ConfigAccessor.GetProperty((TradeSettingsConfig settings) => settings.General.QuickModifyConfirm))
        {
            var owner = TopLevel.GetTopLevel(this) as Window;
            if (owner == null)
                return;

            var sideText = order.OrderSide == OrderSide.Buy ? "买" : "卖";
            var sec = Common.Formatting.TradeSecurityResolver.Resolve(order.Symbol, order.Exchange);
            var previewPriceText = editPrice
                ? Common.Formatting.TradeNumericFormat.Format(nextPrice,
                    Common.Formatting.TradeFieldKind.Price, sec)
                : Common.Formatting.TradeNumericFormat.Format(order.Price,
                    Common.Formatting.TradeFieldKind.Price, sec);

            var (confirmed, doNotShowAgain) = await ThreeKeyOrderWidget.OrderConfirmDialog.ShowEntrustAsync(
                owner,
                order.Symbol,
                sideText,
                order.Offset.GetEnumDescription(),
                previewPriceText,
                nextQty,
                "确认要发出改价后的委托吗？");
            if (!confirmed)
                return;

            // Ticking "do not show again" turns the setting off for future edits.
            if (doNotShowAgain)
                DisableQuickModifyConfirmSetting();
        }

        try
        {
            var modifyResult = await Trade.OrderService.OrderFollowLocal(order, OrderType.Limit, "改单", nextPrice, volumn: nextQty);
            if (modifyResult.IsError)
                TradeOperationHelper.ShowErrorToast("改单失败", modifyResult.ErrorMsg, acctTag);
            else
                TradeOperationHelper.ShowSuccessToast("改单已提交", $"{order.Symbol},价{nextPrice:G},量{nextQty}", acctTag);
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("改单", ex, acctTag);
        }
    }

    private static void DisableQuickModifyConfirmSetting()
    {
        ConfigAccessor.SetProperty((TradeSettingsConfig settings) => settings.General.QuickModifyConfirm, false);
    }

    /// <summary>
    /// Rebuilds _filteredOrders from _allOrders using account visibility, the status filter and the
    /// product filter, sorts the result, and then refreshes the button text, the operation column
    /// and the header arrows.
    /// </summary>
    private void ApplyFilter()
    {
        // Any open inline editor is closed without committing, because its row is about to be
        // replaced.
        _activeInlineEditControl?.CloseEditor(false);

        var list = new List<OrderInfo>();
        foreach (var o in _allOrders)
        {
            // Products hidden for the current account are dropped before either filter is applied.
            if (!TradeProductFeatures.IsVisible(o.ProductClass, CurrentAccount))
                continue;
            var matchesStatus = MatchStatusFilter(o, _currentStatusFilter);
            var matchesProduct = _currentProductFilter == ProductClass.All || o.ProductClass == _currentProductFilter;

            if (matchesStatus && matchesProduct)
                list.Add(o);
        }

        // The filtered list is sorted before the collection is cleared, so the grid is refilled
        // once, already in order.
        var displayList = SortOrders(list).ToList();

        _filteredOrders.Clear();
        foreach (var item in displayList)
            _filteredOrders.Add(item);

        UpdateOrderFilterButtonText();
        UpdateOperationColumnVisibility();

        // 筛选后刷新表头排序状态
        ColumnStateManager.RequestRefreshSortVisuals(_grid);
    }

    /// <summary>
    /// Maps an incoming contract to a product class and asks the linkage rules whether the filter
    /// should change. It republishes only when the filter actually changes.
    /// </summary>
    private void SyncProductFilterFromContract(ServiceBase.Instruments.Code_F code)
    {
        var productClass = TradeProductFilterLinkage.ResolveProductClass(
            code,
            QuerySupport.ContractInfosFromQuotes);
        var adjustedFilter = TradeProductFilterLinkage.ResolveLinkedFilter(
            _currentProductFilter,
            productClass,
            CurrentAccount);
        if (adjustedFilter == _currentProductFilter)
            return;

        ApplyProductFilter(adjustedFilter, publishLinkage: true);
    }

    protected override void OnProductFilterChanged(ProductClass productFilter)
    {
        // The open popup's chips would be out of date, so it is closed. The change is not
        // published back, which would cause a loop.
        _filterMenuPopup?.Close();
        ApplyProductFilter(productFilter, publishLinkage: false);
    }

    /// <summary>
    /// Shared by both linkage directions. publishLinkage decides whether the trade context hears
    /// about the change.
    /// </summary>
    private void ApplyProductFilter(ProductClass productFilter, bool publishLinkage)
    {
        _currentProductFilter = productFilter;
        SaveRuntimeFilterState();
        ApplyFilter();
        UpdateOrderFilterButtonText();

        if (publishLinkage)
            TradeContext?.SetProductFilter(productFilter, this, false);
    }

    /// <summary>
    /// Publishes the first visible real order's contract. If there is none, it publishes the first
    /// contract that the linkage rules pick for the current product filter; a null or bad contract
    /// is skipped.
    /// </summary>
    private void PublishFirstContractForCurrentFilter()
    {
        if (TradeContext == null)
            return;

        var firstOrder = _filteredOrders.FirstOrDefault(order => !IsSummaryRow(order));
        var contract = firstOrder != null
            ? new Code_F(firstOrder.Symbol, firstOrder.Exchange)
            : TradeProductFilterLinkage.ResolveFirstContract(
                _currentProductFilter,
                QuerySupport.ContractInfosFromQuotes,
                CurrentAccount);
        if (contract != null && !contract.IsBad)
            TradeContext.CurrentContract = contract;
    }

    /// <summary>
    /// With no sort column, orders are sorted by night-adjusted time, descending. Otherwise the
    /// column key decides, with the row key as an ordinal tie-breaker, so equal keys keep a stable
    /// order across rebuilds.
    /// </summary>
    private IEnumerable<OrderInfo> SortOrders(IEnumerable<OrderInfo> orders)
    {
        if (_currentSortColumn == null || string.IsNullOrEmpty(_currentSortColumn.SortMemberPath))
        {
            return orders.OrderByDescending(order => GetOrderTimeSortKey(order));
        }

        if (_currentSortDirection == ListSortDirection.Ascending)
        {
            return orders
                .OrderBy(order => GetOrderSortKey(order, _currentSortColumn), TradeWidgetBase.TradeSortComparer)
                .ThenBy(GetOrderRowKey, StringComparer.Ordinal);
        }

        return orders
            .OrderByDescending(order => GetOrderSortKey(order, _currentSortColumn), TradeWidgetBase.TradeSortComparer)
            .ThenBy(GetOrderRowKey, StringComparer.Ordinal);
    }

    /// <summary>
    /// Same ordering as SortOrders but applied to the visible rows in place. Summary rows are
    /// dropped during the reorder.
    /// </summary>
    private void ResortFilteredOrders(DataGridColumn sortColumn, bool ascending)
    {
        if (sortColumn == null || string.IsNullOrEmpty(sortColumn.SortMemberPath)) return;

        var ordered = ascending
            ? _filteredOrders
                .Where(o => !IsSummaryRow(o))
                .OrderBy(order => GetOrderSortKey(order, sortColumn), TradeWidgetBase.TradeSortComparer)
                .ThenBy(GetOrderRowKey, StringComparer.Ordinal)
                .ToList()
            : _filteredOrders
                .Where(o => !IsSummaryRow(o))
                .OrderByDescending(order => GetOrderSortKey(order, sortColumn), TradeWidgetBase.TradeSortComparer)
                .ThenBy(GetOrderRowKey, StringComparer.Ordinal)
                .ToList();

        _filteredOrders.Clear();
        foreach (var o in ordered) _filteredOrders.Add(o);
    }

    /// <summary>
    /// A 21:05 order becomes -2:55 and a 14:00 order stays 14:00. In the default descending sort,
    /// day-session orders therefore come first and the previous night session last. Exactly 20:00
    /// is not shifted, and a null order counts as midnight.
    /// </summary>
    private static TimeSpan GetOrderTimeSortKey(OrderInfo? order)
    {
        var timeOfDay = order?.OrderTime.TimeOfDay ?? TimeSpan.Zero;
        return timeOfDay > NightSessionThreshold
            ? timeOfDay - TimeSpan.FromHours(24)
            : timeOfDay;
    }

    /// <summary>
    /// Two sort paths get their own keys; every other path goes to the shared trade sort-key
    /// lookup.
    /// </summary>
    private static object? GetOrderSortKey(OrderInfo? order, DataGridColumn? sortColumn)
    {
        if (string.Equals(sortColumn?.SortMemberPath, CancellableQuantitySortMemberPath, StringComparison.Ordinal))
            return GetCancellableQuantity(order);

        if (string.Equals(sortColumn?.SortMemberPath, "OrderTime", StringComparison.Ordinal))
            return GetOrderTimeSortKey(order);

        return TradeWidgetBase.GetTradeSortKey(order, sortColumn);
    }

    // ── 双击撤单 ──────────────────────────────────────────────────────────────

    private static string s_runtimeStatusFilter = CancellableStatusFilterKey;

    /// <summary>
    /// Double-clicking an open order cancels it, with a confirmation first if that setting is on.
    /// Double-clicks inside inline editors are ignored, and double-clicking a summary row clears
    /// the selection.
    /// </summary>
    private async void OnGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_grid?.SelectedItem is OrderInfo sel0 && IsSummaryRow(sel0))
        {
            _grid.SelectedItem = null;
            e.Handled = true;
            return;
        }

        if (e.Source is Visual source)
        {
            // Walks up from the tap source to the grid. Any price or quantity field, or any
            // element with the inline-edit host class, means the double-click belongs to an
            // editor.
            for (var visual = source; visual != null && visual != _grid; visual = visual.GetVisualParent())
            {
                if (visual is PriceInputField || visual is QtyInputField ||
                    visual is StyledElement s && s.Classes.Contains("order-inline-edit-host"))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        var selectedItem = _grid?.SelectedItem;
        var selected = selectedItem as OrderInfo;
        if (selected == null || IsSummaryRow(selected)) return;
        // Closed orders cannot be cancelled, so double-clicking them does nothing.
        if (!selected.IsOpen()) return;
        if (CurrentAccount == null) return;

        var acctTag = CurrentAccount?.AccountID;
        TradeCbas.ReportOrderListOperation("双击撤单");
        try
        {
            if (ConfigAccessor.GetProperty((TradeSettingsConfig settings) => settings.General.ConfirmDoubleClickOrderActions))
            {
                var owner = TopLevel.GetTopLevel(this) as Window;
                // Without an owner window for the confirmation dialog, the cancel is not sent.
                if (owner == null) return;

                var actionText = $"{selected.OrderSide.GetEnumDescription()}{selected.Offset.GetEnumDescription()}";
                var confirmed = await ThreeKeyOrderWidget.OrderConfirmDialog.ShowCancelOrderAsync(owner, selected.Symbol, actionText);
                if (!confirmed) return;
            }

            // Runs after any confirmation; its errors are reported through HandleTradeError.
            await SubmitCancelOrderAsync(selected, acctTag);
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("撤单", ex, acctTag);
        }

        e.Handled = true;
    }

    // ── 撤单 ──────────────────────────────────────────────────────────────────

    private async Task CancelSelectedOrderAsync()
    {
        // Acts on the grid's selected item, which is why the operation-column buttons select their
        // row before calling this.
        if (_grid.SelectedItem is not OrderInfo order || IsSummaryRow(order) || !order.IsOpen() || CurrentAccount == null)
            return;

        var acctTag = CurrentAccount?.AccountID;
        TradeCbas.ReportOrderListOperation("撤单");
        try
        {
            await SubmitCancelOrderAsync(order, acctTag);
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("撤单", ex, acctTag);
        }
    }

    /// <summary>
    /// Cancels every visible open order in _allOrders that matches the product filter. The status
    /// filter is not applied, so open orders hidden by the status filter are cancelled too.
    /// </summary>
    private async Task CancelAllOrdersAsync()
    {
        if (CurrentAccount == null)
            return;

        var acctTag = CurrentAccount?.AccountID;
        TradeCbas.ReportOrderListOperation("撤销所有挂单");
        try
        {
            var openOrders = _allOrders
                .Where(o => TradeProductFeatures.IsVisible(o.ProductClass, CurrentAccount) &&
                    (_currentProductFilter == ProductClass.All || o.ProductClass == _currentProductFilter) && o.IsOpen())
                .ToList();

            // With nothing to cancel, no request is sent and no toast is shown.
            if (openOrders.Count == 0) return;

            var result = await Trade.CancelOrderService.CancelAllAsync(openOrders);
            if (result == null || result.IsError)
                TradeOperationHelper.ShowErrorToast("批量撤单失败", FormatCancelError(result), acctTag);
            else
                TradeOperationHelper.ShowSuccessToast("批量撤单已提交", $"共 {openOrders.Count} 笔委托", acctTag);
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("批量撤单", ex, acctTag);
        }
    }

    private async Task SubmitCancelOrderAsync(OrderInfo order, string? acctTag)
    {
        // CurrentAccount is read again after the caller's checks and any confirmation await, so a
        // logout in between produces an error toast instead of a request.
        var account = CurrentAccount;
        if (account == null)
        {
            TradeOperationHelper.ShowErrorToast("撤单失败", "原因：账户已退出或未登录", acctTag);
            return;
        }

        // The cancel request carries only OrderID, Exchange and Symbol.
        var result = await TradeCallerService.CancelOrder(account, new CancelOrderArg
        {
            OrderID = order.OrderID,
            Exchange = order.Exchange,
            Symbol = order.Symbol
        });

        if (result == null || result.IsError)
            TradeOperationHelper.ShowErrorToast("撤单失败", FormatCancelError(result), acctTag);
        else
            TradeOperationHelper.ShowSuccessToast("撤单已提交", $"{order.Symbol},{order.OrderSide.GetEnumDescription()},{order.Quantity}手", acctTag);
    }

    /// <summary>
    /// A null result or a blank error message gets a generic reason so the toast is never empty.
    /// </summary>
    private static string FormatCancelError(ResultInfo? result)
    {
        return string.IsNullOrWhiteSpace(result?.ErrorMsg)
            ? "原因：柜台拒绝撤单或未返回明确原因"
            : "原因：" + result.ErrorMsg;
    }

    // ── 跟进操作 ──────────────────────────────────────────────────────────────

    private async Task FollowOrderAsync(string type)
    {
        // Follow means cancel, wait for confirmation, then resubmit the unfilled remainder at a
        // price taken from the quote for the chosen type. Both the account context and the order's
        // state are checked again between steps.
        if (_grid.SelectedItem is not OrderInfo order || IsSummaryRow(order) || !order.IsOpen()) return;
        if (CurrentAccount == null) return;
        if (OrderInfoArbitrageExtension.IsMixedOffsetArbitrage(order))
        {
            TradeOperationHelper.ShowErrorToast("跟进失败", "两腿开平方向不一致的套利委托不支持跟单，只能撤单", CurrentAccount?.AccountID);
            return;
        }

        // The account is captured once; every later step sends to this account even if
        // CurrentAccount changes.
        var followAccount = CurrentAccount;
        var acctTag = followAccount.AccountID;
        var followVersion = Volatile.Read(ref _followOperationVersion);
        var orderKey = GetOrderRowKey(order);
        // The context is current only while the widget is not disposed, no account switch has
        // bumped the version, and the active account is still the captured one.
        bool IsCurrentFollowContext() =>
            !Volatile.Read(ref _followOperationDisposed) &&
            followVersion == Volatile.Read(ref _followOperationVersion) &&
            string.Equals(CurrentAccount?.GetUniqueAccountID(), followAccount.GetUniqueAccountID(), StringComparison.Ordinal);
        // Also requires the order to belong to the captured account and to appear as open in
        // _allOrders under the same row key.
        bool IsCurrentOpenOrder() => IsCurrentFollowContext() &&
            string.Equals(order.BrokerAccount?.GetUniqueAccountID(), followAccount.GetUniqueAccountID(), StringComparison.Ordinal) &&
            _allOrders.Any(current => current.IsOpen() && GetOrderRowKey(current) == orderKey);

        // Refuses up front if the order closed or the account changed between the menu click and
        // this point.
        if (!IsCurrentOpenOrder())
        {
            TradeOperationHelper.ShowErrorToast("跟进已取消", "账户或委托状态已变化，请重新确认后提交", acctTag);
            return;
        }

        TradeCbas.ReportOrderListOperation(GetFollowOperationLabel(type));

        try
        {
            var tradeCallerService = ServiceLocator.TryGetService<ITradeCallerService>();
            if (tradeCallerService == null)
            {
                TradeOperationHelper.ShowErrorToast("跟进失败", "交易服务未就绪", acctTag);
                return;
            }

            // 1. 先撤单（等待新的撤单回调）
            var cancelResult = await Trade.CancelOrderService.CancelAndAwaitAsync(followAccount, order);

            // A missing result or an "outcome unknown" message is handled separately from a plain
            // error. In neither case is anything resubmitted, to avoid a duplicate order.
            var cancelNotConfirmed = cancelResult == null || IsUnknownFollowOutcome(cancelResult.ErrorMsg);
            if (cancelNotConfirmed || cancelResult.IsError)
            {
                LogHelper.Trade.LogWarn($"FollowOrder({type}): 撤单失败 {order.OrderID}");
                var cancelMsg = cancelNotConfirmed
                    ? "撤单结果未知，请以委托和成交回报为准，勿重复提交"
                    : "撤单失败：" + cancelResult.ErrorMsg;
                TradeOperationHelper.ShowErrorToast(
                    cancelNotConfirmed ? "跟进结果未知" : "跟进失败",
                    cancelMsg,
                    acctTag);
                return;
            }

            // Checked again after the cancel await, because an account switch may have happened
            // while waiting.
            if (!IsCurrentFollowContext())
            {
                ShowFollowContextChanged(acctTag);
                return;
            }

            // 2. 计算剩余数量（需求：已成交数量不再补单）
            var latestOrder = _allOrders.FirstOrDefault(current => GetOrderRowKey(current) == orderKey) ?? order;
            // Uses the latest copy so lots filled before the cancel are not resubmitted. With
            // nothing left, it returns without a toast.
            var remainQty = Math.Max(0, latestOrder.Quantity - latestOrder.Filled);
            if (remainQty <= 0) return;

            // 3. 获取盘口行情价
            var requestedOrderType = type switch
            {
                "cpt" => OrderType.CounterParty,
                "line" => OrderType.LineUp,
                "over" => OrderType.OverPrice,
                "market" => OrderType.Market,
                _ => OrderType.Limit
            };
            // The requested type selects the quote to read; the submitted type may differ, see
            // ResolveFollowSubmitOrderType.
            var submitOrderType = ResolveFollowSubmitOrderType(requestedOrderType);
            var newPrice = order.Price;
            var quoteService = ServiceLocator.TryGetService<ITradeQuoteService>();
            // Price chain: the quote for the requested type first. For queue follow, best bid for
            // buys or best ask for sells, then the last price. If none is valid, the original
            // order price stays.
            if (quoteService != null &&
                quoteService.GetOrderQuote(order.Symbol, order.Exchange, requestedOrderType, order.OrderSide, out var quotePrice) &&
                IsValidOrderPrice(order, quotePrice))
            {
                newPrice = quotePrice;
            }
            else if (requestedOrderType == OrderType.LineUp && quoteService != null &&
                     quoteService.GetQuoteInfo(order.Symbol, order.Exchange, out var quote))
            {
                // 排队价取不到时：买取买一价、卖取卖一价，仍无效则取最新价
                newPrice = order.OrderSide == OrderSide.Buy ? quote.BidPrice1 : quote.AskPrice1;
                if (!IsValidOrderPrice(order, newPrice))
                    newPrice = quote.LastPrice;
            }

            // A still-invalid price stops the follow after the cancel has already gone through,
            // and an error toast reports it.
            if (!IsValidOrderPrice(order, newPrice))
            {
                TradeOperationHelper.ShowErrorToast("跟进失败", $"行情获取失败：{order.Symbol}", acctTag);
                return;
            }

            // 4. 构建补单请求，复用原单的开平方向
            var arg = new SendOrderArg
            {
                Symbol = order.Symbol,
                Exchange = order.Exchange,
                OrderSide = order.OrderSide,
                Offset = order.Offset,
                LegSecondOffset = order.LegSecondOffset,
                Price = newPrice,
                Quantity = remainQty,
                OrderType = submitOrderType,
                HedgeFlag = order.HedgeFlag,
                LegSecondHedgeFlag = order.LegSecondHedgeFlag
            };

            // Checked one last time right before sending. The resubmission reuses the original
            // side, offsets and hedge flags, including those of the second leg.
            if (!IsCurrentFollowContext())
            {
                ShowFollowContextChanged(acctTag);
                return;
            }

            var resultInfo = await tradeCallerService.SendOrder(followAccount, arg);
            // An uncertain result warns the user not to resubmit, as it does for the cancel step.
            var submitNotConfirmed = resultInfo == null || IsUnknownFollowOutcome(resultInfo.ErrorMsg);
            if (submitNotConfirmed || resultInfo.IsError)
                TradeOperationHelper.ShowErrorToast(
                    submitNotConfirmed ? "跟进结果未知" : "跟进失败",
                    submitNotConfirmed ? "补单结果未知，请以委托和成交回报为准，勿重复提交" : resultInfo.ErrorMsg,
                    acctTag);
            else
            {
                var followLabel = type switch
                {
                    "cpt" => "对价",
                    "line" => "排队",
                    "over" => "超价",
                    "market" => "涨跌停价",
                    _ => type
                };
                TradeOperationHelper.ShowSuccessToast($"{followLabel}跟进已提交", $"{order.Symbol},{remainQty}手,新价{newPrice:G}", acctTag);
            }
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("追单", ex, acctTag);
        }
    }

    /// <summary>
    /// Treats two exact messages, or any message containing the "result unknown" marker, as an
    /// outcome that is not confirmed.
    /// </summary>
    private static bool IsUnknownFollowOutcome(string? message)
        => string.Equals(message, "撤单等待失败", StringComparison.Ordinal)
            || string.Equals(message, "撤单失败，等待撤单结果超时", StringComparison.Ordinal)
            || message?.Contains("结果未知", StringComparison.Ordinal) == true;

    private static void ShowFollowContextChanged(string? accountTag)
    {
        TradeOperationHelper.ShowErrorToast("跟进已取消", "账户已变化，请先核对已发出的撤单回报，勿重复提交", accountTag);
    }

    /// <summary>
    /// Label used for operation reporting. Unknown types fall back to the generic follow label.
    /// </summary>
    private static string GetFollowOperationLabel(string type)
    {
        return type switch
        {
            "cpt" => "对价跟进",
            "line" => "排队跟进",
            "over" => "超价跟进",
            "market" => "涨跌停价跟进",
            _ => "跟进"
        };
    }

    /// <summary>
    /// Market, CounterParty and OverPrice map to Limit. LineUp and Limit pass through unchanged.
    /// </summary>
    private static OrderType ResolveFollowSubmitOrderType(OrderType requestedOrderType)
    {
        // 市价、对价、超价跟进以普通限价补单。
        var followableOrderType = requestedOrderType is OrderType.Market
            or OrderType.CounterParty
            or OrderType.OverPrice;
        return followableOrderType
            ? OrderType.Limit
            : requestedOrderType;
    }

    // ── 连续追价 ──────────────────────────────────────────────────────────────

    private async Task RunContinuousFollowPriceAsync()
    {
        // Starts a continuous follow loop for the selected open order through
        // ContinuousFollowPriceRunner. The static key set allows only one loop per order at a
        // time.
        if (_grid.SelectedItem is not OrderInfo order || IsSummaryRow(order) || !order.IsOpen() || CurrentAccount == null)
            return;

        if (OrderInfoArbitrageExtension.IsMixedOffsetArbitrage(order))
        {
            TradeOperationHelper.ShowErrorToast("连续追价未启动", "两腿开平方向不一致的套利委托不支持跟单，只能撤单", CurrentAccount?.AccountID);
            return;
        }

        var account = CurrentAccount;
        // After Dispose the field is null, so a pre-cancelled token is used and the runner stops
        // immediately.
        var cancellationToken = _continuousFollowCancellation?.Token ?? new CancellationToken(true);
        var accountTag = account.AccountID;
        // The fields are joined with the U+001F separator character, so different company,
        // counter, account and order values do not run together into the same key.
        var activeKey = $"{account.CompanyID}\u001F{account.CounterID}\u001F{accountTag}\u001F{order.OrderID}";
        // TryAdd fails when another widget or an earlier call already runs a loop for this order.
        if (!s_activeContinuousFollowOrders.TryAdd(activeKey, 0))
        {
            TradeOperationHelper.ShowErrorToast("连续追价未启动", "该委托正在连续追价", accountTag);
            return;
        }
        TradeCbas.ReportOrderListOperation("连续跟进");
        try
        {
            var tradeCallerService = ServiceLocator.TryGetService<ITradeCallerService>();
            var quoteService = ServiceLocator.TryGetService<ITradeQuoteService>();
            // Both services are required. When either is missing, the loop does not start and the
            // finally block still releases the key.
            if (tradeCallerService == null || quoteService == null)
            {
                TradeOperationHelper.ShowErrorToast("连续追价失败", "交易或行情服务未就绪", accountTag);
                return;
            }

            var sourceSettings = ConfigAccessor.Get<TradeSettingsConfig>().FollowPrice;
            // Settings are snapshotted from config once, so changes made during a run do not
            // affect it.
            var settings = ContinuousFollowPriceSettings.From(sourceSettings);
            var runner = new ContinuousFollowPriceRunner(new OrderListContinuousFollowPriceGateway(
                Trade,
                tradeCallerService,
                quoteService));
            // The gateway passes the trade, order and quote services to the runner. Cancelling the
            // token stops the loop.
            var result = await runner.RunAsync(account, order, settings, cancellationToken);
            ShowContinuousFollowPriceResult(order, accountTag, settings, result);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            LogHelper.Trade.LogInfo("[ContinuousFollowPrice] Widget disposed; follow loop stopped.");
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("连续追价", ex, accountTag);
        }
        finally
        {
            // Removing the key in finally releases the order on success, failure and cancellation
            // alike.
            s_activeContinuousFollowOrders.TryRemove(activeKey, out _);
        }
    }

    /// <summary>
    /// Success toasts cover Submitted and Filled. Stopped and every other outcome use an error
    /// toast titled either "stopped" or "failed".
    /// </summary>
    private static void ShowContinuousFollowPriceResult(
        OrderInfo order,
        string accountTag,
        ContinuousFollowPriceSettings settings,
        ContinuousFollowPriceResult result)
    {
        if (result.Outcome == ContinuousFollowPriceOutcome.Submitted)
        {
            var modeText = settings.UseMarketPrice ? "市价" : "阶梯";
            var sec = Common.Formatting.TradeSecurityResolver.Resolve(order.Symbol, order.Exchange);
            // A NaN result price is left out of the message instead of being printed.
            var priceText = double.IsNaN(result.Price)
                ? string.Empty
                : ",价格" + Common.Formatting.TradeNumericFormat.Format(result.Price,
                    Common.Formatting.TradeFieldKind.Price, sec);
            TradeOperationHelper.ShowSuccessToast(
                $"{modeText}追价已提交",
                $"{order.Symbol},{result.Quantity}手{priceText}",
                accountTag);
        }
        else if (result.Outcome == ContinuousFollowPriceOutcome.Filled)
        {
            // When no quantity is reported, the runner's message is shown instead.
            var filledText = result.Quantity > 0
                ? $"{order.Symbol},{result.Quantity}手追价委托已成交"
                : result.Message;
            TradeOperationHelper.ShowSuccessToast("连续追价已结束", filledText, accountTag);
        }
        else
        {
            TradeOperationHelper.ShowErrorToast(
                result.Outcome == ContinuousFollowPriceOutcome.Stopped ? "连续追价已停止" : "连续追价失败",
                result.Message,
                accountTag);
        }
    }

    public override void Dispose()
    {
        // Set first, so in-flight follows see the disposal at their next context check.
        Volatile.Write(ref _followOperationDisposed, true);
        // Interlocked.Exchange means only one caller gets the source to cancel and dispose, and
        // later reads find null.
        var old = Interlocked.Exchange(ref _continuousFollowCancellation, null);
        old?.Cancel();
        old?.Dispose();
        base.Dispose();
    }

    // ── Subscribe / Refresh ───────────────────────────────────────────────────

    protected override async Task OnAccountSwitchedAsync(BrokerAccount account)
    {
        // Bumping the version invalidates any follow captured under the previous account before
        // the list is reloaded.
        Interlocked.Increment(ref _followOperationVersion);
        // A null account means logout. Both collections are cleared on the UI thread.
        if (account == null)
        {
            // 账户被清除（退出登录）→ 立即清空列表
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _allOrders.Clear();
                _filteredOrders.Clear();
            });
            return;
        }

        // Loads the data center's snapshot for the new account and rebuilds the list on the UI
        // thread.
        var orders = Trade.OrderDataCenter.Get(account);
        await Dispatcher.UIThread.InvokeAsync(() => Refresh(orders));
    }

    protected override void SubscribeToDataEvents()
    {
        // OnOrderChanged receives every account's changes and filters for the current one itself.
        Trade.OrderDataCenter.OrderDataChanged += OnOrderChanged;
    }

    protected override void UnsubscribeFromDataEvents()
    {
        Trade.OrderDataCenter.OrderDataChanged -= OnOrderChanged;
    }

    private void OnOrderChanged(BrokerAccount acct, OrderInfo info)
    {
        // Events for other accounts are ignored.
        if (CurrentAccount == null || !acct.Equals(CurrentAccount))
            return;

        // UI 更新必须在 UI 线程执行
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            try
            {
                // A null order means the data changed as a whole, so the whole list is rebuilt.
                if (info == null)
                {
                    Refresh(Trade.OrderDataCenter.Get(acct));
                    return;
                }

                // 查找现有订单并更新
                for (int i = 0; i < _allOrders.Count; i++)
                {
                    // Orders are matched by OrderID. A match is replaced when it should still be
                    // shown and removed when it should not.
                    if (_allOrders[i]?.OrderID == info.OrderID)
                    {
                        if (TradeDisplayFilter.ShouldShow(info))
                        {
                            _allOrders[i] = info;
                        }
                        else
                        {
                            _allOrders.RemoveAt(i);
                        }

                        ApplyFilter();
                        return;
                    }
                }

                // A new order that should not be shown is not added, but the filter still runs.
                if (!TradeDisplayFilter.ShouldShow(info))
                {
                    ApplyFilter();
                    return;
                }

                // Inserted at the top. Position does not matter because ApplyFilter sorts
                // _filteredOrders anyway.
                _allOrders.Insert(0, info);
                ApplyFilter();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("OnOrderChanged error: " + ex);
            }
        });
    }

    /// <summary>
    /// Reloads _allOrders from a snapshot, keeping only orders that should be shown. A null list
    /// leaves it empty.
    /// </summary>
    private void Refresh(List<OrderInfo> list)
    {
        _allOrders.Clear();
        if (list != null)
        {
            var visibleOrders = list.Where(TradeDisplayFilter.ShouldShow);
            // The saved column sort is applied if ApplySavedColumnSort returns an order; otherwise
            // orders are sorted by time, newest first. ApplyFilter then sorts the visible rows
            // again.
            var orders = TradeWidgetBase.ApplySavedColumnSort(visibleOrders.ToList(), _grid)
                         ?? visibleOrders.OrderByDescending(o => o.OrderTime);
            foreach (var o in orders)
                _allOrders.Add(o);
        }

        ApplyFilter();
    }

    /// <summary>
    /// Manual refresh: requests fresh data for the current account, then rebuilds from the snapshot
    /// on the UI thread. Errors are logged, not rethrown.
    /// </summary>
    public override async Task RefreshAsync()
    {
        try
        {
            if (CurrentAccount == null) return;
            // SafeRefresh wraps the request and the rebuild; the outer catch logs anything that
            // escapes it.
            await TradeWidgetBase.SafeRefresh(this, async () =>
            {
                await Trade.OrderDataCenter.Request(CurrentAccount, "manual-refresh");
                var orders = Trade.OrderDataCenter.Get(CurrentAccount);
                await Dispatcher.UIThread.InvokeAsync(() => Refresh(orders));
            });
        }
        catch (Exception e)
        {
            LogHelper.Trade.LogError("OrderListWidget.RefreshAsync top-level error: " + e);
        }
    }

    /// <summary>
    /// No polling here; data arrives through OrderDataChanged, account switches and manual refresh.
    /// </summary>
    public override void StartDataFeed() { }
    public override void StopDataFeed() { }
}
