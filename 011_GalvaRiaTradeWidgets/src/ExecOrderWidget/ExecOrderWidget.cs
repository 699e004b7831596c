/*
 * Shows the current account's exec orders in a sortable grid and keeps the grid selection in step
 * with the shared trade context's current contract, in both directions. The list is reloaded in
 * full from the trade service on account switch, manual refresh and change events, then sorted and
 * bulk-replaced on the UI thread. A context menu offers cancelling the selected order, cancelling
 * all cancellable orders, and refreshing. The _suppressSelectionSync flag stops a selection made
 * from outside from being written back into the trade context.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.ExecOrderWidget;

public sealed class ExecOrderWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver
{
    /// <summary>
    /// This width is passed to the horizontal scroll host as the grid's minimum width.
    /// </summary>
    private const double ExecOrderWidgetMinWidth = 660;
    /// <summary>
    /// This collection is the grid's item source. It is only replaced through BulkReplace or
    /// cleared, both dispatched to the UI thread.
    /// </summary>
    private readonly ObservableCollection<ExecOrderInfo> _execOrders = new();

    private FxDataGrid? _grid;
    /// <summary>
    /// Records whether the handler is attached, so repeated subscribe or unsubscribe calls never
    /// add or remove it twice.
    /// </summary>
    private bool _execOrderEventAttached;
    /// <summary>
    /// This flag is true while the selection is being set in code. OnGridSelectionChanged then
    /// skips pushing the contract back to the trade context.
    /// </summary>
    private bool _suppressSelectionSync;

    public Security security
    {
        // Returns BadSecurity when no order is selected or when the selected order's symbol cannot
        // be converted.
        get =>
            (_grid?.SelectedItem as ExecOrderInfo) is { } order
                ? QuerySupport.ConvertSymbolToSecurity(order.Symbol, order.Exchange) ?? Security.BadSecurity
                : Security.BadSecurity;
        // Bad values and blank codes are ignored. Otherwise the matching order is selected without
        // updating the trade context.
        set
        {
            if (Security.IsNullOrBad(value))
                return;

            var code = value.Code?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(code))
                SelectExecOrderByContract(code, QuerySupport.GetExchange_F(code, value.Market), true);
        }
    }

    public ExecOrderWidget(GalvaRia.Interface.Trade.ITrade trade)
        : base(trade)
    {
    }

    protected override bool ShowTradeContextGroupBar => false;

    protected override Control BuildContent()
    {
        _grid = CreateTradeDataGrid(_execOrders, TradeWidgetKeys.QryExecOrder);
        _grid.Margin = default;
        AddColumns();
        _grid.SelectionChanged += OnGridSelectionChanged;
        _grid.ContextRequested += OnGridContextRequested;
        return TradeWidgetUiFactory.CreateLeftAnchoredHorizontalScrollHost(_grid, ExecOrderWidgetMinWidth);
    }

    private void OnGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionSync)
            return;

        if (_grid?.SelectedItem is not ExecOrderInfo order || TradeContext is null)
            return;

        // A selection made by the user becomes the shared current contract.
        TradeContext.CurrentContract = new Code_F(order.Symbol, order.Exchange);
    }

    protected override void OnContractChanged(Code_F? code)
    {
        if (code is null || code.IsBad)
            return;

        // Selection is suppressed here so that a contract that just came from the context is not
        // written back to it.
        SelectExecOrderByContract(code.InstrumentId, code.Exchange, true);
    }

    private void SelectExecOrderByContract(string instrumentId, Exchange_F exchange, bool suppressSelectionEvent)
    {
        if (_grid is null || string.IsNullOrWhiteSpace(instrumentId))
            return;

        // The symbol match ignores case, but the exchange must match exactly. If there are
        // duplicates, only the first match is selected.
        var order = _execOrders.FirstOrDefault(o =>
            string.Equals(o.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase) &&
            o.Exchange == exchange);

        if (order is null)
            return;

        // The previous flag is restored rather than reset to false, so an outer suppressed call
        // stays suppressed if these calls nest.
        var previousSelectionState = _suppressSelectionSync;
        try
        {
            _suppressSelectionSync = suppressSelectionEvent;
            _grid.SelectedItem = order;
            _grid.ScrollIntoView(order, null);
        }
        finally
        {
            _suppressSelectionSync = previousSelectionState;
        }
    }

    private void AddColumns()
    {
        // Each column passes a sort member path so that a saved column sort can be reapplied when
        // the list reloads.
        _grid!.Columns.Add(TextColumn("时间", 82, 52, o => o.OrderTime.ToString("HH:mm:ss"), nameof(ExecOrderInfo.OrderTime)));
        _grid.Columns.Add(ContractColumn("合约", 100, 74));
        _grid.Columns.Add(TextColumn("状态", 60, 44, o => o.Status.GetEnumDescription(), nameof(ExecOrderInfo.Status)));
        _grid.Columns.Add(TextColumn("类型", 52, 40, o => GetActionText(o.ActionType), nameof(ExecOrderInfo.ActionType)));
        _grid.Columns.Add(TextColumn("数量", 52, 40, o => o.Quantity.ToString(), nameof(ExecOrderInfo.Quantity), TextAlignment.Right));
        _grid.Columns.Add(TextColumn("投保", 58, 40, o => o.HedgeFlag.GetEnumDescription(), nameof(ExecOrderInfo.HedgeFlag)));
        _grid.Columns.Add(TextColumn("备注", 120, 72, o => o.Note ?? string.Empty, nameof(ExecOrderInfo.Note), TextAlignment.Left));
        _grid.Columns.Add(TextColumn("主场号", 110, 80, o => o.ConfirmID ?? string.Empty, nameof(ExecOrderInfo.ConfirmID), TextAlignment.Left));
    }

    private static DataGridTemplateColumn TextColumn(string header, double width, double minWidth, Func<ExecOrderInfo, string> text,
        string sortMemberPath, TextAlignment alignment = TextAlignment.Center)
        => CreateTradeTemplateColumn<ExecOrderInfo>(header, width, minWidth,
            row => CreateCellText(text(row), ResolveForeground(row)),
            sortMemberPath, true, null, alignment, null, alignment);

    private DataGridTemplateColumn ContractColumn(string header, double width, double minWidth)
    {
        return CreateTradeTemplateColumn<ExecOrderInfo>(header, width, minWidth, row =>
        {
            var text = CreateCellText(row.Symbol ?? string.Empty, ResolveForeground(row));
            return AttachContractLink(text, () => (row.Symbol ?? string.Empty, row.Exchange));
        }, nameof(ExecOrderInfo.Symbol), true, null, TextAlignment.Left, null, TextAlignment.Left);
    }

    private static FxTextBlock CreateCellText(string? text, IBrush foreground)
    {
        var textBlock = new FxTextBlock();
        textBlock.Text = text ?? string.Empty;
        textBlock.Foreground = foreground;
        textBlock.VerticalAlignment = VerticalAlignment.Center;
        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Smallest);
        return textBlock;
    }

    /// <summary>
    /// Returns the same primary text brush for every row.
    /// </summary>
    private static IBrush ResolveForeground(ExecOrderInfo order)
    {
        return Themes.Brushes["Brush.TextPrimary"];
    }

    private static string GetActionText(ActionType actionType)
    {
        // Any action type other than Abandon is shown as execute.
        return actionType != ActionType.Abandon ? "执行" : "放弃";
    }

    private void OnGridContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_grid is null)
            return;

        // The row is null when nothing is selected. CanCancel(null) returns false, so the cancel
        // item is disabled.
        var row = _grid.SelectedItem as ExecOrderInfo;
        var menu = new FxContextMenu { Variant = FxContextMenuVariant.Transparent };
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("撤单", async () => await CancelSelectedAsync(), CanCancel(row), FxContextMenuVariant.Transparent));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("全撤", async () => await CancelAllAsync(), _execOrders.Any(CanCancel), FxContextMenuVariant.Transparent));
        menu.Items.Add(TradeWidgetUiFactory.CreateTradeMenuItem("刷新", RefreshAsync, variant: FxContextMenuVariant.Transparent));
        menu.Open(_grid);
        e.Handled = true;
    }

    private async Task CancelSelectedAsync()
    {
        if (_grid?.SelectedItem is ExecOrderInfo order)
            await CancelExecOrderAsync(order);
    }

    private async Task CancelAllAsync()
    {
        // ToList takes a snapshot first, because reloads triggered by change events can replace
        // the collection while a cancel is being awaited. Cancels are sent one at a time.
        foreach (var order in _execOrders.Where(CanCancel).ToList())
            await CancelExecOrderAsync(order);
    }

    private async Task CancelExecOrderAsync(ExecOrderInfo order)
    {
        var account = CurrentAccount;
        // Cancellability is checked again at send time, because the order's status may have
        // changed since the menu was opened.
        if (!CanCancel(order) || account is null)
            return;

        var acctTag = account.AccountID ?? string.Empty;
        var result = await TradeCallerService!.CancelExecOrder(account, new CancelExecOrderArg
        {
            Symbol = order.Symbol,
            Exchange = order.Exchange,
            OrderID = order.OrderID
        });

        if (result.IsError)
        {
            TradeOperationHelper.ShowErrorToast("撤销行权失败", "原因：" + result.ErrorMsg, acctTag);
            return;
        }

        TradeOperationHelper.ShowSuccessToast("撤销行权已提交", "合约 " + order.Symbol, acctTag);
    }

    private static bool CanCancel(ExecOrderInfo? order)
    {
        // Only orders that are Accepted or PartTradedNotQueuing can be cancelled.
        return order is not null &&
               (order.Status == ExecOrderStatus.Accepted || order.Status == ExecOrderStatus.PartTradedNotQueuing);
    }

    protected override async Task OnAccountSwitchedAsync(BrokerAccount? newAccount)
    {
        if (newAccount is null)
        {
            // The collection is bound to the grid, so it is cleared on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(_execOrders.Clear);
            return;
        }

        await RequestExecOrdersAsync(newAccount);
    }

    protected override void SubscribeToDataEvents()
    {
        AttachExecOrderEvent(true);
    }

    protected override void UnsubscribeFromDataEvents()
    {
        AttachExecOrderEvent(false);
    }

    private void AttachExecOrderEvent(bool attach)
    {
        // Does nothing if the handler is already in the requested state. If there is no service it
        // also returns without changing the flag, so a later call can try again.
        if (_execOrderEventAttached == attach)
            return;

        if (TradeCallerService is not { } service)
            return;

        if (attach)
            service.OnExecOrderChanged += OnExecOrderChanged;
        else
            service.OnExecOrderChanged -= OnExecOrderChanged;

        _execOrderEventAttached = attach;
    }

    private void OnExecOrderChanged(BrokerAccount account, ExecOrderInfo? info)
    {
        var expected = CurrentAccount;
        // Events for any account other than the current one are ignored.
        if (expected is null || account is null || !account.Equals(expected))
            return;

        // The task is discarded, so exceptions are caught and logged inside the lambda instead.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                // A null info or any status other than Accepted triggers a full reload. An update
                // that only reports Accepted leaves the list as it is.
                if (info is null || info.Status != ExecOrderStatus.Accepted)
                {
                    await RequestExecOrdersAsync(expected);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("ExecOrderWidget.OnExecOrderChanged error: " + ex);
            }
        });
    }

    public override async Task RefreshAsync()
    {
        try
        {
            var account = CurrentAccount;
            if (account is null)
                return;

            await SafeRefresh(this, async () => { await RequestExecOrdersAsync(account); });
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("ExecOrderWidget.RefreshAsync top-level error: " + ex);
        }
    }

    private async Task RequestExecOrdersAsync(BrokerAccount account)
    {
        // If the response is an error, the existing list is left unchanged.
        var response = (await TradeCallerService!.GetExecOrder(account));
        if (response.IsError)
        {
            LogHelper.Trade.LogError("ExecOrderWidget.GetExecOrder failed: " + response.ErrorMsg);
            return;
        }

        // A saved grid sort takes priority. When ApplySavedColumnSort returns null, orders are
        // sorted newest first by order time. Null data is treated as an empty list.
        var sorted = ApplySavedColumnSort(response.Data ?? [], _grid)
                     ?? (response.Data ?? [])
                     .OrderByDescending(order => order.OrderTime)
                     .AsEnumerable();

        await Dispatcher.UIThread.InvokeAsync(() => BulkReplace(_execOrders, sorted));
    }

    /// <summary>
    /// There is no running feed. The list changes only through change events, account switches and
    /// refreshes.
    /// </summary>
    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }
}
