/*
 * Reads and sets a persisted flag recording that condition-order signing was done, stored at
 * TradeSettingsConfig.ConditionOrder.CondiOrderSigned. The config accessor is fetched from the
 * service locator on every use, and this class only ever sets the flag to true.
 */
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Business.TradeSettings;

public sealed class ConditionSignStateStore : IConditionSignStateStore
{
    private static IConfigAccessor ConfigAccessor => ServiceLocator.GetService<IConfigAccessor>();

    public bool IsCondiOrderSigned => ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings =>
        settings.ConditionOrder.CondiOrderSigned);

    public void MarkCondiOrderSigned()
    {
        // Returning early when the flag is already set means repeat calls never write the same
        // value again.
        if (IsCondiOrderSigned)
        {
            return;
        }

        ConfigAccessor.SetProperty<TradeSettingsConfig, bool>(
            settings => settings.ConditionOrder.CondiOrderSigned,
            true);
    }
}
