/*
 * Keeps a trading widget's position grid in step with live position, profit and Greek events, and
 * carries out account-wide actions such as request-for-quote, cancelling close orders and clearing
 * the account. Events that arrive off the UI thread are deep-copied into pending buffers under
 * locks, and an interlocked flag collapses a burst of them into a single Background-priority
 * dispatcher post. Greek updates are not buffered this way. The flush methods either patch
 * existing rows found through _rowsByKey or hand a full list to Refresh. Refresh reuses rows when
 * the incoming keys match in order and otherwise rebuilds _allPositions and _rowsByKey.
 * ApplyFilter then projects into _filteredPositions, re-sorts, and restores the selection by a
 * symbol|side|hedge|exchange key while _suppressSelectionSync is raised.
 */
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Util;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using GalvaRia.CompositeControl;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Interface.Configuration;
using GalvaRia.Business.TradeSettings;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// Copies the position's identity fields (symbol, exchange, hedge flag, side) into an exercise
    /// request, so the request targets exactly that position; AutoClose is always false here.
    /// </summary>
    private static SendExecOrderArg CreateExecOrderArg(PositionInfo pos, ActionType actionType, int qty, Offset offset)
    {
        return new SendExecOrderArg
        {
            Symbol = pos.Symbol,
            Exchange = pos.Exchange,
            Quantity = qty,
            Offset = offset,
            HedgeFlag = pos.HedgeFlag,
            PosSide = pos.PosSide,
            ActionType = actionType,
            AutoClose = false,
        };
    }

    /// <summary>
    /// Abandon gets one label; every other ActionType gets the other.
    /// </summary>
    private static string GetExecActionLabel(ActionType actionType) => actionType == ActionType.Abandon
        ? "放弃行权"
        : "行权";

    /// <summary>
    /// Returns true only when the position is an option whose underlying has a usable previous
    /// settlement price and the option is out of the money against it; every failure path returns
    /// false, so callers see "unknown" as "not out of the money".
    /// </summary>
    private static bool IsOutOfMoneyBySettlement(PositionInfo pos)
    {
        var code = new Code_F(pos.Symbol, pos.Exchange);
        // Bad codes, non-options and options with no underlying contract cannot be judged, so they
        // are reported as not out of the money.
        if (code.IsBad || code.ProductClass != ProductClass.Option || code.TargetContract == null)
        {
            return false;
        }

        var quoteService = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.GetService<GalvaRia.ServiceBase.MarketData.ITradeQuoteService>();
        // A missing quote service, a missing quote, or a NaN or non-positive previous settlement
        // price all mean there is no reference price to compare against.
        if (quoteService == null
            || !quoteService.GetQuoteInfo(code.TargetContract.InstrumentId, code.TargetContract.Exchange, out var targetQuote)
            || double.IsNaN(targetQuote.PreSettlementPx)
            || targetQuote.PreSettlementPx <= 0)
        {
            return false;
        }

        return ResolveOptionMoneyTypeForExercise(code, targetQuote.PreSettlementPx) == OptionMoneyType.Out;
    }

    /// <summary>
    /// The exact-equality check comes first, so at-the-money wins over both sides. Example: a call
    /// struck at 100 is In at 105 and Out at 95, while a put struck at 100 is In at 95 and Out at
    /// 105.
    /// </summary>
    private static OptionMoneyType ResolveOptionMoneyTypeForExercise(Code_F code, double underlyingPrice)
    {
        // Plain double equality, so a price that differs from the strike by any tiny amount falls
        // through to In or Out.
        if (code.ExecutePrice == underlyingPrice)
        {
            return OptionMoneyType.Flat;
        }

        if (code.OptionSide == OptionSide.Call)
        {
            return underlyingPrice > code.ExecutePrice
                ? OptionMoneyType.In
                : OptionMoneyType.Out;
        }

        return underlyingPrice < code.ExecutePrice
            ? OptionMoneyType.In
            : OptionMoneyType.Out;
    }

