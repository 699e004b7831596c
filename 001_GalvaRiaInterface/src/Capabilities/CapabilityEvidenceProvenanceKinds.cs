/*
 * String labels for where evidence came from. The values are lowercase snake_case, and Unknown is
 * the label for an origin that is not known.
 */
namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// Stable evidence-origin vocabularies. Locators and identifiers remain
/// capability/result-class specific.
/// </summary>
public static class CapabilityEvidenceProvenanceKinds
{
    /// <summary>
    /// The value "unknown" is the same as the Unknown value in the source-grade and coverage
    /// vocabularies.
    /// </summary>
    public const string Unknown = "unknown";
    public const string LicensedAggregator = "licensed_aggregator";
    public const string CanonicalSecurityResolver = "canonical_security_resolver";
    public const string OfficialDocument = "official_document";
    public const string DeterministicCalculation = "deterministic_calculation";
    public const string CoverageDeclaration = "coverage_declaration";
}
