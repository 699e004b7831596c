/*
 * Wraps the CTP trader API on macOS behind ITradeAdapter. The static constructor puts the
 * application directory on the dyld search paths, preloads the market-data, trader and wrapper
 * native libraries from that directory, and registers a native library resolver. Instance code
 * creates a native trader handle through CtpWrapper, attaches callback delegates, registers front
 * addresses and starts it. Connect builds a connect-only handle that has only the connected and
 * disconnected callbacks. Init replaces that handle with a fully wired one, blocks until the login
 * result is posted to _waitFor or ten seconds pass, and then starts background loads of contracts
 * and position details. AdapterCfg must be assigned before either Connect or Init does anything.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Linq;
using System.Collections.Concurrent;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;
using GalvaRia.TradeAdapter.Ctp.Mac;
using GalvaRia.TradeAdapter.Native.CtpNative;

namespace GalvaRia.TradeAdapter.Ctp
{
    public partial class CTPTradeAdapterMac : ITradeAdapter, IDisposable, ITradeCache, IContractCommision, IOptTradeAdapter
    {
        private const string VOLUME = "Volume";
        private const string TIMEFIRSTVOLUME = "TimeFirstVolume";
        private const string CLOSEVOLUME = "CloseVolume";
        private const string TIMEFIRSTCLOSEVOLUME = "TimeFirstCloseVolume";
        private bool _isDisposed;

        private int _requestID;
        /// <summary>
        /// Init waits on the string form of this value, so a login response must be posted to
        /// _waitFor under the same key; its starting value is int.MaxValue.
        /// </summary>
        private int _reqLoginId = int.MaxValue;
        private int _orderRef;
        private int _frontID;
        private int _sessionID;
        /// <summary>
        /// IntPtr.Zero means no native API instance exists; both Connect and Init create one only
        /// in that state, and Init also recreates it when _onlyConnect is set.
        /// </summary>
        private nint _traderHandle = IntPtr.Zero;
        private readonly List<int> _historySessions = new();
        private readonly Dictionary<string, string> _parentOrderDict = new();
        private bool _hasLogined;
        private bool _isConnected;
        private readonly List<TransactionInfo> _tradeInfos = new();
        private readonly object _tradeLock = new();
        private readonly object _orderLock = new();
        /// <summary>
        /// True while _traderHandle came from Connect; Init reads it to decide that the handle must
        /// be released and rebuilt with login support.
        /// </summary>
        private bool _onlyConnect;
        private int _disConnectCount;
        private bool _isStopped;
        private List<InvestorPositionDetailField> _investorPositionDetailsTimeFirst;
        private readonly QueryThrottle _queryThrottle;
        private int unhandledErrorCount;
        /// <summary>
        /// Fixed interval used by _instrumentQueryThrottle; unlike _qryInterval it cannot change at
        /// run time.
        /// </summary>
        private const int QueryIntervalMs = 500;
        private readonly QueryThrottle _instrumentQueryThrottle;
        private static readonly object lockTrader = new();
        private readonly ResponseWaitFor _waitFor = new();
        private readonly object _objLock = new();
        /// <summary>
        /// Read through a lambda by _queryThrottle on each use, so assigning a new value changes
        /// the throttle without rebuilding it.
        /// </summary>
        private int _qryInterval = 500;  // 默认500毫秒
        private readonly object _marginLock = new();
        private readonly object _commisionLock = new();
        private ConcurrentDictionary<int, int> waitingRequests = new ConcurrentDictionary<int, int>();

        #region 查询参数
        private readonly object _optionMarginLock = new();
        private readonly object _queryLock = new object();
        private readonly Dictionary<string, InstrumentField> _instrumentCache = new();
        private readonly List<InvestorPositionField> _positionCache = new();
        private readonly List<OrderField> _orderCache = new();
        private readonly List<TradeField> _tradeCache = new();
        private readonly Dictionary<string, string> _bankDict = new();
        private readonly ConcurrentDictionary<int, InputExecOrderField> _execOrderInsertCache = new();
        #endregion

        private TradingAccountField? _accountCache;
        private int _cfmmcRequestId;
        private const int CtpClientSystemInfoCapacity = 273;
        private byte[] _collectInfo = Array.Empty<byte>();
        private string _terminalMac = "";
        private string _terminalIp = "";

        public TradeAdapterCfg AdapterCfg { get; set; }
        public TradeLoginInfo LoginInfo { get; set; }

        public event Action<GalvaRia.Model.OrderInfo> OnOrderChanged;
        public event Action<GalvaRia.Model.TransactionInfo> OnTransactionChanged;
        public event Action<TradeErrorType, string> OnError;
        public event Action<bool> HasInited;
        public event Action OnBankBrokerChanged;
        public event Action<string> OnConnected;
        public event Action<string> OnDisConnected;
        public event Action<TradeMsg> Notify;
        public event Action<ExecOrderInfo> OnExecOrderChanged;

        public Dictionary<string, ContractInfo> ContractDict { get; set; } = new Dictionary<string, ContractInfo>();
        public ConcurrentDictionary<string, ContractCommision> CommisionDict { get; set; } = new ConcurrentDictionary<string, ContractCommision>();
        /// <summary>
        /// When true, a successful Init starts a background load of futures contracts and raises
        /// HasInited with its outcome.
        /// </summary>
        public bool IsInitContractInfos { get; set; } = true;

        // CTP 动态库句柄（静态构造函数中加载）
        private static nint s_ctpMdHandle = IntPtr.Zero;
        /// <summary>
        /// Set by PreloadNativeLibraries; each stays IntPtr.Zero if its file was missing or failed
        /// to load.
        /// </summary>
        private static nint s_ctpTraderHandle = IntPtr.Zero;
        private static nint s_ctpWrapperHandle = IntPtr.Zero;

        // 回调委托字段（防止 GC 回收）
        private CtpWrapper.OnFrontConnectedCallback _connectedCallback;
        private CtpWrapper.OnFrontDisconnectedCallback _disconnectedCallback;
        private CtpWrapper.OnRspAuthenticateCallback _authCallback;
        private CtpWrapper.OnRspUserLoginCallback _loginCallback;
        private CtpWrapper.OnRspOrderInsertCallback _orderInsertCallback;
        private CtpWrapper.OnRspQryInstrumentCallback _qryInstrumentCallback;
        private CtpWrapper.OnRspQryTradingAccountCallback _qryAccountCallback;
        private CtpWrapper.OnRspQryInvestorPositionCallback _qryPositionCallback;
        private CtpWrapper.OnRspQryOrderCallback _qryOrderCallback;
        private CtpWrapper.OnRspQryTradeCallback _qryTradeCallback;
        private CtpWrapper.OnRtnOrderCallback _rtnOrderCallback;
        private CtpWrapper.OnRtnTradeCallback _rtnTradeCallback;
        private CtpWrapper.OnRspErrorCallback _errorCallback;
        private CtpWrapper.OnRspOrderActionCallback _orderActionCallback;
        private CtpWrapper.OnRspSettlementInfoConfirmCallback _settlementConfirmCallback;
        private CtpWrapper.OnRspUserLogoutCallback _logoutCallback;
        private CtpWrapper.OnHeartBeatWarningCallback _heartBeatCallback;
        private CtpWrapper.OnRtnInstrumentStatusCallback _instrumentStatusCallback;
        private CtpWrapper.OnRtnBulletinCallback _bulletinCallback;
        private CtpWrapper.OnRtnTradingNoticeCallback _tradingNoticeCallback;
        private CtpWrapper.OnRspQryInvestorPositionDetailCallback _qryPositionDetailCallback;
        private CtpWrapper.OnRspQryInvestorPositionCombineDetailCallback _qryPositionCombineDetailCallback;
        private CtpWrapper.OnRspQryInstrumentMarginRateCallback _qryMarginRateCallback;
        private CtpWrapper.OnRspQryInstrumentCommissionRateCallback _qryCommissionRateCallback;
        private CtpWrapper.OnErrRtnOrderInsertCallback _errRtnOrderInsertCallback;
        private CtpWrapper.OnErrRtnOrderActionCallback _errRtnOrderActionCallback;
        private CtpWrapper.OnRspUserPasswordUpdateCallback _rspUserPasswordUpdateCallback;
        private CtpWrapper.OnRspTradingAccountPasswordUpdateCallback _rspTradingAccountPasswordUpdateCallback;
        private CtpWrapper.OnRspQryNoticeCallback _qryNoticeCallback;
        private CtpWrapper.OnRspQrySettlementInfoConfirmCallback _qrySettlementInfoConfirmCallback;
        private CtpWrapper.OnRspQrySettlementInfoCallback _qrySettlementInfoCallback;
        private CtpWrapper.OnRspQryBrokerTradingParamsCallback _qryBrokerTradingParamsCallback;
        private CtpWrapper.OnRspQryTradingNoticeCallback _qryTradingNoticeCallback;
        private CtpWrapper.OnRtnFromBankToFutureByFutureCallback _rtnFromBankToFutureByFutureCallback;
        private CtpWrapper.OnRtnFromFutureToBankByFutureCallback _rtnFromFutureToBankByFutureCallback;
        private CtpWrapper.OnRtnQueryBankBalanceByFutureCallback _rtnQueryBankBalanceByFutureCallback;
        private CtpWrapper.OnRtnFromBankToFutureByBankCallback _rtnFromBankToFutureByBankCallback;
        private CtpWrapper.OnRtnFromFutureToBankByBankCallback _rtnFromFutureToBankByBankCallback;
        private CtpWrapper.OnRspQryInvestorCallback _qryInvestorCallback;
        private CtpWrapper.OnRspQryTransferSerialCallback _qryTransferSerialCallback;
        private CtpWrapper.OnRspQryContractBankCallback _qryContractBankCallback;
        private CtpWrapper.OnRspQryAccountregisterCallback _qryAccountregisterCallback;
        private CtpWrapper.OnRspFromBankToFutureByFutureCallback _rspFromBankToFutureByFutureCallback;
        private CtpWrapper.OnRspFromFutureToBankByFutureCallback _rspFromFutureToBankByFutureCallback;
        private CtpWrapper.OnRspQueryBankBalanceByFutureCallback _rspQueryBankBalanceByFutureCallback;
        private CtpWrapper.OnRtnCFMMCTradingAccountTokenCallback _rtnCFMMCTradingAccountTokenCallback;
        private CtpWrapper.OnRtnExecOrderCallback _rtnExecOrderCallback;
        private CtpWrapper.OnRspExecOrderInsertCallback _rspExecOrderInsertCallback;
        private CtpWrapper.OnRspExecOrderActionCallback _rspExecOrderActionCallback;
        private CtpWrapper.OnErrRtnExecOrderInsertCallback _errRtnExecOrderInsertCallback;
        private CtpWrapper.OnRspQryExecOrderCallback _rspQryExecOrderCallback;
        private CtpWrapper.OnRspQryOptionInstrTradeCostCallback _rspQryOptionInstrTradeCostCallback;
        private CtpWrapper.OnRspQryOptionInstrCommRateCallback _rspQryOptionInstrCommRateCallback;
        private CtpWrapper.OnRspForQuoteInsertCallback _rspForQuoteInsertCallback;
        private CtpWrapper.OnErrRtnForQuoteInsertCallback _errRtnForQuoteInsertCallback;
        private CtpWrapper.OnRspQryForQuoteCallback _rspQryForQuoteCallback;
        private CtpWrapper.OnRtnForQuoteRspCallback _rtnForQuoteRspCallback;

        public CTPTradeAdapterMac()
        {
            // The closure captures this instance, so the general throttle always uses the current
            // _qryInterval; the instrument throttle is pinned to QueryIntervalMs (500 ms).
            _queryThrottle = new QueryThrottle(() => _qryInterval);
            _instrumentQueryThrottle = new QueryThrottle(() => QueryIntervalMs);
        }

        /// <summary>
        /// 静态构造函数：在类首次被使用前加载 CTP 动态库
        /// </summary>
        static CTPTradeAdapterMac()
        {
            // Search paths are set first, then the libraries are loaded, and the resolver is
            // registered last; by then PreloadNativeLibraries has already copied the wrapper
            // handle into MacNativeLibraryResolver.CtpWrapperHandle.
            ConfigureNativeSearchPaths();
            PreloadNativeLibraries();
            MacNativeLibraryResolver.EnsureRegistered();
        }

        /// <summary>
        /// Prepends the application directory to DYLD_LIBRARY_PATH and DYLD_FRAMEWORK_PATH for this
        /// process only. For example, with a base of "/app/" and an existing value of "/usr/lib",
        /// the result is "/app/:/usr/lib". A value that already lists "/app/" is left unchanged,
        /// and an empty value becomes just "/app/".
        /// </summary>
        private static void ConfigureNativeSearchPaths()
        {
            var baseDirectory = AppContext.BaseDirectory;
            var dyldLibraryPath = Environment.GetEnvironmentVariable("DYLD_LIBRARY_PATH");
            if (string.IsNullOrWhiteSpace(dyldLibraryPath))
            {
                Environment.SetEnvironmentVariable("DYLD_LIBRARY_PATH", baseDirectory);
            }
            else if (!dyldLibraryPath.Split(':').Contains(baseDirectory))
            {
                Environment.SetEnvironmentVariable("DYLD_LIBRARY_PATH", baseDirectory + ":" + dyldLibraryPath);
            }

            var dyldFrameworkPath = Environment.GetEnvironmentVariable("DYLD_FRAMEWORK_PATH");
            if (string.IsNullOrWhiteSpace(dyldFrameworkPath))
            {
                Environment.SetEnvironmentVariable("DYLD_FRAMEWORK_PATH", baseDirectory);
            }
            else if (!dyldFrameworkPath.Split(':').Contains(baseDirectory))
            {
                Environment.SetEnvironmentVariable("DYLD_FRAMEWORK_PATH", baseDirectory + ":" + dyldFrameworkPath);
            }
        }

        /// <summary>
        /// Loads the two framework binaries and the wrapper dylib by absolute path, so later loads
        /// by name can resolve to these already-loaded images.
        /// </summary>
        private static void PreloadNativeLibraries()
        {
            var baseDirectory = AppContext.BaseDirectory;
            var candidates = new[]
            {
                Path.Combine(baseDirectory, "thostmduserapi_se.framework", "Versions", "A", "thostmduserapi_se"),
                Path.Combine(baseDirectory, "thosttraderapi_se.framework", "Versions", "A", "thosttraderapi_se"),
                Path.Combine(baseDirectory, "libctpwrapper.dylib")
            };
            // Index-aligned with candidates: slot 0 is market data, slot 1 is trader, slot 2 is
            // the wrapper.
            var handles = new[] { IntPtr.Zero, IntPtr.Zero, IntPtr.Zero };

            for (var i = 0; i < candidates.Length; i++)
            {
                var candidate = candidates[i];
                // A missing file is skipped silently and its handle stays IntPtr.Zero; only a file
                // that exists but fails to load is logged.
                if (!File.Exists(candidate))
                {
                    continue;
                }

                // TryLoad leaves the out slot at IntPtr.Zero on failure, so the assignments below
                // hold zero for that library.
                if (!NativeLibrary.TryLoad(candidate, out handles[i]))
                {
                    AdapterLogger.Error("CTP mac native preload failed: " + candidate);
                }
            }

            s_ctpMdHandle = handles[0];
            s_ctpTraderHandle = handles[1];
            s_ctpWrapperHandle = handles[2];
            MacNativeLibraryResolver.CtpWrapperHandle = s_ctpWrapperHandle;
        }

        /// <summary>
        /// Has the signature of a DllImportResolver. Returning IntPtr.Zero lets the runtime
        /// continue with its default probing. Only three library names are handled; any other name
        /// gets zero.
        /// </summary>
        private static IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (libraryName == "libctpwrapper")
            {
                // Reuses the handle from PreloadNativeLibraries when that load succeeded.
                if (s_ctpWrapperHandle != IntPtr.Zero)
                {
                    return s_ctpWrapperHandle;
                }

                var baseDirectory = AppContext.BaseDirectory;
                var candidates = new[]
                {
                    Path.Combine(baseDirectory, "libctpwrapper.dylib"),
                    "libctpwrapper.dylib"
                };

                // The bare file name is checked with File.Exists relative to the current working
                // directory, so it is tried only if the dylib sits there; a handle loaded here is
                // returned but not stored in s_ctpWrapperHandle.
                foreach (var candidate in candidates)
                {
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }

                    if (NativeLibrary.TryLoad(candidate, out var handle))
                    {
                        return handle;
                    }
                }
            }

            // These two names resolve only if MacNativeLibraryResolver already holds a nonzero
            // handle; otherwise they fall through to zero and default probing.
            if (libraryName == "libfst.dylib" && MacNativeLibraryResolver.FstHandle != IntPtr.Zero)
            {
                return MacNativeLibraryResolver.FstHandle;
            }

            if (libraryName == "libConditionCppWrap.dylib.1.0.0.dylib" && MacNativeLibraryResolver.ConditionWrapHandle != IntPtr.Zero)
            {
                return MacNativeLibraryResolver.ConditionWrapHandle;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Opens a network connection to the primary front without logging in. It returns silently
        /// when there is no config or address, and does nothing if a handle already exists.
        /// Exceptions are logged rather than thrown, so callers cannot tell whether the start
        /// succeeded.
        /// </summary>
        public void Connect()
        {
            if (AdapterCfg == null || string.IsNullOrWhiteSpace(AdapterCfg.Address)) return;

            try
            {
                if (_traderHandle == IntPtr.Zero)
                {
                    var path = CreatePath();
                    _traderHandle = CtpWrapper.TraderApi_Create(path);
                    // A failed create leaves _traderHandle at zero, so a later Connect or Init
                    // will try again.
                    if (_traderHandle == IntPtr.Zero)
                    {
                        return;
                    }

                    // The delegates are stored in fields before being handed to native code, and
                    // native code invokes them for as long as the handle lives.
                    _connectedCallback = OnTraderConnectedOnly;
                    _disconnectedCallback = OnTraderDisconnected;
                    CtpWrapper.TraderApi_SetOnFrontConnected(_traderHandle, _connectedCallback, IntPtr.Zero);
                    CtpWrapper.TraderApi_SetOnFrontDisconnected(_traderHandle, _disconnectedCallback, IntPtr.Zero);
                    // Only the primary address is registered here; backup addresses and topic
                    // subscriptions are added only by Init.
                    CtpWrapper.TraderApi_RegisterFront(_traderHandle, AdapterCfg.Address);

                    // Set before TraderApi_Init because the connected callback can fire on a native
                    // thread as soon as Init runs, and it must already see connect-only mode. A
                    // handle made earlier has been started already, by Connect or Init, and is left
                    // as it is.
                    _onlyConnect = true;
                    CtpWrapper.TraderApi_Init(_traderHandle);
                    LogInfo($"Starting to connect to trade front (only connect): {AdapterCfg.Address}");
                }
            }
            catch (Exception ex)
            {
                LogError($"Connection error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns -1 with a message for missing config, address, account or password, -100 on a
        /// login timeout, and the waiter's own error number for other login failures. It returns 0
        /// once logged in; the contract and position loads may still be running at that point.
        /// </summary>
        public ResultInfo Init()
        {
            try
            {
                if (AdapterCfg == null)
                {
                    return new ResultInfo(-1, "交易配置未初始化");
                }

                if (string.IsNullOrWhiteSpace(AdapterCfg.Address))
                {
                    return new ResultInfo(-1, "交易连接地址为空");
                }

                if (string.IsNullOrWhiteSpace(AdapterCfg.BrokerAccount) || string.IsNullOrWhiteSpace(AdapterCfg.Password))
                {
                    return new ResultInfo(-1, "交易账户或密码为空");
                }

                // The API instance is created and started only once. Later calls skip straight to
                // waiting for the login result. An instance that Connect started only connects: it
                // has no login callbacks or topics and its Init has run, so it is released and
                // made again here.
                if (_traderHandle == IntPtr.Zero || _onlyConnect)
                {
                    // Releasing and zeroing the connect-only handle before creating a new one
                    // means only one native instance is alive at a time.
                    if (_traderHandle != IntPtr.Zero)
                    {
                        CtpWrapper.TraderApi_Release(_traderHandle);
                        _traderHandle = IntPtr.Zero;
                    }

                    _onlyConnect = false;
                    var path = CreatePath();
                    // A create failure returns -1. _onlyConnect is already false at this point, so
                    // a retry goes down the full-creation path.
                    _traderHandle = CtpWrapper.TraderApi_Create(path);
                    if (_traderHandle == IntPtr.Zero)
                    {
                        return new ResultInfo(-1, "创建交易API失败");
                    }

                    // The topic subscription modes are set before TraderApi_Init starts the
                    // instance; the numeric arguments are passed through to CtpWrapper unchanged.
                    CtpWrapper.TraderApi_SubscribePrivateTopic(_traderHandle, 2);
                    CtpWrapper.TraderApi_SubscribePublicTopic(_traderHandle, 0);

                    // All callbacks are attached before any front is registered and before Init,
                    // so every response from the native thread finds a handler.
                    SetupCallbacks();
                    CtpWrapper.TraderApi_RegisterFront(_traderHandle, AdapterCfg.Address);

                    // Backup fronts are registered after the primary; a null list is skipped and
                    // an empty list adds nothing.
                    if (AdapterCfg.BackupAddresses != null)
                    {
                        foreach (var address in AdapterCfg.BackupAddresses)
                        {
                            CtpWrapper.TraderApi_RegisterFront(_traderHandle, address);
                        }
                    }

                    CtpWrapper.TraderApi_Init(_traderHandle);
                    LogInfo($"Starting to connect to trade front: {AdapterCfg.Address}");
                }

                // Both a fresh start and a repeat call reach this wait. A repeat Init on a running
                // handle creates nothing and only waits again for a login result under the same
                // key.
                var result = _waitFor.WaitFor<object>(_reqLoginId.ToString(), 10000, nameof(Init),false);
                // A WaitFor error number of -2 is turned into -100 with a timeout message; every
                // other error is passed through unchanged.
                if (result.ErrorNo == -2)
                    return new ResultInfo(-100, "连接登录超时,请选择其他线路");
                else if (result.IsError) return new ResultInfo(result.ErrorNo, result.ErrorMsg);

                LogInfo("begin QryBrokerTradingParams");
                // A failed broker-params query does not stop Init; ProfitAlgorithm keeps its
                // configured value and login still succeeds.
                var brokerParamRes = QryBrokerTradingParams();
                if(brokerParamRes.ErrorNo == 0)
                {
                    this.AdapterCfg.ProfitAlgorithm = brokerParamRes.Data.ProfitAlgorithm;
                }

                // 查询合约
                LogInfo("end QryBrokerTradingParams");
                if (IsInitContractInfos)
                {
                    // Runs after Init has returned. HasInited receives true only when the contract
                    // result's ErrorNo is 0, and any error also raises OnError with a slow-network
                    // message.
                    Task.Run(() => { var contractResult = GetContractInfo(new GetContractArg() { ProductClass = GalvaRia.Model.ProductClass.Futures }); HasInited?.Invoke(contractResult.ErrorNo == 0); if (contractResult.IsError) OnError?.Invoke(TradeErrorType.Error, "该交易地址网络较慢，\r\n请选择其他通道"); });
                }

                // Position details load in the background, and any result is discarded here.
                Task.Run(() => {LogInfo("begin GetPositionDetail"); GetPositionDetail(false); LogInfo("end GetPositionDetail"); });
                // Set only after the login wait succeeded, and before the background loads have
                // finished.
                _hasLogined = true;
                return new ResultInfo(0, "登录成功");
            }
            catch (Exception ex)
            {
                LogError($"Initialization exception: {ex.Message}");
                return new ResultInfo(-1, $"初始化异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected without being disposed. It
        /// passes false, as the standard dispose pattern does for that path.
        /// </summary>
        ~CTPTradeAdapterMac() {
            Dispose(false);
        }
    }
}
