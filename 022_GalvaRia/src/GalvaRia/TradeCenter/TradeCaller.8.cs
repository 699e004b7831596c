/*
 * Wraps one trade adapter (CTP or simulation) for a broker account and is the layer between that
 * adapter and the rest of the program. Load or SetAdapter first drops any previous adapter and its
 * caches, then installs the new one and subscribes to its events. Incoming order, trade,
 * connection and error events are tagged with the account, recorded to the capture sink and raised
 * again to this class's own subscribers. Reserved messages also fill a per-code map of trading
 * statuses that GetContractStatus reads. Contract lookups go to the simulation fallbacks, the
 * contract center database or the PRIVOTEC quote list, depending on counter type and settings.
 */
using App.ConditionalOrder;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Model;
using GalvaRia.ServiceBase.AppMeta;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Net;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.TradeAdapter;
using GalvaRia.TradeAdapter.Ctp;
using GalvaRia.TradeAdapter.Simulation;
using GalvaRia.Logging;
using GalvaRia.Logging.Analytics;
using System;

namespace GalvaRia.TradeCenter;

public partial class TradeCaller : ITradeCaller, ITradeAccountMetadataProvider, IDisposable
{
    public static ITradeCaptureSink? CaptureSink;
    private ITradeAdapter? tradeAdapter;
    private bool isStopped = false;
    private int connectRetryCount;
    private int maxRetryCount;
    private int retryIntervalSeconds;
    private int heartbeatCount;
    private int lastErrorCode;
    private int sessionSequence;
    private int orderSequence;
    private int queryRetryCount;
    private const long DisconnectThrottleMs = 60000L;
    private long lastActivityTicks;

    public CounterType CounterType { get; private set; } = CounterType.CTP;

    /// <summary>模拟盘交易日=API 查询交易日。</summary>
    private string? NormalizeSymbol(string? symbol, Exchange_F exchange)
    {
        // Only the simulation counter rewrites symbols. CTP symbols and null or empty symbols are
        // returned unchanged.
        if (CounterType != CounterType.Simulation || string.IsNullOrEmpty(symbol))
        {
            return symbol;
        }

        // The trading day reported at login is the reference date. If the adapter or login info is
        // missing, or the day is the default DateTime, the local clock is used instead, so the
        // conversion always gets a real date.
        var asOf = tradeAdapter?.LoginInfo?.TradingDay ?? DateTime.Now;
        if (asOf == default)
        {
            asOf = DateTime.Now;
        }

        return CodeConvert.ConvertToFourSymbol(symbol, exchange, asOf);
    }

    /// <summary>
    /// These helpers write the normalized symbol back into the caller's arg before forwarding it,
    /// so the caller sees the changed Symbol afterwards. They assume an adapter is loaded; with
    /// none they throw NullReferenceException.
    /// </summary>
    private ResultInfo<List<ContractMargin>>? QueryContractMargin(GetContractMarginArg arg)
    {
        arg.Symbol = NormalizeSymbol(arg.Symbol, arg.Exchange);
        return tradeAdapter!.GetContractMargin(arg);
    }

    private ResultInfo<List<ContractCommision>>? QueryContractCommision(GetContractCommisionArg arg)
    {
        arg.Symbol = NormalizeSymbol(arg.Symbol, arg.Exchange);
        return tradeAdapter!.GetContractCommision(arg);
    }

    private ResultInfo<string>? SendOrder2(SendOrderArg arg)
    {
        arg.Symbol = NormalizeSymbol(arg.Symbol, arg.Exchange);
        return tradeAdapter!.SendOrder(arg);
    }

    /// <summary>
    /// The exec order variants take the option adapter as a parameter because only adapters
    /// implementing IOptTradeAdapter offer these calls.
    /// </summary>
    private ResultInfo<string>? SendExecOrder2(IOptTradeAdapter optAdapter, SendExecOrderArg arg)
    {
        arg.Symbol = NormalizeSymbol(arg.Symbol, arg.Exchange);
        return optAdapter.SendExecOrder(arg);
    }

    private ResultInfo CancelExecOrder2(IOptTradeAdapter optAdapter, CancelExecOrderArg arg)
    {
        arg.Symbol = NormalizeSymbol(arg.Symbol, arg.Exchange);
        return optAdapter.CancelExecOrder(arg);
    }

