using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Equity;

/// <summary>
/// One of the ten evidence categories. The wire names follow the datasets schema of
/// equity_get_deep_research_evidence.
/// </summary>
public sealed record EquityResearchEvidenceDataset(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("sourceGrade")] string SourceGrade,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("records")] IReadOnlyList<EquityResearchEvidenceRecord> Records,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);

/// <summary>
/// Coverage of one category against its expected minimum number of observations.
/// </summary>
public sealed record EquityResearchEvidenceCoverage(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("periods")] IReadOnlyList<string> Periods,
    [property: JsonPropertyName("units")] IReadOnlyList<string> Units,
    [property: JsonPropertyName("sourceRefs")] IReadOnlyList<string> SourceRefs,
    [property: JsonPropertyName("expectedMinimum")] int ExpectedMinimum,
    [property: JsonPropertyName("returnedCount")] int ReturnedCount,
    [property: JsonPropertyName("gaps")] IReadOnlyList<string> Gaps);

public sealed record EquityResearchEvidenceItemFailure(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("retryable")] bool Retryable);

/// <summary>
/// One read of one source operation; Code is null for a successful attempt.
/// </summary>
public sealed record EquityResearchEvidenceSourceAttempt(
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("attempt")] int Attempt,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("retryable")] bool Retryable,
    [property: JsonPropertyName("code")] string? Code);
