/*
 * Shows the current account's orders in a data grid that the user can filter by product class and
 * order status, and acts on those orders: cancel, change price or quantity, follow the price once,
 * run a continuous price follow, or cancel all. Order events from Trade.OrderDataCenter update
 * _allOrders on the UI thread. ApplyFilter then rebuilds the sorted _filteredOrders collection
 * that the grid is bound to. Selecting a row publishes its contract to TradeContext, and contract
 * or product-filter changes coming from TradeContext select a matching row or change the product
 * filter. Selection, sort and filter state live in instance fields, and the chosen status filter
 * is also kept in a static field so a re-created widget starts with it. One static dictionary
 * stops two continuous follows from running on the same order, even across widget instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.CompositeControl.Trade.Lists;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Extensions;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.Trade.Widgets.Account;
using GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;
using GalvaRia.UI;
using GalvaRia.UI.Theme;
using GalvaRia.Util;
using GalvaRia.Business.TradeSettings;

namespace GalvaRia.Trade.Widgets.OrderListWidget
{
    // 委托列表
    public class OrderListWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
    {
        /// <summary>
        /// Key under which ColumnStateManager saves and restores this grid's column layout and
        /// sort; the default-sort setup and every sort change use the same key.
        /// </summary>
        private const string ColumnStateKey = "OrderList";
        /// <summary>
        /// Status filter keys, matched by MatchStatusFilter and GetStatusFilterText; any other key
        /// behaves like the cancellable filter.
        /// </summary>
        private const string CancellableStatusFilterKey = "cancellable";
        private const string CancelledStatusFilterKey = "cancelled";
        private const string FilledStatusFilterKey = "filled";
        private const string AllStatusFilterKey = "all";
        /// <summary>
        /// Minimum content width passed to the horizontal scroll host; a narrower widget scrolls
        /// sideways instead of squeezing the columns.
        /// </summary>
        private const double OrderListWidgetMinWidth = 868;
        /// <summary>
        /// OrderID given to a synthetic summary row; IsSummaryRow compares against it, and every
        /// cell builder, selection handler and count skips rows that carry it.
        /// </summary>
        private const string SummaryRowOrderId = "__GALVARIA_ORDER_SUMMARY__";
        /// <summary>
        /// Sentinel SortMemberPath for the cancellable-quantity column; GetOrderSortKey checks for
        /// it and sorts by the computed quantity, because no OrderInfo property holds that value.
        /// </summary>
        private const string CancellableQuantitySortMemberPath = "__GALVARIA_CANCELLABLE_QUANTITY__";
        /// <summary>
        /// Minimum width of the inline price and quantity editors, also used as the width of the
        /// quantity column and of the confirm-number column.
        /// </summary>
        private const double InlineEditMinWidth = 90;
        private const double OperationColumnDefaultWidth = 120;
        private const double OperationColumnMinWidth = 94;
        private const double OperationButtonSpacing = 2;
        /// <summary>
        /// Widths used by GetOrderOpVisibleCount to decide how many operation buttons fit beside
        /// the overflow button.
        /// </summary>
        private const double OperationMoreButtonWidth = 24;
        private static IConfigAccessor ConfigAccessor => ServiceLocator.GetService<IConfigAccessor>();
        /// <summary>
        /// Order keys with a continuous follow in progress, shared by all instances so that a
        /// second start on the same order is refused; the byte value is ignored.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte>
            s_activeContinuousFollowOrders = new(StringComparer.Ordinal);
        private static readonly Thickness OperationColumnContentMargin = new(4, 0, 0, 0);

        /// <summary>
        /// Created in BuildContent; handlers that run before it exists check for null.
        /// </summary>
        private FxDataGrid _grid;
        private DataGridColumn _operationColumn;
        /// <summary>
        /// Token source for continuous follows; Dispose swaps it to null and cancels it, so follows
        /// started from here stop when the widget is disposed.
        /// </summary>
        private CancellationTokenSource _continuousFollowCancellation = new();
        private FxButton _filterBtn;
        private FxPopup? _filterMenuPopup;
        private FxContextMenu _contextMenu;
        private FxContextMenu? _operationMenu;
        /// <summary>
        /// The one inline editor currently open; opening another editor closes this one first, and
        /// ApplyFilter closes it before the rows are rebuilt.
        /// </summary>
        private OrderInlineEditControl? _activeInlineEditControl;
        /// <summary>
        /// Set while the code selects a row itself, so OnGridSelectionChanged does not publish that
        /// selection back to TradeContext.
        /// </summary>
        private bool _suppressSelectionSync;
        /// <summary>
        /// "Symbol|Exchange" of the last contract published from a selection; selecting another
        /// order on the same contract does not publish it again.
        /// </summary>
        private string? _lastSyncedSelectionKey;
        /// <summary>
        /// Every displayable order of the current account. _filteredOrders is the filtered, sorted
        /// copy bound to the grid and is rebuilt from this list by ApplyFilter.
        /// </summary>
        private readonly ObservableCollection<OrderInfo> _allOrders = new();
        private readonly ObservableCollection<OrderInfo> _filteredOrders = new();
        private ProductClass _currentProductFilter = ProductClass.Futures;

        // Session-level filter state, shared across widget instances of the same type.
        private static string s_runtimeStatusFilter = CancellableStatusFilterKey;
        /// <summary>
        /// Starts from the static session value, so a new instance opens with the status filter
        /// last chosen in any instance.
        /// </summary>
        private string _currentStatusFilter = s_runtimeStatusFilter;
        /// <summary>
        /// Sort column and direction applied by SortOrders on each ApplyFilter; set from saved
        /// state, the default OrderTime column, or header taps.
        /// </summary>
        private DataGridColumn? _currentSortColumn;
        private ListSortDirection _currentSortDirection = ListSortDirection.Descending;

        public OrderListWidget(ITrade trade) : base(trade)
        {
        }

        protected override bool ShowTradeContextGroupBar => false;

        /// <summary>
        /// Returns "--" for a missing order, a non-finite price, or a non-positive price on
        /// anything but arbitrage, where spreads may be zero or negative; other prices are
        /// formatted with the resolved security's price format.
        /// </summary>
        private static string FormatOrderPrice(OrderInfo? order)
        {
            if (order == null || double.IsNaN(order.Price) || double.IsInfinity(order.Price))
                return "--";
            if (order.Price <= 0d && order.ProductClass != ProductClass.Arbitrage)
                return "--";

            var sec = TradeSecurityResolver.Resolve(order.Symbol, order.Exchange);
            return TradeNumericFormat.Format(order.Price, TradeFieldKind.Price, sec);
        }

        /// <summary>
        /// Matches only by symbol, case-insensitively, and ignores the exchange. The row is
        /// selected silently, so TradeContext does not get the contract back from this selection.
        /// </summary>
        public Security? security
        {
            get => null;
            set
            {
                if (Security.IsNullOrBad(value) || _grid == null)
                    return;

                var instrumentId = value!.Code?.ToString() ?? string.Empty;
                if (string.IsNullOrEmpty(instrumentId))
                    return;

                // Searches only the filtered rows, so an order hidden by the current filters is
                // not selected.
                var match = _filteredOrders.FirstOrDefault(o =>
                    !IsSummaryRow(o) &&
                    string.Equals(o.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    SelectOrderSilently(match);
                }
            }
        }

        /// <summary>
        /// Adjusts the product filter first, so that the search below runs over rows that already
        /// reflect the new contract's product class.
        /// </summary>
        protected override void OnContractChanged(Code_F code)
        {
            if (code == null || code.IsBad) return;
            SyncProductFilterFromContract(code);
            // Unlike the security setter, this match also requires the exchange to be equal.
            var match = _filteredOrders.FirstOrDefault(order =>
                !IsSummaryRow(order)
                && string.Equals(order.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase)
                && order.Exchange == code.Exchange);
            if (match != null) SelectOrderSilently(match);
        }

        protected override Control BuildContent()
        {
            // Sorting is switched off in the grid itself; OnGridHeaderTapped does the sorting on
            // the bound collection, so the custom order-time key and the summary-row handling
            // apply.
            _grid = CreateTradeDataGrid(_filteredOrders, ColumnStateKey);
            _grid.Margin = new Thickness(0);
            _grid.ContextMenu = null;
            _grid.CanUserSortColumns = false;
            TradeWidgetUiFactory.KeepLeadingColumnsVisible(_grid);
            // Columns must exist before InitializeDefaultSort, which looks up the sort column
            // among them by header or SortMemberPath.
            AddColumns();
            InitializeDefaultSort();

            _grid.SelectionChanged += OnGridSelectionChanged;
            _grid.DoubleTapped += OnGridDoubleTapped;
            // Registered with handledEventsToo, so header taps are seen even after the header
            // marks the event handled.
            _grid.AddHandler(InputElement.TappedEvent, OnGridHeaderTapped, RoutingStrategies.Bubble, handledEventsToo: true);

            BuildContextMenu();

            return TradeWidgetUiFactory.CreateLeftAnchoredHorizontalScrollHost(_grid, OrderListWidgetMinWidth);
        }

        /// <summary>
        /// Turns a user selection into a TradeContext contract change. Summary rows cannot stay
        /// selected, and repeated selections of the same contract publish nothing.
        /// </summary>
        private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The flag is set by SelectOrderSilently, so selections made by code do not echo back
            // to TradeContext.
            if (_suppressSelectionSync)
                return;

            var selectedOrder = _grid?.SelectedItem as OrderInfo;
            if (selectedOrder != null && IsSummaryRow(selectedOrder))
            {
                // Clearing the selection raises this handler again with no selected item, which
                // lands in the null branch below.
                _grid!.SelectedItem = null;
                _lastSyncedSelectionKey = null;
                return;
            }

            var order = _grid?.SelectedItem as OrderInfo;
            if (order == null)
            {
                _lastSyncedSelectionKey = null;
                return;
            }

            var selectionKey = GetOrderSelectionKey(order);
            // Example: two open orders on the same symbol and exchange share one key, so moving
            // between them does not set CurrentContract again.
            if (string.Equals(_lastSyncedSelectionKey, selectionKey, StringComparison.Ordinal))
                return;

            _lastSyncedSelectionKey = selectionKey;

            if (TradeContext != null)
                TradeContext.CurrentContract = new Code_F(order.Symbol, order.Exchange);
        }

        /// <summary>
        /// Selects a row without publishing it. The finally block resets the flag even if the
        /// assignment throws, so later user selections are not blocked.
        /// </summary>
        private void SelectOrderSilently(OrderInfo target)
        {
            if (_grid == null)
                return;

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
        /// Selection key is contract-level, not order-level: "Symbol|Exchange".
        /// </summary>
        private static string GetOrderSelectionKey(OrderInfo order)
        {
            return order == null
                ? string.Empty
                : $"{order.Symbol}|{order.Exchange}";
        }

        // 表头点击排序：委托时间用 OrderTime 做 key，其他列走通用表头排序。
        private void OnGridHeaderTapped(object? sender, TappedEventArgs e)
        {
            if (_grid == null) return;
            if (e.Source is not Visual sourceVisual) return;
            var header = sourceVisual.GetSelfAndVisualAncestors().OfType<DataGridColumnHeader>().FirstOrDefault();
            if (header == null) return;
            var column = GetOwningColumn(header);
            if (column == null || !column.CanUserSort) return;
            if (string.IsNullOrEmpty(column.SortMemberPath)) return;

            // A tap on the column that is already ascending switches it to descending; any other
            // tap, including the first tap on a new column, sorts ascending.
            var nextDir = _currentSortColumn == column && _currentSortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            _currentSortColumn = column;
            _currentSortDirection = nextDir;
            ColumnStateManager.SetCurrentSortAndVisual(ColumnStateKey, _grid, column, nextDir);
            // Reorders the rows now on screen instead of calling ApplyFilter, so the filter is not
            // run again. Summary rows are dropped by this resort.
            ResortFilteredOrders(column, nextDir == ListSortDirection.Ascending);
            ColumnStateManager.RequestRefreshSortVisuals(_grid);
            // The row under the old selection has moved, so the selection is cleared rather than
            // left on a different order.
            _grid.SelectedItem = null;
            e.Handled = true;
        }

        /// <summary>
        /// Restores saved column state. A saved sort is kept and its column is found by header
        /// text; without one, the grid sorts by order time, newest first, and records that as the
        /// current sort.
        /// </summary>
        private void InitializeDefaultSort()
        {
            ColumnStateManager.Restore(ColumnStateKey, _grid!);

            var (sortHeader, sortedDir) = ColumnStateManager.GetCurrentSort(_grid);
            if (!string.IsNullOrEmpty(sortHeader) && sortedDir.HasValue)
            {
                // If no column has that header, _currentSortColumn becomes null and SortOrders
                // falls back to the order-time sort.
                _currentSortColumn = _grid!.Columns.FirstOrDefault(column =>
                    string.Equals(column.Header?.ToString(), sortHeader, StringComparison.Ordinal));
                _currentSortDirection = sortedDir.Value;
                return;
            }

            var defaultColumn = _grid!.Columns.FirstOrDefault(column =>
                string.Equals(column.SortMemberPath, nameof(OrderInfo.OrderTime), StringComparison.Ordinal));
            if (defaultColumn != null)
            {
                ColumnStateManager.SetCurrentSortAndVisual(ColumnStateKey, _grid, defaultColumn, ListSortDirection.Descending);
                _currentSortColumn = defaultColumn;
                _currentSortDirection = ListSortDirection.Descending;
            }
        }

        protected override Control BuildHeaderFilterControl()
        {
            // The label "全部" is only the first text; UpdateOrderFilterButtonText replaces it with
            // product, status and count once orders are filtered.
            _filterBtn = TradeListFilterControlFactory.CreateButton("全部");
            _filterBtn.Click += (_, _) => ShowFilterPopup();
            // Pointer enter and exit set the open state again from whether a popup exists, so a
            // hover does not change how the open popup is shown.
            _filterBtn.PointerEntered += (_, _) => SetFilterButtonOpenState(_filterMenuPopup != null);
            _filterBtn.PointerExited += (_, _) => SetFilterButtonOpenState(_filterMenuPopup != null);
            return _filterBtn;
        }

        private void SetFilterButtonOpenState(bool isOpen)
        {
            TradeListFilterControlFactory.UpdateOpenState(_filterBtn, isOpen);
        }

        /// <summary>
        /// Adds two entries to the panel menu: the trade settings window, and the account window,
        /// which opens only when an account is selected.
        /// </summary>
        public System.Collections.Generic.IEnumerable<object> GetPanelMenuItems(DiyPanelMenuContext context)
        {
            var settingsItem = new FxMenuItem { Header = "交易设置" };
            settingsItem.Click += (_, _) =>
            {
                var win = new SystemSettingsWindow(SettingsContentTabId.Trade);
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                win.ShowDetachedModeless(this);
            };
            yield return settingsItem;

            var accountItem = new FxMenuItem { Header = "账单查询及密码管理" };
            accountItem.Click += (_, _) =>
            {
                if (CurrentAccount == null) return;
                var win = new AccountManagementWindow(CurrentAccount);
                OpenOwnedWindow(win);
            };
            yield return accountItem;
        }

        /// <summary>
        /// Builds text such as "期货，可撤（3）": product label, status label and the number of real rows,
        /// summary rows excluded. ProductClass.Product and any other value show "全部".
        /// </summary>
        private void UpdateOrderFilterButtonText()
        {
            if (_filterBtn == null)
                return;

            var statusTextForBtn = GetStatusFilterText(_currentStatusFilter);
            var productTextForBtn = _currentProductFilter switch
            {
                ProductClass.Futures => "期货",
                ProductClass.Options => "期权",
                ProductClass.Arbitrage => "套利",
                _ => "全部",
            };
            var orderCount = GetRealOrderCount();
            _filterBtn.Content = $"{productTextForBtn}，{statusTextForBtn}（{orderCount}）";
        }

        private static string GetStatusFilterText(string filter) => filter switch
        {
            AllStatusFilterKey => "全部",
            CancelledStatusFilterKey => "已撤",
            FilledStatusFilterKey => "成交",
            _ => "可撤"
        };

        /// <summary>
        /// Cancelled matches both Cancelled and Canceled statuses; filled matches full and partial
        /// fills; any other key, including the cancellable key, keeps only orders for which IsOpen
        /// is true.
        /// </summary>
        private static bool MatchStatusFilter(OrderInfo order, string filter) => filter switch
        {
            AllStatusFilterKey => true,
            CancelledStatusFilterKey => order.Status == OrderStatus.Cancelled || order.Status == OrderStatus.Canceled,
            FilledStatusFilterKey => order.Status == OrderStatus.Filled || order.Status == OrderStatus.PartilFilled,
            _ => order.IsOpen(), // CancellableStatusFilterKey
        };

        // Persists current filter to static field so it survives panel re-creation during DIY load
        private void SaveRuntimeFilterState()
        {
            s_runtimeStatusFilter = _currentStatusFilter;
        }

        private static bool IsSummaryRow(OrderInfo? order) =>
            string.Equals(order?.OrderID, SummaryRowOrderId, StringComparison.Ordinal);

        /// <summary>
        /// Example: an open order of 10 lots with 3 filled gives 7. A closed order gives 0, and
        /// Math.Max keeps overfilled data at 0 instead of a negative number.
        /// </summary>
        private static int GetCancellableQuantity(OrderInfo? order)
        {
            if (order == null || !order.IsOpen())
                return 0;

            return Math.Max(0, order.Quantity - order.Filled);
        }

        /// <summary>
        /// Key that identifies a row for stable sorting and for finding the latest instance of an
        /// order. OrderID comes first, then ConfirmID, then a composite of all displayed fields;
        /// the prefixes keep the three kinds from colliding.
        /// </summary>
        private static string GetOrderRowKey(OrderInfo? order)
        {
            if (order == null)
                return string.Empty;
            if (IsSummaryRow(order))
                return SummaryRowOrderId;
            if (!string.IsNullOrWhiteSpace(order.OrderID))
                return $"order:{order.OrderID}";
            if (!string.IsNullOrWhiteSpace(order.ConfirmID))
                return $"confirm:{order.ConfirmID}";

            // Values are formatted with the invariant culture, and the price uses "G17", so the
            // same order gives the same key on every machine and culture.
            return string.Join("|",
                "fallback",
                order.OrderTime.Ticks.ToString(CultureInfo.InvariantCulture),
                order.Symbol ?? string.Empty,
                order.Exchange.ToString(),
                order.OrderSide.ToString(),
                order.Offset.ToString(),
                order.Price.ToString("G17", CultureInfo.InvariantCulture),
                order.Quantity.ToString(CultureInfo.InvariantCulture),
                order.Filled.ToString(CultureInfo.InvariantCulture),
                order.Status.ToString(),
                order.HedgeFlag.ToString());
        }

        private int GetRealOrderCount()
        {
            return _filteredOrders.Count(order => !IsSummaryRow(order));
        }

        /// <summary>
        /// Adds a row carrying the sentinel OrderID and the count in Note; cell builders render it
        /// as blanks or as a total.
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
            var txt = new FxTextBlock
            {
                Text = text,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(8, 0),
            };
            txt.SetForegroundKey("Brush.TextSecondary");
            return txt;
        }

        private static FxTextBlock CreateNumericCellText(string text, IBrush foreground = null)
        {
            var txt = new FxTextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0),
            };
            if (foreground == null) txt.SetForegroundKey("Brush.TextPrimary");
            else txt.Foreground = foreground;
            return txt;
        }

        /// <summary>
        /// Futures and options chips appear only when their feature flags are on; arbitrage and
        /// "all" (ProductClass.Product) are always offered.
        /// </summary>
        private static List<(string Label, ProductClass ProductClass)> BuildVisibleProductButtons()
        {
            var buttons = new List<(string, ProductClass)>(4);
            if (TradeProductFeatures.FuturesVisible)
                buttons.Add(("期货", ProductClass.Futures));
            if (TradeProductFeatures.OptionsVisible)
                buttons.Add(("期权", ProductClass.Options));
            buttons.Add(("套利", ProductClass.Arbitrage));
            buttons.Add(("全部", ProductClass.Product));
            return buttons;
        }

        /// <summary>
        /// Toggles the popup: a second click on the button closes an open popup. Otherwise it
        /// builds a new popup of product and status chips. A chip click takes effect at once
        /// instead of waiting for a confirm step.
        /// </summary>
        private void ShowFilterPopup()
        {
            if (_filterMenuPopup != null && _filterMenuPopup.IsOpen)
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
                VerticalOffset = 4,
            };

            // Working copies captured by the chip closures; ApplyAndClose copies them into the
            // fields.
            var selectedProduct = _currentProductFilter;
            var selectedStatus = _currentStatusFilter;

            var visibleProductButtons = BuildVisibleProductButtons();
            var productRow = BuildChipRow(visibleProductButtons.Count);
            var productChips = new List<(FxToggleButton chip, ProductClass pc)>();
            for (int i = 0; i < visibleProductButtons.Count; i++)
            {
                var (label, pc) = visibleProductButtons[i];
                // Clicking a product chip moves the checked state to that chip in the row and
                // applies the filter with productSelectionChanged set, which also tells
                // TradeContext.
                var chip = CreateFilterChip(label, selectedProduct == pc, () =>
                {
                    selectedProduct = pc;
                    foreach (var (c, cpc) in productChips) UpdateFilterChipState(c, selectedProduct == cpc);
                    TradeCbas.ReportFilterChanged("委托列表", "合约类型", label);
                    ApplyAndClose(productSelectionChanged: true);
                });
                productChips.Add((chip, pc));
                PlaceChipInRow(productRow, chip, i, visibleProductButtons.Count);
            }

            var statusOptions = new (string label, string key)[]
            {
                ("可撤", CancellableStatusFilterKey),
                ("已撤", CancelledStatusFilterKey),
                ("成交", FilledStatusFilterKey),
                ("全部", AllStatusFilterKey),
            };
            var statusRow = BuildChipRow(statusOptions.Length);
            var statusChips = new List<(FxToggleButton chip, string key)>();
            for (int i = 0; i < statusOptions.Length; i++)
            {
                var (label, key) = statusOptions[i];
                var chip = CreateFilterChip(label, selectedStatus == key, () =>
                {
                    selectedStatus = key;
                    foreach (var (c, k) in statusChips) UpdateFilterChipState(c, selectedStatus == k);
                    TradeCbas.ReportFilterChanged("委托列表", "委托状态", label);
                    ApplyAndClose();
                });
                statusChips.Add((chip, key));
                PlaceChipInRow(statusRow, chip, i, statusOptions.Length);
            }

            // Saves the status filter for the session, reapplies the filter and updates the
            // button. A product change is sent to TradeContext, and if the product class actually
            // changed, the first matching contract is published as well.
            void ApplyAndClose(bool productSelectionChanged = false)
            {
                var oldProduct = _currentProductFilter;
                _currentProductFilter = selectedProduct;
                _currentStatusFilter = selectedStatus;
                SaveRuntimeFilterState();
                ApplyFilter();
                UpdateOrderFilterButtonText();
                if (productSelectionChanged)
                    TradeContext?.SetProductFilter(_currentProductFilter, this, true);
                if (productSelectionChanged && oldProduct != _currentProductFilter)
                    PublishFirstContractForCurrentFilter();
            }

            var sectionStack = new StackPanel { Spacing = 0 };
            sectionStack.Children.Add(BuildFilterSection("合约类型", productRow));
            sectionStack.Children.Add(BuildFilterSectionDivider());
            sectionStack.Children.Add(BuildFilterSection("委托状态", statusRow));

            var panel = new FxContextMenuSurface(FxContextMenuVariant.Item) { Padding = new Thickness(0, 4) };
            // The panel width is set by the longer of the two chip rows, so both rows line up at
            // the same edges.
            panel.Width = ResolveFilterPanelWidth(Math.Max(visibleProductButtons.Count, statusOptions.Length));
            panel.ItemsPanel.Children.Add(sectionStack);
            popup.Child = panel;
            _filterMenuPopup = popup;
            SetFilterButtonOpenState(true);
            // Closing clears _filterMenuPopup, so the next button click builds a new popup instead
            // of trying to close this one.
            popup.Closed += (_, _) =>
            {
                SetFilterButtonOpenState(false);
                _filterMenuPopup = null;
            };
            popup.IsOpen = true;
        }

        // Filter section with label + chip row
        private static Control BuildFilterSection(string title, Control chipRow)
        {
            var sectionStack = new StackPanel { Spacing = 8 };
            var titleTxt = new FxTextBlock { Text = title, Foreground = Themes.Brushes["Brush.TextTertiary"] };
            titleTxt.SetFontSizeKey(FontKeys.Smallest);
            sectionStack.Children.Add(titleTxt);
            sectionStack.Children.Add(chipRow);
            // The Border adds padding around the title and chips that matches the figures used by
            // ResolveFilterPanelWidth.
            return new Border { Padding = new Thickness(FilterSectionHPad, FilterSectionVPad), Child = sectionStack };
        }

        private static Control BuildFilterSectionDivider()
        {
            return new Border
            {
                Height = 0.5,
                Background = Themes.Brushes["Brush.Border12"],
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
        }

        // Panel width shared by product and status rows.
        private static double ResolveFilterPanelWidth(int maxChipCountPerRow)
        {
            // Example: 4 chips give 4*69 + 3*8 + 2*8 = 316. A count of 0 still gives room for one
            // chip.
            var cols = Math.Max(1, maxChipCountPerRow);
            return cols * FilterChipMinWidth + (cols - 1) * FilterRowSpacing + FilterSectionHPad * 2;
        }

        // Chip width fixed to minWidth, equal star-width columns so all chips justify-align at panel edges.
        // Vertical padding: FilterSectionVPad (10) top/bottom applied by Border in BuildFilterSection.
        // Horizontal padding: FilterSectionHPad (8) left/right applied by Border.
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

        private static Grid BuildChipRow(int columnCount)
        {
            var row = new Grid();
            // One equal star column per chip, with at least one column, so a row with no chips
            // still has a valid grid.
            for (int i = 0; i < Math.Max(1, columnCount); i++)
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            return row;
        }

        private static void PlaceChipInRow(Grid row, Control chip, int index, int total)
        {
            // Only chips after the first get a left margin, so the first chip sits flush with the
            // section padding.
            if (index > 0)
                chip.Margin = new Thickness(FilterRowSpacing, 0, 0, 0);
            Grid.SetColumn(chip, index);
            row.Children.Add(chip);
        }

        private static FxToggleButton CreateFilterChip(string label, bool active, Action onClick)
        {
            var chip = new FxToggleButton
            {
                Variant = FxToggleButtonVariant.Secondary,
                Content = label,
                IsChecked = active,
                Padding = new Thickness(FilterChipHPadding, 0),
                Width = FilterChipMinWidth,
                Height = FilterChipHeight,
                MinWidth = FilterChipMinWidth,
                MinHeight = FilterChipHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                FontWeight = FontWeight.Normal,
            };
            chip.SetFontSizeKey(FontKeys.Smaller);
            chip.Click += (_, _) => onClick?.Invoke();
            return chip;
        }

        /// <summary>
        /// Checked chips also get medium font weight, so the active choice stands out after it
        /// changes.
        /// </summary>
        private static void UpdateFilterChipState(FxToggleButton chip, bool active)
        {
            chip.IsChecked = active;
            chip.FontWeight = active ? FontWeight.Medium : FontWeight.Normal;
        }

        private void BuildContextMenu()
        {
            _grid.ContextMenu = null;
            // Replaces the static context menu with a handler, so the menu is rebuilt on each
            // request with items enabled for the row selected at that moment.
            _grid.ContextRequested += OnOrderContextRequested;
        }

        private void OnOrderContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            if (_grid == null)
                return;

            e.Handled = true;
            // Closes a menu that is still open from an earlier request before opening the new one.
            _contextMenu?.Close();

            var selectedOrder = _grid.SelectedItem as OrderInfo;
            // Cancel needs a real open order. Changing price and the follow actions also need it
            // not to be an arbitrage order with mixed open/close legs, which can only be
            // cancelled.
            var hasOpenOrder = selectedOrder != null && !IsSummaryRow(selectedOrder) && selectedOrder.IsOpen();
            var canModifySelectedOrder = hasOpenOrder
                && _grid.SelectedItem is OrderInfo modifyOrder
                && !modifyOrder.IsMixedOffsetArbitrage();
            var menu = new FxContextMenu { Variant = FxContextMenuVariant.Item };
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("撤单", async () =>
            {
                await CancelSelectedOrderAsync();
            }, hasOpenOrder, FxContextMenuVariant.Item));
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("改价", async () =>
            {
                if (_grid.SelectedItem is OrderInfo order && !IsSummaryRow(order))
                    await ShowModifyPriceDialog(order);
            }, canModifySelectedOrder, FxContextMenuVariant.Item));
            menu.Items.Add(new Separator());
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("对价跟进", async () =>
            {
                await FollowOrderAsync("cpt");
            }, canModifySelectedOrder, FxContextMenuVariant.Item));
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("排队跟进", async () =>
            {
                await FollowOrderAsync("line");
            }, canModifySelectedOrder, FxContextMenuVariant.Item));
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("连续跟进", async () =>
            {
                await RunContinuousFollowPriceAsync();
            }, canModifySelectedOrder, FxContextMenuVariant.Item));
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("涨跌停价跟进", async () =>
            {
                await FollowOrderAsync("market");
            }, canModifySelectedOrder && SupportsMarketFollow(selectedOrder), FxContextMenuVariant.Item));
            menu.Items.Add(new Separator());
            // Always enabled; CancelAllOrdersAsync chooses the orders itself and does nothing when
            // none are open.
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("撤销所有挂单", async () =>
            {
                await CancelAllOrdersAsync();
            }, true, FxContextMenuVariant.Item));
            menu.Items.Add(new Separator());
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("刷新", async () =>
            {
                TradeCbas.ReportOrderListOperation("刷新");
                await RefreshAsync();
            }, true, FxContextMenuVariant.Item));

            _contextMenu = TradeWidgetUiFactory.OpenTradeContextMenu(_grid, menu);
            _contextMenu.Closed += (_, _) => _contextMenu = null;
        }

        private void AddColumns()
        {
            // Operation column: summary rows show the total, closed orders show an empty cell, and
            // open orders get the adaptive button panel.
            _operationColumn = CreateTradeTemplateColumn<OrderInfo>(
                "操作",
                OperationColumnDefaultWidth,
                OperationColumnMinWidth,
                (Func<OrderInfo?, Control>)(o =>
                {
                    if (IsSummaryRow(o)) return CreateSummaryText($"合计({GetRealOrderCount()})");
                    if (o == null || !o.IsOpen()) return new FxTextBlock();
                    return BuildAdaptiveOrderOperationPanel(o);
                }),
                null,
                false,
                null,
                TextAlignment.Left,
                OperationColumnContentMargin);
            _grid!.Columns.Add(_operationColumn);
            // Called now so the column starts hidden while there are no open orders; ApplyFilter
            // calls it again after each rebuild.
            UpdateOperationColumnVisibility();

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "时间",
                82,
                52,
                (Func<OrderInfo?, Control>)(o => TradeColumnFactory.PrimaryText(IsSummaryRow(o) || o == null ? string.Empty : o.OrderTime.ToString("HH:mm:ss"))),
                nameof(OrderInfo.OrderTime),
                true,
                null,
                TextAlignment.Left));

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "品种",
                82,
                48,
                (Func<OrderInfo?, Control>)(o => IsSummaryRow(o) ? new FxTextBlock() :
                    TradeColumnFactory.PrimaryText(TradeOperationHelper.GetVarietyName(o))),
                nameof(OrderInfo.Symbol),
                true,
                null,
                TextAlignment.Left));

            // The contract cell is a link built by the base class with the symbol and exchange;
            // summary rows pass an empty symbol.
            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "合约",
                100,
                44,
                (Func<OrderInfo?, Control>)(o => CreateContractLinkCell(IsSummaryRow(o) ? string.Empty : (o?.Symbol ?? string.Empty), o?.Exchange ?? Exchange_F.Unknown)),
                nameof(OrderInfo.Symbol),
                true,
                null,
                TextAlignment.Left));

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "状态",
                66,
                40,
                (Func<OrderInfo?, Control>)(o =>
                {
                    if (o == null) return new FxTextBlock();
                    if (IsSummaryRow(o)) return new FxTextBlock();
                    var statusStr = o.Status.GetEnumDescription();
                    // Filled and partly filled use the fall brush, Canceled and Uncommited the
                    // rise brush, and Cancelled the secondary text brush.
                    var brush = o.Status switch
                    {
                        OrderStatus.Filled or OrderStatus.PartilFilled => Themes.Brushes["Brush.DataFall"],
                        OrderStatus.Canceled or OrderStatus.Uncommited => Themes.Brushes["Brush.DataRise"],
                        OrderStatus.Cancelled => Themes.Brushes["Brush.TextSecondary"],
                        _ => Themes.Brushes["Brush.TextPrimary"],
                    };
                    return new FxTextBlock { Text = statusStr, Foreground = brush };
                }),
                nameof(OrderInfo.Status),
                true,
                alignment: TextAlignment.Center));

            // 方向：买(红) / 卖(绿)
            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "买卖",
                50,
                24,
                (Func<OrderInfo?, Control>)(o =>
                {
                    if (o == null) return new FxTextBlock();
                    if (IsSummaryRow(o)) return new FxTextBlock();
                    var isBuy = o.OrderSide == OrderSide.Buy;
                    return new FxTextBlock
                    {
                        Text = isBuy ? "买" : "卖",
                        Foreground = isBuy ? Themes.Brushes["Brush.DataRise"] : Themes.Brushes["Brush.DataFall"],
                    };
                }),
                nameof(OrderInfo.OrderSide),
                true,
                alignment: TextAlignment.Center));

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "开平",
                66,
                32,
                (Func<OrderInfo?, Control>)(o => TradeColumnFactory.PrimaryText(IsSummaryRow(o) || o == null ? string.Empty : o.GetOffsetDisplay())),
                nameof(OrderInfo.Offset),
                true,
                alignment: TextAlignment.Center));

            // 委托价
            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "委托价",
                114,
                114,
                (Func<OrderInfo?, Control>)(o => CreateEditableOrderCell(o, editPrice: true)),
                nameof(OrderInfo.Price),
                true,
                null,
                null,
                new Thickness(0),
                TextAlignment.Center));

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "委托量",
                InlineEditMinWidth,
                InlineEditMinWidth,
                (Func<OrderInfo?, Control>)(o => CreateEditableOrderCell(o, editPrice: false)),
                nameof(OrderInfo.Quantity),
                true,
                null,
                null,
                new Thickness(8, 0),
                TextAlignment.Center));

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "可撤",
                66,
                36,
                (Func<OrderInfo?, Control>)(o =>
                {
                    if (IsSummaryRow(o)) return new FxTextBlock();
                    var cancellable = GetCancellableQuantity(o);
                    return CreateNumericCellText(cancellable.ToString());
                }),
                CancellableQuantitySortMemberPath,
                true,
                null,
                TextAlignment.Right,
                null,
                TextAlignment.Right));

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "已成交",
                66,
                36,
                (Func<OrderInfo?, Control>)(o => CreateNumericCellText(IsSummaryRow(o) || o == null ? string.Empty : o.Filled.ToString())),
                nameof(OrderInfo.Filled),
                true,
                null,
                TextAlignment.Right,
                null,
                TextAlignment.Right));

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "已撤单",
                66,
                36,
                (Func<OrderInfo?, Control>)(o =>
                {
                    if (IsSummaryRow(o)) return new FxTextBlock();
                    var isCancelled = o != null && (o.Status == OrderStatus.Cancelled
                                                 || o.Status == OrderStatus.Canceled);
                    // Example: a cancelled 10-lot order with 4 filled shows 6 cancelled lots;
                    // orders that are not cancelled show 0.
                    var cancelledQty = isCancelled ? Math.Max(0, o!.Quantity - o.Filled) : 0;
                    return CreateNumericCellText(cancelledQty.ToString());
                }),
                nameof(OrderInfo.Status),
                true,
                null,
                TextAlignment.Right,
                null,
                TextAlignment.Right));

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "主场号",
                InlineEditMinWidth,
                52,
                (Func<OrderInfo?, Control>)(o => CreateNumericCellText(IsSummaryRow(o) ? string.Empty : (o?.ConfirmID ?? string.Empty))),
                nameof(OrderInfo.ConfirmID),
                true,
                null,
                TextAlignment.Right,
                null,
                TextAlignment.Right));

            _grid!.Columns.Add(CreateTradeTemplateColumn<OrderInfo>(
                "投保",
                58,
                32,
                (Func<OrderInfo?, Control>)(o => TradeColumnFactory.PrimaryText(IsSummaryRow(o) || o == null ? string.Empty : o.GetHedgeFlagDisplay())),
                nameof(OrderInfo.HedgeFlag),
                true,
                alignment: TextAlignment.Center));
        }

        private void UpdateOperationColumnVisibility()
        {
            if (_operationColumn == null)
                return;

            // The column is shown only while at least one filtered real row is open; it is hidden
            // when the list is empty or holds only closed orders.
            _operationColumn.IsVisible = _filteredOrders.Any(o => !IsSummaryRow(o) && (o?.IsOpen() ?? false));
        }

        /// <summary>
        /// Builds a price or quantity cell. Summary rows get an empty block, closed or missing
        /// orders get plain text, and open orders get an inline editor whose changes go through
        /// ApplyOrderCellEditAsync.
        /// </summary>
        private Control CreateEditableOrderCell(OrderInfo? order, bool editPrice)
        {
            if (IsSummaryRow(order))
                return new FxTextBlock();

            if (order == null || !order.IsOpen())
            {
                var text = editPrice ? FormatOrderPrice(order) : (order?.Quantity ?? 0).ToString();
                return CreateNumericCellText(text);
            }

            // Use variety-specific tick step for price inline editing
            decimal step;
            if (editPrice)
            {
                // Price edits move in steps of the variety's tick, with 0.01 if none is found;
                // quantity edits move in whole lots.
                step = GetOrderMinTick(order);
                if (step <= 0m) step = 0.01m; // safe fallback
            }
            else
            {
                step = 1m;
            }
            var sec = TradeSecurityResolver.Resolve(order.Symbol, order.Exchange);

            var allowNegativePrice = order.ProductClass == ProductClass.Arbitrage;

            // The value is read through a delegate on each call, so the editor starts from the
            // order's current price or quantity. A non-finite or non-positive price, outside
            // arbitrage, starts the editor at 0.
            var control = new OrderInlineEditControl(
                _grid,
                editPrice ? OrderInlineEditMode.Price : OrderInlineEditMode.Quantity,
                step,
                InlineEditMinWidth,
                () => editPrice
                    ? (double.IsNaN(order.Price) || double.IsInfinity(order.Price) || (order.Price <= 0d && !allowNegativePrice) ? 0m : (decimal)order.Price)
                    : order.Quantity,
                () => editPrice ? FormatOrderPrice(order) : order.Quantity.ToString(),
                value => FormatInlineCellValue(value, editPrice, sec),
                text => ApplyOrderCellEditAsync(order, editPrice, text),
                () => ReferenceEquals(_grid?.SelectedItem, order),
                editPrice ? value => GetOrderPriceLimitValidationMessage(order, value) : null,
                allowNegativePrice);
            // Only one inline editor stays open: starting an edit closes any other open editor and
            // records this one.
            control.EditStarted += (_, _) =>
            {
                if (_activeInlineEditControl != null && !ReferenceEquals(_activeInlineEditControl, control))
                    _activeInlineEditControl.CloseEditor();
                _activeInlineEditControl = control;
            };
            control.EditClosed += (_, _) =>
            {
                if (ReferenceEquals(_activeInlineEditControl, control))
                    _activeInlineEditControl = null;
            };
            // Cells are recreated when rows are rebuilt, so a detached editor is forgotten even if
            // it never raised EditClosed.
            control.DetachedFromVisualTree += (_, _) =>
            {
                if (ReferenceEquals(_activeInlineEditControl, control))
                    _activeInlineEditControl = null;
            };
            return control;
        }

        private static string FormatInlineCellValue(decimal v, bool editPrice, Security? sec)
        {
            // Quantity text is truncated toward zero and raised to at least 1: 2.7 shows as "2"
            // and 0.4 as "1".
            if (!editPrice)
                return ((int)Math.Max(1m, Math.Truncate(v))).ToString(CultureInfo.InvariantCulture);
            return TradeNumericFormat.Format((double)v, TradeFieldKind.Price, sec);
        }

        // Retrieves the variety's PriceStep (minimum tick) for a given order.
        private static decimal GetOrderMinTick(OrderInfo? order)
        {
            if (order == null) return 0.01m;
            try
            {
                // Looks up the contract, then its variety, for PriceStep. Any failure or a
                // non-positive step falls back to 0.01, so a tick step is always returned.
                var codeModel = CodeDBManager.GetCodeModel(order.Symbol, order.Exchange);
                if (codeModel != null && VarietyManager.VarietyInfos.TryGetValue(codeModel.VarietyCode, out var varInfo))
                {
                    if (varInfo.PriceStep > 0)
                        return (decimal)varInfo.PriceStep;
                }
            }
            catch { }
            return 0.01m;
        }

        /// <summary>
        /// Reads the upper and lower limit prices from the quote service. An invalid limit, a
        /// missing quote or any exception gives null for that side, which turns off the check on
        /// that side.
        /// </summary>
        private static (decimal? upperLimitPx, decimal? lowerLimitPx) ResolveOrderPriceLimits(OrderInfo? order)
        {
            if (order == null)
                return (null, null);

            try
            {
                var tradeQuoteService = ServiceLocator.GetService<ITradeQuoteService>();
                if (tradeQuoteService != null &&
                    tradeQuoteService.GetQuoteInfo(order.Symbol, order.Exchange, out QuoteInfo? quote) &&
                    quote != null)
                {
                    return (
                        IsValidLimitPrice(quote.UpperLimitPx) ? (decimal)quote.UpperLimitPx : null,
                        IsValidLimitPrice(quote.LowerLimitPx) ? (decimal)quote.LowerLimitPx : null);
                }
            }
            catch
            {
            }

            return (null, null);
        }

        private static bool IsValidLimitPrice(double price)
        {
            // Zero, negative, NaN and infinite limits are treated as missing.
            return price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
        }

        private static string? GetOrderPriceLimitValidationMessage(OrderInfo? order, decimal price)
        {
            var (upperLimit, lowerLimit) = ResolveOrderPriceLimits(order);
            return GetPriceLimitValidationMessage(price, upperLimit, lowerLimit);
        }

        /// <summary>
        /// Upper limit is checked first. Example: with limits 3900 and 3500, a price of 3950
        /// returns the upper-limit message, 3400 the lower one, and 3700 returns null.
        /// </summary>
        private static string? GetPriceLimitValidationMessage(decimal price, decimal? upperLimit, decimal? lowerLimit)
        {
            if (upperLimit.HasValue && price > upperLimit.Value)
                return "价格不能超出涨停价";
            if (lowerLimit.HasValue && price < lowerLimit.Value)
                return "价格不能小于跌停价格";
            return null;
        }

        private static bool SupportsMarketFollow(OrderInfo? order)
        {
            return order != null && order.ProductClass != ProductClass.Arbitrage;
        }

        // 按当前宽度展示尽量多的按钮；多余按钮收入 ・・・ 菜单，避免横向滚动。
        private static void UpdateOrderOpVisibility(
            double width,
            IReadOnlyList<Control> btns,
            Control more)
        {
            // Buttons are shown in panel order: cancel, change price, queue follow, counter-price
            // follow; those past the visible count go to the overflow menu.
            var visibleCount = GetOrderOpVisibleCount(width);
            var hasHiddenBtns = btns.Count > visibleCount;
            for (int i = 0; i < btns.Count; i++)
            {
                var shouldShow = i < visibleCount;
                if (btns[i].IsVisible != shouldShow)
                    btns[i].IsVisible = shouldShow;
            }

            // The overflow button appears only when at least one button is hidden.
            if (more.IsVisible != hasHiddenBtns)
                more.IsVisible = hasHiddenBtns;
        }

        /// <summary>
        /// Finds the largest number of leading buttons that fit; when any button is hidden the
        /// overflow button and one more spacing are added. With widths 30, 30, 42, 42, spacing 2
        /// and overflow 24: all four need 150, three need 132, two 88, one 56 and none 24. A width
        /// of 140 shows three buttons.
        /// </summary>
        private static int GetOrderOpVisibleCount(double width)
        {
            if (width <= 0)
                return 0;

            double[] itemWidths = [30, 30, 42, 42];
            for (var count = itemWidths.Length; count >= 0; count--)
            {
                var total = count > 0 ? itemWidths.Take(count).Sum() + (count - 1) * OperationButtonSpacing : 0.0;
                if (count < itemWidths.Length)
                {
                    total += OperationMoreButtonWidth;
                    if (count > 0)
                        total += OperationButtonSpacing;
                }

                if (total <= width)
                    return count;
            }

            // Reached when even the overflow button alone does not fit, for example a width of 20.
            return 0;
        }

        /// <summary>
        /// Minimum, width and maximum are all set, so the widths used by GetOrderOpVisibleCount are
        /// the real widths on screen.
        /// </summary>
        private static void SetOrderOpItemWidth(Control control, double width)
        {
            control.MinWidth = width;
            control.Width = width;
            control.MaxWidth = width;
        }

        /// <summary>
        /// Builds the per-row buttons. Each action first selects its order, because the cancel and
        /// follow methods act on the grid's selected row. The buttons that do not fit are listed in
        /// an overflow menu.
        /// </summary>
        private Control BuildAdaptiveOrderOperationPanel(OrderInfo order)
        {
            var panel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = OperationButtonSpacing,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ClipToBounds = true,
            };

            var btnCancel = TradeListOperationControlFactory.CreateText("撤单", Themes.Brushes["Brush.Primary1"], async () =>
            {
                _grid!.SelectedItem = order;
                await CancelSelectedOrderAsync();
            });
            SetOrderOpItemWidth(btnCancel, 30);
            var btnModify = TradeListOperationControlFactory.CreateText("改价", Themes.Brushes["Brush.Yellow1"], async () =>
            {
                _grid!.SelectedItem = order;
                await ShowModifyPriceDialog(order);
            });
            SetOrderOpItemWidth(btnModify, 30);
            var btnLine = TradeListOperationControlFactory.CreateText("排队跟", Themes.Brushes["Brush.TextPrimary"], async () =>
            {
                _grid!.SelectedItem = order;
                await FollowOrderAsync("line");
            });
            SetOrderOpItemWidth(btnLine, 42);
            var btnOver = TradeListOperationControlFactory.CreateText("对价跟", Themes.Brushes["Brush.TextPrimary"], async () =>
            {
                _grid!.SelectedItem = order;
                await FollowOrderAsync("cpt");
            });
            SetOrderOpItemWidth(btnOver, 42);

            List<Control> operationButtons = [btnCancel, btnModify, btnLine, btnOver];
            // Labels and actions for each button, so the overflow menu can rebuild items for
            // whichever buttons are hidden when it opens.
            var operationButtonLabels = new Dictionary<Control, string>
            {
                [btnCancel] = "撤单",
                [btnModify] = "改价",
                [btnLine] = "排队跟",
                [btnOver] = "对价跟"
            };
            var operationButtonActions = new Dictionary<Control, Action>
            {
                [btnCancel] = async () =>
                {
                    _grid!.SelectedItem = order;
                    await CancelSelectedOrderAsync();
                },
                [btnModify] = async () =>
                {
                    _grid!.SelectedItem = order;
                    await ShowModifyPriceDialog(order);
                },
                [btnLine] = async () =>
                {
                    _grid!.SelectedItem = order;
                    await FollowOrderAsync("line");
                },
                [btnOver] = async () =>
                {
                    _grid!.SelectedItem = order;
                    await FollowOrderAsync("cpt");
                },
            };

            Border btnMore = null!;
            // The menu holds the hidden buttons in panel order, plus limit-price follow when the
            // order supports it; that item exists only in this menu.
            btnMore = TradeListOperationControlFactory.CreateIcon(FigmaIconKeys.CommonEllipsis24, () =>
            {
                var hiddenButtons = operationButtons.Where(b => !b.IsVisible).ToArray();
                _operationMenu?.Close();
                var menu = new FxContextMenu { Variant = FxContextMenuVariant.Item };
                menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
                foreach(var hiddenBtn in hiddenButtons)
                {
                    var buttonActions =  operationButtonActions[hiddenBtn];
                    menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem(operationButtonLabels[hiddenBtn], () => buttonActions?.Invoke(), true, FxContextMenuVariant.Item));
                }
                if (SupportsMarketFollow(order))
                {
                    menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("涨跌停价跟", async () =>
                    {
                        _grid!.SelectedItem = order;
                        await FollowOrderAsync("market");
                    }, true, FxContextMenuVariant.Item));
                }
                _operationMenu = menu;
                // Clears the field only if it still points at this menu, so closing an older menu
                // does not drop a newer one.
                _operationMenu.Closed += (_, _) =>
                {
                    if (ReferenceEquals(_operationMenu, menu))
                        _operationMenu = null;
                };
                _operationMenu.Open(btnMore);
            });
            SetOrderOpItemWidth(btnMore, OperationMoreButtonWidth);
            // Starts hidden; the first Update decides whether it is needed.
            btnMore.IsVisible = false;
            foreach (var button in operationButtons)
                panel.Children.Add(button);
            panel.Children.Add(btnMore);

            // Guards against re-entry: changing button visibility can change the panel bounds,
            // which raises PropertyChanged and calls Update again.
            var updating = false;
            void Update()
            {
                if (updating)
                    return;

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

            // Bounds are not known until layout has run after attaching, so the first update is
            // posted at background priority.
            panel.AttachedToVisualTree += (_, _) =>
                Dispatcher.UIThread.Post(Update, DispatcherPriority.Background);
            panel.PropertyChanged += (_, e) =>
            {
                if (e.Property == Visual.BoundsProperty)
                    Update();
            };

            return panel;
        }

        /// <summary>
        /// Shows a modal dialog for a new price. Limit checks run on every value change, tick
        /// alignment is checked on confirm, and the change goes out through OrderFollowLocal as a
        /// limit order with the order's quantity.
        /// </summary>
        private async Task ShowModifyPriceDialog(OrderInfo order)
        {
            if (order == null || !order.IsOpen())
                return;

            var minTick = GetOrderMinTick(order);
            var allowNegativePrice = order.ProductClass == ProductClass.Arbitrage;
            // Example: a futures order priced at 0 or NaN starts the field at 0 and shows "--" as
            // its current price; an arbitrage order priced -5 keeps -5.
            var currentPrice = double.IsNaN(order.Price) || double.IsInfinity(order.Price) || (order.Price <= 0d && !allowNegativePrice)
                ? 0m
                : (decimal)order.Price;
            // Limits are read once when the dialog opens; later quote changes do not reach the
            // validator.
            var priceLimits = ResolveOrderPriceLimits(order);

            var priceField = new PriceInputField(string.Empty, 36, 15, 20)
            {
                Value = currentPrice,
                MinTick = minTick,
                RoundToTickOnLostFocus = false,
                EnableTypePopup = false,
                AllowNegative = allowNegativePrice,
                PriceValidator = value => GetPriceLimitValidationMessage(value, priceLimits.upperLimitPx, priceLimits.lowerLimitPx),
                Height = 36,
                MinWidth = 140,
            };

            var confirmed = false;
            var acctTag = CurrentAccount?.AccountID;

            var infoPanel = new FxStackPanel { Spacing = 6 };
            void AddInfoLine(string label, string val, IBrush? fg = null)
            {
                var row = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(new FxTextBlock
                {
                    Text = label,
                    Foreground = Themes.Brushes["Brush.TextSecondary"],
                    Width = 56,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                row.Children.Add(new FxTextBlock
                {
                    Text = val,
                    Foreground = fg ?? Themes.Brushes["Brush.TextPrimary"],
                    VerticalAlignment = VerticalAlignment.Center,
                });
                infoPanel.Children.Add(row);
            }
            AddInfoLine("合约：", order.Symbol);
            var dirStr = order.OrderSide.GetEnumDescription() + " " + order.Offset.GetEnumDescription();
            var dirBrush = order.OrderSide == OrderSide.Buy
                ? Themes.Brushes["Brush.DataRise"]
                : Themes.Brushes["Brush.DataFall"];
            AddInfoLine("方向：", dirStr, dirBrush);
            AddInfoLine("委托量：", $"{order.Quantity} 手");
            AddInfoLine("当前价：", currentPrice <= 0m && !allowNegativePrice ? "--" : currentPrice.ToString("G"));

            var inputRow = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0),
            };
            inputRow.Children.Add(new FxTextBlock
            {
                Text = "新价格：",
                Foreground = Themes.Brushes["Brush.TextSecondary"],
                Width = 56,
                VerticalAlignment = VerticalAlignment.Center,
            });
            inputRow.Children.Add(priceField);

            var priceRow = new FxStackPanel { Spacing = 0 };
            priceRow.Children.Add(inputRow);

            FxButton btnConfirm = new()
            {
                Content = "确认改价",
                Variant = GalvaRiaButtonVariant.Primary,
                Size = GalvaRiaControlSize.Standard,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            FxButton btnCancel = new()
            {
                Content = "取消",
                Variant = GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Standard,
                Cursor = new Cursor(StandardCursorType.Hand),
            };

            var btnRow = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
            };
            btnRow.Children.Add(btnConfirm);
            btnRow.Children.Add(btnCancel);

            var dialogContent = new FxStackPanel
            {
                Spacing = 0,
                Margin = new Thickness(16, 14, 16, 12),
                MinWidth = 260,
                Children =
                {
                    infoPanel,
                    priceRow,
                    btnRow,
                }
            };

            GalvaRiaWindow dialogWindow = new(
                $"改价 — {order.Symbol}",
                dialogContent,
                width: 292,
                height: 238,
                showTitle: false,
                closeMode: GalvaRiaWindowCloseMode.ApplicationCloses)
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                TitleAlignment = GalvaRiaWindowTitleAlignment.Center,
                TitleBarBottomBorderThickness = 0,
                ShowMinimizeButton = false,
                ShowMaximizeButton = false,
                ShowCloseButton = true,
                ShowWindowInTaskbar = false,
                AllowWindowResize = false,
            };
            dialogWindow.SetWindowBackgroundKey("Brush.SurfaceTertiary");
            var actionTracker = TradeControlActionTracker.Attach(dialogWindow, "委托列表");
            dialogWindow.Closed += (_, _) => actionTracker.Dispose();

            btnCancel.Click += (_, _) => dialogWindow.Close();

            // Enter and the confirm button both call this. The confirmed flag makes a second call
            // return, so the price change is sent only once.
            async Task OnConfirm()
            {
                try
                {
                    if (confirmed) return;
                    if (!ValidatePriceAgainstLimits()) return;
                    if (!priceField.ValidateTickAlignment()) return;
                    confirmed = true;
                    var newPrice = priceField.Value;
                    // The dialog closes before the request is awaited, so the result is reported
                    // in a toast rather than in the dialog.
                    dialogWindow.Close();
                    // A zero or negative price is sent only for arbitrage; otherwise the dialog
                    // closes without sending anything.
                    if (newPrice > 0m || allowNegativePrice)
                    {
                        TradeCbas.ReportOrderModifySubmitted(true);
                        var r = await Trade.OrderService.OrderFollowLocal(
                            order, OrderType.Limit, "改单",
                            (double)newPrice,
                            null, null,
                            order.Quantity);
                        if (r.IsError)
                        {
                            TradeOperationHelper.ShowErrorToast("改价失败", r.ErrorMsg, acctTag);
                        }
                        else
                        {
                            TradeOperationHelper.ShowSuccessToast("改单已提交",
                                $"{order.Symbol},价{newPrice:G},量{order.Quantity}", acctTag);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TradeOperationHelper.HandleTradeError("改价", ex, acctTag);
                }
            }

            btnConfirm.Click += async (_, _) => await OnConfirm();
            priceField.ValueChanged += _ => ValidatePriceAgainstLimits();
            // Runs once before showing, so the confirm button starts disabled if the current price
            // is already outside a limit.
            ValidatePriceAgainstLimits();

            priceField.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    _ = OnConfirm();
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    dialogWindow.Close();
                    e.Handled = true;
                }
            };

            // Besides returning the result, this enables or disables the confirm button and
            // changes its cursor.
            bool ValidatePriceAgainstLimits()
            {
                var error = GetPriceLimitValidationMessage(priceField.Value, priceLimits.upperLimitPx, priceLimits.lowerLimitPx);
                btnConfirm.IsEnabled = error == null;
                btnConfirm.Cursor = error == null ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow);
                return error == null;
            }

            // Modal on the owning window when there is one; otherwise the dialog opens as a plain
            // window and the method returns at once.
            if (this.GetVisualRoot() is Window owner)
                await dialogWindow.ShowDialog(owner);
            else
                dialogWindow.Show();
        }

        private static Border CreateInlineActionText(string text, Color color)
        {
            var border = new FxBorder
            {
                Background = Avalonia.Media.Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            border.Child = new FxTextBlock
            {
                Text = text,
                Foreground = new ImmutableSolidColorBrush(color),
                VerticalAlignment = VerticalAlignment.Center,
            };
            return border;
        }

        /// <summary>
        /// Commits an inline edit. The text is parsed, an unchanged value is ignored, the price
        /// limits are checked, the user confirms if the setting asks for it, and the change is sent
        /// through OrderFollowLocal with the new price and quantity.
        /// </summary>
        private async Task ApplyOrderCellEditAsync(OrderInfo order, bool editPrice, string? text)
        {
            if (CurrentAccount == null || order == null || !order.IsOpen())
                return;

            double nextPrice = order.Price;
            int nextQty = order.Quantity;

            if (editPrice)
            {
                var allowNegativePrice = order.ProductClass == ProductClass.Arbitrage;
                // Unparsable text, or a non-positive price outside arbitrage, drops the edit
                // without a message.
                if (!double.TryParse(text, out nextPrice) || (nextPrice <= 0 && !allowNegativePrice))
                    return;
            }
            else if (!int.TryParse(text, out nextQty) || nextQty <= 0)
            {
                return;
            }

            // Example: changing the price from 3600 to 3600.0000001 counts as unchanged and sends
            // nothing.
            if (Math.Abs(nextPrice - order.Price) < 0.000001 && nextQty == order.Quantity)
                return;

            var acctTag = CurrentAccount?.AccountID;
            if (editPrice)
            {
                var priceLimitMessage = GetOrderPriceLimitValidationMessage(order, (decimal)nextPrice);
                if (priceLimitMessage != null)
                {
                    TradeOperationHelper.ShowErrorToast("改单失败", priceLimitMessage, acctTag);
                    return;
                }
            }
            TradeCbas.ReportOrderModifySubmitted(editPrice);
            // The confirmation dialog appears only when the quick-modify confirm setting is on.
            // Without an owning window, the edit is dropped.
            if (ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings => settings.General.QuickModifyConfirm))
            {
                var owner = this.GetVisualRoot() as Window;
                if (owner == null)
                    return;

                var buySell = order.OrderSide == OrderSide.Buy ? "买" : "卖";
                var sec = TradeSecurityResolver.Resolve(order.Symbol, order.Exchange);
                var priceText = editPrice ? TradeNumericFormat.Format(nextPrice, TradeFieldKind.Price, sec) : TradeNumericFormat.Format(order.Price, TradeFieldKind.Price, sec);
                var (confirmed, suppressFuturePrompts) = await OrderConfirmDialog.ShowEntrustAsync(
                    owner,
                    order.Symbol,
                    buySell,
                    order.Offset.GetEnumDescription(),
                    priceText,
                    nextQty,
                    "确认要发出改价后的委托吗？",
                    disclaimer: null);
                if (!confirmed)
                    return;
                // Ticking the option not to ask again turns the setting off for later edits.
                if (suppressFuturePrompts)
                    DisableQuickModifyConfirmSetting();
            }

            try
            {
                // A quantity-only edit keeps the order's current price.
                var fillPrice = editPrice ? nextPrice : order.Price;
                var result = await Trade.OrderService.OrderFollowLocal(
                    order, OrderType.Limit, "改单", fillPrice, null, null, nextQty);
                if (result.IsError)
                {
                    TradeOperationHelper.ShowErrorToast("改单失败", result.ErrorMsg, acctTag);
                    return;
                }

                TradeOperationHelper.ShowSuccessToast("改单已提交",
                    $"{order.Symbol},价{fillPrice:G},量{nextQty}", acctTag);
            }
            catch (Exception ex)
            {
                TradeOperationHelper.HandleTradeError("改单", ex, acctTag);
            }
        }

        private static void DisableQuickModifyConfirmSetting()
        {
            ConfigAccessor.SetProperty<TradeSettingsConfig, bool>(settings => settings.General.QuickModifyConfirm, false);
        }

        /// <summary>
        /// Rebuilds the grid rows: orders hidden for the account's product features are removed,
        /// then the status and product filters are applied, then the current sort.
        /// </summary>
        private void ApplyFilter()
        {
            // Close any inline editor first — the cell it points at is about to be recycled.
            _activeInlineEditControl?.CloseEditor();

            // The matching rows are collected and sorted in a separate list and then copied in, so
            // the bound collection changes once per row instead of being sorted in place.
            var matchingOrders = new List<OrderInfo>();

            foreach (var order in _allOrders)
            {
                if (!TradeProductFeatures.IsVisible(order.ProductClass, CurrentAccount)) continue;
                var matchStatus = MatchStatusFilter(order, _currentStatusFilter);
                // ProductClass.Product means every product class.
                var matchProduct = _currentProductFilter == ProductClass.Product ||
                                   order.ProductClass == _currentProductFilter;
                if (matchStatus && matchProduct)
                    matchingOrders.Add(order);
            }

            var sorted = SortOrders(matchingOrders).ToList();
            _filteredOrders.Clear();
            foreach (var order in sorted)
                _filteredOrders.Add(order);
            UpdateOrderFilterButtonText();
            UpdateOperationColumnVisibility();

            ColumnStateManager.RequestRefreshSortVisuals(_grid);
        }

        /// <summary>
        /// When the new contract calls for another product filter, that filter is applied and
        /// announced to TradeContext; when it matches the current one, nothing changes.
        /// </summary>
        private void SyncProductFilterFromContract(Code_F code)
        {
            var productClass = TradeProductFilterLinkage.ResolveProductClass(code, QuerySupport.ContractInfosFromQuotes);
            var linkedFilter = TradeProductFilterLinkage.ResolveLinkedFilter(_currentProductFilter, productClass, CurrentAccount);
            if (linkedFilter == _currentProductFilter)
                return;

            ApplyProductFilter(linkedFilter, publishLinkage: true);
        }

        /// <summary>
        /// Filter changes coming in from TradeContext close an open filter popup, whose chips would
        /// show the old state, and are not published back.
        /// </summary>
        protected override void OnProductFilterChanged(ProductClass productFilter)
        {
            _filterMenuPopup?.Close();
            ApplyProductFilter(productFilter, publishLinkage: false);
        }

        /// <summary>
        /// Also saves the status filter for the session and refreshes the rows and button text.
        /// Only filter changes that start here are published to TradeContext.
        /// </summary>
        private void ApplyProductFilter(ProductClass productFilter, bool publishLinkage)
        {
            _currentProductFilter = productFilter;

            SaveRuntimeFilterState();

            ApplyFilter();
            UpdateOrderFilterButtonText();

            if (publishLinkage)
                TradeContext?.SetProductFilter(productFilter, this);
        }

        /// <summary>
        /// Publishes the first real row's contract. When no row matches, the contract comes from
        /// the linkage helper's first contract for the product filter; a null or bad code publishes
        /// nothing.
        /// </summary>
        private void PublishFirstContractForCurrentFilter()
        {
            if (TradeContext == null) return;

            var firstContract = _filteredOrders.FirstOrDefault(order => !IsSummaryRow(order));
            Code_F? code = firstContract != null
                ? new Code_F(firstContract.Symbol, firstContract.Exchange)
                : TradeProductFilterLinkage.ResolveFirstContract(_currentProductFilter, QuerySupport.ContractInfosFromQuotes, CurrentAccount);
            if (code != null && !code.IsBad)
                TradeContext.CurrentContract = code;
        }

        /// <summary>
        /// With no usable sort column, orders are sorted newest first by the night-adjusted time
        /// key. Otherwise they follow the column key, with the row key as a tie-breaker so equal
        /// keys keep a stable order.
        /// </summary>
        private IEnumerable<OrderInfo> SortOrders(IEnumerable<OrderInfo> orders)
        {
            if (_currentSortColumn == null || string.IsNullOrEmpty(_currentSortColumn.SortMemberPath))
                return orders.OrderByDescending(GetOrderTimeSortKey);

            return _currentSortDirection == ListSortDirection.Descending
                ? orders.OrderByDescending(order => GetOrderSortKey(order, _currentSortColumn), TradeSortComparer).ThenBy(GetOrderRowKey, StringComparer.Ordinal)
                : orders.OrderBy(order => GetOrderSortKey(order, _currentSortColumn), TradeSortComparer).ThenBy(GetOrderRowKey, StringComparer.Ordinal);
        }

        private void ResortFilteredOrders(DataGridColumn sortColumn, bool ascending)
        {
            if (sortColumn == null || string.IsNullOrEmpty(sortColumn.SortMemberPath))
                return;

            // Only real rows are kept; summary rows are not put back after this resort.
            var ordered = ascending
                ? _filteredOrders.Where(order => !IsSummaryRow(order))
                    .OrderBy(order => GetOrderSortKey(order, sortColumn), TradeSortComparer)
                    .ThenBy(GetOrderRowKey, StringComparer.Ordinal)
                    .ToList()
                : _filteredOrders.Where(order => !IsSummaryRow(order))
                    .OrderByDescending(order => GetOrderSortKey(order, sortColumn), TradeSortComparer)
                    .ThenBy(GetOrderRowKey, StringComparer.Ordinal)
                    .ToList();

            _filteredOrders.Clear();
            foreach (var order in ordered)
                _filteredOrders.Add(order);
        }

        /// <summary>
        /// Times after 20:00 move back one day, so night-session orders sort before the next day
        /// session. Example: 21:30 becomes -02:30 and 09:15 stays 09:15, so a newest-first sort
        /// puts 09:15 above 21:30.
        /// </summary>
        private static TimeSpan GetOrderTimeSortKey(OrderInfo? order)
        {
            var time = order?.OrderTime.TimeOfDay ?? TimeSpan.Zero;
            return time > NightSessionThreshold ? time - TimeSpan.FromHours(24) : time;
        }

        private static readonly TimeSpan NightSessionThreshold = new(20, 0, 0);

        /// <summary>
        /// The cancellable-quantity and order-time columns use the keys computed here; every other
        /// column goes through the base class's GetTradeSortKey.
        /// </summary>
        private static object? GetOrderSortKey(OrderInfo? order, DataGridColumn? sortColumn)
        {
            if (string.Equals(sortColumn?.SortMemberPath, CancellableQuantitySortMemberPath, StringComparison.Ordinal))
                return GetCancellableQuantity(order);

            if (string.Equals(sortColumn?.SortMemberPath, nameof(OrderInfo.OrderTime), StringComparison.Ordinal))
                return GetOrderTimeSortKey(order);

            return GetTradeSortKey(order, sortColumn);
        }

        /// <summary>
        /// Double-clicking an open order cancels it, with a confirmation when the setting asks for
        /// one. A double-click on a summary row clears the selection.
        /// </summary>
        private async void OnGridDoubleTapped(object? s, TappedEventArgs e)
        {
            if (_grid.SelectedItem is OrderInfo selectedOrder && IsSummaryRow(selectedOrder))
            {
                _grid.SelectedItem = null;
                e.Handled = true;
                return;
            }

            if (e.Source is Visual sourceVisual)
            {
                // Walks up from the clicked element to the grid; a double-click inside a price or
                // quantity editor, or an inline-edit host, is swallowed so it cannot cancel the
                // order.
                for (Visual? current = sourceVisual; current != null && !ReferenceEquals(current, _grid); current = current.GetVisualParent())
                {
                    if (current is PriceInputField || current is QtyInputField || current is StyledElement styled && styled.Classes.Contains("order-inline-edit-host"))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }

            if (_grid.SelectedItem is not OrderInfo order || IsSummaryRow(order))
                return;
            if (!order.IsOpen() || CurrentAccount == null)
                return;

            var acctTag = CurrentAccount?.AccountID;
            TradeCbas.ReportOrderListOperation("双击撤单");
            try
            {
                if (ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings => settings.General.ConfirmDoubleClickOrderActions))
                {
                    var owner = this.GetVisualRoot() as Window;
                    if (owner == null)
                        return;

                    var buySell = order.OrderSide.GetEnumDescription() + order.Offset.GetEnumDescription();
                    if (!await OrderConfirmDialog.ShowCancelOrderAsync(owner, order.Symbol, buySell))
                        return;
                }

                await SubmitCancelOrderAsync(order, acctTag);
            }
            catch (Exception ex)
            {
                TradeOperationHelper.HandleTradeError("撤单", ex, acctTag);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Cancels the selected row; the operation buttons select their order first so that this
        /// acts on it.
        /// </summary>
        private async Task CancelSelectedOrderAsync()
        {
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
        /// Cancels every open order in _allOrders that passes the feature visibility and product
        /// filter. The status filter is ignored, and nothing is sent when no order is open.
        /// </summary>
        private async Task CancelAllOrdersAsync()
        {
            if (CurrentAccount == null)
                return;

            var acctTag = CurrentAccount?.AccountID;
            TradeCbas.ReportOrderListOperation("撤销所有挂单");
            try
            {
                var openOrders = _allOrders.Where(o =>
                {
                    if (!TradeProductFeatures.IsVisible(o.ProductClass, CurrentAccount))
                        return false;
                    return (_currentProductFilter == ProductClass.Product || o.ProductClass == _currentProductFilter) && o.IsOpen();
                }).ToList();

                if (openOrders.Count > 0)
                {
                    var result = await Trade.CancelOrderService.CancelAllAsync(openOrders);
                    if (result == null || result.IsError)
                    {
                        TradeOperationHelper.ShowErrorToast("批量撤单失败", FormatCancelError(result), acctTag);
                        return;
                    }

                    TradeOperationHelper.ShowSuccessToast("批量撤单已提交",
                        $"共 {openOrders.Count} 笔委托", acctTag);
                }
            }
            catch (Exception ex)
            {
                TradeOperationHelper.HandleTradeError("批量撤单", ex, acctTag);
            }
        }

        /// <summary>
        /// Reads CurrentAccount again, since the account may have changed while earlier steps were
        /// awaited.
        /// </summary>
        private async Task SubmitCancelOrderAsync(OrderInfo order, string? acctTag)
        {
            var account = CurrentAccount;
            if (account == null)
            {
                TradeOperationHelper.ShowErrorToast("撤单失败", "原因：账户已退出或未登录", acctTag);
                return;
            }

            var request = new CancelOrderArg
            {
                OrderID = order.OrderID,
                Exchange = order.Exchange,
                Symbol = order.Symbol,
            };
            var result = await TradeCallerService.CancelOrder(account, request);
            if (result == null || result.IsError)
            {
                TradeOperationHelper.ShowErrorToast("撤单失败", FormatCancelError(result), acctTag);
                return;
            }

            TradeOperationHelper.ShowSuccessToast("撤单已提交",
                $"{order.Symbol},{order.OrderSide.GetEnumDescription()},{order.Quantity}手", acctTag);
        }

        /// <summary>
        /// A failure with no message gets a generic reason instead of an empty text.
        /// </summary>
        private static string FormatCancelError(ResultInfo? result)
        {
            var message = result?.ErrorMsg;
            return string.IsNullOrWhiteSpace(message)
                ? "原因：柜台拒绝撤单或未返回明确原因"
                : "原因：" + message;
        }

        /// <summary>
        /// Cancels the selected order and waits for the cancel to finish, then sends a new order
        /// for the remaining quantity at a price from the quote service.
        /// </summary>
        private async Task FollowOrderAsync(string type)
        {
            var order = _grid.SelectedItem as OrderInfo;
            if (order == null || IsSummaryRow(order) || !order.IsOpen() || CurrentAccount == null)
                return;
            if (order.IsMixedOffsetArbitrage())
            {
                TradeOperationHelper.ShowErrorToast("跟进失败",
                    "两腿开平方向不一致的套利委托不支持跟单，只能撤单",
                    CurrentAccount?.AccountID);
                return;
            }
            var followAccount = CurrentAccount;

            var acctTag = followAccount?.AccountID;
            TradeCbas.ReportOrderListOperation(GetFollowOperationLabel(type));

            try
            {
                // If cancelling fails or times out, no new order is sent, so the original order is
                // never doubled.
                var cancelResult = await Trade.CancelOrderService.CancelAndAwaitAsync(followAccount, order);
                if (cancelResult == null || cancelResult.IsError)
                {
                    LogHelper.Trade.LogWarn("FollowOrder(" + type + "): 撤单失败 " + order.OrderID);
                    var errMsg = cancelResult?.ErrorMsg ?? "撤单超时或无响应";
                    TradeOperationHelper.ShowErrorToast("跟进失败", "撤单失败：" + errMsg, acctTag);
                    return;
                }

                // The remaining quantity comes from the current instance of the order in
                // _allOrders, since fills may have arrived as new instances during the cancel.
                // If it has meanwhile filled completely, nothing new is sent.
                var latestOrder = _allOrders.FirstOrDefault(current => GetOrderRowKey(current) == GetOrderRowKey(order)) ?? order;
                var remainQty = Math.Max(0, latestOrder.Quantity - latestOrder.Filled);
                // Example: a 10-lot order with 7 filled by now sends 3 lots; if all 10 have
                // filled, nothing is sent.
                if (remainQty <= 0)
                    return;

                var orderType = type switch
                {
                    "cpt" => OrderType.Conditional,
                    "line" => OrderType.Queued,
                    "over" => OrderType.Over,
                    "market" => OrderType.Market,
                    _ => OrderType.Limit
                };
                // The requested type picks the quote price; ResolveFollowSubmitOrderType decides
                // the type sent. Example: "cpt" reads the counter price for Conditional and sends
                // it as Limit.
                var submitOrderType = ResolveFollowSubmitOrderType(orderType);

                var newPrice = order.Price;
                bool allowNegativePrice = order.ProductClass == ProductClass.Arbitrage;

                var tradeQuoteService = ServiceLocator.GetService<ITradeQuoteService>();
                // A NaN quote, or a non-positive one outside arbitrage, is not used.
                if (tradeQuoteService != null
                    && tradeQuoteService.GetOrderQuote(order.Symbol, order.Exchange, orderType, order.OrderSide, out var quote)
                    && !double.IsNaN(quote) && (quote > 0 || allowNegativePrice))
                {
                    newPrice = quote;
                }
                else if (orderType == OrderType.Queued && tradeQuoteService != null
                    && tradeQuoteService.GetQuoteInfo(order.Symbol, order.Exchange, out var queuedQuote) && queuedQuote != null)
                {
                    // Queued fallback: a buy follows bid 1 and a sell ask 1; if that price is
                    // unusable, the last price is used. Otherwise the order's own price is kept.
                    newPrice = order.OrderSide == OrderSide.Buy ? queuedQuote.BidPrice1 : queuedQuote.AskPrice1;
                    if (double.IsNaN(newPrice) || (newPrice <= 0 && !allowNegativePrice))
                        newPrice = queuedQuote.LastPrice;
                }

                var newOrder = new SendOrderArg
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
                    LegSecondHedgeFlag = order.LegSecondHedgeFlag,
                };

                var tradeCaller = ServiceLocator.GetService<GalvaRia.Interface.Trade.ITradeCallerService>();
                if (tradeCaller == null)
                {
                    TradeOperationHelper.ShowErrorToast("跟进失败", "交易服务未就绪", acctTag);
                    return;
                }

                var result = await tradeCaller.SendOrder(followAccount, newOrder);
                // A missing result or a result that reports an error shows the failure toast.
                if (result == null || result.IsError)
                {
                    TradeOperationHelper.ShowErrorToast("跟进失败", result?.ErrorMsg ?? "下单超时或无响应", acctTag);
                    return;
                }

                var followLabel = type switch
                {
                    "cpt" => "对价",
                    "line" => "排队",
                    "over" => "超价",
                    "market" => "涨跌停价",
                    _ => type
                };
                TradeOperationHelper.ShowSuccessToast(followLabel + "跟进已提交",
                    $"{order.Symbol},{remainQty}手,新价{newPrice:G}", acctTag);
            }
            catch (Exception ex)
            {
                TradeOperationHelper.HandleTradeError("追单", ex, acctTag);
            }
        }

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
        /// Market, Conditional and Over are sent as Limit at the price found for them; other types
        /// are sent unchanged.
        /// </summary>
        private static OrderType ResolveFollowSubmitOrderType(OrderType requestedOrderType)
        {
            return requestedOrderType is OrderType.Market or OrderType.Conditional or OrderType.Over
                ? OrderType.Limit
                : requestedOrderType;
        }

        /// <summary>
        /// Starts a continuous follow on the selected order through ContinuousFollowPriceRunner.
        /// The active key set makes sure one order has at most one follow running across all
        /// widgets.
        /// </summary>
        private async Task RunContinuousFollowPriceAsync()
        {
            if (_grid.SelectedItem is not OrderInfo order || IsSummaryRow(order) || !order.IsOpen() || CurrentAccount == null)
                return;
            if (order.IsMixedOffsetArbitrage())
            {
                TradeOperationHelper.ShowErrorToast("连续追价未启动",
                    "两腿开平方向不一致的套利委托不支持跟单，只能撤单",
                    CurrentAccount?.AccountID);
                return;
            }

            var followAccount = CurrentAccount!;
            // After Dispose the source is null, so an already cancelled token is used and the
            // runner stops at once.
            var cancellationToken = _continuousFollowCancellation?.Token ?? new CancellationToken(true);
            var accountTag = followAccount.AccountID;
            // Company, counter, account and order ID joined with the unit-separator character,
            // which keeps the same OrderID under different accounts apart.
            var activeKey = $"{followAccount.CompanyID}\u001F{followAccount.CounterID}\u001F{accountTag}\u001F{order.OrderID}";
            if (!s_activeContinuousFollowOrders.TryAdd(activeKey, 0))
            {
                TradeOperationHelper.ShowErrorToast("连续追价未启动", "该委托正在连续追价", accountTag);
                return;
            }

            TradeCbas.ReportOrderListOperation("连续跟进");
            try
            {
                var callerService = ServiceLocator.TryGetService<GalvaRia.Interface.Trade.ITradeCallerService>();
                var quoteService = ServiceLocator.TryGetService<ITradeQuoteService>();
                if (callerService == null || quoteService == null)
                {
                    TradeOperationHelper.ShowErrorToast("连续追价失败", "交易或行情服务未就绪", accountTag);
                    return;
                }

                // Settings are read once at start; changes made while the follow runs do not reach
                // it.
                var followSettings = ConfigAccessor.Get<TradeSettingsConfig>().FollowPrice;
                var settings = ContinuousFollowPriceSettings.From(followSettings);
                var gateway = new OrderListContinuousFollowPriceGateway(Trade, callerService, quoteService);
                var runner = new ContinuousFollowPriceRunner(gateway);
                var result = await runner.RunAsync(followAccount, order, settings, cancellationToken);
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
                // The key is removed on every path, including early returns and exceptions, so the
                // order can be followed again later.
                s_activeContinuousFollowOrders.TryRemove(activeKey, out _);
            }
        }

        /// <summary>
        /// Submitted shows the step or market label and the price when known; Filled shows the
        /// quantity, or the runner's message when the quantity is 0; Stopped and any other outcome
        /// show an error toast.
        /// </summary>
        private static void ShowContinuousFollowPriceResult(
            OrderInfo order,
            string accountTag,
            ContinuousFollowPriceSettings settings,
            ContinuousFollowPriceResult result)
        {
            if (result.Outcome == ContinuousFollowPriceOutcome.Submitted)
            {
                var label = settings.UseMarketPrice ? "市价" : "阶梯";
                var priceSuffix = double.IsNaN(result.Price)
                    ? string.Empty
                    : ",价格" + TradeNumericFormat.Format(
                        result.Price,
                        TradeFieldKind.Price,
                        TradeSecurityResolver.Resolve(order.Symbol, order.Exchange));
                TradeOperationHelper.ShowSuccessToast(label + "追价已提交",
                    $"{order.Symbol},{result.Quantity}手{priceSuffix}", accountTag);
                return;
            }

            if (result.Outcome == ContinuousFollowPriceOutcome.Filled)
            {
                var toastMessage = result.Quantity > 0
                    ? $"{order.Symbol},{result.Quantity}手追价委托已成交"
                    : result.Message;
                TradeOperationHelper.ShowSuccessToast("连续追价已结束", toastMessage, accountTag);
                return;
            }

            var title = result.Outcome == ContinuousFollowPriceOutcome.Stopped ? "连续追价已停止" : "连续追价失败";
            TradeOperationHelper.ShowErrorToast(title, result.Message, accountTag);
        }

        public override void Dispose()
        {
            // The exchange leaves null behind, so later follows get a cancelled token and Dispose
            // can run more than once without cancelling twice.
            var cts = Interlocked.Exchange(ref _continuousFollowCancellation, null!);
            cts?.Cancel();
            cts?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// With no account the lists are cleared on the UI thread; otherwise the account's cached
        /// orders are loaded through Refresh.
        /// </summary>
        protected override async Task OnAccountSwitchedAsync(BrokerAccount? account)
        {
            if (account == null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _allOrders.Clear();
                    _filteredOrders.Clear();
                });
                return;
            }

            var list = Trade.OrderDataCenter.Get(account);
            await Dispatcher.UIThread.InvokeAsync(() => Refresh(list));
        }

        protected override void SubscribeToDataEvents()
        {
            Trade.OrderDataCenter.OrderDataChanged += OnOrderChanged;
        }

        protected override void UnsubscribeFromDataEvents()
        {
            Trade.OrderDataCenter.OrderDataChanged -= OnOrderChanged;
        }

        /// <summary>
        /// The event may fire for any account and on any thread; events for other accounts are
        /// ignored, and changes to the lists are made on the UI thread.
        /// </summary>
        private void OnOrderChanged(BrokerAccount acct, OrderInfo? info)
        {
            if (CurrentAccount == null || !acct.Equals(CurrentAccount))
                return;

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    if (info == null)
                    {
                        // A null order means the whole list changed, so the account's full cached
                        // list is reloaded.
                        Refresh(Trade.OrderDataCenter.Get(acct));
                        return;
                    }

                    for (int i = 0; i < _allOrders.Count; i++)
                    {
                        // Orders are matched by OrderID. The stored instance is replaced, or
                        // removed once TradeDisplayFilter no longer shows it, and ApplyFilter then
                        // rebuilds the rows.
                        if (_allOrders[i]?.OrderID == info.OrderID)
                        {
                            if (TradeDisplayFilter.ShouldShow(info))
                                _allOrders[i] = info;
                            else
                                _allOrders.RemoveAt(i);
                            ApplyFilter();
                            return;
                        }
                    }

                    if (!TradeDisplayFilter.ShouldShow(info))
                    {
                        ApplyFilter();
                        return;
                    }

                    // New orders are inserted at the front; ApplyFilter sorts the displayed rows
                    // again anyway.
                    _allOrders.Insert(0, info);
                    ApplyFilter();
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError("OnOrderChanged error: " + ex.ToString());
                }
            });
        }

        /// <summary>
        /// Replaces _allOrders with the orders TradeDisplayFilter shows, ordered by the saved
        /// column sort. When ApplySavedColumnSort returns null they are ordered newest first. A
        /// null list leaves the grid empty.
        /// </summary>
        private void Refresh(List<OrderInfo>? list)
        {
            _allOrders.Clear();
            if (list != null)
            {
                var visibleList = list.Where(TradeDisplayFilter.ShouldShow);
                var appliedSort = ApplySavedColumnSort(visibleList.ToList(), _grid);
                if (appliedSort == null)
                    appliedSort = visibleList.OrderByDescending(o => o.OrderTime);
                foreach (var o in appliedSort)
                    _allOrders.Add(o);
            }
            ApplyFilter();
        }
        /// <summary>
        /// Asks the data center for fresh orders, then reloads them on the UI thread. Errors that
        /// escape SafeRefresh are logged and not shown.
        /// </summary>
        public override async Task RefreshAsync()
        {
            try
            {
                if (CurrentAccount == null)
                    return;

                await SafeRefresh(this, async () =>
                {
                    await Trade.OrderDataCenter.Request(
                        CurrentAccount!, "manual-refresh");
                    var list = Trade.OrderDataCenter.Get(CurrentAccount);
                    await Dispatcher.UIThread.InvokeAsync(() => Refresh(list));
                });
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("OrderListWidget.RefreshAsync top-level error: " + ex.ToString());
            }
        }

        /// <summary>
        /// The order list comes only from data-center events and refresh requests, so there is no
        /// separate feed to start or stop.
        /// </summary>
        public override void StartDataFeed() { }
        public override void StopDataFeed() { }
    }
}
