/*
 * Keeps a per-account cache of orders and fills reported by trade callers, and raises events
 * whenever that cache changes. Register attaches a caller's order, fill and connect callbacks,
 * then pulls an initial order snapshot. Request replaces an account's cached list with a fresh
 * snapshot, and then adjusts quote subscriptions so that symbols with open orders are subscribed.
 * Order and fill callbacks go into two unbounded channels, each drained in arrival order by its
 * own background loop that the constructor starts. The snapshot path and both loops change the
 * shared order, fill and closed-ID maps under one lock, and once an order is Filled, Canceled or
 * Rejected its ID blocks any later update for it.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.TradeAdapter.Helpers;
using GalvaRia.Util;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;

namespace GalvaRia.TradeCenter
{
    public class OrderDataCenter : BaseDataCenter, IOrderDataCenter
    {
        #region 事件
        /// <summary>
        /// Raised with a null order after a whole snapshot replaces an account's list, and with the
        /// changed order after a single update, so handlers must treat null as "reload the
        /// account".
        /// </summary>
        public event Action<BrokerAccount, OrderInfo> OrderDataChanged;

        /// <summary>
        /// Raised only when an order update ends in a status other than Filled or PartialFilled, so
        /// fill progress never reaches these handlers.
        /// </summary>
        public event Action<BrokerAccount, OrderInfo> OnEffectOrderChanged;

        /// <summary>
        /// Raised after a fill has been applied, with a copy of the order that carries the new
        /// filled quantity, together with the fill itself.
        /// </summary>
        public event Action<BrokerAccount, OrderInfo, TransactionInfo> TransactionOrderDataChanged;
        #endregion

        #region 变量
        private readonly ITradeQuoteService _quoteService;

        /// <summary>
        /// ConcurrentDictionary only protects the key-to-list mapping; the List values and the
        /// plain dictionaries are not thread-safe, so all reads and writes of their contents happen
        /// under this lock.
        /// </summary>
        private readonly object _objLock = new();

        /// <summary>
        /// Unbounded, so TryWrite from the callbacks does not fail while the writer is open;
        /// nothing in this class completes the writer, so the reader loop runs for the life of the
        /// object.
        /// </summary>
        private readonly Channel<(BrokerAccount, OrderInfo)> _orderChangedQueue = Channel.CreateUnbounded<(BrokerAccount, OrderInfo)>();

        private readonly Channel<(BrokerAccount, TransactionInfo)> _transactionChangedQueue = Channel.CreateUnbounded<(BrokerAccount, TransactionInfo)>();

        private ConcurrentDictionary<BrokerAccount, List<OrderInfo>> _orderInfos = new ConcurrentDictionary<BrokerAccount, List<OrderInfo>>();

        /// <summary>
        /// IDs of orders that reached Filled, Canceled or Rejected; later order reports for these
        /// IDs are ignored, so a late Submitted report cannot reopen a finished order.
        /// </summary>
        private Dictionary<BrokerAccount, List<string>> _closedOrderID = new Dictionary<BrokerAccount, List<string>>();

        //key是Account，value是成交单List
        private ConcurrentDictionary<BrokerAccount, List<TransactionInfo>> _transactionInfos = new ConcurrentDictionary<BrokerAccount, List<TransactionInfo>>();

        /// <summary>
        /// Quote-subscription instance ID recorded per account at registration; HandleQuote does
        /// nothing for accounts that are missing here.
        /// </summary>
        private Dictionary<BrokerAccount, int> _subQuoteIdDic = new Dictionary<BrokerAccount, int>();
        #endregion

        #region 方法
        public OrderDataCenter(ITradeQuoteService quoteService)
        {
            _quoteService = quoteService;
            DataName = "OrderData";
            // Both consumer loops start here, before any caller registers, so callbacks are never
            // queued without a reader.
            ProcessOrderChangedQueue();
            ProcessTradeChangedQueue();
        }

        public async Task Register(ITradeCaller trader)
        {
            // Handlers are attached before the init request so that reports arriving while the
            // snapshot is in flight are queued rather than lost.
            _subQuoteIdDic[trader.BrokerAccount] = _quoteService.InstanceID;
            trader.OnOrderChanged += TradeAdapter_OnOrderChanged;
            trader.OnTransactionChanged += TradeAdapter_OnTradeChanged;
            trader.OnConnected += TradeAdapter_OnConnected;
            InitedAccounts.TryAdd(trader.BrokerAccount, false);
            // Request returns normally on error, so the account is still marked initialized after
            // a failed snapshot; only an exception skips that step.
            await Request(trader.BrokerAccount, "Init", true).ConfigureAwait(false);
            // The key is checked again because UnRegister may have removed the account during the
            // await, and setting it here would add it back.
            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
            {
                InitedAccounts[trader.BrokerAccount] = true;
            }
        }

        public void UnRegister(ITradeCaller trader)
        {
            trader.OnOrderChanged -= TradeAdapter_OnOrderChanged;
            trader.OnTransactionChanged -= TradeAdapter_OnTradeChanged;
            trader.OnConnected -= TradeAdapter_OnConnected;

            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
            {
                InitedAccounts.Remove(trader.BrokerAccount);
            }
            // The per-account order, fill and closed-ID entries are dropped together under the
            // lock, so no reader sees one removed without the others.
            lock (_objLock)
            {
                _orderInfos.TryRemove(trader.BrokerAccount, out _);
                _transactionInfos.TryRemove(trader.BrokerAccount, out _);
                _closedOrderID.Remove(trader.BrokerAccount);
            }
            if (_subQuoteIdDic.TryGetValue(trader.BrokerAccount, out int quoteID))
            {
                // Unsubscribes the whole instance ID, not single symbols, because the account is
                // leaving.
                _quoteService.QuoteRequestUnSub(quoteID);
                _subQuoteIdDic.Remove(trader.BrokerAccount);
            }
        }
        #endregion

        #region 获取
        public List<OrderInfo> Get(List<BrokerAccount> accounts)
        {
            List<OrderInfo> list = new List<OrderInfo>();
            foreach (var item in accounts)
            {
                // Accounts with no cached list are skipped, so unknown accounts add nothing
                // instead of failing.
                if (_orderInfos.ContainsKey(item))
                {
                    var l = Get(item);
                    list.AddRange(l);
                }
            }
            return list;
        }

        public List<OrderInfo> Get(BrokerAccount account)
        {
            if (account == null)
            {
                return new List<OrderInfo>();
            }
            List<OrderInfo> list = new List<OrderInfo>();
            if (_orderInfos.TryGetValue(account, out var data))
            {
                // Copies are taken under the lock because the queue loops may change this list at
                // the same time; callers get deep copies they can change freely.
                lock (_objLock)
                {
                    for (int i = 0; i < data.Count; i++)
                    {
                        list.Add(data[i].DeepCopy());
                    }
                }
            }

            return list;
        }

        public List<OrderInfo> GetOpenOrderInfos(BrokerAccount account)
        {
            // Filters the deep copies, so the result never shares objects with the cache.
            return Get(account).FindAll(x => x.IsOpen()).ToList();
        }

        #endregion
        #region 请求/回报
        private void SetOrderInfos(BrokerAccount account, List<OrderInfo> data)
        {
            lock (_objLock)
            {
                // The snapshot is merged with the cache under the same lock the queue loops use,
                // and then the whole list is swapped in; any orders that are not in the snapshot
                // are dropped.
                var orderInfos = GetCheckedOrders(account, data);
                _orderInfos.AddOrUpdate(account, orderInfos, (key, value) => orderInfos);
            }
            // Raised outside the lock with a null order, which tells handlers the whole list
            // changed.
            SendOrderChanged(account);
        }

        public async Task Request(BrokerAccount account, string source, bool init = false)
        {
            // The base class decides whether a request may go ahead and supplies the caller; if it
            // refuses, the cache is left untouched.
            if (CheckRequest(account, source, init, out TradeCaller trade, ""))
            {
                LogHelper.Trade.LogInfo($"Begin Request OrderInfo: source={source}");
                var ret = await trade.GetOrderInfo();
                if (ret.IsError)
                {
                    // On error the cache and subscriptions stay as they were; CheckError may
                    // schedule a retry.
                    CheckError(account, ret);
                    return;
                }
                LogInfo(ret.Data, source ?? "");
                SetOrderInfos(account, ret.Data);//设置本地缓存数据
                HandleQuote(account, ret.Data);//设置实时行情
            }
        }
        #endregion

        #region 错误处理
        private void CheckError(BrokerAccount account, ResultInfo<List<OrderInfo>> result)
        {
            // Codes -2 and -3, the flow-control cases, schedule a new Request after 3 seconds that
            // is not awaited; any other error is only logged.
            LogHelper.Trade.LogError($"Request OrderInfo failed: errorNo={result.ErrorNo}");
            //流控处理
            if (result.ErrorNo == -2 || result.ErrorNo == -3)
            {
                Task.Delay(3000).ContinueWith(a =>
                {
                    Request(account, "FlowLimit Retry OrderInfo");
                });
            }
        }
        #endregion

        #region 当前实时行情
        /// <summary>
        /// 将接口返回的成交单信息和本地原有缓存重叠以后返回
        /// </summary>
        /// <param name="account"></param>
        /// <param name="reqOrders"></param>
        private List<OrderInfo> GetCheckedOrders(BrokerAccount account, List<OrderInfo> reqOrders)
        {
            // The result follows the snapshot's order. If the snapshot reports order A as open but
            // the cache already holds A as not open (for example, Filled by a fill report that
            // arrived first), the cached A is kept. Otherwise the snapshot entry wins. A null
            // snapshot yields an empty list.
            List<OrderInfo> orders = new List<OrderInfo>();
            if (reqOrders == null)
            {
                return orders;
            }

            foreach (var item in reqOrders)
            {
                if (item.IsOpen() && _orderInfos.TryGetValue(account, out var cachedOrders))
                {
                    var order = cachedOrders.Find(x => x.OrderID == item.OrderID);
                    if (order != null && !order.IsOpen())
                    {
                        orders.Add(order);
                        continue;
                    }
                }
                orders.Add(item);
            }
            return orders;
        }

        private void HandleQuote(BrokerAccount account, List<OrderInfo> orderInfos)
        {
            if (orderInfos == null)
            {
                return;
            }
            // Accounts without a recorded quote instance get no subscription changes.
            if (!_subQuoteIdDic.TryGetValue(account, out int subQuoteID))
            {
                return;
            }
            List<Code_F> subCodeList = new List<Code_F>();
            List<Code_F> unSubCodeList = new List<Code_F>();
            // Symbols are split by order state, using Code_F equality for de-duplication. Example:
            // an open order on X, and closed orders on X and Y, give sub=[X] and unsub=[X,Y].
            foreach (var item in orderInfos)
            {
                var code = new Code_F(item.Symbol, item.Exchange);
                if (item.IsOpen())
                {
                    if (!subCodeList.Contains(code))
                    {
                        subCodeList.Add(code);
                    }
                    continue;
                }
                if (!unSubCodeList.Contains(code))
                {
                    unSubCodeList.Add(code);
                }
            }
            // A symbol that still has any open order is never unsubscribed; in the example unsub
            // shrinks to [Y].
            unSubCodeList = unSubCodeList.FindAll(r => !subCodeList.Contains(r));
            unSubCodeList.ForEach(r =>
            {
                _quoteService.QuoteRequestUnSub(subQuoteID, r.InstrumentId, r.Exchange);
            });
            // Called even when no order is open, so the instance gets an empty list.
            _quoteService.QuoteRequestSub(subQuoteID, subCodeList, null);
        }
        #endregion

        #region 事件处理相关
        private async void TradeAdapter_OnConnected(BrokerAccount account, string obj)
        {
            // An async void handler cannot surface exceptions to its caller, so every failure is
            // caught and logged here; it waits 2 seconds before pulling a fresh snapshot after a
            // reconnect.
            try
            {
                await Task.Delay(2000);
                await Request(account, "OnConnected", false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"OrderDataCenter.TradeAdapter_OnConnected failed: exceptionType={ex.GetType().Name}");
            }
        }


        /// <summary>
        /// 收到成交回报
        /// </summary>
        /// <param name="account"></param>
        /// <param name="obj"></param>
        private void TradeAdapter_OnTradeChanged(BrokerAccount account, TransactionInfo obj)
        {
            // Fills without an OrderID are dropped, since they cannot be matched to an order; the
            // rest are applied later on the fill loop.
            if (obj != null && !string.IsNullOrEmpty(obj.OrderID))
            {
                _transactionChangedQueue.Writer.TryWrite((account, obj));
            }
        }

        private void TradeAdapter_OnOrderChanged(BrokerAccount account, OrderInfo obj)
        {
            if (obj != null && obj.Status == OrderStatus.Rejected)
            {
                LogMessage(account, obj);
            }

            if (obj != null && !string.IsNullOrEmpty(obj.OrderID))
            {
                LogHelper.Trade.LogInfo($"OnOrderChanged: status={obj.Status}, hasOrderId=true");
                // PartialFilled order reports are not queued, so partial progress enters the cache
                // only through fill reports and OrderFilledOperate.
                if (obj.Status != OrderStatus.PartialFilled)
                {
                    _orderChangedQueue.Writer.TryWrite((account, obj));
                }
            }
            else if (obj != null)
            {
                LogHelper.Trade.LogWarn($"OnOrderChanged dropped: status={obj.Status}, hasOrderId=false");
            }
        }
        #endregion

        #region 队列处理流程
        private void ProcessOrderChangedQueue()
        {
            _ = Task.Run(async () =>
            {
                // A single consumer applies order updates one at a time in arrival order; the
                // inner TryRead loop drains everything already buffered before waiting again.
                while (await _orderChangedQueue.Reader.WaitToReadAsync())
                {
                    while (_orderChangedQueue.Reader.TryRead(out var obj))
                    {
                        OrderChangedOperate(obj.Item1, obj.Item2);
                    }
                }
            });
        }

        /// <summary>
        /// 成交队列
        /// </summary>
        private void ProcessTradeChangedQueue()
        {
            _ = Task.Run(async () =>
            {
                while (await _transactionChangedQueue.Reader.WaitToReadAsync())
                {
                    while (_transactionChangedQueue.Reader.TryRead(out var obj))
                    {
                        // Each fill waits 50 ms before it is applied, so a burst of N fills takes
                        // at least N×50 ms, and order reports on the other loop can run in
                        // between.
                        await Task.Delay(50);
                        OrderFilledOperate(obj.Item1, obj.Item2);
                    }
                }
            });
        }

        private void OrderChangedOperate(BrokerAccount account, OrderInfo order)
        {
            try
            {
                lock (_objLock)
                {
                    if (_orderInfos.TryGetValue(account, out var orderInfos))
                    {
                        // A report that repeats an order's cached ID and status is ignored, so
                        // duplicates raise no events.
                        if (orderInfos.Find(a => a.OrderID == order.OrderID && a.Status == order.Status) != null)
                        {
                            return;
                        }
                    }

                    if (_closedOrderID.TryGetValue(account, out var closedIDs) && closedIDs.Contains(order.OrderID))
                    {
                        return;
                    }

                    List<TransactionInfo> transactions = null;
                    // Fills are matched here by OrderID only, whereas OrderFilledOperate also
                    // matches ConfirmID.
                    if (_transactionInfos.TryGetValue(account, out transactions))
                    {
                        transactions = transactions.FindAll(x => x.OrderID == order.OrderID);
                    }

                    // A Submitted report can arrive after its fills; the status is then rebuilt
                    // from recorded volume. Example: Quantity 10, fills 4 and 3 give Filled 7 and
                    // PartialFilled; fills 6 and 6 give min(12,10)=10 and Filled.
                    if (order.Status == OrderStatus.Submitted
                        && transactions != null && transactions.Count > 0)
                    {
                        order.Filled = Math.Min(transactions.Sum(x => x.Volume), order.Quantity);
                        order.Status = order.Filled >= order.Quantity ? OrderStatus.Filled : OrderStatus.PartialFilled;
                    }

                    LockUpdateOrder(account, order);
                }
                // Events are raised outside the lock, so handlers can call Get without waiting on
                // this thread.
                if (order.Status != OrderStatus.Filled && order.Status != OrderStatus.PartialFilled)
                {
                    OnEffectOrderChanged?.Invoke(account, order);
                    LogMessage(account, order);
                }
                SendOrderChanged(account, order);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"OrderDataCenter.OrderChangedOperate failed: exceptionType={ex.GetType().Name}");
                // After an exception the whole account is pulled again, without awaiting, so the
                // cache can recover.
                Request(account, "OrderChanged Exception");
            }
        }

        private void OrderFilledOperate(BrokerAccount account, TransactionInfo trade)
        {
            try
            {
                OrderInfo found = null;
                lock (_objLock)
                {
                    //更新Trade队列
                    if (!_transactionInfos.TryGetValue(account, out var ts))
                    {
                        ts = new List<TransactionInfo>();
                        _transactionInfos.TryAdd(account, ts);
                    }

                    // Duplicates are found by ExecutionID, OrderID and side. A repeat with a real
                    // ExecutionID is dropped. A repeat with a blank ExecutionID is not stored
                    // again, but it still goes on to update the order below.
                    var f = ts.Find(x => (x.ExecutionID == trade.ExecutionID && x.OrderID == trade.OrderID && x.OrderSide == trade.OrderSide));

                    if (f != null && !string.IsNullOrWhiteSpace(trade.ExecutionID))
                    {
                        return;
                    }

                    if (f == null)
                    {
                        trade.BrokerAccount = account;
                        ts.Add(trade);
                    }

                    //更新Order队列
                    if (!_orderInfos.TryGetValue(account, out var orderInfos))
                    {
                        // A fill for an account or order that is not cached stays recorded;
                        // OrderChangedOperate later uses the stored fills to rebuild that order's
                        // status.
                        return;
                    }
                    var foundedOrder = orderInfos.Find(x => x.OrderID == trade.OrderID || x.ConfirmID == trade.OrderID);
                    if (foundedOrder == null)
                    {
                        return;
                    }
                    // For combination symbols, only fills whose leg ID from
                    // ArbitrageHelper.GetLegID is 0 change the order; fills on other legs are
                    // stored but leave the order alone.
                    if (ArbitrageHelper.IsCombineSymbol(foundedOrder.Symbol) && ArbitrageHelper.GetLegID(foundedOrder.Symbol, trade.Symbol) != 0)
                    {
                        return;
                    }

                    // The copy is changed and then swapped into the cache, so copies handed out
                    // earlier do not change. Example: Quantity 10, Filled 8, fill of 5 gives
                    // min(13,10)=10 and Filled.
                    found = foundedOrder.DeepCopy();
                    found.Filled = Math.Min(found.Filled + trade.Volume, found.Quantity);
                    found.Status = found.Quantity - found.Filled > 0 ? OrderStatus.PartialFilled : OrderStatus.Filled;

                    LockUpdateOrder(account, found);

                }
                SendOrderChanged(account, found);
                TransactionOrderDataChanged?.Invoke(account, found, trade);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"OrderDataCenter.OrderFilledOperate failed: orderId={trade?.OrderID} exceptionType={ex.GetType().Name} message={ex.Message}");
            }
        }
        #endregion

        #region 工具类

        /// <summary>
        /// 加锁更新数据
        /// </summary>
        /// <param name="account"></param>
        /// <param name="order"></param>
        private void LockUpdateOrder(BrokerAccount account, OrderInfo order)
        {
            // Callers must already hold _objLock; null input and closed IDs are ignored.
            if (account == null || order == null)
            {
                return;
            }
            if (_closedOrderID.TryGetValue(account, out var closedIDs))
            {
                if (closedIDs.Contains(order.OrderID))
                {
                    return;
                }
            }
            // A terminal status records the ID before storing the order, so this version is the
            // last one the cache accepts.
            if (order.Status == OrderStatus.Filled || order.Status == OrderStatus.Canceled || order.Status == OrderStatus.Rejected)
            {
                if (!_closedOrderID.TryGetValue(account, out var ids))
                {
                    ids = new List<string>();
                    _closedOrderID.Add(account, ids);
                }
                ids.Add(order.OrderID);
            }

            if (_orderInfos.TryGetValue(account, out var orders))
            {
                // Replaces by OrderID, or appends; an account with no list gets a new one.
                int index = orders.FindIndex(a => a.OrderID == order.OrderID);
                if (index >= 0)
                {
                    orders[index] = order;
                }
                else
                {
                    orders.Add(order);
                }
            }
            else
            {
                orders = new List<OrderInfo> { order };
                _orderInfos.TryAdd(account, orders);
            }
        }

        private void SendOrderChanged(BrokerAccount account)
        {
            // Null order means the whole account list changed.
            OrderDataChanged?.Invoke(account, null);
        }

        private void SendOrderChanged(BrokerAccount account, OrderInfo order)
        {
            // Carries the single order that changed.
            OrderDataChanged?.Invoke(account, order);
        }

        #endregion

        #region 日志

        private void LogMessage(BrokerAccount account, OrderInfo data)
        {
        }

        /// <summary>
        /// 紧急日志
        /// </summary>
        /// <param name="orders"></param>
        private void LogInfo(List<OrderInfo> orders, string source)
        {
            // A null snapshot is logged as zero orders, so the counts never fail.
            if (orders == null)
            {
                orders = new List<OrderInfo>();
            }
            LogHelper.Trade.LogInfo($"Order snapshot: source={source}, total={orders.Count}, open={orders.FindAll(x => x.IsOpen()).Count}, openFutures={orders.FindAll(x => x.IsOpen() && x.ProductClass == ProductClass.Futures).Count}");
        }
        #endregion
    }
}
