using System.ComponentModel;

namespace GalvaRia.Capabilities;

/// <summary>
/// 期权排名能力请求。
/// </summary>
public sealed class OptionRankCapabilityRequest
{
    /// <summary>
    /// 候选扫描上限。
    /// </summary>
    [Description("候选期权扫描上限；0 表示扫描行情中心返回的全部期权，正数表示最多扫描该数量")]
    public int MaxContracts { get; set; }

    /// <summary>
    /// 交易所或市场代码过滤条件。
    /// </summary>
    [Description("可选交易所或市场代码过滤，例如 SHFE、DCE、UCFX；不填表示全部市场")]
    public string? Exchange { get; set; }

    /// <summary>
    /// 到期剩余日排除上界。
    /// </summary>
    [Description("到期剩余天数严格小于此值；例如 5 表示只保留 0-4 天，默认 5")]
    public int MaxExpireDaysExclusive { get; set; } = 5;

    /// <summary>
    /// 每个排名返回条数上限。
    /// </summary>
    [Description("成交量榜和持仓量榜各返回前 N 条，默认 10，最大 50")]
    public int TopN { get; set; } = 10;

    /// <summary>
    /// 期权方向过滤条件。
    /// </summary>
    [Description("期权方向：all/call/put，也支持认购/认沽；默认 all")]
    public string OptionType { get; set; } = "all";

    /// <summary>
    /// 是否返回成交量排名。
    /// </summary>
    [Description("是否返回成交量前 N 榜，默认 true")]
    public bool IncludeVolumeRanking { get; set; } = true;

    /// <summary>
    /// 是否返回持仓量排名。
    /// </summary>
    [Description("是否返回持仓量前 N 榜，默认 true")]
    public bool IncludePositionRanking { get; set; } = true;
}
