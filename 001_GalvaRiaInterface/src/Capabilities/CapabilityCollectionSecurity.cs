namespace GalvaRia.Interface.Capabilities;

using System.Text.Json.Serialization;
using System.Text.Json;
using System.Collections.Immutable;

/// <summary>批量请求中的单只证券身份。</summary>
public sealed record CapabilityCollectionSecurity([property: JsonPropertyName("code")] string Code,
[property: JsonPropertyName("market")] string Market,
[property: JsonPropertyName("securityId")] string SecurityId);
