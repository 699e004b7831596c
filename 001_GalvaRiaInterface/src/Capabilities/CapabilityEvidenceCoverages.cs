namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Stable evidence-coverage vocabularies. An empty rejection reason list is
/// valid only when coverage has a successful terminal outcome.
/// </summary>
public static class CapabilityEvidenceCoverages
{
    /// <summary>
    /// Unknown is the neutral value. No_match and unsupported_scope describe outcomes where no
    /// evidence was found or the scope is not served.
    /// </summary>
    public const string Unknown = "unknown";
    public const string Complete = "complete";
    public const string Partial = "partial";
    public const string NoMatch = "no_match";
    public const string UnsupportedScope = "unsupported_scope";
}
