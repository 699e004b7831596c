/*
 * Holds two settings objects. The first holds local runtime launch options: the mode, daemon path,
 * data directory and auto-start. The second holds agent loop limits, written in snake_case.
 * Unknown agent keys are kept in ExtensionData so they survive a round trip.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.AI.CallaTro.Models;

public sealed class CallaTroRuntimeSettings
{
    /// <summary>
    /// When the mode is not set, it takes the enum's zero value.
    /// </summary>
    public CallaTroRuntimeMode RuntimeMode { get; set; }
    public string? DaemonPath { get; set; }
    public string? DataDir { get; set; }
    public bool AutoStart { get; set; }

    public static CallaTroRuntimeSettings CreateDefault() => new();
}

public sealed class CallaTroAgentSettings
{
    [JsonPropertyName("agentic_loop")] public bool AgenticLoop { get; set; } = true;
    /// <summary>
    /// Defaults allow 8 loop iterations, 64 tool calls in total and 16 frontend-local calls.
    /// </summary>
    [JsonPropertyName("agentic_max_iterations")] public int AgenticMaxIterations { get; set; } = 8;
    [JsonPropertyName("max_tool_calls")] public int MaxToolCalls { get; set; } = 64;
    [JsonPropertyName("max_frontend_local_calls")] public int MaxFrontendLocalCalls { get; set; } = 16;
    [JsonPropertyName("goal_decompose")] public bool GoalDecompose { get; set; } = true;
    /// <summary>
    /// The context budget is counted in bytes and defaults to 12000.
    /// </summary>
    [JsonPropertyName("context_budget_bytes")] public int ContextBudgetBytes { get; set; } = 12000;
    /// <summary>
    /// This value is in milliseconds: 30000 is 30 seconds. It is a long, unlike the int limits
    /// above it.
    /// </summary>
    [JsonPropertyName("host_tool_timeout_ms")] public long HostToolTimeoutMs { get; set; } = 30000;

    /// <summary>
    /// 向前兼容：daemon 未来可能在同一 agent 对象下发出本字节码未知的键。
    /// 未知键在反序列化时落入此字典并在序列化时原样回写。
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
