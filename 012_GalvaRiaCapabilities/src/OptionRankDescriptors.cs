/*
 * Declares the option_rank capability descriptor: read-only, needing no confirmation, with its
 * output schema given as a JSON string.
 */
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities;

internal static class OptionRankDescriptors
{
    public static CapabilityDescriptor Rank { get; } = new(
        Id: "option_rank",
        DisplayName: "期权筛选排行",
        Category: "market",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "跨全市场期权合约按到期剩余天数严格小于指定值筛选，并同时返回成交量和持仓量 TopN；不需要当前聚焦标的。不要用它查询指定标的的 T 型期权链，指定标的期权链请使用 option_get_chain。",
        Examples: ["筛选到期日小于5天、成交量和持仓量前10的期权合约", "看一下所有临期期权的成交量排名"],
        OutputSchema: OutputSchema);

    /// <summary>
    /// Being a const, it is set before the Rank initializer above reads it. The schema names only
    /// the top-level fields.
    /// </summary>
    private const string OutputSchema = """{"type":"object","properties":{"asOfDate":{"type":"string"},"candidateCount":{"type":"integer"},"eligibleCount":{"type":"integer"},"volumeTop":{"type":"array"},"positionTop":{"type":"array"},"warnings":{"type":"array"}}}""";
}
