/*
 * Carries request settings with defaults: universe main, period 1d, Count 20, TopN 10 and at most
 * 80 contracts.
 */
namespace GalvaRia.Capabilities.Market;

public sealed class MarketExplainMoversCapabilityRequest
{
    public string Universe { get; set; } = "main";
    public string Period { get; set; } = "1d";
    public int Count { get; set; } = 20;
    public int TopN { get; set; } = 10;
    public int MaxContracts { get; set; } = 80;
}
