using System.Collections.Generic;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 五档行情查询使用的稳定证券上下文。
/// </summary>
/// <param name="ResolvedCode">规范证券代码。</param>
/// <param name="ResolvedMarket">规范市场代码。</param>
/// <param name="Name">证券显示名称。</param>
public sealed record QuoteSecurityContext(
    string ResolvedCode,
    string ResolvedMarket,
    string Name);

/// <summary>
/// 五档行情与交易历史共享的统一数据壳。
/// </summary>
/// <typeparam name="TSummary">摘要数据类型。</typeparam>
/// <typeparam name="TDetail">明细数据类型。</typeparam>
/// <param name="Security">证券上下文。</param>
/// <param name="AsOf">数据时间。</param>
/// <param name="Status">数据健康状态。</param>
/// <param name="Source">数据来源。</param>
/// <param name="Summary">已解释的摘要数据。</param>
/// <param name="Details">按接口期望排序的明细数据。</param>
/// <param name="MissingFields">缺失字段列表。</param>
/// <param name="Warnings">提示信息列表。</param>
public sealed record QuoteDataEnvelope<TSummary, TDetail>(
    QuoteSecurityContext Security,
    System.DateTimeOffset AsOf,
    string Status,
    string Source,
    TSummary Summary,
    IReadOnlyList<TDetail> Details,
    IReadOnlyList<string> MissingFields,
    IReadOnlyList<string> Warnings);

/// <summary>
/// 五档行情摘要数据。
/// </summary>
/// <param name="TotalBidVolume">买盘总量。</param>
/// <param name="TotalAskVolume">卖盘总量。</param>
/// <param name="BidAskImbalancePercent">买卖盘量差百分比，缺失时为 <c>null</c>。</param>
public sealed record QuoteBidAskSummary(
    double TotalBidVolume,
    double TotalAskVolume,
    double? BidAskImbalancePercent);

/// <summary>
/// 五档行情单档明细数据。
/// </summary>
/// <param name="Level">档位编号。</param>
/// <param name="IsAsk">是否属于卖盘。</param>
/// <param name="Price">价格，缺失时为 <c>null</c>。</param>
/// <param name="Volume">挂单量，缺失时为 <c>null</c>。</param>
public sealed record QuoteBidAskLevel(
    int Level,
    bool IsAsk,
    double? Price,
    double? Volume);

/// <summary>
/// 交易历史摘要数据。
/// </summary>
/// <param name="TradeCount">成交笔数。</param>
/// <param name="TotalVolume">总成交量。</param>
/// <param name="BuyVolume">买入成交量。</param>
/// <param name="SellVolume">卖出成交量。</param>
/// <param name="PositionIncrease">累计仓差方向值，缺失时为 <c>null</c>。</param>
public sealed record QuoteTradeHistorySummary(
    int TradeCount,
    double TotalVolume,
    double BuyVolume,
    double SellVolume,
    double? PositionIncrease);

/// <summary>
/// 交易历史逐笔明细数据。
/// </summary>
/// <param name="Time">成交时间。</param>
/// <param name="Price">成交价格，缺失时为 <c>null</c>。</param>
/// <param name="Volume">成交量。</param>
/// <param name="Direction">成交方向。</param>
/// <param name="PositionIncrease">当前成交对应的仓差方向值，缺失时为 <c>null</c>。</param>
public sealed record QuoteTradeHistoryDetail(
    System.DateTime Time,
    double? Price,
    double Volume,
    string Direction,
    double? PositionIncrease);
