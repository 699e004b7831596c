/*
 * Immutable record shapes for host-control messages: request responses, sequenced events, and a
 * window-state snapshot that can nest workspace and shell state.
 */
namespace GalvaRia.Ai.Runtime;

public sealed record HostControlError(string Code, string Message, string? Reason = null);

public sealed record HostControlResponse(
    string Schema,
    string ProcessId,
    long AccountEpoch,
    string RequestId,
    bool Ok,
    long? Revision,
    object? Payload,
    HostControlError? Error);

/// <summary>
/// Unlike a response, an event carries Seq rather than a RequestId, so it is not tied to one
/// request.
/// </summary>
public sealed record HostControlEvent(
    string Schema,
    string ProcessId,
    long AccountEpoch,
    long Seq,
    string Type,
    long? Revision,
    object? Payload);

/// <summary>
/// Omitted trailing members default to not fullscreen, not topmost, NativeState "normal", and no
/// theme, workspace or shell.
/// </summary>
public sealed record HostControlWindowState(
    string Mode,
    string Role,
    IReadOnlyList<string> Capabilities,
    long Revision,
    string? JalsavanThemeId = null,
    bool Fullscreen = false,
    string NativeState = "normal",
    bool Topmost = false,
    HostControlWorkspaceSnapshot? Workspace = null,
    HostControlShellState? Shell = null);

public sealed record HostControlShellSidebar(bool IsCollapsed);
