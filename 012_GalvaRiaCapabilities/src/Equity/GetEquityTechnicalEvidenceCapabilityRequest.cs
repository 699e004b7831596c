/*
 * Holds the inputs for a technical-evidence request on one equity, with Description attributes
 * telling callers what each field expects.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Equity;

public sealed class GetEquityTechnicalEvidenceCapabilityRequest
{
    [Description("外部 AI 调用必须提供单只 A 股公司名称或证券关键词")]
    public string Keyword { get; set; }

    [Description("证券代码，需配合 market 使用")]
    public string? Code { get; set; }

    [Description("市场代码，需与 code 一起传入")]
    public string? Market { get; set; }

    [DefaultValue("forward")]
    [Description("价格复权口径：forward 或 raw；成交量始终保持 raw")]
    public string Adjustment { get; set; } = "forward";

    [Description("行情观察截止时点；必须是带时区的 RFC3339 时间，省略时使用当前时点")]
    public string? AsOf { get; set; }
}
