/*
 * Holds the current rise/fall mode in the shared static RiseType.ShowRiseType and keeps a settings
 * store in step with it. Initialize copies the stored mode into the static value. ApplyMode sets
 * both values, then either saves the store or only notifies it, and publishes RiseTypeChangedEvent
 * on the shared event bus when the shown mode changed. Both methods normalize the mode first and
 * run under one lock, so concurrent calls apply one at a time.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Model.Events.Quote;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.RiseFallMode;

/// <summary>
/// 作用：维护当前涨跌模式，并在模式发生变化时持久化与广播。
/// </summary>
public sealed class RiseFallModeService : IRiseFallModeService
{
    private readonly IRiseFallModeSettingsStore _settingsStore;
    private readonly object _syncRoot = new object();

    public RiseFallModeService(IRiseFallModeSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    /// <summary>
    /// Reads the static value directly, so it also reflects writes to RiseType.ShowRiseType made
    /// outside this service.
    /// </summary>
    public RiseFallModeType CurrentMode => RiseType.ShowRiseType;

    public void Initialize()
    {
        lock (_syncRoot)
        {
            // The normalized value is written back, so an unknown stored mode also becomes
            // SettlementPrice in the store. It is not saved here.
            var storedMode = NormalizeMode(_settingsStore.StoredMode);
            _settingsStore.StoredMode = storedMode;
            RiseType.ShowRiseType = storedMode;
        }
    }

    public void ApplyMode(RiseFallModeType mode, bool persist = true)
    {
        lock (_syncRoot)
        {
            var targetMode = NormalizeMode(mode);
            // There are two separate checks. changed compares against the in-memory mode and
            // drives the event and NotifyChanged. persistChanged compares against the store and
            // drives Save. The two can differ when the store and the static value hold different
            // modes.
            var changed = RiseType.ShowRiseType != targetMode;
            var persistChanged = _settingsStore.StoredMode != targetMode;
            _settingsStore.StoredMode = targetMode;
            RiseType.ShowRiseType = targetMode;

            // With persist true and the store already equal, nothing is saved or notified, but the
            // event still fires if the static mode differed. With persist false, the store value
            // is still updated, and only NotifyChanged is raised.
            if (persist && persistChanged)
            {
                _settingsStore.Save();
            }
            else if (!persist && changed)
            {
                _settingsStore.NotifyChanged();
            }

            if (changed)
            {
                // Published after both the store and the static value hold the new mode.
                GalvaRiaEventBus.Shared.Publish(new RiseTypeChangedEvent());
            }
        }
    }

    /// <summary>
    /// Any value outside the three known modes falls back to SettlementPrice.
    /// </summary>
    private static RiseFallModeType NormalizeMode(RiseFallModeType mode)
    {
        return mode switch
        {
            RiseFallModeType.SettlementPrice => RiseFallModeType.SettlementPrice,
            RiseFallModeType.ClosingPrice => RiseFallModeType.ClosingPrice,
            RiseFallModeType.OpenPrice => RiseFallModeType.OpenPrice,
            _ => RiseFallModeType.SettlementPrice
        };
    }
}
