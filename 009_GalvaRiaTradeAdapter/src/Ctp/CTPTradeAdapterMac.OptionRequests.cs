/*
 * Sends the option and auxiliary requests of the CTP trading adapter: exec-order cancel, quote
 * request, quote query, monitoring-center token and broker trading parameter queries. It also
 * holds stop, logging and disposal. Each request checks the native handle and the stopped flag,
 * takes a new id from the shared _requestID counter, and fills a native struct for the CtpWrapper
 * call. A nonzero return code goes through ReqError; otherwise the method waits on _waitFor under
 * the id's string with its own timeout. Certificate methods return -1 without calling the API.
 */
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Ctp.Mac;
using GalvaRia.TradeAdapter.Helpers;
using GalvaRia.TradeAdapter;

namespace GalvaRia.TradeAdapter.Ctp;

public partial class CTPTradeAdapterMac : ITradeAdapter, IDisposable, ITradeCache, IContractCommision, IOptTradeAdapter
{
    public ResultInfo CancelExecOrder(CancelExecOrderArg arg)
    {
        // A missing handle or a stopped adapter returns code 1, which is kept apart from the -1
        // used for bad input.
        if (_traderHandle == IntPtr.Zero || _isStopped)
        {
            return new ResultInfo(1, "连接已断开或未初始化，请重新登录");
        }

        // Interlocked keeps ids unique across concurrent callers. The same id goes to the native
        // call and becomes the wait key, so the response is matched to this caller.
        var requestId = Interlocked.Increment(ref _requestID);
        // The exec order is identified by exchange and OrderID as its system id, and ActionFlag
        // '0' is CTP's delete action. The empty strings leave the optional fields unset.
        var field = new InputExecOrderActionField
        {
            BrokerId = AdapterCfg.BrokerID,
            InvestorId = AdapterCfg.BrokerAccount,
            InstrumentId = arg.Symbol,
            ExchangeId = arg.Exchange.ToString(),
            ExecOrderSysId = arg.OrderID,
            ActionFlag = (byte)'0',
            RequestId = requestId,
            FrontId = _frontID,
            SessionId = _sessionID,
            ExecOrderActionRef = 0,
            ExecOrderRef = "",
            UserId = AdapterCfg.BrokerAccount,
            Reserve1  = "",
            InvestUnitId = "",
            Reserve2 = "",
            MacAddress = "",
            IpAddress = "",
        };

        // A nonzero return means the request was not sent, so there is no response to wait for.
        var ret = CtpWrapper.TraderApi_ReqExecOrderAction(_traderHandle, ref field, requestId);
        if (ret != 0)
        {
            return ReqError(ret, "调用下单接口失败");
        }

        // Waits QueryIntervalMs for the response tagged with this request id.
        var reqInfo = _waitFor.WaitFor<object>(requestId.ToString(), QueryIntervalMs, nameof(CancelExecOrder), true);
        return reqInfo;
    }

    public ResultInfo SendForQuote(SymbolInfo info)
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
        {
            return new ResultInfo(1, "连接已断开或未初始化，请重新登录");
        }

        // Bad input is rejected before a request id is used up.
        if (info == null || string.IsNullOrEmpty(info.Symbol))
        {
            return new ResultInfo(-1, "询价合约为空");
        }

        var requestId = Interlocked.Increment(ref _requestID);
        var field = new InputForQuoteField()
        {
            BrokerId = AdapterCfg.BrokerID,
            InvestorId = AdapterCfg.BrokerAccount,
            UserId = AdapterCfg.BrokerAccount,
            InstrumentId = info.Symbol,
            ExchangeId = info.Exchange.ToString(),
            ForQuoteRef = "",
            Reserve1 = "",
            InvestUnitId = "",
            Reserve2 = "",
            MacAddress = "",
            IpAddress = ""
        };

        var ret = CtpWrapper.TraderApi_ReqForQuoteInsert(_traderHandle, ref field, requestId);
        if (ret != 0)
        {
            return ReqError(ret, "调用询价接口失败");
        }

