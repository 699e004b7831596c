using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities;

/// <summary>
/// One quoted target of quote_get_security_summaries. Numbers are null when absent or not finite,
/// and MissingFields names each such field.
/// </summary>
public sealed record CollectionQuoteSummaryItem(
    [property: JsonPropertyName("security")] CapabilityCollectionSecurity Security,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("lastPrice")] double? LastPrice,
    [property: JsonPropertyName("changeAmount")] double? ChangeAmount,
    [property: JsonPropertyName("changePercent")] double? ChangePercent,
    [property: JsonPropertyName("open")] double? Open,
    [property: JsonPropertyName("high")] double? High,
    [property: JsonPropertyName("low")] double? Low,
    [property: JsonPropertyName("volume")] double? Volume,
    [property: JsonPropertyName("amount")] double? Amount,
    [property: JsonPropertyName("position")] double? Position,
    [property: JsonPropertyName("previousClose")] double? PreviousClose,
    [property: JsonPropertyName("previousSettlement")] double? PreviousSettlement,
    [property: JsonPropertyName("changeReferencePrice")] double? ChangeReferencePrice,
    [property: JsonPropertyName("changeReferenceKind")] string? ChangeReferenceKind,
    [property: JsonPropertyName("effectiveAt")] DateTimeOffset? EffectiveAt,
    [property: JsonPropertyName("upperLimit")] double? UpperLimit,
    [property: JsonPropertyName("lowerLimit")] double? LowerLimit,
    [property: JsonPropertyName("priceLimitStatus")] string? PriceLimitStatus,
    [property: JsonPropertyName("missingFields")] IReadOnlyList<string> MissingFields);
