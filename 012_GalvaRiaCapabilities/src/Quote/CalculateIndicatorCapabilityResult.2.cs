/*
 * Describes the reply to an indicator calculation as JSON with camelCase field names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// Values maps names to nullable doubles, so an entry with no number is written as JSON null.
/// </summary>
public sealed record CalculateIndicatorCapabilityResult(
    [property: JsonPropertyName("resolvedCode")] string ResolvedCode,
    [property: JsonPropertyName("resolvedMarket")] string ResolvedMarket,
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("indicator")] string Indicator,
    [property: JsonPropertyName("parameters")] string Parameters,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("values")] IReadOnlyDictionary<string, double?> Values);
