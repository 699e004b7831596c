/*
 * Wraps a native simulated-trading SDK behind the ITradeAdapter interfaces and turns its
 * asynchronous callbacks into blocking request/response calls. Each public query or order call
 * takes a fresh request ID from an interlocked counter and calls a SimTradeImport function with
 * the investor key obtained at login. It then blocks on the shared ResponseWaitFor under that ID.
 * The SDK calls back through three delegates, and OnRsp routes each reply by function ID: it
 * completes the waiting request, either with one result or with rows collected until the last one,
 * or raises events for order, trade and exercise pushes. Init must run first; it registers the
 * front address and callbacks, starts the SDK, and blocks until the connect callback's background
 * login posts its outcome under a reserved key. Each connect callback also empties the caches used
 * to classify and de-duplicate pushes.
 */
using GalvaRia.Model;
using GalvaRia.Trade.Abstractions;
using GalvaRia.TradeAdapter.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.TradeAdapter.Simulation;

/// <summary>
/// One instance drives one native API object, identified by AdapterCfg.BrokerAccount in every
/// account-scoped SimTradeImport call. Everything after Init needs the investor key that Login
/// stores in _investorKey.
/// </summary>
public class SimTradeAdapter2 : ITradeAdapter, IDisposable, ITradeCache, IOptTradeAdapter
{
    #region 交易接口回调委托

    /// <summary>
    /// 前置连接回调函数
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FrontConnectedDel();

    /// <summary>
    /// 前置断开回调函数
    /// </summary>
    /// <param name="code">错误码</param>
    /// <param name="msg">信息</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void FrontDisConnectedDel(int code, string msg);

    /// <summary>
    /// 请求应答回调函数
    /// </summary>
    /// <param name="funcID">交易SDK功能ID</param>
    /// <param name="code">结果码</param>
    /// <param name="msg">返回信息</param>
    /// <param name="result">返回数据</param>
    /// <param name="requestID">请求编号</param>
    /// <param name="isLast">是否是最后一条回报</param>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public delegate void RspDel(int funcID, int code, string msg, string result, int requestID, bool isLast);
    #endregion
    #region 交易接口回调函数

    /// <summary>
    /// Used twice in Init: once as the join limit for the native start and once as the wait for the
    /// login outcome, so Init can block for about twenty seconds in total.
    /// </summary>
    private const int InitTimeoutMilliseconds = 10000;
    /// <summary>
    /// Shared request counter. Every request takes Interlocked.Increment of it, so the first ID is
    /// 1 and concurrent callers never share a waiter key.
    /// </summary>
    private int _requestID = 0;
    /// <summary>
    /// Reserved waiter key for the overall connect-and-login outcome. The counter above reaches
    /// this value only after 2147483647 requests, so normal request IDs do not collide with it.
    /// </summary>
    private int _reqLoginID = 2147483647;
    private bool _disposed;
    /// <summary>
    /// Set when Init gives up, because of a native start failure or a login timeout. From then on
    /// OnFrontConnected ignores connect callbacks, so a late connection does not start a login
    /// nobody waits for. It is volatile because the SDK sets and reads it from different threads.
    /// </summary>
    private volatile bool _abandoned;
    /// <summary>
    /// Rendezvous between calling threads and SDK callbacks. Callers block in WaitFor on a
    /// request-ID key, and OnRsp posts complete results with AddWhole or accumulates rows with
    /// StepAdd and ComplateStepAdd under the same key.
    /// </summary>
    private readonly ResponseWaitFor _waitFor = new ResponseWaitFor();
    /// <summary>
    /// Order numbers returned to SendOrder since the last connect. OnRtnOrder uses this list to tag
    /// a pushed order as API-originated rather than Terminal.
    /// </summary>
    private List<string> _orderList = new List<string>();
    /// <summary>
    /// Execution IDs already raised through OnTransactionChanged since the last connect, so a trade
    /// pushed twice is reported once.
    /// </summary>
    private List<string> _tradeIDList = new List<string>();
    /// <summary>
    /// Maps a SendOrder request ID to the caller's parent order ID until the order response arrives
    /// with the exchange order number.
    /// </summary>
    private Dictionary<string, string> _parentOrderDict = new Dictionary<string, string>();
    /// <summary>
    /// Maps an order number to its parent order ID. It is filled from the dictionary above in the
    /// funcID 37 response and read by OnRtnOrder.
    /// </summary>
    private Dictionary<string, string> _orderParentDict = new Dictionary<string, string>();
    /// <summary>
    /// Serialises GetContractMargin so that only one margin-rate request is outstanding at a time.
    /// </summary>
    private readonly object objLockDic = new object();
    /// <summary>
    /// Lazily filled bank ID to bank name lookup. GetContractBanks uses it to name the banks an
    /// account is registered with.
    /// </summary>
    private Dictionary<string, string> bankDict = new Dictionary<string, string>();
    /// <summary>
    /// Set by Login from the account length: a six-character account sets it, any other length
    /// clears it. It switches price scaling in the position queries, the symbol handling for
    /// commissions, and whether the settlement calls go to the SDK at all.
    /// </summary>
    private bool isCTP;
    private bool isWriteBusinessLog;
    /// <summary>
    /// Stays false until Init has completed a login once. After that, a failed re-login in
    /// OnFrontConnected is escalated as a TradeRisk error instead of being handed to the Init
    /// waiter.
    /// </summary>
    private bool _hasLoginSuccess;
    public TradeLoginInfo LoginInfo { get; set; } = new TradeLoginInfo();

    /// <summary>
    /// 合约字典
    /// </summary>
    public Dictionary<string, ContractInfo> ContractDict { get; set; } = new Dictionary<string, ContractInfo>();

    /// <summary>
    /// 是否初始化了合约信息
    /// </summary>
    public bool IsInitContractInfos { get; set; } = true;

    /// <summary>
    /// Investor key parsed from the account-login response. Every query and order call passes it to
    /// the SDK, and zero is treated as a failed login.
    /// </summary>
    private ulong _investorKey;

    /// <summary>
    /// The callback delegates are kept in fields so they stay reachable for as long as the native
    /// side holds function pointers to them. Local delegates could be garbage-collected while the
    /// SDK still calls them.
    /// </summary>
    FrontConnectedDel frontConnected;
    FrontDisConnectedDel frontDisConnected;
    RspDel onRsp;
    /// <summary>
    /// 交易适配器配置信息
    /// </summary>
    public TradeAdapterCfg AdapterCfg { get; set; }
    /// <summary>
    /// 是否已经断开连接
    /// </summary>
    public bool IsDisConnected
    {
        get
        {
            // MaxValue is the "connected" marker; OnFrontConnected resets the field to it, and at
            // that value the property is false.
            if (this._disConnectedTime == DateTime.MaxValue)
            {
                return false;
            }
            else
            {
                // A disconnect is reported only once it is more than one minute old. For example,
                // if the SDK dropped at 10:00:00, this is false at 10:00:30 and true at 10:01:01,
                // so brief drops do not block callers.
                return DateTime.Now - this._disConnectedTime > new TimeSpan(0, 1, 0);
            }
        }
    }
    /// <summary>
    /// Written by OnFrontDisConnected with the local time of the drop and reset to MaxValue on
    /// every connect.
    /// </summary>
    private DateTime _disConnectedTime = DateTime.MaxValue;
    /// <summary>
    /// 连接成功事件，一旦连接成功马上触发
    /// 连接成功后，会尝试登录
    /// </summary>
    public event Action<string> OnConnected;
    /// <summary>
    /// 断开连接事件通知
    /// </summary>
    public event Action<string> OnDisConnected;
    public event Action<OrderInfo> OnOrderChanged;
    /// <summary>
    /// 成交回报事件
    /// </summary>
    public event Action<TransactionInfo> OnTransactionChanged;

    /// <summary>
    /// 错误通知事件
    /// </summary>
    public event Action<TradeErrorType, string> OnError;
    public event Action<bool> HasInited
    {
        add { }
        remove { }
    }

    /// <summary>
    /// 银行余额变化
    /// </summary>
    public event Action OnBankBrokerChanged;

    public event Action<TradeMsg> Notify
    {
        add { }
        remove { }
    }

    /// <summary>
    /// 行权委托事件
    /// </summary>
    public event Action<ExecOrderInfo> OnExecOrderChanged;

