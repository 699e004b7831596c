/*
 * Try-pattern lookup of the first security available for an initial selection.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface IInitialSecuritySource
{
    bool TryGetFirstAvailableSecurity(out Security security);
}
