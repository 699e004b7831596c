/*
 * Routes trading requests to the current trade adapter, and returns an error result instead of
 * calling it when no adapter is set or the caller is stopped. Adapter calls run on the thread pool
 * through Task.Run. The generic helpers read the adapter field once and wrap each call with
 * RunWithCapture or RunWithCaptureArg, tagged with a BusinessType. Option and certificate
 * operations instead check whether the adapter implements IOptTradeAdapter or ICertTradeAdapter. A
 * multi-order registers its parent order before sending, and links the new order ID to it
 * afterwards.
 */
using GalvaRia.Interface.Client;
using GalvaRia.Interface.Consumers;
using GalvaRia.Interface.Trading;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.UserLog;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.TradeAdapter;
using System.Text.Json;

namespace GalvaRia.TradeCenter;

/// <summary>
/// 交易中心
/// </summary>

public partial class TradeCaller : ITradeCaller, ITradeAccountMetadataProvider, IDisposable
{
    public async Task<ResultInfo<string>> SendMultiOrder(MultiSendOrderArg multiSendOrderArg)
    {
        // A null argument or a null inner SendOrderArg returns -1 before any adapter or
        // parent-order work happens.
        if (multiSendOrderArg?.SendOrderArg == null) return new ResultInfo<string>(ErrorNo: -1, ErrorMsg: "报单参数为空");
        // Without a parent order this is an ordinary single order with no bookkeeping.
        if (multiSendOrderArg.ParentOrder == null) return await SendOrder(multiSendOrderArg.SendOrderArg).ConfigureAwait(false);

        // The parent-order service is optional: when it is null the order is still sent, but
        // nothing is recorded.
        var orderParentService = OrderParentService;
        if (orderParentService != null) await orderParentService.AddParentOrder(multiSendOrderArg.ParentOrder).ConfigureAwait(false);
        // The parent ID is stamped onto the child argument before sending, so the order is tied to
        // its parent.
        multiSendOrderArg.SendOrderArg.ParentOrderID = multiSendOrderArg.ParentOrder.ParentOrderID;
        var orderRes = await SendOrder(multiSendOrderArg.SendOrderArg).ConfigureAwait(false);
        // Only a successful send is linked to the parent; orderRes.Data holds the order ID string
        // returned by SendOrder.
        if (orderRes.ErrorNo == 0 && orderParentService != null) await orderParentService.AddOrder(multiSendOrderArg.ParentOrder.ParentOrderID, BrokerAccount, orderRes.Data).ConfigureAwait(false);
        return orderRes;
    }

    public Task<ResultInfo> BrokerToBankTransfer(BankBrokerTransferArg brokerBankTransferArg) => RunAdapterWithArgAsync(BusinessType.BrokerToBankTransfer, (adapter, transferArg) => adapter.BrokerToBankTransfer(transferArg), brokerBankTransferArg, () => ResultInfo.Error("不支持银期转账"));

    public Task<ResultInfo> BankToBrokerTransfer(BankBrokerTransferArg bankBrokerTransferArg) => RunAdapterWithArgAsync(BusinessType.BankToBrokerTransfer, (adapter, transferArg) => adapter.BankToBrokerTransfer(transferArg), bankBrokerTransferArg, () => ResultInfo.Error("不支持银期转账"));

    public async Task<ResultInfo> ResetCertPin(string? newPin)
    {
        if (tradeAdapter == null) return new ResultInfo(-1, "账号已退出");
        // Certificate PIN reset works only for adapters that also implement ICertTradeAdapter.
        if (tradeAdapter is not ICertTradeAdapter certAdapter) return new ResultInfo(-1, "不支持国密证书重置PIN码");
        return await Task.Run(() => certAdapter.ResetCertPin(newPin)).ConfigureAwait(false);
    }

    private async Task<TOut> RunAdapterWithArgAsync<TArg, TOut>(BusinessType businessType, Func<ITradeAdapter, TArg, TOut> operation, TArg arg, Func<TOut> notSupported)
    {
        // The field is copied to a local, so the null check and the later call use the same
        // adapter even if the field changes meanwhile.
        var adapter = tradeAdapter;
        // The fallback is built synchronously, and no thread-pool work is queued.
        if (adapter == null || isStopped) return notSupported();
        return await Task.Run(() => RunWithCaptureArg(businessType, callArg => operation(adapter, callArg), arg)).ConfigureAwait(false);
    }

    private async Task<TOut> RunAdapterAsync<TOut>(BusinessType businessType, Func<ITradeAdapter, TOut> operation, Func<TOut> notSupported)
    {
        var adapter = tradeAdapter;
        if (adapter == null || isStopped) return notSupported();
        return await Task.Run(() => RunWithCapture(businessType, () => operation(adapter))).ConfigureAwait(false);
    }

    public async Task<ResultInfo> QuerySymbolInfo(SymbolInfo symbolInfo)
    {
        if (tradeAdapter == null || isStopped) return new ResultInfo(-1, "账号已退出");
        // Option queries need an adapter that implements IOptTradeAdapter.
        if (tradeAdapter is not IOptTradeAdapter optAdapter) return new ResultInfo(-1, "暂不支持期权交易");
        return await Task.Run(() => optAdapter.QuerySymbolInfo(symbolInfo)).ConfigureAwait(false);
    }

    /// <summary>
    /// 发委托
    /// </summary>
    public async Task<ResultInfo<string>> SendOrder(SendOrderArg sendOrderArg)
    {
        // SendOrder3 performs the actual send. The log entry covers both cases: the "not
        // connected" fallback and an error returned by the adapter.
        var orderRes = await RunAdapterWithArgAsync<SendOrderArg, ResultInfo<string>>(BusinessType.NewOrder, SendOrder3, sendOrderArg, () => new ResultInfo<string>(ErrorNo: -1, ErrorMsg: "账号未连接交易服务")).ConfigureAwait(false);
        if (orderRes.IsError) UserTradeLogService?.Publish($"委托失败 原因：{orderRes.ErrorMsg}", BrokerAccount);
        return orderRes;
    }

    public async Task<ResultInfo<string>> SendExecOrder(SendExecOrderArg sendExecOrderArg)
    {
        // Error results carry null data despite the non-nullable string type.
        if (tradeAdapter == null || isStopped) return new ResultInfo<string>(-1, "账号已退出", null!);
        if (tradeAdapter is not IOptTradeAdapter optAdapter) return new ResultInfo<string>(-1, "暂不支持期权交易", null!);
        return await Task.Run(() => optAdapter.SendExecOrder(sendExecOrderArg)).ConfigureAwait(false);
    }

    public Task<ResultInfo> SetCustomizedRate(SetCustomizedRateArg customizedRateArg) => RunAdapterWithArgAsync(BusinessType.SetCustomizedRate, (adapter, rateArg) => adapter.SetCustomizedRate(rateArg), customizedRateArg, () => new ResultInfo(ErrorNo: -1, ErrorMsg: "账号未连接交易服务"));

}
