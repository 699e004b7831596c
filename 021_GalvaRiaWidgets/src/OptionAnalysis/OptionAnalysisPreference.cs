/*
 * Holds one page's option-analysis selections as a JSON object whose property names are fixed by
 * the attributes, so stored keys stay the same if the C# names change.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Widgets.OptionAnalysis;

/// <summary>
/// Persists the option-analysis selector state for one page.
/// </summary>
internal sealed class OptionAnalysisPreference
{
    [JsonPropertyName("marketCode")]
    public string MarketCode { get; set; } = string.Empty;

    [JsonPropertyName("futuresCode")]
    public string FuturesCode { get; set; } = string.Empty;

    [JsonPropertyName("linkCode")]
    public string LinkCode { get; set; } = string.Empty;

    /// <summary>
    /// Month, option type and moneyness default to "all", the same value the service uses as its
    /// all-selection value.
    /// </summary>
    [JsonPropertyName("month")]
    public string Month { get; set; } = "all";

    [JsonPropertyName("optionType")]
    public string OptionType { get; set; } = "all";

    [JsonPropertyName("moneyness")]
    public string Moneyness { get; set; } = "all";
}
