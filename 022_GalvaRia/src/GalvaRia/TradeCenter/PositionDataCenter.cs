/*
 * Keeps an in-memory cache of position summaries and per-position detail rows for each broker
 * account, refreshes it from the trading counter, and keeps profit, market value and option Greek
 * figures current as quotes arrive. Register hooks a trade caller's order, trade, exercise and
 * connect events and runs an initial query. Those events either adjust cached quantities in place
 * or start a fresh Request. Request replaces the ordinary or the arbitrage slice of the account's
 * list, subscribes quotes for the held contracts and raises PositionUpdatedNotify. Quote pushes go
 * through OnDepthMarketEventHandler into profit recalculation and then to the asset center. Every
 * change to the cached lists happens under _objLock, and the Get methods hand out deep copies.
 */
using GalvaRia.Util;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Interface.Trade;
using GalvaRia.Model.Models;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// The cache is filled by Request and UpdatePositionDetails, adjusted by trade and order
    /// events, and repriced by quote and Greek pushes. Register must be called once per trade
    /// caller before its events reach this class.
    /// </summary>
    public class PositionDataCenter : BaseDataCenter, IPositionDataCenter, IDisposable
    {
        /// <summary>
        /// Holds position summaries per account. One list carries both ordinary and arbitrage
        /// (combination) positions, and each Request replaces only one of those two groups. The
        /// lists are changed in place, so every read or write of their contents locks _objLock;
        /// only the dictionary itself is concurrent.
        /// </summary>
        private ConcurrentDictionary<BrokerAccount, List<PositionInfo>> _positionInfos = new ConcurrentDictionary<BrokerAccount, List<PositionInfo>>();
        /// <summary>
        /// Holds per-position detail rows per account, filled only through UpdatePositionDetails
        /// and read under _objLock like the summary lists.
        /// </summary>
        private ConcurrentDictionary<BrokerAccount, List<PositionDetail>> _positionDetails = new ConcurrentDictionary<BrokerAccount, List<PositionDetail>>();

        /// <summary>
        /// Carries a fresh deep copy of the account's positions after a query or a local quantity
        /// adjustment, so handlers may keep or modify it.
        /// </summary>
        public event Action<BrokerAccount, List<PositionInfo>> PositionUpdatedNotify;

        /// <summary>
        /// Raised on every usable quote push with the quoted symbol and the live cached
        /// PositionInfo objects that changed; the list can be empty.
        /// </summary>
        public event Action<string, List<PositionInfo>> PositionProfitUpdated;

        /// <summary>
        /// Raised after UpdatePositionDetails with a deep copy of the account's detail rows.
        /// </summary>
        public event Action<BrokerAccount, List<PositionDetail>> PositionDetailUpdatedNotify;

        /// <summary>
        /// Raised after each Greek push with the live option positions whose Greeks were
        /// recomputed; the list can be empty.
        /// </summary>
        public event Action<List<PositionInfo>> PositionDollarGreekUpdated;

        /// <summary>
        /// Guards the cached lists and _appliedCloseTradeExecutions. SyncArbitrageLegSubscriptions
        /// takes this lock while it already holds _arbitrageLegSubscriptionsLock, so code that
        /// holds this lock must not wait on the subscription lock.
        /// </summary>
        private readonly Object _objLock = new();
        /// <summary>
        /// 一个账户对应一个是否需要查询套利仓位
        /// </summary>
        private readonly Dictionary<BrokerAccount, bool> _arbitrageInitedAccounts = new Dictionary<BrokerAccount, bool>();

        /// <summary>
        /// 对固定的账户存储固定的套利报单，在成交回报后刷新套利报单
        /// </summary>
        private readonly Dictionary<BrokerAccount, Dictionary<string, int>> _arbitrageOrderIdsAccounts = new Dictionary<BrokerAccount, Dictionary<string, int>>();
        /// <summary>
        /// Records, per account, the execution keys of close trades already applied locally, so a
        /// repeated trade push cannot reduce the same position twice. Entries are removed only when
        /// the account is unregistered.
        /// </summary>
        private readonly Dictionary<BrokerAccount, HashSet<string>> _appliedCloseTradeExecutions = new Dictionary<BrokerAccount, HashSet<string>>();
        /// <summary>
        /// Subscription handle for held contracts and option underlyings. It and
        /// _arbitrageLegQuoteID are both set from the same quote service InstanceID in the
        /// constructor.
        /// </summary>
        private readonly int _subQuoteID = 0;
        /// <summary>
        /// Subscription handle used only for the legs of held arbitrage positions.
        /// </summary>
        private readonly int _arbitrageLegQuoteID = 0;
        /// <summary>
        /// Serializes SyncArbitrageLegSubscriptions with Dispose so a diff never runs against a set
        /// that Dispose is clearing.
        /// </summary>
        private readonly Lock _arbitrageLegSubscriptionsLock = new();
        /// <summary>
        /// Legs currently subscribed, keyed by exchange and instrument id. Each sync diffs this set
        /// against the legs it wants, so it must match what was actually sent to the quote service.
        /// </summary>
        private readonly HashSet<(Exchange_F exchange, string symbol)> _subscribedArbitrageLegs = new HashSet<(Exchange_F exchange, string symbol)>();
        /// <summary>
        /// Set by Dispose under the subscription lock; once set, SyncArbitrageLegSubscriptions
        /// returns without subscribing anything.
        /// </summary>
        private bool _arbitrageLegSubscriptionsDisposed;
        /// <summary>
        /// Ensures the shared ReadyDataed handler is attached once, however many trade callers
        /// register.
        /// </summary>
        private bool _subQuote = false;
        private readonly ITradeQuoteService _quoteService = null;
        /// <summary>
        /// The order center and Greek manager handlers are attached here, so local frozen
        /// adjustments and Greek updates can run before any trade caller is registered.
        /// </summary>
        public PositionDataCenter(ITradeQuoteService quoteService)
        {
            this._quoteService = quoteService;
            _subQuoteID = quoteService.InstanceID;
            _arbitrageLegQuoteID = quoteService.InstanceID;
            this.DataName = "PositionData";
            DataCenterManger.OrderCenter.OnEffectOrderChanged += OnEffectOrderChanged;
            OptionGreekManager.GreekUpdated += OptionGreekManager_GreekUpdated;
        }
        /// <summary>
        /// 行情推送服务加持
        /// 成交回报的推送加持
        /// </summary>
        /// <param name="trader"></param>
        /// <returns></returns>
        public async Task Register(ITradeCaller trader)
        {
            // The quote event is shared by all accounts, so it is attached only on the first
            // registration; Dispose resets the flag.
            if (!_subQuote)
            {
                _quoteService.ReadyDataed += OnDepthMarketEventHandler;
                _subQuote = true;
            }
            trader.OnOrderChanged += TradeAdapter_OnOrderChanged;
            trader.OnTransactionChanged += TradeAdapter_OnTradeChanged;
            trader.OnExecOrderChanged += TradeAdapter_OnExecOrderChanged;
            trader.OnConnected += TradeAdapter_OnConnected;
            // Marking the account false before the first query makes GetAndRequest wait for it.
            // TryAdd leaves an existing flag unchanged.
            this.InitedAccounts.TryAdd(trader.BrokerAccount, false);
            // The initial query covers ordinary positions only, without an asset refresh, and
            // passes init so CheckRequest treats it as the first query.
            await this.Request(trader.BrokerAccount, "Init", false, false, true).ConfigureAwait(false);
            // The key is checked again because UnRegister may have removed the account while the
            // query was awaited. The flag becomes true even when the query returned an error.
            if (InitedAccounts.ContainsKey(trader.BrokerAccount))
            {
                InitedAccounts[trader.BrokerAccount] = true;
            }
        }

        public void UnRegister(ITradeCaller trader)
        {
            trader.OnOrderChanged -= TradeAdapter_OnOrderChanged;
            trader.OnTransactionChanged -= TradeAdapter_OnTradeChanged;
            trader.OnExecOrderChanged -= TradeAdapter_OnExecOrderChanged;
            trader.OnConnected -= TradeAdapter_OnConnected;
            // Removing the init flags means the next Register and the next arbitrage query start
            // as first queries again.
            if (this.InitedAccounts.ContainsKey(trader.BrokerAccount))
            {
                this.InitedAccounts.Remove(trader.BrokerAccount);
            }
            if (this._arbitrageInitedAccounts.ContainsKey(trader.BrokerAccount))
            {
                this._arbitrageInitedAccounts.Remove(trader.BrokerAccount);
            }
            if (this._arbitrageOrderIdsAccounts.ContainsKey(trader.BrokerAccount))
            {
                this._arbitrageOrderIdsAccounts.Remove(trader.BrokerAccount);
            }
            bool hadArbitrageLegs;
            // Execution keys and positions are removed together under _objLock, so quote and trade
            // handlers never see an account with one removed and not the other.
            lock (this._objLock)
            {
                this._appliedCloseTradeExecutions.Remove(trader.BrokerAccount);
                // Leg subscriptions are derived from the arbitrage positions of all accounts, so
                // they need recomputing only if the removed list held an arbitrage position.
                hadArbitrageLegs = this._positionInfos.TryRemove(trader.BrokerAccount, out var combinePos)
                    && combinePos.Exists(position => position.ProductClass == ProductClass.Arbitrage);
            }
            // The detail dictionary is concurrent and this removal touches no list contents, so it
            // runs outside the lock.
            this._positionDetails.TryRemove(trader.BrokerAccount, out var _);
            if (hadArbitrageLegs)
            {
                // Runs on the thread pool and is not awaited. The sync takes its own lock and logs
                // its own exceptions.
                _ = Task.Run(SyncArbitrageLegSubscriptions);
            }
        }

        public void Dispose()
        {
            // Standard dispose pattern; there is no finalizer here, so SuppressFinalize only
            // matters for a derived type that adds one.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Detaches the quote handler and drops the subscriptions held under both handles. The
            // disposing flag is not consulted, so a call with false releases the same resources.
            this._quoteService.ReadyDataed -= OnDepthMarketEventHandler;
            this._quoteService.QuoteRequestUnSub(_subQuoteID);
            // Done under the sync lock so a running SyncArbitrageLegSubscriptions either finishes
            // first or later sees the disposed flag and skips.
            using (_arbitrageLegSubscriptionsLock.EnterScope())
            {
                _arbitrageLegSubscriptionsDisposed = true;
                this._quoteService.QuoteRequestUnSub(_arbitrageLegQuoteID);
                _subscribedArbitrageLegs.Clear();
            }
            // Clearing the flag lets a later Register attach the quote handler again.
            _subQuote = false;
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <returns></returns>
        public List<PositionDetail> GetPositionDetail(List<BrokerAccount> accounts)
        {
            // Accounts with no detail list are skipped, and the result is the deep-copied rows
            // concatenated in account order.
            List<PositionDetail> positions = new List<PositionDetail>();
            foreach (var account in accounts)
            {
                if (this._positionDetails.ContainsKey(account))
                {
                    List<PositionDetail> positionInfos = GetPositionDetail(account);
                    positions.AddRange(positionInfos);
                }
            }
            return positions;
        }

        public List<PositionInfo> Get(List<BrokerAccount> accounts)
        {
            // Same pattern as the detail overload: accounts not cached are skipped, and each one's
            // positions are deep-copied through Get.
            List<PositionInfo> positions = new List<PositionInfo>();
            foreach (var account in accounts)
            {
                if (this._positionInfos.ContainsKey(account))
                {
                    List<PositionInfo> positionInfos = Get(account);
                    positions.AddRange(positionInfos);
                }
            }
            return positions;
        }
        public async Task<List<PositionInfo>> GetAndRequest(BrokerAccount account = null)
        {
            // A null account resolves to the current trade caller's account; with no current
            // caller the result is an empty list.
            if (account == null)
            {
                if (TradeCallerManager.Instance.CurrentCaller == null) return new List<PositionInfo>();
                account = TradeCallerManager.Instance.CurrentCaller.BrokerAccount;
            }
            List<PositionInfo> copyData = new List<PositionInfo>();
            bool init = false;
            // If the initial query has not finished, this polls the flag up to 50 times at 20 ms,
            // about one second in all, before running its own query.
            if (!InitedAccounts.Keys.Contains(account) || !InitedAccounts[account])
            {
                for (int i = 0; i < 50; i++)
                {
                    if (InitedAccounts.Keys.Contains(account) && InitedAccounts[account])
                    {
                        init = true;
                        break;
                    }
                    await Task.Delay(20).ConfigureAwait(false);
                }
                if (!init)
                {
                    // A fallback query. If it fails, the cache may still have no entry for the
                    // account and an empty list is returned.
                    await Request(account, "GetAndRequest");
                }
            }
            // TryGetValue needs no lock because the dictionary is concurrent; only iterating the
            // list itself needs _objLock.
            if (_positionInfos.TryGetValue(account, out var list))
            {
                lock (_objLock)
                {
                    // Deep copies are taken under the lock, so callers can change the returned
                    // objects without touching the cache.
                    list.ForEach(x => copyData.Add(x.DeepCopy()));
                }
            }
            return copyData;
        }
        /// <summary>
        /// 获取账户下的所有持仓，如果没有则返回空的List
        /// </summary>
        /// <param name="account">账户对象, 为Null时使用当前账户</param>
        /// <returns></returns>
        public List<PositionInfo> Get(BrokerAccount account = null)
        {
            if (account == null)
            {
                // Same null-account rule as GetAndRequest; this overload never queries and returns
                // an empty list for an account with no cache entry.
                if (TradeCallerManager.Instance.CurrentCaller == null) return new List<PositionInfo>();
                account = TradeCallerManager.Instance.CurrentCaller.BrokerAccount;
            }
            List<PositionInfo> copyData = new List<PositionInfo>();
            if (_positionInfos.TryGetValue(account, out var list))
            {
                lock (_objLock)
                {
                    // Copied under _objLock because trade, order and quote handlers change these
                    // objects in place.
                    list.ForEach(x => copyData.Add(x.DeepCopy()));
                }
            }
            return copyData;
        }
        public List<PositionDetail> GetPositionDetail(BrokerAccount account = null)
        {
            if (account == null)
            {
                // Same null-account rule as the summary getters, applied to detail rows.
                if (TradeCallerManager.Instance.CurrentCaller == null) return new List<PositionDetail>();
                account = TradeCallerManager.Instance.CurrentCaller.BrokerAccount;
            }
            List<PositionDetail> copyData = new List<PositionDetail>();
            if (_positionDetails.TryGetValue(account, out var list))
            {
                lock (_objLock)
                {
                    // Detail rows are deep-copied under the lock for the same reason as the
                    // summaries.
                    list.ForEach(x => copyData.Add(x.DeepCopy()));
                }
            }
            return copyData;
        }

        /// <summary>
        /// 连接后触发
        /// </summary>
        /// <param name="account"></param>
        /// <param name="obj"></param>
        private async void TradeAdapter_OnConnected(BrokerAccount account, string obj)
        {
            // The handler is async void, so exceptions are caught and reported here; otherwise
            // they would escape with no awaiting caller.
            try
            {
                // Waits 2.5 seconds after the connect event before querying positions.
                await Task.Delay(2500).ConfigureAwait(false);
                await this.Request(account, "OnConnected").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "PositionDataCenter.TradeAdapter_OnConnected");
            }
        }

        private void TradeAdapter_OnExecOrderChanged(BrokerAccount account, ExecOrderInfo obj)
        {
            // Filled or partly traded exercise orders change positions, so a full non-arbitrage
            // query runs with an asset refresh; the returned task is not awaited.
            if (obj.Status == ExecOrderStatus.Filled || obj.Status == ExecOrderStatus.PartTradedNotQueuing)
            {
                this.Request(account, "OnExecOrderChanged", true, false, false);
            }
        }

        private void TradeAdapter_OnTradeChanged(BrokerAccount account, TransactionInfo obj)
        {
            // A snapshot taken before any local change; it is used later to tell whether the
            // counter's query reflects this trade yet.
            var beforePosList = Get(account);
            // For SHFE and INE close trades the cached position is reduced at once and published,
            // without waiting for a query.
            var appliedCloseTrade = TryApplyShfeCloseTrade(account, obj, false);
            if (appliedCloseTrade)
            {
                PositionUpdatedNotify?.Invoke(account, Get(account));
            }
            // A re-query and comparison that runs without being awaited; see
            // RefreshPositionAfterTradeChangedAsync.
            _ = RefreshPositionAfterTradeChangedAsync(account, beforePosList, obj, appliedCloseTrade);
            // A fill on a tracked arbitrage order re-queries arbitrage positions and lowers that
            // order's remaining volume. For example, an order of 5 with fills of 2 and then 3
            // leaves 3 and then 0, and at 0 the id is removed.
            if (_arbitrageOrderIdsAccounts.TryGetValue(account, out var dicOrderIds) && dicOrderIds.TryGetValue(obj.OrderID, out var remainVolume))
            {
                Request(account, "OnTradeChanged Arbitrage", false, true);

                dicOrderIds[obj.OrderID] = remainVolume - obj.Volume;
                if (dicOrderIds[obj.OrderID] <= 0)
                {
                    dicOrderIds.Remove(obj.OrderID);
                }
            }
            else
            {
                // A closing fill on any other order may close a leg of a held combination, so
                // RefreshArbitragePosition checks for that.
                if (obj.Offset != Offset.Open && obj.Offset != Offset.None)
                {
                    RefreshArbitragePosition(account, obj);
                }
            }


        }

        private async Task RefreshPositionAfterTradeChangedAsync(BrokerAccount account, List<PositionInfo> beforePosList, TransactionInfo trade, bool appliedCloseTrade)
        {
            try
            {
                // This query overwrites the ordinary slice of the cache. If the counter returns
                // the same positions as the pre-trade snapshot, it has not yet booked the trade.
                // In that case the locally applied close is applied again, bypassing the duplicate
                // check because the execution key is already recorded.
                var result = await Request(account, "OnTradeChanged", true, false).ConfigureAwait(false);
                if (!result.IsError && ComparePositions(beforePosList, result.Data))
                {
                    if (appliedCloseTrade && TryApplyShfeCloseTrade(account, trade, true))
                    {
                        PositionUpdatedNotify?.Invoke(account, Get(account));
                    }

                    // One more query after a second. If it still matches the snapshot, the close
                    // is applied once more; if it differs, the counter's data is kept.
                    await Task.Delay(1000).ConfigureAwait(false);
                    var retryResult = await Request(account, "OnTradeChanged Retry", true, false).ConfigureAwait(false);
                    if (!retryResult.IsError && appliedCloseTrade && ComparePositions(beforePosList, retryResult.Data)
                        && TryApplyShfeCloseTrade(account, trade, true))
                    {
                        PositionUpdatedNotify?.Invoke(account, Get(account));
                    }
                }

            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "PositionDataCenter.RefreshPositionAfterTradeChangedAsync");
            }
        }

        private bool TryApplyShfeCloseTrade(BrokerAccount account, TransactionInfo trade, bool ignoreDuplicateExecution)
        {
            // Only closes with positive volume qualify; opens, Offset.None, null accounts and null
            // trades are ignored.
            if (account == null || trade == null || trade.Volume <= 0 || trade.Offset == Offset.Open || trade.Offset == Offset.None)
            {
                return false;
            }

            // Combination trades are excluded; arbitrage positions are refreshed through queries
            // instead.
            if (trade.ProductClass == ProductClass.Arbitrage)
            {
                return false;
            }

            // Applies only to SHFE and INE trades.
            if (trade.Exchange != Exchange_F.SHFE && trade.Exchange != Exchange_F.INE)
            {
                return false;
            }

            lock (_objLock)
            {
                if (!_positionInfos.TryGetValue(account, out var list))
                {
                    return false;
                }

                // A buy close reduces a short position and a sell close reduces a long one. The
                // match also requires the same symbol and hedge flag.
                var posSide = trade.OrderSide == OrderSide.Buy ? PosSide.Short : PosSide.Long;
                var posInfo = list.Find(x => x.Symbol == trade.Symbol && x.PosSide == posSide && x.HedgeFlag == trade.HedgeFlag);
                if (posInfo == null)
                {
                    return false;
                }

                // The retry path passes ignoreDuplicateExecution true, because its key was already
                // marked by the first application.
                var executionKey = GetCloseTradeExecutionKey(trade);
                // The key is marked before the volume check, so a trade that finds nothing left to
                // reduce still counts as applied.
                if (!ignoreDuplicateExecution && !MarkCloseTradeExecution(account, executionKey))
                {
                    return false;
                }

                // The reduction is capped by the held quantity. For example, Position 10, Frozen
                // 4, TodayPositon 6 and a CloseToday fill of 4 give Position 6, Frozen 0,
                // TodayPositon 2.
                var applyVolume = Math.Min(trade.Volume, Math.Max(0, posInfo.Position));
                if (applyVolume <= 0)
                {
                    return false;
                }

                posInfo.Position = Math.Max(0, posInfo.Position - applyVolume);
                posInfo.Frozen = Math.Max(0, posInfo.Frozen - applyVolume);
                if (trade.Offset == Offset.CloseToday)
                {
                    posInfo.TodayPositon = Math.Max(0, posInfo.TodayPositon - applyVolume);
                }

                // These clamps keep TodayPositon no greater than Position and TodayEnablePosition
                // no greater than TodayPositon after any reduction.
                if (posInfo.TodayPositon > posInfo.Position)
                {
                    posInfo.TodayPositon = posInfo.Position;
                }

                if (posInfo.TodayEnablePosition > posInfo.TodayPositon)
                {
                    posInfo.TodayEnablePosition = posInfo.TodayPositon;
                }

                return true;
            }
        }

        private bool MarkCloseTradeExecution(BrokerAccount account, string executionKey)
        {
            // A blank key counts as new, so such trades are never treated as duplicates. Callers
            // hold _objLock, which guards the key sets.
            if (string.IsNullOrWhiteSpace(executionKey))
            {
                return true;
            }

            if (!this._appliedCloseTradeExecutions.TryGetValue(account, out var keys))
            {
                // Ordinal comparison, so keys match exactly, including case.
                keys = new HashSet<string>(StringComparer.Ordinal);
                this._appliedCloseTradeExecutions[account] = keys;
            }

            // HashSet.Add returns false for a key already present, which is what marks a duplicate
            // execution.
            return keys.Add(executionKey);
        }

        private static string GetCloseTradeExecutionKey(TransactionInfo trade)
        {
            // The trade's ExecutionID is used when present. Otherwise the key is composed of order
            // id, symbol, side, offset, volume, price and round-trip formatted time, so two fills
            // with identical fields would share a key.
            if (!string.IsNullOrWhiteSpace(trade.ExecutionID))
            {
                return trade.ExecutionID;
            }

            return $"{trade.OrderID}|{trade.Symbol}|{trade.OrderSide}|{trade.Offset}|{trade.Volume}|{trade.Price}|{trade.ExecutionTime:O}";
        }

        private void TradeAdapter_OnOrderChanged(BrokerAccount account, OrderInfo obj)
        {
            // Only arbitrage orders are tracked. A Submitted order is added once with its full
            // quantity, a Canceled order is removed, and other statuses leave the table unchanged.
            if (obj.ProductClass != ProductClass.Arbitrage)
            {
                return;
            }
            if (obj.Status == OrderStatus.Submitted)
            {
                if (!this._arbitrageOrderIdsAccounts.TryGetValue(account, out var dicOrderIds))
                {
                    // The account's first tracked order creates its table.
                    this._arbitrageOrderIdsAccounts[account] = new Dictionary<string, int>();
                    this._arbitrageOrderIdsAccounts[account][obj.OrderID] = obj.Quantity;
                }
                else
                {
                    if (!dicOrderIds.ContainsKey(obj.OrderID))
                    {
                        dicOrderIds[obj.OrderID] = obj.Quantity;
                    }
                }
            }
            else if (obj.Status == OrderStatus.Canceled)
            {
                if (this._arbitrageOrderIdsAccounts.TryGetValue(account, out var dicOrderIds))
                {
                    if (dicOrderIds.ContainsKey(obj.OrderID))
                    {
                        dicOrderIds.Remove(obj.OrderID);
                    }
                }
            }
        }

        private void OnEffectOrderChanged(BrokerAccount account, OrderInfo order)
        {
            // Only closing orders change frozen and closable volumes, so open and Offset.None
            // orders are ignored.
            if (order.Offset == Offset.Open || order.Offset == Offset.None)
            {
                return;
            }
            // For UFX counters the cache is re-queried, using the arbitrage query when the order
            // is a combination. Other counters adjust frozen and closable volume locally on
            // Submitted or Canceled and publish only if a position row was found.
            var traderCaller = TradeCallerManager.Instance.Get(account) as TradeCaller;
            if (traderCaller.CounterType == CounterType.UFX)
            {
                Request(account, "OnEffectOrderChanged UFX", false, order.ProductClass == ProductClass.Arbitrage);
            }
            else if (order.Status == OrderStatus.Submitted|| order.Status == OrderStatus.Canceled)
            {
                if (this.UpdatePositionInfo(account, order))
                {
                    PositionUpdatedNotify?.Invoke(account, Get(account));
                }
            }
        }

        private void OptionGreekManager_GreekUpdated(Dictionary<Code_F, Dictionary<string, double>> dicGreeks)
        {
            // Runs entirely under _objLock. The pushed dictionary decides only which option
            // positions qualify; the values used are read again through OptionGreekManager inside
            // UpdateOptionDollarGreeksByQuote.
            List<PositionInfo> updatePositions = new List<PositionInfo>();
            lock (this._objLock)
            {
                foreach (var list in this._positionInfos.Values)
                {
                    foreach (var info in list)
                    {
                        Code_F info1 = new Code_F(info.Symbol, info.Exchange);
                        if (info1.ProductClass == ProductClass.Option && dicGreeks.TryGetValue(info1, out var greekInfo))
                        {
                            // Dollar Greeks need the underlying's price, so positions whose
                            // underlying has no cached quote are skipped.
                            if (_quoteService.GetQuoteInfo(info1.TargetContract.InstrumentId, info1.TargetContract.Exchange, out var quoteInfo))
                            {
                                if (this.UpdateOptionDollarGreeksByQuote(info1, info, quoteInfo))
                                {
                                    updatePositions.Add(info);
                                }
                            }
                        }
                    }
                }
            }
            PositionDollarGreekUpdated?.Invoke(updatePositions);
        }

        public async Task Request(BrokerAccount account, string source)
        {
            // Convenience overload: ordinary positions only, with no asset refresh.
            await Request(account, source, false, false).ConfigureAwait(false);
        }

        public async Task Request(BrokerAccount account, string source, bool requestArbitrage)
        {
            // Convenience overload without an asset refresh; requestArbitrage chooses the
            // arbitrage or the ordinary query.
            await Request(account, source, false, requestArbitrage).ConfigureAwait(false);
        }

        /// <summary>
        /// 查询持仓信息
        /// </summary>
        public async Task<ResultInfo<List<PositionInfo>>> Request(BrokerAccount account, string source, bool requestAsset, bool requestArbitrage, bool init = false)
        {
            // The key given to CheckRequest combines the account's unique id with "True" or
            // "False", so arbitrage and ordinary queries are checked separately.
            string strKey = account.GetUniqueAccountID() + requestArbitrage.ToString();
            if (requestArbitrage)
            {
                // An account's first arbitrage query is forced into init mode. The flag is set
                // only after a successful result, so failed queries keep that mode.
                var inited = this._arbitrageInitedAccounts.TryGetValue(account, out var oldInited);
                if (!inited)
                {
                    init = true;
                }
            }
            // CheckRequest decides whether the query proceeds and supplies the caller; a refusal
            // returns error -1 without touching the cache.
            if (!this.CheckRequest(account, source, init, out TradeCaller caller, strKey))
            {
                return new ResultInfo<List<PositionInfo>>(-1, "checkrequest failed");
            }
            LogHelper.Trade.LogInfo($"{account.AccountID} Request Position from {source??""} needArbitrage {requestArbitrage}");

            // The caller's query result replaces the cached slice selected by requestArbitrage.
            var result = await caller.GetPositionInfo(true, requestArbitrage);
            if (result.IsError)
            {
                // Errors are logged, and error numbers -2 and -3 schedule a delayed retry; the
                // cache and init flags stay as they were.
                this.CheckError(account, requestArbitrage, result);
                return result;
            }
            else
            {
                if (requestArbitrage) { this._arbitrageInitedAccounts[account] = true; }
            }

            // Merges into the cache and computes profit first, then subscribes quotes for every
            // received contract.
            var positions = this.UpdatePositionInfos(account, source, requestArbitrage, result);
            await this.SubQuote(account, positions);
            if (requestArbitrage)
            {
                // Leg subscriptions change only when arbitrage positions change, so they are
                // resynced only after arbitrage queries.
                this.SyncArbitrageLegSubscriptions();
            }
           //使用持仓重新更新资金
            if (requestAsset)
            {
                // The asset center's request is started without awaiting it.
                DataCenterManger.AssestCenter.Request(account, "RequestPosition", false);
            }
            try
            {
                // Handler exceptions are logged so that a successful query still returns its
                // result.
                PositionUpdatedNotify?.Invoke(account, Get(account));
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError(account.AccountID + "PositionUpdatedNotify Error:" + ex.ToString());
            }
            // Data is the list as received, sorted and stamped with the account, not a copy of the
            // merged cache. On an account's first query it is the cached list itself.
            return new ResultInfo<List<PositionInfo>>(0, "ok", positions);
        }

        public async Task UpdatePositionDetails(BrokerAccount account)
        {
            // Detail queries always replace the ordinary slice (requestArbitrage false); an error
            // is logged and leaves the cache unchanged.
            var caller = TradeCallerManager.Instance.Get(account) as TradeCaller;
            var result = await caller.GetPositionDetail(true);
            if (result.IsError)
            {
                LogHelper.Trade.LogError(account.AccountID + " UpdatePositionDetails Error:" + result.ErrorMsg);
                return;
            }
            this.UpdatePositionDetails(account, false, result);
            PositionDetailUpdatedNotify?.Invoke(account, GetPositionDetail(account));
        }

        private void CheckError(BrokerAccount account, bool requestArbitrage,ResultInfo<List<PositionInfo>> result)
        {
            LogHelper.Trade.LogError($"{account.AccountID} Request Position ErrorNo: {result.ErrorNo} ErrorMsg: {result.ErrorMsg}");
            // Error numbers -2 and -3 schedule RetryRequestAfterFlowLimitAsync; other errors are
            // only logged.
            if (result.ErrorNo == -2 || result.ErrorNo == -3)
            {
                _ = RetryRequestAfterFlowLimitAsync(account, requestArbitrage);
            }
        }

        private async Task RetryRequestAfterFlowLimitAsync(BrokerAccount account, bool requestArbitrage)
        {
            try
            {
                // Retries after 3 seconds with the same arbitrage flag and no asset refresh. If
                // the retry fails with the same codes, CheckError schedules another, so retries
                // repeat every 3 seconds while the error persists.
                await Task.Delay(3000).ConfigureAwait(false);
                await Request(account, "FlowLimit Retry Position", false, requestArbitrage).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                APMException.AddTradeExceptionAndLocal(ex, "PositionDataCenter.RetryRequestAfterFlowLimitAsync");
            }
        }

        private List<PositionInfo> UpdatePositionInfos(BrokerAccount account, string source, bool requestArbitrage, ResultInfo<List<PositionInfo>> result)
        {

            // A null result becomes an empty list. Entries are sorted by symbol and stamped with
            // the account before the lock is taken.
            List<PositionInfo> positions = result.Data??new List<PositionInfo>();
            positions = positions.OrderBy(x => x.Symbol).ToList();
            positions.ForEach(x => { x.BrokerAccount = account; });
            LogInfo(positions, account, source??"", requestArbitrage);
            lock (_objLock)
            {
                // On later queries, the slice being refreshed is removed and the matching entries
                // from the new result are appended. Entries of the other slice in the result are
                // dropped. For example, an arbitrage query returning a future and a combination
                // replaces only the combination rows.
                if (_positionInfos.TryGetValue(account, out var lay1Positions))
                {
                    if (requestArbitrage)
                    {
                        // Frozen volume of incoming combination positions is recomputed from open
                        // closing orders before they join the cache.
                        this.UpdateCombinePositionFrozen(account, positions);
                    }
                    lay1Positions.RemoveAll(x => requestArbitrage ? x.ProductClass == ProductClass.Arbitrage : x.ProductClass != ProductClass.Arbitrage);
                    lay1Positions.AddRange(positions.FindAll(x => requestArbitrage ? x.ProductClass == ProductClass.Arbitrage : x.ProductClass != ProductClass.Arbitrage));

                }
                else
                {
                    // On the first query the whole received list is stored as is, with both
                    // slices.
                    _positionInfos.TryAdd(account, positions);
                }
                // Profit is computed on the incoming objects, which are the same instances that
                // now sit in the cache for the refreshed slice.
                this.UpdateProfit(positions, account);
                return positions;
            }

        }

        private List<PositionDetail> UpdatePositionDetails(BrokerAccount account, bool requestArbitrage, ResultInfo<List<PositionDetail>> result)
        {

            // Same sorting, stamping and slice-replacement rules as UpdatePositionInfos, applied
            // to detail rows.
            List<PositionDetail> positions = result.Data ?? new List<PositionDetail>();
            positions = positions.OrderBy(x => x.Symbol).ToList();
            positions.ForEach(x => { x.BrokerAccount = account; });
            lock (_objLock)
            {
                if (_positionDetails.TryGetValue(account, out var lay1Positions))
                {
                    lay1Positions.RemoveAll(x => requestArbitrage ? x.ProductClass == ProductClass.Arbitrage : x.ProductClass != ProductClass.Arbitrage);
                    lay1Positions.AddRange(positions.FindAll(x => requestArbitrage ? x.ProductClass == ProductClass.Arbitrage : x.ProductClass != ProductClass.Arbitrage));
                }
                else
                {
                    _positionDetails.TryAdd(account, positions);
                }
                // Detail profit is computed right away from cached quotes, for rows that have one.
                this.UpdateDetailProfit(positions, account);
                return positions;
            }
        }

        private async Task SubQuote(BrokerAccount account, List<PositionInfo> positions)
        {
            //如果持仓中包含该交易所期权,需要先更新期权品种列表
            if (positions.Exists(p => p.ProductClass == ProductClass.Option && p.Exchange == Exchange_F.SSE))
            {
                _ = await OptionKindClass.Getinstance().GetOptionKindList().ConfigureAwait(false);
            }

            // subList1 holds every held contract, subList2 the underlyings of option positions
            // whose target is not IsBad, and subList3 the option codes used for expiry lookups and
            // Greek subscription.
            List<Code_F> subList1 = new List<Code_F>();
            List<Code_F> subList2 = new List<Code_F>();
            List<Code_F> subList3 = new List<Code_F>();
            foreach (var item in positions)
            {
                var info = new Code_F(item.Symbol, item.Exchange);
                subList1.Add(info);
                // Both Option and StockOption count here. Only these positions get underlying
                // quotes and Greek subscriptions.
                if (info.ProductClass == ProductClass.Option || info.ProductClass == ProductClass.StockOption)
                {
                    subList3.Add(info);
                    if (!info.TargetContract.IsBad)
                    {
                        subList2.Add(info.TargetContract);
                    }
                }
            }

            // Both lists use the same handle and handler, so underlying quotes also reach
            // OnDepthMarketEventHandler and drive option Greek updates.
            this._quoteService.QuoteRequestSub(_subQuoteID, subList1, OnDepthMarketEventHandler);
            this._quoteService.QuoteRequestSub(_subQuoteID, subList2, OnDepthMarketEventHandler);
            // Expiry days are fetched for the option codes before they are registered with
            // OptionGreekManager.
            await QuerySupport.GetOptionExpireDay(subList3);
            OptionGreekManager.SubGreek(account, subList3);
        }

        private void SyncArbitrageLegSubscriptions()
        {
            try
            {
                using (_arbitrageLegSubscriptionsLock.EnterScope())
                {
                    // After Dispose, no new subscriptions are made.
                    if (_arbitrageLegSubscriptionsDisposed)
                    {
                        return;
                    }

                    List<(string symbol, Exchange_F exchange)> arbitrageLegInfos;
                    lock (_objLock)
                    {
                        // Collects the distinct arbitrage symbols with positive position across
                        // all accounts, so a leg stays subscribed while any account holds a
                        // combination using it.
                        arbitrageLegInfos = _positionInfos.Values
                            .SelectMany(positions => positions)
                            .Where(position => position.ProductClass == ProductClass.Arbitrage && position.Position > 0)
                            .Select(position => (position.Symbol, position.Exchange))
                            .Distinct()
                            .ToList();
                    }

                    // Wanted leg codes keyed by exchange and instrument id; TryAdd keeps one entry
                    // when two combinations share a leg.
                    var penddingArbitrageLegs = new Dictionary<(Exchange_F exchange, string symbol), Code_F>();
                    foreach (var (symbol, exchange) in arbitrageLegInfos)
                    {
                        var combinationCode = new Code_F(symbol, exchange);
                        // Combinations whose leg codes cannot be parsed contribute nothing, and a
                        // leg marked IsBad is skipped.
                        if (combinationCode.TryGetLegCodes(out var firstLegCode, out var secondLegCode))
                        {
                            if (!firstLegCode.IsBad)
                            {
                                penddingArbitrageLegs.TryAdd((firstLegCode.Exchange, firstLegCode.InstrumentId), firstLegCode);
                            }
                            if (!secondLegCode.IsBad)
                            {
                                penddingArbitrageLegs.TryAdd((secondLegCode.Exchange, secondLegCode.InstrumentId), secondLegCode);
                            }
                        }
                    }

                    // Unsubscribes legs that are no longer wanted. ToArray copies the difference
                    // first because the set is changed inside the loop.
                    foreach (var legKey in _subscribedArbitrageLegs.Except(penddingArbitrageLegs.Keys).ToArray())
                    {
                        _quoteService.QuoteRequestUnSub(_arbitrageLegQuoteID, legKey.symbol, legKey.exchange);
                        _subscribedArbitrageLegs.Remove(legKey);
                    }

                    // Subscribes only legs not already held. For example, subscribed {a, b} and
                    // wanted {b, c} unsubscribes a and subscribes c.
                    var subscribeList = penddingArbitrageLegs
                        .Where(pair => !_subscribedArbitrageLegs.Contains(pair.Key))
                        .Select(pair => pair.Value)
                        .ToList();

                    if (subscribeList.Count > 0)
                    {
                        _quoteService.QuoteRequestSub(_arbitrageLegQuoteID, subscribeList, OnDepthMarketEventHandler);
                        foreach (var item in subscribeList)
                        {
                            // The set is updated only after the subscription call returns, so it
                            // lists what was actually requested.
                            _subscribedArbitrageLegs.Add((item.Exchange, item.InstrumentId));
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Logged, not rethrown, since this also runs from Task.Run where nobody awaits it.
                LogHelper.Trade.LogError("PositionDataCenter.SyncArbitrageLegSubscriptions failed: " + ex);
            }
        }

        /// <summary>
        /// 使用行情变化，更新当前持仓的浮动盈亏等
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="quote"></param>
        private void OnDepthMarketEventHandler(string symbol, QuoteInfo quote)
        {
            // Pushes with an empty symbol or a null quote are ignored.
            if (string.IsNullOrEmpty(symbol) || quote == null) return;
            //更新当前持仓
            OnQuoteChanged(symbol, quote);
        }

        private void OnQuoteChanged(string symbol, QuoteInfo quote)
        {
            // This code is built with Exchange_F.NONE and used only to look up the variety info
            // for the quoted symbol.
            Code_F code = new Code_F(symbol, Exchange_F.NONE);
            VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out var varietyInfo);
            List<PositionInfo> updatePositions = new List<PositionInfo>();
            // The event is raised even when nothing changed. Asset updates then go, outside the
            // lock, to each account that holds an ordinary position in this symbol.
            var updateList = this.UpdateProfitByQuote(symbol, quote,varietyInfo, updatePositions);
            PositionProfitUpdated?.Invoke(symbol, updatePositions);
            foreach (var pair in updateList)
            {
                DataCenterManger.AssestCenter.UpdateAssetInfo(pair.Key, pair.Value);
            }
        }

        public void UpdateDetailProfitByQuote(string symbol, QuoteInfo quote,VarietyInfo varietyInfo, ref List<PositionDetail> updatePositions)
        {
            // Updates detail rows of every account whose symbol equals the quoted one, under
            // _objLock, and appends each changed row to the caller's list.
            lock (_objLock)
            {
                foreach (var list in _positionDetails.Values)
                {
                    foreach (var pos in list)
                    {
                        if (pos.Symbol != symbol) continue;
                        //更新持仓
                        if (this.UpdateProfitDetailByQuote(pos, quote, varietyInfo, pos.BrokerAccount))
                        {
                            updatePositions.Add(pos);
                        }
                    }
                }
            }
        }

        private List<KeyValuePair<BrokerAccount, List<PositionInfo>>> UpdateProfitByQuote(string symbol, QuoteInfo quote,VarietyInfo varietyInfo, List<PositionInfo> updatePositions)
        {
            List<KeyValuePair<BrokerAccount, List<PositionInfo>>> result = new List<KeyValuePair<BrokerAccount, List<PositionInfo>>>();
            // Caches one Code_F per symbol and exchange pair for the duration of this call, so
            // each position code is built once.
            Dictionary<(string, Exchange_F), Code_F> dic = new Dictionary<(string, Exchange_F), Code_F>();
            lock (_objLock)
            {
                foreach (var kv in _positionInfos)
                {
                    var isOpenTrading = false;
                    foreach (var pos in kv.Value)
                    { 
                        // An account qualifies for an asset update only when it holds an ordinary,
                        // non-arbitrage position in the quoted symbol.
                        isOpenTrading |= pos.ProductClass != ProductClass.Arbitrage && pos.Symbol == symbol;
                        //更新配对持仓
                        var item = (pos.Symbol,pos.Exchange);
                        if (!dic.TryGetValue(item, out var code))
                        {
                            code = new Code_F(pos.Symbol, pos.Exchange);
                            dic.Add(item, code);
                        }
                        // Combination positions react to quotes on their own symbol or on either
                        // leg. Their fund ratio is refreshed only when the push is for the
                        // combination itself, and they never fall through to ordinary profit.
                        if (pos.ProductClass == ProductClass.Arbitrage)
                        {
                            if (this.UpdateArbitrageProfitByQuote(pos, code, symbol))
                            {
                                if (pos.Symbol == symbol)
                                {
                                    pos.PositionInfoEx.FundRatio = BaseTypeExtensions.Divide(pos.Margin, DataCenterManger.AssestCenter.Get(pos.BrokerAccount).CurrentBalance);
                                }
                                updatePositions.Add(pos);
                            }
                            continue;
                        }
                        // An option position reacts to its underlying's quote by recomputing
                        // Greeks only. A quote for the option itself falls through to the profit
                        // update below.
                        if (code.ProductClass == ProductClass.Option && code.TargetContract.InstrumentId == symbol)
                        {
                            //计算希腊字母SP_Option
                            if (this.UpdateOptionDollarGreeksByQuote(code, pos, quote))
                            {
                                updatePositions.Add(pos);
                            }
                            continue;
                        }
                        if (pos.Symbol != symbol) continue;
                        //更新持仓
                        if (this.UpdateProfitByQuote(pos, quote ,varietyInfo, pos.BrokerAccount))
                        {
                            updatePositions.Add(pos);
                        }
                    }
                    if (isOpenTrading)
                    {
                        // A shallow copy of the account's list is handed out so the asset center
                        // can use it after the lock is released.
                        result.Add(new KeyValuePair<BrokerAccount, List<PositionInfo>>(kv.Key, kv.Value.ToList()));
                    }
                }              
                return result;
            }
        }

        private void UpdateProfit(List<PositionInfo> positions, BrokerAccount account)
        {
            // Runs after each query on the incoming positions; positions with no cached quote keep
            // their figures until a quote push arrives.
            foreach (var pos in positions)
            {
                //更新持仓
                if (this._quoteService.GetQuoteInfo(pos.Symbol, pos.Exchange, out var quote))
                {
                    var code = new Code_F(pos.Symbol, pos.Exchange);
                    if(pos.ProductClass == ProductClass.Arbitrage)
                    {
                        // Fund ratio is margin divided by the account's current balance through
                        // BaseTypeExtensions.Divide.
                        pos.PositionInfoEx.FundRatio = BaseTypeExtensions.Divide(pos.Margin, DataCenterManger.AssestCenter.Get(account).CurrentBalance);

                        // The combination's own cached quote is passed as the spread quote, so
                        // this call does not look it up again.
                        this.UpdateArbitrageProfitByQuote(pos, code, pos.Symbol, quote);

					}
                    else
                    {
                         VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out var varietyInfo);
                        this.UpdateProfitByQuote(pos, quote, varietyInfo, account);
                        //计算希腊字母
                        if (code.ProductClass == ProductClass.Option && this._quoteService.GetQuoteInfo(code.TargetContract.InstrumentId, code.TargetContract.Exchange, out var targetContractQuote))
                        {
                            this.UpdateOptionDollarGreeksByQuote(code, pos, targetContractQuote);
                        }
                    }
                }
            }
        }
        private void UpdateDetailProfit(List<PositionDetail> positions, BrokerAccount account)
        {
            // Same as UpdateProfit for detail rows: only rows with a cached quote are repriced.
            foreach (var pos in positions)
            {
                //更新持仓
                if (this._quoteService.GetQuoteInfo(pos.Symbol, pos.Exchange, out var quote))
                {
                    var code = new Code_F(pos.Symbol, pos.Exchange);
                    VarietyManager.VarietyInfos.TryGetValue(code.GetVarietyCode(), out var varietyInfo);
                    this.UpdateProfitDetailByQuote(pos, quote, varietyInfo, account);
                }
            }
        }

        /// <summary>
        /// 根据变化的行情修改按单盈亏成本
        /// </summary>
        /// <param name="position"> 持有合约</param>
        /// <param name="quote"> 行情信息</param>
        /// <param name="variety"> 合约对应品种</param>
        /// <param name="account"></param>
        /// <returns></returns>
        public bool UpdateProfitDetailByQuote(PositionDetail position, QuoteInfo quote, VarietyInfo variety,BrokerAccount account)
        {
            // Without variety info nothing is updated, not even the fund ratio.
            if (variety == null) return false;
            //计算保证金占比
            double fundRatio = BaseTypeExtensions.Divide(position.Margin, DataCenterManger.AssestCenter.Get(account).CurrentBalance);
            position.PositionInfoEx.FundRatio = fundRatio;
            if (quote == null) return false;
            // Uses the last price, or the previous close when the last price is NaN or zero.
            double lastPrice = double.IsNaN(quote.LastPrice) || quote.LastPrice == 0 ? quote.PreClosePx : quote.LastPrice;
            // A zero price is accepted for combinations, whose spread can legitimately be zero.
            if (double.IsNaN(lastPrice) || (lastPrice == 0 && position.ProductClass != ProductClass.Arbitrage))
            {
                return false;
            }

            // Each figure is zero when OpenPrice is zero. For example, long 2 lots opened at 100
            // with last 103 and coefficient 10 give ProfitUnit 3 and a float profit of 60; a short
            // position negates both.
            var realDifferencePrice = position.OpenPrice == 0 ? 0 : (lastPrice - position.OpenPrice);      //估算持仓盈亏
            var floatPrice = position.OpenPrice == 0 ? 0 : (lastPrice - position.OpenPrice) * position.Volume * VarietyManager.GetTradeCoefficient(new Code_F(position.Symbol, position.Exchange));
            var dropIncomeFloat = position.OpenPrice == 0 ? 0 : (lastPrice - position.OpenPrice) * position.Volume * VarietyManager.GetTradeCoefficient(new Code_F(position.Symbol, position.Exchange));
            if (position.PosSide == PosSide.Short)
            {
                realDifferencePrice *= -1;
                floatPrice *= -1;
                dropIncomeFloat *= -1;
            }
            // Profit ratio is float profit over margin, through BaseTypeExtensions.Divide.
            double profitRatio = BaseTypeExtensions.Divide(floatPrice, position.Margin);
            //市值
            var marketvalue = (!UseSettlementPx(variety) ? quote.LastPrice : !double.IsNaN(quote.SettlementPx) && quote.SettlementPx != 0 ? quote.SettlementPx : double.IsNaN(quote.LastPrice) || quote.LastPrice == 0 ? quote.PreSettlementPx : quote.LastPrice) * position.Volume * VarietyManager.GetTradeCoefficient(new Code_F(position.Symbol, position.Exchange));

            // Short option detail rows carry a negative market value.
            if (position.ProductClass == ProductClass.Option && position.PosSide == PosSide.Short)
            {
                marketvalue = marketvalue * -1;
            }
            position.DropIncome = dropIncomeFloat;
            position.DropIncomeFloat = floatPrice;
            position.MarketValue = marketvalue;
            position.PositionInfoEx.ProfitUnit = realDifferencePrice;
            position.PositionInfoEx.ProfitRatio = profitRatio;
            return true;

        }
        /// <summary>
        /// 根据变化的行情修改持仓盈亏成本
        /// </summary>
        /// <param name="position"> 持有合约</param>
        /// <param name="quote"> 行情信息</param>
        /// <param name="variety"> 合约对应品种</param>
        /// <param name="account"></param>
        /// <returns></returns>
        private bool UpdateProfitByQuote(PositionInfo position, QuoteInfo quote, VarietyInfo variety,BrokerAccount account)
        {
            // The fund ratio is set before the quote checks, so it refreshes even when no usable
            // price exists.
            var asset = DataCenterManger.AssestCenter.Get(account);
            double fundRatio = BaseTypeExtensions.Divide(position.Margin, asset.CurrentBalance);
            position.PositionInfoEx.FundRatio = fundRatio;
            if (quote == null) return false;
            // Stocks take their own path, with no contract multiplier or price-step rounding.
            if (position.ProductClass == ProductClass.Stock)
            {
                return UpdateStockProfitByQuote(position, quote, asset);
            }
            // Two prices are used. The realtime price (last or previous close) drives open-price
            // profit. The mark-to-market price, which may be a settlement price, drives hold-price
            // profit and market value.
            double realtimeProfitPrice = ResolveRealtimeProfitPrice(quote);
            if (double.IsNaN(realtimeProfitPrice) || (realtimeProfitPrice == 0 && position.ProductClass != ProductClass.Arbitrage))
            {
                return false;
            }
            double markToMarketPrice = ResolveMarkToMarketPrice(quote, variety);
            if (double.IsNaN(markToMarketPrice) || (markToMarketPrice == 0 && position.ProductClass != ProductClass.Arbitrage))
            {
                return false;
            }

            // Variety info is required for the rounding precision and is checked only after both
            // prices.
            if (variety == null) return false;
            // Digits for rounding are derived from the variety's price step.
            var format = MathHelper.GetFormat(variety.PriceStep);
            var realDifferencePrice = Math.Round(position.OpenAvgPrice == 0 ? 0 : (realtimeProfitPrice - position.OpenAvgPrice), format);      //估算持仓盈亏
            // TAS volume is excluded from the profit figures. For example, Position 5, TasPosition
            // 2, open average 3500, last 3510 and coefficient 10 give 10 × 3 × 10 = 300, and a
            // short position gives -300.
            var floatPrice = Math.Round(position.OpenAvgPrice == 0 ? 0 : (realtimeProfitPrice - position.OpenAvgPrice) * (position.Position - position.TasPosition) * VarietyManager.GetTradeCoefficient(new Code_F(position.Symbol, position.Exchange)), format);
            var dropIncomeFloat = Math.Round(position.HoldAvgPrice == 0 ? 0 : (markToMarketPrice - position.HoldAvgPrice) * (position.Position - position.TasPosition) * VarietyManager.GetTradeCoefficient(new Code_F(position.Symbol, position.Exchange)), format);

            // The sign is flipped after rounding, so long and short figures have the same
            // magnitude.
            if (position.PosSide == PosSide.Short)
            {
                realDifferencePrice *= -1;
                floatPrice *= -1;
                dropIncomeFloat *= -1;
            }
            double profitRatio = BaseTypeExtensions.Divide(floatPrice, position.Margin);
            //市值
            var marketvalue = markToMarketPrice * position.Position * VarietyManager.GetTradeCoefficient(new Code_F(position.Symbol, position.Exchange));

            // Market value uses the full Position, TAS included; short Option and StockOption
            // positions carry a negative value.
            if (position.ProductClass == ProductClass.Option || position.ProductClass == ProductClass.StockOption)
            {
                if (position.PosSide == PosSide.Short)
                {
                    marketvalue = marketvalue * -1;
                }
            }
            position.DropIncome = dropIncomeFloat;
            position.DropIncomeFloat = floatPrice;
            position.MarketValue = marketvalue;
            position.PositionInfoEx.ProfitUnit = realDifferencePrice;
            position.PositionInfoEx.ProfitRatio = profitRatio;
            return true;

        }

        private static double ResolveRealtimeProfitPrice(QuoteInfo quote)
        {
            // Null gives NaN. Otherwise the last price is used, or the previous close when the
            // last price is NaN or zero; that close may itself be NaN or zero, which callers
            // reject.
            if (quote == null)
            {
                return double.NaN;
            }
            return double.IsNaN(quote.LastPrice) || quote.LastPrice == 0 ? quote.PreClosePx : quote.LastPrice;
        }

        private static double ResolveMarkToMarketPrice(QuoteInfo quote, VarietyInfo variety)
        {
            if (quote == null)
            {
                return double.NaN;
            }
            // Inside the settlement window this prefers the settlement price, then the last price,
            // then the previous settlement price. Outside it, the realtime price is used.
            if (UseSettlementPx(variety))
            {
                if(double.IsNaN(quote.SettlementPx) || quote.SettlementPx == 0)
                {
                    if(!double.IsNaN(quote.LastPrice) && quote.LastPrice != 0)
                    {
                        return quote.LastPrice;
                    }
                    return quote.PreSettlementPx;
                }
                return quote.SettlementPx;
            }
            return ResolveRealtimeProfitPrice(quote);
        }

        private bool UpdateArbitrageProfitByQuote(PositionInfo position, Code_F code, string updatedSymbol, QuoteInfo spreadQuote = null)
        {
            // Requires arbitrage info on the position and leg codes that can be parsed from the
            // combination code.
            if (position.PosArbiInfo == null || !code.TryGetLegCodes(out var firstLeg, out var secondLeg))
            {
                return false;
            }

            // Only pushes for the combination itself or one of its two legs trigger recalculation.
            if (updatedSymbol != position.Symbol
                && updatedSymbol != firstLeg.InstrumentId
                && updatedSymbol != secondLeg.InstrumentId)
            {
                return false;
            }

            VarietyManager.VarietyInfos.TryGetValue(firstLeg.GetVarietyCode(), out var firstVariety);
            VarietyManager.VarietyInfos.TryGetValue(secondLeg.GetVarietyCode(), out var secondVariety);
            // Both legs' variety info is needed for contract sizes; without it the position is
            // left unchanged.
            if (firstVariety == null || secondVariety == null)
            {
                return false;
            }

            // When both legs have the same contract size per lot (TradeUnit × BidUnit), profit
            // comes from the combination's own spread quote, fetched from the cache when none was
            // passed. Otherwise each leg is priced from its own quote.
            if (firstVariety.TradeUnit * firstVariety.BidUnit == secondVariety.TradeUnit * secondVariety.BidUnit)
            {
                if (spreadQuote == null && !this._quoteService.GetQuoteInfo(position.Symbol, position.Exchange, out spreadQuote))
                {
                    return false;
                }

                return TryUpdateArbitrageProfit(position, spreadQuote, firstVariety, secondVariety, null, null);
            }

            if (!this._quoteService.GetQuoteInfo(firstLeg.InstrumentId, firstLeg.Exchange, out var firstLegQuote)
                || !this._quoteService.GetQuoteInfo(secondLeg.InstrumentId, secondLeg.Exchange, out var secondLegQuote))
            {
                return false;
            }

            return TryUpdateArbitrageProfit(position, null, firstVariety, secondVariety, firstLegQuote, secondLegQuote);
        }

        internal static bool TryUpdateArbitrageProfit(
            PositionInfo position,
            QuoteInfo quote,
            VarietyInfo firstVariety,
            VarietyInfo secondVariety,
            QuoteInfo firstLegQuote,
            QuoteInfo secondLegQuote)
        {
            // Internal and static, so it depends only on its arguments. It returns false and
            // leaves the position untouched whenever any input price is unusable.
            var arbitrageInfo = position.PosArbiInfo;
            if (arbitrageInfo == null)
            {
                return false;
            }

            double totalDropProfit;
            // Equal sizes value the spread against PriceDiff. For example, long 2 combinations
            // with PriceDiff 50, spread last 58 and size 10 give (58 - 50) × 2 × 10 = 160.
            if (firstVariety.TradeUnit * firstVariety.BidUnit == secondVariety.TradeUnit * secondVariety.BidUnit)
            {
                if (!TryCalculateArbitrageLegProfit(position.PosSide, position.Position, arbitrageInfo.PriceDiff, quote, firstVariety, out totalDropProfit))
                {
                    return false;
                }
            }
            else
            {
                // The second leg is held in the opposite direction. For example, long 1 with first
                // leg 100 → 104 at size 10 gives 40, and a short second leg 200 → 201 at size 5
                // gives -5, for 35 in total.
                var secondPosSide = position.PosSide == PosSide.Long ? PosSide.Short : PosSide.Long;
                if (!TryCalculateArbitrageLegProfit(position.PosSide, position.Position, arbitrageInfo.FirstLegAvgPrice, firstLegQuote, firstVariety, out var firstDropProfit)
                    || !TryCalculateArbitrageLegProfit(secondPosSide, position.Position, arbitrageInfo.SecondLegAvgPrice, secondLegQuote, secondVariety, out var secondDropProfit))
                {
                    return false;
                }

                totalDropProfit = firstDropProfit + secondDropProfit;
            }

            // Non-finite totals are discarded, so the previous figure stays.
            if (!double.IsFinite(totalDropProfit))
            {
                return false;
            }

            // Only DropIncomeFloat is set; margin, market value and ratios of combination
            // positions are not touched here.
            position.DropIncomeFloat = totalDropProfit;
            return true;
        }

        private static bool UpdateStockProfitByQuote(PositionInfo position, QuoteInfo quote, AssetInfo assetInfo)
        {
            // Falls back to the previous close only when the last price is NaN; a zero last price
            // is used as is.
            double lastPrice = quote.LastPrice;
            if (double.IsNaN(lastPrice))
            {
                lastPrice = quote.PreClosePx;
                if (double.IsNaN(lastPrice))
                {
                    return false;
                }
            }

            // For example, 100 shares at average 10 with last 10.5 give a float profit of 50, a
            // ratio of 0.05 and a market value of 1050.
            var floatPrice = (lastPrice - position.OpenAvgPrice) * position.Position;

            // 股票暂时只有一个原始持仓方向 PosSide 是多
            if (position.PosSide == PosSide.Short)
            {
                floatPrice *= -1;//Short时是 股票的平仓盈亏 需要为负
            }
            // Ratio of the price change to the open average, through BaseTypeExtensions.Divide.
            position.PositionInfoEx.ProfitRatio = BaseTypeExtensions.Divide(lastPrice - position.OpenAvgPrice, position.OpenAvgPrice); ;
            position.DropIncomeFloat = Math.Round(floatPrice, 3);
            position.MarketValue = lastPrice * position.Position;
            // Stores the raw quote last price, even when the previous close was used for the
            // figures above.
            position.PositionInfoEx.LastPrice = quote.LastPrice.ToDecimal();
            // Today's profit is measured against the previous close and rounded to three decimals.
            position.PositionInfoEx.TodayProfit = Math.Round((lastPrice - quote.PreClosePx) * position.Position, 3).ToDecimal();
            // Plain division here, unlike the Divide helper used for the other ratios.
            position.PositionInfoEx.PositionRatio = position.MarketValue / assetInfo.CurrentBalance;
            return true;
        }

        private static bool TryCalculateArbitrageLegProfit(PosSide posSide, int position, double posPrice, QuoteInfo quote, VarietyInfo variety, out double profit)
        {
            // Profit is zero whenever false is returned.
            profit = 0;
            // Falls back to the previous close only when the last price is NaN; a null quote gives
            // NaN and is rejected by the finiteness check.
            var lastPrice = quote == null ? double.NaN : (double.IsNaN(quote.LastPrice) ? quote.PreClosePx : quote.LastPrice);
            if (!double.IsFinite(lastPrice) || !double.IsFinite(posPrice))
            {
                return false;
            }

            // Contract size is TradeUnit × BidUnit; a short side negates the result.
            profit = (lastPrice - posPrice) * position * variety.TradeUnit * variety.BidUnit;
            if (posSide == PosSide.Short)
            {
                profit = -profit;
            }
            return true;
        }

        private bool UpdateOptionDollarGreeksByQuote(Code_F optionCode, PositionInfo item, QuoteInfo targetContractquote)
        {
            VarietyManager.VarietyInfos.TryGetValue(optionCode.GetVarietyCode(), out var optionVariety);
            // Needs the option's variety info for contract size and Greeks from
            // OptionGreekManager; the keys Vega, Theta, Rho, Delta and Gamma are read by direct
            // indexing.
            if (optionVariety == null) return false;
            if (!OptionGreekManager.TryGetOptionGreekValue(optionCode, out var optionGreeks)) return false;

            //持仓希腊值
            var vega = optionGreeks["Vega"] * item.Position;
            // Position Greeks are per-unit Greeks times the held quantity.
            var theta = optionGreeks["Theta"] * item.Position;
            var rho = optionGreeks["Rho"] * item.Position;
            var delta = optionGreeks["Delta"] * item.Position;
            var gamma = optionGreeks["Gamma"] * item.Position;

            // Any side other than Long is treated as short and negated.
            item.OptionInfo.Vega = item.PosSide == PosSide.Long ? vega : vega * -1;
            item.OptionInfo.Theta = item.PosSide == PosSide.Long ? theta : theta * -1;
            item.OptionInfo.Rho = item.PosSide == PosSide.Long ? rho : rho * -1;
            item.OptionInfo.Delta = item.PosSide == PosSide.Long ? delta : delta * -1;
            item.OptionInfo.Gamma = item.PosSide == PosSide.Long ? gamma : gamma * -1;

            //持仓美元值
            var dollarVega = optionGreeks["Vega"] * item.Position * optionVariety.TradeUnit * optionVariety.BidUnit;
            // Dollar Vega, Theta and Rho are Greek × position × contract size and need no price.
            var dollarTheta = optionGreeks["Theta"] * item.Position * optionVariety.TradeUnit * optionVariety.BidUnit;
            var dollarRho = optionGreeks["Rho"] * item.Position * optionVariety.TradeUnit * optionVariety.BidUnit;

            item.OptionInfo.DollarVega = item.PosSide == PosSide.Long ? dollarVega : dollarVega * -1;
            item.OptionInfo.DollarTheta = item.PosSide == PosSide.Long ? dollarTheta : dollarTheta * -1;
            item.OptionInfo.DollarRho = item.PosSide == PosSide.Long ? dollarRho : dollarRho * -1;
            // Underlying price is the last price, or the previous close when it is NaN. If both
            // are NaN, the values above are already written while dollar Delta and Gamma keep
            // their old values and false is returned.
            var lastPrice = !double.IsNaN(targetContractquote.LastPrice) ? targetContractquote.LastPrice : targetContractquote.PreClosePx;
            if (double.IsNaN(lastPrice)) return false;

            // For example, Delta 0.5, price 4000, 2 lots and size 10 give 40000; Gamma 0.001 gives
            // 0.001 × 4000² × 2 × 10 / 100 = 3200.
            var dollarDelta = optionGreeks["Delta"] * lastPrice * item.Position * optionVariety.TradeUnit * optionVariety.BidUnit;
            var dollarGamma = (optionGreeks["Gamma"] * lastPrice * lastPrice * item.Position * optionVariety.TradeUnit * optionVariety.BidUnit) / 100;

            item.OptionInfo.DollarDelta = item.PosSide == PosSide.Long ? dollarDelta : dollarDelta * -1;
            item.OptionInfo.DollarGamma = item.PosSide == PosSide.Long ? dollarGamma : dollarGamma * -1;

            return true;

        }
        /// <summary>
        /// 是否使用结算价(日盘收盘一小时后至开盘前五分钟内使用)
        /// </summary>
        /// <param name="variety"></param>
        /// <returns></returns>
        public static bool UseSettlementPx(VarietyInfo variety)
        {
            // The window starts 3600 seconds after the last day session ends and is measured
            // against server time.
            return PositionDataCenter.IsClosedTime(variety, DateTimeService.ServerTime, 60 * 60);
        }

        private static bool IsClosedTime(VarietyInfo variety, DateTime dateTime, int backwardSecond)
        {
            // Without variety info or trading segments, the settlement window never applies.
            if (variety == null) return false;
            if (variety.TradeTimeList == null || variety.TradeTimeList.Count == 0) return false;
            // Only the time of day is compared; the date is ignored.
            var currentTimeSpan = dateTime.TimeOfDay;
            var time_5 = new TimeSpan(0, -5, 0);
            var nightBackwardSecond = new TimeSpan(0, 0, backwardSecond);
            // Day open minus five minutes and day close plus backwardSecond. At least one
            // non-night segment must exist, or First and Last throw.
            var startOpenTimeSpan = variety.TradeTimeList.First(x => !x.IsNight).StartTime.Add(time_5);
            var endCloseTimeSpan = variety.TradeTimeList.Last(x => !x.IsNight).EndTime.Add(nightBackwardSecond);
            //夜盘的品种
            if (variety.IsNightTrading)
            {
                // For night varieties the window runs strictly between day close plus the offset
                // and night start minus five minutes. With a 15:00 close and a 21:00 night start,
                // that is 16:00 to 20:55.
                var nightStartTime = variety.TradeTimeList.First(x => x.IsNight).StartTime.Add(time_5);
                if (currentTimeSpan < nightStartTime && currentTimeSpan > endCloseTimeSpan)  
                {
                    return true;
                }
            }
            else
            {
                // For day-only varieties the window is after close plus the offset or before open
                // minus five minutes; with 09:00 to 15:00 that means after 16:00 or before 08:55.
                if (currentTimeSpan > endCloseTimeSpan || currentTimeSpan < startOpenTimeSpan)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 股票订单的成交和撤单刷新冻结
        /// </summary>
        /// <param name="account"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        private bool UpdateStockPositionInfo(BrokerAccount account, OrderInfo order)
        {
            // Matches the net-side row by symbol only. A submitted sell freezes its full quantity,
            // capped at Position. A cancelled sell releases its unfilled remainder, floored at
            // zero. True is returned once a row is found, whatever the status or side.
            bool result = false;
            lock (this._objLock)
            {
                if (!this._positionInfos.TryGetValue(account, out var infos))
                {
                    return result;
                }
                var code = new Code_F(order.Symbol, order.Exchange);
                var index = infos.FindIndex(x => x.Symbol == order.Symbol && x.PosSide == PosSide.Net);
                if (index < 0)
                {
                    return result;
                }
                var posInfo = infos[index];
                // Unfilled remainder, for example quantity 10 with 3 filled gives 7.
                var combineVolume = order.Quantity - order.Filled;
                if (order.Status == OrderStatus.Submitted && order.OrderSide == OrderSide.Sell)
                {
                    posInfo.Frozen += order.Quantity;
                    if (posInfo.TodayEnablePosition < 0) posInfo.TodayEnablePosition = 0;
                    if (posInfo.Frozen > posInfo.Position)
                    {
                        posInfo.Frozen = posInfo.Position;
                    }

                }
                else if (order.Status == OrderStatus.Canceled && order.OrderSide == OrderSide.Sell)
                {
                    posInfo.Frozen -= combineVolume;

                    if (posInfo.TodayEnablePosition > posInfo.TodayPositon)
                    {
                        posInfo.TodayEnablePosition = posInfo.TodayPositon;
                    }
                    if (posInfo.Frozen < 0) posInfo.Frozen = 0;
                }

            }
            return true;
        }
        /// <summary>
        /// 更新持仓可平量
        /// </summary>
        /// <param name="account"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        private bool UpdatePositionInfo(BrokerAccount account, OrderInfo order)
        {
            bool result = false;
            lock (this._objLock)
            {
                // A buy close targets a short position and a sell close a long one.
                var posSide = order.OrderSide == OrderSide.Buy ? PosSide.Short : PosSide.Long;
                if (!this._positionInfos.TryGetValue(account, out var infos))
                {
                    return result;
                }
                // Adjusts the order's own symbol. For combinations it also adjusts the first leg
                // on the same side and the second leg on the opposite side, which uses its own
                // offset and hedge flag when LegSecondOffset is set. The result is true if any row
                // matched.
                result |= UpdatePositionInfo(account, order, infos, order.Symbol, posSide, order.Offset, order.HedgeFlag);
                var code = new Code_F(order.Symbol, order.Exchange);
                if (code.ProductClass == ProductClass.Arbitrage)
                {
                    var firstSymbol = code.GetLegSymbol(0);
                    result |= UpdatePositionInfo(account, order, infos, firstSymbol, posSide, order.Offset, order.HedgeFlag);

                    var secondSymbol = code.GetLegSymbol(1);
                    var secondPosSide = posSide == PosSide.Short ? PosSide.Long : PosSide.Short;
                    var useSecondLegSide = order.LegSecondOffset != Offset.None;
                    var secondOffset = useSecondLegSide ? order.LegSecondOffset : order.Offset;
                    var secondHedgeFlag = useSecondLegSide ? order.LegSecondHedgeFlag : order.HedgeFlag;
                    result |= UpdatePositionInfo(account, order, infos, secondSymbol, secondPosSide, secondOffset, secondHedgeFlag);
                }
                return result;
            }
        }

        /// <summary>
        /// 更新持仓可平量
        /// </summary>
        /// <param name="account"></param>
        /// <param name="order"></param>
        /// <param name="infos"></param>
        /// <param name="symbol"></param>
        /// <param name="posSide"></param>
        /// <param name="offset"></param>
        /// <param name="hedgeFlag"></param>
        /// <returns></returns>
        private bool UpdatePositionInfo(BrokerAccount account, OrderInfo order, List<PositionInfo> infos, string symbol, PosSide posSide, Offset offset, HedgeFlag hedgeFlag)
        {
            PositionInfo posInfo = null;
            // Matches symbol, side and hedge flag. For a TAS code the match is redone on the
            // related future symbol, without the hedge flag.
            var index = infos.FindIndex(x => x.Symbol == symbol && x.PosSide == posSide && x.HedgeFlag == hedgeFlag);

            var code = new Code_F(symbol, order.Exchange);
            if (code.IsTAS())
            {
                index = infos.FindIndex(x => x.Symbol == code.GetTASFutureSymbol() && x.PosSide == posSide);
            }
            if (index < 0) return false;
            posInfo = infos[index];
            // Unfilled remainder of the order, used for today-closable and frozen adjustments.
            var combineVolume = order.Quantity - order.Filled;
            //判断是否符合锁仓逻辑
            //平今可平量 = 总持仓中可开对冲的数量
            //平昨可平量 = 总持仓 - 平今可平量 - 冻结
            var enableClose = offset;
            var allowClose = 0;
            // When the caller's IsMoNi is false and the exchange is SHFE or INE, only CloseToday
            // orders consume today-closable volume, by their unfilled amount. The cast result is
            // not null-checked.
            var forceCloseFlag = !(TradeCallerManager.Instance.Get(account) as TradeCaller).IsMoNi() && (posInfo.Exchange == Exchange_F.SHFE || posInfo.Exchange == Exchange_F.INE);
            if (forceCloseFlag)
            {
                allowClose = enableClose != Offset.CloseToday ? 0 : combineVolume;
            }
            else
            {
                // Elsewhere, volume beyond what yesterday's holdings can cover comes out of today.
                // For example, Position 10, TodayPositon 4 and Frozen 2 leave 4
                // yesterday-closable; an order of 6 takes 2 from today, and an order of 3 takes
                // none.
                var closeYesterdayCount = posInfo.Position - posInfo.TodayPositon - posInfo.Frozen;
                closeYesterdayCount = closeYesterdayCount >= 0 ? closeYesterdayCount : 0;
                var lockCount = closeYesterdayCount - combineVolume;
                allowClose = lockCount <= 0 ? lockCount * -1 : 0;
            }

            if (order.Status == OrderStatus.Submitted)
            {
                // Submission lowers today-closable, floored at zero, and freezes the full
                // quantity, capped at Position.
                posInfo.TodayEnablePosition -= allowClose;
                posInfo.Frozen += order.Quantity;
                if (posInfo.TodayEnablePosition < 0) posInfo.TodayEnablePosition = 0;
                if (posInfo.Frozen > posInfo.Position)
                {
                    posInfo.Frozen = posInfo.Position;
                }
            }
            else if (order.Status == OrderStatus.Canceled)
            {
                // Cancellation restores today-closable, capped at TodayPositon, and unfreezes only
                // the unfilled remainder, floored at zero.
                posInfo.TodayEnablePosition += allowClose;
                posInfo.Frozen -= combineVolume;
                if (posInfo.TodayEnablePosition > posInfo.TodayPositon)
                {
                    posInfo.TodayEnablePosition = posInfo.TodayPositon;
                }
                if (posInfo.Frozen < 0) posInfo.Frozen = 0;
            }
            return true;
        }

        private void LogInfo(List<PositionInfo> positions, BrokerAccount account, string source, bool isNeedArbitrage)
        {
            // Logs only the account, the position count and the arbitrage flag; source is not
            // written.
            LogHelper.Trade.LogInfo($"{account.AccountID} position {positions.Count} needArbitrage {isNeedArbitrage}");
        }

        /// <summary>
        /// 合并套利单腿成交导致原持仓套利单持仓盈亏不准确
        /// </summary>
        /// <param name="obj"></param>
        private void RefreshArbitragePosition(BrokerAccount account, TransactionInfo obj)
        {
            try
            {
                // Returns quietly when the account has no cached positions; exceptions from the
                // scan or the query start are logged.
                if (!this._positionInfos.TryGetValue(account, out var positions))
                {
                    return;
                }

                var combinePositions = positions.FindAll(x => x.ProductClass == ProductClass.Arbitrage);
                foreach (var x in combinePositions)
                {
                    // Closing a long combination sells the first leg and buys the second; closing
                    // a short one does the reverse.
                    var firstOpSide = x.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
                    var secondOpSide = x.PosSide == PosSide.Short ? OrderSide.Sell : OrderSide.Buy;
                    var code = new Code_F(x.Symbol, x.Exchange);
                    if (!code.TryGetLegCodes(out var codeFirstLeg, out var codeSecondLeg))
                    {
                        continue;
                    }

                    // A fill on a leg symbol with the matching closing side starts one arbitrage
                    // re-query without awaiting it, then stops scanning.
                    if (codeFirstLeg.InstrumentId == obj.Symbol && obj.OrderSide == firstOpSide
                        || codeSecondLeg.InstrumentId == obj.Symbol && obj.OrderSide == secondOpSide)
                    {
                        this.Request(account, "SingleLeg OnOrderChanged", true);
                        break;
                    }
                }
                
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError(ex.ToString());
            }
        }
        private void UpdateCombinePositionFrozen(BrokerAccount account, List<PositionInfo> combinePositions)
        {
            // Applies only to RTS and CTP counters, and only when at least one open closing
            // arbitrage order exists.
            var counter = CompanyCollection.GetCounter(account);
            if (counter.CounterType != CounterType.RTS && counter.CounterType != CounterType.CTP)
            {
                return;
            }
            // Open closing orders are taken from the order center's list for the account.
            var orderInfos = DataCenterManger.OrderCenter.Get(account).FindAll(r => r.IsOpen() && r.Offset != Offset.Open && r.Offset != Offset.None);
            if(!orderInfos.Any(r => r.ProductClass == ProductClass.Arbitrage))
            {
                return;
            }
            foreach (var combinePos in combinePositions)
            {
                if (combinePos.ProductClass != ProductClass.Arbitrage)
                {
                    continue;
                }
                var oSide = combinePos.PosSide == PosSide.Long ? OrderSide.Sell : OrderSide.Buy;
                // Frozen is the unfilled quantity of open closing orders on the same combination
                // and closing side, capped at Position. For example, long 5 with sell orders of 3
                // (1 filled) and 4 gives 2 + 4 = 6, so Frozen is 5.
                var frozen = orderInfos.FindAll(r => r.Symbol == combinePos.Symbol && r.OrderSide == oSide).Sum(r => r.Quantity - r.Filled);
                combinePos.Frozen = Math.Min(frozen, combinePos.Position);
            }
        }
        private bool ComparePositions(List<PositionInfo> left, List<PositionInfo> right)
        {
            // Two nulls or two empty lists count as equal; one null, or lists of different length,
            // do not.
            if (left == null && right == null) return true;
            if (left == null || right == null) return false;
            if (left.Count == 0 && right.Count == 0) return true;
            if (left.Count != right.Count) return false;
            foreach (var pos in left)
            {
                // Each left entry needs a right entry with the same symbol, exchange, side and
                // quantity; frozen volume and prices are ignored, and matches are not paired one
                // to one.
                if (right.Where(r => r.Symbol == pos.Symbol && r.Exchange == pos.Exchange && r.PosSide == pos.PosSide && r.Position == pos.Position).
                    FirstOrDefault() == null)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
