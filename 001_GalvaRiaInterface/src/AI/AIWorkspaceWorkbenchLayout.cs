namespace GalvaRia.Interface.AI;

/// <summary>
/// The active workbench page ("D"-formatted Guid) and the hash of its layout; two values are equal
/// when both parts match.
/// </summary>
public sealed record AIWorkspaceWorkbenchLayout(string WorkspacePageId, string LayoutHash);
