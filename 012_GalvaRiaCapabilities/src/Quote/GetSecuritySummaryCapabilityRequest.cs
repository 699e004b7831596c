/*
 * Minimal lookup input that names a security either by keyword or by code plus market, with all
 * three fields as optional nullable strings.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetSecuritySummaryCapabilityRequest
{
    [Description("品种名或合约代码关键词；外部 AI 调用必须显式提供目标，内部调用为空时可使用当前工作区合约")]
    public string? Keyword { get; set; }

    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，仅在明确知道时传入")]
    public string? Market { get; set; }
}
