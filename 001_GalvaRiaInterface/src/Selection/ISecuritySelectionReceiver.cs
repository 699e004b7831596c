/*
 * Receiver side of selection linkage: it checks whether a selection source is accepted and applies
 * a security.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface ISecuritySelectionReceiver
{
    bool TryApplySecuritySelection(Security security, SecuritySelectionSource selectionSource);

    bool CanApplySecuritySelection(SecuritySelectionSource selectionSource);
}
