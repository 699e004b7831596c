using System;
namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// Host-neutral binding for the desktop-only workspace workbench.
/// </summary>
public sealed record WorkspaceWorkbenchState(Guid WorkspacePageId, string LayoutHash, bool IsBlank);
/// <summary>
/// Host-neutral provider node for a workspace page.
/// </summary>
public sealed record WorkspacePageCandidate(Guid WorkspacePageId, string Title);
