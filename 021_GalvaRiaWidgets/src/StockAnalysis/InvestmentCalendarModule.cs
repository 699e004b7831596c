/*
 * Ties the investment calendar widget key to a MarketInfoWidget, built with the "calendar"
 * argument on each CreateWidget call.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.StockAnalysis;

public sealed class InvestmentCalendarModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.InvestmentCalendar;

    public override Widget CreateWidget() => new MarketInfoWidget("calendar");
}
