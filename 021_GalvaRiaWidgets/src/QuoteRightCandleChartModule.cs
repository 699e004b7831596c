/*
 * Registers the quote-right candle chart widget key and creates, for each request, a combo chart
 * widget that opens on the daily period.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Model;
using GalvaRia.Widgets.ComboChart;

namespace GalvaRia.Widgets;

/// <summary>
/// 行情右侧_K线图组件模块.
/// 作用: 将日K组合图组件暴露为组件类型.
/// </summary>
public sealed class QuoteRightCandleChartModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.QuoteRightCandleChart;

    public override Widget CreateWidget()
    {
        return new ComboChartWidget(true, Periods.day.Key);
    }
}