        // A fixed 800 ms wait with an empty label.
        var reqInfo = _waitFor.WaitFor<object>(requestId.ToString(), 800, "", true);
        return reqInfo;
    }

    public ResultInfo<List<ForQuoteInfo>> GetForQuote()
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
        {
            return new ResultInfo<List<ForQuoteInfo>>(1, "连接已断开或未初始化，请重新登录", null);
        }

        var requestId = Interlocked.Increment(ref _requestID);
        // Empty exchange, instrument and time fields leave the query unnarrowed, so it covers all
        // of this investor's quote requests.
        var field = new QryForQuoteField()
        {
            BrokerId = AdapterCfg.BrokerID,
            InvestorId = AdapterCfg.BrokerAccount,
            Reserve1 = "",
            ExchangeId = "",
            InsertTimeStart = "",
            InsertTimeEnd = "",
            InvestUnitId = "",
            InstrumentId = "",
        };

        var ret = CtpWrapper.TraderApi_ReqQryForQuote(_traderHandle, ref field, requestId);
        if (ret != 0)
        {
            return ReqError<List<ForQuoteInfo>>(ret, "调用查询询价接口失败");
        }

        // The result carries the collected ForQuoteInfo list, with up to 5000 ms allowed.
        var reqInfo = _waitFor.WaitFor<List<ForQuoteInfo>>(requestId.ToString(), 5000, "ReqQryForQuote", false);
        return reqInfo;
    }

    /// <summary>
    /// The certificate and PIN operations are stubs that return -1 and never reach the native API.
    /// </summary>
    public ResultInfo CertDelay() =>
        new(-1, "证书功能未接入");

    public ResultInfo CertEnroll() =>
        new(-1, "证书功能未接入");

    public ResultInfo<List<SMCertInfo>> CertQuery() =>
        new(-1, "证书功能未接入", null);

    public ResultInfo CertRevoke(string certID) =>
        new(-1, "证书功能未接入");

    public ResultInfo ResetPin(string pin) =>
        new(-1, "证书功能未接入");

    public ResultInfo<CFMMCTradingAccount> GetCFMMCTradingAccountToken()
    {
        // Delegates to the private request through WaitForReqQry, the same as
        // QryBrokerTradingParams.
        var reqInfo = WaitForReqQry(ReqCFMMCTradingAccountToken);
        return reqInfo;
    }

    private ResultInfo<CFMMCTradingAccount> ReqCFMMCTradingAccountToken()
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
        {
            return new ResultInfo<CFMMCTradingAccount>(1, "连接已断开或未初始化，请重新登录", null);
        }

        var field = new QueryCFMMCTradingAccountTokenField
        {
            BrokerID = AdapterCfg.BrokerID,
            InvestorID = AdapterCfg.BrokerAccount,
            InvestUnitID = "",
        };

        // The id is stored in _cfmmcRequestId as well as used as the wait key.
        int requestId = _cfmmcRequestId = Interlocked.Increment(ref _requestID);
        var ret = CtpWrapper.TraderApi_ReqQueryCFMMCTradingAccountToken(_traderHandle, ref field, requestId);
        if (ret != 0)
        {
            return ReqError<CFMMCTradingAccount>(ret, "调用查询监控中心用户令牌接口失败");
        }

        var reqInfo = _waitFor.WaitFor<CFMMCTradingAccount>(requestId.ToString(), 5000, "", false);
        return reqInfo;
    }

    public ResultInfo<BrokerTradingParams> QryBrokerTradingParams()
    {
        var reqInfo = WaitForReqQry(ReqBrokerTradingParams);
        return reqInfo;
    }

    private ResultInfo<BrokerTradingParams> ReqBrokerTradingParams()
    {
        if (_traderHandle == IntPtr.Zero || _isStopped)
        {
            return new ResultInfo<BrokerTradingParams>(1, "连接已断开或未初始化，请重新登录", null);
        }

        var requestId = Interlocked.Increment(ref _requestID);
        // This wrapper variant takes the broker and account strings directly instead of a struct.
        var ret = CtpWrapper.TraderApi_ReqQryBrokerTradingParamsSimple(_traderHandle, AdapterCfg.BrokerID, AdapterCfg.BrokerAccount, requestId);
        if (ret != 0)
        {
            return ReqError<BrokerTradingParams>(ret, "查询交易参数失败");
        }

        var reqInfo = _waitFor.WaitFor<BrokerTradingParams>(requestId.ToString(), 5000, nameof(ReqBrokerTradingParams), false);
        return reqInfo;
    }

    public void Stop()
    {
        LogInfo("Stopping trade adapter");
        // Only flags are changed and the native handle stays allocated until Dispose. After this,
        // every request method here returns code 1.
        _isStopped = true;
        _hasLogined = false;
    }

    public void LogInfo(string msg)
    {
        AdapterLogger.Info(msg);
    }

    public void LogError(string msg)
    {
        AdapterLogger.Error(msg);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Makes repeated Dispose calls no-ops.
        if (_isDisposed)
        {
            return;
        }

        // Marked stopped first so request methods stop using the handle while it is being
        // released.
        _isStopped = true;
        if (_traderHandle != IntPtr.Zero)
        {
            try
            {
                CtpWrapper.TraderApi_Release(_traderHandle);
                // Cleared only after Release returns. If Release throws, the message is logged and
                // _isDisposed is still set, so later calls do not try again.
                _traderHandle = IntPtr.Zero;
                LogInfo("Trade API released");
            }
            catch (Exception ex)
            {
                LogError("Release trade API exception: " + ex.Message);
            }
        }

        _isDisposed = true;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        // No finalizer work is left once the handle is released.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A mutable holder for one position detail's direction, hedge flag, open price, volumes,
    /// margin, trade type and identifying strings. The string fields start empty rather than null.
    /// </summary>
    private sealed class PositionDetailCalc
    {
        public byte Direction;
        public byte HedgeFlag;
        public double OpenPrice;
        public int Volume;
        public int TimeFirstVolume;
        public int CloseVolume;
        public double Margin;
        public byte TradeType;
        public int TimeFirstCloseVolume;
        public string InstrumentId = "";
        public string TradeId = "";
        public string OpenDate = "";
        public string ExchangeId = "";
    }

    /// <summary>
    /// Gives the three volume counters of PositionDetailCalc fixed values 0 to 2.
    /// </summary>
    private enum VolumeField
    {
        Volume = 0,
        TimeFirstVolume = 1,
        CloseVolume = 2,
    }
}
