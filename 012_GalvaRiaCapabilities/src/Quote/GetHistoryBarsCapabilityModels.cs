/*
 * Shapes the history-bars result: the resolved security identity, the period and count, the
 * selected ordinals, collection info and one item per bar.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using GalvaRia.Interface;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.Quote;

/// <summary>
/// SelectedOrdinals sits beside Bars, and each bar item carries its own Ordinal.
/// </summary>
public sealed record GetHistoryBarsCapabilityResult(
    [property: JsonPropertyName("resolvedCode")] string ResolvedCode,
    [property: JsonPropertyName("resolvedMarket")] string ResolvedMarket,
    [property: JsonPropertyName("securityId")] string SecurityId,
    [property: JsonPropertyName("scopeId")] string ScopeId,
    [property: JsonPropertyName("period")] string Period,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("selectedOrdinals")] IReadOnlyList<int> SelectedOrdinals,
    [property: JsonPropertyName("collection")] CapabilityCollectionInfo Collection,
    [property: JsonPropertyName("bars")] IReadOnlyList<HistoryBarItem> Bars);

/// <summary>
/// Each price, volume, amount and position field is nullable, so a missing value serializes as JSON
/// null rather than a number; the bar time travels as an already formatted string.
/// </summary>
public sealed record HistoryBarItem(
    [property: JsonPropertyName("ordinal")] int Ordinal,
    [property: JsonPropertyName("dateTime")] string DateTime,
    [property: JsonPropertyName("open")] double? Open,
    [property: JsonPropertyName("high")] double? High,
    [property: JsonPropertyName("low")] double? Low,
    [property: JsonPropertyName("close")] double? Close,
    [property: JsonPropertyName("volume")] double? Volume,
    [property: JsonPropertyName("amount")] double? Amount,
    [property: JsonPropertyName("position")] double? Position);
