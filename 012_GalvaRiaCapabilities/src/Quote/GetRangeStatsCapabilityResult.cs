/*
 * Carries the statistics computed for one instrument over a run of bars: the resolved code and
 * market, the period, the count, and the price and percentage figures. The record does no
 * calculation and stores each value as given.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Quote
{
    /// <summary>
    /// JsonPropertyName fixes each camelCase JSON key regardless of serializer naming policy.
    /// PreviousClose is the only nullable member, so it can be absent while every other figure is
    /// present.
    /// </summary>
    public sealed record GetRangeStatsCapabilityResult(
        [property: JsonPropertyName("resolvedCode")] string ResolvedCode,
        [property: JsonPropertyName("resolvedMarket")] string ResolvedMarket,
        [property: JsonPropertyName("period")] string Period,
        [property: JsonPropertyName("count")] int Count,
        [property: JsonPropertyName("startPrice")] double StartPrice,
        [property: JsonPropertyName("endPrice")] double EndPrice,
        [property: JsonPropertyName("returnPercent")] double ReturnPercent,
        [property: JsonPropertyName("highest")] double Highest,
        [property: JsonPropertyName("lowest")] double Lowest,
        [property: JsonPropertyName("amplitudePercent")] double AmplitudePercent,
        [property: JsonPropertyName("averagePrice")] double AveragePrice,
        [property: JsonPropertyName("volatilityPercent")] double VolatilityPercent,
        [property: JsonPropertyName("previousClose")] double? PreviousClose);
}
