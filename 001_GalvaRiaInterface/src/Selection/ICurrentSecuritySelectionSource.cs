/*
 * Try-pattern access to the currently selected security; it returns false when none is available.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface ICurrentSecuritySelectionSource
{
    bool TryGetCurrentSecurity(out Security security);
}
