/*
 * Read-only trade settings: three flags plus a per-variety close-today check.
 */
namespace GalvaRia.Interface.Trade;

public interface ITradeSettingsAccessor
{
    bool EnableTradeSound { get; }

    bool ShowTradePromptAtBottomRight { get; }

    bool AutoCancelSameSideOrder { get; }

    bool ShouldCloseToday(string varietyCode);
}
