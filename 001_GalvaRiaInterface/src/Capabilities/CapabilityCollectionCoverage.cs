namespace GalvaRia.Interface.Capabilities;

using System.Text.Json.Serialization;
using System.Text.Json;
using System.Collections.Immutable;

/// <summary>公共批量请求覆盖面。</summary>
public sealed record CapabilityCollectionCoverage([property: JsonPropertyName("requestedCount")] int RequestedCount,
[property: JsonPropertyName("resolvedCount")] int ResolvedCount,
[property: JsonPropertyName("succeededCount")] int SucceededCount,
[property: JsonPropertyName("failedCount")] int FailedCount,
[property: JsonPropertyName("unreturnedCount")] int UnreturnedCount);
