/*
 * Holds the security lookup, strategy name, comma-separated parameters, bar period and bar count
 * for a paper run, with moving-average defaults.
 */
namespace GalvaRia.Capabilities.Strategy;

public sealed class StrategyPaperRunCapabilityRequest
{
    public string? Keyword { get; set; }
    public string? Code { get; set; }
    public string? Market { get; set; }
    public string Strategy { get; set; } = "ma_cross";
    public string Parameters { get; set; } = "5,20";
    public string Period { get; set; } = "1d";
    public int Count { get; set; } = 120;
}
