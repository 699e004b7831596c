/*
 * Shared request gate for the data centers: CheckRequest resolves the account's trader and decides
 * whether a broker query may start. It limits requests per key (the account's unique ID by
 * default) by server time, and holds back non-init requests until InitedAccounts marks the account
 * initialised.
 */
using System;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.TradeCenter;

public class BaseDataCenter
{
    protected string DataName { get; set; } = string.Empty;
    /// <summary>
    /// False between registration and the end of the account's init request, true after; subclasses
    /// set it in Register and UnRegister.
    /// </summary>
    public Dictionary<BrokerAccount, bool> InitedAccounts { get; private set; } = new();
    /// <summary>
    /// Last accepted start per request key; a new key starts at DateTime.MinValue, so its first
    /// request passes the time check.
    /// </summary>
    protected Dictionary<string, DateTime> _requestDict = new();

    protected bool CheckRequest(BrokerAccount account, string source, bool init,out TradeCaller tradeCaller,string requestKey="")
    {
        tradeCaller = null;
        if (account==null)
        {
            return false;
        }
        tradeCaller = TradeCallerManager.Instance.Get(account) as TradeCaller;
        if (tradeCaller == null)
        {
            LogHelper.Trade.LogWarn($"Request {DataName} trader is null {account} {source}");
            return false;
        }
        if (string.IsNullOrEmpty(requestKey))
        {
            requestKey = account.GetUniqueAccountID();
        }
        if (!_requestDict.TryGetValue(requestKey, out var datetime))
        {
            _requestDict.Add(requestKey, DateTime.MinValue);
            datetime = DateTime.MinValue;
        }
        // With a stamp at t, a call at t+5 ms is skipped and one at t+12 ms passes; skipped calls
        // do not move the stamp.
        if ((DateTimeService.ServerTime - datetime).TotalMilliseconds < 10) // 开始请求时的，只允许一个请求，10毫秒以内的不允许
        {
            LogHelper.Trade.LogInfo($"skip Request {DataName} {account} {source}");
            return false;
        }
        if (!init && !InitedAccounts[account]) // 启动未完成时，跳过其他操作引起的请求
        {
            LogHelper.Trade.LogInfo($"skip Request {DataName} account {account} do not init {source}");
            return false;
        }
        _requestDict[requestKey] = DateTimeService.ServerTime;
        return true;
    }
}
