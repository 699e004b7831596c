namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Stable evidence-grade vocabularies. Extension grades may add stronger
/// values without changing these ordinal labels.
/// </summary>
public static class CapabilityEvidenceSourceGrades
{
    /// <summary>
    /// Declaration order runs from Unknown up to Authoritative. The strings carry no rank, so any
    /// comparison needs an explicit ordering in the consumer.
    /// </summary>
    public const string Unknown = "unknown";
    public const string UserConfirmed = "user_confirmed";
    public const string ProviderDeclared = "provider_declared";
    public const string Discovery = "discovery";
    public const string Aggregated = "aggregated";
    /// <summary>
    /// Dataset/option/derived-response grade.
    /// </summary>
    public const string Derived = "derived";
    /// <summary>
    /// Official practical price/capital/fundamental grade.
    /// </summary>
    public const string Primary = "primary";
    /// <summary>
    /// Most authoritative documented grade.
    /// </summary>
    public const string Authoritative = "authoritative";
}
