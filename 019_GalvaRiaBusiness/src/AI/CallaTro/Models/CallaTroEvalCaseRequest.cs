using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Business.AI.CallaTro.Models;

/// <summary>
/// Request model for creating an evaluation case in CallaTro.
/// </summary>
public sealed class CallaTroEvalCaseRequest
{
    /// <summary>
    /// Gets or sets the case identifier.
    /// </summary>
    [JsonPropertyName("case_id")]
    public string CaseId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the session identifier.
    /// </summary>
    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the expected tools.
    /// </summary>
    [JsonPropertyName("expected_tools")]
    public List<string> ExpectedTools { get; set; } = [];

    /// <summary>
    /// Gets or sets the forbidden tool prefixes.
    /// </summary>
    [JsonPropertyName("forbidden_tool_prefixes")]
    public List<string> ForbiddenToolPrefixes { get; set; } = [];

    /// <summary>
    /// Gets or sets the required readbacks.
    /// </summary>
    [JsonPropertyName("required_readbacks")]
    public List<string> RequiredReadbacks { get; set; } = [];

    /// <summary>
    /// Gets or sets the minimum score.
    /// </summary>
    [JsonPropertyName("min_score")]
    public double MinScore { get; set; }
}

/// <summary>
/// Request model for running an evaluation suite in CallaTro.
/// </summary>
public sealed class CallaTroEvalSuiteRunRequest
{
    /// <summary>
    /// Gets or sets the suite identifier.
    /// </summary>
    [JsonPropertyName("suite_id")]
    public string SuiteId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the cases.
    /// </summary>
    [JsonPropertyName("cases")]
    public List<CallaTroEvalCaseRequest> Cases { get; set; } = [];
}

/// <summary>
/// Evaluation suite run status.
/// </summary>
public enum CallaTroEvalSuiteRunStatus
{
    /// <summary>
    /// The run has been scheduled.
    /// </summary>
    Scheduled,

    /// <summary>
    /// The run has completed successfully.
    /// </summary>
    Completed,

    /// <summary>
    /// The run has failed.
    /// </summary>
    Failed
}

/// <summary>
/// Evaluation suite run record.
/// </summary>
public sealed class CallaTroEvalSuiteRunRecord
{
    /// <summary>
    /// Gets or sets the run identifier.
    /// </summary>
    [JsonPropertyName("run_id")]
    public string RunId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the suite identifier.
    /// </summary>
    [JsonPropertyName("suite_id")]
    public string SuiteId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the status.
    /// </summary>
    [JsonPropertyName("status")]
    public CallaTroEvalSuiteRunStatus Status { get; set; }

    /// <summary>
    /// Gets or sets the started at time.
    /// </summary>
    [JsonPropertyName("started_at_ms")]
    public long StartedAtMs { get; set; }

    /// <summary>
    /// Gets or sets the completed at time.
    /// </summary>
    [JsonPropertyName("completed_at_ms")]
    public long? CompletedAtMs { get; set; }

    /// <summary>
    /// Gets or sets the case count.
    /// </summary>
    [JsonPropertyName("case_count")]
    public int CaseCount { get; set; }

    /// <summary>
    /// Gets or sets whether the run passed.
    /// </summary>
    [JsonPropertyName("passed")]
    public bool Passed { get; set; }

    /// <summary>
    /// Gets or sets the passed count.
    /// </summary>
    [JsonPropertyName("passed_count")]
    public int PassedCount { get; set; }

    /// <summary>
    /// Gets or sets the failed count.
    /// </summary>
    [JsonPropertyName("failed_count")]
    public int FailedCount { get; set; }

    /// <summary>
    /// Gets or sets the report.
    /// </summary>
    [JsonPropertyName("report")]
    public object? Report { get; set; }

    /// <summary>
    /// Gets or sets the error.
    /// </summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Gets or sets the plugin versions.
    /// </summary>
    [JsonPropertyName("plugin_versions")]
    public Dictionary<string, string> PluginVersions { get; set; } = new();

    /// <summary>
    /// Gets or sets the model profile.
    /// </summary>
    [JsonPropertyName("model_profile")]
    public string? ModelProfile { get; set; }

    /// <summary>
    /// Gets or sets the daemon version.
    /// </summary>
    [JsonPropertyName("daemon_version")]
    public string? DaemonVersion { get; set; }

    /// <summary>
    /// Gets or sets the scenario report.
    /// </summary>
    [JsonPropertyName("scenario_report")]
    public object? ScenarioReport { get; set; }
}

/// <summary>
/// Query parameters for listing evaluation runs.
/// </summary>
public sealed class CallaTroEvalRunsQuery
{
    /// <summary>
    /// Gets or sets the limit.
    /// </summary>
    [JsonPropertyName("limit")]
    public int? Limit { get; set; }

    /// <summary>
    /// Gets or sets the offset.
    /// </summary>
    [JsonPropertyName("offset")]
    public int? Offset { get; set; }
}

/// <summary>
/// Query parameters for exporting evaluation cases.
/// </summary>
public sealed class CallaTroExportEvalQuery
{
    /// <summary>
    /// Gets or sets the expected tools.
    /// </summary>
    public List<string>? ExpectedTools { get; set; }

    /// <summary>
    /// Gets or sets the forbidden tool prefixes.
    /// </summary>
    public List<string>? ForbiddenToolPrefixes { get; set; }

    /// <summary>
    /// Gets or sets the required readbacks.
    /// </summary>
    public List<string>? RequiredReadbacks { get; set; }
}

/// <summary>
/// Request model for running scenario evaluation in CallaTro.
/// </summary>
public sealed class CallaTroScenarioRunRequest
{
    /// <summary>
    /// Gets or sets the plugin identifier.
    /// </summary>
    [JsonPropertyName("plugin_id")]
    public string? PluginId { get; set; }

    /// <summary>
    /// Gets or sets the suite identifier.
    /// </summary>
    [JsonPropertyName("suite_id")]
    public string? SuiteId { get; set; }

    /// <summary>
    /// Gets or sets the suite.
    /// </summary>
    [JsonPropertyName("suite")]
    public JsonElement? Suite { get; set; }
}
