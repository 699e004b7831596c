/*
 * Ties the StockFinanceOverview widget key to StockFinanceOverviewWidget and hands out a new
 * widget instance on every CreateWidget call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Model.StockAnalysis;
using GalvaRia.UI;


namespace GalvaRia.Widgets.StockAnalysis;

public sealed class StockFinanceOverviewModule : ViewableModule
{
    public override string WidgetKey => Business.WidgetKeys.StockFinanceOverview;

    public override Widget CreateWidget() => new StockFinanceOverviewWidget();
}
