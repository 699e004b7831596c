using GalvaRia.Model;
using System;
using System.Collections.Generic;
namespace GalvaRia.Interface.Trade;

/// <summary>
/// Owns the trade callers, one for each logged-in account, and tracks which account is current.
/// </summary>
public interface ITradeCallerManager
{
    /// <summary>
    /// Null when no account is selected.
    /// </summary>
    BrokerAccount? CurrentAccount { get; }

    List<BrokerAccount> GetAccounts();

    bool Exists(BrokerAccount account);

    /// <summary>
    /// Null when no caller is registered for this account.
    /// </summary>
    CounterType? GetCounterType(BrokerAccount account);

    /// <summary>
    /// Passing null clears the current account. Set isRefreshData to true to refresh data after
    /// switching.
    /// </summary>
    void SetCurrentAccount(BrokerAccount? account, bool isRefreshData = false);

    /// <summary>
    /// Null until a current caller is set.
    /// </summary>
    ITradeCaller? CurrentCaller { get; }

    /// <summary>
    /// The argument can be null when the current account is cleared.
    /// </summary>
    event Action<BrokerAccount?> CurrentAccountChanged;

    /// <summary>
    /// The bool is the new login state.
    /// </summary>
    event Action<BrokerAccount, bool> AccountLoginChanged;

    /// <summary>
    ///  用户登录的时候触发
    ///  所有的消息通知都来自 ITradeCaller
    ///  经纪商 的连接和断开 事件
    ///  用户登录成功
    /// </summary>
    event Action<BrokerAccount, string> OnConnected;
    /// <summary>
    /// Raised when a broker connection drops.
    /// </summary>
    event Action<BrokerAccount, string> OnDisConnected;

    /// <summary>
    /// Passing null clears the current caller.
    /// </summary>
    void SetCurrentCaller(ITradeCaller? tradeCaller, bool isRefreshData = false);

    /// <summary>
    /// Lets outside code re-raise the OnConnected event for an account.
    /// </summary>
    void SendOnConnected(BrokerAccount account, string message);

    /// <summary>
    /// Lets outside code re-raise the OnDisConnected event for an account.
    /// </summary>
    void SendOnDisConnected(BrokerAccount account, string message);

    /// <summary>
    /// 获取IsValid == true 的trade 数量
    /// </summary>
    /// <returns></returns>
    int GetTradeCallersCount();

    /// <summary>
    /// 获取登录账户的服务器信息
    /// </summary>
    Counter? GetCurrentCounter();

    /// <summary>
    /// 获取所有 EmTradeCaller
    /// </summary>
    /// <returns></returns>
    List<ITradeCaller> GetTradeCallers();

    /// <summary>
    /// 获取指定的 EmTradeCaller
    /// </summary>
    ITradeCaller? Get(BrokerAccount account);

    /// <summary>
    /// A duplicate or rejected caller is reported through ResultInfo.
    /// </summary>
    ResultInfo AddTradeCaller(ITradeCaller trade);

    /// <summary>
    /// Logs out every registered caller.
    /// </summary>
    void LogoutAll();

    /// <summary>
    /// 登出
    /// </summary>
    bool Logout(BrokerAccount account, bool disposeImmediately = false);
}
