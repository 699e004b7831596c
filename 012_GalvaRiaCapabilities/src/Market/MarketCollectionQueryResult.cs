/*
 * Defines the JSON shape of a market collection query response: a result record holding status,
 * source, the collection snapshot, sort settings, paging, quote coverage and warnings, plus a list
 * of per-security quote items. JsonPropertyName fixes each property's JSON name, so renaming a C#
 * property leaves the wire format unchanged, but editing an attribute string changes it.
 */
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// Quote figures are nullable doubles, so a value the source cannot supply serializes as null
/// rather than zero; Name and PriceLimitStatus are non-nullable strings, and MissingFields is a
/// separate list of names.
/// </summary>
public sealed record MarketCollectionQuoteItem(
	[property: JsonPropertyName("security")] CapabilityCollectionSecurity Security,
	[property: JsonPropertyName("name")] string Name,
	[property: JsonPropertyName("lastPrice")] double? LastPrice,
	[property: JsonPropertyName("changeAmount")] double? ChangeAmount,
	[property: JsonPropertyName("changePercent")] double? ChangePercent,
	[property: JsonPropertyName("open")] double? Open,
	[property: JsonPropertyName("high")] double? High,
	[property: JsonPropertyName("low")] double? Low,
	[property: JsonPropertyName("volume")] double? Volume,
	[property: JsonPropertyName("amount")] double? Amount,
	[property: JsonPropertyName("previousClose")] double? PreviousClose,
	[property: JsonPropertyName("previousSettlement")] double? PreviousSettlement,
	[property: JsonPropertyName("changeReferencePrice")] double? ChangeReferencePrice,
	[property: JsonPropertyName("changeReferenceKind")] string? ChangeReferenceKind,
	[property: JsonPropertyName("effectiveAt")] DateTimeOffset? EffectiveAt,
	[property: JsonPropertyName("upperLimit")] double? UpperLimit,
	[property: JsonPropertyName("lowerLimit")] double? LowerLimit,
	[property: JsonPropertyName("priceLimitStatus")] string PriceLimitStatus,
	[property: JsonPropertyName("missingFields")] IReadOnlyList<string> MissingFields);

/// <summary>
/// Page and QuoteCoverage reuse shared capability types from the interface namespaces.
/// </summary>
public sealed record MarketCollectionQueryResult(
	[property: JsonPropertyName("status")] string Status,
	[property: JsonPropertyName("source")] string Source,
	[property: JsonPropertyName("collection")] MarketCollectionDescriptorSnapshot Collection,
	[property: JsonPropertyName("sortBy")] string SortBy,
	[property: JsonPropertyName("order")] string Order,
	[property: JsonPropertyName("page")] CapabilityCollectionInfo Page,
	[property: JsonPropertyName("quoteCoverage")] CapabilityCollectionCoverage QuoteCoverage,
	[property: JsonPropertyName("items")] IReadOnlyList<MarketCollectionQuoteItem> Items,
	[property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);
