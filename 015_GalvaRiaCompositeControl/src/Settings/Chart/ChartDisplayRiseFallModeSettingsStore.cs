/*
 * Adapts the account-scoped chart display settings singleton to the rise/fall mode store
 * interface. Every read, write, save and notification first checks that a user identity resolves.
 * Without one, reads return the fixed startup default and every other call does nothing, so no
 * account settings are created or changed.
 */
using System.Diagnostics.CodeAnalysis;
using GalvaRia.Business.Authentication;
using GalvaRia.Interface.Quote;
using GalvaRia.Model.Models;

namespace GalvaRia.CompositeControl.Settings.Chart;

/// <summary>
/// RiseFall mode store: persists to the shared, account-scoped chart display settings file.
/// </summary>
/// <remarks>Unauthenticated reads return the startup default without using or polluting account settings.</remarks>
public sealed class ChartDisplayRiseFallModeSettingsStore : IRiseFallModeSettingsStore
{
    private const RiseFallModeType StartupDefaultMode = RiseFallModeType.SettlementPrice;
    public RiseFallModeType StoredMode
    {
        get => TryGetSettings(out var settings) ? settings.RiseFallMode : StartupDefaultMode;
        set
        {
            // Without a resolved identity the assigned value is dropped, so the next read returns
            // the startup default again.
            if (TryGetSettings(out var settings))
            {
                settings.RiseFallMode = value;
            }
        }
    }

    public void Save()
    {
        if (TryGetSettings(out var settings))
        {
            settings.Save();
        }
    }

    public void NotifyChanged()
    {
        if (TryGetSettings(out var settings))
        {
            settings.NotifyChanged();
        }
    }

    /// <summary>
    /// Identity is checked before Instance is touched, so this path never makes the singleton build
    /// an unbound instance.
    /// </summary>
    private static bool TryGetSettings([NotNullWhen(true)] out ChartDisplaySettings? settings)
    {
        if (!CurrentUserStorageIdentity.TryResolve(out _))
        {
            settings = null;
            return false;
        }

        settings = ChartDisplaySettings.Instance;
        return true;
    }
}
