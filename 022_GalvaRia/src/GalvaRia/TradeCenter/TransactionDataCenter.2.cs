/*
 * Keeps a per-account cache of trade executions that is fed by trade callers and read through Get.
 * Register subscribes to a caller's events, waits, then runs an initial query. A full query
 * replaces an account's list, a pushed trade is deduplicated and put at the front, and Notify
 * batches patch profit and fee on trades already cached. Every list read and write happens under
 * one lock. TransactionDataChanged carries either the single new trade or null after a bulk
 * change.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;
using System.Collections.Concurrent;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// 成交数据中心
    /// </summary>
    public class TransactionDataCenter : BaseDataCenter, ITransactionDataCenter
    {
        /// <summary>
        /// 数据变更时触发的动作
        /// </summary>
        public event Action<BrokerAccount, TransactionInfo>? TransactionDataChanged;

        /// <summary>
        /// 账户成交信息
        /// </summary>
        private ConcurrentDictionary<BrokerAccount, List<TransactionInfo>> _transactions = new ConcurrentDictionary<BrokerAccount, List<TransactionInfo>>();

        /// <summary>
        /// Guards the List instances stored in the dictionary, which the ConcurrentDictionary
        /// itself does not protect.
        /// </summary>
        private readonly object _transactionsLockObject = new object();

        public TransactionDataCenter() : base()
        {
            DataName = "TransactionData";
        }

        #region impl -- ITransactionDataCenter
        /// <summary>
        /// 注册交易对象 
        /// </summary>
        /// <param name="trader"></param>
        /// <returns></returns>
        public async Task Register(ITradeCaller trader)
        {
            //OnTransaction Changed 成交信息发生变化时触发
            trader.OnTransactionChanged += TradeAdapter_OnTransactionChanged;
            //重载账户信息后触发
            trader.Notify += TradeAdapter_Notify;
            //连接成功后触发
            trader.OnConnected += TradeAdapter_OnConnected;

            if (!InitedAccounts.ContainsKey(trader.BrokerAccount))
            {
                // The account stays flagged false until the initial query below completes, and
                // stays false if Request throws.
                InitedAccounts.Add(trader.BrokerAccount, false);
            }

            // The initial query runs two seconds after subscribing and is passed init=true with
            // source "Init".
            await Task.Delay(2000); //等 两秒

            await Request(trader.BrokerAccount, "Init", true).ConfigureAwait(false);

            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
            {
                InitedAccounts[trader.BrokerAccount] = true;
            }
        }

        /// <summary>
        /// 取消账户
        /// </summary>
        /// <param name="trader"></param>
        public void UnRegister(ITradeCaller trader)
        {
            trader.OnTransactionChanged -= TradeAdapter_OnTransactionChanged;
            trader.Notify -= TradeAdapter_Notify;
            trader.OnConnected -= TradeAdapter_OnConnected;
            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
            {
                InitedAccounts.Remove(trader.BrokerAccount);
            }
            // Dropping the cached trades makes a later Get for this account return an empty list.
            _transactions.TryRemove(trader.BrokerAccount, out _);
        }

        /// <summary>
        /// This handler is async void, so the try/catch keeps a failure of the delayed requery
        /// logged here rather than escaping to the event raiser.
        /// </summary>
        private async void TradeAdapter_OnConnected(BrokerAccount account, string brokerID)
        {
            try
            {
                // 等待3.5秒后再请求
                await Task.Delay(3500);
                await Request(account, "OnConnected", false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("TransactionDataCenter.TradeAdapter_OnConnected error: " + ex?.ToString());
            }
        }

        private void TradeAdapter_Notify(BrokerAccount account, TradeMsg message)
        {
            // 查询出来的数据在消息中携带
            if (message == null || message.MsgType != TradeMsgType.Transaction)
                return;

            // Any other payload type or an empty list ends the handler, and then the event is not
            // raised, even on the last message.
            var list = message.Data as List<TransactionInfo>;
            if (list == null || list.Count == 0) return;

            lock (_transactionsLockObject)
            {
                foreach (var item in list)
                {
                    // Only trades already cached under the same ExecutionID are patched. Unmatched
                    // items, or an account with no list yet, are skipped, so Notify never adds
                    // trades.
                    if (_transactions.TryGetValue(account, out var dataList))
                    {
                        var camp = dataList.Find(d => d.ExecutionID == item.ExecutionID);
                        if (camp != null)
                        {
                            // Close profit is updated only for non-open trades and rounded to two
                            // decimals (3.456 becomes 3.46). Fee is rounded for every matched
                            // trade.
                            if (camp.Offset != Offset.Open)
                            {
                                camp.CloseProfit = Math.Round(item.CloseProfit, 2);
                            }
                            camp.Fee = Math.Round(item.Fee, 2);
                        }
                    }
                }
            }

            // The null payload is raised once per batch, on the message flagged IsLast.
            if (message.IsLast)
            {
                TransactionDataChanged?.Invoke(account, null);
            }
        }

        private void TradeAdapter_OnTransactionChanged(BrokerAccount account, TransactionInfo data)
        {
            lock (_transactionsLockObject)
            {
                if (_transactions.TryGetValue(account, out var list))
                {
                    // A pushed trade counts as a duplicate only when both its ExecutionID and its
                    // OrderSide match, so the same ID on the other side is stored separately.
                    var one = list.Find(d => d.ExecutionID == data.ExecutionID && d.OrderSide == data.OrderSide);
                    if (one != null)
                    {
                        return;
                    }
                }
                else
                {
                    _transactions.TryAdd(account, new List<TransactionInfo>());
                }
                data.BrokerAccount = account;
                // Inserting at index 0 puts each pushed trade at the front of the account's list.
                _transactions[account].Insert(0, data);
            }
            // Subscribers run outside the lock and receive the single new trade, not null.
            if(TransactionDataChanged != null)
            {
                TransactionDataChanged.Invoke(account, data);
            }
            
            //接收信息有错误 需要请求一次
            if (null != TradeCallerManager.Instance.Get(account) &&
                (TradeCallerManager.Instance.Get(account) as TradeCaller).CounterType == CounterType.CTP)
            {
                // For CTP counters every push also triggers a full query. It is not awaited, so
                // its result replaces the list later through TradeAdapter_OnResultHandle.
                Request(account, "TradeAdapter_OnTradeChanged");
            }
        }

        /// <summary>
        /// Account连接后请求 
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public async Task Request(BrokerAccount account, string source, bool init = false)
        {
            // 只有账户显式需要显示成交信息，则请求
            if (CheckRequest(account, source, init, out var trader))
            {
                // This is reached only when CheckRequest returns true and supplies the trader. A
                // failed query is only logged and leaves the cached list unchanged.
                LogHelper.Trade.LogInfo($"{account.AccountID} Begin request TradeInfo from {source}");
                var result = await trader.GetTransactionInfo();
                if (result.IsError)
                {
                    LogHelper.Trade.LogError($"{account.AccountID} Request TradeInfo ErrorNo: {result.ErrorNo} ErrorMsg: {result.ErrorMsg}");
                }
                else
                {
                    TradeAdapter_OnResultHandle(account, result.Data);
                }
            }
        }

        /// <summary>
        /// 对查询出来的信息进行赋值处理
        /// </summary>
        /// <param name="account"></param>
        /// <param name="list"></param>
        private void TradeAdapter_OnResultHandle(BrokerAccount account, List<TransactionInfo> list)
        {
            if (list == null)
            {
                return;
            }

            // Each queried item is stamped with the owning account before the list is reordered by
            // OrderByTimeDesc.
            List<TransactionInfo> newdata = new List<TransactionInfo>();

            foreach (var item in list)
            {
                item.BrokerAccount = account;
                newdata.Add(item);
            }

            newdata = newdata.OrderByTimeDesc();

            lock (_transactionsLockObject)
            {
                // The query result replaces the whole list, so pushed trades missing from it are
                // dropped. Subscribers then get null.
                _transactions.AddOrUpdate(account, newdata, (k, v) => newdata);
            }
            TransactionDataChanged?.Invoke(account, null);
        }
        #endregion

        #region 对外提供多账户合并查询
        /// <summary>
        /// 根据账户获取自己的成交信息
        /// </summary>
        /// <param name="accounts"></param>
        /// <returns></returns>
        public List<TransactionInfo> Get(List<BrokerAccount> accounts)
        {
            List<TransactionInfo> results = new();
            // Results are concatenated in the order the accounts are given, and accounts with no
            // cached list add nothing.
            foreach (var act in accounts)
            {
                if (_transactions.ContainsKey(act))
                {
                    var list = Get(act);
                    results.AddRange(list);
                }
            }

            return results;
        }

        /// <summary>
        ///  根据账户获取自己的成交信息
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public List<TransactionInfo> Get(BrokerAccount account)
        {
            if (account == null)
            {
                return new List<TransactionInfo>();
            }

            var results = new List<TransactionInfo>();

            // The lookup happens outside the lock, but the list is walked under the lock because
            // pushes and Notify patches modify that same List instance.
            if (_transactions.TryGetValue(account, out var list))
            {
                lock (_transactionsLockObject)
                {
                    list.ForEach(d => results.Add(d.DeepCopy()));
                }
            }

            return results;
        }
        #endregion

    }
}
