/*
 * Declares the serialized result for grouping securities into named buckets per taxonomy. Each
 * property is pinned to a camelCase JSON key with JsonPropertyName, so renaming a C# property
 * leaves the wire format unchanged, while editing a key string changes what consumers read.
 */
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.Market;

public sealed record SectorGroupCapabilityResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("scopeIdentity")] CapabilityCollectionScopeIdentity ScopeIdentity,
    [property: JsonPropertyName("coverage")] CapabilityCollectionCoverage Coverage,
    [property: JsonPropertyName("taxonomies")] IReadOnlyList<string> Taxonomies,
    [property: JsonPropertyName("buckets")] IReadOnlyList<SectorGroupBucket> Buckets,
    [property: JsonPropertyName("multiMembershipSecurities")] IReadOnlyList<CapabilityCollectionSecurity> MultiMembershipSecurities,
    [property: JsonPropertyName("unclassifiedSecurities")] IReadOnlyList<CapabilityCollectionSecurity> UnclassifiedSecurities,
    [property: JsonPropertyName("itemFailures")] IReadOnlyList<CapabilityCollectionItemFailure> ItemFailures,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);

/// <summary>
/// MemberCount is stored separately from Members, and nothing here links them, so any code that
/// builds a bucket must keep the count equal to the list length.
/// </summary>
public sealed record SectorGroupBucket(
    [property: JsonPropertyName("taxonomy")] string Taxonomy,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("memberCount")] int MemberCount,
    [property: JsonPropertyName("members")] IReadOnlyList<CapabilityCollectionSecurity> Members);
