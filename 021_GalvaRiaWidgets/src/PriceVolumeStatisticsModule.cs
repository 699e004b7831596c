/*
 * Registers the price volume statistics widget under its widget key and creates a new instance for
 * each request.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets;

public sealed class PriceVolumeStatisticsModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.PriceVolumeStatistics;

    public override Widget CreateWidget()
    {
        return new PriceVolumeStatisticsWidget();
    }
}
