/*
 * Shows the current account's condition orders in a sortable grid whose rows are a copy of the
 * operation service's local list. RefreshAsync asks the service to query, then ShowOrders refills
 * the rows; the service's OrdersChanged and SessionReady events for the current account also
 * refill them on the UI thread. The context menu is rebuilt each time it opens, from the row
 * selected then. Its pause, start and cancel actions go through RunOnSelectedAsync, which only
 * reports errors and leaves the list to the change events. Exceptions from refreshes and
 * operations are logged and shown as a generic toast.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Trade.Widgets.Common.Formatting;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.ConditionOrderWidget;

/// <summary>
/// 条件单列表 Widget：显示当前账户的条件单（文本取自 <see cref="ConditionOrderDisplay"/>），
/// 右键菜单可暂停 / 启动 / 撤销所选条件单或刷新列表。
/// </summary>
public sealed class ConditionOrderWidget : TradeWidgetBase
{
    private const string ColumnStateKey = "ConditionOrderList";

    /// <summary>
    /// Bound to the grid and only ever cleared and refilled as a whole, by ShowOrders and on an
    /// account switch.
    /// </summary>
    private readonly ObservableCollection<CondiOrderInfo> _rows = new();
    private ICondiOrderOpService? _opService;
    private FxDataGrid? _grid;

    public ConditionOrderWidget(ITrade trade) : base(trade)
    {
    }

    /// <summary>
    /// Resolved on first use and cached. While no service is registered the null result is not
    /// kept, so each access looks again.
    /// </summary>
    private ICondiOrderOpService? OpService => _opService ??= ServiceLocator.TryGetService<ICondiOrderOpService>();

    protected override bool ShowTradeContextGroupBar => false;

    protected override Control BuildContent()
    {
        _grid = CreateTradeDataGrid(_rows, ColumnStateKey, () => _ = RunSafelyAsync(RefreshAsync));
        _grid.Margin = new Thickness(0);
        _grid.CanUserSortColumns = true;
        AddColumns();
        // Marking the request handled stops it from routing further. The menu is built anew so its
        // item states match the row selected at that moment.
        _grid.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            TradeWidgetUiFactory.OpenTradeContextMenu(_grid, BuildContextMenu());
        };
        return _grid;
    }

    private void AddColumns()
    {
        _grid!.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("设置时间", 135, 88,
            o => TradeColumnFactory.PrimaryText(ConditionOrderDisplay.GetModifyTimeText(o)), "ModifyTime"));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("状态", 72, 40,
            o => TradeColumnFactory.PrimaryText(o == null ? string.Empty : ConditionOrderDisplay.GetStatusText(o.Status)), "Status"));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("合约", 100, 44,
            o => CreateContractLinkCell(o?.Symbol ?? string.Empty, ParseExchange(o?.ExchangeId)), "Symbol"));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("条件类型", 96, 48,
            o => TradeColumnFactory.PrimaryText(o?.Condition == null ? string.Empty : ConditionOrderDisplay.GetTypeText(o.Condition.Type))));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("价格条件", 120, 60,
            o => TradeColumnFactory.PrimaryText(ConditionOrderDisplay.GetPriceConditionText(o))));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("时间条件", 120, 60,
            o => TradeColumnFactory.PrimaryText(ConditionOrderDisplay.GetTimeConditionText(o))));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("买卖", 60, 24,
            o => TradeColumnFactory.PrimaryText(o == null ? string.Empty : ConditionOrderDisplay.GetSideText(o.Side)), "Side"));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("开平", 60, 24,
            o => TradeColumnFactory.PrimaryText(ConditionOrderDisplay.GetOffsetText(o)), "Offset"));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("委托价格", 110, 56,
            o => TradeColumnFactory.PrimaryText(ConditionOrderDisplay.GetOrderTypeText(o))));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("数量", 58, 24,
            o => TradeColumnFactory.PrimaryText(o == null ? string.Empty : o.Volume.ToString()), "Volume"));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("有效期", 96, 48,
            o => TradeColumnFactory.PrimaryText(ConditionOrderDisplay.GetExpireDateText(o)), "ExpireDate"));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("触发时间", 135, 88,
            o => TradeColumnFactory.PrimaryText(ConditionOrderDisplay.GetTriggerTimeText(o)), "TriggerTime"));
        _grid.Columns.Add(CreateTradeTemplateColumn<CondiOrderInfo>("执行结果", 160, 60, o =>
        {
            var text = new FxTextBlock { Text = ConditionOrderDisplay.GetExecuteResultText(o) };
            text.SetForegroundKey(ConditionOrderDisplay.GetExecuteResultBrushKey(o));
            return text;
        }));
    }

    private FxContextMenu BuildContextMenu()
    {
        // The selection is captured here, so an action works on this row even if the selection
        // changes before the item is clicked.
        var selected = _grid?.SelectedItem as CondiOrderInfo;
        var menu = new FxContextMenu();
        // The last argument is true for 暂停 only on a Running order, for 启动 only on a Paused one,
        // and for 撤销 on either; with no selection all three are false.
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("暂停",
            () => RunOnSelectedAsync(selected, (s, a, no) => s.PauseAsync(a, no, CancellationToken.None)),
            selected?.Status == ConditionStatus.Running));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("启动",
            () => RunOnSelectedAsync(selected, (s, a, no) => s.StartAsync(a, no, CancellationToken.None)),
            selected?.Status == ConditionStatus.Paused));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("撤销",
            () => RunOnSelectedAsync(selected, (s, a, no) => s.CancelAsync(a, no, CancellationToken.None)),
            selected?.Status is ConditionStatus.Running or ConditionStatus.Paused));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("刷新", () => RunSafelyAsync(RefreshAsync)));
        return menu;
    }

    /// <summary>
    /// Runs one operation on the order selected when the menu opened, for the current account; the
    /// list follows from the service's change notification.
    /// </summary>
    private async Task RunOnSelectedAsync(CondiOrderInfo? order,
        Func<ICondiOrderOpService, BrokerAccount, string, Task<ResultInfo>> action)
    {
        var account = CurrentAccount;
        var service = OpService;
        // All three are read before any await; if any is missing the call ends silently.
        if (order == null || account == null || service == null)
            return;

        await RunSafelyAsync(async () =>
        {
            var result = await action(service, account, order.OrderNo);
            // A null result counts as success.
            if (result != null && result.IsError)
            {
                LogHelper.Trade.LogError("[ConditionOrderWidget] 操作失败：" + result.ErrorMsg);
                TradeOperationHelper.ShowErrorToast("条件单", result.ErrorMsg);
            }
        });
    }

    /// <summary>
    /// A null, empty or unknown id gives NONE. The parse ignores case, and a numeric string parses
    /// to that enum value.
    /// </summary>
    private static Exchange_F ParseExchange(string? exchangeId)
        => Enum.TryParse<Exchange_F>(exchangeId, ignoreCase: true, out var exchange) ? exchange : Exchange_F.NONE;

    /// <summary>
    /// The user sees a fixed message while the log keeps the full exception.
    /// </summary>
    private static async Task RunSafelyAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ConditionOrderWidget] 操作失败：" + ex);
            TradeOperationHelper.ShowErrorToast("条件单", "操作失败，请稍后重试");
        }
    }

    protected override async Task OnAccountSwitchedAsync(BrokerAccount? newAccount)
    {
        // Clearing first keeps the previous account's orders from showing while the query runs.
        _rows.Clear();
        await RefreshAsync();
    }

    protected override void SubscribeToDataEvents()
    {
        if (OpService != null)
        {
            OpService.OrdersChanged += OnOrdersChanged;
            OpService.SessionReady += OnOrdersChanged;
        }
    }

    protected override void UnsubscribeFromDataEvents()
    {
        // Reads the field rather than OpService, so unsubscribing never resolves a service that
        // was never subscribed to.
        if (_opService != null)
        {
            _opService.OrdersChanged -= OnOrdersChanged;
            _opService.SessionReady -= OnOrdersChanged;
        }
    }

    private void OnOrdersChanged(BrokerAccount account)
    {
        // Notifications for other accounts, or when no account is current, are ignored. Post runs
        // ShowOrders on the UI thread whichever thread raised the event.
        if (account == null || CurrentAccount == null || !account.Equals(CurrentAccount))
            return;

        Avalonia.Threading.Dispatcher.UIThread.Post(ShowOrders);
    }

    /// <summary>
    /// Queries the current account's condition orders, then shows the service's local list. A
    /// result for an account that is no longer current is dropped.
    /// </summary>
    public override async Task RefreshAsync()
    {
        var account = CurrentAccount;
        var service = OpService;
        if (account != null && service != null)
        {
            var result = await service.QueryAsync(account);
            // If the account changed during the query, its result is dropped with no error and no
            // redraw. For example, a query for account A that returns after a switch to B stops
            // here, and B's own refresh fills the list.
            if (CurrentAccount == null || !account.Equals(CurrentAccount))
                return;

            // A failed query is reported, but the local list is still shown below.
            if (result?.IsError == true)
            {
                LogHelper.Trade.LogError("[ConditionOrderWidget] 查询条件单失败：" + result.ErrorMsg);
                TradeOperationHelper.ShowErrorToast("条件单查询失败", result.ErrorMsg);
            }
        }

        // Also reached when there is no account or service, in which case ShowOrders only clears
        // the rows.
        ShowOrders();
    }

    private void ShowOrders()
    {
        _rows.Clear();
        if (CurrentAccount == null || OpService == null)
            return;

        foreach (var order in OpService.GetOrders(CurrentAccount))
            _rows.Add(order);
    }

    /// <summary>
    /// The rows follow the service queries and events subscribed above, so the data feed hooks do
    /// nothing here.
    /// </summary>
    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }
}