#region Query For Quote (QFQ)

    /// <summary>
    /// Sends a request-for-quote for the position's contract on the current account. A null
    /// position or a missing account returns silently, and both error results and exceptions end in
    /// a toast tagged with the account id.
    /// </summary>
    private async Task RequestForQuoteAsync(PositionInfo? pos)
    {
        var account = CurrentAccount;
        if (pos == null || account == null)
        {
            return;
        }

        // The id is captured before the await, so every toast names the account the request went
        // to, even if the user switches accounts meanwhile.
        var acctTag = account.AccountID;
        try
        {
            // The operation is reported before sending, so it is recorded even when the request
            // fails.
            TradeCbas.ReportPositionOperation("询价");
            var queryData = new SymbolInfo
            {
                Symbol = pos.Symbol,
                Exchange = pos.Exchange,
            };

            var retVal = await TradeCallerService.SendForQuote(account, queryData);

            if (retVal.IsError)
            {
                TradeOperationHelper.ShowErrorToast("询价失败", $"原因：{retVal.ErrorMsg}", acctTag);
                return;
            }

            TradeOperationHelper.ShowSuccessToast("询价已提交", $"合约 {pos.Symbol}", acctTag);
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("询价", ex, acctTag);
        }
    }

    /// <summary>
    /// Keeps at most one records window: a second call activates the existing window instead of
    /// opening another.
    /// </summary>
    private async Task ShowForQuoteRecordsAsync()
    {
        var account = CurrentAccount;
        if (account == null) return;

        if (_forQuoteRecordsWindow != null)
        {
            _forQuoteRecordsWindow.Activate();
            return;
        }

        var window = new ForQuoteRecordsWindow(account);
        // The field is set before records load, so a call made during loading finds it and
        // activates this window instead of creating a duplicate.
        _forQuoteRecordsWindow = window;
        window.Closed += (_, _) =>
        {
            // The field is cleared only if it still points at this window, so closing an older
            // window cannot forget a newer one.
            if (ReferenceEquals(_forQuoteRecordsWindow, window)) _forQuoteRecordsWindow = null;
        };

        await window.LoadRecordsAsync();

        // The window is owned by the hosting top-level window when there is one, otherwise it
        // opens standalone; the owned-open call is not awaited.
        if (TopLevel.GetTopLevel(this) is Window owner)
            OpenOwnedWindowAsync(window, owner);
        else
            window.Show();
    }

