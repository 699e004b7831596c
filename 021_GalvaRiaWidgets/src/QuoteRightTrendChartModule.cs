/*
 * Registers the quote-right trend chart widget key and creates, for each request, a combo chart
 * widget that opens on the trend period.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Model;
using GalvaRia.Widgets.ComboChart;

namespace GalvaRia.Widgets;

/// <summary>
/// 行情右侧_走势图组件模块.
/// 作用: 将走势图组件暴露为组件类型.
/// </summary>
public sealed class QuoteRightTrendChartModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.QuoteRightTrendChart;

    public override Widget CreateWidget()
    {
        return new ComboChartWidget(true, Periods.trend.Key);
    }
}
