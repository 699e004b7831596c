/*
 * Shows an account's trade executions in a grid, with a total row appended last, and links the
 * grid to a shared trade context. Executions arrive as a full list through Refresh or one at a
 * time through OnTxnChanged. Both keep _allTransactions and the _execIndex lookup in step, then
 * call ApplyFilter. ApplyFilter narrows _allTransactions by product class and account visibility,
 * sorts it, fills _filteredTransactions and rebuilds the total row. Selecting a row publishes its
 * contract to the context. An incoming contract or product filter selects or filters rows
 * silently, so the change is not published back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.CompositeControl.Trade.Lists;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.TransactionWidget;

public class TransactionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver
{
    /// <summary>
    /// Minimum width handed to the horizontal scroll host; below this width the grid scrolls rather
    /// than squeezing its columns.
    /// </summary>
    private const double TransactionWidgetMinWidth = 672d;
    /// <summary>
    /// Marker ExecutionID that tells the synthetic total row apart from real executions.
    /// IsSummaryRow compares against it with an ordinal comparison.
    /// </summary>
    private const string SummaryRowExecutionId = "__GALVARIA_TRANSACTION_SUMMARY__";
    private FxDataGrid? _grid;
    /// <summary>
    /// Every execution that passed TradeDisplayFilter for the current account, before the product
    /// filter is applied.
    /// </summary>
    private readonly ObservableCollection<TransactionInfo> _allTransactions = new();
    /// <summary>
    /// The rows the grid actually binds to: filtered and sorted executions, plus at most one total
    /// row at the end.
    /// </summary>
    private readonly ObservableCollection<TransactionInfo> _filteredTransactions = new();
    /// <summary>
    /// Maps ExecutionID to its position in _allTransactions so an update can replace a row in
    /// place. It goes stale whenever rows are inserted or removed, which is why RebuildExecIndex
    /// follows every such change.
    /// </summary>
    private readonly Dictionary<string, int> _execIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Number of real rows in _filteredTransactions, excluding the total row. Both the filter
    /// button and the total row label show it.
    /// </summary>
    private int _realRowCount;
    /// <summary>
    /// Set only while SelectTransactionSilently changes the selection. OnGridSelectionChanged
    /// checks it so a selection made from outside is not published back to the trade context.
    /// </summary>
    private bool _suppressSelectionSync;
    /// <summary>
    /// Symbol|Exchange key of the last contract this widget published. It stops the same contract
    /// being republished when the selection moves between rows of one contract.
    /// </summary>
    private string? _lastSyncedSelectionKey;
    private FxButton? _filterBtn;
    private FxContextMenu? _filterMenu;
    private ProductClass _currentProductFilter = ProductClass.Futures;
    private FxContextMenu? _contextMenu;

    public Security security
    {
        get => null!;
        set
        {
            // Ignored until BuildContent has created the grid, and for null or bad securities.
            if (Security.IsNullOrBad(value) || _grid == null)
            {
                return;
            }

            var instrumentId = value.Code?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(instrumentId))
            {
                return;
            }

            // Only the first real row with a matching symbol is selected, compared
            // case-insensitively. Unlike OnContractChanged, the exchange is not compared here.
            var target = _filteredTransactions.FirstOrDefault(t => !IsSummaryRow(t) &&
                string.Equals(t.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                SelectTransactionSilently(target);
            }
        }
    }

    public TransactionWidget(ITrade trade) : base(trade)
    {
    }

    protected override bool ShowTradeContextGroupBar => false;

    protected override void OnContractChanged(Code_F code)
    {
        // A null or bad code changes neither the filter nor the selection.
        if (code == null || code.IsBad)
        {
            return;
        }

        // The product filter is synced first, because it can rebuild _filteredTransactions. The
        // search below must then run over the rows that are visible after the sync.
        SyncProductFilterFromContract(code);

        // A row matches only if both the symbol (ignoring case) and the exchange match. The
        // selection is made silently so this contract is not pushed back into the trade context
        // that just raised the change.
        var target = _filteredTransactions.FirstOrDefault(transaction =>
            !IsSummaryRow(transaction) &&
            string.Equals(transaction.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase) &&
            transaction.Exchange == code.Exchange);
        if (target != null)
        {
            SelectTransactionSilently(target);
        }
    }

    protected override Control BuildContent()
    {
        _grid = CreateTradeDataGrid(_filteredTransactions, "Transaction", () => _ = RefreshAsync());
        _grid.Margin = new Thickness(0);
        // Built-in column sorting is turned off, and OnGridHeaderTapped handles sorting instead.
        // Sorting then goes through ApplyFilter, which appends the total row after sorting, so the
        // total row stays last.
        _grid.CanUserSortColumns = false;
        TradeWidgetUiFactory.KeepLeadingColumnsVisible(_grid);
        AddColumns();
        _grid.SelectionChanged += OnGridSelectionChanged;
        // The handler is attached to the bubbling Tapped event on the whole grid. Taps outside a
        // column header are filtered out inside the handler.
        _grid.AddHandler(InputElement.TappedEvent, OnGridHeaderTapped, RoutingStrategies.Bubble, handledEventsToo: false);
        BuildContextMenu();

        return TradeWidgetUiFactory.CreateLeftAnchoredHorizontalScrollHost(_grid, TransactionWidgetMinWidth);
    }

    private void OnGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionSync)
        {
            return;
        }

        // The total row cannot be selected. Any attempt clears the selection and the
        // last-published key, so selecting any real row afterwards publishes again.
        if (_grid?.SelectedItem is TransactionInfo selectedSummary && IsSummaryRow(selectedSummary))
        {
            _grid.SelectedItem = null;
            _lastSyncedSelectionKey = null;
            return;
        }

        if (_grid?.SelectedItem is not TransactionInfo selectedTransaction)
        {
            _lastSyncedSelectionKey = null;
            return;
        }

        var selectionKey = GetTransactionSelectionKey(selectedTransaction);
        // Moving between two executions of the same contract publishes nothing. For example, two
        // rows with symbol A1 on exchange X both give the key "A1|X".
        if (string.Equals(_lastSyncedSelectionKey, selectionKey, StringComparison.Ordinal))
        {
            return;
        }

        _lastSyncedSelectionKey = selectionKey;

        if (TradeContext != null)
        {
            // Publishing the contract leads back to OnContractChanged. There the matching row is
            // selected silently, which ends the round trip.
            TradeContext.CurrentContract = new Code_F(selectedTransaction.Symbol, selectedTransaction.Exchange);
        }
    }

    private void SelectTransactionSilently(TransactionInfo target)
    {
        if (_grid == null)
        {
            return;
        }

        // The flag is reset in finally, so an exception thrown during selection cannot leave
        // selection syncing switched off for good.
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

    private static string GetTransactionSelectionKey(TransactionInfo? transaction)
    {
        // A null transaction gives an empty key, which never equals a real Symbol|Exchange key.
        return transaction == null
            ? string.Empty
            : $"{transaction.Symbol}|{transaction.Exchange}";
    }

    private void OnGridHeaderTapped(object? sender, TappedEventArgs e)
    {
        if (_grid == null || e.Source is not Visual visual)
        {
            return;
        }

        // The tap source may be a text block or border inside the header, so the code walks up the
        // visual tree to the nearest DataGridColumnHeader.
        var header = visual.GetSelfAndVisualAncestors()
            .OfType<DataGridColumnHeader>()
            .FirstOrDefault();
        if (header == null)
        {
            return;
        }

        var column = GetOwningColumn(header);
        // Columns that are not sortable or have no SortMemberPath ignore the tap and leave the
        // event unhandled.
        if (column == null || !column.CanUserSort || string.IsNullOrEmpty(column.SortMemberPath))
        {
            return;
        }

        var (sortPath, dir) = ColumnStateManager.GetCurrentSort(_grid);
        // Toggles the sort direction. When the current sort path equals this column's header text
        // and the direction is ascending, the next direction is descending. In every other case,
        // including a different column, it is ascending.
        var next = string.Equals(sortPath, column.Header?.ToString() ?? string.Empty, StringComparison.Ordinal) &&
                   dir == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        // The new sort state is stored under the "Transaction" key first. ApplyFilter then
        // rebuilds the rows and passes them through ApplySavedColumnSort, and the sort arrows are
        // refreshed last.
        ColumnStateManager.SetCurrentSortAndVisual("Transaction", _grid, column, next);
        ApplyFilter();
        ColumnStateManager.RequestRefreshSortVisuals(_grid);
        e.Handled = true;
    }

    private void BuildFilterButton()
    {
        // The button starts with a placeholder count of 0. BuildHeaderFilterControl overwrites
        // that text straight away with the current filter name and row count.
        _filterBtn = TradeListFilterControlFactory.CreateButton("全部 (0)");
        _filterBtn.Click += (_, _) => ShowFilterMenu();
        // Hover changes restore the button's open look from whether a menu is currently showing,
        // so moving the pointer does not drop the open state while the menu is up.
        _filterBtn.PointerEntered += (_, _) => SetFilterButtonOpenState(_filterMenu != null);
        _filterBtn.PointerExited += (_, _) => SetFilterButtonOpenState(_filterMenu != null);
    }

    protected override Control? BuildHeaderFilterControl()
    {
        BuildFilterButton();
        UpdateTransactionFilterButtonText();
        return _filterBtn;
    }

    private void ShowFilterMenu()
    {
        // Clicking the button while its menu is open closes the menu, so the button works as a
        // toggle.
        if (_filterMenu != null)
        {
            CloseFilterMenu();
            return;
        }

        TradeCbas.ReportFilterOpened("成交列表");
        var allCount = 0;
        var futCount = 0;
        var optCount = 0;
        // The counts are taken from _allTransactions, not the filtered list, so each menu entry
        // shows how many rows selecting it would produce, independent of the current filter.
        // Product classes other than futures and options add only to the all count.
        for (var i = 0; i < _allTransactions.Count; i++)
        {
            var transaction = _allTransactions[i];
            if (!TradeDisplayFilter.ShouldShow(transaction) ||
                !TradeProductFeatures.IsVisible(transaction.ProductClass, CurrentAccount))
            {
                continue;
            }

            allCount++;
            switch (transaction.ProductClass)
            {
                case ProductClass.Futures:
                    futCount++;
                    break;
                case ProductClass.Option:
                    optCount++;
                    break;
            }
        }

        var menu = new FxContextMenu
        {
            Variant = FxContextMenuVariant.Transparent,
            Placement = PlacementMode.BottomEdgeAlignedRight
        };

        AddFilterMenuItem(menu, "全部", ProductClass.All, allCount);
        if (TradeProductFeatures.FuturesVisible)
        {
            AddFilterMenuItem(menu, "期货", ProductClass.Futures, futCount);
        }

        if (TradeProductFeatures.OptionsVisible)
        {
            AddFilterMenuItem(menu, "期权", ProductClass.Option, optCount);
        }

        if (TradeProductFeatures.IsArbitrageVisibleFor(CurrentAccount))
        {
            // The arbitrage entry reuses the futures count, because ResolveDataProductClass
            // filters the arbitrage choice as futures data.
            AddFilterMenuItem(menu, "套利", ProductClass.Arbitrage, futCount);
        }

        _filterMenu = menu;
        SetFilterButtonOpenState(true);
        // The Closed handler clears _filterMenu, which is the state the toggle and the hover
        // handlers check. After any close, the next click opens a fresh menu with recounted
        // totals.
        _filterMenu.Closed += (_, _) =>
        {
            SetFilterButtonOpenState(false);
            _filterMenu = null;
        };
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

    private void AddFilterMenuItem(FxContextMenu menu, string label, ProductClass pc, int count)
    {
        // Only the entry matching the current filter is shown as checked.
        var isChecked = _currentProductFilter == pc;
        var item = TradeWidgetUiFactory.CreateTradeSelectableMenuItem($"{label} ({count})", isChecked, () =>
        {
            TradeCbas.ReportFilterChanged("成交列表", "合约类型", label);
            // A choice made in the menu forces a notification to the context even when it equals
            // the current filter. It also publishes the first contract, but only if the filter
            // actually changed.
            ApplyProductFilter(pc, publishLinkage: true, publishFirstContract: true, forceNotification: true);
            CloseFilterMenu();
        }, FxContextMenuVariant.Transparent);
        menu.Items.Add(item);
    }

    private void UpdateTransactionFilterButtonText()
    {
        if (_filterBtn == null)
        {
            return;
        }

        var filterName = _currentProductFilter switch
        {
            ProductClass.Futures => "期货",
            ProductClass.Option => "期权",
            ProductClass.Arbitrage => "套利",
            _ => "全部"
        };
        // The button shows the filter name with the real row count, for example the futures label
        // with 5 when five futures rows are visible. The total row is not counted.
        _filterBtn.Content = $"{filterName} ({_realRowCount})";
    }

    private void BuildContextMenu()
    {
        // The grid's static context menu is removed. A fresh menu is built on each
        // ContextRequested event instead.
        _grid!.ContextMenu = null;
        _grid.ContextRequested += OnTransactionContextRequested;
    }

    private void OnTransactionContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_grid == null)
        {
            return;
        }

        e.Handled = true;
        // Any menu still open from an earlier request is closed first, so only one context menu
        // shows at a time.
        _contextMenu?.Close();

        var menu = new FxContextMenu { Variant = FxContextMenuVariant.Transparent };
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("刷新", () =>
        {
            TradeCbas.ReportAction("成交列表", "成交操作", "刷新");
            return RefreshAsync();
        }, variant: FxContextMenuVariant.Transparent));

        _contextMenu = TradeWidgetUiFactory.OpenTradeContextMenu(_grid, menu);
        // The field is cleared on close so the next request does not try to close a menu that is
        // already gone.
        _contextMenu.Closed += (_, _) => _contextMenu = null;
    }
    private void AddColumns()
    {
        // On the total row the time column shows the total label with _realRowCount. On real rows
        // it shows the execution time as HH:mm:ss.
        _grid!.Columns.Add(CreateTradeTemplateColumn<TransactionInfo>(
            "时间",
            82,
            52,
            t => IsSummaryRow(t)
                ? CreateSummaryText($"合计({_realRowCount})")
                : TradeColumnFactory.PrimaryText(t?.ExecutionTime.ToString("HH:mm:ss") ?? string.Empty),
            "ExecutionTime",
            canUserSort: true,
            null,
            TextAlignment.Left));
        _grid.Columns.Add(CreateTradeTemplateColumn<TransactionInfo>(
            "品种",
            82,
            48,
            t => IsSummaryRow(t) ? new FxTextBlock() : TradeColumnFactory.PrimaryText(TradeOperationHelper.GetVarietyName(t)),
            "Symbol",
            canUserSort: true,
            null,
            TextAlignment.Left));
        _grid.Columns.Add(CreateTradeTemplateColumn<TransactionInfo>(
            "合约",
            100,
            44,
            t => CreateContractLinkCell(IsSummaryRow(t) ? string.Empty : (t?.Symbol ?? string.Empty), t?.Exchange ?? default),
            "Symbol",
            canUserSort: true,
            null,
            TextAlignment.Left));
        // Buy rows use the rise brush and all other sides use the fall brush. The total row and
        // null rows get an empty cell.
        _grid.Columns.Add(CreateTradeTemplateColumn<TransactionInfo>(
            "买卖",
            50,
            24,
            t => t == null
                ? new FxTextBlock()
                : IsSummaryRow(t)
                    ? new FxTextBlock()
                    : new FxTextBlock
                    {
                        Text = t.OrderSide == OrderSide.Buy ? "买" : "卖",
                        Foreground = t.OrderSide == OrderSide.Buy
                            ? Themes.Brushes["Brush.DataRise"]
                            : Themes.Brushes["Brush.DataFall"]
                    },
            "OrderSide",
            canUserSort: true,
            headerTextAlignment: TextAlignment.Center));
        _grid.Columns.Add(CreateTradeTemplateColumn<TransactionInfo>(
            "开平",
            66,
            32,
            t => TradeColumnFactory.PrimaryText(IsSummaryRow(t) || t == null ? string.Empty : t.Offset.GetEnumDescription()),
            "Offset",
            canUserSort: true,
            headerTextAlignment: TextAlignment.Center));
        _grid.Columns.Add(TransactionPriceColumn("成交价", 82, "Price"));
        // Closing profit is the only column here with a true showOnSummary flag, apart from the
        // fee column, so these two show totals on the total row.
        _grid.Columns.Add(TransactionPnLColumn("平仓盈亏(逐笔)", 98, "CloseProfit", true));
        _grid.Columns.Add(TransactionMoneyColumn("手续费", t => t?.Fee, 82, "Fee", true));
        // The volume column has no total-row check, so the total row shows the summed volume from
        // UpdateSummary.
        _grid.Columns.Add(CreateTradeTemplateColumn<TransactionInfo>(
            "成交量",
            66,
            32,
            t => CreateNumericCellText(t == null ? string.Empty : t.Volume.ToString()),
            "Volume",
            canUserSort: true,
            null,
            TextAlignment.Right,
            contentTextAlignment: TextAlignment.Right));
        _grid.Columns.Add(CreateTradeTemplateColumn<TransactionInfo>(
            "主场号",
            90,
            52,
            t => CreateNumericCellText(IsSummaryRow(t) ? string.Empty : (t?.ConfirmID ?? string.Empty)),
            "ConfirmID",
            canUserSort: true,
            null,
            TextAlignment.Right,
            contentTextAlignment: TextAlignment.Right));
        _grid.Columns.Add(CreateTradeTemplateColumn<TransactionInfo>(
            "投保",
            58,
            32,
            t => TradeColumnFactory.PrimaryText(IsSummaryRow(t) || t == null ? string.Empty : t.HedgeFlag.GetEnumDescription()),
            "HedgeFlag",
            canUserSort: true,
            headerTextAlignment: TextAlignment.Center));
    }


    private void ApplyFilter()
    {
        // The arbitrage choice is filtered as futures data.
        var dataProductClass = ResolveDataProductClass(_currentProductFilter);
        var visible = _allTransactions.Where(t =>
            TradeProductFeatures.IsVisible(t.ProductClass, CurrentAccount) &&
            (dataProductClass == ProductClass.All || t.ProductClass == dataProductClass)).ToList();
        // If ApplySavedColumnSort returns null, the rows keep the order they have in
        // _allTransactions.
        var sorted = ApplySavedColumnSort(visible, _grid) ?? visible;

        // The old total row goes away with the bulk replace. UpdateSummary then appends a new one,
        // which keeps the invariant of at most one total row, always last.
        BulkReplace(_filteredTransactions, sorted);
        UpdateSummary();
        UpdateTransactionFilterButtonText();
        ColumnStateManager.RequestRefreshSortVisuals(_grid);
    }

    private void SyncProductFilterFromContract(Code_F code)
    {
        // 根据合约的期货/期权属性，自动同步成交列表的品种筛选器
        var productClass = TradeProductFilterLinkage.ResolveProductClass(
            code,
            QuerySupport.ContractInfosFromQuotes);

        // ResolveLinkedFilter decides whether the contract's product class should move the filter.
        // If the result is unchanged, nothing is reapplied or published.
        var next = TradeProductFilterLinkage.ResolveLinkedFilter(_currentProductFilter, productClass, CurrentAccount);
        if (next == _currentProductFilter)
        {
            return;
        }

        // The linkage is published but not a first contract, because the contract that triggered
        // this call is already the current one.
        ApplyProductFilter(next, publishLinkage: true, publishFirstContract: false);
    }

    protected override void OnProductFilterChanged(ProductClass productFilter)
    {
        CloseFilterMenu();
        // The filter came from the trade context, so it is not published back to it, and the
        // current contract is left alone.
        ApplyProductFilter(productFilter, publishLinkage: false, publishFirstContract: false);
    }

    private void ApplyProductFilter(
        ProductClass productFilter,
        bool publishLinkage,
        bool publishFirstContract,
        bool forceNotification = false)
    {
        // The previous filter is captured before it is overwritten, so a first contract is
        // published only on a real change of filter.
        var previousFilter = _currentProductFilter;
        _currentProductFilter = productFilter;
        ApplyFilter();

        if (publishLinkage)
        {
            // The widget passes itself as the source of the filter change.
            TradeContext?.SetProductFilter(productFilter, this, forceNotification);
        }

        if (publishFirstContract && previousFilter != productFilter)
        {
            PublishFirstContractForCurrentFilter();
        }
    }

    private static ProductClass ResolveDataProductClass(ProductClass productFilter)
    {
        // For example, the arbitrage choice gives the futures class, while the all, futures and
        // option choices pass through unchanged.
        return productFilter == ProductClass.Arbitrage ? ProductClass.Futures : productFilter;
    }

    private void PublishFirstContractForCurrentFilter()
    {
        if (TradeContext == null)
        {
            return;
        }

        // Under the arbitrage filter the visible rows are skipped, and the first contract always
        // comes from TradeProductFilterLinkage. Under the other filters the first real row, in its
        // current sort order, is used when there is one.
        var firstVisibleTransaction = _currentProductFilter == ProductClass.Arbitrage
            ? null
            : _filteredTransactions.FirstOrDefault(transaction => !IsSummaryRow(transaction));
        var firstContract = firstVisibleTransaction != null
            ? new Code_F(firstVisibleTransaction.Symbol, firstVisibleTransaction.Exchange)
            : TradeProductFilterLinkage.ResolveFirstContract(
                _currentProductFilter,
                QuerySupport.ContractInfosFromQuotes,
                CurrentAccount);
        // Nothing is published when no contract can be resolved or the contract is bad.
        if (firstContract != null && !firstContract.IsBad)
        {
            TradeContext.CurrentContract = firstContract;
        }
    }

    private void UpdateSummary()
    {
        // Any earlier total row is removed, walking backwards so RemoveAt does not shift rows that
        // have not been checked yet.
        for (var i = _filteredTransactions.Count - 1; i >= 0; i--)
        {
            if (IsSummaryRow(_filteredTransactions[i]))
            {
                _filteredTransactions.RemoveAt(i);
            }
        }

        _realRowCount = _filteredTransactions.Count;
        // With no real rows, no total row is added and _realRowCount stays 0.
        if (_realRowCount == 0)
        {
            return;
        }

        double sumProfit = 0, sumFee = 0;
        int sumVol = 0;
        for (var i = 0; i < _filteredTransactions.Count; i++)
        {
            var t = _filteredTransactions[i];
            if (t == null)
            {
                continue;
            }

            // For example, rows with profit 100 and -30, fee 2 and 3, and volume 1 and 2 give a
            // total row with profit 70, fee 5 and volume 3, labelled with the count 2.
            sumProfit += t.CloseProfit;
            sumFee += t.Fee;
            sumVol += t.Volume;
        }

        _filteredTransactions.Add(new TransactionInfo
        {
            ExecutionID = SummaryRowExecutionId,
            Symbol = string.Empty,
            CloseProfit = sumProfit,
            Fee = sumFee,
            Volume = sumVol
        });
    }

    private static bool IsSummaryRow(TransactionInfo? transaction)
    {
        return string.Equals(transaction?.ExecutionID, SummaryRowExecutionId, StringComparison.Ordinal);
    }

    private static FxTextBlock CreateSummaryText(string text)
    {
        var tb = new FxTextBlock
        {
            Text = text,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        tb.SetForegroundKey("Brush.TextSecondary");
        return tb;
    }

    private static FxTextBlock CreateNumericCellText(string text, IBrush? foreground = null)
    {
        var tb = new FxTextBlock
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        // Without an explicit brush, the cell follows the primary text brush resource rather than
        // a fixed colour.
        if (foreground == null)
        {
            tb.SetForegroundKey("Brush.TextPrimary");
        }
        else
        {
            tb.Foreground = foreground;
        }

        return tb;
    }

    private static DataGridTemplateColumn TransactionPriceColumn(string header, double width, string sortMemberPath)
    {
        // The minimum width is the column width less 10, but never below 40; a width of 82 gives
        // 72.
        return CreateTradeTemplateColumn<TransactionInfo>(
            header,
            width,
            Math.Max(40, width - 10),
            t =>
            {
                if (t == null || IsSummaryRow(t))
                {
                    return new FxTextBlock();
                }

                // The price is formatted using the security resolved from the row's symbol and
                // exchange.
                var security = TradeSecurityResolver.Resolve(t.Symbol, t.Exchange);
                return CreateNumericCellText(TradeNumericFormat.Format(t.Price, TradeFieldKind.Price, security));
            },
            sortMemberPath,
            canUserSort: true,
            null,
            TextAlignment.Right,
            contentTextAlignment: TextAlignment.Right);
    }

    private static DataGridTemplateColumn TransactionPnLColumn(
        string header,
        double width,
        string sortMemberPath,
        bool showOnSummary)
    {
        return CreateTradeTemplateColumn<TransactionInfo>(
            header,
            width,
            Math.Max(40, width - 10),
            t =>
            {
                // The && binds tighter than ||, so this means: a null row, or a total row when
                // totals are not shown.
                if (t == null || IsSummaryRow(t) && !showOnSummary)
                {
                    return new FxTextBlock();
                }

                // Opening trades have no closing profit, so they show an empty cell. The total row
                // still shows its sum.
                if (!IsSummaryRow(t) && t.Offset == Offset.Open)
                {
                    return CreateNumericCellText(string.Empty, Themes.Brushes["Brush.TextPrimary"]);
                }

                double? value = t.CloseProfit;
                // The sign of the value chooses between the rise, fall and primary brushes through
                // ResolvePnLBrush.
                var brush = value.HasValue
                    ? TradeNumericFormat.ResolvePnLBrush(
                        value.Value,
                        Themes.Brushes["Brush.DataRise"],
                        Themes.Brushes["Brush.DataFall"],
                        Themes.Brushes["Brush.TextPrimary"])
                    : Themes.Brushes["Brush.TextPrimary"];
                return CreateNumericCellText(TradeNumericFormat.Format(value, TradeFieldKind.PnL), brush);
            },
            sortMemberPath,
            canUserSort: true,
            null,
            TextAlignment.Right,
            contentTextAlignment: TextAlignment.Right);
    }

    private static DataGridTemplateColumn TransactionMoneyColumn(
        string header,
        Func<TransactionInfo, double?> selector,
        double width,
        string sortMemberPath,
        bool showOnSummary)
    {
        return CreateTradeTemplateColumn<TransactionInfo>(
            header,
            width,
            Math.Max(40, width - 10),
            t => t != null && (!IsSummaryRow(t) || showOnSummary)
                ? CreateNumericCellText(TradeNumericFormat.Format(selector(t), TradeFieldKind.Money))
                : new FxTextBlock(),
            sortMemberPath,
            canUserSort: true,
            null,
            TextAlignment.Right,
            contentTextAlignment: TextAlignment.Right);
    }

    protected override async Task OnAccountSwitchedAsync(BrokerAccount? account)
    {
        // Without an account, both lists are cleared and UpdateSummary resets _realRowCount to 0.
        // All of this runs on the UI thread, because the collections are bound to the grid.
        if (account == null)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _allTransactions.Clear();
                _filteredTransactions.Clear();
                UpdateSummary();
            });
            return;
        }

        // The cached list is read here, before switching to the UI thread. Only the update of the
        // bound collections runs on the UI thread.
        var cachedList = Trade.TransactionDataCenter.Get(account);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Refresh(cachedList);
        });
    }

    protected override void SubscribeToDataEvents()
    {
        Trade.TransactionDataCenter.TransactionDataChanged += OnTxnChanged;
    }

    protected override void UnsubscribeFromDataEvents()
    {
        Trade.TransactionDataCenter.TransactionDataChanged -= OnTxnChanged;
    }

    private void OnTxnChanged(BrokerAccount? acct, TransactionInfo? info)
    {
        // Changes for any account other than the current one are ignored.
        if (CurrentAccount == null || !acct!.Equals(CurrentAccount))
        {
            return;
        }

        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            try
            {
                // A null info means the whole list changed, so the cached list for that account is
                // reloaded in full.
                if (info == null)
                {
                    Refresh(Trade.TransactionDataCenter.Get(acct!));
                    return;
                }

                var exId = info.ExecutionID ?? string.Empty;
                // A known ExecutionID with an index still in range is an update to an existing
                // row.
                if (!string.IsNullOrEmpty(exId) && _execIndex.TryGetValue(exId, out var idx) && idx >= 0 && idx < _allTransactions.Count)
                {
                    if (TradeDisplayFilter.ShouldShow(info))
                    {
                        // Replacing in place keeps every position valid, so the index does not
                        // need rebuilding here.
                        _allTransactions[idx] = info;
                    }
                    else
                    {
                        // Removing a row shifts every later row, so the index is rebuilt straight
                        // away.
                        _allTransactions.RemoveAt(idx);
                        RebuildExecIndex();
                    }

                    ApplyFilter();
                    return;
                }

                // An unknown execution that fails the display filter is not stored. ApplyFilter is
                // still called here.
                if (!TradeDisplayFilter.ShouldShow(info))
                {
                    ApplyFilter();
                    return;
                }

                // New executions go to the front, which matches the newest-first order Refresh
                // uses when there is no saved sort. The insert shifts every index, so the index is
                // rebuilt.
                _allTransactions.Insert(0, info);
                RebuildExecIndex();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                // Errors are logged here and go no further.
                LogHelper.Trade.LogError($"OnTxnChanged error: {ex}");
            }
        });
    }

    private void Refresh(List<TransactionInfo>? list)
    {
        if (list == null)
        {
            _allTransactions.Clear();
            _execIndex.Clear();
        }
        else
        {
            // Only executions that pass TradeDisplayFilter are kept. Without a saved column sort,
            // they are ordered newest first by ExecutionTime.
            var visible = list.Where(TradeDisplayFilter.ShouldShow);
            var sorted = ApplySavedColumnSort(visible.ToList(), _grid) ??
                         visible.OrderByDescending(t => t.ExecutionTime);
            BulkReplace(_allTransactions, sorted);
            RebuildExecIndex();
        }

        ApplyFilter();
    }

    private void RebuildExecIndex()
    {
        _execIndex.Clear();
        for (var i = 0; i < _allTransactions.Count; i++)
        {
            // Rows with a null or empty ExecutionID are left out of the index. For a duplicate ID,
            // the later position wins.
            var id = _allTransactions[i]?.ExecutionID;
            if (!string.IsNullOrEmpty(id))
            {
                _execIndex[id] = i;
            }
        }
    }

    public override async Task RefreshAsync()
    {
        try
        {
            if (CurrentAccount == null)
            {
                return;
            }

            await SafeRefresh(this, async () =>
            {
                // A fresh query is requested first and the cache is read afterwards, so Refresh
                // works on the data that the query left in the cache.
                await Trade.TransactionDataCenter.Request(CurrentAccount, "manual-refresh");
                var cachedList = Trade.TransactionDataCenter.Get(CurrentAccount);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Refresh(cachedList);
                });
            });
        }
        catch (Exception ex)
        {
            // Errors that escape SafeRefresh are logged here, because callers such as the grid's
            // refresh action discard the returned task.
            LogHelper.Trade.LogError($"TransactionWidget.RefreshAsync top-level error: {ex}");
        }
    }

    /// <summary>
    /// Nothing happens here; live updates reach the widget through the TransactionDataChanged
    /// subscription instead.
    /// </summary>
    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }
}
