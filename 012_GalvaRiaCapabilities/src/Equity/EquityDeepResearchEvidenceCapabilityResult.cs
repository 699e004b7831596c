/*
 * Holds the result of an equity deep-research evidence request as an immutable record whose
 * properties serialize under the camelCase JSON names set by their attributes, with datasets,
 * coverage, item failures, source attempts and warnings as read-only lists.
 */
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Equity;

/// <summary>
/// Nothing here checks the values, so Status, Source and RequestedFullYears are stored as given.
/// </summary>
public sealed record EquityDeepResearchEvidenceCapabilityResult(
    [property: JsonPropertyName("schemaVersion")] string SchemaVersion,
    [property: JsonPropertyName("security")] QuoteSecurityContext Security,
    [property: JsonPropertyName("canonicalSecurityId")] string CanonicalSecurityId,
    [property: JsonPropertyName("scopeId")] string ScopeId,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("requestedFullYears")] int RequestedFullYears,
    [property: JsonPropertyName("datasets")] IReadOnlyList<EquityResearchEvidenceDataset> Datasets,
    [property: JsonPropertyName("coverage")] IReadOnlyList<EquityResearchEvidenceCoverage> Coverage,
    [property: JsonPropertyName("itemFailures")] IReadOnlyList<EquityResearchEvidenceItemFailure> ItemFailures,
    [property: JsonPropertyName("attempts")] IReadOnlyList<EquityResearchEvidenceSourceAttempt> Attempts,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Set only through an object initializer, and left out of the JSON while null.
    /// </summary>
    [JsonPropertyName("sourceEvidenceId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceEvidenceId { get; init; }
}
