/*
 * Two fixed workspace tab kinds; LayoutHost, being first, is the default value.
 */
namespace GalvaRia.Workspace.DiyPage;
public enum WorkspaceFixedTabKind
{
    LayoutHost,
    ContentHost,
}
