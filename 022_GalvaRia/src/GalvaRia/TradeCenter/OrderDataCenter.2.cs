/*
 * Keeps a per-account cache of orders and trades for registered trade callers and raises change
 * events from it. Register hooks the caller's order, trade and connect events and loads a full
 * order snapshot through Request. Request replaces the account's order list and adjusts quote
 * subscriptions to the symbols of open orders. Order and trade callbacks are pushed onto two
 * unbounded channels and applied by background loops, off the caller's thread. Cache edits and the
 * retired-order list are guarded by _updateLock. Once an order reaches FullyFilled, Rejected or
 * Cancelled its ID is retired, and later incremental updates to it are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.TradeAdapter.Helpers;
using GalvaRia.ServiceBase.MarketData;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace GalvaRia.TradeCenter
{
    public class OrderDataCenter : BaseDataCenter, IOrderDataCenter
    {
        /// <summary>
        /// The dictionaries are concurrent, but the List values inside them are not, so every read
        /// or edit of those lists and of _orderRetireCache happens under this lock.
        /// </summary>
        private readonly object _updateLock = new();
        /// <summary>
        /// Each account's list is replaced whole by SetOrderCacheData and edited in place by
        /// UpdateOrderCacheData.
        /// </summary>
        private ConcurrentDictionary<BrokerAccount, List<OrderInfo>> _orderCache = new();
        /// <summary>
        /// Holds, per account, the OrderIDs of orders seen in a final state; UpdateOrderCacheData
        /// and OnOrderDataChanged skip any order listed here.
        /// </summary>
        private Dictionary<BrokerAccount, List<string>> _orderRetireCache = new();
        /// <summary>
        /// Holds the trades stored per account, which OnOrderDataChanged sums to derive filled
        /// quantity.
        /// </summary>
        private ConcurrentDictionary<BrokerAccount, List<TransactionInfo>> _transactionCache = new();

        /// <summary>
        /// Maps each registered account to the quote service InstanceID taken at registration,
        /// which is passed as the handle to every QuoteRequestSub and QuoteRequestUnSub call.
        /// </summary>
        private Dictionary<BrokerAccount, int> _subStatus = new();
        private ITradeQuoteService _quoteService;
        /// <summary>
        /// Raised with null after a full snapshot load, and with the changed order after each
        /// incremental update.
        /// </summary>
        public event Action<BrokerAccount, OrderInfo?>? OrderDataChanged;
        /// <summary>
        /// Raised only when an order update's status is neither FullyFilled nor PartFilledInQueue.
        /// </summary>
        public event Action<BrokerAccount, OrderInfo?>? OnEffectOrderChanged;
        public event Action<BrokerAccount, OrderInfo?, TransactionInfo?>? TransactionOrderDataChanged;
        // Order and trade callbacks are queued and handled on background loops.
        private readonly Channel<(BrokerAccount, OrderInfo?)> _orderFanoutChannel = Channel.CreateUnbounded<(BrokerAccount, OrderInfo?)>();
        private readonly Channel<(BrokerAccount, TransactionInfo)> _tradeFanoutChannel = Channel.CreateUnbounded<(BrokerAccount, TransactionInfo)>();

        public OrderDataCenter(ITradeQuoteService quoteService)
        {
            _quoteService = quoteService;
            // Both loops start here, so callbacks queued from the first registration onward are
            // drained.
            DataName = "OrderData";
            StartOrderFanoutLoop();
            StartTradeFanoutLoop();
        }

        public async Task Register(ITradeCaller trader)
        {
            // The handle must be set before Request runs, because SubQuote returns without
            // subscribing when the account has no entry.
            _subStatus[trader.BrokerAccount] = _quoteService.InstanceID;
            trader.OnOrderChanged += OnOrderChanged;
            trader.OnTransactionChanged += OnTradeChanged;
            trader.OnConnected += OnConnected;
            // The account stays marked false for the whole initial request and is flipped to true
            // only afterwards, and only if UnRegister has not removed it during the await.
            if (!InitedAccounts.ContainsKey(trader.BrokerAccount))
                InitedAccounts.Add(trader.BrokerAccount, false);
            // Passes init as true so CheckRequest can tell the first load apart from later
            // refreshes.
            await Request(trader.BrokerAccount, "Init", true).ConfigureAwait(false);
            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
                InitedAccounts[trader.BrokerAccount] = true;
        }

        public void UnRegister(ITradeCaller trader)
        {
            trader.OnOrderChanged -= OnOrderChanged;
            trader.OnTransactionChanged -= OnTradeChanged;
            trader.OnConnected -= OnConnected;
            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
                InitedAccounts.Remove(trader.BrokerAccount);
            // Dropping both caches means a later Register starts from an empty state and rebuilds
            // it from a fresh snapshot.
            _orderCache.TryRemove(trader.BrokerAccount, out _);
            _transactionCache.TryRemove(trader.BrokerAccount, out _);
            lock (_updateLock)
            {
                // The retire list is cleared under the lock because the background loops read and
                // extend it under that lock.
                _orderRetireCache.Remove(trader.BrokerAccount);
            }
            // The account's subscriptions are released with the stored handle before the handle
            // itself is forgotten.
            if (_subStatus.ContainsKey(trader.BrokerAccount))
            {
                _quoteService.QuoteRequestUnSub(_subStatus[trader.BrokerAccount]);
                _subStatus.Remove(trader.BrokerAccount);
            }
        }

        /// <summary>
        /// Only accounts that have a cache entry contribute, and each goes through Get(account), so
        /// the result holds deep copies.
        /// </summary>
        public List<OrderInfo> Get(List<BrokerAccount> accounts)
        {
            List<OrderInfo> orders = new List<OrderInfo>();
            foreach (var account in accounts)
            {
                if (_orderCache.ContainsKey(account))
                {
                    var items = Get(account);
                    orders.AddRange(items);
                }
            }
            return orders;
        }

        public List<OrderInfo> Get(BrokerAccount account)
        {
            if (account == null)
                return new List<OrderInfo>();
            List<OrderInfo> orders = new List<OrderInfo>();
            // The copy is made under the lock because the fanout loops may be editing the same
            // list, and callers get deep copies so their changes never reach the cache.
            if (_orderCache.TryGetValue(account, out var cachedOrders))
            {
                lock (_updateLock)
                {
                    for (int i = 0; i < cachedOrders.Count; i++)
                        orders.Add(cachedOrders[i].DeepCopy());
                }
            }
            return orders;
        }

        public List<OrderInfo> GetOpenOrderInfos(BrokerAccount account)
        {
            // Filters the deep copies down to the orders whose IsOpen is true.
            return Get(account).FindAll(p => p.IsOpen()).ToList();
        }

        void SetOrderCacheData(BrokerAccount account, List<OrderInfo> orders)
        {
            lock (_updateLock)
            {
                // Conversion runs under the lock because it reads the current cache. For example,
                // if the snapshot reports order A as open but the cache already holds A as
                // Cancelled, the cached Cancelled entry is kept, so a stale snapshot cannot reopen
                // an order that a callback already closed.
                var converted = ConvertLocalOrderID(orders, account, "");
                _orderCache.AddOrUpdate(account, converted, (_, _) => converted);
            }
            // The snapshot event is raised outside the lock, with a null order.
            OnOrderData(account);
        }

        public async Task Request(BrokerAccount account, string source, bool init = false)
        {
            // CheckRequest decides whether this request goes ahead and supplies the client to
            // call.
            if (CheckRequest(account, source, init, out var client))
            {
                LogHelper.Trade.LogInfo(account.AccountID + " Begin Request OrderInfo from " + source);
                var result = await client!.GetOrderInfo();
                if (!result.IsError)
                {
                    // The snapshot is logged, then cached, then used to adjust quote
                    // subscriptions; SubQuote reads the raw result rather than the converted list.
                    LogOrders(result.Data, account, source ?? "");
                    SetOrderCacheData(account, result.Data);
                    SubQuote(account, result.Data);
                }
                else
                    RequestError(account, result);
            }
        }

        void RequestError(BrokerAccount account, ResultInfo<List<OrderInfo>>? result)
        {
            LogHelper.Trade.LogError($"{account.AccountID} Request OrderInfo ErrorNo: {result.ErrorNo} ErrorMsg: {result.ErrorMsg}");
            // Only these two error numbers schedule a retry, which runs 3 seconds later as a
            // non-init request; any other error is only logged.
            if (result.ErrorNo == -2 || result.ErrorNo == -3)
                Task.Delay(3000).ContinueWith(_ => { Request(account, "FlowLimit Retry OrderInfo", false); });
        }

        List<OrderInfo> ConvertLocalOrderID(List<OrderInfo> orders, BrokerAccount account, string source)
        {
            List<OrderInfo> list = new List<OrderInfo>();
            if (orders == null) return list;
            foreach (var order in orders)
            {
                // Only orders reported as open can be replaced, and only by a cached entry with
                // the same OrderID that is no longer open.
                if (order.IsOpen() && _orderCache.TryGetValue(account, out var cachedOrders))
                {
                    var tmp = cachedOrders.Find(p => p.OrderID == order.OrderID);
                    if (tmp != null && !tmp.IsOpen())
                    {
                        list.Add(tmp);
                        continue;
                    }
                }
                list.Add(order);
            }
            return list;
        }

        void SubQuote(BrokerAccount account, List<OrderInfo> orders)
        {
            // With no subscription handle for the account there is nothing to adjust, so the
            // method returns.
            if (orders == null || !_subStatus.TryGetValue(account, out var status)) return;
            var subCodes = new List<Code_F>();
            var openCodes = new List<Code_F>();
            // Codes of open orders go to subCodes and codes of non-open orders to openCodes, each
            // without duplicates.
            foreach (var order in orders)
            {
                var code = new Code_F(order.Symbol, order.Exchange);
                if (order.IsOpen())
                {
                    if (!subCodes.Contains(code)) subCodes.Add(code);
                }
                else
                {
                    if (!openCodes.Contains(code)) openCodes.Add(code);
                }
            }
            // Example: orders open on X, closed on X and closed on Y give subCodes {X} and
            // openCodes {X, Y}. After this filter openCodes is {Y}, so Y is unsubscribed while X
            // stays subscribed.
            openCodes = openCodes.FindAll(p => !subCodes.Contains(p));
            openCodes.ForEach(p => _quoteService.QuoteRequestUnSub(status, p.InstrumentId, p.Exchange));
            _quoteService.QuoteRequestSub(status, subCodes, null);
        }

        /// <summary>
        /// As an async void event handler, this method must catch its own exceptions; it waits 2
        /// seconds after a connect before reloading the full snapshot.
        /// </summary>
        async void OnConnected(BrokerAccount account, string msg)
        {
            try
            {
                await Task.Delay(2000);
                await Request(account, "OnConnected", false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("OrderDataCenter.TradeAdapter_OnConnected error: " + (ex?.ToString()));
            }
        }

        void StartOrderFanoutLoop()
        {
            Task.Run(() => RunOrderFanoutLoop());
        }

        void StartTradeFanoutLoop()
        {
            Task.Run(() => RunTradeFanoutLoop());
        }

        async Task RunOrderFanoutLoop()
        {
            // Runs until the channel's writer completes. Every queued item is drained before the
            // loop waits again, so order updates are applied one at a time in arrival order.
            while (await _orderFanoutChannel.Reader.WaitToReadAsync())
            {
                while (_orderFanoutChannel.Reader.TryRead(out var item))
                    OnOrderDataChanged(item.Item1, item.Item2);
            }
        }

        async Task RunTradeFanoutLoop()
        {
            while (await _tradeFanoutChannel.Reader.WaitToReadAsync())
            {
                while (_tradeFanoutChannel.Reader.TryRead(out var item))
                {
                    // Each trade waits 50 ms before it is applied, and trades are still applied
                    // one by one in the order they arrived.
                    await Task.Delay(50);
                    OnTransactionDataChanged(item.Item1, item.Item2);
                }
            }
        }

        void OnTradeChanged(BrokerAccount account, TransactionInfo trade)
        {
            // A trade with no OrderID cannot be matched to an order, so it is dropped before
            // queueing.
            if (trade == null || string.IsNullOrEmpty(trade.OrderID)) return;
            LogHelper.Trade.LogInfo($"OnTradeChanged: {account.AccountID} {trade.OrderID} {trade.Symbol} {trade.OrderSide} {trade.Offset} {trade.Price} {trade.Volume} TradeID:{trade.ExecutionID} {trade.ExecutionTime}");
            _tradeFanoutChannel.Writer.TryWrite((account, trade));
        }

        //接收委托状态回调
        void OnOrderChanged(BrokerAccount account, OrderInfo? order)
        {
            if (order != null && !string.IsNullOrEmpty(order.OrderID))
            {
                LogHelper.Trade.LogInfo($"OnOrderChanged: AccountID：{account.AccountID} OrderID：{order.OrderID} Symbol：{order.Symbol} OrderSide：{order.OrderSide} Offset：{order.Offset} Price：{order.Price} Quantity：{order.Quantity} Filled：{order.Filled} Status：{order.Status} SessionID：{order.SessionID} OrderSource：{order.OrderSource}");
                // Partial fills are derived from the trade callbacks.
                if (order.Status != OrderStatus.PartFilledInQueue)
                    _orderFanoutChannel.Writer.TryWrite((account, order));
            }
            else if (order != null)
            {
                LogHelper.Trade.LogWarn($"OnOrderChanged dropped (no OrderID): AccountID：{account?.AccountID} Symbol：{order.Symbol} Status：{order.Status} Note：{order.Note} SessionID：{order.SessionID} OrderRef：{order.OrderRef}");
            }
        }

        //更新本地委托状态
        void OnOrderDataChanged(BrokerAccount account, OrderInfo? order)
        {
            try
            {
                lock (_updateLock)
                {
                    // If the cache already holds this OrderID with the same Status, the update is
                    // discarded and no event is raised.
                    if (_orderCache.TryGetValue(account, out var orderInfos) && orderInfos.Find(p => p.OrderID == order!.OrderID && p.Status == order!.Status) != null)
                        return; // Dedup on OrderID+Status
                    // Narrows the trades to those for this order; trades stays null when the
                    // account has no trade list yet.
                    if (_transactionCache.TryGetValue(account, out var trades))
                        trades = trades.FindAll(p => p.OrderID == order!.OrderID);
                    if (order != null && order.Status == OrderStatus.InQueueing
                        && trades != null && trades.Count > 0)
                    {
                        // Example: an InQueueing order of Quantity 10 with stored trades of 4 and
                        // 3 becomes Filled 7 and PartFilledInQueue. Trades of 6 and 6 cap at
                        // Filled 10 and give FullyFilled.
                        order.Filled = Math.Min(trades.Sum(p => p.Volume), order.Quantity);
                        order.Status = order.Filled >= order.Quantity ? OrderStatus.FullyFilled : OrderStatus.PartFilledInQueue;
                    }
                    // The retired check comes after the fill adjustment, so an order already
                    // retired is dropped whatever status it was raised to.
                    if (order != null && _orderRetireCache.TryGetValue(account, out var retired) && retired.Contains(order.OrderID))
                        return;
                    UpdateOrderCacheData(account, order!);
                }
                // Fill states are left out of the effect event; all other statuses, including
                // Rejected and Cancelled, are reported.
                if (order?.Status != OrderStatus.FullyFilled && order?.Status != OrderStatus.PartFilledInQueue)
                {
                    OnEffectOrderChanged?.Invoke(account, order!);
                }
                // Broadcast
                OnOrderData(account, order!);
            }
            catch (Exception ex) { LogHelper.Trade.LogError(ex.ToString()); Request(account, "OrderChanged Exception"); }
        }

        //更新本地成交
        void OnTransactionDataChanged(BrokerAccount account, TransactionInfo trade)
        {
            try
            {
                OrderInfo? neworder = null;
                lock (_updateLock)
                {
                    // The first trade for an account creates that account's list.
                    if (!_transactionCache.TryGetValue(account, out var trades))
                    {
                        trades = new List<TransactionInfo>();
                        _transactionCache.TryAdd(account, trades);
                    }
                    // Trades are kept once per ExecutionID. A trade already present for the same
                    // order and side with a non-blank ExecutionID is not applied again.
                    if (trades.Find(p => p.ExecutionID == trade.ExecutionID) == null)
                    {
                        // Stamps the account onto the trade before storing it.
                        trade.BrokerAccount = account;
                        trades.Add(trade);
                    }
                    else if (!string.IsNullOrWhiteSpace(trade.ExecutionID) && trades.Exists(p => p.ExecutionID == trade.ExecutionID && p.OrderID == trade.OrderID && p.OrderSide == trade.OrderSide))
                        return;
                    // Match by OrderID or ConfirmID
                    if (!_orderCache.TryGetValue(account, out var orders))
                        return;
                    // The trade's OrderID is matched against either the order's OrderID or its
                    // ConfirmID.
                    var order = orders.Find(p => p.OrderID == trade.OrderID || p.ConfirmID == trade.OrderID);
                    // Ignore trades of a combination order that belong to another leg
                    if (order != null && ArbitrageHelper.IsCombineSymbol(order.Symbol)
                        && ArbitrageHelper.GetLegID(order.Symbol, trade.Symbol) != 0)
                        return;
                    // A trade with no cached order is stored but changes no order and raises no
                    // event.
                    if (order == null)
                        return;
                    // A deep copy is changed and then swapped into the cache. Example: Quantity
                    // 10, Filled 7 and a trade of 5 give Filled min(12, 10) = 10, status
                    // FullyFilled, so the order is also retired.
                    neworder = order.DeepCopy();
                    neworder.Filled = Math.Min(neworder.Filled + trade.Volume, neworder.Quantity);
                    neworder.Status = neworder.Quantity - neworder.Filled > 0 ? OrderStatus.PartFilledInQueue : OrderStatus.FullyFilled;
                    UpdateOrderCacheData(account, neworder);
                }
                // Broadcast
                OnOrderData(account, neworder);
                // Both events are raised outside the lock with the updated copy, and this one also
                // carries the trade that caused the change.
                TransactionOrderDataChanged?.Invoke(account, neworder, trade);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Callers must hold _updateLock. A null account or order, or an OrderID already retired,
        /// leaves the cache unchanged.
        /// </summary>
        void UpdateOrderCacheData(BrokerAccount account, OrderInfo order)
        {
            if (account == null || order == null || (_orderRetireCache.TryGetValue(account, out var closedOrder) && closedOrder.Contains(order.OrderID)))
                return;
            // A final status puts the ID on the retire list, and this last update is still written
            // to the cache below.
            if (order.Status == OrderStatus.FullyFilled || order.Status == OrderStatus.Rejected || order.Status == OrderStatus.Cancelled)
            {
                if (!_orderRetireCache.TryGetValue(account, out var closedOrders))
                {
                    closedOrders = new List<string>();
                    _orderRetireCache.Add(account, closedOrders);
                }
                closedOrders.Add(order.OrderID);
            }
            if (_orderCache.TryGetValue(account, out var orders))
            {
                // Replaces the entry with the same OrderID, or appends the order when it is new.
                int index = orders.FindIndex(p => p.OrderID == order.OrderID);
                if (index >= 0)
                    orders[index] = order;
                else
                    orders.Add(order);
            }
            else
            {
                // The first order for an account creates that account's list.
                orders = new List<OrderInfo> { order };
                _orderCache.TryAdd(account, orders);
            }
        }

        void OnOrderData(BrokerAccount account)
        {
            // A null order tells listeners that the whole account's list changed.
            OrderDataChanged?.Invoke(account, null);
        }

        void OnOrderData(BrokerAccount account, OrderInfo? order)
        {
            OrderDataChanged?.Invoke(account, order);
        }

        void LogOrders(List<OrderInfo> orders, BrokerAccount account, string msg)
        {
            if (orders == null)
                orders = new List<OrderInfo>();
            // Logs the total order count, the open count and the count of open futures orders.
            LogHelper.Trade.LogInfo($"{account} order {orders.Count} {orders.FindAll(p => p.IsOpen()).Count} {orders.FindAll(p => p.IsOpen() && p.ProductClass == ProductClass.Futures).Count}");
        }
    }
}
