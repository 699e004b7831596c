using GalvaRia.Capabilities.Futures;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Futures;

/// <summary>
/// Describes FuturesMarketEvidenceCapabilityResult within the capability-owned futures contract namespace.
/// </summary>
/// <param name="SchemaVersion">The SchemaVersion value used by this capability-owned futures contract surface.</param>
/// <param name="Status">The Status value used by this capability-owned futures contract surface.</param>
/// <param name="Instrument">The Instrument value used by this capability-owned futures contract surface.</param>
/// <param name="Quote">The Quote value used by this capability-owned futures contract surface.</param>
/// <param name="DailyBars">The DailyBars value used by this capability-owned futures contract surface.</param>
/// <param name="EvidenceFields">The EvidenceFields value used by this capability-owned futures contract surface.</param>
/// <param name="SourceEvidenceId">The SourceEvidenceId value used by this capability-owned futures contract surface.</param>
/// <param name="Attempts">The Attempts value used by this capability-owned futures contract surface.</param>
/// <param name="Gaps">The Gaps value used by this capability-owned futures contract surface.</param>
/// <param name="Warnings">The Warnings value used by this capability-owned futures contract surface.</param>
public sealed record FuturesMarketEvidenceCapabilityResult(
    [property: JsonPropertyName("schemaVersion")]
    string SchemaVersion,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("instrument")]
    FuturesEvidenceInstrument Instrument,
    [property: JsonPropertyName("quote")]
    FuturesEvidenceQuote Quote,
    [property: JsonPropertyName("dailyBars")]
    FuturesEvidenceBars DailyBars,
    [property: JsonPropertyName("evidenceFields")]
    IReadOnlyList<FuturesEvidenceField> EvidenceFields,
    [property: JsonPropertyName("sourceEvidenceId")]
    string? SourceEvidenceId,
    [property: JsonPropertyName("attempts")]
    IReadOnlyList<FuturesEvidenceAttempt> Attempts,
    [property: JsonPropertyName("gaps")]
    IReadOnlyList<string> Gaps,
    [property: JsonPropertyName("warnings")]
    IReadOnlyList<string> Warnings);
