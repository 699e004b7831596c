namespace GalvaRia.Capabilities.Market;

/// <summary>
/// State kinds that market capabilities write to CapabilityContextMetadata and scope ids.
/// </summary>
internal static class MarketCapabilityContextStateKinds
{
    public const string Ranking = "market.ranking";
}
