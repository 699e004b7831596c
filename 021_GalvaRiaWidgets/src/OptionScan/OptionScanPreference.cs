/*
 * Holds one scope's saved option-scan choices as a JSON-mapped record. The four code fields start
 * empty, while trade direction and option type start as "buy" and "call".
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Widgets.OptionScan
{
    internal sealed class OptionScanPreference
    {
        [JsonPropertyName("marketCode")]
        public string MarketCode { get; set; } = string.Empty;

        [JsonPropertyName("futuresCode")]
        public string FuturesCode { get; set; } = string.Empty;

        [JsonPropertyName("linkCode")]
        public string LinkCode { get; set; } = string.Empty;

        [JsonPropertyName("month")]
        public string Month { get; set; } = string.Empty;

        [JsonPropertyName("tradeDirection")]
        public string TradeDirection { get; set; } = "buy";

        [JsonPropertyName("optionType")]
        public string OptionType { get; set; } = "call";
    }
}