#endregion

    private void ShowReverseAvailableQuantityError()
    {
        var acctTag = CurrentAccount?.AccountID;
        TradeOperationHelper.ShowErrorToast("反手失败", "原因：反手手数必须大于0", acctTag);
    }

    /// <summary>
    /// Fire-and-forget: waits 500 ms, then re-requests orders for the account captured now, so a
    /// later switch does not redirect the refresh. Failures are only logged.
    /// </summary>
    private void TriggerOrderListRefresh()
    {
        var accountRef = CurrentAccount;
        if (accountRef == null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500);
                await Trade.OrderDataCenter.Request(accountRef, "post-position-action", false);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[PositionWidget] Post-position refresh failed: " + ex);
            }
        });
    }

        /// <summary>
        /// Cancels every working order that is not an opening order, within the visible product
        /// filter. The success toast appears only when at least one order matched; otherwise
        /// nothing is shown.
        /// </summary>
        private async Task CancelCloseOrdersAsync()
    {
        if (CurrentAccount == null)
        {
            return;
        }
        var acctTag = CurrentAccount?.AccountID;
        TradeCbas.ReportPositionOperation("撤平仓单");

        try
        {
            var orders = Trade.OrderDataCenter.Get(CurrentAccount);
            if (orders != null)
            {
                // Any offset other than Open counts as a close order here.
                var closeOrders = orders.FindAll(o =>
                    IsTradableOrder(o) &&
                    MatchesCurrentProductFilter(o.ProductClass) &&
                    o.IsOpen() &&
                    o.Offset != Offset.Open);
                if (closeOrders.Count > 0)
                {
                    await Trade.CancelOrderService.CancelAllAsync(closeOrders);
                    TradeOperationHelper.ShowSuccessToast("撤平仓单已提交", $"共 {closeOrders.Count} 笔", acctTag);
                }
            }
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("撤平仓单", ex, acctTag);
        }
    }

    /// <summary>
    /// Runs in two ordered steps: it cancels the working orders, then submits close orders for the
    /// remaining free quantity of each matching position.
    /// </summary>
    private async Task ClearAccountAsync()
    {
        if (CurrentAccount == null)
        {
            return;
        }
        var acctTag = CurrentAccount?.AccountID;
        TradeCbas.ReportPositionOperation("账户清仓");

        try
        {
            // 1. Cancel all open orders first
            var orders = Trade.OrderDataCenter.Get(CurrentAccount);
            if (orders != null)
            {
                // This step cancels opening orders as well. The 1 s delay gives the cancellations
                // time to release frozen quantity before the closable amounts are read below.
                var openOrders = orders.FindAll(o => IsTradableOrder(o) && MatchesCurrentProductFilter(o.ProductClass) && o.IsOpen());
                if (openOrders.Count > 0)
                {
                    await Trade.CancelOrderService.CancelAllAsync(openOrders);
                    await Task.Delay(1000);
                }
            }

            // 2. Collect all open positions and submit close orders
            var clearPriceType = ConfigAccessor.GetProperty<TradeSettingsConfig, OrderType>(i => i.DefaultPrice.AccountClearPriceType);
            var positionList = Trade.PositionDataCenter.Get(CurrentAccount);
            int closedCount = 0;
            if (positionList != null)
            {
                foreach (var pos in positionList)
                {
                    if (IsTradablePosition(pos) && MatchesCurrentProductFilter(pos.ProductClass))
                    {
                        // Closable quantity is held minus frozen, floored at zero. Example: 10
                        // held with 3 frozen closes 7; 2 held with 5 frozen gives 0 and is
                        // skipped.
                        int closeable = Math.Max(0, pos.Position - pos.Frozen);
                        if (closeable > 0)
                        {
                            // Closes are awaited one at a time. closedCount counts positions, not
                            // lots, and an exception here stops the loop, leaving later positions
                            // open and skipping the refresh.
                            await ClosePositionAsync(pos, closeable, clearPriceType, "账户清仓平仓", false);
                            closedCount++;
                        }
                    }
                }
            }

            if (closedCount > 0)
            {
                TriggerOrderListRefresh();
            }
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("一键清仓", ex, acctTag);
        }
    }

    /// <summary>
    /// An order counts only if the display filter shows it and its product class is enabled for the
    /// current account.
    /// </summary>
    private bool IsTradableOrder(OrderInfo order)
    {
        return TradeDisplayFilter.ShouldShow(order) &&
               TradeProductFeatures.IsVisible(order.ProductClass, CurrentAccount);
    }

    /// <summary>
    /// Under All this matches every class, SpreadAlgo included, so the cancel and clear actions
    /// also reach SpreadAlgo items that the list itself hides.
    /// </summary>
    private bool MatchesCurrentProductFilter(ProductClass productClass)
    {
        return _currentProductFilter == ProductClass.All || productClass == _currentProductFilter;
    }

    private static bool IsIncludedInAllFilter(ProductClass productClass)
    {
        return productClass != ProductClass.SpreadAlgo;
    }

    /// <summary>
    /// List filtering differs from MatchesCurrentProductFilter only under All, where SpreadAlgo
    /// rows are excluded.
    /// </summary>
    private bool MatchesListProductFilter(ProductClass productClass)
    {
        if (_currentProductFilter != ProductClass.All)
            return productClass == _currentProductFilter;

        return IsIncludedInAllFilter(productClass);
    }


    private bool IsTradablePosition(PositionInfo position)
    {
        return TradeDisplayFilter.ShouldShow(position) &&
               TradeProductFeatures.IsVisible(position.ProductClass, CurrentAccount);
    }

    /// <summary>
    /// The version counter is bumped on every switch, including a switch to no account. A null
    /// account empties all collections on the UI thread; otherwise rows are discarded only when the
    /// account actually changed, so re-switching to the same account keeps row objects and lets
    /// Refresh update them in place.
    /// </summary>
    protected override async Task OnAccountSwitchedAsync(BrokerAccount? account)
    {
        Interlocked.Increment(ref _closeAccountVersion);
        if (account == null)
        {
            _operationPanelAccount = null;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _allPositions.Clear();
                _rowsByKey.Clear();
                _filteredPositions.Clear();
                UpdateSummary();
            });
            return;
        }

        var accountChanged = !Equals(_operationPanelAccount, account);
        _operationPanelAccount = account;

        // The position list is read before moving to the UI thread; only the row work runs there.
        var list = Trade.PositionDataCenter.Get(account);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (accountChanged)
            {
                ResetPositionRowsForOperationPanel();
            }

            Refresh(list);
        });
        // Called after the UI refresh has completed.
        EnsureArbitragePositionRequested(_currentProductFilter);
    }

    public override void Dispose()
    {
        // The flag is written with volatile semantics before base disposal, so other threads
        // reading it see the widget as disposed.
        Volatile.Write(ref _closeDisposed, true);
        base.Dispose();
    }

    #region ---- Data events ----

    protected override void SubscribeToDataEvents()
    {
        Trade.PositionDataCenter.PositionUpdatedNotify += OnPosUpdated;
        Trade.PositionDataCenter.PositionProfitUpdated += OnPosProfitUpdated;
        Trade.PositionDataCenter.PositionDollarGreekUpdated += OnGreekUpdated;
        // The condition-order service is optional; its session event is subscribed only when the
        // service resolves.
        _condiOpService = ServiceLocator.TryGetService<ICondiOrderOpService>();
        if (_condiOpService != null)
        {
            _condiOpService.SessionReady += OnConditionSessionReady;
        }
    }

    protected override void UnsubscribeFromDataEvents()
    {
        Trade.PositionDataCenter.PositionUpdatedNotify -= OnPosUpdated;
        Trade.PositionDataCenter.PositionProfitUpdated -= OnPosProfitUpdated;
        Trade.PositionDataCenter.PositionDollarGreekUpdated -= OnGreekUpdated;

        if (_condiOpService != null)
        {
            _condiOpService.SessionReady -= OnConditionSessionReady;
            _condiOpService = null;
        }

        // Also drops buffered profit updates and resets the flush flag, so after a resubscribe the
        // first event schedules a fresh flush. The pending full-refresh buffer is left as it is.
        lock (_pendingProfitLock)
        {
            _pendingProfitMap.Clear();
        }
        _profitFlushPending = 0;
    }

    /// <summary>
    /// When the condition-order session becomes ready for the current account and stop orders are
    /// usable, all rows are discarded and rebuilt so the operation column is regenerated. Runs on
    /// the UI thread and logs failures.
    /// </summary>
    private void OnConditionSessionReady(BrokerAccount account)
    {
        if (account == null)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (CurrentAccount == null ||
                    !account.Equals(CurrentAccount) ||
                    !CanUseStopOrder())
                {
                    return;
                }

                ResetPositionRowsForOperationPanel();
                Refresh(Trade.PositionDataCenter.Get(account));
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[PositionWidget] 条件单会话就绪重建操作列失败：" + ex);
            }
        });
    }

    /// <summary>
    /// Greek updates are posted once per event with no coalescing, and they only touch rows that
    /// already exist; positions with unknown keys or from another account are skipped.
    /// </summary>
    private void OnGreekUpdated(List<PositionInfo> updatedPositions)
    {
        if (CurrentAccount == null || updatedPositions == null || updatedPositions.Count == 0)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                foreach (var pos in updatedPositions)
                {
                    if (!TradeDisplayFilter.ShouldShow(pos) ||
                        !pos.BrokerAccount.Equals(CurrentAccount) ||
                        !_rowsByKey.TryGetValue(GetRowKey(pos), out var row))
                    {
                        continue;
                    }
                    row.UpdateFrom(pos);
                }
                UpdateSummary();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("OnGreekUpdated error: " + ex.ToString());
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Latest wins: each event replaces the whole pending snapshot, so ten events before a flush
    /// produce one Refresh with the last list. Deep copies keep later changes from the data center
    /// out of the snapshot, and a null list becomes an empty list, which empties the grid.
    /// </summary>
    private void OnPosUpdated(BrokerAccount acct, List<PositionInfo> list)
    {
        if (CurrentAccount == null || !acct.Equals(CurrentAccount))
        {
            return;
        }

        lock (_pendingRefreshLock)
        {
            _pendingRefreshList = list?.Where(TradeDisplayFilter.ShouldShow).Select(p => p.DeepCopy()).ToList() ?? new List<PositionInfo>();
            _pendingRefreshAccount = acct;
        }

        // Only the event that moves the flag from 0 to 1 posts a flush; later events just
        // overwrite the buffer until the flush resets the flag.
        if (Interlocked.CompareExchange(ref _pendingRefreshPosted, 1, 0) == 0)
        {
            Dispatcher.UIThread.Post(FlushPendingRefresh, DispatcherPriority.Background);
        }
    }

    private void FlushPendingRefresh()
    {
        List<PositionInfo> flushList;
        BrokerAccount? flushAccount;
        // The list is taken and the flag is reset inside the same lock, so an event arriving after
        // this point posts a new flush and is not lost.
        lock (_pendingRefreshLock)
        {
            if (_pendingRefreshList == null)
            {
                _pendingRefreshPosted = 0;
                return;
            }

            flushList = _pendingRefreshList;
            flushAccount = _pendingRefreshAccount;
            _pendingRefreshList = null;
            _pendingRefreshPosted = 0;
        }

        // A snapshot queued for an account the user has since switched away from is dropped.
        if (!Equals(flushAccount, CurrentAccount))
        {
            return;
        }

        Refresh(flushList);
    }

    /// <summary>
    /// Buffers the newest copy per row key, so several updates to the same row before a flush
    /// collapse into the last one.
    /// </summary>
    private void OnPosProfitUpdated(string symbol, List<PositionInfo> updatedPositions)
    {
        if (CurrentAccount == null || updatedPositions == null)
        {
            return;
        }

        lock (_pendingProfitLock)
        {
            foreach (var pos in updatedPositions)
            {
                if (!TradeDisplayFilter.ShouldShow(pos) ||
                    !pos.BrokerAccount.Equals(CurrentAccount))
                {
                    continue;
                }

                _pendingProfitMap[GetRowKey(pos)] = pos.DeepCopy();
            }
        }

        // Same single-post coalescing as the position refresh, with its own flag.
        if (Interlocked.CompareExchange(ref _profitFlushPending, 1, 0) == 0)
        {
            Dispatcher.UIThread.Post(FlushPendingProfitUpdates, DispatcherPriority.Background);
        }
    }

    private void FlushPendingProfitUpdates()
    {
        List<PositionInfo> updates;
        // The map is swapped out under the lock, and the row updates then run on the UI thread
        // outside it.
        lock (_pendingProfitLock)
        {
            if (_pendingProfitMap.Count == 0)
            {
                _profitFlushPending = 0;
                return;
            }

            updates = new List<PositionInfo>(_pendingProfitMap.Values);
            _pendingProfitMap.Clear();
            _profitFlushPending = 0;
        }

        try
        {
            var hasUpdates = false;
            // The grid selection is captured before rows change so it can be reasserted
            // afterwards, in case updating a row disturbs it.
            var selectedItem = _grid?.SelectedItem as PositionGridRow;
            PositionGridRow? preservedSelectedItem = null;
            foreach (var pos in updates)
            {
                // The account is checked again because it may have changed between buffering and
                // this flush.
                if (Equals(pos.BrokerAccount, CurrentAccount) &&
                    _rowsByKey.TryGetValue(GetRowKey(pos), out var row))
                {
                    row.UpdateFrom(pos);
                    if (ReferenceEquals(selectedItem, row))
                    {
                        preservedSelectedItem = row;
                    }
                    hasUpdates = true;
                }
            }

            if (hasUpdates)
            {
                if (preservedSelectedItem != null && _grid != null)
                {
                    RestoreSelectedItem(preservedSelectedItem);
                }

                UpdateSummary();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("FlushPendingProfitUpdates error: " + ex.ToString());
        }
    }

    #endregion

    /// <summary>
    /// Empties the three collections without updating the summary; callers follow it with Refresh,
    /// which repopulates them.
    /// </summary>
    private void ResetPositionRowsForOperationPanel()
    {
        _allPositions.Clear();
        _rowsByKey.Clear();
        _filteredPositions.Clear();
    }

    /// <summary>
    /// The key to restore comes from the selected grid row unless that row is the summary row, in
    /// which case the last synced key is used. A change in stop-order capability forces a full
    /// rebuild, so rows are recreated with the matching operation column.
    /// </summary>
    private void Refresh(List<PositionInfo>? list)
    {
        var selectedKey = (_grid?.SelectedItem as PositionGridRow) is { } selectedRow && !IsSummaryRow(selectedRow)
            ? GetPositionKey(selectedRow)
            : _lastSyncedSelectionKey;
        var stopOrderEnabled = CanUseStopOrder();
        if (stopOrderEnabled != _operationPanelStopOrderEnabled)
        {
            _operationPanelStopOrderEnabled = stopOrderEnabled;
            ResetPositionRowsForOperationPanel();
        }
        var filteredList = list?.Where(TradeDisplayFilter.ShouldShow).ToList() ?? new List<PositionInfo>();
        // The flag is raised for the whole update and lowered in finally, so it is cleared even if
        // the rebuild throws.
        _isRefreshingList = true;
        try
        {
            // When the keys match in the same order, existing row objects are updated in place and
            // keep their identity.
            if (HasSameStructure(_allPositions, filteredList))
            {
                for (int i = 0; i < filteredList.Count; i++)
                {
                    _allPositions[i].UpdateFrom(filteredList[i]);
                }
            }
            else
            {
                _allPositions.Clear();
                _rowsByKey.Clear();
                foreach (var p in filteredList)
                {
                    var vm = new PositionGridRow(p);
                    _allPositions.Add(vm);
                    // TryAdd keeps the first row for a duplicate key, so both rows are listed but
                    // only the first one gets event updates.
                    _rowsByKey.TryAdd(GetRowKey(p), vm);
                }
            }

            ApplyFilter(selectedKey);
        }
        finally
        {
            _isRefreshingList = false;
        }
    }

    private void ApplyFilter(string? selectedKey = null)
    {
        // 记住当前选中项以在重建后恢复选中状态
        if (selectedKey == null)
        {
            selectedKey = (_grid?.SelectedItem as PositionGridRow) is { } r && !IsSummaryRow(r)
            ? GetPositionKey(r)
            : _lastSyncedSelectionKey;
        }

        var candidateRows = _allPositions
            .Where(p => TradeProductFeatures.IsVisible(p.ProductClass, CurrentAccount) &&
                        MatchesListProductFilter(p.ProductClass))
            .ToList();

        // The collection is rebuilt only when the ordered row references differ (summary rows
        // ignored), which avoids churning the grid when nothing moved.
        if (!_filteredPositions.Where(row => !IsSummaryRow(row)).SequenceEqual<object>(candidateRows, ReferenceEqualityComparer.Instance))
        {
            _filteredPositions.Clear();
            foreach (var item in candidateRows)
                _filteredPositions.Add(item);
        }

        // The current column sort is reapplied on every call, since in-place updates may have
        // changed sort values.
        ApplyCurrentColumnSort();

        // 恢复选中状态
        if (!string.IsNullOrEmpty(selectedKey))
        {
            var match = _filteredPositions.FirstOrDefault(p => !IsSummaryRow(p) && GetPositionKey(p) == selectedKey);
            if (match != null)
            {
                RestoreSelectedItem(match);
            }
        }
        UpdateSummary();
        UpdateFilterButtonText();
    }

    /// <summary>
    /// Order matters: current [A,B] and incoming [B,A] give false and force a rebuild. Summary rows
    /// are ignored on the current side only.
    /// </summary>
    private static bool HasSameStructure(
        IReadOnlyList<PositionGridRow>? current,
        IReadOnlyList<PositionInfo>? incoming)
    {
        if (current == null || incoming == null)
            return false;

        var currentRows = current.Where(p => !IsSummaryRow(p)).ToList();
        if (currentRows.Count != incoming.Count)
            return false;

        for (int i = 0; i < currentRows.Count; i++)
        {
            if (!string.Equals(GetPositionKey(currentRows[i]), GetPositionKey(incoming[i]), StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Joins symbol, side, hedge flag and exchange with '|'; a null row gives "|||". Comparison
    /// elsewhere is ordinal, so symbol case matters.
    /// </summary>
    private static string GetPositionKey(PositionGridRow? position)
    {
        return $"{position?.Symbol}|{position?.PosSide}|{position?.HedgeFlag}|{position?.Exchange}";
    }

    private static string GetPositionKey(PositionInfo? position)
    {
        return $"{position?.Symbol}|{position?.PosSide}|{position?.HedgeFlag}|{position?.Exchange}";
    }

    private static bool IsSummaryRow(PositionGridRow? position)
    {
        return position?.IsSummaryRow == true;
    }

    /// <summary>
    /// A plain position is treated as a summary only when its symbol equals SummaryRowSymbol.
    /// </summary>
    private static bool IsSummaryRow(PositionInfo? position)
    {
        return string.Equals(position?.Symbol, SummaryRowSymbol, StringComparison.Ordinal);
    }

    private void ApplyCurrentColumnSort()
    {
        // Without a sort column or a sort member path, the current order is kept.
        if (_currentSortColumn == null || string.IsNullOrEmpty(_currentSortColumn.SortMemberPath))
        {
            return;
        }

        ResortFilteredPositionsKeepingSummaryLast(
            _currentSortColumn,
            _currentSortDirection == ListSortDirection.Ascending);

        ColumnStateManager.RequestRefreshSortVisuals(_grid);
    }

    private int GetRealPositionCount() => _filteredPositions.Count(p => !IsSummaryRow(p));

    /// <summary>
    /// Matches the symbol case-insensitively, looking in the visible rows first and then in all
    /// rows; the first match wins, so when a contract has several sides or hedge flags the earliest
    /// row is chosen.
    /// </summary>
    private void SelectPositionByContract(string instrumentId, Exchange_F exchange, bool suppressSelectionEvent)
    {
        if (_grid == null || string.IsNullOrWhiteSpace(instrumentId))
        {
            return;
        }

        var matched = _filteredPositions
            .FirstOrDefault(p =>
                string.Equals(p.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase) &&
                p.Exchange == exchange);

        matched ??= _allPositions
            .FirstOrDefault(p =>
                string.Equals(p.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase) &&
                p.Exchange == exchange);

        if (matched == null)
        {
            return;
        }

        if (!suppressSelectionEvent)
        {
            RestoreSelectedItem(matched);
            return;
        }

        // The previous suppression value is saved and restored, so nested calls keep the outer
        // caller's state.
        var previous = _suppressSelectionSync;
        try
        {
            _suppressSelectionSync = true;
            _grid.SelectedItem = matched;
            _lastSyncedSelectionKey = GetPositionKey(matched);
        }
        finally
        {
            _suppressSelectionSync = previous;
        }
    }

    /// <summary>
    /// Selects a real row while selection syncing is suppressed and records its key. Unlike
    /// SelectPositionByContract, the flag is reset to false afterwards rather than restored.
    /// </summary>
    private void RestoreSelectedItem(PositionGridRow selectedItem)
    {
        if (_grid == null || selectedItem == null || IsSummaryRow(selectedItem))
        {
            return;
        }

        // If the row is already selected, only the synced key is refreshed and no selection change
        // is raised.
        if (ReferenceEquals(_grid.SelectedItem, selectedItem))
        {
            _lastSyncedSelectionKey = GetPositionKey(selectedItem);
            return;
        }

        try
        {
            _suppressSelectionSync = true;
            _grid.SelectedItem = selectedItem;
        }
        finally
        {
            _suppressSelectionSync = false;
        }
        _lastSyncedSelectionKey = GetPositionKey(selectedItem);
    }
}
