using GalvaRia.Model;
using System;
using System.Collections.Generic;
namespace GalvaRia.Interface.Trade;

/// <summary>
/// Stores trade accounts and their group membership.
/// </summary>
public interface ITradeAccountService
{
    /// <summary>
    /// The operate value says which kind of change happened to the account.
    /// </summary>
    event Action<TradeAccount, MutliTradeAccountOperate> AccountChanged;

    /// <summary>
    /// The two strings carry the group IDs involved in the change.
    /// </summary>
    event Action<BrokerAccount, string, string> AccountGroupChanged;

    /// <summary>
    /// 获取交易账户的名称
    /// </summary>
    /// <param name="brokerAccount">交易账户</param>
    /// <returns>格式: 用户名-投资者账号</returns>
    string GetAccountName(BrokerAccount brokerAccount);

    /// <summary>
    /// 获取交易账户的全名
    /// </summary>
    /// <param name="brokerAccount">交易账户</param>
    /// <returns>格式: 用户名-经纪商-投资者账号</returns>
    string GetFullAccountName(BrokerAccount brokerAccount);

    /// <summary>
    /// 获取交易账户
    /// </summary>
    /// <param name="brokerAccount">交易账户</param>
    /// <returns>交易账户数据</returns>
    TradeAccount GetAccount(BrokerAccount brokerAccount);

    /// <summary>
    /// A null isChecked applies no checked filter; sortDefault set to true returns the default
    /// ordering.
    /// </summary>
    List<TradeAccount> GetAccounts(TradeGroup group, bool? isChecked = null, bool sortDefault = true);

    /// <summary>
    /// An empty groupID is the default. A null isChecked applies no checked filter.
    /// </summary>
    List<TradeAccount> GetAccounts(string groupID = "", bool? isChecked = null, bool sortDefault = true);

    /// <summary>
    /// 查询交易账户的登录状态
    /// </summary>
    /// <param name="brokerAccount">交易账户</param>
    /// <returns>true: 已登录, false: 未登录</returns>
    bool GetLoginStatus(BrokerAccount brokerAccount);

    /// <summary>
    /// 添加账户
    /// </summary>
    ResultInfo AddAccount(TradeAccount account);

    /// <summary>
    /// 批量 设置账户可用性
    /// </summary>
    /// <param name="accounts">账户的集合</param>
    /// <param name="isAvailable">可用性</param>
    ResultInfo SetAccountIsAvailable(List<BrokerAccount> accounts, bool isAvailable);

    /// <summary>
    /// 设置账户的委托单笔手数
    /// </summary>
    /// <param name="account">交易账户</param>
    /// <param name="orderShare">委托单笔手数</param>
    ResultInfo SetAccountUserOrderShare(BrokerAccount account, int orderShare);

    /// <summary>
    /// 设置账户的委托手数
    /// </summary>
    /// <param name="account">交易账户</param>
    /// <param name="orderMultiple">委托手数倍数</param>
    ResultInfo SetAccountUserOrderMultiple(BrokerAccount account, decimal orderMultiple);

    /// <summary>
    /// 设置账户的用户名
    /// </summary>
    /// <param name="account">交易账户</param>
    /// <param name="userName">用户名</param>
    /// <returns>true: 成功, false: 失败</returns>
    ResultInfo SetAccountUserName(BrokerAccount account, string userName);

    /// <summary>
    /// 设置交易账户绑定的API ID
    /// </summary>
    /// <param name="account">交易账号</param>
    /// <param name="apiID">API ID</param>
    ResultInfo SetAccountApi(BrokerAccount account, int apiID);

    /// <summary>
    /// 设置账户的CounterID
    /// </summary>
    /// <param name="account">交易账户</param>
    /// <param name="counterID">counter ID</param>
    /// <param name="apiID">api ID</param>
    /// <returns></returns>
    ResultInfo SetAccountCounter(BrokerAccount account, int counterID, int apiID);

    /// <summary>
    /// 设置账户的交易密码
    /// </summary>
    /// <param name="account">交易账户</param>
    /// <param name="password">登录密码</param>
    ResultInfo SetAccountPassword(BrokerAccount account, string password);

    /// <summary>
    /// 移除账户
    /// </summary>
    /// <param name="account">交易账户</param>
    /// <returns>成功</returns>
    ResultInfo Remove(TradeAccount account);

    /// <summary>
    /// Moves the account into the given group; the outcome comes back through ResultInfo, not an
    /// exception.
    /// </summary>
    ResultInfo SetAccountGroup(BrokerAccount account, string groupID);

    /// <summary>
    /// Moves the account to the top of its list; the bool shows whether it moved.
    /// </summary>
    bool UpTop(BrokerAccount account);

    /// <summary>
    /// Clears group membership for every account in this group.
    /// </summary>
    void RemoveAccountsGroup(string groupID);
}
