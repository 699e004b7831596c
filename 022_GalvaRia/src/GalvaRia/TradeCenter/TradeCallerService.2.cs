/*
 * Forwards trade requests for a broker account to the ITradeCaller that serves it, and re-raises
 * each caller's events to this service's own subscribers. Most public methods find the caller
 * through the caller manager. Three non-generic calls first try the login service's route. When no
 * caller is found, the method returns a result with code -1 and the exited-account message and
 * calls nothing. Register and UnRegister attach or detach this service's forwarders on a caller;
 * the forwarders run the service's event lists inside a try/catch that logs failures. One shared
 * instance is created lazily through Instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;

namespace GalvaRia.TradeCenter
{
    // TradeCallerService 交易调用的服务
    public sealed class TradeCallerService : ITradeCallerService
    {
        // 账号失效公用文案
        private const string AccountExitedMsg = "交易账号已退出";

        // 错误码: -1 账号已退出
        private const int ResultCodeExited = -1;

        /// <summary>
        /// Volatile so that a thread reading it outside the lock in Instance sees a fully
        /// constructed object, not a reference published before construction finished.
        /// </summary>
        private static volatile TradeCallerService _instance;
        private static readonly object InstanceLock = new object();

        /// <summary>
        /// Both providers are called on every lookup, not once at construction, so the manager and
        /// login service are read at call time. A provider that returns null makes the lookup yield
        /// no caller, and the request gets the exited result.
        /// </summary>
        private readonly Func<ITradeCallerManager> _callerManagerProvider;
        private readonly Func<ITradeLoginService> _loginServiceProvider;

        public static TradeCallerService Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists.
                // The inner test, under the lock, stops two threads that both saw null from each
                // building one.
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (_instance == null)
                            _instance = new TradeCallerService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Used only by Instance; it binds the lookups to the shared manager and login service
        /// singletons.
        /// </summary>
        private TradeCallerService()
            : this(() => TradeCallerManager.Instance, () => TradeLoginService.Instance)
        {
        }

        /// <param name="callerManagerProvider">提供 <see cref="ITradeCallerManager"/>。</param>
        public TradeCallerService(Func<ITradeCallerManager> callerManagerProvider)
            : this(callerManagerProvider, () => TradeLoginService.Instance)
        {
        }

        /// <summary>
        /// Either provider can be replaced. Passing null for either throws ArgumentNullException
        /// here at once rather than failing later on the first lookup.
        /// </summary>
        public TradeCallerService(
            Func<ITradeCallerManager> callerManagerProvider,
            Func<ITradeLoginService> loginServiceProvider)
        {
            _callerManagerProvider = callerManagerProvider ?? throw new ArgumentNullException(nameof(callerManagerProvider));
            _loginServiceProvider = loginServiceProvider ?? throw new ArgumentNullException(nameof(loginServiceProvider));
        }

        // === 事件 ===
        private Action<BrokerAccount, string> _onConnected;
        private Action<BrokerAccount, string> _onDisConnected;
        private Action<BrokerAccount, OrderInfo> _onOrderChanged;
        private Action<BrokerAccount, TransactionInfo> _onTransactionChanged;
        private Action<BrokerAccount, ExecOrderInfo> _onExecOrderChanged;
        private Action<BrokerAccount, TradeMsg> _onNotify;
        private Action<BrokerAccount> _onBankBrokerChanged;

        /// <summary>
        /// Each event is stored in a private delegate field that the forwarders below invoke; the
        /// custom accessors update that field without taking a lock.
        /// </summary>
        public event Action<BrokerAccount, string> OnConnected
        {
            // Lock-free update: read the current list, build a new one with the handler added, and
            // CompareExchange it in only if the field still holds what was read. If another thread
            // changed it meanwhile, the returned value differs and the loop retries from that
            // value, so concurrent adds and removes are not lost.
            add { var o = _onConnected; Action<BrokerAccount, string> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onConnected, (Action<BrokerAccount, string>)(c + value), c); } while ((object)o != (object)c); }
            remove { var o = _onConnected; Action<BrokerAccount, string> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onConnected, (Action<BrokerAccount, string>)(c - value), c); } while ((object)o != (object)c); }
        }
        public event Action<BrokerAccount, string> OnDisConnected
        {
            add { var o = _onDisConnected; Action<BrokerAccount, string> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onDisConnected, (Action<BrokerAccount, string>)(c + value), c); } while ((object)o != (object)c); }
            remove { var o = _onDisConnected; Action<BrokerAccount, string> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onDisConnected, (Action<BrokerAccount, string>)(c - value), c); } while ((object)o != (object)c); }
        }
        public event Action<BrokerAccount, OrderInfo> OnOrderChanged
        {
            add { var o = _onOrderChanged; Action<BrokerAccount, OrderInfo> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onOrderChanged, (Action<BrokerAccount, OrderInfo>)(c + value), c); } while ((object)o != (object)c); }
            remove { var o = _onOrderChanged; Action<BrokerAccount, OrderInfo> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onOrderChanged, (Action<BrokerAccount, OrderInfo>)(c - value), c); } while ((object)o != (object)c); }
        }
        public event Action<BrokerAccount, TransactionInfo> OnTransactionChanged
        {
            add { var o = _onTransactionChanged; Action<BrokerAccount, TransactionInfo> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onTransactionChanged, (Action<BrokerAccount, TransactionInfo>)(c + value), c); } while ((object)o != (object)c); }
            remove { var o = _onTransactionChanged; Action<BrokerAccount, TransactionInfo> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onTransactionChanged, (Action<BrokerAccount, TransactionInfo>)(c - value), c); } while ((object)o != (object)c); }
        }
        public event Action<BrokerAccount, ExecOrderInfo> OnExecOrderChanged
        {
            add { var o = _onExecOrderChanged; Action<BrokerAccount, ExecOrderInfo> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onExecOrderChanged, (Action<BrokerAccount, ExecOrderInfo>)(c + value), c); } while ((object)o != (object)c); }
            remove { var o = _onExecOrderChanged; Action<BrokerAccount, ExecOrderInfo> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onExecOrderChanged, (Action<BrokerAccount, ExecOrderInfo>)(c - value), c); } while ((object)o != (object)c); }
        }
        public event Action<BrokerAccount, TradeMsg> Notify
        {
            add { var o = _onNotify; Action<BrokerAccount, TradeMsg> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onNotify, (Action<BrokerAccount, TradeMsg>)(c + value), c); } while ((object)o != (object)c); }
            remove { var o = _onNotify; Action<BrokerAccount, TradeMsg> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onNotify, (Action<BrokerAccount, TradeMsg>)(c - value), c); } while ((object)o != (object)c); }
        }
        public event Action<BrokerAccount> OnBankBrokerChanged
        {
            add { var o = _onBankBrokerChanged; Action<BrokerAccount> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onBankBrokerChanged, (Action<BrokerAccount>)(c + value), c); } while ((object)o != (object)c); }
            remove { var o = _onBankBrokerChanged; Action<BrokerAccount> c; do { c = o; o = System.Threading.Interlocked.CompareExchange(ref _onBankBrokerChanged, (Action<BrokerAccount>)(c - value), c); } while ((object)o != (object)c); }
        }

        /// <summary>
        /// Subscribes this service's forwarders to every event of the caller, so that caller's
        /// events reach this service's subscribers with the same arguments. A null caller is
        /// ignored.
        /// </summary>
        public void Register(ITradeCaller tradeCaller)
        {
            if (tradeCaller == null) return;
            // Detaching first keeps a caller registered twice from holding two copies of each
            // forwarder, which would raise every event twice. This holds if the caller's events
            // remove an absent handler the usual delegate way.
            UnRegister(tradeCaller);

            tradeCaller.OnConnected += OnCaller_OnConnected;
            tradeCaller.OnDisConnected += OnCaller_OnDisConnected;
            tradeCaller.OnOrderChanged += OnCaller_OnOrderChanged;
            tradeCaller.OnTransactionChanged += OnCaller_OnTransactionChanged;
            tradeCaller.OnExecOrderChanged += OnCaller_OnExecOrderChanged;
            tradeCaller.Notify += OnCaller_OnNotify;
            tradeCaller.OnBankBrokerChanged += OnCaller_OnBankBrokerChanged;
        }

        /// <summary>
        /// Reverses Register for one caller only; other registered callers keep forwarding.
        /// </summary>
        public void UnRegister(ITradeCaller tradeCaller)
        {
            if (tradeCaller == null) return;

            tradeCaller.OnConnected -= OnCaller_OnConnected;
            tradeCaller.OnDisConnected -= OnCaller_OnDisConnected;
            tradeCaller.OnOrderChanged -= OnCaller_OnOrderChanged;
            tradeCaller.OnTransactionChanged -= OnCaller_OnTransactionChanged;
            tradeCaller.OnExecOrderChanged -= OnCaller_OnExecOrderChanged;
            tradeCaller.Notify -= OnCaller_OnNotify;
            tradeCaller.OnBankBrokerChanged -= OnCaller_OnBankBrokerChanged;
        }

        // ========== 事件转发: 订阅者抛出的异常不回传给交易调用方, 这里统一隔离 ==========
        private void OnCaller_OnConnected(BrokerAccount account, string info) =>
            SafeInvoke(() => _onConnected?.Invoke(account, info), nameof(OnConnected));
        /// <summary>
        /// Each forwarder reads its backing field once through ?., so an event with no subscribers
        /// does nothing. A list swapped by a concurrent add or remove is invoked as it was when
        /// read.
        /// </summary>
        private void OnCaller_OnDisConnected(BrokerAccount account, string info) =>
            SafeInvoke(() => _onDisConnected?.Invoke(account, info), nameof(OnDisConnected));
        private void OnCaller_OnOrderChanged(BrokerAccount account, OrderInfo info) =>
            SafeInvoke(() => _onOrderChanged?.Invoke(account, info), nameof(OnOrderChanged));
        private void OnCaller_OnTransactionChanged(BrokerAccount account, TransactionInfo info) =>
            SafeInvoke(() => _onTransactionChanged?.Invoke(account, info), nameof(OnTransactionChanged));
        private void OnCaller_OnExecOrderChanged(BrokerAccount account, ExecOrderInfo info) =>
            SafeInvoke(() => _onExecOrderChanged?.Invoke(account, info), nameof(OnExecOrderChanged));
        private void OnCaller_OnNotify(BrokerAccount account, TradeMsg msg) =>
            SafeInvoke(() => _onNotify?.Invoke(account, msg), nameof(Notify));
        private void OnCaller_OnBankBrokerChanged(BrokerAccount account) =>
            SafeInvoke(() => _onBankBrokerChanged?.Invoke(account), nameof(OnBankBrokerChanged));

        /// <summary>
        /// Wraps one multicast invocation, so an exception thrown by a subscriber is logged under
        /// the event's name and never reaches the trade caller that raised the event.
        /// </summary>
        private static void SafeInvoke(Action act, string evtName)
        {
            // All subscribers run in this single call, so when one throws, the subscribers after
            // it in the list are skipped for that event.
            try { act(); }
            catch (Exception ex) { Logging.LogHelper.Trade.LogError($"[TradeCallerService] {evtName} 分发异常: {ex}"); }
        }

        // ========== 帮助方法 ==========
        private ITradeCaller ResolveCaller(BrokerAccount account)
        {
            // A null account yields no caller, which every public method turns into the code -1
            // exited result.
            if (account == null) return null;
            // The ?. covers a provider that returns null. Whatever Get returns for an account
            // decides whether the account is treated as exited.
            return _callerManagerProvider()?.Get(account);
        }

        /// <summary>
        /// Prefers the caller the login service routes this account to. It falls back to the
        /// manager's caller only when the login service is absent or returns none. Only the
        /// non-generic Invoke uses it.
        /// </summary>
        private ITradeCaller ResolveRouteCaller(BrokerAccount account)
        {
            if (account == null) return null;
            var login = _loginServiceProvider();
            var route = login?.GetTradeCaller(account);
            if (route != null)
                return route;
            return ResolveCaller(account);
        }

        /// <summary>
        /// Resolves through the login route. With no caller it returns an already-completed task
        /// holding the exited result, so the caller's method never runs.
        /// </summary>
        private Task<ResultInfo> Invoke(BrokerAccount account, Func<ITradeCaller, Task<ResultInfo>> fn)
        {
            var c = ResolveRouteCaller(account);
            if (c == null) return Task.FromResult(ExitedResult());
            return fn(c);
        }

        /// <summary>
        /// Code -1 with the shared exited message; every path that finds no caller returns one of
        /// these three forms.
        /// </summary>
        private static ResultInfo ExitedResult() => new ResultInfo(ResultCodeExited, AccountExitedMsg);
        private static ResultInfo<T> ExitedResult<T>() => new ResultInfo<T>(ResultCodeExited, AccountExitedMsg, default);
        /// <summary>
        /// Lets a caller-less result carry an explicit value, as GetIsValid does with false,
        /// instead of default.
        /// </summary>
        private static ResultInfo<T> ExitedResult<T>(T trueResult) => new ResultInfo<T>(ResultCodeExited, AccountExitedMsg, trueResult);

        /// <summary>
        /// Typed counterpart of Invoke, but it looks up only through the caller manager and ignores
        /// the login route. Every method below that returns a typed result task goes through it.
        /// </summary>
        private Task<ResultInfo<T>> Invoke<T>(BrokerAccount account, Func<ITradeCaller, Task<ResultInfo<T>>> fn)
        {
            var c = ResolveCaller(account);
            if (c == null) return Task.FromResult(ExitedResult<T>());
            return fn(c);
        }

        /// <summary>
        /// Same manager-only lookup and exited fallback as the generic Invoke, but for untyped
        /// results. It differs from the non-generic Invoke only by skipping the login route.
        /// </summary>
        private Task<ResultInfo> InvokeExited(BrokerAccount account, Func<ITradeCaller, Task<ResultInfo>> fn)
        {
            var c = ResolveCaller(account);
            if (c == null) return Task.FromResult(ExitedResult());
            return fn(c);
        }

        // ========== ITradeCallerService 实现 ==========

        public ResultInfo<bool> GetIsValid(BrokerAccount account)
        {
            // Synchronous: returns the caller's IsValid with code 0 and "ok", or code -1 with
            // false when the account has no caller.
            var c = ResolveCaller(account);
            if (c == null) return ExitedResult<bool>(false);
            return new ResultInfo<bool>(0, "ok", c.IsValid);
        }

        public Task<ResultInfo<List<ContractInfo>>> GetContractInfo(BrokerAccount account, GetContractArg arg) =>
            Invoke(account, c => c.GetContractInfo(arg));

        public Task<ResultInfo<List<ContractMargin>>> GetContractMargin(BrokerAccount account, GetContractMarginArg arg) =>
            Invoke(account, c => c.GetContractMargin(arg));

        public Task<ResultInfo<List<OptionTradeCost>>> GetCFFEXOptionMargin(BrokerAccount account, GetOptionTradeCostArg arg) =>
            Invoke(account, c => c.GetCFFEXOptionMargin(arg));

        public Task<ResultInfo<List<ContractCommision>>> GetContractCommision(BrokerAccount account, GetContractCommisionArg arg) =>
            Invoke(account, c => c.GetContractCommision(arg));

        public Task<ResultInfo<List<QueryCustomizedRateRsp>>> GetCustomizedRate(BrokerAccount account, GetCustomizedRateArg arg) =>
            Invoke(account, c => c.GetCustomizedRate(arg));

        public Task<ResultInfo> SetCustomizedRate(BrokerAccount account, SetCustomizedRateArg arg) =>
            InvokeExited(account, c => c.SetCustomizedRate(arg));

        /// <summary>
        /// Synchronous as well: it clears the cache on the manager's caller and, on success,
        /// returns a default-constructed ResultInfo.
        /// </summary>
        public ResultInfo ClearCommissionAndMarginCache(BrokerAccount account)
        {
            var c = ResolveCaller(account);
            if (c == null) return ExitedResult();
            c.ClearCommissionAndMarginCache();
            return new ResultInfo();
        }

        public Task<ResultInfo<AssetInfo>> GetAssestInfo(BrokerAccount account) =>
            Invoke(account, c => c.GetAssestInfo());

        public Task<ResultInfo<List<OrderInfo>>> GetOrderInfo(BrokerAccount account) =>
            Invoke(account, c => c.GetOrderInfo());

        public Task<ResultInfo<List<PositionInfo>>> GetPositionInfo(BrokerAccount account, bool useTrafficControl = true) =>
            Invoke(account, c => c.GetPositionInfo(useTrafficControl));

        public Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(BrokerAccount account, bool useTrafficControl = true) =>
            Invoke(account, c => c.GetPositionDetail(useTrafficControl));

        public Task<ResultInfo<List<TransactionInfo>>> GetTransactionInfo(BrokerAccount account) =>
            Invoke(account, c => c.GetTransactionInfo());

        public Task<ResultInfo<List<string>>> GetNoticeInfo(BrokerAccount account) =>
            Invoke(account, c => c.GetNoticeInfo());

        public Task<ResultInfo<InvestorInfo>> GetInvestorInfo(BrokerAccount account) =>
            Invoke(account, c => c.GetInvestorInfo());

        public Task<ResultInfo<TradeLoginInfo>> GetTradeLoginInfo(BrokerAccount account) =>
            Invoke(account, c => c.GetTradeLoginInfo());

        public Task<ResultInfo<CFMMCTradingAccount>> GetCFMMCTradingAccountToken(BrokerAccount account) =>
            Invoke(account, c => c.GetCFMMCTradingAccountToken());

        public Task<ResultInfo<string>> GetSettlementInfo(BrokerAccount account, GetSettlementInfoArg arg) =>
            Invoke(account, c => c.GetSettlementInfo(arg));

        public Task<ResultInfo<int>> GetSettlementInfoConfirm(BrokerAccount account) =>
            Invoke(account, c => c.GetSettlementInfoConfirm());

        /// <summary>
        /// Confirmation has an untyped result, so it takes the manager-only InvokeExited path,
        /// unlike GetSettlementInfoConfirm above, which goes through the generic Invoke.
        /// </summary>
        public Task<ResultInfo> SettlementInfoConfirm(BrokerAccount account) =>
            InvokeExited(account, c => c.SettlementInfoConfirm());

        /// <summary>
        /// The order goes to the manager's caller for the account. With none, the returned task
        /// already holds code -1 and a null order value.
        /// </summary>
        public Task<ResultInfo<string>> SendOrder(BrokerAccount account, SendOrderArg arg) =>
            Invoke(account, c => c.SendOrder(arg));

        public Task<ResultInfo<string>> MultiSendOrder(BrokerAccount account, MultiSendOrderArg arg) =>
            Invoke(account, c => c.MultiSendOrder(arg));

        /// <summary>
        /// Cancellation uses the manager lookup through InvokeExited, unlike the password changes
        /// and CertDelay, which try the login route first.
        /// </summary>
        public Task<ResultInfo> CancelOrder(BrokerAccount account, CancelOrderArg arg) =>
            InvokeExited(account, c => c.CancelOrder(arg));

        public Task<ResultInfo<double>> GetBankBalance(BrokerAccount account, GetBankBalanceArg arg) =>
            Invoke(account, c => c.GetBankBalance(arg));

        public Task<ResultInfo<List<ContractBank>>> GetContractBanks(BrokerAccount account) =>
            Invoke(account, c => c.GetContractBanks());

        public Task<ResultInfo<List<TransferSerial>>> GetTransferSerial(BrokerAccount account, GetTransferSerialArg arg) =>
            Invoke(account, c => c.GetTransferSerial(arg));

        public Task<ResultInfo> ReqBankToBroker(BrokerAccount account, BankBrokerTransferArg arg) =>
            InvokeExited(account, c => c.ReqBankToBroker(arg));

        public Task<ResultInfo> ReqBrokerToBank(BrokerAccount account, BankBrokerTransferArg arg) =>
            InvokeExited(account, c => c.ReqBrokerToBank(arg));

        /// <summary>
        /// Resolved through the login service's route first, then the manager. The fund-account
        /// password change and CertDelay take the same path.
        /// </summary>
        public Task<ResultInfo> ModifyUserPassword(BrokerAccount account, ModifyPasswordArg arg) =>
            Invoke(account, c => c.ModifyUserPassword(arg));

        public Task<ResultInfo> ModifyFundAccountPassword(BrokerAccount account, ModifyPasswordArg arg) =>
            Invoke(account, c => c.ModifyFundAccountPassword(arg));

        public Task<ResultInfo<List<ExecOrderInfo>>> GetExecOrder(BrokerAccount account) =>
            Invoke(account, c => c.GetExecOrder());

        public Task<ResultInfo<string>> SendExecOrder(BrokerAccount account, SendExecOrderArg arg) =>
            Invoke(account, c => c.SendExecOrder(arg));

        public Task<ResultInfo> CancelExecOrder(BrokerAccount account, CancelExecOrderArg arg) =>
            InvokeExited(account, c => c.CancelExecOrder(arg));

        public Task<ResultInfo> SendForQuote(BrokerAccount account, SymbolInfo arg) =>
            InvokeExited(account, c => c.SendForQuote(arg));

        public Task<ResultInfo<List<ForQuoteInfo>>> GetForQuote(BrokerAccount account) =>
            Invoke(account, c => c.GetForQuote());

        public Task<ResultInfo> CertEnroll(BrokerAccount account) =>
            InvokeExited(account, c => c.CertEnroll());

        /// <summary>
        /// Routed like the password changes, while CertEnroll, CertRevoke and ResetPin around it
        /// use only the manager lookup.
        /// </summary>
        public Task<ResultInfo> CertDelay(BrokerAccount account) =>
            Invoke(account, c => c.CertDelay());

        public Task<ResultInfo> CertRevoke(BrokerAccount account, string certID) =>
            InvokeExited(account, c => c.CertRevoke(certID));

        /// <summary>
        /// The pin is handed to the resolved caller unchanged. With no caller, the result is code
        /// -1 and the pin is never passed on.
        /// </summary>
        public Task<ResultInfo> ResetPin(BrokerAccount account, string pin) =>
            InvokeExited(account, c => c.ResetPin(pin));
    }
}
