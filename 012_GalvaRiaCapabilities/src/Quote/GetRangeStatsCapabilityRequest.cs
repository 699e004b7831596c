/*
 * Holds the inputs for a range-statistics query: an instrument keyword, or a code and market, plus
 * a bar period and bar count. Description attributes attach readable text for metadata consumers.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Quote
{
    public sealed class GetRangeStatsCapabilityRequest
    {
        [Description("品种名或合约代码关键词，优先使用；为空时使用当前工作区合约")]
        public string? Keyword { get; set; }

        [Description("合约代码，需配合 market 使用")]
        public string? Code { get; set; }

        [Description("市场代码，仅在明确知道时传入")]
        public string? Market { get; set; }

        /// <summary>
        /// These defaults apply only when a caller leaves the property unset. Nothing here checks
        /// Period's format or whether Count is zero or negative.
        /// </summary>
        [Description("K 线周期，如 1d/5m，默认 1d")]
        public string Period { get; set; } = "1d";

        [Description("K 线根数，默认 100")]
        public int Count { get; set; } = 100;
    }
}
