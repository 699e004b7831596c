/*
 * Raises a customized grid event with its arguments to the grid's listeners.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

public interface ISecurityGridEventNotifier
{
    void RaiseNotifyCustomizedEvent(PaintGridEventType type, DataGridBaseEventArgs e);
}
