/*
 * Immutable records that carry the results, UI-facing status and run projections, run context and
 * typed edit requests for workspace composition.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// ResultJson is held as an unparsed string; BindingToken defaults to null when the caller omits
/// it.
/// </summary>
public sealed record WorkspaceCompositionResult(bool Success, string Message, string ResultJson, string? BindingToken = null);

/// <summary>UI-safe status projection.</summary>
public sealed record WorkspaceCompositionBindingStatus(
    bool Exists,
    bool CanRegenerate,
    bool IsBusy,
    string Message,
    long ContentRevision,
    string? UpdatedAt = null);

/// <summary>UI-safe run projection.  It reports eligibility plus a compact phase.</summary>
public sealed record WorkspaceCompositionBindingRuntimeState(
    string AutomationBindingId,
    bool CanRun,
    string Message,
    string Phase = "ready");

/// <summary>
/// Instrument may be null, ObservedAt is kept as a string rather than a parsed time, and
/// FallbackReason is optional.
/// </summary>
public sealed record WorkspaceCompositionRunContext(
    string Schema,
    string ScopeMode,
    string LinkageGroup,
    WorkspaceCompositionRunInstrument? Instrument,
    string ObservedAt,
    string? FallbackReason = null);

/// <summary>
/// Both fields are plain strings with no validation in the record.
/// </summary>
public sealed record WorkspaceCompositionRunInstrument(string Code, string Market);

/// <summary>Typed draft edit request.</summary>
public sealed record WorkspaceComponentRequest(
    Guid WorkspacePageId,
    string ExpectedBaseHash,
    string ComponentKey,
    string PropsJson);
