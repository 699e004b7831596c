/*
 * Registers the sector heatmap widget under its key, creating a new instance on each call.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.SectorHeatmap;

public sealed class SectorHeatmapModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.SectorHeatmap;

    public override Widget CreateWidget() => new SectorHeatmapWidget();
}
