/*
 * Lets a component clear its current security selection on request.
 */
namespace GalvaRia.Interface.Selection;

public interface ISecuritySelectionClearable
{
    void ClearSecuritySelection();
}
