/*
 * Holds a mutable snapshot of what the interface shows for AI use: the current page and tabs, the
 * available pages and widgets, widget display names, the selected security, and JSON for the
 * displayed widgets, tagged with an id, revision and observation time. Collection properties
 * default to empty instances, so readers need no null checks on them.
 */
namespace GalvaRia.Interface.AI;

public sealed class AIContextSnapshot
{
    public string CurrentPageKey { get; set; } = string.Empty;

    public IReadOnlyList<string> AvailablePageKeys { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> AvailableWidgetKeys { get; set; } = Array.Empty<string>();

    public IReadOnlyDictionary<string, string> WidgetDisplayNames { get; set; } = new Dictionary<string, string>();

    public string? CurrentSecurityCode { get; set; }

    public string? CurrentSecurityName { get; set; }

    public string? DisplayedWidgetsJson { get; set; }

    public string SnapshotId { get; set; } = string.Empty;

    public long Revision { get; set; }

    /// <summary>
    /// Unix milliseconds at which the snapshot was taken.
    /// </summary>
    public long ObservedAtMs { get; set; }

    public string? CurrentPrimaryTab { get; set; }

    public string? CurrentSecondaryTab { get; set; }

    public AIWorkspaceSecuritySnapshot? CurrentSecurity { get; set; }
}
