/*
 * Represents the immutable outcome of a capability call, created only through Ok or Fail because
 * the constructor is private. Ok never sets an error code and may attach context metadata. Fail
 * always sets an error code and never attaches metadata. WithAttempts returns a new copy with an
 * attempt list and leaves the original as it was. CapabilityAttempt records one tool's status and
 * optional reason. CapabilityContextMetadata is an init-only set of timing, count, source, scope
 * and lineage details, with defaults for several of its string fields.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.Capabilities;

public sealed class CapabilityResult
{
    private CapabilityResult(
        bool success,
        string? message,
        string? errorCode,
        object? data,
        CapabilityContextMetadata? contextMetadata,
        IReadOnlyList<CapabilityAttempt>? attempts = null)
    {
        Success = success;
        Message = message;
        ErrorCode = errorCode;
        Data = data;
        ContextMetadata = contextMetadata;
        Attempts = attempts;
    }

    public bool Success { get; }

    public string? Message { get; }

    public string? ErrorCode { get; }

    public object? Data { get; }

    public CapabilityContextMetadata? ContextMetadata { get; }

    public IReadOnlyList<CapabilityAttempt>? Attempts { get; }

    /// <summary>
    /// Copies every other field unchanged into a new instance; a null list throws
    /// ArgumentNullException, so Attempts on the returned result is never null.
    /// </summary>
    public CapabilityResult WithAttempts(IReadOnlyList<CapabilityAttempt> attempts)
    {
        ArgumentNullException.ThrowIfNull(attempts);
        return new CapabilityResult(Success, Message, ErrorCode, Data, ContextMetadata, attempts);
    }

    public static CapabilityResult Ok(
        string? message = null,
        object? data = null,
        CapabilityContextMetadata? contextMetadata = null) =>
        new(true, message, null, data, contextMetadata);

    /// <summary>
    /// Metadata is always null on failures, and the error code is required here while Ok always
    /// leaves it null.
    /// </summary>
    public static CapabilityResult Fail(
        string errorCode,
        string? message = null,
        object? data = null) =>
        new(false, message, errorCode, data, null);
}

public sealed record CapabilityAttempt(string ToolName, string Status, string? Reason = null);

public sealed class CapabilityContextMetadata
{
    public long ObservedAtMs { get; init; }

    public long? EffectiveAtMs { get; init; }

    public long? PeriodStartMs { get; init; }

    public long? PeriodEndMs { get; init; }

    public ulong? ReturnedCount { get; init; }

    public ulong? TotalCount { get; init; }

    public string? SourceId { get; init; }

    public string? ProvenanceKind { get; init; }

    public string? SourceUri { get; init; }

    public string? SourceRevision { get; init; }

    /// <summary>
    /// Unset instances default to "volatile_state" here and "unknown" for Coverage, while
    /// StateKind, Source and Freshness default to empty strings.
    /// </summary>
    public string ResultClass { get; init; } = "volatile_state";

    public string StateKind { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public long? ExpiresAtMs { get; init; }

    public string Freshness { get; init; } = string.Empty;

    public string Coverage { get; init; } = "unknown";

    public string? Revision { get; init; }

    public string? ScopeId { get; init; }

    public string? ScopeKey { get; init; }

    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check unless null is
    /// assigned explicitly.
    /// </summary>
    public IReadOnlyList<string> LineageEvidenceRefs { get; init; } = [];

    public string? BaseRevision { get; init; }

    public string? FocusTargetId { get; init; }

    public long? SourceTimeMs { get; init; }

    public long? IngestedAtMs { get; init; }

    public string? MutationEventId { get; init; }

    public string? TimelineCursor { get; init; }
}
