/*
 * Registers two chart modules that build the same OptionProfitChartWidget under separate widget
 * keys. One uses OptionProfitMode.Buy and the other uses OptionProfitMode.Sell, and each
 * CreateWidget call returns a new instance.
 */
using System;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Widgets.OptionProfitChart;

namespace GalvaRia.Widgets;

public sealed class OptionBuyProfitChartModule : ViewableModule
{
    public override String WidgetKey => WidgetKeys.OptionBuyProfitChart;

    public override Widget CreateWidget()
    {
        return new OptionProfitChartWidget(OptionProfitMode.Buy);
    }
}

public sealed class OptionSellProfitChartModule : ViewableModule
{
    public override String WidgetKey => WidgetKeys.OptionSellProfitChart;

    public override Widget CreateWidget()
    {
        return new OptionProfitChartWidget(OptionProfitMode.Sell);
    }
}
