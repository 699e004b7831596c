/*
 * Position grid widget logic: it runs position-level trading actions (quote requests, cancelling
 * close orders, clearing the account) and keeps the grid rows in step with data pushed by the
 * position data center. Position and profit events arrive off the UI thread. They are merged under
 * locks, and an interlocked flag lets only one flush at a time be posted to the UI dispatcher.
 * Refresh either updates the rows in _allPositions in place or rebuilds them. ApplyFilter then
 * derives _filteredPositions from those rows, sorts them, restores the selection and recomputes
 * the summary row. Selection is tracked by a composite key string instead of object identity, so
 * it survives rebuilt rows, and _suppressSelectionSync marks selection changes made by the code
 * itself.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Params;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Abstractions.Trade;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public partial class PositionWidget : TradeWidgetBase, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    /// <summary>
    /// Sends a quote request for the position's symbol and exchange. An error result and a thrown
    /// exception both end in an error toast tagged with the account ID.
    /// </summary>
    private async Task RequestForQuoteAsync(PositionInfo pos)
    {
        // The account is read once, so the request and the toast tag refer to the same account
        // even if CurrentAccount changes during the await.
        var accountRef = CurrentAccount;
        if (pos == null || accountRef == null) return;
        var acctTag = accountRef.AccountID;

        try
        {
            TradeCbas.ReportPositionOperation("询价");
            var result = await TradeCallerService.SendForQuote(
                accountRef,
                new SymbolInfo { Symbol = pos.Symbol, Exchange = pos.Exchange });
            if (result.IsError)
            {
                TradeOperationHelper.ShowErrorToast("询价失败", $"原因：{result.ErrorMsg}", acctTag);
            }
            else
            {
                TradeOperationHelper.ShowSuccessToast("询价已提交", $"合约 {pos.Symbol}", acctTag);
            }
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("询价", ex, acctTag);
        }
    }

    /// <summary>
    /// Keeps at most one records window open. A second call only activates the existing window and
    /// loads nothing.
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

        var recordsWindow = new ForQuoteRecordsWindow(account);
        _forQuoteRecordsWindow = recordsWindow;
        // The field is cleared only if it still points to this window, so a late Closed event from
        // an older window cannot drop a newer reference.
        recordsWindow.Closed += (_, _) =>
        {
            if (ReferenceEquals(_forQuoteRecordsWindow, recordsWindow))
                _forQuoteRecordsWindow = null;
        };
        // Records are loaded before the window is shown, so it appears already filled.
        await recordsWindow.LoadRecordsAsync();
        // The window is owned when the widget sits inside a Window top level; otherwise it is
        // shown as a free window.
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner != null)
            OpenOwnedWindowAsync(recordsWindow, owner);
        else
            recordsWindow.Show();
    }

    private void ShowReverseAvailableQuantityError()
    {
        var acctTag = CurrentAccount?.AccountID;
        TradeOperationHelper.ShowErrorToast("反手失败", "原因：反手手数必须大于0", acctTag);
    }

    /// <summary>
    /// 触发订单列表刷新，延迟 500ms 确保平仓报单已入队后再查询
    /// 注意：仅发起刷新请求，不修改订单 UI
    /// </summary>
    private void TriggerOrderListRefresh()
    {
        var accountRef = CurrentAccount;
        if (accountRef == null)
        {
            return;
        }

        // The refresh runs on the thread pool after a 500 ms wait, and the caller returns at once.
        // Failures are only logged.
        Task.Run(async () =>
        {
            try
            {
                // 延迟 500ms 确保平仓报单已入队
                await Task.Delay(500);

                // 使用现有的 OrderDataCenter 刷新接口，不修改订单 UI
                await this.Trade.OrderDataCenter.Request(accountRef, "post-position-action", false);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[PositionWidget] Post-position refresh failed: {ex}");
            }
        });
    }

    /// <summary>
    /// Cancels working close-side orders: orders that pass the display and feature filters, match
    /// the product tab, report IsOpen and whose Offset is not Open. With zero matches nothing is
    /// sent and no toast is shown.
    /// </summary>
    private async Task CancelCloseOrdersAsync()
    {
        var accountRef = CurrentAccount;
        if (accountRef == null) return;

        var acctTag = CurrentAccount?.AccountID;
        TradeCbas.ReportPositionOperation("撤平仓单");
        try
        {
            var orders = this.Trade.OrderDataCenter.Get(accountRef);
            if (orders != null)
            {
                // MatchesCurrentProductFilter treats ALL as every class, so COMMON_DEFERRED_SEC
                // orders are included here even though the grid list hides them under ALL.
                var closeOrders = orders.FindAll(o =>
                    IsTradableOrder(o) && MatchesCurrentProductFilter(o.ProductClass) && o.IsOpen() && o.Offset != Offset.Open);
                if (closeOrders.Count > 0)
                {
                    await this.Trade.CancelOrderService.CancelAllAsync(closeOrders);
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
    /// Clears the account in three steps: cancel every matching working order, wait, then close
    /// each remaining position using the configured clear price type.
    /// </summary>
    private async Task ClearAccountAsync()
    {
        var accountRef = CurrentAccount;
        if (accountRef == null) return;

        var acctTag = CurrentAccount?.AccountID;
        TradeCbas.ReportPositionOperation("账户清仓");
        try
        {
            // step-1：撤当前账户所有未成交委托（平仓 + 开仓，给状态机回包留时间）
            var orders = this.Trade.OrderDataCenter.Get(accountRef);
            if (orders != null)
            {
                // Unlike CancelCloseOrdersAsync, Offset is not checked, so opening orders are
                // cancelled too.
                var openOrders = orders.FindAll(o => IsTradableOrder(o) && MatchesCurrentProductFilter(o.ProductClass) && o.IsOpen());
                if (openOrders.Count > 0)
                {
                    await this.Trade.CancelOrderService.CancelAllAsync(openOrders);
                    // The fixed one-second pause happens only when at least one order was
                    // cancelled.
                    await Task.Delay(1000);
                }
            }

            // step-2：对每条非零持仓按配置的清仓价格类型全额平仓（数量=Position-Frozen）
            var clearPriceType = ConfigAccessor.GetProperty((TradeSettingsConfig settings) => settings.DefaultPrice.AccountClearPriceType);

            var positions = this.Trade.PositionDataCenter.Get(accountRef);
            var closedCount = 0;
            if (positions != null)
            {
                foreach (var pos in positions)
                {
                    if (!IsTradablePosition(pos) || !MatchesCurrentProductFilter(pos.ProductClass)) continue;
                    // Example: Position 10 and Frozen 3 close 7 lots. When Frozen is at least
                    // Position, the amount clamps to 0 and the position is skipped.
                    var remaining = Math.Max(0, pos.Position - pos.Frozen);
                    if (remaining <= 0) continue;

                    // Closes run one after another. An exception aborts the loop, so later
                    // positions stay open and the error goes to the catch block.
                    await ClosePositionAsync(pos, remaining, clearPriceType, "账户清仓平仓", false);
                    closedCount++;
                }
            }

            // step-3：平仓已发出 → 触发一次订单列表刷新（确保反映最新状态）
            if (closedCount > 0)
            {
                // One refresh is triggered after all closes, not one per position.
                TriggerOrderListRefresh();
            }
        }
        catch (Exception ex)
        {
            TradeOperationHelper.HandleTradeError("一键清仓", ex, acctTag);
        }
    }

    private bool IsTradableOrder(OrderInfo order)
    {
        return TradeDisplayFilter.ShouldShow(order) && TradeProductFeatures.IsVisible(order.ProductClass, CurrentAccount);
    }

    /// <summary>
    /// Used by the trading operations. ALL matches every product class, including
    /// COMMON_DEFERRED_SEC.
    /// </summary>
    private bool MatchesCurrentProductFilter(ProductClass productClass)
    {
        return _currentProductFilter == ProductClass.ALL || productClass == _currentProductFilter;
    }

    private static bool IsIncludedInAllFilter(ProductClass productClass)
    {
        return productClass != ProductClass.COMMON_DEFERRED_SEC;
    }

    /// <summary>
    /// Used by the grid list. ALL excludes COMMON_DEFERRED_SEC, and a specific filter matches only
    /// that class. Example: under ALL, a COMMON_DEFERRED_SEC row is false here but true in
    /// MatchesCurrentProductFilter.
    /// </summary>
    private bool MatchesListProductFilter(ProductClass productClass)
    {
        if (_currentProductFilter != ProductClass.ALL)
        {
            return productClass == _currentProductFilter;
        }

        return IsIncludedInAllFilter(productClass);
    }

    private bool IsTradablePosition(PositionInfo position)
    {
        return TradeDisplayFilter.ShouldShow(position) && TradeProductFeatures.IsVisible(position.ProductClass, CurrentAccount);
    }

    /// <summary>
    /// A null account clears both lists on the UI thread. Otherwise rows are reset only when the
    /// account differs from the last one seen, so repeated calls for the same account update rows
    /// in place.
    /// </summary>
    protected override async Task OnAccountSwitchedAsync(BrokerAccount? account)
    {
        if (account == null)
        {
            _operationPanelAccount = null;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _allPositions.Clear();
                _filteredPositions.Clear();
                UpdateSummary();
            });
            return;
        }

        var accountChanged = !Equals(_operationPanelAccount, account);
        _operationPanelAccount = account;

        // The position list is fetched before switching to the UI thread.
        var posList = this.Trade.PositionDataCenter.Get(account);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (accountChanged)
            {
                ResetPositionRowsForOperationPanel();
            }

            Refresh(posList);
        });

        // Runs after the dispatched refresh has completed, for the current product filter.
        EnsureArbitragePositionRequested(_currentProductFilter);
    }

    /// <summary>
    /// Every handler added here must be removed in UnsubscribeFromDataEvents. When no
    /// conditional-order service is registered, session readiness is not observed.
    /// </summary>
    protected override void SubscribeToDataEvents()
    {
        this.Trade.PositionDataCenter.PositionUpdatedNotify += OnPosUpdated;
        this.Trade.PositionDataCenter.PositionProfitUpdated += OnPosProfitUpdated;
        this.Trade.PositionDataCenter.PositionDollarGreekUpdated += OnGreekUpdated;
        _condiOpService = ServiceLocator.TryGetService<ICondiOrderOpService>();
        if (_condiOpService != null)
        {
            _condiOpService.SessionReady += OnConditionSessionReady;
        }
    }

    protected override void UnsubscribeFromDataEvents()
    {
        this.Trade.PositionDataCenter.PositionUpdatedNotify -= OnPosUpdated;
        this.Trade.PositionDataCenter.PositionProfitUpdated -= OnPosProfitUpdated;
        this.Trade.PositionDataCenter.PositionDollarGreekUpdated -= OnGreekUpdated;
        if (_condiOpService != null)
        {
            _condiOpService.SessionReady -= OnConditionSessionReady;
            _condiOpService = null;
        }

        // Queued profit updates are dropped and the flag is reset, so a later subscription can
        // post a new flush.
        lock (_pendingProfitLock)
        {
            _pendingProfitMap.Clear();
        }
        _profitFlushPending = 0;
    }

    /// <summary>
    /// When the conditional-order session is ready for the displayed account and stop orders can be
    /// used, the rows are cleared. Refresh then sees an empty list and builds new PositionGridRow
    /// objects instead of updating the old ones.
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
                // The account is checked again on the UI thread because it may have changed
                // between Post and execution.
                if (CurrentAccount == null || !account.Equals(CurrentAccount) || !CanUseStopOrder())
                {
                    return;
                }

                ResetPositionRowsForOperationPanel();
                Refresh(this.Trade.PositionDataCenter.Get(account));
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[PositionWidget] 条件单会话就绪重建操作列失败：" + ex);
            }
        });
    }

    /// <summary>
    /// Greek updates are not merged. Each event posts its own background-priority pass, which scans
    /// _allPositions once for each updated position.
    /// </summary>
    private void OnGreekUpdated(List<PositionInfo> updatedPositions)
    {
        if (CurrentAccount == null || updatedPositions == null || updatedPositions.Count == 0)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // 增量更新 Greek 数据：直接在 UI 线程修改现有的 PositionGridRow 对象，无需刷新整个列表
                foreach (var p in updatedPositions)
                {
                    // Positions of other accounts are skipped, comparing with CurrentAccount as it
                    // is when the posted work runs.
                    if (!TradeDisplayFilter.ShouldShow(p) || !p.BrokerAccount.Equals(CurrentAccount))
                        continue;

                    var key = GetPositionKey(p);
                    // 遍历 allPositions 找到匹配项并更新
                    for (int i = 0; i < _allPositions.Count; i++)
                    {
                        if (GetPositionKey(_allPositions[i]) == key)
                        {
                            // 使用 UpdateFrom() 直接修改现有对象，只触发该行的属性变更通知
                            _allPositions[i].UpdateFrom(p);
                            // Only the first row with the matching key is updated.
                            break;
                        }
                    }
                }

                // 汇总行需要联动刷新
                UpdateSummary();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("OnGreekUpdated error: " + ex.ToString());
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Merges bursts: each event overwrites the pending list and account, so a flush applies only
    /// the latest list. The 0→1 CompareExchange ensures a single flush is posted at a time.
    /// </summary>
    private void OnPosUpdated(BrokerAccount acct, List<PositionInfo> list)
    {
        if (CurrentAccount == null || !acct.Equals(CurrentAccount))
            return;

        // 持仓刷新代价较高，短时间内可能连续收到多个事件，合并后只执行一次。
        lock (_pendingRefreshLock)
        {
            // A null list becomes an empty one, which empties the grid when it is flushed.
            _pendingRefreshList = list?.Where(TradeDisplayFilter.ShouldShow)
                .Select(p => p.DeepCopy()).ToList() ?? new List<PositionInfo>();
            _pendingRefreshAccount = acct;
        }

        if (Interlocked.CompareExchange(ref _pendingRefreshPosted, 1, 0) == 0)
        {
            Dispatcher.UIThread.Post(FlushPendingRefresh, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Account that _pendingRefreshList belongs to; it is written and read under
    /// _pendingRefreshLock.
    /// </summary>
    private BrokerAccount? _pendingRefreshAccount;

    private void FlushPendingRefresh()
    {
        List<PositionInfo> snapshot;
        BrokerAccount? snapshotAccount;
        lock (_pendingRefreshLock)
        {
            if (_pendingRefreshList == null)
            {
                _pendingRefreshPosted = 0;
                return;
            }

            snapshot = _pendingRefreshList;
            snapshotAccount = _pendingRefreshAccount;
            _pendingRefreshList = null;
            // The flag is reset under the same lock that takes the pending list. An event that
            // arrives after this point posts a new flush instead of being lost.
            _pendingRefreshPosted = 0;
        }
        // The snapshot is dropped if the displayed account changed after the event was queued.
        if (!Equals(snapshotAccount, CurrentAccount))
        {
            return;
        }
        Refresh(snapshot);
    }

    // 按持仓键合并盈亏更新，再在 UI 线程上批量增量应用到已存在的 PositionGridRow 对象，
    // 而不是重新创建对象或调用 Refresh。
    private void OnPosProfitUpdated(string symbol, List<PositionInfo> updatedPositions)
    {
        if (CurrentAccount == null || updatedPositions == null)
            return;

        // Keyed by position, so several profit updates for one position before a flush collapse
        // into the last one.
        lock (_pendingProfitLock)
        {
            foreach (var p in updatedPositions)
            {
                if (TradeDisplayFilter.ShouldShow(p) && p.BrokerAccount.Equals(CurrentAccount))
                    _pendingProfitMap[GetPositionKey(p)] = p.DeepCopy();
            }
        }

        // Same single-flush flag scheme as OnPosUpdated, using _profitFlushPending.
        if (Interlocked.CompareExchange(ref _profitFlushPending, 1, 0) == 0)
        {
            Dispatcher.UIThread.Post(FlushPendingProfitUpdates, DispatcherPriority.Background);
        }
    }

    private void FlushPendingProfitUpdates()
    {
        List<PositionInfo> snapshot;
        lock (_pendingProfitLock)
        {
            if (_pendingProfitMap.Count == 0)
            {
                _profitFlushPending = 0;
                return;
            }

            // The values are copied and the map cleared under the lock, so handlers can keep
            // queueing while the rows are updated.
            snapshot = new List<PositionInfo>(_pendingProfitMap.Values);
            _pendingProfitMap.Clear();
        }

        _profitFlushPending = 0;

        try
        {
            // 增量更新已存在的持仓行属性
            // 使用 UpdateFrom() 直接修改 PositionGridRow 对象的属性，保持行选中状态不变

            bool hasModifications = false;

            // 记录原选中项（在修改前）
            string? selectedKey = (_grid?.SelectedItem as PositionGridRow) is PositionGridRow selectedRow ? GetPositionKey(selectedRow) : null;
            // Set when the previously selected key was among the updated rows, so that row can be
            // re-selected afterwards.
            PositionGridRow? newSelectedItem = null;

            foreach (var p in snapshot)
            {
                var key = GetPositionKey(p);

                // 在所有持仓中查找匹配项并更新属性
                for (int i = 0; i < _allPositions.Count; i++)
                {
                    if (GetPositionKey(_allPositions[i]) == key)
                    {
                        // 直接更新属性，UI 自动刷新该行
                        _allPositions[i].UpdateFrom(p);

                        // 记录更新后的新选中项（如果这是原选中项）
                        if (selectedKey == key)
                        {
                            newSelectedItem = _allPositions[i];
                        }

                        hasModifications = true;
                        break;
                    }
                }
            }

            // 如果有修改，保持选中状态
            if (hasModifications)
            {
                // Selection is restored only when the selected row was updated. The summary is
                // recomputed only when at least one row changed.
                if (newSelectedItem != null && _grid != null)
                {
                    RestoreSelectedItem(newSelectedItem);
                }

                UpdateSummary();
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("FlushPendingProfitUpdates error: " + ex.ToString());
        }
    }

    /// <summary>
    /// Emptying both lists makes the next Refresh rebuild every row, except when the incoming list
    /// is also empty: an empty list against an empty list counts as the same structure.
    /// </summary>
    private void ResetPositionRowsForOperationPanel()
    {
        _allPositions.Clear();
        _filteredPositions.Clear();
    }

    /// <summary>
    /// The selection key is taken from the grid's selected row. If there is none, or the summary
    /// row is selected, the last synced key is used instead.
    /// </summary>
    private void Refresh(List<PositionInfo>? list)
    {
        string? selectedKey;
        if ((_grid?.SelectedItem as PositionGridRow) is PositionGridRow selectedRow && !IsSummaryRow(selectedRow))
        {
            selectedKey = GetPositionKey(selectedRow);
        }
        else
        {
            selectedKey = _lastSyncedSelectionKey;
        }

        // A change in stop-order availability resets the rows, so the next step recreates them
        // instead of updating them in place.
        var stopOrderEnabled = CanUseStopOrder();
        if (stopOrderEnabled != _operationPanelStopOrderEnabled)
        {
            _operationPanelStopOrderEnabled = stopOrderEnabled;
            ResetPositionRowsForOperationPanel();
        }
        // 初始化或更新持仓列表（延迟加载时可能为 null）
        var incoming = list?.Where(TradeDisplayFilter.ShouldShow).ToList() ?? new List<PositionInfo>();
        // The finally block clears this flag even if ApplyFilter throws.
        _isRefreshingList = true;
        try
        {
            // Same structure means the same count and the same key order, ignoring summary rows.
            // Rows are then updated in place, keeping their identity. Example: current keys [A,B]
            // and incoming [B,A] fail the check and all rows are rebuilt.
            if (HasSameStructure(_allPositions, incoming))
            {
                for (var i = 0; i < incoming.Count; i++)
                {
                    _allPositions[i].UpdateFrom(incoming[i]);
                }
            }
            else
            {
                _allPositions.Clear();
                foreach (var p in incoming)
                {
                    _allPositions.Add(new PositionGridRow(p));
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
        if (selectedKey == null)
        {
            var currentSelected = _grid?.SelectedItem as PositionGridRow;
            selectedKey = currentSelected != null && !IsSummaryRow(currentSelected)
                ? GetPositionKey(currentSelected)
                : _lastSyncedSelectionKey;
        }

        // A row is listed only if its product is visible for the account and it passes the list
        // filter, where ALL hides COMMON_DEFERRED_SEC.
        var filtered = _allPositions.Where(p =>
            TradeProductFeatures.IsVisible(p.ProductClass, CurrentAccount)
            && MatchesListProductFilter(p.ProductClass)).ToList();

        // The bound collection is refilled only when the keys or their order differ, which avoids
        // resetting the grid on each update.
        if (!HasSameStructure(_filteredPositions, filtered))
        {
            _filteredPositions.Clear();
            foreach (var p in filtered)
            {
                _filteredPositions.Add(p);
            }
        }

        // Sorting runs after refilling, because rows are added in _allPositions order.
        ApplyCurrentColumnSort();

        // A null or empty key leaves the selection as it is.
        if (!string.IsNullOrEmpty(selectedKey))
        {
            var item = _filteredPositions.FirstOrDefault(p => !IsSummaryRow(p) && GetPositionKey(p) == selectedKey);
            if (item != null)
            {
                RestoreSelectedItem(item);
            }
        }

        UpdateSummary();
        UpdateFilterButtonText();
    }

    /// <summary>
    /// Both overloads compare keys one by one with ordinal comparison. Summary rows are removed
    /// only from the current list, and a null list on either side returns false.
    /// </summary>
    private static bool HasSameStructure(IReadOnlyList<PositionGridRow> current, IReadOnlyList<PositionGridRow> incoming)
    {
        if (current == null || incoming == null)
        {
            return false;
        }

        var currentRows = current.Where(p => !IsSummaryRow(p)).ToList();
        if (currentRows.Count != incoming.Count)
        {
            return false;
        }

        for (var i = 0; i < currentRows.Count; i++)
        {
            if (!string.Equals(GetPositionKey(currentRows[i]), GetPositionKey(incoming[i]), StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static bool HasSameStructure(IReadOnlyList<PositionGridRow> current, IReadOnlyList<PositionInfo> incoming)
    {
        if (current == null || incoming == null)
        {
            return false;
        }

        var currentRows = current.Where(p => !IsSummaryRow(p)).ToList();
        if (currentRows.Count != incoming.Count)
        {
            return false;
        }

        for (var i = 0; i < currentRows.Count; i++)
        {
            if (!string.Equals(GetPositionKey(currentRows[i]), GetPositionKey(incoming[i]), StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The key joins symbol, position side, hedge flag and exchange with "|". A null position
    /// yields "|||".
    /// </summary>
    private static string GetPositionKey(PositionGridRow position)
    {
        return $"{position?.Symbol}|{position?.PosSide}|{position?.HedgeFlag}|{position?.Exchange}";
    }

    private static string GetPositionKey(PositionInfo position)
    {
        return $"{position?.Symbol}|{position?.PosSide}|{position?.HedgeFlag}|{position?.Exchange}";
    }

    private static bool IsSummaryRow(PositionGridRow position)
    {
        return position?.IsSummaryRow == true;
    }

    /// <summary>
    /// A PositionInfo counts as the summary row when its Symbol equals SummaryRowSymbol under
    /// ordinal comparison.
    /// </summary>
    private static bool IsSummaryRow(PositionInfo position)
    {
        return string.Equals(position?.Symbol, SummaryRowSymbol, StringComparison.Ordinal);
    }

    /// <summary>
    /// Does nothing without a sort column or a SortMemberPath. The resort keeps the summary row
    /// last.
    /// </summary>
    private void ApplyCurrentColumnSort()
    {
        if (_currentSortColumn == null || string.IsNullOrEmpty(_currentSortColumn.SortMemberPath))
        {
            return;
        }

        ResortFilteredPositionsKeepingSummaryLast(
            _currentSortColumn,
            _currentSortDirection == ListSortDirection.Ascending);
        ColumnStateManager.RequestRefreshSortVisuals(_grid);
    }

    /// <summary>
    /// Counts only real position rows in the filtered list, leaving out the summary row.
    /// </summary>
    private int GetRealPositionCount()
    {
        return _filteredPositions.Count(p => !IsSummaryRow(p));
    }

    /// <summary>
    /// Symbols match case-insensitively and the exchange must match exactly. The filtered list is
    /// searched first, then all positions, so a row hidden by the filter can still become
    /// SelectedItem.
    /// </summary>
    private void SelectPositionByContract(string instrumentId, Exchange_F exchange, bool suppressSelectionEvent)
    {
        if (_grid == null || string.IsNullOrWhiteSpace(instrumentId))
        {
            return;
        }

        var item = _filteredPositions.FirstOrDefault(p =>
            string.Equals(p.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase) && p.Exchange == exchange);
        if (item == null)
        {
            item = _allPositions.FirstOrDefault(p =>
                string.Equals(p.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase) && p.Exchange == exchange);
        }

        if (item == null)
        {
            return;
        }

        if (!suppressSelectionEvent)
        {
            RestoreSelectedItem(item);
            return;
        }

        // The previous suppression value is saved and restored, so nested suppression stays in
        // effect.
        var oldSuppress = _suppressSelectionSync;
        try
        {
            _suppressSelectionSync = true;
            _grid.SelectedItem = item;
            _lastSyncedSelectionKey = GetPositionKey(item);
        }
        finally
        {
            _suppressSelectionSync = oldSuppress;
        }
    }

    /// <summary>
    /// Does nothing for the summary row. If the row is already selected, only the synced key is
    /// updated. Otherwise SelectedItem is set with sync suppressed and the key is recorded
    /// afterwards.
    /// </summary>
    private void RestoreSelectedItem(PositionGridRow selectedItem)
    {
        if (_grid == null || selectedItem == null || IsSummaryRow(selectedItem))
        {
            return;
        }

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
            // The flag is reset to false rather than to its earlier value, unlike in
            // SelectPositionByContract.
            _suppressSelectionSync = false;
        }

        _lastSyncedSelectionKey = GetPositionKey(selectedItem);
    }
}
