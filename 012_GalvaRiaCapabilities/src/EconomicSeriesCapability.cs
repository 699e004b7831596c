/*
 * Declares two immutable records whose positional parameters become properties, each mapped by
 * JsonPropertyName to a fixed camelCase key for System.Text.Json. The first record carries the
 * filter, sort and paging settings of an option chain query. The second carries one option
 * contract's quote, volume, position, expiry and Greeks. Neither record holds logic.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities;

/// <summary>
/// Every parameter is nullable, so any setting may be null. The numeric filters come as minimum and
/// maximum pairs over volume, position, strike and delta. Paging uses Page and PageSize alongside a
/// separate per-expiry-and-side item count.
/// </summary>
public sealed record OptionChainEffectiveQuery(
    [property: JsonPropertyName("detailMode")] string? DetailMode,
    [property: JsonPropertyName("expiryDates")] IReadOnlyList<string>? ExpiryDates,
    [property: JsonPropertyName("optionType")] string? OptionType,
    [property: JsonPropertyName("minimumVolume")] double? MinimumVolume,
    [property: JsonPropertyName("maximumVolume")] double? MaximumVolume,
    [property: JsonPropertyName("minimumPosition")] double? MinimumPosition,
    [property: JsonPropertyName("maximumPosition")] double? MaximumPosition,
    [property: JsonPropertyName("minimumStrike")] double? MinimumStrike,
    [property: JsonPropertyName("maximumStrike")] double? MaximumStrike,
    [property: JsonPropertyName("minimumDelta")] double? MinimumDelta,
    [property: JsonPropertyName("maximumDelta")] double? MaximumDelta,
    [property: JsonPropertyName("sortBy")] string? SortBy,
    [property: JsonPropertyName("sortOrder")] string? SortOrder,
    [property: JsonPropertyName("itemsPerExpiryAndSide")] int? ItemsPerExpiryAndSide,
    [property: JsonPropertyName("page")] int? Page,
    [property: JsonPropertyName("pageSize")] int? PageSize);

/// <summary>
/// OptionCode is the only non-nullable parameter, so every item carries a code. All other fields
/// may be null.
/// </summary>
public sealed record OptionChainCapabilityItem(
    [property: JsonPropertyName("optionCode")] string OptionCode,
    [property: JsonPropertyName("optionMarket")] string? OptionMarket,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("optionType")] string? OptionType,
    [property: JsonPropertyName("strike")] double? Strike,
    [property: JsonPropertyName("latest")] double? Latest,
    [property: JsonPropertyName("changePercent")] double? ChangePercent,
    [property: JsonPropertyName("volume")] double? Volume,
    [property: JsonPropertyName("position")] double? Position,
    [property: JsonPropertyName("expireDate")] string? ExpireDate,
    [property: JsonPropertyName("impliedVolatilityPercent")] double? ImpliedVolatilityPercent,
    [property: JsonPropertyName("delta")] double? Delta,
    [property: JsonPropertyName("gamma")] double? Gamma,
    [property: JsonPropertyName("rho")] double? Rho,
    [property: JsonPropertyName("theta")] double? Theta,
    [property: JsonPropertyName("vega")] double? Vega);
