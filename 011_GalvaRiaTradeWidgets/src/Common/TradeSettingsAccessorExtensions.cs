using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Trade.Widgets.Common;

internal static class TradeSettingsAccessorExtensions
{
    /// <summary>
    /// Whether the trade settings close today's position first for this contract's variety. False
    /// when there are no trade settings or the code is bad.
    /// </summary>
    internal static bool ShouldCloseTodayForContract(this ITradeSettingsAccessor? tradeSettings, Code_F code)
        => tradeSettings != null && code is { IsBad: false } && tradeSettings.ShouldCloseToday(code.GetVarietyCode());
}
