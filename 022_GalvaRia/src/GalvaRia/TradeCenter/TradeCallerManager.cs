/*
 * Keeps one process-wide registry of logged-in trade callers, at most one per broker account, and
 * tracks which caller is current and which accounts are disconnected. AddTradeCaller and Logout
 * change the caller list under a shared lock. They also hook each caller's connect and disconnect
 * events to private handlers here and register or unregister the caller with the data center and
 * the caller service. Those handlers keep the disconnected-account set, forward the raw events,
 * and raise TradeConnectionStateChanged only when an account enters or leaves that set. Events are
 * raised after the lock is released, so subscribers never run while holding it.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.TradeAdapter;
using ResultInfo = GalvaRia.Model.ResultInfo;

namespace GalvaRia.TradeCenter
{
    public class TradeCallerManager : ITradeCallerManager, ITradeReconnectNotificationService
    {
        /// <summary>
        /// Guarded by _objLock in most accessors; AddTradeCaller keeps it free of two callers whose
        /// BrokerAccount compares equal with ==.
        /// </summary>
        protected List<TradeCaller> TradeCallers { get; private set; } = new ();

        private static TradeCallerManager _instance;
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Guards both TradeCallers and _disconnectedAccounts, so membership and connection state
        /// change together.
        /// </summary>
        private readonly object _objLock = new object();
        /// <summary>
        /// Accounts whose caller reported a disconnect and has not reconnected or been logged out;
        /// an empty set means every registered caller is connected.
        /// </summary>
        private readonly HashSet<BrokerAccount> _disconnectedAccounts = new();
        private TradeCaller _current;
        private Action<TradeCaller>? _traderBeforeChanged;

        public static TradeCallerManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two racing threads from both constructing one.
                if (_instance is null)
                {
                    lock (_instanceLock)
                    {
                        if(_instance is null)
                        {
                            _instance = new TradeCallerManager();
                        }
                    }
                }
                return _instance;
            }
        }

	        public TradeCaller CurrentCaller
	        {
	            get
	            {
	                return _current;
	            }
	            private set
	            {
	                // Re-setting the same instance raises nothing; null is accepted, as when
	                // Logout removes the last caller, and subscribers then receive a null account.
	                if (ReferenceEquals(_current, value))
	                {
	                    return;
	                }
	                _current = value;
	                try
	                {
	                    // _current is already assigned, so a throwing subscriber is logged and
	                    // does not undo the switch.
	                    CurrentAccountChanged?.Invoke(value?.BrokerAccount);
	                }
	                catch (Exception ex)
	                {
	                    LogHelper.Trade.LogError("CurrentAccountChanged Exception:" + ex.ToString());
	                }
	            }
	        }

        ITradeCaller ITradeCallerManager.CurrentCaller => this.CurrentCaller;

        public event Action<TradeCaller>? TraderBeforeChanged
        {
            add => _traderBeforeChanged += value;
            remove => _traderBeforeChanged -= value;
        }

        public event Action<BrokerAccount>? CurrentAccountChanged;
        public event Action<BrokerAccount, bool>? AccountLoginChanged;
        public event Action<BrokerAccount, string>? OnConnected;
        public event Action<BrokerAccount, string>? OnDisConnected;
        public event Action<bool>? TradeConnectionStateChanged;

        public bool IsAllTradeConnected
        {
            get
            {
                lock (_objLock)
                {
                    // Also true when no callers are registered at all.
                    return _disconnectedAccounts.Count == 0;
                }
            }
        }

        public IReadOnlyList<string> DisconnectedAccountLabels
        {
            get
            {
                lock (_objLock)
                {
                    // Returns a copied list, so callers can iterate it without holding the lock; a
                    // null AccountID appears as an empty string.
                    return _disconnectedAccounts.Select(x => x.AccountID ?? string.Empty).ToList();
                }
            }
        }

        /// <summary>
        /// Yields null despite the null-forgiving operator when there is no current caller.
        /// </summary>
        public BrokerAccount CurrentAccount => this.CurrentCaller?.BrokerAccount!;

        public List<BrokerAccount> GetAccounts()
        {
            lock (_objLock)
            {
                return this.TradeCallers.Select(x => x.BrokerAccount).ToList();
            }
        }

        public bool Exists(BrokerAccount account)
        {
            if (account is null) 
                return false;
            lock (_objLock)
            {
                // Matches with the same == comparison that Get, AddTradeCaller and Logout use.
                return this.TradeCallers.Exists(x => x.BrokerAccount == account);
            }
        }

        public CounterType? GetCounterType(BrokerAccount account)
        {
            return Get(account)?.CounterType;
        }

        public void SetCurrentAccount(BrokerAccount account, bool isRefreshData = false)
        {
            // An account that is not in the pool only logs a warning and leaves the current caller
            // unchanged.
            var caller = Get(account);
            if (caller is null)
            {
                LogHelper.Trade.LogWarn("SetCurrentAccount 忽略：账户不在登录池中 " + account?.AccountID);
                return;
            }
            this.SetCurrentCaller(caller, isRefreshData);
        }

        public void SetCurrentCaller(ITradeCaller tradeCaller, bool isRefreshData = false)
        {
            // Implementations other than TradeCaller are ignored without any log or event.
            if (tradeCaller is TradeCaller caller)
            {
                LogHelper.Trade.LogInfo("SetCurrentCaller :" + caller.BrokerAccount?.ToString());
                this.CurrentCaller = caller;

                // AddTradeCaller calls this without refresh, so only explicit selections reload
                // data.
                if (isRefreshData)
                    DataCenterManger.RefreshData(caller, "TradeCurrentAccountChanged");
            }
        }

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
            // Reads the count without taking _objLock.
            return this.TradeCallers.Count;
        }

        public Counter? GetCurrentCounter()
        {
            if (CurrentCaller?.BrokerAccount == null)
                return null;
            // Resolves the company first, then the counter inside it; returns null if either
            // lookup finds nothing.
            var company = CompanyCollection.Companies.Find(x => x.CompanyID == CurrentCaller.BrokerAccount.CompanyID);
            return company?.CounterList.Find(x => x.CounterID == CurrentCaller.BrokerAccount.CounterID);
        }

        public List<ITradeCaller> GetTradeCallers()
        {
            lock (_objLock)
            {
                return this.TradeCallers.Cast<ITradeCaller>().ToList();
            }
        }

        public ITradeCaller? Get(BrokerAccount account)
        {
            lock (_objLock)
            {
                return this.TradeCallers.Find(x => x.BrokerAccount == account);
            }
        }

        public ResultInfo AddTradeCaller(ITradeCaller trade)
        {
            if (trade is not TradeCaller tradeCaller)
                return new ResultInfo(-1, "无效的交易调用者");

            var recovered = false;
            var allConnected = false;

            lock (_objLock)
            {
                // A duplicate returns an error result before anything is added, subscribed or
                // registered.
                if (this.TradeCallers.FindIndex(x => x.BrokerAccount == tradeCaller.BrokerAccount) >= 0)
                    return new ResultInfo(-1, "链接已存在");

                this.TradeCallers.Add(tradeCaller);
                // An account that is still marked disconnected is removed from the disconnected
                // set here. The state event fires only for such a recovery.
                recovered = _disconnectedAccounts.Remove(tradeCaller.BrokerAccount);
                // Captured inside the lock so the value passed to the state event matches this
                // removal.
                allConnected = _disconnectedAccounts.Count == 0;

                // Subscribes before registering, so disconnects reported after this point update
                // _disconnectedAccounts.
                SubscribeTradeCallerConnectionEvents(tradeCaller);
                DataCenterManger.Register(tradeCaller);
                TradeCallerService.Instance.Register(tradeCaller);
            }

            // The new caller always becomes current, so CurrentAccountChanged follows
            // AccountLoginChanged; adding A then B leaves B current. Exceptions from
            // AccountLoginChanged subscribers are not caught here.
            AccountLoginChanged?.Invoke(tradeCaller.BrokerAccount, true);
            SetCurrentCaller(tradeCaller);

            if (recovered)
            {
                FireTradeConnectionStateChanged(allConnected);
            }

            return new ResultInfo();
        }

        public void LogoutAll()
	    {
	        // Iterates over a copy because Logout removes entries from TradeCallers while the loop
	        // runs.
	        List<TradeCaller> TradeCallersCopy = new List<TradeCaller>();
	        this.TradeCallers?.ForEach(o => { TradeCallersCopy.Add(o); });
	        TradeCallersCopy?.ForEach(o => { this.Logout(o.BrokerAccount); });
	    }

        public bool Logout(BrokerAccount account, bool disposeImmediately = false)
        {
            TradeCaller? trader = null;
            TradeCaller? newCurrent = null;
            var removedCurrent = false;
            var recovered = false;
            var allConnected = false;

            lock (_objLock)
            {
                // Returns false with no side effects when the account has no caller.
                trader = this.TradeCallers.Find(x => x.BrokerAccount == account);
                if (trader == null)
                    return false;

                DataCenterManger.UnRegister(trader);
                TradeCallerService.Instance.UnRegister(trader);
                UnsubscribeTradeCallerConnectionEvents(trader);
                this.TradeCallers.Remove(trader);
                recovered = _disconnectedAccounts.Remove(account);
                allConnected = _disconnectedAccounts.Count == 0;
                // When the current caller is removed, the last remaining one takes over, or null
                // if none remain; with [A, B, C] and B current, logging out B makes C current.
                removedCurrent = CurrentCaller?.BrokerAccount == account;
                if (removedCurrent)
                    newCurrent = this.TradeCallers.LastOrDefault();

            }

            // Assigned outside the lock so CurrentAccountChanged subscribers run unlocked.
            if (removedCurrent)
                CurrentCaller = newCurrent;

            // The caller is stopped synchronously, but unless disposeImmediately is set it is
            // disposed on a thread-pool task after Logout has returned.
            trader.Stop();
            if (disposeImmediately)
            {
                trader.Dispose();
                trader = null;
            }
            else
            {
                // The delay before disposal is 1000 ms for one counter type and 5000 ms for every
                // other.
                int sleepSpan = trader.CounterType == CounterType.OKX ? 1000 : 5000;
                Task.Run(() =>
                {
                    Thread.Sleep(sleepSpan);
                    trader.Dispose();
                    trader = null;
                });
            }

            // Per-account cleanup in optional services, skipped when a service is not registered.
            ServiceLocator.TryGetService<IConditionSwitchService>()?.RemoveAccount(account);
            ServiceLocator.TryGetService<IConditionRequestService>()?.Dispose(account);

            AccountLoginChanged?.Invoke(account, false);
            // Logging out an account that was marked disconnected can restore the all-connected
            // state; with the set {A}, logging out A raises the event with true.
            if (recovered)
            {
                FireTradeConnectionStateChanged(allConnected);
            }
            return true;
        }

        private void SubscribeTradeCallerConnectionEvents(ITradeCaller tradeCaller)
        {
            // Removing before adding keeps a repeated subscribe from attaching the handlers twice.
            tradeCaller.OnConnected -= TradeCaller_OnConnected;
            tradeCaller.OnDisConnected -= TradeCaller_OnDisConnected;
            tradeCaller.OnConnected += TradeCaller_OnConnected;
            tradeCaller.OnDisConnected += TradeCaller_OnDisConnected;
        }

        private void UnsubscribeTradeCallerConnectionEvents(ITradeCaller tradeCaller)
        {
            tradeCaller.OnConnected -= TradeCaller_OnConnected;
            tradeCaller.OnDisConnected -= TradeCaller_OnDisConnected;
        }

        /// <summary>
        /// Every connect is forwarded, but the state event fires only if the account was marked
        /// disconnected; with {A, B} disconnected and A reconnecting, it fires false because B
        /// remains.
        /// </summary>
        private void TradeCaller_OnConnected(BrokerAccount account, string message)
        {
            bool recovered;
            bool allConnected;
            lock (_objLock)
            {
                recovered = _disconnectedAccounts.Remove(account);
                allConnected = _disconnectedAccounts.Count == 0;
            }

            SendOnConnected(account, message);
            if (recovered)
            {
                FireTradeConnectionStateChanged(allConnected);
            }
        }

        private void TradeCaller_OnDisConnected(BrokerAccount account, string message)
        {
            bool firstDisconnect;
            lock (_objLock)
            {
                // HashSet.Add returns false for an account already marked, so the state event
                // fires once per outage while each disconnect message is still forwarded.
                firstDisconnect = _disconnectedAccounts.Add(account);
            }

            SendOnDisConnected(account, message);
            if (firstDisconnect)
            {
                FireTradeConnectionStateChanged(false);
            }
        }

        private void FireTradeConnectionStateChanged(bool allConnected)
        {
            // A local copy keeps a concurrent unsubscribe from nulling the delegate between the
            // check and the call.
            var handlers = TradeConnectionStateChanged;
            if (handlers == null)
                return;

            try
            {
                handlers(allConnected);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("TradeCallerManager TradeConnectionStateChanged Exception:" + ex);
            }
        }
    }
}
