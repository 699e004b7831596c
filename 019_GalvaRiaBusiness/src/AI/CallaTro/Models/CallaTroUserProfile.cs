using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace GalvaRia.Business.AI.CallaTro.Models;

/// <summary>
/// Mirrors CallaTro's host-owned user profile document.
/// </summary>
public sealed class CallaTroUserProfile
{
    /// <summary>Gets or sets the CallaTro user identifier.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Gets or sets the preferred task categories.</summary>
    [JsonPropertyName("preferred_tasks")]
    public List<string>? PreferredTasks { get; set; }

    /// <summary>Gets or sets the preferred topic themes.</summary>
    [JsonPropertyName("preferred_topics")]
    public List<string>? PreferredTopics { get; set; }

    /// <summary>Gets or sets the runtime consistency score (0.0 to 1.0).</summary>
    [JsonPropertyName("runtime_consistency_score")]
    public double RuntimeConsistencyScore { get; set; }

    /// <summary>Gets or sets the average number of sessions per week.</summary>
    [JsonPropertyName("session_frequency_per_week")]
    public double SessionFrequencyPerWeek { get; set; }

    /// <summary>Gets or sets the per-tool usage statistics.</summary>
    [JsonPropertyName("most_used_tools")]
    public List<CallaTroToolUsageStat>? MostUsedTools { get; set; }

    /// <summary>Gets or sets the timestamp when the profile was last updated (in milliseconds).</summary>
    [JsonPropertyName("updated_at_ms")]
    public long UpdatedAtMs { get; set; }
}

/// <summary>
/// Per-tool usage statistics.
/// </summary>
public sealed class CallaTroToolUsageStat
{
    /// <summary>Gets or sets the tool name.</summary>
    [JsonPropertyName("tool_name")]
    public string ToolName { get; set; } = string.Empty;

    /// <summary>Gets or sets the call count.</summary>
    [JsonPropertyName("call_count")]
    public int CallCount { get; set; }

    /// <summary>Gets or sets the success rate (0.0 to 1.0).</summary>
    [JsonPropertyName("success_rate")]
    public double SuccessRate { get; set; }
}
