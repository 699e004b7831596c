/*
 * Tracks which orders each broker account has seen cancelled, sends cancel requests through
 * per-account trade callers, and can wait for each cancellation to be reported. A cancel call
 * first registers the account as a key in the shared dictionary. The order-data event handler then
 * appends the IDs of orders reported Canceled, but only for accounts already registered, so a
 * cancellation reported before any cancel call for that account is not recorded. The wait methods
 * poll those lists under the same async lock the handler takes. One shared instance lives until
 * Dispose unsubscribes it and clears the static reference.
 */
using System.Collections.Concurrent;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter
{
    public class CancelOrderManager: ICancelOrderService
    {
        /// <summary>
        /// 以券商账户做key，已请求撤单的orderid为元素
        /// </summary>
        private ConcurrentDictionary<BrokerAccount, List<string>> _cancelOrdersDic;
        /// <summary>
        /// Guards only the creation of the singleton; the per-account lists use the async lock
        /// below instead.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Serialises access to the List&lt;string&gt; values, which are not thread-safe, between
        /// the event handler and the polling loop; adding a new dictionary key does not take it.
        /// </summary>
        private AsyncLock _asyncLock = new AsyncLock();
        private static CancelOrderManager _CancelOrderManager;
        public static CancelOrderManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner one stops two threads that both saw null from each building an
                // instance.
                if (_CancelOrderManager == null)
                {
                    lock (_lock)
                    {
                        if (_CancelOrderManager == null)
                        {
                            _CancelOrderManager = new CancelOrderManager();
                        }
                    }
                }
                return _CancelOrderManager;
            }
        }

        /// <summary>
        /// Private, so instances come only from Instance; subscribing here means an instance
        /// receives order updates from construction until Dispose.
        /// </summary>
        private CancelOrderManager()
        {
            _cancelOrdersDic = new ConcurrentDictionary<BrokerAccount, List<string>>();
            // 订单状态如果发生变化
            DataCenterManger.OrderCenter.OrderDataChanged += OrderCenter_OrderDataChanged;
        }
        //订单状态变化，当有订单撤销时
        private async void OrderCenter_OrderDataChanged(BrokerAccount account, OrderInfo order)
        {
            // The handler is async void, so exceptions are swallowed by the catch below rather
            // than escaping; a null order is ignored.
            if (order == null)
                return;
            try
            {
                // ContainsKey outside the lock is a cheap filter; TryGetValue is repeated under
                // the lock before the list is changed.
                if (_cancelOrdersDic.ContainsKey(account) && order.Status == OrderStatus.Canceled)
                {
                    using (await _asyncLock.LockAsync())
                    {
                        if (_cancelOrdersDic.TryGetValue(account, out var cancelOrderIDs))
                        {
                            cancelOrderIDs.Add(order.OrderID);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 等待撤单回调
        /// </summary>
        /// <param name="account"></param>
        /// <param name="orderID"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public async Task<bool> WaitCancelOrderCallBack(BrokerAccount account, string orderID, int timeout = 2000)
        {
            bool isCanceled = false;
            //开始计数  2000ms 轮询
            await Task.Run(async () =>
            {
                var interval = 20;
                // With the default timeout of 2000 and an interval of 20, i runs from 0 to 100,
                // giving 101 polls about 20 ms apart, roughly 2 s in total; a timeout below 20
                // still gives one poll.
                for (int i = 0; i <= timeout / interval; i++)
                {
                    await Task.Delay(interval);
                    using (await _asyncLock.LockAsync())
                    {
                        //获取需要撤销的订单列表
                        if (_cancelOrdersDic.TryGetValue(account, out var cancelOrderIDs))
                        {
                            // The list is copied while the lock is held, and the copy is searched
                            // for an exact ID match.
                            List<string> orderList = cancelOrderIDs.ToList();
                            if ((isCanceled = orderList.FirstOrDefault(o => o == orderID) != null))
                            {
                                // Breaking out also disposes the lock handle through the using
                                // block, so the next holder is not kept waiting.
                                break;
                            }
                        }
                    }
                }
            });

            // False means the ID did not appear within the timeout, not that the cancel request
            // failed.
            return isCanceled;
        }

        /// <summary>
        /// 全部撤单，异步模式
        /// </summary>
        /// <param name="orders"></param>
        /// <returns></returns>
        public async Task<ResultInfo> CancelAllAsync(List<OrderInfo> orders)
        {
            // Null or empty input gives an error result with code -1 rather than an exception.
            if (orders == null || orders.Count == 0)
            {
                return new ResultInfo(-1, "暂无可撤的挂单");
            }
            List<OrderInfo> models = new List<OrderInfo>();
            models.AddRange(orders);
            if (models.Count == 0)
            {
                return new ResultInfo(-1, "暂无可撤的挂单");
            }
            var errors = new List<string>();
            foreach (OrderInfo t in models)
            {
                // A null caller means this account has no caller; such orders are skipped below
                // without being added to errors.
                ITradeCaller caller = TradeCallerManager.Instance.Get(t.BrokerAccount);

                // Registering the account before the request is sent lets the handler record the
                // cancellation reported for it.
                if (!_cancelOrdersDic.ContainsKey(t.BrokerAccount))
                {
                    // 初始化，避免字段异常
                    _cancelOrdersDic[t.BrokerAccount] = new List<string>();
                }
                //撤销指定订单
                if (caller != null)
                {
                    // Requests go out one at a time, each awaited before the next order.
                    var resultInfo = await caller.CancelOrder(new CancelOrderArg
                    {
                        OrderID = t.OrderID,
                        Exchange = t.Exchange,
                        Symbol = t.Symbol
                    }).ConfigureAwait(false);
                    if (resultInfo.ErrorNo != 0)
                    {
                        errors.Add(t.OrderID);
                    }
                }
            }
            if (errors.Count > 0)
            {
                // Only the count of failed orders is reported, e.g. 3 failures out of 10 gives
                // code -1 with count 3.
                return new ResultInfo(-1, "撤单委托单失败数量：" + errors.Count);
            }
            return new ResultInfo(0, "OK");

        }

        /// <summary>
        /// 全撤并且等待回调
        /// </summary>
        /// <param name="account"></param>
        /// <param name="orders"></param>
        /// <returns></returns>
        public async Task<ResultInfo> CancelAllAndAwaitAsync(BrokerAccount account, List<OrderInfo> orders)
        {
            // Waiting starts only after every request has been sent, and all IDs are looked up
            // under the single account passed in, not each order's own account.
            ResultInfo result = await CancelAllAsync(orders).ConfigureAwait(false);
            if (!result.IsError)
            {
                //等待撤单成功回调
                List<string> cancelOrderIDs = orders.Select(o => o.OrderID).ToList();
                if (!await WaitCancelOrdersCallBack(account, cancelOrderIDs).ConfigureAwait(false))
                {
                    // A timeout on any single ID turns an otherwise successful result into -1.
                    return new ResultInfo(-1, "撤单等待失败");
                }
            }
            return result;
        }

        public async Task<ResultInfo> CancelAsync(OrderInfo orderInfo)
        {
            ITradeCaller caller = TradeCallerManager.Instance.Get(orderInfo.BrokerAccount);

            // The account is registered here before the caller check, so it is registered even
            // when a not-logged-in error is returned.
            if (!_cancelOrdersDic.ContainsKey(orderInfo.BrokerAccount))
            {
                // 初始化，避免字段异常
                _cancelOrdersDic[orderInfo.BrokerAccount] = new List<string>();
            }

            if (caller == null)
            {
                return new ResultInfo(-1, orderInfo.BrokerAccount.AccountID + "账号已退出或未登录");
            }
            return await caller.CancelOrder(new CancelOrderArg() { OrderID = orderInfo.OrderID, Exchange = orderInfo.Exchange, Symbol = orderInfo.Symbol }).ConfigureAwait(false);
        }

        /// <summary>
        /// 撤单
        /// </summary>
        /// <param name="account"></param>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo> CancelAsync(BrokerAccount account, CancelOrderArg arg)
        {
            ITradeCaller caller = TradeCallerManager.Instance.Get(account);

            if (caller == null)
            {
                return new ResultInfo(-1, account.AccountID + "账号已退出或未登录");
            }

            // Unlike the OrderInfo overload, this one registers the account only once a caller
            // exists.
            if (!_cancelOrdersDic.ContainsKey(account))
            {
                // 初始化，避免字段异常
                _cancelOrdersDic[account] = new List<string>();
            }
            return await caller.CancelOrder(arg).ConfigureAwait(false);
        }

        /// <summary>
        /// 撤单并且等待回调
        /// </summary>
        /// <param name="account"></param>
        /// <param name="orderInfo"></param>
        /// <returns></returns>
        public async Task<ResultInfo> CancelAndAwaitAsync(BrokerAccount account, OrderInfo orderInfo)
        {
            var resultInfo = await CancelAsync(orderInfo).ConfigureAwait(false);
            // The wait runs only when the cancel request itself succeeded; a failed request result
            // is returned unchanged.
            if (!resultInfo.IsError && !await WaitCancelOrderCallBack(account, orderInfo.OrderID).ConfigureAwait(false))
            {
                return new ResultInfo(-1, "撤单等待失败");
            }
            return resultInfo;
        }

        /// <summary>
        /// 等待撤单回调
        /// </summary>
        /// <param name="account"></param>
        /// <param name="orderIdList"></param>
        /// <returns></returns>
        public async Task<bool> WaitCancelOrdersCallBack(BrokerAccount account, List<string> orderIdList)
        {
            var isCanceled = false;
            // An empty list yields false rather than true.
            if (orderIdList.Count == 0)
                return isCanceled;
            var tasks = new List<Task<bool>>();
            foreach (string orderID in orderIdList)
            {
                // Each ID gets its own polling task and all run at once, so the total wait is
                // about one timeout rather than one per order; the result is true only if every ID
                // was seen.
                tasks.Add(WaitCancelOrderCallBack(account, orderID));
            }
            var results = await Task.WhenAll(tasks);
            return results.All(result => result);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            DataCenterManger.OrderCenter.OrderDataChanged -= OrderCenter_OrderDataChanged;
            _cancelOrdersDic.Clear();
            // Clearing the static field makes the next Instance access build a fresh manager that
            // subscribes again.
            _CancelOrderManager = null;
        }
    }
}
