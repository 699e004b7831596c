using System.Text.Json.Serialization;

namespace GalvaRia.CompositeControl;

/// <summary>Bridge result serialized as { "success": value }.</summary>
internal sealed record GalvaRiaBridgeSuccessResponse<T>([property: JsonPropertyName("success")] T Success);

/// <summary>Bridge result serialized as { "value": value }.</summary>
internal sealed record GalvaRiaBridgeValueResponse<T>([property: JsonPropertyName("value")] T Value);
