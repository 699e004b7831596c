/*
 * Holds the inputs for comparing several contracts named in a comma-separated list, using one bar
 * period and one bar count.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.Quote;

public sealed class CompareSecuritiesCapabilityRequest
{
    /// <summary>逗号分隔的品种名或合约代码（如 "螺纹钢,沪深300" 或 "rb2510,rb2601,SR2105"）</summary>
    [Required]
    [Description("逗号分隔的品种名或合约代码，最多 4 个")]
    public string? KeywordsCsv { get; set; }

    /// <summary>
    /// Second list field; per its description it is used only when KeywordsCsv is empty.
    /// </summary>
    [Description("逗号分隔的品种名或合约代码，keywordsCsv 为空时使用")]
    public string? Keywords { get; set; }

    [Description("K 线周期，如 1d/5m，默认 1d")]
    public string Period { get; set; } = "1d";

    /// <summary>
    /// Count is per contract, so three contracts at the default each cover 100 bars.
    /// </summary>
    [Description("每个合约统计的 K 线根数，默认 100")]
    public int Count { get; set; } = 100;
}
