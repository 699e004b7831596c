/*
 * Shared input shape for the bid-ask, trade, big-order, price-volume and funding requests. The six
 * sealed subclasses add no members and differ only by type. Description attributes carry
 * per-parameter guidance text.
 */
using System.ComponentModel;
using System.Text.Json;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

public abstract class QuoteMicrostructureCapabilityRequestBase
{
    [Description("品种名或合约代码关键词，优先使用；为空时使用当前工作区合约")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，仅在明确知道时传入")]
    public string? Market { get; set; }

    [Description("查询起始时间，可选；不填时默认当前交易时段")]
    public DateTime? StartTime { get; set; }

    [Description("查询结束时间，可选；不填时默认当前时间")]
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// The description says an explicit StartTime takes precedence, but nothing in this class
    /// enforces that.
    /// </summary>
    [Description("最近 N 分钟，可选；显式 startTime 优先")]
    public int? WindowMinutes { get; set; }

    [Description("是否返回明细，默认 false")]
    public bool IncludeDetails { get; set; }

    /// <summary>
    /// The default of 100 comes from the initializer. The maximum of 500 named in the description
    /// is not applied in this class.
    /// </summary>
    [Description("明细最大条数，默认 100，最大 500")]
    public int DetailLimit { get; set; } = 100;
}

public sealed class GetBidAskCapabilityRequest : QuoteMicrostructureCapabilityRequestBase;
public sealed class GetTradeHistoryCapabilityRequest : QuoteMicrostructureCapabilityRequestBase;
public sealed class GetBigOrdersCapabilityRequest : QuoteMicrostructureCapabilityRequestBase;
public sealed class GetPriceVolumeDistributionCapabilityRequest : QuoteMicrostructureCapabilityRequestBase;
public sealed class GetPriceVolumeStatisticsCapabilityRequest : QuoteMicrostructureCapabilityRequestBase;
public sealed class AnalyzeFundingCapabilityRequest : QuoteMicrostructureCapabilityRequestBase;
