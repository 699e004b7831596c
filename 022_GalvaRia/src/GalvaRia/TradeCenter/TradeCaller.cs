/*
 * Wraps one trade adapter per broker account and exposes its queries, orders, option exercise and
 * certificate calls as async methods that return ResultInfo values. Load or LoadWith must run
 * first: it releases any old adapter, installs the new one and re-raises each adapter event tagged
 * with BrokerAccount. Most calls check the stop flag, hand the adapter call to a pool thread and
 * pass it through CommonCallService, which records capture entries and APM counts, timings and
 * failures. Margin, commission, option margin and contract status results are kept in concurrent
 * dictionaries that Dispose clears. Per-query counters and locks limit how many requests reach the
 * adapter at once, and circuit breakers hold back margin and commission queries after repeated
 * errors.
 */
using GalvaRia.Http;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Diagnostics;
using GalvaRia.Util;
using GalvaRia.Logging;
using System.Text.Json;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Model;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.TradeCenter.Diagnostics;
using GalvaRia.TradeAdapter;
using GalvaRia.TradeAdapter.Ctp;
using GalvaRia.TradeAdapter.Simulation;

namespace GalvaRia.TradeCenter
{
    /// <summary>
    /// Implements ITradeCaller for one account. The same instance can be loaded again with a new
    /// adapter, because loading resets the caches and the stop flag.
    /// </summary>
    public class TradeCaller : ITradeCaller, ITradeAccountMetadataProvider, IDisposable
    {
        /// <summary>
        /// One breaker per cached query kind, so errors in one kind do not block the others. Each
        /// is built with errorTime 1000, errorCount 3 and recoveryTime 3000; in this file errors
        /// are counted through SetErrorCount and checked through IsAllowExecute before an adapter
        /// call.
        /// </summary>
        private CircuitBreaker _circuitBreakerContractMargin = new CircuitBreaker(errorTime: 1000, errorCount: 3, recoveryTime: 3000);
        private CircuitBreaker _circuitBreakerOptionContractMargin = new CircuitBreaker(errorTime: 1000, errorCount: 3, recoveryTime: 3000);
        private CircuitBreaker _circuitBreakerContractCommision = new CircuitBreaker(errorTime: 1000, errorCount: 3, recoveryTime: 3000);

        /// <summary>
        /// Static, so one sink serves every TradeCaller. Callers copy it into a local before use,
        /// and a null sink turns off both request capture and push capture.
        /// </summary>
        public static ITradeCaptureSink CaptureSink;

        /// <summary>
        /// Assigned in BindAdapter. Only SIMNOW changes symbols in ToCounterSymbol.
        /// </summary>
        public CounterType CounterType { get; private set; }

        /// <summary>
        /// Null before the first load and after Dispose. Every public call tests it before touching
        /// the adapter.
        /// </summary>
        private ITradeAdapter _adapter;
        /// <summary>
        /// Set by Stop. Cleared only by ResetForNewAdapter and by a successful Init, so after Stop
        /// most calls return the stopped result until the caller is loaded again.
        /// </summary>
        private bool _isStoped;

        /// <summary>
        /// Keyed by the returned symbol followed by the text of the request's hedge flag, for
        /// example "X1" and flag text "H" give "X1H".
        /// </summary>
        private ConcurrentDictionary<string, ContractMargin> _marginDict = new ConcurrentDictionary<string, ContractMargin>();
        /// <summary>
        /// Keyed by symbol alone. InitAdapterCommisionDict hands this same instance to the adapter.
        /// </summary>
        private ConcurrentDictionary<string, ContractCommision> _commisionDict = new ConcurrentDictionary<string, ContractCommision>();
        /// <summary>
        /// Option margin cache, keyed the same way as _marginDict.
        /// </summary>
        private ConcurrentDictionary<string, OptionTradeCost> _dicOptionMargin = new ConcurrentDictionary<string, OptionTradeCost>();
        /// <summary>
        /// Instrument status pushed by the adapter, keyed by the Code carried in each status
        /// message.
        /// </summary>
        private ConcurrentDictionary<string, TradeStatus> _contractStatusDict = new ConcurrentDictionary<string, TradeStatus>();

        /// <summary>
        /// Count of margin queries waiting or running. At 10 or more, new requests return a busy
        /// result without reaching the adapter.
        /// </summary>
        private int _qryMarginCount = 0;
        /// <summary>
        /// Serialises margin queries, so at most one margin call reaches the adapter at a time for
        /// this caller.
        /// </summary>
        private readonly object _qryMarginLock = new object();
        /// <summary>
        /// Same cap of 10 as the margin counter, applied to option margin queries.
        /// </summary>
        private int _qryOptionMarginCount = 0;
        private readonly object _qryOptionMarginLock = new object();

        /// <summary>
        /// Returns the symbol unchanged for every counter type except SIMNOW, and also for null or
        /// empty symbols. For SIMNOW it passes the symbol, exchange and trading day to
        /// CodeConvert.ConvertToFourSymbol.
        /// </summary>
        private string ToCounterSymbol(string symbol, Exchange_F exchange)
        {
            if (CounterType != CounterType.SIMNOW || string.IsNullOrEmpty(symbol))
            {
                return symbol;
            }

            // The trading day comes from the adapter's login info. A missing adapter, missing
            // login info or a default date falls back to the local current time.
            DateTime tradingDay = _adapter?.LoginInfo?.TradingDay ?? DateTime.Now;
            if (tradingDay == default)
            {
                tradingDay = DateTime.Now;
            }

            return CodeConvert.ConvertToFourSymbol(symbol, exchange, tradingDay);
        }

        /// <summary>
        /// These wrappers write the converted symbol back into arg.Symbol, so after the call the
        /// caller's argument object holds the counter's form of the symbol.
        /// </summary>
        private ResultInfo<List<ContractMargin>> GetContractMarginByCounterSymbol(GetContractMarginArg arg)
        {
            arg.Symbol = ToCounterSymbol(arg.Symbol, arg.Exchange);
            return _adapter.GetContractMargin(arg);
        }

        private ResultInfo<List<ContractCommision>> GetContractCommisionByCounterSymbol(GetContractCommisionArg arg)
        {
            arg.Symbol = ToCounterSymbol(arg.Symbol, arg.Exchange);
            return _adapter.GetContractCommision(arg);
        }

        private ResultInfo<string> SendOrderByCounterSymbol(SendOrderArg arg)
        {
            arg.Symbol = ToCounterSymbol(arg.Symbol, arg.Exchange);
            return _adapter.SendOrder(arg);
        }

        /// <summary>
        /// The option variants take the adapter already cast to IOptTradeAdapter, because option
        /// calls exist only on that interface.
        /// </summary>
        private ResultInfo<string> SendExecOrderByCounterSymbol(IOptTradeAdapter optTrade, SendExecOrderArg arg)
        {
            arg.Symbol = ToCounterSymbol(arg.Symbol, arg.Exchange);
            return optTrade.SendExecOrder(arg);
        }

        private ResultInfo CancelExecOrderByCounterSymbol(IOptTradeAdapter optTrade, CancelExecOrderArg arg)
        {
            arg.Symbol = ToCounterSymbol(arg.Symbol, arg.Exchange);
            return optTrade.CancelExecOrder(arg);
        }

