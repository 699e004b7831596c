using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.AI.CallaTro.Models;

/// <summary>
/// A tool call the agent holds until the user approves or rejects it. Id is set only on the
/// authoritative copy; a copy built from a "tool_pending" event is keyed by session and tool call.
/// Status is "pending" until resolved.
/// </summary>
public sealed class CallaTroPendingAction
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("session_id")] public string? SessionId { get; set; }
    [JsonPropertyName("tool_call_id")] public string? ToolCallId { get; set; }
    [JsonPropertyName("connector_id")] public string? ConnectorId { get; set; }
    [JsonPropertyName("tool_name")] public string? ToolName { get; set; }
    [JsonPropertyName("args")] public JsonElement? Args { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("provenance")] public JsonElement? Provenance { get; set; }

    /// <summary>
    /// The local action ledger's id and status for this call; kept out of the JSON.
    /// </summary>
    [JsonIgnore] public string? GalvaRiaActionId { get; set; }
    [JsonIgnore] public string? GalvaRiaActionStatus { get; set; }
}
