/*
 * A mutable bag of settings that the store reads and writes as JSON: the enabled flag, the active
 * segment, details of the selected capsule and an optional integer dock position.
 */
namespace GalvaRia.Workspace.MiniAssist.Settings;

public sealed class MiniAssistDockPosition
{
    public int X { get; set; }

    public int Y { get; set; }
}

public sealed class MiniAssistSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Unless this is true when a valid file is loaded or saved, normalisation forces Enabled back
    /// to true.
    /// </summary>
    public bool HasUserConfiguredEnabled { get; set; }

    public MiniAssistSegment ActiveSegment { get; set; }

    public string? CapsuleSecurityKey { get; set; }

    public string? CapsuleDisplayName { get; set; }

    public MiniAssistSegment? CapsuleSourceSegment { get; set; }

    public bool CapsuleIsTransientSearchSelection { get; set; }

    public MiniAssistDockPosition? DockPosition { get; set; }
}
