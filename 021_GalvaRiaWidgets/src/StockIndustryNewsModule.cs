using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Widgets.News;

namespace GalvaRia.Widgets
{
/// <summary>
/// 行业资讯 Widget 的模块入口。
/// </summary>
public sealed class StockIndustryNewsModule : ViewableModule
{
    /// <summary>
    /// 获取 widget 标识，对应 WidgetKeys.StockIndustryNews。
    /// </summary>
    public override string WidgetKey => WidgetKeys.StockIndustryNews;

    /// <summary>
    /// 创建行业资讯 Widget。
    /// </summary>
    public override Business.Layout.Widget CreateWidget() =>
        new StockIndustryNewsWidget();
}
}
