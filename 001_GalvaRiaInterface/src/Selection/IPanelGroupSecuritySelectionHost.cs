/*
 * Applies a selection request to the current panel group and returns whether it applied.
 */
namespace GalvaRia.Interface.Selection;

public interface IPanelGroupSecuritySelectionHost
{
    bool TryApplyCurrentPanelGroupSecuritySelection(SecuritySelectionRequest request);
}
