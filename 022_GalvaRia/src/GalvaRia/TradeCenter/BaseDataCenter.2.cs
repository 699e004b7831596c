/*
 * Gates data requests per account. CheckRequest resolves the account's trade caller and rejects
 * the request if there is no account or no caller. It also rejects a request for the same key made
 * within 10 ms of the last accepted one, and a non-init request for an account that InitedAccounts
 * marks as not yet initialized. Last accepted request times are kept per key in _requestDict.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Trade;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.TradeCenter;

public class BaseDataCenter
{
    protected Dictionary<string, DateTime> _requestDict = new();

    protected string DataName { get; set; } = string.Empty;

    public Dictionary<BrokerAccount, bool> InitedAccounts { get; private set; } =
        new();

    protected bool CheckRequest(BrokerAccount? account, string source, bool init, out TradeCaller? tradeCaller,
        string requestKey = "")
    {
        tradeCaller = null;
        if (account == null)
            return false;

        // tradeCaller is assigned before the later checks, so it can be non-null even when the
        // method returns false.
        tradeCaller = TradeCallerManager.Instance.Get(account) as TradeCaller;
        if (tradeCaller == null)
        {
            LogHelper.Trade.LogWarn($"Request {DataName} trader is null {account} {source}");
            return false;
        }

        if (string.IsNullOrEmpty(requestKey))
            requestKey = account.GetUniqueAccountID();
        // On a key's first request, DateTime.MinValue is stored, so the throttle check below
        // always passes.
        if (!_requestDict.TryGetValue(requestKey, out var time))
        {
            _requestDict.Add(requestKey, DateTime.MinValue);
            time = DateTime.MinValue;
        }

        // For example, a call 5 ms after the last accepted one for the same key is skipped, while
        // one 10 ms or more later goes on.
        if ((DateTimeService.ServerTime - time).TotalMilliseconds < 10)
        {
            LogHelper.Trade.LogInfo($"skip Request {DataName} {account} {source}");
            return false;
        }

        if (!init && !InitedAccounts[account])
        {
            LogHelper.Trade.LogInfo($"skip Request {DataName} account {account} do not init {source}");
            return false;
        }

        // The time is stored only on acceptance, so skipped calls do not push the 10 ms window
        // forward.
        _requestDict[requestKey] = DateTimeService.ServerTime;
        return true;
    }
}