    /// <summary>
    /// Runs in this order: validation, native API creation and configuration, callback
    /// registration, native start with timeout, and a wait for the login outcome that
    /// OnFrontConnected posts. Returns 0 on success, 2 for three specific server codes, and -1
    /// otherwise.
    /// </summary>
    public ResultInfo Init()
    {
        // Address and account are required. Both are handed to the native API and the account
        // identifies the API object in all later calls.
        if (AdapterCfg is null || string.IsNullOrWhiteSpace(AdapterCfg.Address))
        {
            return new ResultInfo(-1, "交易地址为空");
        }

        if (string.IsNullOrWhiteSpace(AdapterCfg.BrokerAccount))
        {
            return new ResultInfo(-1, "交易账号为空");
        }

        // Cleared before connecting, so a login failure during this Init goes back to this waiter
        // and is not raised as a reconnect risk.
        _hasLoginSuccess = false;

        var license = AdapterCfg.License;
        if (string.IsNullOrWhiteSpace(license))
        {
            return new ResultInfo(-1, "模拟交易授权缺失");
        }

        // Resolves the directory passed to the SDK for its own log files.
        var sdkLogPath = AdapterPaths.GetSdkLogPath();

        //创建api对象
        SimTradeImport.CreateApi_C(AdapterCfg.BrokerAccount, sdkLogPath, true, 1, isWriteBusinessLog);
        //设置软件授权文件内容
        SimTradeImport.SetSoftwareLicense_C(AdapterCfg.BrokerAccount, license);

        //设置心跳间隔时间
        SimTradeImport.SetHeartBeatInterval_C(AdapterCfg.BrokerAccount, 5);

        //注册交易信息流前置机地址
        SimTradeImport.RegisterFront_C(AdapterCfg.BrokerAccount, AdapterCfg.Address);

        //创建委托
        frontConnected = new FrontConnectedDel(OnFrontConnected);
        // Delegates are assigned to fields before registration so the pointers given to native
        // code stay valid, as described on those fields.
        frontDisConnected = new FrontDisConnectedDel(OnFrontDisConnected);
        onRsp = new RspDel(OnRsp);

        //设置回调
        SimTradeImport.SubRspMethod(AdapterCfg.BrokerAccount, frontConnected, 1);
        // The final argument selects the callback slot: 1 for connect, 2 for disconnect, 3 for
        // request responses.
        SimTradeImport.SubRspMethod(AdapterCfg.BrokerAccount, frontDisConnected, 2);
        SimTradeImport.SubRspMethod(AdapterCfg.BrokerAccount, onRsp, 3);

        //交易服务端初始化（异步）
        var initResult = InitNativeWithTimeout();
        // If the native start timed out or threw, the instance is marked abandoned so a connect
        // callback arriving later is ignored.
        if (initResult.IsError)
        {
            _abandoned = true;
            return initResult;
        }

        // Blocks until OnFrontConnected's login thread posts under the reserved key. The code
        // treats ErrorNo -2 from WaitFor as a timeout, which also abandons the instance.
        var ret = _waitFor.WaitFor<object>(_reqLoginID.ToString(), InitTimeoutMilliseconds);
        if (ret.ErrorNo == -2)
        {
            //重置结果
            _abandoned = true;
            return new ResultInfo(-1, "连接登录超时,请选择其他线路");
        }
        else if (ret.ErrorNo == 131 || ret.ErrorNo == 140 || ret.ErrorNo == 141)
        {
            // Server codes 131, 140 and 141 are passed up with result code 2 and the server's
            // message, unlike the -1 used for other failures.
            return new ResultInfo(2, ret.ErrorMsg);
        }
        else if (ret.IsError)
        {
            return new ResultInfo(-1, ret.ErrorMsg);
        }
        // Login succeeded, so later reconnect failures count as trading risk. The profit algorithm
        // is copied from QryBrokerTradingParams, which here always returns ProfitAlgorithm.None.
        _hasLoginSuccess = true;
        var paramInfo = QryBrokerTradingParams();
        AdapterCfg.ProfitAlgorithm = paramInfo.Data.ProfitAlgorithm;
        return new ResultInfo(0, "登录成功");
    }

    /// <summary>
    /// Calls Init_C on a dedicated background thread and waits at most InitTimeoutMilliseconds for
    /// it, so a hung native start cannot block Init forever. An exception on that thread is logged
    /// and stored for the caller.
    /// </summary>
    private ResultInfo InitNativeWithTimeout()
    {
        Exception initException = null;
        // The exception is captured in a closure variable, because an exception thrown on the
        // worker thread would not reach this method.
        var initThread = new Thread(() =>
        {
            try
            {
                SimTradeImport.Init_C(AdapterCfg.BrokerAccount);
            }
            catch (Exception ex)
            {
                initException = ex;
                AdapterLogger.Error($"SimTrade Init_C failed, account:{AdapterCfg.BrokerAccount}, address:{AdapterCfg.Address}, error:{ex}");
            }
        })
        {
            // Background status lets the process exit even if Init_C never returns after a
            // timeout.
            IsBackground = true,
            Name = "SimTradeInit"
        };
        initThread.Start();

        // On timeout the worker thread is left running. The method returns an error, and Init then
        // marks the instance abandoned.
        if (!initThread.Join(InitTimeoutMilliseconds))
        {
            AdapterLogger.Warn($"SimTrade Init_C timeout after {InitTimeoutMilliseconds}ms, account:{AdapterCfg.BrokerAccount}, address:{AdapterCfg.Address}");
            return new ResultInfo(-1, "连接登录超时,请选择其他线路");
        }

        // Join returning true means the thread finished, so initException is settled by this
        // point.
        if (initException != null)
        {
            return new ResultInfo(-1, "模拟交易初始化失败");
        }

        return new ResultInfo(0, "OK");
    }

    /// <summary>
    /// Connect callback from the SDK. Unless the instance is abandoned, it clears the disconnect
    /// marker and caches and then starts a login on its own thread.
    /// </summary>
    private void OnFrontConnected()
    {
        // Set by Init after a timeout or start failure; the connection is logged and otherwise
        // ignored.
        if (_abandoned)
        {
            LogInfo("SimTrade ignored connected callback..." + AdapterCfg.Address + " " + AdapterCfg.BrokerAccount);
            return;
        }

        // Resetting to MaxValue makes IsDisConnected false immediately.
        _disConnectedTime = DateTime.MaxValue;
        LogInfo("SimTrade connected..." + AdapterCfg.Address + " " + AdapterCfg.BrokerAccount);
        // Order, trade and parent caches start empty on each connect. After a reconnect, orders
        // from earlier sessions are tagged Terminal and trades the server pushes again are raised
        // again.
        ClearCache();
        // Login blocks for up to five seconds per step while it waits on responses delivered
        // through OnRsp. Running it on a new thread lets this callback return at once.
        var thread = new Thread(new ThreadStart(() =>
        {
            //懒连接模式下，前置连接未登录，行情处未登录
            //连接成功后的回调不会触发登录
            //此处直接触发登录 即可避免懒连接模式下未登录的情况
            var ret = Login();
            // Only a failure after an earlier successful Init is escalated here. A failure during
            // the first Init falls through and is posted to the Init waiter below.
            if (ret.IsError && this._hasLoginSuccess)
            {
                //对于已经登录成功过的，后续再连接后登录失败的情况
                //触发风险事件，提醒交易员重新登录
                AdapterLogger.Error("SimTrade login failed after reconnected");
                OnError?.Invoke(TradeErrorType.TradeRisk, "交易断线重连后登录失败，请重新登录交易");
                return;
            }
            // OnConnected is raised before the login outcome is posted, even when ret is an error
            // during the first Init.
            OnConnected?.Invoke(AdapterCfg.Address);
            //回调 登录操作
            _waitFor.AddWhole<object>(_reqLoginID.ToString(), ret.ErrorNo, ret.ErrorMsg, null);
        }))
        {
            // The login thread runs at highest priority.
            Priority = ThreadPriority.Highest
        };
        thread.Start();
    }

    /// <summary>
    /// Records the drop time that IsDisConnected ages. Reason 5004 raises an authentication
    /// TradeRisk error instead of OnDisConnected.
    /// </summary>
    private void OnFrontDisConnected(int reason, string msg)
    {
        _disConnectedTime = DateTime.Now;
        LogInfo($"simtrade disconnected...{AdapterCfg.Address} {AdapterCfg.BrokerAccount} {reason} {msg}");
        // With reason 5004 subscribers get OnError but not OnDisConnected.
        if (reason == 5004)
        {
            OnError?.Invoke(TradeErrorType.TradeRisk, "交易认证错误，请重新登录交易");
        }
        else
        {
            OnDisConnected?.Invoke(AdapterCfg.Address);
        }
    }

