/*
 * Binds the StockCharacterOverview widget key to a factory that returns a new
 * StockCharacterOverviewWidget for every CreateWidget call.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Business;

namespace GalvaRia.Widgets.StockAnalysis;

public sealed class StockCharacterOverviewModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.StockCharacterOverview;

    public override Widget CreateWidget() => new StockCharacterOverviewWidget();
}
