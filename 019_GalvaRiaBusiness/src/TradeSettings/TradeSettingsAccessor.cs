/*
 * Gives ITradeSettingsAccessor callers read-only views of trade settings. The three general
 * switches each read a single property through the config accessor, which is looked up on every
 * access. ShouldCloseToday loads the whole TradeSettingsConfig and defers to its CloseToday
 * section.
 */
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Business.TradeSettings;

public sealed class TradeSettingsAccessor : ITradeSettingsAccessor
{
    private static IConfigAccessor ConfigAccessor => ServiceLocator.GetService<IConfigAccessor>();

    public bool EnableTradeSound => ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings =>
        settings.General.EnableTradeSound);

    public bool ShowTradePromptAtBottomRight => ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings =>
        settings.General.ShowTradePromptAtBottomRight);

    public bool AutoCancelSameSideOrder => ConfigAccessor.GetProperty<TradeSettingsConfig, bool>(settings =>
        settings.General.AutoCancelSameSideOrder);

    public bool ShouldCloseToday(string varietyCode) =>
        ConfigAccessor.Get<TradeSettingsConfig>().CloseToday.ShouldCloseToday(varietyCode);
}
