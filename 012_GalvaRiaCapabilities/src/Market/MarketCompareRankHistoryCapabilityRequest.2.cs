/*
 * Carries request settings as mutable properties with defaults; KeywordsCsv is marked Required,
 * and its empty default fails that check whenever the request is validated.
 */
namespace GalvaRia.Capabilities.Market;

public sealed class MarketCompareRankHistoryCapabilityRequest
{
    [System.ComponentModel.DataAnnotations.Required]
    public string KeywordsCsv { get; set; } = string.Empty;
    public string Metric { get; set; } = "changePercent";
    public string Universe { get; set; } = "main";
    public string Period { get; set; } = "1d";
    public int Days { get; set; } = 10;
    public int MaxContracts { get; set; } = 120;
}
