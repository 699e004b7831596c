/*
 * Registers the price-volume distribution widget under its widget key, creating a new widget on
 * each call.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets;

public sealed class PriceVolumeDistributionModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.PriceVolumeDistribution;

    public override Widget CreateWidget()
    {
        return new PriceVolumeDistributionWidget();
    }
}
