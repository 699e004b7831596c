/*
 * Immutable records for syncing drawn lines with the cloud: a per-page scope, mutations keyed by
 * local id with an optional cloud id, a delete-all scope without a page, stored lines, and
 * revisioned snapshots.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.Chart;

public readonly record struct DrawLineCloudScope(
    string Market,
    string Code,
    string Period,
    string Page)
{
    /// <summary>
    /// Recomputed by DrawLineCloudProtocol on each access, not stored.
    /// </summary>
    public string DiagnosticKey => DrawLineCloudProtocol.CreateDiagnosticKey(this);
}

public sealed record DrawLineCloudMutation(
    DrawLineCloudScope Scope,
    DrawLineCloudMutationKind Kind,
    string LocalId,
    long? CloudLineId,
    int LineType,
    string LineXmlData);

public sealed record DrawLineCloudDeleteAllScope(
    string Market,
    string Code,
    string Period);

public sealed record DrawLineCloudLine(
    string LocalId,
    long CloudLineId,
    string Version,
    string LineXmlData);

public sealed record DrawLineCloudSnapshot(
    DrawLineCloudScope Scope,
    long Revision,
    IReadOnlyList<DrawLineCloudLine> Lines,
    IReadOnlySet<string> DeletedLocalIds,
    IReadOnlySet<string> PendingLocalIds,
    bool IsFullSnapshot,
    string Reason);
