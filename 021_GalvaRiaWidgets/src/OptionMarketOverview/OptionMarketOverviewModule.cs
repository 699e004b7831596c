using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.OptionMarketOverview;

/// <summary>
/// Describes the option market overview widget module discovered from this feature assembly.
/// </summary>
public sealed class OptionMarketOverviewModule : ViewableModule
{
    /// <summary>
    /// Gets the stable workspace key for this widget type.
    /// </summary>
    public override string WidgetKey => WidgetKeys.OptionMarketOverview;

    /// <summary>
    /// Creates a new OptionMarketOverviewWidget instance.
    /// </summary>
    /// <returns>The newly created Widget instance.</returns>
    public override Widget CreateWidget()
    {
        // A new widget is created on every call; widgets keep no shared state beyond the event-bus
        // subscription each one holds.
        return new OptionMarketOverviewWidget();
    }
}
