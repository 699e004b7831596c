/*
 * Defines the JSON shape of a news search reply; the attributes fix each wire name regardless of
 * the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Carries the originating query alongside the returned items and any warnings.
/// </summary>
public sealed record NewsSearchResult(
    [property: JsonPropertyName("query")] NewsSearchQuery Query,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("collection")] CapabilityCollectionInfo Collection,
    [property: JsonPropertyName("details")] IReadOnlyList<NewsSearchItem> Details,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);
