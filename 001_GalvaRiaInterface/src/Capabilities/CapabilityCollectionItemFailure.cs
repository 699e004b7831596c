namespace GalvaRia.Interface.Capabilities;

using System.Text.Json.Serialization;
using System.Text.Json;
using System.Collections.Immutable;

/// <summary>批量请求中单只证券的失败证据。</summary>
public sealed record CapabilityCollectionItemFailure([property: JsonPropertyName("security")] CapabilityCollectionSecurity? Security,
[property: JsonPropertyName("code")] string Code,
[property: JsonPropertyName("message")] string Message);
