/*
 * Registers three widget keys: two quote-side ComboChartWidgets that differ only in their initial
 * period (trend or day), and a security header widget.
 */
using System.Windows.Input;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Model;
using GalvaRia.UI.Controls;
using GalvaRia.Widgets.Common;
using GalvaRia.Widgets.ComboChart;

namespace GalvaRia.Widgets;

public sealed class QuoteRightTrendChartModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.QuoteRightTrendChart;

    public override Widget CreateWidget() => new ComboChartWidget(true, Periods.trend.Key);
}

public sealed class QuoteRightCandleChartModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.QuoteRightCandleChart;

    public override Widget CreateWidget() => new ComboChartWidget(true, Periods.day.Key);
}

public sealed class SecurityHeaderModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.SecurityHeader;

    public override Widget CreateWidget() => new SecurityHeaderWidget();
}
