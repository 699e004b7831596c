/*
 * Keeps an in-memory list of positions for each broker account, filled by broker queries and
 * adjusted between queries from trade, order and quote events. Register hooks a trading caller's
 * events and runs an initial query; the query path goes through Request, which fetches from the
 * caller, merges the result into the account's list with CombPositionBackup, subscribes quotes and
 * greeks for the held contracts, and raises PositionUpdatedNotify. Quote and greek callbacks
 * recompute profit, market value and option greeks in place on the stored objects. Public readers
 * return deep copies, and the contents of every stored list are read and changed under _LockObj.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Util;
using System.Collections.Concurrent;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// 多账户持仓数据
    /// </summary>
    public class PositionDataCenter : BaseDataCenter, IPositionDataCenter, IDisposable
    {
        /// <summary>
        /// Raised with the deep copies that Get returns, after a query, an in-memory trade
        /// deduction or a freeze change, so handlers cannot alter the stored positions through it.
        /// </summary>
        public event Action<BrokerAccount, List<PositionInfo>> PositionUpdatedNotify;
        /// <summary>
        /// Carries the quoted symbol and the live stored PositionInfo objects whose profit or
        /// greeks changed; the list may be empty.
        /// </summary>
        public event Action<string, List<PositionInfo>> PositionProfitUpdated;
        /// <summary>
        /// Raised after UpdatePositionDetails merges a detail query, with deep copies from
        /// GetPositionDetail.
        /// </summary>
        public event Action<BrokerAccount, List<PositionDetail>> PositionDetailUpdatedNotify;
        /// <summary>
        /// Raised once per greek batch with the live option positions that were recomputed, even
        /// when none were.
        /// </summary>
        public event Action<List<PositionInfo>> PositionDollarGreekUpdated;

        /// <summary>
        /// Quote subscription instance taken from the quote service at each registration and reused
        /// by SubscribePositionQuote.
        /// </summary>
        private int _QuoteInstanceID;
        /// <summary>
        /// Makes sure the ReadyDataed handler is attached only once however many traders register;
        /// Dispose clears it.
        /// </summary>
        private bool _OnReadyDataRegistered;
        private readonly ITradeQuoteService _QuoteService;

        /// <summary>
        /// Guards the contents of the lists held in both dictionaries and the fingerprint sets; the
        /// ConcurrentDictionary instances protect only their own key maps, not the lists inside
        /// them.
        /// </summary>
        private readonly object _LockObj = new object();
        /// <summary>
        /// One list per account holding both ordinary and combination positions; each query
        /// replaces only one of those two classes, so the other survives.
        /// </summary>
        private ConcurrentDictionary<BrokerAccount, List<PositionInfo>> m_CombPositionDic = new ConcurrentDictionary<BrokerAccount, List<PositionInfo>>();
        private ConcurrentDictionary<BrokerAccount, List<PositionDetail>> PositionDetailsDic = new ConcurrentDictionary<BrokerAccount, List<PositionDetail>>();
        /// <summary>
        /// Marks accounts whose combination query has succeeded at least once; while an account is
        /// absent, its next combination query is forced to run as an init query.
        /// </summary>
        private readonly Dictionary<BrokerAccount, bool> HasRequestDic = new Dictionary<BrokerAccount, bool>();
        /// <summary>
        /// For each account, maps the order id of an accepted combination order to the quantity
        /// still expected to fill.
        /// </summary>
        private readonly Dictionary<BrokerAccount, Dictionary<string, int>> AccountRequestArbitrageCache = new Dictionary<BrokerAccount, Dictionary<string, int>>();
        /// <summary>
        /// Fingerprints of trades already deducted in memory for each account, used to skip
        /// duplicate trade callbacks; entries are only cleared by UnRegister.
        /// </summary>
        private readonly Dictionary<BrokerAccount, HashSet<string>> AccountLastTransactionMarkers = new Dictionary<BrokerAccount, HashSet<string>>();

        /// <summary>
        /// The order center and greek subscriptions made here live as long as the object; Dispose
        /// does not detach them.
        /// </summary>
        public PositionDataCenter(ITradeQuoteService quoteService)
        {
            _QuoteService = quoteService;
            DataName = "PositionData";
            DataCenterManger.OrderCenter.OnEffectOrderChanged += TradeAdapter_OnEffectOrderChanged;
            // Greek updates go to the OnReadyDataed overload that matches the event's signature.
            OptionGreekManager.GreekUpdated += OnReadyDataed;
        }

        public async Task Register(ITradeCaller trader)
        {
            if (!_OnReadyDataRegistered)
            {
                // Quote readiness callbacks are shared by all accounts, so the handler is attached
                // only once.
                _QuoteService.ReadyDataed += OnReadyDataed;
                _OnReadyDataRegistered = true;
            }
            trader.OnOrderChanged += TradeAdapter_OnOrderChanged;
            trader.OnTransactionChanged += TradeAdapter_OnTransactionChanged;
            trader.OnExecOrderChanged += TradeAdapter_OnExecOrderChanged;
            trader.OnConnected += TradeAdapter_OnConnected;
            // Every registration overwrites the instance id with the service's current one.
            _QuoteInstanceID = _QuoteService.InstanceID;
            // The account is marked not initialised before the first query, so GetAndRequest waits
            // for it instead of reading an empty list.
            if (!InitedAccounts.ContainsKey(trader.BrokerAccount))
                InitedAccounts.Add(trader.BrokerAccount, false);
            // The init query runs with requestAsset and requestArbitrage both false, so only
            // ordinary positions are loaded here.
            await Request(trader.BrokerAccount, "Init", false, false, true).ConfigureAwait(false);
            // The flag becomes true once the query completes, whether it succeeded or failed.
            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
                InitedAccounts[trader.BrokerAccount] = true;
        }

        /// <summary>
        /// Detaches the caller's events and drops every piece of per-account state, including the
        /// stored positions and details; the shared ReadyDataed handler stays attached until
        /// Dispose.
        /// </summary>
        public void UnRegister(ITradeCaller trader)
        {
            trader.OnOrderChanged -= TradeAdapter_OnOrderChanged;
            trader.OnTransactionChanged -= TradeAdapter_OnTransactionChanged;
            trader.OnExecOrderChanged -= TradeAdapter_OnExecOrderChanged;
            trader.OnConnected -= TradeAdapter_OnConnected;
            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
                InitedAccounts.Remove(trader.BrokerAccount);
            if (HasRequestDic.ContainsKey(trader.BrokerAccount))
                HasRequestDic.Remove(trader.BrokerAccount);
            if (AccountRequestArbitrageCache.ContainsKey(trader.BrokerAccount))
                AccountRequestArbitrageCache.Remove(trader.BrokerAccount);
            lock (_LockObj)
            {
                // The fingerprint sets are otherwise touched only inside _LockObj, so removal is
                // done under the same lock.
                AccountLastTransactionMarkers.Remove(trader.BrokerAccount);
            }
            m_CombPositionDic.TryRemove(trader.BrokerAccount, out _);
            PositionDetailsDic.TryRemove(trader.BrokerAccount, out _);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the quote readiness handler is detached; resetting the flag lets a later Register
        /// attach it again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _QuoteService.ReadyDataed -= OnReadyDataed;
            _OnReadyDataRegistered = false;
        }

        /// <summary>
        /// Re-queries positions after a connection callback; an exception escaping an async void
        /// handler cannot be observed by its caller, so it is caught and logged here.
        /// </summary>
        private async void TradeAdapter_OnConnected(BrokerAccount brokerAccount, string errMsg)
        {
            try
            {
                // Waits 2.5 seconds before querying so the reconnected session has time to come
                // up.
                await Task.Delay(2500).ConfigureAwait(false);
                await Request(brokerAccount, "OnConnected").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "PositionDataCenter.TradeAdapter_OnConnected", "");
            }
        }
        /// <summary>
        /// A filled or cancelled exercise order changes holdings, so positions are re-queried
        /// together with assets.
        /// </summary>
        private void TradeAdapter_OnExecOrderChanged(BrokerAccount arg1, ExecOrderInfo execInfo)
        {
            if (execInfo.Status == ExecOrderStatus.Filled || execInfo.Status == ExecOrderStatus.Canceled)
            {
                // The query task is not awaited; the handler returns at once.
                Request(arg1, "OnExecOrderChanged", true, false);
            }
        }

        /// <summary>
        /// Deducts a closing trade in memory straight away for a quick display update, then
        /// confirms it with broker queries in the background. It also decides whether combination
        /// positions need a query: either the trade belongs to a cached combination order, or it is
        /// a single-leg fill that may touch a combination's leg.
        /// </summary>
        private void TradeAdapter_OnTransactionChanged(BrokerAccount arg1, TransactionInfo transaction)
        {
            // Snapshot taken before the deduction so the background refresh can tell whether the
            // broker's answer already reflects this trade.
            List<PositionInfo> beforePositions = Get(arg1);
            bool updatedInMemory = TryApplyTransactionToMemory(arg1, transaction, false);
            //更新UI持仓显示
            if (updatedInMemory)
            {
                PositionUpdatedNotify?.Invoke(arg1, Get(arg1));
            }
            // Fire-and-forget; the refresh catches and logs its own exceptions.
            _ = RefreshPositionAfterTradeChangedAsync(arg1, beforePositions, transaction, updatedInMemory);
            // Example: a cached order has 10 remaining; a fill of 4 leaves 6, and a later fill of
            // 6 brings it to 0 and removes the entry. Each such fill also triggers a combination
            // query.
            if (AccountRequestArbitrageCache.TryGetValue(arg1, out Dictionary<string, int> orders) &&
                orders.TryGetValue(transaction.OrderID, out int quantity))//通过本地订单发送的单子查询
            {
                Request(arg1, "OnTradeChanged Arbitrage", false, true);
                orders[transaction.OrderID] = quantity - transaction.Volume;
                if (orders[transaction.OrderID] <= 0)
                    orders.Remove(transaction.OrderID);
            }
            else if (transaction.Offset != Offset._Open && transaction.Offset != Offset._Close)
            {
                // Trades with an offset other than open or close that do not belong to a cached
                // combination order may still be legs of a stored combination position.
                RequestPositionArbitrage(arg1, transaction);
            }
        }

        /// <summary>
        /// Re-queries after a trade. If the broker still returns the pre-trade positions, the query
        /// has just overwritten the in-memory deduction with stale data, so the deduction is
        /// re-applied, and one more query a second later does the same check again.
        /// </summary>
        private async Task RefreshPositionAfterTradeChangedAsync(BrokerAccount account, List<PositionInfo> beforePositions, TransactionInfo transaction, bool hasAppliedTransaction)
        {
            try
            {
                ResultInfo<List<PositionInfo>> result = await Request(account, "OnTradeChanged", true, false).ConfigureAwait(false);
                // Equal lists mean the broker has not yet reflected the trade.
                if (!result.IsError && PositionsMatch(beforePositions, result.Data))
                {
                    // The fingerprint was recorded by the first application, so it must be
                    // bypassed here or the re-application would be refused as a duplicate.
                    if (hasAppliedTransaction && TryApplyTransactionToMemory(account, transaction, true))
                    {
                        PositionUpdatedNotify?.Invoke(account, Get(account));
                    }
                    // A one-second pause gives the broker time to book the trade before the final
                    // check.
                    await Task.Delay(1000).ConfigureAwait(false);
                    result = await Request(account, "OnTradeChanged Retry", true, false).ConfigureAwait(false);
                    if (!result.IsError && hasAppliedTransaction && PositionsMatch(beforePositions, result.Data) && TryApplyTransactionToMemory(account, transaction, true))
                    {
                        PositionUpdatedNotify?.Invoke(account, Get(account));
                    }
                }
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "PositionDataCenter.RefreshPositionAfterTradeChangedAsync", "");
            }
        }

        /// <summary>
        /// Concatenates detail copies for the given accounts and skips accounts that have no stored
        /// details.
        /// </summary>
        public List<PositionDetail> GetPositionDetail(List<BrokerAccount> accounts)
        {
            List<PositionDetail> retList = new List<PositionDetail>();
            foreach (BrokerAccount caller in accounts)
            {
                if (PositionDetailsDic.ContainsKey(caller))
                {
                    List<PositionDetail> result = GetPositionDetail(caller);
                    retList.AddRange(result);
                }
            }
            return retList;
        }

        /// <summary>
        /// Concatenates position copies for the given accounts and skips accounts that have no
        /// stored list.
        /// </summary>
        public List<PositionInfo> Get(List<BrokerAccount> accounts)
        {
            List<PositionInfo> ret = new List<PositionInfo>();
            foreach (BrokerAccount caller in accounts)
            {
                if (m_CombPositionDic.ContainsKey(caller))
                {
                    List<PositionInfo> reslut = Get(caller);
                    ret.AddRange(reslut);
                }
            }

            return ret;
        }

        /// <summary>
        /// Like Get, but first makes sure the account's initial query has finished, so a caller
        /// that runs during trader start-up does not read an empty list.
        /// </summary>
        public async Task<List<PositionInfo>> GetAndRequest(BrokerAccount account = null)
        {
            if (account == null)
            {
                if (TradeCallerManager.Instance.CurrentCaller == null)
                    return new List<PositionInfo>();
                account = TradeCallerManager.Instance.CurrentCaller.BrokerAccount;
            }

            List<PositionInfo> ret = new List<PositionInfo>();
            //查询持仓前确保已关联，防止交易初始化导致持仓未关联
            var delayCount = 0;
            var hasRequested = false;
            // Polls at most 50 times with 20 ms between checks, about one second in total, for
            // Register to set the init flag.
            if (!InitedAccounts.Keys.Contains(account)
                || !InitedAccounts[account])
            {
                //保证交易初始化完成后，持仓初始化也完成
                while (delayCount < 50)
                {
                    if (InitedAccounts.Keys.Contains(account)
                    && InitedAccounts[account])
                    {
                        hasRequested = true;
                        break;
                    }
                    await Task.Delay(20).ConfigureAwait(false);
                    delayCount++;
                }
                //如果没有收到交易初始化成功，则需要查询
                if (!hasRequested)
                {
                    // If the flag never turned true in time, a query is issued directly before
                    // reading.
                    await Request(account, "GetAndRequest");
                }
            }

            if (m_CombPositionDic.TryGetValue(account, out var positionList))
            {
                lock (_LockObj)
                {
                    // Deep copies are taken under the lock so callers never share objects with the
                    // store.
                    positionList.ForEach(a => ret.Add(a.DeepCopy()));
                }
            }

            return ret;
        }

        /// <summary>
        /// A null account falls back to the current trading caller's account; with no current
        /// caller the result is an empty list.
        /// </summary>
        public List<PositionInfo> Get(BrokerAccount account = null)
        {
            if (account == null)
            {
                if (TradeCallerManager.Instance.CurrentCaller == null)
                    return new List<PositionInfo>();
                account = TradeCallerManager.Instance.CurrentCaller.BrokerAccount;
            }
            List<PositionInfo> ret = new List<PositionInfo>();
            if (m_CombPositionDic.TryGetValue(account, out var combPositionList))
            {
                lock (_LockObj)
                {
                    // The copy runs under _LockObj because event handlers change these lists in
                    // place.
                    combPositionList.ForEach(a => ret.Add(a.DeepCopy()));
                }
            }

            return ret;
        }

        /// <summary>
        /// Same account fallback and deep-copy rule as Get, applied to the detail store.
        /// </summary>
        public List<PositionDetail> GetPositionDetail(BrokerAccount account = null)
        {
            if (account == null)
            {
                if (TradeCallerManager.Instance.CurrentCaller == null)
                    return new List<PositionDetail>();
                account = TradeCallerManager.Instance.CurrentCaller.BrokerAccount;
            }
            List<PositionDetail> ret = new List<PositionDetail>();
            if (PositionDetailsDic.TryGetValue(account, out var positionDetails))
            {
                lock (_LockObj)
                {
                    positionDetails.ForEach(a => ret.Add(a.DeepCopy()));
                }
            }

            return ret;
        }
        /// <summary>
        /// Deducts a closing trade from the matching stored position without querying the broker.
        /// It returns true only when a position was changed, and fingerprints stop the same trade
        /// from being deducted twice unless ignoreFingerprint is set.
        /// </summary>
        private bool TryApplyTransactionToMemory(BrokerAccount brokerAccount, TransactionInfo transaction, bool ignoreFingerprint)
        {
            // Open and close offsets are excluded, so only the other closing offsets are handled;
            // a volume of zero or less changes nothing.
            if (brokerAccount == null || transaction == null || transaction.Volume <= 0 ||
                transaction.Offset == Offset._Open || transaction.Offset == Offset._Close)
            {
                return false;
            }
            // Only non-combination trades on SHFE or SGE are applied in memory; other trades wait
            // for the broker query.
            if (transaction.ProductClass == ProductClass.Combination ||
                transaction.Exchange != Exchange_F.SHFE && transaction.Exchange != Exchange_F.SGE)
            {
                return false;
            }
            lock (_LockObj)
            {
                if (!m_CombPositionDic.TryGetValue(brokerAccount, out var positionList))
                {
                    return false;
                }
                // A sell closes a long position and a buy closes a short one.
                PosSide posSide = transaction.OrderSide == OrderSide._Sell ? PosSide._Long : PosSide._Short;
                var position = positionList.Find(item => item.Symbol == transaction.Symbol &&
                    item.PosSide == posSide && item.HedgeFlag == transaction.HedgeFlag);
                if (position == null)
                {
                    return false;
                }
                // The fingerprint is recorded only after a matching position is found, so a trade
                // with no matching position can still be applied later.
                string fingerprint = GetTransactionFingerprint(transaction);
                if (!ignoreFingerprint && !TryApplyOrderFingerprint(brokerAccount, fingerprint))
                {
                    return false;
                }
                // Example: a position of 5 with a trade of 8 gives an applied volume of 5, leaving
                // Position 0 and reducing Frozen by 5, floored at 0.
                var appliedVolume = Math.Min(transaction.Volume, Math.Max(0, position.Position));
                if (appliedVolume <= 0)
                    return false;
                position.Position = Math.Max(0, position.Position - appliedVolume);
                position.Frozen = Math.Max(0, position.Frozen - appliedVolume);
                // Only this offset reduces today's quantity; other closing offsets leave
                // TodayPositon as it is, apart from the clamp below.
                if (transaction.Offset == Offset._ZuoPin)
                {
                    position.TodayPositon = Math.Max(0, position.TodayPositon - appliedVolume);
                }
                //防止持仓数量为正数，今仓可平仓数量为负数，导致双击平仓报单拒绝
                if (position.TodayPositon > position.Position)
                {
                    // Example: Position 3 and TodayPositon 5 become 3 and 3, and
                    // TodayEnablePosition is then capped at 3.
                    position.TodayPositon = position.Position;
                }
                if (position.TodayEnablePosition > position.TodayPositon)
                {
                    position.TodayEnablePosition = position.TodayPositon;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns true when the trade has not been seen before for the account, recording it as a
        /// side effect; the caller holds _LockObj.
        /// </summary>
        private bool TryApplyOrderFingerprint(BrokerAccount brokerAccount, string fingerprint)
        {
            // A blank fingerprint cannot be deduplicated, so such a trade is always allowed.
            if (string.IsNullOrWhiteSpace(fingerprint))
                return true;
            if (!AccountLastTransactionMarkers.TryGetValue(brokerAccount, out var fingerprints))
            {
                fingerprints = new HashSet<string>(StringComparer.Ordinal);
                AccountLastTransactionMarkers[brokerAccount] = fingerprints;
            }
            // HashSet.Add returns false for a fingerprint already present, which marks a
            // duplicate.
            return fingerprints.Add(fingerprint);
        }

        /// <summary>
        /// Uses the execution id when present; otherwise builds a composite from order id, symbol,
        /// side, offset, volume, price and execution time.
        /// </summary>
        private static string GetTransactionFingerprint(TransactionInfo transaction)
        {
            if (!string.IsNullOrWhiteSpace(transaction.ExecutionID))
                return transaction.ExecutionID;
            // The round-trip "O" format keeps the full time precision, so two fills that differ
            // only in time give different fingerprints.
            return $"{transaction.OrderID}|{transaction.Symbol}|{transaction.OrderSide}|{transaction.Offset}|{transaction.Volume}|{transaction.Price}|{transaction.ExecutionTime:O}";
        }
        /// <summary>
        /// Tracks accepted combination orders with their quantity, so that later fills of those
        /// orders trigger combination queries in TradeAdapter_OnTransactionChanged.
        /// </summary>
        private void TradeAdapter_OnOrderChanged(BrokerAccount brokerAccount, OrderInfo orderInfo)
        {
            if (orderInfo.ProductClass != ProductClass.Combination)
                return;

            //如果报单成功，则保存进字典
            if (orderInfo.Status == OrderStatus.Accepted)
            {
                if (!AccountRequestArbitrageCache.TryGetValue(brokerAccount, out var orders))
                {
                    // The account's first accepted combination order creates its map and stores
                    // the full order quantity.
                    AccountRequestArbitrageCache[brokerAccount] = new Dictionary<string, int>();
                    AccountRequestArbitrageCache[brokerAccount][orderInfo.OrderID] = orderInfo.Quantity;
                    return;
                }
                // A repeated Accepted callback for a known order does not reset the remaining
                // quantity already reduced by fills.
                if (!orders.ContainsKey(orderInfo.OrderID))
                {
                    orders[orderInfo.OrderID] = orderInfo.Quantity;
                    return;
                }
            }
            else if (orderInfo.Status == OrderStatus.Canceled &&
                AccountRequestArbitrageCache.TryGetValue(brokerAccount, out var before) &&
                before.ContainsKey(orderInfo.OrderID))//如果是撤单，且在字典中找到，则进行移除
            {
                // A cancelled order stops being tracked, so later trades with that id take the
                // single-leg path.
                before.Remove(orderInfo.OrderID);
            }
        }

        /// <summary>
        /// Reacts to order changes from the order center for orders whose offset is neither open
        /// nor close. UFX counters re-query from the broker; other counters adjust Frozen and the
        /// enabled quantity locally when an order is accepted or cancelled.
        /// </summary>
        private void TradeAdapter_OnEffectOrderChanged(BrokerAccount brokerAccount, OrderInfo orderInfo)
        {
            if (orderInfo.Offset != Offset._Open && orderInfo.Offset != Offset._Close)
            {
                // Assumes the registered caller for this account is a TradeCaller.
                var caller = TradeCallerManager.Instance.Get(brokerAccount) as TradeCaller;

                if (caller.CounterType == CounterType.UFX)
                {
                    // Combination orders trigger a combination query; other orders trigger an
                    // ordinary one. Neither is awaited.
                    Request(brokerAccount, "OnEffectOrderChanged UFX", false, orderInfo.ProductClass == ProductClass.Combination);
                }
                else if (orderInfo.Status == OrderStatus.Accepted ||
                         orderInfo.Status == OrderStatus.Canceled)
                {
                    if (TryFreezeOrderMargin(brokerAccount, orderInfo))
                    {
                        // Subscribers are notified only if some stored position was actually
                        // adjusted.
                        PositionUpdatedNotify?.Invoke(brokerAccount, Get(brokerAccount));
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes greeks for stored option positions named in the update, using each option's
        /// underlying quote, and reports the recomputed positions.
        /// </summary>
        private void OnReadyDataed(Dictionary<Code_F, Dictionary<string, double>> obj)
        {
            List<PositionInfo> infos = new List<PositionInfo>();
            lock (_LockObj)
            {
                foreach (var accountPosition in m_CombPositionDic.Values)
                {
                    foreach (var position in accountPosition)
                    {
                        var code_F = new Code_F(position.Symbol, position.Exchange);
                        // Only the Option class is handled here; stock options are skipped.
                        if (code_F.ProductClass != ProductClass.Option)
                            continue;
                        if (!obj.TryGetValue(code_F, out _))
                            continue;
                        // Dollar greeks need the underlying's price, so an option is skipped while
                        // its underlying has no quote.
                        if (!_QuoteService.GetQuoteInfo(code_F.TargetContract.InstrumentId, code_F.TargetContract.Exchange, out var targetQuote))
                            continue;
                        if (UpdateOptionProfitByQuote(code_F, position, targetQuote))
                            infos.Add(position);
                    }
                }
            }

            // Raised outside the lock, with the live stored objects.
            PositionDollarGreekUpdated?.Invoke(infos);
        }

        /// <summary>
        /// Ordinary-position query without assets; the result is discarded.
        /// </summary>
        public async Task Request(BrokerAccount account, string source)
        {
            _ = await Request(account, source, false, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Query without assets that can target combination positions; the result is discarded.
        /// </summary>
        public async Task Request(BrokerAccount account, string source, bool requestArbitrage)
        {
            _ = await Request(account, source, false, requestArbitrage).ConfigureAwait(false);
        }

        /// <summary>
        /// Main query path. After CheckRequest passes, it fetches positions from the caller. On
        /// error it hands off to Dispatch_FlowLimit; on success it merges the data, subscribes
        /// quotes, optionally refreshes assets and notifies. The returned data is the fetched list,
        /// not the merged store.
        /// </summary>
        public async Task<ResultInfo<List<PositionInfo>>> Request(BrokerAccount account, string source, bool requestAsset, bool requestArbitrage, bool init = false)
        {
            // bool.ToString yields "True" or "False", so ordinary and combination queries give
            // CheckRequest different identifiers for the same account.
            string newLocal = account.GetUniqueAccountID() + requestArbitrage.ToString();
            // An account's first combination query is treated as an init query.
            if (requestArbitrage && !HasRequestDic.TryGetValue(account, out _))//持仓以外的套利查询首次查询按初始化处理
            {
                init = true;
            }

            if (!CheckRequest(account, source, init, out var caller, newLocal))
                return new ResultInfo<List<PositionInfo>>(-1, "checkrequest failed", null);

            LogHelper.Trade.LogInfo($"{account.AccountID} Request Position from {source ?? ""} needArbitrage {requestArbitrage}");
            ResultInfo<List<PositionInfo>> ret = await caller.GetPositionInfo(true, requestArbitrage);
            if (ret.IsError)
            {
                // Failed queries leave the stored positions untouched.
                Dispatch_FlowLimit(account, requestArbitrage, ret);
                return ret;
            }
            if (requestArbitrage)
                HasRequestDic[account] = true;
            var accountPositionInfos = CombPositionBackup(account, source, requestArbitrage, ret);

            // Awaited before notifying, so quotes and greeks are subscribed for every contract in
            // the fetched list.
            await SubscribePositionQuote(account, accountPositionInfos);
            if (requestAsset)
            {
                // The asset query is started and not awaited.
                DataCenterManger.AssestCenter.Request(account, "RequestPosition", false);
            }

            try
            {
                // A failing subscriber is logged so it cannot turn an otherwise successful query
                // into a failure.
                PositionUpdatedNotify?.Invoke(account, Get(account));
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError(account.AccountID + "PositionUpdatedNotify Error:" + ex);
            }
            return new ResultInfo<List<PositionInfo>>(0, "ok", accountPositionInfos);
        }

        /// <summary>
        /// 查询失败时记录日志，流控类错误延时后重新查询
        /// </summary>
        private void Dispatch_FlowLimit(BrokerAccount account, bool requestArbitrage, ResultInfo<List<PositionInfo>> ret)
        {
            LogHelper.Trade.LogError($"{account.AccountID} Request Position ErrorNo: {ret.ErrorNo} ErrorMsg: {ret.ErrorMsg}");
            // Only error numbers -2 and -3 are retried; other errors are just logged.
            if (ret.ErrorNo == -2 || ret.ErrorNo == -3)
            {
                // Not awaited; if the retry fails the same way, it schedules another retry, so the
                // loop continues while the error persists.
                _ = RetryRequestAfterFlowLimitAsync(account, requestArbitrage);
            }
        }

        private async Task RetryRequestAfterFlowLimitAsync(BrokerAccount account, bool requestArbitrage)
        {
            try
            {
                // Waits three seconds before retrying, and the retry does not request assets.
                await Task.Delay(3000).ConfigureAwait(false);
                _ = await Request(account, "FlowLimit Retry Position", false, requestArbitrage).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "PositionDataCenter.RetryRequestAfterFlowLimitAsync", "");
            }
        }

        /// <summary>
        /// Merges fetched positions into the account's stored list and returns the fetched list
        /// after pricing it from current quotes.
        /// </summary>
        private List<PositionInfo> CombPositionBackup(BrokerAccount account, string source, bool requestArbitrage, ResultInfo<List<PositionInfo>> ret)
        {
            // Null data counts as an empty result, so a successful query returning no data clears
            // the stored positions of that class.
            List<PositionInfo> reqPosition = (ret.Data ?? new List<PositionInfo>()).OrderBy(a => a.Symbol)
                .ToList();
            // Each fetched position is tagged with the account the query ran for.
            reqPosition.ForEach(a => a.BrokerAccount = account);
            LogRequstArbitrage(reqPosition, account, source ?? "", requestArbitrage);

            lock (_LockObj)
            {
                if (m_CombPositionDic.TryGetValue(account, out var positionLst))
                {
                    if (requestArbitrage)
                        CalculateUnfinishedOrder(account, reqPosition);

                    // A combination query swaps only combination positions; an ordinary query
                    // swaps everything else. Fetched positions of the other class are not stored.
                    positionLst.RemoveAll(a => requestArbitrage ? a.ProductClass == ProductClass.Combination : a.ProductClass != ProductClass.Combination);
                    positionLst.AddRange(reqPosition.FindAll(a => requestArbitrage ? a.ProductClass == ProductClass.Combination : a.ProductClass != ProductClass.Combination));
                }
                else
                {
                    // On the account's first result the whole fetched list, of both classes,
                    // becomes the stored list itself, so the returned list is that same instance.
                    m_CombPositionDic.TryAdd(account, reqPosition);
                }

                // Pricing runs under the lock because the fetched objects may already be in the
                // store.
                UpdateProfitByQuote(reqPosition, account);
                return reqPosition;
            }
        }

        /// <summary>
        /// Same merge as CombPositionBackup.
        /// </summary>
        private List<PositionDetail> PositionDetailBackup(BrokerAccount account, bool needArbitrage, ResultInfo<List<PositionDetail>> ret)
        {
            // Follows CombPositionBackup's merge on the detail store, but with no log line and no
            // recomputation of unfinished orders.
            List<PositionDetail> reqDetails = (ret.Data ?? new List<PositionDetail>()).OrderBy(a => a.Symbol)
                .ToList();
            reqDetails.ForEach(a => a.BrokerAccount = account);

            lock (_LockObj)
            {
                if (PositionDetailsDic.TryGetValue(account, out var detailLst))
                {
                    detailLst.RemoveAll(a => needArbitrage ? a.ProductClass == ProductClass.Combination : a.ProductClass != ProductClass.Combination);
                    detailLst.AddRange(reqDetails.FindAll(a => needArbitrage ? a.ProductClass == ProductClass.Combination : a.ProductClass != ProductClass.Combination));
                }
                else
                {
                    PositionDetailsDic.TryAdd(account, reqDetails);
                }

                UpdateProfitByQuote(reqDetails, account);
                return reqDetails;
            }
        }

        /// <summary>
        /// Subscribes quotes for every held contract and for the underlyings of option positions,
        /// loads expiry days for options and subscribes their greeks.
        /// </summary>
        private async Task SubscribePositionQuote(BrokerAccount account, List<PositionInfo> positions)
        {
            if (positions.Exists(a => a.ProductClass == ProductClass.Option && a.Exchange == Exchange_F.CFFEX))
            {
                // CFFEX option positions first wait for the option kind list to load before the
                // Code_F objects below are built.
                await OptionKindClass.Getinstance().GetOptionKindList().ConfigureAwait(false);
            }

            List<Code_F> codes = new List<Code_F>();
            List<Code_F> targetCodes = new List<Code_F>();
            List<Code_F> optionCodes = new List<Code_F>();
            foreach (var position in positions)
            {
                Code_F code_F = new Code_F(position.Symbol, position.Exchange);
                codes.Add(code_F);
                // Both Option and StockOption count as options here, unlike the greek handlers,
                // which handle only Option.
                if (code_F.ProductClass == ProductClass.Option || code_F.ProductClass == ProductClass.StockOption)
                {
                    optionCodes.Add(code_F);
                    // Underlyings reported as bad are not subscribed, but the option itself is
                    // still subscribed.
                    if (!code_F.TargetContract.IsBad)
                        targetCodes.Add(code_F.TargetContract);
                }
            }
            // The same callback is registered for held contracts and for underlyings, so either
            // kind of quote refreshes positions.
            _QuoteService.QuoteRequestSub(_QuoteInstanceID, codes, OnReadyDataed);
            _QuoteService.QuoteRequestSub(_QuoteInstanceID, targetCodes, OnReadyDataed);
            await QuerySupport.GetOptionExpireDay(optionCodes);
            OptionGreekManager.SubGreek(account, optionCodes);
        }

        public async Task UpdatePositionDetails(BrokerAccount account)
        {
            // 获取持仓细分信息

            var positionsRet = await (TradeCallerManager.Instance.Get(account) as TradeCaller).GetPositionDetail(true);
            if (positionsRet.IsError)
            {
                LogHelper.Trade.LogError(account.AccountID + " UpdatePositionDetails Error:" + positionsRet.ErrorMsg);
                return;
            }
            // The merge swaps only the non-combination details of the account.
            PositionDetailBackup(account, false, positionsRet);

            PositionDetailUpdatedNotify?.Invoke(account, GetPositionDetail(account));
        }

        /// <summary>
        /// 需要存储当刷新行情时，可以刷新持仓显示
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="quote"></param>
        private void OnReadyDataed(string symbol, QuoteInfo quote)
        {
            // Empty symbols and missing quotes are ignored.
            if (string.IsNullOrEmpty(symbol) || quote == null)
                return;
            UpdateProfitByQuote(symbol, quote);
        }

        /// <summary>
        /// Applies one quote to every account: reprices matching positions, reports them, then
        /// passes each affected account's positions to the asset center.
        /// </summary>
        private void UpdateProfitByQuote(string symbol, QuoteInfo quote)
        {
            // The exchange is unknown here, so NON is used only to look up the variety code.
            Code_F code_F = new Code_F(symbol, Exchange_F.NON);
            VarietyInfo varietyInfo = VarietyManager.VarietyInfos.TryGetValue(code_F.GetVarietyCode(), out var variety) ? variety : null;
            List<PositionInfo> updatePositions = new List<PositionInfo>();
            OnReadyDataed(symbol, quote, varietyInfo, ref updatePositions);
            // Raised even when nothing changed, with the live objects.
            PositionProfitUpdated?.Invoke(symbol, updatePositions);

            Dictionary<BrokerAccount, List<PositionInfo>> quoteAffectPositions = new Dictionary<BrokerAccount, List<PositionInfo>>();
            // m_CombPositionDic lists are searched and copied under _LockObj.
            lock (_LockObj)
            {
                foreach (var item in m_CombPositionDic)
                {
                    var temp = item.Value.Find(p => p.Symbol == symbol)?.Symbol;
                    if (temp != null)
                    {
                        // A shallow copy of the account's list is taken so the asset update can
                        // run outside the lock.
                        quoteAffectPositions.Add(item.Key, item.Value.ToList());
                    }
                }
            }

            foreach (var item in quoteAffectPositions)
            {
                DataCenterManger.AssestCenter.UpdateAssetInfo(item.Key, item.Value);
            }
        }
        /// <summary>
        /// Reprices every stored detail of the given symbol in all accounts and appends the ones
        /// that changed to the caller's list.
        /// </summary>
        public void UpdateDetailProfitByQuote(string symbol, QuoteInfo quote, VarietyInfo varietyInfo, ref List<PositionDetail> updatePositions)
        {
            lock (_LockObj)
            {
                foreach (var item in PositionDetailsDic.Values)
                {
                    foreach (var position in item)
                    {
                        if (position.Symbol != symbol)
                            continue;
                        if (UpdateProfitDetailByQuote(position, quote, varietyInfo, position.BrokerAccount))
                        {
                            updatePositions.Add(position);
                        }
                    }
                }
            }
        }
        //需要存储当刷新行情时，可以刷新持仓显示
        private void OnReadyDataed(string symbol, QuoteInfo quote, VarietyInfo varietyInfo, ref List<PositionInfo> updatePositions)
        {
            // An option whose underlying matches the symbol gets its greeks recomputed; any other
            // position gets profit only when its own symbol matches.
            lock (_LockObj)
            {
                foreach (var item in m_CombPositionDic.Values)
                {
                    foreach (var position in item)
                    {
                        Code_F contract = new Code_F(position.Symbol, position.Exchange);
                        if (contract.ProductClass == ProductClass.Option && contract.TargetContract.InstrumentId == symbol)
                        {
                            if (UpdateOptionProfitByQuote(contract, position, quote))
                            {
                                updatePositions.Add(position);
                            }
                        }
                        else if (position.Symbol != symbol)
                            continue;
                        else
                        {
                            if (UpdateProfitByQuote(position, quote, varietyInfo, position.BrokerAccount))
                            {
                                updatePositions.Add(position);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prices a freshly fetched list from cached quotes; the caller holds _LockObj. Positions
        /// whose own contract has no quote are skipped completely, including their greeks.
        /// </summary>
        private void UpdateProfitByQuote(List<PositionInfo> reqPosition, BrokerAccount account)
        {
            foreach (PositionInfo item in reqPosition)
            {
                if (!_QuoteService.GetQuoteInfo(item.Symbol, item.Exchange, out QuoteInfo quote))
                {
                    continue;
                }

                Code_F code_F = new Code_F(item.Symbol, item.Exchange);
                VarietyInfo varietyInfo = VarietyManager.VarietyInfos.TryGetValue(code_F.GetVarietyCode(), out var variety) ? variety : null;

                UpdateProfitByQuote(item, quote, varietyInfo, account);
                // Options also get greeks from the underlying's quote when one is cached.
                if (code_F.ProductClass == ProductClass.Option && _QuoteService.GetQuoteInfo(code_F.TargetContract.InstrumentId, code_F.TargetContract.Exchange, out var targetQuote))
                {
                    UpdateOptionProfitByQuote(code_F, item, targetQuote);
                }
            }
        }

        /// <summary>
        /// Same as the PositionInfo version for details, without greeks.
        /// </summary>
        private void UpdateProfitByQuote(List<PositionDetail> reqPosition, BrokerAccount account)
        {
            foreach (PositionDetail item in reqPosition)
            {
                if (!_QuoteService.GetQuoteInfo(item.Symbol, item.Exchange, out QuoteInfo quote))
                {
                    continue;
                }

                Code_F code_F = new Code_F(item.Symbol, item.Exchange);
                VarietyInfo varietyInfo = VarietyManager.VarietyInfos.TryGetValue(code_F.GetVarietyCode(), out var variety) ? variety : null;

                UpdateProfitDetailByQuote(item, quote, varietyInfo, account);
            }
        }
        /// <summary>
        /// Sets a detail's fund ratio, profit, market value and profit ratio from a quote. A
        /// missing variety leaves everything untouched, while a missing quote still updates the
        /// fund ratio.
        /// </summary>
        public bool UpdateProfitDetailByQuote(PositionDetail position, QuoteInfo quote, VarietyInfo variety, BrokerAccount account)
        {
            if (variety == null)
                return false;
            var asset = DataCenterManger.AssestCenter.Get(account);
            var fundRatio = position.Margin.Divide(asset.CurrentBalance);
            position.PositionInfoEx.FundRatio = fundRatio;
            if (quote == null)
                return false;
            // A NaN or zero last price falls back to the previous close.
            double price = double.IsNaN(quote.LastPrice) || quote.LastPrice == 0 ? quote.PreClosePx : quote.LastPrice;
            if (double.IsNaN(price) || (price == 0 && position.ProductClass != ProductClass.Combination))
                return false;

            // Example: long 2 at open price 100, price 105, multiplier 10 gives a difference of 5
            // and profit 100; for a short the sign flips to -5 and -100. An open price of zero
            // yields zero profit.
            double priceDiff = position.OpenPrice == 0 ? 0 : (price - position.OpenPrice);
            var floatProfit = position.OpenPrice == 0 ? 0 : (price - position.OpenPrice) * position.Volume * VarietyManager.GetTradeCoefficient(new Code_F(position.Symbol, position.Exchange));
            // For details, dropIncome uses the same formula as floatProfit.
            var dropIncome = position.OpenPrice == 0 ? 0 : (price - position.OpenPrice) * position.Volume * VarietyManager.GetTradeCoefficient(new Code_F(position.Symbol, position.Exchange));

            if (position.PosSide == PosSide._Short)
            {
                priceDiff *= -1;
                floatProfit *= -1;
                dropIncome *= -1;
            }
            var profitRatio = floatProfit.Divide(position.Margin);
            // Outside trading hours the settlement price is used, then the last price, then the
            // previous settlement; during trading hours the raw last price is used.
            double afterPrice = UseSettlementPx(variety) ? !double.IsNaN(quote.SettlementPx) && quote.SettlementPx != 0 ? quote.SettlementPx : double.IsNaN(quote.LastPrice) || quote.LastPrice == 0 ? quote.PreSettlementPx : quote.LastPrice : quote.LastPrice;

            var value = afterPrice * position.Volume * VarietyManager.GetTradeCoefficient(new Code_F(position.Symbol, position.Exchange));
            // Short option holdings get a negative market value.
            if (position.ProductClass == ProductClass.Option && position.PosSide == PosSide._Short)
            {
                value *= -1;
            }

            position.DropIncome = dropIncome;
            position.DropIncomeFloat = floatProfit;
            position.MarketValue = value;

            position.PositionInfoEx.ProfitUnit = priceDiff;

            position.PositionInfoEx.ProfitRatio = profitRatio;
            return true;
        }
        /// <summary>
        /// Updates fund ratio, profit figures and market value of one position from a quote.
        /// Combination and history-arbitrage positions are handed to their own calculators before
        /// any price checks.
        /// </summary>
        private bool UpdateProfitByQuote(PositionInfo item, QuoteInfo quote, VarietyInfo varietyInfo, BrokerAccount account)
        {
            var asset = DataCenterManger.AssestCenter.Get(account);
            // The fund ratio is set before the quote check, so it is refreshed even when no quote
            // is available.
            var fundRatio = item.Margin.Divide(asset.CurrentBalance);
            item.PositionInfoEx.FundRatio = fundRatio;
            if (quote == null)
                return false;
            if (item.ProductClass == ProductClass.Combination)
            {
                return UpdateCombProfitByQuote(item, quote, varietyInfo);
            }

            if (item.ProductClass == ProductClass.HistoryArbitrage)
            {
                return UpdateHistoryArbiProfitByQuote(item, quote, asset);
            }

            double lastPrice = GetLastPriceFromQuote(quote);
            // Combination positions have already returned above, so here any zero or NaN price
            // stops the update.
            if (double.IsNaN(lastPrice) || (lastPrice == 0 && item.ProductClass != ProductClass.Combination))
                return false;
            double afterPrice = GetValuationPriceFromQuote(quote, varietyInfo);
            if (double.IsNaN(afterPrice) || (afterPrice == 0 && item.ProductClass != ProductClass.Combination))
                return false;

            if (varietyInfo == null)
                return false;
            // Results are rounded to the number of decimals MathHelper.GetFormat derives from the
            // variety's price step.
            int priceFormat = MathHelper.GetFormat(varietyInfo.PriceStep);
            double priceDiff = Math.Round(item.OpenAvgPrice == 0 ? 0 : (lastPrice - item.OpenAvgPrice), priceFormat);
            // Example: long, open average 3500, hold average 3510, price 3520, Position 3,
            // TasPosition 1, multiplier 10: difference 20, float profit 20×2×10 = 400, and with a
            // valuation price of 3520 drop income is 10×2×10 = 200.
            var floatProfit = Math.Round(item.OpenAvgPrice == 0 ? 0 :
                (lastPrice - item.OpenAvgPrice) * (item.Position - item.TasPosition) * VarietyManager.GetTradeCoefficient(new Code_F(item.Symbol, item.Exchange)),
                priceFormat);
            var dropIncome = Math.Round(item.HoldAvgPrice == 0 ? 0 : (afterPrice - item.HoldAvgPrice) * (item.Position - item.TasPosition) * VarietyManager.GetTradeCoefficient(new Code_F(item.Symbol, item.Exchange))
                , priceFormat);

            if (item.PosSide == PosSide._Short)
            {
                priceDiff *= -1;
                floatProfit *= -1;
                dropIncome *= -1;
            }
            var profitRatio = floatProfit.Divide(item.Margin);
            // Market value uses the full Position including TAS quantity; in the example above it
            // is 3520×3×10 = 105600.
            var value = afterPrice * item.Position * VarietyManager.GetTradeCoefficient(new Code_F(item.Symbol, item.Exchange));
            if (item.ProductClass == ProductClass.Option || item.ProductClass == ProductClass.StockOption)
            {
                if (item.PosSide == PosSide._Short)
                {
                    value *= -1;
                }
            }
            item.DropIncome = dropIncome;
            item.DropIncomeFloat = floatProfit;
            item.MarketValue = value;

            item.PositionInfoEx.ProfitUnit = priceDiff;

            item.PositionInfoEx.ProfitRatio = profitRatio;
            return true;
        }
        /// <summary>
        /// Returns NaN for a missing quote; a NaN or zero last price falls back to the previous
        /// close.
        /// </summary>
        private static double GetLastPriceFromQuote(QuoteInfo quote)
        {
            if (quote == null)
            {
                return double.NaN;
            }
            return double.IsNaN(quote.LastPrice) || quote.LastPrice == 0 ? quote.PreClosePx : quote.LastPrice;
        }

        /// <summary>
        /// Outside trading hours it picks settlement, then last, then previous settlement, skipping
        /// NaN or zero values; during trading hours it uses GetLastPriceFromQuote.
        /// </summary>
        private static double GetValuationPriceFromQuote(QuoteInfo quote, VarietyInfo variety)
        {
            if (quote == null)
            {
                return double.NaN;
            }
            if (UseSettlementPx(variety))
            {
                return double.IsNaN(quote.SettlementPx) || quote.SettlementPx == 0
                    ? double.IsNaN(quote.LastPrice) || quote.LastPrice == 0 ? quote.PreSettlementPx : quote.LastPrice
                    : quote.SettlementPx;
            }
            return GetLastPriceFromQuote(quote);
        }

        /// <summary>
        /// Computes float profit of a two-leg combination and sets only DropIncomeFloat. It fails
        /// if the leg codes or either leg's variety cannot be resolved.
        /// </summary>
        private bool UpdateCombProfitByQuote(PositionInfo item, QuoteInfo quote, VarietyInfo varietyInfo)
        {
            if (!new Code_F(item.Symbol, item.Exchange).TryGetLegCodes(out Code_F firstCode, out Code_F secondCode))
            {
                return false;
            }
            if (!VarietyManager.VarietyInfos.TryGetValue(firstCode.GetVarietyCode(), out VarietyInfo firstVariety) ||
                !VarietyManager.VarietyInfos.TryGetValue(secondCode.GetVarietyCode(), out VarietyInfo secondVariety))
            {
                return false;
            }
            double floatProfit = 0;
            //构成组合的两个合约乘积单位及报价单位相等
            if ((firstVariety.TradeUnit * firstVariety.BidUnit) == (secondVariety.TradeUnit * secondVariety.BidUnit))
            {
                // When both legs share the same unit product, the combination's own quote is
                // priced against the opening spread with the first leg's units. Example: long 2,
                // spread opened at 50, now 58, units 10 gives 160.
                floatProfit += GetCombProfit(item.PosSide, item.Position, item.PosArbiInfo.PriceDiff, quote, firstVariety);
            }
            else
            {
                // Otherwise each leg is priced from its own quote and average price; a leg without
                // a quote is logged and adds nothing.
                if (_QuoteService.GetQuoteInfo(firstCode.InstrumentId, firstCode.Exchange, out QuoteInfo firstQuote))
                {
                    floatProfit += GetCombProfit(item.PosSide, item.Position, item.PosArbiInfo.FirstLegAvgPrice, firstQuote, firstVariety);
                }
                else
                {
                    LogHelper.Trade.LogError("GetQuoteInfo not exist: " + firstCode.InstrumentId);
                }
                if (_QuoteService.GetQuoteInfo(secondCode.InstrumentId, secondCode.Exchange, out QuoteInfo secondQuote))
                {
                    // The second leg is held on the side opposite to the combination.
                    floatProfit += GetCombProfit(item.PosSide == PosSide._Long ? PosSide._Short : PosSide._Long, item.Position, item.PosArbiInfo.SecondLegAvgPrice, secondQuote, secondVariety);
                }
                else
                {
                    LogHelper.Trade.LogError("GetQuoteInfo not exist: " + secondCode.InstrumentId);
                }
            }
            item.DropIncomeFloat = floatProfit;
            return true;
        }

        /// <summary>
        /// Prices a history-arbitrage position with no contract multiplier. Unlike the other
        /// calculators, only NaN falls back to the previous close, so a zero price is accepted.
        /// </summary>
        private static bool UpdateHistoryArbiProfitByQuote(PositionInfo item, QuoteInfo quote, AssetInfo asset)
        {
            var price = quote.LastPrice;
            if (double.IsNaN(price))
            {
                price = quote.PreClosePx;
                if (double.IsNaN(price))
                    return false;
            }

            // Example: long 100 at 10.0 with price 10.5 gives 50, a profit ratio of 0.05 and a
            // market value of 1050.
            double floatProfit = (price - item.OpenAvgPrice) * item.Position;
            if (item.PosSide == PosSide._Short)
            {
                floatProfit *= -1;
            }
            item.PositionInfoEx.ProfitRatio = (price - item.OpenAvgPrice).Divide(item.OpenAvgPrice);
            item.DropIncomeFloat = Math.Round(floatProfit, 3);
            item.MarketValue = price * item.Position;
            item.PositionInfoEx.LastPrice = quote.LastPrice.ToDecimal();
            // Today's profit is measured against the previous close and is not sign-flipped for
            // short positions.
            item.PositionInfoEx.TodayProfit = Math.Round((price - quote.PreClosePx) * item.Position, 3).ToDecimal();
            item.PositionInfoEx.PositionRatio = item.MarketValue / asset.CurrentBalance;
            return true;
        }

        /// <summary>
        /// Profit of one leg or spread: price minus open price, times quantity and the variety's
        /// units, negated for short. A NaN price or open price yields 0.
        /// </summary>
        private static double GetCombProfit(PosSide posSide, int position, double openPrice, QuoteInfo quote, VarietyInfo variety)
        {
            var price = !double.IsNaN(quote.LastPrice) ? quote.LastPrice : quote.PreClosePx;
            if (double.IsNaN(price) || double.IsNaN(openPrice))
                return 0;

            // Example: short 3, open 200, price 190, units 5: (190−200)×3×5 = −150, negated to
            // 150.
            double floatProfit = (price - openPrice) * position * variety.TradeUnit * variety.BidUnit;
            if (posSide == PosSide._Short)
            {
                floatProfit *= -1;
            }
            return floatProfit;
        }
        /// <summary>
        /// Fills per-position and dollar greeks from the greek cache; quote is the underlying's
        /// quote. Short positions get every figure negated.
        /// </summary>
        private bool UpdateOptionProfitByQuote(Code_F contract, PositionInfo item, QuoteInfo quote)
        {
            if (!VarietyManager.VarietyInfos.TryGetValue(contract.GetVarietyCode(), out var varietyInfo))
                return false;

            if (!OptionGreekManager.TryGetOptionGreekValue(contract, out var greek))
                return false;

            // Raw greeks are scaled by position size only.
            var vega = greek["Vega"] * item.Position;
            var theta = greek["Theta"] * item.Position;
            var rho = greek["Rho"] * item.Position;

            var delta = greek["Delta"] * item.Position;
            var gamma = greek["Gamma"] * item.Position;
            item.OptionInfo.Vega = item.PosSide == PosSide._Long ? vega : vega * -1;
            item.OptionInfo.Theta = item.PosSide == PosSide._Long ? theta : theta * -1;
            item.OptionInfo.Rho = item.PosSide == PosSide._Long ? rho : rho * -1;
            item.OptionInfo.Delta = item.PosSide == PosSide._Long ? delta : delta * -1;
            item.OptionInfo.Gamma = item.PosSide == PosSide._Long ? gamma : gamma * -1;

            // Vega, theta and rho in money terms also multiply by the variety's units.
            var dvega = greek["Vega"] * item.Position * varietyInfo.TradeUnit * varietyInfo.BidUnit;
            var dtheta = greek["Theta"] * item.Position * varietyInfo.TradeUnit * varietyInfo.BidUnit;
            var drho = greek["Rho"] * item.Position * varietyInfo.TradeUnit * varietyInfo.BidUnit;
            item.OptionInfo.DollarVega = item.PosSide == PosSide._Long ? dvega : dvega * -1;
            item.OptionInfo.DollarTheta = item.PosSide == PosSide._Long ? dtheta : dtheta * -1;
            item.OptionInfo.DollarRho = item.PosSide == PosSide._Long ? drho : drho * -1;

            // If the underlying price is NaN, the greeks set above stay updated, but dollar delta
            // and gamma do not, and the method returns false.
            var tpx = !double.IsNaN(quote.LastPrice) ? quote.LastPrice : quote.PreClosePx;
            if (double.IsNaN(tpx))
                return false;

            // Example: delta 0.5, price 4000, 2 lots, units 10 gives dollar delta 40000; gamma
            // 0.001 gives 0.001×4000²×2×10/100 = 3200.
            var ddelta = greek["Delta"] * tpx * item.Position * varietyInfo.TradeUnit * varietyInfo.BidUnit;
            var dgamma = greek["Gamma"] * tpx * tpx * item.Position * varietyInfo.TradeUnit * varietyInfo.BidUnit / 100;

            item.OptionInfo.DollarDelta = item.PosSide == PosSide._Long ? ddelta : ddelta * -1;
            item.OptionInfo.DollarGamma = item.PosSide == PosSide._Long ? dgamma : dgamma * -1;
            return true;
        }

        /// <summary>
        /// True once the server time falls outside the variety's trading hours, allowing one hour
        /// after the day session ends.
        /// </summary>
        public static bool UseSettlementPx(VarietyInfo variety)
        {
            return IsOutOfTradingTime(variety, DateTimeService.ServerTime, 3600);
        }

        /// <summary>
        /// Decides from the variety's sessions whether a time is outside trading hours. Session
        /// starts are moved five minutes earlier and the day's end is extended by delaySeconds.
        /// Without a session list it returns false.
        /// </summary>
        private static bool IsOutOfTradingTime(VarietyInfo variety, DateTime time, int delaySeconds)
        {
            if (variety == null || variety.TradeTimeList == null || variety.TradeTimeList.Count == 0)
                return false;

            TimeSpan now = time.TimeOfDay;
            TimeSpan advance = new TimeSpan(0, -5, 0);
            TimeSpan delay = new TimeSpan(0, 0, delaySeconds);
            // Enumerable.First and Last throw if the list has no day session.
            TimeSpan dayStart = variety.TradeTimeList.First(a => !a.IsNight).StartTime.Add(advance);
            TimeSpan dayEnd = variety.TradeTimeList.Last(a => !a.IsNight).EndTime.Add(delay);
            // Example: day sessions 09:00–15:00 and night from 21:00, with a one-hour delay, give
            // a gap from 16:00 to 20:55. 18:00 is outside, 22:00 is not, and for night varieties
            // the early morning is never outside.
            if (variety.IsNightTrading)
            {
                TimeSpan nightStart = variety.TradeTimeList.First(a => a.IsNight).StartTime.Add(advance);
                if (now < nightStart && now > dayEnd)
                    return true;
            }
            else if (now > dayEnd || now < dayStart)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adjusts Frozen and the enabled quantity of the position an order closes and, for a
        /// combination order, of both legs as well. Returns true if any matching position was
        /// adjusted.
        /// </summary>
        private bool TryFreezeOrderMargin(BrokerAccount brokerAccount, OrderInfo orderInfo)
        {
            bool ret = false;
            lock (_LockObj)
            {
                // A sell order freezes a long position and a buy order freezes a short one.
                PosSide posSide = orderInfo.OrderSide == OrderSide._Sell ? PosSide._Long : PosSide._Short;
                if (!m_CombPositionDic.TryGetValue(brokerAccount, out var positionList))
                {
                    return ret;
                }
                ret |= DealOrderFrozenDeal(brokerAccount, orderInfo, positionList, orderInfo.Symbol, posSide, orderInfo.Offset, orderInfo.HedgeFlag);
                Code_F code_F = new Code_F(orderInfo.Symbol, orderInfo.Exchange);
                // A combination order also freezes its legs: the first leg on the same side, the
                // second on the opposite side.
                if (code_F.ProductClass == ProductClass.Combination)
                {
                    var symbol1 = code_F.GetLegSymbol(0);
                    ret |= DealOrderFrozenDeal(brokerAccount, orderInfo, positionList, symbol1, posSide, orderInfo.Offset, orderInfo.HedgeFlag);

                    //计算第二腿持仓冻结信息
                    var symbol2 = code_F.GetLegSymbol(1);
                    var posSide2 = posSide == PosSide._Long ? PosSide._Short : PosSide._Long;
                    // When the second-leg offset is not open, the second leg uses its own offset
                    // and hedge flag; when it is open, it uses the order's offset and hedge flag.
                    var useLegSecondOffset = orderInfo.LegSecondOffset != Offset._Open;
                    var secondOffset = useLegSecondOffset ? orderInfo.LegSecondOffset : orderInfo.Offset;
                    var secondHedgeFlag = useLegSecondOffset ? orderInfo.LegSecondHedgeFlag : orderInfo.HedgeFlag;
                    ret |= DealOrderFrozenDeal(brokerAccount, orderInfo, positionList, symbol2, posSide2, secondOffset, secondHedgeFlag);
                }
                return ret;
            }
        }

        /// <summary>
        /// Applies one order's acceptance or cancellation to a single position in the list.
        /// Acceptance freezes the full order quantity and lowers the enabled today quantity;
        /// cancellation undoes this using only the unfilled quantity. Returns false if no position
        /// matches.
        /// </summary>
        private bool DealOrderFrozenDeal(BrokerAccount brokerAccount, OrderInfo orderInfo, List<PositionInfo> positionList, string symbol, PosSide posSide, Offset offset, HedgeFlag hedgeFlag)
        {
            PositionInfo position = null;
            int index = positionList.FindIndex(item => item.Symbol == symbol && item.PosSide == posSide && item.HedgeFlag == hedgeFlag);

            Code_F code_F = new Code_F(symbol, orderInfo.Exchange);
            if (code_F.IsTAS())
            {
                // A TAS contract is matched against its underlying future's position by symbol and
                // side only, ignoring the hedge flag.
                index = positionList.FindIndex(item => item.Symbol == code_F.GetTASFutureSymbol() && item.PosSide == posSide);
            }

            if (index < 0)
                return false;
            position = positionList[index];

            // Only the unfilled part of the order is counted for the enabled-quantity change and
            // for release on cancel.
            var newQuantity = orderInfo.Quantity - orderInfo.Filled;

            var caller = TradeCallerManager.Instance.Get(brokerAccount) as TradeCaller;
            int needReduce;
            bool isMoNi = caller.IsSimulated();
            if (!isMoNi && (position.Exchange == Exchange_F.SHFE || position.Exchange == Exchange_F.SGE))
            {
                // On live SHFE or SGE accounts only this offset consumes today's quantity, by the
                // full unfilled amount.
                needReduce = offset == Offset._ZuoPin ? newQuantity : 0;
            }
            else
            {
                // Example: Position 10, TodayPositon 4, Frozen 2 leave 4 older lots; an order for
                // 6 goes 2 beyond them, so 2 must come from today's lots.
                var originRemianAbleCount = position.Position - position.TodayPositon - position.Frozen;
                originRemianAbleCount = originRemianAbleCount >= 0 ? originRemianAbleCount : 0;
                var leftCount = originRemianAbleCount - newQuantity;
                needReduce = leftCount <= 0 ? leftCount * -1 : 0;
            }

            if (orderInfo.Status == OrderStatus.Accepted)
            {
                // Frozen grows by the full order quantity, then both values are clamped to their
                // valid ranges.
                position.TodayEnablePosition -= needReduce;
                position.Frozen += orderInfo.Quantity;
                if (position.TodayEnablePosition < 0)
                    position.TodayEnablePosition = 0;
                if (position.Frozen > position.Position)
                    position.Frozen = position.Position;
            }
            else if (orderInfo.Status == OrderStatus.Canceled)
            {
                // The amount taken from today's quantity is given back, capped at TodayPositon,
                // and Frozen is released by the unfilled quantity, floored at 0.
                position.TodayEnablePosition += needReduce;
                position.Frozen -= newQuantity;
                if (position.TodayEnablePosition > position.TodayPositon)
                    position.TodayEnablePosition = position.TodayPositon;
                if (position.Frozen < 0)
                    position.Frozen = 0;
            }
            return true;
        }

        private void LogRequstArbitrage(List<PositionInfo> posInfos, BrokerAccount brokerAccount, string src, bool needArbitrage)
        {
            // Logs only the count and flag; the list contents and source are not written.
            LogHelper.Trade.LogInfo($"{brokerAccount.AccountID} position {posInfos.Count} needArbitrage {needArbitrage}");
        }
        /// <summary>
        /// A single-leg trade on the closing side of a stored combination's leg means the
        /// combination changed, so one combination query is issued for the account.
        /// </summary>
        private void RequestPositionArbitrage(BrokerAccount brokerAccount, TransactionInfo transaction)
        {
            try
            {
                if (!m_CombPositionDic.TryGetValue(brokerAccount, out var arbitrages))
                    return;

                //单腿成交与套利持仓的腿相关时，重新查询套利持仓
                var listSymbol = arbitrages.FindAll(a => a.ProductClass == ProductClass.Combination);
                foreach (var item in listSymbol)
                {
                    // A long combination is closed by selling the first leg and buying the second;
                    // a short one the other way round.
                    var posSide = item.PosSide == PosSide._Long ? OrderSide._Sell : OrderSide._Buy;
                    var posSide2 = item.PosSide == PosSide._Long ? OrderSide._Buy : OrderSide._Sell;
                    if (!new Code_F(item.Symbol, item.Exchange).TryGetLegCodes(out Code_F symbol1, out Code_F symbol2))
                    {
                        continue;
                    }
                    if (symbol1.InstrumentId == transaction.Symbol && transaction.OrderSide == posSide)
                    {
                        Request(brokerAccount, "SingleLeg OnOrderChanged", true);
                        // One query covers all combinations, so the search stops at the first
                        // match.
                        break;
                    }
                    else if (symbol2.InstrumentId == transaction.Symbol && transaction.OrderSide == posSide2)
                    {
                        Request(brokerAccount, "SingleLeg OnOrderChanged", true);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// On JWTrader and XTP counters, sets Frozen on fetched combination positions from the
        /// unfilled quantity of open combination orders that close them.
        /// </summary>
        private void CalculateUnfinishedOrder(BrokerAccount account, List<PositionInfo> infos)
        {
            //当委托顺序和成交顺序相反时，需计算组合单还未成交委托
            Counter counter = CompanyCollection.GetCounter(account);
            if (counter.CounterType != CounterType.JWTrader && counter.CounterType != CounterType.XTP)
                return;

            // Only live orders whose offset is neither open nor close are counted.
            var orders = DataCenterManger.OrderCenter.Get(account).FindAll(a => a.IsOpen() && a.Offset != Offset._Close && a.Offset != Offset._Open);
            if (!orders.Any(a => a.ProductClass == ProductClass.Combination))
                return;

            foreach (var position in infos)
            {
                if (position.ProductClass != ProductClass.Combination)
                    continue;
                var orderSide = position.PosSide == PosSide._Long ? OrderSide._Sell : OrderSide._Buy;
                var filteredOrders = orders.FindAll(a => a.Symbol == position.Symbol && a.OrderSide == orderSide);
                // Example: two sell orders on a long combination with 5−2 and 4−0 unfilled sum to
                // 7, so Frozen becomes 7, capped at Position.
                var ordCount = filteredOrders.Sum(a => a.Quantity - a.Filled);
                position.Frozen = Math.Min(ordCount, position.Position);
            }
        }

        /// <summary>
        /// Compares two position lists by symbol, exchange, side and quantity, ignoring order. Two
        /// null lists or two empty lists match; one null list does not.
        /// </summary>
        private bool PositionsMatch(List<PositionInfo> aList, List<PositionInfo> bList)
        {
            if (aList == null && bList == null)
            {
                return true;
            }
            if (aList == null || bList == null)
                return false;
            if (!aList.Any() && !bList.Any())
            {
                return true;
            }
            if (aList.Count() != bList.Count())
                return false;

            // Each entry needs only some equal entry in the other list, not a one-to-one pairing,
            // so lists of the same length with repeated entries can still match.
            foreach (var a in aList)
            {
                var item = a;
                Func<PositionInfo, bool> condition = (x) => x.Symbol == item.Symbol &&
                    x.Exchange == item.Exchange && x.PosSide == item.PosSide && x.Position == item.Position;
                var exist = bList.Where(condition).FirstOrDefault() != null;
                if (!exist)
                    return false;
            }
            return true;
        }
    }
}
