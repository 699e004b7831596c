/*
 * Manages the trading session over a native trader API handle. It binds managed handlers to every
 * native callback, and on each front connection it runs authentication and then login on a
 * separate thread. Each request waits on `_waitFor` under its request ID string. The matching
 * response callback completes that wait through `AddWhole`. The combined login result is then
 * published under `_reqLoginId` for whoever is waiting on it. Before login, the terminal system
 * info bytes and the MAC and IPv4 address are collected. Disconnect handling stops the session
 * after hours or after more than 100 disconnects. Query helpers run query calls one at a time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Ctp.Mac;
using GalvaRia.TradeAdapter.Helpers;

namespace GalvaRia.TradeAdapter.Ctp;

/// <summary>
/// CTP交易适配器macOS实现
/// </summary>
public partial class CTPTradeAdapterMac : ITradeAdapter, IDisposable, ITradeCache, IContractCommision, IOptTradeAdapter
{
    /// <summary>
    /// Each delegate is stored in a field before its pointer goes to native code, so the reference
    /// keeps it from being garbage-collected while the native side can still call it. Every
    /// registration passes `IntPtr.Zero` as user data, so the handlers never use their `userData`
    /// argument.
    /// </summary>
    private void SetupCallbacks()
    {
        // 设置连接回调
        _connectedCallback = OnTraderConnected;
        _disconnectedCallback = OnTraderDisconnected;
        CtpWrapper.TraderApi_SetOnFrontConnected(_traderHandle, _connectedCallback, IntPtr.Zero);
        CtpWrapper.TraderApi_SetOnFrontDisconnected(_traderHandle, _disconnectedCallback, IntPtr.Zero);

        // 心跳警告回调
        _heartBeatCallback = OnHeartBeatWarning;
        CtpWrapper.TraderApi_SetOnHeartBeatWarning(_traderHandle, _heartBeatCallback, IntPtr.Zero);

        // 设置响应回调
        // 设置通用回调
        _errorCallback = OnRspError;
        CtpWrapper.TraderApi_SetOnRspError(_traderHandle, _errorCallback, IntPtr.Zero);

        // 认证相关
        _authCallback = OnRspAuthenticate;
        CtpWrapper.TraderApi_SetOnRspAuthenticate(_traderHandle, _authCallback, IntPtr.Zero);

        // 登录相关
        _loginCallback = OnRspUserLogin;
        CtpWrapper.TraderApi_SetOnRspUserLogin(_traderHandle, _loginCallback, IntPtr.Zero);

        _logoutCallback = OnRspUserLogout;
        CtpWrapper.TraderApi_SetOnRspUserLogout(_traderHandle, _logoutCallback, IntPtr.Zero);


        _settlementConfirmCallback = OnRspSettlementInfoConfirm;
        CtpWrapper.TraderApi_SetOnRspSettlementInfoConfirm(_traderHandle, _settlementConfirmCallback, IntPtr.Zero);

        // 查询相关
        _qryAccountCallback = OnRspQryTradingAccount;
        CtpWrapper.TraderApi_SetOnRspQryTradingAccount(_traderHandle, _qryAccountCallback, IntPtr.Zero);

        _qryPositionCallback = OnRspQryInvestorPosition;
        CtpWrapper.TraderApi_SetOnRspQryInvestorPosition(_traderHandle, _qryPositionCallback, IntPtr.Zero);

        _qryOrderCallback = OnRspQryOrder;
        CtpWrapper.TraderApi_SetOnRspQryOrder(_traderHandle, _qryOrderCallback, IntPtr.Zero);

        _qryTradeCallback = OnRspQryTrade;
        CtpWrapper.TraderApi_SetOnRspQryTrade(_traderHandle, _qryTradeCallback, IntPtr.Zero);

        _qryInstrumentCallback = OnRspQryInstrument;
        CtpWrapper.TraderApi_SetOnRspQryInstrument(_traderHandle, _qryInstrumentCallback, IntPtr.Zero);

        // 交易相关
        _orderInsertCallback = OnRspOrderInsert;
        CtpWrapper.TraderApi_SetOnRspOrderInsert(_traderHandle, _orderInsertCallback, IntPtr.Zero);

        _orderActionCallback = OnRspOrderAction;
        CtpWrapper.TraderApi_SetOnRspOrderAction(_traderHandle, _orderActionCallback, IntPtr.Zero);


        // 推送回调
        _rtnOrderCallback = OnRtnOrder;
        CtpWrapper.TraderApi_SetOnRtnOrder(_traderHandle, _rtnOrderCallback, IntPtr.Zero);

        _rtnTradeCallback = OnRtnTrade;
        CtpWrapper.TraderApi_SetOnRtnTrade(_traderHandle, _rtnTradeCallback, IntPtr.Zero);

        // 公告推送
        _bulletinCallback = OnRtnBulletin;
        CtpWrapper.TraderApi_SetOnRtnBulletin(_traderHandle, _bulletinCallback, IntPtr.Zero);

        // 交易通知推送
        _tradingNoticeCallback = OnRtnTradingNotice;
        CtpWrapper.TraderApi_SetOnRtnTradingNotice(_traderHandle, _tradingNoticeCallback, IntPtr.Zero);

        // 合约状态推送
        _instrumentStatusCallback = OnRtnInstrumentStatus;
        CtpWrapper.TraderApi_SetOnRtnInstrumentStatus(_traderHandle, _instrumentStatusCallback, IntPtr.Zero);

        // 响应订单相关
        _errRtnOrderInsertCallback = OnErrRtnOrderInsert;
        CtpWrapper.TraderApi_SetOnErrRtnOrderInsert(_traderHandle, _errRtnOrderInsertCallback, IntPtr.Zero);

        _errRtnOrderActionCallback = OnErrRtnOrderAction;
        CtpWrapper.TraderApi_SetOnErrRtnOrderAction(_traderHandle, _errRtnOrderActionCallback, IntPtr.Zero);

        // 口令修改回调
        _rspUserPasswordUpdateCallback = OnRspUserPasswordUpdate;
        CtpWrapper.TraderApi_SetOnRspUserPasswordUpdate(_traderHandle, _rspUserPasswordUpdateCallback, IntPtr.Zero);

        _rspTradingAccountPasswordUpdateCallback = OnRspTradingAccountPasswordUpdate;
        CtpWrapper.TraderApi_SetOnRspTradingAccountPasswordUpdate(_traderHandle, _rspTradingAccountPasswordUpdateCallback, IntPtr.Zero);

        // 持仓明细、费率等查询回调
        _qryPositionDetailCallback = OnRspQryInvestorPositionDetail;
        CtpWrapper.TraderApi_SetOnRspQryInvestorPositionDetail(_traderHandle, _qryPositionDetailCallback, IntPtr.Zero);

        _qryPositionCombineDetailCallback = OnRspQryInvestorPositionCombineDetail;
        CtpWrapper.TraderApi_SetOnRspQryInvestorPositionCombineDetail(_traderHandle, _qryPositionCombineDetailCallback, IntPtr.Zero);

        _qryMarginRateCallback = OnRspQryInstrumentMarginRate;
        CtpWrapper.TraderApi_SetOnRspQryInstrumentMarginRate(_traderHandle, _qryMarginRateCallback, IntPtr.Zero);

        _qryCommissionRateCallback = OnRspQryInstrumentCommissionRate;
        CtpWrapper.TraderApi_SetOnRspQryInstrumentCommissionRate(_traderHandle, _qryCommissionRateCallback, IntPtr.Zero);

        _qryNoticeCallback = OnRspQryNotice;
        CtpWrapper.TraderApi_SetOnRspQryNotice(_traderHandle, _qryNoticeCallback, IntPtr.Zero);

        _qrySettlementInfoConfirmCallback = OnRspQrySettlementInfoConfirm;
        CtpWrapper.TraderApi_SetOnRspQrySettlementInfoConfirm(_traderHandle, _qrySettlementInfoConfirmCallback, IntPtr.Zero);

        _qrySettlementInfoCallback = OnRspQrySettlementInfo;
        CtpWrapper.TraderApi_SetOnRspQrySettlementInfo(_traderHandle, _qrySettlementInfoCallback, IntPtr.Zero);

        // 资金查询和转账相关回调
        _qryBrokerTradingParamsCallback = OnRspQryBrokerTradingParams;
        CtpWrapper.TraderApi_SetOnRspQryBrokerTradingParams(_traderHandle, _qryBrokerTradingParamsCallback, IntPtr.Zero);

        _rtnFromBankToFutureByFutureCallback = OnRtnFromBankToFutureByFuture;
        CtpWrapper.TraderApi_SetOnRtnFromBankToFutureByFuture(_traderHandle, _rtnFromBankToFutureByFutureCallback, IntPtr.Zero);

        _rtnFromFutureToBankByFutureCallback = OnRtnFromFutureToBankByFuture;
        CtpWrapper.TraderApi_SetOnRtnFromFutureToBankByFuture(_traderHandle, _rtnFromFutureToBankByFutureCallback, IntPtr.Zero);

        _rtnQueryBankBalanceByFutureCallback = OnRtnQueryBankBalanceByFuture;
        CtpWrapper.TraderApi_SetOnRtnQueryBankBalanceByFuture(_traderHandle, _rtnQueryBankBalanceByFutureCallback, IntPtr.Zero);

        _rtnFromBankToFutureByBankCallback = OnRtnFromBankToFutureByBank;
        CtpWrapper.TraderApi_SetOnRtnFromBankToFutureByBank(_traderHandle, _rtnFromBankToFutureByBankCallback, IntPtr.Zero);

        _rtnFromFutureToBankByBankCallback = OnRtnFromFutureToBankByBank;
        CtpWrapper.TraderApi_SetOnRtnFromFutureToBankByBank(_traderHandle, _rtnFromFutureToBankByBankCallback, IntPtr.Zero);

        // 查询回调
        _qryInvestorCallback = OnRspQryInvestor;
        CtpWrapper.TraderApi_SetOnRspQryInvestor(_traderHandle, _qryInvestorCallback, IntPtr.Zero);

        _qryTransferSerialCallback = OnRspQryTransferSerial;
        CtpWrapper.TraderApi_SetOnRspQryTransferSerial(_traderHandle, _qryTransferSerialCallback, IntPtr.Zero);

        _qryContractBankCallback = OnRspQryContractBank;
        CtpWrapper.TraderApi_SetOnRspQryContractBank(_traderHandle, _qryContractBankCallback, IntPtr.Zero);

        _qryAccountregisterCallback = OnRspQryAccountregister;
        CtpWrapper.TraderApi_SetOnRspQryAccountregister(_traderHandle, _qryAccountregisterCallback, IntPtr.Zero);

        // 银行转期货/期货转银行应答回调
        _rspFromBankToFutureByFutureCallback = OnRspFromBankToFutureByFuture;
        CtpWrapper.TraderApi_SetOnRspFromBankToFutureByFuture(_traderHandle, _rspFromBankToFutureByFutureCallback, IntPtr.Zero);

        _rspFromFutureToBankByFutureCallback = OnRspFromFutureToBankByFuture;
        CtpWrapper.TraderApi_SetOnRspFromFutureToBankByFuture(_traderHandle, _rspFromFutureToBankByFutureCallback, IntPtr.Zero);

        // 期货查询银行余额应答回调
        _rspQueryBankBalanceByFutureCallback = OnRspQueryBankBalanceByFuture;
        CtpWrapper.TraderApi_SetOnRspQueryBankBalanceByFuture(_traderHandle, _rspQueryBankBalanceByFutureCallback, IntPtr.Zero);

        // CFMMC 交易编码推送
        _rtnCFMMCTradingAccountTokenCallback = OnRtnCFMMCTradingAccountToken;
        CtpWrapper.TraderApi_SetOnRtnCFMMCTradingAccountToken(_traderHandle, _rtnCFMMCTradingAccountTokenCallback, IntPtr.Zero);

        _qryTradingNoticeCallback = OnRspQryTradingNotice;
        CtpWrapper.TraderApi_SetOnRspQryTradingNotice(_traderHandle, _qryTradingNoticeCallback, IntPtr.Zero);

        RegisterOption();
    }

    /// <summary>
    /// Builds the per-account flow directory
    /// `&lt;LocalApplicationData&gt;/GalvaRia/flow/&lt;account&gt;/` and creates it if it is
    /// missing. A blank or missing BrokerAccount becomes "default". Otherwise the account is
    /// trimmed, and every invalid file-name character is replaced with '_'. For example, " ab/c "
    /// becomes "ab/c", then "ab_c" where '/' is invalid.
    /// </summary>
    private string CreatePath()
    {
        // 流文件目录不会被自动创建，所以这里必须保证目录已经就位。
        // 按 BrokerAccount 分子目录，防止多个账户共享同一个流文件。
        var accountDir = string.IsNullOrWhiteSpace(AdapterCfg?.BrokerAccount)
            ? "default"
            : AdapterCfg.BrokerAccount.Trim();
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
            accountDir = accountDir.Replace(invalidChar, '_');
        var fullPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalvaRia", "flow", accountDir);
        if (!Directory.Exists(fullPath))
            Directory.CreateDirectory(fullPath);
        // The returned string ends with a directory separator, such as ".../flow/ab_c/", so a file
        // name can be appended directly.
        return fullPath + Path.DirectorySeparatorChar;
    }


    //查询接口需要串行化，队列串行处理查询
    private T WaitForReqQry<T>(Func<T> callFunc)
    {
        // The throttle is waited on before `_objLock` is taken. The wrapped call then runs inside
        // the lock, so only one call guarded by `_objLock` executes at a time.
        _queryThrottle.Wait();
        lock (_objLock)
        {
            return callFunc();
        }
    }

    /// <summary>
    /// Same throttle-then-lock sequence, but the argument is passed through instead of being
    /// captured in a closure.
    /// </summary>
    private T2 WaitForReqQry<T1, T2>(Func<T1, T2> callFunc, T1 arg)
    {
        _queryThrottle.Wait();
        lock (_objLock)
        {
            return callFunc(arg);
        }
    }

    /// <summary>
    /// Maps -2 and -3 to code 90 with a "not ready, retry later" message, and passes every other
    /// code through unchanged. For example, (-3, "x") becomes (90, …) and (-1, "x") stays (-1,
    /// "x").
    /// </summary>
    private ResultInfo ReqError(int errorCode, string msg)
    {
        if (errorCode == -2 || errorCode == -3)
        {
            return new ResultInfo(90, "CTP:查询未就绪，请稍后重试");
        }
        return new ResultInfo(errorCode, msg);
    }

    /// <summary>
    /// Zero returns success with a default value and is not logged. Non-zero codes are remapped: -1
    /// becomes -4, -2 stays -2, -3 stays -3, and anything else becomes -1 with the caller's
    /// message.
    /// </summary>
    private ResultInfo<T> ReqError<T>(int iResult, string errMsg)
    {
        if (iResult == 0)
        {
            return new ResultInfo<T>(0, "OK", default!);
        }

        try
        {
            // 错误码映射
            switch (iResult)
            {
                case -1:
                    return new ResultInfo<T>(-4, "网络连接失败", default!);
                case -2:
                    // `unhandledErrorCount` is only reset when a new connection starts login. From
                    // the fifth -2 since then onward, every further -2 raises OnError again.
                    unhandledErrorCount++;
                    if (unhandledErrorCount >= 5)
                    {
                        // 与CTP系统通讯接口断开，就会出现此状态
                        LogError("iResult=-2, Exit");
                        OnError?.Invoke(TradeErrorType.IsConnected, "会话已断开，请退出重新登录");
                    }
                    return new ResultInfo<T>(-2, "未处理请求超过许可数", default!);
                case -3:
                    // A flow-control rejection sets `_qryInterval` to 1000 in addition to
                    // returning -3.
                    _qryInterval = 1000;
                    LogError("CTP:Upper flow control!");
                    return new ResultInfo<T>(-3, "请求太频繁，请稍后再试", default!);
                default:
                    return new ResultInfo<T>(-1, errMsg, default!);
            }
        }
        finally
        {
            // Runs in `finally`, so the raw native code and message are logged for every non-zero
            // result, whichever branch returned.
            LogError($"{iResult} {errMsg}");
        }
    }

    /// <summary>
    /// Connect handler that only reports the address through OnConnected and starts no
    /// authentication or login.
    /// </summary>
    private void OnTraderConnectedOnly(IntPtr userData)
    {
        LogInfo("ctp connected (onlyConnect)..." + AdapterCfg.Address + " " + AdapterCfg.BrokerAccount);
        OnConnected?.Invoke(AdapterCfg.Address);
    }

    private void OnTraderConnected(IntPtr userData)
    {
        LogInfo("ctp connected..." + AdapterCfg.Address + " " + AdapterCfg.BrokerAccount);
        OnConnected?.Invoke(AdapterCfg.Address);
        // `_isConnected` is cleared by OnTraderDisconnected, so each reconnect starts exactly one
        // new login. Repeated connect callbacks while still connected start none.
        if (!_onlyConnect && !_isConnected)
        {
            _isConnected = true;
            unhandledErrorCount = 0;
            // Login runs on its own thread, so the connect callback returns at once instead of
            // blocking for up to 8000 in each of the waits in ReqAuth and Login.
            var record = new Thread(ProcessLogin) { Priority = ThreadPriority.Highest };
            record.Start();
        }
    }

    /// <summary>
    /// Addresses starting with "sm" go to LoginSM. All others collect system info and terminal
    /// identity first, because Login sends `_collectInfo`, `_terminalMac` and `_terminalIp`. Then
    /// they authenticate and log in. The final result always reaches the `_reqLoginId` waiter.
    /// </summary>
    private void ProcessLogin()
    {
        ResultInfo result;
        if (AdapterCfg.Address.StartsWith("sm"))
        {
            result = LoginSM();
        }
        else
        {
            GetSystemInfo();
            ReadTerminalIdentity();
            result = ReqAuth();
            if (result.IsError)
            {
                // An authentication failure is published here directly and returns early, so its
                // code skips the remapping in ProcessLoginResult. `_hasLogined` being set marks
                // this as a reconnect, which additionally raises OnError.
                _waitFor.AddWhole<object>(_reqLoginId.ToString(), result.ErrorNo, result.ErrorMsg, null);
                if (_hasLogined)
                {
                    //重连状态下的认证失败：提示重新登录
                    LogError("ctp reConnected auth failed:" + result.ErrorMsg);
                    OnError?.Invoke(TradeErrorType.IsConnected, "断线重连后认证失败，请重新登录");
                }

                return;
            }
            result = Login();
        }
        ProcessLoginResult(result);
    }

    /// <summary>
    /// Always fails with -1, so "sm" addresses never reach a logged-in state.
    /// </summary>
    private ResultInfo LoginSM()
    {
        return new ResultInfo(-1, "商密登录未接入");
    }

    /// <summary>
    /// An empty AuthCode returns a default ResultInfo without any native call. A zero handle
    /// returns code 1. A rejected native call goes through the non-generic ReqError, so -2 or -3
    /// becomes 90.
    /// </summary>
    private ResultInfo ReqAuth()
    {
        // 不需要认证
        if (string.IsNullOrEmpty(AdapterCfg.AuthCode))
        {
            return new ResultInfo();
        }

        if (_traderHandle == IntPtr.Zero)
            return new ResultInfo(1, "连接已断开或未初始化，请重新登录");

        // `Interlocked.Increment` gives each request a distinct ID. That ID, as a string, is also
        // the key OnRspAuthenticate uses to complete the wait.
        var requestID = Interlocked.Increment(ref _requestID);
        string productInfo = AdapterCfg.AppID ?? "";
        string authCode = AdapterCfg.AuthCode;
        try
        {
            // The ID is tracked in `waitingRequests` for the duration of the request, and the
            // `finally` removes it on success, failure or exception.
            waitingRequests.TryAdd(requestID, requestID);
            LogInfo($"ctp:begin RequestAuthenticate {AdapterCfg.Address}, {AdapterCfg.BrokerAccount} requestID:{requestID}");
            int iResult = CtpWrapper.TraderApi_ReqAuthenticate(_traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount, "YOUR_APP_ID", authCode, productInfo, requestID);
            LogInfo($"ctp:end RequestAuthenticate {AdapterCfg.Address}, {AdapterCfg.BrokerAccount} requestID:{requestID}");
            if (iResult != 0)
            {
                return ReqError(iResult, "调用认证请求接口失败");
            }

            // Blocks for up to 8000 until OnRspAuthenticate calls `AddWhole` under the same key.
            return _waitFor.WaitFor<object>(requestID.ToString(), 8000, "ReqAuth", false);
        }
        finally
        {
            waitingRequests.TryRemove(requestID, out var _);
        }
    }

    /// <summary>
    /// A zero handle returns code 1. A rejected native call returns -1 with the raw code appended,
    /// for example "…:-2". Otherwise it waits up to 8000 for OnRspUserLogin to complete the key.
    /// `_collectInfo` must already be set, because its length is passed alongside it.
    /// </summary>
    private ResultInfo Login()
    {
        if (_traderHandle == IntPtr.Zero)
            return new ResultInfo(1, "连接已断开或未初始化，请重新登录");

        var requestID = Interlocked.Increment(ref _requestID);
        string productInfo = "YOUR_APP_ID";
        int iResult = CtpWrapper.TraderApi_ReqUserLogin(_traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount, AdapterCfg.Password, productInfo, _terminalMac, _terminalIp, _collectInfo, _collectInfo.Length, requestID);
        if (iResult != 0)
        {
            return new ResultInfo(-1, "调用登录接口失败:" + iResult.ToString());
        }

        return _waitFor.WaitFor<object>(requestID.ToString(), 8000, "", false);
    }

    /// <summary>
    /// Collects system info twice. The `true` variant is kept in `_collectInfo` for direct login.
    /// The `false` variant is stored Base64-encoded, together with its result code, in
    /// TradeAdapterCfgEx, which is created if missing.
    /// </summary>
    private void GetSystemInfo()
    {
        _collectInfo = CollectSystemInfo(true, out var directResult);
        LogCollectResult("直连登录", _collectInfo.Length, directResult);
        // Only logs when the data exceeds `CtpClientSystemInfoCapacity`; the full array is still
        // kept and sent as-is.
        if (_collectInfo.Length > CtpClientSystemInfoCapacity)
        {
            LogError($"ctp collect system info too long: bytes={_collectInfo.Length} > {CtpClientSystemInfoCapacity}，超出部分会被截断");
        }

        var userInfo = CollectSystemInfo(false, out var userInfoResult);
        LogCollectResult("条件单中继", userInfo.Length, userInfoResult);

        AdapterCfg.TradeAdapterCfgEx ??= new TradeAdapterCfgEx();
        AdapterCfg.TradeAdapterCfgEx.SystemInfo = Convert.ToBase64String(userInfo);
        AdapterCfg.TradeAdapterCfgEx.SysInfoResult = userInfoResult;
    }

    /// <summary>
    /// 调用 CTP_GetSystemInfo 采集看穿式监管终端信息。
    /// </summary>
    private byte[] CollectSystemInfo(bool unAesEncode, out int iResult)
    {
        // Fills a 1024-byte buffer and trims it to the length reported through `size`. On macOS
        // `size` starts at 0, elsewhere at 1024. The UnAes variant is used only when the flag is
        // set and the OS is macOS.
        var osIsMacOS = OperatingSystem.IsMacOS();
        var dataBuffer = new byte[1024];
        int size = osIsMacOS ? 0 : dataBuffer.Length;
        try
        {
            iResult = unAesEncode & osIsMacOS
                ? CTPConvert.CTP_GetSystemInfoUnAesEncode(dataBuffer, ref size)
                : CTPConvert.CTP_GetSystemInfo(dataBuffer, ref size);
        }
        catch (Exception ex)
        {
            LogError("ctp collect system info failed: " + ex.Message);
            // A thrown exception becomes result -100 with an empty array, which LogCollectResult
            // then reports as empty.
            iResult = -100;
            size = 0;
        }

        // A reported length outside 0..1024 is treated as no data, so Array.Resize never
        // over-reads. A valid size of 300 yields a 300-byte array.
        if (size < 0 || size > dataBuffer.Length)
        {
            LogError($"ctp collect system info returned invalid length {size}, result={iResult}");
            size = 0;
        }
        Array.Resize(ref dataBuffer, size);
        return dataBuffer;
    }

    /// <summary>
    /// A non-empty result logs at info level with the collection library version. An empty one logs
    /// an error saying that usage will carry no collected information.
    /// </summary>
    private void LogCollectResult(string usage, int length, int iResult)
    {
        var message = $"usage={usage} bytes={length} result={iResult}({CTPConvert.DescribeCollectResult(iResult)})";
        if (length > 0)
            LogInfo($"ctp collect system info ok: {message} lib={CTPConvert.GetCollectApiVersion()}");
        else
            LogError($"ctp collect system info empty: {message}，{usage}不会带上看穿式监管采集信息");
    }

    /// <summary>
    /// Both fields are reset first, so a failure, or any OS other than macOS, leaves empty strings
    /// rather than values from an earlier login. Only macOS reads the network interfaces.
    /// </summary>
    private void ReadTerminalIdentity()
    {
        _terminalMac = "";
        _terminalIp = "";
        if (!OperatingSystem.IsMacOS()) return;

        try
        {
            GetTerminalIdentity(out var macAddress, out var ipAddress);
            _terminalMac = macAddress;
            _terminalIp = ipAddress;
        }
        catch (Exception ex)
        {
            LogError("ctp read terminal identity failed: " + ex.Message);
        }

        if (_terminalMac.Length == 0)
            LogError("ctp terminal MAC 读取失败，登录包的 MacAddress 会留空");
    }

    /// <summary>
    /// Candidates are interfaces that are up, not loopback or tunnel, and have a 6-byte MAC.
    /// Ethernet and Wi-Fi sort first because the boolean key orders `true` ahead of `false`, and
    /// the stable sort keeps the original order inside each group.
    /// </summary>
    private static void GetTerminalIdentity(out string macAddress, out string ipAddress)
    {
        macAddress = "";
        ipAddress = "";
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                && nic.GetPhysicalAddress().GetAddressBytes().Length == 6)
            .OrderByDescending(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .ToArray();
        foreach (var candidate in candidates)
        {
            var addressBytes = candidate.GetPhysicalAddress().GetAddressBytes();
            // All-zero MACs are skipped because they identify no adapter.
            if (addressBytes.All(b => b == 0)) continue;

            var candidateIp = candidate.GetIPProperties().UnicastAddresses
                .Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(addr.Address))
                .Select(addr => addr.Address.ToString())
                .FirstOrDefault() ?? "";
            // The first usable candidate is taken even without an IPv4 address. A later one
            // replaces it only if the current pick has no IP and the new one does. For example, if
            // A has no IPv4 and B has one, B's MAC and IP replace A's and the loop stops.
            if (macAddress.Length == 0 || (ipAddress.Length == 0 && candidateIp.Length > 0))
            {
                // The MAC is formatted as six uppercase hex pairs joined by colons.
                macAddress = string.Join(":", addressBytes.Select(b => b.ToString("X2")));
                ipAddress = candidateIp;
            }
            if (macAddress.Length > 0 && ipAddress.Length > 0) break;
        }
    }

    /// <summary>
    /// Code 3 only gets a new message here, and its number still goes through the later branches.
    /// Codes 131, 140 and 141 become 2, so 140 returns as 2 with its original message. Codes
    /// 4100–4110 keep their number, with 4109 getting a PIN message. Any other error becomes -1.
    /// </summary>
    private void ProcessLoginResult(ResultInfo result)
    {
        //CTP:密码错误，3
        if (result.ErrorNo == 3)
            result.ErrorMsg = "CTP:账号或密码错误";
        if (
            result.ErrorNo == 131 ||
            result.ErrorNo == 140 ||
            result.ErrorNo == 141)
        {
            result.ErrorNo = 2;
        }
        else if (result.ErrorNo >= 4100 && result.ErrorNo <= 4110)
        {
            if (result.ErrorNo == 4109)
                result.ErrorMsg = "PIN码错误，请检查密码和PIN码";
        }
        else if (result.IsError)
            result.ErrorNo = -1;

        LogInfo("ctp:login all finished " + AdapterCfg.Address + ", " + AdapterCfg.BrokerAccount);
        // Publishes the remapped result to the `_reqLoginId` waiter, not the per-request ID used
        // inside Login.
        _waitFor.AddWhole<object>(_reqLoginId.ToString(), result.ErrorNo, result.ErrorMsg, null);
        if (result.IsError && _hasLogined)
        {
            //重连状态下的登录失败：直接断开
            LogError("ctp reConnected login failed:" + result.ErrorMsg);
            OnError?.Invoke(TradeErrorType.IsConnected, "断线重连后登录失败，请重新登录");
        }
    }

    private void OnTraderDisconnected(IntPtr userData, int reason)
    {
        // Cleared first, so the next connect callback starts a fresh login.
        _isConnected = false;

        // The reason code is turned into a readable text for the log only, and an unmatched code
        // is printed in decimal.
        var reasonStr = reason switch
        {
            0x1001 => "网络读失败",
            0x1002 => "网络写失败",
            0x2001 => "读心跳超时",
            0x2002 => "发送心跳超时",
            0x2003 => "收到不能识别的错误消息",
            _ => $"未知原因({reason})"
        };
        LogInfo($"ctp disconnected...{AdapterCfg.Address} {AdapterCfg.BrokerAccount} {reasonStr}");

        // After hours the session stops on the first disconnect, without counting it.
        if (TradeTime.AfterHours())
        {
            DisConnectExit("休市期间不支持重连，请断开重新连接");
            return;
        }

        _disConnectCount++; // 每次断开 +1

        // The 101st counted disconnect stops the session. Earlier ones only raise OnDisConnected.
        if (_disConnectCount > 100)
        {
            // 超过阈值后终止
            DisConnectExit("网络异常，交易已断开");
        }
        else
        {
            OnDisConnected?.Invoke(AdapterCfg.Address);
        }
    }

    /// <summary>
    /// Clearing `_hasLogined` means later authentication or login failures no longer raise the
    /// reconnect-specific OnError.
    /// </summary>
    private void DisConnectExit(string msg)
    {
        _isStopped = true;
        _hasLogined = false;
        OnError?.Invoke(TradeErrorType.IsConnected, msg);
    }

    /// <summary>
    /// Completes the ReqAuth wait keyed by RspInfo.RequestId. Success becomes (0, "OK"). Any
    /// failure becomes -1 with the native message, and the native error code is kept only in the
    /// log.
    /// </summary>
    private void OnRspAuthenticate(IntPtr userData, ref RspAuthenticateField authData)
    {
        var errorInfo = authData.RspInfo;
        int errorCode = errorInfo.ErrorCode;
        string errorMsg = errorInfo.ErrorMsg;
        int requestId = errorInfo.RequestId;

        if (errorCode == 0)
        {
            LogInfo($"ctp authenticate response...{AdapterCfg.Address} {AdapterCfg.BrokerAccount} requestID:{requestId}");
            _waitFor.AddWhole<object>(requestId.ToString(), 0, "OK", null);
        }
        else
        {
            LogError($"ctp authenticate failed - ErrorCode: {errorCode}, ErrorMsg: {errorMsg}");
            _waitFor.AddWhole<object>(requestId.ToString(), -1, errorMsg, null);
        }
    }

    /// <summary>
    /// On success it records the front and session IDs, adds the session ID to `_historySessions`
    /// once, and completes the wait. It then builds LoginInfo. On failure the native code is passed
    /// through for ProcessLoginResult to remap.
    /// </summary>
    private void OnRspUserLogin(IntPtr userData, ref RspUserLoginField loginData)
    {
        var errorInfo = loginData.RspInfo;
        int errorCode = errorInfo.ErrorCode;
        string errorMsg = errorInfo.ErrorMsg;
        int requestId = errorInfo.RequestId;

        if (errorCode == 0)
        {
            _frontID = loginData.FrontId;
            _sessionID = loginData.SessionId;
            if (!_historySessions.Contains(_sessionID))
                _historySessions.Add(_sessionID);
            // An unparsable MaxOrderRef, including an empty one, restarts `_orderRef` at 1.
            _orderRef = int.TryParse(loginData.MaxOrderRef, out var id) ? id : 1;
            var tradingDay = loginData.TradingDay;
            var loginTime = loginData.LoginTime;

            // Only the part of AppID after its first six characters is logged. A 10-character
            // AppID shows its last 4, and one of six or fewer characters shows nothing.
            var appIdTail = (AdapterCfg.AppID ?? "").Length > 6 ? AdapterCfg.AppID!.Substring(6) : "";
            LogInfo($"ctp:login succeed!account:{AdapterCfg.BrokerAccount},appID:...{appIdTail},sessionID:{_sessionID},requestID:{requestId}");
            _waitFor.AddWhole<object>(requestId.ToString(), 0, "OK", null);
            LoginInfo = new TradeLoginInfo
            {
                SessionID = _sessionID.ToString()
            };
            // A login time or trading day that fails to parse leaves that LoginInfo field unset.
            // The trading day must be an eight-digit year-month-day string.
            if (DateTime.TryParse(loginTime, out var time))
                LoginInfo.LoginTime = time;
            if (DateTime.TryParseExact(tradingDay, "yyyyMMdd", CultureInfo.CurrentCulture, DateTimeStyles.None, out var date))
            {
                LoginInfo.TradingDay = date;
            }
        }
        else
        {
            LogError($"ctp:login failed! - ErrorCode: {errorCode}, ErrorMsg: {errorMsg}");
            _waitFor.AddWhole<object>(requestId.ToString(), errorCode, errorMsg, null);
        }
    }

    /// <summary>
    /// Completes the wait with success regardless of the error code carried in RspInfo.
    /// </summary>
    private void OnRspSettlementInfoConfirm(IntPtr userData, ref SettlementInfoConfirmField confirmData)
    {
        var errorInfo = confirmData.RspInfo;
        int requestId = errorInfo.RequestId;

        _waitFor.AddWhole<object>(requestId.ToString(), 0, "OK", null);
    }

    /// <summary>
    /// Success clears `_hasLogined`. A failure is only logged, and neither case completes any
    /// waiter.
    /// </summary>
    private void OnRspUserLogout(IntPtr userData, ref RspUserLogoutField logoutData)
    {
        var rspInfo = logoutData.RspInfo;
        int iErrorID = rspInfo.ErrorCode;
        string errorMsg = rspInfo.ErrorMsg;
        var userId = logoutData.UserId;

        if (iErrorID == 0)
        {
            LogInfo($"ctp:login out userid : {userId}");
            _hasLogined = false;
        }
        else
        {
            LogError($"ctp:login out error: {errorMsg}");
        }
    }

    /// <summary>
    /// Only logs the reported time lapse and takes no other action.
    /// </summary>
    private void OnHeartBeatWarning(IntPtr userData, int timeLapse)
    {
        LogInfo($"HeartBeatWarning: {timeLapse}");
    }
}
