/*
 * Registers the option target trend chart widget key and creates a new
 * OptionTargetTrendChartWidget each time a widget is requested.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets;

/// <summary>
/// 期权挂载标的走势图组件模块.
/// 作用: 暴露 OptionTargetTrendChartWidget 为一个组件类型.
/// </summary>
public sealed class OptionTargetTrendChartModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.OptionTargetTrendChart;

    public override Widget CreateWidget()
    {
        return new OptionTargetTrendChartWidget();
    }
}
