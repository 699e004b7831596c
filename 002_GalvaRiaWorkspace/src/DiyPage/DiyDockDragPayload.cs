/*
 * A dock drag carries a whole panel (TabIndex -1) or one tab at TabIndex; the end result names a
 * splitter target, a panel target or a tear-off.
 */
namespace GalvaRia.Workspace.DiyPage;

internal sealed record DiyDockDragPayload(DiyDockDragPayloadKind Kind, DiyLayoutNode SourceNode, int TabIndex)
{
    public static DiyDockDragPayload Panel(DiyLayoutNode sourceNode) => new(DiyDockDragPayloadKind.Panel, sourceNode, -1);

    public static DiyDockDragPayload Tab(DiyLayoutNode sourceNode, int tabIndex) => new(DiyDockDragPayloadKind.Tab, sourceNode, tabIndex);
}

internal sealed record DiyDockedDragEndResult(DiyPageSplitterEntry? SplitterTarget, DiyDockPanelTarget? PanelTarget, bool TearOff = false);
