/*
 * Raises an event carrying the security to select once an initial selection is ready.
 */
using System;
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface IInitialSecuritySelectionObservable
{
    event Action<Security> InitialSecuritySelectionReady;
}
