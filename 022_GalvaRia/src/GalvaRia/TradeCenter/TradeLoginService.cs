/*
 * Starts trade logins through a fresh LoginTrader for each attempt and relays its init and success
 * notices as this service's own events. It also keeps the ITradeCaller from any failed attempt
 * that still produced one, in a static dictionary keyed by BrokerAccount. A new login for the same
 * account first disposes the kept caller. GetTradeCaller looks a kept caller up, DisposeTrader
 * disposes it, and a success notice drops the entry without disposing it.
 */
using System.Collections.Concurrent;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;

namespace GalvaRia.TradeCenter;

/// <summary>
/// 统一的交易登录服务实现。
/// <para>
/// 本服务提供终端登录，以及登录中会话的查询和清理能力。它封装
/// <see cref="LoginTrader"/> 的重试登录，对外暴露统一的
/// <see cref="BeginLoginWithRetry(BrokerAccount, bool, bool)"/> 入口，并管理登录过程中
/// 构建的 <see cref="ITradeCaller"/>。
/// </para>
/// </summary>
public sealed class TradeLoginService : ITradeLoginService
{
    private static TradeLoginService? _instance;

    public static TradeLoginService Instance
    {
        get
        {
            if (_instance is null)
            {
                lock (_instanceLock)
                {
                    _instance ??= new TradeLoginService();
                }
            }

            return _instance;
        }
    }

    private TradeLoginService()
    {
    }

    // ==================== 静态状态 ====================
    // 交易登录中的TradeCaller会话
    private static readonly ConcurrentDictionary<BrokerAccount, ITradeCaller> _loggingInCallers = new();
    // 静态实例锁对象
    private static readonly object _instanceLock = new();

    // ==================== 事件 ====================
    public event System.Action<ResultInfo<BrokerAccount>>? Inited;
    public event System.Action<BrokerAccount>? LoginSucceed;

    // ==================== 公开方法 ====================

    public async Task<ResultInfo> BeginLoginWithRetry(BrokerAccount account, bool checkAccess = true, bool isReTry = false)
    {
        if (account is null)
        {
            return new ResultInfo(-1, "交易账户不能为空");
        }

        // 每次发起登录都新建 LoginTrader 与回调挂接；
        // 方法返回前统一移除挂接，重复发起登录不会复用旧 LoginTrader。
        var loginTrader = new LoginTrader();
        loginTrader.Inited += OnLoginTraderInited;
        loginTrader.LoginSucceed += OnLoginTraderSucceed;
        // Disposes any caller kept from an earlier attempt for this account before the new attempt
        // starts.
        DisposeTrader(account);

        try
        {
            var info = await loginTrader.BeginLoginWithRetry(account, checkAccess, isReTry).ConfigureAwait(false);

            // Only a failed attempt that still returned a caller is kept; a successful one stores
            // nothing here.
            if (info.IsError && info.Data is not null)
            {
                _loggingInCallers[account] = info.Data;
            }

            return new ResultInfo(info.ErrorNo, info.ErrorMsg);
        }
        finally
        {
            // Handlers are detached in finally, so notices this LoginTrader raises after the
            // method returns are not relayed.
            loginTrader.Inited -= OnLoginTraderInited;
            loginTrader.LoginSucceed -= OnLoginTraderSucceed;
        }
    }

    public void DisposeTrader(BrokerAccount account)
    {
        if (account is null)
        {
            return;
        }

        // Removing before disposing means a racing second call finds nothing, so a caller is
        // disposed at most once here.
        if (_loggingInCallers.TryRemove(account, out var caller))
        {
            try
            {
                caller?.Dispose();
            }
            catch (System.Exception ex)
            {
                LogHelper.Trade.LogError($"[TradeLoginService] DisposeTrader failed: {ex}");
            }
        }
    }

    public ITradeCaller? GetTradeCaller(BrokerAccount account)
    {
        if (account is null)
        {
            return null;
        }

        _loggingInCallers.TryGetValue(account, out var caller);
        return caller;
    }

    private void OnLoginTraderInited(ResultInfo<ITradeCaller> info)
    {
        try
        {
            // Reduces the caller to its BrokerAccount; subscriber exceptions are logged and not
            // passed back to LoginTrader.
            Inited?.Invoke(new ResultInfo<BrokerAccount>(info.ErrorNo, info.ErrorMsg, info.Data?.BrokerAccount));
        }
        catch (System.Exception ex)
        {
            LogHelper.Trade.LogError($"[TradeLoginService] Inited 分发异常: {ex}");
        }
    }

    private void OnLoginTraderSucceed(ITradeCaller caller)
    {
        var account = caller?.BrokerAccount;
        if (account is not null)
        {
            // Drops the kept caller without disposing it.
            _loggingInCallers.TryRemove(account, out _);
        }

        try
        {
            LoginSucceed?.Invoke(account!);
        }
        catch (System.Exception ex)
        {
            LogHelper.Trade.LogError($"[TradeLoginService] LoginSucceed 分发异常: {ex}");
        }
    }
}
