/*
 * Identifies one instrument for a summary lookup through a keyword, code and market, all nullable
 * strings described for metadata readers.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Quote
{
    public sealed class GetSecuritySummaryCapabilityRequest
    {
        [Description("品种名或合约代码关键词，优先使用；为空时使用当前工作区合约")]
        public string? Keyword { get; set; }

        [Description("合约代码，需配合 market 使用")]
        public string? Code { get; set; }

        [Description("市场代码，仅在明确知道时传入")]
        public string? Market { get; set; }
    }
}
