/*
 * An immutable quote snapshot for one security, returned by the summary capability.
 * JsonPropertyName attributes pin the camelCase wire names, so renaming a C# parameter leaves the
 * JSON unchanged, while editing an attribute string changes what clients read. Price, volume and
 * amount fields are nullable doubles, so a missing quote value can be null rather than zero.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// Amount comes after ScopeId as the last positional parameter, so positional construction must
/// pass it last. ChangeReferenceKind and PriceLimitStatus are non-nullable strings, so callers must
/// supply them.
/// </summary>
public sealed record GetSecuritySummaryCapabilityResult(
    [property: JsonPropertyName("resolvedCode")] string ResolvedCode,
    [property: JsonPropertyName("resolvedMarket")] string ResolvedMarket,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("lastPrice")] double? LastPrice,
    [property: JsonPropertyName("changeAmount")] double? ChangeAmount,
    [property: JsonPropertyName("changePercent")] double? ChangePercent,
    [property: JsonPropertyName("open")] double? Open,
    [property: JsonPropertyName("high")] double? High,
    [property: JsonPropertyName("low")] double? Low,
    [property: JsonPropertyName("volume")] double? Volume,
    [property: JsonPropertyName("position")] double? Position,
    [property: JsonPropertyName("previousClose")] double? PreviousClose,
    [property: JsonPropertyName("previousSettlement")] double? PreviousSettlement,
    [property: JsonPropertyName("changeReferencePrice")] double? ChangeReferencePrice,
    [property: JsonPropertyName("changeReferenceKind")] string ChangeReferenceKind,
    [property: JsonPropertyName("upperLimit")] double? UpperLimit,
    [property: JsonPropertyName("lowerLimit")] double? LowerLimit,
    [property: JsonPropertyName("priceLimitStatus")] string PriceLimitStatus,
    [property: JsonPropertyName("securityId")] string SecurityId,
    [property: JsonPropertyName("scopeId")] string ScopeId,
    [property: JsonPropertyName("amount")] double? Amount);
