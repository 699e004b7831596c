/*
 * Defines the JSON shapes of option_rank results: a per-metric ranking that holds its paging
 * collection and ranked items, and the item fields for contract identity, expiry, quote, Greeks,
 * and bid and ask. Each property carries an explicit JsonPropertyName, so the wire keys stay as
 * written whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities;

/// <summary>
/// One metric's page of option_rank: the metric name, its paging collection and the ranked items.
/// </summary>
internal sealed record OptionMetricRanking(
    [property: JsonPropertyName("metric")] string Metric,
    [property: JsonPropertyName("collection")] CapabilityCollectionInfo Collection,
    [property: JsonPropertyName("items")] IReadOnlyList<OptionRankItem> Items);

/// <summary>
/// One ranked option contract, projected from its realtime snapshot by OptionRankCapability.Project.
/// </summary>
internal sealed class OptionRankItem
{
    [JsonPropertyName("rank")] public int Rank { get; init; }
    /// <summary>
    /// Strings default to empty, so an unset one is written as an empty string rather than null.
    /// </summary>
    [JsonPropertyName("metric")] public string Metric { get; init; } = string.Empty;
    [JsonPropertyName("metricValue")] public double MetricValue { get; init; }
    [JsonPropertyName("metricDisplayValue")] public string MetricDisplayValue { get; init; } = string.Empty;
    [JsonPropertyName("code")] public string Code { get; init; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("market")] public string Market { get; init; } = string.Empty;
    /// <summary>
    /// Nullable numbers and strings are written as null when unset, unless the serializer options
    /// skip nulls.
    /// </summary>
    [JsonPropertyName("optionType")] public string? OptionType { get; init; }
    [JsonPropertyName("exercisePrice")] public double? ExercisePrice { get; init; }
    [JsonPropertyName("expireDate")] public string ExpireDate { get; init; } = string.Empty;
    /// <summary>
    /// LeftDays and Latest are not nullable, so an unset value appears as 0.
    /// </summary>
    [JsonPropertyName("leftDays")] public int LeftDays { get; init; }
    [JsonPropertyName("latest")] public double Latest { get; init; }
    [JsonPropertyName("changePercent")] public double? ChangePercent { get; init; }
    [JsonPropertyName("changeReferenceKind")] public string? ChangeReferenceKind { get; init; }
    [JsonPropertyName("volume")] public double? Volume { get; init; }
    [JsonPropertyName("position")] public double? Position { get; init; }
    [JsonPropertyName("impliedVolatility")] public double? ImpliedVolatility { get; init; }
    [JsonPropertyName("delta")] public double? Delta { get; init; }
    [JsonPropertyName("gamma")] public double? Gamma { get; init; }
    [JsonPropertyName("rho")] public double? Rho { get; init; }
    [JsonPropertyName("theta")] public double? Theta { get; init; }
    [JsonPropertyName("vega")] public double? Vega { get; init; }
    /// <summary>
    /// Bid and ask prices and volumes are separate nullable values, so one side can be present
    /// without the other.
    /// </summary>
    [JsonPropertyName("bidPrice")] public double? BidPrice { get; init; }
    [JsonPropertyName("askPrice")] public double? AskPrice { get; init; }
    [JsonPropertyName("bidVolume")] public double? BidVolume { get; init; }
    [JsonPropertyName("askVolume")] public double? AskVolume { get; init; }
    [JsonPropertyName("bidAskSpreadPercent")] public double? BidAskSpreadPercent { get; init; }
}
