/*
 * Interface that handles widget drag requests asynchronously and cancels a drag synchronously. The
 * enum lists the drag phases.
 */
namespace GalvaRia.Interface.Capabilities.Ports;

public interface IWorkspaceWidgetDragPort
{
    Task<WorkspaceWidgetDragResult> HandleWidgetDragAsync(
        WorkspaceWidgetDragRequest request,
        CancellationToken token = default);

    void CancelWidgetDrag();
}

public enum WorkspaceWidgetDragPhase
{
    Begin,
    Move,
    PreviewDrop,
    Complete,
    Cancel,
}
