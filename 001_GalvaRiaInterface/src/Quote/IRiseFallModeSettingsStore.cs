/*
 * Stores a rise-fall mode, with separate Save and NotifyChanged calls.
 */
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Quote;

public interface IRiseFallModeSettingsStore
{
    RiseFallModeType StoredMode { get; set; }
    void Save();
    void NotifyChanged();
}
