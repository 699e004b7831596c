/*
 * Pairs a rise-fall mode service with a settings store for the stored mode. ApplyMode persists by
 * default.
 */
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Quote;

public interface IRiseFallModeService
{
    RiseFallModeType CurrentMode { get; }

    void Initialize();

    void ApplyMode(RiseFallModeType mode, bool persist = true);
}

public interface IRiseFallModeSettingsStore
{
    RiseFallModeType StoredMode { get; set; }

    void Save();

    void NotifyChanged();
}
