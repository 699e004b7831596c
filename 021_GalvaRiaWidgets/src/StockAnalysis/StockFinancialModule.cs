/*
 * Pairs the StockFinancial widget key with a new StockFinancialWidget on every CreateWidget call.
 */
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.StockAnalysis;

public sealed class StockFinancialModule : ViewableModule
{
    public override string WidgetKey => Business.WidgetKeys.StockFinancial;

    public override Widget CreateWidget() => new StockFinancialWidget();
}
