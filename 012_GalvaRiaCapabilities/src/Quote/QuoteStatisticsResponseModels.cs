/*
 * Defines two immutable positional records that shape quote-statistics results: one for the return
 * correlation between two securities and one for a single security's price comparison figures.
 * Every property carries JsonPropertyName, so System.Text.Json writes these exact camelCase keys
 * whatever naming policy is configured, and renaming a C# property leaves the wire format
 * unchanged.
 */
namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// The nullable Coefficient next to UnavailableReason lets a pair still be reported when no
/// coefficient is produced; SampleCount and CommonObservationCount are separate counts, and nothing
/// here ties them together.
/// </summary>
public sealed record SecurityReturnCorrelation(
    [property: System.Text.Json.Serialization.JsonPropertyName("firstCode")] string FirstCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("firstMarket")] string FirstMarket,
    [property: System.Text.Json.Serialization.JsonPropertyName("secondCode")] string SecondCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("secondMarket")] string SecondMarket,
    [property: System.Text.Json.Serialization.JsonPropertyName("sampleCount")] int SampleCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("coefficient")] double? Coefficient,
    [property: System.Text.Json.Serialization.JsonPropertyName("commonObservationCount")] int CommonObservationCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("windowStart")] string? WindowStart,
    [property: System.Text.Json.Serialization.JsonPropertyName("windowEnd")] string? WindowEnd,
    [property: System.Text.Json.Serialization.JsonPropertyName("unavailableReason")] string? UnavailableReason);

/// <summary>
/// Value equality covers all fifteen components, and the properties are init-only; the non-nullable
/// doubles such as StartPrice and ReturnPercent always serialize as numbers, while WindowStart,
/// WindowEnd and ReturnVolatilityPercent may be null and then appear as JSON null under default
/// options.
/// </summary>
public sealed record CompareSecurityItem(
    [property: System.Text.Json.Serialization.JsonPropertyName("resolvedCode")] string ResolvedCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("resolvedMarket")] string ResolvedMarket,
    [property: System.Text.Json.Serialization.JsonPropertyName("observationCount")] int ObservationCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("returnIntervalCount")] int ReturnIntervalCount,
    [property: System.Text.Json.Serialization.JsonPropertyName("windowStart")] string? WindowStart,
    [property: System.Text.Json.Serialization.JsonPropertyName("windowEnd")] string? WindowEnd,
    [property: System.Text.Json.Serialization.JsonPropertyName("startPrice")] double StartPrice,
    [property: System.Text.Json.Serialization.JsonPropertyName("endPrice")] double EndPrice,
    [property: System.Text.Json.Serialization.JsonPropertyName("returnPercent")] double ReturnPercent,
    [property: System.Text.Json.Serialization.JsonPropertyName("highest")] double Highest,
    [property: System.Text.Json.Serialization.JsonPropertyName("lowest")] double Lowest,
    [property: System.Text.Json.Serialization.JsonPropertyName("amplitudePercent")] double AmplitudePercent,
    [property: System.Text.Json.Serialization.JsonPropertyName("volatilityPercent")] double VolatilityPercent,
    [property: System.Text.Json.Serialization.JsonPropertyName("returnVolatilityPercent")] double? ReturnVolatilityPercent,
    [property: System.Text.Json.Serialization.JsonPropertyName("securityId")] string SecurityId);
