/*
 * Registers the forex overview widget under its widget key and builds a new ForexOverviewWidget
 * for each CreateWidget call.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.ForexOverview;

public sealed class ForexOverviewModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.ForexOverview;
    public override Widget CreateWidget() => new ForexOverviewWidget();
}
