/*
 * Carries request settings in which the target may be named by nullable Keyword, Code or Market,
 * plus universe, period and size limits with defaults.
 */
namespace GalvaRia.Capabilities.Market;

public sealed class MarketFindSimilarPatternsCapabilityRequest
{
    public string? Keyword { get; set; }
    public string? Code { get; set; }
    public string? Market { get; set; }
    public string Universe { get; set; } = "main";
    public string Period { get; set; } = "1d";
    public int Count { get; set; } = 20;
    public int TopN { get; set; } = 10;
    public int MaxContracts { get; set; } = 120;
}
