/*
 * Holds the current rise-fall mode. ApplyMode changes it and, unless persist is false, also
 * persists it.
 */
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Quote;

public interface IRiseFallModeService
{
    RiseFallModeType CurrentMode { get; }
    void Initialize();
    void ApplyMode(RiseFallModeType mode, bool persist = true);
}
