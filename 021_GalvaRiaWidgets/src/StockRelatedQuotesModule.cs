using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Widgets.News;

namespace GalvaRia.Widgets
{
/// <summary>
/// 个股相关行情 Widget 的模块入口。
/// </summary>
public sealed class StockRelatedQuotesModule : ViewableModule
{
    /// <summary>
    /// 获取 widget 标识，对应 WidgetKeys.StockRelatedQuotes。
    /// </summary>
    public override string WidgetKey => WidgetKeys.StockRelatedQuotes;

    /// <summary>
    /// 创建个股相关行情 Widget。
    /// </summary>
    public override Business.Layout.Widget CreateWidget() =>
        new StockRelatedQuotesWidget();
}
}
