/*
 * Sends cancel requests through each account's trade caller and can then wait until the order
 * center reports those orders as cancelled. Cancel methods register the account as a key in a
 * shared dictionary. The OrderDataChanged handler adds the IDs of cancelled (已撤) orders only for
 * accounts already registered, so registration must happen before the cancel callback arrives.
 * Wait methods poll that list every 20 ms under an async lock until the ID appears or the timeout
 * runs out. Batch variants wait on each ID concurrently and succeed only if every one is seen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter;

public class CancelOrderManager : ICancelOrderService
{
    /// <summary>
    /// 撤单委托记录(若撤单有回调)
    /// </summary>
    private ConcurrentDictionary<BrokerAccount, List<string>> CancelOrderDic;
    /// <summary>
    /// Created lazily with double-checked locking on Locker, so concurrent first accesses build one
    /// instance.
    /// </summary>
    private static CancelOrderManager _instance;
    private static readonly object Locker = new object();
    public static CancelOrderManager Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (Locker)
                {
                    if (_instance == null)
                    {
                        _instance = new CancelOrderManager();
                    }
                }
            }

            return _instance;
        }
    }
    /// <summary>
    /// Guards the contents of each List&lt;string&gt;: the dictionary is concurrent but the lists
    /// inside it are not, so both the handler's Add and the waiters' reads take this lock.
    /// </summary>
    private AsyncLock _lock = new AsyncLock();

    private CancelOrderManager()
    {
        CancelOrderDic = new ConcurrentDictionary<BrokerAccount, List<string>>();
        // Subscribing in the constructor means the first access to Instance starts recording
        // cancel callbacks.
        DataCenterManger.OrderCenter.OrderDataChanged += OrderCenter_OrderDataChanged;
    }

    /// <summary>
    /// 委托数据变化,订阅委托维护用于等待撤单回调
    /// </summary>
    [SuppressMessage("Style", "IDE1006:命名样式")]
    private async void OrderCenter_OrderDataChanged(BrokerAccount account, OrderInfo orderInfo)
    {
        if (orderInfo == null)
        {
            return;
        }

        try
        {
            // Events for accounts never passed to a cancel method are dropped, so a cancellation
            // reported before registration is never seen by a waiter.
            if (!CancelOrderDic.ContainsKey(account))
            {
                return;
            }

            if (orderInfo.Status != OrderStatus.已撤)
            {
                return;
            }

            using (await _lock.LockAsync())
            {
                // IDs are never removed except by Dispose, so a later wait on a previously
                // cancelled ID succeeds at once, and repeated status events add duplicates.
                CancelOrderDic[account].Add(orderInfo.OrderID);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 等待读取撤单回调,超时时间timeout
    /// </summary>
    public async Task<bool> WaitCancelOrderCallBack(BrokerAccount account, string orderID, int timeout = 2000)
    {
        return await Task.Run(async () =>
        {
            bool result = false;
            // For example, timeout 2000 gives time 100, and index runs 0..100, so up to 101 checks
            // of at least 20 ms each, about 2020 ms plus lock waits; a timeout below 20 gives a
            // single check.
            int time = timeout / 20;
            for (int index = 0; index <= time; index++)
            {
                await Task.Delay(20);
                using (await _lock.LockAsync())
                {
                    // An unregistered account is not an immediate failure; polling goes on until
                    // the loop ends and returns false.
                    if (!CancelOrderDic.TryGetValue(account, out var orders))
                    {
                        continue;
                    }

                    // The search runs on a copy of the list while the lock is still held.
                    var list = new List<string>(orders);

                    result = list.FirstOrDefault(r => r == orderID) != null;
                    if (result)
                    {
                        break;
                    }
                }
            }

            return result;
        });
    }

    /// <summary>
    /// 批量撤单
    /// </summary>
    public async Task<ResultInfo> CancelAllAsync(List<OrderInfo> orders)
    {
        ResultInfo result;
        // A null or empty list returns -1 without contacting any trade caller.
        if (orders == null || !orders.Any())
        {
            return result = new ResultInfo(-1, "暂无可撤的挂单");
        }
        // 复制一份
        List<OrderInfo> cloneOrders = new List<OrderInfo>();
        cloneOrders.AddRange(orders);
        if (cloneOrders.Count == 0)
        {
            return result = new ResultInfo(-1, "暂无可撤的挂单");
        }

        var cancelFails = new List<string>();
        foreach (var order in cloneOrders)
        {
            var tradeCaller = TradeCallerManager.Instance.Get(order.BrokerAccount);
            // Each order's own BrokerAccount is registered before its cancel is sent, so a
            // callback arriving right after the request is recorded.
            if (!CancelOrderDic.ContainsKey(order.BrokerAccount))
            {
                CancelOrderDic[order.BrokerAccount] = new List<string>();
            }

            // An order whose account has no trade caller is skipped and is not counted in
            // cancelFails, so the batch can still report OK.
            if (tradeCaller != null)
            {
                CancelOrderArg arg = new CancelOrderArg()
                    { OrderID = order.OrderID, Exchange = order.Exchange, Symbol = order.Symbol };
                var cancelResult = await tradeCaller.CancelOrder(arg).ConfigureAwait(false);
                if (cancelResult.ErrorNo != 0)
                {
                    cancelFails.Add(order.OrderID);
                }
            }
        }

        if (cancelFails.Count > 0)
        {
            return result = new ResultInfo(-1, "撤单委托单失败数量：" + cancelFails.Count);
        }

        return result = new ResultInfo(0, "OK");
    }

    /// <summary>
    /// 全撤并等待回调
    /// </summary>
    public async Task<ResultInfo> CancelAllAndAwaitAsync(BrokerAccount account, List<OrderInfo> orders)
    {
        ResultInfo result = new ResultInfo();

        //批量撤单
        ResultInfo cancelResult = await CancelAllAsync(orders).ConfigureAwait(false);
        result = cancelResult;
        if (!cancelResult.IsError)
        {
            // The wait uses the single account argument for every ID, while CancelAllAsync
            // registered each order under its own BrokerAccount; IDs that were skipped for lack of
            // a caller make the wait return false.
            var orderIdList = orders.Select(order => order.OrderID).ToList();
            //等待撤单回调
            bool cancelCallBackResult =
                await WaitCancelOrdersCallBack(account, orderIdList).ConfigureAwait(false);

            if (!cancelCallBackResult)
            {
                result = new ResultInfo(-1, "撤单等待失败");
            }
        }

        return result;
    }

    /// <summary>
    /// 撤单
    /// </summary>
    public async Task<ResultInfo> CancelAsync(OrderInfo orderInfo)
    {
        var tradeCaller = TradeCallerManager.Instance.Get(orderInfo.BrokerAccount);
        if (!CancelOrderDic.ContainsKey(orderInfo.BrokerAccount))
        {
            CancelOrderDic[orderInfo.BrokerAccount] = new List<string>();
        }

        if (tradeCaller != null)
        {
            CancelOrderArg arg = new CancelOrderArg()
                { OrderID = orderInfo.OrderID, Exchange = orderInfo.Exchange, Symbol = orderInfo.Symbol };
            return await tradeCaller.CancelOrder(arg).ConfigureAwait(false);
        }

       // No trade caller means the account is logged out or not logged in; the account is still
       // registered above.
       return await Task.FromResult(new ResultInfo(-1, $"{orderInfo.BrokerAccount.AccountID}账号已退出或未登录"));
    }

    /// <summary>
    /// 撤单
    /// </summary>
    public async Task<ResultInfo> CancelAsync(BrokerAccount account, CancelOrderArg arg)
    {
        // Unlike the OrderInfo overload, this one checks the caller first, so the account is
        // registered only when a caller exists.
        var tradeCaller = TradeCallerManager.Instance.Get(account);
        if (tradeCaller == null)
        {
            return await Task.FromResult(new ResultInfo(-1, $"{account.AccountID}账号已退出或未登录"));
        }

        if (!CancelOrderDic.ContainsKey(account))
        {
            CancelOrderDic[account] = new List<string>();
        }

        return await tradeCaller.CancelOrder(arg).ConfigureAwait(false);
    }

    /// <summary>
    /// 撤单并等待回调
    /// </summary>
    /// <param name="account"></param>
    /// <param name="orderInfo"></param>
    /// <returns></returns>
    public async Task<ResultInfo> CancelAndAwaitAsync(BrokerAccount account, OrderInfo orderInfo)
    {
        var result = await CancelAsync(orderInfo).ConfigureAwait(false);
        if (!result.IsError)
        {
            // Uses the default 2000 ms timeout; on success the cancel result is returned
            // unchanged.
            result = await WaitCancelOrderCallBack(account, orderInfo.OrderID).ConfigureAwait(false)
                ? result
                : new ResultInfo(-1, "撤单等待失败");
        }

        return result;
    }

    /// <summary>
    /// 等待撤单回调
    /// </summary>
    /// <param name="account"></param>
    /// <param name="orderIdList"></param>
    /// <returns>全部撤单等待到回调才返回True</returns>
    public async Task<bool> WaitCancelOrdersCallBack(BrokerAccount account, List<string> orderIdList)
    {
        // An empty list returns false, so there is no case where nothing is awaited and the call
        // still succeeds.
        if (!orderIdList.Any())
        {
            return false;
        }

        var tasks = new List<Task<bool>>();

        foreach (var orderId in orderIdList)
        {
            tasks.Add(WaitCancelOrderCallBack(account, orderId));
        }

        // All waits poll in parallel and share _lock, so total time is bounded by the slowest
        // single wait rather than the sum.
        var results = await Task.WhenAll(tasks);

        // 若所有订单都撤销成功,则为True
        return results.All(success => success);
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The disposing flag is not checked; clearing the dictionary drops every account's records,
    /// and resetting _instance lets the next Instance access build a new manager that subscribes
    /// again.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        DataCenterManger.OrderCenter.OrderDataChanged -= OrderCenter_OrderDataChanged;
        CancelOrderDic.Clear();
        _instance = null;
    }
}
