using System;
using System.Collections.Generic;
namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// Desktop-only workspace workbench binding, including concrete page tabs.
/// </summary>
public sealed record WorkspaceWorkbenchBinding(
    Guid WorkspacePageId,
    string PageName,
    IReadOnlyList<FixedTabSnapshot> Tabs);
