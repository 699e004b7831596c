/*
 * Shapes the JSON reply for a comparison of several contracts. It returns one item per contract,
 * and each item gives the price range and the percentage statistics over that contract's bars.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Quote;

public sealed record CompareSecuritiesCapabilityResult(
    [property: JsonPropertyName("items")] IReadOnlyList<CompareSecurityItem> Items);

/// <summary>
/// Every statistic is a non-nullable double, so each item must carry a number for all of them.
/// Count is the number of bars behind those figures.
/// </summary>
public sealed record CompareSecurityItem(
    [property: JsonPropertyName("resolvedCode")] string ResolvedCode,
    [property: JsonPropertyName("resolvedMarket")] string ResolvedMarket,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("startPrice")] double StartPrice,
    [property: JsonPropertyName("endPrice")] double EndPrice,
    [property: JsonPropertyName("returnPercent")] double ReturnPercent,
    [property: JsonPropertyName("highest")] double Highest,
    [property: JsonPropertyName("lowest")] double Lowest,
    [property: JsonPropertyName("amplitudePercent")] double AmplitudePercent,
    [property: JsonPropertyName("volatilityPercent")] double VolatilityPercent);
