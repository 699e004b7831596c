/*
 * Asks for the tab at TabIndex of the given layout node to be shown.
 */
namespace GalvaRia.Workspace.DiyPage
{
    public sealed record SetActivePanelTabCommand(
        DiyLayoutNode Node,
        int TabIndex);
}
