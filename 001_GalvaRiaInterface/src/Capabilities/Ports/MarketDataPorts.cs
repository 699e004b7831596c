using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.Capabilities.Ports
{
    /// <summary>
    /// 期权收益曲线上的单个点。
    /// </summary>
    public sealed record OptionPayoffPoint(
        double UnderlyingPrice,
        double Profit);

    /// <summary>
    /// 期权收益摘要，包含合约信息、盈亏平衡价和收益曲线点。
    /// </summary>
    public sealed record OptionPayoffSummary(
        string OptionCode,
        string OptionMarket,
        string TargetCode,
        string TargetMarket,
        string OptionType,
        bool IsBuy,
        double Strike,
        double OptionPrice,
        double Royalty,
        double StepProfit,
        double? BreakEvenPrice,
        IReadOnlyList<OptionPayoffPoint> Points);

    /// <summary>
    /// 关联新闻展示摘要，不暴露 ViewModel 服务实现。
    /// </summary>
    public sealed record RelatedNewsItemSnapshot(
        string Id,
        string Title,
        string Url,
        string Source,
        DateTime PublishTime);

    /// <summary>
    /// 关联新闻分页摘要，不暴露 ViewModel 服务实现。
    /// </summary>
    public sealed record RelatedNewsSummary(
        int ItemCount,
        bool CanLoadMore,
        int Page,
        int PageSize);

    /// <summary>
    /// 行情详情端口只返回诊断摘要，不暴露 UI、数据库或运行时实现。
    /// </summary>
    public sealed record QuoteDataQueryOptions(
        DateTime? StartTime = null,
        DateTime? EndTime = null,
        int? WindowMinutes = null,
        bool IncludeDetails = false,
        int DetailLimit = 100);
}
