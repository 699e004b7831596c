/*
 * Logs broker accounts in through a process-wide singleton, creating a new LoginTrader for each
 * call and keeping the resulting trade callers in a static dictionary keyed by account.
 * BeginLoginWithRetry attaches this service's handlers, disposes any caller already held for the
 * account, awaits the login, stores a caller if its condition is met, and detaches the handlers in
 * finally. The handlers re-raise the trader's events as this service's Inited and LoginSucceed.
 * GetTradeCaller reads the dictionary and DisposeTrader removes and disposes an entry.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace GalvaRia.TradeCenter;

/// <summary>
/// 交易账户登录服务（单例）。
/// 每次调用都会各自创建一个 <see cref="LoginTrader"/>。
/// </summary>
public sealed class TradeLoginService : ITradeLoginService
{
    /// <summary>
    /// The dictionary is static, so every caller in the process shares it, and lookups depend on
    /// how BrokerAccount defines equality.
    /// </summary>
    private static readonly ConcurrentDictionary<BrokerAccount, ITradeCaller> traders = new();
    private static readonly object syncRoot = new();
    private static TradeLoginService? instance;

    public static TradeLoginService Instance
    {
        get
        {
            // The outer check skips the lock once the instance exists, and the inner check stops
            // two threads that both saw null from creating two instances.
            if (instance == null)
            {
                lock (syncRoot)
                {
                    if (instance == null)
                        instance = new TradeLoginService();
                }
            }
            return instance!;
        }
    }

    private TradeLoginService() { }

    /// <summary>
    /// LoginTrader 初始化完成后触发（含 BrokerAccount）
    /// </summary>
    public event Action<ResultInfo<GalvaRia.Model.BrokerAccount>>? Inited;
    public event Action<GalvaRia.Model.BrokerAccount>? LoginSucceed;

    public async Task<ResultInfo> BeginLoginWithRetry(GalvaRia.Model.BrokerAccount account, bool checkAccess = true, bool isReTry = false)
    {
        if (account == null)
            return new ResultInfo(-1, "交易账户不能为空");

        var loginTrader = new LoginTrader();
        loginTrader.Inited += OnLoginTraderInited;
        loginTrader.LoginSucceed += OnLoginTraderSucceed;

        // 如果已有该账户的 trader，则先销毁旧的
        DisposeTrader(account);

        try
        {
            var result = await loginTrader
                .BeginLoginWithRetry(account, checkAccess, isReTry)
                .ConfigureAwait(false);

            if (result.IsError && result.Data != null)
            {
                // 将 Trader 存入字典
                traders[account] = result.Data;
            }

            // Only the error number and message are passed back, and the typed Data is dropped.
            return new ResultInfo(result.ErrorNo, result.ErrorMsg);
        }
        finally
        {
            // 登录结束后取消订阅
            loginTrader.Inited -= OnLoginTraderInited;
            loginTrader.LoginSucceed -= OnLoginTraderSucceed;
        }
    }

    public void DisposeTrader(GalvaRia.Model.BrokerAccount account)
    {
        if (account == null)
            return;

        // TryRemove is atomic, so only one concurrent caller gets the instance to dispose, and a
        // Dispose exception is logged instead of thrown.
        if (traders.TryRemove(account, out var tradeCaller))
        {
            try
            {
                tradeCaller?.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"[TradeLoginService] DisposeTrader failed: {ex}");
            }
        }
    }

    /// <summary>
    /// 获取已登录账户对应的交易客户端
    /// </summary>
    public ITradeCaller? GetTradeCaller(GalvaRia.Model.BrokerAccount account)
    {
        if (account == null) return null;
        traders.TryGetValue(account, out var caller);
        return caller;
    }

    private void OnLoginTraderInited(ResultInfo<ITradeCaller> res)
    {
        try
        {
            // A null Data gives a null account while the error number and message are kept.
            Inited?.Invoke(new ResultInfo<GalvaRia.Model.BrokerAccount>(
                res.ErrorNo, res.ErrorMsg,
                res.Data?.BrokerAccount));
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[TradeLoginService] Inited 分发异常: {ex}");
        }
    }

    private void OnLoginTraderSucceed(ITradeCaller tradeCaller)
    {
        var account = tradeCaller?.BrokerAccount;
        if (account != null)
            traders.TryRemove(account, out _);
        try
        {
            // Exceptions from subscribers are caught and logged, so they do not propagate back
            // into the LoginTrader that raised the event.
            LoginSucceed?.Invoke(account!);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError($"[TradeLoginService] LoginSucceed 分发异常: {ex}");
        }
    }
}
