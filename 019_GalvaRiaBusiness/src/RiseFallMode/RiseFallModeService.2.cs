/*
 * Keeps the rise/fall colour mode in step between a settings store and the shared static
 * RiseType.ShowRiseType, which CurrentMode reads directly. Initialize copies the normalized stored
 * mode into the static. ApplyMode writes both places, then either saves the store or only notifies
 * it, and publishes RiseTypeChangedEvent on the shared bus when the shown mode changed. Both
 * methods run under one lock, so the store and the static are updated together.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Model.Events.Quote;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.MarketData;
using RiseType = GalvaRia.ServiceBase.MarketData.RiseType;

namespace GalvaRia.Business.RiseFallMode;

public sealed class RiseFallModeService : IRiseFallModeService
{
    private readonly IRiseFallModeSettingsStore _settingsStore;
    private readonly object _syncRoot = new();

    public RiseFallModeService(IRiseFallModeSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public RiseFallModeType CurrentMode => RiseType.ShowRiseType;

    public void Initialize()
    {
        lock (_syncRoot)
        {
            var mode = NormalizeMode(_settingsStore.StoredMode);
            _settingsStore.StoredMode = mode;
            RiseType.ShowRiseType = mode;
        }
    }

    public void ApplyMode(RiseFallModeType mode, bool persist = true)
    {
        lock (_syncRoot)
        {
            var normalizedMode = NormalizeMode(mode);
            // Both comparisons are taken before the writes below, because afterwards they would
            // always be equal.
            var modeChanged = RiseType.ShowRiseType != normalizedMode;
            var storedModeChanged = _settingsStore.StoredMode != normalizedMode;

            _settingsStore.StoredMode = normalizedMode;
            RiseType.ShowRiseType = normalizedMode;

            // With persist, the store is saved only when its value really differed. Without
            // persist, nothing is saved, but listeners are notified when the shown mode changes.
            if (persist)
            {
                if (storedModeChanged)
                    _settingsStore.Save();
            }
            else if (modeChanged)
            {
                _settingsStore.NotifyChanged();
            }

            if (modeChanged)
                GalvaRiaEventBus.Shared.Publish(new RiseTypeChangedEvent());
        }
    }

    /// <summary>
    /// Any value outside the three named modes, such as an undefined integer cast to the enum,
    /// becomes UpRed.
    /// </summary>
    private static RiseFallModeType NormalizeMode(RiseFallModeType mode)
    {
        return mode switch
        {
            RiseFallModeType.UpRed => RiseFallModeType.UpRed,
            RiseFallModeType.DownRed => RiseFallModeType.DownRed,
            RiseFallModeType.UpGreen => RiseFallModeType.UpGreen,
            _ => RiseFallModeType.UpRed
        };
    }
}
