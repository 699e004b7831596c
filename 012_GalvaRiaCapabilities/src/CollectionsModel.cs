/*
 * Defines the JSON shape of a news collection capability result. Each property carries an explicit
 * JsonPropertyName, so the serialized names stay camelCase whatever the serializer settings. The
 * result record holds status, timing, scope and coverage, and nests a page record with counts and
 * continuation data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities;

/// <summary>
/// TotalCount is nullable, so a page can report how many items it returned even when no total is
/// known.
/// </summary>
public sealed record CollectionNewsPage(
    [property: JsonPropertyName("totalCount")] int? TotalCount,
    [property: JsonPropertyName("returnedCount")] int ReturnedCount,
    [property: JsonPropertyName("truncated")] bool Truncated,
    [property: JsonPropertyName("continuation")] IReadOnlyList<string> Continuation,
    [property: JsonPropertyName("nextCursor")] string NextCursor);

/// <summary>
/// Items and ItemFailures are separate lists, so one result can carry successful items next to
/// per-item failures.
/// </summary>
public sealed record NewsCollectionCapabilityResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("scopeIdentity")] CapabilityCollectionScopeIdentity ScopeIdentity,
    [property: JsonPropertyName("coverage")] CapabilityCollectionCoverage Coverage,
    [property: JsonPropertyName("collection")] CollectionNewsPage Collection,
    [property: JsonPropertyName("items")] IReadOnlyList<CollectionNewsItem> Items,
    [property: JsonPropertyName("itemFailures")] IReadOnlyList<CapabilityCollectionItemFailure> ItemFailures,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);
