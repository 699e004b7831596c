namespace GalvaRia.Interface.AI;

/// <summary>
/// Page key plus the primary and secondary tab; the tabs are null on pages without them.
/// </summary>
public sealed record AIWorkspacePagePathSnapshot(string PageKey, string? PrimaryTab = null, string? SecondaryTab = null);
