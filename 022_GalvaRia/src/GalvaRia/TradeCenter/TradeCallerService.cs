/*
 * Relays events from trade callers and routes per-account trade calls to the caller that serves
 * each account. Register hooks this facade's handlers onto a caller's events, and each handler
 * re-raises the matching facade event through Raise, which logs any subscriber exception and
 * swallows it. Each public call method looks up the account's caller through the manager provider
 * and hands the call to it. A null account or a missing caller gives a completed result with error
 * -1 and the account-exited message, and nothing is invoked. The two password changes and
 * CertDelay first ask the login service for a caller and fall back to the manager only if it
 * returns none.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// 交易调用门面服务
    /// <para>
    /// 交易事件：通过 <see cref="Register"/> / <see cref="UnRegister"/> 截取交易调用器的事件后统一转发；
    /// <b>交易调用接口</b>由本门面将每次调用路由到 <see cref="ITradeCallerManager"/> 中对应账号的调用器。
    /// </para>
    /// <para>
    /// 线程安全：单例实例延迟创建（双检锁）。
    /// </para>
    /// </summary>
    public sealed class TradeCallerService : ITradeCallerService
    {
        /// <summary>
        /// Message returned by every call that finds no caller for the account; it pairs with
        /// AccountExitedErrorNo.
        /// </summary>
        private const string AccountExitedMessage = "交易账号已退出";
        /// <summary>
        /// Error number used in every account-exited result; success results built here use 0
        /// instead.
        /// </summary>
        private const int AccountExitedErrorNo = -1;

        /// <summary>
        /// Lock taken only while the singleton might still need creating; later reads of Instance
        /// skip it.
        /// </summary>
        private static readonly object _instanceLock = new object();
        /// <summary>
        /// Holds the default instance once the Instance getter creates it, wired to the default
        /// manager and login singletons.
        /// </summary>
        private static TradeCallerService _instance;

        /// <summary>
        /// 单例实例
        /// </summary>
        public static TradeCallerService Instance
        {
            get
            {
                // The first check lets every read after creation return without taking the lock.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        // Checked again under the lock because two threads can both pass the first
                        // check; only the first one to get the lock creates the instance.
                        if (_instance == null)
                        {
                            // Goes through the private constructor, so the instance reads
                            // TradeCallerManager.Instance and TradeLoginService.Instance through
                            // providers.
                            _instance = new TradeCallerService();
                        }
                    }
                }

                return _instance;
            }
        }

        // 门面事件：转发已注册调用器的事件
        public event Action<BrokerAccount, string> OnConnected;
        public event Action<BrokerAccount, string> OnDisConnected;
        public event Action<BrokerAccount, OrderInfo> OnOrderChanged;
        public event Action<BrokerAccount, TransactionInfo> OnTransactionChanged;
        public event Action<BrokerAccount, ExecOrderInfo> OnExecOrderChanged;
        /// <summary>
        /// Carries TradeMsg notifications from registered callers, relayed through the same Raise
        /// wrapper as the other events.
        /// </summary>
        public event Action<BrokerAccount, TradeMsg> Notify;
        public event Action<BrokerAccount> OnBankBrokerChanged;

        // 交易调用统一经该账号对应调用器入口路由
        private readonly Func<ITradeCallerManager> _callerManagerProvider;
        /// <summary>
        /// Consulted only by GetCallerLoginFirst, before the caller manager is tried.
        /// </summary>
        private readonly Func<ITradeLoginService> _loginServiceProvider;

        /// <summary>
        /// The defaults are lambdas rather than captured objects, so each routed call reads the
        /// current singleton instead of the one that existed at construction.
        /// </summary>
        private TradeCallerService()
            : this(() => TradeCallerManager.Instance, () => TradeLoginService.Instance)
        {
        }

        /// <summary>
        /// 用可替换调用器管理器创建门面
        /// </summary>
        public TradeCallerService(Func<ITradeCallerManager> callerManagerProvider)
            : this(callerManagerProvider, () => TradeLoginService.Instance)
        {
        }

        /// <summary>
        /// 用可替换调用器管理器与登录服务创建门面
        /// </summary>
        public TradeCallerService(
            Func<ITradeCallerManager> callerManagerProvider,
            Func<ITradeLoginService> loginServiceProvider)
        {
            // Null providers are rejected here. A provider that later returns null is accepted,
            // and the lookups treat that as no caller.
            _callerManagerProvider = callerManagerProvider ?? throw new ArgumentNullException(nameof(callerManagerProvider));
            _loginServiceProvider = loginServiceProvider ?? throw new ArgumentNullException(nameof(loginServiceProvider));
        }

        /// <summary>
        /// 注册交易调用器(截取其事件转发)
        /// <para>
        /// 仅订阅事件；先取消已有订阅，避免重复订阅。
        /// </para>
        /// </summary>
        /// <param name="tradeCaller">交易调用器</param>
        public void Register(ITradeCaller tradeCaller)
        {
            // A null caller is ignored without error, the same way as in UnRegister.
            if (tradeCaller == null)
            {
                return;
            }

            // Removing the handlers before adding them means a caller registered twice ends up
            // with one subscription per event, so each event is forwarded once rather than twice.
            UnRegister(tradeCaller);

            // Each subscription holds a delegate to this facade, so a registered caller keeps a
            // reference to the facade until UnRegister removes it.
            tradeCaller.OnConnected += TradeCaller_OnConnected;
            tradeCaller.OnDisConnected += TradeCaller_OnDisConnected;
            tradeCaller.OnOrderChanged += TradeCaller_OnOrderChanged;
            tradeCaller.OnTransactionChanged += TradeCaller_OnTransactionChanged;
            tradeCaller.OnExecOrderChanged += TradeCaller_OnExecOrderChanged;
            tradeCaller.Notify += TradeCaller_Notify;
            tradeCaller.OnBankBrokerChanged += TradeCaller_OnBankBrokerChanged;
        }

        /// <summary>
        /// 取消注册交易调用器(取消事件订阅)
        /// </summary>
        /// <param name="tradeCaller">交易调用器</param>
        public void UnRegister(ITradeCaller tradeCaller)
        {
            // A null caller returns at once. For field-like events, removing a handler that was
            // never added does nothing, so UnRegister on an unregistered caller has no effect.
            if (tradeCaller == null)
            {
                return;
            }

            tradeCaller.OnConnected -= TradeCaller_OnConnected;
            tradeCaller.OnDisConnected -= TradeCaller_OnDisConnected;
            tradeCaller.OnOrderChanged -= TradeCaller_OnOrderChanged;
            tradeCaller.OnTransactionChanged -= TradeCaller_OnTransactionChanged;
            tradeCaller.OnExecOrderChanged -= TradeCaller_OnExecOrderChanged;
            tradeCaller.Notify -= TradeCaller_Notify;
            tradeCaller.OnBankBrokerChanged -= TradeCaller_OnBankBrokerChanged;
        }

        private void TradeCaller_OnConnected(BrokerAccount account, string message)
        {
            // Forwards the caller's arguments unchanged. The null-conditional call does nothing
            // when no one subscribes to the facade event.
            Raise(() => OnConnected?.Invoke(account, message), nameof(OnConnected));
        }

        private void TradeCaller_OnDisConnected(BrokerAccount account, string message)
        {
            Raise(() => OnDisConnected?.Invoke(account, message), nameof(OnDisConnected));
        }

        private void TradeCaller_OnOrderChanged(BrokerAccount account, OrderInfo info)
        {
            Raise(() => OnOrderChanged?.Invoke(account, info), nameof(OnOrderChanged));
        }

        private void TradeCaller_OnTransactionChanged(BrokerAccount account, TransactionInfo info)
        {
            Raise(() => OnTransactionChanged?.Invoke(account, info), nameof(OnTransactionChanged));
        }

        private void TradeCaller_OnExecOrderChanged(BrokerAccount account, ExecOrderInfo info)
        {
            Raise(() => OnExecOrderChanged?.Invoke(account, info), nameof(OnExecOrderChanged));
        }

        private void TradeCaller_Notify(BrokerAccount account, TradeMsg msg)
        {
            Raise(() => Notify?.Invoke(account, msg), nameof(Notify));
        }

        private void TradeCaller_OnBankBrokerChanged(BrokerAccount account)
        {
            // Only the account is forwarded, because this event carries no payload beyond it.
            Raise(() => OnBankBrokerChanged?.Invoke(account), nameof(OnBankBrokerChanged));
        }

        /// <summary>
        /// A multicast delegate stops at the first subscriber that throws. The catch keeps that
        /// exception from reaching the trade caller that raised the event, but later subscribers to
        /// the same event miss that one notification.
        /// </summary>
        private static void Raise(Action raise, string eventName)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                // Logs the facade event name and the full exception text to the trade log.
                LogHelper.Trade.LogError($"[TradeCallerService] {eventName} 分发异常: {ex}");
            }
        }

        // 交易调用统一经该账号对应调用器入口路由（获取不到调用器则返回账号已退出）
        private ITradeCaller GetCaller(BrokerAccount account)
        {
            // Returning null here makes every route treat a null account as an exited account
            // rather than passing it to the manager.
            if (account == null)
            {
                return null;
            }

            // The provider is invoked on every lookup. If it yields null, the null-conditional
            // gives a null caller, and the account is treated as exited.
            return _callerManagerProvider()?.Get(account);
        }

        /// <summary>
        /// Resolves a caller the way GetCaller does, but gives the login service's caller priority
        /// over the manager's.
        /// </summary>
        private ITradeCaller GetCallerLoginFirst(BrokerAccount account)
        {
            if (account == null)
            {
                return null;
            }

            // A login service that is null, or that has no caller for the account, falls through
            // to the manager lookup below.
            var loginCaller = _loginServiceProvider()?.GetTradeCaller(account);
            if (loginCaller != null)
            {
                return loginCaller;
            }

            return GetCaller(account);
        }

        /// <summary>
        /// Non-generic route with login-first lookup. It is used by ModifyUserPassword,
        /// ModifyFundAccountPassword and CertDelay.
        /// </summary>
        private System.Threading.Tasks.Task<ResultInfo> RouteLoginFirstAsync(
            BrokerAccount account,
            Func<ITradeCaller, System.Threading.Tasks.Task<ResultInfo>> call)
        {
            var caller = GetCallerLoginFirst(account);
            if (caller == null)
            {
                // Returns an already completed task, so awaiting callers get the account-exited
                // result with no trade request sent.
                return System.Threading.Tasks.Task.FromResult(AccountExited());
            }

            // The caller's task is returned directly without awaiting. An exception the call
            // throws before producing its task therefore escapes this method synchronously rather
            // than inside a task.
            return call(caller);
        }

        /// <summary>
        /// Result for untyped calls: error -1 with the account-exited message.
        /// </summary>
        private static ResultInfo AccountExited()
        {
            return new ResultInfo(AccountExitedErrorNo, AccountExitedMessage);
        }

        /// <summary>
        /// Typed result whose data is default(T); for example, a list result carries null.
        /// </summary>
        private static ResultInfo<T> AccountExited<T>()
        {
            return new ResultInfo<T>(AccountExitedErrorNo, AccountExitedMessage, default(T));
        }

        /// <summary>
        /// Typed result that supplies the data value explicitly; GetIsValid uses it to report false
        /// rather than default.
        /// </summary>
        private static ResultInfo<T> AccountExited<T>(T data)
        {
            return new ResultInfo<T>(AccountExitedErrorNo, AccountExitedMessage, data);
        }

        /// <summary>
        /// Generic route used by every typed async call. It looks up through the manager only and
        /// never asks the login service.
        /// </summary>
        private System.Threading.Tasks.Task<ResultInfo<T>> RouteAsync<T>(
            BrokerAccount account,
            Func<ITradeCaller, System.Threading.Tasks.Task<ResultInfo<T>>> call)
        {
            var caller = GetCaller(account);
            if (caller == null)
            {
                return System.Threading.Tasks.Task.FromResult(AccountExited<T>());
            }

            return call(caller);
        }

        /// <summary>
        /// Untyped counterpart of the generic route, with the same manager-only lookup. It is used
        /// by calls such as CancelOrder and the bank transfers.
        /// </summary>
        private System.Threading.Tasks.Task<ResultInfo> RouteAsync(
            BrokerAccount account,
            Func<ITradeCaller, System.Threading.Tasks.Task<ResultInfo>> call)
        {
            var caller = GetCaller(account);
            if (caller == null)
            {
                return System.Threading.Tasks.Task.FromResult(AccountExited());
            }

            return call(caller);
        }

        #region 交易调用接口(仅路由：获取账号调用器后委托调用器执行)

        /// <summary>
        /// Synchronous, because it only reads the caller's IsValid property instead of awaiting a
        /// request.
        /// </summary>
        public ResultInfo<bool> GetIsValid(BrokerAccount account)
        {
            var caller = GetCaller(account);
            if (caller == null)
            {
                // For example, an account with no caller yields error -1, the account-exited
                // message and data false.
                return AccountExited(false);
            }

            // Any caller found gives code 0 with "ok", and the validity flag is carried in the
            // data.
            return new ResultInfo<bool>(0, "ok", caller.IsValid);
        }

        public System.Threading.Tasks.Task<ResultInfo<List<ContractInfo>>> GetContractInfo(BrokerAccount account, GetContractArg arg)
        {
            return RouteAsync(account, caller => caller.GetContractInfo(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo<List<ContractMargin>>> GetContractMargin(BrokerAccount account, GetContractMarginArg arg)
        {
            return RouteAsync(account, caller => caller.GetContractMargin(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo<List<OptionTradeCost>>> GetCFFEXOptionMargin(BrokerAccount account, GetOptionTradeCostArg arg)
        {
            return RouteAsync(account, caller => caller.GetCFFEXOptionMargin(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo<List<ContractCommision>>> GetContractCommision(BrokerAccount account, GetContractCommisionArg arg)
        {
            return RouteAsync(account, caller => caller.GetContractCommision(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo<List<QueryCustomizedRateRsp>>> GetCustomizedRate(BrokerAccount account, GetCustomizedRateArg arg)
        {
            return RouteAsync(account, caller => caller.GetCustomizedRate(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo> SetCustomizedRate(BrokerAccount account, SetCustomizedRateArg arg)
        {
            return RouteAsync(account, caller => caller.SetCustomizedRate(arg));
        }

        /// <summary>
        /// Synchronous: it clears the caller's cache in place and reports success with a
        /// default-constructed result.
        /// </summary>
        public ResultInfo ClearCommissionAndMarginCache(BrokerAccount account)
        {
            var caller = GetCaller(account);
            if (caller == null)
            {
                // Without a caller there is no cache to clear, so the account-exited result is
                // returned instead.
                return AccountExited();
            }

            caller.ClearCommissionAndMarginCache();
            return new ResultInfo();
        }

        public System.Threading.Tasks.Task<ResultInfo<AssetInfo>> GetAssestInfo(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetAssestInfo());
        }

        public System.Threading.Tasks.Task<ResultInfo<List<OrderInfo>>> GetOrderInfo(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetOrderInfo());
        }

        /// <summary>
        /// The traffic-control flag is passed to the caller unchanged; the facade does not act on
        /// it.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo<List<PositionInfo>>> GetPositionInfo(BrokerAccount account, bool useTrafficControl = true)
        {
            return RouteAsync(account, caller => caller.GetPositionInfo(useTrafficControl));
        }

        public System.Threading.Tasks.Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(BrokerAccount account, bool useTrafficControl = true)
        {
            return RouteAsync(account, caller => caller.GetPositionDetail(useTrafficControl));
        }

        public System.Threading.Tasks.Task<ResultInfo<List<TransactionInfo>>> GetTransactionInfo(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetTransactionInfo());
        }

        public System.Threading.Tasks.Task<ResultInfo<List<string>>> GetNoticeInfo(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetNoticeInfo());
        }

        public System.Threading.Tasks.Task<ResultInfo<InvestorInfo>> GetInvestorInfo(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetInvestorInfo());
        }

        public System.Threading.Tasks.Task<ResultInfo<TradeLoginInfo>> GetTradeLoginInfo(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetTradeLoginInfo());
        }

        public System.Threading.Tasks.Task<ResultInfo<CFMMCTradingAccount>> GetCFMMCTradingAccountToken(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetCFMMCTradingAccountToken());
        }

        public System.Threading.Tasks.Task<ResultInfo<string>> GetSettlementInfo(BrokerAccount account, GetSettlementInfoArg arg)
        {
            return RouteAsync(account, caller => caller.GetSettlementInfo(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo<int>> GetSettlementInfoConfirm(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetSettlementInfoConfirm());
        }

        public System.Threading.Tasks.Task<ResultInfo> SettlementInfoConfirm(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.SettlementInfoConfirm());
        }

        /// <summary>
        /// The order is routed to the account's caller as is. The string result comes straight from
        /// that caller, and an exited account returns default(string) in the data.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo<string>> SendOrder(BrokerAccount account, SendOrderArg arg)
        {
            return RouteAsync(account, caller => caller.SendOrder(arg));
        }

        /// <summary>
        /// Routed like SendOrder, with the whole multi-order argument handed to one caller.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo<string>> MultiSendOrder(BrokerAccount account, MultiSendOrderArg arg)
        {
            return RouteAsync(account, caller => caller.MultiSendOrder(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo> CancelOrder(BrokerAccount account, CancelOrderArg arg)
        {
            return RouteAsync(account, caller => caller.CancelOrder(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo<double>> GetBankBalance(BrokerAccount account, GetBankBalanceArg arg)
        {
            return RouteAsync(account, caller => caller.GetBankBalance(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo<List<ContractBank>>> GetContractBanks(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetContractBanks());
        }

        public System.Threading.Tasks.Task<ResultInfo<List<TransferSerial>>> GetTransferSerial(BrokerAccount account, GetTransferSerialArg arg)
        {
            return RouteAsync(account, caller => caller.GetTransferSerial(arg));
        }

        /// <summary>
        /// Bank-to-broker transfer, resolved through the manager only, unlike the password changes
        /// below.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo> ReqBankToBroker(BrokerAccount account, BankBrokerTransferArg arg)
        {
            return RouteAsync(account, caller => caller.ReqBankToBroker(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo> ReqBrokerToBank(BrokerAccount account, BankBrokerTransferArg arg)
        {
            return RouteAsync(account, caller => caller.ReqBrokerToBank(arg));
        }

        /// <summary>
        /// Uses the login-first route, so the change can go through the login service's caller even
        /// when the manager has none for the account.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo> ModifyUserPassword(BrokerAccount account, ModifyPasswordArg arg)
        {
            return RouteLoginFirstAsync(account, caller => caller.ModifyUserPassword(arg));
        }

        /// <summary>
        /// Same login-first lookup as ModifyUserPassword; it falls back to the manager caller when
        /// the login service returns none.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo> ModifyFundAccountPassword(BrokerAccount account, ModifyPasswordArg arg)
        {
            return RouteLoginFirstAsync(account, caller => caller.ModifyFundAccountPassword(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo<List<ExecOrderInfo>>> GetExecOrder(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetExecOrder());
        }

        public System.Threading.Tasks.Task<ResultInfo<string>> SendExecOrder(BrokerAccount account, SendExecOrderArg arg)
        {
            return RouteAsync(account, caller => caller.SendExecOrder(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo> CancelExecOrder(BrokerAccount account, CancelExecOrderArg arg)
        {
            return RouteAsync(account, caller => caller.CancelExecOrder(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo> SendForQuote(BrokerAccount account, SymbolInfo arg)
        {
            return RouteAsync(account, caller => caller.SendForQuote(arg));
        }

        public System.Threading.Tasks.Task<ResultInfo<List<ForQuoteInfo>>> GetForQuote(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.GetForQuote());
        }

        /// <summary>
        /// Enrollment looks up the manager only, while CertDelay below tries the login service
        /// first.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo> CertEnroll(BrokerAccount account)
        {
            return RouteAsync(account, caller => caller.CertEnroll());
        }

        /// <summary>
        /// Only certificate call that uses the login-first route; CertEnroll and CertRevoke use the
        /// manager lookup alone.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo> CertDelay(BrokerAccount account)
        {
            return RouteLoginFirstAsync(account, caller => caller.CertDelay());
        }

        /// <summary>
        /// The certificate ID is passed through unchanged to the account's caller.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo> CertRevoke(BrokerAccount account, string certID)
        {
            return RouteAsync(account, caller => caller.CertRevoke(certID));
        }

        /// <summary>
        /// The new pin is handed to the manager's caller unchanged. An exited account returns the
        /// untyped account-exited result.
        /// </summary>
        public System.Threading.Tasks.Task<ResultInfo> ResetPin(BrokerAccount account, string pin)
        {
            return RouteAsync(account, caller => caller.ResetPin(pin));
        }

        #endregion
    }
}
