using System.Text.Json.Serialization;

namespace GalvaRia.Business.AI.CallaTro.Models;

/// <summary>
/// Request payload carrying the host brief's decision and its cited evidence
/// for CallaTro's brief-quality check.
/// </summary>
public sealed class CallaTroBriefQualityRequest
{
    /// <summary>The brief's user-visible decision title.</summary>
    [JsonPropertyName("brief_decision")]
    public string BriefDecision { get; set; } = string.Empty;

    /// <summary>The cited win rate, if any.</summary>
    [JsonPropertyName("cited_win_rate")]
    public double? CitedWinRate { get; set; }

    /// <summary>The cited sample size, if any.</summary>
    [JsonPropertyName("cited_sample")]
    public int? CitedSample { get; set; }

    /// <summary>Whether a backtest was actually run to back the brief.</summary>
    [JsonPropertyName("has_backtest")]
    public bool HasBacktest { get; set; }

    /// <summary>Whether indicator evidence was actually computed for the brief.</summary>
    [JsonPropertyName("has_indicators")]
    public bool HasIndicators { get; set; }

    /// <summary>The number of KLine pattern events cited.</summary>
    [JsonPropertyName("pattern_count")]
    public int PatternCount { get; set; }

    /// <summary>The current turn-cooldown window in seconds.</summary>
    [JsonPropertyName("cooldown_secs")]
    public long CooldownSecs { get; set; }

    /// <summary>
    /// The decision expected for this evidence.
    /// </summary>
    [JsonPropertyName("expected_decision")]
    public string ExpectedDecision { get; set; } = string.Empty;
}

/// <summary>
/// The three-layer quality report returned by CallaTro's brief-quality check:
/// policy, evidence and behavioral.
/// </summary>
public sealed class CallaTroBriefQualityReport
{
    /// <summary>
    /// Each check has a bool verdict and a note that follows it; the report serializes with
    /// snake_case keys matching CallaTro's payload.
    /// </summary>
    [JsonPropertyName("policy_consistent")]
    public bool PolicyConsistent { get; set; }

    [JsonPropertyName("policy_note")]
    public string PolicyNote { get; set; } = string.Empty;

    [JsonPropertyName("evidence_real")]
    public bool EvidenceReal { get; set; }

    [JsonPropertyName("evidence_note")]
    public string EvidenceNote { get; set; } = string.Empty;

    /// <summary>
    /// The behavioral layer is the third of the three checks and is set independently of the policy
    /// and evidence results.
    /// </summary>
    [JsonPropertyName("behavioral_reasonable")]
    public bool BehavioralReasonable { get; set; }

    [JsonPropertyName("behavioral_note")]
    public string BehavioralNote { get; set; } = string.Empty;

    /// <summary>
    /// The overall quality score.
    /// </summary>
    [JsonPropertyName("quality_score")]
    public double QualityScore { get; set; }
}
