/*
 * Arguments for a member position ranking query. Keyword, or Code with Market, name the contract,
 * and TradeDate optionally fixes the day.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.Futures;

public sealed class GetFuturesMemberPositionRankingCapabilityRequest
{
    [Description("国内商品期货明确合约关键词，例如 cu2609 或 TA609；品种词可解析为当前主力合约")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，可选；明确知道市场时建议与 code 一起传入")]
    public string? Market { get; set; }

    [Description("可选交易日，格式 yyyy-MM-dd 或 yyyyMMdd；为空时向前查找最近有数据的交易日")]
    public string? TradeDate { get; set; }

    /// <summary>
    /// Range caps MaxRanks at 20, the same as the default, so the default already requests the
    /// maximum.
    /// </summary>
    [DefaultValue(20), Range(1, 20), Description("最多返回的排名数，默认 20，最大 20")]
    public int MaxRanks { get; set; } = 20;
}
