/*
 * Registers the quote range list widget under its key and creates a new widget on each call.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.QuoteRangeList;

/// <summary>
/// 行情板块清单模块。
/// </summary>
public class QuoteRangeListModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.QuoteRangeList;

    public override Widget CreateWidget() => new QuoteRangeListWidget();
}
