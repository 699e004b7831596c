using System.Text.Json;

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// What one source call gave FuturesMarketEvidenceCollector: success, the data, when the data was
/// effective (Unix ms) and, on failure, the source's error code.
/// </summary>
public sealed record FuturesSourceReceipt(bool Success, JsonElement Data, long? EffectiveAtMs, string? ErrorCode);
