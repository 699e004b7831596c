/*
 * Returns fetched bars as JSON. It gives the contract and market the request resolved to, the
 * period, the count and the bar list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Quote;

public sealed record GetHistoryBarsCapabilityResult(
    [property: JsonPropertyName("resolvedCode")] string ResolvedCode,
    [property: JsonPropertyName("resolvedMarket")] string ResolvedMarket,
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("bars")] IReadOnlyList<HistoryBarItem> Bars);
