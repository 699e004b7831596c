/*
 * Exposes the general trade switches and the close-today rule through ITradeSettingsAccessor,
 * resolving the config accessor from the service locator on every read and holding no state of its
 * own.
 */
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Business.TradeSettings;

/// <summary>
/// 交易设置访问器（基于 IConfigAccessor）。
/// </summary>
public sealed class TradeSettingsAccessor : ITradeSettingsAccessor
{
    private static IConfigAccessor ConfigAccessor => ServiceLocator.GetService<IConfigAccessor>();

    public bool EnableTradeSound => ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings => settings.General.EnableTradeSound);

    public bool ShowTradePromptAtBottomRight => ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings => settings.General.ShowTradePromptAtBottomRight);

    public bool AutoCancelSameSideOrder => ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings => settings.General.AutoCancelSameSideOrder);

    public bool ShouldCloseToday(string varietyCode)
    {
        // Loads the whole TradeSettingsConfig and delegates the variety decision to its CloseToday
        // section.
        return ConfigAccessor.Get<TradeSettingsConfig>().CloseToday.ShouldCloseToday(varietyCode);
    }
}
