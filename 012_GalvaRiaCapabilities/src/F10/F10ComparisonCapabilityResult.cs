/*
 * Holds the immutable outcome of an F10 comparison (status, time, source, scope, coverage, query,
 * items, item failures and warnings), with each property given a fixed JSON name for
 * System.Text.Json.
 */
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities.F10;

/// <summary>
/// Record equality compares the lists with their default equality, which for ordinary list types is
/// by reference.
/// </summary>
public sealed record F10ComparisonCapabilityResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("scopeIdentity")] CapabilityCollectionScopeIdentity ScopeIdentity,
    [property: JsonPropertyName("coverage")] CapabilityCollectionCoverage Coverage,
    [property: JsonPropertyName("query")] F10ComparisonQuery Query,
    [property: JsonPropertyName("items")] IReadOnlyList<F10ComparisonItem> Items,
    [property: JsonPropertyName("itemFailures")] IReadOnlyList<CapabilityCollectionItemFailure> ItemFailures,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);
