/*
 * Reads and sets the condition-order signed flag in the trade settings through the config
 * accessor, which is fetched from the service locator on every use.
 */
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Business.TradeSettings;

/// <summary>
/// 默认的条件单签约状态存储实现（基于 IConfigAccessor）
/// </summary>
public sealed class ConditionSignStateStore : IConditionSignStateStore
{
    private static IConfigAccessor ConfigAccessor => ServiceLocator.GetService<IConfigAccessor>();
    public bool IsCondiOrderSigned => ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings => settings.ConditionOrder.CondiOrderSigned);

    public void MarkCondiOrderSigned()
    {
        // Skips the write when the flag is already true, so repeated calls leave the config
        // untouched.
        if (IsCondiOrderSigned)
        {
            return;
        }
        ConfigAccessor.SetProperty<TradeSettingsConfig, bool>(settings => settings.ConditionOrder.CondiOrderSigned, true);
    }
}