    /// <summary>
    /// Becomes false after Stop or Dispose. A later Load or SetAdapter clears isStopped again.
    /// </summary>
    public bool IsValid => tradeAdapter != null && !isStopped;

    public bool? SettlementConfirmed { get; private set; }
    public TradeAdapterCfg? AdapterCfg
    {
        get => tradeAdapter == null ? null : tradeAdapter.AdapterCfg;
        // The setter has no null guard, so assigning before an adapter is loaded throws
        // NullReferenceException.
        set => tradeAdapter!.AdapterCfg = value;
    }
    public BrokerAccount? BrokerAccount { get; set; }

    /// <summary>
    /// Holds a TradeConnectStatus cast to int. Only the connect and disconnect handlers change it.
    /// </summary>
    private int ConnectStatus { get; set; } = (int)TradeConnectStatus.NotConnect;

    public event Action<BrokerAccount, OrderInfo>? OnOrderChanged;
    public event Action<BrokerAccount, TransactionInfo>? OnTransactionChanged;
    public event Action<BrokerAccount, TradeErrorType, string>? OnError;
    public event Action<BrokerAccount, bool>? HasInited;
    public event Action<BrokerAccount>? OnBankBrokerChanged;
    public event Action<BrokerAccount, string>? OnConnected;
    public event Action<BrokerAccount, string>? OnDisConnected;
    public event Action<BrokerAccount, ExecOrderInfo>? OnExecOrderChanged;
    public event Action<BrokerAccount, TradeMsg>? Notify;

    /// <summary>
    /// Dispose(bool) does not branch on its flag, so the finalizer path also clears the caches and
    /// disposes the adapter.
    /// </summary>
    ~TradeCaller()
    {
        Dispose(false);
    }

    public void Load(CounterType counterType, BrokerAccount? account)
    {
        // Any adapter left from an earlier load is disposed first, which also clears the status,
        // margin, commission and option cost caches before new events arrive.
        ResetState();
        CreateAdapter(counterType);
        BindAdapterEvents(counterType, account);
    }

