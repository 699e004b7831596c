/*
 * JSON records for a conversation summary and for one user message. Timestamps are longs holding
 * milliseconds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.AI.CallaTro.Models;

public sealed class CallaTroConversationSummary
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("status")] public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Goal is nullable, so a conversation without a goal deserializes to null instead of an empty
    /// string.
    /// </summary>
    [JsonPropertyName("goal")] public string? Goal { get; init; }
    [JsonPropertyName("created_at_ms")] public long CreatedAtMs { get; init; }
    [JsonPropertyName("updated_at_ms")] public long UpdatedAtMs { get; init; }
}

public sealed class CallaTroUserMessage
{
    /// <summary>
    /// Seq is the message's sequence number, and it defaults to 0 when the JSON has no "seq".
    /// </summary>
    [JsonPropertyName("seq")] public long Seq { get; init; }
    [JsonPropertyName("content")] public string Content { get; init; } = string.Empty;
    [JsonPropertyName("ts_ms")] public long TsMs { get; init; }
}
