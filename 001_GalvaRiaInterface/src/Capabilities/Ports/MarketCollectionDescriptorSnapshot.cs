/*
 * Describes a market collection by key, name, category and instrument type, along with the field
 * names it may be sorted by, each serialized under a camelCase JSON name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

public sealed record MarketCollectionDescriptorSnapshot(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("instrumentType")] string InstrumentType,
    [property: JsonPropertyName("supportedSortFields")] IReadOnlyList<string> SupportedSortFields);
