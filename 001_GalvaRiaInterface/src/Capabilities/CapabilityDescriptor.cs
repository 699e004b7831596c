/*
 * Immutable records describing a capability and, optionally, the evidence it can produce.
 */
namespace GalvaRia.Interface.Capabilities;

/// <summary>
/// State kinds, source grades and coverages are required lists; market and instrument-type lists
/// may be null.
/// </summary>
public sealed record EvidenceCapabilityDescriptor(
    IReadOnlyList<string> StateKinds,
    IReadOnlyList<string> PossibleSourceGrades,
    IReadOnlyList<string> PossibleCoverages,
    IReadOnlyList<string>? SupportedMarkets = null,
    IReadOnlyList<string>? SupportedInstrumentTypes = null);

/// <summary>
/// Omitted options default to internal exposure, public data sensitivity, no explicit security
/// target, no examples, no schema and no evidence.
/// </summary>
public sealed record CapabilityDescriptor(
    string Id,
    string DisplayName,
    string Category,
    CapabilityRisk Risk,
    bool RequiresConfirmation,
    string Description,
    IReadOnlyList<string>? Examples = null,
    string? OutputSchema = null,
    bool RequiresExplicitSecurityTarget = false,
    CapabilityExposureKind ExposureKind = CapabilityExposureKind.Internal,
    EvidenceCapabilityDescriptor? Evidence = null,
    CapabilityDataSensitivity DataSensitivity = CapabilityDataSensitivity.Public);
