/*
 * Defines the data types that carry AI command metadata, per-call execution permissions, output
 * safety flags, artifact packages, planning requests, agent run results and agent events. They
 * hold state only. Defaults make a fresh descriptor a read-only, local-only command in the general
 * category, and empty lists or strings stand in for absent values. CallaTroAgentEvent maps its
 * properties to snake_case JSON names through attributes, while its action id and raw text stay
 * out of serialization.
 */
using System.Text.Json.Serialization;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Interface.AI;

/// <summary>
/// Describes one command offered to the AI. RiskLevel and ExternalExposureMode are plain string
/// labels, so callers compare text. IsReadOnly and IsMutating are independent flags, and nothing
/// here keeps them consistent.
/// </summary>
public sealed class AICommandDescriptor
{
    public string CapabilityId { get; set; }

    public bool IsCapabilityBacked { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Category { get; set; } = "general";

    public string RiskLevel { get; set; } = "ReadOnly";

    public bool IsReadOnly { get; set; } = true;

    public bool IsMutating { get; set; }

    public bool RequiresUserConfirmation { get; set; }

    public string ExternalExposureMode { get; set; } = "LocalOnly";

    public IReadOnlyList<string> RequiredScopes { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> RecommendedClientProfiles { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> ComponentTags { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Both schemas default to the text of an empty JSON object.
    /// </summary>
    public string InputSchema { get; set; } = "{}";

    public string OutputSchema { get; set; } = "{}";

    public IReadOnlyList<string> Examples { get; set; } = Array.Empty<string>();

    public GalvaRia.Interface.Capabilities.CapabilityExposureKind ExposureKind { get; set; }

    public bool RequiresExplicitSecurityTarget { get; set; }
}

/// <summary>
/// Every flag defaults to false, so a fresh context allows no mutating tools, confirmed actions or
/// sensitive reads until a caller sets them.
/// </summary>
public sealed class AIExecutionContext
{
    public string? UserId { get; set; }

    public string? SessionId { get; set; }

    public string? PageKey { get; set; }

    public string? TraceId { get; set; }

    public bool AllowMutatingTools { get; set; }

    public bool IsUserConfirmed { get; set; }

    public bool AllowSensitiveReads { get; set; }
}

public sealed class AIOutputSafetyInfo
{
    public bool PromptInjectionDetected { get; set; }

    public IReadOnlyList<string> MatchedSignals { get; set; } = Array.Empty<string>();

    public string TrustBoundary { get; set; } = string.Empty;

    public string Handling { get; set; } = string.Empty;
}

/// <summary>
/// Manifest and InlineSnapshot are untyped objects, so whatever serializes the package decides
/// their shape.
/// </summary>
public sealed class AIArtifactPackage
{
    public string SchemaVersion { get; set; } = "galvaria.ai.artifact-package.v1";

    public AIArtifactDescriptor Descriptor { get; set; } = new();

    public object? Manifest { get; set; }

    public string SnapshotRef { get; set; } = "data";

    public object? InlineSnapshot { get; set; }
}

public sealed class AIPlanningRequest
{
    public string UserInput { get; set; } = string.Empty;

    public string? PageKey { get; set; }

    public string? TraceId { get; set; }

    public IReadOnlyList<AIRequestAttachment> Attachments { get; set; } = Array.Empty<AIRequestAttachment>();
}

public sealed class AIAgentRunResult
{
    public string Goal { get; set; } = string.Empty;

    public bool Success { get; set; }

    public string? FinalAnswer { get; set; }

    public string? FailureReason { get; set; }

    public string? TraceId { get; set; }

    public bool RequiresConfirmation { get; set; }

    /// <summary>
    /// The three lists are get-only and created with the object, so callers append to them rather
    /// than replace them.
    /// </summary>
    public List<string> ThoughtSummaries { get; } = new();

    public List<string> ToolResultSummaries { get; } = new();

    public List<CallaTroPendingAction> PendingCallaTroActions { get; } = new();
}

public sealed class CallaTroAgentEvent
{
    public const string UserMessageType = "user_message";

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// The JSON serializer ignores this property, so the id exists only locally and is lost in a
    /// serialization round trip.
    /// </summary>
    [JsonIgnore]
    public string? GalvaRiaActionId { get; set; }

    [JsonPropertyName("v")]
    public int? Version { get; set; }

    [JsonPropertyName("seq")]
    public long? Seq { get; set; }

    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }

    [JsonPropertyName("content")]
    public string? Content { get; set; }

    [JsonPropertyName("tool_call_id")]
    public string? ToolCallId { get; set; }

    [JsonPropertyName("connector_id")]
    public string? ConnectorId { get; set; }

    [JsonPropertyName("tool_name")]
    public string? ToolName { get; set; }

    /// <summary>
    /// The payload fields are JsonElement, so arbitrary JSON passes through without a fixed type,
    /// and each is null when its property is absent.
    /// </summary>
    [JsonPropertyName("args")]
    public System.Text.Json.JsonElement? Args { get; set; }

    [JsonPropertyName("result")]
    public System.Text.Json.JsonElement? Result { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("data")]
    public System.Text.Json.JsonElement? Data { get; set; }

    [JsonPropertyName("delta")]
    public string? Delta { get; set; }

    [JsonPropertyName("index")]
    public int? Index { get; set; }

    [JsonPropertyName("execution_policy")]
    public string? ExecutionPolicy { get; set; }

    [JsonPropertyName("decision")]
    public string? Decision { get; set; }

    [JsonPropertyName("provenance")]
    public System.Text.Json.JsonElement? Provenance { get; set; }

    [JsonPropertyName("ts_ms")]
    public long? TsMs { get; set; }

    /// <summary>
    /// This property is not serialized and stays empty until the code that builds the event fills
    /// it.
    /// </summary>
    [JsonIgnore]
    public string RawJson { get; set; } = string.Empty;
}
