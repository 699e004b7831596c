/*
 * Shows a simulation account settings panel for the given account in a fixed 320×251 dialog, with
 * no restore or save action passed to the base.
 */
using GalvaRia.Model;
using Avalonia.Media;

namespace GalvaRia.CompositeControl.Settings.Trade;

/// <summary>
/// 模拟交易账户设置弹窗。
/// </summary>
internal sealed class SimulationAccountSettingsWindow : TradeSettingsDialogWindow
{
    private const double DialogWidth = 320;
    private const double DialogHeight = 251;

    public SimulationAccountSettingsWindow(BrokerAccount account)
        : this(new SimulationAccountSettingsPanel(account))
    {
    }

    private SimulationAccountSettingsWindow(SimulationAccountSettingsPanel panel) : base(
        "模拟交易账户设置",
        panel,
        DialogWidth,
        DialogHeight,
        default(FontWeight?))
    {
    }
}
