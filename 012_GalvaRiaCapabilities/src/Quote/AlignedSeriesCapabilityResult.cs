namespace GalvaRia.Capabilities.Quote;

using System.Collections.Generic;

// ---- public sealed records ---------------------------------------------
public sealed record AlignedSeriesCapabilityResult(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("asOf")] System.DateTimeOffset AsOf,
    [property: System.Text.Json.Serialization.JsonPropertyName("source")] string Source,
    [property: System.Text.Json.Serialization.JsonPropertyName("scopeIdentity")] GalvaRia.Interface.Capabilities.CapabilityCollectionScopeIdentity ScopeIdentity,
    [property: System.Text.Json.Serialization.JsonPropertyName("coverage")] GalvaRia.Interface.Capabilities.CapabilityCollectionCoverage Coverage,
    [property: System.Text.Json.Serialization.JsonPropertyName("period")] string Period,
    [property: System.Text.Json.Serialization.JsonPropertyName("field")] string Field,
    [property: System.Text.Json.Serialization.JsonPropertyName("requestedObservationCount")] int RequestedObservationCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("commonSampleCount")] int CommonSampleCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("windowStart")] string? WindowStart,
    [property: System.Text.Json.Serialization.JsonPropertyName("windowEnd")] string? WindowEnd,
    [property: System.Text.Json.Serialization.JsonPropertyName("ratioNumeratorIndex")] int? RatioNumeratorIndex,
    [property: System.Text.Json.Serialization.JsonPropertyName("ratioDenominatorIndex")] int? RatioDenominatorIndex,
    [property: System.Text.Json.Serialization.JsonPropertyName("securities")] IReadOnlyList<AlignedSeriesSecuritySummary> Securities,
    [property: System.Text.Json.Serialization.JsonPropertyName("rows")] IReadOnlyList<AlignedSeriesRow> Rows,
    [property: System.Text.Json.Serialization.JsonPropertyName("itemFailures")] IReadOnlyList<GalvaRia.Interface.Capabilities.CapabilityCollectionItemFailure> ItemFailures,
    [property: System.Text.Json.Serialization.JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);
