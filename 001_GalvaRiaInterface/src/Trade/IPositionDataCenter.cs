using GalvaRia.Model;
using GalvaRia.Model.Quote;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// Caches positions and position details per account and pushes updates through events; it owns
/// resources, so dispose it.
/// </summary>
public interface IPositionDataCenter : IDisposable
{

    /// <summary>
    /// 持仓数据发生变化
    /// BrokerAccount - 数据变化的账户
    /// PositionInfo List - 最新的持仓数据
    /// </summary>
    event Action<BrokerAccount, List<PositionInfo>> PositionUpdatedNotify;

    /// <summary>
    /// 盈亏通知
    /// </summary>
    event Action<string, List<PositionInfo>> PositionProfitUpdated;

    /// <summary>
    /// 持仓明细发生变化
    /// BrokerAccount - 数据变化的账户
    /// List<PositionDetail> - 最新的持仓明细
    /// </summary>
    event Action<BrokerAccount, List<PositionDetail>> PositionDetailUpdatedNotify;

    /// <summary>
    /// 持仓美元希腊更新
    /// </summary>
    event Action<List<PositionInfo>> PositionDollarGreekUpdated;

    /// <summary>
    /// 交易通道注册，注册结束以后自动触发持仓数据检索
    /// </summary>
    /// <param name="trader">交易通道</param>
    Task Register(ITradeCaller trader);

    /// <summary>
    /// 交易通道注销
    /// </summary>
    /// <param name="trader">交易通道</param>
    void UnRegister(ITradeCaller trader);

    /// <summary>
    /// 获取持仓明细
    /// </summary>
    /// <param name="accounts">账户</param>
    List<PositionDetail> GetPositionDetail(List<BrokerAccount> accounts);

    /// <summary>
    /// 获取持仓
    /// </summary>
    /// <param name="accounts">账户</param>
    List<PositionInfo> Get(List<BrokerAccount> accounts);

    /// <summary>
    /// 获取持仓（指定账户下）
    /// </summary>
    /// <param name="account">账户</param>
    Task<List<PositionInfo>> GetAndRequest(BrokerAccount? account = null);

    /// <summary>
    /// 获取持仓（指定账户下）
    /// </summary>
    /// <param name="account">账户</param>
    List<PositionInfo> Get(BrokerAccount? account = null);

    /// <summary>
    /// 获取持仓明细（指定账户下）
    /// </summary>
    /// <param name="account">账户</param>
    List<PositionDetail> GetPositionDetail(BrokerAccount? account = null);

    /// <summary>
    /// 请求检索
    /// </summary>
    /// <param name="account"></param>
    /// <param name="source">请求源</param>
    Task Request(BrokerAccount account, string source);

    /// <summary>
    /// 请求检索
    /// </summary>
    /// <param name="account"></param>
    /// <param name="source">请求源</param>
    /// <param name="requestArbitrage">是否请求组合持仓数据</param>
    Task Request(BrokerAccount account, string source, bool requestArbitrage);

    /// <summary>
    /// 请求检索
    /// </summary>
    /// <param name="account"></param>
    /// <param name="source">请求源</param>
    /// <param name="requestAsset">是否请求静态仓位</param>
    /// <param name="requestArbitrage">是否请求组合持仓数据</param>
    /// <param name="init">是否初始化</param>
    Task<ResultInfo<List<PositionInfo>>> Request(BrokerAccount account, string source, bool requestAsset, bool requestArbitrage, bool init = false);

    /// <summary>
    /// 更新持仓明细（持仓手数，开仓价格，开仓时间（【用】持仓成交记录算出来的）
    /// </summary>
    /// <param name="account">账户</param>
    Task UpdatePositionDetails(BrokerAccount account);

    /// <summary>
    /// The ref list is passed in so details whose profit changed from this quote can be collected
    /// for one batch notification.
    /// </summary>
    void UpdateDetailProfitByQuote(string symbol, QuoteInfo quote, VarietyInfo varietyInfo,
         ref List<PositionDetail> updatePositions);

    /// <summary>
    /// The bool result shows whether this detail's profit was updated from the quote.
    /// </summary>
    bool UpdateProfitDetailByQuote(PositionDetail position, QuoteInfo quote, VarietyInfo variety, BrokerAccount account);

}
