namespace GalvaRia.Interface.AI;

/// <summary>
/// One fixed workbench tab and the workspace page behind it.
/// </summary>
public sealed record AIWorkbenchTabSnapshot(
    string Key,
    string Title,
    string? ContentKind,
    bool IsFixed,
    bool IsActive,
    Guid WorkspacePageId);
