/*
 * Immutable record giving counts, a truncation flag and a continuation list for a returned
 * collection, plus optional paging fields, each under a fixed camelCase JSON name.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// TotalCount may be null, while Page, PageSize and NextPage default to null when omitted.
/// </summary>
public sealed record CapabilityCollectionInfo(
    [property: JsonPropertyName("totalCount")] int? TotalCount,
    [property: JsonPropertyName("returnedCount")] int ReturnedCount,
    [property: JsonPropertyName("truncated")] bool Truncated,
    [property: JsonPropertyName("continuation")] IReadOnlyList<string> Continuation,
    [property: JsonPropertyName("page")] int? Page = null,
    [property: JsonPropertyName("pageSize")] int? PageSize = null,
    [property: JsonPropertyName("nextPage")] int? NextPage = null);
