/*
 * Keeps a cached list of trade executions for each broker account, fed by trade caller events.
 * Register subscribes to a caller's events and, after a short delay, loads its full execution
 * list. A reconnect triggers a delayed reload, each pushed execution is inserted at the front of
 * its list, and Trade notify messages update fee and close profit on cached entries. _objLock
 * guards the per-account lists, which are plain List instances inside a concurrent dictionary. Get
 * hands out deep copies. TransactionDataChanged carries null for bulk reloads and patches, and the
 * execution itself for a single insert.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.TradeCenter
{
    public class TransactionDataCenter : BaseDataCenter, ITransactionDataCenter
    {
        #region 事件
        /// <summary>
        /// A null TransactionInfo means the account's list was reloaded or patched, not that one
        /// execution was added.
        /// </summary>
        public event Action<BrokerAccount, TransactionInfo> TransactionDataChanged;

        #endregion
        /// <summary>
        /// Guards changes to, and enumeration of, the List values, since the concurrent dictionary
        /// protects only its own key-to-list mapping.
        /// </summary>
        private object _objLock = new object();
        private ConcurrentDictionary<BrokerAccount, List<TransactionInfo>> _transactionInfos = new();
        public TransactionDataCenter()
        {
            // Names this data center as "TransactionData".
            DataName = "TransactionData";
        }

        #region 数据订阅
        //订阅
        public async Task Register(ITradeCaller trader)
        {
            trader.OnTransactionChanged += TradeAdapter_OnTradeChanged;
            trader.Notify += TradeAdapter_Notify;

            trader.OnConnected += TradeAdapter_OnConnected;

            // The account is marked false (not initialized) until the first request below
            // finishes.
            InitedAccounts.TryAdd(trader.BrokerAccount, false);

            // The first load waits 2 seconds after the event hookup.
            await Task.Delay(2000);
            //第一次发起请求
            await Request(trader.BrokerAccount, "Init", init: true).ConfigureAwait(false);

            // UnRegister may have removed the account during the delay. Checking first stops the
            // indexer assignment from adding it back.
            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
            {
                InitedAccounts[trader.BrokerAccount] = true;
            }
        }
        //取消订阅
        public void UnRegister(ITradeCaller trader)
        {
            trader.OnTransactionChanged -= TradeAdapter_OnTradeChanged;
            trader.Notify -= TradeAdapter_Notify;
            trader.OnConnected -= TradeAdapter_OnConnected;
            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
                InitedAccounts.Remove(trader.BrokerAccount);

            // Drops the cached executions, so Get returns empty for this account afterwards.
            _transactionInfos.TryRemove(trader.BrokerAccount, out var _);
        }

        /// <summary>
        /// An exception escaping an async void handler cannot be seen by the event's raiser, so it
        /// is caught and logged here.
        /// </summary>
        private async void TradeAdapter_OnConnected(BrokerAccount account, string arg2)
        {
            try
            {
                // A reconnect reloads executions after a 3.5-second wait.
                await Task.Delay(3500);
                await Request(account, "OnConnected").ConfigureAwait(false);
            }
            catch (Exception ee)
            {
                LogHelper.Trade.LogError($"TransactionDataCenter.TradeAdapter_OnConnected error: {ee}");
            }
        }

        private void TradeAdapter_Notify(BrokerAccount account, TradeMsg msg)
        {
            // Only Trade-type messages carrying a non-empty TransactionInfo list are handled.
            if (msg == null || msg.MsgType != TradeMsgType.Trade) return;
            if (msg.Data is not List<TransactionInfo> transactions || transactions.Count == 0) return;

            lock (_objLock)
            {
                foreach (var info in transactions)
                {
                    // Executions for unknown accounts or unknown execution IDs are ignored. Notify
                    // only updates existing entries and never adds new ones.
                    if (_transactionInfos.TryGetValue(account, out var list))
                    {
                        var transactionInfo = list.Find(x => x.ExecutionID == info.ExecutionID);
                        if (transactionInfo != null)
                        {
                            // Close profit is copied only for closing executions. Both close
                            // profit and fee are rounded to 2 decimals.
                            if (transactionInfo.Offset != Offset.Open)
                            {
                                transactionInfo.CloseProfit = Math.Round(info.CloseProfit, 2);
                            }
                            transactionInfo.Fee = Math.Round(info.Fee, 2);
                        }
                    }
                }
            }

            // A multi-part message raises the event once, on its last part, instead of once per
            // part.
            if (msg.IsLast)
            {
                TransactionDataChanged?.Invoke(account, null);
            }
        }

        private void TradeAdapter_OnTradeChanged(BrokerAccount account, TransactionInfo obj)
        {
            lock (_objLock)
            {
                if (_transactionInfos.TryGetValue(account, out List<TransactionInfo> data))
                {
                    // An execution counts as a duplicate when both ExecutionID and OrderSide
                    // match. Duplicates are dropped with no event.
                    if (data.Find(x => x.ExecutionID == obj.ExecutionID && x.OrderSide == obj.OrderSide) != null)
                    {
                        return;
                    }
                }
                else
                {
                    _transactionInfos.TryAdd(account, new List<TransactionInfo>());
                }

                obj.BrokerAccount = account;
                // New executions go to the front of the list, so the most recent push comes first.
                _transactionInfos[account].Insert(0, obj);
            }
            TransactionDataChanged?.Invoke(account, obj);

            //DMA账户重新请求成交
            if (TradeCallerManager.Instance.Get(account) is TradeCaller caller && caller.CounterType == CounterType.DMA)
            {
                // For DMA accounts, each pushed execution also starts a full reload. The call is
                // not awaited, so it runs in the background.
                Request(account, nameof(TradeAdapter_OnTradeChanged));
            }
        }
        #endregion

        #region Request 
        public async Task Request(BrokerAccount account, string source, bool init = false)
        {
            // The request runs only when CheckRequest approves it and supplies the caller to
            // query.
            if (CheckRequest(account, source, init, out var caller))
            {
                LogHelper.Trade.LogInfo($"{account.AccountID} Begin request TradeInfo from {source}");
                var resp = await caller.GetTransactionInfo();

                // On an error response, the cache keeps its current list and no event fires.
                if (resp.IsError)
                {
                    LogHelper.Trade.LogError($"{account.AccountID} Request TradeInfo ErrorNo: {resp.ErrorNo} ErrorMsg: {resp.ErrorMsg}");
                    return;
                }
                ProcessTransactionInfos(account, resp.Data);
            }
        }

        private void ProcessTransactionInfos(BrokerAccount account, List<TransactionInfo> data)
        {
            if (data == null) return;

            var transactionInfos = new List<TransactionInfo>();
            foreach (var resp in data)
            {
                // Each execution is stamped with the account it was requested for.
                resp.BrokerAccount = account;
                transactionInfos.Add(resp);
            }

            transactionInfos = transactionInfos.OrderByTimeDesc();

            lock (_objLock)
            {
                // The fresh list replaces the cached one outright, so fee and profit patches and
                // any pushes on the old list are lost.
                _transactionInfos.AddOrUpdate(account, transactionInfos, (key, value) => transactionInfos);
            }
            TransactionDataChanged?.Invoke(account, null);
        }
        #endregion

        public List<TransactionInfo> Get(List<BrokerAccount> accounts)
        {
            var list = new List<TransactionInfo>();
            foreach (var account in accounts)
            {
                // Accounts with no cache entry are skipped. The results from each account are
                // joined in the order the accounts were given.
                if (_transactionInfos.ContainsKey(account))
                {
                    list.AddRange(Get(account));
                }
            }

            return list;
        }

        public List<TransactionInfo> Get(BrokerAccount? account)
        {
            // A null account gives an empty list.
            if (account == null) return new List<TransactionInfo>();

            var copyData = new List<TransactionInfo>();
            if (_transactionInfos.TryGetValue(account, out var value))
            {
                // The copy is made under the lock, because an insert during List.ForEach would
                // make it throw.
                lock (_objLock)
                {
                    value.ForEach(x => copyData.Add(x.DeepCopy()));
                }
            }
            return copyData;
        }
    }
}
