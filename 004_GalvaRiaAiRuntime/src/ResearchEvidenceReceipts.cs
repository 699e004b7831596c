/*
 * Records for research evidence receipts and per-claim check outcomes, with evidence data held as
 * raw JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Ai.Runtime;

public sealed record ResearchEvidenceReceipt(
    string EvidenceId,
    string RunId,
    string Kind,
    JsonElement Data,
    string? ReportSourceId = null,
    bool ReportSourceVerified = false,
    string? UnavailableReason = null,
    bool ExactLocatorsOnly = false);

/// <summary>
/// The JsonIgnore attribute targets the generated property, so serialization omits unitStatus when
/// it is null.
/// </summary>
public sealed record ResearchClaimCheck(
    int index,
    string status,
    IReadOnlyList<string> errors,
    IReadOnlyList<string> missing,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? unitStatus = null);
