/*
 * JSON shapes that describe a capability the host exposes, written in snake_case through
 * JsonPropertyName. A capability may carry a Display, and a Display holds an ordered list of
 * parameters. Each parameter gives a label, a JSON path and a formatter name. Every property is
 * init-only, so these objects are set when created and then only read. Unset fields fall back to
 * the read risk, the host surface, the auto policy, frontend_local and client_host.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.AI.CallaTro.Models;

public sealed class CallaTroHostCapability
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("tool_name")] public string ToolName { get; init; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; init; } = string.Empty;
    /// <summary>
    /// The property is typed object, so System.Text.Json writes the runtime type. The default
    /// anonymous object comes out as {"type":"object","properties":{}}.
    /// </summary>
    [JsonPropertyName("schema")] public object Schema { get; init; } = new { type = "object", properties = new { } };
    [JsonPropertyName("risk")] public string Risk { get; init; } = "read";
    /// <summary>
    /// Each instance gets its own new list holding "host", so a list is never shared between
    /// capabilities.
    /// </summary>
    [JsonPropertyName("surface")] public List<string> Surface { get; init; } = new() { "host" };
    /// <summary>
    /// Display is null unless it is set. It is then written as null, or left out if the serializer
    /// options ignore null values.
    /// </summary>
    [JsonPropertyName("display")] public CallaTroCapabilityDisplay? Display { get; init; }
    [JsonPropertyName("execution_policy")] public string ExecutionPolicy { get; init; } = "auto";
    [JsonPropertyName("execution_class")] public string ExecutionClass { get; init; } = "frontend_local";
    // 可选：提供该能力的 connector id（如 "client_host"）
    [JsonPropertyName("connector_id")] public string ConnectorId { get; init; } = "client_host";
}

public sealed class CallaTroCapabilityDisplay
{
    [JsonPropertyName("display_name")] public string DisplayName { get; init; } = string.Empty;
    [JsonPropertyName("risk_copy")] public string RiskCopy { get; init; } = string.Empty;
    [JsonPropertyName("param_template")] public List<CallaTroCapabilityParam> ParamTemplate { get; init; } = new();
}

public sealed class CallaTroCapabilityParam
{
    [JsonPropertyName("label")] public string Label { get; init; } = string.Empty;
    [JsonPropertyName("json_path")] public string JsonPath { get; init; } = string.Empty;
    /// <summary>
    /// When no formatter is given, the parameter uses "raw".
    /// </summary>
    [JsonPropertyName("formatter")] public string Formatter { get; init; } = "raw";
}
