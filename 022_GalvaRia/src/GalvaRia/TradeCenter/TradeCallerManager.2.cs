/*
 * Keeps one shared pool of logged-in trade callers, each matched by broker account, along with
 * which caller is current and which accounts have reported a disconnect. AddTradeCaller puts a
 * caller in the pool, hooks its connect and disconnect events, and registers it with the data
 * center and the caller service, then raises the login event and makes it current. Logout undoes
 * those steps, picks a replacement current caller if needed, stops the caller, and disposes it at
 * once or after a delay. The pool and the disconnected set are changed under tradeStateLocker,
 * while events are raised outside it. Handler exceptions are logged for every raised event except
 * AccountLoginChanged.
 */
using GalvaRia.Logging;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.TradeCenter
{
    public class TradeCallerManager : ITradeCallerManager, ITradeReconnectNotificationService
    {
        private static TradeCallerManager instance;
        private static readonly object locker = new object();
        private readonly object tradeStateLocker = new object();
        /// <summary>
        /// Holds accounts whose caller reported a disconnect and has not since reconnected, been
        /// added again or logged out; an empty set means everything is connected.
        /// </summary>
        private readonly HashSet<BrokerAccount> disconnectedAccounts = new HashSet<BrokerAccount>();
        private TradeCaller currentCaller;
        protected List<TradeCaller> TradeCallers { get; private set; } = new List<TradeCaller>();
        public event Action<TradeCaller> TraderBeforeChanged;
        public event Action<BrokerAccount> CurrentAccountChanged;  //参数为currenAccount
        public event Action<BrokerAccount, bool> AccountLoginChanged;  //参数为account，登录或者注销
        public event Action<BrokerAccount, string> OnConnected;
        public event Action<BrokerAccount, string> OnDisConnected;
        public event Action<bool> TradeConnectionStateChanged;
        /// <summary>
        /// True whenever the set is empty, including when the pool holds no callers at all.
        /// </summary>
        public bool IsAllTradeConnected
        {
            get
            {
                lock (tradeStateLocker)
                {
                    return disconnectedAccounts.Count == 0;
                }
            }
        }
        /// <summary>
        /// Returns a new list built under the lock, so later changes do not affect it; a null
        /// AccountID becomes an empty string.
        /// </summary>
        public IReadOnlyList<string> DisconnectedAccountLabels
        {
            get
            {
                lock (tradeStateLocker)
                {
                    return disconnectedAccounts
                        .Select(account => account.AccountID ?? string.Empty)
                        .ToList();
                }
            }
        }
        /// <summary>
        /// Created lazily; the second null check inside the lock stops a thread that waited on the
        /// lock from building another instance.
        /// </summary>
        public static TradeCallerManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new TradeCallerManager();
                        }
                    }
                }
                return instance;
            }
        }

        public BrokerAccount CurrentAccount
        {
            get { return CurrentCaller?.BrokerAccount; }
        }

        public TradeCaller CurrentCaller
        {
            get
            {
                return currentCaller;
            }
            // Assigning the caller already held does nothing and raises no event; otherwise
            // listeners get the new account, or null when cleared, and a throwing listener is only
            // logged.
            private set
            {
                if (currentCaller == value)
                {
                    return;
                }
                currentCaller = value;
                try
                {
                    CurrentAccountChanged?.Invoke(value?.BrokerAccount);
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError("CurrentAccountChanged Exception:" + ex.ToString());
                }
            }
        }

        ITradeCaller ITradeCallerManager.CurrentCaller
        {
            get { return CurrentCaller; }
        }

        /// <summary>
        /// Builds a new list under the lock, so callers can enumerate it while the pool changes.
        /// </summary>
        public List<BrokerAccount> GetAccounts()
        {
            lock (tradeStateLocker)
            {
                return TradeCallers.Select(item => item.BrokerAccount).ToList();
            }
        }

        public bool Exists(BrokerAccount account)
        {
            if (account == null)
            {
                return false;
            }

            lock (tradeStateLocker)
            {
                return TradeCallers.Exists(caller => caller.BrokerAccount == account);
            }
        }

        /// <summary>
        /// Gives null when the account has no caller in the pool.
        /// </summary>
        public CounterType? GetCounterType(BrokerAccount account)
        {
            ITradeCaller caller = Get(account);
            return caller == null ? null : caller.CounterType;
        }

        /// <summary>
        /// An account outside the pool is logged and ignored, leaving the current caller unchanged.
        /// </summary>
        public void SetCurrentAccount(BrokerAccount account, bool isRefreshData = false)
        {
            ITradeCaller caller = Get(account);
            if (caller == null)
            {
                LogHelper.Trade.LogWarn("SetCurrentAccount 忽略：账户不在登录池中 " + account?.AccountID);
                return;
            }
            SetCurrentCaller(caller, isRefreshData);
        }

        /// <summary>
        /// Null or any ITradeCaller that is not a TradeCaller is ignored silently. The data refresh
        /// runs whenever requested, even if this caller was already current and the setter raised
        /// nothing.
        /// </summary>
        public void SetCurrentCaller(ITradeCaller tradeCaller, bool isRefreshData = false)
        {
            TradeCaller caller = tradeCaller as TradeCaller;
            if (caller == null)
            {
                return;
            }
            LogHelper.Trade.LogInfo("SetCurrentCaller :" + caller.BrokerAccount?.ToString());
            CurrentCaller = caller;
            if (isRefreshData)
            {
                DataCenterManger.RefreshData(caller, "TradeCurrentAccountChanged");
            }
        }

        /// <summary>
        /// Subscriber exceptions are logged here rather than thrown back into the caller that
        /// raised the connect notification.
        /// </summary>
        public void SendOnConnected(BrokerAccount account, string message)
        {
            try
            {
                OnConnected?.Invoke(account, message);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("TradeCallerManager OnConnected Exception:" + ex);
            }
        }

        public void SendOnDisConnected(BrokerAccount account, string message)
        {
            try
            {
                OnDisConnected?.Invoke(account, message);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("TradeCallerManager OnDisConnected Exception:" + ex);
            }
        }

        public int GetTradeCallersCount()
        {
            return TradeCallers.Count;
        }

        /// <summary>
        /// Finds the company by the current account's CompanyID, then the counter by CounterID;
        /// null if there is no current account or the company is not listed.
        /// </summary>
        public Counter GetCurrentCounter()
        {
            if (CurrentCaller?.BrokerAccount == null)
            {
                return null;
            }
            ICompany company = CompanyCollection.Companies.Find(item => item.CompanyID == CurrentCaller.BrokerAccount.CompanyID);
            return company?.CounterList
                .Find(item => item.CounterID == CurrentCaller.BrokerAccount.CounterID);
        }

        public List<ITradeCaller> GetTradeCallers()
        {
            lock (tradeStateLocker)
            {
                return TradeCallers.Cast<ITradeCaller>().ToList();
            }
        }

        /// <summary>
        /// Matches with BrokerAccount's == operator and returns null when nothing matches.
        /// </summary>
        public ITradeCaller Get(BrokerAccount account)
        {
            lock (tradeStateLocker)
            {
                return TradeCallers.Find(caller => caller.BrokerAccount == account);
            }
        }

        #region 添加和删除链接
        /// <summary>
        /// Returns a -1 result and changes nothing for a non-TradeCaller or an account already in
        /// the pool. On success the new caller always becomes current. Example: with the
        /// disconnected set {A}, adding a caller for A empties the set, so
        /// TradeConnectionStateChanged(true) fires after the lock is released.
        /// </summary>
        public ResultInfo AddTradeCaller(ITradeCaller trade)
        {
            TradeCaller caller = trade as TradeCaller;
            if (caller == null)
            {
                return new ResultInfo(-1, "无效的交易调用者");
            }
            bool removedFromDisconnectedSet = false;
            bool allConnected = false;
            lock (tradeStateLocker)
            {
                int index = TradeCallers.FindIndex(item => item.BrokerAccount == caller.BrokerAccount);
                if (index >= 0)
                {
                    return new ResultInfo(-1, "链接已存在");
                }
                TradeCallers.Add(caller);
                // Re-adding an account that was marked disconnected clears that mark, since the
                // fresh caller starts with no disconnect reported.
                removedFromDisconnectedSet = disconnectedAccounts.Remove(caller.BrokerAccount);
                allConnected = disconnectedAccounts.Count == 0;
                BindTradeConnectionEvents(caller);
                DataCenterManger.Register(caller);
                TradeCallerService.Instance.Register(caller);
            }
            // Raised outside the lock and not wrapped in a try, so a throwing listener reaches the
            // code that called AddTradeCaller.
            AccountLoginChanged?.Invoke(caller.BrokerAccount, true);
            SetCurrentCaller(caller);
            if (removedFromDisconnectedSet)
            {
                NotifyTradeConnectionStateChanged(allConnected);
            }
            return new ResultInfo();
        }

        /// <summary>
        /// Iterates a copy because each Logout removes entries from TradeCallers. Every account
        /// uses the delayed dispose.
        /// </summary>
        public void LogoutAll()
        {
            List<TradeCaller> tempList = new List<TradeCaller>();
            TradeCallers?.ForEach(x => tempList.Add(x));
            tempList?.ForEach(x => Logout(x.BrokerAccount));
        }

        /// <summary>
        /// 登出注销账户交易
        /// </summary>
        public bool Logout(BrokerAccount account, bool disposeImmediately = false)
        {
            TradeCaller delCaller = null;
            TradeCaller newCurrentCaller = null;
            bool needSwitchCurrentCaller = false;
            bool removedFromDisconnectedSet = false;
            bool allConnected = false;
            // Unregistering, unhooking events and removing from the pool all happen under one
            // lock, so other readers never see the caller half removed.
            lock (tradeStateLocker)
            {
                delCaller = TradeCallers.Find(caller => caller.BrokerAccount == account);
                if (delCaller == null)
                {
                    return false;
                }
                DataCenterManger.UnRegister(delCaller);
                TradeCallerService.Instance.UnRegister(delCaller);
                UnbindTradeConnectionEvents(delCaller);
                TradeCallers.Remove(delCaller);
                removedFromDisconnectedSet = disconnectedAccounts.Remove(delCaller.BrokerAccount);
                allConnected = disconnectedAccounts.Count == 0;
                // The decision is made under the lock. The replacement is the last caller left in
                // the pool, or null if it is now empty. Example: pool [A, B, C] with B current;
                // logging out B leaves [A, C] and C becomes current.
                needSwitchCurrentCaller = CurrentCaller?.BrokerAccount == account;
                if (needSwitchCurrentCaller)
                {
                    newCurrentCaller = TradeCallers.LastOrDefault(); //  取最后一个
                }
            }
            if (needSwitchCurrentCaller)
            {
                CurrentCaller = newCurrentCaller; //CurrentCaller为空时，需要重新选择
            }
            // Stop runs after the caller has left the pool and its events are unhooked, so nothing
            // it raises from here on reaches this manager's handlers.
            delCaller.Stop();
            if (disposeImmediately)
            {
                delCaller.Dispose();
                delCaller = null;
            }
            else
            {
                // The delay before Dispose is 1000 ms for CTP counters and 5000 ms for any other
                // counter, run on a thread-pool task; disposeImmediately skips the wait.
                int delTime = delCaller.CounterType == CounterType.CTP ? 1000 : 5000;
                Task.Run(()  => 
                {
                    Thread.Sleep(delTime);
                    delCaller.Dispose();
                    delCaller = null;
                });
            }

            //条件单权限与请求通道随登出联动清理
            ServiceLocator.TryGetService<IConditionSwitchService>()?.RemoveAccount(account);
            // Both services are fetched with TryGetService and ?., so logout still completes when
            // either one is not registered.
            ServiceLocator.TryGetService<IConditionRequestService>()?.Dispose(account);

            // Raised for every account that was found, whether or not it was connected.
            AccountLoginChanged?.Invoke(account, false);
            if (removedFromDisconnectedSet)
            {
                NotifyTradeConnectionStateChanged(allConnected);
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Removing the handlers before adding them keeps them from being attached twice if the
        /// same caller is bound again.
        /// </summary>
        private void BindTradeConnectionEvents(ITradeCaller caller)
        {
            caller.OnConnected -= Caller_OnConnected;
            caller.OnDisConnected -= Caller_OnDisConnected;
            caller.OnConnected += Caller_OnConnected;
            caller.OnDisConnected += Caller_OnDisConnected;
        }

        private void UnbindTradeConnectionEvents(ITradeCaller caller)
        {
            caller.OnConnected -= Caller_OnConnected;
            caller.OnDisConnected -= Caller_OnDisConnected;
        }

        /// <summary>
        /// The account is removed under the lock and events are raised after it. OnConnected is
        /// always forwarded, but the state event fires only if the account was marked disconnected.
        /// A first connect of an account that never dropped raises nothing.
        /// </summary>
        private void Caller_OnConnected(BrokerAccount account, string message)
        {
            bool removed = false;
            bool allConnected = false;
            lock (tradeStateLocker)
            {
                removed = disconnectedAccounts.Remove(account);
                allConnected = disconnectedAccounts.Count == 0;
            }
            SendOnConnected(account, message);
            if (removed)
            {
                NotifyTradeConnectionStateChanged(allConnected);
            }
        }

        /// <summary>
        /// HashSet.Add returns false for an account already marked, so repeated disconnects raise
        /// the state event only once. The argument is always false because this account is now
        /// disconnected.
        /// </summary>
        private void Caller_OnDisConnected(BrokerAccount account, string message)
        {
            bool changed = false;
            lock (tradeStateLocker)
            {
                changed = disconnectedAccounts.Add(account);
            }
            SendOnDisConnected(account, message);
            if (changed)
            {
                NotifyTradeConnectionStateChanged(false);
            }
        }

        /// <summary>
        /// Reading the event into a local means the null check and the call act on the same handler
        /// list even if it is changed in between.
        /// </summary>
        private void NotifyTradeConnectionStateChanged(bool isAllConnected)
        {
            Action<bool> handler = TradeConnectionStateChanged;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(isAllConnected);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("TradeCallerManager TradeConnectionStateChanged Exception:" + ex);
            }
        }
    }
}
