/*
 * Registers the quote-range list widget under its widget key, and produces a new widget instance
 * each time one is requested.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.QuoteRangeList;

/// <summary>
/// 报价范围组件模块
/// </summary>
public class QuoteRangeListModule : ViewableModule
{
    /// <inheritdoc />
    public override string WidgetKey => WidgetKeys.QuoteRangeList;

    /// <inheritdoc />
    public override Widget CreateWidget()
    {
        return new QuoteRangeListWidget();
    }
}