    /// <summary>
    /// Does the same setup as Load but uses a supplied adapter. A null adapter throws before any
    /// existing state is touched.
    /// </summary>
    internal void SetAdapter(ITradeAdapter adapter, CounterType counterType, BrokerAccount? account)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ResetState();
        RegisterRuntimeCallbacks();
        tradeAdapter = adapter;
        BindAdapterEvents(counterType, account);
    }

    private void ResetState()
    {
        if (tradeAdapter != null)
        {
            Dispose();
        }
        isStopped = false;
    }

    /// <summary>
    /// CounterType and BrokerAccount are set before subscribing, so every event the adapter raises
    /// from here on is tagged with this account.
    /// </summary>
    private void BindAdapterEvents(CounterType counterType, BrokerAccount? account)
    {
        CounterType = counterType;
        BrokerAccount = account;

        tradeAdapter!.OnError += HandleError;
        tradeAdapter.OnOrderChanged += HandleOrder;
        tradeAdapter.OnTransactionChanged += HandleTransaction;
        tradeAdapter.HasInited += RaiseHasInited;
        tradeAdapter.OnBankBrokerChanged += RaiseBankBrokerChanged;
        tradeAdapter.OnConnected += HandleConnected;
        tradeAdapter.OnDisConnected += HandleDisconnected;
        tradeAdapter.Notify += HandleTradeMsg;

        // Exec order updates are only wired when the adapter also implements the option interface.
        // Otherwise OnExecOrderChanged never fires.
        if (tradeAdapter is IOptTradeAdapter opt)
        {
            opt.OnExecOrderChanged += HandleExecOrder;
        }
    }

    private void CreateAdapter(CounterType counterType)
    {
        RegisterRuntimeCallbacks();
        // Any counter type other than Simulation, including unknown values, gets the CTP adapter
        // through the default branch.
        switch (counterType)
        {
            case CounterType.Simulation:
                tradeAdapter = new SimTradeAdapter2();
                break;
            case CounterType.CTP:
            default:
                tradeAdapter = new CTPTradeAdapterMac();
                break;
        }
    }

    /// <summary>
    /// These are static hooks shared by every TradeCaller instance. They are reassigned on every
    /// load, before the adapter is created.
    /// </summary>
    private static void RegisterRuntimeCallbacks()
    {
        TradeAdapterRuntime.LogInfo = LogHelper.Trade.LogInfo;
        TradeAdapterRuntime.LogWarn = LogHelper.Trade.LogWarn;
        TradeAdapterRuntime.LogError = LogHelper.Trade.LogError;
        TradeAdapterRuntime.GetLogRootPath = () => AppMetaInfo.LogRootPath;
        TradeAdapterRuntime.GetCodeModel = CodeDBManager.GetCodeModel;
    }

    private void HandleTradeMsg(TradeMsg arg)
    {
        // The status map is updated before subscribers are notified, so a handler that calls
        // GetContractStatus already sees the new state.
        if (arg.MsgType == TradeMsgType.ResvMsg)
        {
            UpdateContractStatus(arg.Data);
        }
        Notify?.Invoke(BrokerAccount!, arg);
    }

    private void HandleDisconnected(string connectInfo)
    {
        ConnectStatus = (int)TradeConnectStatus.NetDisconnect;
        // Substring(3) drops the first three characters for the log only. A string shorter than
        // three characters throws here, before subscribers are told. Subscribers receive the full
        // string.
        LogHelper.Trade.LogWarn($"{BrokerAccount} OnDisConnected...{connectInfo.Substring(3)}");
        // A failing disconnect report is logged and swallowed so that OnDisConnected still fires.
        try
        {
            LogDisconnect();
        }
        catch (Exception err)
        {
            LogHelper.Trade.LogError("Trade disconnect APM report failed:" + err);
        }
        OnDisConnected?.Invoke(BrokerAccount!, connectInfo);
    }

    private void HandleConnected(string connectInfo)
    {
        ConnectStatus = (int)TradeConnectStatus.Connected;
        LogHelper.Trade.LogInfo("OnConnected..." + connectInfo.Substring(3));
        OnConnected?.Invoke(BrokerAccount!, connectInfo);
    }

    private void RaiseBankBrokerChanged()
    {
        OnBankBrokerChanged?.Invoke(BrokerAccount!);
    }

    private void RaiseHasInited(bool isSuccess)
    {
        HasInited?.Invoke(BrokerAccount!, isSuccess);
    }

    private void HandleTransaction(TransactionInfo item)
    {
        // ProductClass is derived from symbol and exchange, and the account is stamped onto the
        // same object. The capture record and subscribers therefore see both fields.
        Code_F code = new Code_F(item.Symbol, item.Exchange);
        item.ProductClass = code.ProductClass;
        item.BrokerAccount = BrokerAccount;

        CaptureSink?.RecordPush(
            "成交回报",
            ObjectDumper.SerializeForLog(item),
            BrokerAccount?.AccountID ?? string.Empty,
            GalvaRia.ServiceBase.Instruments.CompanyCollection.GetBrokerAccountName(BrokerAccount),
            AdapterCfg?.Address ?? string.Empty);

        OnTransactionChanged?.Invoke(BrokerAccount!, item);
    }

    private void HandleOrder(OrderInfo item)
    {
        Code_F code = new Code_F(item.Symbol, item.Exchange);
        item.ProductClass = code.ProductClass;
        item.BrokerAccount = BrokerAccount;

        ReportOrderReturn(item);

        // Orders with a parent ID are registered under that parent, the account and their own
        // order ID, but only when OrderParentService is set.
        if (!string.IsNullOrEmpty(item.ParentOrderID))
        {
            OrderParentService?.AddOrder(item.ParentOrderID, BrokerAccount!, item.OrderID);
        }

        CaptureSink?.RecordPush(
            "委托回报",
            ObjectDumper.SerializeForLog(item),
            BrokerAccount?.AccountID ?? string.Empty,
            GalvaRia.ServiceBase.Instruments.CompanyCollection.GetBrokerAccountName(BrokerAccount),
            AdapterCfg?.Address ?? string.Empty);

        OnOrderChanged?.Invoke(BrokerAccount!, item);
    }

    private void HandleExecOrder(ExecOrderInfo item)
    {
        OnExecOrderChanged?.Invoke(BrokerAccount!, item);
    }

    private void HandleError(TradeErrorType errType, string message)
    {
        // Every error is published to the user trade log and raised. A NetError also stops this
        // caller, making IsValid false, and asks the manager to log the account out.
        UserTradeLogService?.Publish(message, BrokerAccount);
        OnError?.Invoke(BrokerAccount!, errType, message);

        if (errType == TradeErrorType.NetError)
        {
            Stop();
            TradeCallerManager.Instance.Logout(BrokerAccount!, false);
        }
    }

    public async Task<ResultInfo> Init()
    {
        // Requires a loaded adapter and returns the adapter's own init result.
        return await tradeAdapter!.Init();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The caches are cleared on every call. The adapter is disposed once and set to null, so a
    /// second call only clears maps that are already empty.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        contractStatuses.Clear();
        contractMarginCache.Clear();
        contractCommissionCache.Clear();
        optionTradeCostCache.Clear();
        if (tradeAdapter != null)
        {
            tradeAdapter.Dispose();
            tradeAdapter = null;
        }
    }

    /// <summary>
    /// Stop keeps the adapter object. Only Dispose, directly or through ResetState, releases it.
    /// </summary>
    public void Stop()
    {
        isStopped = true;
        if (tradeAdapter != null)
        {
            tradeAdapter.Stop();
        }
    }

    #region 用户行情状态相关。

    private void UpdateContractStatus(object arg)
    {
        // Payloads of any other type are ignored. For a repeated code the latest status replaces
        // the old one.
        if (arg is not ContractStatusClass status) return;

        contractStatuses.AddOrUpdate(
            status.Code,
            status.Status,
            (_, _) => status.Status);
    }

    public TradeStatus GetContractStatus(string symbol, Exchange_F exchange)
    {
        // An exact symbol key is checked first. Only on a miss does the lookup fall back to
        // variety-level keys.
        if (contractStatuses.TryGetValue(symbol, out TradeStatus status1))
        {
            return status1;
        }

        Code_F code = new Code_F(symbol, exchange);
        return GetContractStatus(code);
    }

    /// <summary>
    /// Keys are tried in this order: the variety code, then for futures only the futures variety
    /// code with "O" appended, then the bare futures variety code. For a futures variety code V
    /// that means V+"O" is tried before V. With no match the result is Unknown.
    /// </summary>
    public TradeStatus GetContractStatus(Code_F code)
    {
        string varietyCode = code.GetVarietyCode(); // 品种代码
        if (contractStatuses.TryGetValue(varietyCode, out TradeStatus status1))
        {
            return status1;
        }

        if (code.ProductClass == ProductClass.Futures)
        {
            // 期权品种代码
            varietyCode = code.GetFutureVarietyCode();
            if (contractStatuses.TryGetValue(varietyCode + "O", out status1))
            {
                return status1;
            }

            // 期权或者期货品种代码
            if (contractStatuses.TryGetValue(varietyCode, out status1))
            {
                return status1;
            }
        }
        return TradeStatus.Unknown;
    }
    #endregion

    public async Task<ResultInfo<List<ContractInfo>>> GetContractInfo(GetContractArg arg)
    {
        // The simulation path asks the PRIVOTEC list first. The remote fetch and then the embedded
        // CSV template are tried only for a successful, empty, symbol-less query for futures or an
        // unknown product class. If both come back empty, the original empty result is returned.
        if (CounterType == CounterType.Simulation)
        {
            ResultInfo<List<ContractInfo>> finalizeSim = GetContractInfosFromPrivotec(arg);
            if (finalizeSim.RetNo == 0
                && string.IsNullOrWhiteSpace(arg?.Symbol)
                && arg?.ProductClass is ProductClass.Futures or ProductClass.Unknown
                && (finalizeSim.Result is null || finalizeSim.Result.Count == 0))
            {
                List<ContractInfo> tqFallback =
                    await GalvaRia.TradeCenter.Runtime.TqFutureBaseFallbackApi.FetchFuturesAsync();
                if (tqFallback.Count == 0)
                {
                    tqFallback = FutureBaseFallbackCsv.Parse(
                        FutureBaseFallbackCsv.EmbeddedTemplate);
                }
                if (tqFallback.Count > 0)
                {
                    return new ResultInfo<List<ContractInfo>>(0, "OK", tqFallback);
                }
            }
            return finalizeSim;
        }

        // The settings are reloaded on every call. When delegation is not enabled for this
        // counter, config and product class, the PRIVOTEC list answers.
        TqContractCenterSettings tqContractSettings = TqContractCenterSettings.Load();
        if (!tqContractSettings.ShouldDelegateToTqContractCenter(
                CounterType,
                AdapterCfg,
                arg.ProductClass,
                tqContractSettings))
        {
            ResultInfo<List<ContractInfo>> finalize = GetContractInfosFromPrivotec(arg);
            return finalize;
        }

        try
        {
            using TqContractCenterReplyClient tqClient = new(tqContractSettings);
            int count = await tqClient.RebuildAndLoadIfEmptyAsync();
            // An empty database after a rebuild attempt routes the query back to the PRIVOTEC path.
            if (count <= 0)
            {
                LogHelper.Trade.LogWarn(
                    "[TqContractCenter] database empty after build attempt; fallback to PRIVOTEC");
                return GetContractInfosFromPrivotec(arg);
            }

            List<ContractInfo> fromTq = tqClient.Search(arg);
            if (fromTq.Count > 0)
            {
                LogHelper.Trade.LogInfo(
                    $"[TqContractCenter] queryType={arg.QueryType} symbol={arg.Symbol} count={fromTq.Count}");
                return new ResultInfo<List<ContractInfo>>(0, "OK", fromTq);
            }

            // A list query (QueryType 0) with no symbol counts as success even when no rows match,
            // and returns an empty list.
            if (arg.QueryType == 0 && string.IsNullOrWhiteSpace(arg.Symbol))
            {
                return new ResultInfo<List<ContractInfo>>(0, "OK", fromTq);
            }

            // With a symbol, or a non-zero QueryType, an empty search is a failure. QueryType 0
            // reports the contract as missing; any other type reports missing position limit
            // configuration.
            ResultInfo<List<ContractInfo>> empty = arg.QueryType == 0
                ? new ResultInfo<List<ContractInfo>>(-1, "未找到该合约", null)
                : new ResultInfo<List<ContractInfo>>(-1, "没有合约持仓限制配置");
            return empty;
        }
        catch (Exception err)
        {
            // Any exception from the build, load or search is logged, and the query is answered
            // from PRIVOTEC instead.
            LogHelper.Trade.LogError("[TqContractCenter] query failed, fallback to PRIVOTEC: " + err);
            ResultInfo<List<ContractInfo>> finalize = GetContractInfosFromPrivotec(arg);
            return finalize;
        }
    }

    public ResultInfo<List<ContractInfo>> GetContractInfosFromPrivotec(GetContractArg arg)
    {
        if (arg is null)
        {
            return new ResultInfo<List<ContractInfo>>(-1, "参数为空", null);
        }

        // This is the quote-derived list itself. Results built from it without filtering hand out
        // the same list instance rather than a copy.
        List<ContractInfo> contractInfos = QuerySupport.ContractInfosFromQuotes;
        // With an unknown exchange and no symbol the whole quote list is returned, filtered only
        // by product class.
        if (contractInfos.Count > 0 && arg.Exchange == Exchange_F.Unknown && string.IsNullOrWhiteSpace(arg.Symbol))
        {
            if (arg.ProductClass == ProductClass.Unknown)
            {
                return new ResultInfo<List<ContractInfo>>(0, "OK", contractInfos);
            }
            return new ResultInfo<List<ContractInfo>>(0, "OK", contractInfos.FindAll(x => x.ProductClass == arg.ProductClass));
        }

        if (!string.IsNullOrWhiteSpace(arg.Symbol))
        {
            // Only the first match is returned. The exchange is compared through DPToString and
            // only when one is given.
            ContractInfo? one = contractInfos.Find(x => x.Code == arg.Symbol
                && (arg.Exchange == Exchange_F.Unknown || x.Exchange == arg.Exchange.DPToString()));
            if (one is null)
            {
                return new ResultInfo<List<ContractInfo>>(-1, "未找到该合约", null);
            }
            return new ResultInfo<List<ContractInfo>>(0, "OK", new List<ContractInfo>() { one });
        }

        // Reached when the quote list is empty, or when an exchange is given without a symbol.
        // Either way the whole list comes back, with no exchange or product class filter applied.
        return new ResultInfo<List<ContractInfo>>(0, "OK", contractInfos);
    }
}