        /// <summary>
        /// True only while an adapter is loaded and Stop has not run since the last load or
        /// successful Init.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return _adapter != null && _isStoped == false;
            }
        }

        /// <summary>
        /// Null until SettlementInfoConfirm sets it to true; GetSettlementInfoConfirm answers from
        /// this value.
        /// </summary>
        public bool? SettlementConfirmed { get; private set; }

        /// <summary>
        /// Reads return null when no adapter is loaded. Writes go straight to the adapter, so they
        /// need Load or LoadWith to have run first.
        /// </summary>
        public TradeAdapterCfg AdapterCfg
        {
            get
            {
                if (_adapter == null)
                    return null;

                return _adapter.AdapterCfg;
            }
            set
            {
                _adapter.AdapterCfg = value;
            }
        }

        public BrokerAccount BrokerAccount { get; set; }

        public event Action<BrokerAccount, OrderInfo> OnOrderChanged;
        public event Action<BrokerAccount, TransactionInfo> OnTransactionChanged;
        public event Action<BrokerAccount, TradeErrorType, string> OnError;
        public event Action<BrokerAccount, bool> HasInited;
        public event Action<BrokerAccount> OnBankBrokerChanged;
        public event Action<BrokerAccount, string> OnConnected;
        public event Action<BrokerAccount, string> OnDisConnected;//断线原因
        public event Action<BrokerAccount, ExecOrderInfo> OnExecOrderChanged;
        public event Action<BrokerAccount, TradeMsg> Notify;

        /// <summary>
        /// 0 before any connection, 1 after Adapter_OnConnected, 2 after Adapter_OnDisConnected.
        /// CheckResult reads it to tell a reconnect in progress from a dropped session.
        /// </summary>
        private int ConnectStatus { get; set; } = 0;//0 是未连接 1是已连接 2是已断开


        /// <summary>
        /// Runs Dispose(false), which takes the same path as Dispose(): it clears the caches and
        /// disposes the adapter if one is still held.
        /// </summary>
        ~TradeCaller()
        {
            Dispose(false);
        }

        /// <summary>
        /// Order matters: the reset disposes any previous adapter and its caches first, then the
        /// new adapter is built for the counter type, and only then are its events bound to this
        /// caller.
        /// </summary>
        public void Load(CounterType counterType, BrokerAccount account)
        {
            ResetForNewAdapter();
            CreateAdapter(counterType);
            BindAdapter(counterType, account);
        }

        /// <summary>
        /// Connects the adapter to AdapterCfg's address without logging in; OnConnected reports
        /// the connection. The gateway speed test uses this.
        /// </summary>
        public void Connect() => _adapter?.Connect();

        /// <summary>
        /// Loads an adapter built elsewhere. A null adapter throws before any state changes. The
        /// runtime hooks are set here because CreateAdapter is skipped on this path.
        /// </summary>
        internal void LoadWith(ITradeAdapter adapter, CounterType counterType, BrokerAccount account)
        {
            ArgumentNullException.ThrowIfNull(adapter);

            ResetForNewAdapter();
            ConfigureTradeAdapterRuntime();
            _adapter = adapter;
            BindAdapter(counterType, account);
        }

        /// <summary>
        /// Disposing clears the status, margin, commission and option margin caches and releases the
        /// old adapter. Clearing the stop flag lets the reused caller accept calls again.
        /// </summary>
        private void ResetForNewAdapter()
        {
            // Dispose also calls GC.SuppressFinalize, so a caller that has been reloaded this way
            // is no longer finalized.
            if (_adapter != null)
            {
                Dispose();
            }
            _isStoped = false;
        }

        /// <summary>
        /// CounterType and BrokerAccount are set before the events are subscribed, so every handler
        /// tags its event with the new account. The exec-order event is subscribed only when the
        /// adapter implements IOptTradeAdapter.
        /// </summary>
        private void BindAdapter(CounterType counterType, BrokerAccount account)
        {
            CounterType = counterType;
            BrokerAccount = account;

            _adapter.OnError += Adapter_OnError;
            _adapter.OnOrderChanged += Adapter_OnOrderChanged;
            _adapter.OnTransactionChanged += Adapter_OnTradeChanged;
            _adapter.HasInited += Adapter_HasInited;
            _adapter.OnBankBrokerChanged += Adapter_OnBankBrokerChanged;
            _adapter.OnConnected += Adapter_OnConnected;
            _adapter.OnDisConnected += Adapter_OnDisConnected;
            _adapter.Notify += Adapter_Notify;
            if (_adapter is IOptTradeAdapter optTrade)
            {
                optTrade.OnExecOrderChanged += OptAdapter_OnExecOrderChanged;
            }
        }

        /// <summary>
        /// Any counter type other than SIMNOW and Simulation gets the CTP adapter. The runtime
        /// hooks are set before construction, so they are in place for the new adapter.
        /// </summary>
        private void CreateAdapter(CounterType counterType)
        {
            ConfigureTradeAdapterRuntime();

            switch (counterType)
            {
                case CounterType.CTP:
                    _adapter = new CTPTradeAdapterMac();
                    break;
                case CounterType.SIMNOW:
                case CounterType.Simulation:
                    _adapter = new SimTradeAdapter2();
                    break;
                default:
                    _adapter = new CTPTradeAdapterMac();
                    break;
            }
        }

        /// <summary>
        /// Writes static hooks on TradeAdapterRuntime that all adapters share. Each load writes the
        /// same logging, log path and code model functions again.
        /// </summary>
        private static void ConfigureTradeAdapterRuntime()
        {
            TradeAdapterRuntime.LogInfo = GalvaRia.Logging.LogHelper.Trade.LogInfo;
            TradeAdapterRuntime.LogWarn = GalvaRia.Logging.LogHelper.Trade.LogWarn;
            TradeAdapterRuntime.LogError = GalvaRia.Logging.LogHelper.Trade.LogError;
            TradeAdapterRuntime.GetLogRootPath = () => GalvaRia.Logging.LogManager.LogFilePath;
            TradeAdapterRuntime.GetCodeModel = GalvaRia.ServiceBase.Instruments.CodeDBManager.GetCodeModel;
        }
        /// <summary>
        /// Status messages are stored before Notify is raised, so a subscriber that calls
        /// GetContractStatus from its handler sees the new status.
        /// </summary>
        private void Adapter_Notify(TradeMsg msg)
        {
            if (msg.MsgType == TradeMsgType.InstrumentStatus)
            {
                SaveContractStatus(msg.Data);
            }

            Notify?.Invoke(BrokerAccount, msg);
        }
        /// <summary>
        /// Marks the connection as dropped before logging and reporting. The log shows the address
        /// without its first three characters, so an address shorter than three characters makes
        /// Substring throw.
        /// </summary>
        private void Adapter_OnDisConnected(string addr)
        {
            ConnectStatus = 2;
            GalvaRia.Logging.LogHelper.Trade.LogWarn($"{this.BrokerAccount} OnDisConnected...{addr.Substring(3)}");
            // The APM report is wrapped so that a failure in it is only logged and OnDisConnected
            // still reaches subscribers.
            try
            {
                ReportTradeDisconnectApm();
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError("Trade disconnect APM report failed:" + ex);
            }
            OnDisConnected?.Invoke(BrokerAccount, addr);
        }
        /// <summary>
        /// Sets status 1 so CheckResult stops treating the connection as reconnecting. The address
        /// is logged without its first three characters.
        /// </summary>
        private void Adapter_OnConnected(string addr)
        {
            ConnectStatus = 1;
            GalvaRia.Logging.LogHelper.Trade.LogInfo("OnConnected..." + addr.Substring(3));
            OnConnected?.Invoke(BrokerAccount, addr);
        }
        private void Adapter_OnBankBrokerChanged()
        {
            OnBankBrokerChanged?.Invoke(BrokerAccount);
        }
        private void Adapter_HasInited(bool obj)
        {
            HasInited?.Invoke(BrokerAccount, obj);
        }

        /// <summary>
        /// Fills in the product class from the symbol and exchange, and stamps the account, before
        /// capture and forwarding, so subscribers get the filled-in object.
        /// </summary>
        private void Adapter_OnTradeChanged(TransactionInfo obj)
        {
            var code = new Code_F(obj.Symbol, obj.Exchange);
            obj.ProductClass = code.ProductClass;
            obj.BrokerAccount = BrokerAccount;
            CaptureSink?.RecordPush("成交回报",
                TradeCaptureHelper.SafeSerialize(obj),
                BrokerAccount?.AccountID ?? string.Empty,
                CompanyCollection.GetBrokerAccountName(BrokerAccount),
                AdapterCfg?.Address ?? string.Empty);
            OnTransactionChanged?.Invoke(BrokerAccount, obj);
        }
        /// <summary>
        /// Fills in the order the same way, then reports personal-center orders, links child orders
        /// to their parent, captures the push and finally raises OnOrderChanged.
        /// </summary>
        private void Adapter_OnOrderChanged(OrderInfo obj)
        {
            var code = new Code_F(obj.Symbol, obj.Exchange);
            obj.ProductClass = code.ProductClass;
            obj.BrokerAccount = BrokerAccount;
            ReportTradeOrderChangedCbas(obj);
            // Orders sent through MultiSendOrder carry ParentOrderID, so each push for a child
            // order is registered under its parent. This happens only when an IOrderParentService
            // is registered.
            if (!string.IsNullOrEmpty(obj.ParentOrderID))
            {
                OrderParentService?.AddOrder(obj.ParentOrderID, BrokerAccount, obj.OrderID);
            }
            CaptureSink?.RecordPush("委托回报",
                TradeCaptureHelper.SafeSerialize(obj),
                BrokerAccount?.AccountID ?? string.Empty,
                CompanyCollection.GetBrokerAccountName(BrokerAccount),
                AdapterCfg?.Address ?? string.Empty);
            OnOrderChanged?.Invoke(BrokerAccount, obj);
        }

        private void OptAdapter_OnExecOrderChanged(ExecOrderInfo obj)
        {
            OnExecOrderChanged?.Invoke(BrokerAccount, obj);
        }

        /// <summary>
        /// Each adapter error is published to the user trade log when that service exists, and then
        /// forwarded.
        /// </summary>
        private void Adapter_OnError(TradeErrorType tradeError, string obj)
        {
            UserTradeLogService?.Publish(obj, BrokerAccount);
            OnError?.Invoke(BrokerAccount, tradeError, obj);

            // On TokenExpired the caller stops itself first, so new calls are rejected, and then
            // asks TradeCallerManager to log this account out with false as the second argument.
            if (tradeError == TradeErrorType.TokenExpired || tradeError == TradeErrorType.TokenExpired)
            {
                this.Stop();
                TradeCallerManager.Instance.Logout(this.BrokerAccount, false);
            }
        }

        /// <summary>
        /// Works on a snapshot of the adapter, so a concurrent reload does not switch instances in
        /// the middle of the call.
        /// </summary>
        public async Task<ResultInfo> Init()
        {
            var adapter = _adapter;
            if (adapter == null || _isStoped)
            {
                return new ResultInfo(-1, "账号已退出");
            }

            // Adapters that implement ITradeCache have IsInitContractInfos reset to false before
            // Init runs.
            if (adapter is ITradeCache cache)
            {
                cache.IsInitContractInfos = false;
            }

            var init = await RunTradeCallAsync(
                BusinessType.Init,
                adapter => adapter.Init(),
                () => new ResultInfo(-1, "账号已退出")).ConfigureAwait(false);

            // A successful init clears the stop flag again, which undoes a Stop that ran while
            // Init was in progress.
            if (!init.IsError)
            {
                _isStoped = false;
            }

            return init;
        }

        #region IDispose Implementation

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(disposing: true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Runs the same steps whichever way it is called: all four caches are cleared, then
            // the adapter is disposed and released, after which IsValid is false and calls return
            // their stopped result.
            _contractStatusDict.Clear();
            _marginDict.Clear();
            _commisionDict.Clear();
            _dicOptionMargin.Clear();
            
            if (_adapter != null)
            {
                _adapter.Dispose();
                _adapter = null;
            }
        }
        #endregion

        #region 发送报文

        /// <summary>
        /// The flag is set before the adapter is stopped, so calls that start meanwhile are already
        /// rejected. The adapter stays loaded, but Init also refuses to run until the next Load or
        /// LoadWith.
        /// </summary>
        public void Stop()
        {
            _isStoped = true;
            if (_adapter != null)
            {
                _adapter.Stop();
            }
        }

        /// <summary>
        /// Data of any other type is ignored. A later status for the same code replaces the earlier
        /// one.
        /// </summary>
        private void SaveContractStatus(object data)
        {
            if (data is ContractStatusClass status)
            {
                _contractStatusDict.AddOrUpdate(status.Code, status.Status, (x, y) => status.Status);
            }
        }

        /// <summary>
        /// First tries the exact symbol as a key. On a miss it falls back to the variety-level
        /// lookup in the Code_F overload.
        /// </summary>
        public TradeStatus GetContractStatus(string symbol, Exchange_F exchange)
        {
            if (_contractStatusDict.TryGetValue(symbol, out TradeStatus status))
            {
                return status;
            }

            return GetContractStatus(new Code_F(symbol, exchange));
        }

        /// <summary>
        /// Looks up the variety code (contract without month). For options it then tries the future
        /// variety code with "O" appended and then without it; for example, a future variety code
        /// "X" tries "XO" and then "X". Anything still not found gives TradeStatus.Unknown.
        /// </summary>
        public TradeStatus GetContractStatus(GalvaRia.ServiceBase.Instruments.Code_F code)
        {
            var key = code.GetVarietyCode();//合约不带月份

            if (_contractStatusDict.TryGetValue(key, out TradeStatus status))
            {
                return status;
            }

            if (code.ProductClass == ProductClass.Option)
            {
                //中金期权去掉O 或 品种+O 查看
                key = code.GetFutureVarietyCode();
                if (_contractStatusDict.TryGetValue(key + "O", out status))
                {
                    return status;
                }

                if (_contractStatusDict.TryGetValue(key, out status))
                {
                    return status;
                }
            }

            return TradeStatus.Unknown;
        }

        /// <summary>
        /// Shares the stop check, pool thread and capture path of RunTradeCallAsync.
        /// </summary>
        public async Task<ResultInfo<List<ContractInfo>>> GetContractInfo(GetContractArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.GetContractInfo,
                (adapter, value) => adapter.GetContractInfo(value),
                arg,
                () => new ResultInfo<List<ContractInfo>>(-1, "账号已退出")).ConfigureAwait(false);
        }
        /// <summary>
        /// 从HEVO系统获取合约
        /// </summary>
        /// <returns></returns>
        public ResultInfo<List<ContractInfo>> GetContractInfosFromPrivotec(GetContractArg arg)
        {
            // Does not use the adapter, so it works after logout. With quote data present and no
            // exchange or symbol given, the list is returned whole or filtered by product class.
            // Otherwise a symbol selects one exact match, and without a symbol the exchange is
            // ignored and the whole list is returned.
            if (arg == null) { return new ResultInfo<List<ContractInfo>>(-1, "参数为空"); }
            // With an empty list: the first branch is skipped, a given symbol gives the not-found
            // error, and no symbol gives an empty OK list.
            var infos = GalvaRia.ServiceBase.SecurityData.QuerySupport.ContractInfosFromQuotes;
            if (infos.Count > 0 && arg.Exchange == Exchange_F.NONE && string.IsNullOrWhiteSpace(arg.Symbol))
            {
                if (arg.ProductClass == ProductClass.None)
                {
                    return new ResultInfo<List<ContractInfo>>(0, "OK", infos);
                }
                return new ResultInfo<List<ContractInfo>>(0, "OK", infos.FindAll(r => r.ProductClass == arg.ProductClass));
            }

            if (!string.IsNullOrWhiteSpace(arg.Symbol))
            {
                // Find returns the first entry whose Symbol matches exactly, whatever the
                // exchange.
                var info = infos.Find(x => x.Symbol == arg.Symbol);
                if (info == null)
                    return new ResultInfo<List<ContractInfo>>(-1, "未找到该合约");
                else
                    return new ResultInfo<List<ContractInfo>>(0, "OK", new List<ContractInfo>() { info });


            }
            return new ResultInfo<List<ContractInfo>>(0, "OK", infos);
        }

        /// <summary>
        /// 把数据库中的所有合约信息更新到所有Adapter中
        /// </summary>
        /// <param name="infos"></param>
        public void InitAdapterContractInfos(List<ContractInfo> infos)
        {


            // Only adapters that implement ITradeCache take contract data. Others leave the call
            // without effect.
            if (_adapter is not ITradeCache extend)
            {
                return;
            }

            // Entries that are null or have an empty symbol are skipped, and for a duplicate
            // symbol the last entry wins. A null list makes the foreach throw. The adapter's
            // ContractDict is replaced as a whole.
            var data = new Dictionary<string, ContractInfo>();
            foreach (var info in infos)
            {
                if (info != null && !string.IsNullOrEmpty(info.Symbol))
                {
                    data[info.Symbol] = info;
                }
            }
            extend.ContractDict = data;
        }

        /// <summary>
        /// 把手续费数据更新到每一个adapter中
        /// </summary>
        public void InitAdapterCommisionDict()
        {
            // Hands the adapter the caller's own dictionary instance, so commissions cached later
            // by GetContractCommision are visible to the adapter. ClearCommissionAndMarginCache
            // swaps in a new instance, and the adapter keeps the old one until this runs again.
            if (_adapter != null)
            {
                if (_adapter is IContractCommision)
                {
                    (_adapter as IContractCommision).CommisionDict = _commisionDict;
                }
            }
        }

        /// <summary>
        /// Answers from the cache when it can. Otherwise the call has to pass the 10-query cap and
        /// the circuit breaker, then runs on a pool thread under _qryMarginLock. Rows the adapter
        /// returns are cached, and an error result counts against the breaker.
        /// </summary>
        public async Task<ResultInfo<List<ContractMargin>>> GetContractMargin(GetContractMarginArg arg)
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<List<ContractMargin>>(-1, "账号已退出");
            }
            // Cache hit on symbol plus hedge flag text, for example "X1" with flag text "H" looks
            // up "X1H".
            if (!string.IsNullOrWhiteSpace(arg.Symbol + arg.HedgeFlag.ToString()))
            {
                if (_marginDict.TryGetValue(arg.Symbol + arg.HedgeFlag.ToString(), out ContractMargin info))
                {
                    return new ResultInfo<List<ContractMargin>>()
                    {
                        Data = new List<ContractMargin>() { info }
                    };
                }
            }

            // A blank symbol returns every cached margin when the cache has any entries, whatever
            // the hedge flag. With an empty cache the request goes on to the adapter.
            if (string.IsNullOrWhiteSpace(arg.Symbol) && _marginDict.Count > 0)
            {
                return new ResultInfo<List<ContractMargin>>()
                {
                    Data = _marginDict.Values.ToList()
                };
            }


            // Checked before the breaker, so a busy caller gets the querying message rather than
            // the fused one.
            if (_qryMarginCount >= 10)//限制最大的持续访问量
            {
                return new ResultInfo<List<ContractMargin>>(-1, "exist order querying...");
            }


            // While the breaker refuses, the call returns an error at once and logs that the
            // method is fused.
            if (!_circuitBreakerContractMargin.IsAllowExecute)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError("GetContractMargin is Fused");
                return new ResultInfo<List<ContractMargin>>(-1, "获取保证金方法异常");
            }


            // Counted before the task is queued, so callers that are waiting for the lock also
            // count toward the cap of 10.
            Interlocked.Increment(ref _qryMarginCount);
            return await Task.Run(() =>
            {
                // Callers queued behind the lock can find the rows cached by the query before them
                // in the look-up below.
                lock (_qryMarginLock)
                {
                    if (_adapter == null)
                    {
                        return new ResultInfo<List<ContractMargin>>(-1, "账号已退出");
                    }

                    // Re-checks the cache after the lock is taken, here with the plain symbol as
                    // key.
                    if (!string.IsNullOrWhiteSpace(arg.Symbol) && _marginDict.TryGetValue(arg.Symbol, out ContractMargin info))
                    {
                        return new ResultInfo<List<ContractMargin>>()
                        {
                            Data = new List<ContractMargin>() { info }
                        };
                    }

                    // Symbols ending in "TAS" are queried with every "TAS" removed, for example
                    // "X1TAS" becomes "X1". The first row of the answer is copied back under the
                    // original symbol.
                    if (!string.IsNullOrEmpty(arg.Symbol) && arg.Symbol.EndsWith("TAS"))
                    {
                        var oldSymbol = arg.Symbol;
                        arg.Symbol = arg.Symbol.Replace("TAS", "");

                        var rsp = CommonCallService<ResultInfo<List<ContractMargin>>, GetContractMarginArg>(BusinessType.GetContractMargin, GetContractMarginByCounterSymbol, arg);
                        // An error or empty answer is returned as it is. On this branch the
                        // breaker is not told about the error.
                        if (rsp.IsError || rsp.Data == null || rsp.Data.Count == 0)
                        {
                            _qryMarginCount--;
                            return rsp;
                        }

                        var rate = rsp.Data.First();
                        // Only the exchange and the four long/short ratios by money and by volume
                        // are copied into the new row.
                        var newData = new ContractMargin()
                        {
                            Symbol = oldSymbol,
                            Exchange = rate.Exchange,
                            LongMarginRatioByMoney = rate.LongMarginRatioByMoney,
                            LongMarginRatioByVolume = rate.LongMarginRatioByVolume,
                            ShortMarginRatioByMoney = rate.ShortMarginRatioByMoney,
                            ShortMarginRatioByVolume = rate.ShortMarginRatioByVolume
                        };

                        // Cached under the original TAS symbol plus the hedge flag text, so the
                        // next identical request is answered by the first cache check.
                        _marginDict.AddOrUpdate(newData.Symbol + arg.HedgeFlag.ToString(), newData, (key, contractMargin2) => newData);
                        _qryMarginCount--;
                        return new ResultInfo<List<ContractMargin>>()
                        {
                            Data = new List<ContractMargin>() { newData }
                        };
                    }
                    else
                    {
                        // When SIMNOW conversion applies, arg.Symbol has been rewritten by this
                        // call. Rows are cached under the symbol each row carries, not under the
                        // request symbol.
                        var tradeRsp = CommonCallService<ResultInfo<List<ContractMargin>>, GetContractMarginArg>(BusinessType.GetContractMargin, GetContractMarginByCounterSymbol, arg);
                        if (tradeRsp.ErrorNo == 0)
                        {
                            if (tradeRsp.Data != null)
                            {
                                tradeRsp.Data.ForEach(x =>
                                {
                                    if (!string.IsNullOrWhiteSpace(x.Symbol))
                                    {
                                        _marginDict.AddOrUpdate(x.Symbol + arg.HedgeFlag.ToString(), x, (key, contractMargin2) => x);
                                    }
                                });
                            }
                        }
                        else
                        {
                            // Any non-zero ErrorNo is one error for the margin breaker.
                            _circuitBreakerContractMargin.SetErrorCount();
                        }
                        _qryMarginCount--;
                        return tradeRsp;
                    }

                }
            }).ConfigureAwait(continueOnCapturedContext: false);

        }

        /// <summary>
        /// Follows the margin flow, with these differences: the breaker is checked before the cap,
        /// there is no lock, the adapter must implement IOptTradeAdapter, and returned rows are
        /// cached whatever the error code.
        /// </summary>
        public async Task<ResultInfo<List<OptionTradeCost>>> GetCFFEXOptionMargin(GetOptionTradeCostArg arg)
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<List<OptionTradeCost>>(-1, "账号已退出");
            }

            if (!string.IsNullOrWhiteSpace(arg.Symbol + arg.HedgeFlag.ToString()))
            {
                if (_dicOptionMargin.TryGetValue(arg.Symbol + arg.HedgeFlag.ToString(), out OptionTradeCost info))
                {
                    return new ResultInfo<List<OptionTradeCost>>()
                    {
                        Data = new List<OptionTradeCost>() { info }
                    };
                }
            }

            if (string.IsNullOrWhiteSpace(arg.Symbol + arg.HedgeFlag.ToString()) && _dicOptionMargin.Count > 0)
            {
                return new ResultInfo<List<OptionTradeCost>>()
                {
                    Data = _dicOptionMargin.Values.ToList()
                };
            }

            if (!_circuitBreakerOptionContractMargin.IsAllowExecute)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError("GetOptionMargin is Fused");
                return new ResultInfo<List<OptionTradeCost>>(-1, "获取期权保证金方法异常");
            }

            if (_qryOptionMarginCount >= 10)//限制最大的持续访问量
            {
                return new ResultInfo<List<OptionTradeCost>>(-1, "exist order querying...");
            }

            // Adapters without option support get a not-supported result.
            var optAdapter = _adapter as IOptTradeAdapter;
            if (optAdapter == null || _isStoped)
            {
                return new ResultInfo<List<OptionTradeCost>>(-1, "不支持期权保证金查询");
            }

            Interlocked.Increment(ref _qryOptionMarginCount);
            return await Task.Run(() =>
            {
                // CommonCallService receives the option adapter's method directly, not a
                // symbol-converting wrapper.
                var formTradeRsp = CommonCallService(BusinessType.GetOptionTradeCost, optAdapter.GetOptionTradeCost, arg);
                // Rows with a blank symbol are skipped; the others replace any earlier entry under
                // the same symbol plus hedge flag key.
                if (formTradeRsp.Data != null)
                {
                    formTradeRsp.Data.ForEach(x =>
                    {
                        if (!string.IsNullOrWhiteSpace(x.Symbol))
                        {
                            _dicOptionMargin.AddOrUpdate(x.Symbol + arg.HedgeFlag.ToString(), x, (key, contractMargin2) => x);
                        }
                    });
                }
                _qryOptionMarginCount--;
                return formTradeRsp;
            }).ConfigureAwait(continueOnCapturedContext: false);

        }

        /// <summary>
        /// Cached by symbol alone, with no hedge flag in the key. There is no concurrency cap or
        /// lock here, only the commission breaker.
        /// </summary>
        public async Task<ResultInfo<List<ContractCommision>>> GetContractCommision(GetContractCommisionArg arg)
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<List<ContractCommision>>(-1, "账号已退出");
            }

            // Exact symbol hit returns one cached row.
            if (!string.IsNullOrWhiteSpace(arg.Symbol) && _commisionDict.TryGetValue(arg.Symbol, out ContractCommision info))
            {
                return new ResultInfo<List<ContractCommision>>()
                {
                    Data = new List<ContractCommision>() { info }
                };
            }

            // A blank symbol with a non-empty cache returns every cached commission without asking
            // the adapter.
            if (string.IsNullOrWhiteSpace(arg.Symbol) && _commisionDict.Count > 0)
            {
                return new ResultInfo<List<ContractCommision>>()
                {
                    Data = _commisionDict.Values.ToList()
                };
            }

            if (!_circuitBreakerContractCommision.IsAllowExecute)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError("GetContractCommision is Fused");
                return new ResultInfo<List<ContractCommision>>(-1, "查询期货手续费方法异常");
            }

            return await Task.Run(() =>
            {
                // As in the margin query, "TAS" is removed for the adapter call and the first row
                // is rebuilt under the original symbol. The rebuilt row is returned but not
                // cached, so every TAS request reaches the adapter.
                if (!string.IsNullOrEmpty(arg.Symbol) && arg.Symbol.EndsWith("TAS"))
                {
                    var oldSymbol = arg.Symbol;
                    arg.Symbol = arg.Symbol.Replace("TAS", "");

                    var rsp = CommonCallService<ResultInfo<List<ContractCommision>>, GetContractCommisionArg>(BusinessType.GetContractCommision, GetContractCommisionByCounterSymbol, arg);
                    if (rsp.IsError || rsp.Data == null || rsp.Data.Count == 0)
                    {
                        return rsp;
                    }

                    var current = rsp.Data.First();
                    // Copies the exchange and the six open, close and close-today ratios by money
                    // and by volume.
                    var newData = new ContractCommision()
                    {
                        Symbol = oldSymbol,
                        Exchange = current.Exchange,
                        OpenRatioByMoney = current.OpenRatioByMoney,
                        OpenRatioByVolume = current.OpenRatioByVolume,
                        CloseRatioByMoney = current.CloseRatioByMoney,
                        CloseRatioByVolume = current.CloseRatioByVolume,
                        CloseTodayRatioByMoney = current.CloseTodayRatioByMoney,
                        CloseTodayRatioByVolume = current.CloseTodayRatioByVolume
                    };

                    return new ResultInfo<List<ContractCommision>>()
                    {
                        Data = new List<ContractCommision>() { newData }
                    };
                }
                else
                {
                    var commisionRsp = CommonCallService<ResultInfo<List<ContractCommision>>, GetContractCommisionArg>(BusinessType.GetContractCommision, GetContractCommisionByCounterSymbol, arg);
                    // Only ErrorNo 0 fills the cache. Any other value counts one error on the
                    // commission breaker.
                    if (commisionRsp.ErrorNo == 0)
                    {
                        if (commisionRsp.Data != null)
                        {
                            commisionRsp.Data.ForEach(x =>
                            {
                                if (!string.IsNullOrWhiteSpace(x.Symbol))
                                {
                                    _commisionDict.AddOrUpdate(x.Symbol, x, (key, value) => x);
                                }
                            });
                        }
                    }
                    else
                    {
                        _circuitBreakerContractCommision.SetErrorCount();
                    }
                    return commisionRsp;
                }
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Goes straight through RunTradeCallAsync, with no caching.
        /// </summary>
        public async Task<ResultInfo<List<QueryCustomizedRateRsp>>> GetCustomizedRate(GetCustomizedRateArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.GetCustomizedRate,
                (adapter, value) => adapter.GetCustomizedRate(value),
                arg,
                () => new ResultInfo<List<QueryCustomizedRateRsp>>(-1, "账号已退出")).ConfigureAwait(false);
        }

        public async Task<ResultInfo> SetCustomizedRate(SetCustomizedRateArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.SetCustomizedRate,
                (adapter, value) => adapter.SetCustomizedRate(value),
                arg,
                () => new ResultInfo(-1, "账号已退出")).ConfigureAwait(false);
        }

        /// <summary>
        /// 清除交易手续费和保证金缓存
        /// </summary>
        public void ClearCommissionAndMarginCache()
        {
            // Swaps in new, empty dictionaries instead of clearing them. The option margin and
            // contract status caches are left as they are. Code that already holds the old
            // instances, such as an adapter given the commission dictionary, keeps them.
            _marginDict = new ConcurrentDictionary<string, ContractMargin>();
            _commisionDict = new ConcurrentDictionary<string, ContractCommision>();
        }
        /// <summary>
        /// The trade query admits at most 2 callers, and the lock lets only one of them reach the
        /// adapter at a time.
        /// </summary>
        int _qryTransactionCount = 0;
        readonly object _qryTransactionLock = new object();
        public async Task<ResultInfo<List<TransactionInfo>>> GetTransactionInfo()
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<List<TransactionInfo>>(-1, "账号已退出");
            }

            if (_qryTransactionCount >= 2)
            {
                return new ResultInfo<List<TransactionInfo>>(-1, "exist trade querying...");
            }

            Interlocked.Increment(ref _qryTransactionCount);
            return await Task.Run(() =>
            {
                lock (_qryTransactionLock)
                {
                    if (_adapter == null)
                    {
                        return new ResultInfo<List<TransactionInfo>>(-1, "账号已退出");
                    }

                    // Each returned trade gets its product class from its symbol and exchange and
                    // is stamped with this account, as pushed trades are.
                    var rsp = CommonCallService(BusinessType.GetTradeInfo, _adapter.GetTransactionInfo);
                    rsp.Data?.ForEach(x => x.ProductClass = new Code_F(x.Symbol, x.Exchange).ProductClass);
                    if (rsp.Data != null)
                    {
                        foreach (TransactionInfo info in rsp.Data)
                        {
                            info.BrokerAccount = this.BrokerAccount;
                        }
                    }
                    _qryTransactionCount--;
                    return rsp;
                }
            }).ConfigureAwait(continueOnCapturedContext: false);

        }

        int _qryAssetCount = 0;
        readonly object _qryAssetLock = new object();
        /// <summary>
        /// Same cap of 2 and lock as the trade query. LongRunning asks the scheduler for a
        /// dedicated thread instead of a pool thread.
        /// </summary>
        public async Task<ResultInfo<AssetInfo>> GetAssestInfo()
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<AssetInfo>(-1, "账号已退出");
            }

            if (_qryAssetCount >= 2)
            {
                return new ResultInfo<AssetInfo>(-1, "exist asset querying...");
            }
            Interlocked.Increment(ref _qryAssetCount);

            return await Task.Factory.StartNew(() =>
            {
                lock (_qryAssetLock)
                {
                    if (_adapter == null)
                    {
                        return new ResultInfo<AssetInfo>(-1, "账号已退出");
                    }

                    var rsp = CommonCallService(BusinessType.GetAssestInfo, _adapter.GetAssestInfo);
                    _qryAssetCount--;
                    return rsp;
                }
            }, TaskCreationOptions.LongRunning).ConfigureAwait(continueOnCapturedContext: false);
        }

        int _qryOrderCount = 0;
        readonly object _qryOrderLock = new object();
        /// <summary>
        /// Same cap of 2, lock and LongRunning scheduling. Each returned order gets its product
        /// class and this account, as pushed orders do.
        /// </summary>
        public async Task<ResultInfo<List<OrderInfo>>> GetOrderInfo()
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<List<OrderInfo>>(-1, "账号已退出");
            }

            if (_qryOrderCount >= 2)
            {
                return new ResultInfo<List<OrderInfo>>(-1, "exist order querying...");
            }
            Interlocked.Increment(ref _qryOrderCount);

            return await Task.Factory.StartNew(() =>
            {
                lock (_qryOrderLock)
                {
                    if (_adapter == null)
                    {
                        return new ResultInfo<List<OrderInfo>>(-1, "账号已退出");
                    }

                    var rsp = CommonCallService(BusinessType.GetOrderInfo, _adapter.GetOrderInfo);

                    rsp.Data?.ForEach(x =>
                    {
                        x.ProductClass = new Code_F(x.Symbol, x.Exchange).ProductClass;
                        x.BrokerAccount = this.BrokerAccount;
                    });
                    _qryOrderCount--;
                    return rsp;
                }
            }, TaskCreationOptions.LongRunning).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Separate counters and locks for plain positions, combined positions and position
        /// details, so a slow query of one kind does not block the other two.
        /// </summary>
        int _qryPositionCount = 0;
        readonly object _qryPositionLock = new object();
        int _qryCombinePositionCount = 0;
        readonly object _qryCombinePositionLock = new object();
        int _qryPositionDetailCount = 0;
        readonly object _qryPositionDetailLock = new object();

        /// <summary>
        /// Checks the stop flag, then chooses plain or combined positions. A successful reply
        /// always carries a list, empty when the adapter sent none, with the product class filled
        /// in.
        /// </summary>
        public async Task<ResultInfo<List<PositionInfo>>> GetPositionInfo(bool useTrafficControl = true, bool isRequestArbitrage = false)
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<List<PositionInfo>>(-1, "账号已退出");
            }
            // A call with a single bool resolves to the one-parameter overload, because C# prefers
            // the candidate that needs no default argument filled in.
            var rsp = !isRequestArbitrage ? await GetPositionInfo(useTrafficControl) : await GetCombinePositionInfo(useTrafficControl);
            if (!rsp.IsError)
            {
                rsp.Data = rsp.Data ?? new List<PositionInfo>();
                rsp.Data.ForEach(x => { x.ProductClass = new Code_F(x.Symbol, x.Exchange).ProductClass; });
            }

            return rsp;
        }

        /// <summary>
        /// 获取非组合持仓
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<List<PositionInfo>>> GetPositionInfo(bool useTrafficControl = true)
        {

            // With useTrafficControl false the cap of 2 is skipped, but the counter is still
            // raised and lowered.
            if (useTrafficControl && _qryPositionCount >= 2)
            {
                return new ResultInfo<List<PositionInfo>>(-1, "exist position querying...");
            }

            Interlocked.Increment(ref _qryPositionCount);
            return await Task.Factory.StartNew(() =>
            {
                lock (_qryPositionLock)
                {
                    if (_adapter == null)
                    {
                        return new ResultInfo<List<PositionInfo>>(-1, "账号已退出");
                    }

                    // false asks the adapter for plain positions; GetCombinePositionInfo passes
                    // true.
                    var rsp = CommonCallService(BusinessType.GetPosition, () => _adapter.GetPositionInfo(false));
                    rsp.Data?.ForEach(x => x.ProductClass = new Code_F(x.Symbol, x.Exchange).ProductClass);
                    _qryPositionCount--;
                    return rsp;
                }
            }, TaskCreationOptions.LongRunning).ConfigureAwait(continueOnCapturedContext: false);
        }
        /// <summary>
        /// Calls the two-parameter overload with arbitrage off. Detail rows with zero or negative
        /// volume are then removed, and the product class is filled in on the rest.
        /// </summary>
        public async Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(bool useTrafficControl = true)
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<List<PositionDetail>>(-1, "账号已退出");
            }

            var noRsp = await GetPositionDetail(useTrafficControl, false);
            if (!noRsp.IsError)
            {
                // Rows with zero volume are dropped; a reply without rows gives an empty list.
                noRsp.Data = noRsp.Data?.FindAll(o => o.Volume > 0)?.ToList()??new List<PositionDetail>();
                noRsp.Data.ForEach(x => { x.ProductClass = new Code_F(x.Symbol, x.Exchange).ProductClass; });
            }

            return noRsp;
        }
        /// <summary>
        /// Unlike the other position queries, this one takes no lock. isRequestArbitrage is passed
        /// straight to the adapter.
        /// </summary>
        public async Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(bool useTrafficControl = true,bool isRequestArbitrage=false)
        {
            if (useTrafficControl && _qryPositionDetailCount >= 2)
            {
                return new ResultInfo<List<PositionDetail>>(-1, "exist position querying...");
            }

            Interlocked.Increment(ref _qryPositionDetailCount);
            return await Task.Factory.StartNew(() =>
            {
                if (_adapter == null)
                {
                    return new ResultInfo<List<PositionDetail>>(-1, "账号已退出");
                }

                // The true argument only reaches the capture record as the request; the lambda
                // ignores its parameter.
                var rsp = CommonCallService(BusinessType.GetPositionDetail, a => _adapter.GetPositionDetail(isRequestArbitrage), true);
                _qryPositionDetailCount--;
                return rsp;
            }, TaskCreationOptions.LongRunning).ConfigureAwait(false);
        }

        /// <summary>
        /// 获取组合持仓
        /// </summary>
        /// <returns></returns>
        private async Task<ResultInfo<List<PositionInfo>>> GetCombinePositionInfo(bool useTrafficControl = true)
        {

            // Same cap of 2, with its own counter. The product class is filled in by the public
            // GetPositionInfo wrapper, not here.
            if (useTrafficControl && _qryCombinePositionCount >= 2)
            {
                return new ResultInfo<List<PositionInfo>>(-1, "exist combineposition querying...");
            }

            Interlocked.Increment(ref _qryCombinePositionCount);
            return await Task.Factory.StartNew(() =>
            {
                lock (_qryCombinePositionLock)
                {
                    if (_adapter == null)
                    {
                        return new ResultInfo<List<PositionInfo>>(-1, "账号已退出");
                    }

                    var rsp = CommonCallService(BusinessType.GetPosition, () => _adapter.GetPositionInfo(true));
                    _qryCombinePositionCount--;
                    return rsp;
                }
            }, TaskCreationOptions.LongRunning).ConfigureAwait(continueOnCapturedContext: false);
        }


        public async Task<ResultInfo<List<string>>> GetNoticeInfo()
        {
            return await RunTradeCallAsync(
                BusinessType.GetNoticeInfo,
                adapter => adapter.GetNoticeInfo(),
                () => new ResultInfo<List<string>>(-1, "账号已退出")).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared by GetSettlementInfoConfirm and SettlementInfoConfirm.
        /// </summary>
        readonly object _qrySettlementLock = new object();
        public async Task<ResultInfo<string>> GetSettlementInfo(GetSettlementInfoArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.GetSettlementInfo,
                (adapter, value) => adapter.GetSettlementInfo(value),
                arg,
                () => new ResultInfo<string>(-1, "账号已退出")).ConfigureAwait(false);
        }

        /// <summary>
        /// Answers from SettlementConfirmed without calling the adapter: true gives OK with Data 0,
        /// false gives OK with Data -1, and null gives an error with Data -1.
        /// </summary>
        public async Task<ResultInfo<int>> GetSettlementInfoConfirm()
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<int>(-1, "账号已退出", 0);
            }

            if (SettlementConfirmed != null)
            {
                return new ResultInfo<int>(0, "OK", SettlementConfirmed == true ? 0 : -1);
            }

            return await Task.Run(() =>
            {
                lock (_qrySettlementLock)
                {
                    if (_adapter == null)
                    {
                        return new ResultInfo<int>(-1, "账号已退出", 0);
                    }

                    // Read again under the lock, so a SettlementInfoConfirm that finished in the
                    // meantime is seen.
                    if (SettlementConfirmed != null)
                    {
                        return new ResultInfo<int>(0, "OK", SettlementConfirmed == true ? 0 : -1);
                    }

                    return new ResultInfo<int>(-1, "未查询到结算信息确认失败", -1);
                }
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task<ResultInfo<double>> GetBankBalance(GetBankBalanceArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.GetBankBalance,
                (adapter, value) => adapter.GetBankBalance(value),
                arg,
                () => new ResultInfo<double>(-1, "账号已退出", 0)).ConfigureAwait(false);
        }

        public async Task<ResultInfo<List<ContractBank>>> GetContractBanks()
        {
            return await RunTradeCallAsync(
                BusinessType.GetContractBanks,
                adapter => adapter.GetContractBanks(),
                () => new ResultInfo<List<ContractBank>>(-1, "账号已退出")).ConfigureAwait(false);
        }

        public async Task<ResultInfo<List<TransferSerial>>> GetTransferSerial(GetTransferSerialArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.GetTransferSerial,
                (adapter, value) => adapter.GetTransferSerial(value),
                arg,
                () => new ResultInfo<List<TransferSerial>>(-1, "账号已退出")).ConfigureAwait(false);
        }

        /// <summary>
        /// The inner lambda reads _adapter again. If the adapter was released after the first
        /// check, it returns default, which is null, instead of calling it.
        /// </summary>
        public async Task<ResultInfo<InvestorInfo>> GetInvestorInfo()
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<InvestorInfo>(-1, "账号已退出");
            }
            return await Task.Factory.StartNew(() =>
            {
                if (_adapter == null)
                {
                    return new ResultInfo<InvestorInfo>(-1, "账号已退出");
                }
                // The true argument is only recorded by capture; the lambda does not use it.
                var rsp = CommonCallService(BusinessType.GetInvestorInfo, x =>
                {
                    var ad = _adapter;
                    if (ad != null)
                    {
                        return ad.GetInvestorInfo();
                    }
                    return default(ResultInfo<InvestorInfo>);

                }, true);

                return rsp;
            }, TaskCreationOptions.LongRunning).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task<ResultInfo> ModifyFundAccountPassword(ModifyPasswordArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.ModifyFundAccountPassword,
                (adapter, value) => adapter.ModifyFundAccountPassword(value),
                arg,
                () => new ResultInfo(-1, "账号已退出")).ConfigureAwait(false);
        }

        public async Task<ResultInfo> ModifyUserPassword(ModifyPasswordArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.ModifyUserPassword,
                (adapter, value) => adapter.ModifyUserPassword(value),
                arg,
                () => new ResultInfo(-1, "账号已退出")).ConfigureAwait(false);

        }
        public async Task<ResultInfo> ReqBankToBroker(BankBrokerTransferArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.ReqBankToBroker,
                (adapter, value) => adapter.ReqBankToBroker(value),
                arg,
                () => new ResultInfo(-1, "账号已退出")).ConfigureAwait(false);
        }
        public async Task<ResultInfo> ReqBrokerToBank(BankBrokerTransferArg arg)
        {
            return await RunTradeCallAsync(
                BusinessType.ReqBrokerToBank,
                (adapter, value) => adapter.ReqBrokerToBank(value),
                arg,
                () => new ResultInfo(-1, "账号已退出")).ConfigureAwait(false);
        }

        /// <summary>
        /// 上层业务报委托
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo<string>> SendOrder(SendOrderArg arg)
        {
            var rsp = await RunTradeCallAsync(
                BusinessType.SendOrder,
                (adapter, value) => SendOrderByCounterSymbol(value),
                arg,
                () => new ResultInfo<string>(-1, "账号已退出")).ConfigureAwait(false);

            if (rsp.IsError)
            {
                UserTradeLogService?.Publish("委托失败 原因：" + rsp.ErrorMsg, BrokerAccount);
            }
            return rsp;
        }

        /// <summary>
        /// 父子单委托
        /// </summary>
        public async Task<ResultInfo<string>> MultiSendOrder(MultiSendOrderArg arg)
        {
            // A null argument or a null inner order gives an error before anything is sent.
            if (arg?.SendOrderArg == null)
            {
                return new ResultInfo<string>(-1, "报单参数为空");
            }

            // Without a parent order this is an ordinary SendOrder.
            if (arg.ParentOrder == null)
            {
                return await SendOrder(arg.SendOrderArg).ConfigureAwait(false);
            }

            var orderParentService = OrderParentService;
            if (orderParentService != null)
            {
                // The parent is registered before the child is sent, so pushes for the child can
                // already be linked by Adapter_OnOrderChanged.
                await orderParentService.AddParentOrder(arg.ParentOrder).ConfigureAwait(false);
            }

            arg.SendOrderArg.ParentOrderID = arg.ParentOrder.ParentOrderID;
            var result = await SendOrder(arg.SendOrderArg).ConfigureAwait(false);

            // After a successful send, the order ID returned in Data is linked to the parent. This
            // happens in addition to the link made when the order push arrives.
            if (result.ErrorNo == 0 && orderParentService != null)
            {
                await orderParentService.AddOrder(arg.ParentOrder.ParentOrderID, BrokerAccount, result.Data).ConfigureAwait(false);
            }

            return result;
        }

        /// <summary>
        /// Both services are looked up each time they are used and may be null; every use here goes
        /// through a null check.
        /// </summary>
        private static IOrderParentService OrderParentService =>
            GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<IOrderParentService>();

        private static IUserTradeLogService UserTradeLogService =>
            GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<IUserTradeLogService>();


        /// <summary>
        /// 上层业务报撤单
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo> CancelOrder(CancelOrderArg arg)
        {

            // Cancels go to the adapter unchanged, with no symbol conversion. A failure is
            // published to the user trade log.
            var rsp = await RunTradeCallAsync(
                BusinessType.CancelOrder,
                (adapter, value) => adapter.CancelOrder(value),
                arg,
                () => new ResultInfo(-1, "账号已退出")).ConfigureAwait(false);

            if (rsp.IsError)
            {
                UserTradeLogService?.Publish("撤单失败 原因：" + rsp.ErrorMsg, BrokerAccount);
            }
            return rsp;
        }

        /// <summary>
        /// Only records the confirmation on this caller, setting SettlementConfirmed before the
        /// task runs. The adapter is not called.
        /// </summary>
        public async Task<ResultInfo> SettlementInfoConfirm()
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo(-1, "账号已退出");
            }

            SettlementConfirmed = true;
            return await Task.Run(() =>
            {
                lock (_qrySettlementLock)
                {
                    if (_adapter == null)
                    {
                        return new ResultInfo(-1, "账号已退出");
                    }

                    return new ResultInfo(0, "OK");
                }
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task<ResultInfo<CFMMCTradingAccount>> GetCFMMCTradingAccountToken()
        {
            return await RunTradeCallAsync(
                BusinessType.GetCFMMCTradingAccountToken,
                adapter => adapter.GetCFMMCTradingAccountToken(),
                () => new ResultInfo<CFMMCTradingAccount>(-1, "账号已退出")).ConfigureAwait(false);
        }
       


        /// <summary>
        /// 查询期权行权持仓
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<List<ExecOrderInfo>>> GetExecOrder()
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<List<ExecOrderInfo>>(-1, "账号已退出");
            }
            var optTrade = _adapter as IOptTradeAdapter;
            if (optTrade == null)
            {
                return new ResultInfo<List<ExecOrderInfo>>(-1, "暂不支持期权交易");
            }

            return await Task.Run(() =>
            {
                if (_adapter == null)
                {
                    return new ResultInfo<List<ExecOrderInfo>>(-1, "账号已退出");
                }

                return CommonCallService(BusinessType.GetExecOrder, optTrade.GetExecOrder); ;
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// 报期权行权
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo<string>> SendExecOrder(SendExecOrderArg arg)
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<string>(-1, "账号已退出");
            }
            var optTrade = _adapter as IOptTradeAdapter;
            if (optTrade == null)
            {
                return new ResultInfo<string>(-1, "暂不支持期权交易");
            }

            return await Task.Run(() =>
            {
                // The symbol is converted for SIMNOW before the exercise order is sent.
                return CommonCallService<ResultInfo<string>, SendExecOrderArg>(BusinessType.SendExecOrder, a => SendExecOrderByCounterSymbol(optTrade, a), arg);
            }).ConfigureAwait(continueOnCapturedContext: false);
        }
        /// <summary>
        /// 报期权行权撤单
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo> CancelExecOrder(CancelExecOrderArg arg)
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            var optTrade = _adapter as IOptTradeAdapter;
            if (optTrade == null)
            {
                return new ResultInfo(-1, "暂不支持期权交易");
            }

            return await Task.Run(() =>
            {
                // The exercise cancel converts its symbol too, unlike CancelOrder.
                return CommonCallService<ResultInfo, CancelExecOrderArg>(BusinessType.CancelExecOrder, a => CancelExecOrderByCounterSymbol(optTrade, a), arg);
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// 期权询价
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        public async Task<ResultInfo> SendForQuote(SymbolInfo arg)
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            var optTrade = _adapter as IOptTradeAdapter;
            if (optTrade == null)
            {
                return new ResultInfo(-1, "暂不支持期权交易");
            }
            return await Task.Run(() =>
            {
                return CommonCallService<ResultInfo, SymbolInfo>(BusinessType.SendForQuote, a => optTrade.SendForQuote(arg), arg);
            }).ConfigureAwait(continueOnCapturedContext: false);
        }
        /// <summary>
        /// 查询期权询价
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<List<ForQuoteInfo>>> GetForQuote()
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<List<ForQuoteInfo>>(-1, "账号已退出");
            }
            var optTrade = _adapter as IOptTradeAdapter;
            if (optTrade == null)
            {
                return new ResultInfo<List<ForQuoteInfo>>(-1, "暂不支持期权交易");
            }
            return await Task.Run(() =>
            {
                return CommonCallService(BusinessType.GetForQuote, optTrade.GetForQuote);
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Returns the adapter's LoginInfo as it stands. No capture or APM entry is made for this
        /// call.
        /// </summary>
        public async Task<ResultInfo<TradeLoginInfo>> GetTradeLoginInfo()
        {
            if (_adapter == null || _isStoped)
            {
                return new ResultInfo<TradeLoginInfo>(-1, "账号已退出");
            }

            return await Task.Factory.StartNew(() =>
            {
                return new ResultInfo<TradeLoginInfo>(0, "OK", _adapter.LoginInfo);
            }, TaskCreationOptions.LongRunning).ConfigureAwait(continueOnCapturedContext: false);
        }

        #endregion


        #region 国密证书交易
        /// <summary>
        /// 证书制作
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo> CertEnroll()
        {
            // The certificate methods check only for a loaded adapter, not the stop flag, so they
            // still run after Stop until the caller is disposed. They call the adapter directly,
            // with no capture or APM.
            if (_adapter == null)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            var certTrade = _adapter as ICertTradeAdapter;
            if (certTrade == null)
            {
                return new ResultInfo(-1, "不支持国密");
            }
            return await Task.Run(() =>
            {
                return certTrade.CertEnroll();
            }).ConfigureAwait(continueOnCapturedContext: false);
        }
        /// <summary>
        /// 查询证书
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo<List<SMCertInfo>>> CertQuery()
        {
            if (_adapter == null)
            {
                return new ResultInfo<List<SMCertInfo>>(-1, "账号已退出");
            }
            var certTrade = _adapter as ICertTradeAdapter;
            if (certTrade == null)
            {
                return new ResultInfo<List<SMCertInfo>>(-1, "不支持国密证书查询");
            }
            return await Task.Run(() =>
            {
                return certTrade.CertQuery();
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// 重置PIN码
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo> ResetPin(string pin)
        {
            if (_adapter == null)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            var certTrade = _adapter as ICertTradeAdapter;
            if (certTrade == null)
            {
                return new ResultInfo(-1, "不支持国密证书重置PIN码");
            }
            return await Task.Run(() =>
            {
                return certTrade.ResetPin(pin);
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// 废弃证书
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo> CertRevoke(string certID)
        {
            if (_adapter == null)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            var certTrade = _adapter as ICertTradeAdapter;
            if (certTrade == null)
            {
                return new ResultInfo(-1, "不支持国密证书废弃");
            }
            // Checked after the support test, so an adapter without certificate support reports
            // that first.
            if (string.IsNullOrWhiteSpace(certID))
            {
                return new ResultInfo(-1, "证书编号为空");
            }
            return await Task.Run(() =>
            {
                return certTrade.CertRevoke(certID);
            }).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// 证书延期
        /// </summary>
        /// <returns></returns>
        public async Task<ResultInfo> CertDelay()
        {
            if (_adapter == null)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            var certTrade = _adapter as ICertTradeAdapter;
            if (certTrade == null)
            {
                return new ResultInfo(-1, "不支持国密证书延期");
            }
            return await Task.Run(() =>
            {
                return certTrade.CertDelay();
            }).ConfigureAwait(continueOnCapturedContext: false);
        }
        #endregion


        /// <summary>
        /// Takes a snapshot of the adapter, so the pooled call uses the instance that passed the
        /// check even if _adapter is replaced or released meanwhile. The factory builds the typed
        /// stopped result only when it is needed.
        /// </summary>
        private async Task<TResult> RunTradeCallAsync<TResult>(
            BusinessType type,
            Func<ITradeAdapter, TResult> callFunc,
            Func<TResult> stoppedResultFactory)
        {
            var adapter = _adapter;
            if (adapter == null || _isStoped)
            {
                return stoppedResultFactory();
            }

            return await Task.Run(() =>
                CommonCallService(type, () => callFunc(adapter))).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as the overload above, with the argument passed to CommonCallService so that
        /// capture records it as the request.
        /// </summary>
        private async Task<TResult> RunTradeCallAsync<TArg, TResult>(
            BusinessType type,
            Func<ITradeAdapter, TArg, TResult> callFunc,
            TArg arg,
            Func<TResult> stoppedResultFactory)
        {
            var adapter = _adapter;
            if (adapter == null || _isStoped)
            {
                return stoppedResultFactory();
            }

            return await Task.Run(() =>
                CommonCallService<TResult, TArg>(type, value => callFunc(adapter, value), arg)).ConfigureAwait(false);
        }

        /// <summary>
        /// Order of steps: capture begins with an empty request, the APM count is raised, and the
        /// call is timed. An exception records its time and a failure with code -1, then is
        /// rethrown without ending the capture entry. A normal return records the time, records a
        /// failure when it is an error ResultInfo, and ends the capture entry with the parsed
        /// outcome.
        /// </summary>
        private T CommonCallService<T>(BusinessType type, Func<T> callFunc)
        {
            var captureSink = CaptureSink;
            long captureId = -1;
            if (captureSink != null)
            {
                captureId = captureSink.BeginRequest(
                    TradeCaptureHelper.GetBusinessDescription(type),
                    string.Empty,
                    BrokerAccount?.AccountID ?? string.Empty,
                    CompanyCollection.GetBrokerAccountName(BrokerAccount),
                    AdapterCfg?.Address ?? string.Empty);
            }

            AddTradeApmCount(type);

            Stopwatch stopwatch = Stopwatch.StartNew();
            T rsp;
            try
            {
                rsp = callFunc();
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                AddTradeApmTimeCost(type, stopwatch.ElapsedMilliseconds);
                AddTradeApmFailed(type, -1, ex.Message);
                throw;
            }
            stopwatch.Stop();

            AddTradeApmTimeCost(type, stopwatch.ElapsedMilliseconds);
            AddTradeApmFailedIfNeeded(rsp, type);
            // captureId stays -1 when no sink was present at the start, so a sink set during the
            // call is not used.
            if (captureId >= 0)
            {
                var result = TradeCaptureHelper.ParseResult(rsp);
                captureSink.EndRequest(captureId, result.IsOk, result.ErrorMessage, TradeCaptureHelper.SafeSerialize(rsp), stopwatch.ElapsedMilliseconds);
            }
            return rsp;
        }

        /// <summary>
        /// Same steps as the argument-free version, except that capture serialises the argument as
        /// the request.
        /// </summary>
        private TResult CommonCallService<TResult, TArg>(BusinessType type, Func<TArg, TResult> callFunc, TArg tArg)
        {
            var captureSink = CaptureSink;
            long captureId = -1;
            if (captureSink != null)
            {
                captureId = captureSink.BeginRequest(
                    TradeCaptureHelper.GetBusinessDescription(type),
                    TradeCaptureHelper.SafeSerialize(tArg),
                    BrokerAccount?.AccountID ?? string.Empty,
                    CompanyCollection.GetBrokerAccountName(BrokerAccount),
                    AdapterCfg?.Address ?? string.Empty);
            }

            AddTradeApmCount(type);

            Stopwatch stopwatch = Stopwatch.StartNew();
            TResult rsp;
            try
            {
                rsp = callFunc(tArg);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                AddTradeApmTimeCost(type, stopwatch.ElapsedMilliseconds);
                AddTradeApmFailed(type, -1, ex.Message);
                throw;
            }
            stopwatch.Stop();

            AddTradeApmTimeCost(type, stopwatch.ElapsedMilliseconds);
            AddTradeApmFailedIfNeeded(rsp, type);
            if (captureId >= 0)
            {
                var result = TradeCaptureHelper.ParseResult(rsp);
                captureSink.EndRequest(captureId, result.IsOk, result.ErrorMessage, TradeCaptureHelper.SafeSerialize(rsp), stopwatch.ElapsedMilliseconds);
            }
            return rsp;
        }

        /// <summary>
        /// Last four characters of the account ID, for example "12345678" gives "5678". IDs of four
        /// or fewer characters are returned whole, and a null account gives an empty string.
        /// </summary>
        private static string GetTradeAccountSuffix(BrokerAccount account)
        {
            string accountId = account?.AccountID ?? string.Empty;
            return accountId.Length > 4
                ? accountId.Substring(accountId.Length - 4, 4)
                : accountId;
        }

        private void ReportTradeOrderChangedCbas(OrderInfo order)
        {
            // Only orders from OrderSource.PersonalCenter are reported.
            if (order.OrderSource != OrderSource.PersonalCenter)
            {
                return;
            }

            try
            {
                GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.Trade.ITradeOrderReportReporter>()
                    ?.ReportOrderChanged(
                        GetTradeAccountSuffix(BrokerAccount),
                        order.Symbol,
                        GetTradeOrderContractTypeLabel(order.ProductClass));
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Trade.LogWarn("[TradeCaller] 委托回报 CBAS 上报失败: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Option and StockOption share one label. Every other product class not listed gets the
        /// unknown label.
        /// </summary>
        private static string GetTradeOrderContractTypeLabel(ProductClass productClass)
        {
            switch (productClass)
            {
                case ProductClass.Futures:
                    return "期货";
                case ProductClass.Option:
                case ProductClass.StockOption:
                    return "期权";
                case ProductClass.Arbitrage:
                    return "套利";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// Returns false when the company or the counter cannot be found for this account. All
        /// three APM helpers then skip reporting.
        /// </summary>
        private bool TryGetTradeApmContext(out string companyName, out string counterName, out string counterType, out string tradeAccount)
        {
            companyName = string.Empty;
            counterName = string.Empty;
            counterType = string.Empty;
            tradeAccount = string.Empty;

            var company = CompanyCollection.GetCompany(BrokerAccount);
            var counter = CompanyCollection.GetCounter(BrokerAccount);
            if (company == null || counter == null)
            {
                return false;
            }

            companyName = company.CompanyName ?? string.Empty;
            counterName = counter.CounterName ?? string.Empty;
            counterType = counter.CounterType.ToString();
            tradeAccount = GetTradeAccountSuffix(BrokerAccount);
            return true;
        }

        private void AddTradeApmCount(BusinessType type)
        {
            if (TryGetTradeApmContext(out var companyName, out var counterName, out var counterType, out var tradeAccount))
            {
                APMTradeBusiness.AddCount(companyName, counterName, counterType, tradeAccount, type);
            }
        }

        private void AddTradeApmTimeCost(BusinessType type, long elapsedMilliseconds)
        {
            if (TryGetTradeApmContext(out var companyName, out var counterName, out var counterType, out var tradeAccount))
            {
                // Elapsed time is clamped to int.MaxValue before it is narrowed to int.
                APMTradeBusiness.AddTimeCost(
                    elapsedMilliseconds > int.MaxValue ? int.MaxValue : (int)elapsedMilliseconds,
                    companyName,
                    counterName,
                    counterType,
                    tradeAccount,
                    type);
            }
        }

        private void AddTradeApmFailed(BusinessType type, int errorCode, string errorMsg)
        {
            if (TryGetTradeApmContext(out var companyName, out var counterName, out var counterType, out var tradeAccount))
            {
                APMTradeBusiness.AddFailed(companyName, counterName, counterType, tradeAccount, type, errorCode, errorMsg);
            }
        }

        /// <summary>
        /// Only results that are ResultInfo instances, or of types derived from it, with IsError
        /// set are counted as failures, using their own ErrorNo and ErrorMsg.
        /// </summary>
        private void AddTradeApmFailedIfNeeded(object obj, BusinessType type)
        {
            if (obj is ResultInfo result && result.IsError)
            {
                AddTradeApmFailed(type, result.ErrorNo, result.ErrorMsg);
            }
        }

        /// <summary>
        /// Milliseconds from Environment.TickCount64 at the last disconnect report. 0 means none
        /// has been made.
        /// </summary>
        private long _lastTradeDisconnectApmTicks;
        private const long TradeDisconnectApmMinIntervalMs = 60000;

        private void ReportTradeDisconnectApm()
        {
            // Throttled to at most one report per 60000 ms for this caller. The company and
            // counter names are joined with "-" and fall back to empty strings.
            if (!ShouldReportTradeDisconnectApm())
            {
                return;
            }

            var company = CompanyCollection.GetCompany(BrokerAccount);
            var counter = CompanyCollection.GetCounter(BrokerAccount);
            APMTradeBusiness.AddDisconnect(
                (company?.CompanyName ?? string.Empty) + "-" + (counter?.CounterName ?? string.Empty),
                GetTradeAccountSuffix(BrokerAccount));
        }

        /// <summary>
        /// For example, with the last report at 100000: a disconnect at 130000 is 30000 ms later
        /// and is skipped, and one at 170000 is reported. CompareExchange lets only one of several
        /// simultaneous disconnects record the new time and report.
        /// </summary>
        private bool ShouldReportTradeDisconnectApm()
        {
            long now = Environment.TickCount64;
            long last = Interlocked.Read(ref _lastTradeDisconnectApmTicks);
            if (last != 0 && now - last < TradeDisconnectApmMinIntervalMs)
            {
                return false;
            }

            return Interlocked.CompareExchange(ref _lastTradeDisconnectApmTicks, now, last) == last;
        }

        /// <summary>
        /// Runs the action directly, without capture, APM or timing.
        /// </summary>
        private void CommonCallService(BusinessType type, Action callFunc)
        {
            callFunc();
        }

        /// <summary>
        /// Results that are not ResultInfo are ignored. ErrorNo 1 means the query was cut off:
        /// while ConnectStatus is 2 (reconnecting) this is only logged, otherwise the account is
        /// logged out and OnError is raised with TokenExpired.
        /// </summary>
        private void CheckResult(object obj, BusinessType type)
        {
            if (obj is not ResultInfo rsp)
            {
                return;
            }

            if (rsp.ErrorNo == 1)
            {
                if (ConnectStatus == 2)
                {
                    GalvaRia.Logging.LogHelper.Trade.LogWarn($"{this.BrokerAccount} query returned disconnected while reconnecting, skip remove. businessType={type}, errorMsg={rsp.ErrorMsg}");
                    return;
                }

                //数据查询中断，账号踢下线
                TradeCallerManager.Instance.Logout(this.BrokerAccount, false);
                // OnError is raised on a pool thread, so subscribers run after Logout has
                // returned, not inside this call.
                Task.Run(() =>
                {
                    OnError?.Invoke(this.BrokerAccount, TradeErrorType.TokenExpired, "交易已断开，请重新登录");
                });

            }
        }
    }
}
