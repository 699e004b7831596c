namespace GalvaRia.Capabilities;

/// <summary>
/// Source value written to CapabilityContextMetadata when a capability read its data straight from
/// the origin port during the call.
/// </summary>
public static class CapabilityContextSource
{
    public const string OriginQuery = "origin_query";
}

/// <summary>
/// Freshness value for data observed during the call.
/// </summary>
public static class CapabilityContextFreshness
{
    public const string Fresh = "fresh";
}

/// <summary>
/// Status of a collection query result, as its output schema declares it.
/// </summary>
public static class CapabilityCollectionQueryResult
{
    public const string Complete = "complete";
    public const string Partial = "partial";
    public const string Unavailable = "unavailable";
}
