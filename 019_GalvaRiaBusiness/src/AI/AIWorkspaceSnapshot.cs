using GalvaRia.Interface.AI;

namespace GalvaRia.Business.AI;

/// <summary>
/// The workspace/snapshot resource: page, tabs and current security from one context snapshot,
/// plus the loaded watch list.
/// </summary>
public sealed class AIWorkspaceSnapshot
{
    public string SnapshotId { get; set; } = string.Empty;

    public long Revision { get; set; }

    public long ObservedAtMs { get; set; }

    public string CurrentPageKey { get; set; } = string.Empty;

    public string? CurrentPrimaryTab { get; set; }

    public string? CurrentSecondaryTab { get; set; }

    public AIWorkspaceSecuritySnapshot? CurrentSecurity { get; set; }

    public AIWorkspaceWatchListSnapshot WatchList { get; set; } = new();
}

/// <summary>
/// The watch list inside workspace/snapshot. Status is "ready", "failed" or "unavailable"; ErrorCode
/// is set only when it is not ready. Items holds at most the resource's item cap, and Truncated
/// tells whether more were left out.
/// </summary>
public sealed class AIWorkspaceWatchListSnapshot
{
    public string Status { get; set; } = string.Empty;

    public string? ErrorCode { get; set; }

    public int TotalCount { get; set; }

    public int ReturnedCount { get; set; }

    public bool Truncated { get; set; }

    public IReadOnlyList<AIWorkspaceSecuritySnapshot> Items { get; set; } = Array.Empty<AIWorkspaceSecuritySnapshot>();
}