    /// <summary>
    /// Single response entry point. A non-zero code completes the request with an error, funcIDs
    /// 36–39 are order acknowledgements, and the remaining funcIDs either complete waiters or raise
    /// push events. Any exception is logged, and the waiter for that request is then left to its
    /// timeout.
    /// </summary>
    private void OnRsp(int funcID, int code, string msg, string result, int requestID, bool isLast)
    {
        // Non-zero codes finish the request here whatever the funcID, so the switch below only
        // sees code 0.
        if (code != 0)
        {
            // 9999 is a successful but empty query: the waiter gets code 0 and null data.
            if (code == 9999) //自定义返回码为9999的表示查询操作返回无询应答
            {
                _waitFor.AddWhole<object>(requestID.ToString(), 0, "查询返回无内容", null);
                return;
            }
            else
            {
                // Strips the "柜台：" prefix from the message handed to the caller; the log keeps the
                // raw message.
                var msgTmp = msg.Replace("柜台：", "");
                _waitFor.AddWhole<object>(requestID.ToString(), code, msgTmp, null);
                AdapterLogger.Error($"SimTrade OnError ,code:{code} ,msg:{msg} ,funcID:{funcID} ,ID：{requestID}");
                return;
            }
        }
        try
        {
            // Acknowledgements for funcIDs 36–39 are handled before the empty-result check,
            // because 36, 38 and 39 complete with null data and need no body.
            if (funcID == 36 || funcID == 37 || funcID == 38 || funcID == 39)
            {
                if (funcID == 37)
                {
                    // For funcID 37 the order number is read from the nested order.order_no. A
                    // missing number throws, the exception is logged below, and SendOrder's wait
                    // runs to its timeout.
                    var response = ParseRequiredObject(result);
                    var orderKey = response["order"]?["order_no"]?.ToString();
                    if (orderKey is null)
                    {
                        throw new InvalidOperationException("SimTrade order response missing order_no.");
                    }
                    var list = orderKey;
                    _orderList.Add(list);
                    // Moves the parent link from the request ID recorded by SendOrder to the new
                    // order number, so OnRtnOrder can find it. Dictionary.Add throws if the same
                    // order number arrives twice.
                    if (_parentOrderDict.TryGetValue(requestID.ToString(), out var parentOrderID))
                    {
                        _orderParentDict.Add(list, parentOrderID);
                    }
                    _waitFor.AddWhole(requestID.ToString(), 0, "ok", orderKey);
                }
                else
                {
                    _waitFor.AddWhole<string>(requestID.ToString(), 0, "ok", null);
                }
                return;
            }

            // An empty body posts nothing, so a waiter relying on this response runs to its
            // timeout.
            if (string.IsNullOrWhiteSpace(result))
            {
                return;
            }
            // Dictionary indexers such as sim7["exchange_id"] throw KeyNotFoundException when the
            // key is absent. That lands in the catch below without completing the waiter.
            switch (funcID)
            {
                //接口工作状态变化通知 会回调前置机连接类
                case 3:
                    _waitFor.AddWhole<string>(requestID.ToString(), code, msg, null);
                    break;
                //登录请求快速应答
                case 4:
                    OnRspLogin(code, msg, result, requestID);
                    break;
                case 5:
                    OnRspLogout(result);
                    break;
                //查询合约
                case 27:
                    // List queries go through AddWaitFor: each callback adds one row and the
                    // isLast callback completes the list.
                    var sim3 = ParseResultDictionary(result);
                    var contractList = SimTradeConvert.GetContractInfo(sim3);
                    this.AddWaitFor(contractList, requestID, isLast);
                    break;
                case 20:
                    var sim2 = ParseResultDictionary(result);
                    var asset = SimTradeConvert.GetAssetInfo(sim2);
                    _waitFor.AddWhole(requestID.ToString(), 0, "OK", asset);
                    break;
                //查询订单
                case 21:
                    var sim = ParseResultDictionary(result);
                    var orderInfo = SimTradeConvert.GetOrderInfo(sim);
                    this.AddWaitFor(orderInfo, requestID, isLast);
                    break;
                case 23:
                    var sim4 = ParseResultDictionary(result);
                    var posInfo = SimTradeConvert.GetPosition(sim4);
                    // Positions with a zero Position are replaced by null, so they are left out of
                    // the list. The last callback still completes the request. Every row
                    // GetPositionInfo receives therefore has Position > 0.
                    this.AddWaitFor(posInfo.Position > 0 ? posInfo : null, requestID, isLast);
                    break;
                case 24:
                    var sim5 = ParseResultDictionary(result);
                    var posDetai = SimTradeConvert.GetPositionDetail(sim5);
                    // Details with a non-positive Volume are likewise dropped, so
                    // GetPositionDetail divides only by positive volumes.
                    if (posDetai.Volume > 0)
                    {
                        this.AddWaitFor(posDetai, requestID, isLast);
                    }
                    else
                    {
                        this.AddWaitFor<PositionDetail>(null, requestID, isLast);
                    }
                    break;
                case 22:
                    var sim6 = ParseResultDictionary(result);
                    var tradeInfo = SimTradeConvert.GetTradeInfo(sim6);
                    this.AddWaitFor(tradeInfo, requestID, isLast);
                    break;
                case 25:
                    var sim7 = ParseResultDictionary(result);
                    // When the exchange is missing, the instrument is looked up as a CFFEX symbol
                    // in ContractDict, and the exchange from that contract is filled in. If the
                    // lookup misses, the field stays empty.
                    if (string.IsNullOrEmpty(sim7["exchange_id"])) //新版SDK返回内容没有交易所
                    {
                        var code1 = SimTradeConvert.GetSymbol(sim7["instrument_id"], Exchange_F.CFFEX);//先按中金所找
                        if (ContractDict.TryGetValue(code1, out var cInfo))
                        {
                            sim7["exchange_id"] = cInfo.Exchange.ToString();
                        }
                    }
                    var commision = SimTradeConvert.GetContractCommision(sim7);
                    this.AddWaitFor(commision, requestID, isLast);
                    break;
                case 42:
                    var sime16 = ParseResultDictionary(result);
                    if (sime16 != null)
                    {
                        var rate = SimTradeConvert.GetCustomizedRate(sime16);
                        this.AddWaitFor(rate, requestID, isLast);
                    }
                    break;
                case 43:
                    // Deserialised directly, without the throwing helper, so a body that is not a
                    // dictionary still completes the waiter with an explanatory message. Here code
                    // is always 0, because non-zero codes returned earlier.
                    var sime17 = AdapterJson.Deserialize<Dictionary<string, string>>(result);
                    if (sime17 != null)
                    {
                        _waitFor.AddWhole<object>(requestID.ToString(), code, msg, null);
                    }
                    else
                    {
                        _waitFor.AddWhole<object>(requestID.ToString(), code, "设置自定义费率解析异常", null);
                    }
                    break;
                case 30:
                    var sim9 = ParseResultDictionary(result);
                    var serial = SimTradeConvert.GetTransfer(sim9);
                    this.AddWaitFor(serial, requestID, isLast);
                    break;
                case 31:
                    var sim10 = ParseResultDictionary(result);
                    // The bank amount field is converted to a double and posted as
                    // GetBankBalance's data. OnBankBrokerChanged is also raised.
                    var balance = sim10["bank_fetch_amount"].ToDouble();
                    _waitFor.AddWhole(requestID.ToString(), 0, "ok", balance);
                    OnBankBrokerChanged?.Invoke();
                    break;
                case 28:
                    var sim11 = ParseResultDictionary(result);
                    var bank = SimTradeConvert.GetContractBank(sim11);
                    this.AddWaitFor(bank, requestID, isLast);
                    break;
                case 29:
                    var sim12 = ParseResultDictionary(result);
                    var ctbank = SimTradeConvert.GetContractBank(sim12);
                    this.AddWaitFor(ctbank, requestID, isLast);
                    break;

                //银行转账200保证金率查询
                case 32:
                    var simBank5 = ParseResultDictionary(result);
                    // The transfer-check replies carry their own error_id and a Base64 error_msg.
                    // These become the waiter's result code and message, so a non-zero error_id
                    // reaches the caller as an error.
                    var errId5 = simBank5["error_id"].ToInt();
                    var errMsg5 = SimTradeConvert.DecodeBase64(simBank5["error_msg"]);
                    _waitFor.AddWhole<object>(requestID.ToString(), errId5, errMsg5, null);
                    break;

                //银行转账备付金查询
                case 33:
                    var simBank6 = ParseResultDictionary(result);
                    var errId6 = simBank6["error_id"].ToInt();
                    var errMsg6 = SimTradeConvert.DecodeBase64(simBank6["error_msg"]);
                    _waitFor.AddWhole<object>(requestID.ToString(), errId6, errMsg6, null);
                    break;

                //查询结算单确认信息
                case 41:
                    var simSettle = ParseResultDictionary(result);
                    // -1 means not confirmed. If either confirm_date or confirm_time is non-empty
                    // it becomes 0, and GetSettlementInfoConfirm returns this value.
                    var isSettled = -1;
                    var confirmDate = simSettle["confirm_date"];
                    var confDate = simSettle["confirm_time"];
                    if (!string.IsNullOrEmpty(confirmDate) || !string.IsNullOrEmpty(confDate))
                    {
                        isSettled = 0;
                    }
                    _waitFor.AddWhole(requestID.ToString(), 0, "ok", isSettled);
                    break;

                //查询结算单
                case 40:
                    var simSettleInfo = ParseResultDictionary(result);
                    // Each chunk's Base64 content is decoded and added as one string row.
                    // GetSettlementInfo concatenates the rows in arrival order.
                    var info = SimTradeConvert.DecodeBase64(simSettleInfo["content"]);
                    this.AddWaitFor(info, requestID, isLast);
                    break;

                //报单回报:新报单/交易所拒单/交易所撤单
                case 34:
                    // Pushes 34, 35 and 54 are not replies to a request. They are turned into
                    // events and complete no waiter.
                    OnRtnOrder(result);
                    break;
                //成交回报
                case 35:
                    OnRtnTrade(result);
                    break;
                //查询保证金
                case 26:
                    var sim13 = ParseResultDictionary(result);
                    var marginInfo = SimTradeConvert.GetContractMargin(sim13);
                    this.AddWaitFor(marginInfo, requestID, isLast);
                    break;
                //用户口令修改返回
                case 53:
                //资金账户口令修改返回
                case 52:
                    // Both password-change replies complete with code 0 and null data.
                    _waitFor.AddWhole<string>(requestID.ToString(), 0, "ok", null);
                    break;
                //查询期权行权
                case 51:
                    var execOrder = ParseResultDictionary(result);
                    var execOrderInfo = SimTradeConvert.GetExecOrderInfo(execOrder);
                    this.AddWaitFor(execOrderInfo, requestID, isLast);
                    break;
                //查询期权费用
                case 50:
                    var optionTradeCost = ParseResultDictionary(result);
                    var optionTradeCostInfo = SimTradeConvert.GetOptionTradeCost(optionTradeCost);
                    this.AddWaitFor(optionTradeCostInfo, requestID, isLast);
                    break;
                //行权回报
                case 54:
                    OnRtnExecOrder(result);
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            // Parse and conversion errors are only logged, so the waiter for requestID receives
            // nothing from this callback.
            LogError(ex.ToString());
        }
    }

    /// <summary>
    /// Raises OnTransactionChanged once per execution ID. The ID list is searched linearly and
    /// cleared on every connect.
    /// </summary>
    private void OnRtnTrade(string result)
    {
        var sim2 = ParseResultDictionary(result);
        var info = SimTradeConvert.GetTradeInfo(sim2);
        if (!_tradeIDList.Contains(info.ExecutionID))
        {
            _tradeIDList.Add(info.ExecutionID);
            OnTransactionChanged?.Invoke(info);
        }
    }

    /// <summary>
    /// Turns an order push into an OrderInfo, adds origin and parent, marks it rejected when the
    /// push carries a message, and raises OnOrderChanged.
    /// </summary>
    private void OnRtnOrder(string result)
    {
        var dic = ParseResultDictionary(result);
        var orderInfo = SimTradeConvert.GetOrderInfo(dic);
        // API means the order number was returned to SendOrder on this instance since the last
        // connect. Anything else, such as orders from another terminal, is tagged Terminal.
        orderInfo.OrderSource = (_orderList.Contains(orderInfo.OrderID) ? OrderSource.API : OrderSource.Terminal);
        if (this._orderParentDict.TryGetValue(orderInfo.OrderID, out string parentOrderID))
        {
            orderInfo.ParentOrderID = parentOrderID;
        }
        // Any non-empty message marks the order Rejected and uses the raw message as Note,
        // whatever status the conversion produced.
        if (!string.IsNullOrEmpty(dic["message"]))
        {
            orderInfo.Status = OrderStatus.Rejected;
            orderInfo.Note = dic["message"];
        }
        OnOrderChanged?.Invoke(orderInfo);
    }

    /// <summary>
    /// 收到登出响应的时候，交易SDK已经主动登出
    /// </summary>
    /// <param name="result"></param>
    private void OnRspLogout(string result)
    {
        // The investor key and decoded message are only logged, and only for inner users. Every
        // logout response raises the same TradeRisk error.
        var dic = ParseResultDictionary(result);
        ulong.TryParse(dic["investor_key"], out ulong investor_key);
        var investor_id = dic["investor_id"];
        var msg = SimTradeConvert.DecodeBase64(dic["message"]);
        if (AdapterCfg?.IsInnerUser ?? false)
        {
            AdapterLogger.Error($"SimTrade OnRspLogout，investor_key：{investor_key}，investor_id:{investor_id}，message：{msg}");
        }
        OnError?.Invoke(TradeErrorType.TradeRisk, "交易账号被登出，请重新登录交易");
    }

    /// <summary>
    /// 登录成功后，会调用OnRspLogin
    /// </summary>
    private void OnRspLogin(int code, string msg, string result, int requestID)
    {
        // Reads the nested login object. A missing node throws, the throw is logged by OnRsp, and
        // Login's wait runs to its timeout.
        var login = ParseRequiredObject(result)["login"]?.AsObject();
        if (login is null)
        {
            throw new InvalidOperationException("SimTrade login response missing login node.");
        }
        // The inner login code, not the outer callback code, becomes the waiter's result. If it is
        // not an integer, TryParse leaves 0, which counts as success.
        int.TryParse(login["code"].ToString(), out int login_code);
        var login_msg = SimTradeConvert.DecodeBase64(login["message"].ToString());
        var investorKey = login["investor_key"].ToString();
        // The investor key string is the waiter's data. Login parses it into _investorKey and
        // rejects 0.
        _waitFor.AddWhole(requestID.ToString(), login_code, login_msg, investorKey);
        if (code != 0)
        {
            AdapterLogger.Error($"SimTrade OnRspLogin Error，code:{code}，message:{msg}");
        }
        //添加登录信息
        LoginInfo = new TradeLoginInfo()
        {
            SessionID = investorKey,
        };
        // Login time must match "yyyy.MM.dd HH:mm:ss" and trading day "yyyyMMdd". A value that
        // does not match leaves that LoginInfo field at its default.
        if (DateTime.TryParseExact(login["login_time"].ToString(), "yyyy.MM.dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out DateTime dt))
        {
            LoginInfo.LoginTime = dt;
        }
        if (DateTime.TryParseExact(login["trading_day"].ToString(), "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out DateTime d))
        {
            LoginInfo.TradingDay = d;
        }
    }

    /// <summary>
    /// Row accumulator for multi-callback queries. Non-null rows are added under the request ID,
    /// and the isLast callback completes the request with code 0, even if it carried no row itself.
    /// </summary>
    private void AddWaitFor<T>(T obj, int requestID, bool isLast) where T : class
    {
        if (obj != null)
        {
            _waitFor.StepAdd(requestID.ToString(), obj);
        }
        if (isLast)
        {
            _waitFor.ComplateStepAdd<T>(requestID.ToString(), 0, "OK");
        }
    }

    /// <summary>
    /// Used for flat string maps. A body that does not deserialise throws, so callers never get
    /// null.
    /// </summary>
    private static Dictionary<string, string> ParseResultDictionary(string result)
    {
        return AdapterJson.Deserialize<Dictionary<string, string>>(result) ?? throw new InvalidOperationException("SimTrade response is not a valid JSON dictionary.");
    }

    /// <summary>
    /// Used where nested objects are needed, such as the login and order acknowledgements. It
    /// throws instead of returning null.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject ParseRequiredObject(string result)
    {
        return AdapterJson.ParseObject(result) ?? throw new InvalidOperationException("SimTrade response is not a valid JSON object.");
    }

    #endregion
    #region 接口查询方法

    /// <summary>
    /// 连接期货公司交易服务器，成功后会触发OnConnected事件
    /// </summary>
    public void Connect()
    {
        // Calls no SDK function. It only raises OnConnected on the thread pool with the configured
        // address.
        Task.Run(() =>
        {
            OnConnected?.Invoke(AdapterCfg.Address);
        });

    }
    /// <summary>
    /// 登录交易服
    /// </summary>
    /// <returns></returns>
    private ResultInfo Login()
    {
        // Two-step login: Login_C, then LoginAccount_C. Each step waits up to five seconds on its
        // own request ID. Success requires the account step to return a non-zero investor key,
        // which is kept for all later calls.
        var requestID = Interlocked.Increment(ref _requestID);
        // A non-zero return from Login_C means the request was not sent, so no wait is started.
        var login = SimTradeImport.Login_C(AdapterCfg.BrokerAccount, requestID, AdapterCfg?.InnerUserID ?? "", "", "", "", "");
        if (login != 0)
        {
            return new ResultInfo(-1, "接口请求失败");
        }
        var ret = _waitFor.WaitFor<string>(requestID.ToString(), 5000);
        if (ret.IsError)
        {
            return new ResultInfo(ret.ErrorNo, ret.ErrorMsg);
        }
        requestID = Interlocked.Increment(ref _requestID);
        // A six-character account is sent with type argument 5 and sets isCTP; other accounts use
        // 12 and clear it. The return value of LoginAccount_C is not checked, so a request that
        // was not sent shows up as a wait timeout.
        if (AdapterCfg.BrokerAccount.Length == 6)
        {
            isCTP = true;
            SimTradeImport.LoginAccount_C(AdapterCfg.BrokerAccount, requestID, "", "", AdapterCfg?.InnerUserID ?? "", AdapterCfg.BrokerAccount, AdapterCfg.Password, 5, "", "", "3", false, false, "", "", "", "", "");
        }
        else
        {
            isCTP = false;
            SimTradeImport.LoginAccount_C(AdapterCfg.BrokerAccount, requestID, "", "", AdapterCfg?.InnerUserID ?? "", AdapterCfg.BrokerAccount, AdapterCfg.Password, 12, "", "", "3", false, false, "", "", "", "", "");
        }

        // Completed by OnRspLogin, which posts the inner login code and message with the investor
        // key as data.
        var ret2 = _waitFor.WaitFor<string>(requestID.ToString(), 5000);
        if (ret2.IsError)
        {
            return new ResultInfo(ret2.ErrorNo, ret2.ErrorMsg);
        }
        // TryParse leaves 0 on bad input, and 0 is rejected below.
        ulong.TryParse(ret2.Data, out _investorKey);
        if (_investorKey == 0)
        {
            return new ResultInfo(-1, "获取投资者唯一编号失败");
        }
        return new ResultInfo();
    }
    /// <summary>
    /// 获取合约信息，同一个实例中，查询的时候如果查询过，则只会再查询一次
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    public ResultInfo<List<ContractInfo>> GetContractInfo(GetContractArg arg)
    {
        // Serves from ContractDict when possible. With no symbol, the whole dictionary is returned
        // if it is non-empty; with a symbol, a cache hit returns that one contract. Otherwise the
        // full instrument query runs with a twenty-second wait.
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<ContractInfo>>(1, "连接已断开");
        }
        // An empty ContractDict falls through to the SDK query, as does a symbol not found in it.
        if (string.IsNullOrWhiteSpace(arg.Symbol) && ContractDict.Count > 0)
        {
            return new ResultInfo<List<ContractInfo>>(0, "OK", ContractDict.Values.ToList());
        }
        if (!string.IsNullOrWhiteSpace(arg.Symbol) && ContractDict.TryGetValue(arg.Symbol, out var contract))
        {
            return new ResultInfo<List<ContractInfo>>(0, "OK", new List<ContractInfo>() { contract });
        }
        var requestID = Interlocked.Increment(ref _requestID);
        var iResult = SimTradeImport.QueryInstrument_C(requestID, this._investorKey, "", "");
        if (iResult != 0)
        {
            return ReqError<List<ContractInfo>>(iResult, "查询合约失败");
        }
        // Wait is twenty seconds, longer than the five used by most queries, and the result is
        // returned without being added to ContractDict.
        var ret = _waitFor.WaitFor<List<ContractInfo>>(requestID.ToString(), 20000);
        if (ret.IsError || ret.Data == null)
        {
            AdapterLogger.Error("SimTrade getContract error:" + ret.ErrorMsg);
            return new ResultInfo<List<ContractInfo>>(ret.ErrorNo, ret.ErrorMsg);
        }
        return new ResultInfo<List<ContractInfo>>(0, "OK", ret.Data);
    }
    private bool IsDiconnected()
    {
        // Unlike IsDisConnected, there is no MaxValue check. While connected, Now minus MaxValue
        // is negative, so this is false. After a drop it turns true once the drop is more than a
        // minute old, which gives the same outcome.
        if (DateTime.Now - this._disConnectedTime > new TimeSpan(0, 1, 0))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// 查询用户资金信息
    /// </summary>
    /// <returns></returns>
    public ResultInfo<AssetInfo> GetAssestInfo()
    {
        // Completed by funcID 20 in OnRsp with a single AssetInfo rather than a list.
        if (IsDiconnected())
        {
            return new ResultInfo<AssetInfo>(1, "连接已断开");
        }
        var requestID = Interlocked.Increment(ref _requestID);
        var iResult = SimTradeImport.QueryAsset_C(requestID, this._investorKey);
        if (iResult != 0)
        {
            return this.ReqError<AssetInfo>(iResult, "查询资金失败");
        }
        return _waitFor.WaitFor<AssetInfo>(requestID.ToString(), 5000);
    }
    /// <summary>
    /// 查询委托
    /// </summary>
    /// <returns></returns>
    public ResultInfo<List<OrderInfo>> GetOrderInfo()
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<OrderInfo>>(1, "连接已断开");
        }

        var requestID = Interlocked.Increment(ref _requestID);
        var iResult = SimTradeImport.QueryOrders_C(requestID, this._investorKey, "", "", "", "");
        if (iResult != 0)
        {
            return ReqError<List<OrderInfo>>(iResult, "查询委托失败");
        }
        return _waitFor.WaitFor<List<OrderInfo>>(requestID.ToString(), 5000);
    }
    /// <summary>
    /// 查询持仓汇总信息
    /// </summary>
    /// <returns></returns>
    public ResultInfo<List<PositionInfo>> GetPositionInfo(bool isNeedArbitrage)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<PositionInfo>>(1, "连接已断开");
        }

        var requestID = Interlocked.Increment(ref _requestID);
        var iResult = SimTradeImport.QueryPosition_C(requestID, this._investorKey, "", "", "");
        if (iResult != 0)
        {
            return ReqError<List<PositionInfo>>(iResult, "查询持仓失败");
        }
        // Rows are adjusted in place using ContractDict. Symbols not in the dictionary are
        // returned as the SDK sent them.
        var ret = _waitFor.WaitFor<List<PositionInfo>>(requestID.ToString(), 5000);
        if (ret.IsError || ret.Data == null)
        {
            return ret;
        }
        //持仓变动
        foreach (var item in ret.Data)
        {
            if (ContractDict.TryGetValue(item.Symbol, out var contrInfo))
            {
                // For six-character accounts the averages arrive as totals and are divided by Lots
                // × Position. For example, 40000 with Lots 10 and Position 2 gives 2000. Position
                // is positive here because OnRsp drops zero positions.
                if (isCTP)
                {
                    item.OpenAvgPrice /= (contrInfo.Lots * item.Position);
                    item.HoldAvgPrice /= (contrInfo.Lots * item.Position);
                }
                // Market value is hold price × Lots × Position plus DropIncome. Floating profit is
                // that minus the open cost. For example, hold 2010, open 2000, Lots 10, Position 2
                // and DropIncome 0 give MarketValue 40200 and DropIncomeFloat 200.
                item.MarketValue = (item.HoldAvgPrice * contrInfo.Lots * item.Position) + item.DropIncome;
                item.DropIncomeFloat = item.MarketValue - (item.OpenAvgPrice * contrInfo.Lots * item.Position);
                // For shorts the floating profit flips sign, so the example above becomes -200.
                // Option shorts also show a negative market value.
                if (item.PosSide == PosSide.Short)
                {
                    item.DropIncomeFloat *= -1;
                    if (contrInfo.ProductClass == ProductClass.Option)
                    {
                        item.MarketValue *= -1;
                    }
                }

                // Option premium is open price × Position × Lots. For example, 50 × 2 × 10 = 1000
                // for a short and -1000 for a long.
                if (contrInfo.ProductClass == ProductClass.Option)
                {
                    item.OptionInfo.Rolty = item.OpenAvgPrice * item.Position * contrInfo.Lots;
                    if (item.PosSide == PosSide.Long)
                    {
                        item.OptionInfo.Rolty *= -1;
                    }
                }
            }
        }
        return ret;
    }
    /// <summary>
    /// 查询持仓明细
    /// </summary>
    /// <returns></returns>
    public ResultInfo<List<PositionDetail>> GetPositionDetail(bool isNeedArbitrage)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<PositionDetail>>(1, "连接已断开");
        }
        int nRequestID = Interlocked.Increment(ref _requestID);
        // Asks for details from thirty days before today, formatted yyyyMMdd.
        var iResult = SimTradeImport.QueryPositionDetail_C(nRequestID, this._investorKey, DateTime.Now.AddDays(-30).ToString("yyyyMMdd"), "", "");
        if (iResult != 0)
        {
            return ReqError<List<PositionDetail>>(iResult, "查询持仓明细失败");
        }
        var ret = _waitFor.WaitFor<List<PositionDetail>>(nRequestID.ToString(), 5000);
        if (ret.IsError || ret.Data == null)
        {
            return ret;
        }
        foreach (var item in ret.Data)
        {
            if (ContractDict.TryGetValue(item.Symbol, out var contrInfo))
            {
                // For six-character accounts OpenPrice arrives as a total and is divided by Lots ×
                // Volume. Volume is positive because OnRsp drops zero-volume rows.
                if (isCTP)
                {
                    item.OpenPrice /= (contrInfo.Lots * item.Volume);
                }
                // Both terms use OpenPrice, so DropIncomeFloat comes out equal to DropIncome. For
                // example, OpenPrice 100, Lots 10, Volume 2 and DropIncome 50 give MarketValue
                // 2050 and DropIncomeFloat 50, which becomes -50 for a short.
                item.MarketValue = (item.OpenPrice * contrInfo.Lots * item.Volume) + item.DropIncome;
                item.DropIncomeFloat = item.MarketValue - (item.OpenPrice * contrInfo.Lots * item.Volume);
                if (item.PosSide == PosSide.Short)
                {
                    item.DropIncomeFloat *= -1;
                    if (contrInfo.ProductClass == ProductClass.Option)
                    {
                        item.MarketValue *= -1;
                    }
                }
            }

        }
        return ret;
    }
    /// <summary>
    /// 查询成交
    /// </summary>
    /// <returns></returns>
    public ResultInfo<List<TransactionInfo>> GetTransactionInfo()
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<TransactionInfo>>(1, "连接已断开");
        }

        var requestID = Interlocked.Increment(ref _requestID);
        var iResult = SimTradeImport.QueryTrades_C(requestID, this._investorKey, "", "", "", "");
        if (iResult != 0)
        {
            return ReqError<List<TransactionInfo>>(iResult, "查询成交失败");
        }
        return _waitFor.WaitFor<List<TransactionInfo>>(requestID.ToString(), 5000);
    }
    /// <summary>
    /// 查询合约手续费
    /// </summary>
    /// <param name="symbol">合约</param>
    /// <param name="exchange">交易所</param>
    /// <returns></returns>
    public ResultInfo<List<ContractCommision>> GetContractCommision(GetContractCommisionArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<ContractCommision>>(1, "连接已断开");
        }
        // No symbol means no query: the result is OK with null data.
        if (string.IsNullOrWhiteSpace(arg.Symbol))
        {
            return new ResultInfo<List<ContractCommision>>(0, "OK", null);
        }
        var requestID = Interlocked.Increment(ref _requestID);
        var iResult = SimTradeImport.QueryCommissionRate_C(requestID, this._investorKey, arg.Symbol ?? "", arg.Exchange.ToString());
        if (iResult != 0)
        {
            return ReqError<List<ContractCommision>>(iResult, "查询手续费失败");
        }
        var ret = _waitFor.WaitFor<List<ContractCommision>>(requestID.ToString(), 5000);
        if (ret.IsError || ret.Data == null)
        {
            return new ResultInfo<List<ContractCommision>>(ret.ErrorNo, ret.ErrorMsg);
        }
        //对照返回结果 将合约代码转换成大写
        foreach (var item in ret.Data)
        {
            // For six-character accounts each row's symbol is replaced by the requested one. All
            // rows are then converted to the trade-code form for the requested exchange.
            if (isCTP)
            {
                item.Symbol = arg.Symbol;
            }
            item.Symbol = ConvertHelper.GetTradeCode(item.Symbol, arg.Exchange);
        }
        return new ResultInfo<List<ContractCommision>>(0, "OK", ret.Data);
    }
    /// <summary>
    /// 查询合约保证金率
    /// </summary>
    /// <param name="symbol">合约</param>
    /// <returns></returns>
    public ResultInfo<List<ContractMargin>> GetContractMargin(GetContractMarginArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<ContractMargin>>(1, "连接已断开");
        }
        // Margin requests are serialised under this lock, so a slow reply holds later callers for
        // up to three seconds each.
        lock (objLockDic)
        {
            var requestID = Interlocked.Increment(ref _requestID);
            int iResult = SimTradeImport.QueryMarginRate_C(requestID, this._investorKey, arg.Symbol ?? "", arg.Exchange.ToString());
            if (iResult != 0)
            {
                return ReqError<List<ContractMargin>>(iResult, "查询合约保证金率失败");
            }
            // Three-second wait, shorter than the five used elsewhere.
            var ret = _waitFor.WaitFor<List<ContractMargin>>(requestID.ToString(), 3000);
            if (ret.IsError || ret.Data == null)
            {
                return new ResultInfo<List<ContractMargin>>(ret.ErrorNo, ret.ErrorMsg);
            }
            // Every returned symbol is rewritten to the trade-code form for the requested
            // exchange.
            ret.Data.ForEach(r => { r.Symbol = ConvertHelper.GetTradeCode(r.Symbol, arg.Exchange); });
            return ret;
        }
    }


    /// <summary>
    /// 查询自定义费率
    /// </summary>
    /// <returns></returns>
    public ResultInfo<List<QueryCustomizedRateRsp>> GetCustomizedRate(GetCustomizedRateArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<QueryCustomizedRateRsp>>(1, "连接已断开");
        }
        var requestID = Interlocked.Increment(ref _requestID);
        // The configured broker account is sent alongside the caller's user ID.
        var iResult = SimTradeImport.QueryCustomizedRate_C(requestID, this._investorKey, arg.UserId, this.AdapterCfg.BrokerAccount);
        if (iResult != 0)
        {
            return ReqError<List<QueryCustomizedRateRsp>>(iResult, "查询自定义费率失败");
        }
        var ret = _waitFor.WaitFor<List<QueryCustomizedRateRsp>>(requestID.ToString(), 5000);
        if (ret.IsError || ret.Data == null)
        {
            return new ResultInfo<List<QueryCustomizedRateRsp>>(ret.ErrorNo, ret.ErrorMsg);
        }
        return new ResultInfo<List<QueryCustomizedRateRsp>>(0, "OK", ret.Data);
    }

    /// <summary>
    /// 设置自定义费率
    /// </summary>
    /// <returns></returns>
    public ResultInfo SetCustomizedRate(SetCustomizedRateArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo(1, "连接已断开");
        }
        var requestID = Interlocked.Increment(ref _requestID);
        var iResult = SimTradeImport.SetCustomizedRate_C(requestID, this._investorKey, arg.UserId, arg.CommissionRate, arg.MarginRate, this.AdapterCfg.BrokerAccount);
        if (iResult != 0)
        {
            return ReqError<object>(iResult, "设置自定义费率失败");
        }
        return _waitFor.WaitFor<object>(requestID.ToString(), 5000);
    }

    //新版暂时没有的功能点
    /// <summary>
    /// 查询公告信息
    /// </summary>
    /// <returns></returns>
    public ResultInfo<List<string>> GetNoticeInfo()
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<string>>(1, "连接已断开");
        }
        // Returns OK with null data without calling the SDK.
        return new ResultInfo<List<string>>(0, "OK", null);
    }
    #endregion
    #region 业务函数

    /// <summary>
    /// 发送委托
    /// </summary>
    /// <param name="arg">委托函数参数</param>
    /// <returns></returns>
    public ResultInfo<string> SendOrder(SendOrderArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<string>(1, "连接已断开");
        }
        var symbol = arg.Symbol;
        // Side and offset are converted to SDK codes. Order type and the other fixed arguments are
        // sent as the literal strings shown.
        var orderSide = SimTradeConvert.ToOrderSide(arg.OrderSide);
        var offset = SimTradeConvert.ToOffset(arg.Offset);
        int reqID = Interlocked.Increment(ref _requestID);
        var ret = SimTradeImport.InsertOrder_C(reqID, this._investorKey, symbol, arg.Exchange.ToString(), "1", orderSide, offset.ToString(), "1", arg.Price, arg.Quantity);
        // Only negative returns count as send failures here, unlike the calls that reject any
        // non-zero return.
        if (ret < 0)
        {
            return new ResultInfo<string>(-1, "模拟交易-报单异常");
        }
        // The parent link is stored under the request ID, and the funcID 37 acknowledgement moves
        // it to the order number.
        if (!string.IsNullOrEmpty(arg.ParentOrderID))
        {
            this._parentOrderDict.Add(reqID.ToString(), arg.ParentOrderID);
        }
        // On success the data is the exchange order number posted by the funcID 37
        // acknowledgement. Errors are reported with code -1 and the server's message.
        var orderInfo = _waitFor.WaitFor<string>(reqID.ToString(), 5000);
        if (orderInfo.IsError)
        {
            return new ResultInfo<string>(-1, orderInfo.ErrorMsg);
        }
        return orderInfo;
    }
    /// <summary>
    /// 撤销委托
    /// </summary>
    /// <param name="orderID">系统号</param>
    /// <returns></returns>
    public ResultInfo CancelOrder(CancelOrderArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo(1, "连接已断开");
        }
        // The connection is checked before arg, so a disconnected adapter returns code 1 even for
        // a null argument.
        if (arg is null)
        {
            return new ResultInfo(-1, "参数不能为空");
        }
        var requestID = Interlocked.Increment(ref _requestID);
        // The order number and exchange identify the order, and a null symbol is sent as an empty
        // string.
        var ret = SimTradeImport.CancelOrder_C(requestID, this._investorKey, AdapterCfg.BrokerAccount, arg.Exchange.ToString(), arg.OrderID, arg.Symbol ?? "");
        if (ret < 0)
        {
            return new ResultInfo(-1, "模拟交易-撤单异常");
        }
        var ret2 = _waitFor.WaitFor<object>(requestID.ToString(), 5000);
        if (ret2.IsError)
        {
            return new ResultInfo(-1, ret2.ErrorMsg);
        }
        return ret2;
    }

    /// <summary>
    /// 查询转账流水
    /// </summary>
    /// <param name="bankId"></param>
    /// <param name="hour"></param>
    /// <returns></returns>
    public ResultInfo<List<TransferSerial>> GetTransferSerial(GetTransferSerialArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<TransferSerial>>(1, "连接已断开");
        }
        var requestID = Interlocked.Increment(ref _requestID);
        // A null bank ID is sent as an empty string, which the SDK receives as no bank filter.
        var ret = SimTradeImport.QueryTransferSerial_C(requestID, this._investorKey, arg.BankID ?? "", 1, "", "");
        if (ret < 0)
        {
            return new ResultInfo<List<TransferSerial>>(-1, "模拟交易-查询流水异常");
        }
        var ret2 = _waitFor.WaitFor<List<TransferSerial>>(requestID.ToString(), 5000);
        if (ret2.IsError || ret2.Data == null)
        {
            return new ResultInfo<List<TransferSerial>>(ret2.ErrorNo, ret2.ErrorMsg);
        }
        return new ResultInfo<List<TransferSerial>>(0, "ok", ret2.Data);
    }
    /// <summary>
    /// 查询期货账户签约银行列表
    /// 为了兼容交易接口，同时查询2个接口
    /// 期货账户签约银行查询+查询本地银行字典
    /// </summary>
    /// <returns></returns>
    public ResultInfo<List<ContractBank>> GetContractBanks()
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<ContractBank>>(1, "连接已断开");
        }
        // Gets the account's bank registrations first. No registrations is reported as -1 "未绑定银行卡"
        // before any name lookup.
        var ret = ReqQryAccountregister();
        if (ret.IsError)
        {
            return new ResultInfo<List<ContractBank>>(ret.ErrorNo, ret.ErrorMsg);
        }
        if (ret.Data == null || ret.Data.Count == 0)
        {
            return new ResultInfo<List<ContractBank>>(-1, "未绑定银行卡");
        }
        // The bank-name dictionary is filled by one query and then reused on later calls.
        if (bankDict.Count == 0)
        {
            var ret2 = ReqQryContractBank();
            if (ret2.IsError)
            {
                return new ResultInfo<List<ContractBank>>(ret2.ErrorNo, ret2.ErrorMsg);
            }
        }
        var rett = new List<ContractBank>();
        foreach (var item in ret.Data)
        {
            // Registrations whose bank ID is not in the dictionary are returned with the BankName
            // the SDK gave them.
            if (bankDict.ContainsKey(item.BankID))
            {
                item.BankName = bankDict[item.BankID];
            }
            rett.Add(item);
        }
        return new ResultInfo<List<ContractBank>>(0, "OK", rett);
    }

    /// <summary>
    /// Returns the account's registered banks. Unlike the other queries, null data is passed
    /// through as success.
    /// </summary>
    private ResultInfo<List<ContractBank>> ReqQryAccountregister()
    {
        if (IsDisConnected)
        {
            return new ResultInfo<List<ContractBank>>(1, "连接已断开");
        }
        var requestID = Interlocked.Increment(ref _requestID);
        var ret = SimTradeImport.QueryAccountregister_C(requestID, this._investorKey);
        if (ret < 0)
        {
            return new ResultInfo<List<ContractBank>>(-1, "模拟交易-查询账号银期签约异常");
        }
        var ret2 = _waitFor.WaitFor<List<ContractBank>>(requestID.ToString(), 5000);
        if (ret2.IsError)
        {
            return new ResultInfo<List<ContractBank>>(ret2.ErrorNo, ret2.ErrorMsg);
        }
        return new ResultInfo<List<ContractBank>>(0, "ok", ret2.Data);
    }
    /// <summary>
    /// Fills bankDict from the broker's bank list. Duplicate bank IDs keep the first name seen.
    /// </summary>
    private ResultInfo ReqQryContractBank()
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo(1, "连接已断开");
        }
        var requestID = Interlocked.Increment(ref _requestID);
        var ret = SimTradeImport.QueryContractBank_C(requestID, this._investorKey);
        if (ret < 0)
        {
            return new ResultInfo(-1, "模拟交易-查询期货公司签约银行异常");
        }
        var ret2 = _waitFor.WaitFor<List<ContractBank>>(requestID.ToString(), 5000);
        if (ret2.IsError || ret2.Data == null)
        {
            return new ResultInfo(ret2.ErrorNo, ret2.ErrorMsg);
        }
        foreach (var item in ret2.Data)
        {
            if (!bankDict.ContainsKey(item.BankID))
            {
                bankDict.Add(item.BankID, item.BankName);
            }
        }
        return new ResultInfo(0, "ok");
    }
    /// <summary>
    /// 查询银行卡余额
    /// </summary>
    /// <returns></returns>
    public ResultInfo<double> GetBankBalance(GetBankBalanceArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<double>(1, "连接已断开", 0);
        }
        var requestID = Interlocked.Increment(ref _requestID);
        var ret = SimTradeImport.QueryBankAccountMoney_C(requestID, this._investorKey, arg.BankID, 1, arg.FundPassword, arg.BankPassword);
        if (ret < 0)
        {
            return new ResultInfo<double>(-1, "模拟交易-查询银行余额异常", 0);
        }
        // Completed by funcID 31 in OnRsp, which posts the parsed balance and raises
        // OnBankBrokerChanged.
        var ret2 = _waitFor.WaitFor<double>(requestID.ToString(), 5000);
        if (ret2.IsError)
        {
            return new ResultInfo<double>(ret2.ErrorNo, ret2.ErrorMsg, 0);
        }
        return new ResultInfo<double>(0, "ok", ret2.Data);
    }
    /// <summary>
    /// 银行转期货
    /// </summary>
    /// <returns></returns>
    public ResultInfo ReqBankToBroker(BankBrokerTransferArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo(1, "连接已断开");
        }
        // The finally block raises OnBankBrokerChanged after any transfer attempt that passed the
        // connection check, including failed sends and timeouts.
        try
        {
            var requestID = Interlocked.Increment(ref _requestID);
            var ret = SimTradeImport.FromBankToFuture_C(requestID, this._investorKey, arg.BankID, 1, arg.FundPassword, arg.BankPassword, arg.TradeAmount);
            if (ret != 0)
            {
                return new ResultInfo(-1, "模拟交易-银转期异常");
            }
            return _waitFor.WaitFor<object>(requestID.ToString(), 5000);
        }
        finally
        {
            // Runs whether the transfer succeeded or not, so listeners can refresh balances.
            OnBankBrokerChanged?.Invoke();
        }
    }

    /// <summary>
    /// 期货转银行
    /// </summary>
    /// <returns></returns>
    public ResultInfo ReqBrokerToBank(BankBrokerTransferArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo(1, "连接已断开");
        }
        try
        {
            var requestID = Interlocked.Increment(ref _requestID);
            var ret = SimTradeImport.FromFutureToBank_C(requestID, this._investorKey, arg.BankID, 1, arg.FundPassword, arg.BankPassword, arg.TradeAmount);
            if (ret != 0)
            {
                return new ResultInfo(-1, "模拟交易-期转银异常");
            }
            return _waitFor.WaitFor<object>(requestID.ToString(), 5000);
        }
        finally
        {
            // Same rule as the bank-to-broker transfer: the event fires on every outcome after the
            // connection check.
            OnBankBrokerChanged?.Invoke();
        }
    }
    /// <summary>
    /// 查询结算单
    /// </summary>
    /// <returns></returns>
    public ResultInfo<string> GetSettlementInfo(GetSettlementInfoArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<string>(1, "连接已断开");
        }
        // Only six-character accounts query the SDK. Others get a fixed text in place of a
        // settlement statement.
        if (isCTP)
        {
            var requestID = Interlocked.Increment(ref _requestID);
            var ret = SimTradeImport.QuerySettlementInfo_C(requestID, this._investorKey, this.AdapterCfg.BrokerID ?? "", AdapterCfg.BrokerAccount, arg.TradingDay.ToString());
            if (ret != 0)
            {
                return new ResultInfo<string>(-1, "新版SDK-查询结算单异常");
            }
            var ret2 = _waitFor.WaitFor<List<string>>(requestID.ToString(), 5000);
            if (ret2.IsError)
            {
                return new ResultInfo<string>(ret2.ErrorNo, ret2.ErrorMsg);
            }
            var result = string.Empty;
            // The funcID 40 rows are joined in arrival order. No rows gives an empty string with
            // code 0.
            if (ret2.Data != null && ret2.Data != null)
            {
                foreach (var item in ret2.Data)
                {
                    result += item;
                }
            }
            return new ResultInfo<string>(0, "ok", result);
        }
        else
        {
            return new ResultInfo<string>(0, "OK", "模拟交易无结算单");
        }
    }    /// <summary>
         /// 查询结算单确认信息
         /// </summary>
         /// <returns></returns>
    public ResultInfo<int> GetSettlementInfoConfirm()
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<int>(1, "连接已断开");
        }
        // Non-CTP accounts always report 0, the same value OnRsp uses for confirmed, so no
        // confirmation is ever requested for them.
        if (isCTP)
        {
            var requestID = Interlocked.Increment(ref _requestID);
            var ret = SimTradeImport.QuerySettlementInfoConfirm_C(requestID, this._investorKey, this.AdapterCfg.BrokerID ?? "", AdapterCfg.BrokerAccount);
            if (ret != 0)
            {
                return new ResultInfo<int>(-1, "新版SDK-查询结算单是否确认异常");
            }
            return _waitFor.WaitFor<int>(requestID.ToString(), 5000);
        }
        else
        {
            return new ResultInfo<int>(0, "OK", 0);
        }
    }
    /// <summary>
    /// 确认结算单
    /// </summary>
    /// <returns></returns>
    public ResultInfo SettlementInfoConfirm()
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo(1, "连接已断开");
        }
        // Only six-character accounts send the confirmation; others succeed without calling the
        // SDK.
        if (isCTP)
        {
            var requestID = Interlocked.Increment(ref _requestID);
            var ret = SimTradeImport.ConfirmSettlementInfo_C(requestID, this._investorKey, this.AdapterCfg.BrokerID ?? "", AdapterCfg.BrokerAccount);
            if (ret != 0)
            {
                return new ResultInfo<int>(-1, "新版SDK-确认结算单异常");
            }
            return _waitFor.WaitFor<int>(requestID.ToString(), 5000);
        }
        else
        {
            return new ResultInfo();
        }
    }
    /// <summary>
    /// 获取监控中心用户令牌
    /// </summary>
    /// <returns></returns>
    public ResultInfo<CFMMCTradingAccount> GetCFMMCTradingAccountToken()
    {
        return new ResultInfo<CFMMCTradingAccount>();
    }

    /// <summary>
    /// 修改交易密码（资金密码）
    /// </summary>
    /// <param name="orgPassword"></param>
    /// <param name="newPassword"></param>
    public ResultInfo ModifyFundAccountPassword(ModifyPasswordArg arg)
    {
        return new ResultInfo(-1, "模拟交易不支持修改密码");
    }
    /// <summary>
    /// 修改登录密码（用户密码）
    /// </summary>
    /// <param name="orgPassword"></param>
    /// <param name="newPassword"></param>
    public ResultInfo ModifyUserPassword(ModifyPasswordArg arg)
    {
        return new ResultInfo(-1, "模拟交易不支持修改密码");
    }

    /// <summary>
    /// 查询经纪公司交易参数
    /// </summary>
    /// <returns></returns>
    public ResultInfo<BrokerTradingParams> QryBrokerTradingParams()
    {
        //模拟SB8.25版本的SDK中不支持了这个功能点
        return new ResultInfo<BrokerTradingParams>(0, "OK", new BrokerTradingParams() { ProfitAlgorithm = ProfitAlgorithm.None });
    }
    /// <summary>
    /// 获取登录信息
    /// </summary>
    /// <returns></returns>
    public ResultInfo<TradeLoginInfo> GetTradeLoginInfo()
    {
        return new ResultInfo<TradeLoginInfo>(0, "ok", LoginInfo);
    }

    #endregion 业务函数
    #region 其他业务操作
    /// <summary>
    /// 停止交易
    /// </summary>
    public void Stop()
    {

    }
    /// <summary>
    /// Called on every connect. It empties the order, trade and parent lookups that push handling
    /// depends on.
    /// </summary>
    private void ClearCache()
    {
        this._orderList.Clear();
        this._tradeIDList.Clear();
        this._orderParentDict.Clear();
        this._parentOrderDict.Clear();
    }
    /// <summary>
    /// 释放
    /// </summary>
    public void Dispose()
    {
        // Releases the native API object once, keyed by account. An empty account skips the
        // release.
        if (!_disposed && !string.IsNullOrEmpty(AdapterCfg.BrokerAccount))
        {
            _disposed = true;
            SimTradeImport.Release_C(AdapterCfg.BrokerAccount);
        }
    }

    /// <summary>
    /// 输出日志
    /// </summary>
    /// <param name="msg"></param>
    public void LogInfo(string msg)
    {
        AdapterLogger.Info(msg);
    }

    /// <summary>
    /// 记录错误日志
    /// </summary>
    /// <param name="msg"></param>
    public void LogError(string msg)
    {
        AdapterLogger.Error(msg);
    }

    private ResultInfo ReqError(int iResult, string errMsg)
    {
        return ReqError<object>(iResult, errMsg);
    }

    /// <summary>
    /// Maps SDK send return codes to results. 0 is OK, -1, -2 and -3 get fixed messages, and any
    /// other value becomes -1 with the caller's message. For example, ReqError(-3, "x") gives code
    /// -3 with the rate-limit text.
    /// </summary>
    private ResultInfo<T> ReqError<T>(int iResult, string errMsg)
    {
        if (iResult == 0)
        {
            return new ResultInfo<T>(0, "OK");
        }
        else if (iResult == -1)
        {
            return new ResultInfo<T>(-1, "网络连接失败");
        }
        else if (iResult == -2)
        {
            return new ResultInfo<T>(-2, "未处理请求超过许可数");
        }
        else if (iResult == -3)
        {
            return new ResultInfo<T>(-3, "请求太频繁，请稍后再试");
        }
        else
        {
            return new ResultInfo<T>(-1, errMsg);
        }
    }

    public ResultInfo<InvestorInfo> GetInvestorInfo()
    {
        return null;
    }

    #endregion

    #region 期权
    /// <summary>
    /// 行权
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    public ResultInfo<string> SendExecOrder(SendExecOrderArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<string>(1, "连接已断开");
        }
        var symbol = arg.Symbol;
        var offset = SimTradeConvert.ToOffset(arg.Offset);
        // Execute maps to action code 6 and any other action type to 7.
        var actionType = (arg.ActionType == ActionType.Execute) ? 6 : 7;
        int reqID = Interlocked.Increment(ref _requestID);
        // Any non-zero return is converted by ReqError. The wait is completed by a funcID 36–39
        // acknowledgement with null data, or by an error code.
        var ret = SimTradeImport.ExecOrderInsert_C(reqID, this._investorKey, symbol, arg.Exchange.ToString(), offset.ToString(), arg.Quantity, arg.AutoClose, actionType);
        if (ret != 0)
        {
            return ReqError<string>(ret, "模拟交易-行权异常");
        }
        return _waitFor.WaitFor<string>(reqID.ToString(), 5000);
    }
    /// <summary>
    /// 行权撤单
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    public ResultInfo CancelExecOrder(CancelExecOrderArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<string>(1, "连接已断开");
        }
        var symbol = arg.Symbol;
        var reqID = Interlocked.Increment(ref _requestID);
        var ret = SimTradeImport.ExecOrderCancel_C(reqID, this._investorKey, symbol, arg.Exchange.ToString(), arg.OrderID);
        if (ret != 0)
        {
            return ReqError<string>(ret, "模拟交易-行权撤单异常");
        }
        return _waitFor.WaitFor<string>(reqID.ToString(), 5000);
    }
    /// <summary>
    /// 查询行权委托
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    public ResultInfo<List<ExecOrderInfo>> GetExecOrder()
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<ExecOrderInfo>>(1, "连接已断开");
        }
        int requestID = Interlocked.Increment(ref _requestID);
        var ret = SimTradeImport.QueryExecOrder_C(requestID, this._investorKey, "", "");
        if (ret != 0)
        {
            return ReqError<List<ExecOrderInfo>>(ret, "模拟交易-查询行权异常");
        }

        return _waitFor.WaitFor<List<ExecOrderInfo>>(requestID.ToString(), 5000);
    }
    /// <summary>
    /// 查询合约期权费用
    /// </summary>
    /// <param name="arg"></param>
    /// <returns></returns>
    public ResultInfo<List<OptionTradeCost>> GetOptionTradeCost(GetOptionTradeCostArg arg)
    {
        if (this.IsDisConnected)
        {
            return new ResultInfo<List<OptionTradeCost>>(1, "连接已断开");
        }
        return new ResultInfo<List<OptionTradeCost>>(-1, "模拟交易暂不支持查询期权费用");
    }
    /// <summary>
    /// 报价单
    /// </summary>
    /// <returns></returns>
    public ResultInfo<List<ForQuoteInfo>> GetForQuote()
    {
        return new ResultInfo<List<ForQuoteInfo>>();
    }
    /// <summary>
    /// 询价
    /// </summary>
    /// <param name="symbol"></param>
    /// <returns></returns>
    public ResultInfo SendForQuote(SymbolInfo symbol)
    {
        return new ResultInfo(-1, "模拟交易不支持询价");
    }
    /// <summary>
    /// 行权回报
    /// </summary>
    /// <param name="execOrder"></param>
    private void OnRtnExecOrder(string result)
    {
        // Converts an exercise push. A non-empty message marks it Rejected with the raw message as
        // Note before OnExecOrderChanged is raised.
        var dic = ParseResultDictionary(result);
        var execOrder = SimTradeConvert.GetExecOrderInfo(dic);
        if (!string.IsNullOrEmpty(dic["message"]))
        {
            execOrder.Status = ExecOrderStatus.Rejected;
            execOrder.Note = dic["message"];
        }
        OnExecOrderChanged?.Invoke(execOrder);
    }
    #endregion
}
